/*
 * Builds and shows a modal, borderless question or notice window in the app's palette, over a
 * translucent scrim that covers the owning window. Ask and Tell are the only entry points: each
 * resolves an owner through OwnerOf, constructs the dialog and blocks on ShowDialog. The confirmed
 * flag is the only result, and only the confirm button's click sets it. In Ask, closing by the X,
 * Escape, a backdrop click or Enter on a destructive question leaves it false. The constructor
 * needs the application resources CalleViaQuietButton and CalleViaButtonBase, since FindResource
 * throws when a key is missing.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace CalleVia.UI;

/// <summary>
/// Janela custom CalleVia: material branded, centralizado na tela do app.
/// Botão fechar (X canto superior), ícone em bolha, título em negrito, mensagem muted clara.
/// ESC e X = cancela.
/// </summary>
public sealed class CalleViaDialog : Window
{
    /// <summary>
    /// Palette brushes are static and shared by every dialog instance: Night fills the card, the
    /// Soft variants are translucent fills for the icon bubble, and Forest is the text colour on
    /// primary buttons.
    /// </summary>
    private static readonly Brush Night = new SolidColorBrush(Color.FromRgb(13, 30, 24));
    private static readonly Brush Lime = new SolidColorBrush(Color.FromRgb(211, 245, 118));
    private static readonly Brush LimeSoft = new SolidColorBrush(Color.FromArgb(41, 211, 245, 118));
    private static readonly Brush Forest = new SolidColorBrush(Color.FromRgb(18, 38, 31));
    private static readonly Brush Coral = new SolidColorBrush(Color.FromRgb(255, 180, 168));
    private static readonly Brush CoralSoft = new SolidColorBrush(Color.FromArgb(46, 255, 138, 122));
    private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(182, 197, 188));
    /// <summary>
    /// Only the confirm button's click handler sets this, and Ask reads it after ShowDialog
    /// returns; every other way of closing leaves it false.
    /// </summary>
    private bool confirmed;

    private CalleViaDialog(Window? owner, string title, string message,
        string confirmText, string? cancelText, DialogTone tone, bool destructive, string glyph)
    {
        // Scrim escurece a app atrás; janela custom transparente sem moldura nativa.
        WindowStyle = WindowStyle.None;
        // AllowsTransparency works only with WindowStyle None, which is why the native frame is
        // removed above; the translucent Background set below then acts as the scrim.
        AllowsTransparency = true;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromArgb(153, 5, 12, 9));

        Title = title;
        // The overlay attaches only to an owner that is loaded and not minimized, because a
        // minimized or unloaded owner has no useful bounds; otherwise the dialog falls back to a
        // centred standalone window.
        if (owner is not null && owner.IsLoaded && owner.WindowState != WindowState.Minimized)
        {
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.Manual;
            if (owner.WindowState == WindowState.Maximized)
            {
                // A maximized owner is matched by maximizing the dialog rather than by copying the
                // owner's position and size.
                WindowState = WindowState.Maximized;
            }
            else
            {
                // Cobre exatamente a janela principal sem depender do tamanho da tela.
                Left = owner.Left;
                Top = owner.Top;
                Width = owner.ActualWidth;
                Height = owner.ActualHeight;
            }
        }
        else
        {
            // With no usable owner there is nothing to cover, so the window is a fixed 560 by 360;
            // after the card's 24 margin on each side only 512 units remain, which is narrower
            // than the card's 520 MaxWidth.
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Width = 560;
            Height = 360;
        }

        // The top-right X closes without confirming. It is marked as a cancel button only in Tell,
        // where there is no cancel text; in Ask the cancel button takes that role.
        var close = new Button
        {
            Content = new TextBlock { Text = "\uE711", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 12 },
            Style = (Style)Application.Current.FindResource("CalleViaQuietButton"),
            Foreground = Muted, MinHeight = 36, Width = 36, Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            ToolTip = "Fechar", IsCancel = cancelText is null
        };
        AutomationProperties.SetName(close, "Fechar");
        close.Click += (_, _) => Close();

        // Bubble colours follow the tone alone and do not depend on destructive, so a Danger tone
        // can appear with a non-destructive button layout.
        Border iconBubble = new()
        {
            Width = 52, Height = 52, CornerRadius = new CornerRadius(26),
            Background = tone == DialogTone.Danger ? CoralSoft : LimeSoft,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 22,
                Foreground = tone == DialogTone.Danger ? Coral : Lime,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        WrapPanel actions = new() { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 26, 0, 0) };
        // On a destructive question, confirm becomes the coral outlined button and loses default
        // status, so Enter cannot confirm it.
        Button confirm = ActionButton(confirmText, primary: !destructive, danger: destructive);
        confirm.IsDefault = !destructive;
        confirm.Click += (_, _) => { confirmed = true; Close(); };
        // In Tell the single button is also marked IsCancel and is focused on load, so a keyboard
        // user can dismiss the notice with Enter or Escape.
        if (cancelText is null)
        {
            confirm.IsCancel = true;
            actions.Children.Add(confirm);
            Loaded += (_, _) => confirm.Focus();
        }
        else
        {
            // On destructive questions the cancel button gets the filled primary style, which
            // makes the safe choice the most prominent one.
            Button cancel = ActionButton(cancelText, destructive, false);
            cancel.IsCancel = true;
            cancel.Click += (_, _) => Close();
            // The safe choice sits rightmost. A destructive question orders confirm then cancel,
            // any other question orders cancel then confirm, and the same test picks which button
            // gets focus on load.
            actions.Children.Add(destructive ? confirm : cancel);
            actions.Children.Add(destructive ? cancel : confirm);
            Loaded += (_, _) => (destructive ? cancel : confirm).Focus();
        }

        Border card = new()
        {
            Background = Night, CornerRadius = new CornerRadius(20),
            Padding = new Thickness(30, 26, 30, 28), MaxWidth = 520,
            Margin = new Thickness(24), HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Effect = new DropShadowEffect { BlurRadius = 32, ShadowDepth = 6, Opacity = 0.35 },
            Child = new Grid
            {
                Children =
                {
                    close,
                    new StackPanel
                    {
                        Margin = new Thickness(0, 4, 28, 0),
                        Children =
                        {
                            iconBubble,
                            new TextBlock
                            {
                                Text = title, Foreground = Brushes.White, FontSize = 22,
                                FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
                                Margin = new Thickness(0, 18, 0, 8)
                            },
                            new TextBlock
                            {
                                Text = message, Foreground = Muted, FontSize = 15,
                                LineHeight = 22, TextWrapping = TextWrapping.Wrap
                            },
                            actions
                        }
                    }
                }
            }
        };
        Content = card;

        // Screen readers announce title and message as one name: a title "Sair" with the message
        // "Deseja sair?" becomes "Sair. Deseja sair?".
        AutomationProperties.SetName(this, title + ". " + message);
        // Where confirm is not the default button (a destructive question), Enter is handled in
        // preview and closes without setting confirmed; elsewhere the focused or default button takes it.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter && !confirm.IsDefault) { e.Handled = true; Close(); } };
        // Only clicks that land directly on the scrim close the dialog. Clicks inside the card
        // have the card or one of its children as OriginalSource and are ignored.
        MouseLeftButtonDown += (_, e) => { if (ReferenceEquals(e.OriginalSource, this)) Close(); };
    }

    /// <summary>
    /// Primary buttons are filled lime with forest text. Other buttons are transparent, with coral
    /// text and border when danger is set, otherwise white text and a muted border. The left margin
    /// spaces the buttons apart inside the right-aligned WrapPanel.
    /// </summary>
    private static Button ActionButton(string text, bool primary, bool danger) => new()
    {
        Content = text,
        Margin = new Thickness(10, 0, 0, 0),
        MinWidth = 120,
        Style = (Style)Application.Current.FindResource("CalleViaButtonBase"),
        Background = primary ? Lime : Brushes.Transparent,
        Foreground = primary ? Forest : (danger ? Coral : Brushes.White),
        BorderBrush = primary ? Lime : (danger ? Coral : Muted)
    };

    /// <summary>Pergunta sim/não no padrão do app. Retorna true se o usuário confirmou.</summary>
    public static bool Ask(DependencyObject? owner, string title, string message,
        string confirmText, string cancelText,
        DialogTone tone = DialogTone.Action, bool destructive = false,
        string glyph = "\uE946")
    {
        // ShowDialog blocks until the window closes, so confirmed holds its final value when it is
        // read.
        CalleViaDialog dialog = new(OwnerOf(owner), title, message, confirmText, cancelText,
            tone, destructive, glyph);
        dialog.ShowDialog();
        return dialog.confirmed;
    }

    /// <summary>Aviso/erro/sucesso com um único botão; mesmo visual.</summary>
    public static void Tell(DependencyObject? owner, string title, string message,
        string buttonText = "Entendi", DialogTone tone = DialogTone.Action,
        string glyph = "\uE946") =>
        new CalleViaDialog(OwnerOf(owner), title, message, buttonText, null,
            tone, false, glyph).ShowDialog();

    /// <summary>
    /// The owner is resolved in order: the source itself if it is a Window, then the window that
    /// contains the source element, then the currently active application window, then MainWindow.
    /// A null result leaves the dialog centred on screen.
    /// </summary>
    private static Window? OwnerOf(DependencyObject? source) =>
        (source as Window ?? (source is null ? null : Window.GetWindow(source)))
        ?? Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive)
        ?? Application.Current?.MainWindow;
}

/// <summary>Tom do diálogo: ação comum (verde-limão) ou perigo (coral).</summary>
public enum DialogTone
{
    Action,
    Danger
}
