using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using NorvoVan.Core;

namespace NorvoVan.App;

/// <summary>Money &amp; Records: the ledger, receipts (tab 3), bank rows (tab 4), VAT adjustments, accountant notes and the accountant pack.</summary>
public sealed class MoneyViewModel : ViewModelBase
{
    private readonly IMoneyService money;
    private readonly IReceiptOcrEngine ocr;
    private readonly IAccountantPackService packs;
    private readonly ICommunicationService communications;
    private int selectedTab;
    private string message = "";
    private MoneySummary? summary;
    private MoneyRecord? selectedRecord;
    private ReceiptRecord? selectedReceipt;
    private BankRow? selectedBankRow;
    private BankMatchSuggestion? selectedSuggestion;

    public MoneyViewModel(IMoneyService money, IReceiptOcrEngine ocr, IAccountantPackService packs, ICommunicationService communications)
    {
        this.money = money; this.ocr = ocr; this.packs = packs; this.communications = communications;
    }

    public int SelectedTab { get => selectedTab; set => Set(ref selectedTab, value); }
    public string Message { get => message; private set => Set(ref message, value); }
    public MoneySummary? Summary { get => summary; private set => Set(ref summary, value); }
    /// <summary>
    /// The summary range defaults to the first of the current month through today.
    /// </summary>
    public DateTime SummaryFrom { get; set => Set(ref field, value); } = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    public DateTime SummaryTo { get; set => Set(ref field, value); } = DateTime.Today;
    public IReadOnlyList<string> Categories => MoneyCategories.All;
    public MoneyDirection[] Directions => Enum.GetValues<MoneyDirection>();
    public VatAdjustmentDirection[] VatDirections => Enum.GetValues<VatAdjustmentDirection>();
    public ObservableCollection<MoneyRecord> Records { get; } = [];
    public ObservableCollection<MoneyJob> Jobs { get; } = [];
    public ObservableCollection<ReceiptRecord> Receipts { get; } = [];
    public ObservableCollection<BankRow> BankRows { get; } = [];
    public ObservableCollection<BankMatchSuggestion> Suggestions { get; } = [];
    public ObservableCollection<VatAdjustment> VatAdjustments { get; } = [];
    public ObservableCollection<AccountantNote> AccountantNotes { get; } = [];

    // Manual records
    public DateTime NewDate { get; set => Set(ref field, value); } = DateTime.Today;
    public MoneyDirection NewDirection { get; set => Set(ref field, value); } = MoneyDirection.Out;
    public decimal NewAmount { get; set => Set(ref field, value); }
    public decimal NewVat { get; set => Set(ref field, value); }
    /// <summary>
    /// The last entry of MoneyCategories.All is the default category for new records, receipts and
    /// bank rows.
    /// </summary>
    public string NewCategory { get; set => Set(ref field, value); } = MoneyCategories.All[^1];
    public string NewDescription { get; set => Set(ref field, value); } = "";
    public string NewParty { get; set => Set(ref field, value); } = "";
    public string NewReference { get; set => Set(ref field, value); } = "";
    public string NewNote { get; set => Set(ref field, value); } = "";
    public MoneyJob? NewJob { get; set => Set(ref field, value); }
    public MoneyRecord? SelectedRecord { get => selectedRecord; set => Set(ref selectedRecord, value); }
    public string ReverseReason { get; set => Set(ref field, value); } = "";

    // Receipts
    public ReceiptRecord? SelectedReceipt { get => selectedReceipt; set { if (Set(ref selectedReceipt, value) && value is not null) LoadReceiptFields(value); } }
    public string ReceiptSupplier { get; set => Set(ref field, value); } = "";
    public DateTime? ReceiptDate { get; set => Set(ref field, value); }
    public decimal ReceiptTotal { get; set => Set(ref field, value); }
    public decimal ReceiptVat { get; set => Set(ref field, value); }
    public string ReceiptCategory { get; set => Set(ref field, value); } = MoneyCategories.All[^1];
    public string ReceiptReference { get; set => Set(ref field, value); } = "";
    public MoneyJob? ReceiptJob { get; set => Set(ref field, value); }
    public string OcrStatus => ocr.Capability switch { ReceiptOcrCapability.Available => $"Receipts are read on this PC ({ocr.SelectedLanguage}).", ReceiptOcrCapability.NoEnglishRecognizer => "Install an English Windows OCR language to read receipts automatically. You can still enter the details yourself.", _ => "Automatic receipt reading is unavailable. You can still enter the details yourself." };

