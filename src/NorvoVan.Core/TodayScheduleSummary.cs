/*
 * Immutable appointment counts with an optional first appointment time, which may be null.
 */
namespace NorvoVan.Core;

public sealed record TodayScheduleSummary(
    int AppointmentCount,
    TimeOnly? FirstAppointment,
    int UnconfirmedCount,
    int CancellationCount);
