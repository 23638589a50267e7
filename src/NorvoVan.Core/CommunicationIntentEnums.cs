namespace NorvoVan.Core;

/// <summary>
/// The kinds of automation email that even opted-in administration cannot use for
/// marketing. This deliberately lists types rather than a user toggle.
/// </summary>
public enum CommunicationIntentKind
{
    AppointmentConfirmation,
    AppointmentReminder,
    WaitlistSlotOffer,
    WaitlistSlotExpired,
    WaitlistSlotAlreadyTaken,
    AppointmentCancelled
}

public enum CommunicationIntentState
{
    /// <summary>
    /// Members take ordinals in declaration order, so append new states rather than inserting them.
    /// </summary>
    Ready,
    Consumed,
    Cancelled
}
