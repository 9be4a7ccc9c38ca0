// Stand-in for the CalleVia account service, so the program's own AccountClient can run against
// this machine. It keeps accounts, sessions and reports in memory; it sends no mail (the password
// code is written on this console); its licence is never active and its billing answers unpaid.
// Start: dotnet run --project stubs/AccountService -- --urls https://localhost:5443
using System.Collections.Concurrent;
using System.Security.Cryptography;
using CalleVia.Accounts;

const int MaximumAttempts = 5;
var lockTime = TimeSpan.FromMinutes(15);
var accounts = new ConcurrentDictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
var sessions = new ConcurrentDictionary<string, string>();
var news = new NewsFeed(
    [new NewsItem("servico-local", "novidade", "Serviço de contas local", "Este computador está usando o substituto do serviço de contas.", null, null)],
    [new NewsLink("Site", "https://site.example/")]);

var app = WebApplication.CreateBuilder(args).Build();
var api = app.MapGroup("/v1/accounts");

Account? SignedIn(HttpRequest request) =>
    request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ", StringComparison.Ordinal)
    && sessions.TryGetValue(header["Bearer ".Length..], out var email) && accounts.TryGetValue(email, out var account)
        ? account
        : null;

IResult Message(string text, int status) => Results.Json(new { message = text }, statusCode: status);

IResult WithAccount(HttpRequest request, Func<Account, IResult> action)
{
    if (SignedIn(request) is not { } account) return Results.Unauthorized();
    lock (account) return action(account);
}

api.MapPost("/register", (RegisterAccount body) =>
{
    if (!body.Email.Contains('@') || body.Password.Length is < 6 or > 128 || string.IsNullOrWhiteSpace(body.AcademyName))
        return Results.BadRequest();
    return accounts.TryAdd(body.Email.Trim(), new Account(Guid.NewGuid(), body.Email.Trim(), body.Password, body.AcademyName.Trim()))
        ? Results.Ok()
        : Results.Conflict();
});

api.MapPost("/resend-confirmation", (AccountEmailRequest _) => Results.Ok());

api.MapPost("/forgot-password", (AccountEmailRequest body) =>
{
    if (accounts.TryGetValue(body.Email.Trim(), out var account))
        lock (account)
        {
            account.ResetCode = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("000000");
            account.ResetCodeUntil = DateTimeOffset.UtcNow.AddMinutes(30);
            Console.WriteLine($"Código de recuperação para {account.Email}: {account.ResetCode}");
        }
    return Results.Ok();
});

api.MapPost("/reset-password", (ResetAccountPassword body) =>
{
    if (!accounts.TryGetValue(body.Email.Trim(), out var account)) return Results.BadRequest();
    lock (account)
    {
        if (account.ResetCode is null || account.ResetCode != body.Code || account.ResetCodeUntil < DateTimeOffset.UtcNow
            || body.NewPassword.Length is < 6 or > 128)
            return Results.BadRequest();
        // A new password also lifts the lock, as the sign-in message promises.
        (account.Password, account.ResetCode, account.Failures, account.LockedUntil) = (body.NewPassword, null, 0, null);
        return Results.Ok();
    }
});

api.MapPost("/login", (LoginAccount body) =>
{
    if (!accounts.TryGetValue(body.Email.Trim(), out var account))
        return Results.Json(new LoginRefusal("wrong", AttemptsLeft: MaximumAttempts), statusCode: 401);
    lock (account)
    {
        var now = DateTimeOffset.UtcNow;
        if (account.LockedUntil > now)
            return Results.Json(new LoginRefusal("locked", (int)Math.Ceiling((account.LockedUntil.Value - now).TotalSeconds)), statusCode: 401);
        if (account.Password != body.Password)
        {
            account.Failures++;
            if (account.Failures < MaximumAttempts)
                return Results.Json(new LoginRefusal("wrong", AttemptsLeft: MaximumAttempts - account.Failures), statusCode: 401);
            (account.Failures, account.LockedUntil) = (0, now + lockTime);
            return Results.Json(new LoginRefusal("locked", (int)lockTime.TotalSeconds), statusCode: 401);
        }
        account.Failures = 0;
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        sessions[token] = account.Email;
        return Results.Json(new AccountSession(token, now.AddDays(30)));
    }
});

