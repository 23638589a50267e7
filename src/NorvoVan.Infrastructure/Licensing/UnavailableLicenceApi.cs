/*
 * Makes each licence operation fail as if the licence service were unreachable, by returning a
 * task already faulted with IOException.
 */
using NorvoVan.Core;
namespace NorvoVan.Infrastructure;
public sealed class UnavailableLicenceApi : ILicenceApi
{
    /// <summary>
    /// The exception is carried in the returned task, not thrown synchronously, so callers see it
    /// when they await.
    /// </summary>
    private static Task<LicenceApiResult>Offline()=>Task.FromException<LicenceApiResult>(new IOException("Licence service unavailable."));
    public Task<LicenceApiResult>ActivateAsync(LicenceActivationRequest request,CancellationToken ct=default)=>Offline();
    public Task<LicenceApiResult>RefreshAsync(LicenceRefreshRequest request,CancellationToken ct=default)=>Offline();
    public Task<LicenceApiResult>DeactivateAsync(LicenceDeactivationRequest request,CancellationToken ct=default)=>Offline();
}
