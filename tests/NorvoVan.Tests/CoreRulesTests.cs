/*
 * Each test checks one core rule. The first checks document totals with and without VAT
 * registration, and that a line with a blank description is rejected. The second checks that the
 * this-tax-year and previous-tax-year presets both resolve to 6 April through 5 April.
 */
using NorvoVan.Core;
using Xunit;

namespace NorvoVan.Tests;

public class CoreRulesTests
{
    [Fact]
    public void DocumentTotalsApplyVatOnlyWhenRegistered()
    {
        // The standard-rate line is 2 × 60 = 120.00 and the zero-rate line is 19.99, so net is
        // 139.99; the expected VAT of 24.00 is 20% of the 120.00 alone.
        var lines = new[] { new DocumentLine("Boiler service", 2, "visit", 60m, VatCode.StandardRate), new DocumentLine("Parts", 1, "item", 19.99m, VatCode.ZeroRate) };
        var registered = DocumentCalculator.Calculate(lines, vatRegistered: true);
        Assert.Equal((139.99m, 24m, 163.99m), (registered.Net, registered.Vat, registered.Gross));
        // When not VAT registered, the test expects no VAT on either line, so gross equals net.
        var unregistered = DocumentCalculator.Calculate(lines, vatRegistered: false);
        Assert.Equal((139.99m, 0m, 139.99m), (unregistered.Net, unregistered.Vat, unregistered.Gross));
        Assert.Throws<ArgumentException>(() => DocumentCalculator.Calculate([new DocumentLine("", 1, "item", 1m)], true));
    }

    [Fact]
    public void TaxYearPeriodsStartOnSixthOfApril()
    {
        // 5 April 2026 is the last day of the tax year that began on 6 April 2025, so "this tax
        // year" must still be that one.
        var before = ReportPeriod.Resolve(ReportPeriodPreset.ThisTaxYear, new DateOnly(2026, 4, 5));
        Assert.Equal((new DateOnly(2025, 4, 6), new DateOnly(2026, 4, 5)), (before.From, before.To));
        // 6 April 2026 starts a new tax year, so "previous" falls back to 6 April 2025 through 5
        // April 2026.
        var previous = ReportPeriod.Resolve(ReportPeriodPreset.PreviousTaxYear, new DateOnly(2026, 4, 6));
        Assert.Equal((new DateOnly(2025, 4, 6), new DateOnly(2026, 4, 5)), (previous.From, previous.To));
    }
}
