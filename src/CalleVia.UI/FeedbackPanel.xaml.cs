/*
 * Lets a signed-in user write either an error report or an idea, attach photos, and send it. The
 * text goes out together with program details and, if chosen, the tail of the recent log. The same
 * panel lists the user's earlier reports. Photos come from files, drag and drop, the clipboard or
 * a screen capture, and each passes through FeedbackImages: it is rotated by its EXIF tag, scaled
 * down, converted to 24-bit colour and encoded under the byte limit. The `_busy` flag, the session
 * state and the photo count are read by Render to decide which buttons are enabled. History loads
 * on first show and again after an account session change.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CalleVia.Accounts;
using CalleVia.Data;
using Microsoft.Win32;

namespace CalleVia.UI;

public partial class FeedbackPanel : UserControl
{
    /// <summary>
    /// Fixes the culture used for the date formats, so the text does not depend on the machine's
    /// regional settings.
    /// </summary>
    private static readonly CultureInfo Brazil = CultureInfo.GetCultureInfo("pt-BR");
    private readonly ObservableCollection<FeedbackPhotoItem> _photos = [];
    /// <summary>
    /// `_busy` is set while sending or capturing, and blocks sends, photo additions and history
    /// fetches. `_loaded` makes the history load once per session change rather than on every show.
    /// </summary>
    private bool _busy, _loaded;
    /// <summary>
    /// Only ever incremented, so names stay unique even after removals: after adding two photos and
    /// removing foto-1, the next one is foto-3.
    /// </summary>
    private int _photoNumber;

    public FeedbackPanel()
    {
        InitializeComponent();
        PhotoList.ItemsSource = _photos;
        // Re-rendering on every add or remove is what disables the add buttons once the photo
        // limit is reached.
        _photos.CollectionChanged += (_, _) => Render();
        AllowDrop = true;
        Drop += Panel_Drop;
        PreviewKeyDown += Panel_PreviewKeyDown;
        // `_loaded` is set before the await, so another visibility flip during the fetch does not
        // start a second load.
        IsVisibleChanged += async (_, _) => { if (IsVisible && !_loaded) { _loaded = true; await RefreshAsync(); } };
        // The work is marshalled onto the UI thread, where the controls can be touched. Clearing
        // `_loaded` forces a reload the next time the panel becomes visible.
        AccountSession.Changed += (_, _) => Dispatcher.InvokeAsync(() =>
        {
            _loaded = false;
            if (IsVisible) _ = RefreshAsync(); else Render();
        });
        // Fills the label, hint, log checkbox and character counter once; the handlers ignore
        // their arguments, so null is fine.
        UpdateKind();
        FeedbackText_Changed(this, null);
        Render();
    }

    private bool IsError => ErrorOption.IsChecked == true;

    private void Kind_Changed(object sender, RoutedEventArgs e)
    {
        // This handler can fire while InitializeComponent is still building the controls, before
        // TextLabel exists.
        if (TextLabel is null) return;
        UpdateKind();
    }

    private void UpdateKind()
    {
        TextLabel.Text = IsError ? "O QUE ACONTECEU?" : "QUAL É A SUA IDEIA?";
        TextHint.Text = IsError
            ? "O que você estava fazendo, o que esperava e o que aconteceu. Se apareceu uma mensagem, copie ou mande um print."
            : "O que o CalleVia poderia fazer, ou fazer melhor, para a sua academia.";
        // Switching kind overwrites the user's log choice: errors default to including the log,
        // ideas to leaving it out.
        IncludeLog.IsChecked = IsError;
    }

    /// <summary>
    /// Counts the raw text, including spaces that Send later trims away.
    /// </summary>
    private void FeedbackText_Changed(object sender, TextChangedEventArgs e) =>
        TextCounter.Text = $"{FeedbackText.Text.Length}/{FeedbackRules.MaximumTextCharacters}";

    /// <summary>
    /// Renders first so the signed-out or history card matches the session even when the fetch is
    /// skipped. Rendering again afterwards picks up any session change made during the await.
    /// </summary>
    public async Task RefreshAsync()
    {
        Render();
        if (_busy || !AccountSession.Client.IsSignedIn) return;
        try
        {
            // Account errors show the server's message, connection failures and timeouts get an
            // offline hint, and anything else gets a generic message.
            ShowHistory(await AccountSession.Client.GetFeedbackAsync());
            HistoryStatus.Text = "";
        }
        catch (AccountRequestException exception) { HistoryStatus.Text = exception.Message; }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        { HistoryStatus.Text = "Sem conexão. A lista aparece quando a internet voltar."; }
        catch (Exception) { HistoryStatus.Text = "Não foi possível carregar seus envios agora."; }
        Render();
    }

    private void Render()
    {
        var signedIn = AccountSession.Client.IsSignedIn;
        SignedOutCard.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        HistoryCard.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        SendButton.IsEnabled = signedIn && !_busy;
        // Adding stays possible only while below MaximumPhotos and nothing else is running.
        var space = _photos.Count < FeedbackRules.MaximumPhotos && !_busy;
        AddPhotosButton.IsEnabled = ScreenButton.IsEnabled = PasteButton.IsEnabled = space;
    }

    private void ShowHistory(IReadOnlyList<FeedbackInfo> reports)
    {
        HistoryList.ItemsSource = reports.Select(Describe).ToList();
        HistoryEmpty.Visibility = reports.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Turns a report into a display row. Unrecognised statuses show as "Enviado". The brush is
    /// looked up by resource key, and falls back to transparent without an Application or a
    /// matching resource. The photo suffix is empty for 0, " · 1 foto" for 1 and " · 3 fotos" for
    /// 3.
    /// </summary>
    public static FeedbackRow Describe(FeedbackInfo report)
    {
        var (status, key) = report.Status switch
        {
            "seen" => ("Visto pela CalleVia", "AccentSoftBrush"),
            "answered" => ("Respondido", "CalleViaLimeBrush"),
            "resolved" => ("Resolvido", "CalleViaLimeBrush"),
            _ => ("Enviado", "RaisedBrush")
        };
        var brush = Application.Current?.TryFindResource(key) as Brush ?? Brushes.Transparent;
        var photos = report.PhotoCount switch { 0 => "", 1 => " · 1 foto", _ => $" · {report.PhotoCount} fotos" };
        // The reply section is flagged visible only when Reply has non-whitespace text. Its header
        // gets " · " and the reply time only when RepliedAt has a value.
        return new(report.Kind == FeedbackRules.KindError ? "Algo deu errado" : "Ideia", status, brush,
            $"#{report.ReportId} · {Local(report.CreatedAt)}{photos}", report.Text,
            !string.IsNullOrWhiteSpace(report.Reply), "Resposta da CalleVia" + (report.RepliedAt is { } replied ? " · " + Local(replied) : ""),
            report.Reply ?? "");
    }

    /// <summary>
    /// Converts to the computer's time zone before formatting, as in "dd/MM/yyyy às HH:mm".
    /// </summary>
    private static string Local(DateTimeOffset value) =>
        value.ToLocalTime().ToString("dd/MM/yyyy 'às' HH:mm", Brazil);

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        // Trimming makes whitespace-only text count as empty, and the trimmed text is what gets
        // sent.
        var message = FeedbackText.Text.Trim();
        if (message.Length == 0)
        {
            StatusText.Text = IsError ? "Conte o que aconteceu antes de enviar." : "Escreva a sua ideia antes de enviar.";
            FeedbackText.Focus();
            return;
        }
        // Set before any await, so a second click or a new photo cannot slip in while the draft is
        // being built and sent.
        _busy = true;
        Render();
        StatusText.Text = _photos.Count > 0 ? "Enviando o texto e as fotos…" : "Enviando…";
        try
        {
            // The log is read on the thread pool so file I/O does not block the UI. It is null
            // when the checkbox is off or the log could not be read.
            var draft = new FeedbackDraft(IsError ? FeedbackRules.KindError : FeedbackRules.KindIdea, message, ProgramDetails(),
                IncludeLog.IsChecked == true ? await Task.Run(ReadRecentLog) : null,
                _photos.Select(photo => new FeedbackPhoto(photo.FileName, photo.Content)).ToList());
            var created = await AccountSession.Client.SendFeedbackAsync(draft);
            // Text and photos are cleared only after the server accepted the report. On any
            // failure they stay, so the user can retry.
            FeedbackText.Clear();
            _photos.Clear();
            StatusText.Text = "Enviado! Número #" + created.ReportId + ". A resposta aparece aqui em Meus envios e no seu e-mail.";
            // Cleared before RefreshAsync because that method returns early while `_busy` is true.
            _busy = false;
            await RefreshAsync();
        }
        catch (AccountRequestException exception) { StatusText.Text = exception.Message; }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        { StatusText.Text = "Sem conexão. Nada foi perdido: o texto e as fotos continuam aqui; tente quando a internet voltar."; }
        catch (Exception) { StatusText.Text = "Não foi possível enviar agora. Tente de novo em instantes ou escreva para contato@empresa.example."; }
        finally { _busy = false; Render(); }
    }

    private static string ProgramDetails()
    {
        // Keeps major.minor.build, with "desconhecida" when the assembly has no version.
        var version = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "desconhecida";
        var details = new StringBuilder()
            .AppendLine($"CalleVia {version}")
            .AppendLine($"Windows {Environment.OSVersion.Version} · {(Environment.Is64BitOperatingSystem ? "64" : "32")} bits")
            .AppendLine($"Tela {SystemParameters.PrimaryScreenWidth:0}x{SystemParameters.PrimaryScreenHeight:0}")
            .AppendLine($"Hora no computador: {DateTimeOffset.Now.ToString("dd/MM/yyyy HH:mm zzz", Brazil)}");
        var profile = AccountSession.Client.Profile;
        if (profile is not null) details.AppendLine($"Licença: {profile.LicenseStatus}");
        if (AccountSession.Client.IsOffline) details.AppendLine("Conta em modo sem internet");
        // TrimEnd drops the newline left by the last AppendLine.
        return details.ToString().TrimEnd();
    }

    /// <summary>Últimos dois dias de log, como texto com um limite final de caracteres.</summary>
    public static string? ReadRecentLog()
    {
        try
        {
            var folder = Path.Combine(CalleViaDataPaths.ApplicationDirectory, "Logs");
            if (!Directory.Exists(folder)) return null;
            var text = new StringBuilder();
            // Names shaped like yyyy-MM-dd sort chronologically under ordinal order, so
            // TakeLast(2) picks the two newest days.
            foreach (var file in Directory.GetFiles(folder, "????-??-??.log").Order(StringComparer.Ordinal).TakeLast(2))
            {
                // Sharing read/write and delete lets the file be read while the logger still holds
                // it open.
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                text.AppendLine($"== {Path.GetFileName(file)}").Append(reader.ReadToEnd());
            }
            var all = text.ToString();
            // Keeps the end of the text when over the limit, so the newest entries survive and the
            // start, including the first file header, may be cut.
            return all.Length <= FeedbackRules.MaximumLogCharacters ? all : all[^FeedbackRules.MaximumLogCharacters..];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }

    private void AddPhotos_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Escolha as fotos",
            Filter = "Imagens|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.heic|Todos os arquivos|*.*",
            Multiselect = true
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true) AddFiles(dialog.FileNames);
    }

    /// <summary>
    /// Stops at the photo limit with a message and ignores the remaining paths, which also skips
    /// the failure list. Otherwise unreadable files are collected and named together, and full
    /// success clears the status.
    /// </summary>
    private void AddFiles(IEnumerable<string> paths)
    {
        var failed = new List<string>();
        foreach (var path in paths)
        {
            if (_photos.Count >= FeedbackRules.MaximumPhotos)
            {
                StatusText.Text = "Cabem até 4 fotos.";
                return;
            }
            try { Add(FeedbackImages.FromFile(path), Path.GetFileName(path)); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException
                or FileFormatException or ArgumentException or InvalidOperationException) { failed.Add(Path.GetFileName(path)); }
        }
        StatusText.Text = failed.Count == 0 ? "" : "Não deu para abrir: " + string.Join(", ", failed) + ". Use fotos em JPG ou PNG.";
    }

    /// <summary>
    /// Encoding runs before the counter and list change, so an encode failure adds nothing and uses
    /// up no number.
    /// </summary>
    private void Add(BitmapSource image, string description, bool screenshot = false)
    {
        var (content, extension) = FeedbackImages.Encode(image, screenshot);
        _photoNumber++;
        _photos.Add(new FeedbackPhotoItem(image, content, $"foto-{_photoNumber}{extension}", description));
    }

    private async void CaptureScreen_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is not { } window) return;
        // Captures the whole monitor that hosts the window, using its pixel bounds.
        var screen = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(window).Handle).Bounds;
        _busy = true;
        Render();
        try
        {
            BitmapSource? shot = null;
            // GDI copies the screen into a bitmap, which is round-tripped through PNG into a WPF
            // frame. OnLoad decodes immediately, so the stream can be disposed.
            var capture = () =>
            {
                using var bitmap = new System.Drawing.Bitmap(screen.Width, screen.Height);
                using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                    graphics.CopyFromScreen(screen.Left, screen.Top, 0, 0, screen.Size);
                using var png = new MemoryStream();
                bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                png.Position = 0;
                shot = BitmapFrame.Create(png, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            };
            // On MainWindow the capture runs through CaptureOnPreviousSectionAsync. The status
            // text below tells the user the print shows the screen they were on before opening
            // this panel.
            if (window is MainWindow main) await main.CaptureOnPreviousSectionAsync(capture);
            else capture();
            // Still null if the capture delegate was never run.
            if (shot is null) return;
            // The screenshot flag makes Encode try lossless PNG before falling back to JPEG.
            Add(FeedbackImages.Shrink(shot), "Print da tela", screenshot: true);
            StatusText.Text = "Print anexado: é a tela do CalleVia em que você estava antes de abrir o Reportar.";
        }
        catch (Exception exception) when (exception is Win32Exception or ExternalException or ArgumentException or InvalidOperationException)
        { StatusText.Text = "Não deu para tirar o print. Use Windows + Shift + S e depois Ctrl + V aqui."; }
        finally { _busy = false; Render(); }
    }

    private void Paste_Click(object sender, RoutedEventArgs e)
    {
        if (!PasteFromClipboard())
            StatusText.Text = "Não há imagem copiada. Use Windows + Shift + S para tirar um print e clique aqui de novo.";
    }

    /// <summary>
    /// Returns true when the clipboard held an image or a file list, even if the photo limit added
    /// nothing. Returns false when it held neither or the clipboard could not be read, so
    /// Paste_Click shows its hint.
    /// </summary>
    private bool PasteFromClipboard()
    {
        try
        {
            if (System.Windows.Clipboard.ContainsImage() && System.Windows.Clipboard.GetImage() is { } image)
            {
                if (_photos.Count >= FeedbackRules.MaximumPhotos)
                {
                    StatusText.Text = "Cabem até 4 fotos.";
                    return true;
                }
                Add(FeedbackImages.Shrink(image), "Imagem colada", screenshot: true);
                StatusText.Text = "Imagem colada.";
                return true;
            }
            if (System.Windows.Clipboard.ContainsFileDropList())
            {
                AddFiles(System.Windows.Clipboard.GetFileDropList().Cast<string>());
                return true;
            }
        }
        catch (Exception exception) when (exception is ExternalException or ArgumentException or InvalidOperationException) { }
        return false;
    }

    private void Panel_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // PreviewKeyDown sees Ctrl+V before the text box does. The key is marked handled only when
        // an image or files were pasted, so plain text still pastes into FeedbackText.
        if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && !_busy && _photos.Count < FeedbackRules.MaximumPhotos)
        {
            var clipboard = false;
            try { clipboard = System.Windows.Clipboard.ContainsImage() || System.Windows.Clipboard.ContainsFileDropList(); }
            catch (ExternalException) { }
            if (clipboard && PasteFromClipboard()) e.Handled = true;
        }
    }

    private void Panel_Drop(object sender, System.Windows.DragEventArgs e)
    {
        // Drops that carry no file list, or arrive while busy, are ignored.
        if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is string[] paths && !_busy) AddFiles(paths);
    }

    private void RemovePhoto_Click(object sender, RoutedEventArgs e)
    {
        // The remove button's DataContext is the photo item from the list template.
        if (sender is FrameworkElement { DataContext: FeedbackPhotoItem photo }) _photos.Remove(photo);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private void OpenAccount_Click(object sender, RoutedEventArgs e) =>
        (Window.GetWindow(this) as MainWindow)?.ShowAccount();

    private void Email_Click(object sender, RoutedEventArgs e)
    {
        // Opens the default mail handler through the shell. If none can start, the address is
        // shown in a dialog instead.
        try { Process.Start(new ProcessStartInfo("mailto:contato@empresa.example?subject=CalleVia%20-%20Reportar") { UseShellExecute = true }); }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        { CalleViaDialog.Tell(this, "Escreva para a CalleVia", "Nosso e-mail é contato@empresa.example.", "Entendi", DialogTone.Action, "\uE946"); }
    }
}

/// <summary>Limites do relatório e redução de fotos para enviar com uma mensagem pequena.</summary>
public static class FeedbackImages
{
    /// <summary>
    /// 40 MiB (41,943,040 bytes), checked from the file size before any decoding.
    /// </summary>
    private const long MaximumSourceBytes = 40L * 1024 * 1024;

    public static BitmapSource FromFile(string path)
    {
        if (new FileInfo(path).Length > MaximumSourceBytes) throw new ArgumentException("Arquivo grande demais.");
        using var stream = File.OpenRead(path);
        // OnLoad decodes everything before the stream is disposed at the end of the method.
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
        BitmapSource image = decoder.Frames[0];
        // EXIF orientation 3, 6 and 8 map to 180, 90 and 270 degree rotations. Every other value,
        // including mirrored ones, leaves the image as is.
        var angle = Orientation(decoder.Frames[0]) switch { 3 => 180, 6 => 90, 8 => 270, _ => 0 };
        if (angle != 0) image = new TransformedBitmap(image, new RotateTransform(angle));
        return Shrink(image);
    }

    private static ushort Orientation(BitmapFrame frame)
    {
        // A missing, non-numeric or unreadable tag counts as 1, the upright orientation.
        try { return frame.Metadata is BitmapMetadata metadata && metadata.GetQuery("System.Photo.Orientation") is ushort value ? value : (ushort)1; }
        catch (Exception exception) when (exception is NotSupportedException or InvalidOperationException or ArgumentException) { return 1; }
    }

    /// <summary>
    /// Scales uniformly so the longest side equals PhotoMaximumPixels; for example, a 4000×3000
    /// image gets the scale PhotoMaximumPixels/4000 on both axes. It then converts to Bgr24,
    /// dropping alpha, and freezes the result so it is immutable.
    /// </summary>
    public static BitmapSource Shrink(BitmapSource source)
    {
        var largest = Math.Max(source.PixelWidth, source.PixelHeight);
        if (largest > FeedbackRules.PhotoMaximumPixels)
        {
            var scale = (double)FeedbackRules.PhotoMaximumPixels / largest;
            source = new TransformedBitmap(source, new ScaleTransform(scale, scale));
        }
        var shrunk = new FormatConvertedBitmap(source, PixelFormats.Bgr24, null, 0);
        shrunk.Freeze();
        return shrunk;
    }

    /// <summary>
    /// Screenshots try PNG first and keep it if it fits MaximumPhotoBytes. Otherwise JPEG quality
    /// drops 85, 70, 55 until one fits, and if none does it throws, which the callers catch.
    /// </summary>
    public static (byte[] Content, string Extension) Encode(BitmapSource image, bool screenshot)
    {
        if (screenshot && Save(new PngBitmapEncoder(), image) is { } png && png.Length <= FeedbackRules.MaximumPhotoBytes)
            return (png, ".png");
        foreach (var quality in new[] { 85, 70, 55 })
        {
            var jpeg = Save(new JpegBitmapEncoder { QualityLevel = quality }, image);
            if (jpeg.Length <= FeedbackRules.MaximumPhotoBytes) return (jpeg, ".jpg");
        }
        throw new InvalidOperationException("Foto grande demais mesmo reduzida.");
    }

    private static byte[] Save(BitmapEncoder encoder, BitmapSource image)
    {
        // A fresh encoder is passed in on every call because a WPF encoder can be saved only once.
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
