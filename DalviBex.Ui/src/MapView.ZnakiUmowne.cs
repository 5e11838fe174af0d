/*
 * Draws map symbols onto an Avalonia DrawingContext: inner outlines, procedural and double lines,
 * dotted lines, fill patterns, stippling, stairs and embankments, plus overlay previews for a
 * terrain-model label, a moved feature description and a moved label. Each symbol pass returns at
 * once while _interakcja is set. It then walks the queued line (_qLin) or polygon (_qWiel) entries
 * and skips hidden objects and objects too small on screen. It resolves the object's map code
 * through the catalogue and asks a symbolizer for world-space segments or points, which Ekran
 * converts to screen points. An exception from a symbolizer skips only that one object. The stair
 * and embankment passes first refresh their cached pens and settings, so those calls must come
 * before the fields are read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Kontrolka mapy: rysowanie znaków umownych (obrysy, wypełnienia, kropkowanie,
/// linie podwójne, schody, skarpy) oraz podglądy przesuwania opisów i etykiet.
/// </summary>
public sealed partial class MapView : Panel
{
    /// <summary>
    /// Draws inner outline strokes for polygons whose code has an outline sign in the catalogue's
    /// Obrysy settings, honouring the visibility scale limit.
    /// </summary>
    private void RysujObrysy(DrawingContext ctx)
    {
        // Skips the pass while the map is being manipulated, and when no map catalogue is loaded.
        if (_interakcja || _katalogMapy is not KatalogMapy sl) return;
        var cfg = sl.Obrysy;
        if (cfg.Kody.Count == 0) return;
        double skala = AktualnaSkala;
        // A WidocznyOdSkali of zero or less means no limit; otherwise a larger current scale value
        // hides the pass, e.g. limit 2000 and scale 5000 returns here.
        if (cfg.WidocznyOdSkali > 0 && skala > cfg.WidocznyOdSkali) return;
        foreach (var rys in _qWiel)
        {
            // Returns the text of the first child element with the given local name, or "-" when
            // there is none; only the statistics log uses it.
            string Atr(string p) => rys.O.Element.Elements()
                .FirstOrDefault(x => x.Name.LocalName == p)?.Value ?? "-";
            // An object is skipped only when both its width and its height in pixels fall below
            // ProgZnakuPx; e.g. 0.5 × 40 map units at _scale 1 gives 0.5 and 40 px, so it is still
            // drawn.
            if (_ukryte.Contains(rys.Baza) || ObiektUkryty(rys)
                || (rys.MaxE - rys.MinE) * _scale < ProgZnakuPx && (rys.MaxN - rys.MinN) * _scale < ProgZnakuPx) continue;
            var om = rys.Mapa(sl);
            if (om == null) continue;
            var znak = cfg.Znak(om.Kod);
            if (znak == null) continue;
            if (_statystyka)
                Dziennik.Zapisz($"obrys wewnętrzny: kod={om.Kod} klasa={rys.O.NazwaKlasy} gmlId={rys.O.GmlId} baza={rys.Baza} " +
                    $"status={Atr("status")} rodzajObiektu={Atr("rodzajObiektu")} rodzajObiektuZwiazanegoZBudynkiem={Atr("rodzajObiektuZwiazanegoZBudynkiem")} " +
                    $"wzor={znak.Wzor}");
            List<(Wspolrzedna, Wspolrzedna)> kr;
            // A failing symbolizer drops just this polygon, so one bad geometry cannot stop the
            // rest of the pass.
            try { kr = SymbolizatorObrysu.DlaElementu(rys.O.Element, om.Kod, skala, cfg); }
            catch { continue; }
            if (kr.Count == 0) continue;
            Zlicz(rys, "obrys wewnętrzny");
            var wyr = KolorWyroznienia(rys);
            // A highlight colour overrides the presentation colour; 0xFF000000 is passed as the
            // default colour. The stroke uses round caps and a miter join with limit 10.
            var pen = new Pen(Pedzel(wyr ?? om.Dla(true).KolorArgb(0xFF000000)),
                StandardMapy.GruboscPx(znak.GruboscMm, _skalaRedakcyjna), null,
                PenLineCap.Round, PenLineJoin.Miter, 10);
            foreach (var (a, b) in kr)
                ctx.DrawLine(pen, Ekran(a), Ekran(b));
        }
    }

    /// <summary>
    /// Draws lines and polygons whose edges are generated procedurally, as segments from
    /// ZnakiProceduralne.ZnakiLiniowe.
    /// </summary>
    private void RysujLiniePodwojne(DrawingContext ctx)
    {
        if (_interakcja || _katalogMapy is not KatalogMapy sl) return;
        foreach (var rys in _qLin.Concat(_qWiel))
        {
            if (_ukryte.Contains(rys.Baza) || ObiektUkryty(rys)) continue;
            var pr = rys.Mapa(sl)?.Dla(true);
            string? tryb = pr?.SposobRysowania;
            // An object qualifies when RysujKrawedzie reports it, or when its drawing mode is one
            // of the listed named modes; all others are left to other passes.
            bool wlasne = ZnakiProceduralne.RysujKrawedzie(rys.O.Element, pr, _skalaRedakcyjna)
                || tryb is "liniaPodwojna" or "wstega" or "furtka" or "wyciag" or "kwadraty" or "drabinka" or "kwadratyWierzcholki" or "brama";
            if (!wlasne) continue;
            var wyr = KolorWyroznienia(rys);
            // The thickness defaults to 0.18 mm when the presentation gives none.
            var pen = new Pen(Pedzel(wyr ?? pr.KolorArgb(0xFF000000)), StandardMapy.GruboscPx(pr.GruboscMm ?? 0.18, _skalaRedakcyjna));
            foreach (var k in ZnakiProceduralne.ZnakiLiniowe(rys.O.Element, pr, _skalaRedakcyjna))
                ctx.DrawLine(pen, Ekran(k.A), Ekran(k.B));
        }
    }

    /// <summary>
    /// Sposób rysowania "kropki" / "kolka" linii — seria kół wzdłuż linii.
    /// </summary>
    private void RysujKropkiLinii(DrawingContext ctx)
    {
        // Returns during interaction or without a catalogue, like the other symbol passes.
        if (_interakcja || _katalogMapy is not KatalogMapy sl) return;
        foreach (var rys in _qLin)
        {
            if (_ukryte.Contains(rys.Baza) || ObiektUkryty(rys)) continue;
            var pr = rys.Mapa(sl)?.Dla(true);
            // Only the "kropki" and "kolka" drawing modes are handled, compared without regard to
            // case.
            if (!string.Equals(pr?.SposobRysowania, "kropki", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(pr?.SposobRysowania, "kolka", StringComparison.OrdinalIgnoreCase))
                continue;
            var pedz = Pedzel(pr.KolorArgb(0xFF000000));
            // The pixel diameter and the outline pen are worked out once, from the first dot, and
            // reused for every dot of the same line.
            double px = 0; IPen? obrys = null;
            foreach (var kr in ZnakiProceduralne.Kropki(rys.O.Element, pr))
            {
                if (px <= 0)
                {
                    // Converts the dot diameter from millimetres at the editorial scale to map
                    // metres, then to pixels through _scale.
                    px = StandardMapy.WymiarMm(kr.SrednicaMm, _skalaRedakcyjna) * StandardMapy.MmNaMetry(_skalaRedakcyjna) * _scale;
                    // When the dots would be smaller than MinKropkaPx, the whole line is skipped,
                    // not just this one dot.
                    if (px < MinKropkaPx) break;
                    if (kr.ObrysMm > 0) obrys = new Pen(pedz, StandardMapy.GruboscPx(kr.ObrysMm, _skalaRedakcyjna));
                }
                var s = Ekran(kr.Srodek);
                // A dot with no outline width is filled; one with an outline is drawn as an
                // unfilled ring of radius px/2.
                ctx.DrawEllipse(obrys == null ? pedz : null, obrys, s, px / 2, px / 2);
            }
        }
    }

    /// <summary>
    /// Draws hatch-pattern fills for polygons whose code has a pattern in the catalogue's
    /// Wypelnienia settings.
    /// </summary>
    private void RysujWypelnienia(DrawingContext ctx)
    {
        if (_interakcja || _katalogMapy is not KatalogMapy sl
            || sl.Wypelnienia.Kody.Count == 0) return;
        double skala = AktualnaSkala;
        foreach (var rys in _qWiel)
        {
            if (_ukryte.Contains(rys.Baza) || ObiektUkryty(rys)
                || (rys.MaxE - rys.MinE) * _scale < ProgZnakuPx && (rys.MaxN - rys.MinN) * _scale < ProgZnakuPx) continue;
            var om = rys.Mapa(sl);
            // Polygons with no map entry, or whose code has no pattern, get no fill.
            if (om == null || sl.Wypelnienia.Wzor(om.Kod) is null) continue;
            var pr = om.Dla(true);
            List<ZnakiProceduralne.Kreska> krs;
            try
            {
                krs = SymbolizatorWypelnien.DlaElementu(rys.O.Element, om.Kod, skala,
                    sl.Wypelnienia, pr.KolorArgb(0xFF000000), pr.GruboscMm ?? 0.18);
            }
            catch { continue; }
            if (krs.Count == 0) continue;
            Zlicz(rys, "wzór wypełniający");
            // Every segment is drawn with the thickness of the first segment, krs[0].
            var pen = new Pen(Pedzel(pr.KolorArgb(0xFF000000)),
                StandardMapy.GruboscPx(krs[0].GruboscMm, _skalaRedakcyjna));
            foreach (var r in krs)
                ctx.DrawLine(pen, Ekran(r.A), Ekran(r.B));
            // In statistics mode, the pattern's anchor point is also marked with an orange-red
            // circle of 5 px radius.
            if (_statystyka && SymbolizatorWypelnien.PunktZaczepienia(
                    rys.O.Element, om.Kod, _katalogMapy.Wypelnienia) is { } zacz)
                ctx.DrawEllipse(null,
                    new Pen(Brushes.OrangeRed, 1.4), Ekran(zacz), 5, 5);
        }
    }

    /// <summary>
    /// Draws stippling dots for polygons whose code has a sign in the Kropkowanie settings.
    /// </summary>
    private void RysujKropkowanie(DrawingContext ctx)
    {
        if (_interakcja || _katalogMapy is not KatalogMapy sl) return;
        var cfg = sl.Kropkowanie;
        if (cfg.Kody.Count == 0) return;
        double skala = AktualnaSkala;
        if (cfg.WidocznyOdSkali > 0 && skala > cfg.WidocznyOdSkali) return;
        foreach (var rys in _qWiel)
        {
            if (_ukryte.Contains(rys.Baza) || ObiektUkryty(rys)
                || (rys.MaxE - rys.MinE) * _scale < ProgZnakuPx && (rys.MaxN - rys.MinN) * _scale < ProgZnakuPx) continue;
            var om = rys.Mapa(sl);
            if (om == null) continue;
            var znak = cfg.Znak(om.Kod);
            if (znak == null) continue;
            List<Wspolrzedna> punkty;
            try { punkty = SymbolizatorKropek.DlaElementu(rys.O.Element, om.Kod, skala, cfg); }
            catch { continue; }
            if (punkty.Count == 0) continue;
            Zlicz(rys, "kropkowanie");
            var pedzel = Pedzel(om.Dla(true).KolorArgb(0xFF000000));
            // The radius depends on the editorial scale and not on _scale, so dots keep their
            // screen size when zooming; e.g. 0.4 mm gives 0.4·3.7795/2 ≈ 0.76 px, and the result
            // is never below 0.6 px.
            double r = Math.Max(0.6, StandardMapy.WymiarMm(znak.KropkaMm, _skalaRedakcyjna) * 3.7795 / 2d);
            foreach (var p in punkty)
                ctx.DrawEllipse(pedzel, null, Ekran(p), r, r);
        }
    }

    /// <summary>
    /// Draws stair treads as segments for polygons coded EGBS, OTBS or OTKS.
    /// </summary>
    private void RysujSchody(DrawingContext ctx)
    {
        if (_interakcja) return;
        // Must run before _schodyCfg and _schodyPen are read below.
        PrzygotujSchody();
        double skala = AktualnaSkala;
        if (_schodyCfg.WidocznyOdSkali > 0 && skala > _schodyCfg.WidocznyOdSkali) return;
        foreach (var rys in _qWiel)
        {
            if (_ukryte.Contains(rys.Baza) || ObiektUkryty(rys)) continue;
            string? kod = rys.Mapa(_katalogMapy)?.Kod;
            if (kod is not ("EGBS" or "OTBS" or "OTKS")) continue;
            // The cheap code test runs before the size test; the size rule matches the other
            // passes.
            if ((rys.MaxE - rys.MinE) * _scale < ProgZnakuPx && (rys.MaxN - rys.MinN) * _scale < ProgZnakuPx) continue;
            SymbolizatorSchodow.Render? geo;
            try { geo = SymbolizatorSchodow.DlaRenderu(rys.O.Element, skala, _schodyCfg); }
            catch { continue; }
            // Skips objects when the symbolizer returns null or marks the result not visible.
            if (geo is not { Widoczna: true }) continue;
            Zlicz(rys, "schody");
            foreach (var (a, b) in geo.Kreski)
                ctx.DrawLine(_schodyPen, Ekran(a), Ekran(b));
        }
    }

    /// <summary>
    /// Pióra / wypełnienie symbolizatora skarp, odświeżane przy zmianie stylu.
    /// </summary>
    private void PrzygotujSkarpe()
    {
        // Rebuilds only when the style generation has changed since the last build, or when the
        // pens have never been built.
        if (_skarpaStamp == _stylGen && _skarpaKreskaPen != null) return;
        var sk = Symbolizacja.Skarpa;
        // Copies the embankment style settings into a fresh symbolizer configuration.
        _skarpaCfg = new SymbolizatorSkarpy.Konfiguracja
        {
            SkalaBazowa = sk.SkalaBazowa,
            OdstepMm = sk.OdstepMm,
            DlugoscKreskiMm = sk.DlugoscKreskiMm,
            WspGlebokosc = sk.WspGlebokosc,
            WidocznyOdSkali = sk.WidocznyOdSkali,
            FallbackKolorem = sk.FallbackKolorem,
        };
        _skarpaKreskaPen = new Pen(
            new SolidColorBrush(Color.FromUInt32(sk.KolorKresek)),
            sk.GruboscKresek, null, PenLineCap.Round, PenLineJoin.Miter, 10);
        _skarpaGoraKPen = PioroKonturu(sk.GoraNieumocniona, false);
        _skarpaGoraUPen = PioroKonturu(sk.GoraUmocniona, false);
        _skarpaFallbackFill = BrushZ(sk.KolorWypelnieniaFallback);
        // The stamp is set last, so a failure partway through leaves the cache to be rebuilt on
        // the next call.
        _skarpaStamp = _stylGen;
    }

    /// <summary>
    /// Symbolizator skarp: kreski skarpy + linia góry (przerywana nieumocniona /
    /// ciągła umocniona); skarpa nierozpoznana może zostać wypełniona kolorem.
    /// </summary>
    private void RysujSkarpy(DrawingContext ctx)
    {
        if (_interakcja) return;
        // Must run before _skarpaCfg and the pens are read below.
        PrzygotujSkarpe();
        double skala = AktualnaSkala;
        if (_skarpaCfg.WidocznyOdSkali > 0 && skala > _skarpaCfg.WidocznyOdSkali) return;
        foreach (var rys in _qWiel)
        {
            if (_ukryte.Contains(rys.Baza) || ObiektUkryty(rys)) continue;
            string? kod = rys.Mapa(_katalogMapy)?.Kod;
            // Whether an object carries the embankment sign is decided from both its map code and
            // its class name.
            if (!GoraSkarpy.MaZnakSkarpy(kod, rys.O.NazwaKlasy)) continue;
            if ((rys.MaxE - rys.MinE) * _scale < ProgZnakuPx && (rys.MaxN - rys.MinN) * _scale < ProgZnakuPx) continue;
            SymbolizatorSkarpy.Render? geo;
            try
            {
                geo = SymbolizatorSkarpy.DlaRenderu(rys.O.Element, skala, _skarpaCfg, null);
            }
            catch { continue; }
            if (geo is not { Widoczna: true }) continue;

            // An unresolved embankment gets no hatching; if colour fallback is enabled and a brush
            // exists, its polygon is filled instead.
            if (geo.Status == SymbolizatorSkarpy.StatusSkarpy.Unresolved)
            {
                if (_skarpaCfg.FallbackKolorem && _skarpaFallbackFill is { } fbBrush)
                {
                    // EvenOdd leaves areas covered by two parts unfilled, such as a ring lying
                    // inside another ring.
                    var group = new GeometryGroup { FillRule = FillRule.EvenOdd };
                    foreach (var pier in rys.Czesci)
                        group.Children.Add(GeoZ(pier, true));
                    ctx.DrawGeometry(fbBrush, null, group);
                }
                continue;
            }

            foreach (var (a, b) in geo.Kreski)
                ctx.DrawLine(_skarpaKreskaPen!, Ekran(a), Ekran(b));

            // Kind "u" uses the reinforced top-line pen; any other kind uses the unreinforced one.
            var liniaPen = geo.RodzajSkarpy == "u" ? _skarpaGoraUPen! : _skarpaGoraKPen!;
            var prezentacja = rys.Mapa(_katalogMapy)?.Dla(true);
            // Each top line from the symbolizer is expanded into segments by
            // ZnakiProceduralne.LiniaGory with the object's presentation.
            foreach (var linia in geo.LiniaGory)
                foreach (var (a, b) in ZnakiProceduralne.LiniaGory(linia, prezentacja))
                    ctx.DrawLine(liniaPen, Ekran(a), Ekran(b));
        }
    }

    /// <summary>Podpowiedź pokazywana zamiast pustej mapy.</summary>
    public string? PodpowiedzPusta { get; set; }

    /// <summary>Znak umowny rysowany w tle pustej mapy; null — brak.</summary>
    public DalviBex.Rdzen.ZnakUmowny? IkonaPusta { get; set; }

    /// <summary>Ikona PNG tła pustej mapy.</summary>
    public Avalonia.Media.Imaging.Bitmap? IkonaPustaPng { get; set; }

    /// <summary>Podpowiedź skrótów klawiszowych.</summary>
    public string? PodpowiedzSkroty { get; set; }

    public bool PokazPrzyciskStartowy { get; set; }

    public string? PodpowiedzProjekt { get; set; }

    public Point? MiejsceNaPrzycisk { get; private set; }

    public bool PokazKafelki { get; set; } = false;
    public double WysokoscKafelkow { get; set; } = 69.0;
    public Rect? MiejsceNaKafelki { get; private set; }
    public event Action? MiejsceNaKafelkiZmienione;
    public event Action? MiejsceNaPrzyciskZmienione;

    /// <summary>
    /// Evaluates to 20.02.
    /// </summary>
    public double WysokoscPrzyciskuStartowego { get; set; } = 77.0 * 0.26;

    /// <summary>
    /// Szerokość pasa kafelków — szerokość kontrolki bez 80 px marginesu, max 850 px.
    /// </summary>
    public double SzerokoscPasaKafelkow => Math.Min(850, Math.Max(0, Bounds.Width - 80));

    public Avalonia.Media.Imaging.Bitmap? IkonaProjektuPng { get; set; }

    public Avalonia.Media.Imaging.Bitmap? IkonaSgpPng { get; set; }

    public Avalonia.Media.Imaging.Bitmap? IkonaZipPng { get; set; }

    /// <summary>
    /// Etykieta podglądowa: marker + tekst obok punktu w przestrzeni mapy.
    /// </summary>
    public void UstawEtykieteNmt(Wspolrzedna? punkt, string? tekst)
    {
        // Only stores the values and repaints the overlay; a null point or empty text makes
        // RysujEtykieteNmt draw nothing.
        _nmtPunkt = punkt;
        _nmtTekst = tekst;
        PrzemalujNakladke();
    }

    private void RysujEtykieteNmt(DrawingContext ctx)
    {
        // Needs both a point and non-empty text.
        if (_nmtPunkt is not Wspolrzedna w || _nmtTekst is not { Length: > 0 }) return;
        var p = Ekran(w);
        var zielen = new SolidColorBrush(Color.FromRgb(0, 96, 48));
        ctx.DrawEllipse(Brushes.White, new Pen(zielen, 1.6), p, 3.5, 3.5);
        var ft = new FormattedText(_nmtTekst, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            Typeface.Default, 12, zielen);
        // The box sits 10 px right of the marker and 26 px above it, with 4 px horizontal and 2 px
        // vertical padding around the text.
        var ramka = new Rect(p.X + 10, p.Y - 26, ft.Width + 8, ft.Height + 4);
        ctx.DrawRectangle(new SolidColorBrush(Color.FromArgb(230, 255, 255, 255)),
            new Pen(zielen), ramka, 3, 3);
        ctx.DrawText(ft, new Point(ramka.X + 4, ramka.Y + 2));
    }

    /// <summary>
    /// Preview for the move-description tool: a dashed frame around the description and a line from
    /// the frame's centre to the cursor.
    /// </summary>
    private void RysujPodgladOpisuFigury(DrawingContext ctx)
    {
        if (_narzedzie != Narzedzie.PrzesunOpisFigury || _opisFig is not { } fo) return;
        // While a new position is being edited, the frame is laid out at that position by
        // UlozOpisPunktu, and the method returns.
        var poz = OpisRedagowany();
        if (poz is { } po)
        {
            // The symbol size is passed only when the figure is not description-only and _opisFigW
            // is set; otherwise 0.
            var (naroznikiOpis, _) = UlozOpisPunktu(fo, po, WysokoscOpisuPx(fo),
                !DalviBex.Rdzen.WygladFigury.TylkoOpis(fo) && _opisFigW is { } ofw
                    ? DalviBex.Rdzen.WygladFigury.Punkt(fo, ofw).Rozmiar : 0);
            var pioroRamki = new Pen(AktywnyBrush, 1.4)
                { DashStyle = new DashStyle(new double[] { 4, 3 }, 0) };
            // Joins the four corners in order, with (i+1)%4 closing the frame back to the first
            // corner.
            for (int i = 0; i < 4; i++)
                ctx.DrawLine(pioroRamki, naroznikiOpis[i], naroznikiOpis[(i + 1) % 4]);
            // Linia do kursora ze środka ramki opisu.
            var srodekOpisu = new Point((naroznikiOpis[0].X + naroznikiOpis[2].X) / 2,
                (naroznikiOpis[0].Y + naroznikiOpis[2].Y) / 2);
            ctx.DrawLine(pioroRamki, srodekOpisu, _kursorEkran);
            return;
        }
        // Without an edited position, the frame is drawn around the description at its current
        // place.
        string? tekst = fo.TekstOpisu();
        if (string.IsNullOrEmpty(tekst)) return;
        var poz2 = OpisEkran(fo);
        if (poz2 is not { } polozenie) return;
        double wysokosc = WysokoscOpisuPx(fo);
        var ft = new FormattedText(tekst, CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, Typeface.Default, wysokosc, AktywnyBrush);
        // Punkt z symbolem: opis obok kwadratu symbolu punktowego.
        bool symbolPunktu = fo.Rodzaj == DalviBex.Rdzen.RodzajFeatury.Punkt
            && !DalviBex.Rdzen.WygladFigury.TylkoOpis(fo);
        double wBok = symbolPunktu && _opisFigW is { } fow2
            ? DalviBex.Rdzen.WygladFigury.Punkt(fo, fow2).Rozmiar : 0;
        // Kąt opisu steruje obrotem opisu.
        Matrix miejsce;
        // Builds the placement by moving the text beside the anchor and centring it vertically,
        // rotating it by the angle in radians, then moving it to the anchor; e.g. width 40, symbol
        // 6, left side gives an x shift of −50.
        if (fo.KatOpisu is { } katOp)
        {
            var (katObrotu, leweStrona) = DalviBex.Rdzen.OpisFigury.KierunekOpisu(katOp);
            double odstep = symbolPunktu ? wBok + 4 : 0;
            double przesX = leweStrona ? -(ft.Width + odstep) : odstep;
            miejsce = Matrix.CreateTranslation(przesX, -ft.Height / 2)
                * Matrix.CreateRotation(katObrotu * Math.PI / 180)
                * Matrix.CreateTranslation(polozenie.X, polozenie.Y);
        }
        else if (symbolPunktu)
            miejsce = Matrix.CreateTranslation(polozenie.X + wBok + 1,
                polozenie.Y - wBok - wysokosc - 1);
        else
            miejsce = Matrix.CreateTranslation(polozenie.X - ft.Width / 2,
                polozenie.Y - ft.Height / 2);
        // Ramka opisu, obrócona razem z opisem.
        var naroznik = new[]
        {
            new Point(-1, -1), new Point(ft.Width + 1, -1),
            new Point(ft.Width + 1, ft.Height + 1), new Point(-1, ft.Height + 1),
        };
        // The frame is the text box padded by 1 px, moved through the same matrix, so it rotates
        // along with the text.
        for (int i = 0; i < 4; i++) naroznik[i] = naroznik[i].Transform(miejsce);
        var pioro = new Pen(AktywnyBrush, 1.4)
            { DashStyle = new DashStyle(new double[] { 4, 3 }, 0) };
        for (int i = 0; i < 4; i++)
            ctx.DrawLine(pioro, naroznik[i], naroznik[(i + 1) % 4]);
        // Linia do kursora ze środka ramki.
        var srodek = new Point((naroznik[0].X + naroznik[2].X) / 2,
            (naroznik[0].Y + naroznik[2].Y) / 2);
        ctx.DrawLine(pioro, srodek, _kursorEkran);
    }

    /// <summary>
    /// Takes the layer's on-screen description height, or 11 px when it is unset, and scales it by
    /// the ratio of the figure's height to the layer's height; e.g. 11 px, layer 2.5 mm, figure 5
    /// mm gives 22 px.
    /// </summary>
    private double WysokoscOpisuPx(DalviBex.Rdzen.WorkFeature f)
    {
        var opis = _opisFigW;
        double baza = opis is { OpisEkranPx: > 0 } ? opis.OpisEkranPx : 11;
        // Wysokość opisu figury skaluje względem wysokości opisu warstwy.
        if (f.Styl?.WysokoscOpisuMm is { } wysMm && opis is { OpisWysokoscMm: > 0 })
            return baza * wysMm / opis.OpisWysokoscMm;
        return baza;
    }

    /// <summary>
    /// Podgląd przesunięcia etykiety: kreskowana ramka bloku etykiety oraz linia
    /// od bloku do wskaźnika.
    /// </summary>
    private void RysujPodgladEtykiety(DrawingContext ctx)
    {
        // Drawn only while the label-move tool is active and a label object is chosen.
        if (_narzedzie != Narzedzie.PrzesunEtykiete || _etykObiekt == null) return;
        var pen = new Pen(AktywnyBrush, 1.4)
        { DashStyle = new DashStyle(new double[] { 4, 3 }, 0) };
        // With no label block, only a straight line from _etykPunkt to the cursor is drawn.
        var blokEtyk = BlokEtykiety();
        if (blokEtyk is { } blok)
        {
            var n = NaroznikiBloku(blok);
            for (int i = 0; i < 4; i++)
                ctx.DrawLine(pen, Ekran(n[i]), Ekran(n[(i + 1) % 4]));
        }
        // Linia od krawędzi bloku do wskaźnika.
        var wj = Swiat(_kursorEkran);
        if (blokEtyk is { } blok2)
        {
            var strona = new (Wspolrzedna, Wspolrzedna)[2];
            // Poza fills strona with up to two segments running from the block centre toward the
            // pointer and returns how many to draw.
            int n = blok2.Poza(blok2.Srodek, wj, strona);
            for (int i = 0; i < n; i++)
                ctx.DrawLine(pen, Ekran(strona[i].Item1), Ekran(strona[i].Item2));
        }
        else
            ctx.DrawLine(pen, Ekran(_etykPunkt), _kursorEkran);
    }
}
