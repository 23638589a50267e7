/*
 * Immutable record linking one offer to a slot, waiting-list entry and customer, with optional
 * timing.
 */
using System;

namespace NorvoVan.Core;

public sealed record AppointmentOffer(
    Guid Id,
    Guid SlotId,
    Guid WaitingListEntryId,
    Guid CustomerId,
    OfferState State,
    DateTimeOffset? ActivatedUtc,
    DateTimeOffset? ExpiresUtc,
    int SequenceNumber);
