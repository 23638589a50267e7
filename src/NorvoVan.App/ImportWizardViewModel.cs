/*
 * Drives a seven-step wizard that imports customers from a CSV or XLSX file through
 * CustomerImportService. LoadFileAsync inspects the file and guesses the header row. Next then
 * advances the steps, building column mappings at step 3 and review rows at step 4. Commit sends
 * those mappings and the per-row decisions to CommitAsync, with cancellation and progress
 * reporting. _workbook, _preview, Mappings and ReviewRows carry state between steps, so each step
 * relies on data an earlier one built.
 */
using System.Collections.ObjectModel;
using System.IO;
using Microsoft.Win32;
using NorvoVan.Core;
using NorvoVan.Infrastructure;
using System.Windows;
using System.Windows.Input;
using ImportPreview=NorvoVan.Infrastructure.ImportPreview;
namespace NorvoVan.App;
public sealed class ImportWizardViewModel : ViewModelBase
{
    private readonly CustomerImportService _imports; private int _step=1; private string _file="No file selected."; private string _message="NorvoVan processes this file on your PC. It is not uploaded to WeltaLia."; private string _sheet=""; private string _result=""; private int _headerRow=1;
    private int _progress; private bool _busy; private ImportWorkbook? _workbook; private ImportPreview? _preview; private CancellationTokenSource? _cancel; private readonly Func<Task> _close;
    /// <summary>
    /// Set's result decides whether StepTitle is announced. The Step1–Step7 visibilities are not
    /// raised here, so callers follow with NotifySteps.
    /// </summary>
    public int Step { get => _step; private set { if(Set(ref _step,value)) Changed(nameof(StepTitle)); } }
    public string StepTitle=>$"Step {Step} of 7 — "+Step switch{1=>"Select file",2=>"Worksheet",3=>"Header row",4=>"Map columns",5=>"Review and warnings",6=>"Duplicate decisions",_=>"Summary and import"};
    public string FileName {get=>_file;private set=>Set(ref _file,value);} public string Message {get=>_message;private set=>Set(ref _message,value);} public string SelectedSheet{get=>_sheet;set=>Set(ref _sheet,value);} public int HeaderRow{get=>_headerRow;set=>Set(ref _headerRow,value);} public int Progress{get=>_progress;private set=>Set(ref _progress,value);} public bool Busy{get=>_busy;private set=>Set(ref _busy,value);} public string Result{get=>_result;private set=>Set(ref _result,value);}
    public ObservableCollection<ImportSheet> Sheets{get;}=[]; public ObservableCollection<MappingRowViewModel> Mappings{get;}=[]; public ObservableCollection<ReviewRowViewModel> ReviewRows{get;}=[];
    /// <summary>
    /// Choosing "Ignore" becomes a null target in CurrentMappings.
    /// </summary>
    public string[] OfficeFields{get;}={"Ignore","DisplayName","FirstName","LastName","Email","Phone","Website","AddressLine1","AddressLine2","Town","County","Postcode","Notes","Relationship","Pipeline","FollowUp","DoNotContact"};
    public ImportWizardViewModel(CustomerImportService imports,Func<Task> close){_imports=imports;_close=close;_step=1;}
    public Visibility Step1=>V(1);public Visibility Step2=>V(2);public Visibility Step3=>V(3);public Visibility Step4=>V(4);public Visibility Step5=>V(5);public Visibility Step6=>V(6);public Visibility Step7=>V(7);
    private Visibility V(int n)=>Step==n?Visibility.Visible:Visibility.Collapsed;
    /// <summary>
    /// Back only moves the step and leaves built data in place; going forward again rebuilds the
    /// preview at step 3 and the review at step 4. While Busy, Cancel signals the latest commit's
    /// token instead of closing.
    /// </summary>
    public ICommand ChooseFileCommand=>new RelayCommand(async _=>await Choose()); public ICommand NextCommand=>new RelayCommand(async _=>await Next()); public ICommand BackCommand=>new RelayCommand(_=>{if(Step>1){Step--;NotifySteps();}}); public ICommand CancelCommand=>new RelayCommand(async _=>{if(Busy){_cancel?.Cancel();Message="Cancelling safely…";}else await _close();}); public ICommand ImportCommand=>new RelayCommand(async _=>await Commit()); public ICommand FinishCommand=>new RelayCommand(async _=>await _close());
    private async Task Choose(){var d=new OpenFileDialog{Filter="Customer files (*.csv;*.xlsx)|*.csv;*.xlsx",CheckFileExists=true};if(d.ShowDialog()==true)await LoadFileAsync(d.FileName);}
    /// <summary>
    /// The first worksheet is selected by default; with no sheets, Sheets[0] throws and its message
    /// lands in Message. The service's header index is 0-based, so a detected index of 0 shows as
    /// row 1.
    /// </summary>
    public async Task LoadFileAsync(string path){Busy=true;try{_workbook=await Task.Run(()=>_imports.InspectAsync(path));FileName=Path.GetFileName(path);Sheets.Clear();foreach(var s in _workbook.Sheets)Sheets.Add(s);SelectedSheet=Sheets[0].Name;var p=await Task.Run(()=>_imports.PreviewAsync(path,SelectedSheet));HeaderRow=p.HeaderRow+1;Message=$"Found {Sheets.Count} worksheet(s). Office thinks row {HeaderRow} contains the headings.";}catch(Exception x){Message=x.Message;}finally{Busy=false;}}
    /// <summary>
    /// CSV files skip the worksheet step and go from 1 to 3. An early return leaves Step unchanged
    /// and skips NotifySteps. At step 7, Next changes nothing.
    /// </summary>
    private async Task Next(){try{if(Step==1){if(_workbook is null){Message="Choose a CSV or XLSX file first.";return;}Step=_workbook.SourceType=="CSV"?3:2;}
        else if(Step==2){if(string.IsNullOrWhiteSpace(SelectedSheet)){Message="Choose a worksheet.";return;}var p=await Task.Run(()=>_imports.PreviewAsync(_workbook!.SourcePath,SelectedSheet));HeaderRow=p.HeaderRow+1;Step=3;}
        else if(Step==3){await BuildPreview();Step=4;}
        else if(Step==4){if(!Mappings.Any(x=>x.TargetField is "DisplayName" or "FirstName")){Message="Map a name column before continuing.";return;}await BuildReview();Step=5;}
        else if(Step==5)Step=6;
        else if(Step==6)Step=7;NotifySteps();}catch(Exception x){Message=x.Message;}}
    /// <summary>
    /// The 1-based HeaderRow becomes a 0-based index clamped at 0, so an entry of 3 gives 2 and 0
    /// gives 0. Each column's sample is its value in the first preview row, or empty when that row
    /// is shorter. Exceptions propagate to Next, including ToDictionary failing on repeated column
    /// keys.
    /// </summary>
    private async Task BuildPreview(){if(_workbook is null)return;Busy=true;try{_preview=await Task.Run(()=>_imports.PreviewAsync(_workbook.SourcePath,SelectedSheet,Math.Max(0,HeaderRow-1)));var suggestions=_imports.SuggestMappings(_preview).ToDictionary(x=>x.ColumnKey);Mappings.Clear();foreach(var c in _preview.Columns){var first=_preview.Rows.FirstOrDefault();Mappings.Add(new MappingRowViewModel(c,suggestions.GetValueOrDefault(c.Key)?.TargetField,first is not null&&c.Ordinal<first.Values.Count?first.Values[c.Ordinal]:""));}Message=$"Office thinks row {_preview.HeaderRow+1} contains your headings. Preview contains {_preview.Rows.Count} non-blank row(s).";}finally{Busy=false;}}
    private IReadOnlyList<ImportMapping> CurrentMappings()=>Mappings.Select(x=>new ImportMapping(x.ColumnKey,x.TargetField=="Ignore"?null:x.TargetField)).ToList();
    /// <summary>
    /// Rows without a warning count as ready even when flagged as duplicates. For example, 10 rows
    /// with 2 warnings and 1 duplicate read "10 reviewed: 8 ready, 2 warning(s), 1 duplicate(s)".
    /// </summary>
    private async Task BuildReview(){if(_preview is null)return;Busy=true;try{var rows=await Task.Run(()=>_imports.ReviewAsync(_preview,CurrentMappings()));ReviewRows.Clear();foreach(var r in rows)ReviewRows.Add(new ReviewRowViewModel(r));Message=$"{rows.Count} reviewed: {rows.Count(x=>string.IsNullOrWhiteSpace(x.Warning))} ready, {rows.Count(x=>!string.IsNullOrWhiteSpace(x.Warning))} warning(s), {rows.Count(x=>x.DuplicateConfidence!=DuplicateConfidence.NotDuplicate)} duplicate(s).";}finally{Busy=false;}}
    /// <summary>
    /// Decisions are taken from ReviewRows as the user left them, and each commit gets a fresh
    /// token source. Percentages truncate, so 37 of 200 shows 18, and a total of 0 shows 0.
    /// Progress&lt;T&gt; is created on the calling thread, so its callbacks are posted back there.
    /// </summary>
    private async Task Commit(){if(_preview is null)return;Busy=true;Progress=0;_cancel=new();try{var decisions=ReviewRows.Select(x=>new ImportDecision(x.SourceRow,x.Decision,x.ExistingId)).ToList();Message="Importing customers… You can cancel safely before the transaction completes.";var reporter=new Progress<(int Done,int Total)>(p=>{Progress=p.Total==0?0:(int)(p.Done*100d/p.Total);Message=$"Importing customers… {p.Done:N0} of {p.Total:N0}";});var r=await Task.Run(()=>_imports.CommitAsync(_preview,CurrentMappings(),decisions,_cancel.Token,reporter));Progress=100;Result=$"Import complete — {r.Read} processed, {r.Created} new, {r.Merged} merged, {r.Skipped} skipped, {r.NeedsReview} need review.";Message=Result;}catch(OperationCanceledException){Progress=0;Message="Import cancelled. No partial customer records were committed.";}catch(Exception x){Progress=0;Message="Import stopped safely: "+x.Message;}finally{Busy=false;}}
    /// <summary>
    /// Raises a change notice for each step-visibility property, because all of them are computed
    /// from Step.
    /// </summary>
    private void NotifySteps(){foreach(var p in new[]{nameof(Step1),nameof(Step2),nameof(Step3),nameof(Step4),nameof(Step5),nameof(Step6),nameof(Step7)})Changed(p);}
}
