/*
 * Backs the main window by holding the texts, flags and commands it binds to, and keeps them
 * current from the scheduler, the announcement queue, the license monitor, the settings screen and
 * an audio-session capture. InitializeAsync must run once at startup. It loads settings, restores
 * any pending ducked volume, initialises the child view models in parallel, starts the scheduler,
 * then does a first refresh. Events from the scheduler, queue, license monitor, phrase library and
 * business-hours editor are marshalled through RunOnUi so their property changes happen on the WPF
 * dispatcher. The state and pause-button texts are recomputed in ApplyPausedState from the
 * scheduler's paused flag and the license block, and every path that changes either of them calls
 * it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CalleVia.Accounts;
using CalleVia.Core;
using CalleVia.Audio;

namespace CalleVia.UI;

public sealed class MainWindowViewModel : INotifyPropertyChanged
{
    private readonly IAudioSessionController _audioSessions;
    private readonly AudioDuckingService _ducking;
    private readonly IAudioOutputInfo _outputInfo;
    private readonly ISettingsStore _settingsStore;
    private readonly SchedulerService _scheduler;
    private readonly IAnnouncementQueue _queue;
    private readonly ILocalLog _log;
    private readonly AsyncCommand _refreshCommand;
    private readonly AsyncCommand _togglePauseCommand;
    private bool _isBusy;
    /// <summary>
    /// Starts as AppSettings.Default so StartMinimized and the refresh paths have values before
    /// InitializeAsync or RefreshAsync load the stored settings.
    /// </summary>
    private AppSettings _settings = AppSettings.Default;

    /// <summary>
    /// These initial texts stay visible until the first refresh or scheduler snapshot replaces
    /// them.
    /// </summary>
    string _statusText = "Iniciando verificação…";
    string _systemStateText = "PREPARANDO";
    string _sessionSummary = "Procurando sessões de áudio";
    string _volumeText = "—";
    string _outputText = "Consultando o Windows…";
    string _nextMessageTime = "—";
    string _nextMessageText = "Nenhuma agenda ativa";
    string _adsTodayText = string.Empty;
    string _pauseButtonText = "PAUSAR MENSAGENS";
    private readonly LicenseMonitor _license;
    bool _isLicenseBannerVisible;
    bool _isLicenseBlocked;
    string _licenseBannerText =
        "";

    /// <summary>
    /// LockTitle, LockText and LockNeedsAccount have no SetField backing; ApplyLicenseState raises
    /// their change notifications by hand after assigning them.
    /// </summary>
    public string LockTitle { get; private set; } = "";

    public string LockText { get; private set; } = "";

    public MainWindowViewModel(
        IAudioSessionController audioSessions,
        AudioDuckingService ducking,
        IAudioOutputInfo outputInfo,
        ISettingsStore settingsStore,
        SchedulerService scheduler,
        IAnnouncementQueue queue,
        ILocalLog log,
        PhraseLibraryViewModel phraseLibrary,
        ScheduleLibraryViewModel schedules,
        HistoryViewModel history,
        SettingsViewModel settingsViewModel,
        SpeakNowViewModel speakNow,
        UpdateViewModel updates,
        LicenseMonitor license,
        BusinessHoursViewModel businessHours,
        NewsViewModel news)
    {
        News = news;

        _license = license;
        // License changes may arrive off the UI thread, so the handler re-applies the banner and
        // lock state through the dispatcher.
        _license.Changed += (_, _) => RunOnUi(ApplyLicenseState);

        _audioSessions = audioSessions;
        _ducking = ducking;
        _outputInfo = outputInfo;
        _settingsStore = settingsStore;
        _scheduler = scheduler;
        _queue = queue;
        _log = log;

        Phrases = phraseLibrary;
        Schedules = schedules;
        History = history;
        Settings = settingsViewModel;
        SpeakNow = speakNow;
        Updates = updates;
        BusinessHours = businessHours;

        // The schedule editor reloads its targets first so the capacity check sees the newly saved
        // phrase. Only phrases in the ads category trigger the check, and a non-null warning is
        // pushed back into the phrase library.
        Phrases.PhraseSaved += (_, phrase) => RunOnUi(async () =>
        {
            await Schedules.ReloadTargetsAsync();
            if (PhraseCategories.IsAds(phrase.Category))
            {
                var warning = Schedules.ActiveAdsCapacityWarning();
                if (warning != null) Phrases.AddWarning(warning);
            }
        });
        // Template changes in business hours can alter schedules, so the schedule list is reloaded
        // from scratch.
        BusinessHours.TemplatesChanged += (_, _) => RunOnUi(async () =>
        {
            await Schedules.ReloadSchedulesAsync();
        });

        // Both commands are disabled while IsBusy is true. The IsBusy setter raises
        // CanExecuteChanged so the buttons re-enable when a refresh ends.
        _refreshCommand = new AsyncCommand(
            RefreshAsync,
            () => !IsBusy);

        _togglePauseCommand = new AsyncCommand(
            TogglePauseAsync,
            () => !IsBusy);

        // Handlers are attached only after the commands and child view models exist.
        // ApplyLicenseState then seeds the banner and lock texts before any Changed event arrives.
        _scheduler.StatusChanged += OnSchedulerStatusChanged;
        _queue.PlaybackCompleted += OnPlaybackCompleted;
        Settings.SettingsSaved += OnSettingsSaved;
        ApplyLicenseState();
    }

    public ICommand RefreshCommand => _refreshCommand;
    public ICommand TogglePauseCommand => _togglePauseCommand;

    public PhraseLibraryViewModel Phrases { get; }
    public ScheduleLibraryViewModel Schedules { get; }
    public HistoryViewModel History { get; }
    public SettingsViewModel Settings { get; }
    public SpeakNowViewModel SpeakNow { get; }
    public UpdateViewModel Updates { get; }
    public BusinessHoursViewModel BusinessHours { get; }
    public NewsViewModel News { get; }
    /// <summary>
    /// A real change also notifies HasAdsToday, because that value is derived from this text being
    /// non-empty.
    /// </summary>
    public string AdsTodayText
    {
        get => _adsTodayText;
        private set
        {
            if (!SetField(ref _adsTodayText, value)) return;
            OnPropertyChanged(nameof(HasAdsToday));
        }
    }
    public bool HasAdsToday => AdsTodayText.Length > 0;
    public bool StartMinimized => _settings.StartMinimized;

    public string ApplicationVersion
        => typeof(MainWindowViewModel).Assembly
            .GetName()
            .Version?
            .ToString(3)
           ?? "1.0.0";

    public string LicenseBannerText
    {
        get => _licenseBannerText;
        private set => SetField(ref _licenseBannerText, value);
    }

    public bool IsLicenseBannerVisible
    {
        get => _isLicenseBannerVisible;
        private set => SetField(ref _isLicenseBannerVisible, value);
    }

    public bool LockNeedsAccount { get; private set; }

    /// <summary>
    /// Without a signed-in account, the primary lock action is sign-in and the Pix option is
    /// collapsed.
    /// </summary>
    public string LockPrimaryText => LockNeedsAccount
        ? "Entrar ou criar conta"
        : "Assinar no cartão";

    public Visibility LockPixVisibility => LockNeedsAccount
        ? Visibility.Collapsed
        : Visibility.Visible;

    public bool IsLicenseBlocked
    {
        get => _isLicenseBlocked;
        private set => SetField(ref _isLicenseBlocked, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetField(ref _statusText, value);
    }

    public string SystemStateText
    {
        get => _systemStateText;
        private set => SetField(ref _systemStateText, value);
    }

    public string SessionSummary
    {
        get => _sessionSummary;
        private set => SetField(ref _sessionSummary, value);
    }

    public string VolumeText
    {
        get => _volumeText;
        private set => SetField(ref _volumeText, value);
    }

    public string OutputText
    {
        get => _outputText;
        private set => SetField(ref _outputText, value);
    }

    public string NextMessageTime
    {
        get => _nextMessageTime;
        private set => SetField(ref _nextMessageTime, value);
    }

    public string NextMessageText
    {
        get => _nextMessageText;
        private set => SetField(ref _nextMessageText, value);
    }

    public string PauseButtonText
    {
        get => _pauseButtonText;
        private set => SetField(ref _pauseButtonText, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetField(ref _isBusy, value)) return;

            // Raised only when the value actually changed, so commands re-query CanExecute once
            // per transition.
            _refreshCommand.RaiseCanExecuteChanged();
            _togglePauseCommand.RaiseCanExecuteChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Settings are loaded through the settings view model before anything else reads _settings. A
    /// failed volume recovery is shown in StatusText and logged, but startup continues.
    /// </summary>
    public async Task InitializeAsync()
    {
        await _log.WriteAsync(
            "aplicativo.iniciado",
            $"Versão {ApplicationVersion}");

        _settings = await Settings.InitializeAsync();

        try
        {
            // When recovery reports true, a volume left changed by an interrupted run was
            // restored, and the status says so.
            if (await _ducking.RecoverPendingAsync())
            {
                StatusText = "Volume pendente restaurado após a última interrupção.";

                await _log.WriteAsync(
                    "volume.recuperado",
                    "Recuperação automática concluída.");
            }
        }
        catch (Exception ex)
        {
            StatusText = $"Atenção: a recuperação automática falhou. {ex.Message}";

            await _log.WriteAsync(
                "volume.recuperacao-falhou",
                "Falha na recuperação automática.",
                ex);
        }

        // The child initialisations run concurrently. If any of them fails, the exception surfaces
        // after all have finished, and the scheduler is then not started.
        await Task.WhenAll(
            Phrases.InitializeAsync(),
            Schedules.InitializeAsync(),
            BusinessHours.InitializeAsync(),
            History.RefreshAsync(),
            Updates.InitializeAndStartAsync());

        // The paused flag is set before Start, so the scheduler begins in the state chosen in
        // settings.
        _scheduler.SetPaused(!_settings.StartSchedulingAutomatically);
        _scheduler.Start();
        await RefreshAsync();

        // Ticks hourly, and RefreshIfDueAsync decides whether a fetch is actually due.
        var newsTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromHours(1)
        };
        newsTimer.Tick += async (_, _) => await News.RefreshIfDueAsync();
        newsTimer.Start();

        // Last thing at boot so it can never delay announcements.
        await News.InitializeAsync();
    }

    public void TogglePause()
    {
        // Flips the flag and updates the texts immediately instead of waiting for the scheduler's
        // next StatusChanged.
        _scheduler.SetPaused(!_scheduler.IsPaused);
        ApplyPausedState();
    }

    /// <summary>
    /// Re-reads settings from the store on every call. With no configured device id, the output
    /// shown is the Windows default. Otherwise the name is looked up in the settings view model's
    /// output list, with a not-found text as fallback. Sessions are then captured for the
    /// configured music process.
    /// </summary>
    private async Task RefreshAsync()
    {
        IsBusy = true;

        try
        {
            _settings = await _settingsStore.LoadAsync();
            OutputText = _settings.OutputDeviceId is null
                ? _outputInfo.GetDefaultOutputName()
                : Settings.Outputs.FirstOrDefault(output => output.Id == _settings.OutputDeviceId)?.Name
                    ?? "Saída configurada não encontrada";

            var snapshot = await _audioSessions.CaptureAsync(_settings.MusicProcessName);

            // With zero sessions, the state text is PAUSADO, the license block or
            // waiting-for-source, in that priority. It returns early without logging, and the
            // finally block still clears IsBusy.
            if (snapshot.SessionCount == 0)
            {
                SessionSummary = "Nenhuma sessão ativa";
                VolumeText = "—";
                SystemStateText = _scheduler.IsPaused ? "PAUSADO" : IsLicenseBlocked ? "BLOQUEADO · LICENÇA" : "AGUARDANDO FONTE";
                // The hint names the configured process unless the selection means all players.
                StatusText = MusicSourceSelection.IsAllPlayers(_settings.MusicProcessName)
                    ? "Inicie a música em qualquer player e clique em ATUALIZAR."
                    : $"Abra {_settings.MusicProcessName}, inicie a música e clique em ATUALIZAR.";
                return;
            }

            // Singular or plural label, for example 1 gives "1 sessão ativa" and 3 gives "3
            // sessões ativas".
            SessionSummary = snapshot.SessionCount == 1
                ? "1 sessão ativa"
                : $"{snapshot.SessionCount} sessões ativas";

            VolumeText = $"{snapshot.RepresentativeVolumePercent}%";
            ApplyPausedState();
            StatusText = "Fonte musical detectada. Sistema pronto.";

            await _log.WriteAsync(
                "fonte.encontrada",
                $"{_settings.MusicProcessName}; {snapshot.SessionCount} sessão(ões); {snapshot.RepresentativeVolumePercent}%");
        }
        catch (Exception ex)
        {
            // A failure while loading settings or capturing sessions leaves the other texts as
            // they were and only flags ATENÇÃO with the message.
            SystemStateText = "ATENÇÃO";
            StatusText = $"Não foi possível consultar o áudio: {ex.Message}";

            await _log.WriteAsync(
                "fonte.falhou",
                "Falha ao consultar a fonte musical.",
                ex);
        }
        finally
        {
            // Runs on the early return and after errors too, so the commands never stay disabled.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Adapter that lets the synchronous toggle run behind an AsyncCommand.
    /// </summary>
    private Task TogglePauseAsync()
    {
        TogglePause();
        return Task.CompletedTask;
    }

    private void OnSchedulerStatusChanged(object? sender, SchedulerSnapshot snapshot)
    {
        RunOnUi(() =>
        {
            // A null due time shows a dash. Otherwise it is shown in local time as day/month
            // hours:minutes.
            NextMessageTime = snapshot.NextDueAt?.ToLocalTime().ToString("dd/MM HH:mm") ?? "—";
            // Priority: paused wins over a license block, which wins over the scheduler's
            // description of the next item.
            NextMessageText = snapshot.IsPaused
                ? "Programação pausada"
                : snapshot.LicenseBlock != null
                    ? "Bloqueado: assine na aba Conta"
                    : snapshot.NextDescription ?? "Nenhuma agenda ativa";
            // The text appears only when ads are planned, for example 2 played of 5 planned gives
            // "Anúncios hoje: 2 de 5". Otherwise it is empty, which makes HasAdsToday false.
            AdsTodayText = snapshot.AdsPlannedToday > 0
                ? $"Anúncios hoje: {snapshot.AdsPlayedToday} de {snapshot.AdsPlannedToday}"
                : string.Empty;
            ApplyPausedState();
        });
    }

    private void ApplyLicenseState()
    {
        var evaluation = _license.Current;
        // Blocking follows BlockReason alone; the evaluation's warning flag only drives the
        // banner.
        IsLicenseBlocked = _license.BlockReason is not null;

        // The banner shows only when the license applies to this computer and the evaluation asks
        // for a warning.
        IsLicenseBannerVisible =
            _license.AppliesToThisComputer &&
            evaluation.ShowWarning;

        // When blocked, the message gets a note that only the Conta tab remains available.
        LicenseBannerText = IsLicenseBlocked
            ? $"{evaluation.Message} Só a aba Conta fica disponível; agendas e frases ficam salvas."
            : evaluation.Message;
        // The lock title comes from the first matching case: device inactive, unconfirmed days
        // while offline, Pix plan ended, Pix trial ended, any other profile or signed-in account,
        // and finally no account.
        var profile = AccountSession.Client.Profile;
        if (profile is not null && !profile.DeviceActive)
        {
            LockTitle = "A licença está em outro computador";
            LockText = evaluation.Message;
        }
        else if (evaluation.DaysWithoutConfirmation > 0
                  && AccountSession.Client.IsOffline)
        {
            LockTitle = "Licença sem confirmação";
            LockText = evaluation.Message;
        }
        else if (profile?.LicenseSource == "pix")
        {
            LockTitle = "Seu plano Pix terminou";
            LockText = "Renove por Pix na aba Conta para voltar a usar. Agendas, frases e configurações continuam salvas e voltam ao pagar.";
        }
        else if (profile?.LicenseSource == "pix-trial")
        {
            LockTitle = "Seu teste terminou";
            LockText = "Pague o 1º mês por Pix na aba Conta para voltar a usar. Agendas, frases e configurações continuam salvas e voltam ao pagar.";
        }
        else if (profile is not null || AccountSession.Client.IsSignedIn)
        {
            LockTitle = "Seu teste terminou. Assine para voltar a usar";
            LockText = "Agendas, frases e configurações continuam salvas e voltam assim que o pagamento for aprovado.";
        }
        else
        {
            LockTitle = "Entre ou crie a conta da academia";
            LockText = evaluation.Message;
        }
        LockNeedsAccount = !AccountSession.Client.IsSignedIn;
        OnPropertyChanged(nameof(LockNeedsAccount));
        OnPropertyChanged(nameof(LockPrimaryText));
        OnPropertyChanged(nameof(LockPixVisibility));
        OnPropertyChanged(nameof(LockTitle));
        OnPropertyChanged(nameof(LockText));
        // Re-evaluated here so SystemStateText picks up a change in the block state.
        ApplyPausedState();
    }

    private void OnPlaybackCompleted(
        object? sender,
        PlaybackHistoryItem item)
    {
        // History is reloaded before the status changes, so the list and the message update
        // together on the dispatcher.
        RunOnUi(async () =>
        {
            await History.RefreshAsync();

            // Any result other than Success shows the item's error text.
            StatusText = item.Result == PlaybackResult.Success
                ? $"Locução “{item.PhraseTitle}” concluída; volume restaurado."
                : $"Locução “{item.PhraseTitle}”: {item.Error}";

        });
    }

    /// <summary>
    /// Runs on the raising thread without RunOnUi. Saving settings resets the paused flag to the
    /// StartSchedulingAutomatically setting, overriding a manual pause.
    /// </summary>
    private void OnSettingsSaved(object? sender, AppSettings settings)
    {
        _settings = settings;
        _scheduler.SetPaused(!settings.StartSchedulingAutomatically);
        OnPropertyChanged(nameof(StartMinimized));
        // The task is discarded, and RefreshAsync reports its own query failures in StatusText.
        _ = RefreshAsync();
    }

    private void ApplyPausedState()
    {
        // The paused flag decides the button text; the state text falls back to the license block
        // and then to active.
        PauseButtonText = _scheduler.IsPaused
            ? "RETOMAR MENSAGENS"
            : "PAUSAR MENSAGENS";

        SystemStateText = _scheduler.IsPaused
            ? "MENSAGENS PAUSADAS"
            : IsLicenseBlocked
                ? "BLOQUEADO · LICENÇA"
                : "SISTEMA ATIVO";
    }

    /// <summary>Run a state mutation on the WPF dispatcher, synchronously if we
    /// are already there.</summary>
    private static void RunOnUi(Action action)
    {
        // Invoke blocks the calling thread until the action has finished on the dispatcher.
        if (System.Windows.Application.Current.Dispatcher.CheckAccess())
            action();
        else
            System.Windows.Application.Current.Dispatcher.Invoke(action);
    }

    /// <summary>Post async work to the UI thread without blocking the caller.</summary>
    private static void RunOnUi(Func<Task> action)
    {
        // The async void body hands a failure to the dispatcher, whose handler logs and reports it.
        Action run = async () => await action();
        // On the dispatcher, the work starts at once and runs up to its first await. From another
        // thread, it is queued with InvokeAsync and the caller does not wait.
        if (System.Windows.Application.Current.Dispatcher.CheckAccess())
            run();
        else
            _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(run);
    }

    /// <summary>
    /// Returns false and raises nothing when the value is equal. AdsTodayText and IsBusy use that
    /// result to skip their dependent notifications.
    /// </summary>
    private bool SetField<T>(
        ref T field,
        T value,
        [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;

        PropertyChanged?.Invoke(
            this,
            new PropertyChangedEventArgs(propertyName));

        return true;
    }

    /// <summary>
    /// Raises unconditionally, for properties that have no backing field compared by SetField.
    /// </summary>
    private void OnPropertyChanged(
        [CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(
            this,
            new PropertyChangedEventArgs(propertyName));
    }
}
