/*
 * Turns input lines into priced lines and document totals, rounding each line to pence before the
 * lines are summed.
 */
namespace NorvoVan.Core;

public static class DocumentCalculator
{
    /// <summary>
    /// Codes other than StandardRate and ReducedRate give zero VAT, including the OutsideScope code
    /// that unregistered businesses are given.
    /// </summary>
    public static decimal Rate(VatCode code) => code switch { VatCode.StandardRate => 0.20m, VatCode.ReducedRate => 0.05m, _ => 0m };

    public static DocumentTotals Calculate(IEnumerable<DocumentLine> source, bool vatRegistered)
    {
        var lines = source.Select(x =>
        {
            if (string.IsNullOrWhiteSpace(x.Description) || x.Quantity <= 0 || x.UnitPrice < 0)
            {
                throw new ArgumentException("Each line needs a description, positive quantity and non-negative unit price.");
            }

            var effective = vatRegistered ? x.VatCode : VatCode.OutsideScope;
            var net = Math.Round(x.Quantity * x.UnitPrice, 2, MidpointRounding.AwayFromZero);
            // For example, quantity 3 at 1.125 gives a net of 3.375, which rounds to 3.38. At
            // StandardRate the VAT of 0.676 rounds to 0.68, so the gross is 4.06.
            var vat = Math.Round(net * Rate(effective), 2, MidpointRounding.AwayFromZero);
            return new CalculatedLine(x.Description.Trim(), x.Quantity, x.Unit, x.UnitPrice, effective, net, vat, net + vat);
        }).ToList();
        return new DocumentTotals(lines.Sum(x => x.Net), lines.Sum(x => x.Vat), lines.Sum(x => x.Gross), lines);
    }
}
