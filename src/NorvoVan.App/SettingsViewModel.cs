/*
 * Backs the settings screen. CreateAsync loads the business profile, VAT, departments and
 * automation level and exposes them as bindable properties, and SaveAsync writes them all back.
 * Add-on, licence, update, numbering and business-import services are plugged in after creation
 * through Attach methods, and until then their commands return without acting. Recovery-key and
 * backup commands work through the recovery, backup and security services, then redisplay status.
 * Saving settings, toggling add-ons and licence changes finish by awaiting the host's changed
 * callback. Outcomes and errors are shown as text in Status or an area-specific message property
 * rather than being rethrown.
 */
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using NorvoVan.Core;
using NorvoVan.Infrastructure;

namespace NorvoVan.App;

/// <summary>
/// Built only through CreateAsync, because loading the workspace is asynchronous; the private
/// constructor only stores services and creates commands.
/// </summary>
public sealed class SettingsViewModel : ViewModelBase
{
    private readonly IOfficeRepository _repository;
    /// <summary>
    /// Host-supplied callback, awaited after settings, add-on and licence changes so the rest of
    /// the app can reload.
    /// </summary>
    private readonly Func<Task> _changed;
    private readonly SecurityStatusService _security;
    private readonly RecoveryKeyService _recovery;
    private readonly BackupService _backups;
    private readonly IMainBrainStateStore _brainState;
    /// <summary>
    /// These four services stay null until their Attach method runs; every command that needs one
    /// checks for null first and returns silently.
    /// </summary>
    private IAddonManager? _addons;
    private ILicenceService? _licence;
    private IUpdateService? _updateService;
    private IFinancialService? _financial;
    /// <summary>
    /// Holds the candidate found by the most recent check, or null when that check found none.
    /// </summary>
    private UpdateCandidate? _updateCandidate;
    private string _businessName = "";
    /// <summary>
    /// Assigned in CreateAsync from the stored profile, before the view model is returned.
    /// </summary>
    private string _tradingName;
    private BusinessStructure _structure;
    private BusinessStyle _style;
    private bool _vatRegistered;
    private string _vatNumber;
    private string _status = "";
    private string _workspaceProtection = "Checking…";
    private string _recoveryStatus = "Needs attention";
    private string _backupDestination = "";
    private string _lastBackup = "Never";
    private string _nextBackup = "Not scheduled";
    private string _recoveryKey = "";
    private bool _automaticBackup;
    /// <summary>
    /// The default of 7 shows only until RefreshSecurityAsync replaces it with the stored
    /// retention.
    /// </summary>
    private int _retention = 7;
    private bool _recoveryConfirmed;
    private string _licenceKey = "";
    private string _licenceStatus = "Not activated";
    private string _maskedLicence = "";
    private string _coreOwnership = "Not owned";
    private string _updates = "Not available";
    private string _licenceMessage = "Enter a licence key to activate Office.";
    private bool _canRefreshLicence;
    private bool _canDeactivateLicence;
    private string _currentVersion = "1.2.0";
    private string _updateStatus = "The direct-download update feed is not configured.";
    private string _availableVersion = "";
    private string _releaseNotes = "";
    private bool _canInstallUpdate;
    private int _updateProgress;
    private OfficeAutomationLevel automationLevel = OfficeAutomationLevel.ShowMe;
    /// <summary>
    /// Segment values are only sent out by SaveNumbering; AttachFinancialAsync does not load them,
    /// so they stay 0 unless the user edits them.
    /// </summary>
    private int quoteSegment;
    private int invoiceSegment;
    private int creditSegment;
    private bool quoteManual;
    private bool invoiceManual;
    private bool creditManual;
    /// <summary>
    /// Handed to every add-on row built in RefreshAddonsAsync.
    /// </summary>
    private Func<string, Task>? _openAddon;

