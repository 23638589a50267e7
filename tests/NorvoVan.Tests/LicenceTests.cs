/*
 * Tests drive SignedLicenceService against a local development licence server that signs
 * entitlements with its own key. They cover activation, refresh, deactivation, refusal codes,
 * offline behaviour, device limits, revocation and update-cover eligibility. DevelopmentLicensing
 * registers the server's public key in the verifier, so entitlements that server signs verify.
 * Tests that build a verifier with an empty or different key set show what happens when that trust
 * is missing. Each test opens its own Workspace, and services built on the same Workspace read and
 * write the same stored licence state.
 */
using System.Security.Cryptography;
using NorvoVan.Core;
using NorvoVan.Infrastructure;
using Xunit;

namespace NorvoVan.Tests;

/// <summary>SignedLicenceService as App.xaml.cs builds it with --development-licensing.</summary>
public static class DevelopmentLicensing
{
    /// <summary>
    /// The server is returned as well, so a test can grant entitlements or take it offline after
    /// activating. The verifier holds exactly one key, the server's public key, under the key
    /// identifier shown. Secrets default to a fresh TestSecrets when none is passed.
    /// </summary>
    public static (SignedLicenceService Licence, LocalDevelopmentLicenceServer Server) Create(Workspace w, ISecretStore? secrets = null)
    {
        var server = DevelopmentLicensingFixture.Create(w.Paths);
        return (new SignedLicenceService(w.Paths, secrets ?? new TestSecrets(), server, new EntitlementVerifier(new Dictionary<string, byte[]> { { "phase11-development", server.PublicKey } }), w.Clock), server);
    }

    /// <summary>
    /// Fails the calling test through Assert if activation does not succeed, so callers receive a
    /// service already holding a verified entitlement. The server is discarded, so the caller
    /// cannot change what it grants afterwards.
    /// </summary>
    public static async Task<SignedLicenceService> ActivatedAsync(Workspace w, string key)
    {
        var (licence, _) = Create(w);
        Assert.True((await licence.ActivateAsync(key)).Success);
        return licence;
    }
}

public class LicenceTests
{
    /// <summary>
    /// Local calendar date, captured once when the class loads. The expected cover dates and grant
    /// dates below are all built from it.
    /// </summary>
    static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    [Fact]
    public async Task ActivateRefreshAndDeactivateThroughTheDevelopmentServer()
    {
        using var w = new Workspace();
        var (licence, server) = DevelopmentLicensing.Create(w);
        Assert.Equal("Not activated", (await licence.GetViewAsync()).Status);

        // The key is given in lower case with surrounding spaces. Success shows activation trims
        // and case-folds it, and the view masks all but the last group, which it shows
        // upper-cased.
        var activated = await licence.ActivateAsync(" slo-7kmr-3txf-9wqh-6npd ");
        Assert.True(activated.Success);
        var view = await licence.GetViewAsync();
        Assert.Equal(("Activated", "•••• 6NPD", "Owned"), (view.Status, view.MaskedKey, view.CoreOwnership));
        // This key's cover runs one year from today, formatted as day, full month name and year.
        Assert.Equal($"Updates included until {Today.AddYears(1):dd MMMM yyyy}", view.Updates);
        Assert.Empty(view.Addons);
        Assert.True(await licence.OwnsCoreAsync());
        Assert.False(await licence.IsEntitledAsync(DevelopmentTestAddon.Entitlement));

        // Granting on the server changes nothing locally until RefreshAsync fetches and verifies
        // the new entitlement. The grant goes to licence id licence-a, which must be the licence
        // behind the key activated above.
        server.Grant("licence-a", new ProductEntitlement(DevelopmentTestAddon.Entitlement, ProductOwnership.Perpetual, Today));
        Assert.True((await licence.RefreshAsync()).Success);
        Assert.Equal("Owned", (await licence.GetViewAsync()).Addons[DevelopmentTestAddon.Entitlement]);
        Assert.True(await licence.IsEntitledAsync(DevelopmentTestAddon.Entitlement));
        // A refresh that changes entitlements appends an ENTITLEMENT_CHANGED entry to
        // licence-audit.jsonl in the logs directory.
        Assert.Contains("ENTITLEMENT_CHANGED", await File.ReadAllTextAsync(Path.Combine(w.Paths.LogsDirectory, "licence-audit.jsonl")));

        Assert.True((await licence.DeactivateAsync()).Success);
        Assert.Equal("Not activated", (await licence.GetViewAsync()).Status);
        Assert.False(await licence.OwnsCoreAsync());
        Assert.Equal("NOT_ACTIVATED", (await licence.RefreshAsync()).Code);
    }

