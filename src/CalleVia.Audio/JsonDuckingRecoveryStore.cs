/*
 * Keeps at most one AudioSourceSnapshot as indented JSON in ducking-recovery.json under the
 * application data root. SaveAsync replaces any earlier content, LoadAsync reads it back, and
 * ClearAsync deletes the file.
 */
using System.Text.Json;
using CalleVia.Core;

namespace CalleVia.Audio;

public sealed class JsonDuckingRecoveryStore : IDuckingRecoveryStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _filePath;

    public JsonDuckingRecoveryStore(string? applicationDataPath = null)
    {
        var root = applicationDataPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CalleVia");
        Directory.CreateDirectory(root);
        _filePath = Path.Combine(root, "ducking-recovery.json");
    }

    public async Task SaveAsync(AudioSourceSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        var json = JsonSerializer.Serialize(snapshot, JsonOptions);
        await File.WriteAllTextAsync(_filePath, json, cancellationToken).ConfigureAwait(false);
    }

    public async Task<AudioSourceSnapshot?> LoadAsync(CancellationToken cancellationToken = default)
    {
        // A missing file means nothing was saved or it was cleared, so null is returned instead of
        // an exception. A file holding the JSON literal null also yields null.
        if (!File.Exists(_filePath))
            return null;

        var json = await File.ReadAllTextAsync(_filePath, cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Deserialize<AudioSourceSnapshot>(json, JsonOptions);
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only before the delete, which runs synchronously.
        cancellationToken.ThrowIfCancellationRequested();
        if (File.Exists(_filePath))
            File.Delete(_filePath);
        return Task.CompletedTask;
    }
}
