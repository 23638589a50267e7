/*
 * Declares init-only records for communication drafts, prepared emails, outgoing messages,
 * incoming replies and templates. Their string members default to empty strings, and
 * PreparedEmail's attachment list defaults to an empty collection.
 */
namespace NorvoVan.Core;

public sealed partial record CommunicationDraft
{
    public CommunicationType SuggestedType { get; init; }
    public ContactMethodKind Method { get; init; }
    public string Recipient { get; init; } = "";
    public string MessagePreview { get; init; } = "";
    /// <summary>
    /// JobId, AccountantPackId and LeadId are optional links, and a null one leaves the draft
    /// unattached to that record.
    /// </summary>
    public Guid? JobId { get; init; }
    public Guid? AccountantPackId { get; init; }
    public Guid? LeadId { get; init; }
}
public sealed partial record PreparedEmail{public string Recipient{get;init;}="";public IReadOnlyList<string> AttachmentPaths{get;init;}=[];}
public sealed partial record OutgoingMessage{public EmailDeliveryMode Mode{get;init;}public string Recipient{get;init;}="";public string Rule{get;init;}="";public string Preview{get;init;}="";public bool Approved{get;init;}public bool SuppressedOutsideWindow{get;init;}}
public sealed partial record IncomingReply{public string Sender{get;init;}="";public string Outcome{get;init;}="";public string FilePath{get;init;}="";public bool Unmatched{get;init;}}
public sealed partial record CommunicationTemplate{public bool Protected{get;init;}}
