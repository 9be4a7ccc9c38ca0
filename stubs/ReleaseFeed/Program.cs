// Stand-in for the GitHub release feed, for running CalleVia.Updater on this machine: it answers
// the two calls the updater makes (the latest release and the download of its asset) from a
// folder of CalleVia-<version>.zip packages, and only with the bearer token it was started with.
// Start: dotnet run --project stubs/ReleaseFeed -- --packages <pasta> --token <token> --urls http://localhost:5080
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var packages = Path.GetFullPath(app.Configuration["packages"] ?? "packages");
var token = app.Configuration["token"] ?? throw new InvalidOperationException("Informe --token.");

bool Authorized(HttpRequest request) => request.Headers.Authorization.ToString() == "Bearer " + token;

// The highest version among the packages in the folder.
(Version Version, string File)? Latest() => Directory.Exists(packages)
    ? Directory.GetFiles(packages, "CalleVia-*.zip")
        .Select(file => (Match: Regex.Match(Path.GetFileName(file), @"^CalleVia-v?(\d+(\.\d+){1,3})\.zip$", RegexOptions.IgnoreCase), File: file))
        .Where(item => item.Match.Success)
        .Select(item => ((Version Version, string File)?)(Version.Parse(item.Match.Groups[1].Value), item.File))
        .MaxBy(item => item!.Value.Version)
    : null;

app.MapGet("/repos/{owner}/{repo}/releases/latest", (HttpRequest request, string owner, string repo) =>
{
    if (!Authorized(request)) return Results.Json(new { message = "Bad credentials" }, statusCode: 401);
    if (Latest() is not { } latest) return Results.Json(new { message = "Not Found" }, statusCode: 404);
    var name = Path.GetFileName(latest.File);
    var url = $"{request.Scheme}://{request.Host}/repos/{owner}/{repo}/releases/assets/{Uri.EscapeDataString(name)}";
    return Results.Json(new
    {
        tag_name = "v" + latest.Version,
        name = "CalleVia " + latest.Version,
        assets = new[] { new { name, url, size = new FileInfo(latest.File).Length } }
    });
});

app.MapGet("/repos/{owner}/{repo}/releases/assets/{name}", (HttpRequest request, string name) =>
{
    if (!Authorized(request)) return Results.Json(new { message = "Bad credentials" }, statusCode: 401);
    var file = Path.Combine(packages, Path.GetFileName(name));
    return File.Exists(file) ? Results.File(file, "application/octet-stream", name) : Results.NotFound();
});

app.Run();