    // Bank
    public BankRow? SelectedBankRow { get => selectedBankRow; set { if (Set(ref selectedBankRow, value)) _ = LoadSuggestionsAsync(); } }
    public BankMatchSuggestion? SelectedSuggestion { get => selectedSuggestion; set => Set(ref selectedSuggestion, value); }
    public string BankCategory { get; set => Set(ref field, value); } = MoneyCategories.All[^1];

    // VAT adjustments and accountant notes
    public DateTime AdjustmentDate { get; set => Set(ref field, value); } = DateTime.Today;
    public decimal AdjustmentAmount { get; set => Set(ref field, value); }
    public VatAdjustmentDirection AdjustmentDirection { get; set => Set(ref field, value); }
    public string AdjustmentReason { get; set => Set(ref field, value); } = "";
    public DateTime NoteDate { get; set => Set(ref field, value); } = DateTime.Today;
    public string NoteTitle { get; set => Set(ref field, value); } = "";
    public decimal? NoteAmount { get; set => Set(ref field, value); }
    public string NoteText { get; set => Set(ref field, value); } = "";

    // Accountant pack
    public DateTime PackFrom { get; set => Set(ref field, value); } = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    public DateTime PackTo { get; set => Set(ref field, value); } = DateTime.Today;
    public string AccountantEmail { get; set => Set(ref field, value); } = "";
    public string LastPackPath { get; private set => Set(ref field, value); } = "";

