/*
 * Lists output choices, starting with an entry whose empty id stands for the Windows default,
 * which the player's ResolveDevice maps to the default endpoint. Each active render endpoint
 * follows, flagged when its ID matches the default's ignoring case, so the default device appears
 * twice.
 */
using CalleVia.Core;
using NAudio.CoreAudioApi;

namespace CalleVia.Audio;

public sealed class WindowsAudioDeviceCatalog : IAudioDeviceCatalog
{
    public IReadOnlyList<AudioOutputDevice> ListActiveOutputs()
    {
        using var enumerator = new MMDeviceEnumerator();
        using var defaultDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        var devices = new List<AudioOutputDevice>
        {
            new(
                string.Empty,
                "Padrão do Windows — " + defaultDevice.FriendlyName,
                true)
        };

        foreach (var endpoint in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            using (endpoint)
            {
                devices.Add(new AudioOutputDevice(
                    endpoint.ID,
                    endpoint.FriendlyName,
                    string.Equals(endpoint.ID, defaultDevice.ID, StringComparison.OrdinalIgnoreCase)));
            }
        }

        return devices;
    }
}
