/*
 * Carry a licence API call's outcome (success flag, code, optional signed entitlement and
 * activation token) and a display-ready summary of licence status, ownership, updates and add-ons.
 */
namespace NorvoVan.Core;

public sealed record LicenceApiResult(
    bool Success,
    string Code,
    SignedEntitlementDocument? Entitlement = null,
    string? ActivationToken = null);

public sealed record LicenceView(
    string Status,
    string? MaskedKey,
    string? CoreOwnership,
    string Updates,
    IReadOnlyDictionary<string, string> Addons,
    bool CanRefresh,
    bool CanDeactivate,
    string Message);
