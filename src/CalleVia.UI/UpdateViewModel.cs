using System.Windows.Input;
using CalleVia.Update;

namespace CalleVia.UI;

/// <summary>Checks for a new version at start and every few hours, off the UI thread, and offers the restart once one waits in pending.</summary>
public sealed class UpdateViewModel : ViewModelBase
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
    private readonly ReleaseUpdater _updater;
    private readonly PendingUpdateInstaller _installer = new();
    private bool _isReady;
    private bool _isBusy;
    private bool _autoRestartTaken;
    private string _statusText = "Procurando atualizações…";

    public UpdateViewModel(ReleaseUpdater updater)
    {
        _updater = updater;
        RestartCommand = new AsyncCommand(() => { RestartRequested?.Invoke(this, EventArgs.Empty); return Task.CompletedTask; });
    }

    public event EventHandler? RestartRequested;

    public ICommand RestartCommand { get; }
    public bool IsReady { get => _isReady; private set => SetField(ref _isReady, value); }
    public bool IsBusy { get => _isBusy; private set => SetField(ref _isBusy, value); }
    public string StatusText { get => _statusText; private set => SetField(ref _statusText, value); }

    /// <summary>Returns at once; the checks, and any download, run in the background.</summary>
    public Task InitializeAndStartAsync()
    {
        IsReady = _installer.HasPending();
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(CheckInterval);
            do await CheckAsync();
            while (await timer.WaitForNextTickAsync());
        });
        return Task.CompletedTask;
    }

    /// <summary>The hidden window may restart by itself once for each ready update.</summary>
    public bool TakeAutoRestart()
    {
        if (!IsReady || _autoRestartTaken) return false;
        _autoRestartTaken = true;
        return true;
    }

    private async Task CheckAsync()
    {
        IsBusy = true;
        try
        {
            var result = await _updater.CheckAsync();
            StatusText = result.Message;
            IsReady = _installer.HasPending();
        }
        catch (Exception error) { StatusText = "Não foi possível procurar atualizações: " + error.Message; }
        finally { IsBusy = false; }
    }
}
