/*
 * Runs the workspace lifecycle through one opened Office per test. First-run setup goes through
 * the Repository, and the results are read back through the Repository and the Brain's dashboard
 * projection. Both tests start from the Setup helper, so they share the same profile, VAT and
 * department choices. The second test assigns the Office clock directly to move time past a
 * snooze.
 */
using NorvoVan.Core;
using Xunit;

namespace NorvoVan.Tests;

public class WorkspaceTests
{
    /// <summary>
    /// Builds the setup request both tests start from. The name parameter defaults to the value the
    /// first test asserts. MoneyRecords starts off so the second test can show it turned on, and
    /// MainBrain is absent from the dictionary.
    /// </summary>
    static SetupRequest Setup(string name = "Brightwater Plumbing Ltd") => new(
        BusinessProfile.Create(name, "Brightwater", BusinessStructure.LimitedCompany, BusinessStyle.TradeFieldService),
        new VatSettings(true, "GB123456789"),
        new Dictionary<string, bool> { [DepartmentIds.CustomersLeads] = true, [DepartmentIds.QuotesInvoices] = true, [DepartmentIds.MoneyRecords] = false });

    [Fact]
    public async Task FirstRunSetupThenTheDashboardGreetsTheBusiness()
    {
        using var office = await new Office().OpenAsync();
        Assert.False((await office.Repository.GetWorkspaceAsync()).SetupCompleted);

        await office.Repository.CompleteSetupAsync(Setup());

        var workspace = await office.Repository.GetWorkspaceAsync();
        Assert.True(workspace.SetupCompleted);
        Assert.Equal(("Brightwater Plumbing Ltd", BusinessStructure.LimitedCompany, BusinessStyle.TradeFieldService), (workspace.Profile!.BusinessName, workspace.Profile.Structure, workspace.Profile.Style));
        Assert.Equal("GB123456789", workspace.Vat!.VatNumber);
        // MainBrain is not in the Setup dictionary, yet the workspace reports it enabled after
        // setup.
        Assert.True(workspace.Departments[DepartmentIds.CustomersLeads] && workspace.Departments[DepartmentIds.MainBrain] && !workspace.Departments[DepartmentIds.MoneyRecords]);

        var customer = await office.Customers.CreateAsync(new CustomerDraft(AccountKind.Individual, "Ada Lovelace", null, "Ada", "Lovelace", "ada@example.com"));
        // A follow-up set to today's local date counts as due, which yields the follow-up card
        // below with this customer's id as EntityId.
        await office.Customers.SetFollowUpAsync(customer, DateOnly.FromDateTime(office.Clock.LocalNow.Date));

        var dashboard = await office.Brain.ProjectDashboardAsync();
        Assert.Equal("Brightwater Plumbing Ltd", dashboard.BusinessName);
        Assert.Contains(dashboard.NeedsYou, x => x.Title == "Recovery Key needs attention");
        Assert.Contains(dashboard.NeedsYou, x => x.Title == "Customer follow-up is due" && x.EntityId == customer);
        Assert.Equal(OfficeAutomationLevel.AskMeFirst, dashboard.AutomationLevel);

        // Once this security configuration is saved, the Recovery Key card drops out of the next
        // projection.
        await office.Security.SaveConfigurationAsync(true, null, false, 7);
        Assert.DoesNotContain((await office.Brain.ProjectDashboardAsync()).NeedsYou, x => x.Title == "Recovery Key needs attention");
    }

    [Fact]
    public async Task SnoozesAutomationAndSettingsChangeWhatOfficeShows()
    {
        using var office = await new Office().OpenAsync();
        await office.Repository.CompleteSetupAsync(Setup());
        var card = (await office.Brain.ProjectDashboardAsync()).NeedsYou.Single(x => x.Title == "Recovery Key needs attention");

        // Snoozing to one day ahead hides the card, which is matched by LogicalKey because each
        // projection builds new card instances.
        await office.Brain.SnoozeAsync(card, office.Clock.UtcNow.AddDays(1));
        Assert.DoesNotContain((await office.Brain.ProjectDashboardAsync()).NeedsYou, x => x.LogicalKey == card.LogicalKey);
        // Moving the clock one minute past the snooze end brings the card back, so the snooze
        // expires against UtcNow.
        office.Clock.UtcNow = office.Clock.UtcNow.AddDays(1).AddMinutes(1);
        Assert.Contains((await office.Brain.ProjectDashboardAsync()).NeedsYou, x => x.LogicalKey == card.LogicalKey);

        // Each enum value must round-trip through SetAutomationLevelAsync into the projected
        // dashboard.
        foreach (var level in Enum.GetValues<OfficeAutomationLevel>())
        {
            await office.Brain.SetAutomationLevelAsync(level);
            Assert.Equal(level, (await office.Brain.ProjectDashboardAsync()).AutomationLevel);
        }

        await office.Repository.UpdateBusinessProfileAsync(new BusinessProfile("Brightwater Heating", null, BusinessStructure.SoleTrader, BusinessStyle.AppointmentBased));
        await office.Repository.UpdateVatAsync(new VatSettings(false, null));
        await office.Repository.SetDepartmentEnabledAsync(DepartmentIds.MoneyRecords, true);
        await office.Repository.SetDepartmentEnabledAsync(DepartmentIds.QuotesInvoices, false);
        var workspace = await office.Repository.GetWorkspaceAsync();
        Assert.Equal(("Brightwater Heating", false), (workspace.Profile!.BusinessName, workspace.Vat!.IsRegistered));
        var departments = (await office.Brain.GetDepartmentsAsync()).ToDictionary(x => x.DepartmentId, x => x.IsEnabled);
        Assert.True(departments[DepartmentIds.MoneyRecords] && !departments[DepartmentIds.QuotesInvoices]);
        Assert.Equal("Brightwater Heating", (await office.Brain.ProjectDashboardAsync()).BusinessName);
        // MainBrain cannot be switched off, and the Repository rejects the attempt with
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => office.Repository.SetDepartmentEnabledAsync(DepartmentIds.MainBrain, false));
    }
}
