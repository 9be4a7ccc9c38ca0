/*
 * Declares one query that returns the default output's name.
 */
namespace CalleVia.Audio;

public interface IAudioOutputInfo
{
    string GetDefaultOutputName();
}
