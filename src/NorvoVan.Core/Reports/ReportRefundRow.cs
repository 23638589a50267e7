/*
 * One report row per refund, with its related invoice and credit note held as strings.
 */
namespace NorvoVan.Core;

public sealed record ReportRefundRow(string RefundReference, DateOnly Date, string Customer, decimal Amount, string Method, string RelatedInvoice, string RelatedCreditNote, string Reason);
