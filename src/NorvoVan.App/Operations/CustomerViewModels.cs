/*
 * Drives the customer screens of a WPF app: a searchable, filterable, paged list, an editor for
 * one record, and entry points to the import flows. CustomersViewModel owns the list and switches
 * between list, editor and import modes by setting two flags and then raising change notices for
 * three computed Visibility properties. It builds a CustomerEditorViewModel or
 * ImportWizardViewModel and hands it a callback that hides that panel and reloads the list. The
 * editor copies a CustomerDetail into bindable fields, writes each change through
 * ICustomerService, and after a change reloads notes, activity or contacts from the service. The
 * two small row classes wrap import columns and review rows so the user can pick a target field or
 * a duplicate decision.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using NorvoVan.Core;
using NorvoVan.Infrastructure;

namespace NorvoVan.App;

/// <summary>
/// List, search and mode controller; only one of list, editor and import panel is visible at a
/// time.
/// </summary>
public sealed class CustomersViewModel : ViewModelBase
{
    readonly ICustomerService service;
    readonly CustomerImportService imports;
    readonly IMoneyService money;
    readonly SmartImportService? smartImports;
    readonly IReceiptOcrEngine? ocr;
    /// <summary>
    /// Token source of the pending debounced search; each new keystroke cancels the one before it.
    /// </summary>
    CancellationTokenSource? searchDelay;
    string search = "", filter = "All", status = "Ready";
    CustomerSummary? selected;
    bool editorVisible, importVisible;
    CustomerEditorViewModel? editor;
    ImportWizardViewModel? wizard;
    public ObservableCollection<CustomerSummary> Rows { get; } = [];
    /// <summary>
    /// Filter strings are passed unchanged into CustomerQuery, and the default "All" matches the
    /// first entry.
    /// </summary>
    public string[] Filters { get; } = ["All", "Prospects", "Customers", "Needs Review", "Follow-up Due", "Do Not Contact", "Archived"];
    public CustomersViewModel(ICustomerService service, CustomerImportService imports, IMoneyService money, SmartImportService? smartImports = null, IReceiptOcrEngine? ocr = null)
    { this.service = service; this.imports = imports; this.money = money; this.smartImports=smartImports; this.ocr=ocr; }
    /// <summary>
    /// Only a real change restarts the debounce; the page reset to the first page happens after the
    /// delay, not here.
    /// </summary>
    public string Search { get => search; set { if (Set(ref search, value)) Debounce(); } }
    /// <summary>
    /// A filter change refreshes at once without awaiting, and Page keeps its current value.
    /// </summary>
    public string Filter { get => filter; set { if (Set(ref filter, value)) _ = RefreshAsync(); } }
    public string Status { get => status; private set => Set(ref status, value); }
    /// <summary>
    /// Choosing a non-null row opens it in the editor; clearing the selection opens nothing, and
    /// choosing the same row again does not reopen it while Set reports no change.
    /// </summary>
    public CustomerSummary? Selected { get => selected; set { if (Set(ref selected, value) && value is not null) _ = OpenSelectedAsync(); } }
    public bool EditorVisible { get => editorVisible; private set => Set(ref editorVisible, value); }
    public bool ImportVisible { get => importVisible; private set => Set(ref importVisible, value); }
    /// <summary>
    /// These three values are computed, so they only update on screen when NotifyModes raises them
    /// after the flags change.
    /// </summary>
    public Visibility ListVisibility => EditorVisible || ImportVisible ? Visibility.Collapsed : Visibility.Visible;
    public Visibility EditorVisibility => EditorVisible ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ImportVisibility => ImportVisible ? Visibility.Visible : Visibility.Collapsed;
    public CustomerEditorViewModel? Editor { get => editor; private set => Set(ref editor, value); }
    public ImportWizardViewModel? Wizard { get => wizard; private set => Set(ref wizard, value); }

    /// <summary>
    /// Each read of a command property builds a new RelayCommand instance.
    /// </summary>
    public ICommand NewCommand => new RelayCommand(_ => OpenNew());
    public ICommand ImportCommand => new RelayCommand(_ => OpenImport());
    /// <summary>
    /// Does nothing unless both smart import and OCR were supplied; ShowDialog blocks until the
    /// window closes, and only then is the list reloaded.
    /// </summary>
    public ICommand SmartImportCommand => new RelayCommand(async _ => { if (smartImports is null || ocr is null) return; new SmartImportWindow(smartImports,ocr){Owner=System.Windows.Application.Current.MainWindow}.ShowDialog(); await RefreshAsync(); });
    /// <summary>
    /// Hides both panels, which brings the list back, then reloads it.
    /// </summary>
    public ICommand BackCommand => new RelayCommand(async _ => { EditorVisible=ImportVisible=false; NotifyModes(); await RefreshAsync(); });
    /// <summary>
    /// Page grows with no upper bound; going past the last page gives an empty result and the "No
    /// matching" status.
    /// </summary>
    public ICommand NextPageCommand => new RelayCommand(async _ => { Page++; await RefreshAsync(); });
    /// <summary>
    /// Page never drops below zero, but the list is still refreshed.
    /// </summary>
    public ICommand PreviousPageCommand => new RelayCommand(async _ => { if (Page>0) Page--; await RefreshAsync(); });
    /// <summary>
    /// Zero-based and private; it raises no change notice, so the UI learns of it through Status.
    /// </summary>
    public int Page { get; private set; }
    public Task InitializeAsync() => RefreshAsync();
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            // The last two arguments are Page*100 and a fixed 100; on Page 2 they are 200 and 100,
            // and the status then reads "Page 3".
            var rows=await service.QueryAsync(new CustomerQuery(Search, Filter, null, Page*100, 100), ct);
            // Rows are cleared only after the query returns, so a cancelled query leaves the
            // previous rows in place.
            Rows.Clear(); foreach (var row in rows) Rows.Add(row);
            Status=Rows.Count==0?"No matching customers or leads.":$"Page {Page+1}, showing {Rows.Count} record(s).";
        }
        catch (OperationCanceledException){}
    }
    /// <summary>
    /// async void because it is started from the Search setter, which cannot await.
    /// </summary>
    async void Debounce()
    {
        // Cancelling first makes any earlier delay or query in flight stop with
        // OperationCanceledException.
        searchDelay?.Cancel(); searchDelay = new CancellationTokenSource();
        // Waits 300 ms; a keystroke inside that window cancels this pass. A new search starts
        // again from the first page.
        try { await Task.Delay(300, searchDelay.Token); Page = 0; await RefreshAsync(searchDelay.Token); }
        catch (OperationCanceledException) { }
    }
    /// <summary>
    /// A null detail puts the editor in create mode.
    /// </summary>
    void OpenNew() { Editor = new CustomerEditorViewModel(service, money, null, CloseEditorAsync); EditorVisible = true; ImportVisible = false; NotifyModes(); }
    async Task OpenSelectedAsync()
    {
        if (Selected is null) return;
        // If the service finds no record, the list stays shown and nothing opens.
        var detail = await service.GetAsync(Selected.Id);
        if (detail is null) return;
        Editor = new CustomerEditorViewModel(service, money, detail, CloseEditorAsync);
        // Contacts and financial activity are loaded before the panel is shown.
        await Editor.LoadAsync(); EditorVisible = true; ImportVisible = false; NotifyModes();
    }
    void OpenImport()
    {
        // The wizard gets a callback that hides the import panel and reloads the list when it
        // finishes.
        Wizard = new ImportWizardViewModel(imports, async () => { ImportVisible = false; NotifyModes(); await RefreshAsync(); });
        ImportVisible = true; EditorVisible = false; NotifyModes();
    }
    /// <summary>
    /// Passed to every editor as its close callback.
    /// </summary>
    async Task CloseEditorAsync() { EditorVisible = false; NotifyModes(); await RefreshAsync(); }
    void NotifyModes() { Changed(nameof(ListVisibility)); Changed(nameof(EditorVisibility)); Changed(nameof(ImportVisibility)); }
}

public sealed partial class CustomerEditorViewModel : ViewModelBase
{
    /// <summary>
    /// Editor for one customer or lead; a null id means a new, unsaved record, and most commands do
    /// nothing until a record exists.
    /// </summary>
    readonly ICustomerService service;
    readonly IMoneyService? money;
    readonly Func<Task> close;
    /// <summary>
    /// Set only in the constructor, so a record created here stays in create mode in this instance;
    /// SaveAsync closes the editor after a create.
    /// </summary>
    readonly Guid? id;
    AccountKind kind; string name="", legalName="", email="", phone="", website="", address1="", address2="", town="", county="", postcode="", notes="";
    RelationshipState relationship; PipelineState pipeline; PreferredContactMethod preferred; DateTime? followUp; bool archived, doNotContact, needsReview;
    CustomerNote? selectedNote; BusinessContact? selectedContact;
    /// <summary>
    /// The suppression reason starts with a default text, which is sent when Do Not Contact is
    /// switched on.
    /// </summary>
    string newNote="", contactFirst="", contactLast="", contactEmail="", contactPhone="", suppressionReason="Customer requested no contact", message="";
    public ObservableCollection<CustomerNote> Notes { get; } = [];
    public ObservableCollection<string> Activity { get; } = [];
    public ObservableCollection<BusinessContact> Contacts { get; } = [];

    public CustomerEditorViewModel(ICustomerService service, IMoneyService? money, CustomerDetail? detail, Func<Task> close)
    {
        this.service = service; this.money = money; this.close = close;
        if (detail is not null)
        {
            id = detail.Id; kind = detail.Kind; name = detail.DisplayName; legalName = detail.LegalName ?? "";
            // Only the first email and first phone contact method are shown for editing.
            email = detail.ContactMethods.FirstOrDefault(x => x.Kind == ContactMethodKind.Email)?.DisplayValue ?? "";
            phone = detail.ContactMethods.FirstOrDefault(x => x.Kind == ContactMethodKind.Phone)?.DisplayValue ?? "";
            website = detail.Website ?? ""; address1 = detail.AddressLine1 ?? ""; address2 = detail.AddressLine2 ?? "";
            town = detail.Town ?? ""; county = detail.County ?? ""; postcode = detail.Postcode ?? "";
            relationship = detail.Relationship; pipeline = detail.Pipeline; preferred = detail.PreferredContact;
            // The follow-up date becomes a DateTime at midnight for the date picker.
            followUp = detail.FollowUpOn?.ToDateTime(TimeOnly.MinValue); archived = detail.IsArchived; doNotContact = detail.DoNotContact; needsReview = detail.NeedsReview;
            foreach (var note in detail.Notes) Notes.Add(note);
            foreach (var activity in detail.Activity) Activity.Add(activity);
        }
    }
    /// <summary>
    /// Without a money service no financial activity is added.
    /// </summary>
    public CustomerEditorViewModel(ICustomerService service, CustomerDetail? detail, Func<Task> close) : this(service,null,detail,close) { }
    public string Title => IsExisting ? "Customer details" : "New customer or lead";
    public AccountKind[] Kinds => Enum.GetValues<AccountKind>();
    public RelationshipState[] Relationships => Enum.GetValues<RelationshipState>();
    public PipelineState[] Pipelines => Enum.GetValues<PipelineState>();
    public PreferredContactMethod[] PreferredMethods => Enum.GetValues<PreferredContactMethod>();
    public AccountKind Kind { get => kind; set => Set(ref kind, value); }
    public string Name { get => name; set => Set(ref name, value); }
    public string LegalName { get => legalName; set => Set(ref legalName, value); }
    public string Email { get => email; set => Set(ref email, value); }
    public string Phone { get => phone; set => Set(ref phone, value); }
    public string Website { get => website; set => Set(ref website, value); }
    public string Address1 { get => address1; set => Set(ref address1, value); }
    public string Address2 { get => address2; set => Set(ref address2, value); }
    public string Town { get => town; set => Set(ref town, value); }
    public string County { get => county; set => Set(ref county, value); }
    public string Postcode { get => postcode; set => Set(ref postcode, value); }
    public string InitialNotes { get => notes; set => Set(ref notes, value); }
    public RelationshipState Relationship { get => relationship; set => Set(ref relationship, value); }
    public PipelineState Pipeline { get => pipeline; set => Set(ref pipeline, value); }
    public PreferredContactMethod Preferred { get => preferred; set => Set(ref preferred, value); }
    public DateTime? FollowUp { get => followUp; set => Set(ref followUp, value); }
    public bool Archived { get => archived; private set => Set(ref archived, value); }
    /// <summary>
    /// Also raises DoNotContactVisibility, which is computed from this flag.
    /// </summary>
    public bool DoNotContact { get => doNotContact; private set { if (Set(ref doNotContact, value)) Changed(nameof(DoNotContactVisibility)); } }
    public Visibility DoNotContactVisibility => DoNotContact ? Visibility.Visible : Visibility.Collapsed;
    public bool NeedsReview { get => needsReview; private set => Set(ref needsReview, value); }
    public string SuppressionReason { get => suppressionReason; set => Set(ref suppressionReason, value); }
    public string Message { get => message; private set => Set(ref message, value); }
    public string NewNote { get => newNote; set => Set(ref newNote, value); }
    /// <summary>
    /// Picking a note copies its text into NewNote so it can be edited and saved with
    /// EditNoteCommand.
    /// </summary>
    public CustomerNote? SelectedNote { get => selectedNote; set { if (Set(ref selectedNote, value) && value is not null) NewNote = value.Text; } }
    /// <summary>
    /// Picking a contact copies its fields into the edit boxes, with missing email or phone shown
    /// as empty text.
    /// </summary>
    public BusinessContact? SelectedContact { get => selectedContact; set { if (Set(ref selectedContact, value) && value is not null) { ContactFirst=value.FirstName; ContactLast=value.LastName; ContactEmail=value.Email??""; ContactPhone=value.Phone??""; } } }
    public string ContactFirst { get => contactFirst; set => Set(ref contactFirst, value); }
    public string ContactLast { get => contactLast; set => Set(ref contactLast, value); }
    public string ContactEmail { get => contactEmail; set => Set(ref contactEmail, value); }
    public string ContactPhone { get => contactPhone; set => Set(ref contactPhone, value); }
    public ICommand SaveCommand => new RelayCommand(async _ => await SaveAsync());
    public ICommand CloseCommand => new RelayCommand(async _ => await close());
    public ICommand AddNoteCommand => new RelayCommand(async _ => await AddNote());
    /// <summary>
    /// Needs a saved record and a selected note; after the edit the box and selection are cleared
    /// and the detail reloaded.
    /// </summary>
    public ICommand EditNoteCommand => new RelayCommand(async _ => { if (id is null || SelectedNote is null) return; await service.EditNoteAsync(id.Value, SelectedNote.Id, NewNote); NewNote=""; SelectedNote=null; await RefreshDetail(); });
    public ICommand AddContactCommand => new RelayCommand(async _ => await AddContact());
    /// <summary>
    /// The with expression copies the selected contact, so its id is kept and only the four edited
    /// fields change.
    /// </summary>
    public ICommand SaveContactCommand => new RelayCommand(async _ => { if (id is null || SelectedContact is null) return; await service.UpdateContactAsync(id.Value, SelectedContact with { FirstName=ContactFirst, LastName=ContactLast, Email=ContactEmail, Phone=ContactPhone }); await ReloadContacts(); Message="Contact saved."; });
    public ICommand RemoveSelectedContactCommand => new RelayCommand(async _ => { if (id is null || SelectedContact is null) return; await service.RemoveContactAsync(id.Value, SelectedContact.Id); SelectedContact=null; await ReloadContacts(); });
    public ICommand SuppressCommand => new RelayCommand(async _ => await Suppress(true));
    public ICommand ClearSuppressionCommand => new RelayCommand(async _ => await Suppress(false));
    public ICommand ClearFollowUpCommand => new RelayCommand(_ => FollowUp = null);
    public ICommand ArchiveCommand => new RelayCommand(async _ => await SetArchive(true));
    public ICommand RestoreCommand => new RelayCommand(async _ => await SetArchive(false));
    /// <summary>
    /// Clears the flag locally without reloading the detail.
    /// </summary>
    public ICommand ResolveReviewCommand => new RelayCommand(async _ => { if (id is null) return; await service.ResolveReviewAsync(id.Value); NeedsReview = false; Message="Review marked complete."; });

    /// <summary>
    /// Contacts load first, then financial lines are added after the activity entries copied in the
    /// constructor.
    /// </summary>
    public async Task LoadAsync() { await ReloadContacts(); await LoadFinancialActivity(); }
    async Task LoadFinancialActivity()
    {
        if (id is null || money is null) return;
        // Each financial item becomes one text line of date, summary and formatted amount.
        foreach (var item in await money.GetCustomerFinancialActivityAsync(id.Value)) Activity.Add($"{item.Date:d} — {item.Summary}: {CurrencyFormatting.Format(item.Amount)}");
    }
    /// <summary>
    /// A blank legal name is sent as null, initial notes only for a new record, the follow-up date
    /// as a DateOnly, and the suppression reason only while Do Not Contact is on.
    /// </summary>
    CustomerDraft Draft() => new(Kind, Name, string.IsNullOrWhiteSpace(LegalName) ? null : LegalName, null, null, Email, Phone, Website, Address1, Address2, Town, County, Postcode, IsExisting ? null : InitialNotes, Relationship, Pipeline, FollowUp is null ? null : DateOnly.FromDateTime(FollowUp.Value), Preferred, DoNotContact, DoNotContact ? SuppressionReason : null);
    /// <summary>
    /// A create closes the editor; an update stays open and reloads the detail. Any exception's
    /// message is shown instead of being thrown.
    /// </summary>
    async Task SaveAsync() { try { if (id is null) { await service.CreateAsync(Draft()); Message="Saved locally."; await close(); } else { await service.UpdateAsync(id.Value, Draft()); Message="Changes saved."; await RefreshDetail(); } } catch (Exception ex){ Message=ex.Message; } }
    /// <summary>
    /// Notes need a saved record; a blank note goes to the service unchanged.
    /// </summary>
    async Task AddNote() { if (id is null){Message="Save the customer before adding timeline notes."; return;} try { await service.AddNoteAsync(id.Value,NewNote); NewNote=""; await RefreshDetail(); }catch(Exception ex){Message=ex.Message;} }
    /// <summary>
    /// Contacts need a saved record whose kind is Business; on success the four input boxes are
    /// cleared.
    /// </summary>
    async Task AddContact() { if (id is null || Kind != AccountKind.Business) { Message="Save a business before adding contacts."; return; } try { await service.AddContactAsync(id.Value,ContactFirst,ContactLast,ContactEmail,ContactPhone); ContactFirst=ContactLast=ContactEmail=ContactPhone=""; await ReloadContacts(); Message="Contact added."; }catch(Exception ex){Message=ex.Message;}}
    /// <summary>
    /// Clearing Do Not Contact asks for confirmation first, while setting it does not.
    /// </summary>
    async Task Suppress(bool value) { if (id is null) return; if (!value && MessageBox.Show("Clear Do Not Contact for this record?","Confirm",MessageBoxButton.YesNo)!=MessageBoxResult.Yes) return; await service.SetDoNotContactAsync(id.Value,value,value?SuppressionReason:null); DoNotContact=value; Message=value?"DO NOT CONTACT is active.":"Do Not Contact cleared."; await RefreshDetail(); }
    /// <summary>
    /// Updates only the local flag and message, with no reload.
    /// </summary>
    async Task SetArchive(bool value) { if (id is null) return; await service.ArchiveAsync(id.Value,value); Archived=value; Message=value?"Record archived.":"Record restored."; }
    /// <summary>
    /// Replaces the whole contact list with the service's current list.
    /// </summary>
    async Task ReloadContacts() { if (id is null) return; Contacts.Clear(); foreach (var contact in await service.GetContactsAsync(id.Value)) Contacts.Add(contact); }
    /// <summary>
    /// Rebuilds notes and activity, then adds financial lines again; of the edited fields only Do
    /// Not Contact, pipeline and follow-up are taken back from the service.
    /// </summary>
    async Task RefreshDetail() { if (id is null) return; var detail=await service.GetAsync(id.Value); if (detail is null) return; Notes.Clear(); foreach (var note in detail.Notes) Notes.Add(note); Activity.Clear(); foreach(var item in detail.Activity) Activity.Add(item); await LoadFinancialActivity(); DoNotContact=detail.DoNotContact; Pipeline=detail.Pipeline; FollowUp=detail.FollowUpOn?.ToDateTime(TimeOnly.MinValue); }
}

/// <summary>
/// One row of the import column mapping; a column with no suggested target starts as "Ignore".
/// </summary>
public sealed class MappingRowViewModel(ImportColumn column, string? target, string sample) : ViewModelBase
{
    string? targetField = target ?? "Ignore";
    public string ColumnKey => column.Key; public string Heading => column.Heading; public string Sample => sample;
    public string? TargetField { get => targetField; set => Set(ref targetField, value); }
}

/// <summary>
/// One row of the import duplicate review; only Decision can be changed, and it starts from the
/// row's own decision.
/// </summary>
public sealed class ReviewRowViewModel(ImportReviewRow row) : ViewModelBase
{
    DuplicateDecision decision = row.Decision;
    public int SourceRow => row.SourceRow; public string IncomingName => row.IncomingName; public string Summary => row.Summary; public string Warning => row.Warning;
    /// <summary>
    /// A row that is not a duplicate shows "Ready"; otherwise the confidence name is shown.
    /// </summary>
    public string Confidence => row.DuplicateConfidence == DuplicateConfidence.NotDuplicate ? "Ready" : row.DuplicateConfidence.ToString();
    public Guid? ExistingId => row.ExistingId;
    public DuplicateDecision Decision { get => decision; set => Set(ref decision, value); }
    public DuplicateDecision[] Decisions => Enum.GetValues<DuplicateDecision>();
    /// <summary>
    /// The preview text depends only on whether the chosen decision is MergeIntoExisting.
    /// </summary>
    public string MergePreview => Decision == DuplicateDecision.MergeIntoExisting ? "Existing values and Do Not Contact are retained; only new non-conflicting details and notes are added." : "No existing record will be overwritten.";
}
