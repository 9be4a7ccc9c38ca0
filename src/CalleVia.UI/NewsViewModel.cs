/*
 * Shows a rotating carousel of news cards and up to three contact links, both taken from the
 * source's current content. Each card counts as new for seven days after this view model first saw
 * its id, and those first-seen times are kept in a JSON file at the optional path. Show rebuilds
 * the cards, links and dots, and Move wraps the current index in either direction. A nine-second
 * timer advances the carousel unless it is paused, and it exists only while a WPF Application is
 * running.
 */
using System.Text.Json;
using CalleVia.Accounts;

namespace CalleVia.UI;

public sealed record ContactButton(string Label, string Url, string Glyph);

public sealed class CarouselDot(bool isCurrent)
{
    public bool IsCurrent { get; } = isCurrent;
}

public sealed class NewsViewModel : ViewModelBase
{
    /// <summary>
    /// A card is marked new while less than this much time has passed since its id was first seen.
    /// </summary>
    private static readonly TimeSpan NewFor = TimeSpan.FromDays(7);
    private readonly NewsSource _source;
    private readonly string? _seenPath;
    private readonly System.Windows.Threading.DispatcherTimer? _rotation;
    /// <summary>
    /// Maps item id to the first time Show met that id, and is loaded from and saved to _seenPath.
    /// </summary>
    private Dictionary<string, DateTimeOffset> _seen = [];
    private bool _hasItems;
    private int _index;
    private bool _paused;

    public System.Collections.ObjectModel.ObservableCollection<NewsCard> Items { get; } = [];
    public System.Collections.ObjectModel.ObservableCollection<ContactButton> Links { get; } = [];
    public System.Collections.ObjectModel.ObservableCollection<CarouselDot> Dots { get; } = [];

    public NewsViewModel(NewsSource source, string? seenPath = null)
    {
        _source = source;
        _seenPath = seenPath;
        // Without a running Application, for example when the class is built outside WPF, no timer
        // is created and the carousel only moves through the commands.
        if (System.Windows.Application.Current is not null)
        {
            _rotation = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(9) };
            // Each tick is skipped while IsPaused is true, so pausing stops rotation without
            // stopping the timer.
            _rotation.Tick += (_, _) => { if (!_paused) Move(1); };
            _rotation.Start();
        }
        PreviousCommand = new AsyncCommand(() => { Move(-1); return Task.CompletedTask; });
        NextCommand = new AsyncCommand(() => { Move(1); return Task.CompletedTask; });
        Show();
    }

    public System.Windows.Input.ICommand PreviousCommand { get; }
    public System.Windows.Input.ICommand NextCommand { get; }
    /// <summary>
    /// Clamping keeps Current valid even if _index lags behind a shrunken list.
    /// </summary>
    public NewsCard? Current => Items.Count == 0 ? null : Items[Math.Clamp(_index, 0, Items.Count - 1)];
    public bool HasItems { get => _hasItems; private set => SetField(ref _hasItems, value); }
    public bool HasSeveral => Items.Count > 1;
    public bool IsPaused { get => _paused; set => SetField(ref _paused, value); }

    public async Task InitializeAsync()
    {
        // Saved timestamps are loaded before Show, so cards keep their original new state; the
        // stored content is shown before the refresh is awaited.
        LoadSeen();
        await _source.LoadSavedAsync();
        Show();
        await RefreshIfDueAsync();
    }

    public async Task RefreshIfDueAsync()
    {
        // The cards are rebuilt only when the source's refresh returns true.
        if (await _source.RefreshIfDueAsync()) Show();
    }

    public void Move(int step)
    {
        if (Items.Count < 2) return;
        // C# remainder keeps the sign, so with 3 items, index 0 and step -1 this gives -1, and the
        // next line turns it into 2.
        _index = (_index + step) % Items.Count;
        if (_index < 0) _index += Items.Count;
        ShowCurrent();
    }

    private void Show()
    {
        var now = DateTimeOffset.UtcNow;
        var mustSave = false;
        Items.Clear();
        foreach (var item in _source.Current.Items)
        {
            // An id seen for the first time is stamped with now, so it shows as new for seven
            // days, and the file must be saved.
            if (!_seen.TryGetValue(item.Id, out var seenAt)) { _seen[item.Id] = seenAt = now; mustSave = true; }
            var kind = Kind(item.Kind);
            var card = new NewsCard(item.Id, kind, KindLabel(kind), Glyph(kind), item.Title, item.Text, item.LinkLabel, item.Link, now - seenAt < NewFor, item.Script);
            // Idea cards marked for request get a fixed link label in place of the item's own.
            Items.Add(card.IsIdeaForRequest ? card with { LinkLabel = "Usar esta ideia" } : card);
        }
        Links.Clear();
        foreach (var link in _source.Current.Links.Take(3)) Links.Add(new ContactButton(link.Label, link.Url, LinkGlyph(link.Url)));
        HasItems = Items.Count > 0;
        OnPropertyChanged(nameof(HasSeveral));
        // After the list shrinks, the index is pulled back into range, and it becomes 0 when the
        // list is empty.
        _index = Math.Clamp(_index, 0, Math.Max(0, Items.Count - 1));
        ShowCurrent();
        // Writes to disk only when a new id was recorded.
        if (mustSave) SaveSeen();
    }

    private void ShowCurrent()
    {
        Dots.Clear();
        for (var index = 0; index < Items.Count; index++) Dots.Add(new CarouselDot(index == _index));
        OnPropertyChanged(nameof(Current));
    }

    /// <summary>
    /// Matching happens after lowercasing, and null or unknown kinds fall back to "novidade".
    /// </summary>
    private static string Kind(string? kind) => kind?.ToLowerInvariant() switch { "ideia" => "ideia", "dica" => "dica", _ => "novidade" };
    private static string KindLabel(string kind) => kind switch { "ideia" => "IDEIA DE ANÚNCIO", "dica" => "DICA", _ => "NOVIDADE" };
    private static string Glyph(string kind) => kind switch { "ideia" => "\uE82F", "dica" => "\uE946", _ => "\uE789" };
    /// <summary>
    /// Mailto links are checked first, then Instagram addresses, and anything else gets the default
    /// glyph.
    /// </summary>
    private static string LinkGlyph(string url)
        => url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ? "\uE715"
        : url.Contains("instagram.com", StringComparison.OrdinalIgnoreCase) ? "\uE722" : "\uE774";

    private void LoadSeen()
    {
        if (_seenPath is null || !File.Exists(_seenPath)) return;
        // A null result or a read or parse failure leaves an empty map, so every current item
        // looks new again.
        try { _seen = JsonSerializer.Deserialize<Dictionary<string, DateTimeOffset>>(File.ReadAllText(_seenPath)) ?? []; }
        catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException) { _seen = []; }
    }

    private void SaveSeen()
    {
        if (_seenPath is null) return;
        try
        {
            // Only ids still present in the source are written, so entries for removed items drop
            // out of the file.
            var current = _source.Current.Items.Select(item => item.Id).ToHashSet();
            Directory.CreateDirectory(Path.GetDirectoryName(_seenPath)!);
            File.WriteAllText(_seenPath, JsonSerializer.Serialize(_seen.Where(pair => current.Contains(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value)));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
