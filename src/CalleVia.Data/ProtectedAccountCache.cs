using System.Security.Cryptography;
using System.Text.Json;

using CalleVia.Accounts;

namespace CalleVia.Data;

/// <summary>
/// Keeps the signed-in session (origin, token, profile and HighestSeenAt) in one file encrypted
/// with DPAPI for the current Windows user.
/// </summary>
public sealed class ProtectedAccountCache : IAccountCache
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _path;

    public ProtectedAccountCache(string path) => _path = path;

    public async Task<AccountCache?> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_path)) return null;
        try
        {
            var protectedBytes = await File.ReadAllBytesAsync(_path, cancellationToken).ConfigureAwait(false);
            var json = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<AccountCache>(json, JsonOptions);
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException or IOException or UnauthorizedAccessException)
        {
            // A file another user wrote, or a damaged one, reads as signed out.
            return null;
        }
    }

    public async Task SaveAsync(AccountCache value, CancellationToken cancellationToken = default)
    {
        var protectedBytes = ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions), null, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        // Written beside the target and moved over it, so a cut write never replaces the session.
        var temporary = _path + ".tmp";
        await File.WriteAllBytesAsync(temporary, protectedBytes, cancellationToken).ConfigureAwait(false);
        File.Move(temporary, _path, overwrite: true);
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        if (File.Exists(_path)) File.Delete(_path);
        return Task.CompletedTask;
    }
}
