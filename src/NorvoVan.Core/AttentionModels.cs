/*
 * Declares attention categories and the init-only AttentionItem record, which holds the item's
 * text, timing, escalation and links to related records.
 */
namespace NorvoVan.Core;

public enum AttentionCategory
{
    NeedsYou,
    OfficeCanHandle,
    Information
}

public sealed partial record AttentionItem
{
    /// <summary>
    /// The string properties default to empty rather than null, so readers need not null-check
    /// them.
    /// </summary>
    public string Explanation { get; init; } = "";
    public string Condition { get; init; } = "";
    public string Action { get; init; } = "";
    public DateTimeOffset Created { get; init; }
    public bool Escalated { get; init; }
    /// <summary>
    /// Each Related*Id is nullable, and null means no link to a record of that kind.
    /// </summary>
    public Guid? RelatedCustomerId { get; init; }
    public Guid? RelatedJobId { get; init; }
    public Guid? RelatedAppointmentId { get; init; }
    public Guid? RelatedQuoteId { get; init; }
    public Guid? RelatedInvoiceId { get; init; }
    public Guid? RelatedJobNoteId { get; init; }
    public Guid? RelatedNoteId { get; init; }
    public Guid? RelatedFileId { get; init; }
    public Guid? RelatedApprovalId { get; init; }
    public Guid? RelatedDocumentSeriesId { get; init; }
}