    /// <summary>
    /// Replaced once in CreateAsync before the view model is returned, so no change notification is
    /// raised for it.
    /// </summary>
    public ObservableCollection<DepartmentChoice> Departments { get; private set; } = [];
    public ObservableCollection<AddonChoiceViewModel> Addons { get; } = [];
    /// <summary>
    /// These defaults show until AttachFinancialAsync overwrites them with the stored next numbers.
    /// </summary>
    public string QuoteNumber { get; set => Set(ref field, value); } = "Q-000001";
    public string InvoiceNumber { get; set => Set(ref field, value); } = "INV-000001";
    public string CreditNumber { get; set => Set(ref field, value); } = "CN-000001";
    public int QuoteSegment { get => quoteSegment; set => Set(ref quoteSegment, value); }
    public int InvoiceSegment { get => invoiceSegment; set => Set(ref invoiceSegment, value); }
    public int CreditSegment { get => creditSegment; set => Set(ref creditSegment, value); }
    public bool QuoteManual { get => quoteManual; set => Set(ref quoteManual, value); }
    public bool InvoiceManual { get => invoiceManual; set => Set(ref invoiceManual, value); }
    public bool CreditManual { get => creditManual; set => Set(ref creditManual, value); }
    public string NumberingPreview { get; set => Set(ref field, value); } = "";
    public ObservableCollection<LicenceProductViewModel> LicenceAddons { get; } = [];
    public ObservableCollection<UpdateHistoryEntry> UpdateHistory { get; } = [];

    /// <summary>
    /// Creates every command up front. Fields left unset here are filled by CreateAsync.
    /// </summary>
    private SettingsViewModel(IOfficeRepository repository, Func<Task> changed, SecurityStatusService security,
        RecoveryKeyService recovery, BackupService backups, IMainBrainStateStore brainState)
    {
        _repository = repository; _changed = changed; _security = security; _recovery = recovery; _backups = backups; _brainState = brainState;
        SaveCommand = new RelayCommand(async _ => await SaveAsync());
        ManageRecoveryKeyCommand = new RelayCommand(async _ => await GenerateRecoveryKeyAsync());
        // Copies nothing when no key has been generated during this session.
        CopyRecoveryKeyCommand = new RelayCommand(_ => { if (!string.IsNullOrEmpty(RecoveryKey)) Clipboard.SetText(RecoveryKey); });
        SaveRecoveryKeyCommand = new RelayCommand(_ => SaveRecoveryKey());
        ChooseBackupFolderCommand = new RelayCommand(_ => ChooseBackupFolder());
        BackupNowCommand = new RelayCommand(async _ => await BackupNowAsync());
        VerifyBackupCommand = new RelayCommand(async _ => await VerifyBackupAsync());
        RestoreBackupCommand = new RelayCommand(async _ => await RestoreBackupAsync());
        ActivateLicenceCommand = new RelayCommand(async _ => await ActivateLicence());
        RefreshLicenceCommand = new RelayCommand(async _ => await RefreshLicence());
        DeactivateLicenceCommand = new RelayCommand(async _ => await DeactivateLicence());
        CheckUpdatesCommand = new RelayCommand(async _ => await CheckUpdates());
        InstallUpdateCommand = new RelayCommand(async _ => await InstallUpdate());
    }

    /// <summary>
    /// Runs in this order: construct, read the workspace, copy profile, VAT, departments and
    /// automation level, then load security status.
    /// </summary>
    public static async Task<SettingsViewModel> CreateAsync(IOfficeRepository repository, Func<Task> changed,
        SecurityStatusService security, RecoveryKeyService recovery, BackupService backups, IMainBrainStateStore brainState)
    {
        var vm = new SettingsViewModel(repository, changed, security, recovery, backups, brainState);
        // A workspace without a profile cannot be edited here, so creation fails with an
        // exception.
        var workspace = await repository.GetWorkspaceAsync(); var profile = workspace.Profile ?? throw new InvalidOperationException();
        // Writes the backing fields directly, so no change notifications fire while the object is
        // still being set up.
        vm._businessName = profile.BusinessName; vm._tradingName = profile.TradingName; vm._structure = profile.Structure; vm._style = profile.Style;
        vm._vatRegistered = workspace.Vat.IsRegistered; vm._vatNumber = workspace.Vat.VatNumber;
        // One choice per catalog department. Departments missing from the workspace map get the
        // default value from GetValueOrDefault.
        vm.Departments = new ObservableCollection<DepartmentChoice>(DepartmentCatalog.All.Select(d => new DepartmentChoice(d, workspace.Departments.GetValueOrDefault(d.Id))));
        vm.AutomationLevel = await brainState.GetAutomationLevelAsync();
        // Fills the recovery and backup display properties before the view model is handed back.
        await vm.RefreshSecurityAsync(); return vm;
    }

