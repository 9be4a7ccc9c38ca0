/*
 * A panel where a signed-in user writes a text request for the account service, follows each
 * request's progress, answers suggested edits and plays stock samples. Showing the panel for the
 * first time, or switching accounts, calls RefreshAsync to load the catalog. Every service call
 * goes through Run, which holds the busy flag, turns errors into status text, then calls Render
 * and repeats a refresh that was cancelled meanwhile. Render rebuilds the balance, rows and
 * samples from _catalog alone. DesignPreviewData builds a tree of sample values for design-time
 * bindings.
 */
using System.Collections;
using CalleVia.Accounts;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace CalleVia.UI;
public partial class CreationRequestPanel
{
    /// <summary>
    /// Speaking rate behind the audio estimate in Counter: 15 characters count as one second.
    /// </summary>
    public const double CharactersPerSecond = 15;
    /// <summary>
    /// Bound to the Examples list. Example_Click reads the chosen entry back through the button's
    /// DataContext.
    /// </summary>
    private static readonly IReadOnlyList<RequestExample> ExampleRequests = new[]
    {
        new RequestExample("Boas-vindas", "Seja bem-vindo! Bom treino e conte com a nossa equipe sempre que precisar."),
        new RequestExample("Aula nova", "Novidade na casa: aula de funcional às terças e quintas, às 19h. Garanta sua vaga na recepção."),
        new RequestExample("Parceiro", "Depois do treino, passe na lanchonete parceira aqui do lado e peça o seu açaí com desconto para alunos."),
        new RequestExample("Feriado", "Atenção: no feriado a academia abre das 8h às 12h. Programe seu treino e bom descanso!")
    };
    /// <summary>
    /// Null until a catalog load succeeds, or after a refresh finds no one signed in. While it is
    /// null, Render hides the request area and shows only the balance message.
    /// </summary>
    private CatalogInfo? _catalog;
    /// <summary>
    /// _busy is true while Run awaits a call. _loaded records whether the current account's catalog
    /// has been asked for, and it is reset on account change so the next chance reloads.
    /// </summary>
    private bool _busy, _loaded;

    public CreationRequestPanel()
    {
        InitializeComponent();
        Examples.ItemsSource = ExampleRequests;
        // Loads lazily: the first time the panel becomes visible it marks itself loaded and
        // fetches, and later visibility changes do nothing.
        IsVisibleChanged += async (_, _) =>
        {
            if (IsVisible && !_loaded) { _loaded = true; await RefreshAsync(); }
        };
        // Mudar de conta deve virar a aba ao avesso na hora, sem reabrir o painel.
        AccountSession.Changed += (_, _) => Dispatcher.InvokeAsync(() =>
        {
            // Clearing _loaded lets Run's finally block pick up the refresh if a call is still
            // busy, because RefreshAsync returns at once while _busy is set.
            _loaded = false;
            if (IsVisible) _ = RefreshAsync();
        });
        // Called with a null argument only to fill the counter text before any typing. The handler
        // never reads its arguments.
        RequestText_Changed(this, null!);
        // Sets the first state with no catalog: the button is disabled unless signed in, and the
        // balance line reads either checking or sign-in.
        Render();
    }

    public static string Counter(int characters)
    {
        // A non-empty text always shows at least one second. Examples: 0 characters gives 0 s, 7
        // gives 7/15≈0.47, which rounds to 0 and is raised to 1 s, and 400 gives 26.67, which
        // rounds to 27 s.
        var seconds = Math.Max(characters == 0 ? 0 : 1, (int)Math.Round(characters / CharactersPerSecond));
        return $"{characters}/400 caracteres · ≈ {seconds} s de áudio";
    }

    public async Task RefreshAsync()
    {
        // Only one account call runs at a time. A refresh asked for while another call is running
        // is dropped, not queued; one asked for by an account change runs when that call ends.
        if (_busy) return;
        // Set before the call so the first-visibility handler and Run's finally block do not start
        // a second load.
        _loaded = true;
        // A signed-out session drops the old catalog, so the previous account's requests disappear
        // without any network call.
        if (!AccountSession.Client.IsSignedIn) { _catalog = null; Render(); return; }
        await Run(async () => _catalog = await AccountSession.Client.GetCatalogAsync());
    }

