/*
 * Captures, ducks and restores the per-application volume of Windows audio render sessions through
 * NAudio's Core Audio wrappers. CaptureAsync walks the active output endpoints and keeps the
 * sessions that pass ShouldCaptureSession. For each kept session it records the endpoint, instance
 * id, process, volume and mute into a snapshot. DuckAsync and RestoreAsync turn that snapshot into
 * per-session target volumes and pass them to FadeAsync. FadeAsync finds the live sessions again
 * by endpoint and instance id and moves their volume along a smoothstep curve. No state is kept
 * between calls, so a restore needs the snapshot that was taken before ducking.
 */
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using CalleVia.Core;
using System.Diagnostics;

namespace CalleVia.Audio;

public sealed class WindowsAudioSessionController : IAudioSessionController
{
    /// <summary>
    /// Length of one fade tick. A fade of duration d takes ceil(d / 25 ms) steps, so 300 ms gives
    /// 12 steps.
    /// </summary>
    private const int FadeStepMilliseconds = 25;

    public Task<AudioSourceSnapshot> CaptureAsync(string processName, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var normalizedName = NormalizeProcessName(processName);
        // When this is true, ShouldCaptureSession uses the active-session rule instead of matching
        // by name.
        var captureAllPlayers = MusicSourceSelection.IsAllPlayers(normalizedName);
        var currentProcessId = Environment.ProcessId;
        var sessions = new List<AudioSessionVolume>();
        var outputNames = new List<string>();

        using var enumerator = new MMDeviceEnumerator();
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each endpoint is disposed after its sessions are read, and each session control is
            // disposed at the end of its loop iteration.
            using (device)
            {
                var sessionManager = device.AudioSessionManager;
                var sessionCount = sessionManager.Sessions.Count;
                for (var index = 0; index < sessionCount; index++)
                {
                    using var control = sessionManager.Sessions[index];
                    // The checked cast throws OverflowException for an id above int.MaxValue,
                    // which aborts the whole capture instead of wrapping to a negative id.
                    var sessionProcessId = checked((int)control.GetProcessID);
                    // This is an empty string when the process has exited or cannot be opened, and
                    // all-players mode rejects such sessions.
                    var detectedProcessName = TryGetProcessName(control.GetProcessID);
                    if (!ShouldCaptureSession(
                            captureAllPlayers,
                            normalizedName,
                            sessionProcessId,
                            currentProcessId,
                            detectedProcessName,
                            control.State))
                    {
                        continue;
                    }

                    // One entry is added per captured session, so a device with several matches
                    // repeats here; the duplicates are removed below.
                    outputNames.Add(device.FriendlyName);
                    sessions.Add(new(
                        device.ID,
                        control.GetSessionInstanceIdentifier,
                        sessionProcessId,
                        detectedProcessName,
                        control.SimpleAudioVolume.Volume,
                        control.SimpleAudioVolume.Mute));
                }
            }
        }

        // With no matches the default device name is reported. Otherwise the distinct device names
        // are joined case-insensitively, for example "Speakers + Headphones".
        var outputName = sessions.Count == 0
            ? GetDefaultOutputName(enumerator)
            : string.Join(
                " + ",
                outputNames.Distinct(StringComparer.OrdinalIgnoreCase));

