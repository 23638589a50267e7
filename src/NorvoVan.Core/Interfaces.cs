/*
 * Declares the service contracts that the rest of the program codes against: workspace settings,
 * secrets, licensing and updates, money and documents, customers, scheduling, email, OCR and
 * add-ons. Most members are asynchronous and take a CancellationToken. Several contracts meet
 * through shared types. ILicenceService and ILicenceApi both return LicenceApiResult. Five
 * contracts hand back lists of AttentionItem: the department, financial, money and scheduling
 * attention providers, plus first-party add-ons. Some flows are chained through their types: a
 * bank import runs inspect, then preview, then commit with the preview object, and a cancelled
 * appointment yields a RefillSlot whose slot id drives the waiting-list offer methods.
 */
namespace NorvoVan.Core;

/// <summary>
/// Workspace-level store. GetWorkspaceAsync reads everything back as one WorkspaceSnapshot, while
/// setup, business profile, VAT and department switches are written through separate calls.
/// GetSchemaVersionAsync reports the stored schema as a plain int.
/// </summary>
public interface IOfficeRepository
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task<WorkspaceSnapshot> GetWorkspaceAsync(CancellationToken cancellationToken = default);
    Task CompleteSetupAsync(SetupRequest request, CancellationToken cancellationToken = default);
    Task UpdateBusinessProfileAsync(BusinessProfile profile, CancellationToken cancellationToken = default);
    Task UpdateVatAsync(VatSettings settings, CancellationToken cancellationToken = default);
    /// <summary>
    /// Departments are addressed by a string id, the same type that IDepartmentHead exposes as
    /// DepartmentId, and the flag can be turned either way with one call.
    /// </summary>
    Task SetDepartmentEnabledAsync(string departmentId, bool enabled, CancellationToken cancellationToken = default);
    Task<int> GetSchemaVersionAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Secrets are kept as string values under string keys.
/// </summary>
public interface ISecretStore
{
    Task StoreAsync(string key, string value, CancellationToken cancellationToken = default);
    /// <summary>
    /// The result is nullable, so callers must handle a key that yields no value.
    /// </summary>
    Task<string?> RetrieveAsync(string key, CancellationToken cancellationToken = default);
    Task DeleteAsync(string key, CancellationToken cancellationToken = default);
    /// <summary>
    /// Lets a caller check for a key without reading the secret value itself.
    /// </summary>
    Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default);
}

/// <summary>
/// Inherits IAddonEntitlementProvider, so the same object can be supplied wherever either licence
/// or add-on entitlement answers are needed.
/// </summary>
public interface ILicenceService : IAddonEntitlementProvider
{
    Task<LicenceView> GetViewAsync(CancellationToken ct = default);
    /// <summary>
    /// Takes the raw licence key, whereas ILicenceApi.ActivateAsync takes a full
    /// LicenceActivationRequest. Both return LicenceApiResult, so a result from the API can be
    /// returned to callers unchanged.
    /// </summary>
    Task<LicenceApiResult> ActivateAsync(string licenceKey, CancellationToken ct = default);
    /// <summary>
    /// Refresh and deactivate take no key, so they act on whatever licence state the implementation
    /// already holds.
    /// </summary>
    Task<LicenceApiResult> RefreshAsync(CancellationToken ct = default);
    Task<LicenceApiResult> DeactivateAsync(CancellationToken ct = default);

    Task<bool> OwnsCoreAsync(CancellationToken ct = default);

    /// <summary>
    /// Eligibility is asked per ReleaseKind and release date, not per version string, and the
    /// answer is a plain yes or no.
    /// </summary>
    Task<bool> IsReleaseEligibleAsync(ReleaseKind kind, DateOnly releaseDate, CancellationToken ct = default);
}

/// <summary>
/// Each licence operation has its own request type, and all three share one result type.
/// </summary>
public interface ILicenceApi
{
    Task<LicenceApiResult> ActivateAsync(LicenceActivationRequest request, CancellationToken ct = default);
    Task<LicenceApiResult> RefreshAsync(LicenceRefreshRequest request, CancellationToken ct = default);
    Task<LicenceApiResult> DeactivateAsync(LicenceDeactivationRequest request, CancellationToken ct = default);
}

