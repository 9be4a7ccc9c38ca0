/*
 * Declares one query that returns the active audio output devices.
 */
using CalleVia.Core;

namespace CalleVia.Audio;

public interface IAudioDeviceCatalog
{
    IReadOnlyList<AudioOutputDevice> ListActiveOutputs();
}
