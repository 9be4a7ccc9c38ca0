/*
 * Models the editable hours of one weekday as a list of open periods whose times are chosen from
 * 15-minute lists. DayHoursRow owns its OpenPeriodRow items and passes each one a callback to its
 * own Remove, so a period's remove command takes it out of the day. Removal never drops the last
 * period, and only periods after the first show as removable. Switching a day open when it has no
 * periods seeds a default period.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CalleVia.Core;

namespace CalleVia.UI;

// One open period of a day: opening and closing time picked from 15-minute steps.
public sealed class OpenPeriodRow : ViewModelBase
{
    public const int StepMinutes = 15;

    private string _openTime;
    private string _closeTime;
    private bool _canRemove;

    public OpenPeriodRow(int openMinutes, int closeMinutes, Action<OpenPeriodRow> remove)
    {
        _openTime = ScheduleLibraryViewModel.FormatClock(openMinutes);
        _closeTime = ScheduleLibraryViewModel.FormatClock(closeMinutes);
        // Opening choices span minutes 0 to 1425 and closing choices 15 to 1440 in 15-minute
        // steps, giving 96 entries each: (1425 − 0) / 15 + 1 = 96.
        OpenOptions = WithValue(Times(first: 0, last: 23 * 60 + 45), _openTime);
        CloseOptions = WithValue(Times(first: StepMinutes, last: 24 * 60), _closeTime);
        RemoveCommand = new AsyncCommand(() =>
        {
            remove(this);
            return Task.CompletedTask;
        });
    }

    public IReadOnlyList<string> OpenOptions { get; }

    public IReadOnlyList<string> CloseOptions { get; }

    public ICommand RemoveCommand { get; }

    public string Open { get => _openTime; set => SetField(ref _openTime, value); }

    public string Close { get => _closeTime; set => SetField(ref _closeTime, value); }

    public bool CanRemove { get => _canRemove; set => SetField(ref _canRemove, value); }

    private static List<string> Times(int first, int last) =>
        Enumerable.Range(0, (last - first) / StepMinutes + 1)
            .Select(index => ScheduleLibraryViewModel.FormatClock(first + index * StepMinutes))
            .ToList();

    private static IReadOnlyList<string> WithValue(List<string> options, string value)
    {
        // A loaded time that is off the 15-minute grid is added and the list is re-sorted
        // ordinally, so the current value stays selectable.
        if (!options.Contains(value))
        {
            options.Add(value);
            options.Sort(StringComparer.Ordinal);
        }
        return options;
    }
}

// One weekday with its open periods.
public sealed class DayHoursRow : ViewModelBase
{
    public const int DefaultOpen = 6 * 60;

    public const int DefaultClose = 22 * 60;

    private bool _isOpen;

    public ObservableCollection<OpenPeriodRow> Periods { get; } = new();

    public DayHoursRow(DayOfWeek day)
    {
        Day = day;
        Name = WeekDayNames.Long(day);
        AddPeriodCommand = new AsyncCommand(() =>
        {
            AddNextPeriod();
            return Task.CompletedTask;
        });
    }

    public DayOfWeek Day { get; }

    public string Name { get; }

    public ICommand AddPeriodCommand { get; }

    public bool IsOpen
    {
        get => _isOpen;
        set
        {
            // The default 06:00–22:00 period is added only when the day actually switches to open
            // and has no periods.
            if (!SetField(ref _isOpen, value) || !value || Periods.Count != 0) return;
            AddPeriod(DefaultOpen, DefaultClose);
        }
    }

    public void SetPeriods(IEnumerable<MinuteRange> periods)
    {
        Periods.Clear();
        foreach (var period in periods) AddPeriod(period.Start, period.End);
    }

    public void AddPeriod(int open, int close)
    {
        Periods.Add(new OpenPeriodRow(open, close, Remove));
        RefreshRemovable();
    }

    private void AddNextPeriod()
    {
        // The new period opens an hour after the last close and lasts four hours, clamped to the
        // day. With no periods, 300 + 60 gives 06:00–10:00; after a 22:00 close it is 23:00–24:00;
        // after a 24:00 close it starts at 23:30.
        var previousClose = Periods.Count == 0
            ? 5 * 60
            : ScheduleLibraryViewModel.ParseClock(Periods[^1].Close, "o fechamento", allowEndOfDay: true);
        var open = Math.Min(previousClose + 60, 24 * 60 - 30);
        var close = Math.Min(open + 240, 24 * 60);
        AddPeriod(open, close);
        // IsOpen is set after the period is added, so the setter finds a period and adds no
        // default.
        IsOpen = true;
    }

    private void Remove(OpenPeriodRow period)
    {
        // The last remaining period cannot be removed, which matches CanRemove being false for the
        // first row.
        if (Periods.Count <= 1) return;
        Periods.Remove(period);
        RefreshRemovable();
    }

    private void RefreshRemovable()
    {
        for (var index = 0; index < Periods.Count; index++)
            Periods[index].CanRemove = index > 0;
    }
}
