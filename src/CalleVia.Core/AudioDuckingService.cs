/*
 * Plays an announcement over background music by lowering the audio sessions of a named process
 * and then putting their volume back, one announcement at a time. PlayAsync validates the request,
 * takes the gate, pauses the optional leveler, captures a snapshot of the sessions, stores it for
 * recovery, ducks, plays, and then restores and clears the stored snapshot. RecoverPendingAsync
 * loads a snapshot left in the store and restores it with a fixed fade. Both methods share the
 * same semaphore, so a recovery never overlaps an announcement.
 */
namespace CalleVia.Core;

/// <summary>
/// Opcional: pausa o nivelador de volume enquanto uma locução toca. Sem isso,
/// o nivelador veria a queda imposta pelo ducking como "o Spotify abaixou sozinho" e
/// puxaria o volume de volta, anulando o ducking.
/// </summary>
public interface IMusicLeveler
{
    /// <summary>
    /// The returned handle ends the suspension when it is disposed; both public methods of the
    /// service hold it with await using until they return.
    /// </summary>
    Task<IAsyncDisposable> SuspendAsync(CancellationToken cancellationToken = default);
}

public sealed class AudioDuckingService
{
    private readonly IAudioSessionController _audioSessions;
    private readonly IAnnouncementPlayer _announcementPlayer;
    private readonly IDuckingRecoveryStore _recoveryStore;
    private readonly IMusicLeveler? _leveler;
    /// <summary>
    /// Single permit: PlayAsync rejects a second concurrent call, and RecoverPendingAsync waits for
    /// the current one to finish.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public AudioDuckingService(
        IAudioSessionController audioSessions,
        IAnnouncementPlayer announcementPlayer,
        IDuckingRecoveryStore recoveryStore,
        IMusicLeveler? leveler = null)
    {
        _audioSessions = audioSessions;
        _announcementPlayer = announcementPlayer;
        _recoveryStore = recoveryStore;
        _leveler = leveler;
    }

    public async Task<DuckingResult> PlayAsync(
        DuckingRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ProcessName);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.AudioFilePath);
        request.Options.Validate();

        // A zero timeout makes WaitAsync return false at once when the gate is taken, so
        // overlapping announcements fail instead of queuing.
        if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidOperationException("Já existe uma locução em andamento.");
        }

        try
        {
            // O nivelador fica pausado durante toda a locução; senão a queda que o
            // ducking aplica na música seria lida como música baixa demais,
            // e o nivelador puxaria o volume de volta justamente sob a locução.
            await using var levelerPause = await SuspendLevelerAsync(cancellationToken).ConfigureAwait(false);

            var snapshot = await _audioSessions
                .CaptureAsync(request.ProcessName, cancellationToken)
                .ConfigureAwait(false);

            // No session matches the process, so there is nothing to lower or restore and nothing
            // is stored; the result reports zero sessions and zero volume.
            if (snapshot.SessionCount == 0)
            {
                await _announcementPlayer.PlayAsync(
                    request.AudioFilePath,
                    request.OutputDeviceId,
                    request.Options.AnnouncementVolume,
                    cancellationToken).ConfigureAwait(false);

                return new DuckingResult(0, 0, snapshot.OutputDeviceName);
            }

            // Saved before ducking, so if the app stops between ducking and restoring,
            // RecoverPendingAsync can still find the original volumes.
            await _recoveryStore.SaveAsync(snapshot, cancellationToken).ConfigureAwait(false);

            Exception? operationError = null;
            try
            {
                await _audioSessions.DuckAsync(
                    snapshot,
                    request.Options.DuckVolume,
                    request.Options.FadeDown,
                    cancellationToken).ConfigureAwait(false);

                await _announcementPlayer.PlayAsync(
                    request.AudioFilePath,
                    request.OutputDeviceId,
                    request.Options.AnnouncementVolume,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // The error is kept instead of rethrown, so the restore below runs even when
                // ducking or playback fails or is cancelled.
                operationError = exception;
            }

            try
            {
                // CancellationToken.None makes a cancelled announcement still bring the music
                // back.
                await _audioSessions.RestoreAsync(
                    snapshot,
                    request.Options.FadeUp,
                    CancellationToken.None).ConfigureAwait(false);

                await _recoveryStore.ClearAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception restoreError)
            {
                // Because ClearAsync sits after RestoreAsync, a failed restore leaves the snapshot
                // in the store for a later RecoverPendingAsync call.
                throw operationError is null
                    ? new InvalidOperationException("Não foi possível restaurar o volume original.", restoreError)
                    : new AggregateException(
                        "A locução falhou e o volume também não pôde ser restaurado.",
                        operationError,
                        restoreError);
            }

            // Reached only when the restore succeeded but ducking or playback had failed.
            if (operationError is not null)
            {
                throw new InvalidOperationException(
                    "A locução falhou, mas o volume original foi restaurado com segurança.",
                    operationError);
            }

            return new DuckingResult(
                snapshot.SessionCount,
                snapshot.RepresentativeVolumePercent,
                snapshot.OutputDeviceName);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> RecoverPendingAsync(CancellationToken cancellationToken = default)
    {
        // Unlike PlayAsync, this waits for the gate, so recovery runs after any announcement in
        // progress.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            await using var levelerPause = await SuspendLevelerAsync(cancellationToken).ConfigureAwait(false);

            var snapshot = await _recoveryStore.LoadAsync(cancellationToken).ConfigureAwait(false);
            if (snapshot is null)
            {
                return false;
            }

            // The request's options are not available here, so recovery uses a fixed 500 ms fade.
            await _audioSessions.RestoreAsync(
                snapshot,
                TimeSpan.FromMilliseconds(500),
                CancellationToken.None).ConfigureAwait(false);

            await _recoveryStore.ClearAsync(CancellationToken.None).ConfigureAwait(false);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Sem leveler conectado (testes, ou app sem o recurso), não há o que pausar.</summary>
    private async Task<IAsyncDisposable> SuspendLevelerAsync(CancellationToken cancellationToken) =>
        _leveler is null ? NoPause.Instance : await _leveler.SuspendAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Shared no-op handle returned when no leveler is connected, so callers can dispose it the
    /// same way.
    /// </summary>
    private sealed class NoPause : IAsyncDisposable
    {
        public static NoPause Instance { get; } = new();

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
