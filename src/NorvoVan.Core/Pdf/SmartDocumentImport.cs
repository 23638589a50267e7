/*
 * Immutable records for a proposed import of a document's fields, each field paired with a quality
 * rating and optional evidence.
 */
namespace NorvoVan.Core;

/// <summary>
/// Value may be null, so a field can keep a quality with no value.
/// </summary>
public sealed record SmartField(string? Value, SuggestedFieldQuality Quality, string? Evidence = null);

public sealed record SmartImportProposal(
    SmartDocumentKind Kind,
    SmartField CustomerName,
    SmartField BusinessName,
    SmartField Email,
    SmartField Phone,
    SmartField Address,
    SmartField Postcode,
    SmartField InvoiceNumber,
    SmartField InvoiceDate,
    SmartField DueDate,
    SmartField Subtotal,
    SmartField Vat,
    SmartField Total,
    IReadOnlyList<DocumentLine> Lines,
    string? PaymentEvidence,
    IReadOnlyList<string> Warnings);
