/*
 * Keeps the main window's surroundings in step with the map and the working layers: the title, the
 * status bar, the toolbar highlights and tooltips, the rebuilt submenus, the start button and
 * recent-project tiles on the empty map, and the drawing bar over the map. Most controls are
 * created on first use and cached in nullable fields, and later calls only update them. Some of
 * them live in the layout and are looked up by name. Handlers that must be attached once are
 * guarded by a bool field or by a control's Tag. The methods read shared state (_obszar working
 * layers, _mapa, _projektAktywny, _tylkoPodglad, _daneWlasneWl) and often finish by calling
 * AktualizujMenu or another refresh.
 */
using System.Globalization;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Okno główne: tytuł, pasek stanu (skala, układ, postęp), odświeżanie belki i menu, kafelki ostatnich
/// projektów i przycisk startowy na pustej mapie, pasek rysowania nad mapą, widoczność grup warstw.
/// </summary>
public partial class MainWindow
{
    /// <summary>Tło przycisku belki, którego dane są widoczne.</summary>
    private static readonly IBrush PodswietleniePrzycisku = new SolidColorBrush(Color.FromArgb(0x60, 0x33, 0x99, 0xFF));

    /// <summary>Nazwa warstwy kosza: obiekty GML usunięte w tej pracy, do przywrócenia.</summary>
    private const string NazwaWarstwyKosza = "Kosz — usunięte obiekty GML";

    /// <summary>
    /// Status bar labels, created on the first refresh by EtykietaStanu and reused after that.
    /// </summary>
    private TextBlock? _lblSkala, _lblUklad;
    /// <summary>
    /// Indeterminate progress bar placed in the status bar on the first PostepStart.
    /// </summary>
    private ProgressBar? _postep;
    /// <summary>
    /// Nesting depth of PostepStart/PostepStop pairs. The bar and the wait cursor change only when
    /// it moves between 0 and 1.
    /// </summary>
    private int _postepLicznik;
    /// <summary>
    /// Overlay canvas over the map. It is either taken from the layout or created once in the map's
    /// parent panel.
    /// </summary>
    private Canvas? _nakladkaMapy;
    private Button? _przyciskStartowy;
    private WrapPanel? _kafelki;
    private Border? _pasekRysowania;
    private TextBlock? _pasekRysowaniaOpis;
    private StackPanel? _pasekRysowaniaPrzyciski;
    /// <summary>
    /// The "Twórz na warstwie" submenu item is inserted into the Twórz menu only once. After that
    /// only its children are rebuilt.
    /// </summary>
    private MenuItem? _miTworzNaWarstwie;
    /// <summary>
    /// Set while OdswiezPodklad assigns CbPodklad.IsChecked, so the checkbox handler can tell a
    /// programmatic change from a user click.
    /// </summary>
    private bool _odswiezamPodklad;

    // ---------------- tytuł i pasek stanu ----------------

    /// <summary>Tytuł okna: projekt (z gwiazdką, gdy są zmiany), tryb podglądu i obiekt aktywny.</summary>
    private void AktualizujTytul()
    {
        // Preview mode takes precedence over the project name. In preview the set name is appended
        // only when it is non-empty.
        var sb = new StringBuilder("DalviBex");
        if (_tylkoPodglad)
            sb.Append(" — podgląd").Append(_obszar.NazwaZestawu is { Length: > 0 } n ? ": " + n : "");
        else if (_projektAktywny)
        {
            // A project that has never been saved has no path, so a fixed "nowy projekt" is shown
            // instead of a file name.
            string nazwa = _sciezkaProjektu is { Length: > 0 } s ? Path.GetFileNameWithoutExtension(s) : "nowy projekt";
            sb.Append(" — ").Append(nazwa);
            // The asterisk follows JestCoZapisac, so the title has to be refreshed after every
            // change to the saved state.
            if (JestCoZapisac()) sb.Append(" *");
        }
        // An active GML object wins over a selected figure. Only one bracketed part is ever
        // appended.
        if (_aktywny is { } a)
            sb.Append("  [").Append(OpisObiektu(a)).Append(']');
        else if (_mapa.WybranaFigura is { } f)
            sb.Append("  [").Append(f.Kod ?? f.Numer ?? "figura").Append(" — „").Append(_mapa.WybranaFiguraWarstwa?.Nazwa).Append("”]");
        // Example: saved project "dzialka" with unsaved changes and no selection gives "DalviBex —
        // dzialka *".
        Title = sb.ToString();
    }

    /// <summary>Krótki opis obiektu GML: kod z katalogu mapy (albo klasa) i numer/identyfikator.</summary>
    private string OpisObiektu(ObiektGml o)
    {
        // With _katMapy null, or when no catalogue code matches the class and the attributes, the
        // bare class name is used.
        var kod = _katMapy?.Dopasuj(o.NazwaKlasy, a => o.Atrybut(a));
        string nazwa = kod is null ? o.NazwaKlasy : kod.Kod + " " + kod.Nazwa;
        // The ?? chain skips only nulls. An empty idDzialki therefore stops the search, and the
        // next line then drops the number altogether.
        string? numer = o.Atrybut("idDzialki") ?? o.Atrybut("idPunktu") ?? o.Atrybut("idBudynku") ?? o.Atrybut("numer");
        return numer is { Length: > 0 } ? nazwa + " " + numer : nazwa;
    }

    /// <summary>Pasek stanu dla aktywnego punktu, aktywnej figury albo obiektu.</summary>
    private void AktualizujStatusAktywnego()
    {
        // Priority is active point, then selected figure, then active GML object. When none of
        // them applies, the status text is left as it was.
        if (_mapa.MaAktywnyPunkt)
            _status.Text = _mapa.OpisAktywnegoPunktu();
        else if (_mapa.WybranaFigura is { } f)
            _status.Text = $"{f.Kod ?? f.Numer ?? "figura"} — {Polszczyzna.DoMowy(f.LiczbaWierzcholkow(), "punkt", "punkty", "punktów")}, " +
                           $"warstwa „{_mapa.WybranaFiguraWarstwa?.Nazwa}”.";
        else if (_aktywny is { } a)
            _status.Text = OpisObiektu(a) + " — " + a.GmlId + ". Edycja atrybutów: E, punkty: Tab.";
    }

    /// <summary>Skala widoku na pasku stanu.</summary>
    private void OdswiezSkale()
    {
        // Null only when the status bar's parent is not a DockPanel. In that case nothing is shown
        // and creation is retried on the next call.
        var l = EtykietaStanu(ref _lblSkala, "skala widoku — zmienia ją kółko myszy, +/−, F5; klik — skala 1:N");
        if (l is null) return;
        // The method runs on every view change. The Tag marks the label as wired, so the click
        // handler is attached only once.
        if (l.Tag is null)
        {
            l.Tag = "skala";
            l.PointerPressed += async (_, _) => await UstawSkale(new OknoSkala(_mapa.AktualnaSkala));
        }
        // mianownik skali z szerokości widoku w terenie i na ekranie
        var zakres = _mapa.WidocznyZakres();
        // The Y span of the visible extent is treated as the ground width. Metres times 1000 gives
        // millimetres, times pixels per mm gives screen pixels, and dividing by the control width
        // gives the denominator. Example: if PikseleNaMm were 4, a 250 m span in a 1000 px wide
        // map gives 250*1000*4/1000 = 1000.
        double skala = zakres.Pusta || _mapa.Bounds.Width < 1 ? 0
            : (zakres.MaxY - zakres.MinY) * 1000 * StandardMapy.PikseleNaMm / _mapa.Bounds.Width;
        // A zero or non-finite result (empty extent, width under 1 px) clears the label rather
        // than showing "1:0" or "1:∞". Otherwise the value is rounded and grouped with the Polish
        // culture.
        l.Text = skala > 0 && double.IsFinite(skala) ? "1:" + Math.Round(skala).ToString("N0", TextUtil.PL) : "";
    }

    /// <summary>Okno skali z paska stanu: widok przybliżony wokół środka do skali 1:N.</summary>
    private async Task UstawSkale(OknoSkala okno)
    {
        // Nothing happens if the dialog is cancelled, the entered denominator is missing or not
        // positive, or the current scale is unknown (≤ 0). Each of these would give a meaningless
        // ratio.
        if (!await okno.Pokaz(this) || okno.Wynik is not > 0 || _mapa.AktualnaSkala <= 0) return;
        // The zoom factor is the ratio of current to requested denominator. Example: going from
        // 1:2000 to 1:500 passes 2000/500 = 4.
        _mapa.ZoomWokolSrodka(_mapa.AktualnaSkala / okno.Wynik.Value);
        OdswiezSkale();
    }

