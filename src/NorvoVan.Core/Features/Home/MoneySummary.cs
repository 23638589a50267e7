/*
 * Immutable money totals and review counts, with a VAT difference derived on each read.
 */
namespace NorvoVan.Core;

public sealed record MoneySummary(
    decimal Received,
    decimal Spent,
    decimal RecordedDifference,
    decimal StillOwed,
    int ReceiptsNeedReview,
    int BankRowsNeedMatching,
    decimal VatOnSales,
    decimal VatOnPurchases,
    decimal VatAdjustments)
{
    /// <summary>
    /// Sales 200, purchases 150 and adjustments -10 give 40.
    /// </summary>
    public decimal RecordedVatDifference => VatOnSales - VatOnPurchases + VatAdjustments;
}
