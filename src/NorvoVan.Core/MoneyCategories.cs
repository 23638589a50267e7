/*
 * A fixed, ordered list of fifteen labels: two income headings, twelve expense headings and a
 * final review label.
 */
namespace NorvoVan.Core;

public static class MoneyCategories
{
    /// <summary>
    /// The interface type offers reading and indexing but no add or remove.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        "Money in — sales",
        "Other business income",
        "Materials / stock",
        "Tools / equipment",
        "Travel / vehicle",
        "Premises",
        "Phone / internet",
        "Insurance",
        "Professional fees",
        "Advertising / marketing",
        "Subcontractor / labour cost",
        "Office / admin",
        "Bank / finance charges",
        "Other business expense",
        "Ask / review",
    ];
}