    /// <summary>
    /// Every command body goes through Run, so exceptions appear in Message and are not thrown to
    /// the UI.
    /// </summary>
    public ICommand RefreshCommand => new RelayCommand(async _ => await Run(RefreshAsync));
    public ICommand AddManualCommand => new RelayCommand(async _ => await Run(async () =>
    {
        await money.AddManualAsync(new MoneyRecordDraft(DateOnly.FromDateTime(NewDate), NewDirection, NewAmount, NewCategory, NewDescription, Blank(NewParty), NewJob?.Id, NewJob?.CustomerId, NewVat, Blank(NewReference), Blank(NewNote)));
        // Only the per-entry fields are cleared. Date, direction, category and job stay set for
        // the next entry.
        NewAmount = 0; NewVat = 0; NewDescription = NewParty = NewReference = NewNote = "";
        await RefreshAsync(); Message = "Money record saved.";
    }));
    public ICommand ReverseCommand => new RelayCommand(async _ => await Run(async () =>
    {
        if (SelectedRecord is null) throw new InvalidOperationException("Choose the record to reverse.");
        // Answering No returns without changing anything.
        if (MessageBox.Show("Reverse this money record? A reversing entry is added; the original stays in the history.", "Reverse record", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        await money.ReverseAsync(SelectedRecord.Id, ReverseReason); ReverseReason = "";
        await RefreshAsync(); Message = "Record reversed.";
    }));
    public ICommand ImportReceiptCommand => new RelayCommand(async _ => await Run(ImportReceiptAsync));
    public ICommand OpenReceiptCommand => new RelayCommand(async _ => await Run(OpenReceiptAsync));
    public ICommand ConfirmReceiptCommand => new RelayCommand(async _ => await Run(async () =>
    {
        if (SelectedReceipt is null) throw new InvalidOperationException("Choose a receipt.");
        await money.ConfirmReceiptAsync(SelectedReceipt.Id, ReceiptDetails()); await RefreshAsync(); Message = "Receipt confirmed and added to Money Out.";
    }));
    public ICommand CorrectReceiptCommand => new RelayCommand(async _ => await Run(async () =>
    {
        if (SelectedReceipt is null) throw new InvalidOperationException("Choose a receipt.");
        await money.CorrectReceiptAsync(SelectedReceipt.Id, ReceiptDetails()); await RefreshAsync(); Message = "Receipt corrected. The earlier details are kept in its history.";
    }));
    public ICommand ImportBankCommand => new RelayCommand(async _ =>
    {
        // Only refreshes when the bank wizard returns true.
        if (new BankImportWizard(money) { Owner = Application.Current?.MainWindow }.ShowDialog() == true) await Run(RefreshAsync);
    });
    /// <summary>
    /// With no suggestion chosen, the throw happens inside BankAction's Run and is shown as the
    /// message.
    /// </summary>
    public ICommand MatchCommand => new RelayCommand(async _ => await BankAction(row => SelectedSuggestion is { } s ? money.MatchBankRowAsync(row.Id, s.MoneyRecordId) : throw new InvalidOperationException("Choose a suggested match."), "Bank transaction matched."));
    public ICommand UnmatchCommand => new RelayCommand(async _ => await BankAction(row => money.UnmatchBankRowAsync(row.Id), "Match removed."));
    public ICommand IgnoreCommand => new RelayCommand(async _ => await BankAction(row => money.IgnoreBankRowAsync(row.Id), "Bank transaction ignored."));
    public ICommand CreateFromBankCommand => new RelayCommand(async _ => await BankAction(row => money.CreateFromBankRowAsync(row.Id, BankCategory), "Money record created from the bank transaction."));
    public ICommand AddVatAdjustmentCommand => new RelayCommand(async _ => await Run(async () =>
    {
        await money.AddVatAdjustmentAsync(DateOnly.FromDateTime(AdjustmentDate), AdjustmentAmount, AdjustmentDirection, AdjustmentReason, "Entered in Money & Records");
        AdjustmentAmount = 0; AdjustmentReason = ""; await RefreshAsync(); Message = "VAT adjustment recorded.";
    }));
    public ICommand AddAccountantNoteCommand => new RelayCommand(async _ => await Run(async () =>
    {
        await money.AddAccountantNoteAsync(DateOnly.FromDateTime(NoteDate), NoteTitle, NoteAmount, NoteText, "Entered in Money & Records");
        NoteTitle = NoteText = ""; NoteAmount = null; await RefreshAsync(); Message = "Note for your accountant saved.";
    }));
    public ICommand CreatePackCommand => new RelayCommand(async _ => await Run(async () =>
    {
        var dialog = new SaveFileDialog { Title = "Save the accountant pack", Filter = "ZIP file (*.zip)|*.zip", FileName = $"Accountant pack {PackFrom:yyyy-MM-dd} to {PackTo:yyyy-MM-dd}.zip" };
        if (dialog.ShowDialog() != true) return;
        var result = await packs.CreateAsync(new AccountantPackRequest(DateOnly.FromDateTime(PackFrom), DateOnly.FromDateTime(PackTo), dialog.FileName, new BusinessRecordExportOptions()), new Progress<string>(x => Message = x));
        LastPackPath = result.Path; Message = $"Accountant pack saved to {result.Path}.";
    }));
    public ICommand EmailPackCommand => new RelayCommand(async _ => await Run(async () =>
    {
        // LastPackPath is only set by CreatePackCommand on this instance, so a pack has to be
        // created first.
        if (string.IsNullOrWhiteSpace(LastPackPath)) throw new InvalidOperationException("Create the accountant pack first.");
        await communications.PrepareWithFileAsync(new CommunicationDraft(CommunicationType.AccountantPackEmail, CommunicationPurpose.AdministrativeService, CommunicationChannel.Email, AccountantEmail.Trim(), $"Business records {PackFrom:dd/MM/yyyy} to {PackTo:dd/MM/yyyy}", $"Hello,\n\nPlease find attached our business records for {PackFrom:dd/MM/yyyy} to {PackTo:dd/MM/yyyy}.\n\nThanks"), LastPackPath);
        Message = "Accountant pack email prepared. Open Communications to review and send it.";
    }));

    public Task InitializeAsync() => Run(RefreshAsync);

    private async Task RefreshAsync()
    {
        // Reconciles invoice payments first, so the queries and summary below see the reconciled
        // records.
        await money.ReconcileInvoicePaymentsAsync();
        Fill(Records, await money.QueryAsync());
        Fill(Jobs, await money.QueryMoneyJobsAsync());
        Fill(Receipts, await money.QueryReceiptsAsync());
        Fill(BankRows, await money.QueryBankRowsAsync());
        Fill(VatAdjustments, await money.QueryVatAdjustmentsAsync());
        Fill(AccountantNotes, await money.QueryAccountantNotesAsync());
        Summary = await money.GetSummaryAsync(DateOnly.FromDateTime(SummaryFrom), DateOnly.FromDateTime(SummaryTo));
    }

    private async Task ImportReceiptAsync()
    {
        // WebP is not offered here, which matches allowWebp false in the read below.
        var dialog = new OpenFileDialog { Title = "Choose a receipt photo or PDF", Filter = "Receipts|*.jpg;*.jpeg;*.png;*.pdf", CheckFileExists = true };
        if (dialog.ShowDialog() != true) return;
        ReceiptRecord receipt;
        // The receipt is stored before it is read, so it is kept even if reading fails. The stream
        // closes before the reader opens the file again.
        await using (var source = File.OpenRead(dialog.FileName)) receipt = await money.ImportReceiptAsync(source, Path.GetFileName(dialog.FileName));
        try
        {
            var read = await new LocalDocumentReader(ocr).ReadAsync(dialog.FileName, false);
            var suggestions = UkReceiptInterpreter.Interpret(new ReceiptOcrResult(ocr.Capability, ocr.SelectedLanguage ?? "", "Windows.Media.Ocr", Environment.OSVersion.Version.ToString(), read.Lines));
            await money.SaveReceiptSuggestionsAsync(receipt.Id, suggestions);
            Message = "Receipt stored. Check the suggested details, then confirm.";
        }
        catch (InvalidOperationException ex) { Message = "Receipt stored. " + ex.Message + " Enter the details yourself, then confirm."; }
        await RefreshAsync();
        // Tab index 3 is the receipts tab.
        SelectedTab = 3;
        SelectedReceipt = Receipts.FirstOrDefault(x => x.Id == receipt.Id);
    }

    private async Task OpenReceiptAsync()
    {
        if (SelectedReceipt is null) throw new InvalidOperationException("Choose a receipt.");
        // Each receipt gets its own temp folder named by its Id in "N" format, which is 32 hex
        // digits with no hyphens.
        var folder = Path.Combine(Path.GetTempPath(), "NorvoVan-receipt-" + SelectedReceipt.Id.ToString("N"));
        Directory.CreateDirectory(folder);
        // GetFileName drops any directory part of the stored name, so the file stays inside the
        // folder. File.Create overwrites an earlier copy.
        var path = Path.Combine(folder, Path.GetFileName(SelectedReceipt.FileName));
        await using (var output = File.Create(path)) await money.LoadReceiptAttachmentAsync(SelectedReceipt.Id, output);
        // The shell opens the file with its default application.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    private void LoadReceiptFields(ReceiptRecord receipt)
    {
        // Missing values show as blank or 0. A receipt date is shown at midnight.
        ReceiptSupplier = receipt.Supplier ?? ""; ReceiptDate = receipt.Date?.ToDateTime(TimeOnly.MinValue); ReceiptTotal = receipt.Total ?? 0; ReceiptVat = receipt.VatAmount ?? 0;
        ReceiptCategory = receipt.Category ?? MoneyCategories.All[^1]; ReceiptReference = receipt.ReceiptReference ?? ""; ReceiptJob = Jobs.FirstOrDefault(x => x.Id == receipt.JobId);
    }

    /// <summary>
    /// The date is required, and a missing date throws before anything is sent.
    /// </summary>
    private ReceiptConfirmation ReceiptDetails() => new(ReceiptSupplier, ReceiptDate is { } date ? DateOnly.FromDateTime(date) : throw new InvalidOperationException("Enter the receipt date."), ReceiptTotal, ReceiptVat, ReceiptCategory, ReceiptJob?.Id, Blank(ReceiptReference));

    /// <summary>
    /// Serialises suggestion loads so that overlapping Clear and Add calls from fast reselection
    /// cannot interleave. A queued load reads SelectedBankRow when it runs, so it shows the latest
    /// selection.
    /// </summary>
    private readonly SemaphoreSlim suggestionLoad = new(1, 1);
    private async Task LoadSuggestionsAsync()
    {
        await suggestionLoad.WaitAsync();
        Suggestions.Clear();
        try { if (SelectedBankRow is not null) foreach (var suggestion in await money.GetBankMatchSuggestionsAsync(SelectedBankRow.Id)) Suggestions.Add(suggestion); }
        catch (Exception ex) { Message = ex.Message; }
        finally { suggestionLoad.Release(); }
    }

    private Task BankAction(Func<BankRow, Task> action, string done) => Run(async () =>
    {
        var row = SelectedBankRow ?? throw new InvalidOperationException("Choose a bank transaction.");
        // The refresh replaced the rows, so the selection is looked up again by Id. It becomes
        // null if the row is gone.
        await action(row); await RefreshAsync(); SelectedBankRow = BankRows.FirstOrDefault(x => x.Id == row.Id); Message = done;
    });

    private async Task Run(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) { Message = ex.Message; }
    }

    /// <summary>
    /// Whitespace-only input becomes null; anything else is trimmed.
    /// </summary>
    private static string? Blank(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    /// <summary>
    /// Clears and refills in place, so bindings keep the same collection instance.
    /// </summary>
    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> rows) { target.Clear(); foreach (var row in rows) target.Add(row); }
}
