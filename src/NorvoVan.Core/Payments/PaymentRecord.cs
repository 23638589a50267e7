/*
 * Immutable record of one payment on an invoice, with a flag and an optional payment id for
 * reversal entries.
 */
namespace NorvoVan.Core;

public sealed record PaymentRecord(
    Guid Id,
    Guid InvoiceId,
    decimal Amount,
    DateOnly Date,
    PaymentMethod Method,
    string Reference,
    string Note,
    bool IsReversal,
    Guid? ReversesPaymentId,
    DateTimeOffset CreatedUtc);
