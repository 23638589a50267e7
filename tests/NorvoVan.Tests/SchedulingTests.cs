/*
 * Runs the scheduling service against a fresh Office. It covers diary queries, overlap and
 * business-hours checks, rescheduling and status changes, and the path from a cancelled
 * appointment to waiting-list offers and prepared messages. Appointment times go in as wall-clock
 * times in the Europe/London zone and the assertions read them back as UTC, so the zone's summer
 * offset shows in the expected values. The second test moves the shared test clock to drive offer
 * expiry and reminder timing.
 */
using NorvoVan.Core;
using NorvoVan.Infrastructure;
using Xunit;

namespace NorvoVan.Tests;

public class SchedulingTests
{
    /// <summary>
    /// Every draft uses this zone, so local times are converted with its daylight-saving rules.
    /// </summary>
    const string Zone = "Europe/London";
    /// <summary>
    /// This is a midnight with unspecified kind. It serves as a local wall-clock start for visits
    /// and, in Weeks, as a UTC instant.
    /// </summary>
    static readonly DateTime Monday = new(2026, 6, 15);

    /// <summary>
    /// Each visit lasts 60 minutes, so two visits that start less than an hour apart overlap.
    /// </summary>
    static AppointmentDraft Visit(Guid customer, DateTime localStart, string title = "Boiler service", RecurrenceRule? recurrence = null, bool allowOverlap = false) =>
        new(customer, null, title, localStart, 60, Zone, "12 High Street", Recurrence: recurrence, AllowOverlap: allowOverlap);

    /// <summary>
    /// The range starts at UTC midnight on the Monday and runs for the given number of whole weeks.
    /// </summary>
    static DiaryRange Weeks(int weeks) => new(new DateTimeOffset(Monday, TimeSpan.Zero), new DateTimeOffset(Monday.AddDays(7 * weeks), TimeSpan.Zero));

