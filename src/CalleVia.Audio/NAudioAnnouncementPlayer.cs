/*
 * Plays an audio file on a chosen or default render endpoint through WASAPI shared mode and
 * completes when playback stops. PlayAsync bridges the PlaybackStopped event to a
 * TaskCompletionSource, which a stop error faults and the cancellation token cancels. The using
 * declarations dispose the output, reader and device however the await ends.
 */
using CalleVia.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace CalleVia.Audio;

public sealed class NAudioAnnouncementPlayer : IAnnouncementPlayer
{
    public async Task PlayAsync(
        string filePath,
        string? outputDeviceId = null,
        float volume = DuckingOptions.DefaultAnnouncementVolume,
        CancellationToken cancellationToken = default)
    {
        using var enumerator = new MMDeviceEnumerator();
        using var device = ResolveDevice(enumerator, outputDeviceId);
        using var reader = new AudioFileReader(filePath);
        using var output = new WasapiOut(device, AudioClientShareMode.Shared, useEventSync: false, latency: 100);

        var completion = new TaskCompletionSource();
        output.PlaybackStopped += (_, args) =>
        {
            if (args.Exception is not null)
                completion.TrySetException(args.Exception);
            else
                completion.TrySetResult();
        };

        output.Init(reader);
        // Volume is clamped to 0..1, so 1.5 plays at 1 and -0.2 plays at 0.
        reader.Volume = Math.Clamp(volume, 0f, 1f);
        using var registration = cancellationToken.Register(() => completion.TrySetCanceled());

        output.Play();
        await completion.Task.ConfigureAwait(false);
    }

    private static MMDevice ResolveDevice(MMDeviceEnumerator enumerator, string? outputDeviceId)
    {
        if (string.IsNullOrWhiteSpace(outputDeviceId))
            return enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);

        // The first catch rethrows the not-connected error unchanged; without it, the general
        // catch would wrap that error as "not available".
        try
        {
            var device = enumerator.GetDevice(outputDeviceId);
            if (device.State != DeviceState.Active)
            {
                device.Dispose();
                throw new InvalidOperationException("A saída de áudio escolhida não está conectada.");
            }

            return device;
        }
        catch (InvalidOperationException)
        {
            throw;
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException(
                "A saída de áudio escolhida não está disponível.",
                exception);
        }
    }
}
