/*
 * Turns pointer, wheel and keyboard events into map actions. The press handler chooses between
 * panning, a rubber-band rectangle and tool-specific grabs. The move handler pans once the drag
 * threshold is passed, and otherwise updates the snapped cursor and the live previews. The release
 * handler tells a click from a drag and sends it on to rectangle handling, a vertex or border
 * drop, or KlikNarzedzia. Snapping (Dociagnij) and hit testing (Trafienia) both query the point,
 * line and polygon trees and the work-layer figures within a pixel radius divided by _scale. Press
 * and move store _pressPos, _kursorEkran and _hWskazanego, which release and the click handlers
 * read later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Obsługa myszy i klawiatury mapy: przesuwanie, przybliżanie kółkiem, wskazywanie obiektów (z cyklem po kandydatach),
/// blok, dociąganie do wierzchołków i krawędzi oraz kliknięcia narzędzi pomiaru, widoku, rysowania i edycji.
/// </summary>
public sealed partial class MapView : Panel
{
    /// <summary>
    /// Drag threshold in screen pixels. A press and release within 4 px on both axes counts as a
    /// click, and a left-button pan starts only after the pointer moves further than this.
    /// </summary>
    const double ProgPrzeciagnieciaPx = 4;
    /// <summary>
    /// Pick tolerance in pixels. It is divided by _scale to get a ground distance, and candidate
    /// distances are multiplied back by _scale before being compared with it.
    /// </summary>
    const double TolerancjaWskazaniaPx = 6;
    Point? _pozaOstatnia;
    /// <summary>
    /// Screen position of the last pick click. A new click within 3 px of it cycles to the next
    /// candidate instead of picking the first again.
    /// </summary>
    Point _ostatniKlik;

    /// <summary>Miejsce ostatniego wskazania (menu obiektu) na ekranie mapy.</summary>
    public Point? PozaOstatnia => _pozaOstatnia;

    // ------------------------------------------------------------------ mysz

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Takes focus so the Shift (orthogonal), Ctrl (edge snapping) and Enter handlers of this
        // control receive keys.
        Focus();
        var p = e.GetPosition(this);
        var wl = e.GetCurrentPoint(this).Properties;
        // _pressPos is the reference point for the drag threshold, and _ostatniPtr is the previous
        // point used for incremental pan deltas.
        _pressPos = _ostatniPtr = p;
        _myszEkran = p;
        // The snapped cursor is computed on press as well, so a click with no movement still lands
        // on the snapped vertex in KlikNarzedzia.
        _kursorEkran = Dociagnij(p, out _);
        // Cleared on every press so an earlier drag cannot make this press complete a two-corner
        // rectangle.
        _zoomPrzeciagniete = false;
        // The middle button pans at once, whatever the tool, with no threshold: _panning is set
        // directly here.
        if (wl.IsMiddleButtonPressed)
        {
            ZacznijPrzesuwanie();
            _panSrodkowy = _panning = true;
            // Captures the pointer so moves and the release outside the control still arrive here.
            e.Pointer.Capture(this);
            e.Handled = true;
            return;
        }
        if (wl.IsRightButtonPressed)
        {
            // With PrzesunAktywnyPunkt, the right button moves the active point to the raw cursor
            // position Swiat(p), not to the snapped _kursorEkran.
            if (_narzedzie == Narzedzie.PrzesunAktywnyPunkt) PrzesunAktywnyPunktDo(Swiat(p));   // prawy — kursor (bez przyciągania)
            else PrawyKlik(p);
            e.Handled = true;
            return;
        }
        // Only the left button goes further, and it captures the pointer and marks the event
        // handled.
        if (!wl.IsLeftButtonPressed) return;
        e.Pointer.Capture(this);
        e.Handled = true;
        // A double click that finishes a drawing uses up this press; otherwise the press is
        // handled as usual.
        if (e.ClickCount == 2 && DwuklikNarzedzia()) return;
        var mod = e.KeyModifiers;
        switch (_narzedzie)
        {
            case Narzedzie.ZoomProstokat or Narzedzie.ProstokatWydruku:
                _prostokat = true;
                _prostStart = _prostEnd = p;
                return;
            // These tools remember the first corner at press. The ??= keeps a corner that is
            // already stored, and the rectangle is completed on a release after dragging.
            case Narzedzie.BlokProstokat or Narzedzie.ObwiedzProstakt or Narzedzie.ObwiedzOkrag or Narzedzie.ObwiedzElipsa
                or Narzedzie.WstawRaster:
                _zoomP1 ??= p;
                return;
            case Narzedzie.PrzesunPunkt:
                ChwycWierzcholek(p);
                return;
            case Narzedzie.EdycjaGranicy:
                ChwycPunktGranicy(p);
                return;
        }
        // For tools outside the exclusion list, a left drag pans the map. If no pan happens, the
        // release is still treated as a click.
        if (NarzedzieDoPrzesuwania(_narzedzie))
        {
            // Shift in pick mode (Brak or Pomiar) draws a selection rectangle instead of panning.
            if (mod.HasFlag(KeyModifiers.Shift) && _narzedzie is Narzedzie.Brak or Narzedzie.Pomiar)
            {
                _prostokat = true;
                _prostStart = _prostEnd = p;
                return;
            }
            // This only arms panning; OnPointerMoved sets _panning once the threshold is exceeded.
            _pan = true;
            _panLewy = true;
        }
    }

    /// <summary>Czy lewy przycisk z tym narzędziem przesuwa mapę przy przeciągnięciu (kliknięcie działa jak zwykle).</summary>
    private static bool NarzedzieDoPrzesuwania(Narzedzie n) => n is not (Narzedzie.ZoomProstokat or Narzedzie.ProstokatWydruku
        or Narzedzie.BlokProstokat or Narzedzie.ObwiedzProstakt or Narzedzie.ObwiedzOkrag or Narzedzie.ObwiedzElipsa
        or Narzedzie.WstawRaster or Narzedzie.PrzesunPunkt or Narzedzie.EdycjaGranicy or Narzedzie.GranicaPrzesun);

    /// <summary>
    /// Pans while dragging; otherwise snaps the cursor, applies the orthogonal constraint and
    /// updates the previews of rectangle, rotation, label and vertex drag.
    /// </summary>
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var p = e.GetPosition(this);
        _myszEkran = p;
        _myszKrzyz = p;
        var wl = e.GetCurrentPoint(this).Properties;
        // Panning goes on only while the left or middle button is still held.
        if ((_pan || _panSrodkowy) && (wl.IsLeftButtonPressed || wl.IsMiddleButtonPressed))
        {
            if (!_panning && (Math.Abs(p.X - _pressPos.X) > ProgPrzeciagnieciaPx || Math.Abs(p.Y - _pressPos.Y) > ProgPrzeciagnieciaPx))
            {
                _panning = true;
                ZacznijPrzesuwanie();
            }
            if (_panning)
            {
                // Shifts by the delta since the previous event, not since the press, so each move
                // applies only its own offset.
                PrzesunOPiksele(p.X - _ostatniPtr.X, p.Y - _ostatniPtr.Y);
                _ostatniPtr = p;
                PrzesunKursorWlasny(p);
                // Returning here skips snapping and the Kursor event while the map is being
                // dragged.
                return;
            }
        }
        _ostatniPtr = p;
        // Snapped position; h receives the height of the snapped vertex for the Kursor event.
        _kursorEkran = Dociagnij(p, out var h);
        // With Shift held, at least two drawn vertices and a drawing tool, the cursor is replaced
        // by Ortogonalnie applied to its ground position.
        if (_ortogonalnie && _rysWierz.Count >= 2 && NarzedzieRysujace(NarzedzieSzkicu))
            _kursorEkran = Ekran(Ortogonalnie(Swiat(_kursorEkran)));
        if (_prostokat) _prostEnd = p;
        // Any move with the left button held after the first corner marks a drag, so the release
        // completes the rectangle.
        if (_zoomP1 is not null && wl.IsLeftButtonPressed) _zoomPrzeciagniete = true;
        if (_narzedzie == Narzedzie.ObrocZnak && _obrObiekt is not null)
        {
            var s = Ekran(_obrPunkt);
            // Screen Y grows downward, so it is negated and the angle runs counterclockwise from
            // the rightward axis. For example, a cursor straight above the anchor gives
            // Atan2(positive, 0) = π/2.
            _obrKat = Math.Atan2(-(p.Y - s.Y), p.X - s.X);
        }
        if (_narzedzie == Narzedzie.PrzesunEtykiete && _etykObiekt is not null && wl.IsLeftButtonPressed)
            _etykPunkt = Swiat(p);
        // Marks a vertex or border drag as in progress while the left button is held.
        if (_narzedzie is Narzedzie.PrzesunPunkt or Narzedzie.GranicaPrzesun && wl.IsLeftButtonPressed) _interakcja = true;
        PrzesunKursorWlasny(p);
        OdswiezKursorWlasny();
        // Reports the snapped cursor in ground coordinates, the current scale and the snapped
        // height.
        Kursor?.Invoke(Swiat(_kursorEkran), AktualnaSkala, h);
        PrzemalujNakladke();
    }

    /// <summary>
    /// Ends a pan, completes a rectangle or drop, or treats a short press and release as a click
    /// for the current tool.
    /// </summary>
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        var p = e.GetPosition(this);
        e.Pointer.Capture(null);
        bool bylPan = _panning;
        // It is a click only when no pan happened and the pointer stayed within the threshold of
        // the press point.
        bool klik = !bylPan && Math.Abs(p.X - _pressPos.X) <= ProgPrzeciagnieciaPx && Math.Abs(p.Y - _pressPos.Y) <= ProgPrzeciagnieciaPx;
        // All pan flags are reset before any branch, so no early return leaves a pan armed.
        _panning = _pan = _panLewy = _panSrodkowy = false;
        if (bylPan)
        {
            PlanujDomkniecie();
            PrzemalujNakladke();
            return;
        }
        // Only left-button releases go on; right clicks were already handled on press.
        if (e.InitialPressMouseButton != MouseButton.Left) return;
        if (_prostokat)
        {
            _prostokat = false;
            var r = new Rect(_prostStart, p).Normalize();
            // A rectangle wider or taller than the threshold is applied. A smaller one counts as a
            // click: a pick for Brak or Pomiar, a ×2 zoom for ZoomProstokat, and nothing for
            // ProstokatWydruku.
            if (r.Width > ProgPrzeciagnieciaPx || r.Height > ProgPrzeciagnieciaPx) ProstokatGotowy(r, e.KeyModifiers);
            else if (_narzedzie is Narzedzie.Brak or Narzedzie.Pomiar) KlikWskazania(p, e.KeyModifiers);
            else if (_narzedzie == Narzedzie.ZoomProstokat) KlikNarzedzia(p, e.KeyModifiers);
            PrzemalujNakladke();
            return;
        }
        // Completes the two-corner tools from the stored first corner to the release point when
        // the mouse was dragged or moved beyond the threshold.
        if (_zoomP1 is { } z1 && (_zoomPrzeciagniete || !klik))
        {
            _zoomP1 = null;
            ProstokatGotowy(new Rect(z1, p).Normalize(), e.KeyModifiers);
            return;
        }
        if (_narzedzie == Narzedzie.PrzesunPunkt && (_edytFeat is not null || _przesuwany is not null))
        {
            // The vertex is dropped at the snapped cursor, not at the raw release point.
            UpuscWierzcholek(Swiat(_kursorEkran));
            return;
        }
        if (_narzedzie == Narzedzie.GranicaPrzesun)
        {
            UpuscPunktGranicy(Swiat(_kursorEkran));
            return;
        }
        // Anything left over that is still a click goes to the tool's click handler.
        if (klik) KlikNarzedzia(p, e.KeyModifiers);
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // Zero deltas are ignored. The factor is 1.25 raised to the delta clamped to ±4: one notch
        // up zooms ×1.25, one down ×0.8, and a large delta is capped at about ×2.44.
        if (Math.Abs(e.Delta.Y) < 1e-9) return;
        ZacznijPrzesuwanie();
        ZoomWokol(e.GetPosition(this), Math.Pow(1.25, Math.Clamp(e.Delta.Y, -4, 4)));
        e.Handled = true;
    }

    /// <summary>
    /// Holding Shift constrains drawing orthogonally, and holding Ctrl enables edge snapping.
    /// _ctrlSam stays true only while Ctrl was the last key pressed, because any other key resets
    /// it.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key is Key.LeftShift or Key.RightShift) { _ortogonalnie = true; PrzemalujNakladke(); }
        if (e.Key is Key.LeftCtrl or Key.RightCtrl) { _ctrlSam = true; _dociagDoLinii = true; }
        else _ctrlSam = false;
        // Keys already handled elsewhere skip the Enter handling below.
        if (e.Handled) return;
        // Enter ends the first active mode in this order: GML continuation, border editing,
        // directional polyline, multipoint or enclave drawing.
        if (_kontGml is not null && e.Key is Key.Enter) { ZakonczKontynuacje(true); e.Handled = true; return; }
        if (_granica is not null && e.Key is Key.Enter) { ZakonczEdycjeGranicy(true); e.Handled = true; return; }
        if (_narzedzie == Narzedzie.RysujPolilinieKierunkowa && e.Key is Key.Enter) { ZakonczFigure(); e.Handled = true; return; }
        if (_narzedzie is Narzedzie.RysujMultipunkt or Narzedzie.RysujEnklawe && e.Key is Key.Enter) { ZakonczFigure(); e.Handled = true; }
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        if (e.Key is Key.LeftShift or Key.RightShift) { _ortogonalnie = false; PrzemalujNakladke(); }
        // Releasing Ctrl turns off edge snapping; _ctrlSam is left as it is.
        if (e.Key is Key.LeftCtrl or Key.RightCtrl) _dociagDoLinii = false;
    }

    // ------------------------------------------------------------------ dociąganie

    /// <summary>
    /// Punkt ekranu dociągnięty do najbliższego wierzchołka (a z Ctrl — także krawędzi) widocznych obiektów, figur i szkicu
    /// w promieniu dociągania; <paramref name="h"/> — wysokość wskazanego wierzchołka.
    /// </summary>
    private Point Dociagnij(Point p, out double? h)
    {
        // Both heights are cleared first, so a cursor that is not snapped carries no stale height.
        h = null;
        _hWskazanego = null;
        if (!DociaganieCzynne) return p;
        var w = Swiat(p);
        // The pixel radius is converted to ground units; the Max guard avoids dividing by a zero
        // scale.
        double r = PromienDociaganiaPx / Math.Max(_scale, 1e-9);
        Wspolrzedna? naj = null;
        // Squared distances are compared. Starting at r² means only points inside the radius can
        // win, and the strict < keeps the first point found on a tie.
        double najD = r * r;
        void Sprawdz(Wspolrzedna q)
        {
            double d = Odl2(q, w);
            if (d < najD) { najD = d; naj = q; }
        }
        // Candidates are nearby object and figure vertices, then the vertices of the current
        // drawing, then the measurement points already placed.
        foreach (var lista in WierzcholkiWPoblizu(w, r)) foreach (var q in lista) Sprawdz(q);
        foreach (var q in _rysWierz) Sprawdz(q);
        foreach (var (q, _) in _pktPomiar) Sprawdz(q);
        // Edge projections are tried only with Ctrl held and only when no vertex lies within the
        // radius, so a vertex always beats an edge.
        if (naj is null && _dociagDoLinii)
            foreach (var lista in WierzcholkiWPoblizu(w, r))
                for (int i = 1; i < lista.Count; i++) Sprawdz(RzutNaOdcinek(w, lista[i - 1], lista[i]));
        if (naj is not { } n) return p;
        // The height comes from the snapped point and may be null for a 2D point; the returned
        // screen point is the snapped location.
        h = n.H;
        _hWskazanego = n.H;
        return Ekran(n);
    }

    /// <summary>
    /// Snapping works for measurement and creation tools, while an object code is being created,
    /// for the listed editing and drawing tools, and during GML continuation.
    /// </summary>
    private bool DociaganieCzynne => CzyPomiar(_narzedzie) || CzyTworzenie(_narzedzie) || _tworzonyKod is not null
        || _narzedzie is Narzedzie.RysujPolilinieKierunkowa or Narzedzie.PrzesunPunkt or Narzedzie.PrzesunAktywnyPunkt
            or Narzedzie.WstawPunktWObiekt or Narzedzie.PrzesunFigure or Narzedzie.RysujProstokat or Narzedzie.RysujOkrag
            or Narzedzie.RysujMultipunkt or Narzedzie.RysujEnklawe or Narzedzie.GranicaPrzesun or Narzedzie.PodzialObszaru
            or Narzedzie.PrzesunietyPrzezPunkt || _kontGml is not null;

    /// <summary>Łamane (części obiektów baz i figur) mające wierzchołki w promieniu <paramref name="r"/> od punktu.</summary>
    private IEnumerable<List<Wspolrzedna>> WierzcholkiWPoblizu(Wspolrzedna w, double r)
    {
        var q = new List<ObiektRys>();
        // Each tree is queried with a square of side 2r around the point, and all hits go into one
        // list.
        _drzewoPkt.Szukaj(w.X - r, w.X + r, w.Y - r, w.Y + r, q);
        _drzewoLin.Szukaj(w.X - r, w.X + r, w.Y - r, w.Y + r, q);
        _drzewoWiel.Szukaj(w.X - r, w.X + r, w.Y - r, w.Y + r, q);
        // Objects of hidden databases and hidden objects are skipped. Whole parts are yielded, so
        // callers still measure the distance to each vertex or edge.
        foreach (var o in q)
            if (!_ukryte.Contains(o.Baza) && !ObiektUkryty(o))
                foreach (var cz in o.Czesci) yield return cz;
        // Figures count only when their layer is active; the query is turned into a list before
        // anything is yielded.
        if (WarstwyCzynne)
            foreach (var (wr, f) in FiguryWProstokacie(w.X - r, w.X + r, w.Y - r, w.Y + r).ToList())
                if (WarstwaCzynna(wr))
                    foreach (var l in f.ListyPunktow()) yield return l;
    }

    // ------------------------------------------------------------------ wskazywanie

    /// <summary>Kandydaci wskazania w punkcie ekranu: figury, obiekty baz i obiekty zestawów — od najbliższych i najmniejszych.</summary>
    private List<Trafienie> Trafienia(Point p)
    {
        var w = Swiat(p);
        // Tolerance in ground units, taken from the pixel tolerance at the current scale.
        double tol = TolerancjaWskazaniaPx / Math.Max(_scale, 1e-9);
        var wynik = new List<(Trafienie T, int Priorytet, double Rozmiar)>();
        // Smallest ground distance to single-point parts, to segments and, for closed shapes, to
        // the closing segment. It becomes 0 inside a closed shape and is returned in pixels: at 2
        // px/m, 2.5 m gives 5 px, which is inside the 6 px tolerance.
        double OdlegloscPx(List<List<Wspolrzedna>> czesci, bool zamkniete)
        {
            double naj = double.MaxValue;
            foreach (var cz in czesci)
            {
                if (cz.Count == 1) naj = Math.Min(naj, Odl(cz[0], w));
                for (int i = 1; i < cz.Count; i++) naj = Math.Min(naj, Odl(RzutNaOdcinek(w, cz[i - 1], cz[i]), w));
                if (zamkniete && cz.Count > 2) naj = Math.Min(naj, Odl(RzutNaOdcinek(w, cz[^1], cz[0]), w));
            }
            // Inside is tested across all parts by parity, so a point in a hole is not inside and
            // keeps its edge distance.
            if (zamkniete && Wewnatrz(w, czesci)) naj = 0;
            return naj * _scale;
        }
        if (WarstwyCzynne)
            foreach (var (wr, f) in FiguryWProstokacie(w.X - tol, w.X + tol, w.Y - tol, w.Y + tol).ToList())
            {
                // Skips figures of inactive layers, hidden figures, and, when only the block is
                // shown, figures outside the block.
                if (!WarstwaCzynna(wr) || !wr.Widac(f) || _tylkoBlok && !_blok.Contains(f)) continue;
                double d = OdlegloscPx(f.ListyPunktow(), f.TypPowierzchniowy);
                if (d > TolerancjaWskazaniaPx) continue;
                // Priority: point figures 0, line figures 1, other figures 3. Area figures
                // therefore rank after base polygons (2) and before reference objects (4).
                wynik.Add((new Trafienie(d, Warstwa: wr, Figura: f), f.TypPunktowy ? 0 : f.TypLiniowy ? 1 : 3, Rozmiar(f.ListyPunktow())));
            }
        var q = new List<ObiektRys>();
        foreach (var (drzewo, prio) in new[] { (_drzewoPkt, 0), (_drzewoLin, 1), (_drzewoWiel, 2) })
        {
            q.Clear();
            drzewo.Szukaj(w.X - tol, w.X + tol, w.Y - tol, w.Y + tol, q);
            foreach (var r in q)
            {
                if (_ukryte.Contains(r.Baza) || ObiektUkryty(r)) continue;
                double d = OdlegloscPx(r.Czesci, prio == 2);
                if (d > TolerancjaWskazaniaPx) continue;
                // Base objects take the tree's priority, and the area of their bounding box is the
                // size tie-breaker.
                wynik.Add((new Trafienie(d, Rys: r), prio, (r.MaxN - r.MinN) * (r.MaxE - r.MinE)));
            }
        }
        foreach (var rz in _rysRef.Values)
        {
            if (!rz.Zestaw.Widoczny) continue;
            q.Clear();
            rz.Drzewo.Szukaj(w.X - tol, w.X + tol, w.Y - tol, w.Y + tol, q);
            foreach (var r in q)
            {
                // A reference object is treated as closed only when its GML geometry is of area
                // type.
                bool zamk = ParserGeometrii.Rodzaj(r.O.Element) == RodzajGeom.Powierzchniowy;
                double d = OdlegloscPx(r.Czesci, zamk);
                if (d > TolerancjaWskazaniaPx) continue;
                wynik.Add((new Trafienie(d, Rys: r, Zestaw: rz.Zestaw), 4, (r.MaxN - r.MinN) * (r.MaxE - r.MinE)));
            }
        }
        // Sorted by priority, then by distance with anything up to 1 px counted as 0, then by box
        // area. Two polygons of the same priority, one containing the point and one 0.8 px away,
        // tie on distance, and the smaller box comes first.
        return wynik.OrderBy(x => x.Priorytet).ThenBy(x => x.T.OdlegloscPx > 1 ? x.T.OdlegloscPx : 0).ThenBy(x => x.Rozmiar)
            .Select(x => x.T).ToList();

        // Area of the bounding box of all vertices, or 0 when there are none.
        static double Rozmiar(List<List<Wspolrzedna>> l)
        {
            var pkt = l.SelectMany(x => x).ToList();
            return pkt.Count == 0 ? 0 : (pkt.Max(p => p.X) - pkt.Min(p => p.X)) * (pkt.Max(p => p.Y) - pkt.Min(p => p.Y));
        }
    }

    /// <summary>Czy punkt leży wewnątrz pierścieni (reguła parzystości — enklawy są na zewnątrz).</summary>
    private static bool Wewnatrz(Wspolrzedna q, IEnumerable<List<Wspolrzedna>> pierscienie)
    {
        // Ray-crossing parity: each edge that spans q.X and crosses at a Y greater than q.Y flips
        // the result. A point inside an enclave flips twice and ends outside. The division is safe
        // because the two X values differ whenever the first condition holds.
        bool w = false;
        foreach (var p in pierscienie)
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
                if ((p[i].X > q.X) != (p[j].X > q.X)
                    && q.Y < (p[j].Y - p[i].Y) * (q.X - p[i].X) / (p[j].X - p[i].X) + p[i].Y)
                    w = !w;
        return w;
    }

    /// <summary>Kliknięcie w trybie wskazywania: obiekt pod kursorem (kolejne kliknięcie w to samo miejsce — następny kandydat), z Ctrl — blok.</summary>
    private void KlikWskazania(Point p, KeyModifiers mod)
    {
        // Counts as the same spot when a previous candidate list exists and the click is within 3
        // px of the last one.
        bool toSamoMiejsce = _cyklKandydaci is not null && Math.Abs(p.X - _ostatniKlik.X) <= 3 && Math.Abs(p.Y - _ostatniKlik.Y) <= 3;
        _ostatniKlik = p;
        // Candidates are recomputed on every click, so the cycle follows the current data.
        var kand = Trafienia(p);   // kandydaci z bieżących danych (po zmianie danych bez usuniętych i zamkniętych)
        Trafienie? t;
        if (toSamoMiejsce && kand.Count > 1)
        {
            // Finds the previous choice by figure reference, base GmlId or reference object. If it
            // is not found, i is −1 and (−1+1) gives the first candidate; with three candidates
            // and the previous one at index 2, (2+1)%3 wraps back to 0.
            int i = kand.FindIndex(k => k.Figura is not null && ReferenceEquals(k.Figura, _cyklFigura)
                || k.Rys is not null && k.Zestaw is null && k.Rys.GmlId == _cyklGmlId
                || k.Zestaw is not null && ReferenceEquals(k.Rys, _cyklRef));
            t = kand[(i + 1) % kand.Count];
        }
        else t = kand.FirstOrDefault();
        // The list and the identity of the choice are stored for the next cycle.
        _cyklKandydaci = kand;
        _cyklFigura = t?.Figura;
        _cyklGmlId = t?.Zestaw is null ? t?.Rys?.GmlId : null;
        _cyklRef = t?.Zestaw is not null ? t.Rys : null;
        if (t is null) return;
        // Ctrl toggles block membership of the chosen item instead of selecting it: a Remove that
        // returns false means the item was absent, so it is added.
        if (mod.HasFlag(KeyModifiers.Control))
        {
            if (t.Figura is { } bf) PrzelaczBlok(bf);
            else if (t.Zestaw is not null && t.Rys is { } rr) { if (!_blokRef.Remove(rr)) _blokRef.Add(rr); PelnyOdrys(); }
            else if (t.Rys is { } br) { if (!_blokGml.Remove(br.GmlId)) _blokGml.Add(br.GmlId); PelnyOdrys(); WidocznoscZmieniona?.Invoke(); }
            Status?.Invoke($"Obiektów w bloku: {LiczbaBloku}.");
            return;
        }
        Wskaz(t, p);
    }

    /// <summary>Wskazuje kandydata: figura, obiekt bazy albo obiekt zestawu referencyjnego staje się aktywny.</summary>
    private void Wskaz(Trafienie t, Point p)
    {
        // The click position is kept for the object menu (PozaOstatnia).
        _pozaOstatnia = p;
        var w = Swiat(p);
        // A figure becomes the selection: reference and base selections are cleared, and the
        // active vertex is the one nearest the click, or −1.
        if (t.Figura is { } f && t.Warstwa is { } wr)
        {
            OdznaczReferencyjny();
            _wybranyGmlId = null;
            _wybranaFig = f;
            _wybranaFigW = wr;
            _aktywnyPkt = NajblizszyWierzcholek(w);
            PelnyOdrys();
            WybranoFigure?.Invoke(wr, f);
            PunktZmieniony?.Invoke();
            return;
        }
        // A reference object becomes the selection with no active vertex.
        if (t.Zestaw is { } z && t.Rys is { } rr)
        {
            _wybranyGmlId = null;
            _wybranaFig = null; _wybranaFigW = null;
            _aktywnyPkt = -1;
            _wybranyRef = rr;
            _wybranyRefZestaw = z;
            PelnyOdrys();
            ReferencyjnyWybrany?.Invoke(z, rr.O, p);
            PunktZmieniony?.Invoke();
            return;
        }
        // A base object becomes the selection by GmlId and is also kept as the last pointed
        // object.
        if (t.Rys is { } r)
        {
            OdznaczReferencyjny();
            _wybranaFig = null; _wybranaFigW = null;
            _wybranyGmlId = r.GmlId;
            _aktywnyPkt = NajblizszyWierzcholek(w);
            _ostatniWskazany = r.O;
            PelnyOdrys();
            Wybrano?.Invoke(r.O, p);
            PunktZmieniony?.Invoke();
        }
    }

    /// <summary>Numer wierzchołka obiektu aktywnego w promieniu wskazania od punktu; −1, gdy żaden.</summary>
    private int NajblizszyWierzcholek(Wspolrzedna w)
    {
        var ww = WierzcholkiAktywnego();
        // The search radius is 1.5× the pick tolerance: at 2 px/m, 6 × 1.5 / 2 = 4.5 m. Because of
        // <=, a later vertex at an equal distance replaces an earlier one.
        double tol = TolerancjaWskazaniaPx * 1.5 / Math.Max(_scale, 1e-9);
        int naj = -1;
        double najD = tol * tol;
        for (int i = 0; i < ww.Count; i++)
        {
            double d = Odl2(ww[i].Punkt, w);
            if (d <= najD) { najD = d; naj = i; }
        }
        return naj;
    }

    /// <summary>
    /// Right click: shows the menu for a label, a figure, a base object or the map, first selecting
    /// the object under the cursor when needed.
    /// </summary>
    private void PrawyKlik(Point p)
    {
        _pozaOstatnia = p;
        // While a label is being moved, its menu comes first if a handler is attached.
        if (_etykObiekt is not null && ZadanoMenuEtykiety is { } menuEtykiety) { menuEtykiety(Swiat(p)); return; }
        var kand = Trafienia(p);
        // obiekt wybrany kliknięciami (także kolejnym kandydatem), jeśli leży pod kursorem — inaczej pierwszy kandydat
        var t = kand.FirstOrDefault(k => k.Figura is not null ? ReferenceEquals(k.Figura, _wybranaFig) : k is { Zestaw: null, Rys: { } kr } && kr.GmlId == _wybranyGmlId)
            ?? kand.FirstOrDefault();
        if (t?.Figura is { } f && t.Warstwa is { } w)
        {
            // Selects the figure only if it is not already selected, then opens the figure menu
            // for it.
            if (!ReferenceEquals(_wybranaFig, f)) Wskaz(t, p);
            ZadanoMenuFigura?.Invoke(w, f, p);
            return;
        }
        if (t is { Rys: { } r, Zestaw: null })
        {
            if (_wybranyGmlId != r.GmlId) Wskaz(t, p);
            ZadanoMenu?.Invoke(r.O, p);
            return;
        }
        // A reference object is selected, but the general map menu is shown.
        if (t is { Zestaw: not null }) Wskaz(t, p);
        ZadanoMenuMapy?.Invoke(p);
    }

    /// <summary>Prostokąt zaznaczony przeciągnięciem (ekran) — wg narzędzia.</summary>
    private void ProstokatGotowy(Rect r, KeyModifiers mod)
    {
        // The bottom-left screen corner is taken as the minimum N and E and the top-right as the
        // maximum.
        var a = Swiat(r.BottomLeft);
        var b = Swiat(r.TopRight);
        double minN = a.X, maxN = b.X, minE = a.Y, maxE = b.Y;
        switch (_narzedzie)
        {
            case Narzedzie.ZoomProstokat:
                // The current view is saved before it is fitted to the rectangle.
                ZapiszWidok();
                DopasujDoProstokata(minN, maxN, minE, maxE);
                WrocAlboZostan();
                break;
            case Narzedzie.ProstokatWydruku:
                ProstokatWydrukuGotowy?.Invoke(minN, maxN, minE, maxE);
                UstawNarzedzie(Narzedzie.Brak);
                break;
            case Narzedzie.ObwiedzProstakt or Narzedzie.ObwiedzOkrag or Narzedzie.ObwiedzElipsa:
                ZakresOpracowaniaGotowy?.Invoke(minN, maxN, minE, maxE);
                _zakresWydany = true;
                UstawNarzedzie(Narzedzie.Brak);
                break;
            case Narzedzie.WstawRaster:
                ZastosujProstokatRastra(r);
                break;
            default:
                // Other tools, such as Shift-rectangle picking and BlokProstokat, select into the
                // block; with Ctrl they take items out.
                int n = DodajDoBlokuWProstokacie(minN, maxN, minE, maxE, mod.HasFlag(KeyModifiers.Control));
                ProstokatBlokuGotowy?.Invoke(minN, maxN, minE, maxE);
                Status?.Invoke($"Do bloku dodano {n} — obiektów w bloku: {LiczbaBloku}.");
                // BlokProstokat works once and then returns to Brak; a Shift rectangle leaves the
                // tool unchanged.
                if (_narzedzie == Narzedzie.BlokProstokat) UstawNarzedzie(Narzedzie.Brak);
                break;
        }
    }

    /// <summary>Obiekty baz i figury leżące całkiem w prostokącie trafiają do bloku (z Ctrl — wychodzą z niego).</summary>
    private int DodajDoBlokuWProstokacie(double minN, double maxN, double minE, double maxE, bool wyjmij)
    {
        int n = 0;
        var q = new List<ObiektRys>();
        // The trees return objects whose boxes merely intersect; the check below keeps only fully
        // contained ones.
        _drzewoPkt.Szukaj(minN, maxN, minE, maxE, q);
        _drzewoLin.Szukaj(minN, maxN, minE, maxE, q);
        _drzewoWiel.Szukaj(minN, maxN, minE, maxE, q);
        foreach (var r in q)
        {
            if (_ukryte.Contains(r.Baza) || ObiektUkryty(r)) continue;
            if (r.MinN < minN || r.MaxN > maxN || r.MinE < minE || r.MaxE > maxE) continue;
            // Set Add and Remove report whether membership changed, so n counts only items that
            // actually moved in or out of the block.
            if (wyjmij ? _blokGml.Remove(r.GmlId) : _blokGml.Add(r.GmlId)) n++;
        }
        if (WarstwyCzynne)
            foreach (var (w, f) in FiguryWProstokacie(minN, maxN, minE, maxE).ToList())
            {
                if (!WarstwaCzynna(w)) continue;
                // A figure qualifies only when every one of its vertices lies inside the
                // rectangle.
                if (!f.ListyPunktow().SelectMany(l => l).All(p => p.X >= minN && p.X <= maxN && p.Y >= minE && p.Y <= maxE)) continue;
                if (wyjmij ? _blok.Remove(f) : _blok.Add(f)) n++;
            }
        PelnyOdrys();
        WidocznoscZmieniona?.Invoke();
        return n;
    }

    /// <summary>Po narzędziu widoku: powrót z wycieczki albo dalej to samo narzędzie.</summary>
    private void WrocAlboZostan()
    {
        // When no excursion was returned from, the tool stays and only the overlay is repainted.
        if (!WrocZWycieczki()) PrzemalujNakladke();
    }

    private bool DwuklikNarzedzia()
    {
        // A double click finishes the drawing when a drawing tool has at least two vertices and no
        // excursion is active; the directional polyline is always finished.
        if (NarzedzieRysujace(NarzedzieSzkicu) && _wycieczka is null && _rysWierz.Count >= 2 || _narzedzie == Narzedzie.RysujPolilinieKierunkowa)
        {
            ZakonczFigure();
            return true;
        }
        return false;
    }

    // ------------------------------------------------------------------ kliknięcia narzędzi

    /// <summary>Kliknięcie (bez przeciągnięcia) w punkcie ekranu wg bieżącego narzędzia.</summary>
    private void KlikNarzedzia(Point p, KeyModifiers mod)
    {
        // Uses the snapped cursor rather than p, so clicks land on snapped vertices; h is that
        // vertex's height.
        var w = Swiat(_kursorEkran);
        double? h = _hWskazanego;
        switch (_narzedzie)
        {
            case Narzedzie.Brak or Narzedzie.Pomiar:
                KlikWskazania(p, mod);
                return;
            case Narzedzie.PomiarWsp or Narzedzie.PomiarOdl or Narzedzie.PomiarPrzyrosty or Narzedzie.PomiarKat
                or Narzedzie.KierunekPodzialu or Narzedzie.PodzialOdcinka or Narzedzie.BazaDomiaru:
                _pktPomiar.Add((w, h ?? w.H));
                if (_pktPomiar.Count >= PotrzebaPkt(_narzedzie)) ZakonczPomiar();
                PrzemalujNakladke();
                return;
            case Narzedzie.PomiarBiegunowy:
                KlikBiegunowy(w, h);
                return;
            case Narzedzie.Domiary:
                KlikDomiaru(w);
                return;
            case Narzedzie.PanWektor:
                // The first click stores the start of the vector, and the second shifts the map by
                // the vector between the two clicks.
                if (_zoomP1 is not { } z1) { _zoomP1 = p; return; }
                _zoomP1 = null;
                PrzesunOPiksele(p.X - z1.X, p.Y - z1.Y);
                WrocAlboZostan();
                return;
            case Narzedzie.CentrujPunkt:
                // Shifts the map so the clicked point moves to the centre of the control.
                PrzesunOPiksele(Bounds.Width / 2 - p.X, Bounds.Height / 2 - p.Y);
                WrocAlboZostan();
                return;
            case Narzedzie.ZoomProstokat:
                // A plain click with the rectangle zoom tool zooms in ×2 around the point.
                ZoomWokol(p, 2);
                WrocAlboZostan();
                return;
            case Narzedzie.ArkuszWydruku:
                ArkuszWydrukuGotowy?.Invoke(w, _arkObrot);
                return;
            case Narzedzie.BlokProstokat or Narzedzie.ObwiedzProstakt or Narzedzie.ObwiedzOkrag or Narzedzie.ObwiedzElipsa
                or Narzedzie.WstawRaster:
                return;   // drugi narożnik — przy zwolnieniu
            case Narzedzie.PrzesunAktywnyPunkt:
                PrzesunAktywnyPunktDo(w);
                return;
            case Narzedzie.WstawPunktWObiekt:
                // A 2D active base object keeps its new point without H. Otherwise a missing H is
                // filled from the snapped height or from WysokoscW.
                WstawPunktZaAktywnym(_wybranaFig is null && AktywnyObiekt is { } oi && !Trojwymiarowy(oi) ? w with { H = null }   // obiekt 2D zostaje 2D
                    : (h ?? WysokoscW(w)) is double hw && w.H is null ? w with { H = hw } : w);   // jak przy K
                return;
            case Narzedzie.PrzesunEtykiete:
                _etykPunkt = Swiat(p);
                ZapiszEtykiete();
                return;
            case Narzedzie.ObrocZnak:
                ZakonczObrotZnaku(true);
                return;
            case Narzedzie.PrzesunOpisFigury:
                UstawOpisFiguryW(Swiat(p));
                return;
            case Narzedzie.PrzesunFigure:
                KlikPrzesunieciaFigur(w);
                return;
            case Narzedzie.PrzesunietyPrzezPunkt:
                UtworzPrzesunietyPrzez(w);
                return;
            case Narzedzie.PodzialObszaru:
                PodzielObszarDo(w);
                return;
            case Narzedzie.KontynuacjaGml:
                // Same height rule for continuation: a 2D object gets no H, otherwise a missing H
                // comes from the snapped point or from WysokoscW.
                _kontNowe.Add(_kontGml is { } ok && !Trojwymiarowy(ok) ? w with { H = null }
                    : (h ?? WysokoscW(w)) is double hk && w.H is null ? w with { H = hk } : w);   // rysunek nie ma wysokości: ta z GML wskazanego punktu
                PrzemalujNakladke();
                return;
            case Narzedzie.EdycjaGranicy or Narzedzie.GranicaWstaw:
                WstawPunktGranicy(w);
                return;
            case Narzedzie.RysujPolilinieKierunkowa:
                _kierWierz.Add(w);
                PrzemalujNakladke();
                return;
        }
        // Drawing tools get the snapped height when the clicked point has none of its own.
        if (_narzedzie is Narzedzie.RysujTzwPunkt or Narzedzie.RysujLinia or Narzedzie.RysujPoligon or Narzedzie.RysujLamana
            or Narzedzie.Plyta or Narzedzie.RysujMultipunkt or Narzedzie.RysujProstokat or Narzedzie.RysujOkrag
            or Narzedzie.RysujEnklawe or Narzedzie.Figura or Narzedzie.Liniowy or Narzedzie.Otwor or Narzedzie.OtworLiniowy)
            KlikRysowania(h is double hh && w.H is null ? w with { H = hh } : w);
    }

    /// <summary>Punkt pomiaru biegunowego: stanowisko, potem mierzony punkt — kierunek, odległość i wysokość.</summary>
    private void KlikBiegunowy(Wspolrzedna w, double? h)
    {
        // A click starts a new measurement, with the station set and the target cleared, when
        // there is no station yet or the previous measurement is complete; a third click therefore
        // starts over.
        if (_biegP1 is null || _biegP2 is not null)
        {
            _biegP1 = w; _biegP2 = null; _biegP2H = null;
            PrzemalujNakladke();
            return;
        }
        _biegP2 = w;
        _biegP2H = h ?? w.H;
        var s = _biegP1.Value;
        // Distance and azimuth run from the station to the clicked point, the azimuth clockwise
        // from north.
        double d = Odl(s, w), az = Azymut(s, w);
        // Formatted with the invariant culture; the height part appears only when the target has
        // one.
        var opis = $"Biegunowo: azymut {FormatKat(az)}, odległość {d.ToString("0.000", CultureInfo.InvariantCulture)} m" +
                   (_biegP2H is double hp ? $", H {hp.ToString("0.00", CultureInfo.InvariantCulture)}" : "");
        Status?.Invoke(opis);
        BiegunowyGotowy?.Invoke(opis, d, _biegP2H);
        PrzemalujNakladke();
    }

    /// <summary>Domiary prostokątne: dwa punkty linii pomiarowej, potem kolejne mierzone punkty (odcięta, rzędna).</summary>
    private void KlikDomiaru(Wspolrzedna w)
    {
        // The first two clicks define the measuring line. Later clicks measure against it, and the
        // line stays for further points.
        if (_domiarP1 is null) { _domiarP1 = w; PrzemalujNakladke(); return; }
        if (_domiarP2 is null) { _domiarP2 = w; PrzemalujNakladke(); return; }
        var (a, b) = (_domiarP1.Value, _domiarP2.Value);
        double dl = Odl(a, b);
        // When the two points coincide, the second one is dropped so it can be picked again.
        if (dl < 1e-9) { _domiarP2 = null; return; }
        double ux = (b.X - a.X) / dl, uy = (b.Y - a.Y) / dl;
        // The chainage is the projection on the unit line vector and the offset is the
        // perpendicular part. With A=(0,0), B=(10,0) and w=(4,3): chainage 4, offset 3, meaning 3
        // m east when facing north, which is the right side.
        double biezaca = (w.X - a.X) * ux + (w.Y - a.Y) * uy;
        double domiar = -(w.X - a.X) * uy + (w.Y - a.Y) * ux;   // dodatni — po prawej stronie linii
        _domiarOffset = domiar;
        Status?.Invoke(string.Create(CultureInfo.InvariantCulture,
            $"Domiar: bieżąca {biezaca:0.000} m, domiar {domiar:0.000} m (linia {dl:0.000} m)."));
        DomiarGotowy?.Invoke(biezaca, domiar, dl);
    }

    /// <summary>Azymut odcinka [rad, 0–2π] od osi X (północ) w prawo.</summary>
    private static double Azymut(Wspolrzedna a, Wspolrzedna b)
    {
        // X is north and Y is east, so Atan2(dY, dX) turns clockwise from north. For b east of a
        // it gives π/2; for b due south, −π/2 becomes 3π/2.
        double az = Math.Atan2(b.Y - a.Y, b.X - a.X);
        return az < 0 ? az + 2 * Math.PI : az;
    }

    /// <summary>Komplet punktów pomiaru: wynik, zdarzenia narzędzi konstrukcyjnych i nowy pomiar.</summary>
    private void ZakonczPomiar()
    {
        // The points are copied and the list cleared before dispatch, so the next click starts a
        // new measurement.
        var pkt = _pktPomiar.Select(x => x.Punkt).ToList();
        var wys = _pktPomiar.Select(x => x.h).ToList();
        _pktPomiar.Clear();
        switch (_narzedzie)
        {
            // Construction tools pass their two points to their own events and produce no
            // measurement result.
            case Narzedzie.KierunekPodzialu:
                KierunekPodzialuGotowy?.Invoke(pkt[0], pkt[1]);
                if (!WrocZWycieczki()) PrzemalujNakladke();
                return;
            case Narzedzie.PodzialOdcinka:
                OdcinekDoPodzialu?.Invoke(pkt[0], pkt[1]);
                return;
            case Narzedzie.BazaDomiaru:
                _bazaDomiaru = (pkt[0], pkt[1]);
                PunktyBazyWskazane?.Invoke(_celBazy, pkt);
                return;
        }
        // The length is summed along the polyline through all points in order.
        double dl = 0;
        for (int i = 1; i < pkt.Count; i++) dl += Odl(pkt[i - 1], pkt[i]);
        var ci = CultureInfo.InvariantCulture;
        var p0 = pkt[0];
        var pn = pkt[^1];
        // ΔH is given only when there is more than one point and both the first and last points
        // have heights.
        double? dh = wys[0] is double h0 && wys[^1] is double hn && pkt.Count > 1 ? hn - h0 : null;
        double? kat = null;
        if (_narzedzie == Narzedzie.PomiarKat)
        {
            // The angle at the middle point runs from the ray to the first point to the ray to the
            // third point, clockwise and normalised into [0, 2π); first at north and third at east
            // give π/2. It reads pkt[2], so three points are needed.
            double k = Azymut(pkt[1], pkt[2]) - Azymut(pkt[1], pkt[0]);
            kat = k < 0 ? k + 2 * Math.PI : k;
        }
        string opis = _narzedzie switch
        {
            Narzedzie.PomiarWsp => string.Create(ci, $"X = {p0.X:0.000}  Y = {p0.Y:0.000}") +
                (wys[0] is double hw ? string.Create(ci, $"  H = {hw:0.00}") : ""),
            Narzedzie.PomiarOdl => string.Create(ci, $"Odległość: {dl:0.000} m") + (dh is double d1 ? string.Create(ci, $", ΔH {d1:0.00} m") : ""),
            Narzedzie.PomiarPrzyrosty => string.Create(ci, $"ΔX = {pn.X - p0.X:0.000}  ΔY = {pn.Y - p0.Y:0.000}  d = {dl:0.000} m") +
                (dh is double d2 ? string.Create(ci, $"  ΔH = {d2:0.00}") : ""),
            Narzedzie.PomiarKat => $"Kąt: {FormatKat(kat!.Value)}",
            _ => "",
        };
        // Distance, increments and azimuth stay null for a single-point measurement.
        var wynik = new WynikPomiaru
        {
            Narzedzie = _narzedzie, Punkty = pkt, Wysokosci = wys, Opis = opis,
            Odleglosc = pkt.Count > 1 ? dl : null,
            DX = pkt.Count > 1 ? pn.X - p0.X : null, DY = pkt.Count > 1 ? pn.Y - p0.Y : null, DH = dh,
            Kat = kat, Azymut = pkt.Count > 1 ? Azymut(p0, pkt[1]) : null,
        };
        Status?.Invoke(opis);
        PomiarGotowy?.Invoke(wynik);
        PrzemalujNakladke();
    }
}
