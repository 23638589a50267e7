namespace NorvoVan.Core;

public sealed record CommunicationDraft(
    CommunicationPurpose Purpose,
    CommunicationType SuggestedType,
    CommunicationChannel Channel,
    ContactMethodKind Method,
    string Recipient,
    string MessagePreview,
    Guid? CustomerId=null,
    Guid? JobId=null,
    Guid? QuoteId=null,
    Guid? InvoiceId=null,
    Guid? AppointmentId=null,
    Guid? AccountantPackId=null,
    Guid? LeadId=null);
public sealed record PreparedEmail(Guid MessageId,string Recipient,string Subject,string Body,IReadOnlyList<string> AttachmentPaths);
public sealed record OutgoingMessage(Guid Id,CommunicationPurpose Purpose,CommunicationType Type,CommunicationChannel Channel,EmailDeliveryMode Mode,string Recipient,string Subject,string State,string Rule,DateTimeOffset CreatedUtc,DateTimeOffset? DueUtc,DateTimeOffset? SentUtc,string Preview,bool Approved,bool SuppressedOutsideWindow);
public sealed record IncomingReply(Guid Id,string Sender,string Subject,string Outcome,string FilePath,DateTimeOffset ReceivedUtc,bool Unmatched);
public sealed record CommunicationTemplate(Guid Id,string Name,CommunicationType Type,string Subject,string Body,bool Enabled,bool Protected);
