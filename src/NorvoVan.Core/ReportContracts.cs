/*
 * Immutable records holding report rows for expected payments, job charges and costs, quote counts
 * and customer balances; only the payment row computes a value.
 */
using System;

namespace NorvoVan.Core;

public sealed record ExpectedPaymentRow(string Customer, string Invoice, decimal Amount, DateOnly ExpectedDate, int DaysOverdue)
{
    /// <summary>
    /// A positive DaysOverdue wins, so 3 gives "3 day(s) overdue"; otherwise a date equal to the
    /// local clock's today reads "Today", and any other date, even a past one, reads "Upcoming".
    /// </summary>
    public string Timing => DaysOverdue > 0 ? $"{DaysOverdue} day(s) overdue" : ExpectedDate == DateOnly.FromDateTime(DateTime.Today) ? "Today" : "Upcoming";
}
public sealed record ReportJobRow(Guid JobId, string Job, string Customer, DateOnly? CompletedDate, decimal CustomerCharged, decimal RecordedJobCosts, decimal DifferenceBeforeOtherCosts);
public sealed record ReportQuoteSummary(int Created, int Issued, int Accepted, int Declined, int Expired, int StillOpen, decimal QuotedValue, decimal AcceptedValue);
public sealed record CustomerBalanceRow(Guid CustomerId, string Customer, decimal StillOwesYou, decimal CreditAvailable, DateOnly? LastPayment, decimal? NextExpectedAmount, DateOnly? NextExpectedDate);
