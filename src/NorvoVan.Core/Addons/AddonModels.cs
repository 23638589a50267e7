/*
 * Immutable records that describe first-party add-ons: a manifest with version bounds,
 * capabilities, navigation and settings entries, and a status snapshot.
 */
namespace NorvoVan.Core;

public sealed record AddonSettingsEntry(string Id, string Label, string Description);

/// <summary>
/// Record equality compares the set and list members by reference, so two manifests with identical
/// contents in separate collections are not equal; DevelopmentOnly defaults to false and
/// EntitlementKey to null.
/// </summary>
public sealed record FirstPartyAddonManifest(
    string Id,
    string Name,
    string Description,
    Version Version,
    Version MinimumOfficeVersion,
    Version MaximumOfficeVersion,
    IReadOnlySet<AddonCapability> Capabilities,
    AddonNetworkRequirement NetworkRequirement,
    IReadOnlyList<string> RequiredDepartmentIds,
    IReadOnlyList<AddonNavigationEntry> Navigation,
    IReadOnlyList<AddonSettingsEntry> Settings,
    bool DevelopmentOnly = false,
    string? EntitlementKey = null);

/// <summary>
/// Version is plain text here, unlike the manifest's Version type, and SafeErrorCode is null unless
/// given.
/// </summary>
public sealed record AddonStatus(
    string Id,
    string Name,
    string Description,
    string Version,
    AddonLifecycleState State,
    bool Enabled,
    bool Entitled,
    bool DevelopmentOnly,
    string CustomerStatus,
    string? SafeErrorCode = null);

/// <summary>Add-on storage record. It never stores credentials or raw platform profile data.</summary>
public sealed record AddonDataRecord(Guid Id, string Label, DateTimeOffset CreatedUtc);
