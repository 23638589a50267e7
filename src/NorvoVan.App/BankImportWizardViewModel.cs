/*
 * Drives a six-step bank CSV import. Choosing a file has the money service inspect it and guess a
 * header row. Leaving step 2 guesses column mappings from heading keywords. Leaving step 3 checks
 * the required fields and asks the service for a preview. The import command then commits that
 * preview with a cancellation token. Step decides the title and which of the six panels is
 * visible. Service calls run through Task.Run, and their errors are shown in Message rather than
 * thrown.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using NorvoVan.Core;
namespace NorvoVan.App;
/// <summary>
/// One row of the mapping grid: it exposes the inspected column's key, heading and sample, and
/// holds the chosen field, which starts at the guessed one.
/// </summary>
public sealed class BankMappingRow(BankColumn column, BankOfficeField field) : ViewModelBase
{
    private BankOfficeField selected = field;
    public string Key => column.Key;
    public string Heading => column.Heading;
    public string Sample => column.Sample;
    public BankOfficeField Field { get => selected; set => Set(ref selected, value); }
}
public sealed class BankImportWizardViewModel : ViewModelBase
{
    private readonly IMoneyService service;
    private readonly Action completed;
    private readonly Action close;
    /// <summary>
    /// headerRow is 1-based as the user sees it, while detectedHeader is the service's 0-based
    /// index; detected 0 shows as row 1, and the preview is asked for HeaderRow - 1.
    /// </summary>
    private int step = 1, headerRow = 1, detectedHeader, progress;
    private string fileName = "No file selected.", message = "Choose a CSV downloaded from your bank.", account = "Current account", result = "";
    private BankImportInspection? inspection; private BankImportPreview? preview; private SignedAmountConvention convention = SignedAmountConvention.PositiveIsMoneyIn;
    private CancellationTokenSource? cancellation;
    public BankImportWizardViewModel(IMoneyService service, Action completed, Action close) { this.service = service; this.completed = completed; this.close = close; SourceRows = []; Mappings = []; PreviewRows = []; }
    /// <summary>
    /// A real change also re-raises StepTitle and all six StepN properties, so only the matching
    /// panel shows.
    /// </summary>
    public int Step { get => step; set { if (Set(ref step, value)) { Changed(nameof(StepTitle)); NotifySteps(); } } }
    public string StepTitle => $"Step {Step} of 6 — " + Step switch { 1 => "Select file", 2 => "Header row", 3 => "Map columns", 4 => "Preview", 5 => "Duplicates and warnings", _ => "Import" };
    public string FileName { get => fileName; set => Set(ref fileName, value); }
    public string Message { get => message; set => Set(ref message, value); }
    public string AccountIdentity { get => account; set => Set(ref account, value); }
    public int HeaderRow { get => headerRow; set => Set(ref headerRow, value); }
    public int Progress { get => progress; set => Set(ref progress, value); }
    public string Result { get => result; set => Set(ref result, value); }
    public SignedAmountConvention Convention { get => convention; set => Set(ref convention, value); }
    public BankOfficeField[] OfficeFields => Enum.GetValues<BankOfficeField>();
    public SignedAmountConvention[] Conventions => Enum.GetValues<SignedAmountConvention>();
    public ObservableCollection<object> SourceRows { get; }
    public ObservableCollection<BankMappingRow> Mappings { get; }
    public ObservableCollection<BankPreviewRow> PreviewRows { get; }
    public int RowsRead => preview?.RowsRead ?? 0;
    public int Ready => preview?.Ready ?? 0;
    public int Invalid => preview?.Invalid ?? 0;
    public int Duplicates => preview?.PossibleDuplicates ?? 0;
    public Visibility Step1 => V(1); public Visibility Step2 => V(2); public Visibility Step3 => V(3); public Visibility Step4 => V(4); public Visibility Step5 => V(5); public Visibility Step6 => V(6);
    private Visibility V(int n) => Step == n ? Visibility.Visible : Visibility.Collapsed;
    public ICommand ChooseFileCommand => new RelayCommand(async _ => await Choose());
    /// <summary>
    /// Restores the service's guess, converting its 0-based index to the 1-based row shown.
    /// </summary>
    public ICommand UseDetectedHeaderCommand => new RelayCommand(_ => HeaderRow = detectedHeader + 1);
    public ICommand NextCommand => new RelayCommand(async _ => await Next());
    public ICommand BackCommand => new RelayCommand(_ => { if (Step > 1) Step--; });
    /// <summary>
    /// Cancels the latest commit, if any, and closes the window without waiting for it.
    /// </summary>
    public ICommand CancelCommand => new RelayCommand(_ => { cancellation?.Cancel(); close(); });
    public ICommand ImportCommand => new RelayCommand(async _ => await Commit());
    private async Task Choose()
    {
        OpenFileDialog dialog = new() { Filter = "Bank statement CSV|*.csv", CheckFileExists = true };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // Task.Run unwraps the returned task, so the await yields the inspection itself.
            inspection = await Task.Run(() => service.InspectBankCsvAsync(dialog.FileName));
            FileName = inspection.FileName; detectedHeader = inspection.DetectedHeaderRow; HeaderRow = detectedHeader + 1;
            // Only the first 30 raw rows are listed, each joined into one string held in an
            // anonymous object's RowText.
            SourceRows.Clear(); foreach (var row in inspection.Rows.Take(30)) SourceRows.Add(new { RowText = string.Join("  |  ", row) });
            Message = $"Office thinks row {HeaderRow} contains the headings. You can choose another row.";
        }
        catch (Exception ex) { Message = ex.Message; }
    }
    private async Task Next()
    {
        if (Step == 1) { if (inspection is null) { Message = "Choose a CSV first."; return; } Step = 2; return; }
        // Leaving step 2 rebuilds every mapping from guesses, so going Back to step 2 and Next
        // again drops manual field choices.
        if (Step == 2) { BuildMappings(); Step = 3; return; }
        if (Step == 3)
        {
            // Needs at least one Date, one Description and one of Amount, MoneyIn or MoneyOut; a
            // file mapped with only MoneyIn for money passes.
            if (!Mappings.Any(x => x.Field == BankOfficeField.Date) || !Mappings.Any(x => x.Field == BankOfficeField.Description) || !Mappings.Any(x => x.Field is BankOfficeField.Amount or BankOfficeField.MoneyIn or BankOfficeField.MoneyOut)) { Message = "Map Date, Description and the amount columns."; return; }
            try { await BuildPreview(); Step = 4; } catch (Exception ex) { Message = ex.Message; }
            return;
        }
        // Steps 4 and 5 advance without further checks, and Next at step 6 does nothing.
        if (Step < 6) Step++;
    }
    private void BuildMappings()
    {
        Mappings.Clear(); if (inspection is null) return;
        foreach (var column in inspection.Columns)
        {
            // The first matching arm wins, so the order settles mixed headings: "Credit date"
            // becomes Date, "Debit amount" becomes MoneyOut, and "Amount type" becomes Amount.
            // "ref" matches only exactly.
            var field = column.Heading.ToLowerInvariant() switch
            {
                var h when h.Contains("date") => BankOfficeField.Date,
                var h when h.Contains("description") || h.Contains("detail") || h.Contains("narrative") => BankOfficeField.Description,
                var h when h.Contains("reference") || h == "ref" => BankOfficeField.Reference,
                var h when h.Contains("money in") || h.Contains("credit") => BankOfficeField.MoneyIn,
                var h when h.Contains("money out") || h.Contains("debit") => BankOfficeField.MoneyOut,
                var h when h.Contains("amount") => BankOfficeField.Amount,
                var h when h.Contains("type") || h.Contains("direction") => BankOfficeField.Direction,
                _ => BankOfficeField.Ignore
            };
            Mappings.Add(new(column, field));
        }
    }
    private async Task BuildPreview()
    {
        if (inspection is null) return;
        // Sends the header index clamped at zero, every mapping including Ignore ones, the chosen
        // sign convention and the account identity.
        preview = await Task.Run(() => service.PreviewBankCsvAsync(inspection.SourcePath, Math.Max(0, HeaderRow - 1),
            [.. Mappings.Select(x => new BankMapping(x.Key, x.Field))], Convention, AccountIdentity));
        // Only 200 rows are listed, but the counters read the whole preview; they are computed
        // properties, so they are re-raised here.
        PreviewRows.Clear(); foreach (var row in preview.Rows.Take(200)) PreviewRows.Add(row);
        Changed(nameof(RowsRead)); Changed(nameof(Ready)); Changed(nameof(Invalid)); Changed(nameof(Duplicates));
        Message = preview.Rows.Count > 200 ? "Showing the first 200 interpreted rows." : "Review every interpreted row before import.";
    }
    private async Task Commit()
    {
        if (preview is null) return;
        // Each commit gets its own token source, which CancelCommand cancels.
        cancellation = new();
        try
        {
            // Progress is only set to 20 before the call and to 100 after it, with no reports in
            // between.
            Progress = 20;
            var result = await Task.Run(() => service.CommitBankImportAsync(preview, cancellation.Token));
            Progress = 100; Result = $"Import complete — {result.RowsRead} read, {result.Imported} imported, {result.Duplicates} duplicates, {result.Invalid} invalid.";
            // The completion callback runs only after the commit returns without an exception.
            Message = Result; completed();
        }
        catch (OperationCanceledException) { Progress = 0; Message = "Import cancelled. No partial rows were committed."; }
        catch (Exception exception) { Progress = 0; Message = "Import stopped safely: " + exception.Message; }
    }
    /// <summary>
    /// Raises a change for each StepN so the bound panels re-read their visibility.
    /// </summary>
    private void NotifySteps() { foreach (var name in new[] { nameof(Step1), nameof(Step2), nameof(Step3), nameof(Step4), nameof(Step5), nameof(Step6) }) Changed(name); }
}
