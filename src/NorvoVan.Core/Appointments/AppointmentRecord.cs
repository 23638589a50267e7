/*
 * Holds one appointment as an immutable record with value equality, carrying its customer, timing,
 * status, series and cancellation details.
 */
namespace NorvoVan.Core;

/// <summary>
/// JobTitle and Notes are optional trailing parameters that default to null when omitted.
/// </summary>
public sealed record AppointmentRecord(
    Guid Id,
    Guid CustomerId,
    string CustomerName,
    Guid? JobId,
    string Title,
    DateTimeOffset StartUtc,
    DateTimeOffset EndUtc,
    string TimeZoneId,
    string? Location,
    AppointmentStatus Status,
    ConfirmationStatus Confirmation,
    int? ReminderMinutesBefore,
    Guid? SeriesId,
    int OccurrenceIndex,
    bool IsArchived,
    string? CancellationReason,
    CancelledBy? CancelledBy,
    DateTimeOffset UpdatedUtc,
    string? JobTitle = null,
    string? Notes = null);
