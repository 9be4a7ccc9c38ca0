using CalleVia.Update;

namespace CalleVia.Tests;

public sealed class PendingUpdateInstallerTests
{
    static UpdateLayout Install(TestFolder folder, string? current, string? pending)
    {
        if (current is not null)
        {
            folder.File("CalleVia/current/CalleVia.UI.exe", "programa " + current);
            folder.File("CalleVia/current/version.json", $$"""{"version":"{{current}}"}""");
        }
        if (pending is not null)
        {
            folder.File("CalleVia/pending/CalleVia.UI.exe", "programa " + pending);
            folder.File("CalleVia/pending/version.json", $$"""{"Version":"v{{pending}}+abc"}""");
        }
        return new UpdateLayout(Path.Combine(folder.Path, "CalleVia"), Path.Combine(folder.Path, "dados"));
    }

    [Fact]
    public void NewerPendingVersionBecomesCurrentAndTheOldOneTheBackup()
    {
        using var folder = new TestFolder();
        var layout = Install(folder, "1.0.0", "1.1.0");

        Assert.True(new PendingUpdateInstaller(layout).TryApplyPending());

        Assert.Equal("programa 1.1.0", File.ReadAllText(layout.CurrentExecutable));
        Assert.Equal("programa 1.0.0", File.ReadAllText(Path.Combine(layout.BackupDirectory, "CalleVia.UI.exe")));
        Assert.False(Directory.Exists(layout.PendingDirectory));
    }

    [Fact]
    public void PendingVersionThatIsNotNewerIsDropped()
    {
        using var folder = new TestFolder();
        var layout = Install(folder, "1.1.0", "1.1.0");

        Assert.False(new PendingUpdateInstaller(layout).TryApplyPending());

        Assert.False(Directory.Exists(layout.PendingDirectory));
        Assert.Equal("programa 1.1.0", File.ReadAllText(layout.CurrentExecutable));
        Assert.False(Directory.Exists(layout.BackupDirectory));
    }

    [Fact]
    public void SwapWithoutACurrentProgramKeepsTheBackupThatStillOpens()
    {
        using var folder = new TestFolder();
        var layout = Install(folder, null, "1.1.0");
        folder.File("CalleVia/backup/CalleVia.UI.exe", "programa anterior");

        Assert.True(new PendingUpdateInstaller(layout).TryApplyPending());

        Assert.Equal("programa 1.1.0", File.ReadAllText(layout.CurrentExecutable));
        Assert.Equal("programa anterior", File.ReadAllText(Path.Combine(layout.BackupDirectory, "CalleVia.UI.exe")));
    }

    [Fact]
    public void MissingCurrentIsRestoredFromTheBackup()
    {
        using var folder = new TestFolder();
        var layout = Install(folder, null, null);
        folder.File("CalleVia/backup/CalleVia.UI.exe", "programa anterior");

        Assert.Equal(layout.CurrentExecutable, new PendingUpdateInstaller(layout).FindLaunchableExecutable());

        Assert.Equal("programa anterior", File.ReadAllText(layout.CurrentExecutable));
        Assert.Contains("Versão anterior restaurada", File.ReadAllText(layout.UpdateLogPath));
    }

    [Fact]
    public void InstallPathsAcceptOnlyTrueChildrenOfTheRoot()
    {
        var root = Path.Combine(Path.GetTempPath(), "CalleVia");

        Assert.True(InstallPaths.IsInside(root, Path.Combine(root, "pending")));
        Assert.False(InstallPaths.IsInside(root, root));
        Assert.False(InstallPaths.IsInside(root, root + "2"));
        Assert.False(InstallPaths.IsInside(root, Path.Combine(root, "..", "outra")));
        Assert.Throws<InvalidOperationException>(() => InstallPaths.EnsureInside(root, Path.GetTempPath()));
    }

    [Fact]
    public void RootLauncherIsReplacedOnlyWhenTheBootstrapCopyDiffers()
    {
        using var folder = new TestFolder();
        var layout = Install(folder, "1.1.0", null);
        var root = folder.File("CalleVia/CalleVia.Launcher.exe", "launcher 1");
        folder.File("CalleVia/current/bootstrap/CalleVia.Launcher.exe", "launcher 1");
        var refresher = new LauncherRefresher(layout);

        Assert.False(refresher.RefreshRootLauncher());

        folder.File("CalleVia/current/bootstrap/CalleVia.Launcher.exe", "launcher 2");
        Assert.True(refresher.RefreshRootLauncher());
        Assert.Equal("launcher 2", File.ReadAllText(root));
    }
}
