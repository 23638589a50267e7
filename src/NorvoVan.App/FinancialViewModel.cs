/*
 * Drives the quotes, invoices, credit notes, customer credit, refunds and business logo screens by
 * turning bound fields and commands into calls on IFinancialService. Most asynchronous commands
 * run through Cmd, which ignores a click while another such command is still running and shows any
 * thrown exception in a message box. After a change they usually call Refresh, which reloads the
 * quote, invoice and credit note lists and reselects the previous items by id. Selecting an
 * invoice or a credit customer starts a background load of that invoice's payments or that
 * customer's money history. InitializeAsync must run first so that settings, customers, units,
 * lists and the logo are in place.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using NorvoVan.Core;
using NorvoVan.Infrastructure;

namespace NorvoVan.App;

/// <summary>
/// The setters below act on the boolean returned by Set, so follow-up work such as change notices
/// or background loads runs only when Set reports true.
/// </summary>
public sealed class FinancialViewModel : ViewModelBase
{
    private readonly IFinancialService _service;
    private readonly ICustomerService _customers;
    private readonly ICommunicationService _communications;
    /// <summary>
    /// Both import dependencies are optional, and ImportDocumentCommand refuses to run unless both
    /// are supplied.
    /// </summary>
    private readonly SmartImportService? _smartImports;
    private readonly IReceiptOcrEngine? _ocr;
    /// <summary>
    /// Holds the index of the visible tab, and StartCreditNoteFromInvoiceCommand switches it to 4
    /// to jump to the credit note workspace.
    /// </summary>
    private int selectedTab;
    /// <summary>
    /// When set, the next quote save updates this existing draft instead of creating a new quote;
    /// PrepareDraftEditorAsync sets it and CreateQuoteCommand clears it after a successful save.
    /// </summary>
    private Guid? editingQuoteId;
    /// <summary>
    /// Does the same job for invoices: a non-null id makes CreateInvoiceCommand update that draft
    /// rather than create another one.
    /// </summary>
    private Guid? editingInvoiceId;
    /// <summary>
    /// Carries the job id into the invoice draft; it is set from a copied accepted quote or from
    /// the draft being edited, and PrepareNewDraft clears it.
    /// </summary>
    private Guid? invoiceJobId;
    /// <summary>
    /// Reentry guard used only by Cmd: while true, any further Cmd-based command click returns
    /// without doing anything.
    /// </summary>
    private bool busy;
    private bool scheduleVisible;
    public FinancialViewModel(IFinancialService service, ICustomerService customers, ICommunicationService communications, SmartImportService? smartImports = null, IReceiptOcrEngine? ocr = null)
    {
        _service=service;
        _customers=customers;
        _communications=communications;
        _smartImports=smartImports;
        _ocr=ocr;
    }
    public int SelectedTab { get=>selectedTab; set=>Set(ref selectedTab,value); }
    public ObservableCollection<QuoteSummary> Quotes { get; } = [];
    public ObservableCollection<InvoiceSummary> Invoices { get; } = [];
    public ObservableCollection<CreditNoteSummary> CreditNotes { get; } = [];
    public ObservableCollection<CustomerSummary> Customers { get; } = [];
    public ObservableCollection<DocumentLine> Lines { get; } = [];
    public ObservableCollection<string> ReusableUnits { get; } = [];
    public ObservableCollection<PaymentRecord> Payments { get; } = [];
    public ObservableCollection<PaymentScheduleItem> PaymentSchedule { get; } = [];
    public ObservableCollection<PaymentScheduleDraft> ScheduleDrafts { get; } = [];
    public ObservableCollection<CustomerMoneyActivity> CreditHistory { get; } = [];
    public ObservableCollection<RefundRecord> Refunds { get; } = [];
    public ObservableCollection<CustomerCreditMovement> CreditMovements { get; } = [];
    private CustomerSummary? customer; public CustomerSummary? Customer { get=>customer; set=>Set(ref customer,value); }
    private QuoteSummary? quote; public QuoteSummary? SelectedQuote { get=>quote; set=>Set(ref quote,value); }
    /// <summary>
    /// Recomputed from Quotes on every read, so it lists quotes in the Draft, Issued, Accepted or
    /// Sent states that can be picked as the source of a new invoice.
    /// </summary>
    public IEnumerable<QuoteSummary> InvoiceQuoteChoices => Quotes.Where(x=>x.Status is QuoteStatus.Draft or QuoteStatus.Issued or QuoteStatus.Accepted or QuoteStatus.Sent);
    private QuoteSummary? invoiceQuote; public QuoteSummary? InvoiceQuote { get=>invoiceQuote; set=>Set(ref invoiceQuote,value); }
    private InvoiceSummary? invoice;
    /// <summary>
    /// Choosing an invoice prefills both the payment and credit amounts with its outstanding
    /// balance (outstanding 250 gives 250 in each), or 0 when the choice is cleared. It then starts
    /// LoadInvoiceMoney without awaiting it, which catches its own errors.
    /// </summary>
    public InvoiceSummary? SelectedInvoice { get=>invoice; set { if(Set(ref invoice,value)) { PaymentAmount=value?.Outstanding??0; CreditAmount=value?.Outstanding??0; Changed(nameof(HasSelectedInvoice)); Changed(nameof(InvoiceEmptyState)); _=LoadInvoiceMoney(); } } }
    /// <summary>
    /// A new credit customer clears CreditApplicationInvoice, because that invoice belonged to the
    /// previous customer's list. It then reloads the customer's credit history in the background.
    /// </summary>
    CustomerSummary? creditCustomer; public CustomerSummary? CreditCustomer { get=>creditCustomer; set { if(Set(ref creditCustomer,value)) { Changed(nameof(HasCreditCustomer)); Changed(nameof(CreditCustomerEmptyState)); Changed(nameof(CreditCustomerInvoices)); CreditApplicationInvoice=null; _=LoadCustomerMoney(); } } }
    /// <summary>
    /// Changing the customer drops the chosen invoice and refreshes the eligible list, so a credit
    /// note can't target another customer's invoice.
    /// </summary>
    CustomerSummary? creditNoteCustomer; public CustomerSummary? CreditNoteCustomer { get=>creditNoteCustomer; set { if(Set(ref creditNoteCustomer,value)) { CreditNoteInvoice=null; Changed(nameof(CreditNoteInvoices)); } } }
    /// <summary>
    /// Shares CreditAmount with the SelectedInvoice setter, so whichever of the two was set last
    /// decides the amount the credit note will carry.
    /// </summary>
    InvoiceSummary? creditNoteInvoice; public InvoiceSummary? CreditNoteInvoice { get=>creditNoteInvoice; set { if(Set(ref creditNoteInvoice,value)) CreditAmount=value?.Outstanding??0; } }
    InvoiceSummary? creditApplicationInvoice; public InvoiceSummary? CreditApplicationInvoice { get=>creditApplicationInvoice; set=>Set(ref creditApplicationInvoice,value); }
    /// <summary>
    /// An invoice is eligible for a credit note only when it belongs to the chosen customer, is no
    /// longer a draft and still has money outstanding; with no customer the list is empty.
    /// </summary>
    public IEnumerable<InvoiceSummary> CreditNoteInvoices => CreditNoteCustomer is null ? Array.Empty<InvoiceSummary>() : Invoices.Where(x=>x.CustomerId==CreditNoteCustomer.Id && x.Status!=InvoiceStatus.Draft && x.Outstanding>0);
    public IEnumerable<InvoiceSummary> CreditCustomerInvoices => CreditCustomer is null ? Array.Empty<InvoiceSummary>() : Invoices.Where(x=>x.CustomerId==CreditCustomer.Id && x.Status!=InvoiceStatus.Draft && x.Outstanding>0);
    /// <summary>
    /// An empty or whitespace search shows every loaded customer; any other text filters the list
    /// through CustomerMatches.
    /// </summary>
    public IEnumerable<CustomerSummary> CustomerResults => string.IsNullOrWhiteSpace(CustomerSearch) ? Customers : Customers.Where(CustomerMatches);
    private string customerSearch = ""; public string CustomerSearch { get=>customerSearch; set { if(Set(ref customerSearch,value)) Changed(nameof(CustomerResults)); } }
    /// <summary>
    /// Matches when the trimmed search text appears anywhere in the name, email or phone, ignoring
    /// case under the current culture. For example, "smi " matches a name containing "Smith". A
    /// null field simply does not match.
    /// </summary>
    private bool CustomerMatches(CustomerSummary c)
    {
        string term=CustomerSearch.Trim();
        return new[]{c.Name,c.Email,c.Phone}.Any(x=>x?.Contains(term,StringComparison.CurrentCultureIgnoreCase)==true);
    }
    public bool ScheduleVisible { get=>scheduleVisible; set=>Set(ref scheduleVisible,value); }
    public bool HasSelectedInvoice=>SelectedInvoice is not null;
    public bool HasCreditCustomer=>CreditCustomer is not null;
    public string InvoiceEmptyState=>SelectedInvoice is null?"Select an invoice to see payments and actions.":"";
    public string CreditNoteEmptyState=>SelectedCreditNote is null?"Select a Credit Note or create a new one.":"";
    public string CreditCustomerEmptyState=>CreditCustomer is null?"Search for a customer to view their credit and refund history.":"";
    /// <summary>
    /// Raises CreditNoteEmptyState on every assignment, even when the selection did not change.
    /// </summary>
    CreditNoteSummary? credit; public CreditNoteSummary? SelectedCreditNote { get=>credit; set { Set(ref credit,value); Changed(nameof(CreditNoteEmptyState)); } }
    DocumentLine? line; public DocumentLine? SelectedLine { get=>line; set=>Set(ref line,value); }
    /// <summary>
    /// Used until InitializeAsync replaces it with the stored settings; PrepareNewDraft and
    /// CreateInvoiceCommand read the validity and payment term days from whatever value is current.
    /// </summary>
    DocumentSettings settings=new("",null,BusinessStructure.Other,"",null,null,null,null,false,null,30,30,"INV-","Q-","CN-",null,null,null); public DocumentSettings Settings { get=>settings; set=>Set(ref settings,value); }
    private string message="Ready."; public string Message { get=>message; set=>Set(ref message,value); }
    /// <summary>
    /// Editor defaults for a new line item; the line fields keep their values after a line is
    /// added, so they act as a template for the next line.
    /// </summary>
    private string description="Bathroom installation labour"; public string Description { get=>description; set=>Set(ref description,value); }
    private string unit="service"; public string Unit { get=>unit; set=>Set(ref unit,value); }
    private string title="New work"; public string Title { get=>title; set=>Set(ref title,value); }
    private string notes=""; public string Notes { get=>notes; set=>Set(ref notes,value); }
    private string terms=""; public string Terms { get=>terms; set=>Set(ref terms,value); }
    private string documentNumber=""; public string DocumentNumber { get=>documentNumber; set=>Set(ref documentNumber,value); }
    private string creditNumber=""; public string CreditNumber { get=>creditNumber; set=>Set(ref creditNumber,value); }
    private string creditReason="Goodwill credit"; public string CreditReason { get=>creditReason; set=>Set(ref creditReason,value); }
    private string refundReason="Customer refund"; public string RefundReason { get=>refundReason; set=>Set(ref refundReason,value); }
    private string scheduleNote="Next payment"; public string ScheduleNote { get=>scheduleNote; set=>Set(ref scheduleNote,value); }
    private decimal quantity=1; public decimal Quantity { get=>quantity; set=>Set(ref quantity,value); }
    private decimal unitPrice=100; public decimal UnitPrice { get=>unitPrice; set=>Set(ref unitPrice,value); }
    /// <summary>
    /// Remaining depends on this amount, so it is re-announced on every set.
    /// </summary>
    private decimal paymentAmount; public decimal PaymentAmount { get=>paymentAmount; set { Set(ref paymentAmount,value); Changed(nameof(Remaining)); } }
    private decimal creditAmount; public decimal CreditAmount { get=>creditAmount; set=>Set(ref creditAmount,value); }
    private decimal customerCreditAmount; public decimal CustomerCreditAmount { get=>customerCreditAmount; set=>Set(ref customerCreditAmount,value); }
    private decimal refundAmount; public decimal RefundAmount { get=>refundAmount; set=>Set(ref refundAmount,value); }
    private decimal scheduleAmount; public decimal ScheduleAmount { get=>scheduleAmount; set=>Set(ref scheduleAmount,value); }
    private VatCode vatCode=VatCode.StandardRate; public VatCode VatCode { get=>vatCode; set=>Set(ref vatCode,value); }
    public IReadOnlyList<VatCode> VatCodes=>Enum.GetValues<VatCode>();
    private PaymentMethod paymentMethod=PaymentMethod.BankTransfer; public PaymentMethod PaymentMethod { get=>paymentMethod; set=>Set(ref paymentMethod,value); }
    public IReadOnlyList<PaymentMethod> PaymentMethods=>Enum.GetValues<PaymentMethod>();
    private DateTime expiry=DateTime.Today.AddDays(30); public DateTime Expiry { get=>expiry; set=>Set(ref expiry,value); }
    private DateTime followUp=DateTime.Today.AddDays(7); public DateTime FollowUp { get=>followUp; set=>Set(ref followUp,value); }
    private DateTime paymentDate=DateTime.Today; public DateTime PaymentDate { get=>paymentDate; set=>Set(ref paymentDate,value); }
    private DateTime creditDate=DateTime.Today; public DateTime CreditDate { get=>creditDate; set=>Set(ref creditDate,value); }
    private DateTime refundDate=DateTime.Today; public DateTime RefundDate { get=>refundDate; set=>Set(ref refundDate,value); }
    private DateTime scheduleDate=DateTime.Today.AddDays(7); public DateTime ScheduleDate { get=>scheduleDate; set=>Set(ref scheduleDate,value); }
    /// <summary>
    /// Money-owed buckets stay at zero until Refresh loads the real figures for today.
    /// </summary>
    private MoneyOwedSummary owed=new(0,0,0,0,0);
    private CustomerMoneySummary? creditSummary;
    /// <summary>
    /// Only LoadCustomerMoney assigns this summary, and each assignment re-announces the three
    /// formatted amounts derived from it.
    /// </summary>
    public CustomerMoneySummary? CreditSummary
    {
        get => creditSummary;
        private set { Set(ref creditSummary,value); Changed(nameof(CreditAvailable)); Changed(nameof(CustomerStillOwes)); Changed(nameof(CustomerRefunded)); }
    }
    private NextPaymentInfo? nextPayment;
    /// <summary>
    /// Holds the credit available to the selected invoice's customer, as loaded by
    /// LoadInvoiceMoney; it goes back to 0 whenever no invoice is selected.
    /// </summary>
    private decimal selectedInvoiceCredit;
    private PaymentScheduleDraft? selectedScheduleDraft;
    private RefundRecord? selectedRefund;
    private CustomerCreditMovement? selectedCreditMovement;
    public PaymentScheduleDraft? SelectedScheduleDraft { get=>selectedScheduleDraft; set=>Set(ref selectedScheduleDraft,value); }
    public RefundRecord? SelectedRefund { get=>selectedRefund; set=>Set(ref selectedRefund,value); }
    public CustomerCreditMovement? SelectedCreditMovement { get=>selectedCreditMovement; set=>Set(ref selectedCreditMovement,value); }
    public string CreditAvailable=>CurrencyFormatting.Format(CreditSummary?.CreditAvailable??0);
    public string CustomerStillOwes=>CurrencyFormatting.Format(CreditSummary?.StillOwed??0);
    public string CustomerRefunded=>CurrencyFormatting.Format(CreditSummary?.Refunded??0);
    public string NextPaymentText=>nextPayment?.Display??"Select an issued invoice.";
    public string SelectedCustomerCredit=>CurrencyFormatting.Format(selectedInvoiceCredit);
    /// <summary>
    /// Recalculated from Lines and the VAT registration flag on each read, so every change to Lines
    /// must be followed by TotalsChanged for the net, VAT and gross labels to update.
    /// </summary>
    DocumentTotals Totals=>DocumentCalculator.Calculate(Lines,Settings.VatRegistered);
    public string Net=>CurrencyFormatting.Format(Totals.Net); public string Vat=>CurrencyFormatting.Format(Totals.Vat); public string Gross=>CurrencyFormatting.Format(Totals.Gross);
    /// <summary>
    /// Remaining is the selected invoice's outstanding balance minus the payment being entered,
    /// never shown below zero: outstanding 250 with a payment of 100 gives 150, and a payment of
    /// 300 gives 0.
    /// </summary>
    public string Outstanding=>CurrencyFormatting.Format(owed.TotalOutstanding); public string DueSoon=>CurrencyFormatting.Format(owed.DueSoon); public string Late1=>CurrencyFormatting.Format(owed.Overdue1To7); public string Late8=>CurrencyFormatting.Format(owed.Overdue8To30); public string Late31=>CurrencyFormatting.Format(owed.Overdue31Plus); public string Remaining=>CurrencyFormatting.Format(Math.Max(0,(SelectedInvoice?.Outstanding??0)-PaymentAmount));
    /// <summary>
    /// These counters are recalculated on each read and announced by Refresh. Unpaid leaves out
    /// drafts, while PartPaid and Overdue do not filter on status. The payment states are compared
    /// as exact strings.
    /// </summary>
    public int DraftQuotes=>Quotes.Count(x=>x.Status==QuoteStatus.Draft); public int WaitingQuotes=>Quotes.Count(x=>x.Status is QuoteStatus.Issued or QuoteStatus.Sent); public int AcceptedQuotes=>Quotes.Count(x=>x.Status==QuoteStatus.Accepted); public int Unpaid=>Invoices.Count(x=>x.Status!=InvoiceStatus.Draft && x.PaymentState=="UNPAID"); public int PartPaid=>Invoices.Count(x=>x.PaymentState=="PART_PAID"); public int Overdue=>Invoices.Count(x=>x.IsOverdue);
    ImageSource? logoPreview; public ImageSource? LogoPreview { get=>logoPreview; private set=>Set(ref logoPreview,value); }
    public string LogoStatus=>Settings.LogoAttachmentId.HasValue ? "Business logo stored securely." : "No business logo configured.";
    /// <summary>
    /// Raised after a quote or invoice draft has been saved and its confirmation box closed.
    /// </summary>
    public event EventHandler? DraftSaved;
    /// <summary>
    /// Each command property builds a fresh command object on every read; Cmd-based ones share the
    /// single busy flag.
    /// </summary>
    public ICommand RefreshCommand=>Cmd(Refresh);
    public ICommand ImportDocumentCommand=>Cmd(async()=>
    {
        if(_smartImports is null || _ocr is null)throw new InvalidOperationException("Local document import is unavailable.");
        // The import window is modal, so the lists are refreshed only after it closes, picking up
        // anything it created.
        new SmartImportWindow(_smartImports,_ocr){Owner=Application.Current.MainWindow}.ShowDialog();
        await Refresh();
    });
    /// <summary>
    /// Copies the current editor fields into a new line. Because the fields are not cleared,
    /// clicking twice adds two identical lines.
    /// </summary>
    public ICommand AddLineCommand=>new RelayCommand(_=>{Lines.Add(new(Description,Quantity,Unit,UnitPrice,VatCode));TotalsChanged();});
    /// <summary>
    /// Does nothing to Lines when no line is selected, but still re-announces the totals.
    /// </summary>
    public ICommand RemoveLineCommand=>new RelayCommand(_=>{if(SelectedLine is not null)Lines.Remove(SelectedLine);TotalsChanged();});
    public ICommand ClearLinesCommand=>new RelayCommand(_=>{Lines.Clear();TotalsChanged();});
    /// <summary>
    /// Saves the editor contents as a quote draft, either creating a new one or updating the one
    /// being edited. It then applies a manual number if one was typed, remembers the units used and
    /// reloads the lists. Finally it reports whether the draft is ready to issue.
    /// </summary>
    public ICommand CreateQuoteCommand=>Cmd(async()=>
    {
        NeedDraftCustomer();
        var today=DateOnly.FromDateTime(DateTime.Today);
        var draft=new QuoteDraft(Customer!.Id,null,Title,today,DateOnly.FromDateTime(Expiry),Lines.ToList(),Notes,Terms,DateOnly.FromDateTime(FollowUp));
        // Creates a quote only when no draft is being edited; otherwise it reuses the edited id
        // and updates that draft on the next line.
        var id=editingQuoteId ?? await _service.CreateQuoteAsync(draft);
        if(editingQuoteId is not null)await _service.UpdateQuoteDraftAsync(id,draft);
        // Keeps the id while the manual number is applied: if that call throws, the id remains set
        // and a retry updates this draft instead of creating a second quote.
        editingQuoteId=id;
        if(!string.IsNullOrWhiteSpace(DocumentNumber))await _service.SetManualDocumentNumberAsync(DocumentKind.Quote,id,DocumentNumber);
        editingQuoteId=null;
        await RememberUnits();
        // Readiness is read after the number is set, so the message reflects the saved state
        // including any manual number.
        var ready=await _service.GetReadinessAsync(DocumentKind.Quote,id);
        await Refresh();
        // Reselects the saved quote in the freshly reloaded list so the user sees what was just
        // stored.
        SelectedQuote=Quotes.First(x=>x.Id==id);
        Message=ready.CanIssue
            ? "Draft quote saved — Ready to Issue."
            : "Draft quote saved — Needs Details. "+ready.Summary;
        MessageBox.Show(Message,"Draft saved",MessageBoxButton.OK,MessageBoxImage.Information);
        DraftSaved?.Invoke(this,EventArgs.Empty);
    });
    /// <summary>
    /// Mirrors CreateQuoteCommand for invoices, adding the linked job and source quote to the
    /// draft.
    /// </summary>
    public ICommand CreateInvoiceCommand=>Cmd(async()=>
    {
        NeedDraftCustomer();
        var today=DateOnly.FromDateTime(DateTime.Today);
        // Both leading dates are today, and the due date is today plus Settings.PaymentTermsDays;
        // with 30 days, a draft saved on the 1st falls due 30 days later.
        var draft=new InvoiceDraft(Customer!.Id,invoiceJobId,InvoiceQuote?.Id,today,today,today.AddDays(Settings.PaymentTermsDays),Lines.ToList(),Title,Notes);
        var id=editingInvoiceId ?? await _service.CreateInvoiceAsync(draft);
        if(editingInvoiceId is not null)await _service.UpdateInvoiceDraftAsync(id,draft);
        // Same retry protection as for quotes: the id stays set if applying the manual number
        // fails.
        editingInvoiceId=id;
        if(!string.IsNullOrWhiteSpace(DocumentNumber))await _service.SetManualDocumentNumberAsync(DocumentKind.Invoice,id,DocumentNumber);
        editingInvoiceId=null;
        await RememberUnits();
        var ready=await _service.GetReadinessAsync(DocumentKind.Invoice,id);
        await Refresh();
        SelectedInvoice=Invoices.First(x=>x.Id==id);
        Message=ready.CanIssue
            ? "Draft invoice saved — Ready to Issue."
            : "Draft invoice saved — Needs Details. "+ready.Summary;
        MessageBox.Show(Message,"Draft saved",MessageBoxButton.OK,MessageBoxImage.Information);
        DraftSaved?.Invoke(this,EventArgs.Empty);
    });
    /// <summary>
    /// Issuing runs only after the user confirms, and the message shows the number returned by the
    /// service.
    /// </summary>
    public ICommand IssueQuoteCommand=>Cmd(async()=>{NeedQuote();if(!Confirm("Check the quote details before issuing. It will receive a permanent number and become read-only."))return;var r=await _service.IssueQuoteAsync(SelectedQuote!.Id);await Refresh();Message=$"Quote {r.Number} issued.";});
    /// <summary>
    /// Only records the sent status; no email or other message is produced here.
    /// </summary>
    public ICommand SentQuoteCommand=>Cmd(async()=>{NeedQuote();await _service.MarkQuoteSentAsync(SelectedQuote!.Id);await Refresh();Message="Marked as sent manually. No message was sent.";});
    public ICommand AcceptCommand=>Cmd(async()=>{NeedQuote();await _service.RecordQuoteDecisionAsync(SelectedQuote!.Id,true,AcceptanceSource.CustomerToldMe);await Refresh();Message="Quote recorded as accepted.";});
    /// <summary>
    /// Records a decline without changing Message.
    /// </summary>
    public ICommand DeclineCommand=>Cmd(async()=>{NeedQuote();await _service.RecordQuoteDecisionAsync(SelectedQuote!.Id,false,AcceptanceSource.CustomerToldMe);await Refresh();});
    public ICommand RevisionCommand=>Cmd(async()=>{NeedQuote();await _service.CreateQuoteRevisionAsync(SelectedQuote!.Id);await Refresh();Message="Editable revision created; original preserved.";});
    public ICommand JobCommand=>Cmd(async()=>{NeedQuote();await _service.CreateJobFromAcceptedQuoteAsync(SelectedQuote!.Id);await Refresh();Message="Job created or existing job retained.";});
    public ICommand FollowUpCommand=>Cmd(async()=>{NeedQuote();await _service.SetQuoteFollowUpAsync(SelectedQuote!.Id,DateOnly.FromDateTime(FollowUp));Message="Follow-up saved.";});
    public ICommand InvoiceFromQuoteCommand=>Cmd(async()=>{NeedQuote();await _service.CreateInvoiceFromQuoteAsync(SelectedQuote!.Id);await Refresh();Message="Draft invoice copied from accepted quote.";});
    public ICommand IssueInvoiceCommand=>Cmd(async()=>{NeedInvoice();if(!Confirm("Check the invoice details before issuing. Corrections afterwards require a Credit Note."))return;var r=await _service.IssueInvoiceAsync(SelectedInvoice!.Id);await Refresh();Message=$"Invoice {r.Number} issued.";});
    public ICommand SentInvoiceCommand=>Cmd(async()=>{NeedInvoice();await _service.MarkInvoiceSentAsync(SelectedInvoice!.Id);await Refresh();Message="Marked as sent manually. No message was sent.";});
    /// <summary>
    /// The confirmation restates the amount, date and the Remaining balance so the user can check
    /// them before the payment is recorded.
    /// </summary>
    public ICommand PaymentCommand=>Cmd(async()=>{NeedInvoice();if(!Confirm($"Check the payment details before recording. Record {CurrencyFormatting.Format(PaymentAmount)} received on {PaymentDate:dd/MM/yyyy}? Remaining: {Remaining}"))return;await _service.RecordPaymentAsync(SelectedInvoice!.Id,PaymentAmount,DateOnly.FromDateTime(PaymentDate),PaymentMethod);await Refresh();Message="Payment recorded.";});
    /// <summary>
    /// Picks the most recent payment that is not itself a reversal and that no reversal record
    /// points back to. For payments A and B plus a reversal of B, it picks A. It works on the
    /// Payments loaded for the selected invoice and keeps the original record.
    /// </summary>
    public ICommand ReverseCommand=>Cmd(async()=>{var last=Payments.LastOrDefault(x=>!x.IsReversal && Payments.All(r=>r.ReversesPaymentId!=x.Id)) ?? throw new InvalidOperationException("No payment to correct.");await _service.ReversePaymentAsync(last.Id,"Owner correction");await Refresh();Message="Payment reversed; original retained.";});
    /// <summary>
    /// Issues the credit note against the selected invoice and lays out its PDF again. It then
    /// reloads the lists, selects the new note and opens the save dialog for its PDF.
    /// </summary>
    public ICommand CreditCommand=>Cmd(async()=>{NeedInvoice();if(!Confirm("Check the Credit Note details before issuing. Issue a Credit Note for "+CurrencyFormatting.Format(CreditAmount)+"?"))return;var r=await _service.IssueCreditNoteAsync(SelectedInvoice!.Id,CreditAmount,"Owner-recorded correction",CreditNumber);await _service.RepairPdfLayoutAsync(DocumentKind.CreditNote,r.Id);await Refresh();SelectedCreditNote=CreditNotes.FirstOrDefault(c=>c.Id==r.Id);Message=$"Credit note {r.Number} issued. Choose where to save its PDF copy.";await SavePdf(DocumentKind.CreditNote,r.Id);});
    public ICommand EmailQuoteCommand=>Cmd(async()=>
    {
        NeedQuote();
        // A draft must pass the readiness check and the user must agree before it is issued,
        // because only an issued quote goes out by email.
        if(SelectedQuote!.Status==QuoteStatus.Draft)
        {
            if(!await RequireReady(DocumentKind.Quote,SelectedQuote.Id))return;
            if(!Confirm("This quote hasn't been issued yet. Issue it and continue to email?"))return;
            await _service.IssueQuoteAsync(SelectedQuote.Id);
            await Refresh();
        }
        // The recipient is looked up among the customers loaded by InitializeAsync; a missing
        // customer or a blank email stops the command with a message naming the customer where
        // known.
        var recipient=Customers.FirstOrDefault(x=>x.Id==SelectedQuote!.CustomerId);
        if(string.IsNullOrWhiteSpace(recipient?.Email))throw new InvalidOperationException((recipient?.Name??"This customer")+" doesn't have an email address saved yet.");
        // Only prepares a message through the communications service for review; nothing is sent
        // from here.
        await _communications.PrepareAsync(new(CommunicationType.QuoteDelivery,CommunicationPurpose.AdministrativeService,CommunicationChannel.Email,recipient.Email,"Quote "+SelectedQuote!.Number,$"Hi {recipient.Name},\n\nPlease find quote {SelectedQuote.Number} attached.\n\nThanks",recipient.Id,null,null,null,SelectedQuote.Id));
        Message="Quote email prepared. Open Communications to review and send it.";
    });
    public ICommand EmailInvoiceCommand=>Cmd(async()=>
    {
        NeedInvoice();
        // Same issue-before-email flow as for quotes, using the invoice readiness check.
        if(SelectedInvoice!.Status==InvoiceStatus.Draft)
        {
            if(!await RequireReady(DocumentKind.Invoice,SelectedInvoice.Id))return;
            if(!Confirm("This invoice hasn't been issued yet. Issue it and continue to email?"))return;
            await _service.IssueInvoiceAsync(SelectedInvoice.Id);
            await Refresh();
        }
        var recipient=Customers.FirstOrDefault(x=>x.Id==SelectedInvoice!.CustomerId);
        if(string.IsNullOrWhiteSpace(recipient?.Email))throw new InvalidOperationException((recipient?.Name??"This customer")+" doesn't have an email address saved yet.");
        await _communications.PrepareAsync(new(CommunicationType.InvoiceDelivery,CommunicationPurpose.AdministrativeService,CommunicationChannel.Email,recipient.Email,"Invoice "+SelectedInvoice!.Number,$"Hi {recipient.Name},\n\nPlease find invoice {SelectedInvoice.Number} attached.\n\nThanks",recipient.Id,null,null,SelectedInvoice.Id));
        Message="Invoice email prepared. Open Communications to review and send it.";
    });
    /// <summary>
    /// Passes the standard Yes/No prompt; other callers of DeleteSelectedQuoteAsync can supply
    /// their own confirmation function.
    /// </summary>
    public ICommand DeleteQuoteCommand=>Cmd(async()=>{await DeleteSelectedQuoteAsync(Confirm);});
    public ICommand DeleteInvoiceCommand=>Cmd(async()=>{NeedInvoice();if(!Confirm("Delete this draft invoice?"))return;await _service.DeleteDraftInvoiceAsync(SelectedInvoice!.Id);SelectedInvoice=null;await Refresh();Message="Draft invoice deleted.";});
    public ICommand SaveQuotePdfCommand=>Cmd(()=>SavePdf(DocumentKind.Quote,SelectedQuote?.Id));
    public ICommand SaveInvoicePdfCommand=>Cmd(()=>SavePdf(DocumentKind.Invoice,SelectedInvoice?.Id));
    public ICommand SaveCreditPdfCommand=>Cmd(()=>SavePdf(DocumentKind.CreditNote,SelectedCreditNote?.Id));
    public ICommand SaveSettingsCommand=>Cmd(async()=>{await _service.SaveSettingsAsync(Settings);Message="Document settings saved.";});
    public ICommand ChooseLogoCommand=>Cmd(ChooseLogo);
    public ICommand RemoveLogoCommand=>Cmd(async()=>{await _service.RemoveBusinessLogoAsync();Settings=await _service.GetSettingsAsync();LogoPreview=null;Changed(nameof(LogoStatus));Message="Business logo removed from future documents. Issued documents are unchanged.";});
    /// <summary>
    /// Returns false when the user declines and true after the quote is deleted and the lists are
    /// reloaded. Errors from the service propagate to the caller.
    /// </summary>
    public async Task<bool> DeleteSelectedQuoteAsync(Func<string,bool> confirm)
    {
        NeedQuote();
        // Captures the quote up front so the confirmation text and the deletion refer to the same
        // quote even though SelectedQuote is cleared afterwards.
        var target=SelectedQuote!;
        // Issued quotes are named by their number, while unnumbered drafts are described by
        // customer, for example "draft quote for" followed by the customer name.
        var identity=string.IsNullOrWhiteSpace(target.Number)?"draft quote for "+target.Customer:target.Number;
        if(!confirm("Delete quote "+identity+"?\n\nThis will permanently delete this quote.\nThis cannot be undone."))return false;
        await _service.DeleteQuoteAsync(target.Id);
        SelectedQuote=null;
        await Refresh();
        Message="Quote "+identity+" deleted.";
        return true;
    }
    /// <summary>
    /// Adds credit to the chosen customer's balance and reloads only that customer's money view;
    /// invoice lists are left as they are.
    /// </summary>
    public ICommand AddCustomerCreditCommand=>Cmd(async()=>{NeedCreditCustomer();await _service.AddCustomerCreditAsync(CreditCustomer!.Id,CustomerCreditAmount,DateOnly.FromDateTime(CreditDate),CreditReason);await LoadCustomerMoney();Message="Customer credit added. No money in or money out was recorded.";});
    /// <summary>
    /// Applies credit from the invoice tab. The confirmation shows the outstanding balance minus
    /// the credit, floored at zero: 120 outstanding with 50 credit leaves 70. An empty customer id
    /// stops the command before the service is called.
    /// </summary>
    public ICommand ApplyCreditCommand=>Cmd(async()=>{NeedInvoice();if(!Confirm($"Apply {CurrencyFormatting.Format(CustomerCreditAmount)} customer credit to {SelectedInvoice!.Number}? The invoice will have {CurrencyFormatting.Format(Math.Max(0,SelectedInvoice.Outstanding-CustomerCreditAmount))} remaining."))return;var customerId=SelectedInvoice.CustomerId; if(customerId==Guid.Empty)throw new InvalidOperationException("Refresh the invoice before applying credit."); await _service.ApplyCustomerCreditAsync(customerId,SelectedInvoice.Id,CustomerCreditAmount,DateOnly.FromDateTime(DateTime.Today));await Refresh();Message="Customer credit applied. No cash movement was recorded.";});
    /// <summary>
    /// Applies credit from the customer tab to an invoice chosen from that customer's outstanding
    /// invoices.
    /// </summary>
    public ICommand ApplyCustomerCreditCommand=>Cmd(async()=>
    {
        NeedCreditCustomer();
        if(CreditApplicationInvoice is null)throw new InvalidOperationException("Choose an outstanding invoice for this customer.");
        if(!Confirm($"Apply {CurrencyFormatting.Format(CustomerCreditAmount)} customer credit to {CreditApplicationInvoice.Number}? The invoice will have {CurrencyFormatting.Format(Math.Max(0,CreditApplicationInvoice.Outstanding-CustomerCreditAmount))} remaining."))return;
        await _service.ApplyCustomerCreditAsync(CreditCustomer!.Id,CreditApplicationInvoice.Id,CustomerCreditAmount,DateOnly.FromDateTime(DateTime.Today));
        await Refresh();
        // Both views are reloaded because the invoice balance and the customer's credit history
        // both change.
        await LoadCustomerMoney();
        Message="Customer credit applied. No Money In or Money Out was recorded.";
    });
    public ICommand CreateCreditNoteFromWorkspaceCommand=>Cmd(async()=>
    {
        // Uses the workspace's own customer, invoice and reason, unlike CreditCommand, which works
        // on SelectedInvoice with a fixed reason.
        if(CreditNoteInvoice is null)throw new InvalidOperationException("Choose a customer and an eligible issued invoice.");
        if(!Confirm("Check the Credit Note details before issuing. Issue a Credit Note for "+CurrencyFormatting.Format(CreditAmount)+"?"))return;
        var result=await _service.IssueCreditNoteAsync(CreditNoteInvoice.Id,CreditAmount,CreditReason,CreditNumber);
        await _service.RepairPdfLayoutAsync(DocumentKind.CreditNote,result.Id);
        await Refresh();
        SelectedCreditNote=CreditNotes.FirstOrDefault(c=>c.Id==result.Id);
        Message=$"Credit note {result.Number} issued. Choose where to save its PDF copy.";
        await SavePdf(DocumentKind.CreditNote,result.Id);
    });
    /// <summary>
    /// Copies the selected invoice into the credit note workspace. The customer is set first,
    /// because that setter clears CreditNoteInvoice; the amount is then set explicitly so it is
    /// refreshed even when the invoice was already chosen.
    /// </summary>
    public ICommand StartCreditNoteFromInvoiceCommand=>new RelayCommand(_=>
    {
        if(SelectedInvoice is null){Message="Select an invoice first.";return;}
        CreditNoteCustomer=Customers.FirstOrDefault(x=>x.Id==SelectedInvoice.CustomerId);
        CreditNoteInvoice=SelectedInvoice;
        CreditAmount=SelectedInvoice.Outstanding;
        SelectedTab=4;
    });
    /// <summary>
    /// Only a credit movement of the Applied kind can be reversed here; any other selection stops
    /// the command with a message.
    /// </summary>
    public ICommand RemoveCreditCommand=>Cmd(async()=>
    {
        if(SelectedCreditMovement is null || SelectedCreditMovement.Kind!=CustomerCreditKind.Applied)
            throw new InvalidOperationException("Choose a customer-credit application to remove.");
        // The reversal restores the credit while keeping the original application in history, so
        // both the customer's view and the invoice lists are reloaded.
        await _service.ReverseCreditApplicationAsync(SelectedCreditMovement.Id,"Owner correction");
        await LoadCustomerMoney();
        await Refresh();
        Message="Credit restored; the original application remains in history.";
    });
    /// <summary>
    /// Records a refund drawn from customer credit after confirmation; the text makes clear that
    /// the office only records the refund and does not send money.
    /// </summary>
    public ICommand RefundCustomerCommand=>Cmd(async()=>{NeedCreditCustomer();if(!Confirm($"Check the customer and refund amount before recording. Record {CurrencyFormatting.Format(RefundAmount)} refund to {CreditCustomer!.Name} on {RefundDate:dd/MM/yyyy}? Source: Customer Credit. Reason: {RefundReason}. Office records the refund; it does not send money."))return;var refund=await _service.RefundCustomerAsync(CreditCustomer!.Id,RefundAmount,DateOnly.FromDateTime(RefundDate),PaymentMethod,RefundReason,"Customer Credit");await LoadCustomerMoney();Message="Refund "+refund.Reference+" recorded. Money Out will appear once.";});
    /// <summary>
    /// Corrects the chosen refund while keeping its history, then reloads the customer's money
    /// view.
    /// </summary>
    public ICommand CorrectRefundCommand=>Cmd(async()=>{if(SelectedRefund is null)throw new InvalidOperationException("Choose a completed refund.");await _service.CorrectRefundAsync(SelectedRefund.Id,"Owner correction");await LoadCustomerMoney();Message="Refund corrected; its history remains visible.";});
    /// <summary>
    /// Adds a schedule line to the local drafts only; nothing is stored until SaveScheduleCommand
    /// runs, and an amount of zero or less is ignored silently.
    /// </summary>
    public ICommand AddSchedulePaymentCommand=>new RelayCommand(_=>
    {
        if(ScheduleAmount <= 0)return;
        ScheduleDrafts.Add(new(ScheduleAmount,DateOnly.FromDateTime(ScheduleDate),ScheduleNote));
    });
    public ICommand RemoveSchedulePaymentCommand=>new RelayCommand(_=>
    {
        if(SelectedScheduleDraft is not null)ScheduleDrafts.Remove(SelectedScheduleDraft);
    });
    /// <summary>
    /// Toggles the schedule panel only when an invoice is selected; otherwise it explains what to
    /// do.
    /// </summary>
    public ICommand ShowScheduleCommand=>new RelayCommand(_=>
    {
        if(SelectedInvoice is null)Message="Select an invoice to manage its payment schedule.";
        else ScheduleVisible=!ScheduleVisible;
    });
    /// <summary>
    /// Sends the whole local draft list for the selected invoice, then reloads the invoice money so
    /// the drafts are rebuilt from what was actually stored.
    /// </summary>
    public ICommand SaveScheduleCommand=>Cmd(async()=>
    {
        NeedInvoice();
        await _service.SavePaymentScheduleAsync(SelectedInvoice!.Id,ScheduleDrafts.ToList(),false);
        await LoadInvoiceMoney();
        await Refresh();
        Message="Payment schedule saved. It records expectations only, not money received.";
    });
    /// <summary>
    /// Order matters: settings come first because later steps read them, and the lists load before
    /// LoadLogo, which may lay out every issued document again.
    /// </summary>
    public async Task InitializeAsync()
    {
        Settings=await _service.GetSettingsAsync();
        foreach(var c in await _customers.QueryAsync(new CustomerQuery(null,"All",null,0,200))) Customers.Add(c);
        await RefreshReusableUnits();
        await Refresh();
        await LoadLogo();
    }
    /// <summary>
    /// Sends the unit of every line to the service, repeats included, then reloads the saved
    /// choices.
    /// </summary>
    async Task RememberUnits()
    {
        foreach(var line in Lines) await _service.RememberReusableUnitAsync(line.Unit);
        await RefreshReusableUnits();
    }
    /// <summary>
    /// Rebuilds the unit list from the service and updates the hint that depends on whether any
    /// units exist.
    /// </summary>
    async Task RefreshReusableUnits()
    {
        ReusableUnits.Clear();
        foreach(var unit in await _service.GetReusableUnitsAsync())
            ReusableUnits.Add(unit);
        Changed(nameof(UnitChoicesHint));
    }
    public string UnitChoicesHint => ReusableUnits.Count > 0
        ? "Choose one you've used before or type your own."
        : "No saved options yet — type your own.";
    /// <summary>
    /// Resets the editor for a brand-new draft: both edit ids, the job link and the source quote
    /// are cleared so the next save creates a new document. The customer defaults to the first one
    /// loaded, and expiry is today plus Settings.QuoteValidityDays. Terms and FollowUp keep their
    /// previous values.
    /// </summary>
    public void PrepareNewDraft()
    {
        editingQuoteId=null;
        editingInvoiceId=null;
        invoiceJobId=null;
        InvoiceQuote=null;
        Customer=Customers.FirstOrDefault();
        Title="New work";
        Expiry=DateTime.Today.AddDays(Settings.QuoteValidityDays);
        Notes="";
        DocumentNumber="";
        Lines.Clear();
        TotalsChanged();
    }
    /// <summary>
    /// Copies an accepted quote's customer, title, lines and job into the invoice editor; with no
    /// source quote chosen it does nothing.
    /// </summary>
    public async Task LoadInvoiceQuoteAsync()
    {
        if(InvoiceQuote is null)return;
        var draft=await _service.GetAcceptedQuoteForInvoiceAsync(InvoiceQuote.Id);
        invoiceJobId=draft.JobId;
        Customer=Customers.FirstOrDefault(x=>x.Id==draft.CustomerId);
        Title=draft.Title;
        Lines.Clear();
        foreach(var line in draft.Lines)Lines.Add(line);
        TotalsChanged();
        Message=$"Quote {InvoiceQuote.Number} copied into this invoice.";
    }
    /// <summary>
    /// Loads the selected draft into the shared editor and marks it as being edited, so the next
    /// save updates it. Passing true edits the quote, false the invoice. It returns false with a
    /// message when the selection is missing or is not a draft.
    /// </summary>
    public async Task<bool> PrepareDraftEditorAsync(bool quote)
    {
        if(quote)
        {
            if(SelectedQuote is null || SelectedQuote.Status!=QuoteStatus.Draft){Message="Select a draft quote to edit.";return false;}
            var draft=await _service.GetQuoteDraftAsync(SelectedQuote.Id);
            editingQuoteId=SelectedQuote.Id;
            editingInvoiceId=null;
            Customer=Customers.FirstOrDefault(x=>x.Id==draft.CustomerId);
            Title=draft.Title;
            Expiry=draft.ExpiryDate.ToDateTime(TimeOnly.MinValue);
            // When the draft has no follow-up date, it defaults to seven days after the draft was
            // created.
            FollowUp=(draft.FollowUpOn ?? draft.CreatedDate.AddDays(7)).ToDateTime(TimeOnly.MinValue);
            Notes=draft.Notes ?? "";
            Terms=draft.Terms ?? "";
            Lines.Clear();
            foreach(var line in draft.Lines)Lines.Add(line);
        }
        else
        {
            if(SelectedInvoice is null || SelectedInvoice.Status!=InvoiceStatus.Draft){Message="Select a draft invoice to edit.";return false;}
            var draft=await _service.GetInvoiceDraftAsync(SelectedInvoice.Id);
            editingInvoiceId=SelectedInvoice.Id;
            editingQuoteId=null;
            Customer=Customers.FirstOrDefault(x=>x.Id==draft.CustomerId);
            invoiceJobId=draft.JobId;
            InvoiceQuote=Quotes.FirstOrDefault(x=>x.Id==draft.SourceQuoteId);
            // The invoice reference is shown in the Title field and is saved back through the same
            // field by CreateInvoiceCommand.
            Title=draft.Reference ?? "";
            Notes=draft.Notes ?? "";
            Lines.Clear();
            foreach(var line in draft.Lines)Lines.Add(line);
        }
        // Shows the current document number, or an empty string when the draft has none yet.
        DocumentNumber=(quote?SelectedQuote!.Number:SelectedInvoice!.Number) ?? "";
        TotalsChanged();
        return true;
    }
    /// <summary>
    /// Reloads the document lists while keeping the user's selection. The selected ids are captured
    /// before the lists are cleared, because clearing removes the items those selections pointed
    /// to.
    /// </summary>
    private async Task Refresh()
    {
        var q=SelectedQuote?.Id; var i=SelectedInvoice?.Id; var n=SelectedCreditNote?.Id;
        // Each draft costs one extra readiness call, and the result is stored on a copy of the
        // summary made with the record's with expression.
        Quotes.Clear(); foreach(var x in await _service.QueryQuotesAsync(null,100)){ var item=x; if(x.Status==QuoteStatus.Draft){item=x with{DraftReady=(await _service.GetReadinessAsync(DocumentKind.Quote,x.Id)).CanIssue};} Quotes.Add(item);}
        Invoices.Clear(); foreach(var x in await _service.QueryInvoicesAsync(null,100)){ var item=x; if(x.Status==InvoiceStatus.Draft){item=x with{DraftReady=(await _service.GetReadinessAsync(DocumentKind.Invoice,x.Id)).CanIssue};} Invoices.Add(item);}
        CreditNotes.Clear(); foreach(var c in await _service.QueryCreditNotesAsync()) CreditNotes.Add(c);
        // Restores the selections by id; an item that no longer exists, such as a deleted draft,
        // leaves the selection null.
        SelectedQuote=Quotes.FirstOrDefault(x=>x.Id==q); SelectedInvoice=Invoices.FirstOrDefault(x=>x.Id==i);SelectedCreditNote=CreditNotes.FirstOrDefault(x=>x.Id==n);
        owed=await _service.GetMoneyOwedAsync(DateOnly.FromDateTime(DateTime.Today));
        // The money-owed and count properties are calculated on read, so they are re-announced by
        // name after the data changes.
        foreach(var name in new[]{nameof(Outstanding),nameof(DueSoon),nameof(Late1),nameof(Late8),nameof(Late31),nameof(DraftQuotes),nameof(WaitingQuotes),nameof(AcceptedQuotes),nameof(Unpaid),nameof(PartPaid),nameof(Overdue)})Changed(name);
    }
    /// <summary>
    /// Lets only one LoadInvoiceMoney run at a time, so quick selection changes can't interleave
    /// one load's clearing with another load's filling of the same collections.
    /// </summary>
    private readonly SemaphoreSlim invoiceMoneyLoad=new(1,1);
    /// <summary>
    /// Clears the payment, schedule and credit state, then fills them for the currently selected
    /// invoice. The selection is read after the wait, so a queued load uses whatever is selected by
    /// then. Errors are shown in Message rather than thrown, because callers start it without
    /// awaiting.
    /// </summary>
    private async Task LoadInvoiceMoney()
    {
        await invoiceMoneyLoad.WaitAsync();
        try
        {
            Payments.Clear();
            PaymentSchedule.Clear();
            ScheduleDrafts.Clear();
            nextPayment=null;
            selectedInvoiceCredit=0;
            if(SelectedInvoice is not null)
            {
                foreach(var p in await _service.GetPaymentsAsync(SelectedInvoice.Id))Payments.Add(p);
                foreach(var item in await _service.GetPaymentScheduleAsync(SelectedInvoice.Id))
                {
                    PaymentSchedule.Add(item);
                    // Saved schedule entries are also copied into the editable drafts, so
                    // SaveScheduleCommand starts from the stored schedule rather than an empty
                    // list.
                    ScheduleDrafts.Add(new(item.Amount,item.ExpectedDate,item.Note));
                }
                // Drafts have no next-payment information, so the text falls back to the prompt to
                // select an issued invoice.
                if(SelectedInvoice.Status!=InvoiceStatus.Draft)nextPayment=await _service.GetNextPaymentAsync(SelectedInvoice.Id);
                var customerSummary=await _service.GetCustomerMoneySummaryAsync(SelectedInvoice.CustomerId);
                selectedInvoiceCredit=customerSummary.CreditAvailable;
                // Proposes applying as much credit as possible without exceeding the balance: 80
                // available against 50 outstanding proposes 50, and 30 available proposes 30.
                CustomerCreditAmount=Math.Min(selectedInvoiceCredit,SelectedInvoice.Outstanding);
            }
            Changed(nameof(NextPaymentText));
            Changed(nameof(SelectedCustomerCredit));
        }
        catch(Exception ex)
        {
            Message="Could not load invoice payment details: "+ex.Message;
        }
        finally{invoiceMoneyLoad.Release();}
    }
    /// <summary>
    /// Rebuilds the credit customer's summary, history, refunds and credit movements. Unlike the
    /// invoice load it has no semaphore, and it also reports failures through Message instead of
    /// throwing.
    /// </summary>
    private async Task LoadCustomerMoney()
    {
        try
        {
            CreditHistory.Clear();
            Refunds.Clear();
            CreditMovements.Clear();
            CreditSummary=null;
            if(CreditCustomer is not null)
            {
                CreditSummary=await _service.GetCustomerMoneySummaryAsync(CreditCustomer.Id);
                foreach(var item in await _service.GetCustomerMoneyHistoryAsync(CreditCustomer.Id))CreditHistory.Add(item);
                foreach(var refund in await _service.QueryRefundsAsync(CreditCustomer.Id))Refunds.Add(refund);
                foreach(var movement in await _service.GetCustomerCreditMovementsAsync(CreditCustomer.Id))CreditMovements.Add(movement);
                // Both the credit-to-apply and refund amounts start at the full credit available
                // to the customer.
                CustomerCreditAmount=CreditSummary.CreditAvailable;
                RefundAmount=CreditSummary.CreditAvailable;
            }
            Changed(nameof(SelectedCustomerCredit));
        }
        catch(Exception ex)
        {
            Message="Could not load customer money history: "+ex.Message;
        }
    }
    /// <summary>
    /// Asks where to save and writes the stored PDF of the given document. The suggested file name
    /// comes from the currently selected document of that kind, as number, customer and total with
    /// two decimals, for example "INV-0001 - Customer - 120.00.pdf". It falls back to the kind's
    /// name when nothing of that kind is selected.
    /// </summary>
    private async Task SavePdf(DocumentKind k,Guid? id)
    {
        if(id is null)throw new InvalidOperationException("Select an issued document.");
        var identity=k switch
        {
            DocumentKind.Quote when SelectedQuote is not null =>
                $"{SelectedQuote.Number} - {SelectedQuote.Customer} - {SelectedQuote.Total:0.00}.pdf",
            DocumentKind.Invoice when SelectedInvoice is not null =>
                $"{SelectedInvoice.Number} - {SelectedInvoice.Customer} - {SelectedInvoice.Total:0.00}.pdf",
            DocumentKind.CreditNote when SelectedCreditNote is not null =>
                $"{SelectedCreditNote.Number} - {Invoices.FirstOrDefault(x=>x.Id==SelectedCreditNote.InvoiceId)?.Customer ?? "Customer"} - {SelectedCreditNote.Total:0.00}.pdf",
            _ => $"{k}.pdf"
        };
        // Replaces each character that is not allowed in a file name with an underscore, so a "/"
        // in a number becomes "_".
        var safeName=string.Concat(identity.Select(ch=>Path.GetInvalidFileNameChars().Contains(ch)?'_':ch));
        var d=new Microsoft.Win32.SaveFileDialog{Filter="PDF (*.pdf)|*.pdf",FileName=safeName,Title="Download the exact issued document"};
        // Cancelling the dialog saves nothing and raises no error.
        if(d.ShowDialog()==true)await _service.SavePdfCopyAsync(k,id.Value,d.FileName);
    }
    /// <summary>
    /// Reads a PNG or JPEG, checks that it is between 1 byte and 5 MB (5,242,880 bytes) and between
    /// 1 and 8000 pixels on each side, and stores it as a JPEG at quality 92. It then reloads
    /// settings, shows the preview and lays out the PDFs again for every non-draft quote and
    /// invoice and every credit note in the loaded lists.
    /// </summary>
    private async Task ChooseLogo()
    {
        var dialog=new OpenFileDialog{Filter="PNG or JPEG logo|*.png;*.jpg;*.jpeg",Title="Choose your business logo"};
        if(dialog.ShowDialog()!=true)return;
        var source=new FileInfo(dialog.FileName);
        if(source.Length>5*1024*1024 || source.Length==0)throw new InvalidOperationException("Please choose a non-empty logo smaller than 5 MB.");
        await using var input=new FileStream(dialog.FileName,FileMode.Open,FileAccess.Read,FileShare.Read);
        BitmapFrame frame;
        try
        {
            // OnLoad caching reads the pixels during decoding, so the frame stays usable after the
            // stream is disposed at the end of the method.
            var decoder=BitmapDecoder.Create(input,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad);
            frame=decoder.Frames[0];
        }
        catch{throw new InvalidOperationException("That image could not be read. Please choose a PNG or JPEG image.");}
        if(frame.PixelWidth<1 || frame.PixelWidth>8000 || frame.PixelHeight<1 || frame.PixelHeight>8000)
            throw new InvalidOperationException("The logo dimensions are too large.");
        var encoder=new JpegBitmapEncoder{QualityLevel=92};
        encoder.Frames.Add(frame);
        await using var normalized=new MemoryStream();
        encoder.Save(normalized);
        // Rewinds the encoded stream so the service reads it from the first byte.
        normalized.Position=0;
        await _service.SetBusinessLogoAsync(normalized,"image/jpeg",frame.PixelWidth,frame.PixelHeight);
        Settings=await _service.GetSettingsAsync();
        // Freezing makes the bitmap read-only, which lets WPF share it safely as the bound
        // preview.
        frame.Freeze();
        LogoPreview=frame;
        Changed(nameof(LogoStatus));
        foreach(var x in Quotes.Where(x=>x.Status!=QuoteStatus.Draft))await _service.RepairPdfLayoutAsync(DocumentKind.Quote,x.Id);
        foreach(var x in Invoices.Where(x=>x.Status!=InvoiceStatus.Draft))await _service.RepairPdfLayoutAsync(DocumentKind.Invoice,x.Id);
        foreach(var x in CreditNotes)await _service.RepairPdfLayoutAsync(DocumentKind.CreditNote,x.Id);
        Message="Business logo saved and applied to printable copies of existing and future documents.";
    }
    /// <summary>
    /// Loads the stored logo for the preview. When the stored bytes do not begin with the JPEG
    /// start-of-image marker FF D8, it re-encodes them as a JPEG, stores the result and lays out
    /// the issued documents' PDFs again, as ChooseLogo does. With no logo configured it only
    /// updates the status text.
    /// </summary>
    private async Task LoadLogo()
    {
        LogoPreview=null;
        if(!Settings.LogoAttachmentId.HasValue){Changed(nameof(LogoStatus));return;}
        using var data=new MemoryStream();
        await _service.LoadBusinessLogoAsync(data);
        data.Position=0;
        // Decoding happens before the marker check because the decoded frame is also the input for
        // re-encoding.
        var decoder=BitmapDecoder.Create(data,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad);
        var frame=decoder.Frames[0];
        // GetBuffer exposes the stream's own array, so the first two bytes can be checked without
        // copying; fewer than two bytes also leads to re-encoding.
        if(data.Length<2 || data.GetBuffer()[0]!=0xFF || data.GetBuffer()[1]!=0xD8)
        {
            var encoder=new JpegBitmapEncoder{QualityLevel=92};
            encoder.Frames.Add(frame);
            await using var normalized=new MemoryStream();
            encoder.Save(normalized);normalized.Position=0;
            await _service.SetBusinessLogoAsync(normalized,"image/jpeg",frame.PixelWidth,frame.PixelHeight);
            Settings=await _service.GetSettingsAsync();
            foreach(var x in Quotes.Where(x=>x.Status!=QuoteStatus.Draft))await _service.RepairPdfLayoutAsync(DocumentKind.Quote,x.Id);
            foreach(var x in Invoices.Where(x=>x.Status!=InvoiceStatus.Draft))await _service.RepairPdfLayoutAsync(DocumentKind.Invoice,x.Id);
            foreach(var x in CreditNotes)await _service.RepairPdfLayoutAsync(DocumentKind.CreditNote,x.Id);
        }
        frame.Freeze();
        LogoPreview=frame;
        Changed(nameof(LogoStatus));
    }
    /// <summary>
    /// Wraps an async action: while one wrapped command runs, further clicks are dropped. Any
    /// exception becomes Message plus an information box, and the busy flag is always reset, even
    /// after a failure.
    /// </summary>
    private ICommand Cmd(Func<Task> f)=>new RelayCommand(async _=>{if(busy)return;busy=true;try{await f();}catch(Exception ex){Message=ex.Message;MessageBox.Show(ex.Message,"Quotes & Invoices",MessageBoxButton.OK,MessageBoxImage.Information);}finally{busy=false;}});
    /// <summary>
    /// Returns true only when the user presses Yes; closing the box counts as No.
    /// </summary>
    private static bool Confirm(string s)=>MessageBox.Show(s,"Please confirm",MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes;
    private void NeedDraftCustomer(){if(Customer is null)throw new InvalidOperationException("Choose a customer before saving this draft.");}
    /// <summary>
    /// Returns true when the document can be issued. Otherwise it lists each unmet requirement as a
    /// bullet under a heading for the document kind, shows the list and returns false.
    /// </summary>
    private async Task<bool> RequireReady(DocumentKind kind,Guid id)
    {
        var readiness=await _service.GetReadinessAsync(kind,id);
        if(readiness.CanIssue)return true;
        var heading=kind==DocumentKind.Quote?"THIS QUOTE NEEDS A FEW DETAILS":"THIS INVOICE NEEDS A FEW DETAILS";
        Message=heading+"\n\nBefore it can be issued:\n\n• "+string.Join("\n• ",readiness.Requirements.Select(x=>x.Message));
        MessageBox.Show(Message,"Needs details",MessageBoxButton.OK,MessageBoxImage.Information);
        return false;
    }
    private void NeedQuote(){if(SelectedQuote is null)throw new InvalidOperationException("Select a quote.");}
    private void NeedInvoice(){if(SelectedInvoice is null)throw new InvalidOperationException("Select an invoice.");}
    private void NeedCreditCustomer(){if(CreditCustomer is null)throw new InvalidOperationException("Choose a customer first.");}
    /// <summary>
    /// Re-announces the three total labels, which are recalculated from Lines on each read.
    /// </summary>
    private void TotalsChanged()
    {
        Changed(nameof(Net));
        Changed(nameof(Vat));
        Changed(nameof(Gross));
    }
}