api.MapGet("/me", (HttpRequest request) => WithAccount(request, account =>
{
    var device = request.Headers[DeviceHeaders.Id].ToString();
    account.ActiveDevice ??= (device, Uri.UnescapeDataString(request.Headers[DeviceHeaders.Name].ToString()));
    // The licence is never active here, so the program's lock stays in force.
    return Results.Json(new AccountProfile(account.Id, account.Email, account.AcademyName, "inactive", null, DateTimeOffset.UtcNow,
        DeviceActive: account.ActiveDevice.Value.Id == device, ActiveDeviceName: account.ActiveDevice.Value.Name));
}));

api.MapPut("/academy", (HttpRequest request, UpdateAcademy body) => WithAccount(request, account =>
{
    if (string.IsNullOrWhiteSpace(body.AcademyName) || body.AcademyName.Trim().Length > 120) return Results.BadRequest();
    account.AcademyName = body.AcademyName.Trim();
    return Results.Ok();
}));

api.MapPost("/device/activate", (HttpRequest request) => WithAccount(request, account =>
{
    account.ActiveDevice = (request.Headers[DeviceHeaders.Id].ToString(), Uri.UnescapeDataString(request.Headers[DeviceHeaders.Name].ToString()));
    return Results.Ok();
}));

api.MapPost("/logout", (HttpRequest request) =>
{
    var token = request.Headers.Authorization.ToString().Replace("Bearer ", "");
    return sessions.TryRemove(token, out _) ? Results.Ok() : Results.Unauthorized();
});

api.MapGet("/news", () => Results.Json(news));

api.MapGet("/feedback", (HttpRequest request) => WithAccount(request, account => Results.Json(account.Reports.AsEnumerable().Reverse())));

api.MapPost("/feedback", async (HttpRequest request) =>
{
    if (SignedIn(request) is not { } account) return Results.Unauthorized();
    var form = await request.ReadFormAsync();
    var kind = form["kind"].ToString();
    var text = form["text"].ToString().Trim();
    if (kind is not (FeedbackRules.KindError or FeedbackRules.KindIdea) || text.Length is 0 or > FeedbackRules.MaximumTextCharacters)
        return Message("Escreva o relato (até 4.000 caracteres) e escolha o tipo.", 400);
    if (form.Files.Count > FeedbackRules.MaximumPhotos || form.Files.Any(photo => photo.Length > FeedbackRules.MaximumPhotoBytes))
        return Message($"Envie até {FeedbackRules.MaximumPhotos} fotos de até {FeedbackRules.MaximumPhotoBytes / (1024 * 1024)} MB cada.", 413);
    lock (account)
    {
        if (account.Reports.Count(report => report.CreatedAt > DateTimeOffset.UtcNow.AddDays(-1)) >= FeedbackRules.DailyLimit)
            return Message($"Você já enviou {FeedbackRules.DailyLimit} relatos hoje. Tente amanhã.", 429);
        var created = new FeedbackInfo((account.Reports.Count + 1).ToString(), kind, text, "sent", form.Files.Count, DateTimeOffset.UtcNow, "", null);
        account.Reports.Add(created);
        return Results.Json(created);
    }
});

// Billing answers unpaid: no checkout, Pix or card payment can start here.
foreach (var route in new[] { "subscription/start", "subscription/cancel", "pix/start", "pix/cancel", "pix/trial", "card/start", "card-swap", "card-swap/discard" })
    api.MapMethods("/" + route, ["GET", "POST"], (HttpRequest request) => SignedIn(request) is null
        ? Results.Unauthorized()
        : Message("Pagamentos não estão disponíveis neste serviço local.", 503));

// The catalog answers as it does for an account without a licence.
app.MapMethods("/v1/catalog/{**rest}", ["GET", "PUT", "POST"], (HttpRequest request) =>
    SignedIn(request) is null ? Results.Unauthorized() : Results.StatusCode(403));

app.Run();

sealed class Account(Guid id, string email, string password, string academyName)
{
    public Guid Id { get; } = id;
    public string Email { get; } = email;
    public string Password { get; set; } = password;
    public string AcademyName { get; set; } = academyName;
    public int Failures { get; set; }
    public DateTimeOffset? LockedUntil { get; set; }
    public string? ResetCode { get; set; }
    public DateTimeOffset ResetCodeUntil { get; set; }
    public (string Id, string Name)? ActiveDevice { get; set; }
    public List<FeedbackInfo> Reports { get; } = [];
}
