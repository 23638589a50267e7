/*
 * Request and result shapes for an accountant pack export: a date range, destination and section
 * switches go in, and the written path, file counts and entries come out.
 */
namespace NorvoVan.Core;

/// <summary>
/// All eight switches default to true, so a default instance exports every section.
/// </summary>
public sealed record BusinessRecordExportOptions(
    bool MoneyIn = true,
    bool MoneyOut = true,
    bool Receipts = true,
    bool Invoices = true,
    bool CreditNotes = true,
    bool VatRecords = true,
    bool Adjustments = true,
    bool AccountantNotes = true);

public sealed record AccountantPackRequest(
    DateOnly From,
    DateOnly To,
    string DestinationPath,
    BusinessRecordExportOptions Options);

public sealed record AccountantPackResult(
    string Path,
    int ReceiptFiles,
    int InvoiceFiles,
    int CreditNoteFiles,
    IReadOnlyList<string> Entries);