    public string BusinessName { get => _businessName; set => Set(ref _businessName, value); }
    public string TradingName { get => _tradingName; set => Set(ref _tradingName, value); }
    public BusinessStructure Structure { get => _structure; set => Set(ref _structure, value); }
    public BusinessStyle Style { get => _style; set => Set(ref _style, value); }
    public bool VatRegistered { get => _vatRegistered; set => Set(ref _vatRegistered, value); }
    public string VatNumber { get => _vatNumber; set => Set(ref _vatNumber, value); }
    public string Status { get => _status; set => Set(ref _status, value); }
    /// <summary>
    /// Enum values listed for the pickers.
    /// </summary>
    public Array Structures => Enum.GetValues<BusinessStructure>();
    public Array Styles => Enum.GetValues<BusinessStyle>();
    public OfficeAutomationLevel AutomationLevel { get => automationLevel; set => Set(ref automationLevel, value); }
    public Array AutomationLevels => Enum.GetValues<OfficeAutomationLevel>();
    public System.Windows.Input.ICommand SaveCommand { get; }

    /// <summary>
    /// Stores the open callback before refreshing, because each row built during the refresh
    /// captures _openAddon.
    /// </summary>
    public async Task AttachAddonsAsync(IAddonManager addons, Func<string, Task> openAddon)
    {
        _addons = addons; _openAddon = openAddon;
        await RefreshAddonsAsync();
    }

    public async Task AttachLicenceAsync(ILicenceService licence)
    {
        _licence = licence;
        await RefreshLicenceView();
    }

    public async Task AttachUpdatesAsync(IUpdateService updates)
    {
        _updateService = updates;
        await RefreshUpdateView();
    }

    /// <summary>
    /// Loads the current numbering for each document kind into the matching number and manual
    /// properties.
    /// </summary>
    public async Task AttachFinancialAsync(IFinancialService financial)
    {
        _financial = financial;
        foreach (var config in await financial.GetNumberingAsync())
        {
            // In manual mode no next number is shown, so the field is blank.
            var value = config.Manual ? "" : config.NextNumber;
            if (config.Kind == DocumentKind.Quote) { QuoteNumber = value; QuoteManual = config.Manual; }
            else if (config.Kind == DocumentKind.Invoice) { InvoiceNumber = value; InvoiceManual = config.Manual; }
            else { CreditNumber = value; CreditManual = config.Manual; }
        }
        // This preview only echoes the loaded numbers; the fuller preview from the service appears
        // after SaveNumbering.
        RefreshNumberingPreview();
    }

    public System.Windows.Input.ICommand SaveNumberingCommand => new RelayCommand(async _ => await SaveNumbering());

    public System.Windows.Input.ICommand OpenBusinessImportCommand => new RelayCommand(_ =>
    {
        // Does nothing until AttachBusinessImport has supplied the service.
        if (_businessImports is null) return;
        // Modal. It is owned by the main window when one exists, so it stays above it.
        new BusinessImportWindow(_businessImports) { Owner = System.Windows.Application.Current?.MainWindow }.ShowDialog();
    });

    public void AttachBusinessImport(BusinessImportService imports)
    {
        _businessImports = imports;
    }

    private BusinessImportService? _businessImports;

    /// <summary>
    /// Saves quote, invoice and credit-note numbering in that order. If a call throws, later kinds
    /// are not saved but earlier ones stay saved, and the message goes to Status.
    /// </summary>
    private async Task SaveNumbering()
    {
        if (_financial is null) return;
        try
        {
            var quote = await _financial.ConfigureNumberingAsync(DocumentKind.Quote, QuoteNumber, QuoteSegment, QuoteManual);
            var invoice = await _financial.ConfigureNumberingAsync(DocumentKind.Invoice, InvoiceNumber, InvoiceSegment, InvoiceManual);
            var credit = await _financial.ConfigureNumberingAsync(DocumentKind.CreditNote, CreditNumber, CreditSegment, CreditManual);
            // Lists each kind's preview numbers separated by commas, for example "Quotes:
            // Q-000002, Q-000003".
            NumberingPreview = $"YOUR NEXT DOCUMENTS\nQuotes: {string.Join(", ", quote.Preview)}\nInvoices: {string.Join(", ", invoice.Preview)}\nCredit Notes: {string.Join(", ", credit.Preview)}";
            Status = "Document numbering saved. Existing documents were not changed.";
        }
        catch (Exception x) { Status = x.Message; }
    }

