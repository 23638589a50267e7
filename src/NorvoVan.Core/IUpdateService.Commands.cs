/*
 * Declares the update commands. CheckAsync yields the UpdateCandidate that StageAsync takes, and
 * staged work is then installed or cancelled.
 */
namespace NorvoVan.Core;

public partial interface IUpdateService
{
    Task<UpdateView> GetViewAsync(CancellationToken ct = default);

    Task<UpdateCandidate> CheckAsync(bool manual, CancellationToken ct = default);

    /// <summary>
    /// Progress reports integers and may be null.
    /// </summary>
    Task StageAsync(UpdateCandidate candidate, IProgress<int>? progress = null,
        CancellationToken ct = default);

    Task InstallStagedAsync(CancellationToken ct = default);

    Task CancelStagingAsync(CancellationToken ct = default);
}
