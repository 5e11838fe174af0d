/*
 * Builds the attribute window's controls in the constructor: a header with the title, computed
 * measures and tool buttons, four tabs (attributes, coordinates, relations, GML) and an OK/Cancel
 * bar. The host window drives behaviour through the delegate properties, and the shared catalogs
 * are static. The helpers refresh header controls for the current object; most check whether their
 * delegate is set before showing a control. UstawWyliczalne turns on the flag that lets
 * PrzywrocBelke pull the window back on screen. A separate static Pokaz method runs its own small
 * dialog that edits a working-layer figure in place.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

public sealed partial class OknoAtrybutow
{
    // ═══ Powiązania z oknem głównym ═══
    /// <summary>Okno tylko do podglądu — bez odblokowania pól.</summary>
    public bool TylkoOdczyt { get; set; }
    /// <summary>Czy obiekt o gml:id jest w bloku.</summary>
    public Func<string, bool>? CzyWBloku { get; set; }
    /// <summary>Wypis z rejestru dla działki.</summary>
    public Action<ObiektGml>? PokazWypis { get; set; }
    /// <summary>Czy jest skąd wziąć wypis.</summary>
    public Func<bool>? MaWypis { get; set; }
    /// <summary>Wersja obiektu z ośrodka (poprzednia) do porównania.</summary>
    public Action<ObiektGml>? PokazWersjeZOsrodka { get; set; }
    /// <summary>Ustawia (null — zdejmuje) własny kolor wypełnienia obiektu.</summary>
    public Action<ObiektGml, uint?>? UstawWypelnienie { get; set; }
    /// <summary>Wybór koloru: (kolor, zdjęcie koloru) albo null po anulowaniu.</summary>
    public Func<uint?, Task<(uint kolor, bool usun)?>>? WybierzKolor { get; set; }
    public SchematAtrybutow? Schemat { get; set; }
    /// <summary>Uzgadnia relacje budynku z działkami, które zabudowuje; zwraca komunikat.</summary>
    public Func<ObiektGml, string>? UzgodnijDzialki { get; set; }
    /// <summary>Usuwa wskazanie (obiekt, rola, gml:id celu); zwraca komunikat.</summary>
    public Func<ObiektGml, string, string, string>? UsunRelacje { get; set; }
    /// <summary>Klasoużytki działki po zmianach w oknie; null — bez zmian.</summary>
    public IReadOnlyList<Klasouzytek>? KlasouzytkiZmienione => _klasouzytki?.Zmienione;
    /// <summary>Zapis zmienionych atrybutów (nazwa → wartość; pusta — usunięty, wiersze — wartości wielokrotne).</summary>
    public Action<ObiektGml, Dictionary<string, string>>? ZapiszZmiany { get; set; }
    /// <summary>Wartości atrybutu spotykane we wczytanych danych.</summary>
    public Func<string, IReadOnlyList<string>>? PodpowiedziAtrybutu { get; set; }
    /// <summary>Podgląd księgi wieczystej o numerze.</summary>
    public Action<string>? PokazKsiege { get; set; }
    /// <summary>Pokazuje (true) albo chowa dawny obrys obiektu na mapie; zwraca, czy jest widoczny.</summary>
    public Func<bool, bool>? DawnyObrysNaMapie { get; set; }
    /// <summary>Przywraca obiekt aktywny do treści wersji z ośrodka.</summary>
    public Action? PrzywrocWersje { get; set; }
    /// <summary>Dołącza (true) albo wyłącza obiekt z bloku.</summary>
    public Action<ObiektGml, bool>? PrzelaczBlok { get; set; }

    /// <summary>Katalog mapy (kody i nazwy obiektów) wspólny dla okien atrybutów.</summary>
    public static KatalogMapy? KatalogMapyStatyczny { get; set; }
    /// <summary>Katalog znaków umownych — opis znaku obiektu.</summary>
    public static KatalogZnakow? KatalogZnakowStatyczny { get; set; }
    /// <summary>Katalog geometrii klas — postać geometrii wymagana schematem.</summary>
    public static KatalogGeometrii? KatalogGeometriiStatyczny { get; set; }

    // ═══ Kontrolki i stan ═══
    private ObiektGml? _obiekt;
    /// <summary>
    /// Fixed at construction; PokazStanBloku reads it to keep the block checkbox hidden in archive
    /// windows.
    /// </summary>
    private readonly bool _archiwalna;
    private readonly TextBlock _tytul, _tytulBledow, _wyliczalne;
    private readonly Button _wypis, _ksiega, _wersjaZrodlowa, _przywrocWersje, _odblokuj, _dawnyObrys, _przyciskOk, _przyciskAnuluj;
    private readonly StackPanel _opisowe, _gml, _relacje, _relacjeZawartosc, _bledyLista, _belka;
    private readonly Control _kolorPanel, _etykietaPanel, _pudelkoBledow;
    private readonly Border _probkaKoloru;
    private readonly CheckBox _cbUkryjEtykiete, _cbBlok;
    private readonly TextBox _wspol;
    /// <summary>
    /// Each entry ties a span of the coordinate text to its point; PodswietlPunkt passes the list
    /// to OknoFigura.Zaznacz to pick the line to highlight.
    /// </summary>
    private readonly List<(int Start, int Dlugosc, Wspolrzedna W)> _wiersze = [];
    private readonly TabControl _zakladki;
    private readonly TabItem _zakladkaRelacji;
    private TextBox? _poleGeomBox;
    private TextBlock? _poleRoznica;
    private double? _poleGeomM2;
    private string _poleZatwierdzone = "";
    private readonly List<PoleEdycji> _pola = [];
    private PanelKlasouzytkow? _klasouzytki;
    /// <summary>
    /// _wStronieBloku marks a block checkbox change made by the window itself, _pilnujBelki turns
    /// on PrzywrocBelke, and _duchWidoczny records whether the old outline is shown on the map.
    /// </summary>
    private bool _odblokowane, _wStronieEtykiety, _wStronieBloku, _rzednaDoUsuniecia, _zatwierdzaniePola, _pilnujBelki, _duchWidoczny;
    private string _baza = "";
    private Action? _przebudujGml;
    private ScrollViewer? _przewijanieRelacji;

    /// <param name="archiwalna">Okno wersji archiwalnej — bez koloru, etykiety i porównania z ośrodkiem.</param>
    public OknoAtrybutow(bool archiwalna = false)
    {
        // Stored first because later code, such as PokazStanBloku, reads it to decide what to
        // hide.
        _archiwalna = archiwalna;
        Title = "Atrybuty obiektu";
        Width = 760;
        Height = 720;
        MinWidth = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Local helper: every tool button gets the same padding, a tooltip and its click handler.
        Button Przycisk(string napis, string podpowiedz, EventHandler<RoutedEventArgs> klik)
        {
            var b = new Button { Content = napis, Padding = new Thickness(8, 2) };
            ToolTip.SetTip(b, podpowiedz);
            b.Click += klik;
            return b;
        }
        _tytul = new SelectableTextBlock { FontWeight = FontWeight.SemiBold, FontSize = 15, Foreground = PismoNaglowka, TextWrapping = TextWrapping.Wrap };
        _wyliczalne = new TextBlock { Foreground = SzaryKolor, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        _odblokuj = Przycisk("Odblokuj", "Obiekt nie powstał w tej pracy — pola są zablokowane, póki ich nie odblokujesz.", NaOdblokuj);
        _wypis = Przycisk("Wypis", "Wypis z rejestru gruntów dla tej działki.", NaWypis);
        _ksiega = Przycisk("Księga wieczysta", "Podgląd księgi wieczystej działki.", NaKsiege);
        _wersjaZrodlowa = Przycisk("Wersja z ośrodka", "Poprzednia wersja obiektu — do porównania.", NaWersjeZOsrodka);
        _przywrocWersje = Przycisk("Przywróć wersję z ośrodka", "Obiekt wraca do treści wersji z ośrodka (nowa wersja bez zmian rzeczywistych).", NaPrzywrocWersje);
        _dawnyObrys = Przycisk("Pokaż dawny obrys na mapie", "Obrys wersji z ośrodka na mapie, obok bieżącego.", NaDawnyObrys);
        _cbBlok = new CheckBox { Content = "W bloku" };
        _cbBlok.IsCheckedChanged += NaBlok;
        var narzedzia = new WrapPanel { Orientation = Orientation.Horizontal };
        // The right margin spaces the tools inside the WrapPanel, which has no Spacing of its own.
        foreach (var c in new Control[] { _odblokuj, _wypis, _ksiega, _wersjaZrodlowa, _przywrocWersje, _dawnyObrys, _cbBlok })
        {
            c.Margin = new Thickness(0, 2, 6, 2);
            narzedzia.Children.Add(c);
        }
        var naglowek = new Border
        {
            Padding = new Thickness(12, 8), Background = new SolidColorBrush(Color.FromRgb(243, 246, 250)),
            Child = new StackPanel { Spacing = 4, Children = { _tytul, _wyliczalne, narzedzia } },
        };
        naglowek.PointerPressed += NaWcisnieciuBelki;

        _opisowe = new StackPanel { Spacing = 0 };
        _probkaKoloru = new Border
        {
            Width = 48, Height = 18, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1),
            Cursor = new Cursor(StandardCursorType.Hand), VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(_probkaKoloru, "Lewy klik — wybór koloru wypełnienia, prawy — wypełnienie jak w symbolizacji.");
        _probkaKoloru.PointerPressed += NaProbkeKoloru;
        _kolorPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 10, 0, 0),
            Children = { new TextBlock { Text = "Wypełnienie własne", Foreground = SzaryKolor, VerticalAlignment = VerticalAlignment.Center }, _probkaKoloru },
        };
        _cbUkryjEtykiete = new CheckBox { Content = "Ukryj etykietę obiektu na mapie" };
        _cbUkryjEtykiete.IsCheckedChanged += NaUkryjEtykiete;
        _etykietaPanel = new StackPanel { Margin = new Thickness(0, 4, 0, 0), Children = { _cbUkryjEtykiete } };
        _tytulBledow = new TextBlock { FontWeight = FontWeight.SemiBold, Foreground = Brushes.Firebrick };
        _bledyLista = new StackPanel();
        // Starts hidden, so the error box takes no room until there are errors to list.
        _pudelkoBledow = new Border
        {
            BorderBrush = Brushes.Firebrick, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
            Padding = new Thickness(8, 6), Margin = new Thickness(0, 10, 0, 0), IsVisible = false,
            Child = new StackPanel { Spacing = 4, Children = { _tytulBledow, _bledyLista } },
        };

        // Read-only, multi-line and unwrapped, so each coordinate stays on one line and the
        // horizontal scroll bar handles long rows; the font list falls back to a generic monospace
        // face.
        _wspol = new TextBox
        {
            IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap,
            FontFamily = new FontFamily("Consolas, Menlo, DejaVu Sans Mono, monospace"), FontSize = 12.5,
        };
        _gml = new StackPanel();
        _relacje = new StackPanel();
        _relacjeZawartosc = new StackPanel { Margin = new Thickness(12) };
        // Kept in a field so PokazZakladkeRelacji can hide this tab when the object has no
        // relations.
        _zakladkaRelacji = new TabItem { Header = "Relacje", Content = _relacjeZawartosc };
        _zakladki = new TabControl();
        _zakladki.Items.Add(new TabItem
        {
            Header = "Atrybuty",
            Content = new ScrollViewer { Content = new StackPanel { Margin = new Thickness(12), Children = { _opisowe, _kolorPanel, _etykietaPanel } } },
        });
        _zakladki.Items.Add(new TabItem { Header = "Współrzędne", Content = new ScrollViewer { Content = _wspol, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto } });
        _zakladki.Items.Add(_zakladkaRelacji);
        _zakladki.Items.Add(new TabItem { Header = "GML", Content = new ScrollViewer { Content = new StackPanel { Margin = new Thickness(12), Children = { _gml } } } });
        _zakladki.SelectionChanged += NaZmianeZakladki;

        _przyciskOk = new Button { Content = "OK", IsDefault = true, MinWidth = 90 };
        _przyciskOk.Click += NaOk;
        _przyciskAnuluj = new Button { Content = "Anuluj", IsCancel = true, MinWidth = 90 };
        _przyciskAnuluj.Click += NaAnuluj;
        _belka = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(12, 8), Children = { _przyciskOk, _przyciskAnuluj },
        };

        // Docked children are added first, so the tab control, added last, fills the space between
        // the header and the button bar.
        var dok = new DockPanel();
        DockPanel.SetDock(naglowek, Dock.Top);
        DockPanel.SetDock(_belka, Dock.Bottom);
        dok.Children.Add(naglowek);
        dok.Children.Add(_belka);
        dok.Children.Add(_zakladki);
        Content = dok;

        // Tunnel routing lets the window see KeyDown before the focused control does, so Tab can
        // be handled before a text box consumes it.
        AddHandler(KeyDownEvent, NaTabulator, RoutingStrategies.Tunnel);
        // Both focus and load rerun the on-screen check, and PrzywrocBelke returns at once unless
        // _pilnujBelki is set.
        GotFocus += NaFokusPrzywrocBelke;
        Loaded += NaZdarzeniePrzywrocBelke;
        Closed += NaZamkniecie;
    }

    /// <summary>Zaznacza na zakładce współrzędnych wiersz punktu aktywnego na mapie (null — zdejmuje zaznaczenie).</summary>
    public void PodswietlPunkt(Wspolrzedna? p) => OknoFigura.Zaznacz(_wspol, _wiersze, p);

    /// <summary>Pole wyboru „W bloku” bez wołania <see cref="PrzelaczBlok"/>.</summary>
    private void PokazStanBloku(bool wBloku)
    {
        // Assigning IsChecked below fires IsCheckedChanged, and this flag marks that change as
        // coming from the window, not the user.
        _wStronieBloku = true;
        _cbBlok.IsChecked = wBloku;
        // Shown only when a toggle callback exists and the window is not an archive view.
        _cbBlok.IsVisible = PrzelaczBlok != null && !_archiwalna;
        _wStronieBloku = false;
    }

    /// <summary>Miary wyliczane z geometrii obiektu (pole, długość, liczba punktów) i przyciski zależne od obiektu.</summary>
    private void UstawWyliczalne(ObiektGml o)
    {
        // Each measure is computed separately, so a failure in one does not lose the other. A
        // failure is logged and leaves 0, which hides that measure.
        var ci = CultureInfo.InvariantCulture;
        double pole = 0, dlugosc = 0;
        try { pole = MiaryGeometrii.Pole(o.Element); } catch (Exception ex) { Diagnostyka.Loguj(ex, "Okno atrybutów — pole"); }
        try { dlugosc = MiaryGeometrii.Dlugosc(o.Element); } catch (Exception ex) { Diagnostyka.Loguj(ex, "Okno atrybutów — długość"); }
        var czesci = new List<string>();
        // Invariant culture always gives a dot as the decimal separator; for example an area of
        // 120.456 is shown as "120.46 m²".
        if (pole > 0) czesci.Add($"pole z geometrii {pole.ToString("0.00", ci)} m²");
        // Length is shown only when there is no area. For example, a line with pole 0 and dlugosc
        // 35.2 shows "długość 35.20 m", while a polygon shows only its area.
        if (dlugosc > 0 && pole <= 0) czesci.Add($"długość {dlugosc.ToString("0.00", ci)} m");
        _wyliczalne.Text = string.Join("  •  ", czesci);
        _wyliczalne.IsVisible = czesci.Count > 0;
        // A newly shown object must not keep the previous object's old outline on the map, so it
        // is hidden and the button text is reset.
        if (_duchWidoczny) { DawnyObrysNaMapie?.Invoke(false); _duchWidoczny = false; }
        _dawnyObrys.Content = "Pokaż dawny obrys na mapie";
        // From here on, PrzywrocBelke keeps the title bar on screen.
        _pilnujBelki = true;
    }

    /// <summary>Szerokość okna dopasowana do belki z przyciskami i paska narzędzi.</summary>
    private void UkladOkna()
    {
        // Measuring with unlimited space gives the bar's full natural width, which is then used to
        // set the minimum width.
        _belka.Measure(Size.Infinity);
        // The minimum width never drops below 560; for example, a button row 600 wide gives 640,
        // and the window is widened if it is narrower than that.
        MinWidth = Math.Max(560, SzerokoscWiersza(_belka) + 40);
        if (Width < MinWidth) Width = MinWidth;
    }

    /// <summary>Próbka koloru wypełnienia własnego; null — jak w symbolizacji.</summary>
    private void PokazKolor(uint? kolor)
    {
        // FromUInt32 reads the value as ARGB; null gives a transparent sample, meaning the fill
        // from symbolization.
        _probkaKoloru.Background = kolor is { } k ? new SolidColorBrush(Color.FromUInt32(k)) : Brushes.Transparent;
        ToolTip.SetTip(_probkaKoloru, (kolor is null ? "Wypełnienie jak w symbolizacji. " : "")
            + "Lewy klik — wybór koloru wypełnienia, prawy — wypełnienie jak w symbolizacji.");
    }

    /// <summary>Przycisk zaznaczający blokiem podane obiekty (zdarzenie <see cref="ZaznaczBlokiem"/>).</summary>
    private Button ZrobBlokiBtn(string napis, IReadOnlyList<string> gmlIds, string podpowiedz)
    {
        // The label shows how many objects the button selects. The button is disabled when the
        // list is empty or no ZaznaczBlokiem handler is set at build time.
        var b = new Button
        {
            Content = $"{napis} blok ({gmlIds.Count})", Padding = new Thickness(6, 1), FontSize = 12,
            IsEnabled = gmlIds.Count > 0 && ZaznaczBlokiem != null, VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(b, podpowiedz);
        // The handler is checked again at click time, since it may have been removed after the
        // button was built.
        b.Click += (_, _) => ZaznaczBlokiem?.Invoke(gmlIds);
        return b;
    }

    /// <summary>Wartości pola do sprawdzenia: pole wielokrotne — każdy wiersz osobno; puste — nic.</summary>
    private static IEnumerable<string> Rozbij(PoleEdycji pole, string wartosc) =>
        pole.Wielokrotne
            ? wartosc.Split('\n').Select(v => v.Trim()).Where(v => v.Length > 0)
            : wartosc.Trim().Length > 0 ? [wartosc] : [];

    /// <summary>Numery ksiąg wieczystych działki — z pola w oknie, a bez niego z obiektu.</summary>
    private List<string> NumeryKsiag()
    {
        // A numerKW field in the window wins even when it is empty: an empty string is not null,
        // so it yields no numbers instead of falling back to the GML element.
        var zPola = _pola.FirstOrDefault(p => p.Nazwa == "numerKW")?.Czytaj();
        IEnumerable<string> wartosci = zPola is not null
            ? zPola.Split('\n')
            : _obiekt?.Element.Descendants().Where(e => e.Name.LocalName == "numerKW").Select(e => e.Value) ?? [];
        // Lines are trimmed, blank ones dropped and repeats removed; for example lines "A", " A "
        // and "" give the single number "A".
        return wartosci.Select(v => v.Trim()).Where(v => v.Length > 0).Distinct().ToList();
    }

    /// <summary>Przycisk księgi wieczystej i przyciski wersji z ośrodka według bieżącego stanu okna.</summary>
    private void OdswiezKsiege()
    {
        // Without a PokazKsiege callback the list is empty, so the button stays hidden.
        var ksiegi = PokazKsiege is null ? [] : NumeryKsiag();
        _ksiega.IsVisible = ksiegi.Count > 0;
        _ksiega.Content = ksiegi.Count > 1 ? $"Księgi wieczyste ({ksiegi.Count})" : "Księga wieczysta";
        // Restore and old outline depend on the source-version button being visible, so this must
        // run after that button's visibility is set.
        _przywrocWersje.IsVisible = _wersjaZrodlowa.IsVisible && PrzywrocWersje != null && !TylkoOdczyt;
        _dawnyObrys.IsVisible = _wersjaZrodlowa.IsVisible && DawnyObrysNaMapie != null;
    }

    /// <summary>Zakładka relacji tylko wtedy, gdy obiekt ma relacje.</summary>
    private void PokazZakladkeRelacji()
    {
        _zakladkaRelacji.IsVisible = _relacje.Children.Count > 0;
        // A hidden tab must not stay selected, so the selection moves to the first tab
        // (attributes).
        if (!_zakladkaRelacji.IsVisible && ReferenceEquals(_zakladki.SelectedItem, _zakladkaRelacji)) _zakladki.SelectedIndex = 0;
    }

    /// <summary>Identyfikator obrębu działki (przedrostek jej numeru) z obrębu, który działka wskazuje.</summary>
    private static string? PrzedrostekZObrebu(ObiektGml o, SesjaEdycji sesja)
    {
        // Follows each reference and returns the trimmed idObrebu of the first
        // EGB_ObrebEwidencyjny target that has a non-blank one; targets with a blank id are
        // skipped.
        foreach (var r in o.Referencje)
            if (sesja.Graf.Znajdz(r.CelGmlId) is { NazwaKlasy: "EGB_ObrebEwidencyjny" } obreb
                && PierwszaWartosc(obreb, "idObrebu")?.Trim() is { Length: > 0 } id)
                return id;
        return null;
    }

    /// <summary>Pasek tytułu okna zostaje na ekranie (okno wysunięte poza ekran wraca), dopóki okna nie chwycono.</summary>
    private void PrzywrocBelke()
    {
        // Does nothing until _pilnujBelki is on or when no screen can be found for the window.
        if (!_pilnujBelki || Screens.ScreenFromWindow(this) is not { } ekran) return;
        var obszar = ekran.WorkingArea;
        var p = Position;
        // Bounds.Width is in device-independent units, so it is scaled to pixels. At least 120 px
        // stay visible on either side; for example, a 1920-wide area at X 0 with a 760-wide window
        // at scaling 1 allows x from -640 to 1800. Math.Max keeps the upper bound valid on very
        // narrow screens.
        int x = Math.Clamp(p.X, obszar.X - (int)(Bounds.Width * ekran.Scaling) + 120, Math.Max(obszar.X, obszar.Right - 120));
        // The title bar may not go above the work area, and at least 60 px of the window stay
        // above its bottom edge.
        int y = Math.Clamp(p.Y, obszar.Y, Math.Max(obszar.Y, obszar.Bottom - 60));
        // Position is set only when clamping changed it, so a window that is already on screen is
        // not moved.
        if (x != p.X || y != p.Y) Position = new PixelPoint(x, y);
    }

    /// <summary>
    /// Atrybuty figury warstwy roboczej (numer, kod, wysokość i atrybuty dowolne): true — zmieniono,
    /// false — bez zmian, null — anulowano.
    /// </summary>
    public static async Task<bool?> Pokaz(Window wlasciciel, WarstwaRobocza warstwa, WorkFeature figura)
    {
        // Standalone dialog that does not use any instance state; its result is stored in the
        // figure itself.
        var ci = CultureInfo.InvariantCulture;
        var okno = new Window
        {
            Title = "Atrybuty obiektu — warstwa „" + warstwa.Nazwa + "”", Width = 520, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false,
        };
        var numer = new TextBox { Text = figura.Numer ?? "" };
        var kod = new TextBox { Text = figura.Kod ?? "" };
        // Up to three decimals, with no trailing zeros; a null height gives an empty field.
        var h = new TextBox { Text = figura.H?.ToString("0.###", ci) ?? "" };
        // Three columns: attribute name (180 wide), value (fills the rest) and the remove button.
        var siatka = new Grid { ColumnDefinitions = new ColumnDefinitions("180,*,Auto"), RowSpacing = 4, ColumnSpacing = 6 };
        var wiersze = new List<(TextBox Nazwa, TextBox Wartosc)>();
        void Dodaj(string n, string w)
        {
            var tn = new TextBox { Text = n };
            var tw = new TextBox { Text = w };
            var usun = new Button { Content = "✕", Padding = new Thickness(8, 0) };
            // Each new row goes below the existing ones; its index is the current row count.
            int r = siatka.RowDefinitions.Count;
            siatka.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetRow(tn, r); Grid.SetRow(tw, r); Grid.SetRow(usun, r);
            Grid.SetColumn(tw, 1); Grid.SetColumn(usun, 2);
            siatka.Children.Add(tn); siatka.Children.Add(tw); siatka.Children.Add(usun);
            wiersze.Add((tn, tw));
            // Remove blanks the row and disables it instead of taking it out of the grid; Przyjmij
            // then skips it because its name is blank.
            usun.Click += (_, _) => { tn.Text = ""; tw.Text = ""; tn.IsEnabled = tw.IsEnabled = usun.IsEnabled = false; };
        }
        foreach (var (n, w) in figura.Atrybuty ?? []) Dodaj(n, w);
        var dodaj = new Button { Content = "Dodaj atrybut" };
        dodaj.Click += (_, _) => Dodaj("", "");
        var blad = new TextBlock { Foreground = Brushes.Firebrick, IsVisible = false };
        // Stays null unless Przyjmij succeeds, so closing or cancelling returns null.
        bool? wynik = null;
        bool Przyjmij()
        {
            double? noweH = null;
            // A blank height means no height (null) rather than zero.
            if ((h.Text ?? "").Trim().Length > 0)
            {
                // A height that cannot be parsed shows the message and returns false, so nothing
                // is written to the figure.
                if (Widzety.Liczba(h.Text) is not { } v) { blad.Text = "Wysokość musi być liczbą."; blad.IsVisible = true; return false; }
                noweH = v;
            }
            var atrybuty = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (tn, tw) in wiersze)
                if ((tn.Text ?? "").Trim() is { Length: > 0 } n) atrybuty[n] = tw.Text ?? "";
            string? Pusty(TextBox t) => (t.Text ?? "").Trim() is { Length: > 0 } s ? s : null;
            // Equal counts plus every new value matching the old one means the maps are equal. For
            // example, {a:1} edited to a=1 is no change, and adding b=2 changes the count.
            bool zmiana = Pusty(numer) != figura.Numer || Pusty(kod) != figura.Kod || noweH != figura.H
                || atrybuty.Count != (figura.Atrybuty?.Count ?? 0)
                || atrybuty.Any(a => figura.Atrybuty?.GetValueOrDefault(a.Key) != a.Value);
            if (zmiana)
            {
                figura.Numer = Pusty(numer);
                figura.Kod = Pusty(kod);
                figura.H = noweH;
                // An empty attribute map is stored as null, not as an empty dictionary.
                figura.Atrybuty = atrybuty.Count > 0 ? atrybuty : null;
            }
            // Set only after successful validation, so the result is true or false only for an
            // accepted dialog.
            wynik = zmiana;
            return true;
        }
        okno.Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 8,
            Children =
            {
                Widzety.Formularz(("Numer", numer), ("Kod", kod), ("Wysokość [m]", h)),
                new TextBlock { Text = "Atrybuty", FontWeight = FontWeight.SemiBold },
                siatka, dodaj, blad,
                Widzety.OkAnuluj(okno, Przyjmij),
            },
        };
        // Waits until the dialog closes; wynik then holds whatever Przyjmij left in it.
        await okno.ShowDialog(wlasciciel);
        return wynik;
    }
}
