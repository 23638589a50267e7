/*
 * Declares immutable positional records for customer data: a summary with state flags and an
 * optional follow-up date, contact methods, timestamped notes and business contacts. Being
 * records, they compare by value.
 */
namespace NorvoVan.Core;

public sealed record CustomerSummary(
    Guid Id,
    string Name,
    AccountKind Kind,
    string? Email,
    string? Phone,
    string? Website,
    RelationshipState Relationship,
    PipelineState Pipeline,
    bool NeedsReview,
    bool DoNotContact,
    bool IsArchived,
    DateOnly? FollowUpOn,
    DateTimeOffset LastActivityUtc);

/// <summary>
/// Carries both a display form and a normalized form of one value; nothing here derives one from
/// the other or checks that they match.
/// </summary>
public sealed record ContactMethodRecord(
    Guid Id,
    ContactMethodKind Kind,
    string DisplayValue,
    string NormalizedValue,
    ValidationState Validation,
    bool IsPrimary);

public sealed record CustomerNote(
    Guid Id,
    string Text,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc);

public sealed record BusinessContact(
    Guid Id,
    string? FirstName,
    string? LastName,
    string DisplayName,
    string? Email,
    string? Phone);
