/*
 * Renders the whole map into the buffer in a fixed back-to-front order: WMS backdrop, reference
 * sets, base objects (polygon outlines and fills, surface symbolisation, lines, point signs,
 * labels), deleted objects, vertex marks, grid, work range, the user's own layers and finally the
 * highlights. Objects are first fetched from three spatial trees into reusable query lists,
 * thinned and sorted by the layer catalogue index, and every later pass walks those same lists.
 * Pens and brushes are cached in dictionaries keyed by colour and width, or rebuilt only when a
 * colour or the style generation changes. Label placement shares one cell grid (_siatkaOpisow)
 * that is cleared before reference labels and again before base labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Główny odrys mapy do bufora: podkład WMS, zestawy referencyjne, obiekty baz wg katalogu mapy
/// (kreski, znaki umowne, symbolizacja powierzchni, opisy), warstwy robocze, blok, obiekt aktywny i wyróżnienia.
/// </summary>
public sealed partial class MapView : Panel
{
    /// <summary>
    /// Backdrop opacity, clamped to 0..1 when the tiles are drawn.
    /// </summary>
    double _kryciePodkladu = 1;
    bool _wyroznijNowe, _wyroznijZmienione;
    /// <summary>
    /// Drawing styles whose lines are drawn by their own passes; the plain outline and line passes
    /// skip objects with these styles unless they carry a highlight colour.
    /// </summary>
    static readonly HashSet<string> SposobyZWlasnaLinia = new(StringComparer.Ordinal)
        { "liniaPodwojna", "wstega", "drabinka", "kwadraty", "kwadratyWierzcholki", "furtka", "brama", "wyciag", "kropki", "kolka" };

    /// <summary>Rysuje całą mapę we współrzędnych ekranu (bufor nakłada przekształcenie kotwicy).</summary>
    private void RenderWewnetrzny(DrawingContext ctx)
    {
        _zegarFazy = null;
        Faza("start");
        _stat.Clear();
        // The background rectangle reaches far beyond the bounds so it still covers the view after
        // the buffer's anchor transform shifts it.
        ctx.DrawRectangle(TloBrush, null, new Rect(-1e5, -1e5, 2e5 + Bounds.Width, 2e5 + Bounds.Height));
        var (minN, maxN, minE, maxE) = WidocznyProstokat(Bounds);
        RysujKafleWms(ctx);
        Faza("WMS");
        _qWiel.Clear(); _qLin.Clear(); _qPkt.Clear();
        _drzewoWiel.Szukaj(minN, maxN, minE, maxE, _qWiel);
        _drzewoLin.Szukaj(minN, maxN, minE, maxE, _qLin);
        _drzewoPkt.Szukaj(minN, maxN, minE, maxE, _qPkt);
        // Drops features too small to matter at this zoom; points are never thinned.
        OdsiejDrobne(_qWiel, 0.6);
        OdsiejDrobne(_qLin, 0.6);
        foreach (var q in new[] { _qWiel, _qLin, _qPkt })
        {
            // OrderBy is stable, so objects of the same layer keep their tree order, and lower
            // catalogue indices are drawn first and end up underneath.
            var posort = q.OrderBy(r => _katWarstw.Indeks(r.O.NazwaKlasy)).ToList();
            q.Clear(); q.AddRange(posort);
        }
        Faza("zapytanie");
        RysujReferencyjne(ctx, minN, maxN, minE, maxE);
        Faza("referencyjne");
        RysujWielokaty(ctx);
        RysujWypelnienia(ctx);
        RysujKropkowanie(ctx);
        RysujObrysy(ctx);
        RysujSchody(ctx);
        RysujSkarpy(ctx);
        RysujScianyOporowe(ctx);
        Faza("powierzchnie");
        RysujLinieBaz(ctx);
        RysujLiniePodwojne(ctx);
        RysujKropkiLinii(ctx);
        Faza("linie");
        RysujPunktyBaz(ctx);
        Faza("punkty");
        RysujOpisyBaz(ctx, minN, maxN, minE, maxE);
        Faza("opisy");
        RysujUsuniete(ctx);
        RysujMarkowanie(ctx);
        RysujSiatke(ctx);
        RysujZakresOpracowania(ctx);
        RysujDaneWlasne(ctx);
        Faza("dane własne");
        RysujWyroznienia(ctx);
        Faza("wyróżnienia");
        if (_statystyka) WypiszStatystyke();
    }

    // ------------------------------------------------------------------ podkład

    private void RysujKafleWms(DrawingContext ctx)
    {
        if (_kafleWms.Count == 0) return;
        // Tile corners (MaxN, MinE) and (MinN, MaxE) map to the screen's upper left and lower
        // right, because north points up and east points right.
        using var krycie = ctx.PushOpacity(Math.Clamp(_kryciePodkladu, 0, 1));
        foreach (var k in _kafleWms)
        {
            var lg = Ekran(new Wspolrzedna(k.MaxN, k.MinE));
            var pd = Ekran(new Wspolrzedna(k.MinN, k.MaxE));
            ctx.DrawImage(k.Obraz, new Rect(lg, pd));
        }
    }

    // ------------------------------------------------------------------ obiekty baz

    /// <summary>Prezentacja obiektu wg katalogu (null — klasy nie ma w katalogu).</summary>
    private PrezentacjaMapy? Prezentacja(ObiektRys r) => r.Mapa(_katalogMapy)?.Dla(true);

    /// <summary>Pióro kreski obiektu bazy: kolor wyróżnienia albo katalogu, grubość z katalogu w skali redakcyjnej.</summary>
    private IPen PioroObiektu(ObiektRys r, PrezentacjaMapy? pr)
    {
        // Precedence: highlight colour, then catalogue colour, then opaque black.
        uint kolor = KolorWyroznienia(r) ?? pr?.KolorArgb(0xFF000000) ?? 0xFF000000;
        double gr = StandardMapy.GruboscPx(pr?.GruboscMm ?? 0.18, _skalaRedakcyjna);
        // Highlighted objects get at least 2 px so they stand out at small scales.
        if (KolorWyroznienia(r) is not null) gr = Math.Max(gr, 2);
        // Width is rounded to three decimals in the key, so nearly equal widths share one pen; the
        // B prefix keeps these pens apart from the L pens in the same dictionary.
        var klucz = $"B|{kolor:X8}|{gr:0.###}";
        if (!_pioraFigur.TryGetValue(klucz, out var pen))
            _pioraFigur[klucz] = pen = new Pen(Pedzel(kolor), gr, lineJoin: PenLineJoin.Round, lineCap: PenLineCap.Round);
        // The red building pen is cached per base pen, so it keeps that pen's width; highlighted
        // buildings keep their highlight colour.
        if (Ustawienia.BudynkiCzerwoneNaEkranie && r.O.NazwaKlasy == "EGB_Budynek" && KolorWyroznienia(r) is null)
        {
            if (!_pioraBudynkow.TryGetValue(pen, out var czerwone))
                _pioraBudynkow[pen] = czerwone = new Pen(Brushes.Red, gr, lineJoin: PenLineJoin.Round);
            return czerwone;
        }
        return pen;
    }

    private void RysujWielokaty(DrawingContext ctx)
    {
        foreach (var r in _qWiel)
        {
            if (_ukryte.Contains(r.Baza) || ObiektUkryty(r)) continue;
            var pr = Prezentacja(r);
            // Objects with their own line style are left to their dedicated pass; a highlighted
            // one is still outlined here so the highlight shows.
            if (pr?.SposobRysowania is { } sp && SposobyZWlasnaLinia.Contains(sp) && KolorWyroznienia(r) is null) continue;
            var pen = PioroObiektu(r, pr);
            foreach (var cz in r.Czesci) ctx.DrawGeometry(null, pen, GeoZ(cz, true));
            Zlicz(r, "obrys " + r.O.NazwaKlasy);
        }
    }

    private void RysujLinieBaz(DrawingContext ctx)
    {
        foreach (var r in _qLin)
        {
            if (_ukryte.Contains(r.Baza) || ObiektUkryty(r)) continue;
            var pr = Prezentacja(r);
            if (pr?.SposobRysowania is { } sp && SposobyZWlasnaLinia.Contains(sp) && KolorWyroznienia(r) is null) continue;
            var pen = PioroObiektu(r, pr);
            foreach (var cz in r.Czesci) ctx.DrawGeometry(null, pen, GeoZ(cz, false));
            Zlicz(r, "linia " + r.O.NazwaKlasy);
        }
    }

    /// <summary>Punkty baz: znak umowny z katalogu znaków (obrócony wg prezentacji), a bez znaku — kółko w kolorze katalogu.</summary>
    private void RysujPunktyBaz(DrawingContext ctx)
    {
        // The occupied-cell set is rebuilt on each render, so culling depends only on the current
        // view.
        _zajeteZnaki.Clear();
        foreach (var r in _qPkt)
        {
            if (_ukryte.Contains(r.Baza) || ObiektUkryty(r)) continue;
            var pr = Prezentacja(r);
            uint kolor = KolorWyroznienia(r) ?? pr?.KolorArgb(0xFF000000) ?? 0xFF000000;
            var znak = ZnakObiektu(r);
            double rozMm = pr?.RozmiarMm ?? _rozmiarZnakuMm;
            // Sign size in paper mm is turned into metres at the editorial scale and then into
            // pixels at the current zoom.
            double px = StandardMapy.WymiarMm(rozMm, _skalaRedakcyjna) * StandardMapy.MmNaMetry(_skalaRedakcyjna) * _scale;
            foreach (var cz in r.Czesci)
                foreach (var w in cz)
                {
                    var p = Ekran(w);
                    if (OdsiewZnakow)
                    {
                        long kl = KluczKomorkiEkranu(p, KomorkaZnakuPx);
                        // Only the first sign in each screen cell is drawn; the selected object is
                        // always drawn even when its cell is taken.
                        if (!_zajeteZnaki.Add(kl) && r.GmlId != _wybranyGmlId) continue;
                    }
                    if (znak is not null && px >= 4)
                    {
                        // A rotation stored for this object is used when present, otherwise the
                        // sign is upright.
                        double kat = _znakPG.TryGetValue(r.GmlId, out var red) ? red.a : 0;
                        RysujZnak(ctx, znak, p, px / Math.Max(znak.CellW, znak.CellH), kat,
                            rozMm / Math.Max(1d, Math.Max(znak.CellW, znak.CellH)), Pedzel(kolor));
                    }
                    else
                    {
                        // Below 4 px a sign would be unreadable, so a dot is drawn instead, with
                        // radius half the sign size capped at 4 px and at least MinKropkaPx.
                        double rp = Math.Max(MinKropkaPx, Math.Min(px / 2, 4));
                        ctx.DrawEllipse(Pedzel(kolor), null, p, rp, rp);
                    }
                }
            Zlicz(r, "punkt " + r.O.NazwaKlasy);
        }
    }

    /// <summary>Znak umowny obiektu punktowego wg katalogu znaków; null, gdy klasa nie ma znaku.</summary>
    private ZnakUmowny? ZnakObiektu(ObiektRys r)
    {
        var kod = _katZnakow.ZnakDla(r.Baza, r.O.NazwaKlasy, f => f.Pasuje(n => r.O.Atrybut(n)));
        return kod is null ? null : _biblioZnaki.Znak(kod);
    }

    /// <summary>
    /// Znak umowny o środku <paramref name="p"/>: <paramref name="pxNaKomorke"/> pikseli na komórkę siatki znaku,
    /// obrót <paramref name="kat"/> [rad] od osi E ku N, grubość kresek z mm papieru przez <paramref name="mmNaKomorke"/>.
    /// </summary>
    private static void RysujZnak(DrawingContext ctx, ZnakUmowny znak, Point p, double pxNaKomorke, double kat,
        double mmNaKomorke, IBrush? pedzel = null)
    {
        // Signs marked with an error, empty signs and non-positive or NaN scales draw nothing.
        if (znak.Blad is not null || znak.Elementy.Count == 0 || !(pxNaKomorke > 0)) return;
        pedzel ??= Brushes.Black;
        // Row-vector order: move the cell centre to the origin, scale cells to pixels, rotate by
        // -kat so a positive angle turns from east toward north on a Y-down screen, then move to
        // p.
        var m = Matrix.CreateTranslation(-znak.CellW / 2, -znak.CellH / 2) * Matrix.CreateScale(pxNaKomorke, pxNaKomorke)
                * Matrix.CreateRotation(-kat) * Matrix.CreateTranslation(p.X, p.Y);
        using var t = ctx.PushTransform(m);
        foreach (var e in znak.Elementy)
        {
            // Line width in cell units is paper mm over mm per cell, but never thinner than 0.8
            // screen px after scaling; e.g. 0.2 mm at 0.1 mm per cell gives 2 cells.
            double gr = Math.Max(e.GruboscMm / Math.Max(mmNaKomorke, 1e-9), 0.8 / pxNaKomorke);
            var pen = new Pen(pedzel, gr, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
            if (e.Rodzaj == RodzajElementuZnaku.Kolo)
            {
                // A circle element stores its centre in the first two numbers of Punkty.
                var s = new Point(e.Punkty[0], e.Punkty[1]);
                ctx.DrawEllipse(e.Wypelniony ? pedzel : null, e.Wypelniony ? null : pen, s, e.Promien, e.Promien);
                continue;
            }
            var geo = new StreamGeometry();
            using (var g = geo.Open())
            {
                g.BeginFigure(new Point(e.Punkty[0], e.Punkty[1]), e.Wypelniony);
                // Punkty holds flat x,y pairs; the loop reads each later pair and ignores a
                // trailing unpaired number.
                for (int i = 2; i + 1 < e.Punkty.Length; i += 2) g.LineTo(new Point(e.Punkty[i], e.Punkty[i + 1]));
                g.EndFigure(e.Rodzaj == RodzajElementuZnaku.Wielokat);
            }
            bool wyp = e.Wypelniony && e.Rodzaj == RodzajElementuZnaku.Wielokat;
            ctx.DrawGeometry(wyp ? pedzel : null, wyp ? null : pen, geo);
        }
    }

    /// <summary>Opisy baz z katalogu mapy: wysokość pisma w skali redakcyjnej, bez nakładania się na siebie.</summary>
    private void RysujOpisyBaz(DrawingContext ctx, double minN, double maxN, double minE, double maxE)
    {
        _ukladyOpisow.Clear();
        _siatkaOpisow.Clear();
        // Labels are skipped while the user is panning or zooming and when no work area is loaded.
        if (_interakcja || _obszar is null) return;
        // Iterates over a snapshot copy of the loaded bases.
        foreach (var b in _obszar.WczytaneBazy.ToList())
        {
            if (_ukryte.Contains(b) || !Etykiety(b)) continue;
            foreach (var op in OpisyBazy(b))
            {
                if (op.Punkt.X < minN || op.Punkt.X > maxN || op.Punkt.Y < minE || op.Punkt.Y > maxE) continue;
                ObiektRys? r = op.GmlIdObiektu is { } id ? _rysCache.GetValueOrDefault(b + "|" + id) : null;
                if (r is not null && ObiektUkryty(r)) continue;
                // Hidden labels are drawn in a fixed grey only when showing hidden labels is
                // switched on.
                bool ukryta = op.GmlIdObiektu is { } gid && _ukryteEtykietyGid.Contains(gid);
                if (ukryta && !_pokazUkryteEtykiety) continue;
                uint kolor = ukryta ? 0xFF9E9E9E : r is null ? 0xFF000000 : KolorWyroznienia(r) ?? Prezentacja(r)?.KolorArgb(0xFF000000) ?? 0xFF000000;
                // Labels whose object has an entry in _prezentacje are placed without the
                // collision test.
                RysujOpis(ctx, op, b, kolor, _ukladyOpisow, zPrezentacji: op.GmlIdObiektu is { } g2 && _prezentacje.ContainsKey(g2));
            }
        }
    }

    /// <summary>Układa i rysuje jeden opis; opis z położeniem domyślnym ustępuje opisom już ułożonym.</summary>
    private bool RysujOpis(DrawingContext ctx, OpisMapy op, Baza? b, uint kolor, List<UkladOpisu> uklady, bool zPrezentacji)
    {
        double hM = StandardMapy.WymiarMm(op.WysokoscMm, _skalaRedakcyjna) * StandardMapy.MmNaMetry(_skalaRedakcyjna);
        double hPx = hM * _scale;
        // Text smaller than the readability threshold is not drawn and does not claim space.
        if (hPx < ProgCzytelnosciOpisuPx) return false;
        var ft = new FormattedText(op.Tekst, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default,
            StandardMapy.StopienPisma(hPx), Pedzel(kolor));
        var blok = new BlokTekstu(op.Punkt, ft.Width / _scale, ft.Height / _scale, op.KatRad);
        int kn = Komorka(op.Punkt.X), ke = Komorka(op.Punkt.Y);
        // The search radius in cells covers the block's larger side; e.g. a 25 m block on 10 m
        // cells gives 3, so 7×7 cells around the anchor are checked.
        int zasieg = Math.Max(1, (int)Math.Ceiling(Math.Max(blok.SzerM, blok.WysM) / KomorkaOpisowM));
        if (!zPrezentacji)
            for (int i = kn - zasieg; i <= kn + zasieg; i++)
                for (int j = ke - zasieg; j <= ke + zasieg; j++)
                    if (_siatkaOpisow.TryGetValue(KluczKomorki(i, j), out var lista)
                        && lista.Any(k => k < uklady.Count && uklady[k].Blok.Koliduje(blok)))
                        return false;
        int nr = uklady.Count;
        uklady.Add(new UkladOpisu { Opis = op, Blok = blok, Baza = b, Kolor = kolor, WysokoscM = hM });
        var klucz = KluczKomorki(kn, ke);
        // A placed label is registered only in the cell of its anchor point; the radius search
        // above makes up for that.
        if (!_siatkaOpisow.TryGetValue(klucz, out var wKomorce)) _siatkaOpisow[klucz] = wKomorce = [];
        wKomorce.Add(nr);
        var p = Ekran(op.Punkt);
        // Rotates around the anchor so the text is centred on the label point.
        using var t = ctx.PushTransform(Matrix.CreateRotation(-op.KatRad) * Matrix.CreateTranslation(p.X, p.Y));
        ctx.DrawText(ft, new Point(-ft.Width / 2, -ft.Height / 2));
        return true;
    }

    /// <summary>Obiekty usunięte w tej pracy — w koszu, kolorem usuniętych, gdy kosz jest widoczny.</summary>
    private void RysujUsuniete(DrawingContext ctx)
    {
        // Deleted objects appear only with the trash visible and the content filter set to
        // everything.
        if (!_koszWidoczny || _rysUsuniete.Count == 0 || _filtr != FiltrTresci.Wszystko) return;
        var pen = new Pen(Pedzel(KolorUsunietych), 1.5, new DashStyle([5, 3], 0));
        foreach (var r in _rysUsuniete)
        {
            if (_ukryte.Contains(r.Baza)) continue;
            // Parts are closed as rings only for objects that belong in the polygon list.
            bool zamk = ReferenceEquals(DoListy(r), _rysWiel);
            foreach (var cz in r.Czesci)
                if (cz.Count == 1) ctx.DrawEllipse(null, pen, Ekran(cz[0]), 3, 3);
                else ctx.DrawGeometry(null, pen, GeoZ(cz, zamk));
        }
    }

    /// <summary>Markowanie punktów: kółka w wierzchołkach widocznych obiektów (z wysokością — wyróżnione).</summary>
    private void RysujMarkowanie(DrawingContext ctx)
    {
        if (!_markeryPunktow && !_pokazZalamania) return;
        // The marker pen is rebuilt only when the height-point colour setting changes.
        if (_pioroMarkowania is null || _kolorMarkowania != Ustawienia.KolorPunktuZWysokoscia)
        {
            _kolorMarkowania = Ustawienia.KolorPunktuZWysokoscia;
            _pioroMarkowania = new Pen(Pedzel(_kolorMarkowania), 1.2);
        }
        _pioroZalaman ??= new Pen(Brushes.Black, 1);
        int n = 0;
        foreach (var r in _qWiel.Concat(_qLin).Concat(_qPkt))
        {
            if (_ukryte.Contains(r.Baza) || ObiektUkryty(r)) continue;
            foreach (var cz in r.Czesci)
                foreach (var w in cz)
                {
                    // The cap counts vertices across all objects and ends the whole pass once
                    // reached, so very dense views stop marking part way.
                    if (++n > MaxMarkowanychPunktow) return;
                    var p = Ekran(w);
                    bool zH = w.H is not null && Ustawienia.WyrozniajPunktyZWysokoscia;
                    // Vertex markers are 3 px circles, highlighted when the point has a height; in
                    // bend-only mode they are small squares.
                    if (_markeryPunktow) ctx.DrawEllipse(null, zH ? _pioroMarkowania : _pioroZalaman, p, 3, 3);
                    else ctx.DrawRectangle(null, _pioroZalaman, new Rect(p.X - 1.5, p.Y - 1.5, 3, 3));
                }
        }
    }

    /// <summary>Siatka kwadratów (krzyże albo pełne linie) co krok z ustawień, gdy jest włączona i dość gęsta na ekranie.</summary>
    private void RysujSiatke(DrawingContext ctx)
    {
        if (!Ustawienia.SiatkaWidoczna) return;
        double dx = Ustawienia.SiatkaDx, dy = Ustawienia.SiatkaDy;
        // Nothing is drawn when a step is not positive or when either step is narrower on screen
        // than MinKrokSiatkiPx.
        if (dx <= 0 || dy <= 0 || dx * _scale < MinKrokSiatkiPx || dy * _scale < MinKrokSiatkiPx) return;
        if (_pioroSiatki is null || _kolorSiatkiPiora != Ustawienia.SiatkaKolor)
        {
            _kolorSiatkiPiora = Ustawienia.SiatkaKolor;
            _pioroSiatki = new Pen(Pedzel(_kolorSiatkiPiora), 1);
        }
        var (minN, maxN, minE, maxE) = WidocznyProstokat(Bounds);
        // Guard against too many nodes: a 2000×1000 m view with 10 m steps gives 200 × 100 = 20000
        // and is drawn, while 5 m steps give 80000 and are not.
        if ((maxN - minN) / dx * (maxE - minE) / dy > 40000) return;
        bool pelna = Ustawienia.SiatkaPelna;
        // Starts at the first multiple of the step inside the view, so grid lines sit on round
        // coordinates.
        for (double n = Math.Ceiling(minN / dx) * dx; n <= maxN; n += dx)
        {
            // In full mode each N value gives a line across the view and the node crosses are
            // skipped.
            if (pelna) { ctx.DrawLine(_pioroSiatki, Ekran(new(n, minE)), Ekran(new(n, maxE))); continue; }
            for (double e = Math.Ceiling(minE / dy) * dy; e <= maxE; e += dy)
            {
                var p = Ekran(new Wspolrzedna(n, e));
                ctx.DrawLine(_pioroSiatki, new Point(p.X - 5, p.Y), new Point(p.X + 5, p.Y));
                ctx.DrawLine(_pioroSiatki, new Point(p.X, p.Y - 5), new Point(p.X, p.Y + 5));
            }
        }
        if (pelna)
            for (double e = Math.Ceiling(minE / dy) * dy; e <= maxE; e += dy)
                ctx.DrawLine(_pioroSiatki, Ekran(new(minN, e)), Ekran(new(maxN, e)));
    }

    /// <summary>Zakres opracowania projektu — ramka w kolorze i grubości z ustawień.</summary>
    private void RysujZakresOpracowania(DrawingContext ctx)
    {
        if (ZakresOpracowania is not { } z) return;
        var pen = new Pen(Pedzel(Ustawienia.KolorZakresuPracy), Math.Max(0.5, Ustawienia.SzerokoscZakresuPracy), new DashStyle([8, 4], 0));
        // (MaxX, MinY) is the upper-left corner and (MinX, MaxY) the lower-right; the Rect
        // constructor puts the two corners in order.
        var a = Ekran(new Wspolrzedna(z.MaxX, z.MinY));
        var b = Ekran(new Wspolrzedna(z.MinX, z.MaxY));
        ctx.DrawRectangle(null, pen, new Rect(a, b));
    }

    // ------------------------------------------------------------------ zestawy referencyjne

    private void RysujReferencyjne(DrawingContext ctx, double minN, double maxN, double minE, double maxE)
    {
        _ukladyRef.Clear();
        // Clears the shared label grid, so reference labels collide only with each other.
        _siatkaOpisow.Clear();
        var q = new List<ObiektRys>();
        foreach (var rz in _rysRef.Values)
        {
            var z = rz.Zestaw;
            if (!z.Widoczny) continue;
            uint kolor = z.Kolor ?? 0xFF7F7F7F;
            var pen = PioroReferencyjne(kolor, 1.2);
            q.Clear();
            rz.Drzewo.Szukaj(minN, maxN, minE, maxE, q);
            // In changes-only mode, untouched objects of a set are skipped.
            var tylkoZmiany = _daneRef?.TylkoZmiany == true;
            // Set opacity is clamped to at least 0.05 so a visible set never vanishes entirely.
            using (ctx.PushOpacity(Math.Clamp(z.Krycie, 0.05, 1)))
            {
                foreach (var r in q)
                {
                    if (tylkoZmiany && z.Stan(r.O) == StanZmiany.Nietkniety) continue;
                    // Objects in the reference block get a thick pen in the block colour.
                    var wyr = _blokRef.Contains(r) ? PioroReferencyjne(_kolorBloku, 2.5) : pen;
                    bool zamk = Info(r).Rodzaj == RodzajGeom.Powierzchniowy;
                    foreach (var cz in r.Czesci)
                        if (cz.Count == 1) ctx.DrawEllipse(null, wyr, Ekran(cz[0]), 2.5, 2.5);
                        else ctx.DrawGeometry(null, wyr, GeoZ(cz, zamk));
                }
                if (!_interakcja)
                    foreach (var op in rz.Opisy)
                        if (op.Punkt.X >= minN && op.Punkt.X <= maxN && op.Punkt.Y >= minE && op.Punkt.Y <= maxE)
                            RysujOpis(ctx, op, null, kolor, _ukladyRef, false);
            }
        }
        // The selected reference object is drawn after all sets, at full opacity, with the active
        // pen.
        if (_wybranyRef is { } akt)
            foreach (var cz in akt.Czesci)
                if (cz.Count == 1) ctx.DrawEllipse(null, AktywnePioro(), Ekran(cz[0]), 5, 5);
                else ctx.DrawGeometry(null, AktywnePioro(), GeoZ(cz, ParserGeometrii.Rodzaj(akt.O.Element) == RodzajGeom.Powierzchniowy));
    }

    /// <summary>Pióro zestawu referencyjnego: cienkie (treść) albo grube (blok) w kolorze zestawu.</summary>
    private IPen PioroReferencyjne(uint kolor, double gr)
    {
        // The key separates only widths above 2 from the rest, so the first pen made for that
        // class and colour is reused for every later width in the same class.
        var klucz = (gr > 2 ? ArkuszPen : PomocniczyPen, kolor);
        if (!_pioraRef.TryGetValue(klucz, out var pen)) _pioraRef[klucz] = pen = new Pen(Pedzel(kolor), gr);
        return pen;
    }

    // ------------------------------------------------------------------ wyróżnienia

    /// <summary>Blok, chwilowe podświetlenie, obiekt aktywny z aktywnym punktem — ponad całą treścią.</summary>
    private void RysujWyroznienia(DrawingContext ctx)
    {
        // The block pen is rebuilt only when the block colour has changed.
        _pioroBloku = _pioroBlokuKolor == _kolorBloku && _pioroBloku is not null ? _pioroBloku : new Pen(Pedzel(_kolorBloku), 2.5);
        _pioroBlokuKolor = _kolorBloku;
        foreach (var r in _qWiel.Concat(_qLin).Concat(_qPkt))
        {
            bool blok = _blokGml.Contains(r.GmlId), podsw = _podswietl.Contains(r.GmlId);
            if (!blok && !podsw || _ukryte.Contains(r.Baza)) continue;
            // A flash highlight overrides the block pen for objects that are both.
            RysujGeometrieObiektu(ctx, r, podsw ? PioroChwilowe : _pioroBloku);
        }
        if (_chwilowaGeom is { } chw)
            foreach (var cz in chw)
                if (cz.Count == 1) ctx.DrawEllipse(null, PioroChwilowe, Ekran(cz[0]), 6, 6);
                else ctx.DrawGeometry(null, PioroChwilowe, GeoZ(cz, false));
        if (_wybranyGmlId is { } id && RysObiektu(id) is { } akt)
        {
            RysujGeometrieObiektu(ctx, akt, AktywnePioro());
            // The active-vertex index is checked against the current vertex list before use.
            if (_aktywnyPkt >= 0 && WierzcholkiAktywnego() is { } ww && _aktywnyPkt < ww.Count)
            {
                _pioroPunktu = new Pen(Pedzel(_kolorAktywnegoPunktu), 2.5);
                ctx.DrawEllipse(null, _pioroPunktu, Ekran(ww[_aktywnyPkt].Punkt), 7, 7);
            }
        }
        if (_wybranaFig is not null && _aktywnyPkt >= 0 && WierzcholkiAktywnego() is { } wf && _aktywnyPkt < wf.Count)
            ctx.DrawEllipse(null, new Pen(Pedzel(_kolorAktywnegoPunktu), 2.5), Ekran(wf[_aktywnyPkt].Punkt), 7, 7);
    }

    private void RysujGeometrieObiektu(DrawingContext ctx, ObiektRys r, IPen pen)
    {
        // Rings are closed only for objects kept in the polygon list; single-point parts become 5
        // px circles.
        bool zamk = ReferenceEquals(DoListy(r), _rysWiel);
        foreach (var cz in r.Czesci)
            if (cz.Count == 1) ctx.DrawEllipse(null, pen, Ekran(cz[0]), 5, 5);
            else ctx.DrawGeometry(null, pen, GeoZ(cz, zamk));
    }

    // ------------------------------------------------------------------ pióra i pędzle

    /// <summary>Pędzel koloru ARGB z pamięci podręcznej.</summary>
    private static IBrush Pedzel(uint argb)
    {
        // Brushes are immutable and shared across all MapView instances through a static cache
        // keyed by ARGB.
        if (!_brushCache.TryGetValue(argb, out var b))
            _brushCache[argb] = b = new ImmutableSolidColorBrush(Color.FromUInt32(argb));
        return b;
    }

    private static IBrush BrushZ(uint argb) => Pedzel(argb);

    /// <summary>Pióro kreski stylu warstwy.</summary>
    private IPen PioroLinii(StylKreski s) => PioroLinii(s, s.KolorArgb, s.Grubosc);

    private IPen PioroLinii(StylKreski s, uint kolor, double grubosc)
    {
        var klucz = $"L|{kolor:X8}|{grubosc:0.###}";
        if (!_pioraFigur.TryGetValue(klucz, out var pen))
            _pioraFigur[klucz] = pen = new Pen(Pedzel(kolor), Math.Max(0.5, grubosc), lineJoin: PenLineJoin.Round, lineCap: PenLineCap.Round);
        return pen;
    }

    /// <summary>Pióro figury z kodem obiektu mapy — kolor i grubość wpisu katalogu; null, gdy figura nie ma takiego kodu.</summary>
    private IPen? PioroPrezentacji(WorkFeature f, WarstwaRobocza w)
    {
        if (string.IsNullOrEmpty(f.Kod) || _katalogMapy is null) return null;
        // Takes the first catalogue object with the figure's code; a missing colour becomes black
        // and a missing width 0.18 mm.
        var om = _katalogMapy.Obiekty.FirstOrDefault(o => o.Kod == f.Kod);
        if (om is null) return null;
        var pr = om.Dla(true);
        return PioroLinii(w.Styl.Linia, pr.KolorArgb(0xFF000000), StandardMapy.GruboscPx(pr.GruboscMm ?? 0.18, _skalaRedakcyjna));
    }

    /// <summary>Pióro konturu symbolizacji (linia góry skarpy): kolor, grubość i wzór kreski.</summary>
    private static IPen PioroKonturu(Symbolizacja.Kontur k, bool uproszczone)
    {
        // Simplified rendering draws every contour as a solid line.
        IDashStyle? wzor = uproszczone ? null : k.Wzor switch
        {
            StylLinii.Kreskowana => new DashStyle([4, 2], 0),
            StylLinii.Kropkowana => new DashStyle([1, 2], 0),
            StylLinii.KreskaKropka => new DashStyle([4, 2, 1, 2], 0),
            _ => null,
        };
        // Flat caps and mitred joins with limit 10 keep contour corners sharp.
        return new Pen(Pedzel(k.KolorArgb), k.Grubosc, wzor, PenLineCap.Flat, PenLineJoin.Miter, 10);
    }

    private IPen AktywnePioro()
    {
        // Rebuilt lazily when the active colour changes, so one pen serves every frame until then.
        if (_pioroAktywneKolor != _kolorAktywnego || _pioroAktywne is null)
        {
            _pioroAktywne = new Pen(Pedzel(_kolorAktywnego), 2.5);
            _pioroAktywneKolor = _kolorAktywnego;
        }
        return _pioroAktywne;
    }

    private IPen AktywnaFiguraPioro()
    {
        if (_pioroAktywnejFiguryKolor != _kolorAktywnejFigury || _pioroAktywnejFigury is null)
        {
            _pioroAktywnejFigury = new Pen(Pedzel(_kolorAktywnejFigury), 2.5);
            _pedzelAktywnejFigury = Pedzel(_kolorAktywnejFigury);
            _pioroAktywnejFiguryKolor = _kolorAktywnejFigury;
        }
        return _pioroAktywnejFigury;
    }

    private IBrush AktywnaFiguraPedzel()
    {
        // Called for its side effect: it refreshes the brush together with the pen.
        AktywnaFiguraPioro();
        return _pedzelAktywnejFigury;
    }

    private void OdswiezPioraDucha()
    {
        if (_pioroDuchKolor == _kolorDucha && _pioroDuch is not null) return;
        _pioroDuch = new Pen(Pedzel(_kolorDucha), 2, new DashStyle([4, 3], 0));
        _pioroDuchPunkt = new Pen(Pedzel(_kolorDucha), 1.5);
        // The mask keeps the ghost's RGB and caps alpha at 0x40, giving a faint background fill.
        _pioroDuchTlo = Pedzel(_kolorDucha & 0x40FFFFFF);
        _pioroDuchKolor = _pioroDuchPunktKolor = _kolorDucha;
    }

    private IPen DuchPioro() { OdswiezPioraDucha(); return _pioroDuch; }

    private IPen DuchPioroPunktu() { OdswiezPioraDucha(); return _pioroDuchPunkt; }

    private IPen DuchPodklad() { OdswiezPioraDucha(); return _pioroDuchPodklad; }

    /// <summary>Kolor wyróżnienia obiektu: blok, a przy włączonym wyróżnianiu — nowy albo zmieniony; null — kolor katalogu.</summary>
    private uint? KolorWyroznienia(ObiektRys r)
    {
        // Block membership wins over new and changed state.
        if (_blokGml.Contains(r.GmlId)) return _kolorBloku;
        if (!_wyroznijNowe && !_wyroznijZmienione) return null;
        return Info(r).Stan switch
        {
            StanZmiany.Nowy when _wyroznijNowe => _kolorNowego,
            StanZmiany.Zmieniony when _wyroznijZmienione => _kolorZmienionego,
            _ => null,
        };
    }

    /// <summary>Łamana (albo pierścień) terenu jako geometria ekranu.</summary>
    private Geometry GeoZ(List<Wspolrzedna> punkty, bool zamknij)
    {
        var geo = new StreamGeometry();
        using var g = geo.Open();
        // An empty list returns an empty geometry instead of starting a figure.
        if (punkty.Count == 0) return geo;
        g.BeginFigure(Ekran(punkty[0]), zamknij);
        for (int i = 1; i < punkty.Count; i++) g.LineTo(Ekran(punkty[i]));
        g.EndFigure(zamknij);
        return geo;
    }

    private void Zlicz(ObiektRys r, string co)
    {
        // Counts are gathered only while statistics are switched on.
        if (_statystyka) _stat[co] = _stat.GetValueOrDefault(co) + 1;
    }

    /// <summary>Pióro i konfiguracja znaku schodów, odświeżane przy zmianie stylu.</summary>
    private void PrzygotujSchody()
    {
        // Style generation stamp: the config and pen are rebuilt only after the style changes.
        if (_schodyStamp == _stylGen && _schodyPen is not null && _schodyCfg is not null) return;
        _schodyCfg = Symbolizacja.Schody;
        _schodyPen = new Pen(Brushes.Black, StandardMapy.GruboscPx(0.18, _skalaRedakcyjna), lineCap: PenLineCap.Round);
        _schodyStamp = _stylGen;
    }

    /// <summary>Znak ściany oporowej (kreski w poprzek ściany albo od strony lica) dla obiektów o kodzie OTSO.</summary>
    private void RysujScianyOporowe(DrawingContext ctx)
    {
        if (_interakcja) return;
        if (_scianaStamp != _stylGen || _scianaPen is null || _scianaCfg is null)
        {
            _scianaCfg = Symbolizacja.ScianaOporowa;
            _scianaPen = new Pen(Brushes.Black, StandardMapy.GruboscPx(0.18, _skalaRedakcyjna), lineCap: PenLineCap.Round);
            _scianaStamp = _stylGen;
        }
        double skala = AktualnaSkala;
        // With a threshold set, walls are hidden when the current scale denominator is above it.
        if (_scianaCfg.WidocznyOdSkali > 0 && skala > _scianaCfg.WidocznyOdSkali) return;
        foreach (var rys in _qWiel.Concat(_qLin))
        {
            if (_ukryte.Contains(rys.Baza) || ObiektUkryty(rys) || rys.Mapa(_katalogMapy)?.Kod != "OTSO") continue;
            SymbolizatorScianyOporowej.Render? geo;
            // A symbolizer failure skips that single object instead of stopping the whole render.
            try { geo = SymbolizatorScianyOporowej.DlaRenderu(rys.O.Element, skala, _scianaCfg); }
            catch { continue; }
            if (geo is not { Widoczna: true }) continue;
            Zlicz(rys, "ściana oporowa");
            foreach (var (a, b) in geo.Kreski) ctx.DrawLine(_scianaPen, Ekran(a), Ekran(b));
        }
    }

    // ------------------------------------------------------------------ markery figur i rastry

    /// <summary>Marker punktu figury o promieniu <paramref name="rozmiar"/> i zadanym kształcie.</summary>
    private static void RysujMarkerPunktu(DrawingContext ctx, Point p, double rozmiar, IPen pen, IBrush pedzel, KsztaltSymbolu k)
        => RysujSymbol(ctx, p, rozmiar, k, pen, pedzel, null!);

    /// <summary>Markery wszystkich wierzchołków figury punktowej (także części grupy).</summary>
    private void RysujPunktGrupy(DrawingContext ctx, WorkFeature f, double rozmiar, IPen pen, IBrush pedzel)
    {
        // Shape precedence: the figure's own style, then the selected layer's rule for it, then a
        // cross.
        var k = f.Styl?.Ksztalt ?? _wybranaFigW?.KsztaltDla(f) ?? KsztaltSymbolu.Krzyz;
        foreach (var l in f.ListyPunktow())
            foreach (var w in l) RysujMarkerPunktu(ctx, Ekran(w), rozmiar, pen, pedzel, k);
    }

    /// <summary>Tło wycięte pod markerami punktów figury.</summary>
    private void RysujWyciecie(DrawingContext ctx, WorkFeature f, double rozmiar, IBrush tlo)
    {
        // Each cut-out is a square 1.5 px larger on every side than the marker's half size.
        double prom = rozmiar / 2 + 1.5;
        foreach (var l in f.ListyPunktow())
            foreach (var w in l)
            {
                var n = Ekran(w);
                ctx.DrawRectangle(tlo, null, new Rect(n.X - prom, n.Y - prom, prom * 2, prom * 2));
            }
    }

    /// <summary>Obraz rastra figury (dane base64 albo plik), z pamięci; null, gdy pliku nie ma albo nie da się go odczytać.</summary>
    private Bitmap? ObrazEkranowy(string raster)
    {
        if (_obrazyPamiec.TryGetValue(raster, out var b)) return b;
        try
        {
            // Decoded bytes are fewer than the input characters, so a buffer of the string's
            // length always fits; when decoding fails, the string is treated as a file path.
            var bufor = new byte[raster.Length];
            if (Convert.TryFromBase64String(raster, bufor, out int n)) b = new Bitmap(new MemoryStream(bufor, 0, n));
            else if (!File.Exists(raster)) return null;
            else b = new Bitmap(raster);
        }
        catch (Exception ex)
        {
            Dziennik.Diag($"Raster {raster}: {ex.Message}");
            return null;
        }
        // Only successfully loaded bitmaps are cached.
        _obrazyPamiec[raster] = b;
        return b;
    }

    /// <summary>Prostokąt ekranu obejmujący wierzchołki figury (raster rozpięty na jej obwiedni).</summary>
    private Rect RamkaEkranowa(WorkFeature f)
    {
        var pts = f.ListyPunktow().SelectMany(l => l).Select(Ekran).ToList();
        // A figure with no points gives an empty default rectangle.
        if (pts.Count == 0) return default;
        double x0 = pts.Min(p => p.X), x1 = pts.Max(p => p.X), y0 = pts.Min(p => p.Y), y1 = pts.Max(p => p.Y);
        return new Rect(x0, y0, x1 - x0, y1 - y0);
    }

    /// <summary>
    /// Prostokąt wstawianego rastra od punktu <paramref name="a"/> do <paramref name="b"/>; z zachowaniem
    /// proporcji obrazu, chyba że raster rozpina się na dwóch wskazanych punktach (<paramref name="naPunkty"/>).
    /// </summary>
    private Rect ProstokatRastra(Point a, Point b, bool naPunkty)
    {
        double w = b.X - a.X, h = b.Y - a.Y;
        if (!naPunkty && _rasterProporcja > 0 && Math.Abs(h) > 1e-9)
        {
            // Whichever side is too long for the aspect ratio is shortened; e.g. a = (0,0), b =
            // (200,50), ratio 2 gives wh = 4 > 2, so w becomes 100 and the rectangle is
            // (0,0,100,50).
            double wh = Math.Abs(w) / Math.Abs(h);
            if (wh > _rasterProporcja) w = Math.Sign(w) * Math.Abs(h) * _rasterProporcja;
            else h = Math.Sign(h == 0 ? 1 : h) * Math.Abs(w) / _rasterProporcja;
        }
        return new Rect(new Point(Math.Min(a.X, a.X + w), Math.Min(a.Y, a.Y + h)), new Size(Math.Abs(w), Math.Abs(h)));
    }
}
