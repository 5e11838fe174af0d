/*
 * Edits GML objects on the map through the session of the base that holds them. Each change runs
 * between ZacznijFragmenty and ZakonczFragmenty, so it becomes one undo step. Vertex drags, line
 * continuation, and moving or inserting shared-boundary points all go through ZmienGeometrieGml,
 * which rebuilds each object's parts and hands the new versions to PoZmianieGml to redraw and
 * carry the selection over. Boundary editing keeps one extra snapshot open in _zakresEdycji across
 * many drops until ZakonczEdycjeGranicy keeps or undoes it. Labels, sign rotation, escarpment tops
 * and stair polylines write positions, angles or geometric properties straight into XML elements
 * through two shared helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Edycja obiektów GML na mapie w sesji ich bazy (z krokiem cofania): wierzchołki, kontynuacja linii, granica wspólna,
/// etykiety i obroty znaków prezentacji graficznej, góra skarpy i polilinia kierunkowa schodów.
/// </summary>
public sealed partial class MapView : Panel
{
    // ------------------------------------------------------------------ zmiany geometrii GML

    /// <summary>Części geometrii obiektu (z wysokościami), w kolejności zapisu.</summary>
    private static List<List<Wspolrzedna>> CzesciGml(ObiektGml o)
        => ParserGeometrii.CzesciGeometrii(o.Element).Select(c => c.Punkty.Select(p => p.Wsp with { H = p.Z }).ToList()).ToList();

    /// <summary>Czy obiekt GML jest trójwymiarowy: każdy jego punkt ma wysokość.</summary>
    private static bool Trojwymiarowy(ObiektGml o) => CzesciGml(o) is { Count: > 0 } c && c.All(x => x.All(q => q.H is not null));

    /// <summary>
    /// Zmienia geometrię obiektów GML (każdy dostaje nowe części wg <paramref name="zmiana"/>) jednym krokiem cofania;
    /// obiekt z pliku zmienia się po zgodzie użytkownika. Oddaje wersje po zmianie; null — nic nie zmieniono.
    /// </summary>
    private async Task<List<ObiektGml>?> ZmienGeometrieGml(IReadOnlyList<ObiektGml> obiekty,
        Func<ObiektGml, List<List<Wspolrzedna>>, List<List<Wspolrzedna>>> zmiana, string? komunikat)
    {
        // Without a loaded area or any objects there is nothing to change, and null tells the
        // caller that nothing was changed.
        if (_obszar is null || obiekty.Count == 0) return null;
        // Every object is confirmed before any snapshot opens, so declining one leaves all of them
        // untouched.
        foreach (var o in obiekty)
            if (!await PotwierdzPierwszaZmiane(o)) { Status?.Invoke("Operacja anulowana."); return null; }
        var wynik = new List<ObiektGml>();
        // One snapshot is opened per distinct base before any modification. The finally block
        // closes every one of them, including after an early return or an exception.
        var migawki = obiekty.Select(o => o.Baza).Distinct().Select(b => _obszar.ZacznijFragmenty(b, false)).ToList();
        try
        {
            foreach (var o in obiekty)
            {
                // Objects whose base has no session or loaded document are skipped, so the result
                // can hold fewer objects than the input.
                if (_obszar.SesjaObiektu(o) is not { } sesja || _obszar.Wczytana(o.Baza) is not { } wczytana) continue;
                var rodzaj = ParserGeometrii.Rodzaj(o.Element);
                // The callback receives the current parts with heights and returns new ones. Parts
                // it returns empty are dropped.
                var czesci = zmiana(o, CzesciGml(o)).Where(c => c.Count > 0).ToList();
                // If every point of the original object has a height, every new point must have
                // one too. Moved points keep theirs through `with { H = q.H }`. One offending
                // object makes the whole call return null.
                if (czesci.Any(c => c.Any(q => q.H is null)) && Trojwymiarowy(o))
                { Status?.Invoke("W geometrii trójwymiarowej każdy punkt musi mieć wysokość."); return null; }
                if (rodzaj == RodzajGeom.Powierzchniowy)
                    czesci = czesci.Select(c => c.Count > 1 && !c[0].Blisko(c[^1], 1e-9) ? [.. c, c[0]] : c).ToList();
                // For areas the minimum of 4 includes the closing point, so it means three
                // distinct vertices, as the message says. Point objects are not checked.
                if (rodzaj != RodzajGeom.Punktowy && czesci.Any(c => c.Count < (rodzaj == RodzajGeom.Powierzchniowy ? 4 : 2)))
                { Status?.Invoke("Za mało punktów: linia musi mieć co najmniej 2 punkty, obszar 3."); return null; }
                if (czesci.Count == 0) continue;
                var klasa = _katGeometrii.Klasa(o.Baza.ToString(), o.NazwaKlasy);
                var styl = StylZapisu(wczytana);
                // Modyfikuj returns the new version of the object. wynik follows the input order,
                // which PoZmianieGml relies on because it pairs old and new objects by index.
                wynik.Add(sesja.Modyfikuj(o, DateTime.Now, el => BudowniczyGeometrii.Wstaw(el,
                    czesci.Select(c => new BudowniczyGeometrii.Czesc(c)).ToList(), rodzaj, klasa, styl)));
            }
        }
        catch (Exception ex)
        {
            // Any exception from building or modifying aborts the call: it is logged, reported in
            // the status line, and null is returned.
            Diagnostyka.Loguj(ex, "MapView.ZmienGeometrieGml");
            Status?.Invoke("Nie udało się zmienić obiektu: " + ex.Message);
            return null;
        }
        finally { foreach (var m in migawki) _obszar.ZakonczFragmenty(m); }
        // Runs only after the snapshots are closed, so the redraw sees the finished change.
        PoZmianieGml(obiekty, wynik, komunikat);
        return wynik;
    }

    /// <summary>
    /// Single-object form: the object argument of the general callback is ignored.
    /// </summary>
    private Task<List<ObiektGml>?> ZmienGeometrieGml(ObiektGml o, Func<List<List<Wspolrzedna>>, List<List<Wspolrzedna>>> zmiana, string? komunikat)
        => ZmienGeometrieGml([o], (_, c) => zmiana(c), komunikat);

    /// <summary>Po zmianie obiektów GML: rysunek baz od nowa, obiekt aktywny przechodzi na nową wersję.</summary>
    private void PoZmianieGml(IReadOnlyList<ObiektGml> stare, List<ObiektGml> nowe, string? komunikat)
    {
        ObiektGml? aktywny = null;
        // Old and new objects are paired by index, and the loop stops at the shorter list.
        for (int i = 0; i < stare.Count && i < nowe.Count; i++)
        {
            // A modification yields a new GmlId, so membership in _blokGml is moved from the old
            // identifier to the new one.
            if (_blokGml.Remove(stare[i].GmlId)) _blokGml.Add(nowe[i].GmlId);
            // The selection follows the selected object to its new version, and that version is
            // the one announced through Wybrano below.
            if (stare[i].GmlId == _wybranyGmlId) { _wybranyGmlId = nowe[i].GmlId; aktywny = nowe[i]; }
        }
        // The cached descriptions of each touched base are removed before the base is redrawn, so
        // they are built again.
        foreach (var b in stare.Select(o => o.Baza).Distinct()) { _opisyBazy.Remove(b); Odswiez(b); }
        if (komunikat is not null) Status?.Invoke(komunikat);
        // Uses the last pointer position, or the centre of the view when there is none.
        if (aktywny is not null) Wybrano?.Invoke(aktywny, _pozaOstatnia ?? new Point(Bounds.Width / 2, Bounds.Height / 2));
        PunktZmieniony?.Invoke();
    }

    /// <summary>Nowy obiekt GML tej samej klasy co <paramref name="wzor"/> (z jego atrybutami, bez identyfikatorów) o podanych częściach.</summary>
    private void DodajKopieGml(ObiektGml wzor, List<List<Wspolrzedna>> czesci, string komunikat)
    {
        // Returns silently when the template's base has no session or loaded document.
        if (_obszar?.SesjaObiektu(wzor) is not { } sesja || _obszar.Wczytana(wzor.Baza) is not { } wczytana) return;
        string idZbioru = _obszar.IdentyfikatorZbioru(wzor.Baza);
        var klasa = _katGeometrii.Klasa(wzor.Baza.ToString(), wzor.NazwaKlasy);
        // The deep copy keeps the template's attributes and properties. Its identity and lifecycle
        // elements are removed next.
        var el = new XElement(wzor.Element);
        el.Elements().Where(e => e.Name.LocalName is "idIIP" or "identifier" or "startObiekt" or "startWersjaObiekt"
            or "koniecWersjaObiekt" or "koniecObiekt").Remove();
        // Each element in the copy that carries gml:id, the root included, gets a fresh "geom." +
        // GUID value, so no id repeats the template's.
        foreach (var e in el.DescendantsAndSelf().Where(e => e.Attribute(Ns.Gml + "id") != null))
            e.SetAttributeValue(Ns.Gml + "id", "geom." + Guid.NewGuid().ToString("D"));
        var migawka = _obszar.ZacznijFragmenty(wzor.Baza, false);
        ObiektGml nowy;
        try
        {
            // The template's geometry in the copy is replaced by the new parts, keeping the
            // template's geometry kind.
            BudowniczyGeometrii.Wstaw(el, czesci.Select(c => new BudowniczyGeometrii.Czesc(c)).ToList(),
                ParserGeometrii.Rodzaj(wzor.Element), klasa, StylZapisu(wczytana));
            // The copy is added under the base's set identifier, with the catalog class order used
            // for placement.
            nowy = sesja.Dodaj(el, idZbioru, DateTime.Now, wczytana.Dokument.Root!, klasa?.Kolejnosc);
        }
        catch (Exception ex)
        {
            Diagnostyka.Loguj(ex, "MapView.DodajKopieGml");
            Status?.Invoke("Nie utworzono obiektu: " + ex.Message);
            return;
        }
        finally { _obszar.ZakonczFragmenty(migawka); }
        // Once the base is redrawn, the new object becomes selected and _aktywnyPkt = -1 clears
        // the active vertex.
        Odswiez(wzor.Baza);
        _wybranyGmlId = nowy.GmlId;
        _aktywnyPkt = -1;
        Status?.Invoke(komunikat);
        Wybrano?.Invoke(nowy, _pozaOstatnia ?? new Point(Bounds.Width / 2, Bounds.Height / 2));
    }

    // ------------------------------------------------------------------ przeciąganie wierzchołka

    /// <summary>Chwyta wierzchołek pod kursorem (figury albo obiektu GML) do przeciągnięcia.</summary>
    private void ChwycWierzcholek(Point p)
    {
        // Tolerance in pixels divided by _scale gives world units: with 6 px and _scale 2, tol is
        // 3. Math.Max prevents division by zero.
        var w = Swiat(p);
        double tol = TolerancjaWskazaniaPx / Math.Max(_scale, 1e-9);
        // Hits are scanned in order and the first vertex within tolerance wins. For each hit,
        // figure vertices are checked before GML ones.
        foreach (var t in Trafienia(p))
        {
            if (t.Figura is { } f)
                foreach (var (l, c) in f.ListyPunktow().Select((l, c) => (l, c)))
                    for (int i = 0; i < l.Count; i++)
                        if (Odl(l[i], w) <= tol)
                        {
                            // Records which point list (c) and which vertex (i) is held, and where
                            // it started. The figure becomes selected and the GML selection is
                            // cleared.
                            _edytFeat = f; _edytPart = c; _edytIdx = i; _edytStart = l[i];
                            _wybranaFig = f; _wybranaFigW = t.Warstwa; _wybranyGmlId = null;
                            return;
                        }
            // GML vertices are grabbed only from hits without a Zestaw. _dawnyObrys keeps the
            // parts as they were before the drag.
            if (t is { Rys: { } r, Zestaw: null })
                foreach (var q in r.Czesci.SelectMany(c => c))
                    if (Odl(q, w) <= tol)
                    {
                        _przesuwany = r.O; _przesuwanaWsp = q; _przesuwanyStart = q;
                        _dawnyObrys = r.Czesci;
                        return;
                    }
        }
    }

    /// <summary>Upuszcza przeciągany wierzchołek w nowym miejscu.</summary>
    private async void UpuscWierzcholek(Wspolrzedna cel)
    {
        _interakcja = false;
        if (_edytFeat is { } f)
        {
            // A list counts as closed when it has more than two points and its first and last
            // points coincide within 1e-9.
            var l = f.ListyPunktow()[_edytPart];
            bool zamk = l.Count > 2 && l[0].Blisko(l[^1], 1e-9);
            // Called before the point list is changed in place.
            _obszar?.ZapamietajRobocza(false);
            // The target keeps its own height when it has one; otherwise it takes the height of
            // the vertex it replaces.
            l[_edytIdx] = Milimetr(cel with { H = cel.H ?? l[_edytIdx].H });
            // Moving either end of a closed list also moves its twin, so the ring stays closed.
            if (zamk && _edytIdx == 0) l[^1] = l[0];
            if (zamk && _edytIdx == l.Count - 1) l[0] = l[^1];
            _edytFeat = null;
            PoZmianieRysunku("Punkt przesunięty.");
            return;
        }
        if (_przesuwany is { } o && _przesuwanaWsp is { } stara)
        {
            _przesuwany = null; _przesuwanaWsp = null;
            _dawnyObrys = null;
            // Every vertex within 1e-6 of the grabbed coordinate moves, so coinciding points such
            // as a ring's closing point move together, each keeping its own height.
            await ZmienGeometrieGml(o, cz => cz.Select(c => c.Select(q => q.Blisko(stara, 1e-6) ? cel with { H = q.H } : q).ToList()).ToList(),
                "Punkt przesunięty.");
        }
        PrzemalujNakladke();
    }

    // ------------------------------------------------------------------ kontynuacja obiektu GML

    /// <summary>Czy aktywny obiekt GML można kontynuować: jednoczęściowa linia w bazie do zmian.</summary>
    public bool MoznaKontynuowacGml()
        => !TylkoOdczyt && AktywnyObiekt is { } o && ParserGeometrii.Rodzaj(o.Element) == RodzajGeom.Liniowy
           && ParserGeometrii.CzesciGeometrii(o.Element).Count == 1 && _obszar?.SesjaObiektu(o) is not null;

    private void ZacznijKontynuacjeGml()
    {
        // The tool is reset to none, so the failed start leaves no mode active.
        if (!MoznaKontynuowacGml()) { Status?.Invoke("Tego obiektu nie da się kontynuować."); _narzedzie = Narzedzie.Brak; return; }
        _kontGml = AktywnyObiekt;
        _kontNowe.Clear();
        KontynuacjaWidoczna?.Invoke(true);
        Status?.Invoke("Kontynuacja obiektu: klikaj kolejne wierzchołki od końca linii; Enter zatwierdza, Esc porzuca.");
    }

    /// <summary>Kończy kontynuację obiektu GML: zatwierdzone wierzchołki dochodzą do końca linii.</summary>
    public async void ZakonczKontynuacje(bool zatwierdz)
    {
        if (_kontGml is not { } o) return;
        // The new vertices are copied before the list is cleared, because the clearing happens
        // before the await.
        var nowe = _kontNowe.ToList();
        _kontGml = null;
        _kontNowe.Clear();
        KontynuacjaWidoczna?.Invoke(false);
        if (_narzedzie == Narzedzie.KontynuacjaGml) { _narzedzie = Narzedzie.Brak; UstawKursorTrybu(); NarzedzieZmienione?.Invoke(); }
        // Only the first part is extended; MoznaKontynuowacGml allows single-part lines only. The
        // new vertices are appended after its last point.
        if (zatwierdz && nowe.Count > 0)
            await ZmienGeometrieGml(o, cz => [[.. cz[0], .. nowe]], $"Obiekt przedłużony o {Polszczyzna.DoMowy(nowe.Count, "wierzchołek", "wierzchołki", "wierzchołków")}.");
        PrzemalujNakladke();
    }

    // ------------------------------------------------------------------ granica wspólna

    /// <summary>Obiekty powierzchniowe mające wierzchołek w punkcie (poza podanym).</summary>
    private List<ObiektRys> SasiedziWPunkcie(Wspolrzedna p, string? pominGmlId, double tol = 0.005)
    {
        var q = new List<ObiektRys>();
        // The area tree is searched within a ±tol square around p. The result is then narrowed to
        // objects that are not the skipped id, are in a visible base, and have a vertex within
        // tol.
        _drzewoWiel.Szukaj(p.X - tol, p.X + tol, p.Y - tol, p.Y + tol, q);
        return q.Where(r => r.GmlId != pominGmlId && !_ukryte.Contains(r.Baza) && r.Czesci.Any(c => c.Any(x => x.Blisko(p, tol)))).ToList();
    }

    /// <summary>Czy punkt aktywny obiektu aktywnego dzieli z nim jakiś inny obiekt powierzchniowy.</summary>
    public bool MoznaEdytowacGranice()
        => !TylkoOdczyt && AktywnyObiekt is { } o && AktywnyPunkt is { } p
           && ParserGeometrii.Rodzaj(o.Element) == RodzajGeom.Powierzchniowy && SasiedziWPunkcie(p, o.GmlId).Count > 0;

    private void ZacznijEdycjeGranicy()
    {
        if (!MoznaEdytowacGranice() || AktywnyObiekt is not { } a || AktywnyPunkt is not { } p || _obszar is null)
        {
            Status?.Invoke("Tego punktu nie dzieli z obiektem aktywnym żaden inny obiekt.");
            _narzedzie = Narzedzie.Brak;
            return;
        }
        // Of several neighbours, the first one found becomes the other side of the boundary.
        var sasiad = SasiedziWPunkcie(p, a.GmlId).First();
        // An existing shared boundary is used when one is found; otherwise a new one is started
        // with only A and B set.
        _granica = GranicaWspolna.Znajdz(a, sasiad.O) ?? new GranicaWspolna { A = a, B = sasiad.O };
        // An empty boundary is seeded with the active point, the active vertex index in A and -1
        // for B.
        if (_granica.Punkty.Count == 0) _granica.Punkty.Add(new GranicaWspolna.PunktGranicy(p, _aktywnyPkt, -1));
        _lancuch = null;
        // Stays -1 when no boundary point lies within 0.005 of the active point.
        _pktGranicy = _granica.Punkty.FindIndex(x => x.Punkt.Blisko(p, 0.005));
        // Lets an abandoned edit restore the selection to the object as it was before the edit.
        _gmlPrzedGranica = a.GmlId;
        _wEdycjiGranicy.Clear();
        // This snapshot stays open across every drop and insertion until ZakonczEdycjeGranicy
        // closes it, so the whole edit can be kept or undone together.
        _zakresEdycji = new ZakresEdycji(a.Baza, _obszar.ZacznijFragmenty(a.Baza, false));
        GranicaWidoczna?.Invoke(true);
        Status?.Invoke("Edycja granicy: przeciągnij punkt granicy; Enter zatwierdza, Esc porzuca.");
    }

    private void ChwycPunktGranicy(Point p)
    {
        if (_granica is null) return;
        var w = Swiat(p);
        // The pick tolerance is 1.5 times wider than for ordinary vertex grabbing.
        double tol = TolerancjaWskazaniaPx * 1.5 / Math.Max(_scale, 1e-9);
        int i = _granica.Punkty.FindIndex(x => Odl(x.Punkt, w) <= tol);
        if (i < 0) return;
        _pktGranicy = i;
        // Switches to dragging; UpuscPunktGranicy switches back to EdycjaGranicy on drop.
        _narzedzie = Narzedzie.GranicaPrzesun;
    }

    /// <summary>Punkt granicy w nowym miejscu — we wszystkich obiektach, które mają w nim wierzchołek.</summary>
    private async void UpuscPunktGranicy(Wspolrzedna cel)
    {
        _narzedzie = Narzedzie.EdycjaGranicy;
        _interakcja = false;
        // Guards against a missing boundary or an index that no longer fits its point list.
        if (_granica is null || _pktGranicy < 0 || _pktGranicy >= _granica.Punkty.Count) return;
        var stary = _granica.Punkty[_pktGranicy];
        var obiekty = new List<ObiektRys>();
        // All three trees are searched, so lines and points that have a vertex at the boundary
        // point move with the areas.
        _drzewoWiel.Szukaj(stary.Punkt.X - 0.005, stary.Punkt.X + 0.005, stary.Punkt.Y - 0.005, stary.Punkt.Y + 0.005, obiekty);
        _drzewoLin.Szukaj(stary.Punkt.X - 0.005, stary.Punkt.X + 0.005, stary.Punkt.Y - 0.005, stary.Punkt.Y + 0.005, obiekty);
        _drzewoPkt.Szukaj(stary.Punkt.X - 0.005, stary.Punkt.X + 0.005, stary.Punkt.Y - 0.005, stary.Punkt.Y + 0.005, obiekty);
        // Only objects with a vertex within 0.005 of the old point are changed.
        var doZmiany = obiekty.Where(r => r.Czesci.Any(c => c.Any(x => x.Blisko(stary.Punkt, 0.005)))).Select(r => r.O).ToList();
        // All matching objects change in one call; every vertex within 0.005 moves to the target
        // and keeps its own height.
        var nowe = await ZmienGeometrieGml(doZmiany,
            (_, cz) => cz.Select(c => c.Select(q => q.Blisko(stary.Punkt, 0.005) ? cel with { H = q.H } : q).ToList()).ToList(),
            $"Punkt granicy przesunięty w {Polszczyzna.DoMowy(doZmiany.Count, "obiekcie", "obiektach", "obiektach")}.");
        if (nowe is null) return;
        // Records the new identifiers of the objects touched during this edit.
        foreach (var n in nowe) _wEdycjiGranicy.Add(n.GmlId);
        _granica.Punkty[_pktGranicy] = stary with { Punkt = cel };
        // PoZmianieGml has already moved the selection to A's new version, so A is looked up
        // through it.
        var a = RysObiektu(_wybranyGmlId ?? "")?.O;
        // B is matched by Tozsamosc rather than GmlId, because a modification gives it a new
        // GmlId.
        var b = nowe.FirstOrDefault(n => n.Tozsamosc.Equals(_granica.B.Tozsamosc)) ?? _granica.B;
        // The boundary is recomputed from the new versions, or kept as it was when none is found.
        if (a is not null) _granica = GranicaWspolna.Znajdz(a, b) ?? _granica;
        PrzemalujNakladke();
    }

    /// <summary>Nowy punkt granicy na jej boku najbliższym kliknięciu — w obu obiektach.</summary>
    private async void WstawPunktGranicy(Wspolrzedna w)
    {
        if (_granica is null) return;
        var pk = _granica.Punkty;
        int naj = -1;
        // The search starts at the pick tolerance, so only sides closer than that qualify, and the
        // nearest of them wins.
        double najD = TolerancjaWskazaniaPx / Math.Max(_scale, 1e-9);
        Wspolrzedna rzut = w;
        // Side i runs from point i-1 to point i, so naj names the end point of the chosen side.
        for (int i = 1; i < pk.Count; i++)
        {
            var r = RzutNaOdcinek(w, pk[i - 1].Punkt, pk[i].Punkt);
            double d = Odl(r, w);
            if (d < najD) { najD = d; naj = i; rzut = r; }
        }
        if (naj < 0) return;
        var (a, b) = (pk[naj - 1].Punkt, pk[naj].Punkt);
        var nowy = Milimetr(rzut);
        // The new point is inserted into every part of both A and B wherever the chosen side
        // appears.
        var nowe = await ZmienGeometrieGml([_granica.A, _granica.B], (_, cz) => cz.Select(c => WstawMiedzy(c, a, b, nowy)).ToList(),
            "Punkt wstawiony na granicy.");
        // The boundary is recomputed only when both objects came back changed.
        if (nowe is { Count: 2 }) _granica = GranicaWspolna.Znajdz(nowe[0], nowe[1]) ?? _granica;
        PrzemalujNakladke();

        // Inserts n into a copy of c at the first side whose ends match a and b in either
        // direction; for example P,A,B,Q becomes P,A,n,B,Q. With no match the copy is returned
        // unchanged.
        static List<Wspolrzedna> WstawMiedzy(List<Wspolrzedna> c, Wspolrzedna a, Wspolrzedna b, Wspolrzedna n)
        {
            var w = new List<Wspolrzedna>(c);
            for (int i = 1; i < w.Count; i++)
                if (w[i - 1].Blisko(a, 0.005) && w[i].Blisko(b, 0.005) || w[i - 1].Blisko(b, 0.005) && w[i].Blisko(a, 0.005))
                {
                    w.Insert(i, n);
                    break;
                }
            return w;
        }
    }

    /// <summary>Kończy edycję granicy: zatwierdzenie zostawia zmiany jednym krokiem cofania, porzucenie je cofa.</summary>
    public void ZakonczEdycjeGranicy(bool zatwierdz)
    {
        if (_granica is null) return;
        // The range is captured before the fields are cleared.
        var zakres = _zakresEdycji;
        _granica = null;
        _lancuch = null;
        _pktGranicy = -1;
        _zakresEdycji = null;
        if (zakres?.Migawka is { } m && _obszar is not null)
        {
            // Whether the snapshot recorded anything is read before it is closed.
            bool byloZmian = !m.Pusta;
            _obszar.ZakonczFragmenty(m);
            // Abandoning an edit that changed something undoes the whole edit-long step, and each
            // base that Cofnij returns is redrawn.
            if (!zatwierdz && byloZmian)
                foreach (var b in _obszar.Cofnij()) Odswiez(b);
        }
        if (!zatwierdz && _gmlPrzedGranica is { } id) _wybranyGmlId = id;
        _wEdycjiGranicy.Clear();
        GranicaWidoczna?.Invoke(false);
        if (_narzedzie is Narzedzie.EdycjaGranicy or Narzedzie.GranicaPrzesun or Narzedzie.GranicaWstaw)
        {
            _narzedzie = Narzedzie.Brak;
            UstawKursorTrybu();
            NarzedzieZmienione?.Invoke();
        }
        PelnyOdrys();
        Status?.Invoke(zatwierdz ? "Edycja granicy zakończona." : "Edycja granicy porzucona.");
    }

    // ------------------------------------------------------------------ etykiety

    /// <summary>Obiekt, którego etykieta jest przesuwana; null poza tym trybem.</summary>
    public ObiektGml? EtykietaObiekt => _etykObiekt;

    /// <summary>Zaczyna przesuwanie etykiet kandydatów (etykieta zapisana albo położenie domyślne opisu).</summary>
    public void RozpocznijPrzesuwanieEtykiety(IReadOnlyList<KandydatEtykiety> kandydaci)
    {
        // An empty list is ignored and the current tool stays as it is.
        if (kandydaci.Count == 0) return;
        _etykLista.Clear();
        _etykLista.AddRange(kandydaci);
        WybierzEtykiete(0);
        _narzedzie = Narzedzie.PrzesunEtykiete;
        UstawKursorTrybu();
        PrzemalujNakladke();
        NarzedzieZmienione?.Invoke();
    }

    private void WybierzEtykiete(int i)
    {
        _etykIdx = i;
        var k = _etykLista[i];
        _etykObiekt = k.Obiekt;
        _etykieta = k.Etykieta;
        // The current position and angle start from the candidate. The copies ending in 0 keep the
        // starting values.
        _etykPunkt = _etykPunkt0 = k.Punkt;
        _etykKat = _etykKat0 = k.KatRad;
        _blokEtykCache = null;
    }

    /// <summary>Następna (albo poprzednia) etykieta z listy kandydatów.</summary>
    public void NastepnaEtykieta(int kierunek)
    {
        if (_etykLista.Count == 0) return;
        // The double modulo keeps the index in range for either direction: index 0, direction -1,
        // count 3 gives ((-1 % 3) + 3) % 3 = 2.
        WybierzEtykiete(((_etykIdx + kierunek) % _etykLista.Count + _etykLista.Count) % _etykLista.Count);
        Status?.Invoke($"Etykieta: {_etykLista[_etykIdx].Opis} ({_etykIdx + 1}/{_etykLista.Count}).");
        PrzemalujNakladke();
    }

    /// <summary>Zapisuje etykietę w bieżącym punkcie i kącie (etykieta bez zapisu — najpierw powstaje w danych).</summary>
    private void ZapiszEtykiete()
    {
        if (_etykObiekt is not { } o) return;
        // A label not yet in the data is first created through ZapewnijEtykiete, when that handler
        // is set.
        _etykieta ??= ZapewnijEtykiete?.Invoke(o);
        if (_etykieta is not { } e || e.Element is not { } el)
        {
            Status?.Invoke("Tej etykiety nie da się zapisać w danych.");
            return;
        }
        // Observers get the element before it changes.
        PrzedZmianaEtykiety?.Invoke(el);
        UstawPolozenieElementu(el, o.Baza, _etykPunkt, _etykKat);
        e.Punkt = _etykPunkt;
        e.KatRad = _etykKat;
        // The candidate entry is updated so that returning to it shows the saved label, position
        // and angle.
        _etykLista[_etykIdx] = _etykLista[_etykIdx] with { Etykieta = e, Punkt = _etykPunkt, KatRad = _etykKat };
        Odswiez(o.Baza);
        EtykietaPrzesunieta?.Invoke(o);
    }

    /// <summary>Kopia bieżącej etykiety w punkcie <paramref name="w"/> (kolejna etykieta obiektu); staje się bieżącą.</summary>
    public void KlonujBiezacaEtykiete(Wspolrzedna w)
    {
        // Three conditions must hold: the label is ensured, it has an element, and the clone
        // handler returns a copy that has an element.
        if (_etykObiekt is not { } o || (_etykieta ??= ZapewnijEtykiete?.Invoke(o)) is not { Element: not null } e
            || KlonujEtykiete?.Invoke(o, e, w) is not { Element: { } el } kopia)
        {
            Status?.Invoke("Tej etykiety nie da się skopiować.");
            return;
        }
        // The copy is placed at w with its own angle.
        UstawPolozenieElementu(el, o.Baza, w, kopia.KatRad);
        _etykLista[_etykIdx] = _etykLista[_etykIdx] with { Etykieta = e };   // oryginał zapisany — po Tab nie powstaje drugi raz
        // The copy is inserted right after the original and, on the next line, becomes the current
        // label.
        _etykLista.Insert(_etykIdx + 1, _etykLista[_etykIdx] with { Etykieta = kopia, Punkt = w, KatRad = kopia.KatRad });
        WybierzEtykiete(_etykIdx + 1);
        Odswiez(o.Baza);
        EtykietaPrzesunieta?.Invoke(o);
    }

    /// <summary>Usuwa z danych bieżącą etykietę (obiekt wraca do opisu domyślnego); tryb trwa dla pozostałych.</summary>
    public void UsunBiezacaEtykiete()
    {
        // Deleting needs a label that is already stored and a handler that returns true.
        if (_etykObiekt is not { } o || _etykieta is not { } e || UsunEtykiete?.Invoke(o, e) != true)
        {
            Status?.Invoke("Ta etykieta nie jest zapisana w danych.");
            return;
        }
        _etykLista.RemoveAt(_etykIdx);
        Odswiez(o.Baza);
        // Removing the last candidate ends the mode as confirmed.
        if (_etykLista.Count == 0) { ZakonczPrzesuwanieEtykiety(true); return; }
        // The index is clamped: removing index 2 of 3 selects index 1.
        WybierzEtykiete(Math.Min(_etykIdx, _etykLista.Count - 1));
        PrzemalujNakladke();
    }

    /// <summary>Kończy przesuwanie etykiet (zmiany już zapisane zostają).</summary>
    public void ZakonczPrzesuwanieEtykiety(bool zatwierdz)
    {
        if (_etykObiekt is null) return;
        _etykObiekt = null;
        _etykieta = null;
        _etykLista.Clear();
        _blokEtykCache = null;
        if (_narzedzie == Narzedzie.PrzesunEtykiete) { _narzedzie = Narzedzie.Brak; UstawKursorTrybu(); NarzedzieZmienione?.Invoke(); }
        PrzemalujNakladke();
        TrybEtykietyZakonczony?.Invoke();
    }

    /// <summary>Punkt (geometria) i kąt obrotu elementu prezentacji graficznej albo etykiety.</summary>
    private void UstawPolozenieElementu(XElement el, Baza baza, Wspolrzedna p, double kat)
    {
        var ci = CultureInfo.InvariantCulture;
        // The number of decimal places depends on the element's name in the schema registry.
        int miejsca = RejestrSchematow.Miejsca(el.Name.LocalName);
        var geo = el.Elements().FirstOrDefault(x => x.Name.LocalName == "geometria");
        var pos = geo?.Descendants(Ns.Gml + "pos").FirstOrDefault();
        // An existing gml:pos is overwritten as "X Y" in invariant culture; with 2 places, 12.5
        // and 6.7 become "12.50 6.70". Without one, a point geometry is built.
        if (pos is not null) pos.Value = p.X.ToString("F" + miejsca, ci) + " " + p.Y.ToString("F" + miejsca, ci);
        else if (_obszar?.Wczytana(baza) is { } wczytana)
            BudowniczyGeometrii.Wstaw(el, [new BudowniczyGeometrii.Czesc([p])], RodzajGeom.Punktowy, null, StylZapisu(wczytana));
        var k = el.Elements().FirstOrDefault(x => x.Name.LocalName == "katObrotu");
        // The angle is written with up to six decimals and no trailing zeros, so 0.5 gives "0.5".
        // A missing katObrotu is appended in the element's namespace.
        if (k is not null) k.Value = kat.ToString("0.######", ci);
        else el.Add(new XElement(el.Name.Namespace + "katObrotu", kat.ToString("0.######", ci)));
    }

    // ------------------------------------------------------------------ obrót znaku

    /// <summary>Obracany obiekt; null poza trybem obrotu znaku.</summary>
    public ObiektGml? ObracanyObiekt => _obrObiekt;

    /// <summary>Zaczyna obrót znaku obiektu punktowego kursorem; kliknięcie zatwierdza.</summary>
    public void ObrocZnak(ObiektGml o)
    {
        // Only objects with a point coordinate can be rotated.
        if (ParserGeometrii.PunktWspolrzedna(o.Element) is not { } p) { Status?.Invoke("Obiekt nie ma punktu znaku."); return; }
        _obrObiekt = o;
        _obrPunkt = p;
        _obrPrez = _prezentacje.GetValueOrDefault(o.GmlId);
        _obrZnak = RysObiektu(o.GmlId) is { } r ? ZnakObiektu(r) : null;
        // The sign size comes from the drawn object's presentation, or the default size. It is
        // converted to metres for the editorial scale to give the cell size.
        double mm = RysObiektu(o.GmlId) is { } r2 ? Prezentacja(r2)?.RozmiarMm ?? _rozmiarZnakuMm : _rozmiarZnakuMm;
        _obrKomorkaM = StandardMapy.WymiarMm(mm, _skalaRedakcyjna) * StandardMapy.MmNaMetry(_skalaRedakcyjna);
        // The starting angle is the presentation angle, else the cached _znakPG angle, else 0.
        // _obrKat0 keeps that starting value.
        _obrKat = _obrKat0 = _obrPrez?.KatRad ?? (_znakPG.TryGetValue(o.GmlId, out var z) ? z.a : 0);
        _narzedzie = Narzedzie.ObrocZnak;
        UstawKursorTrybu();
        PrzemalujNakladke();
        Status?.Invoke("Obrót znaku: obracaj kursorem, kliknięcie zatwierdza, Esc porzuca.");
        NarzedzieZmienione?.Invoke();
    }

    /// <summary>Kończy obrót znaku: zatwierdzony kąt trafia do prezentacji graficznej obiektu.</summary>
    public void ZakonczObrotZnaku(bool zatwierdz)
    {
        if (_obrObiekt is not { } o) return;
        if (zatwierdz)
        {
            // The cache gets the new angle at once, before anything is written to the data.
            _znakPG[o.GmlId] = (_obrKat, 1);
            // A sign without a presentation gets one through ZapewnijEtykiete, and the returned
            // element's PrezentacjaGraficzna ancestor is wrapped.
            if (_obrPrez is null && ZapewnijEtykiete?.Invoke(o).Element?.AncestorsAndSelf()
                    .FirstOrDefault(x => x.Name.LocalName == "PrezentacjaGraficzna") is { } nowa)
                _obrPrez = ObiektKartograficzny.Z(nowa);   // znak bez prezentacji: najpierw powstaje w danych
            if (_obrPrez is { } pk)
            {
                PrzedZmianaObrotu?.Invoke(pk.Element);
                // The presentation's own point is kept when it has one; otherwise the sign's point
                // is used.
                UstawPolozenieElementu(pk.Element, o.Baza, pk.Punkt ?? _obrPunkt, _obrKat);
                pk.KatRad = _obrKat;
            }
            Status?.Invoke($"Znak obrócony: {FormatKat(_obrKat)}.");
        }
        // Abandoning only clears the state; nothing is written.
        _obrObiekt = null;
        _obrPrez = null;
        _obrZnak = null;
        if (_narzedzie == Narzedzie.ObrocZnak) { _narzedzie = Narzedzie.Brak; UstawKursorTrybu(); NarzedzieZmienione?.Invoke(); }
        PelnyOdrys();
    }

    // ------------------------------------------------------------------ skarpa i schody

    /// <summary>Punkt aktywny skarpy jako początek albo koniec jej góry (właściwość geometryczna <paramref name="atrybut"/>).</summary>
    public async void UstawPunktGorySkarpy(string atrybut, IReadOnlyList<string>? kolejnosc)
    {
        if (AktywnyObiekt is not { } o || AktywnyPunkt is not { } p || _obszar?.SesjaObiektu(o) is not { } sesja
            || _obszar.Wczytana(o.Baza) is not { } wczytana)
        {
            Status?.Invoke("Wskaż punkt skarpy (Tab).");
            return;
        }
        // If the user declines, the method returns without a message.
        if (!await PotwierdzPierwszaZmiane(o)) return;
        var styl = StylZapisu(wczytana);
        var migawka = _obszar.ZacznijFragmenty(o.Baza, false);
        ObiektGml nowy;
        try
        {
            // The point geometry is built into a throwaway "tmp" element.
            // UstawWlasciwoscGeometryczna then copies it into the property named atrybut.
            nowy = sesja.Modyfikuj(o, DateTime.Now, el => UstawWlasciwoscGeometryczna(el, atrybut,
                BudowniczyGeometrii.Wstaw(new XElement(el.Name.Namespace + "tmp"), [new BudowniczyGeometrii.Czesc([p])], RodzajGeom.Punktowy, null, styl),
                kolejnosc));
        }
        catch (Exception ex)
        {
            Diagnostyka.Loguj(ex, "MapView.UstawPunktGorySkarpy");
            Status?.Invoke("Nie udało się zmienić obiektu: " + ex.Message);
            return;
        }
        finally { _obszar.ZakonczFragmenty(migawka); }
        // Any attribute name other than "poczatekGorySkarpy" produces the end-of-top message.
        PoZmianieGml([o], [nowy], atrybut == "poczatekGorySkarpy" ? "Ustawiono początek góry skarpy." : "Ustawiono koniec góry skarpy.");
    }

    /// <summary>Zaczyna rysowanie polilinii kierunkowej schodów aktywnych (od wejścia).</summary>
    public void RozpocznijPolilinieKierunkowa(IReadOnlyList<string>? kolejnosc)
    {
        if (AktywnyObiekt is not { } o) return;
        // Only the identifier is kept; the object is looked up again when the polyline is saved.
        _kierObiekt = o.GmlId;
        _kierKolejnosc = kolejnosc;
        _kierWierz.Clear();
        _narzedzie = Narzedzie.RysujPolilinieKierunkowa;
        UstawKursorTrybu();
        Status?.Invoke(OpisNarzedzia(_narzedzie));
        NarzedzieZmienione?.Invoke();
    }

    private async void ZapiszPolilinieKierunkowa()
    {
        // The vertices are copied and the tool is reset before any await.
        var pkt = _kierWierz.ToList();
        _kierWierz.Clear();
        _narzedzie = Narzedzie.Brak;
        UstawKursorTrybu();
        NarzedzieZmienione?.Invoke();
        // With fewer than two vertices, or when the object, its session or its base is gone,
        // nothing is saved and only the overlay is repainted.
        if (pkt.Count < 2 || _kierObiekt is not { } id || RysObiektu(id)?.O is not { } o
            || _obszar?.SesjaObiektu(o) is not { } sesja || _obszar.Wczytana(o.Baza) is not { } wczytana)
        {
            PrzemalujNakladke();
            return;
        }
        if (!await PotwierdzPierwszaZmiane(o)) return;
        var styl = StylZapisu(wczytana);
        var migawka = _obszar.ZacznijFragmenty(o.Baza, false);
        ObiektGml nowy;
        try
        {
            nowy = sesja.Modyfikuj(o, DateTime.Now, el => UstawWlasciwoscGeometryczna(el, "poliliniaKierunkowa",
                BudowniczyGeometrii.Wstaw(new XElement(el.Name.Namespace + "tmp"), [new BudowniczyGeometrii.Czesc(pkt)], RodzajGeom.Liniowy, null, styl),
                _kierKolejnosc));
        }
        catch (Exception ex)
        {
            Diagnostyka.Loguj(ex, "MapView.ZapiszPolilinieKierunkowa");
            Status?.Invoke("Nie udało się zmienić obiektu: " + ex.Message);
            PrzemalujNakladke();
            return;
        }
        finally { _obszar.ZakonczFragmenty(migawka); }
        // The target is cleared only after a successful save.
        _kierObiekt = null;
        PoZmianieGml([o], [nowy], "Zapisano polilinię kierunkową schodów.");
    }

    /// <summary>
    /// Właściwość <paramref name="nazwa"/> elementu z geometrią wziętą z pomocniczego elementu <paramref name="zGeometria"/>
    /// (jego właściwości <c>geometria</c>), wstawiona wg kolejności schematu.
    /// </summary>
    private static void UstawWlasciwoscGeometryczna(XElement el, string nazwa, XElement zGeometria, IReadOnlyList<string>? kolejnosc)
    {
        // Takes the first child of the helper's first property, which is the geometry, and copies
        // it into the new property.
        var geometria = zGeometria.Elements().First().Elements().First();
        var wl = new XElement(el.Name.Namespace + nazwa, new XElement(geometria));
        // An existing property with that name is replaced in place.
        if (el.Elements().FirstOrDefault(e => e.Name.LocalName == nazwa) is { } stara) { stara.ReplaceWith(wl); return; }
        int miejsce = kolejnosc?.ToList().IndexOf(nazwa) ?? -1;
        // Otherwise the property goes before the first element ranked later in the schema order;
        // with order a, nazwa, c it lands before c. Names missing from the order never count as
        // later.
        var dalszy = miejsce < 0 ? null : el.Elements().FirstOrDefault(e => kolejnosc!.ToList().IndexOf(e.Name.LocalName) > miejsce);
        // With no later sibling, no order, or a name missing from the order, the property is
        // appended at the end.
        if (dalszy is not null) dalszy.AddBeforeSelf(wl); else el.Add(wl);
    }

    /// <summary>Usługi WMS podkładu mapy.</summary>
    public IReadOnlyList<WmsUsluga> UslugiWms => _wmsUslugi;
}
