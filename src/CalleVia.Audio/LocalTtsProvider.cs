/*
 * Synthesizes text to a WAV file with System.Speech and returns its path. Every call overwrites
 * the same file, Audio/Teste/locucao-teste.wav under the application data root. Synthesis runs on
 * a thread-pool task. Any failure other than cancellation is rethrown as InvalidOperationException
 * with a user-facing message and the original exception as its inner exception.
 */
using System.Speech.Synthesis;
using CalleVia.Core;

namespace CalleVia.Audio;

public sealed class LocalTtsProvider : ITtsProvider
{
    private readonly string _audioDirectory;

    public LocalTtsProvider(string? applicationDataPath = null)
    {
        var root = applicationDataPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CalleVia");
        _audioDirectory = Path.Combine(root, "Audio", "Teste");
        Directory.CreateDirectory(_audioDirectory);
    }

    public Task<string> GenerateSpeechAsync(string text, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        cancellationToken.ThrowIfCancellationRequested();

        var filePath = Path.Combine(_audioDirectory, "locucao-teste.wav");
        return Task.Run(() =>
        {
            // The token is checked only before synthesis starts, and the blocking Speak call does
            // not observe it.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return Speak(text, filePath);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                throw new InvalidOperationException(
                    "este computador não tem uma voz do Windows funcionando. Escolha um arquivo MP3/WAV, use uma locução do Catálogo ou instale uma voz em Configurações do Windows › Hora e idioma › Fala.",
                    exception);
            }
        }, cancellationToken);
    }

    private static string Speak(string text, string filePath)
    {
        using var synthesizer = new SpeechSynthesizer();
        // Uses the first enabled pt-BR voice if one is installed, otherwise the synthesizer's
        // default voice. Rate -1 is one step slower than normal on the -10..10 scale, and Volume
        // 100 is the maximum.
        var preferred = synthesizer.GetInstalledVoices()
            .FirstOrDefault(voice => voice.Enabled &&
                string.Equals(voice.VoiceInfo.Culture.Name, "pt-BR", StringComparison.OrdinalIgnoreCase));
        if (preferred is not null)
            synthesizer.SelectVoice(preferred.VoiceInfo.Name);
        synthesizer.Rate = -1;
        synthesizer.Volume = 100;
        synthesizer.SetOutputToWaveFile(filePath);
        synthesizer.Speak(text);
        return filePath;
    }
}
