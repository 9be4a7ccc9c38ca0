using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Threading;
using CalleVia.Accounts;
using CalleVia.Data;

namespace CalleVia.UI;

/// <summary>
/// "Alô! Seu áudio novo chegou" quando há resposta do estúdio. GUARDA O QUE JÁ FOI MOSTRADO:
/// aviso que já apareceu não volta, e o que veio enquanto o app estava aberto aparece na
/// checagem seguinte — não só na próxima abertura.
/// </summary>
public sealed class CreationNotifier
{
    readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CalleVia", "request-notices.json");
    readonly Func<bool> _canShow;            // pode mostrar aviso agora?
    readonly Action<CreationRequestInfo> _show;
    /// <summary>
    /// The studio is checked every 15 minutes while the timer runs.
    /// </summary>
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMinutes(15) };
    bool _checking;

    public CreationNotifier(Func<bool> canShow, Action<CreationRequestInfo> show)
    {
        _canShow = canShow;
        _show = show;
        _timer.Tick += async (_, _) => await CheckAsync();
    }

    public void Start()
    {
        _timer.Start();
        _ = CheckAsync();
    }

    public async Task CheckAsync()
    {
        var client = AccountSession.Client;
        // When a notice cannot be shown, nothing is recorded, so pending notices come up on a
        // later tick.
        if (_checking || !client.IsSignedIn || client.IsOffline || !_canShow()) return;
        _checking = true;
        try
        {
            var catalog = await client.GetCatalogAsync();
            // This must be read before anything is saved. The first check writes the file even with
            // nothing to record, so a request answered later is not taken for an old one.
            var firstRun = !File.Exists(_path);
            var told = Load();
            var changed = false;
            foreach (var request in catalog.Requests.Where(item => item.Status is "adjust" or "delivered"))
            {
                // Seen notices are keyed by request id and status. A request that moves from
                // "adjust" to "delivered" is shown again.
                if (told.TryGetValue(request.RequestId, out var status) && status == request.Status) continue;
                told[request.RequestId] = request.Status;
                changed = true;
                // AO INSTALAR em conta com áudios antigos, "delivered" já não é novidade.
                if (firstRun && request.Status == "delivered") continue;
                _show(request);
            }
            if (changed || firstRun) Save(told);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or AccountRequestException or IOException or UnauthorizedAccessException or JsonException)
        {
            // sem rede ou sem conta: a próxima volta do relógio tenta de novo.
        }
        finally
        {
            _checking = false;
        }
    }

    Dictionary<string, string> Load()
    {
        try
        {
            // A corrupt file yields an empty record but still exists, so it is not a first run.
            // Every answered request, including old deliveries, is then shown again.
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path)) ?? new()
                : new();
        }
        catch (JsonException)
        {
            return new();
        }
    }

    void Save(Dictionary<string, string> told)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(told));
    }
}