public interface IUpdateFeed
{
    /// <summary>
    /// Releases are listed per channel as signed manifests, and packages are fetched separately by
    /// URI string, so a manifest can be examined before anything is downloaded.
    /// </summary>
    Task<IReadOnlyList<SignedReleaseManifest>> GetReleasesAsync(ReleaseChannel channel, CancellationToken ct = default);
    /// <summary>
    /// Returns a Stream to the caller instead of writing to a destination that the caller supplies.
    /// </summary>
    Task<Stream> DownloadAsync(string packageUri, CancellationToken ct = default);
}

public interface ISecurityStatusProvider
{
    /// <summary>
    /// Returns one SecurityStatus value per call, with no inputs besides the token.
    /// </summary>
    Task<SecurityStatus> GetStatusAsync(CancellationToken cancellationToken = default);
}

public interface IPerformanceRecorder
{
    /// <summary>
    /// Returns an IDisposable rather than a measured value, so callers bracket the operation,
    /// typically with a using block, and get nothing back themselves.
    /// </summary>
    IDisposable Measure(string operation);
}

/// <summary>
/// Describes one department both for display (name, description, example, capabilities) and for
/// state (mandatory, enabled, State).
/// </summary>
public interface IDepartmentHead
{
    string DepartmentId { get; }
    string DisplayName { get; }
    string Description { get; }
    string Example { get; }
    bool IsMandatory { get; }
    bool IsEnabled { get; }
    DepartmentState State { get; }
    IReadOnlyCollection<string> Capabilities { get; }
    /// <summary>
    /// Unlike the other attention methods here, this returns ValueTask, and a ValueTask must be
    /// awaited only once and not stored for reuse.
    /// </summary>
    ValueTask<IReadOnlyList<AttentionItem>> GetAttentionItemsAsync(CancellationToken cancellationToken = default);
}

public interface IFinancialAttentionProvider
{
    Task<IReadOnlyList<AttentionItem>> GetFinancialAttentionAsync(CancellationToken ct = default);
}

/// <summary>
/// Covers quotes, invoices, payments, credit notes, customer credit, refunds, payment schedules,
/// numbering and the business logo. Documents of several kinds are addressed by a DocumentKind plus
/// a Guid.
/// </summary>
public interface IFinancialService
{
    Task<DocumentSettings> GetSettingsAsync(CancellationToken ct = default);
    Task SaveSettingsAsync(DocumentSettings settings, CancellationToken ct = default);

    /// <summary>
    /// The caller supplies the image stream together with its content type and pixel dimensions,
    /// and gets a Guid back.
    /// </summary>
    Task<Guid> SetBusinessLogoAsync(Stream image, string contentType, int width, int height, CancellationToken ct = default);
    Task RemoveBusinessLogoAsync(CancellationToken ct = default);
    /// <summary>
    /// Writes the logo into a stream that the caller owns, rather than returning a new stream.
    /// </summary>
    Task LoadBusinessLogoAsync(Stream destination, CancellationToken ct = default);

    /// <summary>
    /// Returns the same DocumentIssueResult type as the issue methods, keyed by DocumentKind and
    /// id, so one code path can handle both results.
    /// </summary>
    Task<DocumentIssueResult> RepairPdfLayoutAsync(DocumentKind kind, Guid id, CancellationToken ct = default);
    Task<Guid> CreateQuoteAsync(QuoteDraft draft, CancellationToken ct = default);
    Task<QuoteDraft> GetQuoteDraftAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Returns a QuoteDraft like GetQuoteDraftAsync does, and is kept as a separate entry point
    /// from it.
    /// </summary>
    Task<QuoteDraft> GetAcceptedQuoteForInvoiceAsync(Guid id, CancellationToken ct = default);
    Task UpdateQuoteDraftAsync(Guid id, QuoteDraft draft, CancellationToken ct = default);
    Task DeleteQuoteAsync(Guid id, CancellationToken ct = default);
    Task DeleteDraftQuoteAsync(Guid id, CancellationToken ct = default);
    Task<DocumentIssueResult> IssueQuoteAsync(Guid id, CancellationToken ct = default);
    Task MarkQuoteSentAsync(Guid id, CancellationToken ct = default);
    Task SetQuoteFollowUpAsync(Guid id, DateOnly? date, CancellationToken ct = default);
    Task<Guid> CreateQuoteRevisionAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// A single bool records either outcome. Every decision carries an AcceptanceSource, and the
    /// note is optional.
    /// </summary>
    Task RecordQuoteDecisionAsync(Guid id, bool accepted, AcceptanceSource source, string note = "", CancellationToken ct = default);
    Task<Guid> CreateJobFromAcceptedQuoteAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Search is optional and results are capped, at 100 unless a limit is passed.
    /// </summary>
    Task<IReadOnlyList<QuoteSummary>> QueryQuotesAsync(string? search = null, int limit = 100, CancellationToken ct = default);

