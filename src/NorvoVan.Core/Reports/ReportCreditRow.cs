/*
 * One report row per customer, giving available credit, an optional last movement date and a
 * source.
 */
namespace NorvoVan.Core;

public sealed record ReportCreditRow(string Customer, decimal AvailableCredit, DateOnly? LastMovement, string Source);
