/*
 * A modal dialog that collects the settings for exporting GML files: a target directory, whether
 * to write all bases or only changed ones, and whether to pack the output into one ZIP. The
 * constructor builds the layout and wires every input's change event to Odswiez. Odswiez checks
 * the path, rebuilds the per-base list, updates the ZIP note, and enables Save only when the path
 * is usable and at least one base would be written. Zatwierdz repeats those checks, creates the
 * directory, stores it in Katalog and closes with true, while Cancel and Escape close with false.
 * The caller reads Katalog, DoZapisu, Pominiete, DoZip and SciezkaZip after Pokaz returns true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

// Eksport plików GML: okno pyta o katalog docelowy i zakres baz do zapisu,
// opcjonalnie pakując pliki do jednego archiwum ZIP.
public sealed class OknoEksportuGml : Window
{
    /// <summary>
    /// One row per base. MaZmiany decides whether the base is dropped when "only changed" is
    /// chosen, and NazwaPliku is only shown next to it in the list.
    /// </summary>
    public sealed record PozycjaBazy(Baza Baza, bool MaZmiany, string NazwaPliku);

    private readonly TextBox _pole;
    private readonly TextBlock _stan;
    private readonly RadioButton _tylkoZmienione;
    private readonly RadioButton _wszystkie;
    private readonly StackPanel _listaBaz;
    private readonly CheckBox _doZip;
    private readonly TextBlock _opisZip;
    private readonly string _nazwaZip;
    private readonly Button  _zapisz;
    private readonly IReadOnlyList<PozycjaBazy> _bazy;

    public bool DoZip => _doZip.IsChecked == true;
    /// <summary>
    /// Katalog stays empty until Zatwierdz succeeds, so this path is meaningful only after the
    /// dialog has returned true.
    /// </summary>
    public string SciezkaZip => Path.Combine(Katalog, _nazwaZip);

    public string Katalog { get; private set; } = "";
    public bool PomijajBezZmian => _tylkoZmienione.IsChecked == true;

    // Jakie bazy idą do eksportu: wszystkie, albo — gdy zaznaczono — tylko te ze zmianami.
    public IReadOnlyList<Baza> DoZapisu =>
        [.. _bazy.Where(p => !PomijajBezZmian || p.MaZmiany).Select(p => p.Baza)];
    /// <summary>
    /// This is the complement of DoZapisu. With three bases, one of them changed, and "only
    /// changed" selected, DoZapisu holds one base and this holds two. With "all bases" selected, it
    /// is empty.
    /// </summary>
    public IReadOnlyList<Baza> Pominiete =>
        [.. _bazy.Where(p => PomijajBezZmian && !p.MaZmiany).Select(p => p.Baza)];

    /// <summary>
    /// pomijaj preselects the scope radio button, doZip presets the checkbox, and nazwaZip is the
    /// file name used both in SciezkaZip and in the ZIP note.
    /// </summary>
    public OknoEksportuGml(string katalogStart, bool pomijaj, bool doZip, string nazwaZip,
                           IReadOnlyList<PozycjaBazy> bazy)
    {
        _bazy = bazy;
        _nazwaZip = nazwaZip;
        Title         = "Eksport plików GML";
        Width         = 600;
        SizeToContent = SizeToContent.Height;
        CanResize     = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _pole = new TextBox
        {
            Text      = katalogStart,
            Watermark = "np. C:\\Prace\\G.6640.8004\\do_osrodka",
        };

        var wskaz = new Button
        {
            Content  = "…",
            MinWidth = 40,
            Margin   = new(6, 0, 0, 0),
        };
        ToolTip.SetTip(wskaz, "Wskaż katalog w oknie systemowym.");
        // The handler awaits the folder picker, so the dialog stays responsive while the system
        // window is open.
        wskaz.Click += async (_, _) => { await Wskaz(); };

        var wiersz = new Grid { ColumnDefinitions = new("Auto,*,Auto") };
        var naglowek = new TextBlock { Text = "Katalog:" };
        naglowek.VerticalAlignment = VerticalAlignment.Center; naglowek.Width = 72;
        wiersz.Children.Add(naglowek);
        Grid.SetColumn(_pole, 1); wiersz.Children.Add(_pole);
        Grid.SetColumn(wskaz, 2); wiersz.Children.Add(wskaz);

        _stan = new TextBlock
        {
            Margin = new(72, 3, 0, 0), FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(110, 110, 110)),
        };

        _tylkoZmienione = new RadioButton
        {
            Content = "tylko bazy ze zmianami", GroupName = "zakresGml", IsChecked = pomijaj,
        };
        // Both buttons share GroupName, so checking one unchecks the other. PomijajBezZmian reads
        // only _tylkoZmienione.
        _wszystkie = new RadioButton
        {
            Content = "wszystkie bazy bez względu na istnienie w nich zmian", GroupName = "zakresGml", IsChecked = !pomijaj,
        };
        var wybor = new StackPanel { Spacing = 2 };
        wybor.Children.Add(_wszystkie);
        wybor.Children.Add(_tylkoZmienione);

        var rząd = new Grid { ColumnDefinitions = new("Auto,*"), Margin = new(0, 14, 0, 0) };
        var naglowekZapisu = new TextBlock { Text = "Zapisz:", Width = 72, Margin = new(0, 6, 0, 0) };
        rząd.Children.Add(naglowekZapisu);
        Grid.SetColumn(wybor, 1); rząd.Children.Add(wybor);

        _listaBaz = new StackPanel { Spacing = 4, Margin = new(72, 10, 0, 0) };

        _zapisz = new Button { Content = "Zapisz", MinWidth = 90, IsDefault = true };
        var anuluj = new Button { Content = "Anuluj", MinWidth = 90, IsCancel = true };
        _zapisz.Click += (_, _) => Zatwierdz();
        anuluj.Click  += (_, _) => Close(false);

        var przyciski = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8, Margin = new(0, 18, 0, 0), Children = { _zapisz, anuluj },
        };

        var treść = new StackPanel
        {
            Margin = new(16), Children = { wiersz, _stan },
        };

        _doZip = new CheckBox
        {
            Content = "spakuj do jednego pliku ZIP", IsChecked = doZip, Margin = new(72, 6, 0, 0),
        };
        ToolTip.SetTip(_doZip, "Zamiast osobnych plików GML powstaje jeden plik ZIP z tymi plikami w środku. ZIP nosi nazwę numeru pracy i trafia do wskazanego katalogu.");
        _opisZip = new TextBlock
        {
            Margin = new(100, 0, 0, 0), FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(110, 110, 110)),
        };
        treść.Children.Add(_doZip);
        treść.Children.Add(_opisZip);
        treść.Children.Add(rząd);
        treść.Children.Add(_listaBaz);
        treść.Children.Add(przyciski);
        Content = treść;

        // Any change to the path, the scope or the ZIP option re-runs the full validation and
        // rebuilds the list.
        _pole.TextChanged += (_, _) => Odswiez();
        _tylkoZmienione.IsCheckedChanged += (_, _) => Odswiez();
        _wszystkie.IsCheckedChanged      += (_, _) => Odswiez();
        _doZip.IsCheckedChanged          += (_, _) => Odswiez();
        Opened += (_, _) =>
        {
            _pole.Focus();
            // The caret goes to the end so the user can extend the prefilled path straight away.
            _pole.CaretIndex = _pole.Text?.Length ?? 0;
        };
        // This first call sets the status text, the list and the Save button before any input
        // event has fired.
        Odswiez();
    }

    public Task<bool> Pokaz(Window wlasciciel) => ShowDialog<bool>(wlasciciel);

    private string? Sciezka()
    {
        // Whitespace is trimmed first and quotes second, so a pasted "C:\Prace" becomes C:\Prace.
        // Relative paths are rejected. GetFullPath normalises segments such as "..", and any
        // exception it throws on an invalid path turns into null.
        var tekst = (_pole.Text ?? "").Trim().Trim('"');
        if (tekst.Length == 0 || !Path.IsPathRooted(tekst)) return null;

        try { return Path.GetFullPath(tekst); }
        catch { return null; }
    }

    private void Odswiez()
    {
        var text = _pole.Text ?? "";
        var sciezka = Sciezka();
        var brush   = new SolidColorBrush(Color.FromRgb(110, 110, 110));
        // Empty input is tested before the null path, so an empty field gets a neutral hint
        // instead of a red error.
        if (text.Trim().Length == 0)
        {
            _stan.Text       = "Wpisz albo wskaż katalog.";
            _stan.Foreground = brush;
        }
        else if (sciezka == null)
        {
            _stan.Text       = "To nie jest pełna ścieżka katalogu (np. C:\\Prace\\…).";
            _stan.Foreground = Brushes.Firebrick;
        }
        else if (File.Exists(sciezka))
        {
            _stan.Text       = "Pod tą ścieżką jest plik, a nie katalog.";
            _stan.Foreground = Brushes.Firebrick;
            // Clearing the path here skips the ZIP existence check below and keeps Save disabled.
            sciezka = null;
        }
        else if (Directory.Exists(sciezka))
        {
            _stan.Text       = "Katalog istnieje.";
            _stan.Foreground = brush;
        }
        else
        {
            _stan.Text       = "Katalogu nie ma — zostanie utworzony przy zapisie.";
            _stan.Foreground = new SolidColorBrush(Color.FromRgb(0, 110, 60));
        }

        // The list is rebuilt from scratch, so rows never pile up across refreshes.
        _listaBaz.Children.Clear();
        bool pomijaj = PomijajBezZmian;
        foreach (var p in _bazy)
        {
            bool idzie = !pomijaj || p.MaZmiany;
            var wiersz = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            wiersz.Children.Add(new TextBlock
            {
                Text = idzie ? "✓" : "—", Width = 16, FontWeight = FontWeight.SemiBold,
                Foreground = idzie ? new SolidColorBrush(Color.FromRgb(0, 110, 60)) : brush,
            });
            wiersz.Children.Add(new TextBlock
            {
                Text = p.Baza.ToString(), Width = 70, FontWeight = FontWeight.SemiBold,
                Foreground = idzie ? Brushes.Black : brush,
            });
            wiersz.Children.Add(new TextBlock
            {
                Text = idzie ? string.Concat(p.MaZmiany ? "zmiany" : "bez zmian", "  →  ", p.NazwaPliku)
                             : "bez zmian — pominięta",
                Foreground = idzie ? Brushes.Black : brush,
            });
            _listaBaz.Children.Add(wiersz);
        }
        // Z „tylko zmienione” i żadną zmienioną bazą eksport nie zapisze nic — okno na to wskazuje.
        if (pomijaj && _bazy.All(p => !p.MaZmiany))
            _listaBaz.Children.Add(new TextBlock
                { Text = "W żadnej bazie nie ma zmian — nie ma czego zapisać.",
                  Foreground = Brushes.Firebrick, Margin = new(0, 4, 0, 0) });

        // The note names the ZIP and warns when a file with that name already exists in the chosen
        // directory. It stays empty when ZIP is off.
        _opisZip.Text = DoZip
            ? string.Concat("powstanie ", _nazwaZip,
                sciezka != null && File.Exists(Path.Combine(sciezka, _nazwaZip))
                    ? " — plik już jest, zostanie nadpisany po potwierdzeniu" : "")
            : "";
        _opisZip.IsVisible = DoZip;
        // Save needs both a usable directory path and at least one base to write.
        _zapisz.IsEnabled = sciezka != null && DoZapisu.Count > 0;
    }

    // Pełne okno obsługuje przeglądarkę katalogów odpowiednią dla bieżącego systemu.
    private async Task Wskaz()
    {
        IStorageFolder? start = null;
        string? poczatek = Sciezka();
        // The loop walks up to the nearest existing ancestor. If C:\Prace\nowy\gml does not exist
        // but C:\Prace does, the picker starts at C:\Prace. At a root, GetDirectoryName returns
        // null and the loop stops.
        while (poczatek != null && !Directory.Exists(poczatek))
            poczatek = Path.GetDirectoryName(poczatek);
        if (poczatek != null)
            try { start = await StorageProvider.TryGetFolderFromPathAsync(poczatek); } catch { }

        var wybor = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Katalog na pliki GML",
            AllowMultiple = false, SuggestedStartLocation = start,
        });
        if (wybor.Count == 0) return;

        // A folder without a local path leaves the field unchanged. Setting the text triggers
        // Odswiez through TextChanged.
        string? wskazany = wybor[0].TryGetLocalPath();
        if (wskazany != null) _pole.Text = wskazany;
    }

    private void Zatwierdz()
    {
        var sciezka = Sciezka();
        // The checks run again at click time because the file system may have changed since the
        // last refresh.
        if (sciezka == null || File.Exists(sciezka) || DoZapisu.Count == 0) return;

        // CreateDirectory succeeds when the directory already exists. If it fails, the error
        // appears in the status line and the dialog stays open.
        try { Directory.CreateDirectory(sciezka); }
        catch (Exception e)
        {
            _stan.Text       = "Nie udało się utworzyć katalogu: " + e.Message;
            _stan.Foreground = Brushes.Firebrick;
            return;
        }
        // Katalog is set only on this successful path, just before the dialog closes with true.
        Katalog = sciezka;
        Close(true);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Escape closes the dialog with false and marks the key handled. All other keys go to the
        // base handling.
        if (e.Key == Key.Escape)
        {
            Close(false);
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }
}
