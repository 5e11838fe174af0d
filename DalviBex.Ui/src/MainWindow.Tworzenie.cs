using System.Globalization;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using DalviBex.Rdzen;
using static DalviBex.Ui.Widzety;

namespace DalviBex.Ui;

/// <summary>
/// Tworzenie obiektów i rysowanie: nowy obiekt GML (T, Shift+T), warstwy rysunkowe i narzędzie rysowania,
/// konstrukcje geodezyjne dokładające punkty do tworzonego obiektu (współrzędne, ciąg, pomiar biegunowy, wcięcia,
/// środki okręgów, styczne, łuki, domiary, podział odcinka) oraz szkic domiarów i tyczenia.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Invariant culture gives a dot as the decimal separator whatever the system locale.
    /// </summary>
    private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

    /// <summary>Geometria, którą ostatnio rysowano na warstwie (po identyfikatorze warstwy).</summary>
    private readonly Dictionary<string, RodzajFeatury> _geometriaWarstwy = new(StringComparer.Ordinal);

    // ------------------------------------------------------------------ nowy obiekt GML

    /// <summary>T: nowy obiekt GML o kodzie wybranym z katalogu mapy.</summary>
    private void OnNowyObiektGml(object? s, RoutedEventArgs e) => UtworzObiektZKodu();

    /// <summary>Shift+T: nowy obiekt z kodem i atrybutami obiektu aktywnego (albo kopia obiektu referencyjnego).</summary>
    private void OnNowyObiektGmlJakAktywny(object? s, RoutedEventArgs e) => PowtorzKodAktywnego();

    /// <summary>
    /// Shift+E: atrybuty tworzonego obiektu, jeszcze w trakcie rysowania — pola ze schematu klasy wpisane wprost
    /// w szkic elementu (puste pole zdejmuje atrybut).
    /// </summary>
    private async void AtrybutySzkicu(ObiektMapy tworzony, XElement? szkic)
    {
        if (szkic is null || tworzony.Baza() is not { } baza)
        {
            _status.Text = "Tworzony obiekt nie ma jeszcze szkicu atrybutów.";
            return;
        }
        // These names are never offered in the form.
        var pomijaj = new HashSet<string>(StringComparer.Ordinal)
            { "idIIP", "startObiekt", "startWersjaObiekt", "koniecWersjaObiekt", "koniecObiekt", "geometria" };
        var atrybuty = _schematAtr.Atrybuty(baza.ToString(), szkic.Name.LocalName).Where(a => !pomijaj.Contains(a.Nazwa)).ToList();
        if (atrybuty.Count == 0)
        {
            _status.Text = $"Klasa {szkic.Name.LocalName} nie ma w schemacie atrybutów do wpisania.";
            return;
        }
        var ns = szkic.Name.Namespace;
        var pola = new List<(string Nazwa, Func<string> Czytaj)>();
        var wiersze = new List<(string, Control)>();
        foreach (var (nazwa, typ) in atrybuty)
        {
            // A missing element counts as an empty value.
            var obecna = szkic.Element(ns + nazwa)?.Value.Trim() ?? "";
            if (typ.DoWyboru() is { } wartosci)
            {
                // The leading empty option lets a choice clear the attribute. A current value
                // missing from the list gives IndexOf −1, which clamps to that empty option.
                var opcje = new List<string> { "" }.Concat(wartosci).ToList();
                var cb = new ComboBox
                {
                    ItemsSource = opcje.Select(v => v.Length == 0 ? "—" : typ.Etykiety?.GetValueOrDefault(v) is { } et ? $"{v} — {et}" : TypAtrybutu.OpisLogicznej(v) ?? v).ToList(),
                    SelectedIndex = Math.Max(0, opcje.IndexOf(obecna)), MinWidth = 260,
                };
                // SelectedIndex can be −1 with nothing selected, so it is clamped to 0. Index 0 is
                // the empty option, which removes the attribute.
                pola.Add((nazwa, () => opcje[Math.Max(0, cb.SelectedIndex)]));
                wiersze.Add((nazwa, cb));
            }
            else
            {
                var tb = new TextBox { Text = obecna, MinWidth = 260 };
                pola.Add((nazwa, () => tb.Text?.Trim() ?? ""));
                wiersze.Add((nazwa, tb));
            }
        }
        var okno = new Window
        {
            Title = $"Atrybuty tworzonego obiektu — {tworzony.Kod} {tworzony.Nazwa}",
            Width = 560, SizeToContent = SizeToContent.Height, MaxHeight = 720, WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        okno.Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 8,
            Children =
            {
                Objasnienie("Atrybuty trafią do obiektu razem z geometrią, gdy zakończysz jego rysowanie."),
                new ScrollViewer { MaxHeight = 560, Content = Formularz(wiersze.ToArray()) },
                OkAnuluj(okno),
            },
        };
        // Cancelling leaves the sketch unchanged.
        if (!await okno.ShowDialog<bool>(this)) { _mapa.Focus(); return; }
        var kolejnosc = atrybuty.Select(a => a.Nazwa).ToList();
        int wpisane = 0;
        foreach (var (nazwa, czytaj) in pola)
        {
            var wartosc = czytaj();
            var el = szkic.Element(ns + nazwa);
            // An empty value removes the element and is not counted as written.
            if (wartosc.Length == 0) { el?.Remove(); continue; }
            wpisane++;
            // An existing element keeps its position and only has its value replaced.
            if (el is not null) { el.Value = wartosc; continue; }
            var nowy = new XElement(ns + nazwa, wartosc);
            int i = kolejnosc.IndexOf(nazwa);
            // A new element goes right after the last existing element that comes earlier in the
            // schema order, so the sketch keeps the schema's element order. Elements not in the
            // schema have index −1 and are never chosen as anchors. With no earlier element, the
            // new one goes first. Example: order [a, b, c], sketch holds a and c, adding b gives
            // index 1, so it goes after a.
            var przed = szkic.Elements().LastOrDefault(x => kolejnosc.IndexOf(x.Name.LocalName) is var j && j >= 0 && j < i);
            if (przed is not null) przed.AddAfterSelf(nowy);
            else szkic.AddFirst(nowy);
        }
        _status.Text = $"Tworzenie: {tworzony.Kod} — atrybutów wpisanych: {wpisane}. Z / Enter kończy obiekt.";
        _mapa.Focus();
    }

    // ------------------------------------------------------------------ warstwy rysunkowe

    /// <summary>Nowa warstwa rysunkowa (nazwa, grupa, geometria na start); przy <paramref name="aktywuj"/> od razu się na niej rysuje.</summary>
    private async Task NowaWarstwaRysunkowa(bool aktywuj)
    {
        if (_tylkoPodglad)
        {
            _status.Text = "W podglądzie pliku nie zakłada się warstw — zrób z niego projekt.";
            return;
        }
        var nazwa = "Rysunek";
        // The first free name is chosen: "Rysunek", then "Rysunek 2", "Rysunek 3" and so on.
        for (int i = 2; _obszar.Robocza.Warstwy.Any(w => w.Nazwa == nazwa); i++) nazwa = "Rysunek " + i;
        var okno = new OknoNowaWarstwa(nazwa);
        if (!await okno.Pokaz(this) || okno.Nazwa.Length == 0) return;
        _obszar.ZapamietajRobocza(false);
        var warstwa = new WarstwaRobocza
        {
            Nazwa = okno.Nazwa,
            Grupa = okno.Grupa,
            Zrodlo = new ZrodloDanych { Rodzaj = RodzajZrodla.Wlasne, Opis = "narysowane", Data = DateTime.Now.ToString("s", Ci) },
        };
        _obszar.Robocza.Warstwy.Add(warstwa);
        // The geometry picked in the dialog becomes the layer's remembered geometry, so the first
        // drawing on it uses that tool.
        _geometriaWarstwy[warstwa.Id] = okno.Geometria;
        _status.Text = $"Nowa warstwa „{warstwa.Nazwa}”.";
        // RysujNaWarstwie refreshes the data, colours and menu itself when it goes ahead. Without
        // activation they are refreshed here.
        if (aktywuj) await RysujNaWarstwie(warstwa);
        else
        {
            _mapa.OdswiezDaneWlasne();
            KolorDaneWlasne();
            AktualizujMenu();
        }
    }

    /// <summary>Rysowanie na warstwie <paramref name="w"/> włącza się, a na warstwie już aktywnej — wyłącza.</summary>
    private async Task PrzelaczAktywnaRysunkowa(WarstwaRobocza w)
    {
        if (!ReferenceEquals(_mapa.AktywnaRysunkowa, w))
        {
            await RysujNaWarstwie(w);
            return;
        }
        // This has to run before the active layer is cleared, since it reads the active layer.
        ZapamietajGeometrieWarstwy();
        _mapa.UstawAktywnaRysunkowa(null);
        PokazPasekRysowania();
        AktualizujMenu();
        _status.Text = $"Zakończono rysowanie na warstwie „{w.Nazwa}”.";
        _mapa.Focus();
    }

    /// <summary>Nowe obiekty powstają na warstwie <paramref name="w"/> (menu figury, „Twórz na warstwie”).</summary>
    private Task WybierzWarstweDoTworzenia(WarstwaRobocza w) => RysujNaWarstwie(w);

    private async Task RysujNaWarstwie(WarstwaRobocza w)
    {
        if (w.Uslugowa)
        {
            _status.Text = $"Warstwa „{w.Nazwa}” jest usługowa — nie przyjmuje nowych obiektów.";
            return;
        }
        if (_tylkoPodglad || !await WolnoZmienicTryb()) return;
        // The geometry of the layer being left is saved before the active layer is switched,
        // because the save reads the currently active layer.
        ZapamietajGeometrieWarstwy();
        _mapa.WybierzWarstweDoTworzenia(w);
        NarzedzieDlaWarstwy(w);
        w.Widoczna = true;
        // Own data is switched on so the layer being drawn on is visible.
        if (!_daneWlasneWl) { _daneWlasneWl = true; _mapa.UstawDaneWlasne(true); }
        _mapa.OdswiezDaneWlasne();
        KolorDaneWlasne();
        PokazPasekRysowania();
        AktualizujMenu();
        _status.Text = $"Rysowanie na warstwie „{w.Nazwa}”: {OpisGeometrii(GeometriaNarzedzia(_mapa.AktualneNarzedzie))}. " +
                       "Z / Enter kończy figurę, Backspace cofa punkt, Esc przerywa.";
        _mapa.Focus();
    }

    /// <summary>Warstwa aktywna pamięta geometrię, którą na niej rysowano (wraca przy ponownym wejściu).</summary>
    private void ZapamietajGeometrieWarstwy()
    {
        // Only drawing tools are recorded. With a non-drawing tool the layer keeps its earlier
        // entry.
        if (_mapa.AktywnaRysunkowa is { } a && GeometriaNarzedzia(_mapa.AktualneNarzedzie) is { } g) _geometriaWarstwy[a.Id] = g;
    }

    /// <summary>Rodzaj figur, które powstają narzędziem <paramref name="n"/>; null — to nie narzędzie rysowania.</summary>
    private static RodzajFeatury? GeometriaNarzedzia(MapView.Narzedzie n) => n switch
    {
        MapView.Narzedzie.RysujTzwPunkt => RodzajFeatury.Punkt,
        MapView.Narzedzie.RysujMultipunkt => RodzajFeatury.MultiPunkt,
        MapView.Narzedzie.RysujLinia or MapView.Narzedzie.RysujLamana => RodzajFeatury.Linia,
        MapView.Narzedzie.RysujPoligon or MapView.Narzedzie.RysujProstokat or MapView.Narzedzie.RysujOkrag
            or MapView.Narzedzie.Plyta or MapView.Narzedzie.RysujEnklawe => RodzajFeatury.Wielokat,
        _ => null,
    };

    private static string OpisGeometrii(RodzajFeatury? r) => r switch
    {
        RodzajFeatury.Punkt => "punkty",
        RodzajFeatury.MultiPunkt => "multipunkt",
        RodzajFeatury.Linia or RodzajFeatury.MultiLiniowy => "linie",
        RodzajFeatury.Wielokat or RodzajFeatury.MultiPowierzchniowy => "poligony",
        _ => "rysowanie",
    };

    /// <summary>Narzędzie rysowania warstwy: geometria, którą na niej ostatnio rysowano, a bez niej — przeważająca w warstwie (domyślnie linia).</summary>
    private void NarzedzieDlaWarstwy(WarstwaRobocza w)
    {
        // The cast to nullable makes an empty layer give null, so it falls through to Linia
        // instead of the enum's default value. On a tie in counts, the stable ordering keeps
        // whichever kind appears first among the layer's features.
        var rodzaj = _geometriaWarstwy.TryGetValue(w.Id, out var r) ? r
            : w.Featury.GroupBy(f => f.Rodzaj).OrderByDescending(g => g.Count()).Select(g => (RodzajFeatury?)g.Key).FirstOrDefault()
              ?? RodzajFeatury.Linia;
        // Polygon kinds, multi-surface kinds and any other kind all map to the polygon tool.
        _mapa.UstawNarzedzie(rodzaj switch
        {
            RodzajFeatury.Punkt => MapView.Narzedzie.RysujTzwPunkt,
            RodzajFeatury.MultiPunkt => MapView.Narzedzie.RysujMultipunkt,
            RodzajFeatury.Linia or RodzajFeatury.MultiLiniowy => MapView.Narzedzie.RysujLinia,
            _ => MapView.Narzedzie.RysujPoligon,
        });
    }

    /// <summary>Czy trwa rysowanie figury wielopunktowej (linii, poligonu) albo obiektu GML — punkt trafi do jej szkicu.</summary>
    private bool RysujeFigure() => _mapa.RysujeWielopunktowy;

    /// <summary>Czy punkt z konstrukcji ma dokąd trafić: do rysowanej figury albo na aktywną warstwę rysunkową.</summary>
    private bool JestGdzieRysowac()
    {
        // Service layers do not count as somewhere to place a point.
        if (RysujeFigure() || _mapa.AktywnaRysunkowa is { Uslugowa: false }) return true;
        _status.Text = "Nie ma gdzie umieścić punktu — zacznij tworzyć obiekt albo wybierz warstwę rysunkową (Twórz → Twórz na warstwie).";
        Dzwiek.Blad();
        return false;
    }

    /// <summary>Konstrukcja dokłada punkty do rysowanej figury — bez niej komunikat i fałsz.</summary>
    private bool WymagaRysowania(string konstrukcja)
    {
        if (RysujeFigure()) return true;
        _status.Text = $"{konstrukcja} działa w trakcie tworzenia obiektu (linia, poligon) — punkt ma dokąd trafić.";
        Dzwiek.Blad();
        return false;
    }

    /// <summary>Punkt z konstrukcji: wierzchołek rysowanej figury albo punkt na aktywnej warstwie rysunkowej.</summary>
    private void WstawPunktOdDomiaru(Wspolrzedna p, string opis)
    {
        string wsp = $"X={p.X.ToString("0.000", Ci)} Y={p.Y.ToString("0.000", Ci)}";
        if (RysujeFigure())
        {
            _mapa.DodajWierzcholekRys(p);
            _status.Text = $"Dodano wierzchołek {wsp} — {opis}.";
            return;
        }
        // When no figure is being drawn, the point becomes a separate point feature on the active
        // non-service layer.
        if (_mapa.AktywnaRysunkowa is not { Uslugowa: false } w)
        {
            _status.Text = "Nie ma gdzie umieścić punktu — zacznij tworzyć obiekt albo wybierz warstwę rysunkową.";
            Dzwiek.Blad();
            return;
        }
        _obszar.ZapamietajRobocza(false);
        w.Featury.Add(WorkFeature.Punkt(p));
        _mapa.OdswiezDaneWlasne();
        KolorDaneWlasne();
        _status.Text = $"Dodano punkt {wsp} do „{w.Nazwa}” — {opis}.";
    }

    /// <summary>Numer działki projektowanej z figury (etykieta, a bez niej numer).</summary>
    private static string NumerProjektu(WorkFeature f) => f.TekstOpisu() ?? f.GmlId ?? "?";

    // ------------------------------------------------------------------ punkty z konstrukcji (pasek rysowania)

    /// <summary>Shift+X: wierzchołek albo punkt ze współrzędnych wpisanych ręcznie.</summary>
    private void OnRysWspolrzedne(object? s, RoutedEventArgs e) => DodajPunktWspolrzednymi();

    /// <summary>Punkt ze współrzędnych z wysokością (X, Y, H).</summary>
    private void OnRysWspolrzedneH() => DodajPunktWspolrzednymi();

    /// <summary>Shift+P: podział odcinka — wskazanie jego końców na mapie, dalej <see cref="PodzielOdcinek"/>.</summary>
    private void OnPodzialOdcinka(object? s, RoutedEventArgs e)
    {
        _mapa.UstawNarzedzie(MapView.Narzedzie.PodzialOdcinka);
        _status.Text = "Podział odcinka: wskaż początek i koniec dzielonego odcinka (Esc — rezygnacja).";
        _mapa.Focus();
    }

    /// <summary>
    /// Ciąg: kolejne punkty tworzonego obiektu z kąta i długości boku. Pierwszy bok od ostatniego punktu szkicu
    /// z azymutem, każdy następny z kątem na stanowisku liczonym od poprzedniego punktu ciągu.
    /// </summary>
    private async void OnRysCiag(object? s, RoutedEventArgs e)
    {
        if (!WymagaRysowania("Ciąg punktów")) return;
        if (_mapa.OstatniWierzcholekRys is not { } start)
        {
            _status.Text = "Ciąg zaczyna się od ostatniego punktu tworzonego obiektu — postaw najpierw punkt początkowy.";
            return;
        }
        Wspolrzedna stanowisko = start;
        Wspolrzedna? wstecz = null;
        int dodane = 0;
        await new OknoDwieMiary("Ciąg punktów",
            $"Ciąg biegnie od ostatniego punktu tworzonego obiektu (X={start.X.ToString("0.00", Ci)} Y={start.Y.ToString("0.00", Ci)}).",
            "Pierwszy bok: kąt to azymut [g] od północy, prawoskrętnie. Następne: kąt na stanowisku [g] od poprzedniego punktu ciągu, prawoskrętnie.",
            "Kąt [g]:", "np. 200.0000", "Długość boku [m]:", "np. 35.20")
        {
            Odloz = (kat, dlugosc) =>
            {
                // On the first leg the backsight is one unit along +X, which is north, so the
                // angle at the station equals the azimuth. After each point the station becomes
                // the backsight and the new point becomes the station, so later angles are
                // measured from the previous traverse point.
                var nawiazanie = wstecz ?? new Wspolrzedna(stanowisko.X + 1, stanowisko.Y);
                // On failure nothing is added and the station and backsight stay as they were, so
                // the next entry continues from the same place.
                if (MiaraBiegunowa.Punkt(stanowisko, nawiazanie, kat, dlugosc) is not { } p) return "Nie da się wyznaczyć punktu.";
                _mapa.DodajWierzcholekRys(p);
                dodane++;
                (wstecz, stanowisko) = (stanowisko, p);
                return $"Dodano punkt {dodane}: X={p.X.ToString("0.000", Ci)} Y={p.Y.ToString("0.000", Ci)} " +
                       $"(kąt {MiaraBiegunowa.Normalizuj(kat).ToString("0.0000", Ci)}g, bok {dlugosc.ToString("0.00", Ci)} m).";
            },
        }.Pokaz(this);
        // The status is written once the window closes, after all the entries.
        _status.Text = dodane == 0 ? "Ciąg — nie dodano punktów."
            : $"Ciąg: dodano {Polszczyzna.DoMowy(dodane, "punkt", "punkty", "punktów")}.";
        _mapa.Focus();
    }

    /// <summary>Shift+B: punkt z pomiaru biegunowego — wskazanie stanowiska i punktu nawiązania, potem kąt i odległość.</summary>
    private Task PunktZPomiaruBiegunowego() => WskazBaze(CelBazy.Biegunowy, "Pomiar biegunowy",
        "wskaż na mapie stanowisko, a potem punkt nawiązania");

    private Task PunktZWcieciaLiniowego() => WskazBaze(CelBazy.WciecieLiniowe, "Wcięcie liniowe",
        "wskaż punkt lewy i prawy bazy (patrząc ku punktowi wyznaczanemu)");

    private Task PunktZWcieciaKatowego() => WskazBaze(CelBazy.WciecieKatowe, "Wcięcie kątowe",
        "wskaż punkt lewy i prawy bazy (patrząc ku punktowi wyznaczanemu)");

    private Task PunktZWcieciaWstecz() => WskazBaze(CelBazy.WciecieWstecz, "Wcięcie wstecz",
        "wskaż punkty dane: lewy, środkowy i prawy");

    /// <summary>Shift+U: łuk na wycinku koła — wskazanie środka, początku i końca łuku.</summary>
    private Task ZacznijLukWycinka() => WskazBaze(CelBazy.LukWycinka, "Łuk na wycinku koła",
        "wskaż środek koła, potem początek i koniec łuku");

    /// <summary>Wskazanie punktów bazy konstrukcji na mapie; po wskazaniu konstrukcję kończy <see cref="WyznaczZWskazanejBazy"/>.</summary>
    private Task WskazBaze(CelBazy cel, string konstrukcja, string coWskazac)
    {
        // Only starts the picking on the map. The task is already complete when it returns, and
        // the construction is finished later by WyznaczZWskazanejBazy.
        if (WymagaRysowania(konstrukcja))
        {
            _mapa.ZacznijWskazywanieBazy(cel);
            _status.Text = $"{konstrukcja}: {coWskazac} (Esc — rezygnacja).";
            _mapa.Focus();
        }
        return Task.CompletedTask;
    }

    /// <summary>Opis bazy wskazanej na mapie: końce i długość.</summary>
    private static string OpisWskazanejBazy(Wspolrzedna a, Wspolrzedna b) =>
        $"Baza wskazana na mapie: od X={a.X.ToString("0.00", Ci)} Y={a.Y.ToString("0.00", Ci)} do X={b.X.ToString("0.00", Ci)} " +
        $"Y={b.Y.ToString("0.00", Ci)}, długość {Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y)).ToString("0.000", Ci)} m.";

    private async Task BiegunowoOd(Wspolrzedna a, Wspolrzedna b, string opis)
    {
        var k = new KontekstMiaryBiegunowej { punktA = a, punktB = b, glowneOkno = this };
        await new OknoDwieMiary("Punkt z pomiaru biegunowego", opis,
            "Kąt [g] prawoskrętnie od kierunku stanowisko → punkt nawiązania i odległość [m] od stanowiska.",
            "Kąt [g]:", "np. 123.4567", "Odległość [m]:", "np. 25.40") { Odloz = k.DodajPunkt }.Pokaz(this);
        PodsumujKonstrukcje("Pomiar biegunowy", k.dodane);
    }

    private async Task WcieciemLiniowym(Wspolrzedna a, Wspolrzedna b, string opisBazy, string strona)
    {
        var k = new KontekstWcieciaLiniowego { punktA = a, punktB = b, glowneOkno = this };
        await new OknoDwieMiary("Punkt z wcięcia liniowego", opisBazy, strona,
            "Odległość od punktu lewego [m]:", "np. 32.15", "Odległość od punktu prawego [m]:", "np. 28.40") { Odloz = k.DodajPunkt }.Pokaz(this);
        PodsumujKonstrukcje("Wcięcie liniowe", k.dodane);
    }

    private async Task WcieciemKatowym(Wspolrzedna a, Wspolrzedna b, string opisBazy, string strona)
    {
        var k = new KontekstWcieciaKatowego { punktA = a, punktB = b, glowneOkno = this };
        await new OknoDwieMiary("Punkt z wcięcia kątowego", opisBazy, strona,
            "Kąt przy punkcie lewym [g]:", "np. 48.9002", "Kąt przy punkcie prawym [g]:", "np. 62.2454") { Odloz = k.DodajPunkt }.Pokaz(this);
        PodsumujKonstrukcje("Wcięcie kątowe", k.dodane);
    }

    private async Task WcieciemWstecz(Wspolrzedna lewy, Wspolrzedna srodkowy, Wspolrzedna prawy, string skad, string strona)
    {
        var k = new KontekstWcieciaWstecz { lewy = lewy, srodkowy = srodkowy, prawy = prawy, glowneOkno = this };
        await new OknoDwieMiary("Punkt z wcięcia kątowego wstecz", skad, strona,
            "Kąt lewy–środkowy [g]:", "np. 48.9002", "Kąt środkowy–prawy [g]:", "np. 62.2454") { Odloz = k.DodajPunkt }.Pokaz(this);
        PodsumujKonstrukcje("Wcięcie wstecz", k.dodane);
    }

    private void PodsumujKonstrukcje(string konstrukcja, int dodane)
    {
        _status.Text = dodane == 0 ? $"{konstrukcja} — nie dodano punktów."
            : $"{konstrukcja}: dodano {Polszczyzna.DoMowy(dodane, "punkt", "punkty", "punktów")}.";
        _mapa.Focus();
    }

    /// <summary>Środek okręgu wpisanego albo opisanego na trzech wskazanych punktach jako punkt konstrukcji.</summary>
    private void SrodekOkreguTrojkata(Wspolrzedna? srodek, string opis)
    {
        // The null result is reported as the three points lying on one line.
        if (srodek is not { } p)
        {
            Dzwiek.Blad();
            _status.Text = $"{opis}: wskazane punkty leżą na jednej prostej — okręgu nie ma.";
            return;
        }
        WstawPunktOdDomiaru(p, opis.ToLowerInvariant());
    }

    /// <summary>Punkty styczności wspólnej stycznej okręgów o wskazanych środkach i promieniach podanych w oknie.</summary>
    private async Task PunktyStycznosciDoOkregow(Wspolrzedna s1, Wspolrzedna s2)
    {
        double d = Math.Sqrt((s2.X - s1.X) * (s2.X - s1.X) + (s2.Y - s1.Y) * (s2.Y - s1.Y));
        if (await new OknoPunktyStycznosci(d).Pokaz(this) is not { } r) return;
        if (PunktyStycznosci.Punkty(s1, s2, r.R1, r.R2) is not { } pk)
        {
            Dzwiek.Blad();
            _status.Text = "Punkty styczności: dla tych promieni wspólna styczna nie istnieje.";
            return;
        }
        // Each insertion sets its own status. The combined status below replaces them with both
        // points.
        WstawPunktOdDomiaru(pk.A, "punkt styczności na pierwszym okręgu");
        WstawPunktOdDomiaru(pk.B, "punkt styczności na drugim okręgu");
        _status.Text = $"Punkty styczności: X={pk.A.X.ToString("0.000", Ci)} Y={pk.A.Y.ToString("0.000", Ci)} oraz " +
                       $"X={pk.B.X.ToString("0.000", Ci)} Y={pk.B.Y.ToString("0.000", Ci)}.";
    }

    /// <summary>Łuk o środku <paramref name="srodek"/> od punktu <paramref name="poczatek"/> do <paramref name="koniec"/>, zagęszczony do szkicu.</summary>
    private async Task LukNaWycinku(Wspolrzedna srodek, Wspolrzedna poczatek, Wspolrzedna koniec)
    {
        if (LukWycinka.Kat(srodek, poczatek, koniec) is not { } kat)
        {
            Dzwiek.Blad();
            _status.Text = "Łuk na wycinku: z tych punktów nie da się ustalić kąta wycinka.";
            return;
        }
        // The distance from the centre to the start is the radius suggested in the window, where
        // it can be changed.
        double r = Math.Sqrt((poczatek.X - srodek.X) * (poczatek.X - srodek.X) + (poczatek.Y - srodek.Y) * (poczatek.Y - srodek.Y));
        if (await new OknoLukWycinka(kat, r, _mapa.JednostkaKata).Pokaz(this) is not { } w) return;
        // An empty list is treated the same as a failure.
        if (LukWycinka.Punkty(srodek, poczatek, koniec, w.Promien, w.Gestosc) is not { Count: > 0 } punkty)
        {
            Dzwiek.Blad();
            _status.Text = "Łuk na wycinku: nie udało się wyznaczyć punktów łuku.";
            return;
        }
        foreach (var p in punkty) _mapa.DodajWierzcholekRys(p);
        _status.Text = $"Łuk na wycinku: promień {w.Promien.ToString("0.000", Ci)} m, punktów łuku {punkty.Count}.";
    }

    /// <summary>Domiar od bazy wskazanej na mapie: punkty odłożone od jej początku i odsunięte w prawo/lewo.</summary>
    private async Task DomiarOdWskazanejBazy(Wspolrzedna a, Wspolrzedna b)
    {
        double dlugosc = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
        // Bases shorter than 1 mm are treated as coincident points.
        if (dlugosc < 0.001)
        {
            Dzwiek.Blad();
            _status.Text = "Domiar: wskazane punkty bazy się pokrywają.";
            return;
        }
        int dodane = 0;
        await new OknoPunktZDomiaru(OpisWskazanejBazy(a, b), dlugosc, dlugosc, false, true, false)
        {
            Odloz = (odleglosc, offset, naOs) =>
            {
                var p = DomiarProstokatny.Punkt(a.X, a.Y, b.X, b.Y, odleglosc, offset);
                // The projection onto the base is inserted before the offset point, so while a
                // figure is being drawn the foot precedes the point. Offsets up to 0.5 mm get no
                // separate projection. Only the offset point is counted.
                if (naOs && Math.Abs(offset) > 0.0005)
                    WstawPunktOdDomiaru(DomiarProstokatny.Punkt(a.X, a.Y, b.X, b.Y, odleglosc, 0), "rzut na bazę");
                WstawPunktOdDomiaru(p, $"o {odleglosc.ToString("0.###", Ci)} m od początku bazy, odsunięty o {offset.ToString("0.###", Ci)} m");
                dodane++;
                return $"odłożono punkt: X={Formatowanie.Wsp(p.X)}, Y={Formatowanie.Wsp(p.Y)}";
            },
        }.Pokaz(this);
        PodsumujKonstrukcje("Domiar od wskazanej bazy", dodane);
    }

    /// <summary>
    /// Shift+D: domiar prostokątny od wskazanej linii pomiarowej (Ctrl + lewy klik); w trakcie rysowania
    /// punkty wchodzą do szkicu, z szkicem domiaru na warstwie linii, gdy go zaznaczono.
    /// </summary>
    private async Task PunktZDomiaruProstokatnego()
    {
        // Without a measurement line, or when no figure is being drawn, this falls back to adding
        // a point from coordinates.
        if (LiniaPomiarowa() is not { } lin || !RysujeFigure())
        {
            await DodajZeWspolrzednych();
            return;
        }
        // The length used for the computation can depend on the line's description text. The
        // coordinate length is passed to the window alongside it.
        var (dlugosc, zOpisu) = DomiarProstokatny.DlugoscDoRachunku(lin.p1, lin.p2, lin.obiekt.TekstOpisu());
        double surowa = Math.Sqrt((lin.p2.X - lin.p1.X) * (lin.p2.X - lin.p1.X) + (lin.p2.Y - lin.p1.Y) * (lin.p2.Y - lin.p1.Y));
        // The zero-length check applies to the length used for the computation, not the coordinate
        // length.
        if (dlugosc <= 0) { _status.Text = "Linia pomiarowa ma zerową długość."; Dzwiek.Blad(); return; }
        var k = new KontekstDomiaruProstokatnego { lin = lin, glowneOkno = this };
        k.okno = new OknoPunktZDomiaru($"Linia pomiarowa z warstwy „{lin.warstwa.Nazwa}”.", dlugosc, surowa, zOpisu, false, true)
        {
            Odloz = (miara, domiar, _) => k.DodajPunkt(miara, domiar, dlugosc),
        };
        await k.okno.Pokaz(this);
        PodsumujKonstrukcje("Domiar prostokątny", k.dodane);
    }

    /// <summary>Wskazana linia pomiarowa: linia bloku (Ctrl + lewy klik) o dwóch punktach — warstwa, figura, początek, koniec.</summary>
    private (WarstwaRobocza warstwa, WorkFeature obiekt, Wspolrzedna p1, Wspolrzedna p2)? LiniaPomiarowa() =>
        LiniaBloku(2) is ({ } w, { } f) && !f.Punkty[0].Blisko(f.Punkty[1], 0.001) ? (w, f, f.Punkty[0], f.Punkty[1]) : null;

    /// <summary>Wskazana łamana pomiarowa: linia bloku o więcej niż dwóch punktach.</summary>
    private (WarstwaRobocza warstwa, WorkFeature obiekt, IReadOnlyList<Wspolrzedna> pkty)? LamanaPomiarowa() =>
        LiniaBloku(3) is ({ } w, { } f) ? (w, f, f.Punkty) : null;

    /// <summary>
    /// Linia pomiarowa z bloku o <paramref name="punktow"/> punktach (3 — co najmniej trzech): zaznaczona figura,
    /// a bez niej linia oznaczona jako pomiarowa albo pierwsza linia bloku.
    /// </summary>
    private (WarstwaRobocza, WorkFeature)? LiniaBloku(int punktow)
    {
        // With 3 or more, any line with at least that many points qualifies. Otherwise the point
        // count must match exactly.
        var linie = _mapa.BlokWorkData.Where(f => f.Rodzaj == RodzajFeatury.Linia
                                                  && (punktow >= 3 ? f.Punkty.Count >= 3 : f.Punkty.Count == punktow)).ToList();
        // Preference order: the selected figure, then a line marked as a measurement line, then
        // the first line of the block.
        var f = linie.FirstOrDefault(x => ReferenceEquals(x, _mapa.WybranaFigura)) ?? linie.FirstOrDefault(x => x.LiniaPomiarowa)
                ?? linie.FirstOrDefault();
        // The line must belong to a working layer (matched by Contains). Otherwise there is no
        // result.
        if (f is null || _obszar.Robocza.Warstwy.FirstOrDefault(w => w.Featury.Contains(f)) is not { } warstwa) return null;
        return (warstwa, f);
    }

    // ------------------------------------------------------------------ konstrukcje na ostatnich odcinkach

    /// <summary>Shift+O: okrąg o zadanym promieniu ze środkiem w pierwszym punkcie szkicu.</summary>
    private Task WstawOkrag() => OkragZeSrodka();

    /// <summary>Shift+L: elipsa ze środkiem w pierwszym punkcie szkicu.</summary>
    private Task WstawElipse() => ElipsaZeSrodka();

    /// <summary>Shift+K: łuk w narożniku dwóch ostatnich odcinków.</summary>
    private Task WstawLukZPrzeciecia() => LukZPrzeciecia();

    /// <summary>Shift+R: prostokąt na ostatnim odcinku.</summary>
    private Task ProstokatZOstatniego() => ProstokatNaOstatnimOdcinku();

    /// <summary>Shift+W: przedłużenie ostatniego odcinka.</summary>
    private Task PrzedluzOstatni() => PrzedluzOstatniOdcinek();

    /// <summary>Shift+M: równoległe odsunięcie ostatniego odcinka.</summary>
    private Task PrzesunOstatniOdcinek() => PrzesunOdsuniety();

    /// <summary>Shift+V: wierzchołek w przecięciu przedłużeń ostatnich odcinków.</summary>
    private void WierzcholekZPrzeciecia()
    {
        var (ok, komunikat) = _mapa.WierzcholekZPrzeciecia();
        if (!ok) Dzwiek.Blad();
        _status.Text = komunikat;
        _mapa.Focus();
    }

    /// <summary>Szkic tyczenia od wskazanej linii pomiarowej (menu konstrukcji).</summary>
    private Task SzkicTyczeniaOdLinii() => SzkicTyczenia();

    // ------------------------------------------------------------------ raster

    /// <summary>
    /// Obraz wstawiany na warstwę: figura z rastrem na środku widoku (w proporcji obrazu), potem rozciągnięcie
    /// prostokąta obrazu na mapie.
    /// </summary>
    private Task ZacznijWstawianieRastra(WarstwaRobocza w, byte[] bajty, string nazwa)
    {
        double proporcja;
        try
        {
            using var bmp = new Bitmap(new MemoryStream(bajty));
            // Width over height. A zero height falls back to 1 so the height computed later never
            // divides by zero.
            proporcja = bmp.PixelSize.Height > 0 ? (double)bmp.PixelSize.Width / bmp.PixelSize.Height : 1;
        }
        catch (Exception ex)
        {
            Dziennik.Zapisz($"Raster „{nazwa}”: {ex.Message}");
            Dzwiek.Blad();
            _status.Text = $"„{nazwa}” nie jest obrazem PNG ani JPEG.";
            return Task.CompletedTask;
        }
        var widok = _mapa.WidocznyZakres();
        if (widok.Pusta)
        {
            _status.Text = "Mapa nie ma jeszcze widoku — wstaw obraz po wczytaniu danych.";
            return Task.CompletedTask;
        }
        // X is north and Y is east. The image is centred in the view and is one third of the
        // view's east–west extent wide. Example: a 300 m wide view and a 2000×1000 px image give
        // szer 100 and wys 50.
        double sN = (widok.MinX + widok.MaxX) / 2, sE = (widok.MinY + widok.MaxY) / 2;
        double szer = (widok.MaxY - widok.MinY) / 3, wys = szer / proporcja;
        // Corners run north-west, north-east, south-east, south-west.
        var f = new WorkFeature
        {
            Rodzaj = RodzajFeatury.Wielokat,
            Punkty = [new(sN + wys / 2, sE - szer / 2), new(sN + wys / 2, sE + szer / 2), new(sN - wys / 2, sE + szer / 2), new(sN - wys / 2, sE - szer / 2)],
            Raster = Convert.ToBase64String(bajty),
            Atrybuty = new Dictionary<string, string> { ["raster"] = nazwa },
        };
        _obszar.ZapamietajRobocza(false);
        w.Featury.Add(f);
        w.Widoczna = true;
        _mapa.OdswiezDaneWlasne();
        KolorDaneWlasne();
        // Resizing starts only after the feature has been added and the data refreshed.
        _mapa.ZmienWielkoscRastraStart(w, f);
        _status.Text = $"Raster „{nazwa}” na warstwie „{w.Nazwa}”: rozciągnij prostokąt obrazu na mapie (od narożnika do narożnika).";
        _mapa.Focus();
        return Task.CompletedTask;
    }

    // ------------------------------------------------------------------ szkic domiarów i tyczenia

    /// <summary>Szkic domiaru przy punkcie odłożonym od linii pomiarowej: spodek na linii z miarą bieżącą i domiar.</summary>
    private bool SzkicDomiaru(WarstwaRobocza w, WorkFeature linia, Wspolrzedna p1, Wspolrzedna p2, double miara, double domiar,
        double dlOkna, Wspolrzedna punkt)
    {
        double l = Math.Sqrt((p2.X - p1.X) * (p2.X - p1.X) + (p2.Y - p1.Y) * (p2.Y - p1.Y));
        // Service layers and degenerate lines are rejected with false, and nothing is changed.
        if (l < 0.001 || dlOkna <= 0 || w.Uslugowa) return false;
        // The measurement is in the units of the length shown in the window, which may differ from
        // the coordinate length, so the foot is placed proportionally along p1–p2. Example: dlOkna
        // 50, miara 20, so t = 0.4 and the foot is 40% of the way from p1, whatever the coordinate
        // length.
        double t = miara / dlOkna;
        var spodek = new Wspolrzedna(p1.X + (p2.X - p1.X) * t, p1.Y + (p2.Y - p1.Y) * t);
        _obszar.ZapamietajRobocza(false);
        // Once marked, LiniaBloku prefers this line after the selected figure.
        linia.LiniaPomiarowa = true;
        ElementySzkicu(w, p1, p2, spodek, punkt, miara, domiar);
        _mapa.OdswiezDaneWlasne();
        return true;
    }

    /// <summary>
    /// Elementy szkicu przy jednym punkcie: miara bieżąca przy spodku na linii (odcinku <paramref name="bokA"/>–<paramref name="bokB"/>)
    /// i domiar — linia pomocnicza od spodka do punktu z jego długością.
    /// </summary>
    private static void ElementySzkicu(WarstwaRobocza w, Wspolrzedna bokA, Wspolrzedna bokB, Wspolrzedna spodek, Wspolrzedna p,
        double biezaca, double domiar)
    {
        var miara = WorkFeature.Punkt(spodek);
        miara.Kod = "miara bieżąca";
        miara.Atrybuty = new Dictionary<string, string> { ["etykieta"] = biezaca.ToString("0.00", Ci) };
        miara.KatOpisu = KatNapisu(bokA, bokB);
        w.Featury.Add(miara);
        // For offsets under 5 mm only the running measure is drawn. The offset line's label is the
        // absolute value, so it does not show the side.
        if (Math.Abs(domiar) < 0.005) return;
        w.Featury.Add(new WorkFeature
        {
            Rodzaj = RodzajFeatury.Linia, Punkty = [spodek, p], Pomocnicza = true, Kod = "domiar",
            Atrybuty = new Dictionary<string, string> { ["etykieta"] = Math.Abs(domiar).ToString("0.00", Ci) },
        });
    }

    /// <summary>Przedłużenie linii pomiarowej do punktów szkicu leżących przed jej początkiem albo za jej końcem, z miarą na końcu.</summary>
    private static void PrzedluzenieDoSzkicu(WarstwaRobocza w, Wspolrzedna p1, Wspolrzedna p2, double dlugosc, SzkicTyczenia.Wynik szkic)
    {
        double l = Math.Sqrt((p2.X - p1.X) * (p2.X - p1.X) + (p2.Y - p1.Y) * (p2.Y - p1.Y));
        // Max and Min throw on an empty sequence, so an empty sketch returns early.
        if (l < 0.001 || dlugosc <= 0 || szkic.Punkty.Count == 0) return;
        // Maps a running measure to a point on the p1–p2 line using the nominal length. Negative
        // values fall before p1, and values over dlugosc fall past p2.
        Wspolrzedna Na(double m) => new(p1.X + (p2.X - p1.X) * m / dlugosc, p1.Y + (p2.Y - p1.Y) * m / dlugosc);
        double max = szkic.Punkty.Max(p => p.Biezaca), min = szkic.Punkty.Min(p => p.Biezaca);
        // A 5 mm tolerance keeps points lying at the very end from producing a zero-length
        // extension.
        if (max > dlugosc + 0.005) DodajPrzedluzenie(w, p2, Na(max), max, p1, p2);
        if (min < -0.005) DodajPrzedluzenie(w, Na(min), p1, min, p1, p2);
    }

    /// <summary>Przedłużenia łamanej pomiarowej: przed pierwszym i za ostatnim bokiem, do skrajnych punktów szkicu.</summary>
    private static void PrzedluzenieLamanejDoSzkicu(WarstwaRobocza w, IReadOnlyList<Wspolrzedna> pkty, double dlugosc, SzkicTyczenia.Wynik szkic)
    {
        // Same guard: at least two points are needed for a first and last side, and the sketch
        // must not be empty for Max and Min.
        if (pkty.Count < 2 || dlugosc <= 0 || szkic.Punkty.Count == 0) return;
        double zWsp = 0;
        for (int i = 1; i < pkty.Count; i++) zWsp += Math.Sqrt(Math.Pow(pkty[i].X - pkty[i - 1].X, 2) + Math.Pow(pkty[i].Y - pkty[i - 1].Y, 2));
        // The ratio of coordinate length to nominal length turns a measurement into a coordinate
        // distance. Example: zWsp 100.2 and dlugosc 100 give 1.002, so a 5 m extension becomes
        // 5.01 in coordinates.
        double skala = zWsp / dlugosc;
        Wspolrzedna Poza(Wspolrzedna a, Wspolrzedna b, double m)
        {
            double d = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            return new(b.X + (b.X - a.X) / d * m * skala, b.Y + (b.Y - a.Y) / d * m * skala);
        }
        double max = szkic.Punkty.Max(p => p.Biezaca), min = szkic.Punkty.Min(p => p.Biezaca);
        // Past the end, the last side is extended beyond pkty[^1] by the excess of the running
        // measure over the nominal length.
        if (max > dlugosc + 0.005) DodajPrzedluzenie(w, pkty[^1], Poza(pkty[^2], pkty[^1], max - dlugosc), max, pkty[^2], pkty[^1]);
        // Before the start, the line extends past pkty[0] in the direction pkty[1] → pkty[0] by
        // −min.
        if (min < -0.005) DodajPrzedluzenie(w, Poza(pkty[1], pkty[0], -min), pkty[0], min, pkty[0], pkty[1]);
    }

    private static void DodajPrzedluzenie(WarstwaRobocza w, Wspolrzedna od, Wspolrzedna @do, double miaraKonca, Wspolrzedna bokA, Wspolrzedna bokB)
    {
        w.Featury.Add(new WorkFeature { Rodzaj = RodzajFeatury.Linia, Punkty = [od, @do], Pomocnicza = true, Kod = "przedłużenie linii pomiarowej" });
        // The end label sits at the outer end: `od` when the measure is negative (before the
        // start), otherwise `@do`.
        var koniec = WorkFeature.Punkt(miaraKonca < 0 ? od : @do);
        koniec.Kod = "miara bieżąca";
        koniec.Atrybuty = new Dictionary<string, string> { ["etykieta"] = miaraKonca.ToString("0.00", Ci) };
        koniec.KatOpisu = KatNapisu(bokA, bokB);
        w.Featury.Add(koniec);
    }

    /// <summary>Kąt napisu miary [stopnie]: prostopadle do odcinka, jak miary bieżące linii pomiarowej.</summary>
    private static double KatNapisu(Wspolrzedna a, Wspolrzedna b) => Math.Atan2(-(b.X - a.X), b.Y - a.Y) * 180 / Math.PI - 90;
}
