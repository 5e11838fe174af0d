/*
 * Builds a five-tab settings dialog whose controls are seeded from constructor arguments and from
 * static Ustawienia values. Every control is kept in a field so results can be read after the
 * dialog closes. Colours go through the nested PoleKoloru, which keeps an ARGB value and its
 * swatch button in step. Callers may set the get/set properties and call WymagajDanychPracy or
 * OtworzZakladke before Pokaz; the project-image callbacks are read when the window opens, not in
 * the constructor. Confirmation passes through Zatwierdz, which blocks closing only when a job
 * number has been demanded, while the materials button closes with true and sets OtworzMaterialy.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using DalviBex.Rdzen;
using static DalviBex.Ui.Widzety;

namespace DalviBex.Ui;

/// <summary>
/// Ustawienia programu i dane pracy projektu w zakładkach: ogólne, mapa, edycja, wydruki i wykazy, praca.
/// Okno niczego nie zapisuje samo — wołający odczytuje wybrane wartości (<c>Wybrany…</c> i właściwości
/// ustawiane przed pokazaniem) po <see cref="Pokaz"/> zwracającym <c>true</c>.
/// </summary>
public sealed class OknoOpcje : Window
{
    private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;
    /// <summary>
    /// Cursor setting values are indices into this array, so they are clamped to 0..2 wherever they
    /// are read or written.
    /// </summary>
    private static readonly string[] Kursory = ["strzałka", "krzyżyk", "celownik"];

    /// <summary>Kolor ARGB z próbką otwierającą <see cref="OknoKolor"/>.</summary>
    private sealed class PoleKoloru
    {
        /// <summary>
        /// Current ARGB value. Changing it through Ustaw also repaints the swatch; assigning the
        /// field directly leaves the swatch showing the old colour.
        /// </summary>
        public uint Wartosc;
        public readonly Button Przycisk;
        private readonly Border _probka = new() { Width = 56, Height = 18, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };
        /// <summary>
        /// zKryciem is passed to OknoKolor when the colour dialog is opened.
        /// </summary>
        public PoleKoloru(uint k, bool zKryciem = false)
        {
            Przycisk = new Button { Content = _probka, Padding = new Thickness(3), HorizontalAlignment = HorizontalAlignment.Left };
            Przycisk.Click += async (_, _) =>
            {
                // The colour dialog needs a Window as its owner; if the button is not hosted in
                // one, the click does nothing.
                if (TopLevel.GetTopLevel(Przycisk) is not Window w) return;
                var o = new OknoKolor(Wartosc, false, zKryciem);
                // The colour changes only when the colour dialog returns true; cancelling keeps
                // the previous value.
                if (await o.Pokaz(w)) Ustaw(o.Kolor);
            };
            // Runs after Przycisk exists so the swatch shows the starting colour straight away.
            Ustaw(k);
        }
        /// <summary>
        /// Color.FromUInt32 reads the value as ARGB, with alpha in the top byte.
        /// </summary>
        public void Ustaw(uint k) { Wartosc = k; _probka.Background = new SolidColorBrush(Color.FromUInt32(k)); }
    }

    private readonly TabControl _zakladki = new();
    /// <summary>
    /// Hidden message area at the top of the window; WymagajDanychPracy and Zatwierdz make it
    /// visible.
    /// </summary>
    private readonly TextBlock _wymaganie = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, IsVisible = false, Margin = new Thickness(0, 0, 0, 8) };
    /// <summary>
    /// Full paths kept parallel to the combo items, which show only file names, so a selected index
    /// maps back to its path.
    /// </summary>
    private readonly List<string> _plikiSym, _plikiLay;
    private readonly ComboBox _sym, _lay, _jednostka, _profil, _kursorT, _kursorP, _kursorE;
    private readonly CheckBox _ostrzegaj, _markery, _ostrzegajGml, _wypelnienia, _budynkiCzerwone, _zalamania, _punktyH,
        _cofnij, _zoom, _otworz, _ukladWarstw, _bezWysokosci, _deklaracja, _wydania, _graniczneKolorem, _przejmuj,
        _siatka, _siatkaPelna, _zachowajH, _przeciecie, _rozliczaniePrzyGranicy, _autoRelacje, _autoPoleZab, _autoPoleEw,
        _autoRozliczanie, _bezOpisuBloku, _granicaBezOgraniczen, _wykazDlaGranic, _szkicGranicy, _pokazNowe, _pokazZmienione,
        _zakresZDzialek, _krzyzT, _krzyzP, _krzyzE;
    private readonly PoleKoloru _kBloku, _kAktywnego, _kAktywnegoPunktu, _kAktywnejFigury, _kZakresu, _kNowego, _kZmienionego,
        _kUsunietych, _kTla, _kSiatki, _kPunktuH;
    private readonly NumericUpDown _skala, _szerZakresu, _kopia, _siatkaDx, _siatkaDy, _krycie, _cienkie, _grube, _dokladnosc,
        _miejscaXY, _miejscaH, _wysLogo, _odsuniecie;
    private readonly TextBox _stopka, _naglowek, _numerPracy, _opisGr, _opisGr2, _logo, _zrodlo, _status, _eksploatacja,
        _kondygnacje, _celPracy, _uzupelnienie, _dataPomiaru, _dzialki;
    private readonly Image _obraz = new() { MaxHeight = 160, MaxWidth = 320, HorizontalAlignment = HorizontalAlignment.Left };
    /// <summary>
    /// Set only by WymagajDanychPracy; while true, Zatwierdz refuses to close with a blank job
    /// number.
    /// </summary>
    private bool _wymagajNumeru;

    public OknoOpcje(List<string> plikiSym, string? plikSymbologii, JednostkaKata jednostka, bool ostrzegajPorzucenie,
        int ukladEpsgUstawien, int ukladEpsgProjektu, List<string> plikiLay, string? plikWarstw, bool markeryPunktow,
        uint kolorBloku, bool ostrzegajUsuwanieGml, bool wypelnieniaNaEkranie, bool budynkiCzerwone, int skalaRedakcyjna,
        string stopkaWydruku, uint kolorAktywnego, uint kolorAktywnegoPunktu, uint kolorZakresuPracy,
        double szerokoscZakresuPracy, string naglowekWydruku, string? numerPracy, string opisProjektu, int kopiaCoMinut,
        uint kolorNowego, uint kolorZmienionego, string opisGranicznikow, bool przejmujZalaczniki, bool siatkaWidoczna,
        double siatkaDx, double siatkaDy, uint siatkaKolor, bool siatkaPelna)
    {
        Title = "Ustawienia";
        Width = 680;
        Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // trzy makes the box three-state, so IsChecked can also be null (indeterminate).
        CheckBox Cb(string napis, bool stan, bool trzy = false) => new() { Content = napis, IsChecked = stan, IsThreeState = trzy };
        // The items are copied into a list; a starting index of -1 leaves nothing selected.
        ComboBox Lista(IEnumerable<string> pozycje, int wybrana) => new()
        {
            ItemsSource = pozycje.ToList(), SelectedIndex = wybrana, MinWidth = 240, HorizontalAlignment = HorizontalAlignment.Left,
        };
        // A null text becomes an empty string.
        TextBox Tekst(string? t) => new() { Text = t ?? "", MinWidth = 300 };

        // ---- Ogólne ----
        _jednostka = Lista(["stopnie", "grady"], jednostka == JednostkaKata.Grady ? 1 : 0);
        _ostrzegaj = Cb("Ostrzegaj przed porzuceniem niezatwierdzonych zmian atrybutów", ostrzegajPorzucenie);
        _ostrzegajGml = Cb("Pytaj przed usunięciem obiektów GML", ostrzegajUsuwanieGml);
        // Minutes from 0 to 240 in steps of 1; the label gives 0 the meaning of no backup.
        _kopia = PoleLiczby(kopiaCoMinut, 0, 240, 1, "0");
        _wydania = Cb("Sprawdzaj raz dziennie, czy jest nowe wydanie programu", Ustawienia.SprawdzajWydania);
        _cofnij = Cb("Przyciski „Cofnij” i „Ponów” na belce", Ustawienia.PokazCofnijPonow);
        _zoom = Cb("Przyciski „Powiększ” i „Pomniejsz” na belce", Ustawienia.PokazPowiekszPomniejsz);
        _otworz = Cb("Przycisk „Otwórz” na belce", Ustawienia.PokazOtworzNaBelce);
        _ukladWarstw = Cb("Zapamiętuj układ warstw w projekcie", Ustawienia.ZapamietujUkladWarstw);
        _przejmuj = Cb("Przejmuj załączniki przy wczytywaniu danych", przejmujZalaczniki);
        // Each page is a form grid followed by loose checkboxes; the coordinate systems appear as
        // read-only text and cannot be changed here.
        var ogolne = Strona(
            Formularz(("Jednostka kątów", _jednostka), ("Kopia projektu co [min] (0 — bez kopii)", _kopia),
                ("Układ współrzędnych", new TextBlock
                {
                    Text = $"EPSG:{ukladEpsgProjektu} (projekt), EPSG:{ukladEpsgUstawien} (nowe projekty)",
                    VerticalAlignment = VerticalAlignment.Center,
                })),
            _ostrzegaj, _ostrzegajGml, _wydania, _cofnij, _zoom, _otworz, _ukladWarstw, _przejmuj);

        // ---- Mapa ----
        _plikiSym = plikiSym;
        _plikiLay = plikiLay;
        // The saved path is matched against full paths ignoring case, and the list shows only file
        // names. No match gives -1, and WybranaSymbolizacja then returns null.
        _sym = Lista(plikiSym.Select(Path.GetFileName)!, plikiSym.FindIndex(p => string.Equals(p, plikSymbologii, StringComparison.OrdinalIgnoreCase)));
        _lay = Lista(plikiLay.Select(Path.GetFileName)!, plikiLay.FindIndex(p => string.Equals(p, plikWarstw, StringComparison.OrdinalIgnoreCase)));
        // Scale denominator from 100 to 100000 in steps of 100.
        _skala = PoleLiczby(skalaRedakcyjna, 100, 100000, 100, "0");
        _markery = Cb("Markery punktów", markeryPunktow);
        _zalamania = Cb("Pokazuj załamania linii", Ustawienia.PokazZalamania);
        _punktyH = Cb("Wyróżniaj kolorem punkty z wysokością", Ustawienia.WyrozniajPunktyZWysokoscia);
        _kPunktuH = new PoleKoloru(Ustawienia.KolorPunktuZWysokoscia);
        _wypelnienia = Cb("Wypełnienia powierzchni na ekranie", wypelnieniaNaEkranie);
        _budynkiCzerwone = Cb("Budynki na czerwono", budynkiCzerwone);
        _graniczneKolorem = Cb("Punkty graniczne w kolorze wg dokładności", Ustawienia.PunktyGraniczneKolorem);
        // Opacity is stored as a fraction and shown as a percentage: 0.6 appears as 60, and
        // WybraneKryciePodkladu divides by 100 again.
        _krycie = PoleLiczby(Ustawienia.KryciePodkladu * 100, 0, 100, 10, "0");
        _cienkie = PoleLiczby(Ustawienia.GruboscLiniiCienkie, 0.1, 10, 0.1, "0.0");
        _grube = PoleLiczby(Ustawienia.GruboscLiniiGrube, 0.1, 10, 0.1, "0.0");
        _kTla = new PoleKoloru(Ustawienia.KolorTlaMapy);
        _kBloku = new PoleKoloru(kolorBloku);
        _kAktywnego = new PoleKoloru(kolorAktywnego);
        _kAktywnegoPunktu = new PoleKoloru(kolorAktywnegoPunktu);
        _kAktywnejFigury = new PoleKoloru(Ustawienia.KolorAktywnejFigury);
        _kNowego = new PoleKoloru(kolorNowego);
        _kZmienionego = new PoleKoloru(kolorZmienionego);
        _kUsunietych = new PoleKoloru(Ustawienia.KolorUsunietych);
        _pokazNowe = Cb("Wyróżniaj obiekty nowe", Ustawienia.PokazNowe);
        _pokazZmienione = Cb("Wyróżniaj obiekty zmienione", Ustawienia.PokazZmienione);
        _siatka = Cb("Siatka współrzędnych", siatkaWidoczna);
        _siatkaPelna = Cb("Siatka z pełnych linii (bez — krzyże)", siatkaPelna);
        _siatkaDx = PoleLiczby(siatkaDx, 1, 100000, 10, "0.##");
        _siatkaDy = PoleLiczby(siatkaDy, 1, 100000, 10, "0.##");
        _kSiatki = new PoleKoloru(siatkaKolor);
        // Clamping keeps a stored value outside the array usable; for example, 5 selects the last
        // entry and -1 the first.
        _kursorT = Lista(Kursory, Math.Clamp(Ustawienia.KursorTworzenia, 0, Kursory.Length - 1));
        _kursorP = Lista(Kursory, Math.Clamp(Ustawienia.KursorPomiaru, 0, Kursory.Length - 1));
        _kursorE = Lista(Kursory, Math.Clamp(Ustawienia.KursorEdycji, 0, Kursory.Length - 1));
        _krzyzT = Cb("pełny krzyż", Ustawienia.KursorPelnyKrzyz);
        _krzyzP = Cb("pełny krzyż", Ustawienia.KursorPelnyKrzyzPomiaru);
        _krzyzE = Cb("pełny krzyż", Ustawienia.KursorPelnyKrzyzEdycji);
        // Lays controls out side by side so two of them can share one form row.
        static StackPanel Rzad(params Control[] c) { var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 }; foreach (var x in c) p.Children.Add(x); return p; }
        var mapa = Strona(
            Formularz(("Symbolizacja (.sym)", _sym), ("Plik warstw (.lay)", _lay), ("Skala redakcyjna 1 :", _skala),
                ("Krycie podkładu [%]", _krycie), ("Grubość linii cienkich [px]", _cienkie), ("Grubość linii grubych [px]", _grube),
                ("Kolor tła mapy", _kTla.Przycisk), ("Kolor bloku", _kBloku.Przycisk), ("Kolor aktywnego obiektu", _kAktywnego.Przycisk),
                ("Kolor aktywnego punktu", _kAktywnegoPunktu.Przycisk), ("Kolor aktywnej figury", _kAktywnejFigury.Przycisk),
                ("Kolor obiektów nowych", _kNowego.Przycisk), ("Kolor obiektów zmienionych", _kZmienionego.Przycisk),
                ("Kolor obiektów usuniętych", _kUsunietych.Przycisk), ("Kolor punktów z wysokością", _kPunktuH.Przycisk),
                ("Siatka co X / Y [m]", Rzad(_siatkaDx, _siatkaDy)), ("Kolor siatki", _kSiatki.Przycisk),
                ("Kursor rysowania", Rzad(_kursorT, _krzyzT)), ("Kursor pomiaru", Rzad(_kursorP, _krzyzP)),
                ("Kursor edycji", Rzad(_kursorE, _krzyzE))),
            _markery, _zalamania, _punktyH, _wypelnienia, _budynkiCzerwone, _graniczneKolorem, _pokazNowe, _pokazZmienione,
            _siatka, _siatkaPelna);

        // ---- Edycja ----
        _opisGr = Tekst(opisGranicznikow);
        // Unlike the first line, the second line of the boundary-point description comes from
        // Ustawienia and is exposed through OpisGranicznikow2.
        _opisGr2 = Tekst(Ustawienia.OpisGranicznikow2);
        _zachowajH = Cb("Zachowuj wysokość przesuwanego punktu", Ustawienia.ZachowajWysokosc);
        _przeciecie = Cb("Przecięcie linii dzieli wszystkie przecinane obiekty", Ustawienia.PrzeciecieDoWszystkich);
        // Cb takes a plain bool, so a null setting is first passed as false. The next line then
        // assigns the raw nullable value, so null shows as the indeterminate state that the label
        // describes as "ask".
        _rozliczaniePrzyGranicy = Cb("Rozliczaj użytki przy zmianie granicy (pośrednio — pytaj)", Ustawienia.RozliczaniePrzyGranicy ?? false, true);
        _rozliczaniePrzyGranicy.IsChecked = Ustawienia.RozliczaniePrzyGranicy;
        _autoRelacje = Cb("Relacja budynek → działka wiązana samoczynnie", Ustawienia.AutoRelacjaBudynekDzialka);
        _autoPoleZab = Cb("Pole zabudowy budynku liczone samoczynnie", Ustawienia.AutoPoleZabudowy);
        _autoPoleEw = Cb("Pole ewidencyjne działki liczone samoczynnie", Ustawienia.AutoPoleEwidencyjne);
        _autoRozliczanie = Cb("Rozliczanie użytków do pola działki samoczynnie", Ustawienia.AutoRozliczanieUzytkow);
        _bezOpisuBloku = Cb("Blok bez opisu traktuj jak budynek", Ustawienia.BezOpisuBlokuJakBudynek);
        // Same three-state pattern: created unchecked, then set to the nullable setting so null
        // shows as indeterminate.
        _granicaBezOgraniczen = Cb("Granica bez ograniczeń (pośrednio — pytaj)", false, true);
        _granicaBezOgraniczen.IsChecked = Ustawienia.GranicaBezOgraniczen;
        // Default area precision from 0 to 4 decimal places.
        _dokladnosc = PoleLiczby(Ustawienia.DomyslnaDokladnoscPola, 0, 4, 1, "0");
        // Defaults are looked up by key in Ustawienia; when read back through Pusty, a blank box
        // becomes null.
        _zrodlo = Tekst(Ustawienia.DomyslnaWartosc("zrodlo"));
        _status = Tekst(Ustawienia.DomyslnaWartosc("status"));
        _eksploatacja = Tekst(Ustawienia.DomyslnaWartosc("eksploatacja"));
        _kondygnacje = Tekst(Ustawienia.DomyslnaWartosc("liczbaKondygnacjiPodziemnych"));
        _kZakresu = new PoleKoloru(kolorZakresuPracy);
        // Work-range line width from 0.5 to 20 px in steps of 0.5.
        _szerZakresu = PoleLiczby(szerokoscZakresuPracy, 0.5, 20, 0.5, "0.0");
        _zakresZDzialek = Cb("Zakres pracy z obrysu działek", Ustawienia.ZakresZDzialek);
        // Offset from 0 to 1000 m; the "0.##" format shows up to two decimals.
        _odsuniecie = PoleLiczby(Ustawienia.OdsuniecieZakresu, 0, 1000, 1, "0.##");
        var edycja = Strona(
            Formularz(("Opis punktów granicznych", _opisGr), ("Opis punktów granicznych (2. wiersz)", _opisGr2),
                ("Domyślna dokładność pola (miejsca)", _dokladnosc), ("Domyślne źródło", _zrodlo), ("Domyślny status", _status),
                ("Domyślna eksploatacja", _eksploatacja), ("Domyślne kondygnacje podziemne", _kondygnacje),
                ("Kolor zakresu pracy", _kZakresu.Przycisk), ("Szerokość zakresu pracy [px]", _szerZakresu),
                ("Odsunięcie zakresu od działek [m]", _odsuniecie)),
            _zakresZDzialek, _zachowajH, _przeciecie, _rozliczaniePrzyGranicy, _autoRelacje, _autoPoleZab, _autoPoleEw,
            _autoRozliczanie, _bezOpisuBloku, _granicaBezOgraniczen);

        // ---- Wydruki i wykazy ----
        _naglowek = Tekst(naglowekWydruku);
        _stopka = Tekst(stopkaWydruku);
        _logo = Tekst(Ustawienia.LogoPlik);
        var wybierzLogo = new Button { Content = "Wybierz…" };
        wybierzLogo.Click += async (_, _) =>
        {
            // Uses this window's StorageProvider, limited to PNG and JPEG files.
            var pliki = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Logo na wydrukach",
                FileTypeFilter = [new FilePickerFileType("Obrazy") { Patterns = ["*.png", "*.jpg", "*.jpeg"] }],
            });
            // Only the first picked file is used, and only when it has a local path; cancelling
            // returns an empty list and leaves the text unchanged.
            if (pliki.Count > 0 && pliki[0].TryGetLocalPath() is { } p) _logo.Text = p;
        };
        // Logo height from 5 to 60 mm.
        _wysLogo = PoleLiczby(Ustawienia.LogoWysokoscMm, 5, 60, 1, "0.#");
        _wykazDlaGranic = Cb("Wykaz współrzędnych także dla granic", Ustawienia.WykazDlaGranic);
        // Decimal places for X, Y and H are each limited to 0..4.
        _miejscaXY = PoleLiczby(Ustawienia.WykazMiejscaXY, 0, 4, 1, "0");
        _miejscaH = PoleLiczby(Ustawienia.WykazMiejscaH, 0, 4, 1, "0");
        _szkicGranicy = Cb("Szkic granicy przy wykazie", Ustawienia.SzkicGranicy);
        _deklaracja = Cb("Deklaracja wymiaru w pliku POS", Ustawienia.DeklaracjaWymiaruWPos);
        _bezWysokosci = Cb("Eksport bez wysokości warstw własnych", Ustawienia.EksportBezWysokosciWlasnych);
        var wydruki = Strona(
            Formularz(("Nagłówek wydruku", _naglowek), ("Stopka wydruku", _stopka),
                ("Logo (plik)", Rzad(_logo, wybierzLogo)), ("Wysokość logo [mm]", _wysLogo),
                ("Miejsca po przecinku X, Y", _miejscaXY), ("Miejsca po przecinku H", _miejscaH)),
            _wykazDlaGranic, _szkicGranicy, _deklaracja, _bezWysokosci);

        // ---- Praca ----
        _numerPracy = Tekst(numerPracy);
        // Job purpose, its supplement and the survey date start empty; callers fill them through
        // the matching properties before showing.
        _celPracy = Tekst(null);
        _uzupelnienie = Tekst(null);
        _dataPomiaru = Tekst(null);
        // Multi-line box: AcceptsReturn lets Enter add a line instead of confirming the dialog.
        _dzialki = new TextBox { MinWidth = 300, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 54 };
        var uzytkownicy = Rejestracja.Uzytkownicy;
        // Each profile appears as "company (number)"; the one whose number equals the current
        // registration is preselected, or nothing if none matches.
        _profil = Lista(uzytkownicy.Select(u => $"{u.Firma} ({u.Numer})"), uzytkownicy.ToList().FindIndex(u => u.Numer == Rejestracja.Numer));
        var zmienObraz = new Button { Content = "Zmień obraz projektu…" };
        // Does nothing unless ZmienObrazProjektu is set; after the change finishes, the image is
        // re-read through ObrazProjektu.
        zmienObraz.Click += async (_, _) => { if (ZmienObrazProjektu is { } z) { await z(); _obraz.Source = ObrazProjektu?.Invoke(); } };
        var materialy = new Button { Content = "Otwórz folder materiałów" };
        // Closes with true directly, without calling Zatwierdz, so the caller sees a confirmed
        // dialog with OtworzMaterialy set.
        materialy.Click += (_, _) => { OtworzMaterialy = true; Close(true); };
        var praca = Strona(
            Formularz(("Numer pracy", _numerPracy), ("Cel pracy", _celPracy), ("Uzupełnienie celu", _uzupelnienie),
                ("Data pomiaru", _dataPomiaru), ("Działki", _dzialki), ("Wykonawca (profil)", _profil)),
            new SelectableTextBlock { Text = opisProjektu, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray },
            _obraz, Rzad(zmienObraz, materialy));

        // Tab order fixes the indices 0..4; "Praca" is index 4, which Zatwierdz and
        // WymagajDanychPracy select directly. Each page scrolls independently.
        foreach (var (naglowek, tresc) in new[] { ("Ogólne", ogolne), ("Mapa", mapa), ("Edycja", edycja), ("Wydruki i wykazy", wydruki), ("Praca", praca) })
            _zakladki.Items.Add(new TabItem { Header = naglowek, Content = new ScrollViewer { Content = tresc } });
        _zakladki.SelectedIndex = 0;

        var dok = new DockPanel { Margin = new Thickness(12) };
        // Zatwierdz is the check OkAnuluj uses before confirming.
        var dol = OkAnuluj(this, Zatwierdz);
        // The message is docked to the top and the buttons to the bottom. Both are added before
        // the tabs, so the tab control, as the last child, fills the remaining space.
        DockPanel.SetDock(_wymaganie, Dock.Top);
        DockPanel.SetDock(dol, Dock.Bottom);
        dok.Children.Add(_wymaganie);
        dok.Children.Add(dol);
        dok.Children.Add(_zakladki);
        Content = dok;
        // The image callbacks are assigned after construction, so they are resolved only when the
        // window opens; the change-image button is hidden when no change callback exists.
        Opened += (_, _) => { _obraz.Source = ObrazProjektu?.Invoke(); zmienObraz.IsVisible = ZmienObrazProjektu is not null; };
    }

    /// <summary>
    /// Stacks one tab page's controls vertically with common spacing and margin.
    /// </summary>
    private static StackPanel Strona(params Control[] elementy)
    {
        var p = new StackPanel { Spacing = 8, Margin = new Thickness(10) };
        foreach (var e in elementy) p.Children.Add(e);
        return p;
    }

    /// <summary>
    /// Rejects only when a job number is required and the box is blank or whitespace. In that case
    /// it switches to the "Praca" tab, shows the message and focuses the number box.
    /// </summary>
    private bool Zatwierdz()
    {
        if (_wymagajNumeru && string.IsNullOrWhiteSpace(_numerPracy.Text))
        {
            _zakladki.SelectedIndex = 4;
            _wymaganie.IsVisible = true;
            _numerPracy.Focus();
            return false;
        }
        return true;
    }

    /// <summary>Otwiera zakładkę o numerze zapamiętanym w ustawieniach.</summary>
    public void OtworzZakladke(int zakladka) => _zakladki.SelectedIndex = Math.Clamp(zakladka, 0, _zakladki.ItemCount - 1);

    /// <summary>Okno otwarte, bo czynność wymaga danych pracy: komunikat, zakładka „Praca” i obowiązkowy numer pracy.</summary>
    /// <param name="najpierwOperat">Najpierw dane operatu (cel pracy) zamiast numeru.</param>
    public void WymagajDanychPracy(string powod, bool najpierwOperat)
    {
        // The text shown at the top explains why the data is needed; once set, the job number
        // becomes mandatory.
        _wymaganie.Text = powod;
        _wymaganie.IsVisible = true;
        _wymagajNumeru = true;
        _zakladki.SelectedIndex = 4;
        // Focus is deferred to Opened so it lands once the window is shown. najpierwOperat picks
        // the purpose box instead of the number, and each call adds one more handler.
        Opened += (_, _) => (najpierwOperat ? _celPracy : _numerPracy).Focus();
    }

    /// <summary>
    /// Shows the window modally over the owner; the result is true only after confirmation or the
    /// materials button.
    /// </summary>
    public Task<bool> Pokaz(Window wlasciciel) => ShowDialog<bool>(wlasciciel);

    // ---- Wartości ustawiane przed pokazaniem i odczytywane po nim ----
    public uint KolorTla { get => _kTla.Wartosc; set => _kTla.Ustaw(value); }
    /// <summary>
    /// A null text reads as an empty string.
    /// </summary>
    public string OpisGranicznikow2 { get => _opisGr2.Text ?? ""; set => _opisGr2.Text = value; }
    public uint KolorUsunietych { get => _kUsunietych.Wartosc; set => _kUsunietych.Ustaw(value); }
    /// <summary>
    /// With no selection the getter returns 0; the setter clamps into 0..2.
    /// </summary>
    public int KursorTworzenia { get => Math.Max(0, _kursorT.SelectedIndex); set => _kursorT.SelectedIndex = Math.Clamp(value, 0, Kursory.Length - 1); }
    public int KursorPomiaru { get => Math.Max(0, _kursorP.SelectedIndex); set => _kursorP.SelectedIndex = Math.Clamp(value, 0, Kursory.Length - 1); }
    public int KursorEdycji { get => Math.Max(0, _kursorE.SelectedIndex); set => _kursorE.SelectedIndex = Math.Clamp(value, 0, Kursory.Length - 1); }
    public bool KursorPelnyKrzyz { get => _krzyzT.IsChecked == true; set => _krzyzT.IsChecked = value; }
    public bool KursorPelnyKrzyzPomiaru { get => _krzyzP.IsChecked == true; set => _krzyzP.IsChecked = value; }
    public bool KursorPelnyKrzyzEdycji { get => _krzyzE.IsChecked == true; set => _krzyzE.IsChecked = value; }
    public bool ZakresZDzialek { get => _zakresZDzialek.IsChecked == true; set => _zakresZDzialek.IsChecked = value; }
    /// <summary>
    /// NumericUpDown holds a nullable decimal: an empty value reads as 0, and the setter converts
    /// back to decimal.
    /// </summary>
    public double OdsuniecieZakresu { get => (double)(_odsuniecie.Value ?? 0); set => _odsuniecie.Value = (decimal)value; }
    /// <summary>Obraz projektu do pokazania na zakładce „Praca” (null — bez obrazu).</summary>
    public Func<Bitmap?>? ObrazProjektu { get; set; }
    /// <summary>Zmiana obrazu projektu (wybór pliku po stronie wołającego).</summary>
    public Func<Task>? ZmienObrazProjektu { get; set; }
    public uint KolorAktywnejFigury { get => _kAktywnejFigury.Wartosc; set => _kAktywnejFigury.Ustaw(value); }
    public bool PokazNowe { get => _pokazNowe.IsChecked == true; set => _pokazNowe.IsChecked = value; }
    public bool PokazZmienione { get => _pokazZmienione.IsChecked == true; set => _pokazZmienione.IsChecked = value; }
    public bool BezOpisuBlokuJakBudynek { get => _bezOpisuBloku.IsChecked == true; set => _bezOpisuBloku.IsChecked = value; }
    public bool AutoRozliczanieUzytkow { get => _autoRozliczanie.IsChecked == true; set => _autoRozliczanie.IsChecked = value; }
    /// <summary>Opcje operatu — okno przenosi je bez zmian.</summary>
    public OpcjeOperatu Operat { get; set; } = null!;
    /// <summary>
    /// Through Pusty, blank or whitespace-only text reads as null and other text is trimmed, e.g. "
    /// Gr 5 " gives "Gr 5".
    /// </summary>
    public string? CelPracy { get => Pusty(_celPracy); set => _celPracy.Text = value; }
    public string? UzupelnienieCelu { get => Pusty(_uzupelnienie); set => _uzupelnienie.Text = value; }
    public string? DataPomiaru { get => Pusty(_dataPomiaru); set => _dataPomiaru.Text = value; }
    public string? Dzialki { get => Pusty(_dzialki); set => _dzialki.Text = value; }

    /// <summary>
    /// Whitespace-only text gives null; anything else is returned trimmed.
    /// </summary>
    private static string? Pusty(TextBox t) => string.IsNullOrWhiteSpace(t.Text) ? null : t.Text.Trim();
    /// <summary>
    /// An empty field reads as 0.
    /// </summary>
    private static double WartoscPola(NumericUpDown n) => (double)(n.Value ?? 0);

    // ---- Wyniki ----
    public int BiezacaZakladka => Math.Max(0, _zakladki.SelectedIndex);
    /// <summary>
    /// Set only by the materials button, just before it closes the window.
    /// </summary>
    public bool OtworzMaterialy { get; private set; }
    /// <summary>Numer wybranego profilu wykonawcy, gdy inny niż bieżący; inaczej null.</summary>
    public string? WybranyProfilNumer =>
        _profil.SelectedIndex >= 0 && Rejestracja.Uzytkownicy.ElementAtOrDefault(_profil.SelectedIndex) is { } u && u.Numer != Rejestracja.Numer ? u.Numer : null;
    public string? WybranyNumerPracy => Pusty(_numerPracy);
    public string WybranyNaglowek => _naglowek.Text ?? "";
    /// <summary>
    /// The cast to int truncates toward zero.
    /// </summary>
    public int WybranaKopiaMinuty => (int)WartoscPola(_kopia);
    public string? WybraneLogo => Pusty(_logo);
    public double WybranaWysokoscLogo => WartoscPola(_wysLogo);
    public uint WybranyKolorNowego => _kNowego.Wartosc;
    public uint WybranyKolorZmienionego => _kZmienionego.Wartosc;
    public uint WybranyKolorUsunietych => _kUsunietych.Wartosc;
    /// <summary>
    /// Index 1 means grads; any other index, including no selection, means degrees.
    /// </summary>
    public JednostkaKata WybranaJednostka => _jednostka.SelectedIndex == 1 ? JednostkaKata.Grady : JednostkaKata.Stopnie;
    public bool WybraneOstrzeganie => _ostrzegaj.IsChecked == true;
    public bool WybraneMarkeryPunktow => _markery.IsChecked == true;
    public bool WybraneZalamania => _zalamania.IsChecked == true;
    public bool WybranePunktyZWysokoscia => _punktyH.IsChecked == true;
    public uint WybranyKolorPunktuZWysokoscia => _kPunktuH.Wartosc;
    public bool WybranePokazCofnij => _cofnij.IsChecked == true;
    public bool WybranePokazZoom => _zoom.IsChecked == true;
    public bool WybranePokazOtworz => _otworz.IsChecked == true;
    public bool WybraneUkladWarstw => _ukladWarstw.IsChecked == true;
    public bool WybranyBezWysokosciWlasnych => _bezWysokosci.IsChecked == true;
    public bool WybranaDeklaracjaWymiaru => _deklaracja.IsChecked == true;
    public bool WybraneSprawdzajWydania => _wydania.IsChecked == true;
    /// <summary>
    /// Turns the percentage back into a fraction, e.g. 60 gives 0.6.
    /// </summary>
    public double WybraneKryciePodkladu => WartoscPola(_krycie) / 100;
    public double WybranaGruboscCienkich => WartoscPola(_cienkie);
    public double WybranaGruboscGrubych => WartoscPola(_grube);
    public string WybranyOpisGranicznikow => _opisGr.Text ?? "";
    public bool WybranePrzejmowanieZalacznikow => _przejmuj.IsChecked == true;
    public uint WybranyKolorBloku => _kBloku.Wartosc;
    public bool WybraneOstrzeganieUsuwania => _ostrzegajGml.IsChecked == true;
    public bool WybraneWypelnienia => _wypelnienia.IsChecked == true;
    public bool WybraneBudynkiCzerwone => _budynkiCzerwone.IsChecked == true;
    public bool WybranePunktyGraniczneKolorem => _graniczneKolorem.IsChecked == true;
    public bool WybranaSiatka => _siatka.IsChecked == true;
    public double WybranySiatkaDx => WartoscPola(_siatkaDx);
    public double WybranySiatkaDy => WartoscPola(_siatkaDy);
    public uint WybranyKolorSiatki => _kSiatki.Wartosc;
    public bool WybranaSiatkaPelna => _siatkaPelna.IsChecked == true;
    public string WybranaStopka => _stopka.Text ?? "";
    public bool WybraneZachowanieWysokosci => _zachowajH.IsChecked == true;
    public bool WybranePrzeciecieDoWszystkich => _przeciecie.IsChecked == true;
    /// <summary>
    /// Keeps the three-state value: null means the indeterminate "ask" state.
    /// </summary>
    public bool? WybraneRozliczaniePrzyGranicy => _rozliczaniePrzyGranicy.IsChecked;
    public bool WybraneAutoRelacjeBudynku => _autoRelacje.IsChecked == true;
    public bool WybraneAutoPoleZabudowy => _autoPoleZab.IsChecked == true;
    public bool WybraneAutoPoleEwidencyjne => _autoPoleEw.IsChecked == true;
    public int WybranaDomyslnaDokladnoscPola => (int)WartoscPola(_dokladnosc);
    public string? WybraneDomyslneZrodlo => Pusty(_zrodlo);
    public string? WybranyDomyslnyStatus => Pusty(_status);
    public string? WybranaDomyslnaEksploatacja => Pusty(_eksploatacja);
    public string? WybraneKondygnacjePodziemne => Pusty(_kondygnacje);
    /// <summary>
    /// Three-state like the one above, with null for the indeterminate choice.
    /// </summary>
    public bool? WybranaGranicaBezOgraniczen => _granicaBezOgraniczen.IsChecked;
    public bool WybranyWykazDlaGranic => _wykazDlaGranic.IsChecked == true;
    public int WybraneMiejscaXY => (int)WartoscPola(_miejscaXY);
    public int WybraneMiejscaH => (int)WartoscPola(_miejscaH);
    public bool WybranySzkicGranicy => _szkicGranicy.IsChecked == true;
    public uint WybranyKolorAktywnego => _kAktywnego.Wartosc;
    public uint WybranyKolorPunktu => _kAktywnegoPunktu.Wartosc;
    public uint WybranyKolorZakresu => _kZakresu.Wartosc;
    public double WybranaSzerokoscZakresu => WartoscPola(_szerZakresu);
    /// <summary>
    /// The field allows 100..100000, and the cast truncates any fraction.
    /// </summary>
    public int WybranaSkalaRedakcyjna => (int)WartoscPola(_skala);
    /// <summary>
    /// The selected index maps back to the full path; no selection gives null.
    /// </summary>
    public string? WybranaSymbolizacja => _sym.SelectedIndex >= 0 ? _plikiSym[_sym.SelectedIndex] : null;
    /// <summary>
    /// Same mapping for the layer file list.
    /// </summary>
    public string? WybranyLay => _lay.SelectedIndex >= 0 ? _plikiLay[_lay.SelectedIndex] : null;
}
