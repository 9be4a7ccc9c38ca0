/*
 * Writes one-line entries to a log file named after the local date, in a Logs folder under the
 * application data root. On construction it deletes date-named files not written for 90 days.
 * WriteAsync formats the whole line first and holds the per-instance semaphore only around the
 * append, so calls on the same instance never interleave within a file.
 */
using System.Text;
using CalleVia.Core;

namespace CalleVia.Audio;

public sealed class FileLocalLog : ILocalLog
{
    private readonly string _logDirectory;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FileLocalLog(string? applicationDataPath = null)
    {
        var root = applicationDataPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CalleVia");
        _logDirectory = Path.Combine(root, "Logs");
        Directory.CreateDirectory(_logDirectory);
        PruneOldLogs();
    }

    private void PruneOldLogs()
    {
        // IO and access errors on a single file, or while listing the folder, are swallowed so
        // that pruning does not stop construction.
        try
        {
            var cutoff = DateTime.Now.AddDays(-90);
            foreach (var file in Directory.EnumerateFiles(_logDirectory, "????-??-??.log"))
            {
                try
                {
                    if (File.GetLastWriteTime(file) < cutoff)
                        File.Delete(file);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    public async Task WriteAsync(
        string eventName,
        string message,
        Exception? exception = null,
        CancellationToken cancellationToken = default)
    {
        var now = DateTimeOffset.Now;
        // The local date picks the file, so entries written after local midnight go into a new
        // file.
        var filePath = Path.Combine(_logDirectory, $"{now:yyyy-MM-dd}.log");
        var detail = exception is null ? string.Empty : " | " + exception.GetType().Name + ": " + SingleLine(exception.Message);
        var line = $"{now:O} | {SingleLine(eventName)} | {SingleLine(message)}{detail}{Environment.NewLine}";
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await File.AppendAllTextAsync(filePath, line, Encoding.UTF8, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Replaces each CR and LF with a space and then trims, so "a\r\nb " becomes "a  b" and one
    /// entry stays on one line.
    /// </summary>
    private static string SingleLine(string value) =>
        value.Replace('\r', ' ').Replace('\n', ' ').Trim();
}
