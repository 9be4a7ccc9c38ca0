/*
 * Pairs a masked password box with a plain text box that the Reveal toggle swaps in. While
 * revealing, the change handlers mirror text between the two, and the inequality checks stop each
 * update from echoing back. Reveal is turned off when the owner window deactivates, on unload and
 * on Clear. Hiding also empties the plain box, so the password stays only in the masked one.
 */
using System.Windows.Controls;

namespace CalleVia.UI;

public partial class PasswordEntry : System.Windows.Controls.UserControl
{
    private System.Windows.Window? owner;

    public PasswordEntry()
    {
        InitializeComponent();
        // The window is looked up on Loaded because GetWindow finds none before the control sits
        // in a window's visual tree.
        Loaded += (_, _) =>
        {
            owner = System.Windows.Window.GetWindow(this);
            if (owner is not null) owner.Deactivated += HidePassword;
        };
        Unloaded += (_, _) =>
        {
            // Unsubscribing here keeps the window from holding this control after unload.
            Conceal();
            if (owner is not null) owner.Deactivated -= HidePassword;
            owner = null;
        };
    }

    /// <summary>Senha digitada, vinda de qualquer um dos dois quadrinhos.</summary>
    public string Password => Masked.Password;

    public void Clear()
    {
        Masked.Clear();
        Revealed.Clear();
        Conceal();
    }

    private void Conceal() => Reveal.IsChecked = false;
    private void HidePassword(object? sender, EventArgs e) => Conceal();

    private void Masked_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        // The ?. covers change events raised while InitializeComponent is still building the
        // controls.
        if (Reveal?.IsChecked is true && Revealed.Text != Masked.Password) Revealed.Text = Masked.Password;
    }

    private void Revealed_Changed(object sender, TextChangedEventArgs e)
    {
        if (Reveal?.IsChecked is true && Masked.Password != Revealed.Text) Masked.Password = Revealed.Text;
    }

    private void Reveal_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        var showing = Reveal.IsChecked == true;
        Revealed.Text = showing ? Masked.Password : ""; // o texto pode guardar cópia da senha
        Revealed.Visibility = showing ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        Masked.Visibility = showing ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    }
}
