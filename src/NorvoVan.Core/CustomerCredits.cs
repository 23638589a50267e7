namespace NorvoVan.Core;

/// <summary>
/// Why value is held on a customer account: a manual credit entered by the
/// business, payment received that was more than the open charges, or the
/// difference left when a credit note settles less than the whole charge.
/// </summary>
public enum CustomerCreditKind
{
    /// <summary>
    /// Ordinals follow declaration order, so new kinds belong at the end to keep stored values
    /// meaning the same thing.
    /// </summary>
    ManualCredit,
    Overpayment,
    CreditNoteSurplus,
    /// <summary>Value used against a charge; holds a negative amount.</summary>
    Applied,
    /// <summary>A wrongly applied credit being put back, distinct so the record says what happened.</summary>
    ApplicationReversed,
    Refunded
}