    private void RefreshNumberingPreview()
    {
        NumberingPreview = $"Next Quote: {QuoteNumber}\nNext Invoice: {InvoiceNumber}\nNext Credit Note: {CreditNumber}";
    }

    /// <summary>
    /// Clears and rebuilds every add-on row from the manager's current statuses. With no manager
    /// attached, the list is left empty.
    /// </summary>
    private async Task RefreshAddonsAsync()
    {
        Addons.Clear();
        if (_addons is null) return;
        foreach (var status in await _addons.GetStatusesAsync())
        {
            // Each row gets a toggle callback, a retry callback and the shared open callback, and
            // each one captures this status's Id and Name.
            Addons.Add(new AddonChoiceViewModel(status, async enabled =>
            {
                try
                {
                    await _addons.SetEnabledAsync(status.Id, enabled);
                    Status = enabled ? $"{status.Name} turned on." : $"{status.Name} turned off.";
                    // Rebuilds on success and also in the catch, so a switch that failed to change
                    // flips back to the state the manager reports.
                    await RefreshAddonsAsync();
                    await _changed();
                }
                catch (Exception ex)
                {
                    Status = ex.Message;
                    await RefreshAddonsAsync();
                }
            }, async () =>
            {
                // Retry rebuilds the rows and then notifies the host, the same as a successful
                // toggle.
                await _addons.RetryAsync(status.Id);
                await RefreshAddonsAsync();
                await _changed();
            }, _openAddon!));
        }
    }

    public string WorkspaceProtection { get => _workspaceProtection; set => Set(ref _workspaceProtection, value); }
    public string RecoveryStatus { get => _recoveryStatus; set => Set(ref _recoveryStatus, value); }
    public string BackupDestination { get => _backupDestination; set => Set(ref _backupDestination, value); }
    public string LastBackup { get => _lastBackup; set => Set(ref _lastBackup, value); }
    public string NextBackup { get => _nextBackup; set => Set(ref _nextBackup, value); }
    public string RecoveryKey { get => _recoveryKey; set => Set(ref _recoveryKey, value); }
    public bool AutomaticBackup { get => _automaticBackup; set => Set(ref _automaticBackup, value); }
    public int Retention { get => _retention; set => Set(ref _retention, value); }
    public bool RecoveryConfirmed { get => _recoveryConfirmed; set => Set(ref _recoveryConfirmed, value); }
    public string LicenceKey { get => _licenceKey; set => Set(ref _licenceKey, value); }
    public string LicenceStatus { get => _licenceStatus; set => Set(ref _licenceStatus, value); }
    public string MaskedLicence { get => _maskedLicence; set => Set(ref _maskedLicence, value); }
    public string CoreOwnership { get => _coreOwnership; set => Set(ref _coreOwnership, value); }
    public string Updates { get => _updates; set => Set(ref _updates, value); }
    public string LicenceMessage { get => _licenceMessage; set => Set(ref _licenceMessage, value); }
    public bool CanRefreshLicence { get => _canRefreshLicence; set => Set(ref _canRefreshLicence, value); }
    public bool CanDeactivateLicence { get => _canDeactivateLicence; set => Set(ref _canDeactivateLicence, value); }
    public string CurrentVersion { get => _currentVersion; set => Set(ref _currentVersion, value); }
    public string UpdateStatus { get => _updateStatus; set => Set(ref _updateStatus, value); }
    public string AvailableVersion { get => _availableVersion; set => Set(ref _availableVersion, value); }
    public string ReleaseNotes { get => _releaseNotes; set => Set(ref _releaseNotes, value); }
    public bool CanInstallUpdate { get => _canInstallUpdate; set => Set(ref _canInstallUpdate, value); }
    public int UpdateProgress { get => _updateProgress; set => Set(ref _updateProgress, value); }

    public System.Windows.Input.ICommand ManageRecoveryKeyCommand { get; }
    public System.Windows.Input.ICommand CopyRecoveryKeyCommand { get; }
    public System.Windows.Input.ICommand SaveRecoveryKeyCommand { get; }
    public System.Windows.Input.ICommand ChooseBackupFolderCommand { get; }
    public System.Windows.Input.ICommand BackupNowCommand { get; }
    public System.Windows.Input.ICommand VerifyBackupCommand { get; }
    public System.Windows.Input.ICommand RestoreBackupCommand { get; }
    public System.Windows.Input.ICommand ActivateLicenceCommand { get; }
    public System.Windows.Input.ICommand RefreshLicenceCommand { get; }
    public System.Windows.Input.ICommand DeactivateLicenceCommand { get; }
    public System.Windows.Input.ICommand CheckUpdatesCommand { get; }
    public System.Windows.Input.ICommand InstallUpdateCommand { get; }

