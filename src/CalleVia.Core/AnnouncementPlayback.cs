/*
 * Announcements play strictly one at a time. Each caller writes a request plus its own completion
 * source into an unbounded channel, and a single worker loop, started by the constructor, reads
 * the items in arrival order. For each item the worker runs PlayAsync, which loads settings, may
 * skip a scheduled request that falls inside the minimum interval, plays the audio through the
 * ducking service, logs and then writes a history entry. The worker then completes the caller's
 * task and raises PlaybackCompleted. DisposeAsync closes the channel and waits for the worker to
 * stop.
 */
using System.Linq;
using System.Threading.Channels;

namespace CalleVia.Core;

/// <summary>
/// BypassMinimumInterval is only read for requests whose origin is Schedule; other origins are
/// never checked against the interval.
/// </summary>
public sealed record AnnouncementRequest(Phrase Phrase, PlaybackOrigin Origin, bool BypassMinimumInterval = false);

public interface IAnnouncementQueue
{
    event EventHandler<PlaybackHistoryItem>? PlaybackCompleted;
    Task<PlaybackHistoryItem> EnqueueAsync(AnnouncementRequest request, CancellationToken cancellationToken = default);
}

public sealed class AnnouncementQueue : IAnnouncementQueue, IAsyncDisposable
{
    private readonly AudioDuckingService _ducking;
    private readonly ISettingsStore _settingsStore;
    private readonly IHistoryStore _historyStore;
    private readonly ILocalLog _log;
    private readonly TimeProvider _timeProvider;
    private readonly Channel<QueueItem> _channel;
    private readonly Task _worker;
    private readonly CancellationTokenSource _shutdown = new();

