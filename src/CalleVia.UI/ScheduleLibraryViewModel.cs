/*
 * Backs an editor form for announcement schedules: it lists stored schedules, copies a selected
 * one into editable fields, validates the fields, saves them back and deletes schedules. Selecting
 * a schedule fills the form through LoadSelection. SaveAsync builds a new AnnouncementSchedule
 * from the form and keeps the selection's identity, timestamps, template key and breaks.
 * InitializeAsync loads targets first, which also loads the cached advertisement phrases and the
 * minimum interval that the ads preview reads. For the distributed kind, UpdateAdsSummary reruns
 * on kind and window edits to preview today's plan, and IsBusy disables both commands during a
 * save or delete.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CalleVia.Core;

namespace CalleVia.UI;

public sealed class ScheduleLibraryViewModel : ViewModelBase
{
    /// <summary>
    /// These labels are both what the form shows and the keys that SaveAsync and LoadSelection map
    /// to ScheduleKind; any other text is saved as FixedTime.
    /// </summary>
    public const string FixedKind = "Hor\u00e1rio fixo";
    public const string IntervalKind = "Intervalo";
    public const string DistributedKind = "An\u00fancios (distribu\u00edda)";

    private readonly IScheduleStore _scheduleStore;
    private readonly IPhraseStore _phraseStore;
    private readonly ISettingsStore _settingsStore;
    private readonly AsyncCommand _saveCommand;
    private readonly AsyncCommand _newCommand;

    public ObservableCollection<AnnouncementSchedule> Items { get; } = new();
    public ObservableCollection<ScheduleTargetOption> Targets { get; } = new();
    public IReadOnlyList<string> Kinds { get; } = new[] { FixedKind, IntervalKind, DistributedKind };
    public ObservableCollection<AdvertiserLine> Advertisers { get; } = new();

    private string _adsSummary = string.Empty;
    private string _breaksText = string.Empty;
    private string _adsTotalsText = string.Empty;
    private string _adsWarning = string.Empty;
    private IReadOnlyList<Phrase> _adPhrases = Array.Empty<Phrase>();
    /// <summary>
    /// Holds the application default until ReloadTargetsAsync loads the stored settings; it feeds
    /// the capacity figures, not the saved schedule.
    /// </summary>
    private int _minimumIntervalMinutes = AppSettings.Default.MinimumIntervalMinutes;

    public ScheduleLibraryViewModel(
        IScheduleStore scheduleStore,
        IPhraseStore phraseStore,
        ISettingsStore settingsStore)
    {
        _scheduleStore = scheduleStore;
        _phraseStore = phraseStore;
        _settingsStore = settingsStore;

        // Both commands are disabled while IsBusy is true; the IsBusy setter re-queries them so
        // the buttons follow.
        _saveCommand = new AsyncCommand(SaveAsync, () => !IsBusy);
        _newCommand = new AsyncCommand(NewAsync, () => !IsBusy);
    }

    public ICommand SaveCommand => _saveCommand;
    public ICommand NewCommand => _newCommand;

    private AnnouncementSchedule? _selectedSchedule;
    public AnnouncementSchedule? SelectedSchedule
    {
        get => _selectedSchedule;
        set
        {
            // Only a change to a non-null schedule fills the form; setting null, as ReloadAsync
            // and NewAsync do, leaves the fields as they were.
            if (SetField(ref _selectedSchedule, value) && value is not null)
                LoadSelection(value);
        }
    }

    private ScheduleTargetOption? _selectedTarget;
    public ScheduleTargetOption? SelectedTarget
    {
        get => _selectedTarget;
        set => SetField(ref _selectedTarget, value);
    }

    private string _name = string.Empty;
    public string Name { get => _name; set => SetField(ref _name, value); }

    private string _selectedKind = FixedKind;
    public string SelectedKind
    {
        get => _selectedKind;
        set
        {
            if (!SetField(ref _selectedKind, value))
                return;
            OnPropertyChanged(nameof(IsDistributed));
            OnPropertyChanged(nameof(IsTimed));
            // Entering the distributed kind moves the target to the first whole-category ads
            // option, since SaveAsync rejects any other target for that kind; when none exists the
            // current target stays.
            if (IsDistributed)
                SelectedTarget = Targets.FirstOrDefault(target =>
                    target.PhraseId is null && PhraseCategories.IsAds(target.Category))
                    ?? SelectedTarget;
            // Runs on every kind change so the ads preview is filled when entering the distributed
            // kind and cleared when leaving it.
            UpdateAdsSummary();
        }
    }

    public bool IsDistributed => SelectedKind == DistributedKind;

    /// <summary>Timed schedules still need the execution window.</summary>
    public bool IsTimed => !IsDistributed;

    public string BreaksText
    {
        get => _breaksText;
        private set
        {
            if (SetField(ref _breaksText, value))
                OnPropertyChanged(nameof(HasBreaks));
        }
    }

    public bool HasBreaks => BreaksText.Length > 0;

    /// <summary>Advertiser count, the sum of plays and how many fit the open minutes today.</summary>
    public string AdsTotalsText
    {
        get => _adsTotalsText;
        private set => SetField(ref _adsTotalsText, value);
    }

    public string AdsWarning
    {
        get => _adsWarning;
        private set
        {
            if (SetField(ref _adsWarning, value))
                OnPropertyChanged(nameof(HasAdsWarning));
        }
    }

    public bool HasAdsWarning => AdsWarning.Length > 0;

    public string AdsSummary
    {
        get => _adsSummary;
        private set => SetField(ref _adsSummary, value);
    }

    /// <summary>
    /// The fixed time and the window are kept as HH:mm text and parsed only in SaveAsync and
    /// UpdateAdsSummary, so a bad entry is reported there rather than refused on input.
    /// </summary>
    private string _fixedTime = "10:00";
    public string FixedTime { get => _fixedTime; set => SetField(ref _fixedTime, value); }

    private int _intervalMinutes = 30;
    public int IntervalMinutes { get => _intervalMinutes; set => SetField(ref _intervalMinutes, value); }

    private string _windowStart = "05:00";
    public string WindowStart
    {
        get => _windowStart;
        set
        {
            // The window decides the open minutes, so the ads capacity and plan are recomputed on
            // each edit.
            if (SetField(ref _windowStart, value))
                UpdateAdsSummary();
        }
    }

    private string _windowEnd = "21:00";
    public string WindowEnd
    {
        get => _windowEnd;
        set
        {
            if (SetField(ref _windowEnd, value))
                UpdateAdsSummary();
        }
    }

    private bool _monday = true;
    public bool Monday { get => _monday; set => SetField(ref _monday, value); }
    private bool _tuesday = true;
    public bool Tuesday { get => _tuesday; set => SetField(ref _tuesday, value); }
    private bool _wednesday = true;
    public bool Wednesday { get => _wednesday; set => SetField(ref _wednesday, value); }
    private bool _thursday = true;
    public bool Thursday { get => _thursday; set => SetField(ref _thursday, value); }
    private bool _friday = true;
    public bool Friday { get => _friday; set => SetField(ref _friday, value); }
    private bool _saturday = true;
    public bool Saturday { get => _saturday; set => SetField(ref _saturday, value); }
    private bool _sunday = true;
    public bool Sunday { get => _sunday; set => SetField(ref _sunday, value); }

    private bool _isActive;
    public bool IsActive { get => _isActive; set => SetField(ref _isActive, value); }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetField(ref _isBusy, value))
            {
                _saveCommand.RaiseCanExecuteChanged();
                _newCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private string _statusText = "Cadastre a primeira agenda.";
    public string StatusText { get => _statusText; private set => SetField(ref _statusText, value); }

    public async Task InitializeAsync()
    {
        // Targets are loaded before schedules so a schedule selected afterwards can find its
        // matching target option in LoadSelection.
        await ReloadTargetsAsync();
        await ReloadAsync();
    }

    /// <summary>Recarrega a lista de agendas em exibição.</summary>
    public Task ReloadSchedulesAsync() => ReloadAsync(SelectedSchedule?.Id);

    /// <summary>Exclui a agenda em edição e volta o formulário para o modo de novo cadastro.</summary>
    public async Task DeleteSelectedAsync()
    {
        if (SelectedSchedule is null || IsBusy)
            return;

        IsBusy = true;
        try
        {
            // The name is read before deleting because ReloadAsync and NewAsync clear
            // SelectedSchedule.
            var deletedName = SelectedSchedule.Name;
            await _scheduleStore.DeleteAsync(SelectedSchedule.Id);
            await ReloadAsync();
            // NewAsync writes its own status text, which the next line replaces with the deletion
            // message.
            await NewAsync();
            StatusText = $"Agenda “{deletedName}” excluída.";
        }
        catch (Exception ex)
        {
            StatusText = "Não foi possível excluir: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task ReloadTargetsAsync()
    {
        // No cadastro o alvo é uma categoria (ou uma frase específica).
        var selectedPhraseId = SelectedTarget?.PhraseId;
        var selectedCategory = SelectedTarget?.Category;
        Targets.Clear();

        foreach (var category in PhraseCategories.All)
            Targets.Add(new ScheduleTargetOption("Categoria — " + category, null, category));

        var phrases = await _phraseStore.ListAsync();
        // Category options come first, then only active phrases; a schedule pointing at an
        // inactive phrase finds no target in LoadSelection.
        foreach (var phrase in phrases.Where(item => item.IsActive))
            Targets.Add(new ScheduleTargetOption("Frase — " + phrase.Title, phrase.Id, null));

        // Cached for the ads preview, the fallback interval and the capacity warning; a phrase
        // counts only if it is active and in an ads category.
        _adPhrases = phrases.Where(item => item.IsActive && PhraseCategories.IsAds(item.Category)).ToList();
        var settings = await _settingsStore.LoadAsync();
        _minimumIntervalMinutes = settings.MinimumIntervalMinutes;
        UpdateAdsSummary();

        // Matching uses plain equality, including the case of the category; with no match, as on
        // first load, the first category option is selected.
        SelectedTarget = Targets.FirstOrDefault(target =>
            target.PhraseId == selectedPhraseId && target.Category == selectedCategory)
            ?? Targets.FirstOrDefault();
    }

    private async Task SaveAsync()
    {
        IsBusy = true;
        try
        {
            // Each validation failure is thrown as ArgumentException and shown in StatusText by
            // the catch below, so nothing is stored.
            if (string.IsNullOrWhiteSpace(Name))
                throw new ArgumentException("Informe um nome para a agenda.");
            if (SelectedTarget is null)
                throw new ArgumentException("Escolha uma frase ou categoria.");

            var kind = SelectedKind switch
            {
                IntervalKind => ScheduleKind.Interval,
                DistributedKind => ScheduleKind.Distributed,
                _ => ScheduleKind.FixedTime,
            };
            // A distributed schedule must target a whole ads category, not a single phrase.
            if (kind == ScheduleKind.Distributed
                && (SelectedTarget.PhraseId is not null || !PhraseCategories.IsAds(SelectedTarget.Category)))
                throw new ArgumentException("A agenda de anúncios usa a categoria Anúncios.");

            var days = BuildDays();
            if (days == WeekDays.None)
                throw new ArgumentException("Escolha pelo menos um dia da semana.");

            // ParseClock errors land in the same catch, so a bad window aborts the save with its
            // format message.
            var windowStart = ParseClock(WindowStart, "início da janela");
            var windowEnd = ParseClock(WindowEnd, "fim da janela", allowEndOfDay: true);
            // Fixed-time schedules store no interval, and interval schedules store the form value
            // as entered.
            var intervalMinutes = kind switch
            {
                ScheduleKind.Interval => (int?)IntervalMinutes,
                // Distributed sets publish from their own plan; the interval
                // is only a fallback when the engine cannot plan (empty day).
                ScheduleKind.Distributed => AdsFallbackInterval(OpenMinutes(windowStart, windowEnd)),
                _ => null,
            };

            var now = DateTimeOffset.Now;
            // Editing keeps the selection's Id, LastRunAt, CreatedAt and TemplateKey; a new
            // schedule gets a fresh Guid and the current time as its creation time.
            var schedule = new AnnouncementSchedule(
                SelectedSchedule?.Id ?? Guid.NewGuid(), Name.Trim(), kind,
                SelectedTarget.PhraseId, SelectedTarget.Category,
                kind == ScheduleKind.FixedTime ? ParseClock(FixedTime, "horário fixo") : null,
                intervalMinutes, windowStart, windowEnd, days, IsActive,
                SelectedSchedule?.LastRunAt,
                SelectedSchedule?.CreatedAt ?? now,
                SelectedSchedule?.TemplateKey,
                // Breaks already saved are shown in the card and kept as they are.
                SelectedSchedule?.Breaks);

            await _scheduleStore.UpsertAsync(schedule);
            // Reloading reselects the saved schedule by id, which can refill the form and its
            // status through LoadSelection; the save message is written afterwards so it is the
            // one that remains.
            await ReloadAsync(schedule.Id);
            StatusText = IsActive
                ? "Agenda salva e ATIVA. Ela será executada nos dias e horários configurados."
                : "Agenda salva, mas DESATIVADA. Ative-a quando a programação estiver revisada.";
            // The capacity warning is appended only for distributed schedules and reflects the
            // most recent UpdateAdsSummary run.
            if (kind == ScheduleKind.Distributed && HasAdsWarning)
                StatusText += " ATENÇÃO: " + AdsWarning;
        }
        catch (Exception ex)
        {
            StatusText = "Não foi possível salvar: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Replaces the whole list with the store's contents and reselects by id; an id no longer
    /// present leaves nothing selected. The count message is written only when no selection was
    /// asked for and the list is not empty, so an empty store keeps the previous status.
    /// </summary>
    private async Task ReloadAsync(Guid? selectedId = null)
    {
        var schedules = await _scheduleStore.ListAsync();
        Items.Clear();
        foreach (var schedule in schedules)
            Items.Add(schedule);

        SelectedSchedule = selectedId is null
            ? null
            : Items.FirstOrDefault(item => item.Id == selectedId);
        if (Items.Count > 0 && selectedId is null)
            StatusText = $"{Items.Count} agenda(s) cadastrada(s).";
    }

    private Task NewAsync()
    {
        // Clearing the selection first makes OpenRanges ignore the old schedule's breaks during
        // the resets below, and makes SaveAsync create a new Guid.
        SelectedSchedule = null;
        Name = string.Empty;
        SelectedKind = FixedKind;
        FixedTime = "10:00";
        IntervalMinutes = 30;
        WindowStart = "05:00";
        WindowEnd = "21:00";
        Monday = Tuesday = Wednesday = Thursday = Friday = Saturday = Sunday = true;
        IsActive = false;
        BreaksText = string.Empty;
        SelectedTarget = Targets.FirstOrDefault();
        StatusText = "Nova agenda. Ela começa desativada; revise a programação antes de ativar.";
        // Returns a finished task so the method fits AsyncCommand.
        return Task.CompletedTask;
    }

    private void LoadSelection(AnnouncementSchedule schedule)
    {
        Name = schedule.Name;
        // The kind is set before the window fields, so its setter reacts first; unknown kinds fall
        // back to the fixed-time label.
        SelectedKind = schedule.Kind switch
        {
            ScheduleKind.Interval => IntervalKind,
            ScheduleKind.Distributed => DistributedKind,
            _ => FixedKind,
        };
        // A missing fixed time shows 600 minutes, which FormatClock renders as 10:00, the same
        // default NewAsync uses.
        FixedTime = FormatClock(schedule.FixedTimeMinutes ?? 600);
        IntervalMinutes = schedule.IntervalMinutes ?? 30;
        WindowStart = FormatClock(schedule.WindowStartMinutes);
        WindowEnd = FormatClock(schedule.WindowEndMinutes);
        Monday = schedule.Days.HasFlag(WeekDays.Monday);
        Tuesday = schedule.Days.HasFlag(WeekDays.Tuesday);
        Wednesday = schedule.Days.HasFlag(WeekDays.Wednesday);
        Thursday = schedule.Days.HasFlag(WeekDays.Thursday);
        Friday = schedule.Days.HasFlag(WeekDays.Friday);
        Saturday = schedule.Days.HasFlag(WeekDays.Saturday);
        Sunday = schedule.Days.HasFlag(WeekDays.Sunday);
        IsActive = schedule.IsActive;
        // Breaks are only displayed here; SaveAsync copies them unchanged from the selection. A
        // break from 720 to 780 is listed as 12:00–13:00.
        BreaksText = schedule.Breaks is { Count: > 0 }
            ? "Fechado (do horário de funcionamento): "
              + string.Join(", ", schedule.Breaks.Select(pause => FormatClock(pause.Start) + "–" + FormatClock(pause.End)))
              + ". Nada toca nesse intervalo."
            : string.Empty;
        // The ads plan reads these breaks, so it is recomputed even when kind and window match the
        // previous form.
        UpdateAdsSummary();
        // Matching ignores the case of the category; a phrase or category not among Targets leaves
        // SelectedTarget null.
        SelectedTarget = Targets.FirstOrDefault(target =>
            target.PhraseId == schedule.PhraseId
            && string.Equals(target.Category, schedule.Category, StringComparison.OrdinalIgnoreCase));
        StatusText = schedule.IsActive
            ? "Agenda selecionada: ATIVA e em execução."
            : "Agenda selecionada: DESATIVADA.";
    }

    /// <summary>
    /// Combines the checked days into flags; with every box cleared the result is WeekDays.None,
    /// which SaveAsync rejects.
    /// </summary>
    private WeekDays BuildDays()
    {
        var days = WeekDays.None;
        if (Monday) days |= WeekDays.Monday;
        if (Tuesday) days |= WeekDays.Tuesday;
        if (Wednesday) days |= WeekDays.Wednesday;
        if (Thursday) days |= WeekDays.Thursday;
        if (Friday) days |= WeekDays.Friday;
        if (Saturday) days |= WeekDays.Saturday;
        if (Sunday) days |= WeekDays.Sunday;
        return days;
    }

    /// <summary>What an advertisements set uses as its cadence when it cannot distribute.</summary>
    private int AdsFallbackInterval(int windowMinutes)
    {
        // The total daily plays of all cached ads phrases sets the gap over the window. A null gap
        // uses the template fallback; otherwise the gap is truncated and raised to at least one
        // minute, so 0.8 becomes 1 and 48.7 becomes 48.
        var total = AdDistribution.TotalPlays(_adPhrases.Select(ToAdEntry));
        var gap = AdDistribution.Gap(windowMinutes, total);
        return gap is null ? ScheduleTemplates.AdsFallbackIntervalMinutes : Math.Max(1, (int)gap.Value);
    }

    /// <summary>The open runs of the current form.</summary>
    private IReadOnlyList<MinuteRange> OpenRanges(int start, int end)
    {
        // Without a selection the window is a single range, so 05:00–21:00 gives 300 to 1260; an
        // end at or before the start gives no open time.
        if (SelectedSchedule is null)
            return end <= start ? Array.Empty<MinuteRange>() : [new MinuteRange(start, end)];

        // With a selection, a copy carrying the form's window asks the schedule for its open runs,
        // so its breaks are taken out; the record in the list is not changed.
        return SelectedSchedule with { WindowStartMinutes = start, WindowEndMinutes = end } is { } preview
            ? preview.OpenRanges()
            : [];
    }

    private int OpenMinutes(int start, int end)
        => OpenRanges(start, end).Sum(range => range.Length);

    /// <summary>The daily-plays capacity note across active advertisements sets, or null when all fit.</summary>
    public string? ActiveAdsCapacityWarning()
    {
        // Every active distributed schedule in Items is checked against the same total, using its
        // own saved window and breaks rather than the form; the first one with a warning is
        // returned as "name: warning", otherwise null.
        var total = AdDistribution.TotalPlays(_adPhrases.Select(ToAdEntry));
        return Items
            .Where(schedule => schedule.IsActive && schedule.Kind == ScheduleKind.Distributed)
            .Select(schedule => (
                schedule.Name,
                AdDistribution.CapacityWarning(
                    AdDistribution.Capacity(schedule.OpenRanges().Sum(range => range.Length), _minimumIntervalMinutes), total)))
            .Where(item => item.Item2 is not null)
            .Select(item => item.Item1 + ": " + item.Item2!)
            .FirstOrDefault();
    }

    /// <summary>
    /// Phrases without a daily count use the library default.
    /// </summary>
    private static AdEntry ToAdEntry(Phrase phrase) => new(phrase.Id, phrase.DailyPlays ?? AdDistribution.DefaultDailyPlays);

    private void UpdateAdsSummary()
    {
        // Everything is reset first so a kind change or a parse error never leaves figures from an
        // earlier state.
        Advertisers.Clear();
        AdsTotalsText = string.Empty;
        AdsWarning = string.Empty;
        if (!IsDistributed)
        {
            AdsSummary = string.Empty;
            return;
        }

        // Advertisers are listed by title, ignoring case under the current culture.
        foreach (var phrase in _adPhrases.OrderBy(phrase => phrase.Title, StringComparer.CurrentCultureIgnoreCase))
            Advertisers.Add(new AdvertiserLine(phrase.Title, ToAdEntry(phrase).DailyPlays));

        int start, end;
        try
        {
            start = ParseClock(WindowStart, "início da janela");
            end = ParseClock(WindowEnd, "fim da janela", allowEndOfDay: true);
        }
        catch (ArgumentException ex)
        {
            // A window that fails to parse shows its format message in place of the plan.
            AdsSummary = ex.Message;
            return;
        }

        var entries = _adPhrases.Select(ToAdEntry).ToList();
        var total = AdDistribution.TotalPlays(entries);
        var capacity = AdDistribution.Capacity(OpenMinutes(start, end), _minimumIntervalMinutes);
        AdsTotalsText = $"{entries.Count} anunciante(s) · soma: {total} vezes ao dia · cabem hoje: {capacity}";
        AdsWarning = AdDistribution.CapacityWarning(capacity, total) ?? string.Empty;

        // With no plays there is no gap to compute, so only the capacity is shown.
        if (total == 0)
        {
            AdsSummary = "Nenhum anúncio ativo. Cadastre frases na categoria Anúncios com as vezes ao dia; "
                + $"cabem até {capacity} vezes por dia nesta janela.";
            return;
        }

        var gap = AdDistribution.Gap(OpenMinutes(start, end), total)!.Value;
        // Titles are keyed by phrase id so each slot in today's plan prints as "HH:mm · title".
        var titles = _adPhrases.ToDictionary(phrase => phrase.Id, phrase => phrase.Title);
        var plan = AdDistribution.PlanDay(DateTimeOffset.Now, OpenRanges(start, end), entries);
        var lines = string.Join("\n", plan.Select(slot => $"{slot.At:HH:mm} · {titles[slot.PhraseId]}"));
        AdsSummary = $"Um anúncio a cada {FormatGap(gap)}. Plano de hoje:\n{lines}";
    }

    private static string FormatGap(double minutes)
    {
        var whole = (int)Math.Floor(minutes);
        // The gap is floored, then split into hours and minutes from 60 upward: 75.6 gives 1h15,
        // and 42.9 gives 42 min.
        return whole >= 60 ? $"{whole / 60}h{whole % 60:00}" : $"{whole} min";
    }

    internal static int ParseClock(string value, string field, bool allowEndOfDay = false)
    {
        // Needs one colon between two integers, minutes 0–59 and hours 0–24; 24 is accepted only
        // as 24:00 with allowEndOfDay, for a window running to midnight. "21:00" gives 1260 and
        // "24:00" gives 1440; anything else throws ArgumentException naming the field.
        var parts = value.Trim().Split(':');
        if (parts.Length != 2
            || !int.TryParse(parts[0], out var hour)
            || !int.TryParse(parts[1], out var minute)
            || minute is < 0 or > 59
            || hour is < 0 or > 24
            || hour == 24 && (!allowEndOfDay || minute != 0))
            throw new ArgumentException($"Informe {field} no formato HH:mm.");
        return hour * 60 + minute;
    }

    /// <summary>
    /// Inverse of ParseClock for non-negative values: 1260 gives 21:00 and 1440 gives 24:00.
    /// </summary>
    internal static string FormatClock(int minutes) => $"{minutes / 60:00}:{minutes % 60:00}";
}
