/*
 * Immutable records that carry customer data: the paging and filter input for a customer search, a
 * full customer view, a possible-duplicate result and the input for creating a customer.
 */
namespace NorvoVan.Core;

/// <summary>
/// With no arguments this asks for no search text, the "All" filter and any pipeline state, with
/// Offset 0 and Limit 100.
/// </summary>
public sealed record CustomerQuery(string? Search = null, string Filter = "All", PipelineState? Pipeline = null, int Offset = 0, int Limit = 100);

/// <summary>
/// Unlike the draft, text fields here are non-nullable, and contact details arrive as a list of
/// contact-method records rather than single email and phone strings.
/// </summary>
public sealed record CustomerDetail(Guid Id, AccountKind Kind, string DisplayName, string LegalName, RelationshipState Relationship, PipelineState Pipeline, bool NeedsReview, bool IsArchived, bool DoNotContact,
    string SuppressionReason, DateOnly? FollowUpOn, LegalForm LegalForm, ValueOrigin LegalFormOrigin, PreferredContactMethod PreferredContact, ConsentState MarketingConsent,
    bool AppointmentNotificationsAllowed, bool WaitingListNotificationsAllowed,
    IReadOnlyList<ContactMethodRecord> ContactMethods,
    string Website, string AddressLine1, string AddressLine2, string Town, string County, string Postcode,
    IReadOnlyList<CustomerNote> Notes, IReadOnlyList<string> Activity);

/// <summary>
/// Links an existing customer's Id to a confidence level and the reason codes behind it.
/// </summary>
public sealed record DuplicateMatch(Guid ExistingId, DuplicateConfidence Confidence, IReadOnlyList<string> ReasonCodes);

/// <summary>
/// Only Kind, DisplayName and LegalName must be passed, and LegalName may be null; by default a
/// draft is a contactable Prospect in the New pipeline state whose Unknown legal form is marked
/// UserConfirmed.
/// </summary>
public sealed record CustomerDraft(AccountKind Kind, string DisplayName, string? LegalName, string? ContactFirstName = null, string? ContactLastName = null, string? Email = null, string? Phone = null, string? Website = null,
    string? AddressLine1 = null, string? AddressLine2 = null, string? Town = null, string? County = null, string? Postcode = null, string? Notes = null,
    RelationshipState Relationship = RelationshipState.Prospect, PipelineState Pipeline = PipelineState.New, DateOnly? FollowUpOn = null, PreferredContactMethod PreferredContact = PreferredContactMethod.None,
    bool DoNotContact = false, string? SuppressionReason = null, LegalForm LegalForm = LegalForm.Unknown, ValueOrigin LegalFormOrigin = ValueOrigin.UserConfirmed);
