namespace NorvoVan.Core;

/// <summary>
/// An editable suggestion derived from readable imported text, without claiming the
/// imported customer has been matched, stored or accepted.
/// </summary>
public sealed record SmartCustomerRecordProposal(
    int SourceRow,
    SmartField Name,
    SmartField BusinessName,
    SmartField Email,
    SmartField Phone,
    SmartField Address,
    SmartField Postcode);