    Task<Guid> CreateInvoiceAsync(InvoiceDraft draft, CancellationToken ct = default);
    Task<InvoiceDraft> GetInvoiceDraftAsync(Guid id, CancellationToken ct = default);
    Task UpdateInvoiceDraftAsync(Guid id, InvoiceDraft draft, CancellationToken ct = default);
    Task DeleteDraftInvoiceAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Builds an invoice from an existing quote and returns the new invoice's id.
    /// </summary>
    Task<Guid> CreateInvoiceFromQuoteAsync(Guid quoteId, CancellationToken ct = default);
    Task<DocumentIssueResult> IssueInvoiceAsync(Guid id, CancellationToken ct = default);
    Task MarkInvoiceSentAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<InvoiceSummary>> QueryInvoicesAsync(string? search = null, int limit = 100, CancellationToken ct = default);

    /// <summary>
    /// The payment is tied to an invoice and carries a DateOnly date and a PaymentMethod. Reference
    /// and note are optional.
    /// </summary>
    Task<Guid> RecordPaymentAsync(Guid invoiceId, decimal amount, DateOnly date, PaymentMethod method, string reference = "", string note = "", CancellationToken ct = default);
    /// <summary>
    /// A reason is required, and the call returns a Guid of its own.
    /// </summary>
    Task<Guid> ReversePaymentAsync(Guid paymentId, string reason, CancellationToken ct = default);
    Task<IReadOnlyList<PaymentRecord>> GetPaymentsAsync(Guid invoiceId, CancellationToken ct = default);

    /// <summary>
    /// Credit notes are issued against an invoice for an amount with a reason, and the number may
    /// be passed in through the nullable manualNumber.
    /// </summary>
    Task<DocumentIssueResult> IssueCreditNoteAsync(Guid invoiceId, decimal amount, string reason, string? manualNumber = null, CancellationToken ct = default);
    Task<IReadOnlyList<CreditNoteSummary>> QueryCreditNotesAsync(Guid? invoiceId = null, CancellationToken ct = default);

    /// <summary>
    /// The reference date comes from the caller as a parameter rather than being read inside the
    /// call.
    /// </summary>
    Task<MoneyOwedSummary> GetMoneyOwedAsync(DateOnly today, CancellationToken ct = default);
    Task SavePdfCopyAsync(DocumentKind kind, Guid id, string path, CancellationToken ct = default);
    Task<decimal> GetCustomerCreditBalanceAsync(Guid customerId, CancellationToken ct = default);
    /// <summary>
    /// Customer credit is added, applied to an invoice, and reversed per movement id. Each of these
    /// returns a Guid, and the movements can be listed per customer.
    /// </summary>
    Task<Guid> AddCustomerCreditAsync(Guid customerId, decimal amount, DateOnly date, string reason, CancellationToken ct = default);
    Task<Guid> ApplyCustomerCreditAsync(Guid customerId, Guid invoiceId, decimal amount, DateOnly date, CancellationToken ct = default);
    Task<Guid> ReverseCreditApplicationAsync(Guid movementId, string reason, CancellationToken ct = default);
    Task<IReadOnlyList<CustomerCreditMovement>> GetCustomerCreditMovementsAsync(Guid customerId, CancellationToken ct = default);
    /// <summary>
    /// Each refund needs a reason and a source string. The links to an invoice or a credit note are
    /// both optional and may be given independently.
    /// </summary>
    Task<RefundRecord> RefundCustomerAsync(Guid customerId, decimal amount, DateOnly date, PaymentMethod method, string reason, string source, Guid? invoiceId = null, Guid? creditNoteId = null, CancellationToken ct = default);
    Task<RefundRecord> CorrectRefundAsync(Guid refundId, string reason, CancellationToken ct = default);
    Task<IReadOnlyList<RefundRecord>> QueryRefundsAsync(Guid? customerId = null, CancellationToken ct = default);

