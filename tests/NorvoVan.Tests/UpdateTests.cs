/*
 * Runs the update service end to end: checking a feed, staging a package with progress, installing
 * it and recording history. It also checks that releases failing licence cover, signature or
 * package-hash checks are refused. Updates assembles the service the way the application does.
 * Release signs a manifest whose hash and length come from the exact package bytes, so a test can
 * serve different bytes to break the match. Feeds come from the development fixture, an in-memory
 * feed, or a folder read by PrivateFileUpdateFeed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorvoVan.Core;
using NorvoVan.Infrastructure;
using Xunit;

namespace NorvoVan.Tests;

public class UpdateTests
{
    /// <summary>
    /// Release dates use the machine's current date.
    /// </summary>
    static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Collects progress values on the calling thread, so the last value can be read as soon as
    /// staging returns.
    /// </summary>
    sealed class Reports(List<int> values) : IProgress<int> { public void Report(int value) => values.Add(value); }

    // As App.xaml.cs builds it: the channel and the feed/verifier it chose, the licence service, backups and the workspace key.
    static UpdateService Updates(Workspace w, ILicenceService licence, IUpdateFeed feed, ReleaseManifestVerifier verifier, ReleaseChannel channel)
        => new(w.Paths, feed, verifier, licence, new BackupService(w.Paths, w.Keys, w.Clock), new RecoveryKeyService(w.Paths, w.Keys), w.Keys, w.Clock, channel);

    /// <summary>
    /// The payload records the package length and its uppercase hex SHA-256. The corrupt-package
    /// test shows staging refuses bytes that do not match them.
    /// </summary>
    static SignedReleaseManifest Release(ECDsa key, string keyId, string version, byte[] package, string uri, ReleaseChannel channel, DateOnly generation)
        => ReleaseManifestVerifier.Sign(new ReleaseManifestPayload("test-" + version, version, Today, UpdateClassification.Feature, "1.0.0", generation, uri, package.Length,
            Convert.ToHexString(SHA256.HashData(package)), "Notes " + version, 17, channel), keyId, key);

    [Fact]
    public async Task DevelopmentUpdateIsCheckedStagedAndInstalled()
    {
        using var w = await new Workspace().OpenAsync();
        var licence = await DevelopmentLicensing.ActivatedAsync(w, DevelopmentLicensingFixture.ActiveCoreKey);
        var (feed, verifier) = DevelopmentUpdateFixture.Create(w.Paths);
        var updates = Updates(w, licence, feed, verifier, ReleaseChannel.DevelopmentInternal);
        Assert.Equal("1.2.0", (await updates.GetViewAsync()).CurrentVersion);

        // Passing true makes this a manual check, which reports errors; passing false makes it
        // automatic.
        var candidate = await updates.CheckAsync(true);
        Assert.NotNull(candidate);
        Assert.Equal("2.0.0", candidate.Version);
        var progress = new List<int>();
        await updates.StageAsync(candidate, new Reports(progress));
        // The last progress value reported during staging is 100.
        Assert.Equal(100, progress.Last());
        Assert.True((await updates.GetViewAsync()).CanInstall);

        await updates.InstallStagedAsync();
        var view = await updates.GetViewAsync();
        Assert.Equal("2.0.0", view.CurrentVersion);
        Assert.False(view.CanInstall);
        Assert.Equal(("2.0.0", "success"), (view.History.Single().Version, view.History.Single().Result));
        // After installing, 2.0.0 is the current version and the feed has nothing newer, so the
        // check returns null.
        Assert.Null(await updates.CheckAsync(true));
    }

    [Fact]
    public async Task UntrustedCorruptAndUncoveredReleasesAreRefused()
    {
        using var w = await new Workspace().OpenAsync();
        var (feed, verifier) = DevelopmentUpdateFixture.Create(w.Paths);

        // The feature release dated after the licence's update cover is not offered, and can't be staged.
        var expired = await DevelopmentLicensing.ActivatedAsync(w, DevelopmentLicensingFixture.ExpiredAddonKey);
        var uncovered = Updates(w, expired, feed, verifier, ReleaseChannel.DevelopmentInternal);
        Assert.Null(await uncovered.CheckAsync(true));
        var covered = await DevelopmentLicensing.ActivatedAsync(w, DevelopmentLicensingFixture.LifetimeAddonKey);
        var offered = (await Updates(w, covered, feed, verifier, ReleaseChannel.DevelopmentInternal).CheckAsync(true))!;
        // The expired key is activated again after the covered check, so the staging attempt runs
        // under the expired cover and throws, even though the release was offered to the covered
        // service.
        await expired.ActivateAsync(DevelopmentLicensingFixture.ExpiredAddonKey);
        await Assert.ThrowsAsync<InvalidOperationException>(() => uncovered.StageAsync(offered));

        // Manifests signed by a key that is not trusted fail a manual check; an automatic check stays quiet.
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The key id the fixture signs with is mapped to an unrelated public key, so the signature
        // check fails.
        var untrusting = new ReleaseManifestVerifier(new Dictionary<string, byte[]> { ["phase12-development"] = stranger.ExportSubjectPublicKeyInfo() });
        var licence = await DevelopmentLicensing.ActivatedAsync(w, DevelopmentLicensingFixture.LifetimeAddonKey);
        var wrongKey = Updates(w, licence, feed, untrusting, ReleaseChannel.DevelopmentInternal);
        await Assert.ThrowsAsync<CryptographicException>(() => wrongKey.CheckAsync(true));
        Assert.Null(await wrongKey.CheckAsync(false));

        // A package whose bytes don't match the signed hash is not staged.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var package = Encoding.UTF8.GetBytes("NorvoVan synthetic package 3.0.0");
        // Flipping the lowest bit of the last byte keeps the length the same but changes the hash.
        var tampered = package.ToArray(); tampered[^1] ^= 1;
        // The feed serves the tampered bytes under the uri the manifest names, while the manifest
        // carries the hash of the original package.
        var corruptFeed = new LocalDevelopmentUpdateFeed([Release(key, "dev", "3.0.0", package, "development://3.0.0", ReleaseChannel.DevelopmentInternal, Today)], new Dictionary<string, byte[]> { ["development://3.0.0"] = tampered });
        var corrupt = Updates(w, licence, corruptFeed, new ReleaseManifestVerifier(new Dictionary<string, byte[]> { ["dev"] = key.ExportSubjectPublicKeyInfo() }), ReleaseChannel.DevelopmentInternal);
        await Assert.ThrowsAsync<InvalidDataException>(async () => await corrupt.StageAsync((await corrupt.CheckAsync(true))!));
        Assert.False((await corrupt.GetViewAsync()).CanInstall);
        await Assert.ThrowsAsync<InvalidOperationException>(() => corrupt.InstallStagedAsync());
        // The failed staging is written to the audit log in the logs folder with this code.
        Assert.Contains("PACKAGE_INTEGRITY_FAILED", await File.ReadAllTextAsync(Path.Combine(w.Paths.LogsDirectory, "update-audit.jsonl")));
    }

    [Fact]
    public async Task PrivateFeedFindsTheLowestNewerReleaseOnItsChannel()
    {
        using var w = await new Workspace().OpenAsync();
        var licence = await DevelopmentLicensing.ActivatedAsync(w, DevelopmentLicensingFixture.ActiveCoreKey);
        // --private-update-feed=DIR: releases.json, the packages and release.spki in one folder.
        var dir = Directory.CreateDirectory(Path.Combine(w.Paths.Root, "private-feed")).FullName;
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        await File.WriteAllBytesAsync(Path.Combine(dir, "release.spki"), key.ExportSubjectPublicKeyInfo());
        var releases = new List<SignedReleaseManifest>();
        // The releases are listed out of version order, with 1.2.1 on Stable. The result therefore
        // depends on channel filtering and version comparison, not on file order.
        foreach (var (version, channel) in new[] { ("1.4.0", ReleaseChannel.PrivateTest), ("1.2.1", ReleaseChannel.Stable), ("1.3.0", ReleaseChannel.PrivateTest) })
        {
            var package = Encoding.UTF8.GetBytes("private package " + version);
            await File.WriteAllBytesAsync(Path.Combine(dir, $"setup-{version}.exe"), package);
            releases.Add(Release(key, "private-test", version, package, $"setup-{version}.exe", channel, Today));
        }
        await File.WriteAllTextAsync(Path.Combine(dir, "releases.json"), JsonSerializer.Serialize(releases));

        // The verifier's key id matches the one each release was signed with, and its key is read
        // back from the folder's release.spki.
        var updates = Updates(w, licence, new PrivateFileUpdateFeed(dir), new ReleaseManifestVerifier(new Dictionary<string, byte[]> { { "private-test", File.ReadAllBytes(Path.Combine(dir, "release.spki")) } }), ReleaseChannel.PrivateTest);
        var candidate = await updates.CheckAsync(true);
        // 1.2.1 is on another channel and 1.4.0 is newer than 1.3.0, so 1.3.0 is the lowest newer
        // release on this channel.
        Assert.Equal("1.3.0", candidate?.Version);
        await updates.StageAsync(candidate!);
        Assert.True((await updates.GetViewAsync()).CanInstall);
        // After staging, the service reports RequiresRestart.
        Assert.True(updates.RequiresRestart);
    }
}