        // All the work above runs synchronously, so the returned Task is already complete.
        return Task.FromResult(new AudioSourceSnapshot(
            normalizedName,
            outputName,
            DateTimeOffset.Now,
            sessions));
    }

    public Task DuckAsync(
        AudioSourceSnapshot snapshot,
        float maximumVolume,
        TimeSpan duration,
        CancellationToken cancellationToken = default)
    {
        // ToDictionary throws ArgumentException if two snapshot sessions share an instance id.
        // Ducking never raises a volume: with a maximum of 0.5, a session at 0.3 stays at 0.3 and
        // one at 0.8 fades to 0.5.
        var targets = snapshot.Sessions.ToDictionary(
            session => session.SessionInstanceId,
            session => Math.Min(session.OriginalVolume, maximumVolume),
            StringComparer.Ordinal);
        // Passing false leaves mute untouched while ducking.
        return FadeAsync(snapshot, targets, duration, false, cancellationToken);
    }

    public Task RestoreAsync(
        AudioSourceSnapshot snapshot,
        TimeSpan duration,
        CancellationToken cancellationToken = default)
    {
        // The targets are the captured volumes, whatever the sessions were changed to after the
        // capture.
        var targets = snapshot.Sessions.ToDictionary(
            session => session.SessionInstanceId,
            session => session.OriginalVolume,
            StringComparer.Ordinal);
        return FadeAsync(snapshot, targets, duration, true, cancellationToken);
    }

    private static async Task FadeAsync(
        AudioSourceSnapshot snapshot,
        IReadOnlyDictionary<string, float> targets,
        TimeSpan duration,
        bool restoreMute,
        CancellationToken cancellationToken)
    {
        using var enumerator = new MMDeviceEnumerator();
        // Start volumes are read from the live sessions now, so a fade begins at the current level
        // rather than the snapshot level.
        var liveSessions = FindLiveSessions(enumerator, snapshot, targets);

        try
        {
            // Sessions that ended after the capture are not found, and if none remain the fade
            // returns at once.
            if (liveSessions.Count == 0)
            {
                return;
            }

            // A zero or negative duration gives a single step that jumps straight to the target.
            var steps = duration <= TimeSpan.Zero
                ? 1
                : Math.Max(1, (int)Math.Ceiling(duration.TotalMilliseconds / FadeStepMilliseconds));
            for (var step = 1; step <= steps; step++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var progress = step / (double)steps;
                // Smoothstep 3p²−2p³ gives 0.15625 at p=0.25 and 0.5 at p=0.5, so the volume
                // changes gently at both ends of the fade.
                var eased = progress * progress * (3 - 2 * progress);
                foreach (var session in liveSessions)
                {
                    session.Session.SimpleAudioVolume.Volume = (float)(
                        session.StartVolume +
                        ((session.TargetVolume - session.StartVolume) * eased));
                }

                // There is no delay after the last step, so n steps wait n−1 ticks.
                if (step < steps)
                {
                    // Cancellation here throws and leaves the volumes mid-fade without restoring
                    // mute, but the finally block still disposes the sessions.
                    await Task.Delay(FadeStepMilliseconds, cancellationToken)
                        .ConfigureAwait(false);
                }
            }

            // Writing the exact target removes any rounding from the interpolation. On restore the
            // captured mute state is also put back.
            foreach (var session in liveSessions)
            {
                session.Session.SimpleAudioVolume.Volume = session.TargetVolume;
                if (restoreMute)
                {
                    session.Session.SimpleAudioVolume.Mute = session.Snapshot.OriginalMute;
                }
            }
        }
        finally
        {
            // Disposes every control that FindLiveSessions handed out, including on cancellation
            // or error.
            foreach (var session in liveSessions)
            {
                session.Dispose();
            }
        }
    }

    /// <summary>
    /// Matches live sessions to snapshot entries by instance id, and only scans endpoints that
    /// appear in the snapshot.
    /// </summary>
    private static List<LiveSession> FindLiveSessions(
        MMDeviceEnumerator enumerator,
        AudioSourceSnapshot snapshot,
        IReadOnlyDictionary<string, float> targets)
    {
        var sessions = new List<LiveSession>();
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            using (device)
            {
                // Endpoints with no captured session are skipped without enumerating their
                // sessions.
                if (!snapshot.Sessions.Any(item => item.EndpointId == device.ID))
                {
                    continue;
                }

                var sessionManager = device.AudioSessionManager;
                var sessionCount = sessionManager.Sessions.Count;
                for (var index = 0; index < sessionCount; index++)
                {
                    // A control that is kept is owned by its LiveSession, and a rejected one is
                    // disposed just below.
                    var control = sessionManager.Sessions[index];
                    var instanceId = control.GetSessionInstanceIdentifier;
                    var original = snapshot.Sessions.FirstOrDefault(
                        item => item.SessionInstanceId == instanceId);
                    // Drops sessions that are not in the snapshot or have no target.
                    if (original is null || !targets.TryGetValue(instanceId, out var target))
                    {
                        control.Dispose();
                        continue;
                    }

                    sessions.Add(new(
                        control,
                        original,
                        control.SimpleAudioVolume.Volume,
                        target));
                }
            }
        }

        return sessions;
    }

    internal static string NormalizeProcessName(string processName)
    {
        // Trims the input, strips any directory and drops ".exe" case-insensitively: "
        // C:\Apps\Player.EXE " becomes "Player".
        var normalized = Path.GetFileName(processName.Trim());
        return normalized.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? normalized[..^4]
            : normalized;
    }

    internal static bool ShouldCaptureSession(
        bool captureAllPlayers,
        string requestedProcessName,
        int processId,
        int ownProcessId,
        string detectedProcessName,
        AudioSessionState state)
    {
        // Named mode compares only the process name and ignores the session state, so inactive
        // sessions of that app are captured too.
        if (!captureAllPlayers)
        {
            return string.Equals(
                detectedProcessName,
                requestedProcessName,
                StringComparison.OrdinalIgnoreCase);
        }

        // All-players mode keeps a session only if it is active, its process id is not 0, it does
        // not belong to this process, and its process name was resolved.
        return state == AudioSessionState.AudioSessionStateActive &&
            processId != 0 &&
            processId != ownProcessId &&
            !string.IsNullOrWhiteSpace(detectedProcessName);
    }

    internal static string TryGetProcessName(uint processId)
    {
        try
        {
            // An overflow from the checked cast also falls into the catch below.
            using var process = Process.GetProcessById(checked((int)processId));
            return process.ProcessName;
        }
        catch
        {
            // Any failure, such as an exited process, denied access or an overflow, yields an
            // empty name rather than an exception.
            return string.Empty;
        }
    }

    private static string GetDefaultOutputName(MMDeviceEnumerator enumerator)
    {
        try
        {
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            return device.FriendlyName;
        }
        catch
        {
            // Text used in place of a device name when no default render device can be obtained.
            return "Saída padrão do Windows indisponível";
        }
    }

    /// <summary>
    /// Pairs a live control with its snapshot entry, its volume at the start of the fade and its
    /// target; disposing it releases the control.
    /// </summary>
    private sealed record LiveSession(
        AudioSessionControl Session,
        AudioSessionVolume Snapshot,
        float StartVolume,
        float TargetVolume) : IDisposable
    {
        public void Dispose() => Session.Dispose();
    }
}
