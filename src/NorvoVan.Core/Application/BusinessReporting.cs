/*
 * Immutable records carry a business report: one summary of money totals, VAT figures and invoice,
 * job and quote counts, plus row types for individual money movements and invoices.
 */
namespace NorvoVan.Core;

public sealed record BusinessReportSummary(
    decimal MoneyReceived, decimal MoneySpent, decimal RecordedDifference, decimal StillOwed,
    decimal RefundsMade, decimal CustomerCreditHeld, int InvoicesIssued, int InvoicesPaid,
    int InvoicesOutstanding, int JobsCompleted, int QuotesSent, decimal VatOnSales,
    decimal VatOnPurchases, decimal VatAdjustments)
{
    /// <summary>
    /// Computed on each read as sales VAT minus purchase VAT plus adjustments, e.g. 500 - 200 +
    /// (-20) gives 280.
    /// </summary>
    public decimal RecordedVatDifference => VatOnSales - VatOnPurchases + VatAdjustments;
}

public sealed record ReportMoneyRow(DateOnly Date, string CustomerOrDescription, decimal Amount, string Invoice, string Job, string Category, string ReceiptReference);
public sealed record ReportInvoiceRow(string Invoice, string Customer, DateOnly IssueDate, DateOnly ExpectedDate, decimal Total, decimal Paid, decimal CreditApplied, decimal Outstanding, string Status);
