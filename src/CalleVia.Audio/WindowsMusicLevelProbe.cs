/*
 * Reads the peak meter level, volume and mute of the audio sessions chosen by
 * WindowsAudioSessionController's selection rules. The session controls stay open between calls.
 * Read rebuilds the cached set when the process name changes or when more than two seconds have
 * passed since the last rebuild. SetVolume acts only on sessions in that cache. The cache owns the
 * controls and disposes them on each rebuild and on Dispose.
 */
using NAudio.CoreAudioApi;
using CalleVia.Core;

namespace CalleVia.Audio;

public sealed class WindowsMusicLevelProbe : IMusicLevelProbe, IDisposable
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Keyed by session instance id, which is also the reading id that callers pass back to
    /// SetVolume.
    /// </summary>
    private readonly Dictionary<string, AudioSessionControl> _sessions = new(StringComparer.Ordinal);
    private string? _processName;
    /// <summary>
    /// MinValue forces a rebuild on the first Read.
    /// </summary>
    private DateTimeOffset _refreshedAt = DateTimeOffset.MinValue;

    public IReadOnlyList<MusicLevelReading> Read(string processName)
    {
        // The raw name is compared here, not the normalized one, so switching between "player" and
        // "Player.exe" triggers a rebuild.
        if (!string.Equals(processName, _processName, StringComparison.OrdinalIgnoreCase) ||
            DateTimeOffset.UtcNow - _refreshedAt > RefreshInterval)
        {
            Refresh(processName);
        }

        var readings = new List<MusicLevelReading>(_sessions.Count);
        foreach (var (sessionId, session) in _sessions)
        {
            try
            {
                readings.Add(new(
                    sessionId,
                    session.AudioMeterInformation.MasterPeakValue,
                    session.SimpleAudioVolume.Volume,
                    session.SimpleAudioVolume.Mute));
            }
            catch
            {
                // A session that throws is left out of this result and forces a rebuild on the
                // next Read.
                _refreshedAt = DateTimeOffset.MinValue;
            }
        }

        return readings;
    }

    public void SetVolume(string sessionId, float volume)
    {
        // Unknown ids are ignored, and values are clamped to the range 0 to 1, so 1.4 becomes 1.
        if (_sessions.TryGetValue(sessionId, out var session))
        {
            session.SimpleAudioVolume.Volume = Math.Clamp(volume, 0f, 1f);
        }
    }

    public void Dispose()
    {
        Clear();
    }

    private void Refresh(string processName)
    {
        // Disposes the old controls before the cache is refilled.
        Clear();
        _processName = processName;
        _refreshedAt = DateTimeOffset.UtcNow;
        var normalizedName = WindowsAudioSessionController.NormalizeProcessName(processName);
        var captureAllPlayers = MusicSourceSelection.IsAllPlayers(normalizedName);
        var currentProcessId = Environment.ProcessId;

        using var enumerator = new MMDeviceEnumerator();
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            using (device)
            {
                var sessionManager = device.AudioSessionManager;
                var sessionCount = sessionManager.Sessions.Count;
                for (var index = 0; index < sessionCount; index++)
                {
                    var control = sessionManager.Sessions[index];
                    var keep = false;
                    try
                    {
                        var sessionProcessId = checked((int)control.GetProcessID);
                        // The && order means TryAdd runs only for matching sessions. TryAdd
                        // returns false for a duplicate instance id, and that control is then
                        // disposed.
                        keep = WindowsAudioSessionController.ShouldCaptureSession(
                            captureAllPlayers,
                            normalizedName,
                            sessionProcessId,
                            currentProcessId,
                            WindowsAudioSessionController.TryGetProcessName(control.GetProcessID),
                            control.State) &&
                            _sessions.TryAdd(control.GetSessionInstanceIdentifier, control);
                    }
                    finally
                    {
                        // Disposes a control that was not stored, even when GetProcessID or the
                        // checked cast throws.
                        if (!keep)
                        {
                            control.Dispose();
                        }
                    }
                }
            }
        }
    }

    private void Clear()
    {
        foreach (var session in _sessions.Values)
        {
            session.Dispose();
        }

        _sessions.Clear();
    }
}
