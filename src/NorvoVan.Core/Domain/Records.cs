/*
 * Immutable records for a workspace's business setup: a checked business profile, VAT
 * registration, per-department enabled flags keyed by department id, and attention items;
 * SetupRequest carries the same profile, VAT and department map that WorkspaceSnapshot holds.
 */
namespace NorvoVan.Core;

public sealed record BusinessProfile(
    string BusinessName,
    string? TradingName,
    BusinessStructure Structure,
    BusinessStyle Style)
{
    /// <summary>
    /// Rejects a null, empty or whitespace-only business name, trims it, and turns a blank trading
    /// name into null, so "  Acme " with trading name " " gives "Acme" and null.
    /// </summary>
    public static BusinessProfile Create(
        string businessName,
        string? tradingName,
        BusinessStructure structure,
        BusinessStyle style)
    {
        if (string.IsNullOrWhiteSpace(businessName))
            throw new ArgumentException("Business name is required.", nameof(businessName));

        return new BusinessProfile(
            businessName.Trim(),
            string.IsNullOrWhiteSpace(tradingName) ? null : tradingName.Trim(),
            structure,
            style);
    }
}

public sealed record VatSettings(
    bool IsRegistered,
    string? VatNumber);

public sealed partial record AttentionItem(
    Guid Id,
    AttentionCategory Category,
    string Title,
    string Message,
    string SourceDepartmentId,
    string? LogicalKey = null,
    Guid? EntityId = null,
    string? ActionLabel = null,
    string? Why = null);

public sealed record DepartmentConfiguration(
    string DepartmentId,
    bool IsEnabled);

/// <summary>
/// Profile and Vat may be null here, unlike in SetupRequest.
/// </summary>
public sealed record WorkspaceSnapshot(
    Guid WorkspaceId,
    bool SetupCompleted,
    BusinessProfile? Profile,
    VatSettings? Vat,
    IReadOnlyDictionary<string, bool> Departments);

public sealed record SetupRequest(
    BusinessProfile Profile,
    VatSettings Vat,
    IReadOnlyDictionary<string, bool> Departments);
