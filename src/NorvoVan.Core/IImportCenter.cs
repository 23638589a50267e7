namespace NorvoVan.Core;

/// <summary>
/// Owns the Customer/Money Import Center workflow. Administrator only when
/// receiving a file from the UI; never takes a filesystem path from the client.
/// Imported records always pass through an approval step before they become
/// operational records; customer data is staged and applied in one transaction.
/// </summary>
public interface IImportCenter
{
    /// <summary>Where Downloads are checked. For look-only; does not move or copy the file.</summary>
    string GetDownloadsFolderHint();

    /// <summary>
    /// Accepts a file received over the client RPC channel. Computes the hash,
    /// copies it to durable local app-owned storage, runs the appropriate
    /// preview parser, and records a batch. Duplicate-safe.
    /// </summary>
    Task<ImportBatchResult> ReceiveAndPreviewAsync(ReceivedFile file, CancellationToken ct = default);

    Task<IReadOnlyList<ImportBatchSummary>> GetBatchesAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns null when no batch has that id.
    /// </summary>
    Task<ImportBatchDetail?> GetBatchAsync(Guid batchId, CancellationToken ct = default);
}

/// <summary>
/// Carries only the file name and bytes, with no path. The whole file is held in memory.
/// </summary>
public sealed record ReceivedFile(string OriginalFileName, byte[] Content);
