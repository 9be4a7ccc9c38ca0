/*
 * Carries one session's source peak, volume and mute flag, unmuted by default.
 */
namespace CalleVia.Core;

public sealed record MusicLevelReading(string SessionId, float SourcePeak, float Volume, bool IsMuted = false);
