/*
 * Turns launching at sign-in on or off by writing or deleting a value named CalleVia under the
 * current user's Run key, which Windows reads at logon. Enabling stores the quoted path of the
 * launcher, or else of the running process, followed by --minimized.
 */
using Microsoft.Win32;
using CalleVia.Core;

namespace CalleVia.Audio;

public sealed class WindowsStartupRegistration : IStartupRegistration
{
    private const string ValueName = "CalleVia";
    private const string RegistryPath =
        @"Software\Microsoft\Windows\CurrentVersion\Run";

    public void SetEnabled(bool enabled)
    {
        // Opens the key for writing, or creates it if it does not exist.
        using var key =
            Registry.CurrentUser.OpenSubKey(RegistryPath, writable: true) ??
            Registry.CurrentUser.CreateSubKey(RegistryPath, writable: true);

        if (!enabled)
        {
            // A missing value is not an error, so disabling twice is harmless.
            key.DeleteValue(ValueName, throwOnMissingValue: false);
            return;
        }

        var executable = ResolveStartupExecutable();
        // The quotes keep a path that contains spaces as one argument.
        key.SetValue(
            ValueName,
            $"\"{executable}\" --minimized",
            RegistryValueKind.String);
    }

    private static string ResolveStartupExecutable()
    {
        var currentDirectory = new DirectoryInfo(Path.GetFullPath(AppContext.BaseDirectory));

        // When running from a folder named "current", the launcher is looked for in its parent, so
        // X\current\ leads to X\CalleVia.Launcher.exe. Otherwise the path is
        // LocalApplicationData\Programs\CalleVia\CalleVia.Launcher.exe.
        var updateParent = currentDirectory.Name.Equals("current", StringComparison.OrdinalIgnoreCase)
            ? currentDirectory.Parent?.FullName
            : null;
        var launcherPath = updateParent is null
            ? Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "Programs",
                ValueName,
                "CalleVia.Launcher.exe")
            : Path.Combine(updateParent, "CalleVia.Launcher.exe");

        // Falls back to the running executable's path, and throws only when that path is null.
        return File.Exists(launcherPath)
            ? launcherPath
            : Environment.ProcessPath ??
              throw new InvalidOperationException(
                  "Não foi possível localizar o executável do programa.");
    }
}
