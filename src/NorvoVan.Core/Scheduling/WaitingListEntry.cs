namespace NorvoVan.Core;

/// <summary>
/// Waiting-list row.
/// </summary>
public sealed record WaitingListEntry(
    Guid Id,
    Guid CustomerId,
    string CustomerName,
    string ServiceType,
    int RequiredDurationMinutes,
    bool NotifyForSuitableSlot,
    DateOnly? EarliestDate,
    DateOnly? LatestDate,
    string? PreferredDays,
    TimeOnly? EarliestTime,
    TimeOnly? LatestTime,
    string? LocationConstraint,
    int Priority,
    WaitingListState State,
    DateTimeOffset CreatedUtc);
