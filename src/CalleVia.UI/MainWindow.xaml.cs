using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using CalleVia.Accounts;
using CalleVia.Core;

namespace CalleVia.UI;

/// <summary>
/// The main window. Closing the window hides it to the tray instead of exiting.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainWindowViewModel _viewModel;
    private readonly DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromMinutes(5) };
    private bool _allowExit;
    private bool _askedBusinessHours;
    private readonly CreationNotifier _requestNotices;
    private int _sectionBeforeReport;

    public MainWindow(MainWindowViewModel? viewModel)
    {
        _viewModel = viewModel!;

        InitializeComponent();
        // --design-preview: the caller sets the preview data as DataContext and nothing live is wired.
        if (viewModel is null)
        {
            _requestNotices = null!;
            return;
        }
        DataContext = viewModel;
        Closing += OnClosing;
        StateChanged += OnStateChanged;

        Loaded += (_, _) => AskBusinessHoursOnce();

        MainTabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged bubbles up from lists and combo boxes inside the tabs. Only changes
            // from MainTabs itself count here.
            if (ReferenceEquals(e.OriginalSource, MainTabs))
            {
                UpdateLockOverlay();
            }
        };

        // No Relatório, o Voltar retorna para a seção que estava aberta antes de ela abrir.
        MainTabs.SelectionChanged += (_, e) =>
        {
            // Records the section that was open before the Relatório so its Voltar can return
            // there. Leaving the Relatório itself is never recorded, so the saved index always
            // points to a different section.
            if (ReferenceEquals(e.OriginalSource, MainTabs)
                && e.RemovedItems.Count > 0
                && !ReferenceEquals(e.RemovedItems[0], FeedbackTab))
            {
                _sectionBeforeReport = MainTabs.Items.IndexOf(e.RemovedItems[0]);
            }
        };

        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainWindowViewModel.IsLicenseBlocked))
            {
                // The view model can raise this change from a background thread, so the overlay is
                // updated on the dispatcher.
                Dispatcher.InvokeAsync(UpdateLockOverlay);
            }
        };
        Loaded += (_, _) => UpdateLockOverlay();

        // A cada 5 min, com a janela escondida, tenta trocar sozinha para a versão nova.
        _updateTimer.Tick += (_, _) => { if (!IsVisible) RestartToUpdate(fromTray: true); };
        _updateTimer.Start();
        viewModel.Updates.RestartRequested += (_, _) => RestartToUpdate_Click(this, new RoutedEventArgs());
        // Request notices are shown only while the window is on screen and not minimized.
        _requestNotices = new CreationNotifier(() => IsVisible && WindowState != WindowState.Minimized, ShowRequestNotice);
        Loaded += (_, _) => _requestNotices.Start();
        // Assim que a janela volta a aparecer, confere os pedidos na hora.
        IsVisibleChanged += (_, _) => { if (IsVisible) { _ = _requestNotices.CheckAsync(); } };

        // Entrar na conta volta uma vez ao formulário do horário.
        AccountSession.Changed += (_, _) => Dispatcher.InvokeAsync(AskBusinessHoursOnce);
    }

    /// <summary>Primeira vez com a conta conectada e sem horário informado: abre o horário e justifica.</summary>
    private void AskBusinessHoursOnce()
    {
        // The prompt is shown at most once per window lifetime, and only after sign-in when no
        // business hours are set. It is checked both on load and on each account change, so it
        // fires at whichever of these comes first.
        if (_askedBusinessHours || !AccountSession.Client.IsSignedIn || !_viewModel.BusinessHours.IsMissing)
        {
            return;
        }

        // The flag is set before the section opens, so a reentrant account change does not ask a
        // second time.
        _askedBusinessHours = true;
        ShowBusinessHours_Click(this, new RoutedEventArgs());
        CalleViaDialog.Tell(this, "Conta pronta! Informe o horário",
            "As agendas de boas-vindas, hidratação, avisos e encerramento saem dele e começam desativadas, para você revisar.",
            "Informar horário", DialogTone.Action, "\uE73E");
    }

    /// <summary>Selects a section, brings the window forward (it may be hidden in the tray) and
    /// focuses it. Topmost flicker defeats focus-steal rules.</summary>
    public void ShowSection(int tabIndex)
    {
        MainTabs.SelectedIndex = tabIndex;
        Show();
        WindowState = WindowState.Normal;
        Activate();
        // Turning Topmost on and off brings the window to the front even when Activate alone is
        // blocked by focus rules.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    /// <summary>Abre a seção Conta (tela de criar conta para quem não recebeu convite).</summary>
    public void ShowAccount() => ShowSection(MainTabs.Items.IndexOf(AccountTab));

    /// <summary>Abre a seção Relatório.</summary>
    public void ShowFeedback() => ShowSection(MainTabs.Items.IndexOf(FeedbackTab));

    /// <summary>Botões "Criar conta" (tela de bloqueio, formulário dos novos e cartão de criação).</summary>
    private void OpenAccount_Click(object sender, RoutedEventArgs e) => ShowAccount();

    private void UpdateLockOverlay()
    {
        // A conta, o Relatório e as Configurações ficam abertos mesmo sem licença para a
        // assinatura voltar ou para falar conosco.
        var free = ReferenceEquals(MainTabs.SelectedItem, AccountTab)
            || ReferenceEquals(MainTabs.SelectedItem, FeedbackTab)
            || ReferenceEquals(MainTabs.SelectedItem, SettingsTab);
        LockOverlay.Visibility = _viewModel.IsLicenseBlocked && !free
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>Abre um link seguro do banner: destino interno abre a seção certa; o resto abre
    /// no programa padrão do computador.</summary>
    private void NewsLink_Click(object sender, RoutedEventArgs e)
    {
        // Only links that pass NewsFeed.SafeLink are ever followed. Anything else is ignored
        // without a message.
        if (sender is not Button { Tag: string link } || !NewsFeed.SafeLink(link))
        {
            return;
        }

        if (NewsFeed.AppTargets.TryGetValue(link, out var header))
        {
            // Internal targets are matched by tab header text. If no tab has that header, nothing
            // opens and the link is not sent to the shell.
            var target = MainTabs.Items.OfType<TabItem>().FirstOrDefault(item => Equals(item.Header, header));
            if (target != null)
            {
                ShowSection(MainTabs.Items.IndexOf(target));
            }
            return;
        }

        try
        {
            // UseShellExecute hands the link to the program registered for it on this computer,
            // such as the browser or mail client.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            CalleViaDialog.Tell(this, "Não foi possível abrir o link",
                "Confira se há um navegador ou programa de e-mail instalado neste computador.",
                "Entendi", DialogTone.Action, "\uE7BA");
        }
    }

    /// <summary>Uma linha do banner: ideia de pedido abre a aba Catálogo com o pedido pronto;
    /// o resto segue para NewsLink_Click.</summary>
    private void NewsAction_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: NewsCard card } && card.IsIdeaForRequest)
        {
            ShowCreationRequest(card.Title, card.RequestText);
            return;
        }

        NewsLink_Click(sender, e);
    }

    /// <summary>Abre o Catálogo com o pedido preenchido para a pessoa revisar e enviar.</summary>
    public void ShowCreationRequest(string title, string text)
    {
        ShowSection(MainTabs.Items.IndexOf(CatalogTab));
        Catalog.FillRequest(title, text);
    }

    /// <summary>Botão "Pedir pelo app": leva à aba Catálogo com o pedido preenchido pela frase atual.</summary>
    private void RequestVoiceOver_Click(object sender, RoutedEventArgs e) =>
        ShowCreationRequest(_viewModel.Phrases.Title.Trim(), _viewModel.Phrases.Text.Trim());

    private void ShowRequestNotice(CreationRequestInfo request)
    {
        // Only "adjust" leads to the suggestion dialog. Every other status is treated as a
        // finished voice-over.
        if (request.Status == "adjust")
        {
            if (CalleViaDialog.Ask(this,
                    "A CalleVia sugeriu um ajuste",
                    $"No pedido “{request.Title}”. Nada é gravado antes da sua resposta.",
                    "Ver sugestão", "Depois", DialogTone.Action, false, "\uE946"))
            {
                ShowSection(MainTabs.Items.IndexOf(CatalogTab));
            }
        }
        else if (CalleViaDialog.Ask(this,
                     "Sua locução está pronta",
                     $"“{request.Title}” entra na aba Frases na próxima atualização do catálogo.",
                     "Abrir Catálogo", "Depois", DialogTone.Action, false, "\uE73E"))
        {
            ShowSection(MainTabs.Items.IndexOf(CatalogTab));
        }
    }

    // Passar o mouse pausa as postagens.
    private void NewsCard_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e) =>
        _viewModel.News.IsPaused = true;

    private void NewsCard_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e) =>
        _viewModel.News.IsPaused = false;

    /// <summary>Reinício manual no próprio anúncio, usando o mesmo caminho seguro da automação.</summary>
    private void RestartToUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (!RestartToUpdate(fromTray: false))
        {
            CalleViaDialog.Tell(this, "Aguarde alguns segundos",
                "Um áudio ainda está tocando ou sendo preparado. Tente de novo quando terminar.",
                "Voltar ao CalleVia", DialogTone.Action, "\uE946");
        }
    }

    /// <summary>
    /// Troca para a versão nova quando nenhuma operação está em andamento: com a janela escondida
    /// (<paramref name="fromTray"/>) isso acontece sozinho se a atualização permitir; pela janela
    /// aberta o reinício é manual. O launcher espera o programa antigo fechar e abre o novo.
    /// </summary>
    private bool RestartToUpdate(bool fromTray)
    {
        // Refuses while an exit is already under way, while no update is ready, or while any
        // section reports busy work, so a shutdown never cuts off audio that is playing or being
        // prepared. The null check on the view model guards only this path.
        if (_allowExit || _viewModel?.Updates.IsReady != true || IsOperationBusy())
        {
            return false;
        }
        // Only the automatic path asks the update service for permission; a manual click skips
        // this gate and restarts whenever the update is ready and nothing is busy.
        if (fromTray && !_viewModel.Updates.TakeAutoRestart())
        {
            return false;
        }

        var layout = CalleVia.Update.UpdateLayout.Default;
        var launcher = Path.Combine(layout.InstallRoot, CalleVia.Update.LauncherRefresher.LauncherFile);
        if (!File.Exists(launcher))
        {
            return false;
        }
        try
        {
            // Atualiza o launcher instalado antes de usá-lo.
            new CalleVia.Update.LauncherRefresher(null).RefreshRootLauncher();

            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = launcher,
                WorkingDirectory = layout.InstallRoot,
                UseShellExecute = false
            };
            // The launcher receives this process id so it can wait until the old program has fully
            // closed before opening the new one. The id is formatted with the invariant culture so
            // the launcher can read it the same way on any machine.
            startInfo.ArgumentList.Add("--wait-pid");
            startInfo.ArgumentList.Add(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (fromTray)
            {
                // An automatic restart comes back minimized, so a window that was hidden in the
                // tray does not suddenly appear on screen.
                startInfo.ArgumentList.Add("--minimized");
            }
            System.Diagnostics.Process.Start(startInfo);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Any failure to refresh or start the launcher leaves the app running and reports
            // false, so the manual button shows its "wait" dialog instead of closing with nothing
            // to take its place.
            return false;
        }

        // This must be set before Shutdown, because OnClosing would otherwise cancel the close and
        // only hide the window.
        _allowExit = true;
        Application.Current.Shutdown();
        return true;
    }

    /// <summary>Índice da seção aberta.</summary>
    public int CurrentSection => Math.Max(0, MainTabs.SelectedIndex);

    /// <summary>
    /// Captura de página inteira sem tela preta de pintura pendente: abre a seção
    /// que estava aberta antes do Relatório, espera o layout assentar e captura lá.
    /// </summary>
    public async Task CaptureOnPreviousSectionAsync(Action capture)
    {
        var back = MainTabs.SelectedIndex;
        // If _sectionBeforeReport is still 0 or less, the capture uses the first section.
        MainTabs.SelectedIndex = Math.Max(0, _sectionBeforeReport);
        try
        {
            // The half-second wait lets the newly opened section lay out and paint before capture,
            // so the image does not come out black.
            await Task.Delay(500);
            capture();
        }
        finally
        {
            // The previously selected section is restored even if the capture throws.
            MainTabs.SelectedIndex = back;
        }
    }

    /// <summary>Exits deliberately, used only when an update installation overwrites the application files.</summary>
    public async void ExitForUpdate()
    {
        // Waits at most about 10 seconds for busy work to finish, then exits anyway, because the
        // update overwrites the application files.
        for (var attempt = 0; attempt < 10 && IsOperationBusy(); attempt++)
        {
            await Task.Delay(TimeSpan.FromSeconds(1));
        }

        _allowExit = true;
        Application.Current.Shutdown();
    }

    public void ExitApplication()
    {
        if (IsOperationBusy())
        {
            CalleViaDialog.Tell(this, "Aguarde alguns segundos",
                "Uma operação de áudio ainda está terminando.", "Voltar ao CalleVia", DialogTone.Action, "\uE946");
            return;
        }

        _allowExit = true;
        Application.Current.Shutdown();
    }

    private bool ImportAllowed()
    {
        if (AccountSession.AllowsFreeImport)
        {
            return true;
        }
        if (CalleViaDialog.Ask(this, "Os áudios vêm do catálogo",
                "Na assinatura CalleVia, os áudios vêm do catálogo autorizado e dos seus pedidos personalizados.",
                "Abrir Catálogo", "Agora não", DialogTone.Action, false, "\uE946"))
        {
            ShowSection(MainTabs.Items.IndexOf(CatalogTab));
        }
        return false;
    }

    private void ChoosePhraseAudio_Click(object sender, RoutedEventArgs e)
    {
        if (!ImportAllowed())
        {
            return;
        }
        var dialog = CreateAudioDialog("Escolha o áudio desta frase");
        if (dialog.ShowDialog(this) == true)
        {
            _viewModel.Phrases.SelectAudioSource(dialog.FileName);
        }
    }

    private void ChooseSpeakNowAudio_Click(object sender, RoutedEventArgs e)
    {
        if (!ImportAllowed())
        {
            return;
        }
        var dialog = CreateAudioDialog("Escolha o aviso para reproduzir agora");
        if (dialog.ShowDialog(this) == true)
        {
            _viewModel.SpeakNow.SelectAudioSource(dialog.FileName);
        }
    }

    /// <summary>
    /// This uses a fixed tab index rather than looking up the tab, so it relies on the speak-now
    /// section staying at position 1.
    /// </summary>
    private void ShowSpeakNow_Click(object sender, RoutedEventArgs e) => ShowSection(1);

    private void ShowBusinessHours_Click(object sender, RoutedEventArgs e)
    {
        ShowSection(MainTabs.Items.IndexOf(SettingsTab));
        BusinessHoursGroup.BringIntoView();
    }

    /// <summary>
    /// Recalcula as agendas-modelo pelo horário salvo, com um toque.
    /// Mostra antes o que vai mudar e nunca mexe nas agendas da pessoa.
    /// </summary>
    private async void RecalculateTemplates_Click(object sender, RoutedEventArgs e)
    {
        // A null preview means there is nothing to recalculate, so no dialog is shown.
        var preview = await _viewModel.BusinessHours.PreviewRecalculationAsync();
        if (preview == null)
        {
            return;
        }
        var (hours, plan) = preview.Value;

        // Removed schedules are named in the dialog so the user sees them before confirming. When
        // nothing is removed, this part of the message is empty.
        var removed = plan.Removed.Count == 0
            ? ""
            : $" Saem {plan.Removed.Count} (dia que fechou ou mudou de grupo): "
              + string.Join(", ", plan.Removed.Select(schedule => schedule.Name)) + ".";
        var lines = $"{plan.Recalculated.Count} agenda(s)-modelo recalculadas e {plan.Added.Count} criadas, "
            + $"todas DESATIVADAS para revisão. As suas agendas não mudam e uma cópia do banco é feita antes.{removed}";
        if (CalleViaDialog.Ask(this, "Recalcular agendas-modelo?", lines,
                "Recalcular agendas", "Voltar", DialogTone.Action, false, "\uE946"))
        {
            await _viewModel.BusinessHours.RecalculateAsync(hours);
        }
    }

    private async void DeletePhrase_Click(object sender, RoutedEventArgs e)
    {
        var phrase = _viewModel.Phrases.SelectedPhrase;
        if (phrase is null)
        {
            ShowSelectMessage("Selecione uma frase da biblioteca para excluir.");
            return;
        }

        if (ConfirmDelete(
            $"Excluir a frase “{phrase.Title}”?",
            "O áudio importado continua guardado no computador.",
            "Excluir frase"))
        {
            // Targets are reloaded afterwards so schedules stop offering the deleted phrase.
            await _viewModel.Phrases.DeleteSelectedAsync();
            await _viewModel.Schedules.ReloadTargetsAsync();
        }
    }

    private async void DeleteSchedule_Click(object sender, RoutedEventArgs e)
    {
        var schedule = _viewModel.Schedules.SelectedSchedule;
        if (schedule is null)
        {
            ShowSelectMessage("Selecione uma agenda para excluir.");
            return;
        }

        if (ConfirmDelete(
            $"Excluir a agenda “{schedule.Name}”?",
            "Ela deixa de tocar. As frases dela continuam na biblioteca.",
            "Excluir agenda"))
        {
            await _viewModel.Schedules.DeleteSelectedAsync();
        }
    }

    private static OpenFileDialog CreateAudioDialog(string title) =>
        new()
        {
            Title = title,
            Filter = "Áudio compatível (*.wav;*.mp3)|*.wav;*.mp3|WAV (*.wav)|*.wav|MP3 (*.mp3)|*.mp3",
            CheckFileExists = true
        };

    private bool ConfirmDelete(string title, string message, string action) =>
        CalleViaDialog.Ask(this, title, message, action, "Manter", DialogTone.Danger, true, "\uE7BA");

    private void ShowSelectMessage(string message) =>
        CalleViaDialog.Tell(this, "Selecione um item primeiro", message, "Voltar à lista", DialogTone.Action, "\uE946");

    private void OnStateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized)
        {
            Hide();
        }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_allowExit)
        {
            return;
        }

        // Closing only hides the window to the tray. Real exits go through the paths that set
        // _allowExit first.
        e.Cancel = true;
        Hide();
        // Escondida, a janela pode trocar sozinha para a versão nova já baixada.
        Dispatcher.InvokeAsync(() => RestartToUpdate(fromTray: true));
    }

    private bool IsOperationBusy()
    {
        return _viewModel.IsBusy
            || _viewModel.Phrases.IsBusy
            || _viewModel.Schedules.IsBusy
            || _viewModel.Settings.IsBusy
            || _viewModel.SpeakNow.IsBusy
            || _viewModel.Updates.IsBusy;
    }
}
