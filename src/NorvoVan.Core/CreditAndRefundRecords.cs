/*
 * Declares immutable positional records for customer credit movements, credit note summaries and
 * refunds; the movement and refund records carry optional Guid links that default to null when
 * omitted.
 */
namespace NorvoVan.Core;

public sealed record CustomerCreditMovement(
    Guid Id,
    Guid CustomerId,
    decimal Amount,
    DateOnly Date,
    CustomerCreditKind Kind,
    string Source,
    string State,
    Guid? InvoiceId = null,
    Guid? CreditNoteId = null,
    Guid? RefundId = null,
    string? Reason = null,
    Guid? ReversesMovementId = null);

public sealed record CreditNoteSummary(
    Guid Id,
    string Number,
    Guid InvoiceId,
    string InvoiceNumber,
    DateOnly IssueDate,
    decimal Total,
    string Reason);

/// <summary>
/// State is typed as the RefundState enum here, while CustomerCreditMovement holds its State as a
/// free string.
/// </summary>
public sealed record RefundRecord(
    Guid Id,
    string Reference,
    Guid CustomerId,
    string Customer,
    decimal Amount,
    DateOnly Date,
    PaymentMethod Method,
    string Reason,
    string Source,
    RefundState State,
    Guid? InvoiceId = null,
    Guid? CreditNoteId = null);
