namespace NorvoVan.Core;

/// <summary>
/// A single money event at the moment it was recorded. The <b>append-only</b>
/// ledger: once written it is never updated or deleted — a wrong record is corrected by
/// appending its opposite (see <see cref="ReversesRecordId"/>), so history keeps its full
/// tense.
///
/// Amounts are exact decimals. IDs link the money to the <see cref="Job"/>,
/// customer, invoice, payment, receipt and bank row it belongs to where one applies.
/// </summary>
public sealed record MoneyRecord(
    Guid Id,
    DateOnly Date,
    MoneyDirection Direction,
    decimal Amount,
    string Category,
    string Description,
    string? Party,
    Guid? JobId,
    Guid? CustomerId,
    Guid? InvoiceId,
    Guid? PaymentId,
    Guid? ReceiptId,
    Guid? BankRowId,
    decimal VatAmount,
    MoneySource Source,
    MoneyRecordState State,
    Guid? ReversesRecordId);
