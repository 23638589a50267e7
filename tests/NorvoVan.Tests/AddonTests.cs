using Microsoft.Data.Sqlite;
using NorvoVan.Core;
using NorvoVan.Infrastructure;
using Xunit;

namespace NorvoVan.Tests;

public class AddonTests
{
    // As App.xaml.cs builds it with --development-addons: the licence service is the entitlement provider.
    static AddonManager Addons(Workspace w, IAddonEntitlementProvider licence, params IFirstPartyAddon[] addons) => new(w.Database, w.Clock, licence, addons, w.Keys);

    static MainBrain Brain(Workspace w, AddonManager addons) => new(w.Repository, w.Clock, new NullPerformanceRecorder(), null, null, null, null, null, null, null, addons);

    static async Task<bool> TableExists(Workspace w)
    {
        await using var c = await w.Database.OpenAsync();
        await using var q = c.CreateCommand();
        q.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE name='development_addon_records'";
        return Convert.ToInt32(await q.ExecuteScalarAsync()) == 1;
    }

    static async Task Sql(Workspace w, string sql)
    {
        await using var c = await w.Database.OpenAsync();
        await using var q = c.CreateCommand();
        q.CommandText = sql;
        await q.ExecuteNonQueryAsync();
    }

    [Fact]
    public async Task LicensedDevelopmentAddonRunsStoresRecordsAndReachesTheDashboard()
    {
        using var w = await new Workspace().OpenAsync();
        var licence = await DevelopmentLicensing.ActivatedAsync(w, DevelopmentLicensingFixture.LifetimeAddonKey);
        var addons = Addons(w, licence, new DevelopmentTestAddon());
        await Sql(w, "CREATE TRIGGER no_migrations BEFORE INSERT ON addon_schema_migrations BEGIN SELECT RAISE(ABORT, 'disk trouble'); END");
        await addons.InitializeAsync();
        Assert.Equal(("Couldn't Start", "ADDON_START_FAILED"), (await addons.GetStatusesAsync()).Select(x => (x.CustomerStatus, x.SafeErrorCode)).Single());
        await Sql(w, "DROP TRIGGER no_migrations");
        await addons.RetryAsync(DevelopmentTestAddon.Id);

        Assert.True(await TableExists(w));
        var status = (await addons.GetStatusesAsync()).Single();
        Assert.Equal((DevelopmentTestAddon.Id, AddonLifecycleState.Enabled, true, true, "On"), (status.Id, status.State, status.Enabled, status.Entitled, status.CustomerStatus));
        Assert.Equal("development-test", (await addons.GetNavigationAsync()).Single().Id);
        Assert.Equal(1, addons.RunningWorkerCount);

        var id = await addons.AddDevelopmentRecordAsync("  First test record ");
        Assert.Equal((id, "First test record"), (await addons.QueryDevelopmentRecordsAsync()).Select(x => (x.Id, x.Label)).Single());
        var dashboard = await Brain(w, addons).ProjectDashboardAsync();
        Assert.Contains(dashboard.Information!, x => x.Title == "Development Test Add-on is on" && x.SourceDepartmentId == DevelopmentTestAddon.Id);

        await addons.SetEnabledAsync(status.Id, false);
        Assert.Empty(await addons.GetNavigationAsync());
        Assert.Equal(0, addons.RunningWorkerCount);
        Assert.DoesNotContain((await Brain(w, addons).ProjectDashboardAsync()).Information!, x => x.SourceDepartmentId == DevelopmentTestAddon.Id);
        Assert.Equal("Turned Off", (await addons.GetStatusesAsync()).Single().CustomerStatus);
    }

    [Fact]
    public async Task EntitlementComesFromTheLicence()
    {
        using var w = await new Workspace().OpenAsync();
        var (licence, server) = DevelopmentLicensing.Create(w);
        Assert.True((await licence.ActivateAsync(DevelopmentLicensingFixture.ActiveCoreKey)).Success); // core only
        var addons = Addons(w, licence, new DevelopmentTestAddon());
        await addons.InitializeAsync();

        var status = (await addons.GetStatusesAsync()).Single();
        Assert.Equal((AddonLifecycleState.RequiresEntitlement, false, false, "ENTITLEMENT_REQUIRED"), (status.State, status.Enabled, status.Entitled, status.SafeErrorCode));
        Assert.False(await TableExists(w));
        Assert.Empty(await addons.GetNavigationAsync());
        Assert.Equal("This add-on isn't available with your current licence.", (await Assert.ThrowsAsync<InvalidOperationException>(() => addons.SetEnabledAsync(DevelopmentTestAddon.Id, true))).Message);
        await Assert.ThrowsAsync<SqliteException>(() => addons.AddDevelopmentRecordAsync("Not allowed"));

        // The licence gains the add-on: after a refresh it can be turned on.
        server.Grant("licence-a", new ProductEntitlement(DevelopmentTestAddon.Entitlement, ProductOwnership.Perpetual, DateOnly.FromDateTime(DateTime.Today)));
        Assert.True((await licence.RefreshAsync()).Success);
        await addons.InitializeAsync();
        await addons.SetEnabledAsync(DevelopmentTestAddon.Id, true);
        Assert.Equal(AddonLifecycleState.Enabled, (await addons.GetStatusesAsync()).Single().State);
        Assert.Equal(1, addons.RunningWorkerCount);

        // The device is deactivated: the next start blocks the add-on again and stops its worker.
        Assert.True((await licence.DeactivateAsync()).Success);
        await addons.InitializeAsync();
        Assert.Equal(AddonLifecycleState.RequiresEntitlement, (await addons.GetStatusesAsync()).Single().State);
        Assert.Equal(0, addons.RunningWorkerCount);
        Assert.Empty(await addons.GetNavigationAsync());

        // Without --development-addons there is no development add-on to hold records.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Addons(w, licence).QueryDevelopmentRecordsAsync());
    }
}
