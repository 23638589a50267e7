/*
 * Holds an outstanding total split into due-soon and overdue age buckets.
 */
namespace NorvoVan.Core;
public sealed record MoneyOwedSummary(decimal TotalOutstanding,decimal DueSoon,decimal Overdue1To7,decimal Overdue8To30,decimal Overdue31Plus);
