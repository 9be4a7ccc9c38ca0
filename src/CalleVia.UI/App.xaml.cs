/*
 * Runs the WPF shell of CalleVia. Startup takes one of three paths: a design preview window with
 * sample data, a second copy that signals the running copy and quits, or a full start. A full
 * start builds a singleton service container, prepares legacy data and the database, seeds default
 * content, starts the license monitor and music leveler, and then shows the window or stays in the
 * tray. A background thread listens for named events from other copies and the update installer.
 * Unhandled UI exceptions are logged and reported without closing the program, and exit disposes
 * services under a five-second limit before ending the process.
 */
using System.IO;
using System.Windows;
using CalleVia.Audio;
using CalleVia.Core;
using CalleVia.Data;
using CalleVia.Update;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace CalleVia.UI;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Stays null in the design preview and second-copy paths, so OnExit and the exception handler
    /// check it before use.
    /// </summary>
    private ServiceProvider? _services;
    /// <summary>
    /// Resolved only after the main window, and disposed first in OnExit.
    /// </summary>
    private TrayIconManager? _trayIcon;
    /// <summary>
    /// Set while the error dialog is being shown, so another unhandled exception raised during that
    /// call is only logged and does not open a second dialog.
    /// </summary>
    private bool _reportingUnhandled;
    private Mutex? _singleInstance;

    /// <summary>
    /// Returns null before the container is built, in design preview or second-copy runs, and
    /// whenever Application.Current is not this App.
    /// </summary>
    public static IServiceProvider? Services => (Current as App)?._services;

    /// <summary>
    /// Being async void, this returns to WPF at the first await. Everything after it runs in later
    /// dispatcher turns, and the outer try/catch is what keeps failures from escaping.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Subscribed before any branch, so even the design preview gets the last-resort handler.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // This branch returns before the mutex is requested, so a preview can open while an
        // operational copy is running.
        if (e.Args.Any(argument => string.Equals(
            argument, "--design-preview", StringComparison.OrdinalIgnoreCase)))
        {
            // Does not touch the operational file or start its services.
            MainWindow preview = new(viewModel: null)
            {
                DataContext = DesignPreviewData.Create(),
            };
            MainWindow = preview;
            preview.Show();
            return;
        }
        // Initial ownership is requested atomically; isFirstCopy is false when another copy in the
        // same session already holds the mutex. The field keeps the mutex referenced for the life
        // of the process so the name stays claimed.
        _singleInstance = new Mutex(true, @"Local\CalleVia.SingleInstance", out bool isFirstCopy);
        if (!isFirstCopy)
        {
            // Another copy is already running: ask it to show itself
            // and leave without constructing a thing.
            // `--minimized` is the Windows login starter knocking: the running
            // copy belongs in the tray, so there is nothing to
            // surface. A person's second launch still means "show me".
            if (!e.Args.Any(argument => string.Equals(
                    argument, "--minimized", StringComparison.OrdinalIgnoreCase))
                && EventWaitHandle.TryOpenExisting(PendingUpdateInstaller.ShowEventName, out EventWaitHandle? show))
            {
                // Disposing the handle here does not undo the signal. The auto-reset event stays
                // set until the running copy's listener thread consumes it.
                using (show)
                {
                    show.Set();
                }
            }
            // When isFirstCopy is false, this copy never received ownership, so disposing the
            // handle only closes it.
            _singleInstance.Dispose();
            _singleInstance = null;
            // Shutdown still runs OnExit, which finds no services or tray icon and only ends the
            // process.
            Shutdown();
            return;
        }

        // Every registration is a singleton, and each interface that maps onto a concrete class
        // resolves through that class, so one SqliteCalleViaStore, one MusicLevelerService, one
        // AnnouncementQueue and one LicenseMonitor serve every consumer.
        ServiceCollection services = new();
        services.AddSingleton<IAudioSessionController, WindowsAudioSessionController>();
        services.AddSingleton<IAnnouncementPlayer, NAudioAnnouncementPlayer>();
        services.AddSingleton<IAudioDeviceCatalog, WindowsAudioDeviceCatalog>();
        services.AddSingleton<IManagedAudioLibrary, LocalManagedAudioLibrary>();
        services.AddSingleton<IDuckingRecoveryStore, JsonDuckingRecoveryStore>();
        services.AddSingleton<ITtsProvider, LocalTtsProvider>();
        services.AddSingleton<IAudioOutputInfo, WindowsAudioOutputInfo>();
        services.AddSingleton<ILocalLog, FileLocalLog>();
        services.AddSingleton<IStartupRegistration, WindowsStartupRegistration>();
        services.AddSingleton<IMusicLevelProbe, WindowsMusicLevelProbe>();
        services.AddSingleton<MusicLevelerService>();
        // The concrete MusicLevelerService is also registered directly, because
        // StartMusicLevelerAsync sets properties that belong to the concrete type.
        services.AddSingleton<IMusicLeveler>(provider => provider.GetRequiredService<MusicLevelerService>());
        services.AddSingleton<AudioDuckingService>();
        services.AddSingleton<SqliteCalleViaStore>();
        services.AddSingleton<IDatabaseInitializer>(provider => provider.GetRequiredService<SqliteCalleViaStore>());
        services.AddSingleton<IPhraseStore>(provider => provider.GetRequiredService<SqliteCalleViaStore>());
        services.AddSingleton<IScheduleStore>(provider => provider.GetRequiredService<SqliteCalleViaStore>());
        services.AddSingleton<IHistoryStore>(provider => provider.GetRequiredService<SqliteCalleViaStore>());
        services.AddSingleton<ISettingsStore>(provider => provider.GetRequiredService<SqliteCalleViaStore>());
        services.AddSingleton<PhraseLibrary>();
        // The seed markers are placed under CalleViaDataPaths.ApplicationDirectory, while the
        // professional audio is read from the ProfessionalAudio\v1 folder beside the executable.
        services.AddSingleton(provider => new DefaultContentSeeder(
            provider.GetRequiredService<PhraseLibrary>(),
            provider.GetRequiredService<IPhraseStore>(),
            provider.GetRequiredService<IScheduleStore>(),
            provider.GetRequiredService<ITtsProvider>(),
            Path.Combine(CalleViaDataPaths.ApplicationDirectory, "defaults-v1.seeded"),
            professionalAudioDirectory: Path.Combine(AppContext.BaseDirectory,
                "ProfessionalAudio", "v1"),
            professionalAudioMarkerPath: Path.Combine(CalleViaDataPaths.ApplicationDirectory,
                "professional-audio-v1.seeded"),
            settingsStore: provider.GetRequiredService<ISettingsStore>()));
        // Both arguments resolve to the same SqliteCalleViaStore instance, once as IScheduleStore
        // and once as the concrete class.
        services.AddSingleton(provider => new ScheduleTemplateService(
            provider.GetRequiredService<IScheduleStore>(),
            provider.GetRequiredService<SqliteCalleViaStore>()));
        services.AddSingleton<SchedulePlanner>();
        services.AddSingleton<PhraseRotation>();
        services.AddSingleton<AnnouncementQueue>();
        services.AddSingleton<IAnnouncementQueue>(provider => provider.GetRequiredService<AnnouncementQueue>());
        services.AddSingleton<LicenseMonitor>();
        services.AddSingleton<IScheduleLicenseGate>(provider => provider.GetRequiredService<LicenseMonitor>());
        // Built explicitly so the optional licenseGate and settings parameters are filled. The
        // license gate resolves to the same LicenseMonitor that startup begins below.
        services.AddSingleton(provider => new SchedulerService(
            provider.GetRequiredService<IScheduleStore>(),
            provider.GetRequiredService<IPhraseStore>(),
            provider.GetRequiredService<IHistoryStore>(),
            provider.GetRequiredService<IAnnouncementQueue>(),
            provider.GetRequiredService<SchedulePlanner>(),
            provider.GetRequiredService<PhraseRotation>(),
            provider.GetRequiredService<ILocalLog>(),
            licenseGate: provider.GetRequiredService<IScheduleLicenseGate>(),
            settings: provider.GetRequiredService<ISettingsStore>()));
        services.AddSingleton<ReleaseUpdater>();
        services.AddSingleton<PhraseLibraryViewModel>();
        services.AddSingleton<ScheduleLibraryViewModel>();
        services.AddSingleton<HistoryViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<BusinessHoursViewModel>();
        services.AddSingleton<SpeakNowViewModel>();
        services.AddSingleton<UpdateViewModel>();
        // AccountSession.Client is read inside the lambda, so each news fetch uses the client
        // current at call time and not the one at registration.
        services.AddSingleton<NewsViewModel>(_ => new NewsViewModel(
            new CalleVia.Accounts.NewsSource(
                () => AccountSession.Client.GetNewsAsync(),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CalleVia", "news-cache.json"),
                TimeProvider.System),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CalleVia", "news-seen.json")));
        // As singletons, the view model and window are created once, and the same window instance
        // is hidden and shown again for the life of the process.
        services.AddSingleton<MainWindowViewModel>();
        services.AddSingleton<MainWindow>();
        services.AddSingleton<TrayIconManager>();

        // No service is constructed yet. Each one is created on its first resolution below, so the
        // order of these calls is the order of construction.
        _services = services.BuildServiceProvider();
        try
        {
            var assemblyVersion = typeof(App).Assembly.GetName().Version;
            string appVersion = assemblyVersion?.ToString(3) ?? "desconhecida";
            LocalDataMigration dataMigration = LocalDataMigration.CreateDefault();
            // Prepare runs before the database initializer. Its outcome is logged only after the
            // database steps.
            LocalDataMigrationResult dataResult = dataMigration.Prepare(appVersion);
            // The first resolution creates the SQLite store. A failure here, unlike seeding or
            // licensing, reaches the outer catch and ends the program with exit code 1.
            await _services.GetRequiredService<IDatabaseInitializer>().InitializeAsync();
            SqliteCalleViaStore databaseStore = _services.GetRequiredService<SqliteCalleViaStore>();
            // A backup path is present only when initialization migrated the schema. The message
            // records the new version and the verified copy's location.
            if (databaseStore.MigrationBackupPath is { } migratedFrom)
            {
                await _services.GetRequiredService<ILocalLog>().WriteAsync(
                    $"banco.migrado-v{databaseStore.CurrentSchemaVersion}",
                    $"Banco local na versão {databaseStore.CurrentSchemaVersion}; " +
                    $"cópia verificada em {migratedFrom}.");
            }
            // Initialization can finish while deferring a migration. The warning text is logged as
            // it stands.
            if (databaseStore.MigrationWarning is { } postponed)
            {
                await _services.GetRequiredService<ILocalLog>().WriteAsync(
                    "banco.migracao-adiada", postponed);
            }
            if (dataResult.State == LocalDataMigrationState.Migrated)
            {
                await _services.GetRequiredService<ILocalLog>().WriteAsync(
                    "dados-legados.migrados",
                    $"Backup verificado em {dataResult.BackupDirectory}; " +
                    $"versão CalleVia {appVersion}.");
            }
            // Seeding errors are logged and swallowed, so the program opens even when default
            // content could not be created.
            try
            {
                DefaultContentSeedResult seedResult = await _services
                    .GetRequiredService<DefaultContentSeeder>().SeedAsync();
                // New default schedules are logged as disabled for review, as the message states.
                if (!seedResult.WasAlreadyApplied)
                {
                    await _services.GetRequiredService<ILocalLog>().WriteAsync(
                        "conteudo-inicial.criado",
                        $"Frases: {seedResult.PhrasesAdded}; " +
                        $"agendas: {seedResult.SchedulesAdded}; " +
                        "agendas desativadas para revisão.");
                }
                // Logged only when at least one phrase received professional audio during this
                // run.
                if (seedResult.ProfessionalPhrasesUpgraded > 0)
                {
                    await _services.GetRequiredService<ILocalLog>().WriteAsync(
                        "locucoes-profissionais.instaladas",
                        $"Locuções Cedar atualizadas: {seedResult.ProfessionalPhrasesUpgraded}; " +
                        "voz gerada por IA.");
                }
            }
            catch (Exception seedException)
            {
                await _services.GetRequiredService<ILocalLog>().WriteAsync(
                    "conteudo-inicial.falhou",
                    "O programa CalleVia continuará sem bloquear a operação.",
                    seedException);
            }
            // A failed license check at startup is only logged. The scheduler and leveler still
            // consult the monitor later.
            try
            {
                await _services.GetRequiredService<LicenseMonitor>().StartAsync();
            }
            catch (Exception licenseException)
            {
                await _services.GetRequiredService<ILocalLog>().WriteAsync(
                    "licenca.falhou", "Licença não consultada na abertura.", licenseException);
            }
            MainWindowViewModel viewModel = _services.GetRequiredService<MainWindowViewModel>();
            await viewModel.InitializeAsync();
            // Called after the view model initializes. Its own failures are logged inside and
            // never reach the outer catch.
            await StartMusicLevelerAsync(_services);

            MainWindow window = _services.GetRequiredService<MainWindow>();
            MainWindow = window;
            // Resolving the tray manager creates it, and that tray icon is the only visible sign
            // of the program when the window stays hidden.
            _trayIcon = _services.GetRequiredService<TrayIconManager>();
            // Started only once the window exists, because the listener thread captures it.
            ListenToOtherOpenings(window);
            bool quietStart = e.Args.Any(argument => string.Equals(
                argument, "--minimized", StringComparison.OrdinalIgnoreCase));
            // "--account" is checked first, so it shows the window even when "--minimized" or the
            // StartMinimized setting is present.
            if (e.Args.Any(argument => string.Equals(
                argument, "--account", StringComparison.OrdinalIgnoreCase)))
            {
                // The login link: open the window and go straight to the Account
                // section so the person finishes signing in without hunting
                // through the menu. This wins over "start minimized" because the
                // account page is the whole point of that link.
                window.ShowAccount();
            }
            else if (!quietStart && !viewModel.StartMinimized)
            {
                // Otherwise the window is created but not shown, and the program runs from the
                // tray.
                window.Show();
            }
        }
        catch (Exception exception)
        {
            // No owner window is passed, because at this point the main window may not exist or be
            // visible.
            CalleViaDialog.Tell(
                null,
                "Não foi possível iniciar o CalleVia",
                exception.Message,
                "Fechar",
                DialogTone.Danger,
                "\uE7BA");
            Shutdown(1);
        }
    }

    // Last-resort defence: an exception that leaves a handler is logged and
    // reported here instead of escaping into Application.Run, so the shell
    // does not exit silently while the tray still claims it is running.
    private void OnDispatcherUnhandledException(
        object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking the exception handled keeps the dispatcher loop running, so the tray, music and
        // schedules continue.
        e.Handled = true;
        // GetService returns null when no container exists. The write is not awaited, so logging
        // cannot block or throw into this handler.
        _services?.GetService<ILocalLog>()?.WriteAsync(
            "interface.erro", "Erro inesperado numa tela; o programa continua aberto.",
            e.Exception);
        // The dialog is skipped while the window is hidden in the tray or another report is
        // already showing. The log entry above is still written.
        if (_reportingUnhandled
            || MainWindow is not { IsVisible: true })
        {
            return;
        }
        _reportingUnhandled = true;
        try
        {
            CalleViaDialog.Tell(
                null,
                "Algo deu errado nesta tela",
                "O CalleVia continua aberto: a música e as agendas não param. " +
                "Se o problema repetir, feche e abra o programa.",
                "Entendi",
                DialogTone.Danger,
                "\uE7BA");
        }
        catch (Exception)
        {
            // The dialog can itself fail while showing (for example when the
            // system is closing the window); the program must keep running.
        }
        finally
        {
            // Cleared in finally, so a dialog that throws does not silence every later report.
            _reportingUnhandled = false;
        }
    }

    /// <summary>
    /// Applies the saved leveler settings, links the leveler to license state and later settings
    /// saves, and then starts it. Any failure is logged and the program continues without leveling.
    /// </summary>
    private static async Task StartMusicLevelerAsync(IServiceProvider services)
    {
        MusicLevelerService leveler = services.GetRequiredService<MusicLevelerService>();
        try
        {
            AppSettings settings = await services.GetRequiredService<ISettingsStore>().LoadAsync();
            leveler.ProcessName = settings.MusicProcessName;
            leveler.Enabled = settings.MusicLevelerEnabled;
            // The delegate reads the static lock flag each time it is called, so license changes
            // take effect without restarting the leveler.
            leveler.CanRun = () => !LicenseMonitor.IsLocked;
            // SettingsViewModel is a singleton, so this handler listens to the same instance the
            // settings screen uses.
            services.GetRequiredService<SettingsViewModel>()
                .SettingsSaved += (_, saved) =>
                {
                    leveler.ProcessName = saved.MusicProcessName;
                    leveler.Enabled = saved.MusicLevelerEnabled;
                };
            // Started only after the process name, enabled flag and license check are assigned.
            leveler.Start();
        }
        catch (Exception exception)
        {
            await services.GetRequiredService<ILocalLog>().WriteAsync(
                "nivelador.falhou", "Nivelador não iniciado.", exception);
        }
    }

    // A second opening asks this copy, which keeps the tray icon, to show its
    // window again; the installer asks it to close for an update.
    private void ListenToOtherOpenings(MainWindow window)
    {
        // Creating the named events here is what lets a second copy's TryOpenExisting find the
        // show event. Auto-reset means each Set releases one wait.
        EventWaitHandle show = new(false, EventResetMode.AutoReset, PendingUpdateInstaller.ShowEventName);
        EventWaitHandle exit = new(false, EventResetMode.AutoReset, PendingUpdateInstaller.ExitEventName);
        // A background thread, so it never keeps the process alive, and it blocks forever waiting
        // for either event.
        new Thread(() =>
        {
            while (true)
            {
                // WaitAny returns the index of the signalled handle: 0 for show and 1 for exit,
                // matching the array order.
                if (WaitHandle.WaitAny([show, exit]) == 0)
                {
                    // Work is marshalled to the UI thread. Re-showing the current section brings
                    // the window back without changing the page.
                    Dispatcher.InvokeAsync(
                        () => window.ShowSection(window.CurrentSection));
                    continue;
                }

                // The loop continues after an exit request too, so further signals are still
                // consumed.
                Dispatcher.InvokeAsync(window.ExitForUpdate);
            }
        })
        { IsBackground = true, Name = "CalleVia.OtherOpenings" }.Start();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The tray icon is released before the services, while the services it may use still
        // exist.
        _trayIcon?.Dispose();
        if (_services is not null)
        {
            // Copied to a local so the lambda captures a non-null reference.
            ServiceProvider services = _services;
            try
            {
                // Dispose the services off the UI thread and wait at most
                // five seconds, so a slow disposal cannot hold the exit.
                Task.Run(() => services.DisposeAsync().AsTask()).Wait(TimeSpan.FromSeconds(5));
            }
            catch (AggregateException)
            {
                // A failed disposal must not prevent the exit.
            }
        }
        // The exit code is captured before the forced Environment.Exit below, including the code 1
        // from a failed startup.
        base.OnExit(e);
        // Ends the process with the same exit code even if background
        // threads are still running.
        Environment.Exit(e.ApplicationExitCode);
    }
}
