namespace NorvoVan.Core;

/// <summary>One statement row with its date, text, amount and direction,
/// and its matching state, shown in plain words.</summary>
public sealed record BankRow(Guid Id, Guid BatchId, DateOnly Date, string Description,
    decimal Amount, MoneyDirection Direction, string State, Guid? MatchedMoneyRecordId)
{
    /// <summary>
    /// Matching is exact and case-sensitive; any other state text, even null, shows "Needs
    /// checking".
    /// </summary>
    public string FriendlyState => State switch { "Unmatched" => "Needs matching", "Matched" => "Matched", "Ignored" => "Ignored", _ => "Needs checking" };
}
