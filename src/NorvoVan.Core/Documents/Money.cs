/*
 * Defines a GBP money value and the line and totals records used in document calculation.
 */
namespace NorvoVan.Core;

public readonly record struct Money(decimal Amount)
{
    public const string Currency = "GBP";
    /// <summary>
    /// Of rounds half away from zero, so 2.345 becomes 2.35. The positional constructor keeps the
    /// amount unrounded.
    /// </summary>
    public static Money Of(decimal value) => new(decimal.Round(value, 2, MidpointRounding.AwayFromZero));
    public override string ToString() => CurrencyFormatting.Format(Amount);
}

public sealed record DocumentLine(string Description, decimal Quantity, string Unit, decimal UnitPrice, VatCode VatCode = VatCode.OutsideScope);
public sealed record CalculatedLine(string Description, decimal Quantity, string Unit, decimal UnitPrice, VatCode VatCode, decimal Net, decimal Vat, decimal Gross);
public sealed record DocumentTotals(decimal Net, decimal Vat, decimal Gross, IReadOnlyList<CalculatedLine> Lines);
