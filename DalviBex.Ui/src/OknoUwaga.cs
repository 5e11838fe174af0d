/*
 * Builds a feedback dialog that collects a description, an optional reply address, a diagnostics
 * choice and up to three attachments, then posts them as one multipart form. Typing in the
 * description unlocks the Send button, and both attachment buttons route through Dolacz, which
 * enforces the count, type, duplicate and total-size rules before OdswiezWykazZalacznikow rebuilds
 * the visible list. TrescZgloszenia assembles the message body used by both the preview and the
 * send path. Image thumbnails are cached by path and disposed when their attachment is removed or
 * the window closes. When a send fails, the dialog re-enables sending and adds a button that
 * copies the exact body to the clipboard.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DalviBex.Rdzen;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace DalviBex.Ui;

/// <summary>Okienko zgłoszenia uwagi: treść, nadawca i załącznik. Wysyła POSTem na
/// adres podany w Konfiguracja/Uslugi/uwagi.txt.</summary>
public sealed class OknoUwaga : Window
{
    private readonly TextBox _tresc, _poczta;
    private readonly CheckBox _zDiagnostyka;
    private readonly TextBlock _stan;
    private readonly Button _wyslij;
    /// <summary>
    /// Created on the first failed send and reused afterwards; the matching handler is kept in
    /// _kopiujUchwyt so it can be detached before a new one is attached.
    /// </summary>
    private Button? _kopiuj;
    private EventHandler<RoutedEventArgs>? _kopiujUchwyt;

    // Najwyżej kilka załączników i określony łączny rozmiar — zgłoszenie
    // nie może rozrosnąć się w nieskończoność.
    private const int MaxPlikow = 3;
    private const int MaxRazemMb = 6;
    /// <summary>
    /// Order matters: the index of each entry becomes its form field name (zal0, zal1, zal2) in
    /// Wyslij. Paths are unique, compared case-insensitively.
    /// </summary>
    private readonly List<(string Sciezka, string Nazwa)> _zalaczniki = new();
    private readonly StackPanel _wykazZalacznikow;
    // Miniatury dołączonych obrazów — dekodowane raz i sprzątane razem z oknem.
    private readonly Dictionary<string, Avalonia.Media.Imaging.Bitmap> _miniatury = new();

    /// <summary>
    /// Lays the controls out top to bottom in one StackPanel; Wyslij later casts Content back to
    /// that StackPanel to append the copy button.
    /// </summary>
    public OknoUwaga()
    {
        Title = "Zgłoś uwagę";
        Width = 620;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Margin = new Thickness(22), Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = "Zgłoś uwagę", FontSize = 20, FontWeight = FontWeight.Bold, Foreground = Niebieski });
        panel.Children.Add(new TextBlock
        {
            Text = "Napisz, co nie działa albo czego brakuje. Każde zgłoszenie czytamy; " +
                   "odpowiadamy, gdy zostawisz adres poczty.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Szary,
        });

        _tresc = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 170,
            Watermark = "Co się stało, czego oczekiwałeś i co zrobiłeś przed tym.",
            Margin = new Thickness(0, 6, 0, 0),
        };
        // Every edit re-checks the minimum length, so Send unlocks and re-locks as the user types.
        _tresc.TextChanged += (_, _) => OdswiezPrzycisk();
        panel.Children.Add(_tresc);

        var pocztaWiersz = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        pocztaWiersz.Children.Add(new TextBlock { Text = "Adres poczty (nieobowiązkowy):", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0), Foreground = Szary });
        _poczta = new TextBox { Watermark = "aby można było odpowiedzieć" };
        Grid.SetColumn(_poczta, 1);
        pocztaWiersz.Children.Add(_poczta);
        panel.Children.Add(pocztaWiersz);

        _zDiagnostyka = new CheckBox
        {
            Content = "Dołącz dane diagnostyczne (wersja programu, system, ostatnie wpisy dziennika)",
            IsChecked = true,
        };
        panel.Children.Add(_zDiagnostyka);

        var zalaczniki = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var dolacz = new Button { Content = "Dołącz plik…" };
        var dolaczZrzut = new Button { Content = "Dołącz zrzut okna programu" };
        dolacz.Click += async (_, _) => await WybierzPliki();
        dolaczZrzut.Click += (_, _) => DodajZrzut();
        zalaczniki.Children.Add(dolacz);
        zalaczniki.Children.Add(dolaczZrzut);
        panel.Children.Add(zalaczniki);
        _wykazZalacznikow = new StackPanel { Spacing = 2 };
        panel.Children.Add(_wykazZalacznikow);
        panel.Children.Add(new TextBlock
        {
            Text = $"Obrazy, PDF-y i pliki tekstowe — najwyżej {MaxPlikow}, razem do {MaxRazemMb} MB. " +
                   "Załączniki idą tak, jak są: zrzut ekranu z otwartą pracą pokazuje dane Twojego klienta.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = Szary,
        });

        var pokaz = new TextBlock
        {
            Text = "Pokaż, co zostanie wysłane",
            Foreground = Niebieski,
            TextDecorations = TextDecorations.Underline,
            Cursor = new Cursor(StandardCursorType.Hand),
            FontSize = 13,
        };
        // The preview text is built at click time, so it reflects the current text, checkbox and
        // attachments.
        pokaz.PointerReleased += async (_, _) =>
            await new OknoPotwierdzenie("Co zostanie wysłane", PodgladPrzesylki(), "Rozumiem").Pokaz(this);
        panel.Children.Add(pokaz);

        panel.Children.Add(new TextBlock
        {
            Text = "Dziennik zawiera przebieg czynności w programie — nie ma w nim Twoich danych z opracowania. " +
                   "Adresu poczty używamy wyłącznie do odpowiedzi na to zgłoszenie.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = Szary,
        });

        _stan = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Szary };
        panel.Children.Add(_stan);

        // Starts disabled; IsDefault lets Enter trigger it only once the length rule has enabled
        // it.
        _wyslij = new Button { Content = "Wyślij", MinWidth = 110, IsDefault = true, IsEnabled = false };
        var anuluj = new Button { Content = "Anuluj", MinWidth = 110, IsCancel = true };
        _wyslij.Click += async (_, _) => await Wyslij();
        anuluj.Click += (_, _) => Close();

        // Sprzątanie miniatur razem z oknem.
        Closed += (_, _) =>
        {
            foreach (var bmp in _miniatury.Values)
                bmp.Dispose();
            _miniatury.Clear();
        };

        var przyciski = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10, Margin = new Thickness(0, 8, 0, 0) };
        przyciski.Children.Add(_wyslij);
        przyciski.Children.Add(anuluj);
        panel.Children.Add(przyciski);

        Content = panel;
    }

    /// <summary>
    /// Counts trimmed characters and treats null as 0; for example "  za mało  " trims to 7
    /// characters and keeps Send disabled.
    /// </summary>
    private void OdswiezPrzycisk() => _wyslij.IsEnabled = (_tresc.Text?.Trim().Length ?? 0) >= 10;

    /// <summary>
    /// Picked files with no local path are skipped silently. Dolacz runs once per file, so after
    /// the third accepted file the rest are rejected one by one and the last rejection message
    /// stays on screen; the list is redrawn once at the end.
    /// </summary>
    private async Task WybierzPliki()
    {
        var wybrane = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Dołącz do zgłoszenia",
            AllowMultiple = true,
            FileTypeFilter = new[] { new FilePickerFileType("Obrazy, PDF, pliki tekstowe")
                { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.pdf", "*.txt", "*.log", "*.csv" } } },
        });
        foreach (var p in wybrane)
        {
            var sciezka = p.TryGetLocalPath();
            if (!string.IsNullOrEmpty(sciezka))
                Dolacz(sciezka, Path.GetFileName(sciezka));
        }
        OdswiezWykazZalacznikow();
    }

    /// <summary>Zrzut aktualnego okna programu jako załącznik — to, co widzi osoba zgłaszająca
    /// problem, najczęściej tłumaczy go lepiej niż najdokładniejszy opis.</summary>
    private void DodajZrzut()
    {
        try
        {
            // Without an owner window there is nothing to capture, so the user gets a message
            // instead of an empty image.
            if (Owner is not Window okno)
            {
                _stan.Text = "Nie ma czego zrzucić — brak okna programu.";
                return;
            }
            // Size comes from the owner's bounds truncated to whole pixels, with a minimum of 1 so
            // a collapsed window still yields a valid bitmap; at 96 DPI one layout unit maps to
            // one pixel.
            using var obraz = new Avalonia.Media.Imaging.RenderTargetBitmap(
                new PixelSize(Math.Max(1, (int)okno.Bounds.Width), Math.Max(1, (int)okno.Bounds.Height)),
                new Avalonia.Vector(96, 96));
            obraz.Render(okno);
            // The millisecond timestamp gives each capture a distinct path, so two quick captures
            // are not treated as duplicates by Dolacz.
            var sciezka = Path.Combine(Path.GetTempPath(), $"dalvibex-zrzut-{DateTime.Now:yyyyMMdd-HHmmss-fff}.png");
            using (var plik = File.Create(sciezka))
                obraz.Save(plik);
            // The capture goes through the same count, type and size checks as a picked file.
            Dolacz(sciezka, Path.GetFileName(sciezka));
            OdswiezWykazZalacznikow();
        }
        catch (Exception ex)
        {
            Diagnostyka.Loguj(ex, "Zrzut okna do zgłoszenia");
            _stan.Text = "Nie udało się zrobić zrzutu — dołącz plik z dysku.";
        }
    }

    /// <summary>
    /// Mirrors the picker's filter patterns; checking here also covers screenshots and any file the
    /// picker let through.
    /// </summary>
    private static readonly string[] Dozwolone = { ".png", ".jpg", ".jpeg", ".pdf", ".txt", ".log", ".csv" };

    /// <summary>
    /// Checks run in a fixed order (count, extension, duplicate, total size); each rejection writes
    /// its reason to _stan and returns, and a successful add clears the message.
    /// </summary>
    private void Dolacz(string sciezka, string nazwa)
    {
        if (_zalaczniki.Count >= MaxPlikow)
        {
            _stan.Text = $"Najwyżej {MaxPlikow} załączniki.";
            return;
        }
        if (!Dozwolone.Contains(Path.GetExtension(sciezka).ToLowerInvariant()))
        {
            _stan.Text = "Taki rodzaj pliku nie przejdzie — obrazy, PDF albo plik tekstowy.";
            return;
        }
        if (_zalaczniki.Any(z => string.Equals(z.Sciezka, sciezka, StringComparison.OrdinalIgnoreCase)))
            return;                               // drugi raz to samo — bez komunikatu
        long razem = 0;
        try
        {
            // The total is recomputed from the files on disk each time. Example: attachments of 2
            // MB and 3 MB plus a new 1.5 MB file give 6.5 MB, which exceeds the 6 MB limit of
            // 6,291,456 bytes.
            razem = new FileInfo(sciezka).Length + _zalaczniki.Sum(z => new FileInfo(z.Sciezka).Length);
        }
        catch
        {
            _stan.Text = "Nie da się odczytać tego pliku.";
            return;
        }
        // The 1024L literals keep the limit calculation in long arithmetic.
        if (razem > MaxRazemMb * 1024L * 1024L)
        {
            _stan.Text = $"Załączniki razem mogą mieć do {MaxRazemMb} MB.";
            return;
        }
        _zalaczniki.Add((sciezka, nazwa));
        _stan.Text = "";
    }

    /// <summary>
    /// Rebuilds the whole list from scratch; thumbnails whose path is no longer attached are
    /// disposed first, so the cache only holds live attachments.
    /// </summary>
    private void OdswiezWykazZalacznikow()
    {
        _wykazZalacznikow.Children.Clear();
        // Miniatury usuniętych załączników idą do sprzątnięcia.
        foreach (var sciezka in _miniatury.Keys.Where(k => _zalaczniki.All(z => z.Sciezka != k)).ToList())
        {
            _miniatury[sciezka].Dispose();
            _miniatury.Remove(sciezka);
        }
        foreach (var zalacznik in _zalaczniki.ToList())
        {
            long kB = 0;
            // An unreadable file leaves kB at 0, and files under 1024 bytes also give 0 (800 /
            // 1024 = 0); either way the label shows just the name.
            try { kB = new FileInfo(zalacznik.Sciezka).Length / 1024; } catch { }
            var wiersz = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            // Miniatura dla dołączonych obrazów.
            if (Miniatura(zalacznik.Sciezka) is { } miniatura)
            {
                var ramka = new Border
                {
                    Width = 128,
                    Height = 80,
                    Background = new SolidColorBrush(Color.FromRgb(0xF3, 0xF6, 0xF9)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0xC8, 0xD4, 0xE0)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    ClipToBounds = true,
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Child = new Avalonia.Controls.Image { Source = miniatura, Stretch = Avalonia.Media.Stretch.Uniform },
                };
                ToolTip.SetTip(ramka, "Kliknij, żeby obejrzeć w pełnej wielkości");
                ramka.PointerReleased += (_, _) => PokazObraz(zalacznik.Sciezka, zalacznik.Nazwa);
                wiersz.Children.Add(ramka);
            }
            var tekst = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
            tekst.Children.Add(new TextBlock { Text = kB > 0 ? $"{zalacznik.Nazwa}  ({kB} kB)" : zalacznik.Nazwa, FontSize = 13 });
            var usun = new Button { Content = "usuń", FontSize = 12, Padding = new Thickness(6, 1), HorizontalAlignment = HorizontalAlignment.Left };
            // Removes by tuple value, which matches exactly one entry because duplicate paths are
            // rejected; the rebuild then disposes that entry's thumbnail.
            usun.Click += (_, _) => { _zalaczniki.Remove(zalacznik); OdswiezWykazZalacznikow(); };
            tekst.Children.Add(usun);
            wiersz.Children.Add(tekst);
            _wykazZalacznikow.Children.Add(wiersz);
        }
    }

    /// <summary>
    /// Decides by extension alone, so PDF and text attachments get no thumbnail.
    /// </summary>
    private static bool JestObrazem(string sciezka)
    {
        var ext = Path.GetExtension(sciezka).ToLowerInvariant();
        return ext is ".png" or ".jpg" or ".jpeg";
    }

    /// <summary>Miniaturę buforuje: obraz dekoduje się raz i sprzątany jest razem z oknem.</summary>
    private Avalonia.Media.Imaging.Bitmap? Miniatura(string sciezka)
    {
        // A failed decode is logged and not cached, so it is retried on the next list refresh.
        if (!JestObrazem(sciezka))
            return null;
        if (_miniatury.TryGetValue(sciezka, out var bufor))
            return bufor;
        try
        {
            // The file is read fully into memory first, so it is not held open, and decoding to a
            // width of 256 keeps the cached bitmap small.
            using var strumien = new MemoryStream(File.ReadAllBytes(sciezka));
            var bmp = Avalonia.Media.Imaging.Bitmap.DecodeToWidth(strumien, 256,
                Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
            _miniatury[sciezka] = bmp;
            return bmp;
        }
        catch (Exception ex)
        {
            Dziennik.Zapisz($"Miniatura załącznika {Path.GetFileName(sciezka)}: {ex.Message}");
            return null;                      // źle zdekodowany obraz zostaje jako nazwa pliku
        }
    }

    /// <summary>
    /// Decodes the full image every time instead of using the thumbnail; the bitmap belongs to the
    /// preview window and is disposed when that window closes.
    /// </summary>
    private void PokazObraz(string sciezka, string nazwa)
    {
        try
        {
            var obraz = new Avalonia.Media.Imaging.Bitmap(new MemoryStream(File.ReadAllBytes(sciezka)));
            // Window size is the image plus 24 of padding, capped at 1200 by 800. Example: a
            // 3000×2000 image opens at 1200×800 and is scaled down; a 400×300 image opens at
            // 424×324 at natural size because of DownOnly.
            var okno = new Window
            {
                Title = nazwa + " — podgląd załącznika",
                Width = Math.Min(obraz.Size.Width + 24, 1200),
                Height = Math.Min(obraz.Size.Height + 24, 800),
                CanResize = true,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            okno.Content = new Border
            {
                Padding = new Thickness(12),
                Background = new SolidColorBrush(Color.FromRgb(0xF3, 0xF6, 0xF9)),
                Child = new Avalonia.Controls.Image
                {
                    Source = obraz,
                    Stretch = Avalonia.Media.Stretch.Uniform,
                    StretchDirection = Avalonia.Media.StretchDirection.DownOnly,
                },
            };
            okno.Closed += (_, _) => obraz.Dispose();
            okno.Show(this);
        }
        catch (Exception ex)
        {
            Dziennik.Zapisz($"Podgląd załącznika {nazwa}: {ex.Message}");
            _stan.Text = "Nie udało się otworzyć podglądu tego pliku.";
        }
    }

    /// <summary>
    /// Produces the trimmed description, then an optional address line, then optional diagnostics
    /// after a "---" separator; the same text goes to the preview, the "tresc" field and the
    /// clipboard.
    /// </summary>
    private string TrescZgloszenia()
    {
        var sb = new StringBuilder();
        sb.AppendLine(_tresc.Text?.Trim());
        if (!string.IsNullOrEmpty(_poczta.Text))
            sb.AppendLine("\nAdres poczty: " + _poczta.Text!.Trim());
        if (_zDiagnostyka.IsChecked == true)
            sb.AppendLine("\n---\n" + DaneDiagnostyczne());
        return sb.ToString();
    }

    /// <summary>Podgląd tego, co pójdzie na serwer — treść zgłoszenia i wykaz załączników.</summary>
    private string PodgladPrzesylki()
    {
        var sb = new StringBuilder();
        // Uses TrescZgloszenia rather than rebuilding the text, so the preview shows the same
        // body, diagnostics included, that a send at that moment would post.
        sb.AppendLine(string.IsNullOrWhiteSpace(_tresc.Text)
            ? "(treść zgłoszenia jest jeszcze pusta)"
            : TrescZgloszenia().TrimEnd());
        sb.AppendLine();
        if (_zalaczniki.Count == 0)
            sb.AppendLine("Załączniki: brak");
        else
        {
            sb.AppendLine($"Załączniki ({_zalaczniki.Count}) — obrazy widać na miniaturach w oknie zgłoszenia:");
            foreach (var (sciezka, nazwa) in _zalaczniki)
            {
                long kB = 0;
                try { kB = new FileInfo(sciezka).Length / 1024; } catch { }
                sb.AppendLine($"  • {nazwa}  ({kB} kB)");
            }
        }
        if (_zDiagnostyka.IsChecked != true)
            sb.AppendLine("\nDane diagnostyczne: nie zostaną dołączone.");
        return sb.ToString();
    }

    /// <summary>
    /// Gathered on every call, so each preview or send reads fresh log entries; the number 60 is
    /// passed straight to Dziennik.Ostatnie.
    /// </summary>
    private static string DaneDiagnostyczne()
    {
        var sb = new StringBuilder();
        var wersja = OknoOProgramie.NumerWydania();
        sb.Append($"DalviBex {wersja}\n");
        sb.Append($"System: {RuntimeInformation.OSDescription} " +
                  $"({RuntimeInformation.OSArchitecture})\n");
        sb.Append($"Użytkownik: {Rejestracja.Opis}\n\n");
        sb.Append("Ostatnie wpisy dziennika:\n");
        sb.Append(Dziennik.Ostatnie(60));
        return sb.ToString();
    }

    /// <summary>Wysyła wieloczęściowym formularzem: pola "tresc", "poczta", "wersja"
    /// oraz pliki "zal0".."zal2".</summary>
    private async Task Wyslij()
    {
        // Disables Send for the duration of the request so a second click cannot post twice. The
        // body is built once here so the clipboard fallback holds exactly the text that was
        // attempted.
        _wyslij.IsEnabled = false;
        _stan.Text = "Wysyłanie…";
        var trescZgloszenia = TrescZgloszenia();
        try
        {
            // A new client per attempt with a 30-second timeout; a timeout surfaces as an
            // exception whose message goes to the status line.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            var wersja = OknoOProgramie.NumerWydania();
            http.DefaultRequestHeaders.UserAgent.ParseAdd($"DalviBex/{wersja}");
            using var content = new MultipartFormDataContent();
            // "tresc" carries the whole assembled body, including address and diagnostics;
            // "poczta" repeats the trimmed address as a separate field.
            content.Add(new StringContent(trescZgloszenia, Encoding.UTF8), "tresc");
            content.Add(new StringContent(_poczta.Text?.Trim() ?? "", Encoding.UTF8), "poczta");
            content.Add(new StringContent(wersja, Encoding.UTF8), "wersja");
            // Each attachment is opened here as a stream owned by the multipart content; a file
            // deleted since it was attached makes OpenRead throw, which lands in the catch below.
            for (var i = 0; i < _zalaczniki.Count; i++)
                content.Add(new StreamContent(File.OpenRead(_zalaczniki[i].Sciezka)),
                    $"zal{i}", _zalaczniki[i].Nazwa);
            var odp = await http.PostAsync(AdresZgloszen(), content);
            // A non-success status throws HttpRequestException carrying the StatusCode that the
            // catch inspects.
            odp.EnsureSuccessStatusCode();
            Dziennik.Zapisz("Wysłano uwagę do autora programu.");
            _stan.Text = "";
            await new OknoPotwierdzenie("Dziękujemy",
                "Zgłoszenie zostało wysłane. Jeżeli zostawiłeś adres poczty, odpiszemy.",
                "Zamknij").Pokaz(this);
            // The dialog closes only after the user dismisses the confirmation.
            Close();
        }
        catch (Exception ex)
        {
            Diagnostyka.Loguj(ex, "Wysyłanie uwagi");
            // Only 404 and 413 get tailored wording; any other failure, including timeouts and
            // file errors, shows the raw exception message.
            var powod = ex is HttpRequestException { StatusCode: HttpStatusCode.NotFound }
                ? "usługa zgłoszeń chwilowo niedostępna"
                : ex is HttpRequestException { StatusCode: HttpStatusCode.RequestEntityTooLarge }
                    ? "załączniki są za duże dla serwera — usuń jeden i spróbuj ponownie"
                    : ex.Message;
            _stan.Text = "Nie udało się wysłać: " + powod +
                         "\nTreść możesz skopiować przyciskiem poniżej i przesłać pocztą na uwagi@zgloszenia.example.";
            _wyslij.IsEnabled = true;
            // With no clipboard available, the user only gets the error text and no copy button.
            if (Clipboard is { } schowek)
            {
                // The button is created once and added to the panel only if absent, so repeated
                // failures do not stack buttons.
                _kopiuj ??= new Button { Content = "Kopiuj treść do schowka", Margin = new Thickness(0, 6, 0, 0) };
                if (!((StackPanel)Content!).Children.Contains(_kopiuj))
                    ((StackPanel)Content!).Children.Add(_kopiuj);
                var doSchowka = trescZgloszenia;               // zachowane co do znaku, nie szczątki
                // Detaching the previous handler before attaching the new one means one click
                // copies once, and always the body of the latest attempt.
                _kopiuj.Click -= _kopiujUchwyt;
                _kopiujUchwyt = async (_, _) =>
                {
                    // Clipboard errors are swallowed, so a failed copy leaves the status text
                    // unchanged.
                    try { await schowek.SetTextAsync(doSchowka); } catch { }
                };
                _kopiuj.Click += _kopiujUchwyt;
            }
        }
    }

    /// <summary>
    /// Reads a text file under the application directory and returns the first trimmed line
    /// starting with "http" (case-insensitive). A missing file, no matching line or a read error
    /// falls back to the built-in address; read errors are logged.
    /// </summary>
    private static string AdresZgloszen()
    {
        var plik = Path.Combine(AppContext.BaseDirectory, "Konfiguracja", "Uslugi", "uwagi.txt");
        try
        {
            if (File.Exists(plik))
            {
                foreach (var linia in File.ReadAllLines(plik))
                {
                    var t = linia.Trim();
                    if (t.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        return t;
                }
            }
        }
        catch (Exception ex)
        {
            Dziennik.Zapisz("Adres zgłoszeń: " + ex.Message);
        }
        return "https://zgloszenia.example/uwaga.php";
    }

    /// <summary>
    /// Shared static brushes used for headings, links and secondary text across all instances of
    /// the dialog.
    /// </summary>
    private static readonly IBrush Niebieski = new SolidColorBrush(Color.FromRgb(0, 116, 224));
    private static readonly IBrush Szary = new SolidColorBrush(Color.FromRgb(110, 110, 110));
}
