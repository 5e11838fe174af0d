/*
 * Builds and finishes the drawing sketch of the map view and runs the edit commands on working
 * figures. The sketch has three levels: vertices of the ring being drawn (_rysWierz), rings
 * already closed in the current part (_rysPierscienie, the first being the outline and later ones
 * its holes) and finished parts (_rysCzesci). Clicks go through KlikRysowania, and ZakonczFigure
 * turns the sketch into parts of rings. It then sends them to a GML object in creation, a hole in
 * _enklawaCel, a continued line, or a new WorkFeature on the drawing layer. The other methods edit
 * figures or GML objects in place: move, split, reverse, intersections, label offsets, raster
 * rectangles, offset copies and area splits. Many of them call ZapamietajRobocza(false) before
 * changing a figure and end through PoZmianieRysunku, which redraws and raises the change events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Rysowanie na warstwach roboczych i szkic tworzonego obiektu GML: wierzchołki, części, enklawy, zakończenie figury,
/// oraz operacje na figurach (przesuwanie, podział, odwracanie, punkty, opisy, rastry).
/// </summary>
public sealed partial class MapView : Panel
{
    // ------------------------------------------------------------------ warstwa rysunkowa i szkic

    /// <summary>Warstwa, na której powstają rysowane figury; null — rysowanie wyłączone.</summary>
    public WarstwaRobocza? AktywnaRysunkowa => _rysWarstwa;

    /// <summary>
    /// Selecting the same layer again does nothing and raises no event. Turning drawing off while
    /// no GML object is being created also drops the sketch and any drawing or creation tool,
    /// because KlikRysowania would then refuse every click. Switching to another non-null layer
    /// keeps the sketch, so it will finish on the new layer.
    /// </summary>
    public void UstawAktywnaRysunkowa(WarstwaRobocza? w)
    {
        if (ReferenceEquals(w, _rysWarstwa)) return;
        // During GML creation the sketch survives losing the layer, because a GML object is stored
        // in its base and not on a layer.
        if (w is null && _tworzonyKod is null)
        {
            WyczyscSzkic();
            _wycieczka = null;
            if (NarzedzieRysujace(_narzedzie) || CzyTworzenie(_narzedzie)) _narzedzie = Narzedzie.Brak;
        }
        _rysWarstwa = w;
        PelnyOdrys();
        RysowanieZmienione?.Invoke();
    }

    /// <summary>Nowe figury powstaną na warstwie <paramref name="w"/> (narzędzie rysowania wybiera okno główne).</summary>
    public void WybierzWarstweDoTworzenia(WarstwaRobocza w) => UstawAktywnaRysunkowa(w);

    /// <summary>Kod obiektu GML w tworzeniu; null — nie tworzy się obiekt GML.</summary>
    public ObiektMapy? TworzonyKod => _tworzonyKod;

    /// <summary>Element tworzonego obiektu GML (atrybuty wpisywane w trakcie rysowania).</summary>
    public XElement? SzkicTworzonego() => _tworzonyElement;

    /// <summary>Czy szkic nie ma jeszcze żadnego wierzchołka.</summary>
    public bool RysunekPusty => _rysWierz.Count == 0 && _rysCzesci.Count == 0 && _rysPierscienie.Count == 0;

    public Wspolrzedna? OstatniWierzcholekRys => _rysWierz.Count > 0 ? _rysWierz[^1] : null;

    /// <summary>Długość ostatniego odcinka szkicu [m]; null, gdy szkic ma mniej niż dwa wierzchołki.</summary>
    public double? OstatniOdcinekRys => _rysWierz.Count >= 2 ? Odl(_rysWierz[^2], _rysWierz[^1]) : null;

    /// <summary>
    /// Vertices of working figures go through Milimetr; vertices of a GML object in creation are
    /// kept as given and reach BudowniczyGeometrii without it.
    /// </summary>
    private Wspolrzedna Gotowy(Wspolrzedna w) => _tworzonyKod is not null ? w : Milimetr(w);

    /// <summary>Zaczyna tworzenie obiektu GML o kodzie z katalogu mapy: narzędzie wg rodzaju geometrii klasy.</summary>
    public void RozpocznijTworzenieGml(ObiektMapy kod, string opis)
    {
        // The previous sketch is dropped first, so its vertices cannot end up in the new object.
        WyczyscSzkic();
        _tworzonyKod = kod;
        // An object with no base falls back to EGiB; the base chooses both the schema namespace
        // and the geometry catalog entry.
        var baza = kod.Baza() ?? Baza.EGiB;
        var ns = RejestrSchematow.DlaBazy(baza).PrzestrzenNazw;
        // The element is named after the class in that namespace; it collects attributes typed
        // while drawing and receives the geometry in UtworzObiektGml.
        _tworzonyElement = new XElement(ns + kod.Klasa);
        // When the code carries a filter, the filter attribute is preset with its first value.
        if (kod.Filtr is { } filtr && filtr.Wartosci.FirstOrDefault() is { } wartosc)
            _tworzonyElement.Add(new XElement(ns + filtr.Atrybut, wartosc));
        // An unknown class, or a class with no geometry description, falls through to the polygon
        // tool.
        var postac = _katGeometrii.Klasa(baza.ToString(), kod.Klasa)?.Geometria?.Postac;
        _narzedzie = postac switch
        {
            RodzajGeom.Powierzchniowy => Narzedzie.RysujPoligon,
            RodzajGeom.Liniowy => Narzedzie.RysujLinia,
            RodzajGeom.Punktowy => Narzedzie.RysujTzwPunkt,
            _ => Narzedzie.RysujPoligon,
        };
        _wycieczka = null;
        UstawKursorTrybu();
        Status?.Invoke($"Tworzenie: {kod.Kod} — {kod.Nazwa}{(opis.Length > 0 ? " " + opis : "")}. " + OpisNarzedzia(_narzedzie));
        PelnyOdrys();
        NarzedzieZmienione?.Invoke();
        RysowanieZmienione?.Invoke();
    }

    /// <summary>Przerywa tworzenie obiektu GML (szkic znika).</summary>
    public void PrzerwijTworzenieGml()
    {
        // Clearing the code and element ends creation mode, so later clicks need a drawing layer
        // again.
        _tworzonyKod = null;
        _tworzonyElement = null;
        WyczyscSzkic();
        _wycieczka = null;
        _narzedzie = Narzedzie.Brak;
        UstawKursorTrybu();
        PelnyOdrys();
        NarzedzieZmienione?.Invoke();
        RysowanieZmienione?.Invoke();
    }

    /// <summary>Kliknięcie rysowania: wierzchołek szkicu, punkt albo narożnik/środek figury.</summary>
    private void KlikRysowania(Wspolrzedna w)
    {
        // Holes are exempt from the layer check, because ZakonczFigure adds them to the rings of
        // _enklawaCel and not to a layer.
        if (_rysWarstwa is null && _tworzonyKod is null && _narzedzie != Narzedzie.RysujEnklawe)
        {
            Status?.Invoke("Najpierw wybierz warstwę, na której mają powstawać figury.");
            return;
        }
        // From here on w has Milimetr applied unless a GML object is being created.
        w = Gotowy(w);
        switch (_narzedzie)
        {
            // A single point needs one click, so the figure is finished at once.
            case Narzedzie.RysujTzwPunkt:
                _rysWierz.Add(w);
                ZakonczFigure();
                return;
            // The first rectangle click falls through to DodajWierzcholekRys and stores a corner.
            // The second click builds an axis-aligned rectangle from the two opposite corners,
            // e.g. a=(0,0), w=(10,5) gives (0,0),(0,5),(10,5),(10,0).
            case Narzedzie.RysujProstokat when _rysWierz.Count == 1:
                var a = _rysWierz[0];
                _rysWierz.Clear();
                _rysWierz.AddRange([a, new Wspolrzedna(a.X, w.Y), w, new Wspolrzedna(w.X, a.Y)]);
                // The tool is switched to polygon for the call to ZakonczFigure and restored after
                // it, so the next two clicks draw another rectangle.
                _narzedzie = Narzedzie.RysujPoligon;
                ZakonczFigure();
                _narzedzie = Narzedzie.RysujProstokat;
                return;
            // The first circle click stores the centre; the second sets the radius as its distance
            // from the centre.
            case Narzedzie.RysujOkrag when _rysWierz.Count == 1:
                var s = _rysWierz[0];
                double r = Odl(s, w);
                // One vertex per about 0.5 m of circumference, limited to 24–360. For example,
                // r=10 gives ceil(125.66)=126, r=1 gives 13 raised to 24, and r=100 gives 1257 cut
                // to 360.
                int n = Math.Clamp((int)Math.Ceiling(2 * Math.PI * r / 0.5), 24, 360);
                _rysWierz.Clear();
                for (int i = 0; i < n; i++)
                    _rysWierz.Add(Gotowy(new Wspolrzedna(s.X + r * Math.Cos(2 * Math.PI * i / n), s.Y + r * Math.Sin(2 * Math.PI * i / n))));
                _narzedzie = Narzedzie.RysujPoligon;
                ZakonczFigure();
                _narzedzie = Narzedzie.RysujOkrag;
                return;
        }
        // Line, polygon and other tools simply collect vertices until ZakonczFigure.
        DodajWierzcholekRys(w);
    }

    /// <summary>Dokłada wierzchołek do szkicu (z mapy albo ze współrzędnych wpisanych w oknie).</summary>
    public void DodajWierzcholekRys(Wspolrzedna w)
    {
        // This is also the entry for coordinates typed in a window, so it applies Gotowy itself
        // rather than relying on the caller.
        _rysWierz.Add(Gotowy(w));
        PelnyOdrys();
        RysowanieZmienione?.Invoke();
    }

    /// <summary>Cofa ostatni wierzchołek szkicu (a z pustego — ostatnią zamkniętą część); false, gdy nie ma czego cofać.</summary>
    public bool CofnijWierzcholek()
    {
        // Undo order: last vertex of the current ring; then the last closed ring reopens as the
        // current ring; then the last part reopens, with its last ring as current and its earlier
        // rings back among the closed rings; then vertices of _kierWierz, then _kontNowe. False is
        // returned only when all of these are empty.
        if (_rysWierz.Count > 0) _rysWierz.RemoveAt(_rysWierz.Count - 1);
        else if (_rysPierscienie.Count > 0) { _rysWierz.AddRange(_rysPierscienie[^1]); _rysPierscienie.RemoveAt(_rysPierscienie.Count - 1); }
        else if (_rysCzesci.Count > 0)
        {
            var ost = _rysCzesci[^1];
            _rysCzesci.RemoveAt(_rysCzesci.Count - 1);
            // A part with no rings is simply dropped.
            if (ost.Count > 0) { _rysWierz.AddRange(ost[^1]); _rysPierscienie.AddRange(ost.Take(ost.Count - 1)); }
        }
        else if (_kierWierz.Count > 0) _kierWierz.RemoveAt(_kierWierz.Count - 1);
        else if (_kontNowe.Count > 0) _kontNowe.RemoveAt(_kontNowe.Count - 1);
        else return false;
        PelnyOdrys();
        RysowanieZmienione?.Invoke();
        return true;
    }

    /// <summary>Porzuca szkic (narzędzie zostaje); false, gdy szkic był pusty.</summary>
    public bool AnulujRysowanie()
    {
        // Vertices of the direction polyline count as content too, so they can be discarded here.
        if (RysunekPusty && _kierWierz.Count == 0) return false;
        WyczyscSzkic();
        PelnyOdrys();
        RysowanieZmienione?.Invoke();
        return true;
    }

    /// <summary>Domyka szkic do pierwszego wierzchołka; z <paramref name="tak"/> — od razu kończy figurę.</summary>
    public void DoPoczatkuRys(bool tak)
    {
        // One vertex cannot be closed into a ring.
        if (_rysWierz.Count < 2) return;
        // The first vertex is appended only when the ring is not already closed, so repeated calls
        // add no duplicate. For polygons ZakonczFigure removes this closing copy again.
        if (!_rysWierz[^1].Blisko(_rysWierz[0], 1e-9)) _rysWierz.Add(_rysWierz[0]);
        if (tak) ZakonczFigure(); else PelnyOdrys();
    }

    /// <summary>Kończy bieżącą część szkicu i zaczyna następną (figura wieloczęściowa).</summary>
    public void NowaCzescRys()
    {
        // A part must hold a valid ring for its kind: 3 vertices for a polygon, 2 for a line.
        int min = NarzedzieSzkicu == Narzedzie.RysujPoligon ? 3 : 2;
        if (_rysWierz.Count < min) { Status?.Invoke("Bieżąca część ma za mało wierzchołków."); return; }
        // The part lists rings in drawing order: closed rings first, the current ring last.
        var czesc = new List<List<Wspolrzedna>>(_rysPierscienie) { new(_rysWierz) };
        _rysCzesci.Add(czesc);
        _rysPierscienie.Clear();
        _rysWierz.Clear();
        PelnyOdrys();
        Status?.Invoke($"Części figury: {_rysCzesci.Count}. Rysuj następną część.");
    }

    /// <summary>Bieżący pierścień szkicu poligonu zostaje zamknięty; następny będzie jego enklawą.</summary>
    public void DodajEnklaweRysowana()
    {
        // The ring is stored open; closing is left to the code that builds the final geometry.
        if (_rysWierz.Count < 3) { Status?.Invoke("Pierścień potrzebuje co najmniej trzech wierzchołków."); return; }
        _rysPierscienie.Add(new List<Wspolrzedna>(_rysWierz));
        _rysWierz.Clear();
        PelnyOdrys();
        Status?.Invoke($"Pierścieni: {_rysPierscienie.Count}. Rysuj enklawę, Enter kończy.");
    }

    /// <summary>Zaczyna rysowanie enklawy (otworu) w wielokącie <paramref name="f"/>.</summary>
    public void RozpocznijEnklawe(WorkFeature f)
    {
        // The sketch starts empty, and the hole does not need a drawing layer.
        WyczyscSzkic();
        _enklawaCel = f;
        _narzedzie = Narzedzie.RysujEnklawe;
        UstawKursorTrybu();
        Status?.Invoke(OpisNarzedzia(_narzedzie));
        NarzedzieZmienione?.Invoke();
    }

    /// <summary>Przedłuża ostatni odcinek szkicu o <paramref name="dlugosc"/> (ujemna skraca).</summary>
    public (bool udane, string komunikat) PrzedluzOstatni(double dlugosc)
    {
        // The last vertex moves along the direction from the one before it, so the segment gets
        // length l+dlugosc. For example, a=(0,0), b=(3,4), l=5 and dlugosc=2 give (4.2,5.6), a 7 m
        // segment; dlugosc=-5 is refused. The height of b is kept.
        if (_rysWierz.Count < 2) return (false, "Przedłużenie potrzebuje ostatniego odcinka — postaw co najmniej dwa punkty.");
        var (a, b) = (_rysWierz[^2], _rysWierz[^1]);
        double l = Odl(a, b);
        // A zero-length segment has no direction, and l is a divisor below.
        if (l < 0.001) return (false, "Ostatni odcinek ma zerową długość.");
        if (l + dlugosc <= 0.001) return (false, "Skrócenie zjadłoby cały odcinek.");
        _rysWierz[^1] = Gotowy(new Wspolrzedna(b.X + (b.X - a.X) / l * dlugosc, b.Y + (b.Y - a.Y) / l * dlugosc, b.H));
        PelnyOdrys();
        return (true, string.Create(CultureInfo.InvariantCulture, $"Ostatni odcinek ma teraz {l + dlugosc:0.000} m."));
    }

    /// <summary>Przesuwa ostatni odcinek szkicu równolegle o <paramref name="odsuniecie"/> (dodatnie — w prawo); jego końce łączą się z nowym przebiegiem prostopadłymi wstawkami.</summary>
    public (bool ok, string msg) PrzesunOstatniOdcinek(double odsuniecie)
    {
        if (_rysWierz.Count < 2) return (false, "Przesunięcie potrzebuje ostatniego odcinka — postaw co najmniej dwa punkty.");
        var (a, b) = (_rysWierz[^2], _rysWierz[^1]);
        double l = Odl(a, b);
        if (l < 0.001) return (false, "Ostatni odcinek ma zerową długość.");
        // The offset is the segment direction turned by a quarter and scaled by odsuniecie. For a
        // segment from (0,0) to (10,0) with odsuniecie 2, ox=0 and oy=2. With X as northing and Y
        // as easting, as in the raster code below, a positive value moves the segment to the right
        // of travel.
        double ox = -(b.Y - a.Y) / l * odsuniecie, oy = (b.X - a.X) / l * odsuniecie;
        // Both shifted ends are inserted before b, the second one after the first. The path
        // becomes a, a+o, b+o, b, e.g. (0,0),(0,2),(10,2),(10,0), so b stays last and the ends
        // join with perpendicular stubs.
        _rysWierz.Insert(_rysWierz.Count - 1, Gotowy(new Wspolrzedna(a.X + ox, a.Y + oy, a.H)));
        _rysWierz.Insert(_rysWierz.Count - 1, Gotowy(new Wspolrzedna(b.X + ox, b.Y + oy, b.H)));
        PelnyOdrys();
        return (true, string.Create(CultureInfo.InvariantCulture, $"Ostatni odcinek przesunięty o {odsuniecie:0.000} m."));
    }

    /// <summary>Tworzony obiekt GML dostaje geometrię figury (obrys, enklawy, części) i powstaje od razu.</summary>
    public bool ImportujGeometrieDoTworzonego(WorkFeature f)
    {
        // Import only works while a GML object is being created.
        if (_tworzonyKod is null) return false;
        // A group gives one part per component; a single figure gives one part made of its own
        // rings.
        var czesci = f.Grupa ? f.Skladowe!.Select(s => s.Pierscienie).ToList() : [f.Pierscienie];
        WyczyscSzkic();
        // All parts but the last are copied ring by ring into finished parts, so the source
        // figure's lists are not shared with the sketch.
        foreach (var cz in czesci.Take(czesci.Count - 1)) _rysCzesci.Add(cz.Select(l => new List<Wspolrzedna>(l)).ToList());
        var ost = czesci[^1];
        // The last part is laid out as if drawn by hand: earlier rings become closed rings and the
        // last ring becomes the current ring. ZakonczFigure then joins them back in the same order
        // and creates the object.
        _rysPierscienie.AddRange(ost.Take(ost.Count - 1).Select(l => new List<Wspolrzedna>(l)));
        _rysWierz.AddRange(ost[^1]);
        ZakonczFigure();
        return true;
    }

    /// <summary>Kontynuacja linii figury: szkic zaczyna się od jej wierzchołków, po zakończeniu zastępuje figurę.</summary>
    public void KontynuujFigure(WarstwaRobocza w, WorkFeature f)
    {
        // Figures rejected by MoznaKontynuowac leave the sketch and tool unchanged.
        if (!MoznaKontynuowac(f)) { Status?.Invoke("Tej figury nie da się kontynuować."); return; }
        WyczyscSzkic();
        // The layer is set directly, without UstawAktywnaRysunkowa, so its sketch clearing and
        // layer-change event are skipped.
        _rysWarstwa = w;
        _kontOryginal = f;
        _kontWarstwa = w;
        // The sketch begins with the line's own points, so new clicks extend it past its last
        // point.
        _rysWierz.AddRange(f.Punkty);
        // The figure stays in _podmienioneFigury until ZakonczFigure writes the new points into it
        // and removes it.
        _podmienioneFigury.Add(f);
        _narzedzie = Narzedzie.RysujLinia;
        UstawKursorTrybu();
        PelnyOdrys();
        Status?.Invoke("Kontynuacja linii: klikaj dalsze wierzchołki, Enter kończy.");
        NarzedzieZmienione?.Invoke();
        RysowanieZmienione?.Invoke();
    }

    /// <summary>Kończy figurę ze szkicu: figura na warstwie rysunkowej, enklawa, kontynuacja albo obiekt GML.</summary>
    public void ZakonczFigure()
    {
        // The direction polyline and GML continuation have their own finishing code and never
        // reach the part building below.
        if (_narzedzie == Narzedzie.RysujPolilinieKierunkowa) { ZapiszPolilinieKierunkowa(); return; }
        if (_kontGml is not null) { ZakonczKontynuacje(true); return; }
        var szkic = NarzedzieSzkicu;
        bool poligon = szkic is Narzedzie.RysujPoligon or Narzedzie.Plyta or Narzedzie.RysujEnklawe;
        // Minimum vertices for the current ring: 1 for point tools, 3 for polygon sketches, 2 for
        // lines.
        int min = szkic is Narzedzie.RysujTzwPunkt or Narzedzie.RysujMultipunkt ? 1 : poligon ? 3 : 2;
        var biezacy = new List<Wspolrzedna>(_rysWierz);
        // This drops the closing copy added by DoPoczatkuRys. A square closed to 5 vertices is
        // stored with 4.
        if (poligon && biezacy.Count > 3 && biezacy[0].Blisko(biezacy[^1], 1e-9)) biezacy.RemoveAt(biezacy.Count - 1);
        var czesci = new List<List<List<Wspolrzedna>>>(_rysCzesci);
        // A current ring that is too short is dropped, but the rings already closed still form the
        // last part.
        if (biezacy.Count >= min) czesci.Add([.. _rysPierscienie, biezacy]);
        else if (_rysPierscienie.Count > 0) czesci.Add([.. _rysPierscienie]);
        // Nothing usable: the sketch is kept so the user can add vertices.
        if (czesci.Count == 0)
        {
            if (_wycieczka is not null) WrocZWycieczki();
            Status?.Invoke("Figura ma za mało wierzchołków.");
            return;
        }
        // GML creation takes priority over the drawing layer and the hole target.
        if (_tworzonyKod is not null) { UtworzObiektGml(czesci); return; }
        if (szkic == Narzedzie.RysujEnklawe && _enklawaCel is { } cel)
        {
            _obszar?.ZapamietajRobocza(false);
            // Every ring of every part becomes a hole of the target figure.
            foreach (var cz in czesci) cel.Pierscienie.AddRange(cz);
            WyczyscSzkic();
            _narzedzie = Narzedzie.Brak;
            PoZmianieRysunku("Enklawa dodana.");
            return;
        }
        // With no drawing layer the sketch stays as it is and nothing is reported.
        if (_rysWarstwa is not { } warstwa) return;
        _obszar?.ZapamietajRobocza(false);
        // For a continued line, only the first ring of the first part replaces the original
        // points.
        if (_kontOryginal is { } kont)
        {
            kont.Punkty = czesci[0][0];
            _podmienioneFigury.Remove(kont);
            WyczyscSzkic();
            _narzedzie = Narzedzie.Brak;
            PoZmianieRysunku("Linia przedłużona.");
            return;
        }
        // The feature kind comes from the tool. A multipoint flattens all vertices of all rings, a
        // polygon keeps each part's rings, and a line uses only the first ring of each part.
        WorkFeature f;
        if (szkic is Narzedzie.RysujTzwPunkt)
            f = WorkFeature.Punkt(czesci[0][0][0]);
        else if (szkic is Narzedzie.RysujMultipunkt)
            f = new WorkFeature { Rodzaj = RodzajFeatury.MultiPunkt, Punkty = czesci.SelectMany(c => c.SelectMany(l => l)).ToList() };
        else if (poligon)
            f = czesci.Count == 1 ? WorkFeature.Poligon(czesci[0])
                : new WorkFeature { Rodzaj = RodzajFeatury.MultiPowierzchniowy, Skladowe = czesci.Select(WorkFeature.Poligon).ToList() };
        else
            f = czesci.Count == 1 ? new WorkFeature { Rodzaj = RodzajFeatury.Linia, Punkty = czesci[0][0] }
                : new WorkFeature
                {
                    Rodzaj = RodzajFeatury.MultiLiniowy,
                    Skladowe = czesci.Select(c => new WorkFeature { Rodzaj = RodzajFeatury.Linia, Punkty = c[0] }).ToList(),
                };
        warstwa.Featury.Add(f);
        WyczyscSzkic();
        _indeksFigurAktualny = false;
        if (_wycieczka is not null) _wycieczka = null;
        PoZmianieRysunku($"Figura dodana do „{warstwa.Nazwa}”.");
    }

    /// <summary>
    /// Common ending for figure edits: marks the figure index stale, redraws, reports the message
    /// and raises the drawing, sketch and tool events.
    /// </summary>
    private void PoZmianieRysunku(string komunikat)
    {
        _indeksFigurAktualny = false;
        PelnyOdrys();
        Status?.Invoke(komunikat);
        RysunekZmieniony?.Invoke();
        RysowanieZmienione?.Invoke();
        NarzedzieZmienione?.Invoke();
    }

    /// <summary>Obiekt GML ze szkicu: geometria wg klasy, dodany w sesji bazy kodu; atrybuty z elementu szkicu.</summary>
    private void UtworzObiektGml(List<List<List<Wspolrzedna>>> czesci)
    {
        var kod = _tworzonyKod!;
        // Creation needs the object's base, its edit session and its loaded document; otherwise
        // the sketch is kept and only a status is shown.
        if (kod.Baza() is not { } baza || _obszar?.Sesja(baza) is not { } sesja || _obszar.Wczytana(baza) is not { } wczytana)
        {
            Status?.Invoke("Baza tworzonego obiektu nie jest wczytana.");
            return;
        }
        string idZbioru = _obszar.IdentyfikatorZbioru(baza);
        var klasa = _katGeometrii.Klasa(baza.ToString(), kod.Klasa);
        // Without catalog geometry the kind follows the sketch tool: line tool gives a line, point
        // tool a point, any other tool a polygon.
        var rodzaj = klasa?.Geometria?.Postac ?? (NarzedzieSzkicu == Narzedzie.RysujLinia ? RodzajGeom.Liniowy
            : NarzedzieSzkicu == Narzedzie.RysujTzwPunkt ? RodzajGeom.Punktowy : RodzajGeom.Powierzchniowy);
        // For polygons every ring of every part is closed and becomes its own Czesc. Lines and
        // points pass their rings as they are.
        var lista = rodzaj == RodzajGeom.Powierzchniowy
            ? czesci.SelectMany(c => c.Select((l, i) => Zamkniety(l))).Select(l => new BudowniczyGeometrii.Czesc(l)).ToList()
            : czesci.SelectMany(c => c).Select(l => new BudowniczyGeometrii.Czesc(l)).ToList();
        // The sketch element carries the attributes typed while drawing; a bare element is used
        // only if it is missing.
        var el = _tworzonyElement ?? new XElement(RejestrSchematow.DlaBazy(baza).PrzestrzenNazw + kod.Klasa);
        // The fragment snapshot is always closed in the finally block, after success or failure.
        var migawka = _obszar.ZacznijFragmenty(baza, false);
        ObiektGml nowy;
        try
        {
            BudowniczyGeometrii.Wstaw(el, lista, rodzaj, klasa, StylZapisu(wczytana));
            // The geometry is written into the element first, then the element is added to the
            // session with the set id, the current time, the document root and the class's element
            // order.
            nowy = sesja.Dodaj(el, idZbioru, DateTime.Now, wczytana.Dokument.Root!, klasa?.Kolejnosc);
        }
        catch (Exception ex)
        {
            // On failure the creation state and sketch remain, so the user can correct the sketch
            // and finish again.
            Diagnostyka.Loguj(ex, "MapView.UtworzObiektGml");
            Status?.Invoke("Nie utworzono obiektu: " + ex.Message);
            return;
        }
        finally { _obszar.ZakonczFragmenty(migawka); }
        _tworzonyKod = null;
        _tworzonyElement = null;
        WyczyscSzkic();
        _narzedzie = Narzedzie.Brak;
        UstawKursorTrybu();
        Odswiez(baza);
        // The new object becomes the selection, replacing any selected working figure.
        _wybranyGmlId = nowy.GmlId;
        _wybranaFig = null; _wybranaFigW = null;
        Status?.Invoke($"Utworzono {kod.Kod} — {kod.Nazwa} (Ctrl+Z cofa).");
        // The selection event gets the last menu position, or the centre of the view when there is
        // none.
        Wybrano?.Invoke(nowy, _pozaOstatnia ?? new Point(Bounds.Width / 2, Bounds.Height / 2));
        NarzedzieZmienione?.Invoke();
        RysowanieZmienione?.Invoke();

        // [A,B,C] becomes [A,B,C,A]; a ring already ending at its first vertex is returned as the
        // same list.
        static List<Wspolrzedna> Zamkniety(List<Wspolrzedna> l)
            => l.Count > 0 && !l[0].Blisko(l[^1], 1e-9) ? [.. l, l[0]] : l;
    }

    /// <summary>Styl zapisu geometrii w bazie: układ (srsName) z pliku albo z ustawień.</summary>
    private static StylGeometrii StylZapisu(WczytanaBaza wczytana)
        => new(ParserGeometrii.WykryjSrsName(wczytana.Dokument) ?? $"urn:ogc:def:crs:EPSG::{Ustawienia.UkladEPSG}", "EPSG::9651");

    /// <summary>
    /// Wcięcie wstecz: punkt z trzech punktów znanych i dwóch kątów [grady] trafia na warstwę rysunkową
    /// (albo warstwę „Punkty robocze”); zwraca opis wyniku.
    /// </summary>
    public string DodajRoboczePunkty(Wspolrzedna[] punkty, double a1, double a2)
    {
        // Points beyond the third are ignored.
        if (punkty.Length < 3) return "Wcięcie wstecz potrzebuje trzech punktów.";
        // Angles come in grads and are converted to radians by ×π/200, e.g. 100 grad → π/2.
        var p = WciecieWstecz.Punkt(punkty[0], punkty[1], punkty[2], a1 * Math.PI / 200, a2 * Math.PI / 200);
        if (p is not { } w) return "Wcięcie wstecz nie ma rozwiązania dla tych kątów (układ nieoznaczony).";
        if (_obszar is null) return "Brak obszaru roboczego.";
        // The drawing layer is preferred; otherwise the point goes to a layer named "Punkty
        // robocze", which is created on first use.
        var warstwa = _rysWarstwa ?? _obszar.Robocza.Warstwy.FirstOrDefault(x => x.Nazwa == "Punkty robocze");
        if (warstwa is null)
        {
            warstwa = new WarstwaRobocza { Nazwa = "Punkty robocze" };
            _obszar.Robocza.Warstwy.Add(warstwa);
        }
        _obszar.ZapamietajRobocza(false);
        // The stored point has Milimetr applied, while the returned text shows the computed
        // coordinates.
        warstwa.Featury.Add(WorkFeature.Punkt(Milimetr(w)));
        PoZmianieRysunku($"Punkt z wcięcia dodany do „{warstwa.Nazwa}”.");
        return string.Create(CultureInfo.InvariantCulture, $"X = {w.X:0.000}  Y = {w.Y:0.000}");
    }

    // ------------------------------------------------------------------ figury

    /// <summary>Usuwa figurę z warstwy.</summary>
    public void UsunFigure(WarstwaRobocza w, WorkFeature f)
    {
        _obszar?.ZapamietajRobocza(false);
        w.Featury.Remove(f);
        // The figure also leaves the block, so later block operations do not see a deleted figure.
        _blok.Remove(f);
        // Deleting the selected figure clears the selection and the active vertex index.
        if (ReferenceEquals(_wybranaFig, f)) { _wybranaFig = null; _wybranaFigW = null; _aktywnyPkt = -1; }
        PoZmianieRysunku("Figura usunięta.");
    }

    /// <summary>Odwraca kolejność wierzchołków figury.</summary>
    public void OdwrocKolejnoscFigury(WarstwaRobocza w, WorkFeature f)
    {
        _obszar?.ZapamietajRobocza(false);
        // Each list from ListyPunktow is reversed in place.
        foreach (var l in f.ListyPunktow()) l.Reverse();
        PoZmianieRysunku("Odwrócono kolejność punktów figury.");
    }

    /// <summary>Odwraca kolejność punktów obiektu aktywnego (figury albo obiektu GML).</summary>
    public void OdwrocKolejnoscPunktow()
    {
        // A selected working figure takes priority over an active GML object.
        if (_wybranaFig is { } f && _wybranaFigW is { } w) { OdwrocKolejnoscFigury(w, f); return; }
        if (AktywnyObiekt is not { } o) return;
        // For a GML object each part is reversed into a new list and handed to ZmienGeometrieGml.
        ZmienGeometrieGml(o, czesci => czesci.Select(c => Enumerable.Reverse(c).ToList()).ToList(), "Odwrócono kolejność punktów obiektu.");
    }

    /// <summary>Dzieli linię figury aktywnej w punkcie aktywnym na dwie figury.</summary>
    public void PodzielFigureWPunkcie()
    {
        if (_wybranaFig is not { } f || _wybranaFigW is not { } w || AktywnyWierzcholek is not int k) return;
        // Only simple lines can be split, and only at an interior vertex k, 1 ≤ k ≤ Count−2.
        if (!f.TypLiniowy || f.Grupa || k <= 0 || k >= f.Punkty.Count - 1)
        {
            Status?.Invoke("Podzielić można linię w jej wewnętrznym wierzchołku.");
            return;
        }
        _obszar?.ZapamietajRobocza(false);
        // Both halves share vertex k. With 5 points and k=2 the second gets points 2,3,4 and the
        // first keeps 0,1,2. The new figure takes the kind, code, helper flag, style and
        // attributes of the original.
        var druga = new WorkFeature
        {
            Rodzaj = f.Rodzaj, Punkty = f.Punkty.GetRange(k, f.Punkty.Count - k), Kod = f.Kod,
            Atrybuty = f.Atrybuty is null ? null : new(f.Atrybuty), Pomocnicza = f.Pomocnicza, Styl = f.Styl,
        };
        f.Punkty = f.Punkty.GetRange(0, k + 1);
        // The second half goes right after the original in the layer's order.
        w.Featury.Insert(w.Featury.IndexOf(f) + 1, druga);
        PoZmianieRysunku("Linia podzielona na dwie figury.");
    }

    /// <summary>Przecina figurę w punkcie aktywnym (podział linii).</summary>
    public void PrzetnijObiektTutaj(WarstwaRobocza w, WorkFeature f)
    {
        // Selecting the figure first makes its active vertex the split point.
        if (!ReferenceEquals(_wybranaFig, f)) ZaznaczFigureZewn(w, f);
        PodzielFigureWPunkcie();
    }

    /// <summary>Usuwa punkt aktywny obiektu aktywnego (figury albo obiektu GML).</summary>
    public void UsunAktywnyPunkt()
    {
        if (AktywnyPunkt is not { } p) return;
        if (_wybranaFig is { } f && _wybranaFigW is { } w && AktywnyWierzcholek is int k)
        {
            _obszar?.ZapamietajRobocza(false);
            // Removal runs through the layer; the active index then stays at k, which now points
            // to the following vertex.
            w.UsunWierzcholek(f, k);
            UstawAktywny(f, k);
            PoZmianieRysunku("Punkt usunięty.");
            PunktZmieniony?.Invoke();
            return;
        }
        // In a GML object every vertex within 1e-6 of the active point is removed from every part,
        // including coincident copies.
        if (AktywnyObiekt is { } o)
            ZmienGeometrieGml(o, czesci => czesci.Select(c => c.Where(q => !q.Blisko(p, 1e-6)).ToList()).ToList(), "Punkt usunięty z obiektu.");
    }

    /// <summary>Zaczyna przesunięcie punktu aktywnego: następne kliknięcie wskazuje jego nowe miejsce.</summary>
    public void RozpocznijPrzesuniecieAktywnegoPunktu()
    {
        if (AktywnyPunkt is null) { Status?.Invoke("Najpierw wskaż punkt (Tab)."); return; }
        UstawNarzedzie(Narzedzie.PrzesunAktywnyPunkt);
        Status?.Invoke("Kliknij nowe miejsce punktu aktywnego, Esc anuluje.");
    }

    /// <summary>Zaczyna wstawianie punktu za aktywnym: następne kliknięcie wskazuje nowy wierzchołek.</summary>
    public void RozpocznijWstawieniePunktu()
    {
        if (AktywnyPunkt is null) { Status?.Invoke("Najpierw wskaż punkt (Tab)."); return; }
        UstawNarzedzie(Narzedzie.WstawPunktWObiekt);
    }

    /// <summary>Przesunięcie punktu aktywnego figury (M).</summary>
    public void PrzesunPunkt(WarstwaRobocza w, WorkFeature f)
    {
        if (!ReferenceEquals(_wybranaFig, f)) ZaznaczFigureZewn(w, f);
        RozpocznijPrzesuniecieAktywnegoPunktu();
    }

    /// <summary>Nowy punkt figury za aktywnym (I).</summary>
    public void DodajPunktNaSladzie(WarstwaRobocza w, WorkFeature f)
    {
        if (!ReferenceEquals(_wybranaFig, f)) ZaznaczFigureZewn(w, f);
        RozpocznijWstawieniePunktu();
    }

    private void PrzesunAktywnyPunktDo(Wspolrzedna cel)
    {
        // A lost active point cancels the move tool.
        if (AktywnyPunkt is not { } p) { UstawNarzedzie(Narzedzie.Brak); return; }
        if (_wybranaFig is { } f)
        {
            _obszar?.ZapamietajRobocza(false);
            // The active index maps to a point list c and a position i within it.
            var (_, c, i) = WierzcholkiAktywnego()[_aktywnyPkt];
            var l = f.ListyPunktow()[c];
            // Closure is tested before the change. Moving the first vertex of a closed ring then
            // also moves its closing copy, so the ring stays closed.
            bool zamk = l.Count > 2 && l[0].Blisko(l[^1], 1e-9);
            // The new position keeps the old height when the clicked point has none.
            l[i] = Milimetr(cel with { H = cel.H ?? l[i].H });
            if (zamk && i == 0) l[^1] = l[0];
            _narzedzie = Narzedzie.Brak;
            UstawKursorTrybu();
            PoZmianieRysunku("Punkt przesunięty.");
            PunktZmieniony?.Invoke();
            return;
        }
        if (AktywnyObiekt is { } o)
        {
            _narzedzie = Narzedzie.Brak;
            UstawKursorTrybu();
            // Every GML vertex within 1e-6 of the old position moves, so coincident vertices move
            // together.
            ZmienGeometrieGml(o, czesci => czesci.Select(cz => cz.Select(q => q.Blisko(p, 1e-6) ? cel with { H = cel.H ?? q.H } : q).ToList()).ToList(), "Punkt przesunięty.");
            NarzedzieZmienione?.Invoke();
        }
    }

    private async void WstawPunktZaAktywnym(Wspolrzedna nowy)
    {
        if (AktywnyPunkt is not { } p) { UstawNarzedzie(Narzedzie.Brak); return; }
        // The list and position are taken before any change, so the new vertex lands right after
        // the active one.
        var (_, c, i) = WierzcholkiAktywnego()[_aktywnyPkt];
        if (_wybranaFig is { } f)
        {
            _obszar?.ZapamietajRobocza(false);
            f.ListyPunktow()[c].Insert(i + 1, Milimetr(nowy));
            // Advancing the index makes the inserted vertex the active one.
            _aktywnyPkt++;
            PoZmianieRysunku("Punkt wstawiony.");
            PunktZmieniony?.Invoke();
            return;
        }
        if (AktywnyObiekt is { } o)
        {
            // The GML parts are copied before insertion; the index advances only when
            // ZmienGeometrieGml returns a result.
            if (await ZmienGeometrieGml(o, czesci =>
            {
                var wynik = czesci.Select(cz => new List<Wspolrzedna>(cz)).ToList();
                wynik[c].Insert(i + 1, nowy);
                return wynik;
            }, "Punkt wstawiony.") is not null)
            { _aktywnyPkt++; PoZmianiePunktu(); }
        }
    }

    /// <summary>Wysokość punktu aktywnego figury (H) — z okna wysokości punktu.</summary>
    public async void UstawWysokoscAktywnegoPunktu()
    {
        // Requires a selected figure, an active point, and a window to own the dialog.
        if (_wybranaFig is not { } f || AktywnyPunkt is not { } p || TopLevel.GetTopLevel(this) is not Window okno)
        {
            Status?.Invoke("Wysokość ustawia się w punkcie aktywnym figury (Tab).");
            return;
        }
        // The dialog starts from the point's own height, or from WysokoscW when it has none.
        var dlg = new OknoWysokoscPunktu(p.H ?? WysokoscW(p), OpisAktywnegoPunktu(), p, Ustawienia.UkladEPSG);
        // A cancelled dialog changes nothing and takes no undo snapshot.
        if (!await dlg.ShowDialog<bool>(okno)) return;
        _obszar?.ZapamietajRobocza(false);
        var (_, c, i) = WierzcholkiAktywnego()[_aktywnyPkt];
        f.ListyPunktow()[c][i] = p with { H = dlg.Wysokosc };
        // Point figures also keep their height on the figure itself.
        if (f.TypPunktowy) f.H = dlg.Wysokosc;
        PoZmianieRysunku("Wysokość punktu ustawiona.");
        PunktZmieniony?.Invoke();
    }

    /// <summary>Wysokość punktu aktywnego figury.</summary>
    public void EdytujAktywny(WarstwaRobocza w, WorkFeature f)
    {
        if (!ReferenceEquals(_wybranaFig, f)) ZaznaczFigureZewn(w, f);
        // A point figure with no active point gets vertex 0, so the dialog has a point to edit.
        if (AktywnyPunkt is null && f.TypPunktowy) _aktywnyPkt = 0;
        UstawWysokoscAktywnegoPunktu();
    }

    /// <summary>
    /// Wstawia do figury aktywnej wierzchołki w przecięciach jej boków z liniami innych figur czynnych warstw
    /// (<see cref="Ustawienia.PrzeciecieDoWszystkich"/>) albo figur bloku; z <paramref name="pozycja"/> — tylko przecięcie najbliższe temu miejscu.
    /// </summary>
    public void PrzeciecieWAktywny(Point? pozycja)
    {
        var f = _wybranaFig;
        // A GML object is used only when no working figure is selected.
        var gml = f is null ? AktywnyObiekt : null;   // obiekt GML: przecięcia z obiektami bloku (i figurami)
        if (f is null && gml is null || _obszar is null) { Status?.Invoke("Przecięcia wstawia się w figurę aktywną."); return; }
        // Other lines are figures on active layers or only block figures, depending on the
        // setting, excluding the figure itself. The drawn parts of block GML objects are always
        // added, except the object being edited.
        var inne = (Ustawienia.PrzeciecieDoWszystkich
                ? _obszar.Robocza.Warstwy.Where(WarstwaCzynna).SelectMany(w => w.Featury)
                : _blok.AsEnumerable())
            .Where(x => !ReferenceEquals(x, f)).SelectMany(x => x.ListyPunktow())
            .Concat(_blokGml.Where(id => id != gml?.GmlId).Select(RysObiektu).OfType<ObiektRys>().SelectMany(r => r.Czesci)).ToList();
        // The screen position is converted to world coordinates for picking the nearest
        // intersection.
        var cel = pozycja is { } poz ? Swiat(poz) : (Wspolrzedna?)null;
        var wstawki = new List<(int Lista, int Za, double T, Wspolrzedna P)>();
        var listy = gml is null ? f!.ListyPunktow() : CzesciGml(gml);
        for (int li = 0; li < listy.Count; li++)
        {
            var l = listy[li];
            // Every segment of every list is tested against every segment of the other lines. Hits
            // within ProgTegoSamegoPunktu of either end of the segment are skipped, so existing
            // vertices are not duplicated.
            for (int i = 1; i < l.Count; i++)
                foreach (var o in inne)
                    for (int j = 1; j < o.Count; j++)
                        if (Przeciecie(l[i - 1], l[i], o[j - 1], o[j]) is { } x && !x.P.Blisko(l[i - 1], ProgTegoSamegoPunktu) && !x.P.Blisko(l[i], ProgTegoSamegoPunktu))
                            wstawki.Add((li, i - 1, x.T, Milimetr(x.P)));
        }
        // With a position, only the intersection closest to it is kept.
        if (cel is { } c && wstawki.Count > 0) wstawki = [wstawki.MinBy(x => Odl2(x.P, c))];
        if (wstawki.Count == 0) { Status?.Invoke("Figura nie przecina innych linii."); return; }
        if (gml is null) _obszar.ZapamietajRobocza(false);
        // Insertion runs from the last list and segment backwards, so earlier indices stay valid.
        // On one segment, higher T goes in first. T 0.7 then 0.3 at index 1 gives p0, x0.3, x0.7,
        // p1, in order along the segment.
        foreach (var (li, za, _, p) in wstawki.OrderByDescending(x => x.Lista).ThenByDescending(x => x.Za).ThenByDescending(x => x.T))
            listy[li].Insert(za + 1, p);
        // For a GML object the changed parts become its new geometry; the task is not awaited.
        if (gml is not null) { _ = ZmienGeometrieGml(gml, _ => listy, $"Wstawiono punkty przecięcia: {wstawki.Count}."); return; }
        PoZmianieRysunku($"Wstawiono punkty przecięcia: {wstawki.Count}.");
    }

    /// <summary>Punkt przecięcia figury (menu figury) — przecięcie najbliższe miejscu menu.</summary>
    public void DodajPunktPrzeciecia(WarstwaRobocza w, WorkFeature f)
    {
        if (!ReferenceEquals(_wybranaFig, f)) ZaznaczFigureZewn(w, f);
        PrzeciecieWAktywny(_pozaOstatnia);
    }

    /// <summary>
    /// Intersects segments ab and cd parametrically; w is the cross product of their directions,
    /// and near-parallel segments (|w|&lt;1e-12) give null. Example: a=(0,0), b=(2,0), c=(1,-1),
    /// d=(1,1) give w=4 and t=u=0.5, point (1,0). Endpoints count, since t and u may be 0 or 1.
    /// </summary>
    private static (Wspolrzedna P, double T)? Przeciecie(Wspolrzedna a, Wspolrzedna b, Wspolrzedna c, Wspolrzedna d)
    {
        double d1x = b.X - a.X, d1y = b.Y - a.Y, d2x = d.X - c.X, d2y = d.Y - c.Y;
        double w = d1x * d2y - d1y * d2x;
        if (Math.Abs(w) < 1e-12) return null;
        double t = ((c.X - a.X) * d2y - (c.Y - a.Y) * d2x) / w;
        double u = ((c.X - a.X) * d1y - (c.Y - a.Y) * d1x) / w;
        if (t < 0 || t > 1 || u < 0 || u > 1) return null;
        return (new Wspolrzedna(a.X + t * d1x, a.Y + t * d1y, a.H + t * (b.H - a.H)), t);   // punkt na odcinku: wysokość między końcami
    }

    // ------------------------------------------------------------------ przesuwanie figur

    /// <summary>Przesunięcie figury (albo bloku, gdy figura w nim jest).</summary>
    public void PrzesunFigure(WarstwaRobocza w, WorkFeature f)
        => PrzesunFigureStart(w, _blok.Contains(f) && _blok.Count > 1 ? _blok.ToList() : [f]);

    /// <summary>Zaczyna przesuwanie figur: pierwsze kliknięcie — punkt odniesienia, drugie — jego nowe miejsce.</summary>
    public void PrzesunFigureStart(WarstwaRobocza w, List<WorkFeature> figury)
    {
        // The list is copied, so the caller's list may change afterwards.
        _przesuwaneFig.Clear();
        _przesuwaneFig.AddRange(figury);
        _przesuwaneFigW = w;
        // No reference point yet, so the first click will set it.
        _przesunOdniesienie = null;
        UstawNarzedzie(Narzedzie.PrzesunFigure);
        Status?.Invoke($"Przesuwanie ({figury.Count}): wskaż punkt odniesienia, potem jego nowe miejsce.");
    }

    private void KlikPrzesunieciaFigur(Wspolrzedna w)
    {
        // An empty list means nothing to move, and the tool is cancelled.
        if (_przesuwaneFig.Count == 0) { UstawNarzedzie(Narzedzie.Brak); return; }
        // The first click only stores the reference point and redraws the overlay.
        if (_przesunOdniesienie is not { } od) { _przesunOdniesienie = w; PrzemalujNakladke(); return; }
        // The second click gives the shift, e.g. reference (100,200) and click (103,198) give ΔX
        // 3, ΔY −2.
        double dx = w.X - od.X, dy = w.Y - od.Y;
        _obszar?.ZapamietajRobocza(false);
        foreach (var f in _przesuwaneFig)
            foreach (var l in f.ListyPunktow())
                for (int i = 0; i < l.Count; i++) l[i] = Milimetr(new Wspolrzedna(l[i].X + dx, l[i].Y + dy, l[i].H));
        int n = _przesuwaneFig.Count;
        _przesuwaneFig.Clear();
        _przesunOdniesienie = null;
        _narzedzie = Narzedzie.Brak;
        UstawKursorTrybu();
        PoZmianieRysunku(string.Create(CultureInfo.InvariantCulture, $"Przesunięto figur: {n} o ΔX {dx:0.000} ΔY {dy:0.000}."));
    }

    // ------------------------------------------------------------------ opis figury

    /// <summary>Czy trwa przesuwanie opisu figury.</summary>
    public bool TrybOpisuFigury => _narzedzie == Narzedzie.PrzesunOpisFigury && _opisFig is not null;

    /// <summary>Zaczyna przesuwanie opisu figury (kliknięcie stawia opis); false, gdy figura nie ma opisu.</summary>
    public bool PrzesunOpisFiguryStart(WorkFeature f, WarstwaRobocza? w)
    {
        if (!MaOpis(f)) return false;
        _opisFig = f;
        // Without a given layer, the first working layer containing the figure is used.
        _opisFigW = w ?? _obszar?.Robocza.Warstwy.FirstOrDefault(x => x.Featury.Contains(f));
        var opisy = OpisyPunktu.Dla(f);
        // With several labels the first label's role is moved; with one label the role is null and
        // the figure's own label offset is moved instead.
        _opisRola = opisy.Count > 1 ? opisy[0].Rola : null;
        // The starting offset and angle are kept so ZakonczOpisFigury can restore them on cancel.
        _opisPrzes0 = f.PrzesuniecieOpisu;
        _opisKat0 = f.KatOpisu;
        // Cleared here so the first move in this session takes exactly one undo snapshot.
        _opisZapamietany = false;
        _narzedzie = Narzedzie.PrzesunOpisFigury;
        UstawKursorTrybu();
        PrzemalujNakladke();
        Status?.Invoke("Opis figury: kliknij nowe miejsce opisu" + (opisy.Count > 1 ? ", Tab — następny opis" : "") + ", Esc kończy.");
        NarzedzieZmienione?.Invoke();
        return true;
    }

    public void RozpocznijPrzesuwanieOpisu(WarstwaRobocza w, WorkFeature f)
    {
        if (!PrzesunOpisFiguryStart(f, w)) Status?.Invoke("Ta figura nie ma opisu do przesunięcia.");
    }

    /// <summary>Następny (albo poprzedni) opis punktu w przesuwaniu opisów.</summary>
    public void NastepnyOpis(int kierunek)
    {
        if (_opisFig is not { } f) return;
        var opisy = OpisyPunktu.Dla(f);
        if (opisy.Count < 2) return;
        // A role not found in the list counts as index 0.
        int i = Math.Max(0, opisy.FindIndex(o => o.Rola == _opisRola));
        // The double modulo wraps negative steps too: 3 labels, i=0, kierunek −1 give index 2.
        _opisRola = opisy[((i + kierunek) % opisy.Count + opisy.Count) % opisy.Count].Rola;
        Status?.Invoke("Przesuwany opis: " + OpisyPunktu.Nazwa(_opisRola.Value) + ".");
        PrzemalujNakladke();
    }

    private void UstawOpisFiguryW(Wspolrzedna w)
    {
        // Without a default label point there is nothing to measure the offset from.
        if (_opisFig is not { } f || OpisFigury.PunktDomyslny(f) is not { } dom) return;
        if (!_opisZapamietany) { _obszar?.ZapamietajRobocza(false); _opisZapamietany = true; }
        var przes = Milimetr(new Wspolrzedna(w.X - dom.X, w.Y - dom.Y));
        // A per-role label is offset from the figure's first point and keeps its angle; otherwise
        // the figure's label offset is taken from the default point.
        if (_opisRola is { } rola && OpisyPunktu.Dla(f).FirstOrDefault(o => o.Rola == rola) is { } op)
            OpisyPunktu.Ustaw(f, op, new Wspolrzedna(w.X - f.Punkty[0].X, w.Y - f.Punkty[0].Y), op.Kat);
        else f.PrzesuniecieOpisu = przes;
        PoZmianieRysunku("Opis przesunięty. Kliknij znowu, by poprawić; Esc kończy.");
        // The tool stays on label moving, so further clicks reposition the same label.
        _narzedzie = Narzedzie.PrzesunOpisFigury;
    }

    private void ZakonczOpisFigury(bool zatwierdz)
    {
        // On cancel, after a change, the figure's offset and angle go back to the values saved at
        // start.
        if (!zatwierdz && _opisFig is { } f && _opisZapamietany) { f.PrzesuniecieOpisu = _opisPrzes0; f.KatOpisu = _opisKat0; }
        _opisFig = null;
        _opisFigW = null;
        _opisRola = null;
    }

    /// <summary>Opis figury wraca na miejsce domyślne (bez przesunięcia i obrotu).</summary>
    public void PrzywrocDomyslnyOpis(WorkFeature f)
    {
        // Clearing offset, angle and extra labels returns every label to its default position.
        _obszar?.ZapamietajRobocza(false);
        f.PrzesuniecieOpisu = null;
        f.KatOpisu = null;
        f.OpisyDodatkowe = null;
        PoZmianieRysunku("Opis wrócił na miejsce domyślne.");
    }

    public void PrzywrocDomyslnyOpis(WarstwaRobocza w, WorkFeature f) => PrzywrocDomyslnyOpis(f);

    // ------------------------------------------------------------------ rastry

    /// <summary>Zaczyna zmianę wielkości rastra figury: przeciągnięcie rozpina nowy prostokąt (z proporcją obrazu).</summary>
    public void ZmienWielkoscRastraStart(WarstwaRobocza w, WorkFeature f)
    {
        // Only figures with a non-empty raster path can be resized.
        if (f.Raster is not { Length: > 0 } plik) return;
        _rasterZmieniana = f;
        _rasterKlucz = plik;
        _rasterPodglad = ObrazEkranowy(plik);
        // Width-to-height ratio of the preview image; 0 when there is no image or its height is 0.
        _rasterProporcja = _rasterPodglad is { } b && b.Size.Height > 0 ? b.Size.Width / b.Size.Height : 0;
        _rasterNaPunkty = false;
        UstawNarzedzie(Narzedzie.WstawRaster);
        Status?.Invoke("Rozciągnij prostokąt obrazu (przeciągnij od narożnika do narożnika).");
    }

    /// <summary>
    /// Raster figury rozpięty na obwiedni jej punktów <paramref name="punkty"/>: z zachowaniem proporcji obrazu
    /// (od lewego górnego narożnika) albo rozciągnięty na punkty; krycie z opcji zapisane w figurze.
    /// </summary>
    public void ZastosujRozmiarRastra(WarstwaRobocza w, WorkFeature f, List<Wspolrzedna> punkty, OpisRastra opis)
    {
        if (f.Raster is not { Length: > 0 } plik || punkty.Count == 0) return;
        // X is treated as northing and Y as easting, so width runs along Y and height along X.
        double minN = punkty.Min(p => p.X), maxN = punkty.Max(p => p.X), minE = punkty.Min(p => p.Y), maxE = punkty.Max(p => p.Y);
        double szer = maxE - minE, wys = maxN - minN;
        if (opis.ZachowajProporcje && ObrazEkranowy(plik) is { } obraz && obraz.Size.Height > 0 && szer > 0 && wys > 0)
        {
            double prop = obraz.Size.Width / obraz.Size.Height;
            // Keeping proportions shrinks the longer side of the box. A 20×10 m box and image
            // ratio 1.333 give 20/10=2 > 1.333, so the width becomes 13.33 m and the height stays
            // 10 m.
            if (szer / wys > prop) szer = wys * prop; else wys = szer / prop;
        }
        _obszar?.ZapamietajRobocza(false);
        (f.Atrybuty ??= [])["krycie"] = opis.Krycie.ToString("0.##", CultureInfo.InvariantCulture);
        // Corners start at the top-left (maxN, minE) and go top-right, bottom-right, bottom-left.
        // A shrunk image therefore stays anchored at the top-left corner.
        f.Punkty = [Milimetr(new(maxN, minE)), Milimetr(new(maxN, minE + szer)), Milimetr(new(maxN - wys, minE + szer)), Milimetr(new(maxN - wys, minE))];
        PoZmianieRysunku(string.Create(CultureInfo.InvariantCulture, $"Raster: {szer:0.00} × {wys:0.00} m, krycie {opis.Krycie * 100:0} %."));
    }

    private void ZastosujProstokatRastra(Rect r)
    {
        if (_rasterZmieniana is not { } f) { UstawNarzedzie(Narzedzie.Brak); return; }
        // The dragged screen rectangle is first adjusted by ProstokatRastra, then both corners are
        // converted to world coordinates.
        var pr = ProstokatRastra(r.TopLeft, r.BottomRight, _rasterNaPunkty);
        var lg = Milimetr(Swiat(pr.TopLeft));
        var pd = Milimetr(Swiat(pr.BottomRight));
        _obszar?.ZapamietajRobocza(false);
        // Corners use the same order as ZastosujRozmiarRastra: the first corner, then the other
        // three around the rectangle.
        f.Punkty = [lg, new(lg.X, pd.Y), pd, new(pd.X, lg.Y)];
        _rasterZmieniana = null;
        _rasterPodglad = null;
        _narzedzie = Narzedzie.Brak;
        UstawKursorTrybu();
        PoZmianieRysunku("Raster rozpięty na nowym prostokącie.");
    }

    // ------------------------------------------------------------------ przesunięty, podział obszaru

    /// <summary>Obiekt przesunięty przez wskazany punkt: kopia figury albo obiektu GML odsunięta równolegle.</summary>
    private void UtworzPrzesunietyPrzez(Wspolrzedna w)
    {
        // Fewer than two vertices give no direction to offset along.
        var pws = WierzcholkiAktywnego().Select(x => x.Punkt).ToList();
        if (pws.Count < 2) { UstawNarzedzie(Narzedzie.Brak); return; }
        // The shape counts as closed for an areal figure or, with no figure selected, for a
        // polygon GML object.
        bool zamk = _wybranaFig?.TypPowierzchniowy ?? AktywnyRodzaj == RodzajGeom.Powierzchniowy;
        // The closing vertex is added so the offset includes the last side; the figure copy drops
        // it again below.
        if (zamk) pws.Add(pws[0]);
        // The distance is chosen so the offset line passes through the clicked point; its sign
        // picks the side.
        double odl = ObiektPrzesuniety.PrzesuniecieDo(pws, w);
        var nowa = ObiektPrzesuniety.Odsun(pws, odl, out var uwaga);
        // The copy keeps the code and style of the original but not its attributes.
        if (_wybranaFig is { } f && _wybranaFigW is { } warstwa)
        {
            _obszar?.ZapamietajRobocza(false);
            var kopia = new WorkFeature { Rodzaj = zamk ? RodzajFeatury.Wielokat : RodzajFeatury.Linia, Kod = f.Kod, Styl = f.Styl,
                Punkty = nowa.Select(Milimetr).ToList() };
            if (zamk && kopia.Punkty.Count > 1) kopia.Punkty.RemoveAt(kopia.Punkty.Count - 1);
            warstwa.Featury.Add(kopia);
            _narzedzie = Narzedzie.Brak;
            UstawKursorTrybu();
            PoZmianieRysunku(string.Create(CultureInfo.InvariantCulture, $"Figura przesunięta o {Math.Abs(odl):0.000} m") + (uwaga is null ? "." : " — " + uwaga));
            return;
        }
        if (AktywnyObiekt is { } o)
        {
            _narzedzie = Narzedzie.Brak;
            UstawKursorTrybu();
            DodajKopieGml(o, [nowa], string.Create(CultureInfo.InvariantCulture, $"Utworzono obiekt przesunięty o {Math.Abs(odl):0.000} m") +
                (uwaga is null ? "." : " — " + uwaga));
        }
    }

    /// <summary>Podział obszaru cięciwą od punktu aktywnego do wskazanego wierzchołka obrysu.</summary>
    private async void PodzielObszarDo(Wspolrzedna w)
    {
        var ww = WierzcholkiAktywnego();
        // The second chord end is the outline vertex nearest the click.
        int b = NajblizszyWierzcholek(w);
        if (_aktywnyPkt < 0 || b < 0 || ww.Count == 0) { Status?.Invoke("Wskaż drugi wierzchołek obrysu."); return; }
        int a = _aktywnyPkt;
        if (_wybranaFig is { } f && _wybranaFigW is { } warstwa && f.TypPowierzchniowy && !f.Grupa)
        {
            var p = f.Punkty;
            // n counts distinct vertices and ignores a closing copy of the first.
            int n = p.Count > 2 && p[0].Blisko(p[^1], 1e-9) ? p.Count - 1 : p.Count;
            if (a > b) (a, b) = (b, a);
            // The two ends must be non-adjacent both ways round. For n=6, a=1, b=4 gives halves
            // 1,2,3,4 and 4,5,0,1, which share the chord. For a=0, b=5, a+n−b=1, so they are
            // adjacent across the wrap.
            if (b - a < 2 || a + n - b < 2) { Status?.Invoke("Cięciwa musi łączyć dwa niesąsiednie wierzchołki."); return; }
            _obszar?.ZapamietajRobocza(false);
            var druga = p.GetRange(b, n - b).Concat(p.GetRange(0, a + 1)).ToList();
            f.Punkty = p.GetRange(a, b - a + 1);
            warstwa.Featury.Insert(warstwa.Featury.IndexOf(f) + 1, new WorkFeature { Rodzaj = RodzajFeatury.Wielokat, Punkty = druga, Kod = f.Kod, Styl = f.Styl });
            _narzedzie = Narzedzie.Brak;
            UstawKursorTrybu();
            PoZmianieRysunku("Figura podzielona na dwie.");
            return;
        }
        if (AktywnyObiekt is { } o)
        {
            (List<Wspolrzedna> Pierwszy, List<Wspolrzedna> Drugi) podzial;
            // Podziel reports invalid chords as InvalidOperationException, and its message is
            // shown as status.
            try { podzial = PodzialObszaru.Podziel(o, a, b); }
            catch (InvalidOperationException ex) { Status?.Invoke(ex.Message); return; }
            _narzedzie = Narzedzie.Brak;
            UstawKursorTrybu();
            // The first half replaces the object's geometry, and only when that returns a result
            // is the second half added as a new object.
            if (await ZmienGeometrieGml(o, _ => [podzial.Pierwszy], null) is not null)
                DodajKopieGml(o, [podzial.Drugi], "Obiekt podzielony na dwa (Ctrl+Z cofa).");
        }
    }
}
