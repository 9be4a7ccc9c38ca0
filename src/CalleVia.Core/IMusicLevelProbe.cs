/*
 * Declares reading level readings for a process and setting a session's volume.
 */
namespace CalleVia.Core;

public interface IMusicLevelProbe
{
    IReadOnlyList<MusicLevelReading> Read(string processName);
    void SetVolume(string sessionId, float volume);
}
