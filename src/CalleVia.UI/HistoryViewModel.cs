/*
 * Loads recent playback history from an IHistoryStore and turns it into display-ready rows, plus a
 * status line and a refresh command. RefreshAsync is the only loader. IsBusy brackets each load
 * and, through the command's CanExecute, disables refresh while a load is running. Rows hold
 * preformatted strings, so sorting or filtering on raw times or results has to happen before the
 * rows are built.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using CalleVia.Core;

namespace CalleVia.UI;

public sealed record HistoryRow(long Id, string When, string Title, string Category, string Result, string? Error);

public sealed class HistoryViewModel : ViewModelBase
{
    private readonly IHistoryStore _historyStore;
    private readonly AsyncCommand _refreshCommand;
    private bool _isBusy;
    private string _statusText = "Carregando histórico…";

    public HistoryViewModel(IHistoryStore historyStore)
    {
        _historyStore = historyStore;
        _refreshCommand = new AsyncCommand(RefreshAsync, () => !IsBusy);
    }

    public ObservableCollection<HistoryRow> Items { get; } = new();
    public ICommand RefreshCommand => _refreshCommand;

    public string StatusText { get => _statusText; private set => SetField(ref _statusText, value); }

    public bool IsBusy
    {
        get => _isBusy;
        // CanExecuteChanged is raised only when SetField reports a change, so the bound command
        // re-evaluates on each busy transition.
        private set { if (SetField(ref _isBusy, value)) _refreshCommand.RaiseCanExecuteChanged(); }
    }

    public async Task RefreshAsync()
    {
        IsBusy = true;
        try
        {
            IReadOnlyList<PlaybackHistoryItem> items = await _historyStore.ListRecentAsync(300);
            // The list is cleared only after the store call succeeds, so a failed load keeps the
            // previous rows and changes only the status text.
            Items.Clear();
            foreach (PlaybackHistoryItem item in items)
            {
                Items.Add(new HistoryRow(
                    item.Id,
                    item.OccurredAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"),
                    item.PhraseTitle,
                    item.Category,
                    Translate(item.Result),
                    item.Error));
            }
            // A single row yields "1 registro(s) mais recente(s).".
            StatusText = Items.Count == 0 ? "Nenhuma locução registrada ainda." : $"{Items.Count} registro(s) mais recente(s).";
        }
        catch (Exception exception)
        {
            StatusText = "Não foi possível carregar o histórico: " + exception.Message;
        }
        finally
        {
            // This reset runs in finally, so the command is re-enabled even after a failed load.
            IsBusy = false;
        }
    }

    /// <summary>
    /// An enum value with no mapping falls back to its name instead of throwing.
    /// </summary>
    private static string Translate(PlaybackResult result) => result switch
    {
        PlaybackResult.Success => "Concluída",
        PlaybackResult.Skipped => "Ignorada",
        PlaybackResult.Error => "Falhou",
        _ => result.ToString()
    };
}