    [Fact]
    public async Task RefusalsAndOfflineKeepTheLicenceCheckInForce()
    {
        using var w = new Workspace();
        var (licence, server) = DevelopmentLicensing.Create(w);
        // A key the server does not know gives INVALID_KEY, while blank input gives KEY_REQUIRED.
        // Neither leaves core ownership behind.
        Assert.Equal("INVALID_KEY", (await licence.ActivateAsync("SLO-0000-0000-0000-0000")).Code);
        Assert.Equal("KEY_REQUIRED", (await licence.ActivateAsync("  ")).Code);
        Assert.False(await licence.OwnsCoreAsync());

        // The default App wiring: no licence server configured, no trusted key.
        var unavailable = new SignedLicenceService(w.Paths, new TestSecrets(), new UnavailableLicenceApi(), new EntitlementVerifier(new Dictionary<string, byte[]>()), w.Clock);
        // With no server and no trusted key, a first activation returns
        // FIRST_ACTIVATION_NEEDS_INTERNET as a result rather than throwing.
        var offline = await unavailable.ActivateAsync(DevelopmentLicensingFixture.ActiveCoreKey);
        Assert.Equal((false, "FIRST_ACTIVATION_NEEDS_INTERNET"), (offline.Success, offline.Code));

        // An entitlement from a key that is not trusted: activation fails safely (no exception for the gate) and stores nothing.
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Uses the same key identifier as the server but binds it to a freshly generated key, so
        // the server's signatures cannot verify.
        var untrusting = new EntitlementVerifier(new Dictionary<string, byte[]> { { "phase11-development", stranger.ExportSubjectPublicKeyInfo() } });
        var wrongKey = new SignedLicenceService(w.Paths, new TestSecrets(), server, untrusting, w.Clock);
        var refused = await wrongKey.ActivateAsync(DevelopmentLicensingFixture.ActiveCoreKey);
        Assert.False(refused.Success);
        // The refused activation stored nothing that licence, which shares the same paths, would
        // read as activated.
        Assert.Equal("Not activated", (await licence.GetViewAsync()).Status);

        // Activated, then the licence service goes offline: refresh keeps the last verified entitlement.
        Assert.True((await licence.ActivateAsync(DevelopmentLicensingFixture.ActiveCoreKey)).Success);
        // Going offline after a good activation: refresh reports REFRESH_FAILED_SAFE and
        // deactivation is refused, yet the cached entitlement still grants core ownership.
        server.Available = false;
        Assert.Equal("REFRESH_FAILED_SAFE", (await licence.RefreshAsync()).Code);
        Assert.Equal("DEACTIVATION_NEEDS_INTERNET", (await licence.DeactivateAsync()).Code);
        Assert.True(await licence.OwnsCoreAsync());

        // The cached entitlement read with a verifier that does not trust its signer.
        Assert.Equal("Licence needs attention", (await wrongKey.GetViewAsync()).Status);
        Assert.False(await wrongKey.OwnsCoreAsync());

        // A licence for three devices refuses a fourth installation, not a repeat one.
        server.Available = true;
        var trusted = new EntitlementVerifier(new Dictionary<string, byte[]> { { "phase11-development", server.PublicKey } });
        // Four services over the same paths, each counted by the server as a separate
        // installation. The first three fill this key's limit of three devices.
        var devices = Enumerable.Range(0, 4).Select(_ => new SignedLicenceService(w.Paths, new TestSecrets(), server, trusted, w.Clock)).ToList();
        foreach (var device in devices.Take(3)) Assert.True((await device.ActivateAsync(DevelopmentLicensingFixture.LifetimeAddonKey)).Success);
        Assert.Equal("ACTIVATION_LIMIT", (await devices[3].ActivateAsync(DevelopmentLicensingFixture.LifetimeAddonKey)).Code);
        // Activating the first installation again succeeds, so a device already counted does not
        // take up another place.
        Assert.True((await devices[0].ActivateAsync(DevelopmentLicensingFixture.LifetimeAddonKey)).Success);
    }

