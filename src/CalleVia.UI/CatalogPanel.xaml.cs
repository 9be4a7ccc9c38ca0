/*
 * Loads the signed-in account's catalog, shows its ready-made audios as checkable rows, saves the
 * user's picks up to a limit and syncs the picked stock and custom audios into the local phrase
 * library. Refreshes start when the panel first becomes visible, on an account change or from the
 * refresh button. Each one goes through Run, which holds the busy flag, turns failures into status
 * text and re-renders. Render rebuilds the rows only when the account or the server's item set
 * differs, so ticked boxes stay the local choice until Save sends them.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using CalleVia.Accounts;
using CalleVia.Core;
using CalleVia.Data;
using Microsoft.Extensions.DependencyInjection;

namespace CalleVia.UI;

public partial class CatalogPanel : UserControl
{
    /// <summary>
    /// Rows bound to StockList; each row's Picked is the local, unsaved choice, which PicksChanged
    /// compares against the picks in the last fetched catalog.
    /// </summary>
    readonly ObservableCollection < CatalogStockRow > _stock = new();
    CatalogInfo? _catalog;
    // The account each was fetched for: another account's rows hold that account's picks.
    Guid? _catalogAccount, _stockAccount;
    /// <summary>
    /// _busy blocks overlapping operations and keeps saving disabled. _loaded false means a refresh
    /// is still owed, which the visibility handler or Run's finally block carries out.
    /// </summary>
    bool _busy, _loaded;
    public CatalogPanel()
    {
        InitializeComponent();
        StockList.ItemsSource = _stock;
        IsVisibleChanged += async (_, _) =>
        {
            if (IsVisible && !_loaded)
            {
                _loaded = true;
                await RefreshAsync(true);
            }
        };
        // Controls are touched only inside the Dispatcher call. Clearing _loaded makes a refresh
        // that _busy drops run later from Run's finally block.
        AccountSession.Changed += (_, _) => Dispatcher.InvokeAsync(() =>
        {
            _loaded = false;
            if (IsVisible) _ = RefreshAsync(true);
        });
        // With no catalog yet, this shows only the signed-in or signed-out layout.
        Render();
    }

    static AccountClient Client => AccountSession.Client;

    // Preenche o formulário de pedido e rola para o topo, para ele aparecer junto do texto
    // que acabou de ser escrito.
    public void FillRequest(string title, string text)
    {
        Requests.Fill(title, text);
        // Deferred through the Dispatcher, so scrolling and focus happen after Fill has returned.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            Scroller.ScrollToTop();
            Requests.FocusText();
        });
    }

    /// <summary>
    /// Falls back to 8 until a catalog has loaded.
    /// </summary>
    int PickLimit => _catalog?.PickLimit ?? 8;

    async Task RefreshAsync(bool sync)
    {
        // A refresh that arrives during another operation is dropped, not queued; one asked for by
        // an account change runs when that operation ends.
        if (_busy) return;
        // Marked as loaded before the work starts, so Run's finally block does not start a second
        // refresh.
        _loaded = true;
        if (!Client.IsSignedIn)
        {
            _catalog = null;
            Render();
            return;
        }

        // Os cartões (compra e pedidos) já aparecem assim que o catálogo responde; a lista de
        // criações personalizadas é atualizada depois.
        await Run(async () =>
        {
            var account = Client.Profile?.AccountId;
            var catalog = await Client.GetCatalogAsync();
            (_catalogAccount, _catalog) = (account, catalog);
            if (sync) await SyncLibraryAsync(_catalog);
        });
        // This runs after Run even when the catalog call failed, and it runs outside the busy
        // flag.
        await Requests.RefreshAsync();
    }

    async Task SyncLibraryAsync(CatalogInfo catalog)
    {
        var services = App.Services ?? throw new InvalidOperationException("Programa ainda iniciando.");
        var sync = new CatalogLibrarySync(
            services.GetRequiredService<PhraseLibrary>(),
            services.GetRequiredService<IPhraseStore>(),
            Path.Combine(CalleViaDataPaths.ApplicationDirectory, "Catalog"));
        // served holds the picked stock items plus every custom item. kept lists the id of every
        // catalog item whether picked or not.
        var served = catalog.Stock.Where(item => item.Picked).Concat(catalog.Custom)
            .Select(item => new CatalogAudio(item.ItemId, item.Title, item.Text, item.Category, item.Sha256)).ToList();
        var kept = catalog.Stock.Concat(catalog.Custom).Select(item => item.ItemId).ToList();
        // A duplicate ItemId across stock and custom throws here, and Run reports it with the
        // generic failure message.
        var byId = catalog.Stock.Concat(catalog.Custom).ToDictionary(item => item.ItemId);
        var result = await sync.SyncAsync(served, kept, (audio, path) => Client.DownloadCatalogAudioAsync(byId[audio.ItemId], path));
        // With nothing changed, the checking message stays, and Run replaces it with "Catálogo
        // atualizado.".
        if (result.Added + result.Updated + result.Removed > 0)
        {
            StatusText.Text = $"Biblioteca atualizada: {result.Added} novos, {result.Updated} atualizados, {result.Removed} removidos. Veja na aba Frases.";
        }
    }

    async Task Run(Func<Task> action, string? success = null)
    {
        _busy = true;
        SaveButton.IsEnabled = false;
        StatusText.Text = "Conferindo o catálogo…"; // único feedback visível do REFRESH
        try
        {
            await action();
            // Replace changes only the checking message. A message written by the action, such as
            // the library summary, is kept as it stands.
            StatusText.Text = success ?? StatusText.Text.Replace("Conferindo o catálogo…", "Catálogo atualizado.");
        }
        catch (AccountRequestException ex)
        {
            StatusText.Text = ex.Message;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            StatusText.Text = "Sem conexão. Os áudios já baixados continuam disponíveis.";
        }
        catch (Exception)
        {
            StatusText.Text = "Não foi possível atualizar o catálogo agora. Os áudios já baixados continuam disponíveis.";
        }
        finally
        {
            _busy = false;
            Render();
            // Runs a refresh that was requested, for example by an account change, while this
            // operation held _busy.
            if (!_loaded && IsVisible) _ = RefreshAsync(true);
        }
    }

    void Render()
    {
        var connected = Client.IsSignedIn;
        // The stock and request cards need both a session and a loaded catalog. Save and refresh
        // need only the session.
        StockCard.Visibility = RequestCard.Visibility = connected && _catalog is not null ? Visibility.Visible : Visibility.Collapsed;
        SaveButton.Visibility = RefreshButton.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        GoToAccountButton.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
        if (!connected)
        {
            SummaryText.Text = "Entre na sua conta para usar o catálogo";
            StatusText.Text = "O catálogo abre com a conta da academia conectada. Entre ou crie a conta na aba Conta e volte aqui.";
            return;
        }
        if (_catalog is null)
        {
            SummaryText.Text = "Catálogo CalleVia";
            return;
        }

        // Reconstrói a tabela SÓ quando o conjunto de itens do servidor mudou (áudio novo
        // publicado). Recriar os itens a cada refresh, só para refletir o que o próprio
        // usuário marcou, fazia o clique na caixinha virar um Remove/Add dentro do mesmo
        // ciclo de notificação — e o WPF envenenava o item recriado ("Items collection must
        // be empty before using ItemsSource"). A escolha local já é a verdade daqui.
        if (_stockAccount != _catalogAccount || _stock.Count != _catalog.Stock.Count ||
            _stock.Select(row => row.Item.ItemId).Except(_catalog.Stock.Select(item => item.ItemId)).Any())
        {
            // The rows are rebuilt when the count differs or when a row id is missing from the
            // catalog. For example, rows {a,b} against catalog {a,c} have equal counts, but Except
            // yields b, so the rows are rebuilt.
            _stockAccount = _catalogAccount;
            _stock.Clear();
            foreach (var item in _catalog.Stock) _stock.Add(new CatalogStockRow(item));
        }
        // Counts the local ticks, not the saved picks.
        var picked = _stock.Count(row => row.Picked);
        SummaryText.Text = Summary(picked);
        PhaseText.Text = _catalog.CreationsUnlocked
            ? "Todos os áudios prontos · pedidos personalizados liberados"
            : "Teste: todos os áudios prontos · Após o 1º pagamento: + pedidos personalizados";
        PhaseText.Visibility = _catalog.AllStockIncluded ? Visibility.Visible : Visibility.Collapsed;
        PickHint.Text = _catalog.AllStockIncluded
            ? "Todos os áudios prontos estão incluídos e já entram na aba Frases. Não é preciso escolher."
            : $"Marque até {PickLimit} áudios e clique em SALVAR ESCOLHA E BAIXAR. Você pode trocar a escolha quando quiser.";
        StockList.IsEnabled = !_catalog.AllStockIncluded;
        RenderSaveButton();
    }

    /// <summary>
    /// For example, with 3 ticked, a limit of 8 and unlocked creations with a balance of 2, this
    /// gives "Escolhidos: 3 de 8  ·  Criações disponíveis: 2".
    /// </summary>
    string Summary(int picked) => _catalog is null
        ? "Catálogo CalleVia"
        : (_catalog.AllStockIncluded ? $"{_catalog.Stock.Count} áudios prontos incluídos" : $"Escolhidos: {picked} de {PickLimit}") +
          (_catalog.CreationsUnlocked ? $"  ·  Criações disponíveis: {_catalog.CreationBalance}" : "");

    /// <summary>
    /// A set comparison, so order does not matter. It is false when no catalog is loaded.
    /// </summary>
    bool PicksChanged => _catalog is not null &&
        !_stock.Where(row => row.Picked).Select(row => row.Item.ItemId)
            .ToHashSet().SetEquals(_catalog.Stock.Where(item => item.Picked).Select(item => item.ItemId));

    void RenderSaveButton()
    {
        if (_catalog is null) return;
        var changed = PicksChanged;
        // The label counts the picks saved on the server, not the local ticks.
        var picked = _catalog.Stock.Count(item => item.Picked);
        SaveButton.Content = !changed && picked > 0 ? $"Escolha salva ({picked})" : "Salvar escolha e baixar";
        // Enabled only when idle, when the ticks differ from the saved picks and when they are
        // within the limit.
        SaveButton.IsEnabled = !_busy && changed && _stock.Count(row => row.Picked) <= PickLimit;
        SaveButton.Visibility = _catalog.AllStockIncluded ? Visibility.Collapsed : Visibility.Visible;
    }

    void Pick_Changed(object sender, RoutedEventArgs e)
    {
        // If the tick just made goes over the limit, that row is unticked again.
        if (_stock.Count(row => row.Picked) > PickLimit &&
            sender is CheckBox { DataContext: CatalogStockRow row })
        {
            row.Picked = false;
            StatusText.Text = $"O teste inclui até {PickLimit} áudios prontos. Desmarque um para escolher outro.";
        }
        if (_catalog is not null) SummaryText.Text = Summary(_stock.Count(item => item.Picked));
        RenderSaveButton();
    }

    async void Save_Click(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        // After saving, the catalog is fetched again so that its picks match the rows and
        // PicksChanged becomes false.
        await Client.SavePicksAsync(_stock.Where(row => row.Picked).Select(row => row.Item.ItemId).ToList());
        (_catalogAccount, _catalog) = (Client.Profile?.AccountId, await Client.GetCatalogAsync());
        await SyncLibraryAsync(_catalog);
        // This text has no checking message in it, so Run's Replace leaves it as it is.
        StatusText.Text = $"Escolha salva: {_catalog.Stock.Count(item => item.Picked)} áudio(s) prontos na aba Frases. " +
            "Para trocar, marque outros e clique em SALVAR ESCOLHA E BAIXAR de novo.";
    });

    void GoToAccount_Click(object sender, RoutedEventArgs e)
    {
        (Window.GetWindow(this) as MainWindow)?.ShowAccount();
    }

    /// <summary>
    /// Dropped if another operation is running.
    /// </summary>
    async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync(true);
}
