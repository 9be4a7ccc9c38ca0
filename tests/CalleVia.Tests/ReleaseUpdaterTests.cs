using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using CalleVia.Update;

namespace CalleVia.Tests;

public sealed class ReleaseUpdaterTests
{
    const string Feed = "https://releases.example/repos/callevia/callevia/";

    static UpdateLayout Layout(TestFolder folder, string? installed = "1.0.0")
    {
        var layout = new UpdateLayout(Path.Combine(folder.Path, "CalleVia"), Path.Combine(folder.Path, "dados"));
        if (installed is not null)
        {
            folder.File("CalleVia/current/CalleVia.UI.exe", "antigo");
            folder.File("CalleVia/current/version.json", $$"""{"version":"{{installed}}"}""");
        }
        return layout;
    }

    static byte[] Package(params string[] names)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            foreach (var name in names)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write("novo " + name);
            }
        }
        return memory.ToArray();
    }

    static StubHandler Releases(string tag, byte[] package, HttpStatusCode download = HttpStatusCode.OK) => new(request =>
        request.RequestUri!.AbsoluteUri == Feed + "releases/latest"
            ? StubHandler.Json(new { tag_name = tag, assets = new[] { new { name = $"CalleVia-{tag}.zip", url = Feed + "releases/assets/7" } } })
            : new HttpResponseMessage(download) { Content = new ByteArrayContent(package) });

    [Fact]
    public async Task WithoutAStoredTokenTheCheckIsNotConfigured()
    {
        using var folder = new TestFolder();
        var layout = Layout(folder);
        using var updater = new ReleaseUpdater(layout, new StubHandler(_ => throw new InvalidOperationException("sem rede")));

        var result = await updater.CheckAsync();

        Assert.Equal(UpdateState.NotConfigured, result.State);
        Assert.Equal("1.0.0", result.CurrentVersion);
        Assert.Equal(UpdateState.NotConfigured, JsonSerializer.Deserialize<UpdateResult>(File.ReadAllText(layout.StatusPath))!.State);
        Assert.Contains(result.Message, File.ReadAllText(layout.UpdateLogPath));
    }

    [Fact]
    public async Task NewerReleaseLandsInPendingAndTheLauncherInstallsIt()
    {
        using var folder = new TestFolder();
        var layout = Layout(folder);
        var handler = Releases("v1.1.0+build7", Package("CalleVia.UI.exe", "CalleVia.Core.dll"));
        using var updater = new ReleaseUpdater(layout, handler);

        var result = await updater.CheckAsync("token-de-leitura", CancellationToken.None);

        Assert.Equal((UpdateState.Downloaded, "1.0.0", "1.1.0"), (result.State, result.CurrentVersion, result.AvailableVersion));
        Assert.All(handler.Requests, request => Assert.Equal("Bearer token-de-leitura", request.Headers.Authorization!.ToString()));
        Assert.Equal("1.1.0", JsonDocument.Parse(File.ReadAllText(Path.Combine(layout.PendingDirectory, "version.json"))).RootElement.GetProperty("version").GetString());
        Assert.False(Directory.Exists(Path.Combine(layout.InstallRoot, "pending-download")));

        Assert.True(new PendingUpdateInstaller(layout).ApplyPending());
        Assert.Equal("novo CalleVia.UI.exe", File.ReadAllText(layout.CurrentExecutable));

        var again = await updater.CheckAsync("token-de-leitura", CancellationToken.None);
        Assert.Equal(UpdateState.UpToDate, again.State);
        Assert.Equal(3, handler.Requests.Count);
    }

    [Fact]
    public async Task BrokenPackageOrFailedDownloadFailsAndLeavesPendingAsItWas()
    {
        using var folder = new TestFolder();
        var layout = Layout(folder);
        folder.File("CalleVia/pending/CalleVia.UI.exe", "pendente");

        foreach (var handler in new[]
        {
            Releases("1.2.0", Package("LEIAME.txt")),
            Releases("1.2.0", Package("CalleVia.UI.exe"), HttpStatusCode.InternalServerError)
        })
        {
            using var updater = new ReleaseUpdater(layout, handler);
            var result = await updater.CheckAsync("token-de-leitura", CancellationToken.None);

            Assert.Equal(UpdateState.Failed, result.State);
            Assert.Equal(["CalleVia.UI.exe"], Directory.GetFiles(layout.PendingDirectory).Select(Path.GetFileName));
            Assert.Equal("pendente", File.ReadAllText(Path.Combine(layout.PendingDirectory, "CalleVia.UI.exe")));
        }
    }

    [Fact]
    public async Task TheUpdaterProgramDoesNotReportAFailedCheckAsADownloadedVersion()
    {
        using var folder = new TestFolder();
        folder.File("CalleVia/Updater/github-token.dat", "credencial que este usuário não abre");
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "CalleVia.Updater.dll")]);
        start.Environment["XDG_DATA_HOME"] = folder.Path;
        using var updater = Process.Start(start)!;
        await updater.WaitForExitAsync();

        Assert.Equal(0, updater.ExitCode);
    }
}
