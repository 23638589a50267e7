/*
 * Enumerates who cancelled an appointment and the confirmation progress states.
 */
namespace NorvoVan.Core;

public enum CancelledBy { Business, Customer, Unknown }
public enum ConfirmationStatus { NotRequired, Unconfirmed, Requested, Confirmed }
