/*
 * Tests AccountClient against an in-memory session cache and a stubbed HTTP handler. The SignedIn
 * helper logs in through Service first and then routes later requests to an answer chosen by the
 * test, so each test begins from a real login and then controls what refresh, logout or download
 * receives. The tests cover what is cached on sign-in, how login refusals become messages,
 * restoring only for the same origin, offline and unauthorized refreshes, logout when the network
 * fails, audio download checked by checksum, and which payment links are accepted.
 */
using System.Net;
using System.Security.Cryptography;
using CalleVia.Accounts;

namespace CalleVia.Tests;

public sealed class AccountClientTests
{
    /// <summary>
    /// This is the origin the client is built with. The restore test shows that a cached session
    /// only counts when its stored origin equals this value.
    /// </summary>
    const string Origin = "https://conta.example/";

    /// <summary>The session cache in memory, in place of the DPAPI file.</summary>
    sealed class MemoryCache : IAccountCache
    {
        public AccountCache? Value { get; set; }
        /// <summary>
        /// Every save is recorded in order, so a test can see what each stage of sign-in stored.
        /// </summary>
        public List<AccountCache?> Saved { get; } = [];
        public int Cleared { get; private set; }

        public Task<AccountCache?> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(Value);
        /// <summary>
        /// Value is also updated, so a later LoadAsync returns the last save.
        /// </summary>
        public Task SaveAsync(AccountCache value, CancellationToken cancellationToken = default) { Saved.Add(Value = value); return Task.CompletedTask; }
        /// <summary>
        /// Clears are counted so that the logout test can require exactly one.
        /// </summary>
        public Task ClearAsync(CancellationToken cancellationToken = default) { Value = null; Cleared++; return Task.CompletedTask; }
    }

    /// <summary>
    /// The profile is built once, so its CheckedAt stays fixed and the sign-in test can compare it
    /// with what was cached.
    /// </summary>
    static readonly AccountProfile Profile = new(Guid.NewGuid(), "gestor@academia.example", "Academia Boa Forma", "active",
        DateTimeOffset.UtcNow.AddDays(20), DateTimeOffset.UtcNow);

    static AccountClient Client(MemoryCache cache, Func<HttpRequestMessage, HttpResponseMessage> answer) =>
        new(new HttpClient(new StubHandler(answer)), cache, new Uri(Origin));

    /// <summary>
    /// Only login, and a /me call carrying token-1, get an answer. Every other request gets 404.
    /// </summary>
    static HttpResponseMessage Service(HttpRequestMessage request) => request.RequestUri!.AbsolutePath switch
    {
        "/v1/accounts/login" => StubHandler.Json(new AccountSession("token-1", DateTimeOffset.UtcNow.AddDays(30))),
        "/v1/accounts/me" when request.Headers.Authorization?.Parameter == "token-1" => StubHandler.Json(Profile),
        _ => new HttpResponseMessage(HttpStatusCode.NotFound)
    };

    static async Task<AccountClient> SignedIn(MemoryCache cache, Func<HttpRequestMessage, HttpResponseMessage>? after = null)
    {
        var signedIn = false;
        // signedIn stays false during LoginAsync, so the login and its profile fetch both go to
        // Service. Only after that does after, when it is given, take over every request.
        var client = Client(cache, request => signedIn && after is not null ? after(request) : Service(request));
        await client.LoginAsync("gestor@academia.example", "segredo1");
        signedIn = true;
        return client;
    }

    [Fact]
    public async Task SignInStoresTheSessionThenTheProfile()
    {
        var cache = new MemoryCache();
        var client = await SignedIn(cache);

        Assert.True(client.IsSignedIn);
        Assert.False(client.IsOffline);
        Assert.Equal("Academia Boa Forma", client.Profile!.AcademyName);
        // Sign-in saves twice: first the session with no profile, then the session together with
        // the fetched profile.
        Assert.Equal(2, cache.Saved.Count);
        Assert.Equal(("token-1", Origin, (AccountProfile?)null), (cache.Saved[0]!.Session.AccessToken, cache.Saved[0]!.Origin, cache.Saved[0]!.Profile));
        Assert.Equal(Profile, cache.Saved[1]!.Profile);
        Assert.Equal(Profile.CheckedAt, cache.Saved[1]!.HighestSeenAt);
    }

    [Fact]
    public async Task RefusedSignInsBecomeTheirLoginMessages()
    {
        // Each refusal is served as a 401 JSON body, and the AccountRequestException it causes is
        // returned so the test can inspect it.
        async Task<AccountRequestException> Refused(LoginRefusal refusal) =>
            await Assert.ThrowsAsync<AccountRequestException>(() =>
                Client(new MemoryCache(), _ => StubHandler.Json(refusal, HttpStatusCode.Unauthorized)).LoginAsync("a@b.example", "x"));

        Assert.Equal(LoginMessages.Wrong(2), (await Refused(new LoginRefusal("wrong", AttemptsLeft: 2))).Message);
        Assert.Equal(LoginMessages.Unconfirmed, (await Refused(new LoginRefusal("unconfirmed"))).Message);
        var locked = await Refused(new LoginRefusal("locked", RetryAfterSeconds: 600));
        // RetryAfterSeconds of 600 becomes an absolute LockedUntil about ten minutes ahead. The
        // window from 590 to 600 seconds allows for the time that passes before the check.
        Assert.InRange(locked.LockedUntil!.Value - DateTimeOffset.UtcNow, TimeSpan.FromSeconds(590), TimeSpan.FromSeconds(600));
        Assert.StartsWith("Muitas tentativas com a senha errada.", locked.Message);
        Assert.Equal(401, locked.StatusCode);
    }

