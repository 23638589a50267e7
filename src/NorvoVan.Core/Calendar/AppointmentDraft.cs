/*
 * Immutable record of appointment inputs, with the start as local time paired with a time zone
 * identifier.
 */
namespace NorvoVan.Core;

/// <summary>
/// The reminder defaults to 1440 minutes, one day before the start.
/// </summary>
public sealed record AppointmentDraft(
    Guid CustomerId,
    Guid? JobId,
    string Title,
    DateTime LocalStart,
    int DurationMinutes,
    string TimeZoneId,
    string? Location = null,
    string? Notes = null,
    AppointmentStatus Status = AppointmentStatus.Booked,
    ConfirmationStatus Confirmation = ConfirmationStatus.Unconfirmed,
    int? ReminderMinutesBefore = 1440,
    Guid? ResourceId = null,
    RecurrenceRule? Recurrence = null,
    bool AllowOverlap = false);
