namespace NorvoVan.Core;

public enum AttentionCategory
{
    NeedsYou,
    OfficeCanHandle,
    Information
}

public sealed record AttentionItem(
    string Id,
    string SourceDepartmentId,
    string Title,
    string Explanation,
    string Condition,
    AttentionCategory Category,
    string Action,
    DateTimeOffset Created,
    bool Escalated,
    Guid? RelatedCustomerId=null,
    Guid? RelatedJobId=null,
    Guid? RelatedAppointmentId=null,
    Guid? RelatedQuoteId=null,
    Guid? RelatedInvoiceId=null,
    Guid? RelatedJobNoteId=null,
    Guid? RelatedNoteId=null,
    Guid? RelatedFileId=null,
    Guid? RelatedApprovalId=null,
    Guid? RelatedDocumentSeriesId=null);