    [Fact]
    public async Task CachedSessionIsRestoredOfflineOnlyForItsOwnOrigin()
    {
        var session = new AccountSession("token-1", DateTimeOffset.UtcNow.AddDays(1));
        // A session cached under another origin is ignored and the client stays signed out. The
        // same session under Origin is restored as signed in and marked offline.
        var cache = new MemoryCache { Value = new AccountCache("https://outra.example/", session, Profile) };
        var client = Client(cache, Service);

        await client.RestoreAsync();
        Assert.False(client.IsSignedIn);

        cache.Value = new AccountCache(Origin, session, Profile);
        await client.RestoreAsync();
        Assert.True(client.IsSignedIn);
        Assert.True(client.IsOffline);
    }

    [Fact]
    public async Task NetworkFailureDuringRefreshKeepsTheSessionOffline()
    {
        var cache = new MemoryCache();
        // Every request after sign-in throws, so the refresh fails at the network level rather
        // than with an HTTP status.
        var client = await SignedIn(cache, _ => throw new HttpRequestException("sem rede"));

        var error = await Assert.ThrowsAsync<AccountRequestException>(client.RefreshAsync);

        Assert.Equal("Sem conexão com a conta. Os áudios locais continuam disponíveis.", error.Message);
        Assert.True(client.IsSignedIn);
        Assert.True(client.IsOffline);
        Assert.NotNull(cache.Value);
    }

    [Fact]
    public async Task UnauthorizedRefreshDropsTheSessionAndClearsTheCache()
    {
        var cache = new MemoryCache();
        // Unlike the network failure above, a 401 on refresh ends the session, drops the offline
        // state and clears the cache.
        var client = await SignedIn(cache, _ => new HttpResponseMessage(HttpStatusCode.Unauthorized));

        var error = await Assert.ThrowsAsync<AccountRequestException>(client.RefreshAsync);

        Assert.Equal(401, error.StatusCode);
        Assert.False(client.IsSignedIn);
        Assert.False(client.IsOffline);
        Assert.Null(cache.Value);
    }

    [Fact]
    public async Task LogoutClearsTheCacheEvenWhenTheServiceCallFails()
    {
        var cache = new MemoryCache();
        var client = await SignedIn(cache, _ => throw new HttpRequestException("sem rede"));

        // The network error reaches the caller, but the local sign-out and the cache clear have
        // already happened.
        await Assert.ThrowsAsync<HttpRequestException>(client.LogoutAsync);

        Assert.False(client.IsSignedIn);
        Assert.Equal(1, cache.Cleared);
        Assert.Null(cache.Value);
    }

    [Fact]
    public async Task CatalogAudioIsWrittenOnlyWhenItsChecksumMatches()
    {
        using var folder = new TestFolder();
        var audio = "ID3 locução"u8.ToArray();
        var client = await SignedIn(new MemoryCache(), _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(audio) });
        CatalogItemInfo Item(string sha) => new("boas-vindas", "pronto", "Boas-vindas", "Bem-vindo!", "Boas-vindas", "Cedar", sha, audio.Length, 3000, true);
        var target = Path.Combine(folder.Path, "Catalog", "boas-vindas.mp3");

        // The checksum here differs from the audio's SHA-256, so the download is refused with 502
        // and nothing is left at the target.
        var error = await Assert.ThrowsAsync<AccountRequestException>(() => client.DownloadCatalogAudioAsync(Item(new string('0', 64)), target));
        Assert.Equal(502, error.StatusCode);
        Assert.False(File.Exists(target));

        // The lowercase hex SHA-256 of the same bytes is accepted, and the file is written under
        // the Catalog folder, which did not exist before.
        await client.DownloadCatalogAudioAsync(Item(Convert.ToHexString(SHA256.HashData(audio)).ToLowerInvariant()), target);
        Assert.Equal(audio, File.ReadAllBytes(target));
    }

    [Fact]
    public void PaymentLinksAreAcceptedOnlyOnTheirHostsOverHttps()
    {
        // A checkout link needs https and the exact host shown. Another subdomain, or a host that
        // merely begins with that name, is refused.
        Assert.NotNull(AccountClient.SafeCheckout("https://www.mercadopago.com.br/checkout/v1/redirect?pref=1"));
        Assert.Null(AccountClient.SafeCheckout("http://www.mercadopago.com.br/checkout"));
        Assert.Null(AccountClient.SafeCheckout("https://pagamentos.mercadopago.com.br/checkout"));
        Assert.Null(AccountClient.SafeCheckout("https://www.mercadopago.com.br.golpe.example/"));

        // Pix pages accept both hosts shown here. They refuse plain http, lookalike hosts and
        // null.
        Assert.NotNull(AccountClient.SafePixPage("https://www.mercadopago.com.br/payments/1/ticket"));
        Assert.NotNull(AccountClient.SafePixPage("https://mercadopago.com/payments/1"));
        Assert.Null(AccountClient.SafePixPage("http://www.mercadopago.com.br/payments/1/ticket"));
        Assert.Null(AccountClient.SafePixPage("https://mercadopago.com.br.golpe.example/"));
        Assert.Null(AccountClient.SafePixPage(null));
    }
}
