/*
 * Loads and saves the whole AppSettings object asynchronously, with optional cancellation.
 */
namespace CalleVia.Core;

public interface ISettingsStore
{
    Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default);
}
