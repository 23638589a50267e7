namespace NorvoVan.Core;

public sealed partial record CommunicationDraft(
    CommunicationType Type,
    CommunicationPurpose Purpose,
    CommunicationChannel Channel,
    string To,
    string Subject,
    string Body,
    Guid? CustomerId = null,
    Guid? AppointmentId = null,
    Guid? OfferId = null,
    Guid? InvoiceId = null,
    Guid? QuoteId = null,
    string? IdempotencyKey = null,
    DateTimeOffset? DueUtc = null,
    IReadOnlyList<Guid>? AttachmentIds = null);

public sealed partial record OutgoingMessage(
    Guid Id,
    CommunicationType Type,
    CommunicationPurpose Purpose,
    CommunicationChannel Channel,
    string To,
    string Subject,
    string Body,
    OutgoingMessageState State,
    DateTimeOffset CreatedUtc,
    DateTimeOffset? DueUtc,
    DateTimeOffset? SentUtc,
    string IdempotencyKey,
    Guid? CustomerId,
    Guid? AppointmentId,
    Guid? OfferId,
    Guid? InvoiceId,
    Guid? QuoteId,
    string? FailureReason,
    string? AttachmentDisplay = null);
