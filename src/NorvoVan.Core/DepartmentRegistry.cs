/*
 * Holds the seven department identifiers as string constants, so every caller uses one spelling.
 */
namespace NorvoVan.Core;

public static class DepartmentIds
{
    public const string MainBrain="main-brain";public const string SafetyCompliance="safety-compliance";public const string CustomersLeads="customers-leads";
    public const string JobsAppointments="jobs-appointments";public const string QuotesInvoices="quotes-invoices";public const string MoneyRecords="money-records";
    public const string Communications="communications";
}