    /// <summary>
    /// intentionallyIncomplete defaults to false, so a caller must opt in explicitly to save a
    /// schedule flagged as incomplete.
    /// </summary>
    Task SavePaymentScheduleAsync(Guid invoiceId, IReadOnlyList<PaymentScheduleDraft> items, bool intentionallyIncomplete = false, CancellationToken ct = default);
    Task<IReadOnlyList<PaymentScheduleItem>> GetPaymentScheduleAsync(Guid invoiceId, CancellationToken ct = default);
    /// <summary>
    /// Nullable result, so callers must handle an invoice that returns no next payment.
    /// </summary>
    Task<NextPaymentInfo?> GetNextPaymentAsync(Guid invoiceId, CancellationToken ct = default);
    Task<CustomerMoneySummary> GetCustomerMoneySummaryAsync(Guid customerId, CancellationToken ct = default);
    Task<IReadOnlyList<CustomerMoneyActivity>> GetCustomerMoneyHistoryAsync(Guid customerId, CancellationToken ct = default);

    Task<DocumentReadiness> GetReadinessAsync(DocumentKind kind, Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<string>> GetReusableUnitsAsync(CancellationToken ct = default);
    Task RememberReusableUnitAsync(string value, CancellationToken ct = default);
    Task<IReadOnlyList<DocumentNumberingConfig>> GetNumberingAsync(CancellationToken ct = default);
    /// <summary>
    /// Numbering is configured from an example string plus the int numericSegment and a manual
    /// flag, and the resulting config is returned.
    /// </summary>
    Task<DocumentNumberingConfig> ConfigureNumberingAsync(DocumentKind kind, string example, int numericSegment, bool manual, CancellationToken ct = default);
    /// <summary>
    /// Assigns a number to a draft identified by kind and id.
    /// </summary>
    Task SetManualDocumentNumberAsync(DocumentKind kind, Guid draftId, string number, CancellationToken ct = default);
}

/// <summary>
/// Most queries are scoped by a ReportPeriod and capped at 500 rows by default. Exports name their
/// report as a string and write to a file path.
/// </summary>
public interface IReportingService
{
    Task<BusinessReportSummary> GetSummaryAsync(ReportPeriod period, CancellationToken ct = default);
    Task<IReadOnlyList<ReportMoneyRow>> QueryMoneyAsync(ReportPeriod period, MoneyDirection direction, int limit = 500, CancellationToken ct = default);
    /// <summary>
    /// The status filter is a string defaulting to "All", not an enum.
    /// </summary>
    Task<IReadOnlyList<ReportInvoiceRow>> QueryInvoicesAsync(ReportPeriod period, string status = "All", int limit = 500, CancellationToken ct = default);
    Task<IReadOnlyList<ExpectedPaymentRow>> QueryExpectedPaymentsAsync(ReportPeriod period, int limit = 500, CancellationToken ct = default);
    Task<IReadOnlyList<ReportJobRow>> QueryJobsAsync(ReportPeriod period, int limit = 500, CancellationToken ct = default);
    Task<ReportQuoteSummary> GetQuotesAsync(ReportPeriod period, CancellationToken ct = default);
    /// <summary>
    /// Customer balances and customer credits are the only queries here that take no period.
    /// </summary>
    Task<IReadOnlyList<CustomerBalanceRow>> QueryCustomerBalancesAsync(int limit = 500, CancellationToken ct = default);
    Task<IReadOnlyList<ReportRefundRow>> QueryRefundsAsync(ReportPeriod period, int limit = 500, CancellationToken ct = default);
    Task<IReadOnlyList<ReportCreditRow>> QueryCustomerCreditsAsync(int limit = 500, CancellationToken ct = default);
    Task ExportBusinessSummaryPdfAsync(ReportPeriod period, string path, CancellationToken ct = default);
    Task ExportReportPdfAsync(string report, ReportPeriod period, string path, CancellationToken ct = default);
    Task ExportCsvAsync(string report, ReportPeriod period, string path, CancellationToken ct = default);
}

/// <summary>
/// Holds money records, receipts, bank imports and matching, VAT adjustments, accountant notes, and
/// job and customer financial views.
/// </summary>
public interface IMoneyService
{
    Task ReconcileInvoicePaymentsAsync(CancellationToken ct = default);
    /// <summary>
    /// A null direction is the default and leaves the direction unspecified.
    /// </summary>
    Task<IReadOnlyList<MoneyRecord>> QueryAsync(MoneyDirection? direction = null, CancellationToken ct = default);
    Task<Guid> AddManualAsync(MoneyRecordDraft draft, CancellationToken ct = default);
    Task<Guid> ReverseAsync(Guid id, string reason, CancellationToken ct = default);
    /// <summary>
    /// The summary covers a from/to DateOnly range instead of a ReportPeriod.
    /// </summary>
    Task<MoneySummary> GetSummaryAsync(DateOnly from, DateOnly to, CancellationToken ct = default);

