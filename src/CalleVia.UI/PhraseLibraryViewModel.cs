/*
 * Backs an editor for a local phrase library, where phrases can be listed, selected, created,
 * saved, deleted and played through the announcement queue. Selecting a phrase copies its fields
 * into the form and locks the text, and NewAsync clears the form for a new entry. SaveAsync sends
 * the form with the selected id, reloads the list and selects the saved phrase again. IsBusy is
 * set around each operation and refreshes the can-execute state of every command, so work cannot
 * overlap.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CalleVia.Core;

namespace CalleVia.UI;

public sealed class PhraseLibraryViewModel : INotifyPropertyChanged
{
    private readonly PhraseLibrary _library;
    private readonly IAnnouncementQueue _queue;
    /// <summary>
    /// These are held as AsyncCommand rather than ICommand so that RaiseCanExecuteChanged can be
    /// called on them.
    /// </summary>
    private readonly AsyncCommand _saveCommand;
    private readonly AsyncCommand _listenCommand;
    private Phrase? _selectedPhrase;
    /// <summary>
    /// Holds either a file the user just chose or the selected phrase's stored audio path, and it
    /// goes into the save request as is.
    /// </summary>
    private string? _pendingAudioPath;
    private bool _isBusy;
    private string _title = string.Empty;
    private string _text = string.Empty;
    private string _selectedCategory = "Outros";
    private string _audioFileText = "Nenhum áudio escolhido";
    private string _statusText = "Cadastre a primeira frase da biblioteca.";
    private bool _isActive = true;
    private bool _isTextEditable = true;
    /// <summary>
    /// This value is sent only when the category is the ads category; for any other category the
    /// request carries null.
    /// </summary>
    private int _dailyPlays = AdDistribution.DefaultDailyPlays;

    public PhraseLibraryViewModel(PhraseLibrary library, IAnnouncementQueue queue)
    {
        _library = library;
        _queue = queue;
        _saveCommand = new AsyncCommand(SaveAsync, () => !IsBusy);
        // Listening also needs a selected phrase, so this command is refreshed whenever the
        // selection changes.
        _listenCommand = new AsyncCommand(ListenAsync, () => !IsBusy && SelectedPhrase is not null);
        NewCommand = new AsyncCommand(NewAsync, () => !IsBusy);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>Disparado depois que a frase é salva.</summary>
    public event EventHandler<Phrase>? PhraseSaved;

    public ObservableCollection<Phrase> Items { get; } = [];
    public IReadOnlyList<string> Categories => PhraseCategories.All;
    public ICommand NewCommand { get; }
    public ICommand SaveCommand => _saveCommand;
    public ICommand ListenCommand => _listenCommand;
    public Phrase? SelectedPhrase
    {
        get => _selectedPhrase;
        set
        {
            // Setting the same phrase again returns early, so fields are not reloaded and the
            // user's edits stay.
            if (!SetField(ref _selectedPhrase, value)) return;
            LoadSelection(value);
            _listenCommand.RaiseCanExecuteChanged();
        }
    }
    public string Title { get => _title; set => SetField(ref _title, value); }
    public string Text { get => _text; set => SetField(ref _text, value); }
    public string SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            if (SetField(ref _selectedCategory, value))
            {
                // IsAd and CategoryHint are computed from the category, so they need their own
                // change notifications here.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAd)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CategoryHint)));
            }
        }
    }

    /// <summary>Explica para o gestor, em linguagem de gestor, o que cada categoria faz.</summary>
    public string CategoryHint => SelectedCategory switch
    {
        "Motivação" => "Frases de ânimo para o treino, nos horários de mais movimento.",
        "Hidratação" => "Lembrete para beber água, de hora em hora.",
        "Institucional" => "Quem é a academia: boas-vindas, estrutura e equipe.",
        "Planos" => "Planos, renovação e matrícula, sem prometer resultado.",
        "Promoções" => "Ofertas com prazo; desative quando acabarem.",
        "Desafio" => "Desafios e eventos internos para engajar os alunos.",
        "Avisos" => "Recados da rotina: aulas, manutenção, regras da casa.",
        "Horários" => "Abertura, fechamento e horários especiais (feriados).",
        PhraseCategories.Ads => "Anúncio de parceiro pago: escolha quantas vezes ao dia ele toca.",
        _ => "O que não se encaixa nas outras categorias.",
    };

    /// <summary>Só com anúncio o gestor escolhe a quantidade de reproduções por dia.</summary>
    public bool IsAd => PhraseCategories.IsAds(SelectedCategory);

    public int DailyPlays { get => _dailyPlays; set => SetField(ref _dailyPlays, value); }
    public bool IsTextEditable
    {
        get => _isTextEditable;
        private set
        {
            if (SetField(ref _isTextEditable, value))
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsTextReadOnly)));
        }
    }
    public bool IsTextReadOnly => !IsTextEditable;
    public string AudioFileText { get => _audioFileText; private set => SetField(ref _audioFileText, value); }
    public string StatusText { get => _statusText; private set => SetField(ref _statusText, value); }
    public bool IsActive { get => _isActive; set => SetField(ref _isActive, value); }
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // A change in busy state makes all three commands check their can-execute again.
            if (!SetField(ref _isBusy, value)) return;
            _saveCommand.RaiseCanExecuteChanged();
            _listenCommand.RaiseCanExecuteChanged();
            (NewCommand as AsyncCommand)?.RaiseCanExecuteChanged();
        }
    }

    public async Task InitializeAsync() => await ReloadAsync();

    public void SelectAudioSource(string filePath)
    {
        // The path is only remembered at this point; the copy is made by the library when the
        // phrase is saved.
        _pendingAudioPath = filePath;
        AudioFileText = Path.GetFileName(filePath);
        StatusText = "Áudio escolhido. Clique em SALVAR FRASE para importar uma cópia.";
    }

    public async Task DeleteSelectedAsync()
    {
        // Returns silently when nothing is selected or another operation is running.
        if (SelectedPhrase is null || IsBusy) return;
        IsBusy = true;
        try
        {
            // The title is captured first because ReloadAsync and NewAsync both clear the
            // selection.
            var title = SelectedPhrase.Title;
            await _library.DeleteAsync(SelectedPhrase.Id);
            await ReloadAsync();
            await NewAsync();
            StatusText = $"Frase “{title}” excluída. O arquivo de áudio foi preservado.";
        }
        catch (Exception error) { StatusText = "Não foi possível excluir: " + error.Message; }
        finally { IsBusy = false; }
    }

    private async Task SaveAsync()
    {
        // There is no busy check here; SaveCommand's can-execute returns false while IsBusy is
        // true.
        IsBusy = true;
        try
        {
            StatusText = "Salvando e organizando o áudio…";
            // A null id creates a new phrase, and a set id updates the selected one; daily plays
            // travel only for ads.
            var saved = await _library.SaveAsync(new SavePhraseRequest(SelectedPhrase?.Id, Title, Text, SelectedCategory, _pendingAudioPath, IsActive, IsAd ? DailyPlays : null));
            // Passing the saved id selects that phrase again, which reloads the form through
            // LoadSelection and locks the text.
            await ReloadAsync(saved.Id);
            StatusText = "Frase salva na biblioteca local.";
            // Listeners hear about the phrase only after both the save and the reload have
            // succeeded.
            PhraseSaved?.Invoke(this, saved);
        }
        catch (Exception error) { StatusText = "Não foi possível salvar: " + error.Message; }
        finally { IsBusy = false; }
    }

    private async Task ListenAsync()
    {
        if (SelectedPhrase is null) return;
        // While the license is locked this returns before IsBusy is set, so the commands stay
        // enabled.
        if (LicenseMonitor.IsLocked) { StatusText = "CalleVia bloqueado sem licença. Assine na aba Conta para voltar a usar; nada foi apagado."; return; }
        IsBusy = true;
        try
        {
            StatusText = "Aguardando a vez na fila de locuções…";
            var result = await _queue.EnqueueAsync(new AnnouncementRequest(SelectedPhrase, PlaybackOrigin.Manual, true));
            // Any result other than Success is reported with the queue's error text.
            StatusText = result.Result == PlaybackResult.Success ? "Reprodução concluída e volume restaurado." : "Não foi possível reproduzir: " + result.Error;
        }
        catch (Exception error) { StatusText = "Não foi possível reproduzir: " + error.Message; }
        finally { IsBusy = false; }
    }

    private Task NewAsync()
    {
        // Setting null skips LoadSelection's work, so the fields are reset one by one below.
        SelectedPhrase = null;
        Title = string.Empty;
        Text = string.Empty;
        // Going through the setter also refreshes IsAd and CategoryHint.
        SelectedCategory = "Outros";
        DailyPlays = AdDistribution.DefaultDailyPlays;
        _pendingAudioPath = null;
        AudioFileText = "Nenhum áudio escolhido";
        IsActive = true;
        IsTextEditable = true;
        StatusText = "Nova frase. Preencha os dados e escolha o áudio.";
        return Task.CompletedTask;
    }

    private async Task ReloadAsync(Guid? selectId = null)
    {
        var phrases = await _library.ListAsync();
        Items.Clear();
        foreach (var phrase in phrases) Items.Add(phrase);
        // Without an id the selection is cleared; an id that is not in the list also gives null.
        SelectedPhrase = selectId is null ? null : Items.FirstOrDefault(item => item.Id == selectId.Value);
        // The count message is shown only when nothing is being reselected, so SaveAsync's own
        // message is not hidden by it.
        if (Items.Count > 0 && selectId is null) StatusText = $"{Items.Count} frase(s) na biblioteca.";
    }

    private void LoadSelection(Phrase? phrase)
    {
        if (phrase is null) return;
        Title = phrase.Title;
        Text = phrase.Text;
        SelectedCategory = phrase.Category;
        // Phrases stored without a daily count fall back to the default.
        DailyPlays = phrase.DailyPlays ?? AdDistribution.DefaultDailyPlays;
        _pendingAudioPath = phrase.AudioFilePath;
        AudioFileText = Path.GetFileName(phrase.AudioFilePath);
        IsActive = phrase.IsActive;
        // Text becomes read-only for any existing phrase and is unlocked again only by NewAsync.
        IsTextEditable = false;
        StatusText = "O texto acompanha o áudio gravado e não pode ser alterado. Para outro texto, crie uma NOVA frase.";
    }

    /// <summary>
    /// The warning is appended to the current status, so it should follow the call that sets that
    /// status.
    /// </summary>
    public void AddWarning(string warning) => StatusText = StatusText + " ATENÇÃO: " + warning;

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values raise no event and return false, and the selection and busy setters use
        // that to skip their follow-up work.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}
