/*
 * Decides which page the main window shows and builds that page's view model, loading its data
 * before it is shown. On start-up it reads the workspace and the licence. It shows the licence
 * gate when needed, then the setup page, and otherwise the sidebar and the dashboard. Each of the
 * gate and the setup page gets a callback that carries start-up on to the next step. Every page
 * change passes through Navigate, which times it and tells the view to recheck
 * NavigationVisibility. Dashboard cards call back into OpenAttentionAsync, which picks a page, tab
 * and selected row from the item's source department and logical key.
 */
using System.Windows;
using System.Windows.Input;
using NorvoVan.Core;
using NorvoVan.Infrastructure;

namespace NorvoVan.App;

/// <summary>
/// The services come in through the primary constructor. Each navigation builds a new page view
/// model from them, so a page keeps no state between visits.
/// </summary>
public sealed class ShellViewModel(IOfficeRepository repository, MainBrain mainBrain, IPerformanceRecorder performance, SecurityStatusService security, RecoveryKeyService recovery, BackupService backups, ICustomerService customers, CustomerImportService imports, SmartImportService smartImports, BusinessImportService businessImports, ISchedulingService scheduling, IFinancialService financial, IMoneyService money, IReceiptOcrEngine ocr, IAccountantPackService accountantPacks, ICommunicationService communications, IMainBrainStateStore brainState, IReportingService reporting, IAddonManager addons, ILicenceService licence, IUpdateService updates) : ViewModelBase
{
    private object? _currentPage;
    public object? CurrentPage { get => _currentPage; private set => Set(ref _currentPage, value); }
    /// <summary>
    /// This has no backing field, so bindings only see it change when Changed is raised for it.
    /// Navigate and CompleteSetupAsync raise it.
    /// </summary>
    public Visibility NavigationVisibility => CurrentPage is SetupViewModel or LicenceGateViewModel ? Visibility.Collapsed : Visibility.Visible;
    public System.Collections.ObjectModel.ObservableCollection<IDepartmentHead> DepartmentNavigation { get; } = [];
    public System.Collections.ObjectModel.ObservableCollection<AddonNavigationEntry> AddonNavigation { get; } = [];
    public ICommand HomeCommand => new RelayCommand(async _ => await ShowHomeAsync());
    public ICommand SettingsCommand => new RelayCommand(async _ => await ShowSettingsAsync());
    public ICommand ReportsCommand => new RelayCommand(async _ => { var vm = new ReportsViewModel(reporting, accountantPacks, communications); await vm.InitializeAsync(); Navigate(vm); });
    public ICommand AddonCommand => new RelayCommand(async x => { if (x is AddonNavigationEntry entry) await OpenAddonAsync(entry.Id); });
    /// <summary>
    /// Five department ids map to their own view models, and each is initialized before navigating.
    /// Any other id falls back to a DepartmentPageViewModel that wraps the department head.
    /// </summary>
    public ICommand DepartmentCommand => new RelayCommand(async x => { if (x is IDepartmentHead d) { if (d.DepartmentId == "customers-leads") { var vm = new CustomersViewModel(customers, imports, money, smartImports, ocr); await vm.InitializeAsync(); Navigate(vm); } else if (d.DepartmentId == "jobs-appointments") { var vm = new SchedulingViewModel(scheduling, customers, money, communications); await vm.InitializeAsync(); Navigate(vm); } else if (d.DepartmentId == "quotes-invoices") { var vm = new FinancialViewModel(financial, customers, communications, smartImports, ocr); await vm.InitializeAsync(); Navigate(vm); } else if (d.DepartmentId == "money-records") { var vm = new MoneyViewModel(money, ocr, accountantPacks, communications); await vm.InitializeAsync(); Navigate(vm); } else if (d.DepartmentId == "communications") { var vm = new CommunicationsViewModel(communications); await vm.InitializeAsync(); Navigate(vm); } else Navigate(new DepartmentPageViewModel(d)); } });

    public async Task InitializeAsync()
    {
        var workspace = await repository.GetWorkspaceAsync();
        var licenceView = await licence.GetViewAsync();
        // Activation is only demanded before setup, so a workspace that finished setup is never
        // blocked here.
        if (RequiresFirstActivation(workspace.SetupCompleted, licenceView))
            Navigate(new LicenceGateViewModel(licence, ContinueAfterLicenceAsync));
        else await ContinueAfterLicenceAsync();
    }

    /// <summary>
    /// True only when setup is incomplete and the status equals "Not activated" exactly. For
    /// example, setupCompleted true with that status gives false.
    /// </summary>
    public static bool RequiresFirstActivation(bool setupCompleted, LicenceView licenceView)
        => !setupCompleted && licenceView.Status == "Not activated";