    /// <summary>Układ współrzędnych na pasku stanu; ostrzeżenie, gdy dane są w innym układzie niż ustawiony.</summary>
    private void OdswiezUklad()
    {
        var l = EtykietaStanu(ref _lblUklad, "układ współrzędnych — Opcje → Ogólne");
        if (l is null) return;
        // EPSG code 0 for the data is never treated as a mismatch. Only a non-zero code that
        // differs from the settings turns the label red.
        int epsg = Ustawienia.UkladEPSG, danych = _obszar.UkladEPSG;
        l.Text = OpisEpsg(epsg);
        bool niezgodny = danych != 0 && danych != epsg;
        l.Foreground = niezgodny ? Brushes.Firebrick : null;
        ToolTip.SetTip(l, niezgodny
            ? $"Dane GML są w układzie {OpisEpsg(danych)}, a w ustawieniach jest {OpisEpsg(epsg)} (Opcje → Ogólne)."
            : "Układ współrzędnych — Opcje → Ogólne");
    }

    /// <summary>
    /// The four PL-2000 zone codes map to zones 5–8 by subtracting 2171, so EPSG:2178 is shown as
    /// "PL-2000 strefa 7 (EPSG:2178)". Any other code except 2180 is shown as the raw number.
    /// </summary>
    private static string OpisEpsg(int epsg) => epsg is >= 2176 and <= 2179
        ? $"PL-2000 strefa {epsg - 2171} (EPSG:{epsg})"
        : epsg == 2180 ? "PL-1992 (EPSG:2180)" : $"EPSG:{epsg}";

    /// <summary>Etykieta po prawej stronie paska stanu, zakładana przy pierwszym użyciu.</summary>
    private TextBlock? EtykietaStanu(ref TextBlock? pole, string podpowiedz)
    {
        // The field is passed by ref, so each caller keeps its own label, and the first call
        // stores the new control straight into that caller's field.
        if (pole is not null) return pole;
        // Nothing is cached here, so a later call can still create the label once the status bar
        // sits in a DockPanel.
        if (_status.Parent is not DockPanel stan) return null;
        pole = new TextBlock { Margin = new Thickness(10, 2), VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.Gray };
        ToolTip.SetTip(pole, podpowiedz);
        DockPanel.SetDock(pole, Dock.Right);
        // Inserting at the front keeps the panel's existing last child last. Among right-docked
        // children the first one sits outermost, so the most recently created item ends up at the
        // far right.
        stan.Children.Insert(0, pole);
        return pole;
    }

