/*
 * Swaps a staged update folder into place under the install root and keeps the program openable
 * when that fails. ApplyPending checks that the pending, current and backup folders sit inside the
 * install root and skips a package whose version.json is not newer. It then moves current to
 * backup and pending to current. TryApplyPending retries while files are locked; on other errors
 * it sets the package aside and restores the backup. CloseRunningProgramForUpdate frees the UI's
 * files by closing it, and LauncherRefresher separately copies the launcher shipped in the current
 * version to the install root, logging to the same update log.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace CalleVia.Update;

public static class InstallPaths
{
    /// <summary>
    /// Adds exactly one trailing separator to the full path, so C:\App and C:\App\ both become
    /// C:\App\ and prefix checks stop at a folder boundary.
    /// </summary>
    public static string NormalizeRoot(string root)
    {
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// True only for paths strictly below root, ignoring case. With root C:\App, C:\App\current
    /// becomes C:\App\current\, which starts with C:\App\ and is longer. C:\AppData\x fails the
    /// prefix test, and C:\App itself fails the length test.
    /// </summary>
    public static bool IsInside(string root, string path)
    {
        var normalizedRoot = NormalizeRoot(root);
        var candidate = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)) + Path.DirectorySeparatorChar;
        return candidate.Length > normalizedRoot.Length && candidate.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
    }

    public static void EnsureInside(string root, string path)
    {
        if (!IsInside(root, path)) throw new InvalidOperationException("Caminho de atualização fora da instalação.");
    }
}
/// <summary>
/// Keeps the launcher in the install root in step with the copy in the current version's bootstrap
/// folder.
/// </summary>
public sealed class LauncherRefresher
{
    public const string BootstrapFolder = "bootstrap";
    public const string LauncherFile = "CalleVia.Launcher.exe";
    private readonly UpdateLayout _layout;
    public LauncherRefresher(UpdateLayout? layout = null) { _layout = layout ?? UpdateLayout.Default; }

    /// <summary>
    /// Returns true only when the launcher was replaced. It returns false when either file is
    /// missing, the hashes match, or an IO or access error occurs.
    /// </summary>
    public bool RefreshRootLauncher()
    {
        var source = Path.Combine(_layout.CurrentDirectory, BootstrapFolder, LauncherFile);
        var target = Path.Combine(_layout.InstallRoot, LauncherFile);
        if (!File.Exists(source) || !File.Exists(target)) return false;
        var replacement = target + ".new";
        try
        {
            // Comparing SHA-256 of the contents skips any write when the two launchers are already
            // identical.
            if (Hash(source).SequenceEqual(Hash(target))) return false;
            // Copying to a .new file first means the target is replaced by a move only after the
            // full copy succeeded, so a failed copy leaves the old launcher intact.
            File.Copy(source, replacement, overwrite: true);
            File.Move(replacement, target, overwrite: true);
            AppendLog("Launcher atualizado junto com a versão instalada.");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Removing the partial .new file is best effort; its own errors are ignored so the
            // method still returns false.
            try { if (File.Exists(replacement)) File.Delete(replacement); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            return false;
        }
    }

    private static byte[] Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return SHA256.HashData(stream);
    }

    /// <summary>
    /// Unlike PendingUpdateInstaller.Log, this keeps line breaks in the message; IO and access
    /// errors are ignored.
    /// </summary>
    private void AppendLog(string message)
    {
        try
        {
            Directory.CreateDirectory(_layout.UpdaterDataDirectory);
            File.AppendAllText(_layout.UpdateLogPath, $"{DateTimeOffset.Now:O} | {message}{Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
public sealed class PendingUpdateInstaller
{
    private readonly UpdateLayout _layout;
    public const string ExitEventName = @"Local\CalleVia.ExitForUpdate";
    public const string ShowEventName = @"Local\CalleVia.Show";

    public PendingUpdateInstaller(UpdateLayout? layout = null) { _layout = layout ?? UpdateLayout.Default; }

    public bool ApplyPending()
    {
        // Resolving full paths first makes the inside-root checks below see the same locations the
        // moves will use.
        var pending = Path.GetFullPath(_layout.PendingDirectory);
        var current = Path.GetFullPath(_layout.CurrentDirectory);
        var backup = Path.GetFullPath(_layout.BackupDirectory);
        // A package counts as pending only when it contains the UI executable, the same test
        // HasPending uses.
        if (!File.Exists(Path.Combine(pending, "CalleVia.UI.exe"))) return false;

        Directory.CreateDirectory(_layout.InstallRoot);
        EnsureInstallChild(pending);
        EnsureInstallChild(current);
        EnsureInstallChild(backup);
        var pendingVersion = ReadVersion(pending);
        var currentVersion = ReadVersion(current);
        // Discards the package only when both versions parse and pending is not newer, e.g. 1.4.0
        // over 1.4.0. If either version.json is missing or unreadable, the package is applied.
        if (pendingVersion is not null && currentVersion is not null && pendingVersion <= currentVersion)
        {
            Directory.Delete(pending, recursive: true);
            return false;
        }

        // The old backup is removed before the swap, so only one earlier version is ever kept; while
        // current has no program the backup is the only version that opens, and it stays.
        if (Directory.Exists(backup) && File.Exists(_layout.CurrentExecutable)) Directory.Delete(backup, recursive: true);
        try
        {
            // With no current folder, as on a first install, only the pending folder is moved in.
            if (Directory.Exists(current)) Directory.Move(current, backup);
            Directory.Move(pending, current);
            return true;
        }
        catch
        {
            // If the second move failed after the first, current is gone, so backup is moved back
            // to keep the previous version openable. The exception is rethrown for TryApplyPending
            // to classify.
            if (!Directory.Exists(current) && Directory.Exists(backup)) Directory.Move(backup, current);
            throw;
        }
    }

    // Ao abrir: se não der pra trocar agora (arquivos em uso), segue com a versão instalada;
    // o pacote fica para a próxima abertura e, se faltar o anterior, restaura o backup.
    public bool TryApplyPending()
    {
        try
        {
            // Up to 20 attempts with 500 ms pauses, about 9.5 seconds in all. The filters let the
            // 20th IO or access error escape to the outer handlers.
            for (var attempt = 1; ; attempt++)
            {
                try { return ApplyPending(); }
                catch (IOException) when (attempt < 20) { Thread.Sleep(500); }
                catch (UnauthorizedAccessException) when (attempt < 20) { Thread.Sleep(500); }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Locked files leave the package in pending for the next start, after backup is
            // restored if the swap left current without its executable.
            RestoreCurrentFromBackup();
            Log($"Atualização adiada: arquivos em uso. Fica para a próxima abertura. {ex.Message}");
            return false;
        }
        catch (Exception ex)
        {
            // Pacote que não abre: guarda e tenta a instalação atual.
            var set = SetPendingAside();
            RestoreCurrentFromBackup();
            Log($"Atualização não aplicada ao abrir; abrindo a versão instalada. {ex.Message}{(set is null ? string.Empty : " Pacote guardado em " + Path.GetFileName(set) + ".")}");
            return false;
        }
    }

    // Antes de aplicar um pacote, fecha qualquer janela aberta: o evento sinaliza a saída
    // limpa; se mesmo assim ficar aberta, mata o processo.
    public void CloseRunningProgramForUpdate()
    {
        // Does nothing unless a package is pending and the OS is Windows.
        if (!HasPending() || !OperatingSystem.IsWindows()) return;
        try
        {
            // Setting the named event asks a running UI that created it to exit by itself; when no
            // such event exists, the polling below still runs.
            if (EventWaitHandle.TryOpenExisting(ExitEventName, out var exit)) using (exit) exit.Set();
            var deadline = DateTime.UtcNow.AddSeconds(12);
            while (true)
            {
                // Processes are matched by name only, so every process named CalleVia.UI is waited
                // on and, after 12 seconds, killed.
                var running = System.Diagnostics.Process.GetProcessesByName("CalleVia.UI");
                if (running.Length == 0) return;
                if (DateTime.UtcNow >= deadline)
                {
                    foreach (var process in running)
                    {
                        // Each kill waits up to 5 seconds for exit. A failure on one process, such
                        // as one that already exited, is ignored so the rest are still handled.
                        try { process.Kill(); process.WaitForExit(5000); }
                        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }
                        process.Dispose();
                    }
                    Log("Programa aberto encerrado para aplicar a atualização.");
                    return;
                }
                // Process objects from each poll are disposed here, and after the kill above.
                foreach (var process in running) process.Dispose();
                Thread.Sleep(300);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            Log($"Não foi possível fechar o programa aberto: {ex.Message}");
        }
    }

    public bool HasPending() => File.Exists(Path.Combine(_layout.PendingDirectory, "CalleVia.UI.exe"));

    public string? FindLaunchableExecutable()
    {
        if (File.Exists(_layout.CurrentExecutable)) return _layout.CurrentExecutable;
        RestoreCurrentFromBackup();
        return File.Exists(_layout.CurrentExecutable) ? _layout.CurrentExecutable : null;
    }

    private string? SetPendingAside()
    {
        var pending = Path.GetFullPath(_layout.PendingDirectory);
        if (!Directory.Exists(pending)) return null;
        try
        {
            // The folder name carries a local timestamp to the second. If the move fails, the
            // package is deleted instead, so the next start does not try it again.
            var target = Path.Combine(_layout.InstallRoot, $"pending-erro-{DateTime.Now:yyyyMMdd-HHmmss}");
            Directory.Move(pending, target);
            return target;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try { Directory.Delete(pending, recursive: true); } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            return null;
        }
    }

    // Se uma troca anterior deixou o current vazio mas o backup íntegro, restaura para voltar a abrir.
    private void RestoreCurrentFromBackup()
    {
        try
        {
            var backupExe = Path.Combine(_layout.BackupDirectory, "CalleVia.UI.exe");
            // Acts only when current lacks the executable and backup has one. A leftover partial
            // current folder is deleted first, because Directory.Move needs a free target.
            if (!File.Exists(_layout.CurrentExecutable) && File.Exists(backupExe))
            {
                if (Directory.Exists(_layout.CurrentDirectory)) Directory.Delete(_layout.CurrentDirectory, recursive: true);
                Directory.Move(_layout.BackupDirectory, _layout.CurrentDirectory);
                Log("Versão anterior restaurada a partir do backup.");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log($"Não foi possível restaurar o backup: {ex.Message}"); }
    }

    internal void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(_layout.UpdaterDataDirectory);
            // CR and LF become spaces so each entry, including exception messages, stays on one
            // line after its ISO 8601 timestamp.
            File.AppendAllText(_layout.UpdateLogPath, $"{DateTimeOffset.Now:O} | {message.Replace('\r', ' ').Replace('\n', ' ')}{Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public System.Diagnostics.Process LaunchCurrent(IEnumerable<string> arguments)
    {
        // FindLaunchableExecutable first tries restoring backup, so this throws only when neither
        // folder holds the executable.
        var executable = FindLaunchableExecutable() ?? throw new FileNotFoundException("A instalação do CalleVia não foi encontrada.", _layout.CurrentExecutable);
        // The current version folder is the working directory, so relative paths the program uses
        // resolve there.
        var info = new System.Diagnostics.ProcessStartInfo { FileName = executable, WorkingDirectory = _layout.CurrentDirectory, UseShellExecute = true };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        // A null from Process.Start becomes an exception, so callers get either a process or an
        // error.
        return System.Diagnostics.Process.Start(info) ?? throw new InvalidOperationException("O Windows não conseguiu iniciar o CalleVia.");
    }

    /// <summary>
    /// Returns null rather than throwing for a missing file, bad JSON, a non-object root, or no
    /// string under "version" or "Version".
    /// </summary>
    internal static Version? ReadVersion(string directory)
    {
        try
        {
            var path = Path.Combine(directory, "version.json");
            if (!File.Exists(path)) return null;
            using var document = JsonDocument.Parse(File.ReadAllText(path).TrimStart('\uFEFF'));
            // Because && binds tighter than ||, this reads as: not an object, or neither property
            // found, or the value is not a string.
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("version", out var value)
                && !document.RootElement.TryGetProperty("Version", out value)
                || value.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            return ParseVersion(value.GetString());
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    internal static Version? ParseVersion(string? value)
    {
        // For example, " v1.4.2+build7 " becomes 1.4.2, and every leading v is removed.
        // Version.TryParse needs two to four numeric parts, so "1" or "1.4.2-beta" give null.
        var text = value?.Trim().TrimStart('v', 'V').Split('+')[0];
        return Version.TryParse(text, out var version) ? version : null;
    }

    /// <summary>
    /// Throws InvalidOperationException for a path at or outside the install root, which
    /// TryApplyPending treats as a bad package.
    /// </summary>
    private void EnsureInstallChild(string path) => InstallPaths.EnsureInside(_layout.InstallRoot, path);
}
