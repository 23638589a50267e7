/*
 * Declares the contracts an add-on host works through: enums for lifecycle state, capability and
 * network need, plus interfaces for schema migrations, entitlement checks, attention items and
 * background workers. IAddonManager extends IAddonAttentionProvider, so any manager also yields
 * attention items alongside statuses, navigation entries and development records. A schema
 * migration gets an open DbConnection together with a DbTransaction, so its statements run inside
 * a transaction that the caller supplies.
 */
using System.Data.Common;

namespace NorvoVan.Core;

public enum AddonLifecycleState
{
    Available,
    Installed,
    Enabled,
    Disabled,
    Incompatible,
    RequiresEntitlement,
    UpdateRequired,
    FailedSafe
}

public enum AddonCapability
{
    CustomerRead,
    CustomerWrite,
    JobRead,
    CommunicationPrepare,
    CommunicationSendRequest,
    MoneyRead,
    MainBrainContribute,
    NetworkAccess,
    BackgroundWork,
    Settings
}

public enum AddonNetworkRequirement
{
    NoNetwork,
    OptionalNetwork,
    NetworkRequiredForFeature
}

public interface IAddonSchemaMigration
{
    int Version { get; }
    Task ApplyAsync(DbConnection connection, DbTransaction transaction, CancellationToken ct);
}

public interface IAddonEntitlementProvider
{
    Task<bool> IsEntitledAsync(string entitlementKey, CancellationToken ct = default);
}

public interface IAddonAttentionProvider
{
    Task<IReadOnlyList<AttentionItem>> GetAddonAttentionAsync(CancellationToken ct = default);
}

public interface IAddonBackgroundWorker
{
    string Id { get; }
    Task RunAsync(CancellationToken ct);
}

public interface IAddonManager : IAddonAttentionProvider
{
    Task InitializeAsync(CancellationToken ct = default);
    Task<IReadOnlyList<AddonStatus>> GetStatusesAsync(CancellationToken ct = default);
    Task SetEnabledAsync(string addonId, bool enabled, CancellationToken ct = default);
    Task RetryAsync(string addonId, CancellationToken ct = default);
    Task<IReadOnlyList<AddonNavigationEntry>> GetNavigationAsync(CancellationToken ct = default);
    /// <summary>
    /// The limit defaults to 200 when the caller omits it.
    /// </summary>
    Task<IReadOnlyList<AddonDataRecord>> QueryDevelopmentRecordsAsync(int limit = 200, CancellationToken ct = default);
    Task<Guid> AddDevelopmentRecordAsync(string label, CancellationToken ct = default);
    /// <summary>
    /// A plain long property, so the count can be read without awaiting.
    /// </summary>
    long RunningWorkerCount { get; }
}
