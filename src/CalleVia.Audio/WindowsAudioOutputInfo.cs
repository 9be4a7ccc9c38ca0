/*
 * Returns the friendly name of the default multimedia render endpoint, or a fixed message when any
 * exception is thrown while resolving it.
 */
using CalleVia.Core;
using NAudio.CoreAudioApi;

namespace CalleVia.Audio;

public sealed class WindowsAudioOutputInfo : IAudioOutputInfo
{
    public string GetDefaultOutputName()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            return device.FriendlyName;
        }
        catch
        {
            return "Nenhuma saída de áudio disponível";
        }
    }
}