    private async Task Run(Func<Task> action, string? success = null)
    {
        // The button is disabled before awaiting, so a double click cannot send the same request
        // twice.
        _busy = true; RequestButton.IsEnabled = false;
        try
        {
            await action();
            // Success text appears only when the whole action finished. Actions that set their own
            // message pass null.
            if (success is not null) StatusText.Text = success;
        }
        catch (AccountRequestException error) { StatusText.Text = error.Message; }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
        { StatusText.Text = "Sem conexão. O pedido não foi enviado; tente quando a internet voltar."; }
        catch (Exception) { StatusText.Text = "Não foi possível falar com a CalleVia agora. Tente de novo em instantes."; }
        finally { _busy = false; Render(); if (!_loaded && IsVisible) _ = RefreshAsync(); }
    }

    /// <summary>
    /// Derives all visible state from _busy, the sign-in state and _catalog. It is called after
    /// every Run and from the constructor.
    /// </summary>
    protected virtual void Render()
    {
        RequestButton.IsEnabled = !_busy && AccountSession.Client.IsSignedIn;
        RequestsArea.Visibility = _catalog is null ? Visibility.Collapsed : Visibility.Visible;
        if (_catalog is null) { BalanceText.Text = AccountSession.Client.IsSignedIn ? "Conferindo saldo…" : "Entre na conta para pedir"; return; }
        // Three cases: creations locked until the first payment, singular wording for exactly 1,
        // and the count otherwise, including 0.
        BalanceText.Text = !_catalog.CreationsUnlocked ? "Disponível após o 1º pagamento" : _catalog.CreationBalance == 1 ? "Você tem 1 criação" : $"Você tem {_catalog.CreationBalance} criações";
        var rows = _catalog.Requests.Select(Describe).ToList();
        // The empty-state area shows only when the catalog has no requests at all.
        RequestList.ItemsSource = rows; EmptyArea.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // At most the first three stock items are shown as samples.
        Samples.ItemsSource = _catalog.Stock.Take(3).ToList();
    }

    /// <summary>
    /// Turns one request into a row with a step track and a note. Step states come from position:
    /// lower indexes are "done", the matching index is "current", and the rest are "next".
    /// </summary>
    public static RequestRow Describe(CreationRequestInfo request)
    {
        // Maps the server status to a step index. "rejected" and any unknown status give -1.
        var position = request.Status switch { "awaiting_plan" or "queued" => 0, "review" => 1, "adjust" => 2, "delivered" => 3, _ => -1 };
        var labels = new List<string> { "Enviado", "Em revisão" };
        // The suggestion step appears only while a suggestion is pending or after one was made, so
        // the track has 3 or 4 steps.
        if (request.Status == "adjust" || request.SuggestedText is not null) labels.Add("Sugestão");
        labels.Add("Pronto");
        // Examples: "adjust" with 4 labels gives current 2, which is the suggestion step.
        // "delivered" with 3 labels gives 2, which is the ready step. "review" gives 1. With -1
        // every step is "next".
        var current = position < 0 ? -1 : position == 3 ? labels.Count - 1 : Math.Min(position, labels.Count - 1);
        var steps = labels.Select((label, index) => new RequestStep(label, index < current ? "done" : index == current ? "current" : "next")).ToList();
        // Unknown statuses fall back to showing the raw status string. A rejection adds the server
        // note only when it is not blank.
        var note = request.Status switch
        {
            "awaiting_plan" => "Salvo. Entra na produção depois do 1º pagamento.",
            "queued" => "Na fila. Entrega em até 2 dias úteis.",
            "review" => "Gravado; estamos conferindo o áudio.",
            "adjust" => "A CalleVia sugeriu um ajuste. Nada é gravado antes da sua resposta.",
            "delivered" => "Pronto. Já está na sua biblioteca, na aba Frases.",
            "rejected" => "Não aprovado" + (string.IsNullOrWhiteSpace(request.Note) ? "." : ": " + request.Note),
            _ => request.Status
        };
        return new RequestRow(request, steps, note);
    }

    private void RequestText_Changed(object sender, TextChangedEventArgs e)
        => RequestCounter.Text = Counter(RequestText.Text.Length);

