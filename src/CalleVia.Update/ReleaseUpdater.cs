using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalleVia.Update;

/// <summary>
/// Asks the release repository for its latest version and, when it is newer than the installed
/// one, downloads and unpacks it into the pending folder that the launcher applies at the next
/// opening.
/// </summary>
public sealed class ReleaseUpdater : IDisposable
{
    private const string FeedVariable = "CALLEVIA_RELEASES_URL";
    /// <summary>
    /// Used when the variable is unset or is not an http or https address.
    /// </summary>
    private static readonly Uri PlaceholderFeed = new("https://releases.example/repos/callevia/callevia/");
    private readonly UpdateLayout _layout;
    private readonly PendingUpdateInstaller _installer;
    private readonly HttpClient _http;
    private readonly Uri _feed;

    public ReleaseUpdater(UpdateLayout? layout = null, HttpMessageHandler? handler = null)
    {
        _layout = layout ?? UpdateLayout.Default;
        _installer = new PendingUpdateInstaller(_layout);
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        // Also covers the package download, which uses this same client.
        _http.Timeout = TimeSpan.FromMinutes(10);
        // The GitHub API refuses requests that carry no User-Agent.
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("CalleVia-Updater", "1"));
        // The repository's API address, e.g. https://api.github.com/repos/OWNER/REPO/.
        _feed = Uri.TryCreate(Environment.GetEnvironmentVariable(FeedVariable)?.TrimEnd('/') + "/", UriKind.Absolute, out var feed)
            && (feed.Scheme == Uri.UriSchemeHttps || feed.Scheme == Uri.UriSchemeHttp)
            ? feed
            : PlaceholderFeed;
    }

    /// <summary>Stores the read token of the release repository, encrypted for this Windows user.</summary>
    public void ConfigureToken(string token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        // CurrentUser scope: another Windows user cannot decrypt it, and CheckAsync reports that
        // as Failed.
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(token.Trim()), null, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(_layout.UpdaterDataDirectory);
        // Written to a temporary file and then moved over the old one, so an interrupted write
        // never leaves a truncated credential.
        var temporary = _layout.CredentialPath + ".tmp";
        File.WriteAllBytes(temporary, protectedBytes);
        File.Move(temporary, _layout.CredentialPath, overwrite: true);
        _installer.Log("Credencial de atualização configurada.");
    }

    public async Task<UpdateResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        // Without a credential nothing is requested from the network.
        if (!File.Exists(_layout.CredentialPath))
        {
            return Record(Result(UpdateState.NotConfigured,
                "As atualizações não estão configuradas neste computador. Rode CalleVia.Updater.exe --configure.",
                PendingUpdateInstaller.ReadVersion(_layout.CurrentDirectory), null));
        }

        string token;
        try
        {
            token = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(_layout.CredentialPath), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception exception) when (exception is CryptographicException or IOException or UnauthorizedAccessException)
        {
            return Record(Result(UpdateState.Failed,
                "A credencial de atualização não pôde ser lida. Configure de novo com --configure.",
                PendingUpdateInstaller.ReadVersion(_layout.CurrentDirectory), null));
        }
        return await CheckAsync(token, cancellationToken).ConfigureAwait(false);
    }

    internal async Task<UpdateResult> CheckAsync(string token, CancellationToken cancellationToken)
    {
        var current = PendingUpdateInstaller.ReadVersion(_layout.CurrentDirectory);
        // Staging is removed in the finally after every outcome.
        var staging = Path.Combine(_layout.InstallRoot, "pending-download");
        // Declared outside the try so a later failure still reports the version found.
        Version? available = null;
        try
        {
            using var request = Request(new Uri(_feed, "releases/latest"), token, "application/vnd.github+json");
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var release = await response.Content.ReadFromJsonAsync<Release>(cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidDataException("A resposta das versões veio vazia.");
            available = PendingUpdateInstaller.ParseVersion(release.TagName)
                ?? throw new InvalidDataException($"A versão publicada \"{release.TagName}\" não é válida.");
            // With no readable installed version, any published version is downloaded.
            if (current is not null && available <= current)
                return Record(Result(UpdateState.UpToDate, $"O CalleVia está atualizado (versão {current}).", current, available));
            // The same version already pending is not downloaded again.
            if (PendingUpdateInstaller.ReadVersion(_layout.PendingDirectory) == available && _installer.HasPending())
                return Record(Result(UpdateState.Downloaded, $"A versão {available} já está baixada e entra na próxima abertura do CalleVia.", current, available));

            var asset = release.Assets?.FirstOrDefault(item => item.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException($"A versão {available} não tem pacote .zip.");
            // Both paths are checked before either is deleted recursively.
            InstallPaths.EnsureInside(_layout.InstallRoot, staging);
            InstallPaths.EnsureInside(_layout.InstallRoot, _layout.PendingDirectory);
            // Clears what an interrupted earlier run left behind.
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
            var files = Path.Combine(staging, "files");
            Directory.CreateDirectory(files);
            var package = Path.Combine(staging, asset.Name);
            // The asset's API url returns the binary only when octet-stream is requested.
            using (var download = Request(new Uri(asset.Url), token, "application/octet-stream"))
            using (var answer = await _http.SendAsync(download, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                answer.EnsureSuccessStatusCode();
                // Closed when the block ends, before the zip is extracted.
                await using var output = File.Create(package);
                await answer.Content.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
            }
            ZipFile.ExtractToDirectory(package, files);
            if (!File.Exists(Path.Combine(files, "CalleVia.UI.exe")))
                throw new InvalidDataException($"O pacote da versão {available} não tem o CalleVia.UI.exe.");
            // The pending folder records the version it was downloaded as.
            await File.WriteAllTextAsync(Path.Combine(files, "version.json"),
                JsonSerializer.Serialize(new { version = available.ToString() }), cancellationToken).ConfigureAwait(false);

            // Pending is replaced only by a complete, checked package.
            if (Directory.Exists(_layout.PendingDirectory)) Directory.Delete(_layout.PendingDirectory, recursive: true);
            // Directory.Move fails when the destination exists, which is why the old pending
            // folder is deleted first.
            Directory.Move(files, _layout.PendingDirectory);
            return Record(Result(UpdateState.Downloaded, $"Versão {available} baixada: ela entra na próxima abertura do CalleVia.", current, available));
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException
            or JsonException or UnauthorizedAccessException or TaskCanceledException or NotSupportedException or InvalidOperationException or FormatException)
        {
            // Only HTTP errors that carry a status code report the number; others report their
            // message.
            var reason = exception is HttpRequestException { StatusCode: { } status } ? $"o serviço de versões respondeu {(int)status}." : exception.Message;
            return Record(Result(UpdateState.Failed, $"Não foi possível buscar a atualização: {reason}", current, available));
        }
        finally
        {
            // A cleanup failure is ignored so it never replaces the result.
            try { if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
        }
    }

    public void Dispose() => _http.Dispose();

    private static HttpRequestMessage Request(Uri address, string token, string accept)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, address);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(accept));
        return request;
    }

    private static UpdateResult Result(UpdateState state, string message, Version? current, Version? available) =>
        new(state, message, current?.ToString() ?? "", available?.ToString() ?? "", DateTimeOffset.Now);

    /// <summary>Writes the result to the status file and a line to the updater log.</summary>
    private UpdateResult Record(UpdateResult result)
    {
        try
        {
            Directory.CreateDirectory(_layout.UpdaterDataDirectory);
            // A failed status write is ignored; the result is still logged and returned.
            File.WriteAllText(_layout.StatusPath, JsonSerializer.Serialize(result));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        _installer.Log(result.Message);
        return result;
    }

    private sealed record Release([property: JsonPropertyName("tag_name")] string TagName, [property: JsonPropertyName("assets")] IReadOnlyList<Asset>? Assets);

    private sealed record Asset([property: JsonPropertyName("name")] string Name, [property: JsonPropertyName("url")] string Url);
}
