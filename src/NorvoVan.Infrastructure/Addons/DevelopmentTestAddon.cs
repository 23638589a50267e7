/*
 * Declares a built-in add-on that needs no network. Its manifest lists three capabilities, one
 * navigation entry and one settings entry, and it requires the "development.test" entitlement. The
 * add-on supplies a single schema migration that creates a local table, a single background worker
 * that only waits, and a fixed informational attention item.
 */
using System.Data.Common;
using NorvoVan.Core;

namespace NorvoVan.Infrastructure;

/// Internal first-party framework proof: no network, no secret, no external action.
public sealed class DevelopmentTestAddon : IFirstPartyAddon
{
    public const string Id = "weltalia.development.test";
    public const string Entitlement = "development.test";
    /// <summary>
    /// The navigation id "development-test" is the same name as the "addon:development-test" target
    /// used by the attention item, so opening that item leads to this add-on's page.
    /// </summary>
    public FirstPartyAddonManifest Manifest { get; } = new(Id, "Development Test Add-on",
        "Harmless local records proving the optional add-on framework.", new Version(1, 0, 0), new Version(1, 0, 0), null,
        new HashSet<AddonCapability> { AddonCapability.BackgroundWork, AddonCapability.Settings, AddonCapability.MainBrainContribute },
        AddonNetworkRequirement.NoNetwork, Array.Empty<string>(),
        new[] { new AddonNavigationEntry("development-test", "Test Add-on", "Development-only framework proof") },
        new[] { new AddonSettingsEntry("development-toggle", "Development toggle", "Harmless test setting") }, true, Entitlement);
    /// <summary>
    /// There is one migration, at version 1. Changing the table shape would need another migration
    /// with a higher version rather than an edit to this one.
    /// </summary>
    public IReadOnlyList<IAddonSchemaMigration> Migrations { get; } = new[] { new DevelopmentMigration() };
    public IReadOnlyList<IAddonBackgroundWorker> BackgroundWorkers { get; } = new[] { new IdleDevelopmentWorker() };

    /// <summary>
    /// Returns an already completed task holding exactly one item with an empty Guid, so no I/O or
    /// awaiting happens here.
    /// </summary>
    public Task<IReadOnlyList<AttentionItem>> GetAttentionAsync(CancellationToken ct)
        => Task.FromResult<IReadOnlyList<AttentionItem>>(new[] { new AttentionItem(
            Guid.Empty, AttentionCategory.Information, "Development Test Add-on is on",
            "Its local worker is idle and requires no network.", Id, "addon:development-test", null,
            "Open Test Add-on") });

    private sealed class DevelopmentMigration : IAddonSchemaMigration
    {
        public int Version => 1;
        /// <summary>
        /// Runs on the caller's connection and inside the caller's transaction. Because of IF NOT
        /// EXISTS, running it again leaves an existing table and index untouched.
        /// </summary>
        public async Task ApplyAsync(DbConnection connection, DbTransaction transaction, CancellationToken ct)
        {
            await using var q = connection.CreateCommand();
            // Attaches the command to the caller's transaction, so the table and index are
            // committed or rolled back together with the rest of that migration work.
            q.Transaction = transaction;
            q.CommandText = "CREATE TABLE IF NOT EXISTS development_addon_records(id TEXT PRIMARY KEY,label_encrypted TEXT NOT NULL,created_utc TEXT NOT NULL);" +
                            "CREATE INDEX IF NOT EXISTS ix_development_addon_records_created ON development_addon_records(created_utc DESC);";
            await q.ExecuteNonQueryAsync(ct);
        }
    }

    private sealed class IdleDevelopmentWorker : IAddonBackgroundWorker
    {
        public string Id => "development-idle";
        /// <summary>
        /// Never finishes on its own. When the token is cancelled, Task.Delay throws a
        /// TaskCanceledException, and that ends the worker.
        /// </summary>
        public async Task RunAsync(CancellationToken ct) => await Task.Delay(Timeout.InfiniteTimeSpan, ct);
    }
}