    /// <summary>Preenche o pedido com o exemplo pronto para a pessoa só trocar o que couber.</summary>
    public void Fill(string title, string text)
    {
        // Longer values are cut to each box's MaxLength. The status hint depends on whether any
        // text was given.
        RequestTitle.Text = title.Length <= RequestTitle.MaxLength ? title : title[..RequestTitle.MaxLength];
        RequestText.Text = text.Length <= RequestText.MaxLength ? text : text[..RequestText.MaxLength];
        StatusText.Text = text.Length == 0
            ? "Escreva o texto que a CalleVia vai gravar e clique em Enviar pedido."
            : "Texto preenchido. Ajuste o que quiser (nome, endereço, oferta) e clique em Enviar pedido.";
    }

    public void FocusText()
    {
        // The caret is moved to the end so typing continues after the filled text, and
        // BringIntoView scrolls the box into sight.
        RequestText.Focus(); RequestText.CaretIndex = RequestText.Text.Length;
        RequestText.BringIntoView();
    }

    private void Example_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks whose sender is not a button bound to a RequestExample.
        if (sender is not Button button || button.DataContext is not RequestExample example) return;
        RequestTitle.Text = example.Title; RequestText.Text = example.Text;
        RequestText.Focus(); RequestText.CaretIndex = RequestText.Text.Length;
    }

    private async void Request_Click(object sender, RoutedEventArgs e)
    {
        // Both fields are trimmed, and a blank title or text stops here without touching the
        // service.
        var title = RequestTitle.Text.Trim(); var text = RequestText.Text.Trim();
        if (title.Length == 0 || text.Length == 0) { StatusText.Text = "Preencha o título e o texto do pedido, ou clique num exemplo."; return; }
        // A locked license blocks sending before any network call.
        if (LicenseMonitor.IsLocked)
        { StatusText.Text = "CalleVia bloqueado sem licença. Assine na aba Conta para voltar a usar; nada foi apagado."; return; }
        await Run(async () =>
        {
            var created = await AccountSession.Client.RequestCreationAsync(title, text);
            // The fields are cleared only after the service accepted the request. If the call
            // throws, Run shows the error and the typed text stays.
            RequestTitle.Clear(); RequestText.Clear();
            _catalog = await AccountSession.Client.GetCatalogAsync();
            // "awaiting_plan" means the request was saved but waits for the first payment. Any
            // other status gets the sent message.
            StatusText.Text = created.Status == "awaiting_plan"
                ? "Pedido salvo. Ele entra na produção depois do 1º pagamento."
                : "Pedido enviado. Avisamos aqui e por e-mail quando houver sugestão ou quando ficar pronto.";
        });
    }

    /// <summary>
    /// Shared by the suggestion buttons. The clicked element's DataContext must be the RequestRow.
    /// After answering, the catalog is reloaded so the row's status and steps update.
    /// </summary>
    private async Task AnswerAsync(object sender, string action, string success)
    {
        if (sender is not FrameworkElement { DataContext: RequestRow row }) return;
        // Only "editar" sends text, taken from the row's edit box. The other actions send null.
        var text = action == "editar" ? row.EditText.Trim() : null;
        // Same 1 to 400 limit that Counter displays. It is checked on the trimmed text before any
        // call.
        if (action == "editar" && (text!.Length > 400 || text.Length == 0))
        { StatusText.Text = "O texto precisa ter de 1 a 400 caracteres."; return; }
        await Run(async () => { await AccountSession.Client.AnswerSuggestionAsync(row.Request.RequestId, action, text); _catalog = await AccountSession.Client.GetCatalogAsync(); }, success);
    }

    private async void AcceptSuggestion_Click(object sender, RoutedEventArgs e)
        => await AnswerAsync(sender, "aceitar", "Sugestão aceita. O pedido voltou para a fila e será gravado com esse texto.");

    /// <summary>
    /// Only switches the row into edit mode. Nothing is sent until SendEdited_Click.
    /// </summary>
    private void EditSuggestion_Click(object sender, RoutedEventArgs e) { if (sender is FrameworkElement { DataContext: RequestRow row }) row.IsEditing = true; }

    private async void SendEdited_Click(object sender, RoutedEventArgs e)
        => await AnswerAsync(sender, "editar", "Texto enviado. O pedido voltou para a fila e será gravado com o texto final.");

    private async void KeepMine_Click(object sender, RoutedEventArgs e)
        => await AnswerAsync(sender, "manter", "Seu texto voltou para revisão. Avisamos quando houver resposta.");

    private async void GiveUp_Click(object sender, RoutedEventArgs e)
    {
        // Asks for confirmation first. Any answer but confirm returns without calling the service.
        if (!CalleViaDialog.Ask(this, "Desistir deste pedido?", "Ele não será gravado. Se já tinha usado uma criação, ela volta ao seu saldo.",
            "Desistir do pedido", "Voltar", DialogTone.Danger, true, "\uE711")) return;
        await AnswerAsync(sender, "desistir", "Pedido encerrado. A criação voltou ao saldo, se tinha sido usada.");
    }

    private async void Sample_Click(object sender, RoutedEventArgs e)
    {
        // Needs a button bound to a catalog item and an available service provider. Otherwise the
        // click does nothing.
        if (sender is not Button { DataContext: CatalogItemInfo item } || App.Services is not { } services) return;
        if (LicenseMonitor.IsLocked)
        { StatusText.Text = "CalleVia bloqueado sem licença. Assine na aba Conta para voltar a usar; nada foi apagado."; return; }
        await Run(async () =>
        {
            // Samples are cached under the application directory as the item id plus ".mp3". The
            // download happens only when that file is missing, so later plays reuse it.
            var path = Path.Combine(CalleVia.Data.CalleViaDataPaths.ApplicationDirectory, "Catalog", "amostras", item.ItemId + ".mp3");
            if (!File.Exists(path)) await AccountSession.Client.DownloadCatalogAudioAsync(item, path);
            StatusText.Text = "Tocando a amostra…";
            var now = DateTimeOffset.Now;
            // Wraps the sample in a new phrase with a fresh id and the current time for both
            // timestamps, then awaits the queue's result.
            var played = await services.GetRequiredService<CalleVia.Core.IAnnouncementQueue>().EnqueueAsync(new CalleVia.Core.AnnouncementRequest(new CalleVia.Core.Phrase(Guid.NewGuid(), item.Title, item.Text, item.Category, path, true, now, now, null), CalleVia.Core.PlaybackOrigin.Manual, true));
            // A failed playback shows the queue's error text. Exceptions go to Run's handlers
            // instead.
            StatusText.Text = played.Result == CalleVia.Core.PlaybackResult.Success ? "Amostra tocada; volume restaurado." : "Não foi possível tocar: " + played.Error;
        });
    }
}

