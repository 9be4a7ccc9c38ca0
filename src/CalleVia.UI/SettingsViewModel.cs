/*
 * Loads settings into bindable properties and saves them back. InitializeAsync fills Outputs from
 * the device catalog. MusicSources gets "all players", the processes captured as playing and the
 * saved name. It then maps each setting, with volumes shown as percents. SaveCommand, disabled
 * while IsBusy, reloads the stored settings and replaces only the edited fields. It saves them,
 * applies the Windows startup choice and raises SettingsSaved. Failures while listing or saving
 * only change StatusText.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CalleVia.Audio;
using CalleVia.Core;

namespace CalleVia.UI;

/// <summary>A music source to choose: the stored process name and how it is shown.</summary>
public sealed record MusicSourceOption(string Value, string DisplayName);

/// <summary>
/// Edits every AppSettings field except BusinessHours, which BusinessHoursViewModel owns; a save
/// keeps the stored hours.
/// </summary>
public sealed class SettingsViewModel : ViewModelBase
{
    private readonly ISettingsStore _settingsStore;
    private readonly IAudioDeviceCatalog _devices;
    private readonly IAudioSessionController _audioSessions;
    private readonly IStartupRegistration _startup;
    private readonly AsyncCommand _saveCommand;
    private MusicSourceOption? _selectedMusicSource;
    private AudioOutputDevice? _selectedOutput;
    private int _duckVolumePercent;
    private int _announcementVolumePercent;
    private int _fadeDownMilliseconds;
    private int _fadeUpMilliseconds;
    private int _minimumIntervalMinutes;
    private bool _startWithWindows;
    private bool _startMinimized;
    private bool _startSchedulingAutomatically;
    private bool _musicLevelerEnabled;
    private bool _isBusy;
    /// <summary>
    /// Shown until InitializeAsync replaces it.
    /// </summary>
    private string _statusText = "Carregando configurações…";

    public SettingsViewModel(ISettingsStore settingsStore, IAudioDeviceCatalog devices, IAudioSessionController audioSessions, IStartupRegistration startup)
    {
        _settingsStore = settingsStore;
        _devices = devices;
        _audioSessions = audioSessions;
        _startup = startup;
        // CanExecute reads IsBusy; the IsBusy setter raises RaiseCanExecuteChanged, so the button
        // follows a save in progress.
        _saveCommand = new AsyncCommand(SaveAsync, () => !IsBusy);
    }

    /// <summary>
    /// Raised only after both the store save and the startup change succeed.
    /// </summary>
    public event EventHandler<AppSettings>? SettingsSaved;

    public ICommand SaveCommand => _saveCommand;
    public ObservableCollection<MusicSourceOption> MusicSources { get; } = [];
    public ObservableCollection<AudioOutputDevice> Outputs { get; } = [];
    public MusicSourceOption? SelectedMusicSource { get => _selectedMusicSource; set => SetField(ref _selectedMusicSource, value); }
    public AudioOutputDevice? SelectedOutput { get => _selectedOutput; set => SetField(ref _selectedOutput, value); }
    public int DuckVolumePercent { get => _duckVolumePercent; set => SetField(ref _duckVolumePercent, value); }
    public int AnnouncementVolumePercent { get => _announcementVolumePercent; set => SetField(ref _announcementVolumePercent, value); }
    public int FadeDownMilliseconds { get => _fadeDownMilliseconds; set => SetField(ref _fadeDownMilliseconds, value); }
    public int FadeUpMilliseconds { get => _fadeUpMilliseconds; set => SetField(ref _fadeUpMilliseconds, value); }
    public int MinimumIntervalMinutes { get => _minimumIntervalMinutes; set => SetField(ref _minimumIntervalMinutes, value); }
    public bool StartWithWindows { get => _startWithWindows; set => SetField(ref _startWithWindows, value); }
    public bool StartMinimized { get => _startMinimized; set => SetField(ref _startMinimized, value); }
    public bool StartSchedulingAutomatically { get => _startSchedulingAutomatically; set => SetField(ref _startSchedulingAutomatically, value); }
    public bool MusicLevelerEnabled { get => _musicLevelerEnabled; set => SetField(ref _musicLevelerEnabled, value); }
    public string StatusText { get => _statusText; private set => SetField(ref _statusText, value); }

    public bool IsBusy
    {
        get => _isBusy;
        private set { if (SetField(ref _isBusy, value)) _saveCommand.RaiseCanExecuteChanged(); }
    }

    public async Task<AppSettings> InitializeAsync()
    {
        // Not wrapped in try: a load failure reaches the caller, while device and session failures
        // only replace the status set next.
        var settings = await _settingsStore.LoadAsync();
        StatusText = "Configurações locais carregadas.";
        try
        {
            // Cleared first, so calling InitializeAsync again does not duplicate entries.
            Outputs.Clear();
            foreach (var output in _devices.ListActiveOutputs()) Outputs.Add(output);
        }
        catch (Exception error) { StatusText = "Não foi possível listar as saídas de áudio: " + error.Message; }

        // "Any player" first, then the players sounding now, and the saved one even if it is silent.
        var sources = new List<string> { MusicSourceSelection.AllPlayers };
        try
        {
            var playing = await _audioSessions.CaptureAsync(MusicSourceSelection.AllPlayers);
            sources.AddRange(playing.Sessions.Select(session => session.ProcessName));
        }
        catch (Exception error) { StatusText = "Não foi possível ver os players abertos: " + error.Message; }
        // Distinct keeps the first match, case-insensitively: from [all players, "spotify",
        // "Spotify"], the saved "Spotify" is dropped and the running "spotify" entry stands for
        // it.
        sources.Add(settings.MusicProcessName);
        MusicSources.Clear();
        foreach (var source in sources.Distinct(StringComparer.OrdinalIgnoreCase))
            MusicSources.Add(new MusicSourceOption(source, MusicSourceSelection.Describe(source)));

        // First finds a match because the saved name was added to the list and is compared with
        // the same case rule.
        SelectedMusicSource = MusicSources.First(source => string.Equals(source.Value, settings.MusicProcessName, StringComparison.OrdinalIgnoreCase));
        // The catalog lists the Windows default under an empty id; the settings keep it as null.
        SelectedOutput = Outputs.FirstOrDefault(output => output.Id == (settings.OutputDeviceId ?? string.Empty)) ?? Outputs.FirstOrDefault();
        // Math.Round matters: 0.29f * 100 is 28.99999…, which Round turns into 29 while a plain
        // cast would give 28.
        DuckVolumePercent = (int)Math.Round(settings.DuckVolume * 100);
        AnnouncementVolumePercent = (int)Math.Round(settings.AnnouncementVolume * 100);
        FadeDownMilliseconds = settings.FadeDownMilliseconds;
        FadeUpMilliseconds = settings.FadeUpMilliseconds;
        MinimumIntervalMinutes = settings.MinimumIntervalMinutes;
        StartWithWindows = settings.StartWithWindows;
        StartMinimized = settings.StartMinimized;
        StartSchedulingAutomatically = settings.StartSchedulingAutomatically;
        MusicLevelerEnabled = settings.MusicLevelerEnabled;
        return settings;
    }

    private async Task SaveAsync()
    {
        IsBusy = true;
        try
        {
            // Reloaded so the business hours saved elsewhere are kept as they are.
            var stored = await _settingsStore.LoadAsync();
            // The with copy keeps BusinessHours and every other field not assigned here.
            var settings = stored with
            {
                MusicProcessName = SelectedMusicSource?.Value ?? MusicSourceSelection.AllPlayers,
                OutputDeviceId = string.IsNullOrEmpty(SelectedOutput?.Id) ? null : SelectedOutput.Id,
                DuckVolume = DuckVolumePercent / 100f,
                AnnouncementVolume = AnnouncementVolumePercent / 100f,
                FadeDownMilliseconds = FadeDownMilliseconds,
                FadeUpMilliseconds = FadeUpMilliseconds,
                MinimumIntervalMinutes = MinimumIntervalMinutes,
                StartWithWindows = StartWithWindows,
                StartMinimized = StartMinimized,
                StartSchedulingAutomatically = StartSchedulingAutomatically,
                MusicLevelerEnabled = MusicLevelerEnabled
            };
            await _settingsStore.SaveAsync(settings);
            // If this throws, the settings are already saved, but SettingsSaved is not raised and
            // the status shows the error.
            _startup.SetEnabled(settings.StartWithWindows);
            StatusText = "Configurações salvas.";
            SettingsSaved?.Invoke(this, settings);
        }
        catch (Exception error) { StatusText = "Não foi possível salvar: " + error.Message; }
        finally { IsBusy = false; }
    }
}