    private async Task ContinueAfterLicenceAsync()
    {
        // The workspace is read again here because this also runs as the gate's callback after
        // activation.
        var workspace = await repository.GetWorkspaceAsync();
        if (!workspace.SetupCompleted) Navigate(new SetupViewModel(repository, businessImports, CompleteSetupAsync));
        else { await RefreshNavigationAsync(); await ShowHomeAsync(); }
    }

    public async Task ShowFinanceCreditsAsync(string customerName)
    {
        var vm = new FinancialViewModel(financial, customers, communications, smartImports, ocr);
        await vm.InitializeAsync();
        // The tab and selection are set after InitializeAsync so the lists being searched are
        // already loaded. Tab 9 is also the tab OpenAttentionAsync uses for credit and refund
        // items.
        vm.SelectedTab = 9;
        // The name is matched under the current culture, ignoring case. The first match wins, and
        // no match leaves CreditCustomer null.
        vm.CreditCustomer = vm.Customers.FirstOrDefault(x => x.Name.Equals(customerName, StringComparison.CurrentCultureIgnoreCase));
        Navigate(vm);
    }

    public async Task ShowFinanceQuotesAsync()
    {
        var vm = new FinancialViewModel(financial, customers, communications, smartImports, ocr);
        await vm.InitializeAsync();
        vm.SelectedTab = 1;
        Navigate(vm);
    }

    public async Task ShowReportsAsync()
    {
        var vm = new ReportsViewModel(reporting, accountantPacks, communications);
        await vm.InitializeAsync();
        Navigate(vm);
    }

    /// <summary>
    /// This is the setup page's completion callback. The sidebar is built before the dashboard is
    /// shown.
    /// </summary>
    private async Task CompleteSetupAsync() { await RefreshNavigationAsync(); await ShowHomeAsync(); Changed(nameof(NavigationVisibility)); }

    private async Task ShowHomeAsync()
    {
        // The dashboard is projected again on each visit, so it reflects the latest state.
        var projection = await mainBrain.ProjectDashboardAsync();
        Navigate(new DashboardViewModel(projection, OpenAttentionAsync, SnoozeAttentionAsync));
    }

    private async Task SnoozeAttentionAsync(AttentionItem item, TimeSpan duration)
    {
        // The snooze end is stored as an absolute UTC time, now plus the duration, before the
        // dashboard is rebuilt.
        await mainBrain.SnoozeAsync(item, DateTimeOffset.UtcNow.Add(duration));
        await ShowHomeAsync();
    }