    /// <summary>
    /// Receipts come in as a stream plus a file name, and their attachment is later written into a
    /// stream the caller supplies.
    /// </summary>
    Task<ReceiptRecord> ImportReceiptAsync(Stream source, string fileName, CancellationToken ct = default);
    Task LoadReceiptAttachmentAsync(Guid receiptId, Stream destination, CancellationToken ct = default);
    Task SaveReceiptSuggestionsAsync(Guid receiptId, ReceiptSuggestions suggestions, CancellationToken ct = default);
    Task<IReadOnlyList<ReceiptRecord>> QueryReceiptsAsync(CancellationToken ct = default);
    /// <summary>
    /// Confirm returns a Guid, while CorrectReceiptAsync reuses the same ReceiptConfirmation type
    /// but returns nothing.
    /// </summary>
    Task<Guid> ConfirmReceiptAsync(Guid receiptId, ReceiptConfirmation confirmation, CancellationToken ct = default);

    Task CorrectReceiptAsync(Guid receiptId, ReceiptConfirmation confirmation, CancellationToken ct = default);

    /// <summary>
    /// One-step import straight from a stream, separate from the inspect, preview and commit path
    /// below.
    /// </summary>
    Task<Guid> ImportBankCsvAsync(Stream csv, string sourceLabel, CancellationToken ct = default);
    /// <summary>
    /// Inspect and preview each take the file path, so the file is named again at the preview step.
    /// </summary>
    Task<BankImportInspection> InspectBankCsvAsync(string path, CancellationToken ct = default);
    /// <summary>
    /// The preview is built from a chosen header row, column mappings, a SignedAmountConvention and
    /// an account identity string.
    /// </summary>
    Task<BankImportPreview> PreviewBankCsvAsync(string path, int headerRow, IReadOnlyList<BankMapping> mappings, SignedAmountConvention convention, string accountIdentity, CancellationToken ct = default);
    /// <summary>
    /// Commit takes the preview object itself, so a preview must be produced before anything is
    /// committed.
    /// </summary>
    Task<BankImportResult> CommitBankImportAsync(BankImportPreview preview, CancellationToken ct = default);
    Task<IReadOnlyList<BankRow>> QueryBankRowsAsync(CancellationToken ct = default);
    /// <summary>
    /// Each bank row can get match suggestions, be matched to or unmatched from a money record, be
    /// ignored, or create a new record under a category.
    /// </summary>
    Task<IReadOnlyList<BankMatchSuggestion>> GetBankMatchSuggestionsAsync(Guid bankRowId, CancellationToken ct = default);
    Task MatchBankRowAsync(Guid bankRowId, Guid moneyRecordId, CancellationToken ct = default);
    Task UnmatchBankRowAsync(Guid bankRowId, CancellationToken ct = default);
    Task IgnoreBankRowAsync(Guid bankRowId, CancellationToken ct = default);
    Task<Guid> CreateFromBankRowAsync(Guid bankRowId, string category, CancellationToken ct = default);

