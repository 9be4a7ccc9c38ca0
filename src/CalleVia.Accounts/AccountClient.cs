/*
 * Talks to an HTTPS account service for sign-in, subscriptions and payments, catalog access,
 * feedback and audio downloads, and keeps the session and last profile in a cache. Most public
 * methods wait on a one-slot semaphore, send a bearer-authenticated request through Send or
 * SendTo, and turn error statuses into AccountRequestException through CheckAuthenticated and
 * Check. Many of them then call RefreshCore to re-read the profile before releasing the semaphore.
 * A 401 on any authenticated call drops the session and clears the cache, so the client falls back
 * to signed out. Calls that need a session fail with a sign-in message until RestoreAsync finds a
 * matching cache or LoginAsync succeeds.
 */
using System.Net;
using System.Net.Http.Json;

namespace CalleVia.Accounts;

public sealed class AccountClient
{
    /// <summary>
    /// Client for JSON calls; the public posts, login, news and every bearer request made by Send
    /// or SendTo go through it.
    /// </summary>
    private readonly HttpClient http;
    /// <summary>
    /// Client used only for the multipart feedback upload; it is the same instance as http when the
    /// constructor gets none.
    /// </summary>
    private readonly HttpClient uploads;
    private readonly IAccountCache cache;
    private readonly string origin;
    /// <summary>
    /// One-slot gate that serialises every operation reading or replacing state. SemaphoreSlim is
    /// not reentrant, so helpers such as RefreshCore never wait on it and rely on their caller
    /// already holding it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1);
    /// <summary>
    /// Null means signed out. It is replaced as a whole record, through with-expressions, and is
    /// never changed in place.
    /// </summary>
    private AccountCache? state;
    public AccountProfile? Profile => state?.Profile;
    public bool IsSignedIn => state is not null;
    /// <summary>
    /// True while the session is known only from the cache or the last refresh failed for network
    /// reasons.
    /// </summary>
    public bool IsOffline { get; private set; }
    /// <summary>
    /// Latest time seen so far from the server or the local clock, used as a floor so that a clock
    /// moved backwards does not reduce elapsed time.
    /// </summary>
    public DateTimeOffset? HighestSeenAt => state?.HighestSeenAt;
    public AccountClient(HttpClient http, IAccountCache cache, Uri origin, HttpClient? uploads = null)
    {
        if (origin.Scheme != Uri.UriSchemeHttps || origin.AbsolutePath != "/" || origin.UserInfo.Length > 0 || origin.Query.Length > 0)
            throw new ArgumentException("A conta exige uma origem HTTPS.", nameof(origin));
        this.http = http;
        // A null uploads argument makes the feedback upload share the main client.
        this.uploads = uploads ?? http;
        this.cache = cache;
        this.origin = origin.AbsoluteUri;
    }
    public async Task RestoreAsync()
    {
        await gate.WaitAsync();
        try
        {
            // A cache saved for a different origin is ignored. A restored session counts as
            // offline until RefreshCore succeeds against the server.
            var cached = await cache.LoadAsync();
            state = cached?.Origin == origin ? cached : null;
            IsOffline = state is not null;
        }
        finally
        {
            gate.Release();
        }
    }
    /// <summary>
    /// These four posts need no session and use PublicPost, so each route name also picks its
    /// message in Check.
    /// </summary>
    public Task RegisterAsync(RegisterAccount request) => PublicPost("register", request);
    public Task ResendConfirmationAsync(string email) => PublicPost("resend-confirmation", new AccountEmailRequest(email));
    public Task RecoverAsync(string email) => PublicPost("forgot-password", new AccountEmailRequest(email));
    public Task ResetPasswordAsync(ResetAccountPassword request) => PublicPost("reset-password", request);
    public async Task LoginAsync(string email, string password)
    {
        await gate.WaitAsync();
        try
        {
            // Login calls http directly instead of Send, because Send demands an existing session.
            using var response = await http.PostAsJsonAsync(new Uri(new Uri(origin), "v1/accounts/login"), new LoginAccount(email, password));
            // Only a 401 whose body parses as a refusal with a known reason gets a specific
            // message. Other reasons or unreadable bodies fall through to Check, which uses the
            // login-specific 401 text.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                var refusal = await ReadRefusal(response);
                if (refusal is not null)
                {
                    if (refusal.Reason == "locked")
                    {
                        // A missing retry time defaults to 900 s, and the value is clamped to at
                        // least 1 s so the lockout never shows as zero or negative. For example, 0
                        // gives 1 s and null gives 15 minutes.
                        var until = DateTimeOffset.UtcNow.AddSeconds(Math.Max(1, refusal.RetryAfterSeconds ?? 900));
                        throw new AccountRequestException(
                            LoginMessages.Locked(until - DateTimeOffset.UtcNow), 401, until);
                    }
                    if (refusal.Reason == "wrong")
                    {
                        throw new AccountRequestException(LoginMessages.Wrong(refusal.AttemptsLeft), 401);
                    }
                    if (refusal.Reason == "unconfirmed")
                    {
                        throw new AccountRequestException(LoginMessages.Unconfirmed, 401);
                    }
                }
            }
            // Any other failure status throws here, before the body is read as a session.
            await Check(response, "login");
            var session = await response.Content.ReadFromJsonAsync<AccountSession>() ?? throw new HttpRequestException("Resposta de acesso inválida.");
            // The session is stored and cached before the profile is fetched. If RefreshCore then
            // fails, the user stays signed in with a null Profile.
            state = new(origin, session, null, null);
            await cache.SaveAsync(state);
            await RefreshCore();
        }
        finally
        {
            gate.Release();
        }
    }
    /// <summary>
    /// Public entry point that takes the gate; internal callers use RefreshCore directly because
    /// they already hold it.
    /// </summary>
    public async Task RefreshAsync()
    {
        await gate.WaitAsync();
        try { await RefreshCore(); }
        finally { gate.Release(); }
    }
    private async Task RefreshCore()
    {
        // With no session there is nothing to refresh, and it returns without error.
        if (state is null) return;
        try
        {
            using var response = await Send(HttpMethod.Get, "me");
            await CheckAuthenticated(response);
            var profile = await response.Content.ReadFromJsonAsync<AccountProfile>() ?? throw new HttpRequestException("Resposta de conta inválida.");
            // Keeps the later of the stored mark and the server's CheckedAt: a stored 10:00 and a
            // CheckedAt of 09:30 keep 10:00, and a null mark takes CheckedAt.
            var highest = state.HighestSeenAt is not { } high ? profile.CheckedAt : high > profile.CheckedAt ? high : profile.CheckedAt;
            state = state with { Profile = profile, HighestSeenAt = highest };
            await cache.SaveAsync(state);
            IsOffline = false;
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // Network errors, timeouts and bad JSON, including a null profile body, become status
            // 0 with the offline message, and the session is kept.
            IsOffline = true;
            throw new AccountRequestException("Sem conexão com a conta. Os áudios locais continuam disponíveis.", 0);
        }
        catch (AccountRequestException)
        {
            // After a 401 has cleared the session, state is null and IsOffline becomes false. For
            // other statuses such as 500 the session remains and the client is marked offline.
            IsOffline = state is not null;
            throw;
        }
    }
    public async Task<LicenseEvaluation> EvaluateLicenseAsync(DateTimeOffset now)
    {
        await gate.WaitAsync();
        try
        {
            // Signed out: evaluation gets no profile and no high-water mark.
            if (state is null) return LicensePolicy.Evaluate(null, IsOffline, now, null);
            // The effective time never goes below the stored mark: with a mark of 10:00 and now at
            // 09:00, current is 10:00.
            var current = state.HighestSeenAt is { } highest && highest > now ? highest : now;
            // The mark is saved only when it has moved forward by an hour or more, which limits
            // cache writes. With a mark of 10:00, 10:40 writes nothing and 11:05 is saved, so the
            // mark passed below can trail now by up to an hour.
            if (state.HighestSeenAt is null || current - state.HighestSeenAt.Value >= TimeSpan.FromHours(1))
            {
                state = state with { HighestSeenAt = current };
                await cache.SaveAsync(state);
            }
            return LicensePolicy.Evaluate(state.Profile, IsOffline, now, state.HighestSeenAt);
        }
        finally { gate.Release(); }
    }
    public async Task SaveAcademyAsync(string name)
    {
        await gate.WaitAsync();
        try
        {
            using var response = await Send(HttpMethod.Put, "academy", new UpdateAcademy(name));
            // The route "academy" makes a 400 show the name-length message.
            await CheckAuthenticated(response, "academy");
            // Re-reads the profile only after the save succeeded.
            await RefreshCore();
        }
        finally { gate.Release(); }
    }
    public async Task<Uri> StartCheckoutAsync()
    {
        await gate.WaitAsync();
        try
        {
            using var response = await Send(HttpMethod.Post, "subscription/start");
            await CheckAuthenticated(response, "subscription/start");
            var checkout = await response.Content.ReadFromJsonAsync<AccountCheckout>();
            // The link must be absolute, use HTTPS and match one of two exact hosts. A null or
            // malformed checkout fails TryCreate and is reported as 502.
            if (!Uri.TryCreate(checkout?.CheckoutUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.Host is not ("www.mercadopago.com.br" or "www.mercadopago.com"))
                throw new AccountRequestException("O endereço de contratação recebido é inválido.", 502);
            return uri;
        }
        finally { gate.Release(); }
    }
    // Cancelar não perde nada do que foi pago: o acesso segue até a data que o
    // próprio Mercado Pago informar de volta.
    public async Task<DateTimeOffset?> CancelSubscriptionAsync()
    {
        await gate.WaitAsync();
        try
        {
            using var response = await Send(HttpMethod.Post, "subscription/cancel");
            // 409, 502 e 503: a assinatura fica intacta e a mensagem do
            // servidor (em português) é seguro mostrar.
            if (response.StatusCode is HttpStatusCode.Conflict
                or HttpStatusCode.ServiceUnavailable
                or HttpStatusCode.BadGateway)
            {
                // Without a usable message in the body, execution continues to CheckAuthenticated,
                // which uses the fixed 409, 502 or 503 text.
                var message = await ReadMessageAsync(response);
                if (message is not null)
                    throw new AccountRequestException(message, (int)response.StatusCode);
            }
            await CheckAuthenticated(response, "subscription/cancel");
            // A JSON null body leaves result null, so the method returns a null date after the
            // refresh.
            var result = await response.Content.ReadFromJsonAsync<SubscriptionCancelled>();
            await RefreshCore();
            return result?.AccessUntil;
        }
        finally { gate.Release(); }
    }
    // Assinatura atual + cartão que paga + se já existe um trocado aguardando.
    public Task<CardSwapInfo> GetCardSwapAsync()
        => CardSwapAsync(HttpMethod.Get, "card-swap");

    // Cria (ou recupera) o checkout de atualização de cartão: o endereço do
    // Mercado Pago vem na resposta, validado aqui igual à contratação.
    public Task<CardSwapInfo> StartCardSwapAsync()
        => CardSwapAsync(HttpMethod.Post, "card-swap");

    // Desiste da troca de cartão em andamento.
    public Task<CardSwapInfo> DiscardCardSwapAsync()
        => CardSwapAsync(HttpMethod.Post, "card-swap/discard");

    /// <summary>
    /// Shared by the three card-swap routes. The path also acts as the Check route, but it matches
    /// none of the specific arms, so the generic status texts apply.
    /// </summary>
    private async Task<CardSwapInfo> CardSwapAsync(HttpMethod method, string path)
    {
        await gate.WaitAsync();
        try
        {
            using var response = await Send(method, path);
            if (response.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.ServiceUnavailable
                or HttpStatusCode.BadGateway)
            {
                var message = await ReadMessageAsync(response);
                if (message is not null)
                    throw new AccountRequestException(message, (int)response.StatusCode);
            }
            await CheckAuthenticated(response, path);
            var swap = await response.Content.ReadFromJsonAsync<CardSwapInfo>()
                ?? throw new HttpRequestException("Resposta da troca de cartão inválida.");
            // A checkout link is optional, but when one is present it must pass SafeCheckout, or
            // the whole answer is rejected as 502.
            if (swap.CheckoutUrl is { } swapLink && SafeCheckout(swapLink) is null)
                throw new AccountRequestException("O endereço de pagamento recebido é inválido.", 502);
            // The profile is re-read only when the swap reports completion.
            if (swap.State == "completed") await RefreshCore();
            return swap;
        }
        finally { gate.Release(); }
    }

    // Só endereço direto do Mercado Pago é aceito; qualquer outra coisa
    // é descartada.
    public static Uri? SafeCheckout(string? link) =>
        Uri.TryCreate(link, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && uri.Host is "www.mercadopago.com.br" or "www.mercadopago.com"
            ? uri : null;

    public async Task<DateTimeOffset> StartPixTrialAsync()
    {
        await gate.WaitAsync();
        try
        {
            using var response = await Send(HttpMethod.Post, "pix/trial");
            // The trial route also lets the server's own text through for 400, alongside 409 and
            // 503.
            if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Conflict or HttpStatusCode.ServiceUnavailable)
            {
                var message = await ReadMessageAsync(response);
                if (message is not null)
                    throw new AccountRequestException(message, (int)response.StatusCode);
            }
            await CheckAuthenticated(response, "pix/trial");
            var started = await response.Content.ReadFromJsonAsync<PixTrialStarted>()
                ?? throw new HttpRequestException("Resposta do teste inválida.");
            // Refreshes so Profile picks up the trial, then returns the end time from the start
            // response.
            await RefreshCore();
            return started.EndsAt;
        }
        finally { gate.Release(); }
    }

    public async Task<Uri> StartCardComboAsync(string planKey)
    {
        await gate.WaitAsync();
        try
        {
            // The plan key is sent as given, with no local check.
            using var response = await Send(HttpMethod.Post, "card/start", new StartCardCombo(planKey));
            if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Conflict
                or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable)
            {
                var message = await ReadMessageAsync(response);
                if (message is not null)
                    throw new AccountRequestException(message, (int)response.StatusCode);
            }
            await CheckAuthenticated(response, "card/start");
            var checkout = await response.Content.ReadFromJsonAsync<CardComboCheckout>()
                ?? throw new HttpRequestException("Resposta do cartão inválida.");
            // An unacceptable link here surfaces as HttpRequestException, and no profile refresh
            // happens before the link is returned.
            return SafeCheckout(checkout.CheckoutUrl)
                ?? throw new HttpRequestException("Link de pagamento inválido.");
        }
        finally { gate.Release(); }
    }

    public async Task<PixPaymentInfo> StartPixAsync(string planKey)
    {
        await gate.WaitAsync();
        try
        {
            using var response = await Send(HttpMethod.Post, "pix/start", new StartPix(planKey));
            if (response.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable)
            {
                var message = await ReadMessageAsync(response);
                if (message is not null)
                    throw new AccountRequestException(message, (int)response.StatusCode);
            }
            await CheckAuthenticated(response, "pix/start");
            var payment = await response.Content.ReadFromJsonAsync<PixPaymentInfo>()
                ?? throw new HttpRequestException("Resposta do Pix inválida.");
            await RefreshCore();
            return payment;
        }
        finally { gate.Release(); }
    }

    // Recados publicados na página da conta; a leitura não exige entrar na conta.
    public async Task<NewsFeed> GetNewsAsync()
    {
        // Runs without the gate or a token because it uses no session state. Failures come out as
        // HttpRequestException from EnsureSuccessStatusCode, not as AccountRequestException.
        using var response = await http.GetAsync(new Uri(new Uri(origin), "v1/accounts/news"));
        response.EnsureSuccessStatusCode();
        var feed = await response.Content.ReadFromJsonAsync<NewsFeed>()
            ?? throw new HttpRequestException("Resposta de novidades inválida.");
        return feed.Clean(DateTimeOffset.UtcNow);
    }

    public async Task CancelPixAsync()
    {
        await gate.WaitAsync();
        try
        {
            using var response = await Send(HttpMethod.Post, "pix/cancel");
            // 409, 502 e 503: o serviço responde uma mensagem em português que
            // pode ser mostrada, então ela é lida antes do tratamento genérico;
            // no 409 a conta é atualizada antes.
            if (response.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable)
            {
                var message = await ReadMessageAsync(response);
                if (message is not null)
                {
                    // On 409 the profile is refreshed before throwing. If that refresh itself
                    // throws, its exception replaces the server message.
                    if (response.StatusCode == HttpStatusCode.Conflict) await RefreshCore();
                    throw new AccountRequestException(message, (int)response.StatusCode);
                }
            }
            await CheckAuthenticated(response, "pix/cancel");
            // Re-reads the profile after a successful cancel.
            await RefreshCore();
        }
        finally { gate.Release(); }
    }

    // Mensagem em português que o serviço de contas manda junto com o erro;
    // sem mensagem (ou sem JSON esperado) a chamada segue o tratamento normal.
    private static async Task<string?> ReadMessageAsync(HttpResponseMessage response)
    {
        try
        {
            var content = await response.Content.ReadFromJsonAsync<ServerMessage>();
            // Blank messages and messages over 300 characters count as absent, so the caller falls
            // back to the fixed text from Check.
            return string.IsNullOrWhiteSpace(content?.Message) || content.Message.Length > 300
                ? null : content.Message;
        }
        catch (Exception error) when (error is System.Text.Json.JsonException or NotSupportedException or HttpRequestException)
        {
            // NotSupportedException covers a body whose content type is not JSON.
            return null;
        }
    }

    /// <summary>
    /// Looser than SafeCheckout: it accepts both bare domains and subdomains at any depth,
    /// comparing the suffix without regard to case. Because the suffix needs a leading dot, a host
    /// such as "xmercadopago.com" is rejected.
    /// </summary>
    public static Uri? SafePixPage(string? ticketUrl)
    {
        return Uri.TryCreate(ticketUrl, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            && (uri.Host is "mercadopago.com.br" or "mercadopago.com"
                || uri.Host.EndsWith(".mercadopago.com.br", StringComparison.OrdinalIgnoreCase)
                || uri.Host.EndsWith(".mercadopago.com", StringComparison.OrdinalIgnoreCase))
            ? uri : null;
    }

    public async Task<CatalogInfo> GetCatalogAsync()
    {
        await gate.WaitAsync();
        try
        {
            // SendTo addresses paths outside the v1/accounts prefix. The route "catalog" makes a
            // 403 show the subscription message.
            using var response = await SendTo("v1/catalog/", HttpMethod.Get);
            await CheckAuthenticated(response, "catalog");
            return await response.Content.ReadFromJsonAsync<CatalogInfo>()
                ?? throw new HttpRequestException("Resposta de catálogo inválida.");
        }
        finally { gate.Release(); }
    }

    public async Task SavePicksAsync(IReadOnlyList<string> itemIds)
    {
        await gate.WaitAsync();
        try
        {
            // The list size is not checked here; a 400 from the server shows the eight-item limit
            // text.
            using var response = await SendTo("v1/catalog/picks", HttpMethod.Put, new CatalogPicks(itemIds));
            await CheckAuthenticated(response, "catalog/picks");
        }
        finally { gate.Release(); }
    }

    public async Task<CreationRequestInfo> RequestCreationAsync(string title, string text)
    {
        await gate.WaitAsync();
        try
        {
            // A 400 maps to the title and length text through the route "catalog/requests".
            using var response = await SendTo("v1/catalog/requests", HttpMethod.Post, new CatalogRequest(title, text));
            await CheckAuthenticated(response, "catalog/requests");
            return await response.Content.ReadFromJsonAsync<CreationRequestInfo>()
                ?? throw new HttpRequestException("Resposta de pedido inválida.");
        }
        finally { gate.Release(); }
    }

    public async Task AnswerSuggestionAsync(string requestId, string action, string? text = null)
    {
        await gate.WaitAsync();
        try
        {
            // EscapeDataString keeps the id inside one path segment, so "a/b" is sent as "a%2Fb".
            using var response = await SendTo(
                "v1/catalog/requests/" + Uri.EscapeDataString(requestId) + "/answer",
                HttpMethod.Post, new SuggestionReply(action, text));
            // A 403 carrying a server message is shown before Check could use its catalog 403
            // text, because "catalog/answer" starts with "catalog".
            if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Forbidden
                or HttpStatusCode.Conflict)
            {
                var message = await ReadMessageAsync(response);
                if (message is not null)
                    throw new AccountRequestException(message, (int)response.StatusCode);
            }
            await CheckAuthenticated(response, "catalog/answer");
        }
        finally { gate.Release(); }
    }

    // Envia o relato em multipart, com até 4 fotos opcionais.
    public async Task<FeedbackInfo> SendFeedbackAsync(FeedbackDraft draft)
    {
        await gate.WaitAsync();
        try
        {
            // Checks the session itself because it builds the request here instead of going
            // through Send.
            if (state is null) throw new AccountRequestException("Entre na sua conta para continuar.", 401);
            using var form = new MultipartFormDataContent
            {
                { new StringContent(draft.Kind), "kind" },
                { new StringContent(draft.Text), "text" },
            };
            // Context and log parts are added only when they are non-empty.
            if (draft.Context is { Length: > 0 } ctx) form.Add(new StringContent(ctx), "context");
            if (draft.Log is { Length: > 0 } log) form.Add(new StringContent(log), "log");
            // Photos beyond the limit are dropped silently by Take.
            foreach (var photo in draft.Photos.Take(FeedbackRules.MaximumPhotos))
            {
                var content = new ByteArrayContent(photo.Content);
                // The type comes only from the extension: ".PNG" is sent as png, and anything
                // else, including ".gif", is sent as jpeg.
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(
                    photo.FileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                        ? "image/png" : "image/jpeg");
                form.Add(content, "photos", photo.FileName);
            }
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(origin), "v1/accounts/feedback")) { Content = form };
            request.Headers.Authorization = new("Bearer", state.Session.AccessToken);
            using var response = await uploads.SendAsync(request);
            // Size-limit and rate-limit refusals show the server's message when it has one.
            if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.RequestEntityTooLarge
                or HttpStatusCode.TooManyRequests)
            {
                var message = await ReadMessageAsync(response);
                if (message is not null)
                    throw new AccountRequestException(message, (int)response.StatusCode);
            }
            await CheckAuthenticated(response, "feedback");
            return await response.Content.ReadFromJsonAsync<FeedbackInfo>()
                ?? throw new HttpRequestException("Resposta de reporte inválida.");
        }
        finally { gate.Release(); }
    }

    public async Task<IReadOnlyList<FeedbackInfo>> GetFeedbackAsync()
    {
        await gate.WaitAsync();
        try
        {
            using var response = await SendTo("v1/accounts/feedback", HttpMethod.Get);
            await CheckAuthenticated(response, "feedback");
            // A JSON null body gives an empty list.
            return await response.Content.ReadFromJsonAsync<List<FeedbackInfo>>()
                ?? [];
        }
        finally { gate.Release(); }
    }

    public async Task DownloadCatalogAudioAsync(CatalogItemInfo item, string targetPath)
    {
        await gate.WaitAsync();
        try
        {
            using var response = await SendTo("v1/catalog/items/" + Uri.EscapeDataString(item.ItemId) + "/audio", HttpMethod.Get);
            await CheckAuthenticated(response, "catalog/audio");
            // The whole file is read into memory before hashing.
            var bytes = await response.Content.ReadAsByteArrayAsync();
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
            // ToHexString yields uppercase, so the comparison ignores case to accept a lowercase
            // expected hash. Nothing is written when the hash does not match.
            if (!string.Equals(hash, item.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new AccountRequestException("O áudio baixado não confere. Tente novamente.", 502);
            var full = Path.GetFullPath(targetPath);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            // Writing to a ".download" file beside the target and then moving it with overwrite
            // means an existing file is replaced only after the new one is fully written.
            var temporary = targetPath + ".download";
            await File.WriteAllBytesAsync(temporary, bytes);
            File.Move(temporary, targetPath, true);
        }
        finally { gate.Release(); }
    }

    // Caminho completo a partir da origem, sem o prefixo de conta.
    private async Task<HttpResponseMessage> SendTo(string path, HttpMethod method, object? payload = null)
    {
        // Same as Send, except the path is taken from the origin root.
        if (state is null) throw new AccountRequestException("Entre na sua conta para continuar.", 401);
        using var request = new HttpRequestMessage(method, new Uri(new Uri(origin), path));
        request.Headers.Authorization = new("Bearer", state.Session.AccessToken);
        if (payload is not null) request.Content = JsonContent.Create(payload);
        return await http.SendAsync(request);
    }

    public async Task ActivateThisDeviceAsync()
    {
        await gate.WaitAsync();
        try
        {
            using var response = await Send(HttpMethod.Post, "device/activate");
            // The route "device/activate" makes a 400 show the device message.
            await CheckAuthenticated(response, "device/activate");
            await RefreshCore();
        }
        finally { gate.Release(); }
    }
    public async Task LogoutAsync()
    {
        await gate.WaitAsync();
        try
        {
            // Mesmo se a chamada remota falhar, a saída apaga o cache e volta
            // para local; 401 não conta como falha.
            try
            {
                // Without a session no remote call is made, but the local sign-out still runs.
                if (state is not null)
                {
                    using var response = await Send(HttpMethod.Post, "logout");
                    // A 401 is ignored. Other failures throw from Check, but the finally block
                    // below signs out locally before that exception leaves.
                    if (response.StatusCode != HttpStatusCode.Unauthorized) await Check(response);
                }
            }
            finally
            {
                state = null;
                IsOffline = false;
                await cache.ClearAsync();
            }
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Posts without a token. The route also goes to Check, so "reset-password" gets the
    /// code-specific 400 text.
    /// </summary>
    private async Task PublicPost<T>(string route, T payload)
    {
        using var response = await http.PostAsJsonAsync(new Uri(new Uri(origin), "v1/accounts/" + route), payload);
        await Check(response, route);
    }
    private async Task<HttpResponseMessage> Send(HttpMethod method, string route, object? payload = null)
    {
        if (state is null) throw new AccountRequestException("Entre na sua conta para continuar.", 401);
        // Routes are relative to the origin under v1/accounts, and the access token from the
        // current session is attached as a bearer header.
        using var request = new HttpRequestMessage(method, new Uri(new Uri(origin), "v1/accounts/" + route));
        request.Headers.Authorization = new("Bearer", state.Session.AccessToken);
        if (payload is not null) request.Content = JsonContent.Create(payload);
        return await http.SendAsync(request);
    }
    private async Task CheckAuthenticated(HttpResponseMessage response, string? route = null)
    {
        // A 401 signs out locally before Check throws. No caller passes "login" here, so the
        // session-expired text is the one shown.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            state = null;
            IsOffline = false;
            await cache.ClearAsync();
        }
        await Check(response, route);
    }
    /// <summary>
    /// Returns null for a non-JSON content type or malformed JSON, and the login flow then falls
    /// back to Check.
    /// </summary>
    private static async Task<LoginRefusal?> ReadRefusal(HttpResponseMessage response)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<LoginRefusal>();
        }
        catch (Exception error) when (error is System.Text.Json.JsonException or NotSupportedException)
        {
            return null;
        }
    }
    /// <summary>
    /// Shape of the error body that ReadMessageAsync reads.
    /// </summary>
    private sealed record ServerMessage(string? Message);
    private static Task Check(HttpResponseMessage response, string? route = null)
    {
        // Success returns a completed task; every other status throws.
        if (response.IsSuccessStatusCode) return Task.CompletedTask;
        // Arms are tried from the top, so guarded arms must stay above the bare ones. A 400 with
        // "academy" gets the academy text, a 400 with "register" gets the generic 400 text, and a
        // 403 outside catalog routes or a 500 reaches the last fallback.
        var message = (int)response.StatusCode switch
        {
            401 => route == "login"
                ? "Confira seu e-mail e senha. Se acabou de criar a conta, confirme o e-mail antes de entrar. Após várias tentativas, aguarde 15 minutos."
                : "Sua sessão expirou. Entre novamente para consultar a conta.",
            403 when route?.StartsWith("catalog", StringComparison.Ordinal) == true =>
                "Ative o teste ou a assinatura na aba Conta para usar o catálogo.",
            404 when route == "feedback" =>
                "O envio pelo programa ainda não está disponível. Escreva para contato@suporte.example.",
            404 when route == "catalog/audio" => "Este áudio não está liberado para a sua conta.",
            400 when route == "catalog/picks" => "Escolha no máximo 8 áudios prontos disponíveis.",
            400 when route == "catalog/requests" => "Informe um título curto e um texto de até 400 caracteres.",
            400 when route == "device/activate" => "Este computador não foi identificado. Feche e abra o CalleVia e tente novamente.",
            400 when route == "academy" => "Informe um nome válido para a academia, com até 120 caracteres.",
            400 when route == "reset-password" =>
                "Código incorreto ou vencido. Confira os 6 números do último e-mail (vale por 30 minutos). Depois de 5 erros, peça um código novo em Enviar código por e-mail.",
            400 => "Confira os dados informados e os requisitos da senha.",
            409 => "A assinatura já está vinculada ou está em conferência. Atualize a conta antes de tentar novamente.",
            429 => "Muitas tentativas. Aguarde um minuto e tente novamente.",
            503 when route == "subscription/start" => "A contratação online ainda não foi liberada. Você pode continuar usando os áudios locais.",
            503 => "Não foi possível consultar este serviço agora. Tente novamente mais tarde.",
            _ => "Não foi possível concluir a operação. Tente novamente mais tarde."
        };
        // The HTTP status travels with the message; offline failures elsewhere use 0 instead.
        throw new AccountRequestException(message, (int)response.StatusCode);
    }
}
