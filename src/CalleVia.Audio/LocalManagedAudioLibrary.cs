/*
 * Copies a user-chosen MP3 or WAV into Audio/<category>/<phraseId>.<ext> under the application
 * data root and returns the stored path. ImportAsync names the folder through NormalizeCategory
 * and copies through a .tmp file, which is then moved over the destination. Afterwards it removes
 * the other-extension copy of the same phrase in that folder, so each phrase keeps one file per
 * category folder.
 */
using System.Globalization;
using System.Text;
using CalleVia.Core;

namespace CalleVia.Audio;

public sealed class LocalManagedAudioLibrary : IManagedAudioLibrary
{
    private readonly string _audioRoot;

    public LocalManagedAudioLibrary(string? applicationDataPath = null)
    {
        var root = applicationDataPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CalleVia");
        _audioRoot = Path.Combine(root, "Audio");
        Directory.CreateDirectory(_audioRoot);
    }

    public async Task<string> ImportAsync(
        string sourceFilePath,
        string category,
        Guid phraseId,
        CancellationToken cancellationToken = default)
    {
        var sourcePath = Path.GetFullPath(sourceFilePath);
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("O arquivo de áudio escolhido não foi encontrado.", sourcePath);

        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (extension is not ".mp3" and not ".wav")
            throw new NotSupportedException("Escolha um arquivo MP3 ou WAV.");

        var categoryDirectory = Path.Combine(_audioRoot, NormalizeCategory(category));
        Directory.CreateDirectory(categoryDirectory);

        var destination = Path.Combine(categoryDirectory, $"{phraseId:D}{extension}");
        // When the source already is the stored file (paths compared ignoring case), that path is
        // returned without copying.
        if (string.Equals(sourcePath, Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
            return destination;

        // Copying into a side file means a failed or cancelled copy leaves any earlier destination
        // untouched. The finally block removes the leftover .tmp.
        var temporary = destination + ".tmp";
        try
        {
            await using (var input = new FileStream(
                sourcePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 81920,
                FileOptions.Asynchronous | FileOptions.SequentialScan))
            await using (var output = new FileStream(
                temporary,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 81920,
                FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
            }

            File.Move(temporary, destination, overwrite: true);

            // Example: importing <id>.wav for a phrase already stored as <id>.mp3 writes <id>.wav
            // and then deletes <id>.mp3. Only this category's folder is searched.
            foreach (var obsoleteExtension in new[] { ".mp3", ".wav" })
            {
                var obsolete = Path.Combine(categoryDirectory, $"{phraseId:D}{obsoleteExtension}");
                if (!string.Equals(obsolete, destination, StringComparison.OrdinalIgnoreCase) && File.Exists(obsolete))
                    File.Delete(obsolete);
            }

            return destination;
        }
        finally
        {
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    /// <summary>
    /// Decomposes the text to FormD, drops nonspacing marks and every character that is not a
    /// letter or digit, then recomposes it. " Promoção Especial!" becomes "PromocaoEspecial", while
    /// "!!!" leaves nothing, so "Outros" is used. Null, empty or whitespace input throws.
    /// </summary>
    private static string NormalizeCategory(string category)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(category);
        var normalized = category.Trim().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder();
        foreach (var value in normalized)
        {
            var unicodeCategory = CharUnicodeInfo.GetUnicodeCategory(value);
            if (unicodeCategory == UnicodeCategory.NonSpacingMark)
                continue;
            if (char.IsLetterOrDigit(value))
                builder.Append(value);
        }

        var safe = builder.ToString().Normalize(NormalizationForm.FormC);
        return string.IsNullOrWhiteSpace(safe) ? "Outros" : safe;
    }
}
