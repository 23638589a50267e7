namespace NorvoVan.Core;

/// <summary>
/// The caller-supplied part of a new <see cref="MoneyRecord"/>: what happened, for how
/// much, and under what category. The identity, the <see cref="MoneySource"/> and the
/// <see cref="MoneyRecordState"/> are not part of it. Who/what it belongs to is
/// optional — a cash sale can have a job but no customer; a salary draw may have neither.
/// </summary>
public sealed record MoneyRecordDraft(
    DateOnly Date,
    MoneyDirection Direction,
    decimal Amount,
    string Category,
    string Description,
    string? Party = null,
    Guid? JobId = null,
    Guid? CustomerId = null,
    decimal VatAmount = 0m,
    string? Reference = null,
    string? Note = null);