    /// <summary>
    /// The amount's meaning is set by a VatAdjustmentDirection value, and each adjustment needs a
    /// reason and a source.
    /// </summary>
    Task<Guid> AddVatAdjustmentAsync(DateOnly date, decimal amount, VatAdjustmentDirection direction, string reason, string source, CancellationToken ct = default);
    Task<IReadOnlyList<VatAdjustment>> QueryVatAdjustmentsAsync(CancellationToken ct = default);
    /// <summary>
    /// The amount is nullable, so a note can be recorded without any figure.
    /// </summary>
    Task<Guid> AddAccountantNoteAsync(DateOnly date, string title, decimal? amount, string note, string source, CancellationToken ct = default);
    Task<IReadOnlyList<AccountantNote>> QueryAccountantNotesAsync(CancellationToken ct = default);

    Task<JobFinancialSummary> GetJobFinancialSummaryAsync(Guid jobId, CancellationToken ct = default);
    Task<IReadOnlyList<CustomerFinancialActivity>> GetCustomerFinancialActivityAsync(Guid customerId, CancellationToken ct = default);
    Task<IReadOnlyList<MoneyJob>> QueryMoneyJobsAsync(CancellationToken ct = default);
}

public interface IMoneyAttentionProvider
{
    Task<IReadOnlyList<AttentionItem>> GetMoneyAttentionAsync(CancellationToken ct = default);
}

/// <summary>
/// EncryptAsync returns a Guid that names the stored item for later decrypt and verify calls.
/// </summary>
public interface IEncryptedAttachmentService
{
    Task<Guid> EncryptAsync(Stream plaintext, CancellationToken cancellationToken = default);
    Task DecryptAsync(Guid id, Stream destination, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns no value, so a failed verification can only surface as a faulted task or an
    /// exception.
    /// </summary>
    Task VerifyAsync(Guid id, CancellationToken cancellationToken = default);
}

public interface IReceiptOcrEngine
{
    ReceiptOcrCapability Capability { get; }
    /// <summary>BCP-47 language tags that this engine can explicitly request.</summary>
    IReadOnlyList<string> AvailableLanguages { get; }
    /// <summary>The currently installed language used by this extraction pass.</summary>
    string? SelectedLanguage { get; }
    /// <summary>
    /// Recognition reads an image stream and returns one ReceiptOcrResult.
    /// </summary>
    Task<ReceiptOcrResult> RecognizeAsync(Stream image, CancellationToken ct = default);
}

public interface ICustomerService
{
    Task<Guid> CreateAsync(CustomerDraft draft, CancellationToken cancellationToken = default);
    Task UpdateAsync(Guid id, CustomerDraft draft, CancellationToken cancellationToken = default);
    /// <summary>
    /// The bool sets the archived state either way, so one method both archives and restores.
    /// </summary>
    Task ArchiveAsync(Guid id, bool archived, CancellationToken cancellationToken = default);
    /// <summary>
    /// A reason is taken along with the flag.
    /// </summary>
    Task SetDoNotContactAsync(Guid id, bool suppressed, string reason, CancellationToken cancellationToken = default);
    /// <summary>
    /// The date is nullable.
    /// </summary>
    Task SetFollowUpAsync(Guid id, DateOnly? date, CancellationToken cancellationToken = default);