    public AnnouncementQueue(AudioDuckingService ducking, ISettingsStore settingsStore, IHistoryStore historyStore, ILocalLog log, TimeProvider? timeProvider = null)
    {
        _ducking = ducking;
        _settingsStore = settingsStore;
        _historyStore = historyStore;
        _log = log;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // One worker reads while any number of callers may write concurrently. Turning off
        // synchronous continuations keeps a writer's thread from running the worker loop inline.
        _channel = Channel.CreateUnbounded<QueueItem>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false
        });
        // The worker runs from construction until DisposeAsync, sharing the shutdown token with
        // it.
        _worker = ProcessQueueAsync(_shutdown.Token);
    }

    public event EventHandler<PlaybackHistoryItem>? PlaybackCompleted;

    public async Task<PlaybackHistoryItem> EnqueueAsync(AnnouncementRequest request, CancellationToken cancellationToken = default)
    {
        // Only the phrase is null-checked here.
        ArgumentNullException.ThrowIfNull(request.Phrase);
        // Continuations run asynchronously so that TrySetResult on the worker does not run the
        // caller's code on the worker thread and hold up the queue.
        var completion = new TaskCompletionSource<PlaybackHistoryItem>(TaskCreationOptions.RunContinuationsAsynchronously);
        await _channel.Writer.WriteAsync(new QueueItem(request, completion, cancellationToken), cancellationToken).ConfigureAwait(false);
        // If the caller's token is cancelled while the item waits, this task stays pending until
        // the worker reaches the item and cancels it.
        return await completion.Task.ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        _channel.Writer.TryComplete();
        // Cancelling right after completing the writer stops the worker once the channel is empty:
        // the reader still hands over the items already queued, so their callers get their results.
        _shutdown.Cancel();
        try { await _worker.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        _shutdown.Dispose();
    }

    private async Task ProcessQueueAsync(CancellationToken shutdownToken)
    {
        await foreach (var item in _channel.Reader.ReadAllAsync(shutdownToken).ConfigureAwait(false))
        {
            // Cancellation is checked only when the item is dequeued, so a cancelled request is
            // dropped without playback or a history entry.
            if (item.CancellationToken.IsCancellationRequested)
            {
                item.Completion.TrySetCanceled(item.CancellationToken);
                continue;
            }
            try
            {
                var result = await PlayAsync(item.Request, item.CancellationToken).ConfigureAwait(false);
                item.Completion.TrySetResult(result);
                // The result is set before the event fires, so an exception from a handler falls
                // into the catch below, where TrySetException has no effect, and the loop
                // continues.
                PlaybackCompleted?.Invoke(this, result);
            }
            catch (OperationCanceledException exception)
            {
                // These catches see only what PlayAsync lets escape: failures from loading
                // settings, reading history, the first log write or recording a skip.
                item.Completion.TrySetCanceled(exception.CancellationToken);
            }
            catch (Exception exception)
            {
                item.Completion.TrySetException(exception);
            }
        }
    }

    private async Task<PlaybackHistoryItem> PlayAsync(AnnouncementRequest request, CancellationToken cancellationToken)
    {
        var settings = await _settingsStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        var now = _timeProvider.GetLocalNow();
        if (!request.BypassMinimumInterval && request.Origin == PlaybackOrigin.Schedule)
        {
            // Example: MinimumIntervalMinutes 10 and the first Success among the 20 recent entries
            // was 7 minutes ago gives a skip, while 12 minutes ago lets it play. If none of the 20
            // entries is a Success, nothing is skipped.
            var recent = await _historyStore.ListRecentAsync(20, cancellationToken).ConfigureAwait(false);
            var lastPlayed = recent.FirstOrDefault(item => item.Result == PlaybackResult.Success);
            if (lastPlayed is not null && now - lastPlayed.OccurredAt < TimeSpan.FromMinutes(settings.MinimumIntervalMinutes))
            {
                // A skip is returned as a normal result with a history entry, so it also raises
                // PlaybackCompleted.
                return await RecordAsync(request.Phrase, PlaybackResult.Skipped, "Ignorada pelo intervalo mínimo entre locuções.", now, cancellationToken).ConfigureAwait(false);
            }
        }

        await _log.WriteAsync("ducking.iniciado", $"Frase: {request.Phrase.Title}; fonte: {settings.MusicProcessName}", cancellationToken: cancellationToken).ConfigureAwait(false);
        try
        {
            var duckingRequest = new DuckingRequest(
                settings.MusicProcessName,
                request.Phrase.AudioFilePath,
                new DuckingOptions(
                    settings.DuckVolume,
                    TimeSpan.FromMilliseconds(settings.FadeDownMilliseconds),
                    TimeSpan.FromMilliseconds(settings.FadeUpMilliseconds),
                    settings.AnnouncementVolume),
                settings.OutputDeviceId);
            var result = await _ducking.PlayAsync(duckingRequest, cancellationToken).ConfigureAwait(false);
            await _log.WriteAsync("locucao.concluida", result.SessionCount == 0
                ? $"Frase: {request.Phrase.Title}; sem música ativa, tocada sem abaixar volume"
                : $"Frase: {request.Phrase.Title}; volume restaurado", cancellationToken: cancellationToken).ConfigureAwait(false);
            // OccurredAt is the time captured before playback, not when playback ended.
            return await RecordAsync(request.Phrase, PlaybackResult.Success, null, now, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // CancellationToken.None lets the log and history writes go through even when the
            // caller's token caused the failure.
            await _log.WriteAsync("locucao.falhou", $"Frase: {request.Phrase.Title}", exception, CancellationToken.None).ConfigureAwait(false);
            return await RecordAsync(request.Phrase, PlaybackResult.Error, exception.Message, now, CancellationToken.None).ConfigureAwait(false);
        }
    }

    private async Task<PlaybackHistoryItem> RecordAsync(Phrase phrase, PlaybackResult result, string? error, DateTimeOffset occurredAt, CancellationToken cancellationToken)
    {
        var entry = new PlaybackHistoryItem(0, occurredAt, phrase.Id, phrase.Title, phrase.Category, result, error);
        // The entry is stored with Id 0, and the returned copy carries the id that the store gives
        // back.
        var id = await _historyStore.AddAsync(entry, cancellationToken).ConfigureAwait(false);
        return entry with { Id = id };
    }

    private sealed record QueueItem(
        AnnouncementRequest Request,
        TaskCompletionSource<PlaybackHistoryItem> Completion,
        CancellationToken CancellationToken);
}
