/*
 * Runs the account tab: sign-in, registration, password recovery, licence display, card checkout,
 * card and Pix plan purchases, and card swaps, all through the shared AccountClient. Every server
 * call goes through Run. Run keeps one busy flag so only one request is in flight, shows a wait
 * card or the request's error, and re-renders afterwards. Render rebuilds the whole view from
 * client.Profile, the current mode and the offline flag, and hands the Pix section to RenderPix.
 * Dispatcher timers poll the licence every 15 minutes, a pending Pix or card payment every 10
 * seconds, and a pending card swap every 15 seconds, and a fourth timer counts down a login lock
 * each second.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Automation;
using System.Windows.Threading;
using CalleVia.Accounts;

namespace CalleVia.UI;

public partial class AccountPanel:System.Windows.Controls.UserControl
{
    /// <summary>
    /// Light salmon text is used for warnings on the dark licence card, and Render swaps it back
    /// to the default brush.
    /// </summary>
    static readonly System.Windows.Media.SolidColorBrush WarningOnDark=new(System.Windows.Media.Color.FromRgb(0xFF,0xB4,0xA8));
    /// <summary>
    /// Session client shared through AccountSession, so this panel reads the same signed-in state
    /// and profile as the rest of the program.
    /// </summary>
    readonly AccountClient client;
    /// <summary>
    /// Licence refresh timer. Each tick refreshes from the server only when signed in, but it
    /// always re-evaluates and renders, so an expiry still shows while offline.
    /// </summary>
    readonly DispatcherTimer timer=new(){Interval=TimeSpan.FromMinutes(15)};
    /// <summary>
    /// busy is set and cleared only by Run. Ticks and several click handlers check it so that no
    /// two requests overlap.
    /// </summary>
    bool loaded,busy;
    /// <summary>
    /// Account whose academy name is in the Academy box. Render overwrites Academy.Text only when
    /// this changes, so an unsaved edit survives refreshes of the same account.
    /// </summary>
    Guid? displayedAccount;
    /// <summary>
    /// One of "login", "register" or "recovery", changed through SetMode. While signed out it picks
    /// which fields and captions Render shows.
    /// </summary>
    string mode="login";
    /// <summary>
    /// The CheckedText brush from XAML, saved so Render can restore it after showing a warning
    /// colour.
    /// </summary>
    Brush? checkedDefaultBrush;
    /// <summary>
    /// Polls the profile while a Pix code is pending or a card payment window is open, so an
    /// approval appears without a click.
    /// </summary>
    readonly DispatcherTimer pixTimer=new(){Interval=TimeSpan.FromSeconds(10)};
    /// <summary>
    /// Purchase whose QR image is on screen, so RenderPix decodes each purchase's base64 image once
    /// rather than on every render.
    /// </summary>
    Guid? shownPix;
    /// <summary>
    /// End of the 20-minute window after a card plan checkout is opened. While it lies in the
    /// future RenderPix keeps polling with no Pix pending, and AnnounceIfPaid says "Pagamento"
    /// instead of "Pix". The default value means no window is open.
    /// </summary>
    DateTimeOffset cardWaitUntil;
    /// <summary>
    /// Ticks LockTick once a second while a login lock counts down. Unloaded does not stop it.
    /// </summary>
    readonly DispatcherTimer lockTimer=new(){Interval=TimeSpan.FromSeconds(1)};
    DateTimeOffset lockedUntil;
    /// <summary>
    /// Polls a pending card swap. ShowSwap starts and stops it according to the swap state.
    /// </summary>
    readonly DispatcherTimer swapTimer=new(){Interval=TimeSpan.FromSeconds(15)};
    /// <summary>
    /// Last card swap status shown. The poll, the open and copy buttons and ShowSwap's
    /// before-and-after comparison all read it.
    /// </summary>
    CardSwapInfo? swap;
    public AccountPanel(){
        InitializeComponent();
        client=AccountSession.Client;
        Loaded+=async(_,_)=>{
            // Loaded fires each time the control re-enters the visual tree. The session restore
            // and the resume of a card swap run only the first time, but the timers restart every
            // time because Unloaded stops them: the Pix poll as RenderPix decides, the swap poll
            // while a swap is pending.
            if(!loaded){
                loaded=true;
                // Restore loads the saved session, Render shows it at once, then a server refresh
                // updates it. Inside Run, a failure becomes a feedback card.
                await Run(async()=>{await client.RestoreAsync();Render();await client.RefreshAsync();});
                // Runs after the restore because it needs Profile.LicenseSource to decide whether
                // to ask for a swap.
                await ResumeSwapAsync();
            }
            timer.Start();
            RenderPix(client.Profile);
            if(swap?.State=="pending")swapTimer.Start();
        };
        Unloaded+=(_,_)=>{timer.Stop();pixTimer.Stop();swapTimer.Stop();};
        pixTimer.Tick+=PixTimer_Tick;
        swapTimer.Tick+=SwapTimer_Tick;
        // The refresh runs through Run in background mode, so it is silently skipped while a user
        // request is busy and never disables the buttons.
        timer.Tick+=async(_,_)=>{if(client.IsSignedIn)await Run(client.RefreshAsync,background:true);await client.EvaluateLicenseAsync(DateTimeOffset.UtcNow);Render();};
        checkedDefaultBrush=CheckedText.Foreground;
        // Enter in the password box acts like the submit button. Handled stops the key from going
        // further, and it is ignored while a request runs.
        Password.KeyDown+=(_,e)=>{if(e.Key==System.Windows.Input.Key.Enter&&!busy){e.Handled=true;Submit_Click(this,new RoutedEventArgs());}};
        Render();
    }
    /// <summary>
    /// Fills the single feedback card, picking danger or soft brushes from resources. It names the
    /// card for UI automation with the title and message together. Pass focus false for status
    /// messages that should not pull focus from what the person is typing.
    /// </summary>
    void ShowFeedback(string title,string message,bool error=false,bool focus=true){FeedbackTitle.Text=title;Feedback.Text=message;FeedbackCard.Background=(Brush)FindResource(error?"CalleViaDangerSoftBrush":"CalleViaSoftBrush");FeedbackCard.BorderBrush=(Brush)FindResource(error?"CalleViaDangerBrush":"CalleViaSuccessBrush");FeedbackCard.Visibility=Visibility.Visible;AutomationProperties.SetName(FeedbackCard,title+". "+message);FeedbackCard.BringIntoView();if(focus)FeedbackCard.Focus();}
    /// <summary>
    /// Wraps every request. An AccountRequestException triggers a render and an error card whose
    /// detail line depends on whether the error carries LockedUntil; when it does, the lock
    /// countdown starts. The busy flag is cleared, the buttons are re-enabled and AccountSession is
    /// notified in all cases.
    /// </summary>
    async Task Run(Func<Task> action,string? success=null,string successTitle="Tudo certo",bool background=false)
    {
        // A call made while another is running returns at once without running its action. Callers
        // that read a value set inside the action therefore still see null and stop.
        if(busy)return;busy=true;
        // Background calls leave the buttons enabled and show no wait card. User calls disable
        // Actions and show the wait card without moving focus.
        if(!background){Actions.IsEnabled=false;ShowFeedback("Aguarde um instante","Estamos falando com a sua conta com segurança.",false,false);}
        // Render runs before the success card, so the message sits over the updated state. Without
        // a success text, the wait card stays until the next feedback.
        try{await action();Render();if(success!=null)ShowFeedback(successTitle,success);}
        catch(AccountRequestException ex){Render();ShowFeedback(ex.Message,ex.LockedUntil==null?"Você pode tentar novamente quando quiser.":"Confira a senha com atenção às letras maiúsculas e minúsculas.",error:true);if(ex.LockedUntil is{}until)StartLockCountdown(until);}
        finally{busy=false;Actions.IsEnabled=true;AccountSession.NotifyChanged();}
    }
    void Render()
    {
        // Signed in, email and academy sit side by side in row 0, with a 16-unit gap. Signed out,
        // each spans both columns and academy drops to row 1, shown only in register mode.
        LicenseCard.Visibility=client.IsSignedIn?Visibility.Visible:Visibility.Collapsed;
        SignInFields.Visibility=!client.IsSignedIn&&mode!="recovery"?Visibility.Visible:Visibility.Collapsed;
        RecoveryFields.Visibility=!client.IsSignedIn&&mode=="recovery"?Visibility.Visible:Visibility.Collapsed;
        AcademyFields.Visibility=client.IsSignedIn||mode=="register"?Visibility.Visible:Visibility.Collapsed;
        Grid.SetColumnSpan(EmailFields,client.IsSignedIn?1:2);
        EmailFields.Margin=new(0,0,client.IsSignedIn?16:0,0);
        Grid.SetRow(AcademyFields,client.IsSignedIn?0:1);
        Grid.SetColumn(AcademyFields,client.IsSignedIn?1:0);
        Grid.SetColumnSpan(AcademyFields,client.IsSignedIn?1:2);
        PasswordHint.Visibility=mode=="register"?Visibility.Visible:Visibility.Collapsed;
        FormTitle.Text=client.IsSignedIn?"Dados da academia":mode==
            "register"?"Crie sua conta":mode=="recovery"?"Recupere seu acesso":"Entre na CalleVia";
        FormHint.Text=client.IsSignedIn?
            "Seu e-mail identifica a conta. Atualize o nome da academia abaixo.":mode==
            "register"?"Depois do cadastro, confirme seu e-mail para entrar.":mode==
            "recovery"?"Receba um código por e-mail e escolha uma nova senha aqui no programa.":
            "Use o e-mail e a senha da sua conta.";
        SubmitButton.Content=mode=="register"?"Criar conta":"Entrar";
        ModeButton.Content=mode==
            "register"?"Já tenho uma conta":"Criar uma conta";
        // The button is clickable only when the server allows checkout and the client is online.
        CheckoutButton.IsEnabled=client.Profile?.CheckoutEnabled==true&&!client.IsOffline;
        // With no current licence the button stays visible even when disabled, so the option is
        // seen. With a licence it shows only when checkout is enabled; for example, an active
        // licence with CheckoutEnabled false hides it.
        var canPay=client.Profile?.LicenseStatus is "active"or"courtesy"or"trial";
        CheckoutButton.Visibility=!canPay||client.Profile?.CheckoutEnabled==true
            ?Visibility.Visible:Visibility.Collapsed;
        var pixTrialOffered=client.Profile?.Pix?.TrialAvailable==true&&!client.IsOffline;
        var onPixTrial=client.Profile?.LicenseSource=="pix-trial";
        // A Pix trial counts as unpaid while its due date is still ahead. The card caption then
        // says the first charge comes at the end of the trial.
        var trialUnpaid=onPixTrial&&client.Profile?.Pix?.DueAt is{}trialDue&&trialDue>DateTimeOffset.UtcNow;
        PixTrialButton.Visibility=pixTrialOffered?Visibility.Visible:Visibility.Collapsed;
        CheckoutButton.Content=(trialUnpaid
            ?"Prefiro o cartão · 1ª cobrança no fim do teste":onPixTrial
                ?"Mensal no cartão · R$ 9,90 agora, sem novo teste"
                :"Mensal no cartão · teste de 7 dias");
        // Hint priority: offline notice, Pix trial offer, used Pix trial with checkout enabled,
        // plain checkout, then empty for licensed accounts or a not-available notice.
        CheckoutHint.Text=client.IsOffline?"Atualize a licença quando a conexão voltar.":
            pixTrialOffered?
            "Os dois têm 7 dias de teste e R$ 9,90 no 1º mês. No cartão a mensalidade é automática; no Pix você paga mês a mês, sem cadastrar cartão, e o teste usa 8 áudios prontos até o 1º pagamento.":
            (onPixTrial&&client.Profile?.CheckoutEnabled==true)
            ?
            $"Você já usou o teste de 7 dias no Pix. No cartão, o 1º mês de R$ 9,90 é cobrado {(trialUnpaid?"quando o teste acabar":"agora")} e os seguintes, de R$ 49,90, saem sozinhos no cartão."
            :client.Profile?.CheckoutEnabled==true?
            "O cartão abre no Mercado Pago. Depois, atualize sua licença aqui."
            :canPay?"":"A contratação online ainda não está disponível para esta conta.";
        RenderPix(client.Profile);
        SignedInActions.Visibility=client.IsSignedIn?Visibility.Visible:Visibility.Collapsed;
        // Email identifies the signed-in account and cannot be edited here.
        Email.IsReadOnly=client.IsSignedIn;
        var profile=client.Profile;
        // With no profile, the fields are cleared only when an account was shown and the client is
        // now signed out. The early return keeps the code below from reading a null profile.
        if(profile==null)
        {
            if(!client.IsSignedIn&&displayedAccount!=null){Email.Clear();Academy.Clear();displayedAccount=null;}
            SaveButton.IsEnabled=false;
            LicenseText.Text="Licença ainda não consultada";
            CheckedText.Text="Atualize a licença para consultar a situação da conta.";
            return;
        }
        Email.Text=profile.Email;
        if(displayedAccount!=profile.AccountId){Academy.Text=profile.AcademyName;displayedAccount=profile.AccountId;}
        SaveButton.IsEnabled=!client.IsOffline;
        // The label uses AccountSession's evaluation rather than raw profile fields, so the
        // offline grace state and its warning are included.
        var evaluation=AccountSession.Evaluate(DateTimeOffset.UtcNow);
        LicenseText.Text=evaluation.State==LicenseState.Valid?
            profile.LicenseStatus=="trial"?"Período de teste":profile.LicenseStatus=="courtesy"?"Licença cortesia":"Assinatura ativa":
            evaluation.State==LicenseState.OfflineGrace?"Assinatura em tolerância sem internet":"Sem licença ativa";
        // These overrides apply in order, so a Pix trial label replaces a cancelled label.
        if(profile.RenewalCancelled&&evaluation.State==LicenseState.Valid)LicenseText.Text="Assinatura cancelada";
        if(profile.LicenseSource=="pix-trial"&&evaluation.State==LicenseState.Valid)LicenseText.Text="Teste de 7 dias no Pix";
        // A Pix licence past its due date but still valid gets a two-date label, for example
        // "Licença vencida em 10/03 · locução até 13/03 18:00". Any other profile with ValidUntil
        // gets " · acesso até" (cancelled) or " · validade:" appended.
        if(profile!=null&&(profile.LicenseSource=="pix"||profile.LicenseSource=="pix-trial")&&profile.Pix is{DueAt:{}due}&&profile.ValidUntil is{}until&&due<=DateTimeOffset.UtcNow&&evaluation.State==LicenseState.Valid)LicenseText.Text=$"{(profile.LicenseSource=="pix-trial"?"Teste terminou":"Licença vencida")} em {due.ToLocalTime():dd/MM} · locução até {until.ToLocalTime():dd/MM HH:mm}";
        else if(profile.ValidUntil is{}validUntil)LicenseText.Text+=(profile.RenewalCancelled?$" · acesso até {validUntil.ToLocalTime():dd/MM/yyyy HH:mm}":$" · validade: {validUntil.ToLocalTime():dd/MM/yyyy HH:mm}");
        // A card subscription that is neither cancelled nor active: the first charge was not
        // approved.
        var cardLost=profile!=null&&profile.LicenseSource=="card"&&!profile.RenewalCancelled&&profile.LicenseStatus=="inactive";
        // Card actions appear for live card subscriptions in active or trial status and for the
        // unpaid card case.
        CardActions.Visibility=(profile!=null&&profile.LicenseSource=="card"&&
            !profile.RenewalCancelled&&(profile.LicenseStatus=="active"||profile.LicenseStatus=="trial")
            ||cardLost)?Visibility.Visible:Visibility.Collapsed;
        ChangeCardButton.Content=cardLost?"Pagar com outro cartão":"Trocar cartão";
        // The unpaid card case highlights the button in lime. The else branch puts back the quiet
        // style and clears the local background, so a later render after recovery returns it to
        // normal.
        if(cardLost)
        {
            ChangeCardButton.Style=null;
            ChangeCardButton.Background=(System.Windows.Media.Brush)FindResource("CalleViaLimeBrush");
            ChangeCardButton.Foreground=(System.Windows.Media.Brush)FindResource("TextBrush");
        }
        else{
            ChangeCardButton.Style=(System.Windows.Style)FindResource("CalleViaQuietButton");
            ChangeCardButton.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
            ChangeCardButton.Foreground=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xB6,0xC5,0xBC));
        }
        // This comes after the general checkout code on purpose: it overrides the visibility and
        // hint set there.
        if(cardLost)
        {
            CheckoutButton.Visibility=Visibility.Collapsed;
            CheckoutHint.Text="O cartão não aprovou a cobrança do 1º mês (R$ 9,90). Use \"Pagar com outro cartão\" para cobrar agora, sem novo teste, ou pague no Pix abaixo.";
        }
        CancelSubscriptionButton.IsEnabled=!client.IsOffline;
        // Joins the last check time, the active computer's name when there is one, and either the
        // evaluation warning or the offline note.
        CheckedText.Text=$"Última consulta: {profile.CheckedAt.ToLocalTime():dd/MM/yyyy HH:mm}. "+
            (profile.DeviceActive&&profile.ActiveDeviceName!=null?$"Computador ativo: {profile.ActiveDeviceName}. ":"")+
            (evaluation.ShowWarning?evaluation.Message:client.IsOffline?"Sem conexão: exibindo a última situação confirmada. O áudio local continua disponível.":"");
        CheckedText.Foreground=evaluation.ShowWarning?WarningOnDark:checkedDefaultBrush;
        // Offered only when this computer is not the licence's active device, and disabled
        // offline.
        UseHereButton.Visibility=!profile.DeviceActive?Visibility.Visible:Visibility.Collapsed;
        UseHereButton.IsEnabled=!client.IsOffline;
    }
    /// <summary>
    /// Draws the Pix offers, plan buttons and pending payment, and decides whether the 10-second
    /// poll runs. It is called from Render and from Loaded.
    /// </summary>
    void RenderPix(AccountProfile? profile)
    {
        // Signed out or offline, pix is null, which hides the offers and the pending payment.
        var pix=client.IsSignedIn&&!client.IsOffline?profile?.Pix:null;
        // A pending code is ignored once its expiry passes locally, even before the next refresh.
        var pending=pix?.Pending is{}p&&p.ExpiresAt>DateTimeOffset.UtcNow?p:null;
        var onPix=profile?.LicenseSource=="pix"&&profile.LicenseStatus=="active";
        var onPixTrial=profile?.LicenseSource=="pix-trial"&&profile.LicenseStatus=="trial";
        PixOffers.Visibility=pix is{CanBuy:true}?Visibility.Visible:Visibility.Collapsed;
        PixTitle.Text=onPixTrial?"Pague o 1º mês e libere tudo":
            onPix?"Renovar por Pix":"Ou pague no Pix";
        // The hint names the trial end or the next due date when the profile has one, and falls
        // back to a generic text.
        PixHint.Text=onPixTrial&&pix?.DueAt is{}trialDue?
            $"O mês pago começa quando o teste acaba ({trialDue.ToLocalTime():dd/MM}): você não perde nenhum dia. Libera na hora os 24 áudios prontos e as criações. Garantia de 7 dias.":
            onPix&&pix?.DueAt is{}due?
            $"O novo período começa no vencimento ({due.ToLocalTime():dd/MM/yyyy}), mesmo pagando antes ou nos 3 dias de carência. Garantia de 7 dias com devolução integral.":
            "Libera assim que o pagamento é aprovado. Garantia de 7 dias com devolução integral.";
        CardCombos.Visibility=pix is{CanBuy:true,CardCombos:true}?Visibility.Visible:Visibility.Collapsed;
        // Card plan buttons are relabelled but never hidden here; the CardCombos panel controls
        // whether they show.
        ShowCardPlan(CardSemiannualButton,pix);
        ShowCardPlan(CardAnnualButton,pix);
        ShowPlan(PixMonthlyButton,pix);
        ShowPlan(PixSemiannualButton,pix);
        ShowPlan(PixAnnualButton,pix);
        // With nothing pending, shownPix is reset so a later purchase decodes its QR. The timer
        // keeps running only inside the card payment window.
        if(pending==null){PixPayment.Visibility=Visibility.Collapsed;shownPix=null;if(DateTimeOffset.UtcNow<cardWaitUntil){if(!pixTimer.IsEnabled)pixTimer.Start();}else pixTimer.Stop();return;}
        PixPayment.Visibility=Visibility.Visible;
        // pending can only be non-null when pix is. When the plan key is not in the list, the
        // title falls back to "Pix".
        var pendingPlan=pix!.Plans.FirstOrDefault(item=>item.Key==pending.Plan);
        PixPaymentTitle.Text=(pendingPlan?.Name??"Pix")+" · "+pending.Amount.ToString("C",System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
        PixPaymentText.Text=$"No app do seu banco, escolha Pix e leia o QR Code, ou use Pix copia e cola. Este código vale até {pending.ExpiresAt.ToLocalTime():dd/MM HH:mm}.";
        // The open button appears only when AccountClient.SafePixPage returns a URL for the
        // ticket.
        PixOpenButton.Visibility=AccountClient.SafePixPage(pending.TicketUrl)==null?Visibility.Collapsed:Visibility.Visible;
        // Decodes once per purchase. When decoding fails, the QR frame is hidden and the
        // copy-paste code remains.
        if(shownPix!=pending.PurchaseId){shownPix=pending.PurchaseId;PixQrImage.Source=QrImage(pending.QrCodeBase64);PixQrFrame.Visibility=PixQrImage.Source==null?Visibility.Collapsed:Visibility.Visible;}
        if(!pixTimer.IsEnabled)pixTimer.Start();
    }
    /// <summary>
    /// Finds the plan whose Key equals the button's Tag and hides the button when none matches. The
    /// savings part is added only when Savings is above zero.
    /// </summary>
    static void ShowPlan(Button button,PixStatus? pix)
    {
        var plan=pix?.Plans.FirstOrDefault(item=>item.Key==(string?)button.Tag);
        button.Visibility=plan==null?Visibility.Collapsed:Visibility.Visible;
        if(plan==null)return;
        var culture=System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        button.Content=plan.Savings<=0?$"{plan.Name} · {plan.Price.ToString("C",culture)}":
            $"{plan.Name} · {plan.Price.ToString("C",culture)} (economize {plan.Savings.ToString("C",culture)})";
    }
    /// <summary>
    /// Removes " no Pix" from the plan name and adds " no cartão" with the price. Without a match
    /// it returns and leaves the button as it was.
    /// </summary>
    static void ShowCardPlan(Button button,PixStatus? pix)
    {
        var plan=pix?.Plans.FirstOrDefault(item=>item.Key==(string?)button.Tag);
        if(plan==null)return;
        var culture=System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        button.Content=$"{plan.Name.Replace(" no Pix","")} no cartão · {plan.Price.ToString("C",culture)}";
    }
    /// <summary>
    /// Tag holds the plan key. Offline, the action throws inside Run so the message appears as an
    /// error card. checkout stays null when Run skipped or failed.
    /// </summary>
    async void CardCombo_Click(object sender,RoutedEventArgs e)
    {
        if(sender is not Button{Tag:string plan}||busy)return;
        System.Uri? checkout=null;
        await Run(async()=>{
            if(client.IsOffline)throw new AccountRequestException("Sem conexão com a conta. Tente de novo quando a internet voltar.",0);
            checkout=await client.StartCardComboAsync(plan);
        });
        if(checkout==null)return;
        // If no browser opens, no payment window starts, because the link was only copied.
        if(!OpenInBrowser(checkout,"pagar no Mercado Pago"))return;
        // Opens a 20-minute polling window so the card approval is picked up.
        cardWaitUntil=DateTimeOffset.UtcNow.AddMinutes(20);
        if(!pixTimer.IsEnabled)pixTimer.Start();
        ShowFeedback("Conclua o pagamento no Mercado Pago",
            "Cartão de crédito, em uma parcela. Quando for aprovado, a licença libera sozinha aqui. Se o cartão for recusado, o mesmo plano pode ser pago no Pix.",focus:false);
    }
    async void PixTrial_Click(object sender,RoutedEventArgs e)
    {
        if(busy)return;
        // Asks for confirmation first; declining sends no request.
        if(!CalleViaDialog.Ask(this,
            "Começar o teste de 7 dias no Pix?",
            "Sem cartão. Você testa com 8 áudios prontos e paga o 1º mês (R$ 9,90) quando quiser: pagando antes do fim, libera tudo na hora e o mês começa quando o teste acaba. É um teste por computador.",
            "Começar o teste","Agora não",DialogTone.Action,glyph:"\uE73E"))return;
        DateTimeOffset? ends=null;
        await Run(async()=>{
            if(client.IsOffline)throw new AccountRequestException("Sem conexão com a conta. Tente de novo quando a internet voltar.",0);
            ends=await client.StartPixTrialAsync();
        });
        // ends stays null when the request failed or was skipped, so only a real start shows the
        // dates.
        if(ends!=null)ShowFeedback("Teste ativado",$"Seu teste vai até {ends!.Value.ToLocalTime():dd/MM/yyyy HH:mm}. Escolha seus 8 áudios no Catálogo. Para liberar tudo, pague o 1º mês aqui na aba Conta.");
    }
    /// <summary>
    /// Rejects blank input or more than 200,000 characters before decoding. OnLoad reads the stream
    /// completely during EndInit, and Freeze makes the image immutable. Bad base64 or unreadable
    /// image data returns null.
    /// </summary>
    static System.Windows.Media.ImageSource? QrImage(string base64)
    {
        if(string.IsNullOrWhiteSpace(base64)||base64.Length>200_000)return null;
        try{var bitmap=new System.Windows.Media.Imaging.BitmapImage();bitmap.BeginInit();bitmap.CacheOption=System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;bitmap.StreamSource=new System.IO.MemoryStream(Convert.FromBase64String(base64));bitmap.EndInit();bitmap.Freeze();return bitmap;}
        catch(Exception ex)when(ex is FormatException or NotSupportedException or System.IO.IOException){return null;}
    }
    async void Pix_Click(object sender,RoutedEventArgs e)
    {
        if(sender is not Button{Tag:string plan})return;
        // Saves ValidUntil before the request so AnnounceIfPaid can detect an extension the
        // refreshed profile brings.
        var before=client.Profile?.ValidUntil;
        await Run(async()=>{
            if(client.IsOffline)throw new AccountRequestException("Sem conexão com a conta. Tente de novo quando a internet voltar.",0);
            await client.StartPixAsync(plan);
        });
        AnnounceIfPaid(before);
    }
    void PixCopy_Click(object sender,RoutedEventArgs e)
    {
        // Copies the Pix copy-paste code. A missing or empty code does nothing, and a clipboard
        // held by another process raises ExternalException, shown as an error.
        if(client.Profile?.Pix?.Pending?.QrCode is not{Length:>0}code)return;
        try{System.Windows.Clipboard.SetText(code);ShowFeedback("Código Pix copiado","Cole no app do seu banco, em Pix copia e cola.",focus:false);}
        catch(System.Runtime.InteropServices.ExternalException){ShowFeedback("Não foi possível copiar","Tente de novo em instantes ou use o QR Code.",error:true);}
    }
    void PixOpen_Click(object sender,RoutedEventArgs e)
    {
        if(AccountClient.SafePixPage(client.Profile?.Pix?.Pending?.TicketUrl) is{}url)OpenInBrowser(url,"ver o Pix no Mercado Pago");
    }
    // Opens a link the way Windows wants: hand it to the shell. When no handler
    // exists (a PC with no browser, or a locked-down one) the link is copied,
    // so the person has a way in instead of a dead button.
    bool OpenInBrowser(Uri url,string purpose)
    {
        // UseShellExecute makes the shell open the URL with the default handler instead of running
        // it as a program.
        try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.AbsoluteUri){UseShellExecute=true});return true;}
        catch(Exception ex)when(ex is System.ComponentModel.Win32Exception or InvalidOperationException or System.IO.FileNotFoundException)
        {
            // The copy is attempted separately so the message can say whether it worked or show
            // the address in full.
            var copied=false;
            try{System.Windows.Clipboard.SetText(url.AbsoluteUri);copied=true;}
            catch(System.Runtime.InteropServices.ExternalException){}
            ShowFeedback("O navegador não abriu",
                copied?$"O endereço foi copiado. Abra um navegador (Chrome ou Edge), cole o endereço e siga para {purpose}."
                :$"Abra um navegador (Chrome ou Edge) e acesse {url.AbsoluteUri} para {purpose}.",error:true);
            return false;
        }
    }
    async void PixCancel_Click(object sender,RoutedEventArgs e)
    {
        // Runs only with a pending code and no request in flight, and only after the danger dialog
        // is confirmed.
        if(client.Profile?.Pix?.Pending==null||busy)return;
        if(!CalleViaDialog.Ask(this,"Cancelar este Pix?","O QR deixa de valer e nada é cobrado. Você pode gerar outro quando quiser.","Cancelar Pix","Manter o Pix",DialogTone.Danger,true,"\uE711"))return;
        var before=client.Profile?.ValidUntil;
        // After cancelling, AnnounceIfPaid still shows a confirmation if the refreshed profile has
        // an extended Pix licence.
        await Run(async()=>{if(client.IsOffline)throw new AccountRequestException("Sem conexão com a conta. Tente de novo quando a internet voltar.",0);await client.CancelPixAsync();},"Este QR não pode mais ser pago e nada foi cobrado.","Pix cancelado");AnnounceIfPaid(before);
    }
    async void PixTimer_Tick(object? sender,EventArgs e)
    {
        // Skips the poll while signed out or while another request runs; the next tick tries
        // again.
        if(!client.IsSignedIn||busy)return;
        var before=client.Profile?.ValidUntil;
        await Run(client.RefreshAsync,background:true);
        AnnounceIfPaid(before);
    }
    /// <summary>
    /// Announces when the profile shows an active Pix licence with no pending code and a ValidUntil
    /// later than before, or any ValidUntil when there was none. For example, before 10/03 and
    /// after 10/04 announces "Pix confirmado", or "Pagamento confirmado" inside the card window.
    /// Resetting cardWaitUntil lets RenderPix stop the poll.
    /// </summary>
    void AnnounceIfPaid(DateTimeOffset? before)
    {
        if(client.Profile is{LicenseSource:"pix",LicenseStatus:"active",ValidUntil:{}until}&&(before==null||until>before)&&client.Profile.Pix?.Pending==null)
        {var byCard=DateTimeOffset.UtcNow<cardWaitUntil;cardWaitUntil=default;ShowFeedback(byCard?"Pagamento confirmado":"Pix confirmado",$"Licença válida até {until.ToLocalTime():dd/MM/yyyy}. Você tem 7 dias de garantia com devolução integral.");}
    }
    /// <summary>
    /// Moves the licence to this computer, with a success message naming the transfer.
    /// </summary>
    async void UseHere_Click(object sender,RoutedEventArgs e){await Run(client.ActivateThisDeviceAsync,"A licença agora está neste computador. O outro pausará as agendas na próxima consulta.","Licença transferida");}
    /// <summary>
    /// Every mode change clears the password and code boxes, hides the reset fields and feedback,
    /// renders and focuses Email.
    /// </summary>
    void SetMode(string value){mode=value;Password.Clear();NewPassword.Clear();RecoveryCode.Clear();ResetFields.Visibility=Visibility.Collapsed;FeedbackCard.Visibility=Visibility.Collapsed;Render();Email.Focus();}
    /// <summary>
    /// Toggles register and login. From recovery it goes to register.
    /// </summary>
    void Mode_Click(object sender,RoutedEventArgs e){SetMode(mode=="register"?"login":"register");}
    void RecoveryMode_Click(object sender,RoutedEventArgs e){SetMode("recovery");}
    void Back_Click(object sender,RoutedEventArgs e)=>SetMode("login");
    /// <summary>
    /// Shows the reset fields without sending a request, for someone who already has a code.
    /// </summary>
    void HaveCode_Click(object sender,RoutedEventArgs e){ResetFields.Visibility=Visibility.Visible;RecoveryCode.Focus();}
    /// <summary>
    /// The trimmed text must be at most 254 characters, parse as an address, and equal the parsed
    /// address exactly, which rejects forms with a display name.
    /// </summary>
    bool ValidateEmail(){var value=Email.Text.Trim();if(value.Length<=254&&System.Net.Mail.MailAddress.TryCreate(value,out var address)&&address.Address==value)return true;ShowFeedback("Confira o e-mail","Informe um e-mail válido para continuar.",error:true);return false;}
    /// <summary>
    /// Accepts 6 to 128 characters inclusive.
    /// </summary>
    bool ValidatePassword(string value){if(value.Length>=6&&value.Length<=128)return true;ShowFeedback("Confira a senha","Use de 6 a 128 caracteres.",error:true);return false;}
    void Submit_Click(object sender,RoutedEventArgs e)
    {
        if(busy||!ValidateEmail())return;
        // Any mode other than register goes to login.
        if(mode=="register")Register_Click(sender,e);else Login_Click(sender,e);
    }
    void StartLockCountdown(DateTimeOffset until)
    {
        lockedUntil=until;
        // Detaching before attaching keeps a single handler after repeated locks. The direct call
        // updates the display at once.
        lockTimer.Tick-=LockTick;lockTimer.Tick+=LockTick;lockTimer.Start();
        LockTick(null,EventArgs.Empty);
    }
    void LockTick(object? sender,EventArgs e)
    {
        // The countdown ends when time runs out, the user signs in, or the mode leaves login. The
        // "try again" message appears only when it expired in login mode.
        var left=lockedUntil-DateTimeOffset.UtcNow;
        if(left<=TimeSpan.Zero||client.IsSignedIn||mode!="login")
        {
            lockTimer.Stop();
            SubmitButton.IsEnabled=true;
            if(left<=TimeSpan.Zero&&!client.IsSignedIn&&mode=="login")
                ShowFeedback("Pode tentar de novo","O bloqueio terminou. Digite a senha com atenção às letras maiúsculas e minúsculas.",error:false,focus:false);
            return;
        }
        SubmitButton.IsEnabled=false;
        // For 14 minutes 5 seconds left this shows "14:05". Focus moves only on direct calls
        // (sender null), not on each second's tick.
        ShowFeedback($"Conta bloqueada por 15 minutos · {(int)left.TotalMinutes:00}:{left.Seconds:00}",LoginMessages.Locked(left),error:true,focus:sender==null);
    }
    async void Login_Click(object sender,RoutedEventArgs e)
    {
        // During a lock, Login just redisplays the countdown instead of sending the password.
        if(lockTimer.IsEnabled){LockTick(null,EventArgs.Empty);return;}
        var password=Password.Password;
        if(password.Length==0){ShowFeedback("Informe sua senha","Digite a senha da conta para entrar.",error:true);return;}
        // The password box is cleared only after a successful login, so a failed attempt can be
        // corrected.
        await Run(async()=>{await client.LoginAsync(Email.Text.Trim(),password);Password.Clear();});
    }

    async void Register_Click(object sender,RoutedEventArgs e)
    {
        var password=Password.Password;
        if(!ValidatePassword(password))return;
        // The academy name must be non-blank and free of control characters. Email was already
        // checked by Submit_Click.
        if(string.IsNullOrWhiteSpace(Academy.Text)||Academy.Text.Any(char.IsControl)){ShowFeedback("Informe sua academia","Preencha o nome da academia para criar a conta.",error:true);return;}
        // On success the panel switches to login mode, which clears the password, and shows the
        // confirmation steps.
        await Run(async()=>{await client.RegisterAsync(new RegisterAccount(Email.Text.Trim(),password,Academy.Text.Trim()));SetMode("login");},
            "1. Abra seu e-mail e procure a mensagem da CalleVia.\n2. Toque no link de confirmação.\n3. Volte a esta tela e clique em ENTRAR com seu e-mail e senha.\n\nNão encontrou? Confira o spam ou use REENVIAR CONFIRMAÇÃO.","Confirme seu e-mail e depois volte aqui");
    }

    async void Resend_Click(object sender,RoutedEventArgs e)
    {
        if(!ValidateEmail())return;await Run(()=>client.ResendConfirmationAsync(Email.Text.Trim()),"Se houver cadastro pendente, enviaremos outro link. Confira também o spam.","Confira seu e-mail");
    }

    async void Refresh_Click(object sender,RoutedEventArgs e) => await Run(client.RefreshAsync,"A situação da sua conta foi consultada.","Licença atualizada");

    async void Save_Click(object sender,RoutedEventArgs e)
    {
        var name=Academy.Text.Trim();
        if(string.IsNullOrWhiteSpace(name)||name.Any(char.IsControl)){ShowFeedback("Confira o nome","Informe um nome válido para a academia.",error:true);return;}
        // Uses the same name rule as registration. The success card keeps the default title.
        await Run(()=>client.SaveAcademyAsync(name),"Nome da academia atualizado.");
    }

    async void Logout_Click(object sender,RoutedEventArgs e)
    {
        await Run(client.LogoutAsync);
        // Fields are cleared only when the client really signed out. After a failed logout they
        // stay as they were.
        if(!client.IsSignedIn)
        {
            Academy.Clear();Email.Clear();displayedAccount=null;
            SetMode("login");
            ShowFeedback("Você saiu da conta","O acesso salvo neste computador foi removido.",focus:false);
        }
    }

    async void Recover_Click(object sender,RoutedEventArgs e)
    {
        if(!ValidateEmail())return;
        // The reset fields are shown only after the request succeeds.
        await Run(async()=>{await client.RecoverAsync(Email.Text.Trim());ResetFields.Visibility=Visibility.Visible;},"Se houver uma conta confirmada, enviaremos um código de 6 números. Confira a caixa de entrada e o spam. Ele vale por 30 minutos.","Confira seu e-mail");
    }

    async void Reset_Click(object sender,RoutedEventArgs e)
    {
        if(!ValidateEmail()||!ValidatePassword(NewPassword.Password))return;
        var password=NewPassword.Password;
        // Whitespace is removed from the code, so "123 456" becomes "123456".
        var code=new string(RecoveryCode.Text.Where(c=>!char.IsWhiteSpace(c)).ToArray());
        if(code.Length==0){ShowFeedback("Informe o código","Digite os 6 números recebidos por e-mail no campo indicado.",error:true);return;}
        await Run(async()=>{await client.ResetPasswordAsync(new ResetAccountPassword(Email.Text.Trim(),code,password));SetMode("login");},"Seu acesso foi recuperado. Entre com seu e-mail e a nova senha.","Senha atualizada");
    }

    async void ChangeCard_Click(object sender,RoutedEventArgs e)
    {
        if(busy)return;
        // An inactive status means the first card charge failed, so the dialog offers to pay with
        // another card rather than swap.
        var cardUnpaid=client.Profile?.LicenseStatus=="inactive";
        if(!CalleViaDialog.Ask(this,
            cardUnpaid?"Pagar com outro cartão?":"Trocar o cartão da assinatura?",
            cardUnpaid?"O 1º mês (R$ 9,90) é cobrado agora no novo cartão, sem novo teste. Assim que o Mercado Pago aprovar, o CalleVia volta a funcionar."
            :"Seu acesso não para. O cartão atual continua valendo até o novo ser aprovado.",
            "Cadastrar novo cartão","Agora não",DialogTone.Action,glyph:"\uE8C7"))return;
        CardSwapInfo? status=null;
        await Run(async()=>{status=await client.GetCardSwapAsync();});
        // status is null when the lookup failed or was skipped, and nothing more happens.
        if(status==null)return;
        // A pending swap is reused as it is. Otherwise a second confirmation shows the current
        // card's last digits before a new swap starts.
        if(status.State!="pending")
        {
            var current=status.CardLastFour is{}last?$"Cartão atual final ****{last}.":"O cartão atual fica até o novo ser aprovado.";
            if(!CalleViaDialog.Ask(this,"Confirma a troca?",current+" Vamos abrir o pagamento do novo cartão no Mercado Pago.","Sim, trocar","Voltar",DialogTone.Action,glyph:"\uE8C7"))return;
            await Run(async()=>{status=await client.StartCardSwapAsync();});
        }
        // If starting failed, status keeps the earlier non-pending value and ShowSwap hides the
        // panel.
        ShowSwap(status);
        if(status?.State=="pending"&&AccountClient.SafeCheckout(status.CheckoutUrl) is{} checkout&&OpenInBrowser(checkout,"cadastrar o novo cartão"))
            ShowFeedback("Conclua o pagamento no Mercado Pago","Se der erro, tente numa janela anônima (Ctrl+Shift+N). Quando o novo cartão for aprovado, avisamos aqui.");
    }

    async System.Threading.Tasks.Task ResumeSwapAsync()
    {
        // Only card licences online are checked, so a swap left pending in an earlier session
        // reappears with its poll.
        if(client.Profile is not{LicenseSource:"card"}||client.IsOffline)return;
        CardSwapInfo? open=null;
        await Run(async()=>{open=await client.GetCardSwapAsync();},background:true);
        if(open?.State=="pending")ShowSwap(open);
    }

    /// <summary>
    /// Stores the status, shows the panel and runs the poll while it is pending. A result dialog
    /// appears only on a change from pending to completed or discarded, so a first fetch that is
    /// already finished stays silent.
    /// </summary>
    void ShowSwap(CardSwapInfo? value)
    {
        var previous=swap?.State;
        swap=value;
        SwapPanel.Visibility=value?.State=="pending"?Visibility.Visible:Visibility.Collapsed;
        if(value?.State=="pending")
        {
            if(!swapTimer.IsEnabled)swapTimer.Start();
            return;
        }
        swapTimer.Stop();
        if(previous!="pending")return;
        if(value?.State=="completed")CalleViaDialog.Tell(this,"Cartão trocado",value.CardLastFour is{}last?$"Final ****{last}. As próximas cobranças vão para o cartão novo.":"As próximas cobranças vão para o cartão novo.","Entendi",DialogTone.Action,glyph:"\uE73E");
        else if(value?.State=="discarded")CalleViaDialog.Tell(this,"Não deu certo com esse cartão","Seu cartão atual continua valendo. Você pode tentar outro cartão quando quiser.","Entendi",DialogTone.Danger,glyph:"\uE8C7");
    }

    async void SwapTimer_Tick(object? sender,EventArgs e)
    {
        if(!client.IsSignedIn||busy)return;
        // Polls only while the last known state is pending; ShowSwap stops the timer otherwise.
        if(swap?.State!="pending")return;
        CardSwapInfo? next=null;
        await Run(async()=>{next=await client.GetCardSwapAsync();},background:true);
        if(next!=null)ShowSwap(next);
    }

    void SwapOpen_Click(object sender,RoutedEventArgs e)
    {
        if(AccountClient.SafeCheckout(swap?.CheckoutUrl) is{}url)OpenInBrowser(url,"cadastrar o novo cartão");
    }

    void SwapCopy_Click(object sender,RoutedEventArgs e)
    {
        // Copies the checkout link when AccountClient.SafeCheckout accepts it, for pasting into a
        // private window.
        if(AccountClient.SafeCheckout(swap?.CheckoutUrl) is not{}url)return;
        try{System.Windows.Clipboard.SetText(url.AbsoluteUri);ShowFeedback("Link copiado","Abra uma janela anônima (Ctrl+Shift+N), cole o link e pague com o cartão novo.",focus:false);}
        catch(System.Runtime.InteropServices.ExternalException){ShowFeedback("Não foi possível copiar","Tente de novo em instantes.",error:true);}
    }

    async void SwapCheck_Click(object sender,RoutedEventArgs e)
    {
        CardSwapInfo? next=null;
        // A manual check with the wait card. A still-pending result adds a note that approval is
        // awaited.
        await Run(async()=>{next=await client.GetCardSwapAsync();},background:false);
        if(next!=null)ShowSwap(next);
        if(next?.State=="pending")ShowFeedback("Ainda aguardando o Mercado Pago","O novo cartão ainda não foi aprovado. Seu cartão atual continua valendo.",focus:false);
    }

    async void SwapDiscard_Click(object sender,RoutedEventArgs e)
    {
        if(!CalleViaDialog.Ask(this,"Desistir da troca?","O pagamento do cartão novo deixa de valer. Seu cartão atual continua valendo.","Desistir da troca","Continuar a troca",DialogTone.Danger,true,"\uE8C7"))return;
        CardSwapInfo? next=null;
        // After confirmation, the discard result goes through ShowSwap, which shows the discarded
        // dialog.
        await Run(async()=>{next=await client.DiscardCardSwapAsync();});
        if(next!=null)ShowSwap(next);
    }

    async void CancelSubscription_Click(object sender,RoutedEventArgs e)
    {
        // The end date falls back to "o fim do período" when there is no ValidUntil. The dialog
        // wording differs for a trial.
        var until=client.Profile?.ValidUntil?.ToLocalTime().ToString("dd/MM/yyyy")??"o fim do período";
        var confirmed=client.Profile?.LicenseStatus=="trial"
            ?CalleViaDialog.Ask(this,"Cancelar o teste?",$"Nada será cobrado. Você usa até {until}. Depois o CalleVia fica bloqueado; agendas e frases ficam salvas.",
                "Cancelar teste","Manter meu teste",DialogTone.Danger,true,"\uE711")
            :CalleViaDialog.Ask(this,"Cancelar a assinatura?",$"Não haverá novas cobranças. Você usa até {until}.","Cancelar assinatura","Manter",
                DialogTone.Danger,true,"\uE711");
        if(!confirmed)return;
        await Run(async()=>await client.CancelSubscriptionAsync());
        // The confirmation dialog appears only if the refreshed profile now has RenewalCancelled.
        if(client.Profile?.RenewalCancelled==true)
            CalleViaDialog.Tell(this,"Assinatura cancelada",$"Enviamos a confirmação para {client.Profile.Email}.","Entendi",DialogTone.Action,glyph:"\uE73E");
    }

    void Report_Click(object sender,RoutedEventArgs e){(Window.GetWindow(this) as MainWindow)?.ShowFeedback();}

    /// <summary>
    /// Opens a mail link through the shell. If no mail handler exists, a dialog shows the support
    /// address instead.
    /// </summary>
    void Support_Click(object sender,RoutedEventArgs e)
    {
        try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mailto:contato@suporte.example?subject=Suporte%20CalleVia"){UseShellExecute=true});}
        catch(Exception ex)when(ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {CalleViaDialog.Tell(this,"Escreva para o suporte","Nosso e-mail é contato@suporte.example.","Entendi",DialogTone.Action,glyph:"\uE946");}
    }

    async void Checkout_Click(object sender,RoutedEventArgs e)
    {
        System.Uri? url=null;
        await Run(async()=>{
            // Checkout is refused locally when the profile does not allow it or the client is
            // offline, so the message appears as a Run error.
            if(client.Profile?.CheckoutEnabled!=true||client.IsOffline)throw new AccountRequestException("A contratação ainda não está disponível. Atualize a licença para conferir.",503);
            url=await client.StartCheckoutAsync();
        });
        if(url!=null&&OpenInBrowser(url,"assinar no Mercado Pago"))ShowFeedback("Conclua o pagamento no Mercado Pago","Depois de pagar, volte aqui e clique em Atualizar licença. Se der erro, tente numa janela anônima (Ctrl+Shift+N).");
    }
}
