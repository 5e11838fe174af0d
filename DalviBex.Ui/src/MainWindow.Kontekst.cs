/*
 * Implements the main window's context-menu commands for GML objects. Most commands first pass
 * AktywnyDoZmiany, which rejects preview mode, a missing active object and objects outside the
 * project sessions. The simpler commands then hand an interactive tool to the map, show the
 * drawing bar and return focus to the map. Commands that edit data themselves confirm the first
 * change and open a fragment snapshot. They change the object through its SesjaEdycji, close the
 * snapshot in finally, then invalidate cached geometry and refresh the base. Label moves and sign
 * rotation keep a snapshot in _migEtyk while the map tool runs. The rest builds web-service
 * addresses, opens land-register lookups and prepares WMS GetFeatureInfo queries.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Okno główne: polecenia menu kontekstowego obiektu GML — operacje na punktach i geometrii (przez narzędzia
/// mapy), podział w punkcie, obiekt przesunięty, etykiety i znaki, skarpy i schody, serwisy internetowe,
/// księga wieczysta i informacja WMS o wskazanym miejscu.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Base addresses of the web services. AdresGeoportal, AdresEmapa and AdresMojGeoportal append
    /// their query or fragment; the land-register viewer address is opened as it stands.
    /// </summary>
    private const string AdresGeoportaluMapy = "https://mapy.geoportal.gov.pl/imap/Imgp_2.html";
    private const string AdresEmapy = "https://polska.e-mapa.net/";
    private const string AdresMojegoGeoportalu = "https://mojgeoportal.pl/";
    private const string AdresPrzegladarkiKsiag = "https://przegladarka-ekw.ms.gov.pl/eukw_prz/KsiegiWieczyste/wyszukiwanieKW";

    /// <summary>Pozycja menu z ptaszkiem, czynna tylko gdy <paramref name="zaznaczona"/>; <paramref name="onZmiana"/> po zmianie stanu.</summary>
    private static MenuItem PozycjaZPtaszkiem(string tekst, bool stan, Action<bool> poZmianie, bool zaznaczona, Action? onZmiana) =>
        PozycjaZPtaszkiem(tekst, stan, st => { poZmianie(st); onZmiana?.Invoke(); }, czynna: zaznaczona);

    /// <summary>Obiekt aktywny, gdy wolno go zmieniać (projekt, nie podgląd, obiekt z danych projektu).</summary>
    private ObiektGml? AktywnyDoZmiany()
    {
        // The checks run in this order, and the first one that fails leaves its message in the
        // status bar. Callers only test for null.
        if (_tylkoPodglad) { _status.Text = "Podgląd pliku — bez edycji."; return null; }
        if (_aktywny is not { } a) { _status.Text = "Najpierw wskaż obiekt."; return null; }
        if (_obszar.SesjaObiektu(a) is null) { _status.Text = "Obiekt spoza danych projektu — nie można go zmienić."; return null; }
        return a;
    }

    // ---------------- punkty obiektu (narzędzia mapy) ----------------

    /// <summary>Backspace / menu — usuwa aktywny punkt obiektu albo figury.</summary>
    private void UsunAktywnyPunkt()
    {
        // A selected work-layer figure skips the GML checks. Otherwise AktywnyDoZmiany gates the
        // command and reports why it refused.
        if (_mapa.WybranaFigura is null && AktywnyDoZmiany() is null) return;
        // The map needs an active vertex, chosen with Tab, to know which point to remove.
        if (!_mapa.MaAktywnyPunkt) { _status.Text = "Najpierw wskaż punkt obiektu (Tab)."; return; }
        _mapa.UsunAktywnyPunkt();
        _mapa.Focus();
    }

    /// <summary>M — przesunięcie aktywnego punktu (obiektu albo figury): następny klik wskazuje nowe położenie.</summary>
    private void RozpocznijPrzesuwaniePunktu()
    {
        if (_mapa.WybranaFigura is null && AktywnyDoZmiany() is null) return;
        if (!_mapa.MaAktywnyPunkt) { _status.Text = "Najpierw wskaż punkt obiektu (Tab)."; return; }
        // From here the map tool handles the next click; Esc cancels it.
        _mapa.RozpocznijPrzesuniecieAktywnegoPunktu();
        PokazPasekRysowania();
        _mapa.Focus();
        _status.Text = "Przesuwanie punktu: kliknij nowe położenie (lewy — przyciąganie, prawy — kursor), Esc anuluje.";
    }

    /// <summary>I — wstawienie punktu w obrys obiektu (albo figury) za aktywnym punktem.</summary>
    private void RozpocznijDodawaniePunktu()
    {
        if (_mapa.WybranaFigura is null && AktywnyDoZmiany() is null) return;
        // Unlike moving and removing, inserting does not check for an active point before the tool
        // starts.
        _mapa.RozpocznijWstawieniePunktu();
        PokazPasekRysowania();
        _mapa.Focus();
        _status.Text = "Dodawanie punktu: kliknij miejsce nowego wierzchołka, Esc anuluje.";
    }

    /// <summary>Edycja granicy wspólnej kilku obiektów (punkt granicy przesuwany we wszystkich naraz).</summary>
    private void EdytujGranice()
    {
        if (AktywnyDoZmiany() is null) return;
        // Refused when the map finds no other object that shares the active point.
        if (!_mapa.MoznaEdytowacGranice()) { _status.Text = "Tego punktu nie dzieli z obiektem aktywnym żaden inny obiekt."; return; }
        _mapa.UstawNarzedzie(MapView.Narzedzie.EdycjaGranicy);
        PokazPasekRysowania();
        AktualizujTytul();
        _mapa.Focus();
    }

    /// <summary>
    /// H — wysokość aktywnego punktu obiektu GML (okno z podpowiedzią z NMT). Zapisuje się jako trzecia współrzędna:
    /// w obiekcie punktowym albo w geometrii, która już jest trójwymiarowa — płaskiej linii nie dopisujemy zer w pozostałych punktach.
    /// </summary>
    private async void EdytujWysokoscPunktu()
    {
        // With a work figure selected and no GML object active, the map sets the figure point's
        // height itself.
        if (_mapa.WybranaFigura is not null && _aktywny is null) { _mapa.UstawWysokoscAktywnegoPunktu(); return; }
        // Needs the object's session and its loaded base, whose document supplies the srsName for
        // the rebuilt geometry.
        if (AktywnyDoZmiany() is not { } a || _obszar.SesjaObiektu(a) is not { } sesja || _obszar.Wczytana(a.Baza) is not { } wczytana) return;
        if (_mapa.AktywnyPunkt is not { } p) { _status.Text = "Najpierw wskaż punkt obiektu (Tab)."; return; }
        var czesci = ParserGeometrii.CzesciGeometrii(a.Element);
        var rodzaj = ParserGeometrii.Rodzaj(a.Element);
        // A point object is point-type geometry with exactly one coordinate across all parts.
        bool punktowy = rodzaj == RodzajGeom.Punktowy && czesci.Sum(c => c.Punkty.Count) == 1;
        // Three-dimensional means every point of every part has a Z. One missing Z makes the
        // geometry flat, and then only a point object may take a height.
        bool trojwymiarowa = czesci.All(c => c.Punkty.All(x => x.Z is not null));
        if (!punktowy && !trojwymiarowa)
        { _status.Text = "Geometria obiektu jest płaska — wysokość wpisz w atrybutach (rzędna) albo dodaj rzędną w punkcie (V)."; return; }
        // Geometry containing GML Arc or ArcString elements is refused before the dialog opens.
        if (a.Element.Descendants().Any(e => e.Name.Namespace == Ns.Gml && e.Name.LocalName is "Arc" or "ArcString"))
        { _status.Text = "Obiekt ma łuki — wysokości punktów zmienia się w programie źródłowym."; return; }
        // The dialog starts from the point's stored height, or else from the map's height for the
        // active point.
        var okno = new OknoWysokoscPunktu(p.H ?? _mapa.AktywnyPunktH, _mapa.OpisAktywnegoPunktu(), p, Ustawienia.UkladEPSG);
        if (!await okno.Pokaz(this)) return;
        // Clearing the height is allowed only for a point object; in a 3D line or surface every
        // vertex keeps a Z.
        if (okno.Wysokosc is null && !punktowy) { _status.Text = "W geometrii trójwymiarowej każdy punkt musi mieć wysokość."; return; }
        if (!await _mapa.PotwierdzPierwszaZmiane(a)) { _status.Text = "Operacja anulowana."; return; }
        // Every vertex within 1e-6 of the active point gets the new height, and all others keep
        // their own Z. A ring's closing point coincides with its first, so both take the value
        // together.
        var nowe = czesci.Select(c => new BudowniczyGeometrii.Czesc(c.Punkty
            .Select(x => x.Wsp.Blisko(p, 1e-6) ? x.Wsp with { H = okno.Wysokosc } : x.Wsp with { H = x.Z }).ToList())).ToList();
        var migawka = _obszar.ZacznijFragmenty(a.Baza, false);
        ObiektGml nowy;
        try
        {
            // Modifies the current version of the identity, or a when none is found, stamped with
            // the present time. The returned object is the new version.
            nowy = sesja.Modyfikuj(sesja.Aktywna(a.Tozsamosc) ?? a, DateTime.Now, el =>
            {
                BudowniczyGeometrii.Wstaw(el, nowe, rodzaj, _katGeometrii.Klasa(a.Baza.ToString(), a.NazwaKlasy), StylZapisu(wczytana));
                // For a point object with a rzedna child, that child takes the new height with two
                // decimals. A cleared height leaves it unchanged.
                if (punktowy && okno.Wysokosc is double hw && el.Elements().FirstOrDefault(e => e.Name.LocalName == "rzedna") is { } rzedna)
                    rzedna.Value = hw.ToString("F2", CultureInfo.InvariantCulture);   // atrybut rzędnej zgodny z geometrią
            });
        }
        catch (Exception ex) { Diagnostyka.Loguj(ex, "EdytujWysokoscPunktu"); Dzwiek.Blad(); _status.Text = "Nie zapisano wysokości: " + ex.Message; return; }
        finally { _obszar.ZakonczFragmenty(migawka); }
        // Both the old and the new gml:id are invalidated, because the change produces a new
        // object version.
        _mapa.UniewaznijGeometrie([a.GmlId, nowy.GmlId]);
        _mapa.Odswiez(a.Baza);
        ZaznaczIAktywnyTenObiekt(nowy);
        _status.Text = okno.Wysokosc is double h
            ? $"Wysokość punktu: {h.ToString("0.00", CultureInfo.InvariantCulture)} m (Ctrl+Z cofa)."
            : "Punkt bez wysokości (Ctrl+Z cofa).";
    }

    /// <summary>X — wstawia w obrys obiektu aktywnego punkt przecięcia z obiektem wskazanym kursorem.</summary>
    private void WstawPunktPrzeciecia()
    {
        if (AktywnyDoZmiany() is null) return;
        // The intersection is taken with the object at the cursor's last map position,
        // PozaOstatnia.
        _mapa.PrzeciecieWAktywny(_mapa.PozaOstatnia);
        _mapa.Focus();
    }

    /// <summary>P — odwraca kolejność punktów obiektu aktywnego.</summary>
    private void ZmienKolejnoscPunktow()
    {
        if (AktywnyDoZmiany() is null) return;
        _mapa.OdwrocKolejnoscPunktow();
        _mapa.Focus();
    }

    /// <summary>Q / menu — wykaz współrzędnych punktów obiektu aktywnego (z wysokościami, gdy są).</summary>
    private void PokazWspolrzedne()
    {
        // Only reads data, so it works on any active object without AktywnyDoZmiany.
        if (_aktywny is not { } o) { _status.Text = "Najpierw wskaż obiekt."; return; }
        var czesci = ParserGeometrii.CzesciGeometrii(o.Element);
        if (czesci.Count == 0) { _status.Text = "Obiekt nie ma geometrii."; return; }
        // Coordinates use the class's decimal places from RejestrSchematow, but never fewer than
        // two.
        int miejsca = Math.Max(2, RejestrSchematow.Miejsca(o.NazwaKlasy));
        string f = "F" + miejsca.ToString(CultureInfo.InvariantCulture);
        var sb = new StringBuilder();
        sb.AppendLine(OpisObiektu(o)).AppendLine(o.GmlId).AppendLine();
        // Point numbers continue across parts. Parts are numbered separately and get a header only
        // when there are several, with holes labelled as enclaves.
        int nr = 0, nrCzesci = 0;
        foreach (var (wewnetrzny, punkty) in czesci)
        {
            nrCzesci++;
            if (czesci.Count > 1) sb.AppendLine(wewnetrzny ? $"Enklawa (część {nrCzesci}):" : $"Część {nrCzesci}:");
            sb.AppendLine("   nr            X              Y          H");
            // Number right-aligned to 5 characters, X and Y to 13 in invariant culture, and height
            // with two decimals, or blank when the point has none.
            foreach (var (w, z) in punkty)
                sb.AppendLine($"{++nr,5}  {w.X.ToString(f, CultureInfo.InvariantCulture),13}  {w.Y.ToString(f, CultureInfo.InvariantCulture),13}  " +
                              (z is double h ? h.ToString("F2", CultureInfo.InvariantCulture) : ""));
            sb.AppendLine();
        }
        var pierscienie = ParserGeometrii.Pierscienie(o.Element);
        if (pierscienie.Count > 0)
        {
            // Area is the outer ring's absolute Gauss area minus the absolute areas of all other
            // rings, so ring orientation does not matter. Example: outer 100 m² with a 20 m² hole
            // gives 80 m².
            double pole = Math.Abs(PodzialDzialki.PoleGaussa(pierscienie[0])) - pierscienie.Skip(1).Sum(r => Math.Abs(PodzialDzialki.PoleGaussa(r)));
            // Formatted as N2 with TextUtil.PL, while the coordinates above use invariant culture.
            sb.AppendLine($"Pole z geometrii: {pole.ToString("N2", TextUtil.PL)} m²");
        }
        OknoKomunikat.Pokaz(this, "Współrzędne obiektu", sb.ToString().TrimEnd());
    }

    // ---------------- kontynuacja, enklawy, podział ----------------

    /// <summary>K (menu obiektu) — kontynuacja obiektu liniowego GML od jego końca.</summary>
    private void KontynuujGml()
    {
        if (AktywnyDoZmiany() is null) return;
        // The map checks that the active point is the end of a linear object.
        if (!_mapa.MoznaKontynuowacGml()) { _status.Text = "Ten obiekt nie daje się kontynuować — wskaż koniec obiektu liniowego."; return; }
        _mapa.UstawNarzedzie(MapView.Narzedzie.KontynuacjaGml);
        PokazPasekRysowania();
        _mapa.Focus();
    }

    /// <summary>K — kontynuacja zaznaczonej figury albo obiektu GML.</summary>
    private void KontynuujZaznaczony()
    {
        // A selected figure takes precedence over the active GML object.
        if (_mapa.WybranaFigura is { } f && _mapa.WybranaFiguraWarstwa is { } w)
        {
            if (!MapView.MoznaKontynuowac(f)) { _status.Text = "Tej figury nie da się kontynuować (tylko linia albo otwarty ciąg)."; return; }
            _mapa.KontynuujFigure(w, f);
            PokazPasekRysowania();
            _mapa.Focus();
            return;
        }
        if (_aktywny is not null) { KontynuujGml(); return; }
        _status.Text = "Najpierw wskaż obiekt do kontynuacji.";
    }

    /// <summary>Menu obiektu — enklawy z obiektów bloku.</summary>
    private async void WstawEnklawy() => await WstawEnklawyZBloku();

    /// <summary>Menu obiektu — usunięcie enklawy, na której leży aktywny punkt.</summary>
    private async void UsunEnklawe() => await UsunEnklaweZAktywnymPunktem();

    /// <summary>„/” — podział obiektu aktywnego w aktywnym punkcie.</summary>
    private void PodzielAktywnyWPunkcie()
    {
        if (AktywnyDoZmiany() is not { } a) return;
        int nr = _mapa.AktywnyPunktNr;
        // Areal objects are checked with PodzialObszaru.WolnoDzielic and lines with
        // PodzialObiektu.Przeszkoda at the active vertex. A non-null string is the reason for
        // refusing.
        bool obrys = PodzialObszaru.Powierzchniowy(a.Element);
        string? przeszkoda = obrys ? PodzialObszaru.WolnoDzielic(a) : PodzialObiektu.Przeszkoda(a, nr);
        if (przeszkoda is not null) { Dzwiek.Blad(); _status.Text = "Nie można podzielić: " + przeszkoda; return; }
        // Splitting from this command ends the original; for a line, both parts are created as new
        // objects.
        RozpocznijClipNaPunkcie(wyjmuj: true);
    }

    /// <summary>
    /// Podział obiektu w aktywnym punkcie. Obrys powierzchni: narzędzie mapy czeka na drugi wierzchołek cięciwy.
    /// Linia: od razu dwie części, każda z atrybutami obiektu — <paramref name="wyjmuj"/> zamyka obiekt dzielony
    /// (obie części są nowe), bez tego obiekt zostaje skrócony do pierwszej części, a druga jest nowa.
    /// </summary>
    private async void RozpocznijClipNaPunkcie(bool wyjmuj)
    {
        if (AktywnyDoZmiany() is not { } a || _obszar.SesjaObiektu(a) is not { } sesja) return;
        int nr = _mapa.AktywnyPunktNr;
        // A negative number means there is no active vertex.
        if (nr < 0) { _status.Text = "Najpierw wskaż punkt podziału (Tab)."; return; }
        // For areas nothing changes yet: the map tool waits for the second vertex of the cutting
        // chord.
        if (PodzialObszaru.Powierzchniowy(a.Element))
        {
            if (PodzialObszaru.WolnoDzielic(a) is { } blad) { Dzwiek.Blad(); _status.Text = "Nie można podzielić: " + blad; return; }
            _mapa.UstawNarzedzie(MapView.Narzedzie.PodzialObszaru);
            PokazPasekRysowania();
            _mapa.Focus();
            return;
        }
        if (PodzialObiektu.Przeszkoda(a, nr) is { } przeszkoda) { Dzwiek.Blad(); _status.Text = "Nie można podzielić: " + przeszkoda; return; }
        if (_obszar.Wczytana(a.Baza) is not { } wczytana) return;
        string idZbioru = _obszar.IdentyfikatorZbioru(a.Baza);
        // New objects need the base's dataset identifier, and an empty one stops the split before
        // any confirmation.
        if (idZbioru.Length == 0) { Dzwiek.Blad(); _status.Text = $"Baza {a.Baza} nie ma identyfikatora zbioru (Plik → Identyfikatory zbiorów danych…)."; return; }
        if (!await _mapa.PotwierdzPierwszaZmiane(a)) { _status.Text = "Operacja anulowana."; return; }
        var (pierwsza, druga) = PodzialObiektu.Podziel(a, nr);
        var styl = StylZapisu(wczytana);
        var klasa = _katGeometrii.Klasa(a.Baza.ToString(), a.NazwaKlasy);
        // Builds a part as a copy of the original without its identifier elements. Every element
        // with a gml:id gets a fresh geom.<GUID> id so the original's ids are not repeated. The
        // geometry is then replaced by a single linear part.
        XElement Czesc(List<Wspolrzedna> punkty)
        {
            var el = new XElement(a.Element);
            el.Elements().Where(e => e.Name.LocalName == "identifier").Remove();
            foreach (var e in el.Descendants().Where(e => e.Attribute(Ns.Gml + "id") != null))
                e.SetAttributeValue(Ns.Gml + "id", "geom." + Guid.NewGuid().ToString("D"));
            return BudowniczyGeometrii.Wstaw(el, [new BudowniczyGeometrii.Czesc(punkty)], RodzajGeom.Liniowy, klasa, styl);
        }
        // One timestamp for every step, so the ended version and the new parts share the same
        // time.
        var czas = DateTime.Now;
        var migawka = _obszar.ZacznijFragmenty(a.Baza, false);
        ObiektGml nowyPierwszy;
        try
        {
            var root = wczytana.Dokument.Root!;
            // Edits apply to the current version of the identity, or to a when none is found.
            var biezacy = sesja.Aktywna(a.Tozsamosc) ?? a;
            if (wyjmuj)
            {
                // Two new objects, each a full copy of the attributes, and then the current
                // version is ended.
                nowyPierwszy = sesja.Dodaj(Czesc(pierwsza), idZbioru, czas, root, klasa?.Kolejnosc);
                sesja.Dodaj(Czesc(druga), idZbioru, czas, root, klasa?.Kolejnosc);
                sesja.Usun(biezacy, czas);
            }
            else
            {
                // Otherwise the original keeps its identity but is shortened to the first part;
                // only the second part is new.
                nowyPierwszy = sesja.Modyfikuj(biezacy, czas, el =>
                    BudowniczyGeometrii.Wstaw(el, [new BudowniczyGeometrii.Czesc(pierwsza)], RodzajGeom.Liniowy, klasa, styl));
                sesja.Dodaj(Czesc(druga), idZbioru, czas, root, klasa?.Kolejnosc);
            }
        }
        catch (Exception ex)
        {
            Diagnostyka.Loguj(ex, "Podział obiektu w punkcie");
            Dzwiek.Blad();
            _status.Text = "Nie udało się podzielić obiektu: " + ex.Message;
            return;
        }
        finally { _obszar.ZakonczFragmenty(migawka); }
        // The old geometry and the base's descriptions are invalidated before the refresh, since
        // both changed.
        _mapa.UniewaznijGeometrie([a.GmlId]);
        _mapa.UniewaznijOpisy(a.Baza);
        _mapa.Odswiez(a.Baza);
        ZaznaczIAktywnyTenObiekt(nowyPierwszy);
        // nr is zero-based, so the status shows it plus one.
        _status.Text = $"Obiekt podzielony w punkcie {nr + 1} na dwie części ({pierwsza.Count} i {druga.Count} pkt) — Ctrl+Z cofa.";
    }

    /// <summary>Styl zapisu nowej geometrii w bazie: jej srsName (albo układ z ustawień) i układ wysokości.</summary>
    private static StylGeometrii StylZapisu(WczytanaBaza wczytana) =>
        new(ParserGeometrii.WykryjSrsName(wczytana.Dokument) ?? $"urn:ogc:def:crs:EPSG::{Ustawienia.UkladEPSG}", "EPSG::9651");

    // ---------------- obiekt przesunięty ----------------

    /// <summary>G — obiekt przesunięty z obiektu aktywnego.</summary>
    private void ObiektPrzesunietyZAktywnego() => UtworzPrzesuniety();

    /// <summary>Obiekt przesunięty o podaną odległość: nowy obiekt tej klasy, z atrybutami i wysokościami według wyboru.</summary>
    private async void UtworzPrzesuniety()
    {
        if (AktywnyDoZmiany() is not { } a || _obszar.SesjaObiektu(a) is not { } sesja || _obszar.Wczytana(a.Baza) is not { } wczytana) return;
        // ObiektPrzesuniety.Przeszkoda returns the reason for refusing, which is shown unchanged.
        if (ObiektPrzesuniety.Przeszkoda(a) is { } przeszkoda) { Dzwiek.Blad(); _status.Text = przeszkoda; return; }
        string idZbioru = _obszar.IdentyfikatorZbioru(a.Baza);
        if (idZbioru.Length == 0) { Dzwiek.Blad(); _status.Text = $"Baza {a.Baza} nie ma identyfikatora zbioru (Plik → Identyfikatory zbiorów danych…)."; return; }
        var rodzaj = ParserGeometrii.Rodzaj(a.Element);
        var okno = new OknoObiektPrzesuniety(OpisObiektu(a), rodzaj == RodzajGeom.Powierzchniowy);
        // Cancelling, or a distance below 1e-6, creates nothing.
        if (!await okno.Pokaz(this) || Math.Abs(okno.Przesuniecie) < 1e-6) return;
        double odl = okno.Przesuniecie;
        var czesci = new List<BudowniczyGeometrii.Czesc>();
        string? ostrzezenie = null;
        foreach (var (wewnetrzny, punkty) in ParserGeometrii.CzesciGeometrii(a.Element))
        {
            // Heights are copied from each point's Z when PrzepiszWysokosci is set, and dropped
            // otherwise.
            var lamana = punkty.Select(p => okno.PrzepiszWysokosci ? p.Wsp with { H = p.Z } : p.Wsp with { H = null }).ToList();
            List<Wspolrzedna> odsuniete;
            string? uwaga;
            // Parts with more than three points (a triangle with its closing point is four) are
            // offset as closed rings. Shorter parts go to the open-line branch.
            if (rodzaj == RodzajGeom.Powierzchniowy && lamana.Count > 3)
            {
                // pierścień bez punktu zamykającego, obiegany dookoła — narożnik także w pierwszym wierzchołku
                var p = lamana[0].Blisko(lamana[^1], 1e-9) ? lamana[..^1] : lamana;
                // Example: ring A,B,C,D becomes D,A,B,C,D,A, so every real vertex, A included, has
                // neighbours on both sides. GetRange(1, p.Count) later cuts it back to A,B,C,D.
                var wokol = new List<Wspolrzedna> { p[^1] };
                wokol.AddRange(p);
                wokol.Add(p[0]);
                // dodatnie na zewnątrz obiektu: obrys rośnie, enklawa maleje
                var proba = ObiektPrzesuniety.Odsun(wokol, 1, out _);
                // A trial offset of 1 is compared by absolute area with the ring, to see whether a
                // positive offset enlarges it.
                bool rosnie = Math.Abs(PodzialDzialki.PoleGaussa(proba.GetRange(1, p.Count))) > Math.Abs(PodzialDzialki.PoleGaussa(p));
                // The sign is +1 when a positive offset enlarges the ring and is flipped for
                // holes. A positive distance therefore moves outward from the object: the outline
                // grows and a hole shrinks.
                double znak = (rosnie ? 1 : -1) * (wewnetrzny ? -1 : 1);
                odsuniete = ObiektPrzesuniety.Odsun(wokol, znak * odl, out uwaga).GetRange(1, p.Count);
                // Heights are reassigned by index from the unwrapped ring. The first point is then
                // repeated to close it.
                if (okno.PrzepiszWysokosci)
                    for (int i = 0; i < odsuniete.Count; i++) odsuniete[i] = odsuniete[i] with { H = p[i].H };
                odsuniete.Add(odsuniete[0]);
            }
            else
            {
                // Open parts are offset as given, and heights are copied by index only as far as
                // both lists reach.
                odsuniete = ObiektPrzesuniety.Odsun(lamana, odl, out uwaga);
                if (okno.PrzepiszWysokosci)
                    for (int i = 0; i < odsuniete.Count && i < lamana.Count; i++) odsuniete[i] = odsuniete[i] with { H = lamana[i].H };
            }
            // Only the first warning from any part is kept for the status line.
            ostrzezenie ??= uwaga;
            czesci.Add(new BudowniczyGeometrii.Czesc(odsuniete));
        }
        var klasa = _katGeometrii.Klasa(a.Baza.ToString(), a.NazwaKlasy);
        // Without PrzepiszAtrybuty, the new element keeps only the children that carry an href
        // link themselves or in a descendant.
        var el = okno.PrzepiszAtrybuty
            ? new XElement(a.Element)
            : new XElement(a.Element.Name, a.Element.Elements().Where(e => e.Attribute(Ns.Href) != null || e.Descendants().Any(d => d.Attribute(Ns.Href) != null)).Select(e => new XElement(e)));
        // The copy loses its identifier elements and gets fresh gml:id values, so it shares no id
        // with the original.
        el.Elements().Where(e => e.Name.LocalName == "identifier").Remove();
        foreach (var e in el.Descendants().Where(e => e.Attribute(Ns.Gml + "id") != null))
            e.SetAttributeValue(Ns.Gml + "id", "geom." + Guid.NewGuid().ToString("D"));
        var migawka = _obszar.ZacznijFragmenty(a.Baza, false);
        ObiektGml nowy;
        try
        {
            // Geometry insertion happens inside the snapshot, so a failure is logged and
            // ZakonczFragmenty still runs.
            BudowniczyGeometrii.Wstaw(el, czesci, rodzaj, klasa, StylZapisu(wczytana));
            nowy = sesja.Dodaj(el, idZbioru, DateTime.Now, wczytana.Dokument.Root!, klasa?.Kolejnosc);
        }
        catch (Exception ex) { Diagnostyka.Loguj(ex, "UtworzPrzesuniety"); Dzwiek.Blad(); _status.Text = "Nie utworzono obiektu przesuniętego: " + ex.Message; return; }
        finally { _obszar.ZakonczFragmenty(migawka); }
        _mapa.Odswiez(a.Baza);
        ZaznaczIAktywnyTenObiekt(nowy);
        _status.Text = $"Utworzono obiekt przesunięty o {odl.ToString("0.000", CultureInfo.InvariantCulture)} m" +
                       (ostrzezenie is null ? "" : " — " + ostrzezenie) + " (Ctrl+Z cofa).";
    }

    /// <summary>Obiekt przesunięty przez wskazany punkt: narzędzie mapy pokazuje odsunięcie za kursorem.</summary>
    private void UtworzPrzesunietyPrzez()
    {
        if (AktywnyDoZmiany() is not { } a) return;
        if (ObiektPrzesuniety.Przeszkoda(a) is { } przeszkoda) { Dzwiek.Blad(); _status.Text = przeszkoda; return; }
        // Only the precondition is checked here; the map tool takes the distance from the cursor.
        _mapa.UstawNarzedzie(MapView.Narzedzie.PrzesunietyPrzezPunkt);
        PokazPasekRysowania();
        _mapa.Focus();
    }

    // ---------------- etykiety i znaki ----------------

    /// <summary>S — przesuwanie etykiety obiektu aktywnego.</summary>
    private void PrzesunEtykiete() => RozpocznijPrzesuwanieEtykiety();

    /// <summary>
    /// Przesuwanie etykiet obiektu aktywnego i obiektów z nim związanych (np. rzędnych przewodu): kandydaci
    /// to etykiety zapisane w danych albo położenie domyślne opisu; zmiany idą jednym krokiem cofania.
    /// </summary>
    private void RozpocznijPrzesuwanieEtykiety()
    {
        if (AktywnyDoZmiany() is not { } a || _obszar.SesjaObiektu(a) is not { } sesja) return;
        var kartografia = _obszar.Wczytana(a.Baza)?.Kartografia;
        // Labels stored in the base's cartography for the object, or an empty list when the base
        // has none.
        IReadOnlyList<EtykietaKartograficzna> Zapisane(ObiektGml o) => kartografia?.Etykiety(o.GmlId) ?? [];
        var lista = new List<KandydatEtykiety>();
        // Candidates come from the active object and from every active object that points at it.
        // The related ones are collected with a passed as the last argument.
        ZbierzKandydatowEtykiet(a, OpisObiektu(a), Zapisane(a), lista);
        foreach (var zwiazany in sesja.AktywniWskazujacy(a))
            ZbierzKandydatowEtykiet(zwiazany, OpisObiektu(zwiazany), Zapisane(zwiazany), lista, a);
        if (lista.Count == 0) { _status.Text = "Obiekt nie ma etykiety do przesunięcia."; return; }
        // Any label snapshot still open is closed first. The new one stays in _migEtyk for the
        // whole move session, and ZapewnijEtykiete, KlonujEtykiete and UsunEtykiete record into
        // it.
        ZamknijMigawkeEtykiet();
        _migEtyk = _obszar.ZacznijFragmenty(a.Baza, false);
        _mapa.RozpocznijPrzesuwanieEtykiety(lista);
        PokazPasekRysowania();
        _mapa.Focus();
        _status.Text = $"Przesuwanie etykiety ({lista.Count}): kliknij nowe miejsce. Tab — następna, Enter albo Esc kończy.";
    }

    /// <summary>R — obrót znaku umownego obiektu aktywnego kursorem.</summary>
    private void ObrocZnak()
    {
        if (AktywnyDoZmiany() is not { } a) return;
        if (!_mapa.ZnakObracalny(a)) { _status.Text = "Ten obiekt nie ma znaku umownego do obrócenia."; return; }
        ZamknijMigawkeEtykiet();
        // Rotation uses the same _migEtyk snapshot as label moves.
        _migEtyk = _obszar.ZacznijFragmenty(a.Baza, false);
        _mapa.ObrocZnak(a);
        PokazPasekRysowania();
        _mapa.Focus();
        _status.Text = "Obrót znaku: obracaj kursorem, klik zatwierdza, Esc anuluje.";
    }

    /// <summary>
    /// Etykieta obiektu bez prezentacji graficznej: prezentacja powstaje w dokumencie bazy tak jak przy rzędnej
    /// (<see cref="BudowniczyPrezentacji.Utworz"/>), z opisem obiektu w jego położeniu domyślnym; bez opisu — sam znak.
    /// </summary>
    private EtykietaKartograficzna ZapewnijEtykiete(ObiektGml o)
    {
        // Without a loaded document that has a root, an empty label is returned and nothing is
        // written.
        if (_obszar.Wczytana(o.Baza) is not { Dokument.Root: { } root } wczytana) return new EtykietaKartograficzna();
        // Default position, angle and text come from the map catalogue match. Default description
        // parameters are used when no catalogue is loaded.
        var (punkt, kat, tekst) = BudowniczyOpisow.PolozenieDomyslne(o, BudowniczyOpisow.Dopasuj(_katMapy, o), _katMapy?.Opisy ?? new ParametryOpisow());
        // A missing position becomes the default coordinate and a missing text an empty string,
        // which gives a sign without a description. A null result returns an empty label.
        if (BudowniczyPrezentacji.Utworz(root, wczytana.Opis, o, punkt ?? default, kat, 5, StylZapisu(wczytana).SrsName, RejestrSchematow.Miejsca(o.NazwaKlasy),
                tekst ?? "") is not { } el)
            return new EtykietaKartograficzna();
        // The new presentation is recorded in the open label snapshot, if there is one, and added
        // to the session graph as an object of the same base.
        _migEtyk?.ZapamietajDodany(el);
        _obszar.SesjaObiektu(o)?.Graf.Dodaj(new ObiektGml(el, o.Baza));
        // Returns the presentation's first label, or a label that wraps only the element when none
        // can be read.
        return ObiektKartograficzny.Z(el).Etykiety.FirstOrDefault() ?? new EtykietaKartograficzna { Element = el };
    }

    /// <summary>Kopia etykiety (kolejna <c>etykieta</c> tej samej prezentacji) w punkcie <paramref name="w"/>.</summary>
    private EtykietaKartograficzna KlonujEtykiete(ObiektGml o, EtykietaKartograficzna e, Wspolrzedna w)
    {
        // Only an Etykieta element inside a property element can be cloned; anything else gives an
        // empty label.
        if (e.Element is not { Name.LocalName: "Etykieta", Parent: { } wlasciwosc }) return new EtykietaKartograficzna();
        var kopia = new XElement(e.Element);
        // Fresh geom.<GUID> ids keep the copy's gml:id values unique in the document.
        foreach (var g in kopia.DescendantsAndSelf().Where(g => g.Attribute(Ns.Gml + "id") != null))
            g.SetAttributeValue(Ns.Gml + "id", "geom." + Guid.NewGuid().ToString("D"));
        // The copy is wrapped in a new property element of the same name, placed right after the
        // original, so it becomes another label of the same presentation.
        var nowa = new XElement(wlasciwosc.Name, kopia);
        wlasciwosc.AddAfterSelf(nowa);
        _migEtyk?.ZapamietajDodany(nowa);
        // The returned label has e's text and angle at point w.
        return new EtykietaKartograficzna { Element = kopia, Tekst = e.Tekst, Punkt = w, KatRad = e.KatRad };
    }

    /// <summary>Usuwa etykietę z jej prezentacji graficznej; false, gdy etykieta nie pochodzi z danych.</summary>
    private bool UsunEtykiete(ObiektGml o, EtykietaKartograficzna e)
    {
        // Removal needs the Etykieta's property element and the presentation above it. A label
        // without those parents returns false and nothing changes.
        if (e.Element is not { Name.LocalName: "Etykieta", Parent: { Parent: { } prezentacja } wlasciwosc }) return false;
        // The whole presentation is recorded before its property element is removed, so undo
        // restores it.
        _migEtyk?.ZapamietajIstniejacy(prezentacja);
        wlasciwosc.Remove();
        return true;
    }

    /// <summary>Prawy klik w trybie przesuwania etykiety: kopia etykiety w tym miejscu albo jej usunięcie.</summary>
    private void MenuEtykiety(Wspolrzedna w)
    {
        var menu = new MenuFlyout();
        var kopia = new MenuItem { Header = "Kopia etykiety w tym miejscu" };
        kopia.Click += (_, _) => _mapa.KlonujBiezacaEtykiete(w);
        var usun = new MenuItem { Header = "Usuń etykietę z danych" };
        usun.Click += (_, _) => _mapa.UsunBiezacaEtykiete();
        menu.Items.Add(kopia);
        menu.Items.Add(usun);
        // The map acts on its current label, and the copy is placed at the clicked point w.
        menu.ShowAt(_mapa, true);
    }

    // ---------------- skarpy i schody ----------------

    /// <summary>Ctrl+1 / Ctrl+2 — aktywny punkt jako początek / koniec góry skarpy.</summary>
    private void OznaczBrzegGory(bool poczatek, List<string>? kolejnosc)
    {
        if (AktywnyDoZmiany() is null) return;
        if (!_mapa.MaAktywnyPunkt) { _status.Text = "Najpierw wskaż punkt skarpy (Tab)."; return; }
        // The map receives the marker element name for the active point; kolejnosc is passed
        // through unchanged.
        _mapa.UstawPunktGorySkarpy(poczatek ? "poczatekGorySkarpy" : "koniecGorySkarpy", kolejnosc);
        _status.Text = poczatek ? "Punkt oznaczony jako początek góry skarpy." : "Punkt oznaczony jako koniec góry skarpy.";
    }

    /// <summary>L — rysowanie polilinii kierunkowej schodów.</summary>
    private void RozpocznijKierunkowa(bool podczasBudowania, List<string>? kolejnosc)
    {
        if (AktywnyDoZmiany() is null) return;
        _mapa.RozpocznijPolilinieKierunkowa(kolejnosc);
        PokazPasekRysowania();
        _mapa.Focus();
        _status.Text = (podczasBudowania ? "Schody gotowe — teraz polilinia kierunkowa: " : "Polilinia kierunkowa schodów: ") +
                       "wskazuj punkty od dołu ku górze, Z / Enter kończy, Esc anuluje.";
    }

    /// <summary>Usuwa polilinię kierunkową schodów z obiektu aktywnego.</summary>
    private async void UsunKierunkowa()
    {
        if (AktywnyDoZmiany() is not { } a || _obszar.SesjaObiektu(a) is not { } sesja) return;
        // Refuses before any confirmation when the object has no poliliniaKierunkowa child.
        if (!a.Element.Elements().Any(e => e.Name.LocalName == "poliliniaKierunkowa")) { _status.Text = "Obiekt nie ma polilinii kierunkowej."; return; }
        if (!await _mapa.PotwierdzPierwszaZmiane(a)) { _status.Text = "Operacja anulowana."; return; }
        var migawka = _obszar.ZacznijFragmenty(a.Baza, false);
        try
        {
            // _aktywny becomes the new version returned by Modyfikuj, and its gml:id is selected
            // afterwards.
            _aktywny = sesja.Modyfikuj(sesja.Aktywna(a.Tozsamosc) ?? a, DateTime.Now,
                el => el.Elements().Where(e => e.Name.LocalName == "poliliniaKierunkowa").Remove());
        }
        catch (Exception ex) { Diagnostyka.Loguj(ex, "UsunKierunkowa"); Dzwiek.Blad(); _status.Text = "Nie usunięto polilinii: " + ex.Message; return; }
        finally { _obszar.ZakonczFragmenty(migawka); }
        _mapa.UniewaznijGeometrie([a.GmlId]);
        _mapa.Odswiez(a.Baza);
        _mapa.UstawWybrany(_aktywny.GmlId, false);
        AktualizujMenu();
        _status.Text = "Usunięto polilinię kierunkową schodów (Ctrl+Z cofa).";
    }

    // ---------------- serwisy internetowe, księga wieczysta, WMS ----------------

    /// <summary>Miejsce do pokazania w serwisie: obiekt aktywny, a bez niego środek widoku (X północna, Y wschodnia).</summary>
    private (Wspolrzedna Srodek, Obwiednia Zakres)? MiejsceDoPokazania()
    {
        // Uses the active object's envelope unless it is empty, otherwise the visible extent. An
        // empty result means there is nothing to show.
        var ob = _aktywny is { } a && !a.Obwiednia.Pusta ? a.Obwiednia : _mapa.WidocznyZakres();
        if (ob.Pusta) return null;
        // The centre is the envelope midpoint: X 100..200 and Y 50..70 give (150, 60).
        return (new Wspolrzedna((ob.MinX + ob.MaxX) / 2, (ob.MinY + ob.MaxY) / 2), ob);
    }

    /// <summary>
    /// Invariant-culture number for addresses; the default pattern gives up to six decimals without
    /// trailing zeros.
    /// </summary>
    private static string L(double v, string wzor = "0.######") => v.ToString(wzor, CultureInfo.InvariantCulture);

    /// <summary>Geoportal krajowy: działka po identyfikatorze, inaczej prostokąt widoku w PL-1992.</summary>
    private string? AdresGeoportal()
    {
        // A parcel with a non-empty idDzialki is opened by its identifier, escaped for the query
        // string.
        if (_aktywny is { NazwaKlasy: "EGB_DzialkaEwidencyjna" } d && d.Atrybut("idDzialki") is { Length: > 0 } id)
            return $"{AdresGeoportaluMapy}?identifyParcel={Uri.EscapeDataString(id)}";
        if (MiejsceDoPokazania() is not { } m) return null;
        int epsg = Ustawienia.UkladEPSG;
        // Only the two extent corners are transformed, from the project EPSG to WGS84 latitude and
        // longitude and then to EPSG 2180.
        var (lat1, lon1) = TransformacjaPL.DoWgs84Epsg(new Wspolrzedna(m.Zakres.MinX, m.Zakres.MinY), epsg);
        var (lat2, lon2) = TransformacjaPL.DoWgs84Epsg(new Wspolrzedna(m.Zakres.MaxX, m.Zakres.MaxY), epsg);
        var a = TransformacjaPL.DoPlaskichEpsg(lat1, lon1, 2180);
        var b = TransformacjaPL.DoPlaskichEpsg(lat2, lon2, 2180);
        // The bbox lists each corner's Y before its X, rounded to whole metres.
        return $"{AdresGeoportaluMapy}?gpmap=gp0&bbox={L(a.Y, "0")},{L(a.X, "0")},{L(b.Y, "0")},{L(b.X, "0")}&variant=KATASTER";
    }

    /// <summary>e-mapa: środek miejsca w PL-1992.</summary>
    private string? AdresEmapa()
    {
        if (MiejsceDoPokazania() is not { } m) return null;
        var (lat, lon) = TransformacjaPL.DoWgs84Epsg(m.Srodek, Ustawienia.UkladEPSG);
        // The centre goes through WGS84 to EPSG 2180.
        var p = TransformacjaPL.DoPlaskichEpsg(lat, lon, 2180);
        // The x parameter takes Y and the y parameter takes X, each with one decimal.
        return $"{AdresEmapy}?x={L(p.Y, "0.0")}&y={L(p.X, "0.0")}&zoom=18";
    }

    /// <summary>Mój Geoportal: środek miejsca w stopniach (WGS84).</summary>
    private string? AdresMojGeoportal()
    {
        if (MiejsceDoPokazania() is not { } m) return null;
        var (lat, lon) = TransformacjaPL.DoWgs84Epsg(m.Srodek, Ustawienia.UkladEPSG);
        // The fragment has the form zoom/latitude/longitude, with up to six decimals.
        return $"{AdresMojegoGeoportalu}#18/{L(lat)}/{L(lon)}";
    }

    /// <summary>Otwiera adres w przeglądarce.</summary>
    private void OtworzSerwis(string? adres)
    {
        // A null address means no place could be found to show.
        if (adres is null) { Dzwiek.Blad(); _status.Text = "Brak miejsca do pokazania — wskaż obiekt albo wczytaj dane."; return; }
        try
        {
            // UseShellExecute lets the operating system open the address with its default handler.
            Process.Start(new ProcessStartInfo(adres) { UseShellExecute = true });
            _status.Text = "Otwarto: " + adres;
        }
        catch (Exception ex)
        {
            // A failure is logged and shown in the status bar without the error sound.
            Diagnostyka.Loguj(ex, "Serwis internetowy");
            _status.Text = "Nie udało się otworzyć przeglądarki: " + ex.Message;
        }
    }

    /// <summary>„Pokaż w Geoportalu” — obiekt aktywny albo widok.</summary>
    private void OnPokazWGeoportalu(object? sender, RoutedEventArgs e) => OtworzSerwis(AdresGeoportal());

    /// <summary>Podmenu „Pokaż w serwisie” menu obiektu.</summary>
    private MenuItem MenuSerwisyInternetowe()
    {
        var menu = new MenuItem { Header = "Pokaż w serwisie internetowym" };
        // Local helper that creates an item, wires its click handler and appends it to the
        // submenu.
        void Poz(string naglowek, EventHandler<RoutedEventArgs> klik)
        {
            var mi = new MenuItem { Header = naglowek };
            mi.Click += klik;
            menu.Items.Add(mi);
        }
        Poz("Geoportal krajowy", OnGeoportal);
        Poz("e-mapa", OnEmapa);
        Poz("Mój Geoportal", OnMojGeoportal);
        return menu;
    }

    /// <summary>Wypis z rejestru gruntów jest możliwy, gdy dane EGiB mają część podmiotową (jednostki rejestrowe).</summary>
    private bool MaWypis() =>
        _obszar.Sesja(Baza.EGiB)?.Aktywne.Any(o => o.NazwaKlasy == "EGB_JednostkaRejestrowaGruntow") == true;

    /// <summary>Pozycja menu z księgą (księgami) wieczystą działki; null, gdy działka numeru księgi nie ma.</summary>
    private MenuItem? PozycjaKsiegiWieczystej(ObiektGml o)
    {
        // Collects numerKW values from any descendant, trims them, drops empty ones and merges
        // exact duplicates.
        var ksiegi = o.Element.Descendants().Where(e => e.Name.LocalName == "numerKW").Select(e => e.Value.Trim())
            .Where(v => v.Length > 0).Distinct().ToList();
        if (ksiegi.Count == 0) return null;
        // One number gives a single item and several numbers a submenu. Each foreach iteration has
        // its own k, so each item opens its own number.
        if (ksiegi.Count == 1)
        {
            var jedna = new MenuItem { Header = "Księga wieczysta " + ksiegi[0] + "…" };
            jedna.Click += (_, _) => PokazKsiegeWieczysta(ksiegi[0]);
            return jedna;
        }
        var menu = new MenuItem { Header = "Księgi wieczyste" };
        foreach (var k in ksiegi)
        {
            var mi = new MenuItem { Header = k + "…" };
            mi.Click += (_, _) => PokazKsiegeWieczysta(k);
            menu.Items.Add(mi);
        }
        return menu;
    }

    /// <summary>Numer księgi do schowka i przeglądarka ksiąg wieczystych (numer wkleja się w wyszukiwarce).</summary>
    private async void PokazKsiegeWieczysta(string numer)
    {
        // A clipboard failure is only logged, and the register viewer opens anyway.
        try { if (Clipboard is { } schowek) await schowek.SetTextAsync(numer); }
        catch (Exception ex) { Dziennik.Zapisz("Schowek: " + ex.Message); }
        OtworzSerwis(AdresPrzegladarkiKsiag);
        _status.Text = $"Numer księgi {numer} jest w schowku — wklej go w wyszukiwarce ksiąg wieczystych.";
    }

    /// <summary>Usługi WMS włączone jako podkład mapy.</summary>
    private List<WmsUsluga> _uslugiWms = [];
    /// <summary>
    /// Loaded by OnWms on first use and then reused; the dialog's callbacks replace it.
    /// </summary>
    private WmsKatalog? _katalogWms;
    private bool _wmsPodpiety;

    /// <summary>Przycisk WMS na belce: okno usług sieciowych WMS; wybrane usługi stają się podkładem mapy.</summary>
    private async void OnWms(object? sender, RoutedEventArgs e)
    {
        // A failed load leaves the catalogue null, so the next click tries again.
        try { _katalogWms ??= WmsKatalog.WczytajBiezacy(); }
        catch (Exception ex)
        {
            Diagnostyka.Loguj(ex, "Katalog WMS");
            Dzwiek.Blad();
            _status.Text = "Nie wczytano katalogu usług WMS: " + ex.Message;
            return;
        }
        var okno = new OknoWms(_katalogWms)
        {
            Wyswietl = uslugi =>
            {
                // Called by the dialog with the chosen services. They are kept for GetFeatureInfo,
                // the flag follows whether any are on, and the map shows them as a background.
                _uslugiWms = uslugi;
                _wmsWlaczone = uslugi.Count > 0;
                _mapa.UstawWms(uslugi);
                AktualizujMenu();
                _status.Text = uslugi.Count > 0 ? "Podkład WMS: " + string.Join(", ", uslugi.Select(u => u.Nazwa)) + "." : "Podkład WMS wyłączony.";
            },
            Odswiez = () => Task.FromResult(_katalogWms = WmsKatalog.WczytajBiezacy()),
            PrzywrocDostarczona = () => _katalogWms = WmsKatalog.WczytajKatalog(),
        };
        // Modal; focus returns to the map after the dialog closes.
        await okno.ShowDialog(this);
        _mapa.Focus();
    }

    /// <summary>Pozycja „Informacja WMS o tym miejscu”: zapytania GetFeatureInfo włączonych usług dla wskazanego piksela mapy.</summary>
    private MenuItem PozycjaInfoWms(Point pozycja)
    {
        // Pairs of a display name and a request URL, one for each service that builds a request.
        var zapytania = new List<(string, string)>();
        var zakres = _mapa.WidocznyZakres();
        // Map size in whole pixels. A zero width or height, or an empty view, produces no queries.
        int epsg = Ustawienia.UkladEPSG, w = (int)_mapa.Bounds.Width, h = (int)_mapa.Bounds.Height;
        // Only services that support the project EPSG take part. The view's Y bounds are passed
        // before its X bounds, and the click position is rounded to the nearest pixel.
        if (!zakres.Pusta && w > 0 && h > 0)
            foreach (var u in _uslugiWms.Where(u => u.WspieraCRS(epsg)))
                if (u.BudujGetFeatureInfo(epsg, zakres.MinY, zakres.MinX, zakres.MaxY, zakres.MaxX, w, h,
                        (int)Math.Round(pozycja.X), (int)Math.Round(pozycja.Y)) is { } url)
                    zapytania.Add((u.Tytul is { Length: > 0 } t ? t : u.Nazwa, url));
        // A service with no title is listed by its name. With no query at all the item is
        // disabled.
        var pozycjaMenu = new MenuItem { Header = "Informacja WMS o tym miejscu…", IsEnabled = zapytania.Count > 0 };
        ToolTip.SetTip(pozycjaMenu, zapytania.Count > 0
            ? "Pyta włączone usługi WMS o obiekty w tym miejscu (GetFeatureInfo)."
            : "Żadna włączona usługa WMS nie odpowiada na pytania o obiekty.");
        // The tooltip stays visible on the disabled item to explain why it is off.
        ToolTip.SetShowOnDisabled(pozycjaMenu, true);
        // The click handler object carries the query list and this window.
        pozycjaMenu.Click += new InfoWms { zapytania = zapytania, okno = this }.Pokaz;
        return pozycjaMenu;
    }
}
