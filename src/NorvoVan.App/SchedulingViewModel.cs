/*
 * Backs a scheduling screen with a day or week diary, a list of upcoming appointments, jobs with
 * their cost summary, and a waiting list matched against open cancelled slots. The private Refresh
 * and Load methods copy results from the four injected services into observable collections.
 * Commands call a service change and then reload the affected collections. Setting SelectedDate,
 * View, SelectedCustomer, SelectedJob or SelectedSlot starts a load that is not awaited.
 * InitializeAsync fills Customers and BusinessHours and then refreshes everything, so it is
 * expected to run before the screen is used.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using NorvoVan.Core;

namespace NorvoVan.App;

public sealed class SchedulingViewModel : ViewModelBase
{
    private readonly ISchedulingService schedulingService;
    private readonly ICustomerService customerService;
    private readonly IMoneyService moneyService;
    private readonly ICommunicationService communicationService;
    /// <summary>
    /// The day the diary range is built from; Range turns it into a one-day or Monday-to-Sunday
    /// window.
    /// </summary>
    private DateTime selectedDate = DateTime.Today;
    /// <summary>
    /// The editor's default start is today at 09:00 local time.
    /// </summary>
    private DateTime appointmentStart = DateTime.Today.AddHours(9);
    private DateTime targetDate = DateTime.Today;
    /// <summary>
    /// The length in minutes that is sent to the service. It is kept in step with durationAmount
    /// and durationUnit, so 60 here shows as 1 Hours.
    /// </summary>
    private int duration = 60;
    private int recurrenceCount = 1;
    private int recurrenceInterval = 1;
    private int waitingDuration = 60;
    /// <summary>
    /// The amount and unit the user edits. DurationInMinutes turns them into minutes, and
    /// SetDurationDisplay turns minutes back into them.
    /// </summary>
    private decimal durationAmount = 1m;
    private string durationUnit = "Hours";
    private string view = "Day", title = "", location = "", notes = "", jobTitle = "", jobDescription = "", message = "Ready",
        waitingService = "", blockTitle = "Lunch";
    private CustomerSummary? selectedCustomer;
    private AppointmentRecord? selectedAppointment;
    private JobRecord? selectedJob;
    private WaitingListEntry? selectedWaiting;
    private RefillSlot? selectedSlot;
    private RecurrenceKind recurrence = RecurrenceKind.None;
    private ConfirmationStatus confirmation = ConfirmationStatus.NotRequired;
    private AppointmentStatus appointmentStatus = AppointmentStatus.Booked;
    /// <summary>
    /// Holds the address text last filled in from a customer. A later customer change may overwrite
    /// a Location equal to this text, but not one the user typed.
    /// </summary>
    private string autoCustomerLocation = "";
    /// <summary>
    /// Raw values behind the formatted money properties. The properties are read-only, so
    /// LoadJobCosts raises their change notices itself after writing these.
    /// </summary>
    private decimal recordedJobCosts, customerCharged, differenceBeforeOtherCosts;
    private string quickContactName = "", quickContactEmail = "";

    /// <summary>
    /// Raised only after a save succeeds and the diary and upcoming lists have been reloaded.
    /// </summary>
    public event EventHandler? AppointmentSaved;

    public SchedulingViewModel(ISchedulingService scheduling, ICustomerService customers, IMoneyService money, ICommunicationService communications)
    {
        schedulingService = scheduling; customerService = customers; moneyService = money; communicationService = communications;
        Appointments = new(); UpcomingAppointments = new(); Jobs = new(); JobCosts = new(); Customers = new(); Waiting = new();
        OpenSlots = new(); Matches = new(); Blocks = new(); BusinessHours = new();
        SelectedOfferContacts = new();
    }

    public ObservableCollection<AppointmentRecord> Appointments { get; }
    public ObservableCollection<AppointmentRecord> UpcomingAppointments { get; }
    public ObservableCollection<JobRecord> Jobs { get; }
    public ObservableCollection<JobCostRow> JobCosts { get; }
    public ObservableCollection<CustomerSummary> Customers { get; }
    public ObservableCollection<WaitingListEntry> Waiting { get; }
    public ObservableCollection<RefillSlot> OpenSlots { get; }
    public ObservableCollection<WaitingListMatch> Matches { get; }
    public ObservableCollection<ScheduleBlock> Blocks { get; }
    public ObservableCollection<BusinessHour> BusinessHours { get; }
    public string[] Views => ["Day", "Week"];
    public RecurrenceKind[] Recurrences => Enum.GetValues<RecurrenceKind>();
    public ConfirmationStatus[] Confirmations => Enum.GetValues<ConfirmationStatus>();
    public AppointmentStatus[] AppointmentStatuses => Enum.GetValues<AppointmentStatus>();
    public JobStatus[] JobStatuses => Enum.GetValues<JobStatus>();

    public DateTime SelectedDate
    {
        get => selectedDate;
        // The reload runs only when Set reports a change, and it is not awaited, so the setter
        // returns before the diary is filled.
        set { if (Set(ref selectedDate, value)) _ = RefreshDiary(); }
    }
    public string View
    {
        get => view;
        set { if (Set(ref view, value)) _ = RefreshDiary(); }
    }
    public DateTime AppointmentStart { get => appointmentStart; set => Set(ref appointmentStart, value); }
    public int Duration
    {
        get => duration;
        set
        {
            // SetDurationDisplay writes the amount and unit fields directly, so updating the
            // display does not feed back into Duration.
            if (Set(ref duration, value))
                SetDurationDisplay(value);
        }
    }
    public string[] DurationUnits => ["Minutes", "Hours", "Days", "Weeks"];
    public decimal DurationAmount { get => durationAmount; set => Set(ref durationAmount, value); }
    public string DurationUnit { get => durationUnit; set => Set(ref durationUnit, value); }
    public string Title { get => title; set => Set(ref title, value); }
    public string Location { get => location; set => Set(ref location, value); }
    public string Notes { get => notes; set => Set(ref notes, value); }
    public CustomerSummary? SelectedCustomer
    {
        get => selectedCustomer;
        // Looks up the customer's saved address, which may fill Location. See
        // UseSavedCustomerAddress for when an existing Location is kept.
        set { if (Set(ref selectedCustomer, value)) _ = UseSavedCustomerAddress(value); }
    }
    public AppointmentRecord? SelectedAppointment
    {
        get => selectedAppointment;
        set
        {
            // Choosing null does nothing beyond clearing the field. Only a real appointment copies
            // its values into the editor fields.
            if (Set(ref selectedAppointment, value) && value is not null)
            {
                Title = value.Title; Location = value.Location ?? "";
                // Clearing this marks the appointment's own location as user text, so a later
                // customer change will not replace it.
                autoCustomerLocation = "";
                // Works from the stored UTC span. For example, 09:00 to 10:30 gives 90, which the
                // Duration setter shows as 90 Minutes.
                Duration = (int)(value.EndUtc - value.StartUtc).TotalMinutes;
                // Converts the stored UTC start into the appointment's saved time zone, not the
                // machine's zone. The editor therefore shows the wall-clock time where the
                // appointment was booked.
                AppointmentStart = TimeZoneInfo.ConvertTime(value.StartUtc,
                    TimeZoneInfo.FindSystemTimeZoneById(value.TimeZoneId)).DateTime;
                AppointmentStatus = value.Status; Confirmation = value.Confirmation;
                // Writes the field and raises the notice by hand, so the SelectedCustomer setter's
                // address lookup does not run and overwrite the appointment's location.
                selectedCustomer = Customers.FirstOrDefault(x => x.Id == value.CustomerId); Changed(nameof(SelectedCustomer));
                // Setting SelectedJob to a found job also starts loading that job's costs.
                SelectedJob = Jobs.FirstOrDefault(x => x.Id == value.JobId); Notes = value.Notes ?? "";
            }
        }
    }
    public RecurrenceKind Recurrence { get => recurrence; set => Set(ref recurrence, value); }
    public int RecurrenceCount { get => recurrenceCount; set => Set(ref recurrenceCount, value); }
    public int RecurrenceInterval { get => recurrenceInterval; set => Set(ref recurrenceInterval, value); }
    public ConfirmationStatus Confirmation { get => confirmation; set => Set(ref confirmation, value); }
    public AppointmentStatus AppointmentStatus { get => appointmentStatus; set => Set(ref appointmentStatus, value); }
    public string Message { get => message; private set => Set(ref message, value); }
    public string JobTitle { get => jobTitle; set => Set(ref jobTitle, value); }
    public string JobDescription { get => jobDescription; set => Set(ref jobDescription, value); }
    public DateTime TargetDate { get => targetDate; set => Set(ref targetDate, value); }
    public JobRecord? SelectedJob
    {
        get => selectedJob;
        // Costs are loaded only when a job is chosen, not when the selection is cleared.
        set { if (Set(ref selectedJob, value) && value is not null) _ = LoadJobCosts(); }
    }
    public string RecordedJobCosts => CurrencyFormatting.Format(recordedJobCosts);
    public string CustomerCharged => CurrencyFormatting.Format(customerCharged);
    public string DifferenceBeforeOtherCosts => CurrencyFormatting.Format(differenceBeforeOtherCosts);
    public string WaitingService { get => waitingService; set => Set(ref waitingService, value); }
    public int WaitingDuration { get => waitingDuration; set => Set(ref waitingDuration, value); }
    public WaitingListEntry? SelectedWaiting { get => selectedWaiting; set => Set(ref selectedWaiting, value); }
    public RefillSlot? SelectedSlot
    {
        get => selectedSlot;
        // Picking a slot loads the waiting-list customers that match it.
        set { if (Set(ref selectedSlot, value) && value is not null) _ = LoadMatches(); }
    }
    public string BlockTitle { get => blockTitle; set => Set(ref blockTitle, value); }
    public string QuickContactName { get => quickContactName; set => Set(ref quickContactName, value); }
    public string QuickContactEmail { get => quickContactEmail; set => Set(ref quickContactEmail, value); }
    /// <summary>
    /// A plain list with no change notifications. SetOfferContacts or AddQuickContact fill it, and
    /// SendCancelledSlot reads it.
    /// </summary>
    public List<CustomerSummary> SelectedOfferContacts { get; }

    /// <summary>
    /// Replaces the whole offer selection rather than adding to it.
    /// </summary>
    public void SetOfferContacts(IEnumerable<CustomerSummary> selected)
    {
        SelectedOfferContacts.Clear();
        SelectedOfferContacts.AddRange(selected);
        Message = $"{SelectedOfferContacts.Count} contact(s) selected.";
    }

    public ICommand RefreshCommand => new RelayCommand(async _ => await RefreshAll());
    public ICommand SaveAppointmentCommand => new RelayCommand(async _ => await SaveAppointment());
    public ICommand CompleteCommand => new RelayCommand(async _ => await SetStatus(AppointmentStatus.Completed));
    public ICommand NoShowCommand => new RelayCommand(async _ => await SetStatus(AppointmentStatus.NoShow));
    /// <summary>
    /// Marks the selected appointment as confirmed, then reloads only the diary.
    /// </summary>
    public ICommand ConfirmCommand => new RelayCommand(async _ =>
    { if (SelectedAppointment is not null) { await schedulingService.SetConfirmationAsync(SelectedAppointment.Id, ConfirmationStatus.Confirmed); await RefreshDiary(); } });
    public ICommand CancelAppointmentCommand => new RelayCommand(async _ => await CancelAppointment());
    /// <summary>
    /// Resets the editor for a new booking. Setting SelectedAppointment to null only clears the
    /// selection, so each form field is cleared by the lines that follow.
    /// </summary>
    public ICommand NewAppointmentCommand => new RelayCommand(_ =>
    {
        SelectedAppointment = null;
        SelectedJob = null;
        Title = "";
        Location = "";
        Notes = "";
        // The new booking defaults to tomorrow at 09:00 local time.
        AppointmentStart = DateTime.Now.Date.AddDays(1).AddHours(9);
        // Writes the field directly without recomputing the display. The next two lines set the
        // display to the matching 1 Hours.
        duration = 60;
        DurationAmount = 1;
        DurationUnit = "Hours";
        Message = "Enter the new appointment details below.";
    });
    public ICommand CreateJobCommand => new RelayCommand(async _ => await CreateJob());
    public ICommand ArchiveJobCommand => new RelayCommand(async _ => { if (SelectedJob is not null) { await schedulingService.ArchiveJobAsync(SelectedJob.Id, true); await RefreshJobs(); } });
    public ICommand AddWaitingCommand => new RelayCommand(async _ => await AddWaiting());
    public ICommand PauseWaitingCommand => new RelayCommand(async _ => { if (SelectedWaiting is not null) { await schedulingService.SetWaitingListStateAsync(SelectedWaiting.Id, WaitingListState.Paused); await RefreshWaiting(); } });
    public ICommand StartOffersCommand => new RelayCommand(async _ => await StartOffers());
    /// <summary>
    /// Expects the clicked WaitingListMatch as the command parameter and does nothing without one
    /// or without a selected slot.
    /// </summary>
    public ICommand BookMatchCommand => new RelayCommand(async x =>
    {
        if (SelectedSlot is null || x is not WaitingListMatch match) return;
        var result = await schedulingService.ManuallyBookWaitingCustomerAsync(SelectedSlot.Id, match.EntryId);
        // Shows the response text that the service returns for the booking.
        Message = result.PreparedResponse;
        await RefreshAll();
    });
    public ICommand AddBlockCommand => new RelayCommand(async _ =>
    { await schedulingService.AddScheduleBlockAsync(BlockTitle, AppointmentStart, DurationInMinutes(), LocalZone, "Unavailable"); await RefreshDiary(); });
    /// <summary>
    /// Sends a snapshot of the current business-hours rows. The diary is not reloaded after this.
    /// </summary>
    public ICommand SaveHoursCommand => new RelayCommand(async _ => { await schedulingService.SetBusinessHoursAsync(BusinessHours.ToList()); Message = "Business hours saved as scheduling guidance."; });
    public ICommand AddQuickContactCommand => new RelayCommand(async _ => await AddQuickContact());

    public ICommand SendCancelledSlotCommand => new RelayCommand(async _ => await SendCancelledSlot());

    /// <summary>
    /// The machine's local time zone id, attached to every appointment draft and block.
    /// </summary>
    private static string LocalZone => TimeZoneInfo.Local.Id;

    /// <summary>
    /// Loads customers first, so that the first one can be selected, which may fill Location from
    /// its address. Business hours are loaded next, then all other lists.
    /// </summary>
    public async Task InitializeAsync()
    {
        foreach (var customer in await customerService.QueryAsync(new CustomerQuery(null, "All", null, 0, 500)))
            Customers.Add(customer);
        SelectedCustomer = Customers.FirstOrDefault();
        foreach (var hour in await schedulingService.GetBusinessHoursAsync())
            BusinessHours.Add(hour);
        await RefreshAll();
    }

    private DiaryRange Range()
    {
        // Week view starts on Monday. ((int)DayOfWeek + 6) % 7 is the number of days since Monday:
        // Wednesday (3) gives 2, and Sunday (0) gives 6.
        var start = View == "Week" ? SelectedDate.Date.AddDays(-(((int)SelectedDate.DayOfWeek + 6) % 7)) : SelectedDate.Date;
        int days = View == "Week" ? 7 : 1;
        // Local midnights are marked Unspecified so that ConvertTimeToUtc reads them as local wall
        // time. Across a clock change, a day in the range can therefore be 23 or 25 hours long in
        // UTC.
        return new DiaryRange(new(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(start, DateTimeKind.Unspecified), TimeZoneInfo.Local)),
            new(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(start.AddDays(days), DateTimeKind.Unspecified), TimeZoneInfo.Local)));
    }

    private async Task RefreshAll()
    {
        // The four reloads run at the same time. Each one fills only its own collections, but
        // several of them set Message, so the text left showing comes from whichever finishes
        // last.
        await Task.WhenAll(RefreshDiary(), RefreshUpcoming(), RefreshJobs(), RefreshWaiting());
    }

    private async Task RefreshDiary()
    {
        var range = Range();
        var appointments = await schedulingService.QueryDiaryAsync(range);
        // The query is awaited before the list is cleared, so the old appointments stay visible
        // until new data arrives.
        Appointments.Clear(); foreach (var row in appointments) Appointments.Add(row);
        Blocks.Clear(); foreach (var block in await schedulingService.QueryBlocksAsync(range)) Blocks.Add(block);
        Message = $"{View} view: {Appointments.Count} appointment(s), {Blocks.Count} blocked period(s).";
    }

    private async Task RefreshUpcoming()
    {
        // The window starts at today's local midnight, converted to UTC, so earlier appointments
        // from today are still listed.
        var now = new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Unspecified), TimeZoneInfo.Local));
        var rows = await schedulingService.QueryDiaryAsync(new DiaryRange(now, now.AddDays(365)));
        UpcomingAppointments.Clear();
        // Every status other than Completed and Cancelled is kept, including no-shows.
        foreach (var row in rows.Where(x => x.Status is not (AppointmentStatus.Completed or AppointmentStatus.Cancelled)))
            UpcomingAppointments.Add(row);
    }

    private async Task RefreshJobs()
    {
        Jobs.Clear(); foreach (var row in await schedulingService.QueryJobsAsync()) Jobs.Add(row);
    }

    /// <summary>
    /// Clears the rows first, so nothing is left over from the previous job. The three money
    /// notices are raised by hand because those properties only format private fields.
    /// </summary>
    private async Task LoadJobCosts()
    {
        JobCosts.Clear();
        if (SelectedJob is null) return;
        var summary = await moneyService.GetJobFinancialSummaryAsync(SelectedJob.Id);
        foreach (var cost in summary.Costs) JobCosts.Add(cost);
        recordedJobCosts = summary.RecordedJobCosts;
        customerCharged = summary.CustomerCharged;
        differenceBeforeOtherCosts = summary.DifferenceBeforeOtherCosts;
        Changed(nameof(RecordedJobCosts));
        Changed(nameof(CustomerCharged));
        Changed(nameof(DifferenceBeforeOtherCosts));
    }

    private async Task RefreshWaiting()
    {
        // Remembers the selected slot, so the same slot can be selected again after the reload. If
        // it is gone, the first open slot is used, or none when there are no slots.
        var selectedId = SelectedSlot?.Id;
        Waiting.Clear(); foreach (var row in await schedulingService.QueryWaitingListAsync()) Waiting.Add(row);
        OpenSlots.Clear();
        foreach (var slot in await schedulingService.QueryOpenSlotsAsync()) OpenSlots.Add(slot);
        // Setting the field through Set, instead of through the property, skips the setter's
        // LoadMatches. Matches are then loaded exactly once on the next line.
        Set(ref selectedSlot, OpenSlots.FirstOrDefault(x => x.Id == selectedId) ?? OpenSlots.FirstOrDefault(), nameof(SelectedSlot));
        await LoadMatches();
    }

    /// <summary>
    /// Requires a customer. A bad duration entry throws from DurationInMinutes, and like any
    /// service failure it is caught and shown as the message.
    /// </summary>
    private async Task SaveAppointment()
    {
        if (SelectedCustomer is null) { Message = "Choose a customer."; return; }
        try
        {
            // Writing the converted minutes back also normalises the display, so 120 Minutes
            // becomes 2 Hours.
            Duration = DurationInMinutes();
            var draft = new AppointmentDraft(SelectedCustomer.Id, SelectedJob?.Id, Title, AppointmentStart, Duration, LocalZone,
                Location, Notes, AppointmentStatus, Confirmation, 24 * 60, null,
                new RecurrenceRule(Recurrence, RecurrenceInterval, RecurrenceCount));
            // Passes the edited appointment's id, if there is one, to the overlap check. With no
            // selection the draft is checked as a new booking.
            var check = await schedulingService.CheckSchedulingAsync(draft, SelectedAppointment?.Id);
            if (check.HasOverlap) { Message = "This overlaps another appointment. Change the time; deliberate overlap requires an explicit advanced override."; return; }
            // No selected appointment means a new booking. The service returns one id per created
            // occurrence, and the message reports how many there were.
            if (SelectedAppointment is null)
            {
                var ids = await schedulingService.CreateAppointmentAsync(draft);
                Message = $"Created {ids.Count} appointment occurrence(s).";
            }
            else { await schedulingService.UpdateAppointmentAsync(SelectedAppointment.Id, draft); Message = "Appointment updated safely."; }
            // Only the selection is cleared. The form keeps its values for the next entry.
            SelectedAppointment = null;
            await Task.WhenAll(RefreshDiary(), RefreshUpcoming());
            AppointmentSaved?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) { Message = ex.Message; }
    }

    /// <summary>
    /// Converts the entered amount and unit into whole minutes. For example, 1.5 Hours gives 90,
    /// and 2 Weeks gives 20160. An unknown unit counts as hours.
    /// </summary>
    private int DurationInMinutes()
    {
        if (DurationAmount <= 0m)
            throw new InvalidOperationException("Enter a duration greater than zero.");
        decimal multiplier = DurationUnit switch
        {
            "Minutes" => 1m,
            "Hours" => 60m,
            "Days" => 1440m,
            "Weeks" => 10080m,
            _ => 60m
        };
        decimal minutes = DurationAmount * multiplier;
        // The limit of 525600 is 365 days of minutes. A fractional result such as 0.5 Minutes is
        // rejected rather than rounded.
        if (minutes > 525600m || minutes != decimal.Truncate(minutes))
            throw new InvalidOperationException("Enter a duration of no more than one year, in whole minutes.");
        return (int)minutes;
    }

    /// <summary>
    /// Shows the largest unit that divides the minutes evenly. For example, 1440 gives 1 Days, 180
    /// gives 3 Hours, and 90 gives 90 Minutes. Zero is divisible by everything, so it shows as 0
    /// Weeks.
    /// </summary>
    private void SetDurationDisplay(int minutes)
    {
        if (minutes % 10080 == 0)
        {
            durationAmount = minutes / 10080m;
            durationUnit = "Weeks";
        }
        else if (minutes % 1440 == 0)
        {
            durationAmount = minutes / 1440m;
            durationUnit = "Days";
        }
        else if (minutes % 60 == 0)
        {
            durationAmount = minutes / 60m;
            durationUnit = "Hours";
        }
        else
        {
            durationAmount = minutes;
            durationUnit = "Minutes";
        }
        Changed(nameof(DurationAmount));
        Changed(nameof(DurationUnit));
    }

    private async Task UseSavedCustomerAddress(CustomerSummary? summary)
    {
        if (summary is null) return;
        // Whether Location may be replaced is decided before the lookup. A location that is empty
        // or was filled automatically may be replaced, but typed text is kept.
        bool mayReplace = string.IsNullOrWhiteSpace(Location) || Location == autoCustomerLocation;
        var detail = await customerService.GetAsync(summary.Id);
        if (detail is null || !mayReplace) return;
        // Joins only the non-blank address parts. An address with just a first line and a town
        // gives "line, town".
        autoCustomerLocation = string.Join(", ",
            new[] { detail.AddressLine1, detail.AddressLine2, detail.Town, detail.County, detail.Postcode }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
        // If every part is blank, Location is left alone, but autoCustomerLocation still becomes
        // empty.
        if (!string.IsNullOrWhiteSpace(autoCustomerLocation))
            Location = autoCustomerLocation;
    }

    /// <summary>
    /// Does nothing without a selected appointment. Otherwise it changes the status and then
    /// reloads only the diary.
    /// </summary>
    private async Task SetStatus(AppointmentStatus status)
    {
        if (SelectedAppointment is null) return;
        await schedulingService.SetAppointmentStatusAsync(SelectedAppointment.Id, status); await RefreshDiary();
    }

    private async Task CancelAppointment()
    {
        if (SelectedAppointment is null) return;
        // The service returns the freed slot. Its start is formatted straight from StartUtc,
        // without converting it to local time.
        var slot = await schedulingService.CancelAppointmentAsync(SelectedAppointment.Id, "Cancelled in diary", CancelledBy.Business);
        Message = $"Appointment cancelled. Slot {slot.StartUtc:t} is available for waiting-list review.";
        // Reloads everything, so the freed slot also appears among the open slots.
        await RefreshAll();
    }

    private async Task CreateJob()
    {
        if (SelectedCustomer is null) { Message = "Choose a customer."; return; }
        // New jobs always start as Enquiry. They take their location from the appointment editor's
        // Location field and their target from TargetDate as a date only.
        await schedulingService.CreateJobAsync(new JobDraft(SelectedCustomer.Id, JobTitle, JobDescription, Location, null, null, null, null, null,
            JobStatus.Enquiry, DateOnly.FromDateTime(TargetDate)));
        // Clears the job title and description only after the service call returns.
        JobTitle = JobDescription = ""; await RefreshJobs(); Message = "Job created.";
    }

    private async Task AddWaiting()
    {
        if (SelectedCustomer is null) { Message = "Choose a customer."; return; }
        if (string.IsNullOrWhiteSpace(WaitingService)) { Message = "Enter the service the customer is waiting for."; return; }
        if (WaitingDuration <= 0) { Message = "Required minutes must be greater than zero."; return; }
        try
        {
            // The service name is trimmed before it is stored. A failure from the service is shown
            // after the prefix in the catch below.
            await schedulingService.AddWaitingListAsync(new WaitingListDraft(SelectedCustomer.Id, WaitingService.Trim(), WaitingDuration,
                true, null, null, null, null, null, null, 0));
            await RefreshWaiting();
            Message = SelectedCustomer.Name + " was added to the waiting list.";
        }
        catch (Exception ex)
        {
            Message = "The waiting-list entry was not added: " + ex.Message;
        }
    }

    private async Task AddQuickContact()
    {
        // The email check only looks for an '@' character.
        if (string.IsNullOrWhiteSpace(QuickContactName) || string.IsNullOrWhiteSpace(QuickContactEmail) || !QuickContactEmail.Contains('@'))
        { Message = "Enter the contact's name and email address."; return; }
        // The new contact is created as an individual with only a name and an email.
        var id = await customerService.CreateAsync(new CustomerDraft(AccountKind.Individual, QuickContactName.Trim(), null, null, null, QuickContactEmail.Trim()));
        await RefreshCustomers();
        SelectedOfferContacts.Clear();
        // Customers are reloaded first, so the new id can be found. The new contact then replaces
        // any earlier offer selection.
        var created = Customers.First(x => x.Id == id);
        SelectedOfferContacts.Add(created);
        QuickContactName = QuickContactEmail = "";
        Message = created.Name + " added. Select them in the list, then send the appointment.";
    }

    private async Task RefreshCustomers()
    {
        Customers.Clear();
        foreach (var customer in await customerService.QueryAsync(new CustomerQuery(null, "All", null, 0, 500))) Customers.Add(customer);
        // Keeps the current selection if there is one. Otherwise the first customer is picked,
        // which may start the address lookup.
        SelectedCustomer ??= Customers.FirstOrDefault();
    }

    private async Task SendCancelledSlot()
    {
        if (SelectedSlot is null) { Message = "Choose the cancelled appointment you want to offer."; return; }
        if (SelectedOfferContacts.Count == 0) { Message = "Select at least one contact to receive the appointment."; return; }
        // Slot times are shown in the machine's local zone in the email text.
        var localStart = TimeZoneInfo.ConvertTime(SelectedSlot.StartUtc, TimeZoneInfo.Local);
        var localEnd = TimeZoneInfo.ConvertTime(SelectedSlot.EndUtc, TimeZoneInfo.Local);
        int sent = 0; var skipped = new List<string>();
        // Builds one email draft per selected contact through PrepareAsync. The count and message
        // speak of prepared messages, not sent ones.
        foreach (var contact in SelectedOfferContacts.ToList())
        {
            // Contacts without an email are skipped. A failure for one contact is recorded, and
            // the loop moves on to the next.
            if (string.IsNullOrWhiteSpace(contact.Email)) { skipped.Add(contact.Name + " has no email address"); continue; }
            try
            {
                var text = $"Hi {contact.Name},\n\nAn appointment has become available for {SelectedSlot.ServiceType} on {localStart:dddd d MMMM yyyy} from {localStart:h:mm tt} to {localEnd:h:mm tt}.\n\nPlease reply if you would like this appointment.\n\nThanks";
                await communicationService.PrepareAsync(new CommunicationDraft(CommunicationType.GeneralManualEmail,
                    CommunicationPurpose.AdministrativeService, CommunicationChannel.Email, contact.Email, "Appointment available",
                    text, CustomerId: contact.Id,
                    IdempotencyKey: $"cancelled-slot:{SelectedSlot.Id}:{contact.Id}:{Guid.NewGuid()}"));
                sent++;
            }
            catch (Exception ex) { skipped.Add(contact.Name + ": " + ex.Message); }
        }
        Message = $"Appointment message prepared for {sent} contact(s). Open Communications to review and send it yourself." +
            (skipped.Count == 0 ? "" : " Not sent: " + string.Join("; ", skipped));
    }

    private async Task LoadMatches()
    {
        // Clears the old matches before checking the slot, so no slot leaves an empty list.
        Matches.Clear();
        if (SelectedSlot is null) return;
        foreach (var row in await schedulingService.MatchWaitingListAsync(SelectedSlot.Id)) Matches.Add(row);
        Message = $"{Matches.Count} suitable waiting-list customer(s).";
    }

    private async Task StartOffers()
    {
        if (SelectedSlot is null) { Message = "Choose an open cancelled slot first."; return; }
        try
        {
            // Refuses to start a second offer while one is active for the slot.
            var existingOffer = await schedulingService.GetActiveOfferAsync(SelectedSlot.Id);
            if (existingOffer is not null)
            {
                Message = "An offer is already active for this slot. Wait for the reply, or record the decline before offering it to someone else.";
                return;
            }
            // Offers are prepared with a 30-minute window, and the matches are reloaded
            // afterwards.
            await schedulingService.StartOfferSequenceAsync(SelectedSlot.Id, TimeSpan.FromMinutes(30)); Message = "Sequential offer prepared. No message has been sent."; await LoadMatches();
        }
        catch (InvalidOperationException ex) when (ex.Message == "NO_ELIGIBLE_WAITLIST_CUSTOMERS")
        {
            Message = "No suitable active waiting-list customer is available for this slot.";
        }
    }
}
