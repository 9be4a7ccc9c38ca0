/*
 * Waits for the process named after --wait-pid, strips that flag and its value from the arguments,
 * then runs the PendingUpdateInstaller steps in order: close, apply pending, launch with the
 * remaining arguments. A launch failure shows an error box and exits with 1.
 */
using CalleVia.Update;

namespace CalleVia.Launcher;

/// <summary>
/// Launcher fino: espera fechar o app (--wait-pid), aplica atualização pendente
/// e abre o app atualizado.
/// </summary>
internal static partial class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        var waitPidIdx = Array.IndexOf(args, "--wait-pid");
        // A trailing --wait-pid with no value is not removed and is passed on to the launch.
        if (waitPidIdx >= 0 && waitPidIdx + 1 < args.Length)
        {
            if (int.TryParse(args[waitPidIdx + 1], out var pid))
            {
                try
                {
                    using var proc = System.Diagnostics.Process.GetProcessById(pid);
                    // The wait ends after 15 seconds even if the process is still running, and the
                    // result is not checked.
                    proc.WaitForExit(15_000);
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
                                             or System.ComponentModel.Win32Exception)
                {
                    // já fechado ou sem permissão: segue mesmo assim
                }
            }

            // The pair is dropped even when the PID did not parse: ["--wait-pid","123","x"]
            // becomes ["x"].
            args = args[..waitPidIdx].Concat(args[(waitPidIdx + 2)..]).ToArray();
        }

        var installer = new PendingUpdateInstaller();
        installer.CloseRunningProgramForUpdate();
        installer.TryApplyPending();

        try
        {
            installer.LaunchCurrent(args);
            return 0;
        }
        catch (Exception ex)
        {
            // 0x10 is MB_ICONERROR, so an error icon is shown.
            MessageBoxW(IntPtr.Zero, $"Não foi possível abrir o CalleVia.\n\n{ex.Message}",
                        "CalleVia", 0x10);
            return 1;
        }
    }

    [System.Runtime.InteropServices.LibraryImport(
        "user32.dll", StringMarshalling = System.Runtime.InteropServices.StringMarshalling.Utf16)]
    private static partial int MessageBoxW(IntPtr owner, string text, string caption, uint type);
}
