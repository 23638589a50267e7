namespace NorvoVan.Core;

/// <summary>
/// Input for a new waiting-list entry.
/// </summary>
public sealed record WaitingListDraft(
    Guid CustomerId,
    string ServiceType,
    int RequiredDurationMinutes,
    bool NotifyForSuitableSlot,
    DateOnly? EarliestDate = null,
    DateOnly? LatestDate = null,
    string? PreferredDays = null,
    TimeOnly? EarliestTime = null,
    TimeOnly? LatestTime = null,
    string? LocationConstraint = null,
    int Priority = 0);
