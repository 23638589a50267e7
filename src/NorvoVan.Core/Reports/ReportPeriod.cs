/*
 * Resolves a report preset into a From and To date range, with both ends included, measured from
 * the supplied today, plus a display label.
 */
namespace NorvoVan.Core;

public sealed record ReportPeriod(DateOnly From, DateOnly To, string Label)
{
    public static ReportPeriod Resolve(ReportPeriodPreset preset, DateOnly today, DateOnly? customFrom = null, DateOnly? customTo = null)
    {
        // Steps back to Monday, so weeks run Monday to Sunday: Sunday gives (0+6)%7 = 6 days back,
        // and Wednesday gives 2.
        var weekStart = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
        var monthStart = new DateOnly(today.Year, today.Month, 1);
        // The tax year starts on 6 April, so any day before 6 April in the current year belongs to
        // the year that began on 6 April of the previous year.
        var taxStart = today >= new DateOnly(today.Year, 4, 6) ? new DateOnly(today.Year, 4, 6) : new DateOnly(today.Year - 1, 4, 6);
        // Any preset not listed is treated as custom, and a missing bound falls back to the month
        // start or to today.
        return preset switch
        {
            ReportPeriodPreset.Today => new ReportPeriod(today, today, "Today"),
            ReportPeriodPreset.ThisWeek => new ReportPeriod(weekStart, weekStart.AddDays(6), "This Week"),
            ReportPeriodPreset.ThisMonth => new ReportPeriod(monthStart, monthStart.AddMonths(1).AddDays(-1), "This Month"),
            ReportPeriodPreset.LastMonth => new ReportPeriod(monthStart.AddMonths(-1), monthStart.AddDays(-1), "Last Month"),
            ReportPeriodPreset.ThisCalendarYear => new ReportPeriod(new DateOnly(today.Year, 1, 1), new DateOnly(today.Year, 12, 31), "This Calendar Year"),
            ReportPeriodPreset.ThisTaxYear => new ReportPeriod(taxStart, taxStart.AddYears(1).AddDays(-1), "This Tax Year"),
            ReportPeriodPreset.PreviousTaxYear => new ReportPeriod(taxStart.AddYears(-1), taxStart.AddDays(-1), "Previous Tax Year"),
            _ => new ReportPeriod(customFrom ?? monthStart, customTo ?? today, "Custom")
        };
    }
}
