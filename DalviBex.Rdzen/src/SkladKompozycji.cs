/*
 * Builds one vector PDF page from a print composition: `Zloz` paints a white sheet, walks the
 * composition's elements in order and hands each one to a drawing routine. Each routine appends
 * PDF content-stream operators to one shared `StringBuilder`. Map elements are rendered by
 * `RendererPdf.RenderujStrony` onto a full-sheet page whose margins put the map window at the
 * element's frame. Their resources and georeference strings, together with image resources, are
 * collected in lists that are shared across the whole page. Positions are kept in millimetres from
 * the sheet's top-left corner and converted to points with y flipped through the sheet height H.
 * Print-field tokens in labels and table cells are replaced only when a field-options factory is
 * given, and `RendererPdf.ZlozPdf` finally turns the stream and the collected lists into the PDF
 * bytes.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace DalviBex.Rdzen;

/// <summary>
/// Składanie kompozycji w jeden wektorowy PDF (.NET 8 w całości, bez zewnętrzników) — montuje wstawki z
/// <see cref="RendererPdf"/> na stronach formatu (mapy jako wywołania Form XObject, pozostałe elementy jako
/// kreślenie wprost: ramka, strzałka, etykieta, obraz, pieczątka, tabelka).
/// </summary>
public static class SkladKompozycji
{
    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator in every number written into the
    /// content stream, whatever the machine's locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Ci = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Points per millimetre: 72 points per inch over 25.4 mm per inch, about 2.8346, so an A4
    /// width of 210 mm becomes 595.276 pt.
    /// </summary>
    private const double MmNaPt = 72.0 / 25.4;
    /// <summary>
    /// Line spacing factor for labels and table cells: 10 pt text advances 12 pt per line, and
    /// `Miesci` uses the same factor for its height check.
    /// </summary>
    public const double Interlinia = 1.2;
    /// <summary>
    /// Writes at most three decimals and drops trailing zeros, so 2.83465 gives "2.835" and 12.0
    /// gives "12".
    /// </summary>
    private static string L(double v) => v.ToString("0.###", Ci);

    /// <summary>Formaty arkuszy (nazwa, szerokość mm, wysokość mm).</summary>
    public static readonly IReadOnlyList<(string, double, double)> Formaty = new (string, double, double)[]
    {
        ("A4", 210, 297), ("A3", 297, 420), ("A2", 420, 594), ("A1", 594, 841), ("A0", 841, 1189)
    };

    /// <summary>Montuje elementy <paramref name="k"/> na kartce; <paramref name="mapaDla"/> daje dla mapy jej
    /// warstwę i opcje projektanta (skala, green, arkusze); <paramref name="opcjePol"/> (gdy podane) podstawia w
    /// etykietach pola wydruku jak przy wydruku; <paramref name="uwagi"/> przyjmuje wycinki, których nie dało się
    /// wziąć z założonego źródła.</summary>
    public static byte[] Zloz(KompozycjaWydruku k, Func<ElementMapy, (IEnumerable<ObiektGml> warstwa, RendererSvg.OpcjeWydruku opcje)> mapaDla,
        Func<RendererSvg.OpcjeWydruku>? opcjePol = null, List<string>? uwagi = null)
    {
        // Sheet size in millimetres; every drawing routine receives H so it can flip top-down
        // millimetres into the bottom-up PDF y axis.
        double W = k.SzerokoscMm, H = k.WysokoscMm;
        var tresc = new StringBuilder();
        // Wrapped in q/Q so the white fill colour does not carry over to later operators.
        tresc.Append($"q 1 1 1 rg 0 0 {L(W * MmNaPt)} {L(H * MmNaPt)} re f Q\n"); // kartka (jak na wydruku)

        // Named image resources shared by map and image elements, passed whole to `ZlozPdf`.
        var zasoby = new List<(string, ObrazPdf)>();
        // One georeference string per map that produced one.
        var widoki = new List<string>();
        RendererSvg.OpcjeWydruku? poleBazowe = null;
        
        // Sprawdź czy jakakolwiek etykieta lub komórka tabeli zawiera tag pola wydruku — jeśli tak, utwórz opcje pól.
        if (opcjePol != null &&
            (k.Elementy.OfType<ElementEtykiety>().Any(e => e.Tekst.Contains('{')) ||
             k.Elementy.OfType<ElementTabelki>().Any(tb => tb.Komorki.Any(c => c.Tekst.Contains('{')))))
        {
            // Base field options are built once, with the sheet size and the first map's scale (0
            // when there are no maps); labels and table cells then override only the scale.
            var mapa = k.Mapy.FirstOrDefault();
            poleBazowe = opcjePol() with { SzerokoscMm = W, WysokoscMm = H, Skala = mapa?.Skala ?? 0 };
        }

        // The 1-based counter advances before the size check, so skipped elements still use up a
        // number and the names `M{nr}` and `K{nr}` stay distinct per element.
        int nr = 0;
        foreach (var el in k.Elementy)
        {
            nr++;
            // Elements with a zero or negative size are skipped; element types missing from the
            // switch below are ignored as well.
            if (el.SzerMm <= 0 || el.WysMm <= 0) continue;
            switch (el)
            {
                case ElementMapy m:
                    RysujMape(tresc, m, nr, W, H, mapaDla, zasoby, widoki, uwagi); break;
                case ElementRamki r:
                    RysujRamke(tresc, r, H); break;
                case ElementEtykiety g:
                    // A label takes the scale of the map it is linked to, falls back to the first
                    // map and then to 0; when no field options were built, the text is drawn
                    // unchanged.
                    RysujEtykiete(tresc, g, H, poleBazowe is null ? null
                        : poleBazowe.Value with { Skala = (k.Mapa(g.MapaId) ?? k.Mapy.FirstOrDefault())?.Skala ?? 0 }, k); break;
                case ElementStrzalki st:
                    RysujStrzalke(tresc, st, H, st.Obrot(k)); break;
                case ElementObrazu o:
                    RysujObraz(tresc, o, nr, H, zasoby); break;
                case ElementPieczatki p:
                    RysujPieczatke(tresc, p, H); break;
                case ElementTabelki tb:
                    RysujTabelke(tresc, tb, H, k, poleBazowe); break;
                case ElementWykazuGruntowego w:
                    RysujTabele(tresc, w, H); break;
            }
        }

        // All map views are joined with spaces into a single entry because the document has one
        // page; without maps, null is passed.
        var georef = widoki.Count != 0 ? new List<string> { string.Join(" ", widoki) } : null;
        // The page is passed as a one-element list of content strings, and the width and height
        // are converted to points.
        return RendererPdf.ZlozPdf([tresc.ToString()], W * MmNaPt, H * MmNaPt, georef, null, true, zasoby, null);
    }

    /// <summary>
    /// Draws one map element into its frame, then adds an optional white background, an ellipse
    /// clip, a frame and a north arrow spanning the frame, and finally registers the map's
    /// resources and georeference.
    /// </summary>
    private static void RysujMape(StringBuilder tresc, ElementMapy m, int nr, double W, double H,
        Func<ElementMapy, (IEnumerable<ObiektGml> warstwa, RendererSvg.OpcjeWydruku opcje)> mapaDla,
        List<(string, ObrazPdf)> zasoby, List<string> widoki, List<string>? uwagi)
    {
        // Stricter than the check in `Zloz`: a frame under 1 mm or a scale below 1 draws nothing.
        if (m.SzerMm < 1 || m.WysMm < 1 || m.Skala < 1) return;
        // The caller supplies the layer objects and the designer's options; the options' mask is
        // the current clip source.
        var (warstwa, b) = mapaDla(m);
        IReadOnlyList<IReadOnlyList<Wspolrzedna>>? maska = null;
        // Mask choice follows a fixed order: the current mask from the options, otherwise the copy
        // stored on the element (with a note), otherwise no mask (also with a note); `uwagi` may
        // be null, and then the notes are dropped.
        if (m.Wycinek != ZrodloWycinka.Brak)
        {
            if (b.Maska is { Count: > 0 } z)             // z bieżącego wycinka — zapamiętany jako kopia
            {
                maska = z;
                // The current mask is copied onto the element as [X, Y] pairs, so a later
                // composition without a mask source can fall back to this copy.
                m.KopiaWycinka = z.Select(r => r.Select(p => new double[] { p.X, p.Y }).ToList()).ToList();
            }
            else if (m.KopiaWycinka is { Count: > 0 } k) // z zapamiętanej kopii
            {
                // Rebuilds points from the stored pairs, with index 0 as X and index 1 as Y,
                // matching the layout written above.
                maska = k.Select(r => (IReadOnlyList<Wspolrzedna>)r.Select(p => new Wspolrzedna(p[0], p[1])).ToList()).ToList();
                uwagi?.Add(m.Wycinek == ZrodloWycinka.Warstwa
                    ? m.Nazwa + ": nie ma warstwy „" + m.WycinekWarstwa + "” albo figur powierzchniowych na niej — wycinek z ostatniej zapamiętanej kopii."
                    : m.Nazwa + ": żadna figura nie jest oznaczona jako maska wydruku — wycinek z ostatniej zapamiętanej kopii.");
            }
            else uwagi?.Add(m.Nazwa + ": wycinek treści ustawiony, ale nie ma z czego go wziąć — mapa bez wycinka.");
        }
        // The map is laid out on a page as large as the sheet, and its margins are the gaps around
        // the element frame. For example, W 297, XMm 20 and SzerMm 100 give a left margin of 20
        // and a right margin of 177. Negative gaps become 0, and sheets, background, header,
        // footer and border are turned off because the composition draws its own.
        var d = b with
        {
            SzerokoscMm = W, WysokoscMm = H,
            MarginesLewyMm = Math.Max(0, m.XMm), MarginesGornyMm = Math.Max(0, m.YMm),
            MarginesPrawyMm = Math.Max(0, W - m.XMm - m.SzerMm), MarginesDolnyMm = Math.Max(0, H - m.YMm - m.WysMm),
            Srodek = m.Srodek, Skala = m.Skala, ObrotStopni = m.ObrotStopni,
            Arkusze = null, BezTla = true, Metryczka = false, Naglowek = "", Stopka = "", NapisyWzorca = null, Obramowanie = false,
            StrzalkaPolnocy = m.StrzalkaPolnocy, SiatkaKwadratow = m.SiatkaKwadratow, Podzialka = m.Podzialka,
            Maska = maska
        };
        // Each map gets its own tag `M{nr}`, derived from the element's position in the
        // composition.
        var st = RendererPdf.RenderujStrony(warstwa, d, $"M{nr}");
        // With no rendered page, nothing is drawn and neither resources nor georeference are
        // added.
        if (st.Strony.Count == 0) return;
        bool elipsa = m.Ksztalt == KsztaltKadru.Elipsa;
        // The white background is painted before the map content so that it sits underneath; a
        // rectangle's bottom-left y is H − YMm − WysMm.
        if (m.BialeTlo)
            tresc.Append("q 1 1 1 rg ").Append(elipsa
                ? SciezkaElipsy(m, H)
                : $"{L(m.XMm * MmNaPt)} {L((H - m.YMm - m.WysMm) * MmNaPt)} {L(m.SzerMm * MmNaPt)} {L(m.WysMm * MmNaPt)} re ")
              .Append("f Q\n");
        // The ellipse becomes a clip path (W n, no paint) inside q, and the Q after the map
        // content restores the unclipped state.
        if (elipsa)
            tresc.Append("q ").Append(SciezkaElipsy(m, H)).Append("W n\n");
        // Only the first rendered page is used.
        tresc.Append(st.Strony[0]);
        if (elipsa)
            tresc.Append("Q\n");                 // cofnij przycięcie
        // A frame that follows the outline is drawn only when there is an ellipse or a mask to
        // follow; otherwise the plain rectangular frame in the else branch applies.
        if (m.Ramka && m.SzerokoscRamkiMm > 0 && m.RamkaPoObrysie && (elipsa || maska != null))
        {
            // ramka po obrysie kadru: po elipsie i/lub po obrysie maski
            double gr = m.SzerokoscRamkiMm * MmNaPt;
            tresc.Append("q ").Append(Rgb(m.KolorRamki, false)).Append($"[] 0 d 1 j {L(gr)} w\n");
            if (elipsa) tresc.Append(SciezkaElipsy(m, H)).Append("S\n");
            if (maska != null)
            {
                tresc.Append("q ");
                // The mask outline is clipped to the ellipse or to the frame rectangle, so parts
                // of the mask outside the map window leave no stroke.
                if (elipsa) tresc.Append(SciezkaElipsy(m, H)).Append("W n ");   // obwódka maski tylko wewnątrz elipsy
                else tresc.Append($"{L(m.XMm * MmNaPt)} {L((H - m.YMm - m.WysMm) * MmNaPt)} {L(m.SzerMm * MmNaPt)} {L(m.WysMm * MmNaPt)} re W n ");
                foreach (var r in maska)
                {
                    for (int i = 0; i < r.Count; i++)
                    {
                        // Each mask ring is projected with `NaKartke` and closed with h; all rings
                        // are stroked together by the one S below.
                        var (x, y) = NaKartke(m, r[i], H);
                        tresc.Append($"{L(x)} {L(y)} {(i == 0 ? "m" : "l")} ");
                    }
                    tresc.Append("h ");
                }
                tresc.Append("S Q\n");
            }
            tresc.Append("Q\n");
        }
        else if (m.Ramka && m.SzerokoscRamkiMm > 0)
        {
            // The rectangle grows by half the stroke width on every side, so the stroke lies just
            // outside the map window: with 1 mm, the path starts at XMm − 0.5 and the ink covers
            // XMm − 1 to XMm.
            double gr = m.SzerokoscRamkiMm, o = gr / 2;
            double x = (m.XMm - o) * MmNaPt, y = (H - m.YMm - m.WysMm - o) * MmNaPt;
            tresc.Append($"q {Rgb(m.KolorRamki, false)}[] 0 d 0 j {L(gr * MmNaPt)} w {L(x)} {L(y)} {L((m.SzerMm + gr) * MmNaPt)} {L((m.WysMm + gr) * MmNaPt)} re S Q\n");
        }
        // Drawn after the frame so that the arrow stays on top.
        if (m.StrzalkaPrzezKadr) StrzalkaPrzezKadr(tresc, m, H, elipsa);  // na wierzchu — przez cały kadr
        zasoby.AddRange(st.Zasoby);
        // Only the first georeference string is kept, and only when it is non-empty.
        if (st.Georeferencje.Count > 0 && st.Georeferencje[0].Length > 0) widoki.Add(st.Georeferencje[0]);
    }

    /// <summary>Strzałka północy przez cały kadr mapy: trzon od obrysu kadru z grotem na północy, przedłużenie
    /// na południe i litera N — obrócone o obrót mapy.</summary>
    private static void StrzalkaPrzezKadr(StringBuilder t, ElementMapy m, double H, bool elipsa)
    {
        // wszystko w mm kartki, obrócone o obrót mapy
        var (cx, cy) = (m.XMm + m.SzerMm / 2, m.YMm + m.WysMm / 2);
        // The map rotation is converted to radians; u is the north direction on the sheet and n is
        // perpendicular to it.
        double rad = m.ObrotStopni * Math.PI / 180;
        // In top-down sheet millimetres, a 0° rotation gives u = (0, −1), pointing up the sheet,
        // and n = (1, 0), pointing right.
        double ux = -Math.Sin(rad), uy = -Math.Cos(rad), nx = -uy, ny = ux;
        (double, double) P(double d, double sx = 0)
            => (cx + ux * d + nx * sx, cy + uy * d + ny * sx);    // wzdłuż osi północy od środka, sx w poprzek
        // Converts sheet millimetres with y downward into PDF points with y upward.
        string Q((double, double) q) => $"{L(q.Item1 * MmNaPt)} {L((H - q.Item2) * MmNaPt)}";   // mm kartki → PDF
        double pa = m.SzerMm / 2, pb = m.WysMm / 2;               // półosie kadru
        // ext is the distance from the frame centre to the frame edge along the north axis. For
        // the ellipse it is 1/√(ux²/a² + uy²/b²); for the rectangle it is the nearer of the two
        // side hits, and an axis parallel to a side is excluded through MaxValue. For 0° with
        // half-axes 50 and 30, both give ext = 30.
        double ext = elipsa                                       // do obrysu kadru wzdłuż tej osi
            ? 1 / Math.Sqrt(ux * ux / (pa * pa) + uy * uy / (pb * pb))
            : Math.Min(Math.Abs(ux) < 1e-9 ? double.MaxValue : pa / Math.Abs(ux),
                       Math.Abs(uy) < 1e-9 ? double.MaxValue : pb / Math.Abs(uy));
        // All arrow parts scale with wy, which is the smaller half-axis clamped to 10–30 mm: a 100
        // × 60 frame gives wy = 30 and a shaft of 38.1 mm beyond the edge.
        double wy = Math.Clamp(Math.Min(pa, pb), 10, 30);
        double gr = 1.27 * wy, mn = 0.075 * wy, bb = 0.21 * wy, ld = 0.18 * wy, gan = 0.8 * wy, db = 0.19 * wy;
        double litera = 0.41 * wy;
        double swys = litera / 0.718, nrozm = 0.722 * swys;
        // The letter N is placed on the south side, db + litera past the frame edge, and shifted
        // sideways by half of nrozm so that it sits centred on the axis.
        var n = P(-ext - db - litera, -nrozm / 2);                // położenie litery N
        // The y direction is flipped because the text matrix below is in bottom-up PDF space.
        double ucx = ux, ucy = -uy;                               // kierunki w układzie PDF (oś y w górę)
        // Black stroke and fill, round caps, mitre joins and a 0.3 mm line for all arrow parts.
        t.Append($"q 0 0 0 RG 0 0 0 rg [] 0 d 1 J 0 j {L(0.3 * MmNaPt)} w\n");
        // The shaft starts at the frame edge and runs gr millimetres further north to the tip.
        t.Append($"{Q(P(ext))} m {Q(P(ext + gr))} l S\n");        // trzon północ → grot
        double gtop = ext + mn;
        // The head is an open polyline from the tip back to ext + mn, going bb to one side and ld
        // to the other.
        t.Append($"{Q(P(ext + gr))} m {Q(P(gtop, -bb))} l {Q(P(gtop, ld))} l S\n"); // grot
        // The southern extension starts at the opposite frame edge and runs gan millimetres
        // outward.
        t.Append($"{Q(P(-ext))} m {Q(P(-ext - gan))} l S\n");     // trzon południe
        // The text matrix rotates the glyph with the map: at 0°, ucx is 0 and ucy is 1, which
        // gives an upright letter swys millimetres high.
        t.Append($"BT /F2 1 Tf {L(ucy * swys * MmNaPt)} {L(-ucx * swys * MmNaPt)} {L(ucx * swys * MmNaPt)} {L(ucy * swys * MmNaPt)} {L(n.Item1 * MmNaPt)} {L((H - n.Item2) * MmNaPt)} Tm (N) Tj ET\nQ\n");
    }

    /// <summary>Obrys elipsy wpisanej w kadr — krzywe Béziera ze stałą 0,5523.</summary>
    private static string SciezkaElipsy(ElementMapy m, double H)
    {
        // Half-axes and centre in points, with the centre's y flipped through H.
        double a = m.SzerMm / 2 * MmNaPt, b = m.WysMm / 2 * MmNaPt;
        double cx = (m.XMm + m.SzerMm / 2) * MmNaPt, cy = (H - m.YMm - m.WysMm / 2) * MmNaPt;
        // The factor 0.5522847498 sets the control-point offset, so that four cubic arcs
        // approximate a quarter ellipse each.
        double ka = a * 0.5522847498, kb = b * 0.5522847498;
        // The path starts at the rightmost point, runs counter-clockwise through top, left and
        // bottom, and closes with h; the caller appends the paint or clip operator.
        return $"{L(cx + a)} {L(cy)} m {L(cx + a)} {L(cy + kb)} {L(cx + ka)} {L(cy + b)} {L(cx)} {L(cy + b)} c " +
               $"{L(cx - ka)} {L(cy + b)} {L(cx - a)} {L(cy + kb)} {L(cx - a)} {L(cy)} c {L(cx - a)} {L(cy - kb)} {L(cx - ka)} {L(cy - b)} {L(cx)} {L(cy - b)} c " +
               $"{L(cx + ka)} {L(cy - b)} {L(cx + a)} {L(cy - kb)} {L(cx + a)} {L(cy)} c h ";
    }

    /// <summary>Punkt (m) → kartka w punktach PDF (oś y w górę).</summary>
    public static (double X, double Y) NaKartke(ElementMapy m, Wspolrzedna p, double H)
    {
        // Metres of terrain per sheet millimetre, so scale 1000 gives 1; the floor at 1 avoids
        // dividing by zero.
        double metrowNaMm = Math.Max(1, m.Skala) / 1000.0;
        // Y is easting and X is northing here: easting grows to the right, and northing is negated
        // because sheet y grows downward. At scale 1000, a point 50 m east of the centre lies 50
        // mm right of the frame centre.
        double dx = (p.Y - m.SrodekE) / metrowNaMm, dy = -(p.X - m.SrodekN) / metrowNaMm;   // wschód w prawo, północ w górę
        double th = m.ObrotStopni * Math.PI / 180, c = Math.Cos(th), s = Math.Sin(th);
        // Rotates the offset by the map rotation before adding it to the frame centre.
        double ex = c * dx + s * dy, ey = -s * dx + c * dy;
        double xM = m.XMm + m.SzerMm / 2 + ex;                        // obrót o obrót mapy wokół środka kadru
        double yM = m.YMm + m.WysMm / 2 + ey;
        // Flips the sheet millimetres into PDF points.
        return (xM * MmNaPt, (H - yM) * MmNaPt);
    }

    /// <summary>
    /// Uses only the low 24 bits as R, G and B and ignores alpha: 0xFF0080FF gives "0 0.502 1 RG "
    /// for a stroke or the same triple with rg for a fill.
    /// </summary>
    private static string Rgb(uint argb, bool wypelnienie) =>
        $"{L(((argb >> 16) & 0xFF) / 255.0)} {L(((argb >> 8) & 0xFF) / 255.0)} {L((argb & 0xFF) / 255.0)} {(wypelnienie ? "rg" : "RG")} ";

    /// <summary>Styl linii → zakończenia i wzór kreski w strumieniu PDF (długości liczone z grubości w mm).</summary>
    internal static string WzorKreski(StylLinii styl, double gruboscMm)
    {
        string P(double mm) => L(mm * MmNaPt);           // mm → pt
        // A floor of 0.1 mm keeps dash lengths positive for hairlines.
        double g = Math.Max(gruboscMm, 0.1);
        // Dash lengths scale with line weight but have fixed minimums: at 0.3 mm, the dashed style
        // gives max(2.5, 1.8) = 2.5 mm on and max(1.2, 0.9) = 1.2 mm off. Solid and unknown styles
        // get butt caps and no dash.
        return styl switch
        {
            StylLinii.Kreskowana => $"0 J [{P(Math.Max(2.5, 6 * g))} {P(Math.Max(1.2, 3 * g))}] 0 d ",
            // kropki jako kreski zerowej długości z okrągłym zakończeniem — deseń [0 x]
            StylLinii.Kropkowana => $"1 J [0 {P(Math.Max(0.8, 2.5 * g))}] 0 d ",
            StylLinii.KreskaKropka => $"1 J [{P(Math.Max(3, 7 * g))} {P(Math.Max(1, 2.5 * g))} 0 {P(Math.Max(1, 2.5 * g))}] 0 d ",
            _ => "0 J [] 0 d "
        };
    }

    // ---- elementy kreślone wprost ----

    private static void RysujRamke(StringBuilder t, ElementRamki r, double H)
    {
        double x = r.XMm * MmNaPt, y = (H - r.YMm - r.WysMm) * MmNaPt;
        double w = r.SzerMm * MmNaPt, h = r.WysMm * MmNaPt;
        t.Append("q\n");
        // The fill is drawn only when the colour's alpha byte is above zero.
        if (r.Wypelnienie is { } wyp && (wyp >> 24) > 0)
        {
            // Alpha selects one of ten graphics states by rounding to tenths: alpha 128 gives
            // 5.02, which becomes GS5, and even alpha 1 is lifted to GS1.
            int gs = Math.Clamp((int)Math.Round(((wyp >> 24) / 255.0) * 10), 1, 10);
            t.Append($"q /GS{gs} gs {Rgb(wyp, true)}{L(x)} {L(y)} {L(w)} {L(h)} re f Q\n");
        }
        if (r.GruboscMm > 0)
        {
            // The stroke rectangle is inset by half the line width so that the line stays inside
            // the frame; for a line thicker than the frame, the width and height clamp to 0.
            double gr = r.GruboscMm * MmNaPt, o = gr / 2;
            t.Append($"{Rgb(r.KolorLinii, false)}{L(gr)} w 0 j {WzorKreski(r.Styl, r.GruboscMm)}" +
                     $"{L(x + o)} {L(y + o)} {L(Math.Max(0, w - gr))} {L(Math.Max(0, h - gr))} re S\n");
        }
        t.Append("Q\n");
    }

    /// <summary>Łamie tekst etykiety na wiersze po szerokości ramki — zawijanie przez metrykę wbudowanych krojów.</summary>
    public static List<string> WierszeEtykiety(string tekst, double rozmiarPt, bool pogrubienie, double szerMm)
        => WierszeEtykiety(tekst, rozmiarPt, new Pismo(KrojPisma.Helvetica, pogrubienie), szerMm);

    /// <summary>Łamie tekst na wiersze po szerokości ramki <paramref name="szerMm"/> — przez metrykę wybranego kroju.</summary>
    public static List<string> WierszeEtykiety(string tekst, double rozmiarPt, Pismo pismo, double szerMm)
    {
        // Wraps greedily: the text is split into paragraphs on any line break and into words on
        // single spaces, and each word joins the current line while the measured width stays
        // within the frame width.
        var wiersze = new List<string>();
        double maks = szerMm * MmNaPt;
        foreach (string akap in tekst.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var slowa = akap.Split(' ');
            var wiersz = new StringBuilder();
            foreach (string w in slowa)
            {
                string prob = wiersz.Length == 0 ? w : wiersz + " " + w;
                // The first word of a line is always accepted, so a word wider than the frame
                // stands alone on an overflowing line.
                if (wiersz.Length > 0 && StronaPdf.Szerokosc(prob, rozmiarPt, pismo) > maks)
                {
                    wiersze.Add(wiersz.ToString());
                    wiersz.Clear().Append(w);
                }
                else wiersz.Clear().Append(prob);
            }
            // Every paragraph adds at least one line, so an empty paragraph becomes an empty line
            // and an empty text returns one empty string.
            wiersze.Add(wiersz.ToString());
        }
        return wiersze;
    }

    /// <summary>
    /// Draws a wrapped label inside its frame, with horizontal and vertical alignment and a
    /// baseline computed per line.
    /// </summary>
    private static void RysujEtykiete(StringBuilder t, ElementEtykiety e, double H, RendererSvg.OpcjeWydruku? pola,
        KompozycjaWydruku? k = null)
    {
        // Scale tokens are resolved before the other fields; without field options, the text is
        // drawn as stored.
        string tekst = pola is null ? e.Tekst : PodstawPola(SkaleMap(e.Tekst, k), pola.Value);
        if (string.IsNullOrWhiteSpace(tekst) || e.RozmiarPt <= 0) return;
        double rozmiar = e.RozmiarPt;
        var wiersze = WierszeEtykiety(tekst, rozmiar, e.Pismo, e.SzerMm);
        double liniaPt = rozmiar * Interlinia;
        double tekstWys = wiersze.Count * liniaPt;
        double ramkaWys = e.WysMm * MmNaPt;
        // yOd is the gap from the frame top to the text block; if the text is taller than the
        // frame, it turns negative and the text overflows upward for centre or bottom alignment.
        double yOd = e.Pionowo switch
        {
            WyrownaniePionowe.Srodek => (ramkaWys - tekstWys) / 2,
            WyrownaniePionowe.Dol => ramkaWys - tekstWys,
            _ => 0
        };
        double ramkaX = e.XMm * MmNaPt, ramkaSzer = e.SzerMm * MmNaPt;
        double yGora = (H - e.YMm) * MmNaPt;               // górna krawędź ramki na osi PDF (oś y w górę)
        // Strips the fill operator from "r g b rg ", leaving only the colour triple that
        // `Kawalkami` expects.
        string kolor = Rgb(e.Kolor, true).Replace(" rg ", "");   // operator wypełnienia doda się sam
        t.Append("q\n");
        for (int i = 0; i < wiersze.Count; i++)
        {
            // Empty lines still use up their line slot through i, so they leave a gap.
            if (wiersze[i].Length == 0) continue;          // pusty wiersz — tylko odstęp
            double szer = StronaPdf.Szerokosc(wiersze[i], rozmiar, e.Pismo);
            double x = e.Wyrownanie switch
            {
                WyrownanieTekstu.Srodek => ramkaX + (ramkaSzer - szer) / 2,
                WyrownanieTekstu.Prawo => ramkaX + ramkaSzer - szer,
                _ => ramkaX
            };
            // The baseline sits below the frame top by the alignment gap, the earlier lines, half
            // the extra leading and 0.78 of the font size. For 10 pt text with 12 pt spacing, the
            // first baseline is 1 + 7.8 = 8.8 pt below the top.
            double yLinii = yGora - yOd - i * liniaPt - (liniaPt - rozmiar) / 2 - rozmiar * 0.78;
            StronaPdf.Kawalkami(t, wiersze[i], x, yLinii, rozmiar, e.Pismo, kolor);
        }
        t.Append("Q\n");
    }

    /// <summary>Zastępuje żetony <c>{skala:Nazwa}</c> wartościami skali mianownika ze słownika map.</summary>
    public static string SkaleMap(string tekst, KompozycjaWydruku? k)
    {
        // The quick case-insensitive test skips the regex when no scale token is present, and a
        // null composition leaves the text unchanged.
        if (k == null || !tekst.Contains("{skala:", StringComparison.OrdinalIgnoreCase)) return tekst;
        return System.Text.RegularExpressions.Regex.Replace(tekst, @"\{skala:([^}]*)\}", m =>
        {
            string nazwa = m.Groups[1].Value.Trim();
            // The first map whose trimmed name matches case-insensitively is used; an unknown name
            // is replaced by "?", so "{skala:Plan}" gives "500" for a map named Plan at scale 500.
            var mapa = k.Mapy.FirstOrDefault(x => string.Equals(x.Nazwa.Trim(), nazwa, StringComparison.OrdinalIgnoreCase));
            return mapa != null ? mapa.Skala.ToString(System.Globalization.CultureInfo.InvariantCulture) : "?";
        }, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    /// <summary>Tabelka jako ramka z regulowaną liniaturą; pola wydruku podstawiane tak jak w etykiecie,
    /// skala słownika map — żeton <c>{skala:Nazwa}</c>.</summary>
    private static void RysujTabelke(StringBuilder t, ElementTabelki tb, double H, KompozycjaWydruku k, RendererSvg.OpcjeWydruku? pola)
    {
        // P converts a top-down millimetre point to points; Prost builds a rectangle whose PDF
        // origin is the lower corner at y1.
        string P(double xMm, double yMm) =>                // mm strony (górny-lewy) → pkt PDF (y do dołu kartki)
            $"{L(xMm * MmNaPt)} {L((H - yMm) * MmNaPt)}";
        string Prost(double x0, double y0, double x1, double y1) =>
            $"{L(x0 * MmNaPt)} {L((H - y1) * MmNaPt)} {L((x1 - x0) * MmNaPt)} {L((y1 - y0) * MmNaPt)} re";
        // Reordered before the edges are read; kx and ky hold cumulative edge positions, so index
        // Kolumna + Kolumn is the right edge of a cell spanning several columns.
        tb.Uporzadkuj();
        var kx = tb.KrawedzieX(); var ky = tb.KrawedzieY();
        t.Append("q\n");
        foreach (var kom in tb.Komorki)                    // tło i tekst każdej komórki
        {
            double x0 = kx[kom.Kolumna], x1 = kx[kom.Kolumna + kom.Kolumn];
            double y0 = ky[kom.Wiersz], y1 = ky[kom.Wiersz + kom.Wierszy];
            // Only the presence of alpha is checked, and the background is painted with the RGB
            // part alone.
            if (kom.Tlo is { } tlo && (tlo >> 24) > 0)
                t.Append("q ").Append(Rgb(tlo, true)).Append(Prost(x0, y0, x1, y1)).Append(" f Q\n");
            // Each cell takes the scale of the table's linked map, falling back to the first map
            // and then to 0.
            string tekst = pola is null ? kom.Tekst
                : PodstawPola(SkaleMap(kom.Tekst, k), pola.Value with { Skala = (k.Mapa(tb.MapaId) ?? k.Mapy.FirstOrDefault())?.Skala ?? 0 });
            if (string.IsNullOrWhiteSpace(tekst)) continue;
            double marg = tb.MarginesMm, szer = (x1 - x0) - 2 * marg, wys = (y1 - y0) - 2 * marg;
            // Cells with 1 mm or less of inner space after margins get no text.
            if (szer <= 1 || wys <= 1) continue;
            var pismo = new Pismo(tb.Kroj, kom.Pogrubienie, kom.Kursywa);
            double pt = kom.RozmiarPt > 0 ? kom.RozmiarPt : tb.RozmiarPt;
            // Splits on line breaks and wraps each line to the inner width, except lines
            // containing a tab, which stay whole for the two-column layout.
            List<string> Wiersze(double p) => tekst.Replace("\r\n", "\n").Split('\n')
                .SelectMany(a => a.Contains('\t')
                    ? (IEnumerable<string>)[a]             // linia z tabulacją — bez zawijania
                    : WierszeEtykiety(a, p, pismo, szer)).ToList();
            // Checks the height first, then whether the widest left part plus a gap of 0.8 × size,
            // plus each right part, fits within the width.
            bool Miesci(List<string> ws, double p)
            {
                if (ws.Count * p * Interlinia / MmNaPt > wys) return false;
                // wiersze z tabulacją: lewa część i prawa część razem muszą się zmieścić w szerokości
                var lt = ws.Where(w => w.Contains('\t')).ToList();
                if (lt.Count == 0) return true;
                double lewa = lt.Max(w => StronaPdf.Szerokosc(w[..w.IndexOf('\t')], p, pismo)) + p * 0.8;
                return lt.All(w => lewa + StronaPdf.Szerokosc(w[(w.IndexOf('\t') + 1)..], p, pismo) <= szer * MmNaPt);
            }
            var ws = Wiersze(pt);
            // With fitting on, the size shrinks by 8% per step until the text fits or 4 pt is
            // reached: 10, then 9.2, then 8.464 pt, re-wrapping each time.
            while (tb.Dopasuj && pt > 4 && !Miesci(ws, pt)) { pt = Math.Max(4, pt * 0.92); ws = Wiersze(pt); }   // ×0,92 aż zmieści wys i szer
            double lin = pt * Interlinia, blok = ws.Count * lin / MmNaPt;
            double y = kom.Pionowo switch { WyrownaniePionowe.Srodek => (wys - blok) / 2, WyrownaniePionowe.Dol => wys - blok, _ => 0 };
            string kolor = Rgb(tb.KolorTekstu, true).Replace(" rg ", "");
            // ty is the top of the text block in points, after the cell margin and the vertical
            // alignment gap.
            double ty = (H - y0 - marg - y) * MmNaPt;      // górna krawędź bloku tekstu
            // Each cell's text is clipped to its own rectangle, so overflow does not spill into
            // neighbouring cells.
            t.Append("q ").Append(Prost(x0, y0, x1, y1)).Append(" W n\n");
            // druga kolumna wierszy z tabulacją zaczyna się za najszerszą lewą częścią
            double lewaKol = ws.Where(w => w.Contains('\t')).Select(w => StronaPdf.Szerokosc(w[..w.IndexOf('\t')], pt, pismo)).DefaultIfEmpty(-1).Max();
            if (lewaKol >= 0) lewaKol += pt * 0.8;                                  // zapas pod \t
            for (int i = 0; i < ws.Count; i++)
            {
                if (ws[i].Length == 0) continue;                                   // pusty wiersz — tylko odstęp
                double tx = (x0 + marg) * MmNaPt, szerPt = szer * MmNaPt;
                double liniaBazowa = ty - i * lin - (lin - pt) / 2 - pt * 0.78;          // linia bazowa wiersza
                int tab = ws[i].IndexOf('\t');
                if (tab >= 0)
                {
                    StronaPdf.Kawalkami(t, ws[i][..tab], tx, liniaBazowa, pt, pismo, kolor);
                    // Only the first tab splits the line; any further tabs become spaces, and
                    // leading spaces of the right part are trimmed.
                    StronaPdf.Kawalkami(t, ws[i][(tab + 1)..].Replace('\t', ' ').TrimStart(), tx + lewaKol, liniaBazowa, pt, pismo, kolor);
                }
                else
                {
                    double sz = StronaPdf.Szerokosc(ws[i], pt, pismo);
                    double x = kom.Wyrownanie switch
                    {
                        WyrownanieTekstu.Srodek => tx + (szerPt - sz) / 2,
                        WyrownanieTekstu.Prawo => tx + szerPt - sz,
                        _ => tx
                    };
                    StronaPdf.Kawalkami(t, ws[i], x, liniaBazowa, pt, pismo, kolor);
                }
            }
            t.Append("Q\n");
        }
        // Projecting square caps make touching line ends overlap at the corners.
        t.Append($"{Rgb(tb.KolorLinii, false)}[] 0 d 2 J 0 j\n");   // linie wewnętrzne i obrys
        if (tb.GruboscLiniiMm > 0)
        {
            t.Append($"{L(tb.GruboscLiniiMm * MmNaPt)} w\n");
            foreach (var kom in tb.Komorki)
            {
                double x0 = kx[kom.Kolumna], x1 = kx[kom.Kolumna + kom.Kolumn];
                double y0 = ky[kom.Wiersz], y1 = ky[kom.Wiersz + kom.Wierszy];
                // Only inner lines are drawn here: a bottom line on the last row and a right line
                // on the last column are skipped, because the outline covers those edges.
                if (kom.LiniaDol && kom.Wiersz + kom.Wierszy < tb.LiczbaWierszy)
                    t.Append($"{P(x0, y1)} m {P(x1, y1)} l S\n");
                if (kom.LiniaPrawa && kom.Kolumna + kom.Kolumn < tb.LiczbaKolumn)
                    t.Append($"{P(x1, y0)} m {P(x1, y1)} l S\n");
            }
        }
        if (tb.GruboscObrysuMm > 0)
            t.Append($"{L(tb.GruboscObrysuMm * MmNaPt)} w {Prost(tb.XMm, tb.YMm, tb.XMm + tb.SzerMm, tb.YMm + tb.WysMm)} S\n");
        t.Append("Q\n");
    }

    /// <summary>Podstawia w tekście kody pól wydruku wartościami jak w wydruku; nieznane tagi zostają bez zmian —
    /// <see cref="PolaWydruku.Podstaw"/>.</summary>
    public static string PodstawPola(string tekst, RendererSvg.OpcjeWydruku o)
    {
        // Works line by line and leaves lines without "{" untouched; CRLF line breaks come back as
        // LF.
        if (!tekst.Contains('{')) return tekst;
        // przez wiersze — tak jak w wydruku
        return string.Join('\n', tekst.Replace("\r\n", "\n").Split('\n')
            .Select(w => w.Contains('{') ? PolaWydruku.Podstaw(w, o, 0, 1) : w));
    }

    /// <summary>Pamięć zdekodowanych obrazów — dekoder liczy raz, nie przy każdej stronie.</summary>
    private static readonly Dictionary<string, ObrazPdf?> PamiecObrazow = new();
    /// <summary>
    /// Guards the shared cache, because the dictionary is not safe for concurrent use.
    /// </summary>
    private static readonly object ZamekPamieci = new();
    /// <summary>
    /// Decodes an element's image once and caches it by key, falling back to the element id when
    /// the key is empty.
    /// </summary>
    private static ObrazPdf? ObrazDoPdf(ElementObrazu e)
    {
        string klucz = e.Klucz.Length > 0 ? e.Klucz : e.Id;  // błąd dekodowania nie jest zapamiętywany
        lock (ZamekPamieci) { if (PamiecObrazow.TryGetValue(klucz, out var juz)) return juz; }
        ObrazPdf? o = null;
        // A decoding exception is logged and treated as no image; because nothing is stored, the
        // next call tries again.
        try { o = ObrazPdf.ZDowolnychBajtow(e.Obraz.Bajty()); } catch (Exception ex) { Dziennik.Zapisz("Kreator — obraz „" + e.Nazwa + "”: " + ex.Message); }
        if (o == null) return null;
        // When 16 entries are reached, the whole cache is cleared before the new entry is stored.
        lock (ZamekPamieci) { if (PamiecObrazow.Count >= 16) PamiecObrazow.Clear(); PamiecObrazow[klucz] = o; }
        return o;
    }

    /// <summary>
    /// Places an image element as a named XObject scaled into its frame, optionally keeping its
    /// aspect ratio.
    /// </summary>
    private static void RysujObraz(StringBuilder t, ElementObrazu e, int nr, double H, List<(string, ObrazPdf)> zasoby)
    {
        ObrazPdf? o = ObrazDoPdf(e);
        if (o == null) return;
        double szer = e.SzerMm, wys = e.WysMm, x = e.XMm, y = e.YMm;
        // Fits the image inside the frame and centres it. For a 100 × 50 frame and a ratio of 1.5,
        // 2 > 1.5 gives a width of 75 and moves x by 12.5.
        if (e.ZachowajProporcje && e.Obraz.Proporcja > 0)
        {
            double prop = e.Obraz.Proporcja;               // dopasuj wewnątrz ramki, wyśrodkowany
            if (szer / wys > prop) { double nowa = wys * prop; x += (szer - nowa) / 2; szer = nowa; }
            else { double nowa = szer / prop; y += (wys - nowa) / 2; wys = nowa; }
        }
        // The name is unique per element, so the same picture used twice is registered as two
        // resources.
        string nazwa = $"K{nr}";
        zasoby.Add((nazwa, o));
        // The cm matrix scales the image's unit square to the fitted size and moves it to the
        // bottom-left corner in points.
        t.Append($"q {L(szer * MmNaPt)} 0 0 {L(wys * MmNaPt)} {L(x * MmNaPt)} {L((H - y - wys) * MmNaPt)} cm /{nazwa} Do Q\n");
    }

    /// <summary>
    /// Embeds a prepared table content stream, scaled uniformly to fit the element frame and
    /// clipped to it.
    /// </summary>
    private static void RysujTabele(StringBuilder t, ElementWykazuGruntowego e, double H)
    {
        var tab = e.Tabela;
        if (tab == null || tab.SzerMm <= 0 || tab.WysMm <= 0) return;
        // treść tabeli przeskalowana do ramki elementu i przycięta do niej
        double s = Math.Min(e.SzerMm / tab.SzerMm, e.WysMm / tab.WysMm);
        // The translation is chosen so that the table's top-left corner, taken from its own page
        // of height WysStronyMm, lands on the element's top-left corner.
        double x0 = (e.XMm - tab.XMm * s) * MmNaPt;
        double y0 = (H - e.YMm - (tab.WysStronyMm - tab.YMm) * s) * MmNaPt;
        // The outer q clips to the element frame, and the inner q applies the scale; both are
        // closed by the "Q Q" below.
        t.Append($"q {L(e.XMm * MmNaPt)} {L((H - e.YMm - e.WysMm) * MmNaPt)} {L(e.SzerMm * MmNaPt)} {L(e.WysMm * MmNaPt)} re W n\n");
        t.Append($"q {L(s)} 0 0 {L(s)} {L(x0)} {L(y0)} cm\n");
        t.Append(tab.Tresc);
        t.Append("Q Q\n");
    }

    /// <summary>Rozmiar pieczątki (szerokość, wysokość) dla podanych wierszy i wielkości pisma.</summary>
    public static (double Szerokosc, double Wysokosc) RozmiarPieczatki(IReadOnlyList<string> wiersze, double pt)
        => (PieczatkaPdf.Szerokosc(wiersze, pt), PieczatkaPdf.Wysokosc(wiersze, pt));

    /// <summary>Pieczątka tekstowa — wiersze wyśrodkowane w poziomie i całość wyśrodkowana w pionie w ramce elementu.</summary>
    private static void RysujPieczatke(StringBuilder t, ElementPieczatki e, double H)
    {
        // A missing or empty list of lines or a non-positive size draws nothing.
        var wiersze = e.Wiersze;
        if (wiersze == null || wiersze.Count <= 0 || e.RozmiarPt <= 0) return;
        double pt = e.RozmiarPt, krok = PieczatkaPdf.Wiersz(pt);
        double zajetaWys = RozmiarPieczatki(wiersze, pt).Wysokosc;
        // The block is centred vertically, and y is advanced by one line step before each line, so
        // it always holds that line's baseline in top-down millimetres.
        double y = e.YMm + (e.WysMm - zajetaWys) / 2;
        string kolor = Rgb(e.Kolor, true).Replace(" rg ", "");
        // Stamps always use regular Helvetica, whatever font the element has.
        var kroj = new Pismo(KrojPisma.Helvetica, false);
        foreach (string w in wiersze)
        {
            y += krok;
            // Blank lines are not drawn but still advance y.
            if (w.Trim().Length == 0) continue;
            double szerMm = StronaPdf.Szerokosc(w, pt, kroj) / MmNaPt;
            double x = e.XMm + (e.SzerMm - szerMm) / 2;
            StronaPdf.Kawalkami(t, w, x * MmNaPt, (H - y) * MmNaPt, pt, kroj, kolor);
        }
    }

    /// <summary>Strzałka północy ze znaku umownego, wpisana w kwadrat ramki elementu i obrócona o
    /// <paramref name="obrotStopni"/>.</summary>
    private static void RysujStrzalke(StringBuilder t, ElementStrzalki s, double H, double obrotStopni)
    {
        // Without a sign definition, nothing is drawn.
        ZnakUmowny? znak = StrzalkaPolnocy.Znak;
        if (znak == null) return;
        // The sign is drawn into a square whose side is the frame's smaller dimension, centred in
        // the frame.
        double rozmiar = Math.Min(s.SzerMm, s.WysMm);      // kwadrat w ramce elementu
        double cx = (s.XMm + s.SzerMm / 2) * MmNaPt;
        double cy = (H - s.YMm - s.WysMm / 2) * MmNaPt;   // środek ramki na osi PDF
        // The rotation is negated and converted to radians before it is passed to the sign
        // renderer.
        RendererPdf.ZnakDoPdf(t, znak, cx, cy, rozmiar, -obrotStopni * Math.PI / 180, 1);
    }
}
