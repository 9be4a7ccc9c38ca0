/*
 * Declares an async log write: event name, message, optional exception.
 */
namespace CalleVia.Core;

public interface ILocalLog
{
    Task WriteAsync(string eventName, string message, Exception? exception = null, CancellationToken cancellationToken = default);
}
