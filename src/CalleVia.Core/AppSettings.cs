/*
 * Holds the app's settings as one immutable record, with a shared Default instance.
 */
namespace CalleVia.Core;

public sealed record AppSettings(
    string MusicProcessName,
    string? OutputDeviceId,
    float DuckVolume,
    int FadeDownMilliseconds,
    int FadeUpMilliseconds,
    int MinimumIntervalMinutes,
    bool StartWithWindows,
    bool StartMinimized,
    bool StartSchedulingAutomatically,
    BusinessHours? BusinessHours = null,
    float AnnouncementVolume = DuckingOptions.DefaultAnnouncementVolume,
    bool MusicLevelerEnabled = false)
{
    /// <summary>
    /// Created once and reused. BusinessHours, AnnouncementVolume and MusicLevelerEnabled take
    /// their parameter defaults here, so BusinessHours is null and the leveler is off.
    /// </summary>
    public static AppSettings Default { get; } = new(
        MusicProcessName: MusicSourceSelection.AllPlayers,
        OutputDeviceId: null,
        DuckVolume: 0.18f,
        FadeDownMilliseconds: 800,
        FadeUpMilliseconds: 1200,
        MinimumIntervalMinutes: 10,
        StartWithWindows: false,
        StartMinimized: false,
        StartSchedulingAutomatically: true);
}