    [Fact]
    public async Task DiaryJobsAppointmentsHoursAndBlocks()
    {
        using var office = await new Office().OpenAsync();
        var s = office.Scheduling;
        var ada = await office.Customers.CreateAsync(new CustomerDraft(AccountKind.Individual, "Ada Lovelace", null, "Ada", "Lovelace", "ada@example.com"));
        var job = await s.CreateJobAsync(new JobDraft(ada, "New boiler", Postcode: "SW1A 1AA"));
        Assert.Equal("New boiler", (await s.QueryJobsAsync("ada")).Single().Title);
        // Monday to Friday are open 09:00–17:00 and weekends are closed. The Saturday check below
        // depends on this.
        await s.SetBusinessHoursAsync(Enum.GetValues<DayOfWeek>().Select(d => new BusinessHour(d, d is not (DayOfWeek.Saturday or DayOfWeek.Sunday), new(9, 0), new(17, 0))).ToList());

        var single = (await s.CreateAppointmentAsync(Visit(ada, Monday.AddHours(10)) with { JobId = job })).Single();
        // This creates four weekly occurrences from Tuesday 14:00 local time, each with its own
        // appointment id.
        var weekly = await s.CreateAppointmentAsync(Visit(ada, Monday.AddDays(1).AddHours(14), "Weekly check", new RecurrenceRule(RecurrenceKind.Weekly, 1, 4)));
        Assert.Equal(4, weekly.Count);
        var diary = await s.QueryDiaryAsync(Weeks(5));
        // The single visit plus the four weekly occurrences give five entries in the five-week
        // range.
        Assert.Equal(5, diary.Count);
        // 14:00 local time in summer is 13:00 UTC; this is the occurrence one week after the
        // first.
        Assert.Equal(new DateTimeOffset(2026, 6, 23, 13, 0, 0, TimeSpan.Zero), diary.Single(x => x.Id == weekly[1]).StartUtc);
        Assert.Equal("New boiler", diary.Single(x => x.Id == single).JobTitle);

        // 10:30 falls inside the 10:00–11:00 visit on a weekday within business hours, so only an
        // overlap is reported.
        var clash = await s.CheckSchedulingAsync(Visit(ada, Monday.AddHours(10).AddMinutes(30)));
        Assert.True(clash!.HasOverlap && clash.ConflictingAppointmentIds.Contains(single) && !clash.IsOutsideBusinessHours);
        Assert.True((await s.CheckSchedulingAsync(Visit(ada, Monday.AddDays(5).AddHours(10))))!.IsOutsideBusinessHours);
        // Without AllowOverlap the same clash is refused with this message. With AllowOverlap, the
        // next call books a second appointment.
        Assert.Equal("APPOINTMENT_OVERLAP", (await Assert.ThrowsAsync<InvalidOperationException>(() => s.CreateAppointmentAsync(Visit(ada, Monday.AddHours(10).AddMinutes(30))))).Message);
        Assert.Single(await s.CreateAppointmentAsync(Visit(ada, Monday.AddHours(10).AddMinutes(30), allowOverlap: true)));
        await Assert.ThrowsAsync<ArgumentException>(() => s.CreateAppointmentAsync(Visit(ada, Monday.AddHours(12), title: " ")));
        // This local time is skipped when Europe/London clocks go forward, so it has no UTC
        // instant and is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => s.CreateAppointmentAsync(Visit(ada, new DateTime(2026, 3, 29, 1, 30, 0))));

        office.Clock.UtcNow = new DateTimeOffset(Monday.AddHours(6), TimeSpan.Zero);
        var today = await s.GetTodaySummaryAsync();
        // At 06:00 UTC that day holds the 10:00 visit and the overlapping 10:30 one, and both are
        // still unconfirmed.
        Assert.Equal((2, 2), (today.AppointmentCount, today.UnconfirmedCount));

        // A start of 15:00 local time for 90 minutes reads back as 14:00 UTC with a 90-minute
        // span.
        await s.RescheduleAsync(single, Monday.AddHours(15), 90, Zone);
        await s.SetConfirmationAsync(single, ConfirmationStatus.Confirmed);
        await s.SetAppointmentStatusAsync(weekly[0], AppointmentStatus.Completed);
        await s.SetAppointmentStatusAsync(weekly[1], AppointmentStatus.NoShow);
        diary = await s.QueryDiaryAsync(Weeks(5));
        var moved = diary.Single(x => x.Id == single);
        Assert.Equal((new DateTimeOffset(2026, 6, 15, 14, 0, 0, TimeSpan.Zero), TimeSpan.FromMinutes(90), ConfirmationStatus.Confirmed), (moved.StartUtc, moved.EndUtc - moved.StartUtc, moved.Confirmation));
        Assert.Equal((AppointmentStatus.Completed, AppointmentStatus.NoShow), (diary.Single(x => x.Id == weekly[0]).Status, diary.Single(x => x.Id == weekly[1]).Status));
        // Confirming the moved visit leaves only the 10:30 visit unconfirmed.
        Assert.Equal(1, (await s.GetTodaySummaryAsync()).UnconfirmedCount);

        var block = await s.AddScheduleBlockAsync("Van MOT", Monday.AddDays(2).AddHours(9), 120, Zone, "Unavailable");
        Assert.Equal("Van MOT", (await s.QueryBlocksAsync(Weeks(1))).Single(x => x.Id == block).Title);
    }