    /// <summary>
    /// Branches are checked in order and the first match returns. A source that matches no branch
    /// leaves the current page unchanged.
    /// </summary>
    private async Task OpenAttentionAsync(AttentionItem item)
    {
        if (item.SourceDepartmentId == "weltalia.development.test") { await OpenAddonAsync("development-test"); return; }
        if (item.SourceDepartmentId == "safety-compliance") { await ShowSettingsAsync(); return; }
        if (item.SourceDepartmentId == "money-records")
        {
            var vm = new MoneyViewModel(money, ocr, accountantPacks, communications);
            await vm.InitializeAsync();
            // A "receipt:" key selects the receipt on tab 3. Any other entity id is treated as a
            // bank row on tab 4. With no entity id, the page keeps its default tab.
            if (item.EntityId is { } id && (item.LogicalKey?.StartsWith("receipt:") ?? false)) { vm.SelectedTab = 3; vm.SelectedReceipt = vm.Receipts.FirstOrDefault(x => x.Id == id); }
            else if (item.EntityId is { } bank) { vm.SelectedTab = 4; vm.SelectedBankRow = vm.BankRows.FirstOrDefault(x => x.Id == bank); }
            Navigate(vm); return;
        }
        if (item.SourceDepartmentId == "jobs-appointments")
        {
            var vm = new SchedulingViewModel(scheduling, customers, money, communications);
            await vm.InitializeAsync();
            if (item.EntityId is { } id)
            {
                // The same id is looked up in both lists. Whichever list holds it gets a
                // selection, and the other is set to null.
                vm.SelectedSlot = vm.OpenSlots.FirstOrDefault(x => x.Id == id);
                vm.SelectedAppointment = vm.UpcomingAppointments.FirstOrDefault(x => x.Id == id);
            }
            Navigate(vm); return;
        }
        // This exact key must be tested before the general quotes-invoices branch below, or it
        // would open the finance page instead of reports tab 2.
        if (item.SourceDepartmentId == "quotes-invoices" && item.LogicalKey == "finance:money-owed")
        {
            var report = new ReportsViewModel(reporting, accountantPacks, communications);
            await report.InitializeAsync();
            report.SelectedTab = 2;
            Navigate(report);
            return;
        }
        if (item.SourceDepartmentId == "quotes-invoices")
        {
            var vm = new FinancialViewModel(financial, customers, communications, smartImports, ocr);
            await vm.InitializeAsync();
            // Priority order: "quote-" opens tab 1; "customer-credit:" or "refund:" reads the
            // entity id as a customer on tab 9; anything else reads it as an invoice on tab 2. For
            // example, key "refund:x" with id 7 gives tab 9 and customer 7.
            if (item.EntityId is { } id && (item.LogicalKey?.StartsWith("quote-") ?? false)) { vm.SelectedTab = 1; vm.SelectedQuote = vm.Quotes.FirstOrDefault(x => x.Id == id); }
            else if (item.EntityId is { } customer && ((item.LogicalKey?.StartsWith("customer-credit:") ?? false) || (item.LogicalKey?.StartsWith("refund:") ?? false))) { vm.SelectedTab = 9; vm.CreditCustomer = vm.Customers.FirstOrDefault(x => x.Id == customer); }
            else if (item.EntityId is { } invoice) { vm.SelectedTab = 2; vm.SelectedInvoice = vm.Invoices.FirstOrDefault(x => x.Id == invoice); vm.ScheduleVisible = item.LogicalKey?.StartsWith("payment-schedule-review:") ?? false; }
            Navigate(vm); return;
        }
        if (item.SourceDepartmentId == "customers-leads")
        {
            var vm = new CustomersViewModel(customers, imports, money, smartImports, ocr);
            await vm.InitializeAsync();
            if (item.EntityId is { } id) vm.Selected = vm.Rows.FirstOrDefault(x => x.Id == id);
            Navigate(vm);
            return;
        }
        if (item.SourceDepartmentId == "communications")
        {
            var vm = new CommunicationsViewModel(communications);
            await vm.InitializeAsync();
            // Comparing to true makes a null key count as not a reply.
            bool replyItem = item.LogicalKey?.StartsWith("reply:", StringComparison.Ordinal) == true;
            vm.SelectedTab = 0;
            if (item.EntityId is { } id)
            {
                if (replyItem) vm.SelectedReply = vm.Replies.FirstOrDefault(x => x.Id == id);
                else vm.SelectedMessage = vm.Messages.FirstOrDefault(x => x.Id == id);
            }
            Navigate(vm);
        }
    }

    public async Task ShowSettingsAsync()
    {
        // Settings receives RefreshNavigationAsync so changes made there can rebuild the sidebar.
        // The attach calls are awaited one after another before the page is shown.
        var vm = await SettingsViewModel.CreateAsync(repository, RefreshNavigationAsync, security, recovery, backups, brainState);
        vm.AttachBusinessImport(businessImports);
        await vm.AttachFinancialAsync(financial);
        await vm.AttachLicenceAsync(licence);
        await vm.AttachUpdatesAsync(updates);
        // OpenAddonAsync is passed in so an addon can be opened from settings.
        await vm.AttachAddonsAsync(addons, OpenAddonAsync);
        Navigate(vm);
    }

    private async Task RefreshNavigationAsync()
    {
        // Clearing first means repeated refreshes never duplicate entries. Mandatory and disabled
        // departments are left out of the sidebar.
        DepartmentNavigation.Clear();
        foreach (var d in (await mainBrain.GetDepartmentsAsync()).Where(x => !x.IsMandatory && x.IsEnabled))
            DepartmentNavigation.Add(d);
        AddonNavigation.Clear();
        foreach (var item in await addons.GetNavigationAsync())
            AddonNavigation.Add(item);
    }

    private async Task OpenAddonAsync(string id)
    {
        // Only these two ids open a page. Any other id returns without navigating.
        if (id is not ("development-test" or DevelopmentTestAddon.Id)) return;
        var vm = new DevelopmentAddonViewModel(addons);
        await vm.InitializeAsync();
        Navigate(vm);
    }

    private void Navigate(object page)
    {
        // The measurement is disposed at the end of the method, so it covers the page assignment
        // and both change notifications.
        using var _ = performance.Measure("navigation");
        CurrentPage = page;
        Changed(nameof(NavigationVisibility));
    }
}

/// <summary>
/// Collects a licence key and runs first activation. After a success it hands control back through
/// the activated callback.
/// </summary>
public sealed class LicenceGateViewModel : ViewModelBase
{
    private readonly ILicenceService licence;
    private readonly Func<Task> activated;
    private bool busy;
    private string licenceKey = "";
    private string message = "Enter the licence key supplied after purchase.";
    private string status = "Licence required";

