namespace NorvoVan.Core;

/// <summary>
/// Scheduling warning.
/// </summary>
public sealed record SchedulingWarning(
    bool IsOutsideBusinessHours,
    bool HasOverlap,
    IReadOnlyList<Guid> ConflictingAppointmentIds);
