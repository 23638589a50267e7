/*
 * Build the office dashboard by gathering attention items from every enabled department and from
 * each optional provider that was supplied. Items are normalized to a stable key and Id,
 * duplicates are removed, the list is capped, and snoozed keys are filtered out using the state
 * store. The resulting items are split by category into a DashboardProjection with a time-of-day
 * greeting. Every optional dependency may be null, and each null one is skipped or replaced with a
 * default. Snoozing reuses the same normalization, so a snoozed item's key matches the key that
 * the dashboard later filters on.
 */
namespace NorvoVan.Core;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Every dependency after performance is nullable, and null means that source adds nothing to the
/// dashboard.
/// </summary>
public sealed class MainBrain(
    IOfficeRepository repository,
    IClock clock,
    IPerformanceRecorder performance,
    ISecurityStatusProvider? security,
    ICustomerAttentionProvider? customers,
    ISchedulingAttentionProvider? scheduling,
    IFinancialAttentionProvider? financial,
    IMoneyAttentionProvider? money,
    ICommunicationAttentionProvider? communications,
    IMainBrainStateStore? state,
    IAddonAttentionProvider? addons)
{
    /// <summary>
    /// Each shorter constructor fills the missing trailing dependencies with null by chaining into
    /// a longer overload.
    /// </summary>
    public MainBrain(IOfficeRepository repository, IClock clock, IPerformanceRecorder performance)
        : this(repository, clock, performance, null, null)
    {
    }

    public MainBrain(IOfficeRepository repository, IClock clock, IPerformanceRecorder performance,
        ISecurityStatusProvider? security)
        : this(repository, clock, performance, security, null)
    {
    }

    public MainBrain(IOfficeRepository repository, IClock clock, IPerformanceRecorder performance,
        ISecurityStatusProvider? security, ICustomerAttentionProvider? customers)
        : this(repository, clock, performance, security, customers, null)
    {
    }

    public MainBrain(IOfficeRepository repository, IClock clock, IPerformanceRecorder performance,
        ISecurityStatusProvider? security, ICustomerAttentionProvider? customers,
        ISchedulingAttentionProvider? scheduling)
        : this(repository, clock, performance, security, customers, scheduling, null)
    {
    }

    public MainBrain(IOfficeRepository repository, IClock clock, IPerformanceRecorder performance,
        ISecurityStatusProvider? security, ICustomerAttentionProvider? customers,
        ISchedulingAttentionProvider? scheduling, IFinancialAttentionProvider? financial)
        : this(repository, clock, performance, security, customers, scheduling, financial, null)
    {
    }

    public MainBrain(IOfficeRepository repository, IClock clock, IPerformanceRecorder performance,
        ISecurityStatusProvider? security, ICustomerAttentionProvider? customers,
        ISchedulingAttentionProvider? scheduling, IFinancialAttentionProvider? financial,
        IMoneyAttentionProvider? money)
        : this(repository, clock, performance, security, customers, scheduling, financial, money,
            null, null)
    {
    }

    public MainBrain(IOfficeRepository repository, IClock clock, IPerformanceRecorder performance,
        ISecurityStatusProvider? security, ICustomerAttentionProvider? customers,
        ISchedulingAttentionProvider? scheduling, IFinancialAttentionProvider? financial,
        IMoneyAttentionProvider? money, ICommunicationAttentionProvider? communications,
        IMainBrainStateStore? state = null)
        : this(repository, clock, performance, security, customers, scheduling, financial, money,
            communications, state, null)
    {
    }

    /// <summary>
    /// Each catalog department is paired with its workspace entry by Id, and the entry is null when
    /// the workspace has none for it.
    /// </summary>
    public async Task<IReadOnlyList<IDepartmentHead>> GetDepartmentsAsync(CancellationToken cancellationToken = default)
    {
        var workspace = await repository.GetWorkspaceAsync(cancellationToken);
        return DepartmentCatalog.All.Select(d => (IDepartmentHead)new DepartmentHead(
            d,
            workspace.Departments.GetValueOrDefault(d.Id))).ToList();
    }

    public async Task<DashboardProjection> ProjectDashboardAsync(CancellationToken cancellationToken = default)
    {
        using var timer = performance.Measure("main_brain_dashboard_projection");
        var workspace = await repository.GetWorkspaceAsync(cancellationToken);
        var departments = await GetDepartmentsAsync(cancellationToken);

        var attention = new List<AttentionItem>();
        // Disabled departments contribute no attention items.
        foreach (var department in departments.Where(x => x.IsEnabled))
        {
            attention.AddRange(await department.GetAttentionItemsAsync(cancellationToken));
        }

        if (security is not null)
        {
            var status = await security.GetStatusAsync(cancellationToken);
            if (!status.RecoveryKeySaved)
            {
                // Security items get a random Guid here, but Normalize later replaces it with a
                // hash of the item's key.
                attention.Add(new AttentionItem(
                    Guid.NewGuid(),
                    AttentionCategory.NeedsYou,
                    "Recovery Key needs attention",
                    "No Recovery Key has been saved.",
                    "safety-compliance"));
            }

            if (status.WorkspaceHealth is WorkspaceHealth.RecoveryRequired or WorkspaceHealth.Corrupt)
            {
                attention.Add(new AttentionItem(
                    Guid.NewGuid(),
                    AttentionCategory.NeedsYou,
                    "Workspace recovery required",
                    "Office detected a storage integrity problem. Use Security & Backup before continuing.",
                    "safety-compliance"));
            }
        }

        if (customers is not null)
            attention.AddRange(await customers.GetAttentionAsync(cancellationToken));
        if (scheduling is not null)
            attention.AddRange(await scheduling.GetSchedulingAttentionAsync(cancellationToken));
        if (financial is not null)
            attention.AddRange(await financial.GetFinancialAttentionAsync(cancellationToken));
        if (money is not null)
            attention.AddRange(await money.GetMoneyAttentionAsync(cancellationToken));
        if (communications is not null)
            attention.AddRange(await communications.GetCommunicationAttentionAsync(cancellationToken));
        if (addons is not null)
            attention.AddRange(await addons.GetAddonAttentionAsync(cancellationToken));
        // Duplicates sharing a LogicalKey collapse to the first one added, so department items win
        // over provider items. The 200 cap applies before snooze filtering, so fewer than 200
        // items may be shown.
        attention = attention.Select(Normalize)
            .GroupBy(x => x.LogicalKey!, StringComparer.Ordinal).Select(x => x.First()).Take(200).ToList();
        if (state is not null)
        {
            var snoozes = await state.GetActiveSnoozesAsync(clock.UtcNow, cancellationToken);
            attention = attention.Where(x => x.LogicalKey is null || !snoozes.ContainsKey(x.LogicalKey)).ToList();
        }

        // Uses local time: hour 11 gives "Good morning", 12 gives "Good afternoon", and 18 gives
        // "Good evening".
        var hour = clock.LocalNow.Hour;
        var greeting = hour < 12 ? "Good morning" : hour < 18 ? "Good afternoon" : "Good evening";

        // Items are partitioned by Category into the NeedsYou, OfficeCanHandle and Information
        // lists.
        return new DashboardProjection(
            greeting,
            workspace.Profile?.BusinessName ?? "Your business",
            attention.Where(x => x.Category == AttentionCategory.NeedsYou).ToList(),
            attention.Where(x => x.Category == AttentionCategory.OfficeCanHandle).ToList(),
            "Your selected departments are ready for setup.",
            scheduling is null ? null : await scheduling.GetTodaySummaryAsync(cancellationToken),
            attention.Where(x => x.Category == AttentionCategory.Information).ToList(),
            state is null ? OfficeAutomationLevel.AskMeFirst : await state.GetAutomationLevelAsync(cancellationToken));
    }

    /// <summary>
    /// Normalizing first makes the snoozed key equal the key ProjectDashboardAsync compares
    /// against; without a state store, nothing is stored.
    /// </summary>
    public Task SnoozeAsync(AttentionItem item, DateTimeOffset until, CancellationToken ct = default) =>
        state?.SnoozeAsync(Normalize(item).LogicalKey!, until, ct) ?? Task.CompletedTask;

    public Task<OfficeAutomationLevel> GetAutomationLevelAsync(CancellationToken ct = default) =>
        state?.GetAutomationLevelAsync(ct) ?? Task.FromResult(OfficeAutomationLevel.AskMeFirst);

    public Task SetAutomationLevelAsync(OfficeAutomationLevel level, CancellationToken ct = default) =>
        state?.SetAutomationLevelAsync(level, ct) ?? Task.CompletedTask;

    /// <summary>
    /// A missing LogicalKey is built as department:category:title, e.g.
    /// "safety-compliance:NeedsYou:Recovery Key needs attention". The first 16 bytes of its SHA-256
    /// become the Id, so the same item gets the same Id on every projection. ActionLabel defaults
    /// to "Review".
    /// </summary>
    private static AttentionItem Normalize(AttentionItem item)
    {
        var key = item.LogicalKey ?? $"{item.SourceDepartmentId}:{item.Category}:{item.Title}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        return item with { Id = new Guid(hash[..16]), LogicalKey = key, ActionLabel = item.ActionLabel ?? "Review" };
    }
}

/// <summary>
/// Information is nullable, but ProjectDashboardAsync always fills it with a list.
/// </summary>
public sealed record DashboardProjection(
    string Greeting,
    string BusinessName,
    IReadOnlyList<AttentionItem> NeedsYou,
    IReadOnlyList<AttentionItem> OfficeCanHandle,
    string Summary,
    TodayScheduleSummary? Today,
    IReadOnlyList<AttentionItem>? Information,
    OfficeAutomationLevel AutomationLevel);
