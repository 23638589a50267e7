/*
 * Formats money as pounds sterling using the en-GB culture, and holds a fixed catalog of seven
 * built-in departments, two of them mandatory. Callers can look a department up by its id or ask
 * for a map of suggested on/off choices for a business style. That map starts from each
 * department's mandatory flag and then applies the style-specific choices.
 */
namespace NorvoVan.Core;

/// <summary>British English currency formatting. GBP is fixed.</summary>
public static class CurrencyFormatting
{
    public const string CurrencyCode = "GBP";
    public const string CurrencySymbol = "£";

    /// <summary>
    /// The culture is looked up once and held in this static field, so each Format call reuses the
    /// same instance.
    /// </summary>
    private static readonly System.Globalization.CultureInfo GbpCulture =
        System.Globalization.CultureInfo.GetCultureInfo("en-GB");

    /// <summary>
    /// "C2" means currency format with two decimal places. For example, 1234.5m becomes
    /// "£1,234.50".
    /// </summary>
    public static string Format(decimal value) => value.ToString("C2", GbpCulture);
}

/// <summary>A built-in department.</summary>
public sealed record DepartmentDefinition(
    string Id,
    string Name,
    string Description,
    string Example,
    bool IsMandatory,
    IReadOnlyCollection<string> Capabilities);

/// <summary>All production departments.</summary>
public static class DepartmentCatalog
{
    /// <summary>
    /// Ids must stay unique. Get uses Single, and SuggestedFor uses ToDictionary, and both throw if
    /// an id appears twice.
    /// </summary>
    public static readonly IReadOnlyList<DepartmentDefinition> All =
    [
        new(
            "main-brain",
            "Main Brain",
            "Coordinates your Office and brings important items together.",
            "Shows what needs you and what Office can handle.",
            true,
            ["attention-coordination"]),
        new(
            "safety-compliance",
            "Safety & Compliance",
            "Protects data integrity and applies product guardrails.",
            "Keeps configuration changes auditable.",
            true,
            ["audit-foundation", "product-boundaries"]),
        new(
            "customers-leads",
            "Customers & Leads",
            "Keep customers and potential customers organised. Import existing customer or lead spreadsheets, organise business names, websites, emails, phone numbers and notes, and track what needs following up.",
            "Keep a future enquiry ready for follow-up.",
            false,
            ["future-customer-records", "future-lead-import"]),
        new(
            "jobs-appointments",
            "Jobs & Appointments",
            "Manage jobs, diary appointments, confirmations, cancellations and waiting lists. NorvoVan can later help refill cancelled appointments safely.",
            "Turn accepted work into a future diary appointment.",
            false,
            ["future-jobs", "future-appointments", "future-waiting-list"]),
        new(
            "quotes-invoices",
            "Quotes & Invoices",
            "Create quotes and turn accepted work into jobs and invoices without entering the same information repeatedly.",
            "Reuse a future accepted quote when creating an invoice.",
            false,
            ["future-quotes", "future-invoices"]),
        new(
            "money-records",
            "Money & Records",
            "Keep simple records of money in, money out, receipts and supporting business documents for you and your accountant.",
            "Keep a future receipt with its business record.",
            false,
            ["future-receipts", "future-vat-recordkeeping"]),
        new(
            "communications",
            "Communications",
            "Use your own business email for invoices, reminders and business messages. NorvoVan can also prepare WhatsApp messages for you to copy and send manually.",
            "Prepare a future reminder for manual review.",
            false,
            ["future-own-email", "future-whatsapp-copy"])
    ];

    /// <summary>
    /// An unknown id makes Single throw instead of returning null. Ids are compared exactly, so
    /// case matters.
    /// </summary>
    public static DepartmentDefinition Get(string id) => All.Single(x => x.Id == id);

    public static IReadOnlyDictionary<string, bool> SuggestedFor(BusinessStyle style)
    {
        // Every department starts at its IsMandatory value, which turns on main-brain and
        // safety-compliance. The lines below then override the optional departments by key.
        var values = All.ToDictionary(x => x.Id, x => x.IsMandatory);
        // These three optional departments are suggested whatever the style is.
        values["customers-leads"] = true;
        values["money-records"] = true;
        values["communications"] = true;
        // For example, FreelancerConsultant gets jobs-appointments false but quotes-invoices true,
        // while GeneralService gets both.
        values["jobs-appointments"] = style is BusinessStyle.TradeFieldService or BusinessStyle.AppointmentBased or
            BusinessStyle.GeneralService;
        values["quotes-invoices"] = style is BusinessStyle.TradeFieldService or BusinessStyle.FreelancerConsultant or
            BusinessStyle.GeneralService;
        // The caller receives the mutable dictionary, typed as read-only.
        return values;
    }
}
