/*
 * Backs the first-run form, where the user enters business details, VAT registration and
 * department choices. The complete command checks them and saves them all in one SetupRequest
 * through the repository, then runs the completed callback. Department choices are rebuilt from
 * the catalogue whenever the business style changes. The style's suggestions start ticked, and
 * mandatory departments always stay on.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using NorvoVan.Core;
using NorvoVan.Infrastructure;

namespace NorvoVan.App;

/// <summary>The first-run form: the business, its VAT registration and the departments it wants.</summary>
public sealed class SetupViewModel : ViewModelBase
{
    private readonly IOfficeRepository repository;
    private readonly BusinessImportService imports;
    private readonly Func<Task> completed;
    private string businessName = "", tradingName = "", vatNumber = "", message = "Tell Office about your business. You can change this later in Settings.";
    private BusinessStructure structure = BusinessStructure.SoleTrader;
    private BusinessStyle style = BusinessStyle.GeneralService;
    private bool vatRegistered, busy;

    public SetupViewModel(IOfficeRepository repository, BusinessImportService imports, Func<Task> completed)
    {
        this.repository = repository; this.imports = imports; this.completed = completed;
        // Runs in the constructor so the list is already filled for the default GeneralService
        // style when the form first binds.
        SuggestDepartments();
        CompleteCommand = new RelayCommand(async _ => await CompleteAsync(), _ => !busy);
        // Owner is null when there is no current application, and the dialog then opens without
        // one.
        ImportCommand = new RelayCommand(_ => new BusinessImportWindow(imports) { Owner = System.Windows.Application.Current?.MainWindow }.ShowDialog());
    }

    public string BusinessName { get => businessName; set => Set(ref businessName, value); }
    public string TradingName { get => tradingName; set => Set(ref tradingName, value); }
    public BusinessStructure Structure { get => structure; set => Set(ref structure, value); }
    /// <summary>
    /// A real style change rebuilds every department choice from the new suggestions, so ticks the
    /// user changed by hand are lost.
    /// </summary>
    public BusinessStyle Style { get => style; set { if (Set(ref style, value)) SuggestDepartments(); } }
    public bool VatRegistered { get => vatRegistered; set => Set(ref vatRegistered, value); }
    public string VatNumber { get => vatNumber; set => Set(ref vatNumber, value); }
    public string Message { get => message; private set => Set(ref message, value); }
    public Array Structures => Enum.GetValues<BusinessStructure>();
    public Array Styles => Enum.GetValues<BusinessStyle>();
    public ObservableCollection<DepartmentChoice> Departments { get; } = [];
    public RelayCommand CompleteCommand { get; }
    public ICommand ImportCommand { get; }

    private void SuggestDepartments()
    {
        var suggested = DepartmentCatalog.SuggestedFor(Style);
        Departments.Clear();
        // A department that is not in the suggestions starts off unless it is mandatory.
        foreach (var definition in DepartmentCatalog.All) Departments.Add(new DepartmentChoice(definition, suggested.GetValueOrDefault(definition.Id)));
    }

    private async Task CompleteAsync()
    {
        // busy disables the complete command while saving, and Refresh makes bound buttons
        // re-check it. The finally block clears it on success and on failure alike.
        busy = true; CompleteCommand.Refresh();
        try
        {
            // A VAT number is required only when registered. When not registered, any number typed
            // is dropped and null is saved.
            if (VatRegistered && string.IsNullOrWhiteSpace(VatNumber)) throw new ArgumentException("Enter your VAT registration number.");
            var profile = BusinessProfile.Create(BusinessName, TradingName, Structure, Style);
            // Each department is saved under its id with its current tick.
            await repository.CompleteSetupAsync(new SetupRequest(profile, new VatSettings(VatRegistered, VatRegistered ? VatNumber.Trim() : null), Departments.ToDictionary(x => x.Definition.Id, x => x.IsEnabled)));
            Message = "Setup complete.";
            // completed runs only after the save succeeded. Argument or invalid-operation errors
            // it throws are also shown as the form message.
            await completed();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { Message = ex.Message; }
        finally { busy = false; CompleteCommand.Refresh(); }
    }
}
