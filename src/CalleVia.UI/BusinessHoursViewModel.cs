/*
 * Edits the gym's weekly opening hours as one DayHoursRow per weekday and turns them into a
 * validated BusinessHours value. Saving writes the hours into the stored settings and creates
 * template schedules only when none exist yet. Recalculation takes two steps:
 * PreviewRecalculationAsync builds the hours and previews the changes, then RecalculateAsync saves
 * the given hours and applies them. IsBusy disables saving while work runs, and TemplatesChanged
 * fires after templates are created or recalculated.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CalleVia.Core;

namespace CalleVia.UI;

// Business-hours editor: saves the weekly hours and creates or recalculates the template schedules.
public sealed class BusinessHoursViewModel : ViewModelBase
{
    private readonly ISettingsStore _settingsStore;
    private readonly ScheduleTemplateService _templates;
    private readonly AsyncCommand _saveCommand;
    private bool _isBusy;
    private bool _isConfigured;
    private string _statusText = "Informe o horário de funcionamento da academia.";

    public ObservableCollection<DayHoursRow> Days { get; } = new();

    public BusinessHoursViewModel(ISettingsStore settingsStore, ScheduleTemplateService templates)
    {
        _settingsStore = settingsStore;
        _templates = templates;
        // The save command is disabled while IsBusy is true, and the IsBusy setter notifies the
        // command so bound buttons refresh.
        _saveCommand = new AsyncCommand(SaveAsync, () => !IsBusy);
        foreach (var day in BusinessHours.WeekOrder) Days.Add(new DayHoursRow(day));
    }

    public event EventHandler? TemplatesChanged;

    public ICommand SaveCommand => _saveCommand;

    public bool IsConfigured
    {
        get => _isConfigured;
        private set
        {
            if (SetField(ref _isConfigured, value)) OnPropertyChanged(nameof(IsMissing));
        }
    }

    public bool IsMissing => !IsConfigured;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetField(ref _isBusy, value)) _saveCommand.RaiseCanExecuteChanged();
        }
    }

    public string StatusText { get => _statusText; private set => SetField(ref _statusText, value); }

    public async Task InitializeAsync()
    {
        var hours = (await _settingsStore.LoadAsync(CancellationToken.None)).BusinessHours;
        // A null BusinessHours means the hours were never saved, which drives both IsConfigured
        // and the defaults below.
        IsConfigured = hours is not null;
        foreach (var row in Days)
        {
            var day = hours?.For(row.Day);
            if (day is not null && day.IsOpen)
            {
                row.SetPeriods(day.OpenPeriods);
                row.IsOpen = true;
            }
            else
            {
                row.SetPeriods(Array.Empty<MinuteRange>());
                // Forcing IsOpen to false after clearing the periods makes the next assignment a
                // real change. When nothing is configured, every day except Sunday therefore opens
                // with the setter's default 06:00–22:00 period, while configured closed days stay
                // closed and empty.
                row.IsOpen = false;
                row.IsOpen = hours is null && row.Day != DayOfWeek.Sunday;
            }
        }
        StatusText = IsConfigured
            ? "Horário carregado. Salvar o horário não muda as agendas existentes."
            : "Informe o horário de funcionamento para criar as agendas-modelo.";
    }

    /// <summary>
    /// Builds and validates the hours from the rows and previews the template changes without
    /// saving anything. On any failure the message goes to StatusText and null is returned instead
    /// of an exception.
    /// </summary>
    public async Task<(BusinessHours, ScheduleTemplateChanges)?> PreviewRecalculationAsync()
    {
        try
        {
            var hours = BuildHours();
            var changes = await _templates.PreviewAsync(hours, CancellationToken.None);
            return (hours, changes);
        }
        catch (Exception ex)
        {
            StatusText = "Não foi possível calcular: " + ex.Message;
            return null;
        }
    }

    public async Task RecalculateAsync(BusinessHours hours)
    {
        IsBusy = true;
        try
        {
            // The hours are saved before the templates are applied, so if ApplyAsync throws, the
            // new hours are already stored and the error shows in StatusText.
            await SaveHoursAsync(hours);
            var changes = await _templates.ApplyAsync(hours, CancellationToken.None);
            StatusText = $"Agenda recalculada: {changes.Recalculated.Count} atualizada(s), {changes.Added.Count} nova(s), {changes.Removed.Count} removida(s). "
                + "Todas estão DESATIVADAS: revise e ative na aba Agendas."
                + (changes.BackupPath == null ? "" : " Cópia do banco: " + changes.BackupPath);
            TemplatesChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            StatusText = "Não foi possível recalcular: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SaveAsync()
    {
        IsBusy = true;
        try
        {
            var hours = BuildHours();
            await SaveHoursAsync(hours);
            // Templates are generated from the hours only when none exist yet. Otherwise saving
            // leaves them as they are until a recalculation.
            if (!await _templates.HasTemplatesAsync(CancellationToken.None))
            {
                var changes = await _templates.ApplyAsync(hours, CancellationToken.None);
                StatusText = $"Horário salvo. {changes.Added.Count} agenda(s)-modelo criada(s), todas DESATIVADAS: "
                    + "revise e ative na aba Agendas.";
                TemplatesChanged?.Invoke(this, EventArgs.Empty);
                return;
            }
            StatusText = "Horário salvo. As agendas existentes não mudaram; use RECALCULAR AGENDA para aplicá-lo.";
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

    private async Task SaveHoursAsync(BusinessHours hours)
    {
        var settings = await _settingsStore.LoadAsync(CancellationToken.None);
        // The full settings are reloaded and copied with only BusinessHours replaced, so every
        // other stored setting is written back as loaded.
        await _settingsStore.SaveAsync(settings with { BusinessHours = hours }, CancellationToken.None);
        IsConfigured = true;
    }

    private BusinessHours BuildHours()
    {
        // Each open row becomes DayHours.Open with its periods parsed to minutes; the closing time
        // is parsed with end of day allowed and the opening time without. Closed rows become
        // DayHours.Closed even if they still hold periods.
        var hours = new BusinessHours(Days.Select(row => row.IsOpen
            ? DayHours.Open(row.Day, row.Periods.Select(period => new MinuteRange(
                ScheduleLibraryViewModel.ParseClock(period.Open, "a abertura de " + row.Name.ToLowerInvariant(), false),
                ScheduleLibraryViewModel.ParseClock(period.Close, "o fechamento de " + row.Name.ToLowerInvariant(), true))).ToArray())
            : DayHours.Closed(row.Day)).ToList());
        // Any exception Validate throws stops SaveAsync and PreviewRecalculationAsync before they
        // save or preview the hours.
        hours.Validate();
        return hours;
    }
}
