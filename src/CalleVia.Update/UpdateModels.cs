/*
 * Holds the updater's result types and its folder layout. An update check reports a state, a
 * message, the current and available versions and when it ran. The layout builds every install and
 * data path from two roots. Default is worked out once, from the folder the running program was
 * started from.
 */
namespace CalleVia.Update;

public enum UpdateState
{
    NotConfigured,
    UpToDate,
    Downloaded,
    Failed
}

public sealed record UpdateResult(UpdateState State, string Message, string CurrentVersion, string AvailableVersion, DateTimeOffset CheckedAt);

public sealed record UpdateLayout(string InstallRoot, string DataRoot)
{
    /// <summary>
    /// Detect runs once, when the type is first used, so every caller shares one layout for the
    /// life of the process.
    /// </summary>
    public static UpdateLayout Default { get; } = Detect();
    public string CurrentDirectory => Path.Combine(InstallRoot, "current");

    public string PendingDirectory => Path.Combine(InstallRoot, "pending");

    public string BackupDirectory => Path.Combine(InstallRoot, "backup");

    public string CurrentExecutable => Path.Combine(CurrentDirectory, "CalleVia.UI.exe");

    public string UpdaterDataDirectory => Path.Combine(DataRoot, "Updater");

    public string CredentialPath => Path.Combine(UpdaterDataDirectory, "github-token.dat");

    public string StatusPath => Path.Combine(UpdaterDataDirectory, "status.json");

    public string UpdateLogPath => Path.Combine(UpdaterDataDirectory, "updater.log");

    private static UpdateLayout Detect()
    {
        // The data root is always under the user's local application data, wherever the install
        // root ends up.
        var dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalleVia");
        // Trimming the trailing separator makes Name the last folder, such as current, which the
        // checks below compare.
        var current = new DirectoryInfo(Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory)));
        string? installRoot = null;

        // Running from "current" or "Updater" means the install root is one level up, e.g.
        // C:\Apps\CalleVia\current gives C:\Apps\CalleVia. At a drive root Parent is null and the
        // fallback applies.
        if (current.Name.Equals("current", StringComparison.OrdinalIgnoreCase) ||
            current.Name.Equals("Updater", StringComparison.OrdinalIgnoreCase))
        {
            installRoot = current.Parent?.FullName;
        }
        else if (File.Exists(Path.Combine(current.FullName, LauncherRefresher.LauncherFile)) ||
                 Directory.Exists(Path.Combine(current.FullName, "current")))
        {
            installRoot = current.FullName;
        }

        // This is used when no rule matched or the parent was null.
        installRoot ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "CalleVia");
        return new UpdateLayout(installRoot, dataRoot);
    }
}
