/*
 * Immutable acceptance outcome: a flag, an outcome code, an optional appointment id and response
 * text.
 */
using System;

namespace NorvoVan.Core;

public sealed record OfferAcceptanceResult(
    bool Accepted,
    string OutcomeCode,
    Guid? AppointmentId,
    string PreparedResponse);
