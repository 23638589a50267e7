/*
 * Imports existing business records from a CSV. The user picks a record type and a file. Preview
 * asks BusinessImportService for a parsed preview that fills the grid and the header summary.
 * Import commits that held preview with a cancellation token and percentage progress. Choosing a
 * file clears the preview. Import refuses when there is no preview or its type differs from the
 * selected one. Service errors land in Status.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using NorvoVan.Infrastructure;
namespace NorvoVan.App;
public partial class BusinessImportWindow : Window
{
    /// <summary>
    /// The window's Close becomes the view model's close action, which cancel uses.
    /// </summary>
    public BusinessImportWindow(BusinessImportService service) { InitializeComponent(); DataContext = new BusinessImportViewModel(service, Close); }
}
public sealed class BusinessImportViewModel : ViewModelBase
{
    private readonly BusinessImportService service; private readonly Action close; private BusinessImportType type = BusinessImportType.Customers;
    private string path = "", fileName = "No CSV selected", status = "Choose a record type and CSV file.", headerSummary = "";
    private int progress; private bool createMissingCustomers = true; private CancellationTokenSource? cancellation; private BusinessImportPreview? preview;
    public BusinessImportViewModel(BusinessImportService service, Action close) { this.service = service; this.close = close; Rows = []; }
    public Array Types => Enum.GetValues<BusinessImportType>();
    public BusinessImportType Type { get => type; set => Set(ref type, value); }
    public string FileName { get => fileName; set => Set(ref fileName, value); }
    public string Status { get => status; set => Set(ref status, value); }
    public string HeaderSummary { get => headerSummary; set => Set(ref headerSummary, value); }
    public int Progress { get => progress; set => Set(ref progress, value); }
    public bool CreateMissingCustomers { get => createMissingCustomers; set => Set(ref createMissingCustomers, value); }
    public ObservableCollection<BusinessImportPreviewRow> Rows { get; }
    public ICommand ChooseCommand => new RelayCommand(_ => Choose()); public ICommand PreviewCommand => new RelayCommand(async _ => await Preview()); public ICommand ImportCommand => new RelayCommand(async _ => await Import());
    public ICommand CancelCommand => new RelayCommand(_ => { cancellation?.Cancel(); close(); });
    private void Choose()
    {
        OpenFileDialog dialog = new() { Title = "Choose existing business CSV", Filter = "CSV files (*.csv)|*.csv" }; if (dialog.ShowDialog() != true) return;
        // Clearing preview forces a fresh Preview before the new file can be imported.
        path = dialog.FileName; preview = null; FileName = Path.GetFileName(path); Status = "CSV selected. Choose Preview.";
    }
    private async Task Preview()
    {
        // The count shown comes from TotalRows, while the warning check looks only at the rows
        // held in preview.Rows.
        try { if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("Choose a CSV file first."); preview = await service.PreviewAsync(path, Type); Rows.Clear(); foreach (var row in preview.Rows) Rows.Add(row); HeaderSummary = $"Office found {preview.TotalRows:N0} row(s). Columns: {string.Join(", ", preview.Headers)}"; Status = Rows.Any(x => !string.IsNullOrWhiteSpace(x.Warning)) ? "Review the warnings. Rows with missing required details will not be imported." : "Preview ready. No required-field warnings in the displayed rows."; }
        catch (Exception exception) { Status = exception.Message; }
    }
    private async Task Import()
    {
        try
        {
            // Selecting Customers, previewing, then switching type blocks import until the new
            // type is previewed.
            if (preview is null || preview.Type != Type) throw new InvalidOperationException("Preview this record type before importing.");
            // Progress created here posts reports back to the UI thread; 3 of 12 done gives 25,
            // and a zero total gives 0 instead of dividing by zero.
            cancellation = new(); Progress<(int Done, int Total)> reporter = new(x => Progress = x.Total == 0 ? 0 : (int)(x.Done * 100.0 / x.Total));
            // CreateMissingCustomers is read once at commit time and passed to the service.
            var result = await Task.Run(() => service.CommitAsync(preview, CreateMissingCustomers, cancellation.Token, reporter)); Progress = 100;
            Status = $"Import complete: {result.Imported} imported, {result.Skipped} duplicate/skipped, {result.NeedsReview} need review.";
        }
        catch (OperationCanceledException) { Status = "Import cancelled. No partial import was kept."; Progress = 0; }
        catch (Exception exception) { Status = "Import stopped safely. " + exception.Message; Progress = 0; }
    }
}
