/*
 * Immutable record types that carry payment-schedule, next-payment and customer money values; they
 * hold data only, with no behaviour beyond the value equality and copying that C# records supply.
 */
namespace NorvoVan.Core;

public sealed record PaymentScheduleItem(
    Guid Id,
    Guid InvoiceId,
    int Sequence,
    decimal Amount,
    DateOnly ExpectedDate,
    string? Note,
    decimal Paid,
    decimal Remaining);

/// <summary>
/// Note defaults to null, so a draft can be built from just an amount and an expected date.
/// </summary>
public sealed record PaymentScheduleDraft(
    decimal Amount,
    DateOnly ExpectedDate,
    string? Note = null);

public sealed record NextPaymentInfo(
    decimal Outstanding,
    decimal? Amount,
    DateOnly? ExpectedDate,
    bool IsOverdue,
    bool IsPaid,
    bool ScheduleNeedsReview,
    string Display);

public sealed record CustomerMoneySummary(
    Guid CustomerId,
    string Customer,
    decimal CreditAvailable,
    decimal StillOwed,
    decimal Refunded);

public sealed record CustomerMoneyActivity(
    DateOnly Date,
    string Description,
    decimal Amount,
    string Kind);
