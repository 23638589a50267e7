/*
 * Holds one invoice's amounts, dates and payment state as an immutable record, and derives from
 * those fields the credit, next-payment and status text shown for it.
 */
namespace NorvoVan.Core;

public sealed record InvoiceSummary(
    Guid Id,
    string Number,
    string Customer,
    DateOnly InvoiceDate,
    DateOnly DueDate,
    InvoiceStatus Status,
    decimal Total,
    decimal Paid,
    decimal Credited,
    decimal Outstanding,
    string PaymentState,
    bool IsOverdue,
    Guid CustomerId = default,
    decimal CustomerCreditApplied = 0m,
    decimal? NextPaymentAmount = null,
    DateOnly? NextPaymentDate = null,
    bool ScheduleNeedsReview = false,
    bool DraftReady = false)
{
    public string CreditState => Credited > 0m
        ? "Yes — " + CurrencyFormatting.Format(Credited)
        : "No";

    /// <summary>
    /// An outstanding amount at or below zero shows Paid. Otherwise the scheduled amount and date
    /// are used only when both are set, else the whole outstanding amount with the invoice due
    /// date.
    /// </summary>
    public string NextPaymentDisplay => Outstanding <= 0m
        ? "Paid"
        : NextPaymentAmount is { } amount && NextPaymentDate is { } dueDate
            ? $"{CurrencyFormatting.Format(amount)} · {dueDate:dd/MM/yy}"
            : $"{CurrencyFormatting.Format(Outstanding)} · {DueDate:dd/MM/yy}";

    public string DisplayStatus => Status != InvoiceStatus.Draft
        ? Status.ToString()
        : DraftReady
            ? "Ready to Issue"
            : "Draft — Needs Details";
}
