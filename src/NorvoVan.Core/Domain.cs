/*
 * Holds the core product identifier constant and the enumerations shared across the core library.
 * None of the enums sets explicit values, so each member's underlying integer is its zero-based
 * position in the declaration.
 */
namespace NorvoVan.Core;

public static class LicensedProducts
{
    /// <summary>
    /// This is a const, so any assembly that reads it compiles the literal into itself, and
    /// changing it needs those callers rebuilt too.
    /// </summary>
    public const string Core = "weltalia.office.core";
}

/// <summary>
/// With no explicit values, default(ProductOwnership) is None, so an unset field reads as owning
/// nothing.
/// </summary>
public enum ProductOwnership { None, Perpetual, TimeLimited }
public enum LicenceStanding { Valid, Revoked }
public enum ReleaseChannel { Stable, DevelopmentInternal, PrivateTest }
public enum ReleaseKind { Feature, CriticalSecurity }
/// <summary>
/// The two members give opposite readings of a positive signed amount, so the same number means
/// money in under one and money out under the other.
/// </summary>
public enum SignedAmountConvention { PositiveIsMoneyIn, PositiveIsMoneyOut }
public enum SmartDocumentKind { Customer, Invoice, Quote, Unknown }
public enum MoneyDirection { In, Out }
public enum MoneySource { Manual, InvoicePayment, Receipt, BankImport }
public enum MoneyRecordState { Suggested, Confirmed, Reversed }
public enum PaymentMethod { BankTransfer, Cash, CardExternal, Cheque, Other }
public enum RefundState { Completed, Corrected }
public enum VatCode { StandardRate, ReducedRate, ZeroRate, Exempt, OutsideScope }
/// <summary>
/// Each member names which way an adjustment moves the recorded VAT figure.
/// </summary>
public enum VatAdjustmentDirection { AddToRecordedVat, SubtractFromRecordedVat }
public enum QuoteStatus { Draft, Issued, Sent, Accepted, Declined, Expired, Superseded, Cancelled }
public enum InvoiceStatus { Draft, Issued, Sent, Credited, Cancelled }
/// <summary>
/// There are thirteen states in declaration order. Inserting or reordering members shifts the
/// integer of every later one, which matters wherever these values are stored as numbers.
/// </summary>
public enum OutgoingMessageState
{
    Prepared, AwaitingApproval, Queued, Sending, Sent, OpenedForSending, ManuallySent,
    DeliveryUncertain, FailedSafe, CancelledStale, CancelledByUser, Discarded, Superseded
}
public enum ValueOrigin { UserConfirmed, Imported, InferredNeedsReview }
public enum SuggestedFieldQuality { LooksGood, PleaseCheck, NotFound }
public enum PreferredContactMethod { None, Email, Phone, WhatsApp, Other }
public enum RelationshipState { Prospect, Customer, FormerCustomer }
public enum UpdateClassification { SecurityCritical, Maintenance, Feature }
public enum UpdateCoverageMode { Standard, Lifetime }
public enum ReplyDecision { Yes, No, Ambiguous }
public enum ValidationState { ValidFormat, InvalidFormat, UnknownNeedsReview }
public enum WaitingListState { Active, Paused, Completed }
public enum RecurrenceKind { None, Weekly, EveryNWeeks, Monthly }
public enum ReportPeriodPreset { Today, ThisWeek, ThisMonth, LastMonth, ThisCalendarYear, ThisTaxYear, PreviousTaxYear, Custom }
public enum MailProvider { Google, Microsoft365, Hostinger, OtherImapSmtp }
public enum TransportSecurity { SslTls, StartTls }
public enum MailboxMode { SendOnly, SendAndMonitor }
public enum WorkspaceHealth { Healthy, CheckRequired, Corrupt, RecoveryRequired }
/// <summary>
/// default(JobStatus) is Enquiry, the first member.
/// </summary>
public enum JobStatus { Enquiry, Planned, Scheduled, InProgress, OnHold, Completed, Cancelled, Archived }
public enum LocalDocumentFormat { Jpeg, Png, Pdf, Webp }
public enum ReceiptState { Queued, Processing, NeedsReview, Confirmed, FailedSafe, Cancelled }
public enum ReceiptOcrCapability { Available, NoEnglishRecognizer, PlatformUnsupported, InitializationFailed }
public enum LegalForm { Unknown, LimitedCompany, Llp, SoleTrader, Partnership, Individual }
public enum PipelineState { New, Contacted, QuoteOrProposal, Waiting, Won, Lost, DoNotContact, Archived }
public enum PhoneClassification { UkMobile, UkLandline, International, Unknown, InvalidFormat }
public enum OfferState { Pending, Active, Accepted, Declined, Expired, SlotFilled, CancelledByOwner, Superseded }
public enum OfficeAutomationLevel { ShowMe, AskMeFirst, HandleRoutineAdmin }
