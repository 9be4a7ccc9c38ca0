/*
 * Plays a one-off announcement on demand. PlayAsync refuses while LicenseMonitor is locked or when
 * there is neither a file nor a message. It uses the chosen file, or else a speech file generated
 * from the trimmed message. It wraps the file in an unsaved Phrase, awaits the announcement queue
 * with a Manual origin and reports the outcome in StatusText. PlayCommand is disabled while
 * IsBusy, which covers the whole wait in the queue.
 */
using System.Windows.Input;
using CalleVia.Core;

namespace CalleVia.UI;

/// <summary>"Falar agora": toca na hora um MP3/WAV escolhido ou a mensagem digitada, falada pela voz do Windows.</summary>
public sealed class SpeakNowViewModel : ViewModelBase
{
    private readonly IAnnouncementQueue _queue;
    private readonly ITtsProvider _tts;
    private readonly AsyncCommand _playCommand;
    /// <summary>
    /// Set only by SelectAudioSource; while it holds a path, the file is played and any message
    /// serves only as the phrase text.
    /// </summary>
    private string? _audioPath;
    private string _message = string.Empty;
    private string _audioFileText = "Nenhum arquivo escolhido: a mensagem acima é falada pela voz do Windows.";
    private string _statusText = "Escreva a mensagem ou escolha um arquivo MP3/WAV.";
    private bool _isBusy;

    public SpeakNowViewModel(IAnnouncementQueue queue, ITtsProvider tts)
    {
        _queue = queue;
        _tts = tts;
        _playCommand = new AsyncCommand(PlayAsync, () => !IsBusy);
    }

    public ICommand PlayCommand => _playCommand;
    public string Message { get => _message; set => SetField(ref _message, value); }
    public string AudioFileText { get => _audioFileText; private set => SetField(ref _audioFileText, value); }
    public string StatusText { get => _statusText; private set => SetField(ref _statusText, value); }

    public bool IsBusy
    {
        get => _isBusy;
        private set { if (SetField(ref _isBusy, value)) _playCommand.RaiseCanExecuteChanged(); }
    }

    public void SelectAudioSource(string filePath)
    {
        _audioPath = filePath;
        AudioFileText = Path.GetFileName(filePath);
        StatusText = "Arquivo escolhido. Clique em FALAR AGORA para tocar.";
    }

    private async Task PlayAsync()
    {
        if (LicenseMonitor.IsLocked) { StatusText = LicenseMonitor.LockedStatus; return; }
        var message = Message.Trim();
        // Trim makes a whitespace-only message count as empty.
        if (_audioPath is null && message.Length == 0) { StatusText = "Escreva a mensagem ou escolha um arquivo MP3/WAV."; return; }
        IsBusy = true;
        try
        {
            StatusText = _audioPath is null ? "Gerando a voz…" : "Aguardando a vez na fila de locuções…";
            // Speech is generated only when no file was chosen.
            var path = _audioPath ?? await _tts.GenerateSpeechAsync(message);
            var now = DateTimeOffset.Now;
            // A one-off phrase: it is not saved in the library, only in the history.
            var phrase = new Phrase(Guid.NewGuid(), "Falar agora", message.Length > 0 ? message : Path.GetFileName(path), "Avisos", path, true, now, now);
            var result = await _queue.EnqueueAsync(new AnnouncementRequest(phrase, PlaybackOrigin.Manual, true));
            // Any result other than Success shows the queue's error text; exceptions from
            // generation or the queue end up in the catch below.
            StatusText = result.Result == PlaybackResult.Success
                ? "Aviso tocado; volume da música restaurado."
                : "Não foi possível reproduzir: " + result.Error;
        }
        catch (Exception error) { StatusText = "Não foi possível reproduzir: " + error.Message; }
        finally { IsBusy = false; }
    }
}