    /// <summary>
    /// Maps the service's result code to a message; any code not listed gets the
    /// internet-connection message.
    /// </summary>
    private async Task ActivateLicence()
    {
        if (_licence is null) return;
        var result = await _licence.ActivateAsync(LicenceKey);
        LicenceMessage = result.Code switch { "OK" => "Office activated.", "INVALID_KEY" => "That licence key was not recognised.", "ACTIVATION_LIMIT" => "This licence is already active on the maximum number of devices. You can remove an old device or contact WeltaLia.", _ => "Office needs an internet connection once to activate this licence." };
        // The entered key is cleared whatever the outcome.
        LicenceKey = "";
        await AfterLicenceChange();
    }

    private async Task RefreshLicence()
    {
        if (_licence is null) return;
        var result = await _licence.RefreshAsync();
        LicenceMessage = result.Success ? "Licence refreshed." : (result.Code == "REFRESH_FAILED_SAFE" ? "Office is using its last verified licence. Your installed version continues working." : "Licence could not be refreshed.");
        await AfterLicenceChange();
    }

    private async Task DeactivateLicence()
    {
        if (_licence is null) return;
        if (MessageBox.Show("Deactivate this device? Your Office data will remain on this PC.", "Licence", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var result = await _licence.DeactivateAsync();
        LicenceMessage = result.Success ? "This device was deactivated. Your data remains available." : "Office couldn't contact the licence service. This device remains activated.";
        await AfterLicenceChange();
    }

    /// <summary>
    /// Keeps the outcome message, because RefreshLicenceView overwrites LicenceMessage with the
    /// view's own message. It is put back after the add-ons are re-initialised, rebuilt and the
    /// host is notified.
    /// </summary>
    private async Task AfterLicenceChange()
    {
        var message = LicenceMessage;
        if (_addons is not null) await _addons.InitializeAsync();
        await RefreshLicenceView(); await RefreshAddonsAsync(); await _changed();
        LicenceMessage = message;
    }

    /// <summary>
    /// Copies the licence view into the display properties and rebuilds the licensed add-on list.
    /// </summary>
    private async Task RefreshLicenceView()
    {
        if (_licence is null) return;
        var view = await _licence.GetViewAsync();
        LicenceStatus = view.Status; MaskedLicence = view.MaskedKey; CoreOwnership = view.CoreOwnership; Updates = view.Updates;
        CanRefreshLicence = view.CanRefresh; CanDeactivateLicence = view.CanDeactivate; LicenceMessage = view.Message;
        LicenceAddons.Clear();
        // One specific key gets a readable label; every other key is shown as it is.
        foreach (var addon in view.Addons) LicenceAddons.Add(new LicenceProductViewModel(addon.Key == "development.test" ? "Development Test Add-on" : addon.Key, addon.Value));
    }

    /// <summary>
    /// Checks, passing true. When nothing is offered, the service's view status is shown and
    /// install stays disabled. Otherwise the update is downloaded and staged with progress, and
    /// install is enabled only after staging finishes.
    /// </summary>
    private async Task CheckUpdates()
    {
        if (_updateService is null) return;
        try
        {
            UpdateStatus = "Checking for updates…";
            _updateCandidate = await _updateService.CheckAsync(true);
            if (_updateCandidate is null)
            {
                var view = await _updateService.GetViewAsync();
                UpdateStatus = view.Status; AvailableVersion = ""; ReleaseNotes = ""; CanInstallUpdate = false;
            }
            else
            {
                AvailableVersion = $"NorvoVan {_updateCandidate.Version} is available"; ReleaseNotes = _updateCandidate.ReleaseNotes;
                UpdateStatus = "Downloading…"; UpdateProgress = 0;
                // Progress<int> posts each report to the context it was created on, so
                // UpdateProgress changes on the thread that ran the command.
                await _updateService.StageAsync(_updateCandidate, new Progress<int>(p => UpdateProgress = p));
                CanInstallUpdate = true; UpdateStatus = "Verified. Ready to update Office.";
            }
        }
        catch (Exception ex) { UpdateStatus = ex.Message; CanInstallUpdate = false; }
    }

    /// <summary>
    /// Installs what CheckUpdates staged. Only the concrete UpdateService that reports
    /// RequiresRestart shuts the app down; any other case records the install and reloads the
    /// update view.
    /// </summary>
    private async Task InstallUpdate()
    {
        if (_updateService is null) return;
        try
        {
            UpdateStatus = "Preparing update…"; await _updateService.InstallStagedAsync(); CanInstallUpdate = false;
            if (_updateService is Infrastructure.UpdateService service && service.RequiresRestart)
            {
                UpdateStatus = "Restarting Office…";
                Application.Current.Shutdown();
            }
            else
            {
                UpdateStatus = "Development update recorded.";
                await RefreshUpdateView();
            }
        }
        catch (Exception ex) { UpdateStatus = "Office couldn't complete the update. Your existing version and data are safe. " + ex.Message; }
    }

    /// <summary>
    /// Replaces the current version, status and the whole history list from the service's view.
    /// </summary>
    private async Task RefreshUpdateView()
    {
        if (_updateService is null) return;
        var view = await _updateService.GetViewAsync();
        CurrentVersion = view.CurrentVersion; UpdateStatus = view.Status;
        UpdateHistory.Clear();
        foreach (var entry in view.History) UpdateHistory.Add(entry);
    }

    /// <summary>
    /// Writes profile, VAT, optional departments, automation level and security configuration in
    /// that order. An exception stops the later steps, while earlier writes stay saved.
    /// </summary>
    private async Task SaveAsync()
    {
        try
        {
            await _repository.UpdateBusinessProfileAsync(BusinessProfile.Create(BusinessName, TradingName, Structure, Style));
            // The VAT number is kept only when registered; otherwise null is stored, whatever the
            // field holds.
            await _repository.UpdateVatAsync(new VatSettings(VatRegistered, VatRegistered ? VatNumber : null));
            // Mandatory departments are never sent, so they cannot be turned off from here.
            foreach (var department in Departments.Where(d => !d.IsMandatory))
                await _repository.SetDepartmentEnabledAsync(department.Definition.Id, department.IsEnabled);
            await _brainState.SetAutomationLevelAsync(AutomationLevel);
            // Saves the recovery confirmation, backup folder, automatic flag and retention
            // together.
            await _security.SaveConfigurationAsync(RecoveryConfirmed, BackupDestination, AutomaticBackup, Retention);
            await _changed();
            Status = "Settings saved locally.";
        }
        catch (Exception ex) { Status = ex.Message; }
    }

    /// <summary>
    /// Turns the security status into display text. The "g" format gives the current culture's
    /// short date and time, and a missing timestamp shows "Never" or "Not scheduled".
    /// </summary>
    private async Task RefreshSecurityAsync()
    {
        var status = await _security.GetStatusAsync();
        WorkspaceProtection = status.WorkspaceHealth == WorkspaceHealth.Healthy ? "Protected" : $"Problem — {status.WorkspaceHealth}";
        RecoveryStatus = status.RecoveryKeySaved ? "Saved" : "Needs attention";
        // Keeps the confirmation tick in step with the stored saved-key flag.
        RecoveryConfirmed = status.RecoveryKeySaved;
        BackupDestination = status.BackupDestination ?? "";
        LastBackup = status.LastSuccessfulBackup?.ToLocalTime().ToString("g") ?? "Never";
        NextBackup = status.NextBackupDue?.ToLocalTime().ToString("g") ?? "Not scheduled";
        Retention = status.Retention;
        AutomaticBackup = status.AutomaticBackupEnabled;
    }

    private async Task GenerateRecoveryKeyAsync()
    {
        // A new key clears the confirmation, so BackupNowAsync refuses to run until the user
        // confirms again.
        RecoveryKey = await _recovery.GenerateAndRetainAsync(); RecoveryConfirmed = false; RecoveryStatus = "Confirm that you saved this key";
        Status = "A new Recovery Key was generated. Existing backups still require their original key.";
    }

    private void SaveRecoveryKey()
    {
        // Only a key generated during this session can be saved to a file.
        if (string.IsNullOrEmpty(RecoveryKey)) return;
        var dialog = new SaveFileDialog { Title = "Save Recovery Key", Filter = "Text file (*.txt)|*.txt", FileName = "NorvoVan-Recovery-Key.txt" };
        if (dialog.ShowDialog() == true)
            File.WriteAllText(dialog.FileName, $"NorvoVan Recovery Key\r\n\r\n{RecoveryKey}\r\n\r\nSocial Loom does not have a copy of this key.");
    }

    /// <summary>
    /// When the chosen folder is on the same system drive as local application data, a warning is
    /// shown instead of the plain confirmation.
    /// </summary>
    private void ChooseBackupFolder()
    {
        var dialog = new OpenFolderDialog { Title = "Choose NorvoVan backup folder", Multiselect = false };
        if (dialog.ShowDialog() == true)
        {
            BackupDestination = dialog.FolderName;
            Status = BackupService.IsSameSystemDrive(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), BackupDestination)
                ? "This protects against accidental changes but may not protect you if this PC or drive fails."
                : "Backup folder selected.";
        }
    }

    /// <summary>
    /// Checks three preconditions in order: recovery confirmed, a retained key exists, and a folder
    /// is chosen. The first one that fails ends up in Status.
    /// </summary>
    private async Task BackupNowAsync()
    {
        try
        {
            if (!RecoveryConfirmed) throw new InvalidOperationException("Confirm that you have saved your Recovery Key first.");
            var recoveryKey = await _recovery.GetRetainedAsync() ?? throw new InvalidOperationException("Generate and save your Recovery Key first.");
            if (string.IsNullOrWhiteSpace(BackupDestination)) throw new InvalidOperationException("Choose a backup folder first.");
            // Saves the configuration first, with confirmation forced to true, so the folder and
            // schedule are stored even if creating the backup then fails.
            await _security.SaveConfigurationAsync(true, BackupDestination, AutomaticBackup, Retention);
            var path = await _backups.CreateAsync(BackupDestination, recoveryKey);
            // The backup is marked successful only after CreateAsync returns, and then the status
            // is reloaded to show the new last-backup time.
            await _security.MarkBackupSuccessfulAsync();
            Status = $"Backup completed: {Path.GetFileName(path)}";
            await RefreshSecurityAsync();
        }
        catch (Exception ex) { Status = ex.Message; }
    }

    /// <summary>
    /// Uses the key shown on screen if it is not blank, otherwise the retained key. With neither,
    /// it asks for a key and stops.
    /// </summary>
    private async Task VerifyBackupAsync()
    {
        var dialog = new OpenFileDialog { Title = "Verify NorvoVan Backup", Filter = "NorvoVan backup (*.slo-backup)|*.slo-backup" };
        if (dialog.ShowDialog() != true) return;
        var key = !string.IsNullOrWhiteSpace(RecoveryKey) ? RecoveryKey : await _recovery.GetRetainedAsync();
        if (key is null) { Status = "Enter your Recovery Key to verify this backup."; return; }
        var result = await _backups.VerifyAsync(dialog.FileName, key);
        Status = result.Message;
    }

    /// <summary>
    /// First tries a restore without the override flag. When the service refuses because a safety
    /// backup could not be made, the user decides whether to repeat it with the flag set to true.
    /// </summary>
    private async Task RestoreBackupAsync()
    {
        var dialog = new OpenFileDialog { Title = "Restore NorvoVan Backup", Filter = "NorvoVan backup (*.slo-backup)|*.slo-backup" };
        if (dialog.ShowDialog() != true) return;
        var key = !string.IsNullOrWhiteSpace(RecoveryKey) ? RecoveryKey : await _recovery.GetRetainedAsync();
        if (key is null) { Status = "Enter your Recovery Key to restore on this PC."; return; }
        try
        {
            await _backups.RestoreAsync(dialog.FileName, key, false);
            Status = "Restore completed. Restart Office to load the restored workspace.";
        }
        catch (InvalidOperationException ex) when (ex.Message.StartsWith("A safety backup", StringComparison.Ordinal))
        {
            if (MessageBox.Show(ex.Message + "\n\nContinue only if you accept that the current workspace cannot be recovered.", "Restore without safety backup", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                try { await _backups.RestoreAsync(dialog.FileName, key, true); Status = "Restore completed. Restart Office to load the restored workspace."; }
                catch (Exception second) { Status = second.Message; }
            }
            else Status = "Restore cancelled; the current workspace was not changed.";
        }
        catch (Exception ex) { Status = ex.Message; }
    }
}
