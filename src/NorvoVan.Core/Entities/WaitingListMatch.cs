/*
 * Immutable waiting-list candidate with contact preference, reason text and an integer score.
 */
using System;

namespace NorvoVan.Core;

public sealed record WaitingListMatch(
    Guid EntryId,
    Guid CustomerId,
    string CustomerName,
    string ServiceType,
    string PreferredContact,
    string Reason,
    int Score);
