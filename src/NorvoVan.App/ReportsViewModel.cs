using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Input;
using Microsoft.Win32;
using NorvoVan.Core;

namespace NorvoVan.App;

/// <summary>Reports: a period, the summary, each list (tab 2 is money owed), PDF and CSV exports, and the accountant pack.</summary>
public sealed class ReportsViewModel : ViewModelBase
{
    private readonly IReportingService reporting;
    private readonly IAccountantPackService packs;
    private readonly ICommunicationService communications;
    private ReportPeriodPreset preset = ReportPeriodPreset.ThisMonth;
    private DateTime? customFrom, customTo;
    /// <summary>
    /// Resolved once at construction so PeriodLabel and the export file names have a period before
    /// the first refresh finishes.
    /// </summary>
    private ReportPeriod period = ReportPeriod.Resolve(ReportPeriodPreset.ThisMonth, DateOnly.FromDateTime(DateTime.Today));
    private BusinessReportSummary? summary;
    private ReportQuoteSummary? quotes;
    private int selectedTab;
    private string invoiceStatus = "All", message = "", accountantEmail = "", lastPackPath = "";
    private bool busy;

    public ReportsViewModel(IReportingService reporting, IAccountantPackService packs, ICommunicationService communications)
    {
        this.reporting = reporting; this.packs = packs; this.communications = communications;
    }

    public int SelectedTab { get => selectedTab; set => Set(ref selectedTab, value); }
    public ReportPeriodPreset[] Presets => Enum.GetValues<ReportPeriodPreset>();
    /// <summary>
    /// Any preset change reloads every list, not only the summary.
    /// </summary>
    public ReportPeriodPreset Preset { get => preset; set { if (Set(ref preset, value)) _ = RefreshAsync(); } }
    /// <summary>
    /// Custom dates only trigger a reload while the Custom preset is selected; otherwise they are
    /// stored and used once Custom is picked.
    /// </summary>
    public DateTime? CustomFrom { get => customFrom; set { if (Set(ref customFrom, value) && Preset == ReportPeriodPreset.Custom) _ = RefreshAsync(); } }
    public DateTime? CustomTo { get => customTo; set { if (Set(ref customTo, value) && Preset == ReportPeriodPreset.Custom) _ = RefreshAsync(); } }
    public string PeriodLabel => $"{period.Label}: {period.From:dd/MM/yyyy} to {period.To:dd/MM/yyyy}";
    public BusinessReportSummary? Summary { get => summary; private set => Set(ref summary, value); }
    public ReportQuoteSummary? Quotes { get => quotes; private set => Set(ref quotes, value); }
    public string[] InvoiceStatuses { get; } = ["All", "Outstanding", "Part Paid", "Overdue", "Paid"];
    /// <summary>
    /// Changing the invoice filter reloads every query, not only the invoice list.
    /// </summary>
    public string InvoiceStatus { get => invoiceStatus; set { if (Set(ref invoiceStatus, value)) _ = RefreshAsync(); } }
    public string[] PdfReports { get; } = ["Money Report", "Invoices & Payments", "Jobs Report", "Customer Balances", "VAT Records"];
    public string[] CsvReports { get; } = ["Money Received", "Money Spent", "Invoices"];
    public string Message { get => message; private set => Set(ref message, value); }
    public string AccountantEmail { get => accountantEmail; set => Set(ref accountantEmail, value); }
    public string LastPackPath { get => lastPackPath; private set => Set(ref lastPackPath, value); }
    public ObservableCollection<ReportMoneyRow> MoneyIn { get; } = [];
    public ObservableCollection<ReportMoneyRow> MoneyOut { get; } = [];
    public ObservableCollection<ReportInvoiceRow> Invoices { get; } = [];
    public ObservableCollection<ExpectedPaymentRow> ExpectedPayments { get; } = [];
    public ObservableCollection<CustomerBalanceRow> CustomerBalances { get; } = [];
    public ObservableCollection<ReportJobRow> Jobs { get; } = [];
    public ObservableCollection<ReportRefundRow> Refunds { get; } = [];
    public ObservableCollection<ReportCreditRow> Credits { get; } = [];
    public ObservableCollection<string> PackProgress { get; } = [];

    /// <summary>
    /// Each read builds a new command with no CanExecute check, so these commands are always
    /// enabled and Refresh on them has no effect.
    /// </summary>
    public ICommand RefreshCommand => new RelayCommand(async _ => await RefreshAsync());
    public ICommand ExportSummaryPdfCommand => new RelayCommand(async _ => await Export("Business Summary", "PDF document (*.pdf)|*.pdf", path => reporting.ExportBusinessSummaryPdfAsync(period, path)));
    public ICommand ExportReportPdfCommand => new RelayCommand(async x => { if (x is string report) await Export(report, "PDF document (*.pdf)|*.pdf", path => reporting.ExportReportPdfAsync(report, period, path)); });
    public ICommand ExportCsvCommand => new RelayCommand(async x => { if (x is string report) await Export(report, "CSV file (*.csv)|*.csv", path => reporting.ExportCsvAsync(report, period, path)); });
    public ICommand CreatePackCommand => new RelayCommand(async _ => await CreatePackAsync());
    public ICommand EmailPackCommand => new RelayCommand(async _ => await EmailPackAsync());