    [Fact]
    public async Task RevokedLicenceIsNotEntitled()
    {
        using var w = new Workspace();
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var products = new List<ProductEntitlement> { new("weltalia.office.core", ProductOwnership.Perpetual, Today), new(DevelopmentTestAddon.Entitlement, ProductOwnership.Perpetual, Today) };
        // Built directly so the licence can carry a Revoked standing. Activation itself still
        // succeeds, but every later check is refused, even for a critical security release.
        var server = new LocalDevelopmentLicenceServer([new DevelopmentLicenceDefinition("licence-r", LocalDevelopmentLicenceServer.HashKey("SLO-REVO-KED0-0000-0001"), "development-r", products, UpdateCoverageMode.Lifetime, null, 3, 1, LicenceStanding.Revoked)], signer);
        var licence = new SignedLicenceService(w.Paths, new TestSecrets(), server, new EntitlementVerifier(new Dictionary<string, byte[]> { { "phase11-development", server.PublicKey } }), w.Clock);
        Assert.True((await licence.ActivateAsync("SLO-REVO-KED0-0000-0001")).Success);
        Assert.Equal("Licence needs attention", (await licence.GetViewAsync()).Status);
        Assert.False(await licence.OwnsCoreAsync());
        Assert.False(await licence.IsEntitledAsync(DevelopmentTestAddon.Entitlement));
        Assert.False(await licence.IsReleaseEligibleAsync(ReleaseKind.CriticalSecurity, Today));
    }

    [Fact]
    public async Task ReleaseEligibilityFollowsTheUpdateCover()
    {
        using var w = new Workspace();
        var (licence, _) = DevelopmentLicensing.Create(w);
        // Without activation, not even a critical security release is eligible.
        Assert.False(await licence.IsReleaseEligibleAsync(ReleaseKind.CriticalSecurity, Today));

        await licence.ActivateAsync(DevelopmentLicensingFixture.ActiveCoreKey); // updates until a year from today
        // With cover until today plus one year, a feature release dated on that last day is
        // eligible and one dated the next day is not. A critical security release three years out
        // stays eligible.
        Assert.True(await licence.IsReleaseEligibleAsync(ReleaseKind.Feature, Today.AddYears(1)));
        Assert.False(await licence.IsReleaseEligibleAsync(ReleaseKind.Feature, Today.AddYears(1).AddDays(1)));
        Assert.True(await licence.IsReleaseEligibleAsync(ReleaseKind.CriticalSecurity, Today.AddYears(3)));

        // Activating another key replaces the stored entitlement. With cover ending yesterday, a
        // feature release dated yesterday is eligible and one dated today is not, while security
        // releases stay eligible.
        await licence.ActivateAsync(DevelopmentLicensingFixture.ExpiredAddonKey); // cover ended yesterday
        Assert.False(await licence.IsReleaseEligibleAsync(ReleaseKind.Feature, Today));
        Assert.True(await licence.IsReleaseEligibleAsync(ReleaseKind.Feature, Today.AddDays(-1)));
        Assert.True(await licence.IsReleaseEligibleAsync(ReleaseKind.CriticalSecurity, Today));

        await licence.ActivateAsync(DevelopmentLicensingFixture.LifetimeAddonKey);
        // Lifetime cover is shown as Lifetime updates and keeps feature releases eligible ten
        // years ahead.
        Assert.Equal("Lifetime updates", (await licence.GetViewAsync()).Updates);
        Assert.True(await licence.IsReleaseEligibleAsync(ReleaseKind.Feature, Today.AddYears(10)));
    }
}