    Task AddNoteAsync(Guid id, string text, CancellationToken cancellationToken = default);
    /// <summary>
    /// Notes are addressed by both the customer id and the note id.
    /// </summary>
    Task EditNoteAsync(Guid customerId, Guid noteId, string text, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<BusinessContact>> GetContactsAsync(Guid id, CancellationToken cancellationToken = default);
    Task<Guid> AddContactAsync(Guid id, string firstName, string lastName, string email, string phone, CancellationToken cancellationToken = default);
    Task UpdateContactAsync(Guid id, BusinessContact contact, CancellationToken cancellationToken = default);
    Task RemoveContactAsync(Guid id, Guid contactId, CancellationToken cancellationToken = default);
    Task ResolveReviewAsync(Guid id, CancellationToken cancellationToken = default);

    Task<CustomerDetail> GetAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Listing and counting take the same CustomerQuery type, and the count comes back as a long.
    /// </summary>
    Task<IReadOnlyList<CustomerSummary>> QueryAsync(CustomerQuery query, CancellationToken cancellationToken = default);
    Task<long> CountAsync(CustomerQuery query, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a draft, so duplicates can be looked for before CreateAsync is called. A null result
    /// is possible.
    /// </summary>
    Task<DuplicateMatch?> FindDuplicateAsync(CustomerDraft draft, CancellationToken cancellationToken = default);
}

public interface ISchedulingService
{
    // Jobs
    Task<Guid> CreateJobAsync(JobDraft draft, CancellationToken ct = default);
    Task UpdateJobAsync(Guid id, JobDraft draft, CancellationToken ct = default);
    Task SetJobStatusAsync(Guid id, JobStatus status, CancellationToken ct = default);
    Task ArchiveJobAsync(Guid id, bool archived, CancellationToken ct = default);
    Task<IReadOnlyList<JobRecord>> QueryJobsAsync(string? search = null, CancellationToken ct = default);

    // Appointments
    Task<IReadOnlyList<Guid>> CreateAppointmentAsync(AppointmentDraft draft, CancellationToken ct = default);
    Task UpdateAppointmentAsync(Guid id, AppointmentDraft draft, CancellationToken ct = default);
    /// <summary>
    /// The start time is a local DateTime with a separate time zone id string. allowOverlap
    /// defaults to false, so overlapping requires an explicit opt-in.
    /// </summary>
    Task RescheduleAsync(Guid id, DateTime localStart, int durationMinutes, string timeZoneId, bool allowOverlap = false, CancellationToken ct = default);
    Task SetAppointmentStatusAsync(Guid id, AppointmentStatus status, CancellationToken ct = default);
    Task SetConfirmationAsync(Guid id, ConfirmationStatus status, CancellationToken ct = default);
    /// <summary>
    /// Cancelling needs a reason and a CancelledBy value, and it returns a RefillSlot, the type
    /// that QueryOpenSlotsAsync lists for the waiting-list refill flow.
    /// </summary>
    Task<RefillSlot> CancelAppointmentAsync(Guid id, string reason, CancelledBy cancelledBy, CancellationToken ct = default);
    /// <summary>
    /// Both the excluded id and the warning are nullable.
    /// </summary>
    Task<SchedulingWarning?> CheckSchedulingAsync(AppointmentDraft draft, Guid? excludingId = null, CancellationToken ct = default);
    Task<IReadOnlyList<AppointmentRecord>> QueryDiaryAsync(DiaryRange range, CancellationToken ct = default);

    // Business hours and blocks
    Task SetBusinessHoursAsync(IReadOnlyList<BusinessHour> hours, CancellationToken ct = default);
    Task<IReadOnlyList<BusinessHour>> GetBusinessHoursAsync(CancellationToken ct = default);
    /// <summary>
    /// Blocks use the same local-start, duration and time-zone-id shape as rescheduling, and a free
    /// string names the kind.
    /// </summary>
    Task<Guid> AddScheduleBlockAsync(string title, DateTime localStart, int durationMinutes, string timeZoneId, string kind, CancellationToken ct = default);
    Task<IReadOnlyList<ScheduleBlock>> QueryBlocksAsync(DiaryRange range, CancellationToken ct = default);

    // Waiting list and refill
    Task<Guid> AddWaitingListAsync(WaitingListDraft draft, CancellationToken ct = default);
    Task SetWaitingListStateAsync(Guid id, WaitingListState state, CancellationToken ct = default);
    Task<IReadOnlyList<WaitingListEntry>> QueryWaitingListAsync(CancellationToken ct = default);
    Task<IReadOnlyList<RefillSlot>> QueryOpenSlotsAsync(CancellationToken ct = default);
    Task<IReadOnlyList<WaitingListMatch>> MatchWaitingListAsync(Guid slotId, CancellationToken ct = default);

    /// <summary>
    /// Offers run per slot id. Start takes the first offer window, while decline and expiry each
    /// take the window for the next offer.
    /// </summary>
    Task<Guid> StartOfferSequenceAsync(Guid slotId, TimeSpan offerWindow, CancellationToken ct = default);
    Task<AppointmentOffer?> GetActiveOfferAsync(Guid slotId, CancellationToken ct = default);
    Task DeclineOfferAsync(Guid offerId, TimeSpan nextWindow, CancellationToken ct = default);
    /// <summary>
    /// The current time is passed in by the caller.
    /// </summary>
    Task ExpireDueOffersAsync(DateTimeOffset now, TimeSpan nextWindow, CancellationToken ct = default);
    Task<OfferAcceptanceResult> AcceptOfferAsync(Guid offerId, CancellationToken ct = default);
    /// <summary>
    /// Manual booking returns the same OfferAcceptanceResult as accepting an offer.
    /// </summary>
    Task<OfferAcceptanceResult> ManuallyBookWaitingCustomerAsync(Guid slotId, Guid waitingEntryId, CancellationToken ct = default);
    Task CancelOfferSequenceAsync(Guid slotId, CancellationToken ct = default);

    Task<IReadOnlyList<CommunicationIntent>> GetReadyIntentsAsync(CancellationToken ct = default);
}

public interface ISchedulingAttentionProvider
{
    Task<IReadOnlyList<AttentionItem>> GetSchedulingAttentionAsync(CancellationToken cancellationToken = default);
    Task<TodayScheduleSummary> GetTodaySummaryAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Holds the automation level and snoozes. A snooze is keyed by a logical string key and lasts
/// until a given time.
/// </summary>
public interface IMainBrainStateStore
{
    Task<OfficeAutomationLevel> GetAutomationLevelAsync(CancellationToken ct = default);
    Task SetAutomationLevelAsync(OfficeAutomationLevel level, CancellationToken ct = default);
    /// <summary>
    /// Takes the current time from the caller and returns snoozes as key-to-until pairs.
    /// </summary>
    Task<IReadOnlyDictionary<string, DateTimeOffset>> GetActiveSnoozesAsync(DateTimeOffset now, CancellationToken ct = default);
    Task SnoozeAsync(string logicalKey, DateTimeOffset until, CancellationToken ct = default);
}

/// <summary>
/// Every call receives the mailbox configuration and the secret string directly.
/// </summary>
public interface IEmailTransport
{
    Task TestAsync(MailboxConfiguration configuration, string secret, bool includeIncoming, CancellationToken ct = default);
    Task<SendResult> SendAsync(MailboxConfiguration configuration, string secret, OutgoingMessage message, IReadOnlyList<EmailAttachmentPayload> attachments, CancellationToken ct = default);
    /// <summary>
    /// Returns a cursor alongside the envelopes, so a caller tracking sync progress keeps the
    /// returned cursor.
    /// </summary>
    Task<(MailboxSyncCursor Cursor, IReadOnlyList<IncomingEnvelope> Envelopes)> CheckNewAsync(MailboxConfiguration configuration, string secret, MailboxSyncCursor cursor, CancellationToken ct = default);
    /// <summary>
    /// A message body is fetched separately, by a long uid.
    /// </summary>
    Task<string> GetBodyAsync(MailboxConfiguration configuration, string secret, long uid, CancellationToken ct = default);
}

/// <summary>
/// An add-on declares a manifest, its schema migrations and its background workers, and reports
/// attention items.
/// </summary>
public interface IFirstPartyAddon
{
    FirstPartyAddonManifest Manifest { get; }

    IReadOnlyList<IAddonSchemaMigration> Migrations { get; }
    IReadOnlyList<IAddonBackgroundWorker> BackgroundWorkers { get; }
    /// <summary>
    /// The token has no default, so callers must pass one explicitly.
    /// </summary>
    Task<IReadOnlyList<AttentionItem>> GetAttentionAsync(CancellationToken ct);
}