/// <summary>
/// Sample values for design-time data binding, built as nested dynamic objects whose property names
/// the bindings resolve when they run.
/// </summary>
internal static class DesignPreviewData
{
    public static object Create()
    {
        // youtube, speaker, categories[0] and schedules[0] are each stored both in a list and as
        // its selected value, so the selection refers to the same instance as the list entry.
        var youtube = Node(("DisplayName", (object)"Google Chrome · YouTube Music"));
        var speaker = Node(("Name", (object)"Caixa de som principal · Bluetooth"));
        string[] categories = ["Hidratação", "Organização", "Evolução"];
        var schedules = new[] { Node(("DisplayName", (object)"Categoria · Hidratação")), Node(("DisplayName", (object)"Frase · Guarde seus objetos")) };
        return Node(
            ("SystemStateText", (object)"SISTEMA ATIVO"),
            ("IsLicenseBannerVisible", (object)false), ("LicenseBannerText", (object)""),
            ("ApplicationVersion", (object)"1.2.0"),
            ("SessionSummary", (object)"1 sessão de música monitorada"),
            ("VolumeText", (object)"72%"),
            ("NextMessageTime", (object)"14:30"),
            ("NextMessageText", (object)"Lembrete de hidratação"),
            ("StatusText", (object)"Tudo pronto. A música será reduzida suavemente durante as locuções."),
            ("OutputText", (object)"Caixa de som principal · Bluetooth"),
            ("AudioFileText", (object)"Nenhum arquivo de teste selecionado"),
            ("PauseButtonText", (object)"PAUSAR MENSAGENS"),
            ("SpeakNow", (object)Node(
                ("Message", (object)"Atenção: sua aula de funcional começa em dez minutos."),
                ("AudioFileText", (object)"Use o texto acima ou escolha um MP3/WAV autorizado."),
                ("StatusText", (object)"Pronto para reproduzir quando solicitado."))),
            ("Phrases", (object)Node(
                ("Items", (object)new[]
                {
                    Node(("Title", (object)"Lembrete de hidratação"), ("Category", (object)"Hidratação")),
                    Node(("Title", (object)"Guarde seus objetos"), ("Category", (object)"Organização")),
                    Node(("Title", (object)"Respeite seu ritmo"), ("Category", (object)"Evolução"))
                }),
                ("Title", (object)"Lembrete de hidratação"),
                ("Categories", (object)categories), ("SelectedCategory", (object)categories[0]),
                ("IsActive", (object)true),
                ("Text", (object)"Mantenha sua hidratação durante o treino."),
                ("AudioFileText", (object)"Locução profissional instalada e disponível offline."),
                ("StatusText", (object)"Frase ativa e pronta para uso."))),
            ("Schedules", (object)Node(
                ("Items", (object)new[]
                {
                    Node(("Name", (object)"Hidratação da tarde"), ("Kind", (object)"Intervalo · 30 min"), ("IsActive", (object)true)),
                    Node(("Name", (object)"Organização do salão"), ("Kind", (object)"Horário fixo · 18:00"), ("IsActive", (object)false)),
                    Node(("Name", (object)"Encerramento"), ("Kind", (object)"Horário fixo · 21:45"), ("IsActive", (object)false))
                }),
                ("Name", (object)"Hidratação da tarde"),
                ("Kinds", (object)new[] { "Intervalo", "Horário fixo" }),
                ("SelectedKind", (object)"Intervalo"),
                ("Targets", (object)schedules), ("SelectedTarget", (object)schedules[0]),
                ("FixedTime", (object)""), ("IntervalMinutes", (object)"30"),
                ("WindowStart", (object)"14:00"), ("WindowEnd", (object)"18:00"),
                ("Monday", (object)true), ("Tuesday", (object)true), ("Wednesday", (object)true),
                ("Thursday", (object)true), ("Friday", (object)true), ("Saturday", (object)false),
                ("Sunday", (object)false), ("IsActive", (object)true),
                ("StatusText", (object)"Agenda revisada. Próxima execução prevista para 14:30."))),
            ("History", (object)Node(
                ("StatusText", (object)"Últimas locuções reproduzidas neste computador"),
                ("Items", (object)new[]
                {
                    Node(("When", (object)"Hoje · 14:00"), ("Title", (object)"Lembrete de hidratação"), ("Error", (object)""), ("Category", (object)"Hidratação"), ("Result", (object)"Concluída")),
                    Node(("When", (object)"Hoje · 13:30"), ("Title", (object)"Respeite seu ritmo"), ("Error", (object)""), ("Category", (object)"Evolução"), ("Result", (object)"Concluída")),
                    Node(("When", (object)"Hoje · 13:00"), ("Title", (object)"Guarde seus objetos"), ("Error", (object)""), ("Category", (object)"Organização"), ("Result", (object)"Concluída"))
                }))),
            ("Settings", (object)Node(
                ("MusicSources", (object)new[] { youtube }), ("SelectedMusicSource", (object)youtube),
                ("Outputs", (object)new[] { speaker }), ("SelectedOutput", (object)speaker),
                ("DuckVolumePercent", (object)"18"), ("AnnouncementVolumePercent", (object)"15"),
                ("FadeDownMilliseconds", (object)"800"), ("FadeUpMilliseconds", (object)"1200"),
                ("MinimumIntervalMinutes", (object)"10"),
                ("StartWithWindows", (object)true), ("StartMinimized", (object)true),
                ("StartSchedulingAutomatically", (object)false),
                ("StatusText", (object)"Configurações locais carregadas."))),
            ("Updates", (object)Node(("StatusText", (object)"CalleVia está atualizado.")))
        );
    }

    /// <summary>
    /// ExpandoObject implements IDictionary&lt;string, object&gt;, so each tuple becomes a dynamic
    /// property through the indexer. A repeated name keeps its last value.
    /// </summary>
    private static System.Dynamic.ExpandoObject Node(params (string Name, object Value)[] properties)
    {
        IDictionary<string, object> expando = new System.Dynamic.ExpandoObject();
        foreach (var (name, value) in properties) expando[name] = value;
        return (System.Dynamic.ExpandoObject)expando;
    }
}