    /// <summary>Wskaźnik pracy (np. wczytywania plików) na pasku stanu; wywołania można zagnieżdżać.</summary>
    private void PostepStart()
    {
        // Post-increment: only the outermost call goes past this line. Nested calls only raise the
        // counter.
        if (_postepLicznik++ > 0) return;
        // The bar is created once, and only if the status bar's parent is a DockPanel. Without it
        // only the cursor changes.
        if (_postep is null && _status.Parent is DockPanel stan)
        {
            _postep = new ProgressBar { IsIndeterminate = true, Width = 120, Height = 10, Margin = new Thickness(8, 0), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(_postep, Dock.Right);
            stan.Children.Insert(0, _postep);
        }
        // Both flags are set together because PostepStop switches off IsIndeterminate as well as
        // visibility.
        if (_postep is not null) _postep.IsVisible = _postep.IsIndeterminate = true;
        Cursor = new Cursor(StandardCursorType.Wait);
    }

    private void PostepStop()
    {
        // The zero check keeps an unmatched Stop from driving the counter negative. Example:
        // Start, Start, Stop leaves 1 and the bar stays; the second Stop reaches 0 and hides it.
        if (_postepLicznik == 0 || --_postepLicznik > 0) return;
        if (_postep is not null) _postep.IsVisible = _postep.IsIndeterminate = false;
        Cursor = Cursor.Default;
    }

    /// <summary>Komunikat „nic do pokazania” w okienku z jednym przyciskiem.</summary>
    private async Task PustyWykaz(string tytul, string tresc)
    {
        // The message is written to the log before the dialog is awaited, so it is recorded even
        // if the dialog is never answered.
        Dziennik.Zapisz(tytul + ": " + tresc);
        await new OknoPotwierdzenie(tytul, tresc, "OK", "", false).Pokaz(this);
    }

    // ---------------- napisy i drobiazgi ----------------

    /// <summary>Tekst bez polskich znaków diakrytycznych.</summary>
    internal static string BezOgonkow(string tekst)
    {
        // The two strings are parallel, 18 characters each. A character's index in z selects its
        // replacement in na, e.g. 'ł' at index 3 becomes 'l'. Characters not found pass through
        // unchanged.
        const string z = "ąćęłńóśźżĄĆĘŁŃÓŚŹŻ", na = "acelnoszzACELNOSZZ";
        var sb = new StringBuilder(tekst.Length);
        foreach (char c in tekst)
        {
            int i = z.IndexOf(c);
            sb.Append(i >= 0 ? na[i] : c);
        }
        return sb.ToString();
    }

    /// <summary>Tekst skrócony do <paramref name="maks"/> znaków z wielokropkiem.</summary>
    internal static string Skroc(string tekst, int maks) =>
        tekst.Length <= maks ? tekst : tekst[..Math.Max(0, maks - 1)].TrimEnd() + "…";

    /// <summary>Liczba w kulturze niezmiennej (CSS, adresy).</summary>
    internal static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Nagłówek pozycji menu: pole wyboru z tekstem; zmiana stanu woła <paramref name="poZmianie"/>.</summary>
    internal static Panel CheckboxNaglowek(bool stan, string tekst, Action<bool> poZmianie)
    {
        // The handler reads the box state at the time of the event. Because of "== true", an
        // indeterminate (null) state reaches the callback as false.
        var pole = new CheckBox { IsChecked = stan, Content = tekst, VerticalAlignment = VerticalAlignment.Center };
        pole.IsCheckedChanged += (_, _) => poZmianie(pole.IsChecked == true);
        // Wrapping the box in a panel lets it serve as a menu item header.
        return new StackPanel { Orientation = Orientation.Horizontal, Children = { pole } };
    }

    /// <summary>Nazwa grupy warstw w komunikatach.</summary>
    internal static string NaglowekGrupy(GrupaWarstwy grupa) => grupa switch
    {
        GrupaWarstwy.DanePomiarowe => "Dane pomiarowe",
        GrupaWarstwy.Projekty => "Projekty",
        GrupaWarstwy.Szkic => "Szkice",
        GrupaWarstwy.DaneWlasne => "Dane własne",
        _ => "Rysunek",
    };

    /// <summary>Przycisk belki, który rządzi widocznością grupy.</summary>
    internal static string PrzyciskGrupy(GrupaWarstwy grupa) => grupa switch
    {
        GrupaWarstwy.DanePomiarowe => "Dane pomiarowe",
        GrupaWarstwy.Projekty => "Projekty",
        _ => "Dane własne",
    };

    /// <summary>Nazwa kontrolki belki dla grupy (prawy klik na niej daje wykaz warstw grupy).</summary>
    private static string NazwaPrzyciskuGrupy(GrupaWarstwy grupa) => grupa switch
    {
        GrupaWarstwy.DanePomiarowe => "BtnDanePomiarowe",
        GrupaWarstwy.Projekty => "BtnProjekty",
        _ => "BtnDaneWlasne",
    };

    /// <summary>Czy warstwa należy do grupy przycisku — „Dane własne” obejmują też zwykły rysunek i szkice.</summary>
    private static bool WarstwaPrzycisku(WarstwaRobocza w, GrupaWarstwy grupa) => !w.Uslugowa &&
        (grupa == GrupaWarstwy.DaneWlasne
            ? w.Grupa is GrupaWarstwy.DaneWlasne or GrupaWarstwy.Brak or GrupaWarstwy.Szkic
            : w.Grupa == grupa);

    /// <summary>Czy rozmiar okna to cały obszar roboczy ekranu (okno rozciągnięte, choć nie zmaksymalizowane).</summary>
    private bool PelnyEkran(double szer, double wys)
    {
        // Falls back to the primary screen when the window's screen cannot be found. With no
        // screen at all, the window is never treated as filling it.
        var ekran = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (ekran is null) return false;
        // A zero or negative scaling is replaced by 1, so the division below cannot blow up.
        double skala = ekran.Scaling > 0 ? ekran.Scaling : 1;
        // The working area in device pixels is divided by the scaling and compared with the
        // window's logical size, with slack of 2 in width and 40 in height. Example: 1920×1040 at
        // 1.25 gives 1536×832, so a 1535×800 window counts as full.
        return szer >= ekran.WorkingArea.Width / skala - 2 && wys >= ekran.WorkingArea.Height / skala - 40;
    }

    /// <summary>Zapamiętuje rozmiar i położenie okna w stanie zwykłym (do powrotu z maksymalizacji).</summary>
    private void ZapiszRozmiarZwykly()
    {
        // Maximized or minimized windows, and normal windows stretched across the working area,
        // are skipped. Otherwise the size remembered for restoring would be overwritten with a
        // full-screen size.
        if (WindowState != WindowState.Normal || PelnyEkran(ClientSize.Width, ClientSize.Height)) return;
        _ostatniZwykly = (ClientSize.Width, ClientSize.Height, Position.X, Position.Y);
        Dziennik.Diag($"Okno — rozmiar zwykły {ClientSize.Width:0}×{ClientSize.Height:0} @ {Position.X},{Position.Y}");
    }

    // ---------------- ikony z konfiguracji ----------------

    /// <summary>Ikona PNG z katalogu konfiguracji (<c>Konfiguracja/Ikony</c> albo sam katalog); null, gdy jej nie ma.</summary>
    private Bitmap? IkonaKonfig(string nazwaPliku)
    {
        // The Ikony subfolder is searched before the configuration folder itself. The first file
        // that loads wins.
        foreach (var kat in new[] { Path.Combine(KatalogiAplikacji.KonfiguracjaWbudowana, "Ikony"), KatalogiAplikacji.KonfiguracjaWbudowana })
        {
            var plik = Path.Combine(kat, nazwaPliku);
            if (!File.Exists(plik)) continue;
            // A file that exists but fails to decode is logged, and the search moves on to the
            // next folder instead of failing.
            try { return new Bitmap(plik); }
            catch (Exception ex) { Diagnostyka.Loguj(ex, "Ikona " + nazwaPliku); }
        }
        return null;
    }

    /// <summary>Ikona pustej mapy (PNG z konfiguracji).</summary>
    private Bitmap? IkonaStartowaPng() => IkonaKonfig("start.png") ?? IkonaKonfig("dalvibex.png");

    /// <summary>Rezerwowa ikona pustej mapy, gdy PNG brak: znak strzałki północy z biblioteki wbudowanej.</summary>
    private ZnakUmowny? IkonaStartowa() => StrzalkaPolnocy.Znak;

    /// <summary>Projekt ma miejsce na dokumenty operatu (projekt otwarty, nie podgląd, wydanie z operatem).</summary>
    private bool DokumentyDostepne => _projektAktywny && !_tylkoPodglad && FunkcjeWersji.OperatDostepny;

    // ---------------- belka: kolory i stany przycisków ----------------

    /// <summary>Stan przycisków grup warstw na belce wg widoczności warstw; prawy klik na belce daje wykaz warstw.</summary>
    private void KolorDaneWlasne()
    {
        // All button states below come from the same layer list, read once at the start.
        var warstwy = _obszar.Robocza.Warstwy;
        // Through WarstwaPrzycisku, the own-data group also takes ungrouped and sketch layers,
        // while service layers are left out.
        var wlasne = warstwy.Where(w => WarstwaPrzycisku(w, GrupaWarstwy.DaneWlasne)).ToList();
        // The highlight needs both the global own-data switch and at least one visible, non-empty
        // layer. A visible but empty layer does not count.
        bool widac = _daneWlasneWl && wlasne.Any(w => w.Widoczna && !w.Pusta);
        _btnDaneWlasne.Background = widac ? PodswietleniePrzycisku : null;
        ToolTip.SetTip(_btnDaneWlasne, wlasne.Count == 0 ? "Dane własne — brak warstw"
            : $"Dane własne: {Polszczyzna.DoMowy(wlasne.Count, "warstwa", "warstwy", "warstw")}" +
              (_daneWlasneWl ? "" : " (ukryte)") + ". Prawy klik na belce — wykaz warstw.");
        // The GML button reflects only the global switch, not any particular layer.
        if (_btnGml is not null) _btnGml.Background = _daneWlasneWl ? PodswietleniePrzycisku : null;
        foreach (var grupa in new[] { GrupaWarstwy.DanePomiarowe, GrupaWarstwy.Projekty })
        {
            // Group buttons missing from the layout are skipped quietly.
            if (this.FindControl<ToggleButton>(NazwaPrzyciskuGrupy(grupa)) is not { } tg) continue;
            var wGrupie = warstwy.Where(w => WarstwaPrzycisku(w, grupa)).ToList();
            // A group with no layers hides and disables its button, so the button does not stay
            // checked with nothing to show.
            tg.IsVisible = tg.IsEnabled = wGrupie.Count > 0;
            // Checked requires the global switch as well. With own data switched off, every group
            // button shows unchecked even if its layers are marked visible.
            tg.IsChecked = wGrupie.Count > 0 && _daneWlasneWl && wGrupie.Any(w => w.Widoczna);
        }
        _belkaZWyborem = _projektAktywny && !_tylkoPodglad;
        // Chained here so the "Osnowy i granice" button is refreshed whenever the other group
        // buttons are.
        KolorOsnowyGranice();
    }

    /// <summary>Przycisk „Osnowy i granice” podświetlony, gdy pobrane dane mapy zasadniczej są widoczne.</summary>
    private void KolorOsnowyGranice()
    {
        // Without this button in the layout, nothing is refreshed.
        if (this.FindControl<Button>("BtnOsnowyGranice") is not { } b) return;
        b.IsVisible = _projektAktywny && !_tylkoPodglad;
        // Registers are collected from the WFS sources of the base-map catalogue, without empties
        // and ignoring case.
        var rejestry = _katMapaZas.Zrodla.Select(z => z.Rejestr ?? "").Where(r => r.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Downloaded layers are recognised only by a register matching one of those sources, not
        // by name or group.
        var pobrane = _obszar.Robocza.Warstwy.Where(w => w.Rejestr is { Length: > 0 } r && rejestry.Contains(r)).ToList();
        b.Background = pobrane.Any(w => w.Widoczna && !w.Pusta) ? PodswietleniePrzycisku : null;
        // The tooltip counts the features summed over all matching layers, whether those layers
        // are visible or not.
        ToolTip.SetTip(b, pobrane.Count == 0 ? "Osnowy i granice — pobierz z usług WFS"
            : $"Osnowy i granice: pobrano {Polszczyzna.DoMowy(pobrane.Sum(w => w.Featury.Count), "obiekt", "obiekty", "obiektów")}.");
    }

    /// <summary>Pozycje menu kosza: ptaszek przy „Pokaż kosz”, gdy warstwa kosza jest widoczna.</summary>
    private void KolorKosz()
    {
        // The check mark needs both the map's trash switch and at least one visible, non-empty
        // trash layer.
        bool widac = _mapa.KoszWidoczny && WarstwyKosza().Any(w => w.Widoczna && !w.Pusta);
        if (this.FindControl<Control>("BtnKosz") is { } btn)
        {
            if (btn is Button b) b.Background = widac ? PodswietleniePrzycisku : null;
            // The button shows whenever some trash layer has content, regardless of the switch, so
            // the trash can still be opened.
            btn.IsVisible = WarstwyKosza().Any(w => !w.Pusta);
        }
        if (this.FindControl<MenuItem>("MiPokazKosz") is { } mi)
            mi.Icon = widac ? new TextBlock { Text = "✓" } : null;
    }

    /// <summary>
    /// Odtwarza warstwę kosza z obiektów GML usuniętych w tej pracy: każdy obiekt staje się figurą
    /// (z <c>gml:id</c> i znacznikiem „usunięty”), którą da się przywrócić z menu figury.
    /// </summary>
    private void OdswiezKosz()
    {
        // Nothing is collected for an empty work area. Otherwise deleted objects are gathered
        // across all loaded bases.
        List<ObiektGml> usuniete = _obszar.Pusty ? [] : ObiektyWykreslone(_obszar.WczytaneBazy.ToArray());
        // An existing trash layer is reused, found first through WarstwyKosza and then by its
        // fixed name, so repeated calls do not add a second one.
        var kosz = WarstwyKosza().FirstOrDefault()
                   ?? _obszar.Robocza.Warstwy.FirstOrDefault(w => w.Nazwa == NazwaWarstwyKosza);
        if (kosz is null)
        {
            // When no trash layer exists and nothing has been deleted, no layer is created. Only a
            // message is shown.
            if (usuniete.Count == 0) { _status.Text = "Kosz jest pusty — w tej pracy nie usunięto żadnego obiektu GML."; return; }
            // A service layer is left out of the group buttons, their menus and the "Twórz na
            // warstwie" list.
            kosz = new WarstwaRobocza { Nazwa = NazwaWarstwyKosza, Uslugowa = true };
            _obszar.Robocza.Warstwy.Add(kosz);
        }
        // Points, lines, outlines and fills all take the single colour from the settings, so
        // deleted objects stand out uniformly.
        uint kolor = Ustawienia.KolorUsunietych;
        kosz.Styl.Punkt.KolorArgb = kolor;
        kosz.Styl.Linia.KolorArgb = kolor;
        kosz.Styl.Powierzchnia.Obrys.KolorArgb = kolor;
        kosz.Styl.Powierzchnia.KolorWypelnienia = kolor;
        // The layer is emptied and rebuilt on each call, so refreshing twice does not duplicate
        // figures.
        kosz.Featury.Clear();
        foreach (var o in usuniete)
        {
            // The gml:id attribute links each figure back to its deleted object. Restoring from
            // the figure menu depends on it.
            var atrybuty = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["gml:id"] = o.GmlId, ["usunięty"] = "tak", ["klasa"] = o.NazwaKlasy,
            };
            // Objects whose geometry cannot be copied are skipped, so the figure count can be
            // lower than the number of deleted objects.
            if (KopiaGeometrii.ZObiektu(o, null, atrybuty, null) is { } f) kosz.Featury.Add(f);
        }
        // Opening the trash always makes its layer visible, even if the user had hidden it before.
        kosz.Widoczna = true;
        _mapa.OdswiezDaneWlasne();
        _status.Text = kosz.Pusta ? "Kosz jest pusty."
            : $"Kosz: {Polszczyzna.DoMowy(kosz.Featury.Count, "usunięty obiekt", "usunięte obiekty", "usuniętych obiektów")} — prawy klik przywraca.";
    }

    /// <summary>Przełącznik podkładu na belce: zaznaczony, gdy są widoczne rastry lub WMS; klik chowa/pokazuje podkład.</summary>
    private void OdswiezPodklad()
    {
        // The WMS click handler is attached on the first call only, guarded by _wmsPodpiety.
        if (!_wmsPodpiety)
        {
            _wmsPodpiety = true;
            _btnWms.Click += OnWms;
            ToolTip.SetTip(_btnWms, "Usługa sieciowa WMS — podkład mapy");
        }
        _btnWms.Background = _wmsWlaczone ? PodswietleniePrzycisku : null;
        if (this.FindControl<CheckBox>("CbPodklad") is not { } cb) return;
        // A layer counts as a raster layer when any of its features carries a non-empty raster.
        var rastry = _obszar.Robocza.Warstwy.Where(w => w.Featury.Any(f => f.Raster is { Length: > 0 })).ToList();
        bool jest = rastry.Count > 0 || _wmsWlaczone;
        cb.IsEnabled = jest;
        // The guard is set around the programmatic assignment, so the handler below does not react
        // to it by toggling every raster layer and WMS.
        _odswiezamPodklad = true;
        cb.IsChecked = jest && (rastry.Any(w => w.Widoczna) || _mapa.WmsCzynny);
        _odswiezamPodklad = false;
        // The Tag marks the checkbox as wired, so the handler is attached once even though this
        // method runs repeatedly.
        if (cb.Tag is null)
        {
            cb.Tag = "podpięty";
            cb.IsCheckedChanged += (_, _) =>
            {
                // Ignores changes made by the refresh code itself.
                if (_odswiezamPodklad) return;
                bool wl = cb.IsChecked == true;
                // One checkbox drives all raster layers together with the WMS services. Turning it
                // off passes an empty service list, while _wmsWlaczone itself is left as it was.
                foreach (var w in _obszar.Robocza.Warstwy.Where(w => w.Featury.Any(f => f.Raster is { Length: > 0 })))
                    w.Widoczna = wl;
                _mapa.UstawWms(wl ? _uslugiWms : []);
                _mapa.OdswiezDaneWlasne();
            };
        }
        ToolTip.SetTip(cb, jest ? $"Podkład: rastrów {rastry.Count}" + (_wmsWlaczone ? ", WMS włączony" : "") : "Brak podkładu — rastry i WMS.");
    }

    /// <summary>Przełącznik wypełnień na belce po zmianie opcji.</summary>
    private void OdswiezWypelnienia()
    {
        // Checkboxes missing from the layout are skipped, but the render flag and the redraw below
        // happen anyway.
        if (this.FindControl<CheckBox>("CbWypelnienia") is { } cb) cb.IsChecked = Ustawienia.WypelnieniaNaEkranie;
        if (this.FindControl<CheckBox>("CbMarkowanie") is { } m) m.IsChecked = Ustawienia.MarkeryPunktow;
        // Sets the static flag that the symbol renderer reads. It has to be updated before the
        // redraw to take effect.
        Symbolizacja.WypelnieniaNaEkranie = Ustawienia.WypelnieniaNaEkranie;
        _mapa.Przerysuj();
    }

    /// <summary>Dostępność pozycji „Kopiuj … do warstwy roboczej”: aktywny obiekt albo blok GML.</summary>
    private void OdswiezKopiujDoRoboczej()
    {
        bool wolno = _projektAktywny && !_tylkoPodglad;
        // Copying one object needs an active GML object. Copying a block needs a non-empty GML
        // block. Both need an open project outside preview.
        if (this.FindControl<MenuItem>("MiKopiujDoRoboczej") is { } a) a.IsEnabled = wolno && _aktywny is not null;
        if (this.FindControl<MenuItem>("MiKopiujBlokDoRoboczej") is { } b)
        {
            b.IsEnabled = wolno && _mapa.LiczbaBlokuGml > 0;
            // The header shows the current block size, e.g. "(5)", so the menu has to be refreshed
            // whenever the block changes.
            b.Header = _mapa.LiczbaBlokuGml > 0 ? $"Kopiuj blok do warstwy roboczej ({_mapa.LiczbaBlokuGml})" : "Kopiuj blok do warstwy roboczej";
        }
    }

    // ---------------- menu ----------------

    /// <summary>Podmenu „Twórz na warstwie” w menu Twórz: warstwy robocze, na których mogą powstawać obiekty.</summary>
    private void OdswiezTworzNaWarstwie()
    {
        // Without the Twórz menu in the layout, the submenu is neither created nor filled.
        if (this.FindControl<MenuItem>("MiMenuTworz") is not { } tworz) return;
        var poz = _miTworzNaWarstwie;
        if (poz is null)
        {
            poz = _miTworzNaWarstwie = new MenuItem { Header = "Twórz na warstwie" };
            // Inserted at position 3, or at the end when the menu has fewer items. With 2 items it
            // lands at index 2.
            tworz.Items.Insert(Math.Min(3, tworz.Items.Count), poz);
        }
        // Children are rebuilt on every call, so the list follows added, renamed and removed
        // layers.
        poz.Items.Clear();
        // Service layers such as the trash are excluded. New objects are not drawn onto them.
        var warstwy = _obszar.Robocza.Warstwy.Where(w => !w.Uslugowa).ToList();
        var aktywna = _mapa.AktywnaRysunkowa;
        foreach (var w in warstwy)
        {
            // The dot marks the active drawing layer, compared by reference rather than by name.
            var mi = new MenuItem { Header = Skroc(w.Nazwa, 50), Icon = ReferenceEquals(w, aktywna) ? new TextBlock { Text = "●" } : null };
            ToolTip.SetTip(mi, $"{NaglowekGrupy(w.Grupa)} — {Polszczyzna.DoMowy(w.Featury.Count, "obiekt", "obiekty", "obiektów")}");
            var warstwa = w;
            mi.Click += (_, e) => OnWybierzWarstweDoTworzenia(warstwa, e);
            poz.Items.Add(mi);
        }
        // The "finish drawing" entry appears only while some layer is active for drawing.
        if (aktywna is not null)
        {
            poz.Items.Add(new Separator());
            var koniec = new MenuItem { Header = "Zakończ rysowanie na warstwie „" + Skroc(aktywna.Nazwa, 30) + "”" };
            koniec.Click += (_, _) => OnPrzelaczRysunkowa(aktywna);
            poz.Items.Add(koniec);
        }
        // The submenu is disabled in preview and when there are no ordinary layers to choose from.
        poz.IsEnabled = warstwy.Count > 0 && !_tylkoPodglad;
    }

    /// <summary>Wypełnia podmenu widoczności grupy warstw (menu Widok) pozycjami z ptaszkiem.</summary>
    private void OdswiezMenuWidocznosciGrupy(string nazwaMenuItem, GrupaWarstwy grupa)
    {
        // Without this menu item in the layout, nothing is rebuilt.
        if (this.FindControl<MenuItem>(nazwaMenuItem) is not { } poz) return;
        poz.Items.Clear();
        // One holder per group is shared by the "all" entry and by every layer entry below it.
        var gm = new GrupaWarstwMenu { grupa = grupa, okno = this };
        var warstwy = _obszar.Robocza.Warstwy.Where(w => WarstwaPrzycisku(w, grupa)).ToList();
        poz.IsEnabled = warstwy.Count > 0;
        // An empty group leaves a disabled, childless submenu.
        if (warstwy.Count == 0) return;
        // "All" is checked only when every layer of the group is visible, so a mixed group shows
        // it unchecked.
        poz.Items.Add(PozycjaZPtaszkiem($"Wszystkie ({warstwy.Count})", warstwy.All(w => w.Widoczna), gm.Przelacz));
        poz.Items.Add(new Separator());
        foreach (var w in warstwy)
        {
            var wm = new WarstwaMenu { warstwa = w, grupa = gm };
            poz.Items.Add(PozycjaZPtaszkiem($"{Skroc(w.Nazwa, 40)}  ({w.Featury.Count})", w.Widoczna, wm.Przelacz));
        }
    }

    /// <summary>Po zmianie listy zestawów referencyjnych: mapa i podmenu „Dane referencyjne” (gdy jest w menu).</summary>
    private void OdswiezMenuReferencyjne()
    {
        // The map is refreshed before the submenu, so this still happens when the menu item is
        // absent from the layout.
        _mapa.OdswiezReferencyjne();
        _mapa.OdswiezEtykietyReferencyjne();
        if (this.FindControl<MenuItem>("MiDaneReferencyjne") is { } poz)
        {
            poz.Items.Clear();
            foreach (var z in _referencyjne.Zestawy)
            {
                var zestaw = z;
                // Each entry flips only its own set's visibility and redraws the reference data.
                // The submenu is not rebuilt.
                poz.Items.Add(PozycjaZPtaszkiem($"{zestaw.Alias}  ({zestaw.Obiekty.Count})", zestaw.Widoczny, st =>
                {
                    zestaw.Widoczny = st;
                    _mapa.OdswiezReferencyjne();
                }));
            }
            // The separator is added only when there are set entries above it.
            if (poz.Items.Count > 0) poz.Items.Add(new Separator());
            var dane = new MenuItem { Header = "Dane referencyjne…" };
            // A new helper instance carries the window reference for the click handler.
            dane.Click += new MenuReferencyjne { okno = this }.OtworzDane;
            poz.Items.Add(dane);
        }
        // Called unconditionally so other menu states follow the changed reference sets.
        AktualizujMenu();
    }

    /// <summary>Filtr treści mapy (F11 z modyfikatorami, menu Widok → Obiekty).</summary>
    private void UstawFiltr(MapView.FiltrTresci filtr)
    {
        _mapa.UstawFiltrTresci(filtr);
        // Every filter value other than the three named ones reports "all objects".
        _status.Text = filtr switch
        {
            MapView.FiltrTresci.Nowe => "Widoczne tylko obiekty nowe (F11 — wszystkie).",
            MapView.FiltrTresci.Zmienione => "Widoczne tylko obiekty zmienione (F11 — wszystkie).",
            MapView.FiltrTresci.NoweIZmienione => "Widoczne tylko obiekty nowe i zmienione (F11 — wszystkie).",
            _ => "Widoczne wszystkie obiekty.",
        };
        AktualizujMenu();
    }

    /// <summary>Pokaż/ukryj wszystkie warstwy grupy (przycisk belki, menu Widok).</summary>
    private void UstawGrupeWarstw(GrupaWarstwy grupa, bool widoczna)
    {
        // The layer list is built by the same rule as the group buttons, so what changes matches
        // what the button shows.
        var warstwy = _obszar.Robocza.Warstwy.Where(w => WarstwaPrzycisku(w, grupa)).ToList();
        foreach (var w in warstwy) w.Widoczna = widoczna;
        // Showing a group also switches on the global own-data display. Otherwise its layers would
        // be marked visible but stay hidden. Hiding a group leaves the global switch as it is.
        if (widoczna && !_daneWlasneWl) { _daneWlasneWl = true; _mapa.UstawDaneWlasne(true); }
        _mapa.OdswiezDaneWlasne();
        // Button states are recomputed after the visibility change so the highlight matches.
        KolorDaneWlasne();
        _status.Text = warstwy.Count == 0 ? $"Grupa „{NaglowekGrupy(grupa)}” nie ma warstw."
            : $"{NaglowekGrupy(grupa)}: {(widoczna ? "widoczne" : "ukryte")} ({Polszczyzna.DoMowy(warstwy.Count, "warstwa", "warstwy", "warstw")}).";
    }

    /// <summary>Ctrl+W: wszystkie bazy, warstwy i dane własne widoczne, filtr i „tylko blok” wyłączone.</summary>
    private void PokazWszystkieWarstwy()
    {
        // Loaded bases are made visible through the map, while working layers only get their flag
        // set.
        foreach (var b in _obszar.WczytaneBazy) _mapa.UstawWidocznosc(b, true);
        foreach (var w in _obszar.Robocza.Warstwy) w.Widoczna = true;
        _daneWlasneWl = true;
        _mapa.UstawDaneWlasne(true);
        // The filter is reset only when it is not already "all", which avoids a needless map
        // update.
        if (_mapa.Filtr != MapView.FiltrTresci.Wszystko) _mapa.UstawFiltrTresci(MapView.FiltrTresci.Wszystko);
        // "Only block" mode is switched off through the window's own method rather than straight
        // on the map.
        if (_mapa.TylkoBlok) UstawTylkoBlok(false);
        _mapa.OdswiezDaneWlasne();
        AktualizujMenu();
        _status.Text = "Pokazano wszystkie bazy i warstwy.";
    }

    /// <summary>Menu Widok → Etykiety → „Pokaż ukryte etykiety”.</summary>
    private void UstawPokazUkryteEtykiety(bool pokaz)
    {
        _mapa.PokazUkryteEtykiety = pokaz;
        _status.Text = pokaz ? "Etykiety ukryte pokazane na szaro." : "Etykiety ukryte niewidoczne.";
    }

    /// <summary>Domyka migawkę etykiet (krok cofania przesunięcia/obrotu) i odświeża opisy bazy.</summary>
    private void ZamknijMigawkeEtykiet()
    {
        // Without an open snapshot the call does nothing.
        if (_migEtyk is not { } m) return;
        // The field is cleared before the work is done, so a second call made during this one
        // finds nothing to close.
        _migEtyk = null;
        // Ends the undo step covering the label move or the symbol rotation.
        _obszar.ZakonczFragmenty(m);
        // The base's cartography is re-read from its document only while that base is still
        // loaded, so label placement reflects the finished change.
        if (_obszar.Wczytana(m.Baza) is { } wczytana)
            wczytana.Kartografia = KatalogPrezentacji.Wczytaj(wczytana.Dokument, wczytana.Opis);
        // Cached labels are invalidated before the redraw. Otherwise old positions would be drawn
        // again.
        _mapa.UniewaznijOpisy(m.Baza);
        _mapa.Odswiez(m.Baza);
        // Only a non-empty snapshot outside project loading marks the work's attributes as
        // changed.
        if (!_wczytywanieProjektu && !m.Pusta) _atrybutyPracyZmienione = true;
        AktualizujMenu();
    }

    // ---------------- wykaz warstw pod prawym klikiem na belce ----------------

    /// <summary>Menu warstw roboczych pod prawym klikiem na belce: grupy, warstwy, zasilanie danymi.</summary>
    private void WykazWarstwNaBelce()
    {
        // The flyout is built fresh on each right click, so counts and states are current.
        var menu = new MenuFlyout();
        // Groups appear in a fixed order: own data, survey data, projects.
        foreach (var grupa in new[] { GrupaWarstwy.DaneWlasne, GrupaWarstwy.DanePomiarowe, GrupaWarstwy.Projekty })
        {
            var warstwy = _obszar.Robocza.Warstwy.Where(w => WarstwaPrzycisku(w, grupa)).ToList();
            var poz = new MenuItem { Header = $"{NaglowekGrupy(grupa)} ({warstwy.Count})" };
            foreach (var w in warstwy) poz.Items.Add(MenuWarstwy(w));
            // Show, hide and delete-all entries appear only for groups that have layers.
            if (warstwy.Count > 0)
            {
                poz.Items.Add(new Separator());
                var pokaz = new MenuItem { Header = "Pokaż wszystkie" };
                pokaz.Click += (_, _) => UstawGrupeWarstw(grupa, true);
                var ukryj = new MenuItem { Header = "Ukryj wszystkie" };
                ukryj.Click += (_, _) => UstawGrupeWarstw(grupa, false);
                var usun = new MenuItem { Header = $"Usuń wszystkie ({warstwy.Count})…" };
                // After confirmation, the list captured when the menu was built is deleted, not a
                // fresh query.
                usun.Click += async (_, _) =>
                {
                    if (await new OknoPotwierdzenie("Usunięcie warstw", $"Usunąć wszystkie warstwy grupy „{NaglowekGrupy(grupa)}” ({warstwy.Count})?", "Usuń", "Anuluj").Pokaz(this))
                        UsunWarstwyGrupy(grupa, warstwy);
                };
                poz.Items.Add(pokaz);
                poz.Items.Add(ukryj);
                poz.Items.Add(usun);
            }
            poz.Items.Add(new Separator());
            // With a null target the feed submenu offers "Nowa warstwa z…" for the whole group.
            poz.Items.Add(MenuZasilania(null, grupa));
            menu.Items.Add(poz);
        }
        // Service layers, such as the trash, are listed after a separator with only a visibility
        // check box, outside any group.
        var uslugowe = _obszar.Robocza.Warstwy.Where(w => w.Uslugowa).ToList();
        if (uslugowe.Count > 0)
        {
            menu.Items.Add(new Separator());
            foreach (var w in uslugowe)
                menu.Items.Add(PozycjaZPtaszkiem($"{Skroc(w.Nazwa, 40)}  ({w.Featury.Count})", w.Widoczna, st => UstawWidocznoscWarstwy(w, st)));
        }
        // Closing the flyout runs OnFokusMapy.
        menu.Closed += OnFokusMapy;
        // Anchored to the toolbar when it exists, otherwise to the map.
        if (this.FindControl<Control>("PasekNarzedzi") is { } pasek) menu.ShowAt(pasek, true);
        else menu.ShowAt(_mapa, true);
    }

    /// <summary>Podmenu jednej warstwy: widoczność, kadr, właściwości, nazwa, zasilanie, czyszczenie, usunięcie.</summary>
    private MenuItem MenuWarstwy(WarstwaRobocza w)
    {
        // The header shows the layer's feature count at the time the menu is built.
        var poz = new MenuItem { Header = $"{Skroc(w.Nazwa, 40)}  ({w.Featury.Count})" };
        poz.Items.Add(PozycjaZPtaszkiem("Widoczna", w.Widoczna, st => UstawWidocznoscWarstwy(w, st)));
        var kadr = new MenuItem { Header = "Dopasuj kadr do warstwy" };
        kadr.Click += (_, _) => DopasujKadrDoWarstwy(w);
        var przybliz = new MenuItem { Header = "Przybliż do warstwy" };
        przybliz.Click += (_, _) => PrzyblizDoWarstwy(w);
        var wlasc = new MenuItem { Header = "Właściwości…" };
        // Menu state is refreshed after the properties dialog closes, and OdswiezWarstwyWlasne is
        // handed to that dialog.
        wlasc.Click += async (_, _) => { await PokazWlasciwosciWarstwy(w, OdswiezWarstwyWlasne); AktualizujMenu(); };
        var nazwa = new MenuItem { Header = "Zmień nazwę…" };
        nazwa.Click += async (_, _) => { await ZmienNazweWarstwy(w); AktualizujMenu(); };
        // The caption depends on whether this layer is the active drawing layer. The entry is
        // disabled in preview.
        var rysuj = new MenuItem { Header = ReferenceEquals(_mapa.AktywnaRysunkowa, w) ? "Zakończ rysowanie na warstwie" : "Rysuj na tej warstwie", IsEnabled = !_tylkoPodglad };
        rysuj.Click += (_, _) => OnPrzelaczRysunkowa(w);
        // Clearing is disabled for an empty layer.
        var czysc = new MenuItem { Header = "Wyczyść…", IsEnabled = !w.Pusta };
        czysc.Click += (_, _) => OnCzyscWarstwe(w);
        var usun = new MenuItem { Header = "Usuń warstwę" };
        usun.Click += (_, _) => UsunWarstwe(w);
        poz.Items.Add(kadr);
        poz.Items.Add(przybliz);
        poz.Items.Add(wlasc);
        poz.Items.Add(nazwa);
        poz.Items.Add(rysuj);
        // A layer's feed submenu uses that layer's own group.
        poz.Items.Add(MenuZasilania(w, w.Grupa));
        poz.Items.Add(new Separator());
        poz.Items.Add(czysc);
        poz.Items.Add(usun);
        return poz;
    }

    /// <summary>Podmenu „Zasil danymi”: punkty XYH, plik warstwy, sekcja mapy, zakres pracy, wtyczki importu, usługi WFS.</summary>
    private MenuItem MenuZasilania(WarstwaRobocza? cel, GrupaWarstwy grupa)
    {
        // A null target switches the caption to "Nowa warstwa z…". The whole submenu is disabled
        // in preview.
        var poz = new MenuItem { Header = cel is null ? "Nowa warstwa z…" : "Zasil danymi z…", IsEnabled = !_tylkoPodglad };
        // Local helper: every entry runs its feed inside try/catch. A failure is logged, beeps and
        // is shown in the status bar, and the menu is refreshed on both success and failure.
        void Dodaj(string naglowek, Func<Task> zasil)
        {
            var mi = new MenuItem { Header = naglowek };
            mi.Click += async (_, _) =>
            {
                try { await zasil(); }
                catch (Exception ex) { Diagnostyka.Loguj(ex, "Zasilanie warstwy: " + naglowek); Dzwiek.Blad(); _status.Text = naglowek + ": " + ex.Message; }
                AktualizujMenu();
            };
            poz.Items.Add(mi);
        }
        // With a null target, null is passed on to the feed methods. The null-forgiving operator
        // only silences the nullable warning.
        Dodaj("Punkty XYH z pliku…", () => ZasilPunktamiXyh(cel!, grupa));
        Dodaj("Plik warstwy…", () => ZasilZPliku(cel!, grupa));
        Dodaj("Sekcja mapy z godła…", () => ZasilSekcja(cel!, grupa));
        // Only the work-range feed ignores the group.
        Dodaj("Zakres pracy", () => ZasilZakresemPracy(cel!));
        // One entry per registered import plugin.
        foreach (var wtyczka in RejestrWtyczek.Wszystkie)
        {
            var wt = wtyczka;
            Dodaj("Wtyczka: " + wt.Manifest.Nazwa + "…", () => ZasilZWtyczki(cel!, grupa, wt));
        }
        // One entry per WFS source in the base-map catalogue.
        foreach (var zrodlo in _katMapaZas.Zrodla)
        {
            var z = zrodlo;
            Dodaj("WFS: " + z.Nazwa, () => ZasilZWfs(cel!, grupa, z));
        }
        return poz;
    }

    // ---------------- pusta mapa: przycisk startowy i kafelki ----------------

    /// <summary>Płótno nad mapą na przyciski ustawiane w miejscach podanych przez mapę.</summary>
    private Canvas? NakladkaMapy()
    {
        // The cached canvas is returned when already resolved.
        if (_nakladkaMapy is not null) return _nakladkaMapy;
        // A canvas named in the layout is preferred, and it is cached once found.
        if (this.FindControl<Canvas>("NakladkaMapy") is { } zUkladu) return _nakladkaMapy = zUkladu;
        // The map's parent must be a panel to host an overlay. Otherwise null is returned and the
        // next call tries again.
        if (_mapa.Parent is not Panel obszar) return null;
        _nakladkaMapy = new Canvas();
        // Index 1, or 0 in an empty panel, places the canvas just above the first child and below
        // any later children, such as the drawing bar.
        obszar.Children.Insert(Math.Min(1, obszar.Children.Count), _nakladkaMapy);
        return _nakladkaMapy;
    }

    /// <summary>Przycisk „Utwórz” na pustej mapie, w miejscu wskazanym przez mapę (pusty projekt dla wskazanego obszaru).</summary>
    private void UstawPrzyciskStartowy()
    {
        // The button needs both the map's request and a position from the map.
        bool pokaz = _mapa.PokazPrzyciskStartowy && _mapa.MiejsceNaPrzycisk is not null;
        if (!pokaz)
        {
            // The button is hidden rather than removed, so it can be reused later.
            if (_przyciskStartowy is not null) _przyciskStartowy.IsVisible = false;
            return;
        }
        if (_przyciskStartowy is null)
        {
            // Without an overlay canvas the button is not created, and the next call tries again.
            if (NakladkaMapy() is not { } nakladka) return;
            _przyciskStartowy = new Button { Content = "Utwórz", FontSize = 15, Padding = new Thickness(18, 4), HorizontalContentAlignment = HorizontalAlignment.Center };
            ToolTip.SetTip(_przyciskStartowy, "Pusty projekt dla wskazanego obszaru — we właściwościach projektu wskaż zakres pracy.");
            _przyciskStartowy.Click += (s, e) => OnWlasciwosci(s, e);
            nakladka.Children.Add(_przyciskStartowy);
        }
        // The position was checked for null in the condition above.
        var p = _mapa.MiejsceNaPrzycisk!.Value;
        // Height follows the map's value but never drops below 28.
        _przyciskStartowy.Height = Math.Max(28, _mapa.WysokoscPrzyciskuStartowego);
        _przyciskStartowy.IsVisible = true;
        // Measuring with unlimited space gives DesiredSize before any layout pass, so the centring
        // below uses the real width.
        _przyciskStartowy.Measure(Size.Infinity);
        // Centred horizontally on the point. Example: X = 400 and a 100 px wide button give Left =
        // 350, with the top edge at the point's Y.
        Canvas.SetLeft(_przyciskStartowy, p.X - _przyciskStartowy.DesiredSize.Width / 2);
        Canvas.SetTop(_przyciskStartowy, p.Y);
    }

    /// <summary>Przebudowuje kafelki ostatnich projektów (lista z ustawień) i ustawia je na mapie.</summary>
    private void OdswiezKafelki()
    {
        // When the map shows no tiles, the panel is hidden and not rebuilt.
        if (!_mapa.PokazKafelki)
        {
            if (_kafelki is not null) _kafelki.IsVisible = false;
            return;
        }
        if (_kafelki is null)
        {
            // Without an overlay canvas the panel is not created, and the next call tries again.
            if (NakladkaMapy() is not { } nakladka) return;
            _kafelki = new WrapPanel { Orientation = Orientation.Horizontal };
            nakladka.Children.Add(_kafelki);
        }
        // Tiles are rebuilt from the recent-files list on each call.
        _kafelki.Children.Clear();
        // At most the first 12 entries of the recent list are shown.
        foreach (var sciezka in Ustawienia.Recent.Take(12))
        {
            var plik = sciezka;
            // ".zip" gets the zip icon. ".sgp" gets its own icon, falling back to the project
            // icon. Any other file gets the project icon. Any of these may be null.
            var ikona = plik.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? _mapa.IkonaZipPng
                : plik.EndsWith(".sgp", StringComparison.OrdinalIgnoreCase) ? _mapa.IkonaSgpPng ?? _mapa.IkonaProjektuPng
                : _mapa.IkonaProjektuPng;
            var tresc = new DockPanel { LastChildFill = true };
            // Without an icon the tile holds only the name and folder text.
            if (ikona is not null)
            {
                var obraz = new Image { Source = ikona, Width = 32, Height = 32, Margin = new Thickness(0, 0, 8, 0) };
                DockPanel.SetDock(obraz, Dock.Left);
                tresc.Children.Add(obraz);
            }
            tresc.Children.Add(new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock { Text = Path.GetFileNameWithoutExtension(plik), FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
                    new TextBlock { Text = Path.GetDirectoryName(plik) ?? "", FontSize = 11, Foreground = Brushes.Gray, TextTrimming = TextTrimming.PathSegmentEllipsis },
                }
            });
            var kafel = new Button
            {
                Content = tresc, Width = 270, Margin = new Thickness(4), Padding = new Thickness(8, 4),
                HorizontalContentAlignment = HorizontalAlignment.Stretch, IsEnabled = File.Exists(plik),
            };
            ToolTip.SetTip(kafel, File.Exists(plik) ? plik : plik + "\n(pliku już nie ma)");
            // The file is opened through PlanujOtwarcieZListy.
            kafel.Click += (_, _) => PlanujOtwarcieZListy(plik);
            _kafelki.Children.Add(kafel);
        }
        // Positioning is done separately so it can be repeated on map resize without rebuilding.
        UstawKafelki();
    }

