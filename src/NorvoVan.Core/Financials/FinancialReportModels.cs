/*
 * Immutable records carrying financial report data: job cost summaries with their cost rows, dated
 * customer activity, job references, VAT adjustments and accountant notes, holding values only.
 */
namespace NorvoVan.Core;

public sealed record JobFinancialSummary(
    Guid JobId,
    decimal RecordedJobCosts,
    decimal CustomerCharged,
    decimal DifferenceBeforeOtherCosts,
    IReadOnlyList<JobCostRow> Costs);

public sealed record CustomerFinancialActivity(DateOnly Date, string Summary, decimal Amount);
public sealed record MoneyJob(Guid Id, string Title, string Customer, Guid CustomerId);
public sealed record VatAdjustment(Guid Id, DateOnly Date, decimal Amount, VatAdjustmentDirection Direction, string Reason, string Source);

/// <summary>
/// Amount is nullable, so a note may carry no sum.
/// </summary>
public sealed record AccountantNote(
    Guid Id,
    DateOnly Date,
    string Title,
    decimal? Amount,
    string Note,
    string Source);
