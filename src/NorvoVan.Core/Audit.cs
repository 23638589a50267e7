using System.Security.Cryptography;

namespace NorvoVan.Core;

/// <summary>
/// Stable event-type identifiers promised by the technical specification for foundation events.
/// Centralised so no caller has to hand-type machine identifiers.
/// </summary>
public static class AuditEventTypes
{
    /// <summary>
    /// These are stable identifiers, not labels. Changing one leaves already stored events under
    /// the old string, and anything matching on the constant would stop finding them. Add new types
    /// as new constants instead of editing existing ones.
    /// </summary>
    public const string WorkspaceCreated = "WORKSPACE_CREATED";
    public const string BusinessProfileCreated = "BUSINESS_PROFILE_CREATED";
    public const string SetupCompleted = "SETUP_COMPLETED";
    public const string BusinessProfileUpdated = "BUSINESS_PROFILE_UPDATED";
    public const string VatSettingChanged = "VAT_SETTING_CHANGED";
    /// <summary>
    /// Enabling and disabling are separate types rather than one type with a flag, so each event
    /// names its own direction.
    /// </summary>
    public const string DepartmentEnabled = "DEPARTMENT_ENABLED";
    public const string DepartmentDisabled = "DEPARTMENT_DISABLED";
}

/// <summary>Verification state of the tamper-evident audit chain.</summary>
public enum AuditIntegrityStatus
{
    /// <summary>Every event was appended by this build: the chain is intact.</summary>
    Valid,
    /// <summary>The chain does not match: an event was altered, removed, or reordered.</summary>
    Broken,
    /// <summary>
    /// The oldest events predate hashing (this build stores no hash for them). There is
    /// nothing to verify against and nothing is destroyed. Reported so the screen can say
    /// "unverified (legacy)" instead of a false "valid".
    /// </summary>
    UnverifiedLegacy
}

/// <summary>
/// How the audit history is answered. Read-only; secret-bearing payloads are redacted
/// at write time (Redaction.cs), never at read time, so this is safe to display.
/// </summary>
public sealed record AuditEventView(
    long Id,
    string Type,
    string CreatedLocal,
    string ActorUserId,
    string ActorDepartmentId,
    string Payload,
    bool ChainHashPresent);

/// <summary>
/// The local street address the spec requires before the app can begin. Held as
/// separate answers so no single opaque blob is stored; the default country code
/// is filled in where the user leaves it blank.
/// </summary>
public sealed record BusinessAddress(
    string Line1,
    string? Line2,
    string Town,
    string? County,
    string Postcode,
    string Country);
