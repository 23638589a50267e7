/*
 * Carries an issued document's id, number, PDF attachment id and hash.
 */
namespace NorvoVan.Core;

public sealed record DocumentIssueResult(Guid Id, string Number, Guid PdfAttachmentId, string PdfSha256);