    /// <summary>Kafelki w pasie wskazanym przez mapę (<see cref="MapView.MiejsceNaKafelki"/>).</summary>
    private void UstawKafelki()
    {
        if (_kafelki is null) return;
        // Hidden when tiles are off, the map gives no place, or the recent list produced no tiles.
        if (!_mapa.PokazKafelki || _mapa.MiejsceNaKafelki is not { } miejsce || _kafelki.Children.Count == 0)
        {
            _kafelki.IsVisible = false;
            return;
        }
        double szer = _mapa.SzerokoscPasaKafelkow;
        _kafelki.Width = szer;
        foreach (var k in _kafelki.Children.OfType<Button>())
        {
            // Height follows the map's row height less 8, but is never below 40.
            k.Height = Math.Max(40, _mapa.WysokoscKafelkow - 8);
            // Columns are floor(width / 280), at least 1. Each tile takes its share less 8 for
            // margins, but never less than 180. Example: 900 gives 3 columns of 292; 250 gives 1
            // column of 242.
            k.Width = Math.Max(180, szer / Math.Max(1, Math.Floor(szer / 280)) - 8);
        }
        // Max height is the larger of the row height and the band height.
        _kafelki.MaxHeight = Math.Max(_mapa.WysokoscKafelkow, miejsce.Height);
        _kafelki.IsVisible = true;
        // The strip is centred in the band. If the strip is wider than the band, it starts at the
        // band's left edge.
        Canvas.SetLeft(_kafelki, miejsce.X + Math.Max(0, (miejsce.Width - szer) / 2));
        Canvas.SetTop(_kafelki, miejsce.Y);
    }