    public LicenceGateViewModel(ILicenceService licence, Func<Task> activated)
    {
        this.licence = licence;
        this.activated = activated;
        // The command can run only while no activation is in progress and the key is not blank.
        ActivateCommand = new RelayCommand(async _ => await ActivateAsync(), _ => !busy && !string.IsNullOrWhiteSpace(LicenceKey));
    }

    /// <summary>
    /// Refreshing on each change lets the button's enabled state follow the typing.
    /// </summary>
    public string LicenceKey { get => licenceKey; set { if (Set(ref licenceKey, value)) ActivateCommand.Refresh(); } }
    public string Message { get => message; private set => Set(ref message, value); }
    public string Status { get => status; private set => Set(ref status, value); }
    public RelayCommand ActivateCommand { get; }

    private async Task ActivateAsync()
    {
        // This guard stops a second activation starting before the command's enabled state has
        // updated.
        if (busy) return;
        busy = true;
        ActivateCommand.Refresh();
        Status = "Activating…";
        Message = "Office needs the internet once for first activation.";
        try
        {
            var result = await licence.ActivateAsync(LicenceKey);
            if (!result.Success)
            {
                Status = "Licence not activated";
                // Two known failure codes get their own text. Any other code gets the connection
                // message.
                Message = result.Code switch
                {
                    "INVALID_KEY" => "That licence key was not recognised.",
                    "ACTIVATION_LIMIT" => "This licence is already active on the maximum number of devices.",
                    _ => "Office could not activate this licence. Check the internet connection and try again."
                };
                return;
            }

            // Clearing the key also refreshes the command through the setter.
            LicenceKey = "";
            Status = "Activated";
            Message = "Licence accepted. Opening NorvoVan…";
            // The callback is awaited inside the try, so busy stays true until the shell has moved
            // on. Exceptions are not caught here, but finally still resets busy.
            await activated();
        }
        finally { busy = false; ActivateCommand.Refresh(); }
    }
}

/// <summary>
/// A fixed snapshot of one dashboard projection. It raises no change notifications, so refreshing
/// means building a new instance.
/// </summary>
public sealed class DashboardViewModel
{
    public DashboardViewModel(DashboardProjection projection, Func<AttentionItem, Task> open, Func<AttentionItem, TimeSpan, Task> snooze)
    {
        Greeting = projection.Greeting;
        BusinessName = projection.BusinessName;
        // Any level other than the two named ones is labelled "Handle routine admin".
        var automationLabel = projection.AutomationLevel switch { OfficeAutomationLevel.ShowMe => "Show me", OfficeAutomationLevel.AskMeFirst => "Ask me first", _ => "Handle routine admin" };
        Automation = $"Office automation: {automationLabel}";
        // Every card gets the same open and snooze callbacks and the automation level.
        NeedsYou = new (projection.NeedsYou.Select(x => new AttentionCardViewModel(x, open, snooze, projection.AutomationLevel)));
        OfficeCanHandle = new (projection.OfficeCanHandle.Select(x => new AttentionCardViewModel(x, open, snooze, projection.AutomationLevel)));
        // Information may be null and is then treated as empty. NeedsYou and OfficeCanHandle are
        // used as given.
        Information = new ((projection.Information ?? Array.Empty<AttentionItem>()).Select(x => new AttentionCardViewModel(x, open, snooze, projection.AutomationLevel)));
        // For example, 3 appointments, the first at 08:30 and 1 unconfirmed give "3 appointment(s)
        // today, first at 08:30 · 1 unconfirmed". A null Today gives "Diary not enabled."
        Today = projection.Today == null ? "Diary not enabled." : $"{projection.Today.AppointmentCount} appointment(s) today" + (projection.Today.FirstAppointment is { } first ? $", first at {first:HH:mm}" : "") + $" · {projection.Today.UnconfirmedCount} unconfirmed";
    }

    public string Greeting { get; }
    public string BusinessName { get; }
    public string Automation { get; }
    public string Today { get; }
    public System.Collections.ObjectModel.ObservableCollection<AttentionCardViewModel> NeedsYou { get; }
    public System.Collections.ObjectModel.ObservableCollection<AttentionCardViewModel> OfficeCanHandle { get; }
    public System.Collections.ObjectModel.ObservableCollection<AttentionCardViewModel> Information { get; }
    /// <summary>
    /// The collections are filled once in the constructor, so these texts are fixed for the life of
    /// the instance.
    /// </summary>
    public string NeedsEmpty => NeedsYou.Count == 0 ? "You're all caught up." : "";
    public string OfficeEmpty => OfficeCanHandle.Count == 0 ? "Nothing is waiting for Office right now." : "";
}
