/*
 * Holds an imported receipt whose read fields may be missing, and derives a display title and a
 * status label from them; the second record requires every value.
 */
namespace NorvoVan.Core;

public sealed record ReceiptRecord(
    Guid Id,
    DateTimeOffset ImportedUtc,
    string FileName,
    ReceiptState State,
    string DuplicateState,
    string? Supplier,
    DateOnly? Date,
    decimal? Total,
    decimal? VatAmount,
    string? Category,
    Guid? JobId,
    string Quality,
    string? ReceiptReference = null)
{
    /// <summary>
    /// Each missing part becomes placeholder text instead of being left blank.
    /// </summary>
    public string Title => $"{Supplier ?? "Receipt details needed"} — {Date?.ToString("dd/MM/yy") ?? "Date needed"} — {(Total is { } amount ? CurrencyFormatting.Format(amount) : "Total needed")}";

    /// <summary>
    /// The ExactDuplicate flag overrides any state, and a NeedsReview receipt with a total or a
    /// supplier counts as ready.
    /// </summary>
    public string FriendlyStatus => DuplicateState == "ExactDuplicate" ? "Possible Duplicate" : State switch
    {
        ReceiptState.Confirmed => "Confirmed",
        ReceiptState.NeedsReview when Total is not null || !string.IsNullOrWhiteSpace(Supplier) => "Ready to Check",
        ReceiptState.NeedsReview => "Needs Details",
        ReceiptState.FailedSafe => "Could Not Read",
        _ => "Needs Checking"
    };
}

public sealed record ReceiptConfirmation(
    string Supplier,
    DateOnly Date,
    decimal Total,
    decimal VatAmount,
    string Category,
    Guid? JobId,
    string? Reference = null);