    [Fact]
    public async Task CancelledSlotIsOfferedToTheWaitingListInTurn()
    {
        using var office = await new Office().OpenAsync();
        var s = office.Scheduling;
        office.Clock.UtcNow = new DateTimeOffset(2026, 6, 10, 9, 0, 0, TimeSpan.Zero);
        var ada = await office.Customers.CreateAsync(new CustomerDraft(AccountKind.Individual, "Ada Lovelace", null, "Ada", "Lovelace", "ada@example.com"));
        var bob = await office.Customers.CreateAsync(new CustomerDraft(AccountKind.Individual, "Bob Builder", null, "Bob", "Builder", "bob@example.com"));
        var cy = await office.Customers.CreateAsync(new CustomerDraft(AccountKind.Individual, "Cy Twombly", null, "Cy", "Twombly", "cy@example.com"));
        // The rule repeats every two weeks with two occurrences: visits[0] on the Monday and
        // visits[1] two weeks later.
        var visits = await s.CreateAppointmentAsync(Visit(ada, Monday.AddHours(10), recurrence: new RecurrenceRule(RecurrenceKind.EveryNWeeks, 2, 2)));

        // visits[1] is cancelled while the waiting list is empty, so starting an offer sequence
        // for its slot fails.
        var empty = await s.CancelAppointmentAsync(visits[1], "Away", CancelledBy.Customer);
        Assert.Equal("NO_ELIGIBLE_WAITLIST_CUSTOMERS", (await Assert.ThrowsAsync<InvalidOperationException>(() => s.StartOfferSequenceAsync(empty.Id, TimeSpan.FromHours(1)))).Message);

        var slot = await s.CancelAppointmentAsync(visits[0], "Customer is unwell", CancelledBy.Customer);
        Assert.True(slot.IsOpen);
        Assert.Equal(AppointmentStatus.Cancelled, (await s.QueryDiaryAsync(Weeks(1))).Single(x => x.Id == visits[0]).Status);
        // `bob` asks for 60 minutes at priority 2 and `cy` for 45 minutes at priority 1. Both fit
        // the 60-minute slot, and the match lists `bob` first.
        var bobEntry = await s.AddWaitingListAsync(new WaitingListDraft(bob, "Boiler service", 60, true, Priority: 2));
        var cyEntry = await s.AddWaitingListAsync(new WaitingListDraft(cy, "Boiler service", 45, true, Priority: 1));
        Assert.Equal([bobEntry, cyEntry], (await s.MatchWaitingListAsync(slot.Id)).Select(x => x.EntryId));

        // The first offer goes to the head of the match list and runs for one hour.
        var first = await s.StartOfferSequenceAsync(slot.Id, TimeSpan.FromHours(1));
        Assert.Equal(bob, (await s.GetActiveOfferAsync(slot.Id))!.CustomerId);
        // Declining passes the slot to the next matched entry with a fresh one-hour window.
        await s.DeclineOfferAsync(first, TimeSpan.FromHours(1));
        var second = (await s.GetActiveOfferAsync(slot.Id))!;
        Assert.Equal(cy, second.CustomerId);
        // Accepting books `cy` into the slot, closes the slot and completes that waiting-list
        // entry. `bob`'s entry stays active.
        var booked = await s.AcceptOfferAsync(second.Id);
        Assert.True(booked.Accepted);
        Assert.Equal(cy, (await s.QueryDiaryAsync(Weeks(1))).Single(x => x.Id == booked.AppointmentId).CustomerId);
        Assert.DoesNotContain(await s.QueryOpenSlotsAsync(), x => x.Id == slot.Id);
        var waiting = await s.QueryWaitingListAsync();
        Assert.Equal((WaitingListState.Active, WaitingListState.Completed), (waiting.Single(x => x.Id == bobEntry).State, waiting.Single(x => x.Id == cyEntry).State));
        // A declined offer cannot be accepted later; the call reports false instead of throwing.
        Assert.False((await s.AcceptOfferAsync(first)).Accepted);

        // `bob`'s entry is still active, so the earlier empty slot now has someone to offer it to.
        var offer = await s.StartOfferSequenceAsync(empty.Id, TimeSpan.FromHours(1));
        // Two hours later is past the one-hour window. The expiry pass clears the active offer,
        // and the expired offer cannot be accepted.
        office.Clock.UtcNow = office.Clock.UtcNow.AddHours(2);
        await s.ExpireDueOffersAsync(office.Clock.UtcNow, TimeSpan.FromHours(1));
        Assert.Null(await s.GetActiveOfferAsync(empty.Id));
        Assert.False((await s.AcceptOfferAsync(offer)).Accepted);

        // This books a visit the next day, and the intent list below is expected to include a
        // reminder for it.
        var reminder = (await s.CreateAppointmentAsync(Visit(bob, new DateTime(2026, 6, 11, 11, 0, 0)))).Single();
        // The result is unused; the call just comes before the ready-intent query.
        await s.GetSchedulingAttentionAsync();
        var intents = await s.GetReadyIntentsAsync();
        Assert.Contains(intents, x => x.Kind == CommunicationIntentKind.AppointmentReminder && x.AppointmentId == reminder);
        Assert.Contains(intents, x => x.Kind == CommunicationIntentKind.WaitlistSlotOffer && x.OfferId == first);
        Assert.Contains(intents, x => x.Kind == CommunicationIntentKind.AppointmentCancelled && x.AppointmentId == visits[0]);

        // Processing the due intents leaves none ready and prepares outgoing messages. These
        // include the reminder addressed to `bob`'s email with his name in the body.
        await office.Communications.ProcessDueAsync();
        Assert.Empty(await s.GetReadyIntentsAsync());
        var prepared = await office.Communications.QueryOutgoingAsync();
        Assert.Contains(prepared, x => x.AppointmentId == reminder && x.Type == CommunicationType.AppointmentReminder && x.To == "bob@example.com" && x.Body.Contains("Bob Builder"));
    }
}
