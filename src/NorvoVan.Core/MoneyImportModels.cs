/*
 * Maps bank columns to fields and previews the import totals, categories and readiness.
 */
namespace NorvoVan.Core;

public enum BankOfficeField
{
    /// <summary>
    /// Ignore is member zero, so default(BankOfficeField) is Ignore.
    /// </summary>
    Ignore, Date, Description, Amount, MoneyIn, MoneyOut, Reference, Direction
}

public sealed record ImportPreview(
    decimal TotalMoneyIn,
    decimal TotalMoneyOut,
    string NonRevenueCategory,
    string VatBearingCategory,
    bool ValidForCheckupReview,
    bool ValidForSupportedVatPath,
    bool VatReturnReady);
