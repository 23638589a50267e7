/*
 * Immutable records for a licence entitlement, its products and coverage, the signed document that
 * carries it, and the request shapes for activating, refreshing and deactivating an installation.
 */
using System.Text.Json;

namespace NorvoVan.Core;

/// <summary>
/// EntitledUntil may be left out and then defaults to null.
/// </summary>
public sealed record ProductEntitlement(string ProductId, ProductOwnership Ownership, DateOnly PurchasedOn, DateOnly? EntitledUntil = null);

public sealed record SignedEntitlementPayload(string LicenceId, string CustomerReference, IReadOnlyList<ProductEntitlement> Products, UpdateCoverageMode UpdatesMode, DateOnly? FeatureUpdatesUntil, int Generation, int? MaxActivations, LicenceStanding Standing, DateTimeOffset IssuedAt);

/// <summary>
/// Keeps the payload as a string next to its signature and the key id it names.
/// </summary>
public sealed record SignedEntitlementDocument(string KeyId, string Payload, string Signature);

public sealed record LicenceActivationRequest(string LicenceKey, string InstallationId, string OfficeVersion);
public sealed record LicenceRefreshRequest(string LicenceId, string InstallationId, string ActivationToken, int CurrentGeneration);
public sealed record LicenceDeactivationRequest(string LicenceId, string InstallationId, string ActivationToken);
