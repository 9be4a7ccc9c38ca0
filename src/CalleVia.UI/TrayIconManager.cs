/*
 * Shows an icon in the Windows notification area for as long as the object lives. Its right-click
 * menu and double-click act on the main window and view model: they reopen the current section,
 * open section 1, toggle the pause or exit.
 */
using System.Windows.Forms;

namespace CalleVia.UI;

/// <summary>The notification-area icon while the program runs: open, speak now, pause and exit.</summary>
public sealed class TrayIconManager : IDisposable
{
    private readonly NotifyIcon _icon;

    public TrayIconManager(MainWindow window, MainWindowViewModel viewModel)
    {
        // The item is kept in a local so that the Opening handler below can relabel it. Until the
        // menu first opens, it shows the text read here.
        var pause = new ToolStripMenuItem(viewModel.PauseButtonText, null, (_, _) => viewModel.TogglePause());
        var menu = new ContextMenuStrip();
        menu.Items.Add("Abrir o CalleVia", null, (_, _) => window.ShowSection(window.CurrentSection));
        menu.Items.Add("Falar agora", null, (_, _) => window.ShowSection(1));
        menu.Items.Add(pause);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Sair", null, (_, _) => window.ExitApplication());
        // The pause label follows the scheduler each time the menu opens.
        menu.Opening += (_, _) => pause.Text = viewModel.PauseButtonText;

        _icon = new NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "CalleVia",
            ContextMenuStrip = menu,
            Visible = true
        };
        _icon.DoubleClick += (_, _) => window.ShowSection(window.CurrentSection);
    }

    public void Dispose()
    {
        // The icon is hidden first so that it leaves the tray. Then the menu and the icon are
        // released.
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
