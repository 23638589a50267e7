namespace NorvoVan.Core;

/// <summary>
/// What the administrator decided to do with one import batch.
/// </summary>
public enum ImportReviewerDecision
{
    /// <summary>Open on request; no records created.</summary>
    KeepForReview,
    /// <summary>Ready as the Office Book for 1 July 2026.</summary>
    UseAsOfficeBook,
    /// <summary>Bank/money movements ready to open the balance.</summary>
    UseAsOpeningBalance,
    /// <summary>Ignored without deleting the stored file.</summary>
    Ignore,
}

/// <summary>
/// How the core decided to handle a received file. It cannot, by design, perform the
/// file operation itself: scanning, temporary-copy and atomic import/export all live in
/// the service edge where NorvoVan.Service already owns the UI channel.
/// </summary>
public enum ImportFileHandling
{
    /// <summary>File must be fully scanned before anything else happens.</summary>
    ScanBeforeUse,
    /// <summary>Never execute; keep as an inert attachment.</summary>
    KeepUnopened,
    /// <summary>Copy to a controlled temporary staging area, parse there only.</summary>
    CopyToStagingBeforeParsing,
    /// <summary>Save-as import/export through the same edge path.</summary>
    AtomicImportExport,
}

/// <summary>
/// Minimal summary a client can list without downloading whole files.
/// </summary>
public sealed record ImportBatchSummary(
    Guid BatchId,
    DateTimeOffset ReceivedLocal,
    string OriginalFileName,
    string Kind,
    string HandlingWording);

/// <summary>
/// Result of receiving a file over the admin-only RPC channel.
/// </summary>
public sealed record ImportBatchResult(
    Guid BatchId,
    bool DuplicateFile,
    string Kind,
    string HandlingWording);

/// <summary>
/// Full detail for one batch, for the approval screen. Only holds storage-ready metadata;
/// the raw received bytes are held by the Service edge's in-memory channel, not here.
/// </summary>
public sealed record ImportBatchDetail(
    Guid BatchId,
    DateTimeOffset ReceivedLocal,
    string OriginalFileName,
    string StoredFilePath,
    string Kind,
    string HandlingPolicy,
    IReadOnlyList<CustomerImportRow> CustomerRows);

/// <summary>One customer row read from an import batch, before approval.</summary>
public sealed record CustomerImportRow(int SourceRow, string Name, string? Email, string? Phone);
