/*
 * Starts the desktop application for one business workspace. It resolves the data directories and
 * takes a single-instance guard on them, then picks the licensing and update sources from
 * command-line flags and environment variables. It registers every service as a singleton and
 * builds the container. The repository, add-on manager and shell view model are then initialised
 * in that order, the main window is shown, a pending upgrade is finalised and an automatic backup
 * is started in the background. The container and guard live in fields so OnExit can release them,
 * and any startup exception shows a message and exits with code 1.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NorvoVan.Core;
using NorvoVan.Infrastructure;

namespace NorvoVan.App;

public partial class App : Application
{
    /// <summary>
    /// Stays null when startup stops before the container is built, which is why OnExit disposes it
    /// with a null-conditional call.
    /// </summary>
    private ServiceProvider? _services;
    /// <summary>
    /// Held for the whole process lifetime so that a second process on the same workspace root
    /// cannot acquire it.
    /// </summary>
    private WorkspaceInstanceGuard? _instanceGuard;

    /// <summary>
    /// This is async void because it overrides the framework hook and nothing awaits it, so the
    /// surrounding try block is what catches failures after each await.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("en-GB");
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("en-GB");
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage("en-GB")));
        // A UI-thread exception is shown as a warning and marked handled, so the application keeps
        // running instead of terminating.
        DispatcherUnhandledException += (_, failure) => { MessageBox.Show(failure.Exception.Message, "NorvoVan", MessageBoxButton.OK, MessageBoxImage.Warning); failure.Handled = true; };
        try
        {
            var paths = ResolvePaths(e.Args);
            // TryAcquire returns null when another process holds this root. The check comes before
            // directory creation and cleanup, so a second instance changes nothing on disk.
            _instanceGuard = WorkspaceInstanceGuard.TryAcquire(paths.Root);
            if (_instanceGuard is null)
            {
                MessageBox.Show("NorvoVan is already open for this business workspace.", "Already open", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }
            paths.EnsureDirectories();
            // Stale prepared attachments (judged against the current UTC time) and known backup
            // staging are cleaned before any service object exists.
            CommunicationService.CleanupStalePreparedAttachments(paths, DateTimeOffset.UtcNow);
            bool developmentAddons = e.Args.Contains("--development-addons", StringComparer.OrdinalIgnoreCase);
            // Development licensing and development updates each need both the flag and a data
            // root containing ".devdata". The flag alone on an ordinary workspace is ignored.
            bool developmentLicensing = e.Args.Contains("--development-licensing", StringComparer.OrdinalIgnoreCase) && paths.Root.Contains(".devdata", StringComparison.OrdinalIgnoreCase);
            bool developmentUpdates = e.Args.Contains("--development-updates", StringComparer.OrdinalIgnoreCase) && paths.Root.Contains(".devdata", StringComparison.OrdinalIgnoreCase);
            BackupService.CleanupKnownStaging(paths);
            var services = new ServiceCollection();
            ILicenceApi licenceApi;
            IReadOnlyDictionary<string,byte[]> trustedLicenceKeys;
            var licenceApiUri = Environment.GetEnvironmentVariable("WELTALIA_LICENCE_API_URL");
            var licencePublicKeyPath = Environment.GetEnvironmentVariable("WELTALIA_LICENCE_PUBLIC_KEY_PATH");
            var licenceKeyId = Environment.GetEnvironmentVariable("WELTALIA_LICENCE_KEY_ID");
            // Licensing is chosen in this order. First the development fixture. Next an HTTP
            // licence API, when the URL is absolute and either loopback or HTTPS, the key file
            // exists and a key id resolves. Otherwise an unavailable API with no trusted keys is
            // used.
            if (developmentLicensing)
            {
                var server = DevelopmentLicensingFixture.Create(paths);
                licenceApi = server; trustedLicenceKeys = new Dictionary<string,byte[]>{{"phase11-development",server.PublicKey}};
            }
            else if (Uri.TryCreate(licenceApiUri,UriKind.Absolute,out var configuredLicenceApi)
                && (configuredLicenceApi.IsLoopback || configuredLicenceApi.Scheme==Uri.UriSchemeHttps)
                && !string.IsNullOrWhiteSpace(licencePublicKeyPath)
                && File.Exists(licencePublicKeyPath)
                && TryResolveCommercialKeyId(configuredLicenceApi,licenceKeyId,out  var commercialKeyId))
            {
                // The trusted key map pairs the resolved key id with the raw bytes of the public
                // key file.
                licenceApi = new HttpLicenceApi(new HttpClient{BaseAddress=configuredLicenceApi});
                trustedLicenceKeys = new Dictionary<string,byte[]>{{commercialKeyId,File.ReadAllBytes(licencePublicKeyPath)}};
            }
            else
            {
                licenceApi = new UnavailableLicenceApi();
                trustedLicenceKeys = new Dictionary<string,byte[]>();
            }
            ReleaseChannel updateChannel = developmentUpdates ? ReleaseChannel.DevelopmentInternal : ReleaseChannel.Stable; IUpdateFeed updateFeed; ReleaseManifestVerifier updateVerifier;
            // Keeps everything after the first '=' of the first matching argument, so
            // "--private-update-feed=D:\feed=x" yields "D:\feed=x".
            var privateUpdateFeedDirectory = e.Args.FirstOrDefault(x=>x.StartsWith("--private-update-feed=", StringComparison.OrdinalIgnoreCase))?.Split('=',2)[1];
            // Updates are chosen in this order: the development fixture, then a private file feed
            // under a .devdata root, then an HTTPS manifest from environment variables. Otherwise
            // an empty local feed with a verifier that trusts no keys is used.
            if (developmentUpdates) (updateFeed,updateVerifier)=DevelopmentUpdateFixture.Create(paths);
            else if (!string.IsNullOrWhiteSpace(privateUpdateFeedDirectory) && paths.Root.Contains(".devdata",StringComparison.OrdinalIgnoreCase))
            {
                updateChannel=ReleaseChannel.PrivateTest; var keyPath=Path.Combine(privateUpdateFeedDirectory,"release.spki");
                // A missing release.spki ends startup with exit code 1 instead of falling back.
                // Because this returns before the container is built, _services stays null.
                if(!File.Exists(keyPath)){MessageBox.Show("The private update signing key is missing.","Update configuration",MessageBoxButton.OK,MessageBoxImage.Error); Shutdown(1); return;}
                updateFeed=new PrivateFileUpdateFeed(privateUpdateFeedDirectory); updateVerifier=new ReleaseManifestVerifier(new Dictionary<string,byte[]>{{"private-test",File.ReadAllBytes(keyPath)}});
            }
            else
            {
                var releaseManifestUri=Environment.GetEnvironmentVariable("WELTALIA_RELEASE_MANIFEST_URL");
                var releasePublicKeyPath=Environment.GetEnvironmentVariable("WELTALIA_RELEASE_PUBLIC_KEY_PATH");
                var releaseKeyId=Environment.GetEnvironmentVariable("WELTALIA_RELEASE_KEY_ID");
                // Unlike the licence API, the manifest URL must be HTTPS and must not be loopback,
                // and the key id must be supplied rather than derived.
                if(Uri.TryCreate(releaseManifestUri,UriKind.Absolute,out var feedUri)&&feedUri.Scheme==Uri.UriSchemeHttps&&!feedUri.IsLoopback&&!string.IsNullOrWhiteSpace(releasePublicKeyPath)&&File.Exists(releasePublicKeyPath)&&!string.IsNullOrWhiteSpace(releaseKeyId))
                {
                    updateFeed=new HttpsUpdateFeed(new HttpClient(),feedUri);updateVerifier=new ReleaseManifestVerifier(new Dictionary<string,byte[]>{{releaseKeyId,File.ReadAllBytes(releasePublicKeyPath)}});
                }
                else {updateFeed=new LocalDevelopmentUpdateFeed(Array.Empty<SignedReleaseManifest>(),new Dictionary<string,byte[]>());updateVerifier=new ReleaseManifestVerifier(new Dictionary<string,byte[]>());}
            }
            DirectoryHardener.HardenForCurrentUser(paths.Root);
            // Every registration is a singleton. Interface registrations forward through
            // factories, so, for example, ICustomerService and ICustomerAttentionProvider resolve
            // to the same CustomerService. CommunicationService and UpdateService are built by
            // explicit factories. UpdateService captures the local feed, verifier and channel
            // chosen above.
            services.AddSingleton(paths)
                .AddSingleton<IClock, SystemClock>().AddSingleton<IWorkspaceKeyProvider, WindowsWorkspaceKeyProvider>().AddSingleton<ISecretStore, WindowsSecretStore>().AddSingleton<IPerformanceRecorder,DevelopmentPerformanceRecorder>().AddSingleton<EncryptedDatabaseEngine>()
                .AddSingleton<IOfficeRepository, SqliteOfficeRepository>().AddSingleton<SecurityStatusService>().AddSingleton<ISecurityStatusProvider>(x=>x.GetRequiredService<SecurityStatusService>()).AddSingleton<RecoveryKeyService>()
                .AddSingleton<BackupService>().AddSingleton<IEncryptedAttachmentService, EncryptedAttachmentService>().AddSingleton<CustomerService>().AddSingleton<ICustomerService>(x=>x.GetRequiredService<CustomerService>()).AddSingleton<ICustomerAttentionProvider>(x=>x.GetRequiredService<CustomerService>()).AddSingleton<CustomerImportService>().AddSingleton<SmartImportService>().AddSingleton<BusinessImportService>().AddSingleton<SchedulingService>().AddSingleton<ISchedulingService>(x=>x.GetRequiredService<SchedulingService>()).AddSingleton<ISchedulingAttentionProvider>(x=>x.GetRequiredService<SchedulingService>()).AddSingleton<FinancialService>().AddSingleton<IFinancialService>(x=>x.GetRequiredService<FinancialService>()).AddSingleton<IFinancialAttentionProvider>(x=>x.GetRequiredService<FinancialService>()).AddSingleton<MoneyService>().AddSingleton<IMoneyService>(x=>x.GetRequiredService<MoneyService>()).AddSingleton<IMoneyAttentionProvider>(x=>x.GetRequiredService<MoneyService>()).AddSingleton<ReportingService>().AddSingleton<IReportingService>(x=>x.GetRequiredService<ReportingService>())
                .AddSingleton<CommunicationService>(x=>new CommunicationService(x.GetRequiredService<EncryptedDatabaseEngine>(),x.GetRequiredService<ISecretStore>(),x.GetRequiredService<IEmailTransport>(),x.GetRequiredService<IClock>(),x.GetRequiredService<IWorkspaceKeyProvider>(),x.GetRequiredService<IEncryptedAttachmentService>(),x.GetRequiredService<ISchedulingService>(),x.GetRequiredService<LocalPaths>(),true)).AddSingleton<ICommunicationService>(x=>x.GetRequiredService<CommunicationService>()).AddSingleton<ICommunicationAttentionProvider>(x=>x.GetRequiredService<CommunicationService>()).AddSingleton<IEmailTransport,MailKitEmailTransport>()
                .AddSingleton<IMainBrainStateStore, MainBrainStateStore>()
                .AddSingleton<ILicenceApi>(licenceApi).AddSingleton<ILicenceApi>(licenceApi)
                .AddSingleton(new EntitlementVerifier(trustedLicenceKeys)).AddSingleton<SignedLicenceService>().AddSingleton<ILicenceService>(x=>x.GetRequiredService<SignedLicenceService>())
                .AddSingleton(updateFeed).AddSingleton(updateVerifier).AddSingleton<IUpdateService>(x=>new UpdateService(paths,updateFeed,updateVerifier,x.GetRequiredService<ILicenceService>(),x.GetRequiredService<BackupService>(),x.GetRequiredService<RecoveryKeyService>(),x.GetRequiredService<IWorkspaceKeyProvider>(),x.GetRequiredService<IClock>(),updateChannel))
                .AddSingleton<IAccountantPackService, AccountantPackService>()
                .AddSingleton<IReceiptOcrEngine, WindowsReceiptOcrEngine>();
            // The test add-on is registered only with the development flag; otherwise the list is
            // empty.
            IReadOnlyList<IFirstPartyAddon> addons = developmentAddons ? [new DevelopmentTestAddon()] : Array.Empty<IFirstPartyAddon>();
            services.AddSingleton(addons);
            // Add-on entitlements are answered by the licence service, and add-on attention comes
            // from the same AddonManager instance.
            services.AddSingleton<AddonManager>().AddSingleton<IAddonManager>(x=>x.GetRequiredService<AddonManager>()).AddSingleton<IAddonEntitlementProvider>(x=>x.GetRequiredService<ILicenceService>()).AddSingleton<IAddonAttentionProvider>(x=>x.GetRequiredService<AddonManager>());
            services.AddSingleton<MainBrain>().AddSingleton<ShellViewModel>().AddSingleton<MainWindow>();
            // Information-level and higher entries go to rolling files in the workspace logs
            // directory.
            services.AddLogging(builder => { builder.SetMinimumLevel(LogLevel.Information); builder.AddProvider(new RollingFileLoggerProvider(paths.LogsDirectory)); });
            // Nothing is constructed before this point, and the factory registrations run lazily
            // on first resolve.
            _services = services.BuildServiceProvider();
            // Each initialisation is awaited in turn, so the repository is ready before add-ons
            // and the shell start.
            await _services.GetRequiredService<IOfficeRepository>().InitializeAsync();
            await _services.GetRequiredService<IAddonManager>().InitializeAsync();
            var shell = _services.GetRequiredService<ShellViewModel>();
            await shell.InitializeAsync();
            // Optional flags navigate the shell before the window is shown, and both --addons and
            // --settings open settings.
            if (e.Args.Contains("--finance-credits", StringComparer.OrdinalIgnoreCase)) await shell.ShowFinanceCreditsAsync("Jane Smith");
            if (e.Args.Contains("--finance-quotes", StringComparer.OrdinalIgnoreCase)) await shell.ShowFinanceQuotesAsync();
            if (e.Args.Contains("--reports", StringComparer.OrdinalIgnoreCase)) await shell.ShowReportsAsync();
            if (e.Args.Contains("--addons", StringComparer.OrdinalIgnoreCase)) await shell.ShowSettingsAsync();
            if (e.Args.Contains("--settings", StringComparer.OrdinalIgnoreCase)) await shell.ShowSettingsAsync();
            _services.GetRequiredService<MainWindow>().Show();
            // Set after Show so that closing the last window ends the application.
            ShutdownMode = ShutdownMode.OnLastWindowClose;
            // Runs only after the window is shown, so a failed startup leaves the upgrade marker
            // and the retained previous install in place.
            FinalizeSuccessfulUpgrade();
            // Not awaited, and its exceptions are caught inside it, so a backup never delays or
            // breaks the UI.
            _ = RunAutomaticBackupIfDueAsync(_services);
        }
        catch (Exception failure)
        {
            // The message reports that nothing was reset and appends the exception's message.
            MessageBox.Show("NorvoVan could not start safely. No data was reset.\n\n" + failure.Message, "Startup problem", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Services are disposed before the guard is released, so another instance cannot open the
        // workspace while singletons are still being torn down.
        _services?.Dispose();
        _instanceGuard?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// When the marker file exists, deletes the sibling ".previous" directory and then the marker.
    /// IO and access errors are swallowed and leave the marker, so the next successful start tries
    /// again.
    /// </summary>
    private static void FinalizeSuccessfulUpgrade()
    {
        // Trimming the trailing separator makes the suffix produce a sibling: "C:\Apps\NorvoVan\"
        // becomes "C:\Apps\NorvoVan.previous" rather than a child folder.
        var appRoot = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        var marker = Path.Combine(appRoot, "upgrade-pending.marker");
        if (!File.Exists(marker)) return;
        try
        {
            var retained = appRoot + ".previous";
            if (Directory.Exists(retained)) Directory.Delete(retained, true);
            File.Delete(marker);
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// A loopback URI always gives "commercial-development" and true, ignoring the configured
    /// value. Otherwise the configured id (empty when null) is accepted only if it is staging or
    /// production.
    /// </summary>
    private static bool TryResolveCommercialKeyId(Uri uri,string? configured,out string keyId)
    {
        keyId=uri.IsLoopback?"commercial-development":configured??string.Empty;
        return uri.IsLoopback||keyId is "commercial-staging" or "commercial-production";
    }

    /// <summary>
    /// Without --data-root, the per-user paths are returned. With it, a following value is required
    /// whose full path contains both "NorvoVan" and ".devdata", ignoring case.
    /// </summary>
    private static LocalPaths ResolvePaths(string[] args)
    {
        var index = Array.FindIndex(args, x => x.Equals("--data-root", StringComparison.OrdinalIgnoreCase));
        if (index < 0) return LocalPaths.ForCurrentUser();
        // For example, args ["--data-root"] gives index 0, and 0 + 1 >= 1 throws.
        if (index + 1 >= args.Length) throw new ArgumentException("--data-root requires an isolated development path.");
        // Relative paths resolve against the current directory before the containment checks.
        var root = Path.GetFullPath(args[index + 1]);
        if (!root.Contains("NorvoVan", StringComparison.OrdinalIgnoreCase) || !root.Contains(".devdata", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("A custom data root is allowed only for an isolated repository development workspace.");
        return LocalPaths.Under(root);
    }

    /// <summary>
    /// Backs up only when automatic backup is enabled, the recovery key is saved, a destination is
    /// set, the backup is due and the retained key text is available. Failures log only the
    /// exception type name.
    /// </summary>
    private static async Task RunAutomaticBackupIfDueAsync(IServiceProvider services)
    {
        try
        {
            var statusService=services.GetRequiredService<SecurityStatusService>();
            var status=await statusService.GetStatusAsync();
            if(!status.AutomaticBackupEnabled||!status.RecoveryKeySaved||string.IsNullOrWhiteSpace(status.BackupDestination)||!BackupService.IsAutomaticBackupDue(DateTimeOffset.UtcNow,status.LastSuccessfulBackup)) return;
            var recoveryKeyText=await services.GetRequiredService<RecoveryKeyService>().GetRetainedAsync();
            if(recoveryKeyText is null) return;
            await services.GetRequiredService<BackupService>().CreateAsync(status.BackupDestination,recoveryKeyText);
            // The backup is recorded as successful only after CreateAsync completes without
            // throwing.
            await statusService.MarkBackupSuccessfulAsync();
        }
        catch(Exception failure){services.GetRequiredService<ILogger<App>>().LogWarning("Automatic backup failed with reason {ReasonCode}",failure.GetType().Name);}
    }
}
