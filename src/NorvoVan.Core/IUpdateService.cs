/*
 * Declares the update contract: a current UpdateView with a Changed event, and steps to check,
 * stage, verify and install a candidate, each of which returns an UpdateResult.
 */
namespace NorvoVan.Core;

public partial interface IUpdateService
{
    UpdateView Current { get; }
    event EventHandler<UpdateView>? Changed;
    int? ConfiguredSystemRequirement { get; }

    Task InitializeAsync(CancellationToken ct = default);
    Task SetMachinePolicyAsync(bool allowed, CancellationToken ct = default);
    Task SetDataLoadedAsync(bool loaded, CancellationToken ct = default);
    Task<UpdateResult> CheckCandidateAsync(CancellationToken ct = default);
    Task<UpdateResult> StageCandidateAsync(UpdateCandidate candidate, CancellationToken ct = default);
    Task<UpdateResult> VerifyStagedAsync(CancellationToken ct = default);
    Task<UpdateResult> BeginInstallAsync(CancellationToken ct = default);
    /// <summary>
    /// Takes a reason string and returns no result object, unlike the steps above.
    /// </summary>
    Task FailSafeAsync(string reason, CancellationToken ct = default);
}
