using System.Security.Cryptography;
using NorvoVan.Core;
using NorvoVan.Infrastructure;

namespace NorvoVan.Tests;

/// <summary>Stands in for the DPAPI-held workspace key, which only Windows has.</summary>
public sealed class TestKeys : IWorkspaceKeyProvider
{
    /// <summary>
    /// Each instance gets a fresh random 32-byte key, so a second instance holds a different key;
    /// the wrong-key test relies on this.
    /// </summary>
    private byte[] key = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// Returns a copy so callers cannot change the held key through the returned array.
    /// </summary>
    public Task<byte[]> GetOrCreateAsync(CancellationToken cancellationToken = default) => Task.FromResult(key.ToArray());
    public Task StoreAsync(ReadOnlyMemory<byte> value, CancellationToken cancellationToken = default) { key = value.ToArray(); return Task.CompletedTask; }
}

/// <summary>Stands in for the DPAPI-held secret store, which only Windows has.</summary>
public sealed class TestSecrets : ISecretStore
{
    /// <summary>
    /// Exposed so tests can inspect or seed the stored secrets directly.
    /// </summary>
    public Dictionary<string, string> Values { get; } = new();
    public Task StoreAsync(string key, string value, CancellationToken cancellationToken = default) { Values[key] = value; return Task.CompletedTask; }
    /// <summary>
    /// A missing key gives null rather than an exception.
    /// </summary>
    public Task<string?> RetrieveAsync(string key, CancellationToken cancellationToken = default) => Task.FromResult(Values.GetValueOrDefault(key));
    public Task DeleteAsync(string key, CancellationToken cancellationToken = default) { Values.Remove(key); return Task.CompletedTask; }
    public Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default) => Task.FromResult(Values.ContainsKey(key));
}

public sealed class TestClock : IClock
{
    public DateTimeOffset UtcNow { get; set; } = new(2026, 6, 10, 9, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Converts using the machine's local zone, so local dates depend on where the tests run.
    /// </summary>
    public DateTimeOffset LocalNow => UtcNow.ToLocalTime();
}

/// <summary>A throw-away workspace folder, wired the way App.xaml.cs wires the services.</summary>
public class Workspace : IDisposable
{
    public Workspace(string? root = null)
    {
        // A new GUID in the folder name keeps workspaces created side by side apart.
        Paths = LocalPaths.Under(root ?? Path.Combine(Path.GetTempPath(), "NorvoVan.devdata-" + Guid.NewGuid().ToString("N")));
        Paths.EnsureDirectories();
        // Keys and Clock are set by their property initializers before this body runs, so both are
        // ready to pass in.
        Database = new EncryptedDatabaseEngine(Paths, Keys, Clock);
        Repository = new SqliteOfficeRepository(Paths, Clock, new NullPerformanceRecorder(), Keys);
    }

    public LocalPaths Paths { get; }
    public TestKeys Keys { get; } = new();
    public TestClock Clock { get; } = new();
    public EncryptedDatabaseEngine Database { get; }
    public SqliteOfficeRepository Repository { get; }

    /// <summary>
    /// Initializes the repository and then returns the workspace itself, so a caller can construct
    /// and open in one expression.
    /// </summary>
    public async Task<Workspace> OpenAsync() { await Repository.InitializeAsync(); return this; }

    public void Dispose()
    {
        // Clearing the pooled SQLite connections releases their file handles so the folder can be
        // deleted. An IOException from the delete is ignored.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Paths.Root, true); } catch (IOException) { }
    }
}

/// <summary>Every service of the workspace, constructed as App.xaml.cs registers them (without the development switches).</summary>
public sealed class Office : Workspace
{
    public Office()
    {
        Attachments = new EncryptedAttachmentService(Paths, Keys);
        Security = new SecurityStatusService(Paths, Keys, Clock);
        Customers = new CustomerService(Paths, Keys, Clock);
        Scheduling = new SchedulingService(Paths, Keys, Clock);
        Financial = new FinancialService(Database, Attachments, Clock, Keys);
        Money = new MoneyService(Database, Attachments, Clock, Keys);
        // Secrets and Scheduling are already set, so the communication service gets the same
        // instances the tests use.
        Communications = new CommunicationService(Database, Secrets, new MailKitEmailTransport(), Clock, Keys, Attachments, Scheduling, Paths, true);
        State = new MainBrainStateStore(Database, Clock);
        Licence = new SignedLicenceService(Paths, Secrets, new UnavailableLicenceApi(), new EntitlementVerifier(new Dictionary<string, byte[]>()), Clock);
        Addons = new AddonManager(Database, Clock, Licence, Array.Empty<IFirstPartyAddon>(), Keys);
        // Built last because it takes every other service.
        Brain = new MainBrain(Repository, Clock, new NullPerformanceRecorder(), Security, Customers, Scheduling, Financial, Money, Communications, State, Addons);
    }

    public TestSecrets Secrets { get; } = new();
    public EncryptedAttachmentService Attachments { get; }
    public SecurityStatusService Security { get; }
    public CustomerService Customers { get; }
    public SchedulingService Scheduling { get; }
    public FinancialService Financial { get; }
    public MoneyService Money { get; }
    public CommunicationService Communications { get; }
    public MainBrainStateStore State { get; }
    public SignedLicenceService Licence { get; }
    public AddonManager Addons { get; }
    public MainBrain Brain { get; }

    /// <summary>
    /// Hides the base method so callers get an Office back, and initializes the add-on manager
    /// after the repository.
    /// </summary>
    public new async Task<Office> OpenAsync() { await base.OpenAsync(); await Addons.InitializeAsync(); return this; }
}