    // ---------------- pasek rysowania ----------------

    /// <summary>
    /// Pasek nad mapą pokazywany w trybach tworzenia i edycji: co się dzieje i czym to zakończyć
    /// (rysowanie figury lub obiektu GML, kontynuacja, granica, etykieta, obrót znaku, arkusz wydruku).
    /// Poza tymi trybami pasek znika.
    /// </summary>
    private void PokazPasekRysowania()
    {
        // Wires the layout's confirm and cancel buttons the first time the bar is shown.
        PodepnijPrzyciskiZatwierdzania();
        var n = _mapa.AktualneNarzedzie;
        bool rysuje = RysowanieTrwa();
        // Modes are checked in a fixed priority: GML creation, figure drawing, label move, symbol
        // rotation, print sheet, continuation, boundary editing, directional polyline, division,
        // moved through a point. Any other mode gives null and hides the bar.
        string? opis = _mapa.TworzonyKod is { } kod ? $"Tworzenie: {kod.Kod} — {kod.Nazwa}. Z / Enter kończy, Backspace cofa punkt, Esc przerywa, Shift+E — atrybuty."
            : rysuje ? $"Rysowanie na warstwie „{_mapa.AktywnaRysunkowa?.Nazwa}”. Z / Enter kończy figurę, Backspace cofa punkt, Esc anuluje."
            : _mapa.EtykietaObiekt is not null ? "Przesuwanie etykiety: kliknij nowe miejsce. Tab — następna etykieta, Enter albo Esc kończy."
            : _mapa.ObracanyObiekt is not null ? "Obrót znaku: obracaj kursorem, klik zatwierdza, Esc anuluje."
            : _mapa.TrybArkuszaWydruku ? "Arkusz wydruku: kliknij środek arkusza. Tab / Shift+Tab obraca, Esc odwołuje wydruk."
            : n == MapView.Narzedzie.KontynuacjaGml ? "Kontynuacja obiektu: wskazuj kolejne punkty, potem „Zatwierdź kontynuację”."
            : n is MapView.Narzedzie.EdycjaGranicy or MapView.Narzedzie.GranicaPrzesun or MapView.Narzedzie.GranicaWstaw
                ? "Edycja granicy: przesuń albo wstaw punkt granicy, potem „Zatwierdź granicę”."
            : n == MapView.Narzedzie.RysujPolilinieKierunkowa ? "Polilinia kierunkowa schodów: wskazuj punkty, Z / Enter kończy, Esc anuluje."
            : n == MapView.Narzedzie.PodzialObszaru ? "Podział obiektu: wskaż drugi wierzchołek cięciwy, Esc anuluje."
            : n == MapView.Narzedzie.PrzesunietyPrzezPunkt ? "Obiekt przesunięty: wskaż punkt, przez który ma przejść (lewy — przyciąganie, prawy — kursor), Esc anuluje."
            : null;
        if (opis is null)
        {
            if (_pasekRysowania is not null) _pasekRysowania.IsVisible = false;
            return;
        }
        if (_pasekRysowania is null)
        {
            // Without a parent panel for the map, no bar is built, and the next call tries again.
            if (_mapa.Parent is not Panel obszar) return;
            _pasekRysowaniaOpis = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 520, Margin = new Thickness(4, 0, 8, 0) };
            _pasekRysowaniaPrzyciski = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            // Built once, with fixed left-top placement. Added last to the panel, so it is drawn
            // above the map and the overlay.
            _pasekRysowania = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8),
                Padding = new Thickness(6, 4), CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1), BorderBrush = Brushes.Gray,
                Background = new SolidColorBrush(Color.FromArgb(0xE8, 0xFF, 0xFF, 0xF0)),
                Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { _pasekRysowaniaOpis, _pasekRysowaniaPrzyciski } },
            };
            obszar.Children.Add(_pasekRysowania);
        }
        // Both inner controls were created together with the bar, so they are not null here.
        _pasekRysowaniaOpis!.Text = opis;
        _pasekRysowaniaOpis.Foreground = Brushes.Black;
        var przyciski = _pasekRysowaniaPrzyciski!;
        // Buttons are rebuilt for the current mode on each call.
        przyciski.Children.Clear();
        // Each button runs its action and then gives keyboard focus back to the map, so shortcuts
        // keep working after a click.
        Button Przycisk(string napis, string podpowiedz, Action akcja)
        {
            var b = new Button { Content = napis, Padding = new Thickness(8, 2), VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(b, podpowiedz);
            b.Click += (_, _) => { akcja(); _mapa.Focus(); };
            przyciski.Children.Add(b);
            return b;
        }
        if (rysuje)
        {
            Przycisk("Zakończ", "Zakończ figurę (Z, Enter)", () => _mapa.ZakonczFigure());
            Przycisk("Cofnij punkt", "Usuń ostatni punkt (Backspace)", () => _mapa.CofnijWierzcholek());
            // Closing and new-part buttons appear only for line and polygon tools, or while the
            // map reports multi-point drawing.
            if (n is MapView.Narzedzie.RysujLinie or MapView.Narzedzie.RysujPoligon || _mapa.RysujeWielopunktowy)
            {
                Przycisk("Do początku", "Dociągnij do pierwszego punktu bez domknięcia (Shift+S)", () => _mapa.DoPoczatkuRys(false));
                Przycisk("Domknij", "Domknij do pierwszego punktu (Shift+F)", () => _mapa.DoPoczatkuRys(true));
                Przycisk("Nowa część", "Następna część tej samej figury (Shift+C)", () => _mapa.NowaCzescRys());
            }
            var konstrukcje = new Button { Content = "Konstrukcje ▾", Padding = new Thickness(8, 2) };
            // The constructions menu is built fresh on each click, so its entries follow the
            // current drawing state.
            konstrukcje.Click += (_, _) => MenuRysowania().ShowAt(konstrukcje);
            przyciski.Children.Add(konstrukcje);
            Przycisk("Anuluj", "Przerwij rysowanie (Esc)", () =>
            {
                // Creating a GML object is aborted with its own call. Plain figure drawing is
                // cancelled instead. The bar and the menu are refreshed afterwards.
                if (_mapa.TworzonyKod is not null) _mapa.PrzerwijTworzenieGml();
                else _mapa.AnulujRysowanie();
                PokazPasekRysowania();
                AktualizujMenu();
            });
        }
        else if (_mapa.EtykietaObiekt is not null)
        {
            Przycisk("Następna", "Następna etykieta obiektu (Tab)", () => _mapa.NastepnaEtykieta(+1));
            // Finishing closes the label snapshot so the whole move becomes one undo step.
            Przycisk("Gotowe", "Zakończ przesuwanie (Enter)", () => { _mapa.ZakonczPrzesuwanieEtykiety(false); ZamknijMigawkeEtykiet(); PokazPasekRysowania(); });
        }
        else if (_mapa.ObracanyObiekt is not null)
            Przycisk("Anuluj", "Anuluj obrót (Esc)", () => { _mapa.ZakonczObrotZnaku(false); ZamknijMigawkeEtykiet(); PokazPasekRysowania(); });
        else if (n != MapView.Narzedzie.KontynuacjaGml && n is not (MapView.Narzedzie.EdycjaGranicy or MapView.Narzedzie.GranicaPrzesun or MapView.Narzedzie.GranicaWstaw))
            Przycisk("Anuluj", "Zakończ tryb (Esc)", () => { _mapa.UstawNarzedzie(MapView.Narzedzie.Brak); PokazPasekRysowania(); });
        // The bar exists at this point, since it was created above or returned early.
        _pasekRysowania!.IsVisible = true;
    }

    /// <summary>
    /// Set on the first wiring attempt, so the layout buttons never receive duplicate handlers.
    /// </summary>
    private bool _zatwierdzaniePodpiete;

    /// <summary>Przyciski nad mapą zatwierdzające albo porzucające kontynuację obiektu i edycję granicy.</summary>
    private void PodepnijPrzyciskiZatwierdzania()
    {
        // The flag is set even when some buttons are missing, so missing ones are not looked up
        // again.
        if (_zatwierdzaniePodpiete) return;
        _zatwierdzaniePodpiete = true;
        void Podepnij(string nazwa, Action akcja)
        {
            if (this.FindControl<Button>(nazwa) is { } b)
                b.Click += (_, _) => { akcja(); PokazPasekRysowania(); AktualizujMenu(); AktualizujTytul(); _mapa.Focus(); };
        }
        Podepnij("BtnKontOk", () => _mapa.ZakonczKontynuacje(true));
        Podepnij("BtnKontAnuluj", () => _mapa.ZakonczKontynuacje(false));
        Podepnij("BtnGranicaOk", () => _mapa.ZakonczEdycjeGranicy(true));
        Podepnij("BtnGranicaAnuluj", () => _mapa.ZakonczEdycjeGranicy(false));
    }

    /// <summary>Czy trwa rysowanie figury albo tworzenie obiektu GML.</summary>
    private bool RysowanieTrwa() => _mapa.TworzonyKod is not null || _mapa.AktualneNarzedzie is MapView.Narzedzie.Figura
        or MapView.Narzedzie.Otwor or MapView.Narzedzie.Liniowy or MapView.Narzedzie.OtworLiniowy or MapView.Narzedzie.RysujLinie
        or MapView.Narzedzie.RysujPoligon or MapView.Narzedzie.RysujProstokat or MapView.Narzedzie.RysujOkrag
        or MapView.Narzedzie.RysujMultipunkt or MapView.Narzedzie.RysujTzwPunkt or MapView.Narzedzie.RysujEnklawe
        or MapView.Narzedzie.RysujLamana;

    /// <summary>Menu konstrukcji pod przyciskiem paska rysowania: punkty z konstrukcji geodezyjnych, okręgi, łuki, rastry.</summary>
    private MenuFlyout MenuRysowania()
    {
        // Built on each call, so entries depending on the drawing state are current.
        var menu = new MenuFlyout();
        void Poz(string naglowek, EventHandler<RoutedEventArgs> klik, KeyGesture? skrot = null)
        {
            var mi = new MenuItem { Header = naglowek, InputGesture = skrot };
            mi.Click += klik;
            menu.Items.Add(mi);
        }
        // Helper for the Shift gestures shown next to the entries.
        static KeyGesture S(Key k) => new(k, KeyModifiers.Shift);
        Poz("Punkt ze współrzędnych…", OnMenuRysWspolrzedne, S(Key.X));
        Poz("Punkt ze współrzędnych z wysokością…", OnMenuRysWspolrzedneH);
        Poz("Ciąg punktów…", OnMenuRysCiag);
        Poz("Z pomiaru biegunowego…", OnPunktZPomiaruBiegunowego, S(Key.B));
        Poz("Z wcięcia liniowego…", OnPunktZWcieciaLiniowego);
        Poz("Z wcięcia kątowego…", OnPunktZWcieciaKatowego);
        Poz("Z wcięcia wstecz…", OnPunktZWcieciaWstecz);
        Poz("Środek okręgu wpisanego", OnSrodekWpisanego);
        Poz("Środek okręgu opisanego", OnSrodekOpisanego);
        Poz("Punkty styczności", OnPunktyStycznosci);
        menu.Items.Add(new Separator());
        Poz("Podział odcinka…", OnMenuPodzialOdcinka, S(Key.P));
        Poz("Prostokąt z ostatniego odcinka…", OnProstokatZOstatniego, S(Key.R));
        Poz("Przedłuż ostatni odcinek…", OnPrzedluzOstatni, S(Key.W));
        Poz("Wierzchołek z przecięcia", OnWierzcholekZPrzeciecia, S(Key.V));
        // Raster entries are offered only while drawing on an active layer.
        new PozycjeMenuRysowania { glowneOkno = this }.DodajPozycje(menu, _mapa.AktywnaRysunkowa is not null);
        // The enclave entry appears only while a polygon is being drawn.
        if (_mapa.RysujePoligon) menu.Items.Add(PozycjaEnklawy(true));
        MenuItem? import = null;
        // Importing geometry needs both a GML object being created and a selected figure to copy
        // from. Otherwise DodajImport receives null.
        if (_mapa.TworzonyKod is not null && _mapa.WybranaFigura is not null)
        {
            import = new MenuItem { Header = "Importuj geometrię zaznaczonej figury" };
            import.Click += OnImportujGeometrie;
        }
        DodajImport(menu, import);
        // Closing the menu runs OnZamknietoMenuRysowania.
        menu.Closed += OnZamknietoMenuRysowania;
        return menu;
    }

    /// <summary>Zakres menu rysowania: polecenia wołane z pozycji menu konstrukcji.</summary>
    private sealed partial class PozycjeMenuRysowania
    {
        /// <summary>
        /// Assigned by MenuRysowania before DodajPozycje is called.
        /// </summary>
        public MainWindow glowneOkno = null!;

        /// <summary>Pozycje menu konstrukcji wołające polecenia okna (domiar, okręgi, łuki, szkic tyczenia, rastry).</summary>
        internal void DodajPozycje(MenuFlyout menu, bool naWarstwie)
        {
            void Poz(string naglowek, Action akcja, Key? klawisz = null)
            {
                // An entry gets a Shift gesture only when a key is given. The tracing-sketch and
                // raster entries show none.
                var mi = new MenuItem { Header = naglowek, InputGesture = klawisz is { } k ? new KeyGesture(k, KeyModifiers.Shift) : null };
                mi.Click += (_, _) => akcja();
                menu.Items.Add(mi);
            }
            Poz("Z domiaru prostokątnego…", UruchomPunktZDomiaru, Key.D);
            Poz("Przesuń ostatni odcinek…", UruchomPrzesuniecieOdcinka, Key.M);
            Poz("Okrąg…", UruchomOkrag, Key.O);
            Poz("Elipsa…", UruchomElipse, Key.L);
            Poz("Łuk wycinka…", UruchomLukWycinka, Key.U);
            Poz("Łuk z przecięcia…", UruchomLukZPrzeciecia, Key.K);
            Poz("Szkic tyczenia od linii pomiarowej…", UruchomSzkicTyczenia);
            // The raster entries need an active drawing layer to receive the image.
            if (!naWarstwie) return;
            menu.Items.Add(new Separator());
            Poz("Raster z pliku…", UruchomRasterZPliku);
            Poz("Raster ze schowka", UruchomRasterZeSchowka);
        }
    }
}
