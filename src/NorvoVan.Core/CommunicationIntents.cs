/*
 * Records a prepared message with its kind, state and optional customer, appointment or offer
 * links.
 */
namespace NorvoVan.Core;

public sealed record CommunicationIntent(
    Guid Id,
    CommunicationIntentKind Kind,
    Guid? CustomerId,
    Guid? AppointmentId,
    Guid? OfferId,
    string PreparedText,
    CommunicationIntentState State,
    DateTimeOffset CreatedUtc);
