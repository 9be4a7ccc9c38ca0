/*
 * Turns text into speech asynchronously and hands back the result as a string.
 */
namespace CalleVia.Core;

public interface ITtsProvider
{
    Task<string> GenerateSpeechAsync(string text, CancellationToken cancellationToken = default);
}
