/*
 * Immutable time slot tied to a cancelled appointment, with an open flag, an optional filling
 * appointment and optional display names.
 */
using System;

namespace NorvoVan.Core;

public sealed record RefillSlot(
    Guid Id,
    Guid CancelledAppointmentId,
    DateTimeOffset StartUtc,
    DateTimeOffset EndUtc,
    string Location,
    string ServiceType,
    bool IsOpen,
    Guid? FilledAppointmentId,
    string? CustomerName = null,
    string? JobTitle = null);