    public Task InitializeAsync() => RefreshAsync();

    public async Task RefreshAsync()
    {
        // A refresh requested while another is running is dropped, not queued. A preset or date
        // change made mid-refresh therefore shows only after the next refresh.
        if (busy) return;
        busy = true;
        try
        {
            // Resolved again on every refresh so relative presets follow the current date. Unset
            // custom dates are passed as null.
            period = ReportPeriod.Resolve(Preset, DateOnly.FromDateTime(DateTime.Today), CustomFrom is { } from ? DateOnly.FromDateTime(from) : null, CustomTo is { } to ? DateOnly.FromDateTime(to) : null);
            // PeriodLabel is computed from period, so it has to be announced by hand.
            Changed(nameof(PeriodLabel));
            Summary = await reporting.GetSummaryAsync(period);
            Quotes = await reporting.GetQuotesAsync(period);
            Fill(MoneyIn, await reporting.QueryMoneyAsync(period, MoneyDirection.In));
            Fill(MoneyOut, await reporting.QueryMoneyAsync(period, MoneyDirection.Out));
            Fill(Invoices, await reporting.QueryInvoicesAsync(period, InvoiceStatus));
            Fill(ExpectedPayments, await reporting.QueryExpectedPaymentsAsync(period));
            // Customer balances and customer credits are queried without the period.
            Fill(CustomerBalances, await reporting.QueryCustomerBalancesAsync());
            Fill(Jobs, await reporting.QueryJobsAsync(period));
            Fill(Refunds, await reporting.QueryRefundsAsync(period));
            Fill(Credits, await reporting.QueryCustomerCreditsAsync());
            // An earlier error message is cleared only when every query succeeds.
            Message = "";
        }
        catch (Exception ex) { Message = ex.Message; }
        finally { busy = false; }
    }

    private async Task Export(string name, string filter, Func<string, Task> write)
    {
        // The name becomes the suggested file name with "&" replaced. For example, "Invoices &
        // Payments" gives "Invoices and Payments yyyy-MM-dd to yyyy-MM-dd".
        var dialog = new SaveFileDialog { Title = "Export " + name, Filter = filter, FileName = $"{name.Replace("&", "and")} {period.From:yyyy-MM-dd} to {period.To:yyyy-MM-dd}" };
        // ShowDialog returns false or null when the dialog is cancelled or closed, and nothing is
        // written then.
        if (dialog.ShowDialog() != true) return;
        try { await write(dialog.FileName); Message = $"{name} saved to {dialog.FileName}."; }
        catch (Exception ex) { Message = ex.Message; }
    }

    private async Task CreatePackAsync()
    {
        var dialog = new SaveFileDialog { Title = "Save the accountant pack", Filter = "ZIP file (*.zip)|*.zip", FileName = $"Accountant pack {period.From:yyyy-MM-dd} to {period.To:yyyy-MM-dd}.zip" };
        if (dialog.ShowDialog() != true) return;
        // Cleared first so progress lines from an earlier pack do not mix with this one.
        PackProgress.Clear();
        try
        {
            // Progress<T> posts to the context captured when it is created, here the UI thread, so
            // PackProgress is only changed on that thread.
            var result = await packs.CreateAsync(new AccountantPackRequest(period.From, period.To, dialog.FileName, new BusinessRecordExportOptions()), new Progress<string>(PackProgress.Add));
            // Stored before the folder is opened, so the pack can still be emailed if opening the
            // folder throws.
            LastPackPath = result.Path;
            Message = $"Accountant pack saved: {result.Entries.Count} file(s), {result.ReceiptFiles} receipt(s), {result.InvoiceFiles} invoice(s), {result.CreditNoteFiles} credit note(s).";
            Process.Start(new ProcessStartInfo(Path.GetDirectoryName(result.Path)!) { UseShellExecute = true });
        }
        catch (Exception ex) { Message = ex.Message; }
    }

    private async Task EmailPackAsync()
    {
        try
        {
            // LastPackPath is only set by CreatePackAsync, so a pack must have been created while
            // this view model exists.
            if (string.IsNullOrWhiteSpace(LastPackPath)) throw new InvalidOperationException("Create the accountant pack first.");
            await communications.PrepareWithFileAsync(new CommunicationDraft(CommunicationType.AccountantPackEmail, CommunicationPurpose.AdministrativeService, CommunicationChannel.Email, AccountantEmail.Trim(), $"Business records {period.From:dd/MM/yyyy} to {period.To:dd/MM/yyyy}", $"Hello,\n\nPlease find attached our business records for {period.From:dd/MM/yyyy} to {period.To:dd/MM/yyyy}.\n\nThanks"), LastPackPath);
            Message = "Accountant pack email prepared. Open Communications to review and send it.";
        }
        catch (Exception ex) { Message = ex.Message; }
    }

    /// <summary>
    /// Refills the same instance in place, so bindings stay attached to the collection.
    /// </summary>
    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> rows) { target.Clear(); foreach (var row in rows) target.Add(row); }
}
