/*
 * Builds PDF files byte by byte, without an external PDF library. RenderujStrony takes the page
 * drawings from RendererSvg.Rysuj and has DoPdf turn each drawing element into PDF content-stream
 * operators; the images found along the way go into one list that all pages share. ZlozPdf then
 * numbers the objects through PlikPdf: it reserves the catalog and page tree first, adds fonts,
 * the transparency states, the images and a single resource dictionary used by every page, and
 * then adds the pages. Only after the pages exist does it fill in the reserved objects. Finally it
 * writes the whole file with its cross-reference table.
 */
using System.IO.Compression;
using System.Text;

namespace DalviBex.Rdzen;

/// <summary>
/// Zapis PDF własnym kodem: strony ze strumieni treści, wbudowane kroje (Helvetica, Times, Courier z
/// polskimi literami, Symbol), stany przezroczystości GS1–GS10, obrazy jako XObject; mapa w skali
/// jako treść strony (<see cref="RenderujStrony"/>, <see cref="Renderuj"/>).
/// </summary>
public static partial class RendererPdf
{
    /// <summary>
    /// Składa plik PDF ze stron <paramref name="tresciStron"/> (strumienie treści) o rozmiarze
    /// <paramref name="szerPt"/> × <paramref name="wysPt"/> punktów (domyślnie A4 w pionie).
    /// <paramref name="georeferencje"/> — dla strony słowniki /VP (rzutnie z miarą /GEO), pusty — bez;
    /// <paramref name="tytul"/>, <paramref name="autor"/> — metadane dokumentu;
    /// <paramref name="kompresuj"/> — strumienie treści skompresowane (FlateDecode);
    /// <paramref name="zasoby"/> — obrazy wywoływane w treści przez <c>/Nazwa Do</c>;
    /// <paramref name="logo"/> — obraz zasobu <c>/Logo</c> (<see cref="StronaPdf.Obraz"/>).
    /// </summary>
    public static byte[] ZlozPdf(IReadOnlyList<string> tresciStron, double szerPt = 595.28, double wysPt = 841.89,
        IReadOnlyList<string>? georeferencje = null, string? tytul = null, bool kompresuj = false,
        IReadOnlyList<(string Nazwa, ObrazPdf Obraz)>? zasoby = null, string? autor = null, ObrazPdf? logo = null)
    {
        var pdf = new PlikPdf();
        int katalog = pdf.Zarezerwuj(), strony = pdf.Zarezerwuj();

        var pisma = new StringBuilder();
        // The Symbol resource gets a bare Type1 dictionary. Every other font is built by
        // SlownikPisma from the Pismo for that resource.
        foreach (var (zasob, nazwa) in Pisma())
            pisma.Append($"/{zasob} {pdf.Dodaj(zasob == StronaPdf.ZasobSymbol
                ? "<< /Type /Font /Subtype /Type1 /BaseFont /Symbol >>"
                : StronaPdf.SlownikPisma(nazwa, Pismo.ZZasobu(zasob)))} 0 R ");
        var stany = new StringBuilder();
        // GS1..GS10 set both fill (ca) and stroke (CA) opacity to i/10. Przezroczystosc picks from
        // these, so alpha is drawn in steps of 0.1.
        for (int i = 1; i <= 10; i++)
            stany.Append($"/GS{i} << /Type /ExtGState /ca {StronaPdf.L(i / 10.0)} /CA {StronaPdf.L(i / 10.0)} >> ");
        var obrazy = new StringBuilder();
        var wszystkie = (zasoby ?? []).ToList();
        if (logo != null) wszystkie.Add((StronaPdf.ZasobLogo, logo));
        // The logo goes after the caller's images, and DistinctBy keeps the first entry for each
        // name. A caller image already named like the logo resource therefore wins.
        foreach (var (nazwa, obraz) in wszystkie.DistinctBy(z => z.Nazwa))
            obrazy.Append($"/{nazwa} {DodajObraz(pdf, obraz)} 0 R ");
        int zasobyStron = pdf.Dodaj($"<< /ProcSet [/PDF /Text /ImageB /ImageC] /Font << {pisma}>> " +
                                    $"/ExtGState << {stany}>> /XObject << {obrazy}>> >>");

        var kids = new List<int>();
        for (int i = 0; i < tresciStron.Count; i++)
        {
            // The content is encoded as Latin-1, one byte per character.
            int tresc = pdf.DodajStrumien("", Encoding.Latin1.GetBytes(tresciStron[i]), kompresuj);
            // A page gets a /VP array only if it has an entry at the same index and that entry is
            // not empty.
            string vp = georeferencje is { } g && i < g.Count && g[i].Length > 0 ? $" /VP [{g[i]}]" : "";
            kids.Add(pdf.Dodaj($"<< /Type /Page /Parent {strony} 0 R /MediaBox [0 0 {StronaPdf.L(szerPt)} {StronaPdf.L(wysPt)}] " +
                               $"/Resources {zasobyStron} 0 R /Contents {tresc} 0 R{vp} >>"));
        }
        pdf.Ustaw(strony, $"<< /Type /Pages /Kids [{string.Join(" ", kids.Select(k => k + " 0 R"))}] /Count {kids.Count} >>");
        pdf.Ustaw(katalog, $"<< /Type /Catalog /Pages {strony} 0 R >>");
        var info = new StringBuilder("<< /Producer (DalviBex)");
        // The date uses local time and has no time-zone suffix.
        info.Append($" /CreationDate (D:{DateTime.Now:yyyyMMddHHmmss})");
        if (!string.IsNullOrEmpty(tytul)) info.Append(" /Title ").Append(Utf16(tytul));
        if (!string.IsNullOrEmpty(autor)) info.Append(" /Author ").Append(Utf16(autor));
        int inf = pdf.Dodaj(info.Append(" >>").ToString());
        return pdf.Zapisz(katalog, inf);
    }

    /// <summary>Strony mapy do wstawienia w PDF: strumienie treści, obrazy przez nie wywoływane i słowniki
    /// rzutni z georeferencją (pusty — bez).</summary>
    public sealed record StronyMapy(List<string> Strony, List<(string Nazwa, ObrazPdf Obraz)> Zasoby, List<string> Georeferencje);

    /// <summary>Wydruk mapy jako gotowy plik PDF (arkusz na stronę).</summary>
    public static byte[] Renderuj(IEnumerable<ObiektGml> obiekty, RendererSvg.OpcjeWydruku opcje)
    {
        // Image names start with "R", as in RI1, RI2 and so on. Page size is converted from
        // millimetres to points, and content streams are always compressed.
        var st = RenderujStrony(obiekty, opcje, "R");
        return ZlozPdf(st.Strony, opcje.SzerokoscMm * StronaPdf.PunktyNaMm, opcje.WysokoscMm * StronaPdf.PunktyNaMm,
            st.Georeferencje, opcje.Nazwa, true, st.Zasoby);
    }

    /// <summary>Wydruk mapy jako treści stron PDF; obrazy nazwane od <paramref name="prefiksZasobow"/>.</summary>
    public static StronyMapy RenderujStrony(IEnumerable<ObiektGml> obiekty, RendererSvg.OpcjeWydruku opcje, string prefiksZasobow)
    {
        // Zasoby is shared by all pages, so image names keep counting across pages. For example,
        // two images on sheet 1 are RI1 and RI2, and the first image on sheet 2 is RI3.
        var wynik = new StronyMapy([], [], []);
        foreach (var s in RendererSvg.Rysuj(obiekty, opcje))
        {
            var t = new StringBuilder();
            DoPdf(t, s.Elementy, s.H, prefiksZasobow, wynik.Zasoby);
            wynik.Strony.Add(t.ToString());
            // An empty string is still added, which keeps Georeferencje lined up index by index
            // with Strony.
            wynik.Georeferencje.Add(opcje.Georeferencja && opcje.Epsg > 0 ? Rzutnia(s, opcje.Epsg) : "");
        }
        return wynik;
    }

    /// <summary>Znak umowny w punkcie (<paramref name="cxPt"/>, <paramref name="cyPt"/>) strony PDF (oś y w górę), wpisany w
    /// kwadrat <paramref name="rozmiarMm"/>, obrócony o <paramref name="obrotRad"/> (dodatni — zgodnie z ruchem wskazówek
    /// zegara); grubości kresek razy <paramref name="skala"/>.</summary>
    public static void ZnakDoPdf(StringBuilder t, ZnakUmowny znak, double cxPt, double cyPt, double rozmiarMm, double obrotRad, double skala)
    {
        // RendererSvg.Znak only produces circles and paths, so the image list passed to DoPdf
        // below stays empty.
        var el = new List<RendererSvg.Element>();
        // strona „o wysokości 0”: y kartki = −y PDF
        RendererSvg.Znak(el, znak, cxPt / StronaPdf.PunktyNaMm, -cyPt / StronaPdf.PunktyNaMm, rozmiarMm, obrotRad, skala);
        // With page height 0, P computes (0 − y)·k. That gives back the original point: for cyPt =
        // 100, y = −100/k, so the point is again 100.
        DoPdf(t, el, 0, "", []);
    }

    private static string L(double v) => StronaPdf.L(v);

    /// <summary>
    /// Alpha is dropped and each channel is scaled to 0..1; for 0xFFD32F2F, red is 0xD3/255 ≈
    /// 0.827.
    /// </summary>
    private static string Rgb(uint argb, string op) =>
        $"{L(((argb >> 16) & 0xFF) / 255.0)} {L(((argb >> 8) & 0xFF) / 255.0)} {L((argb & 0xFF) / 255.0)} {op}";

    /// <summary>Stan przezroczystości (GS1–GS10) dla alfy koloru; pusty dla kryjącego.</summary>
    private static string Przezroczystosc(double krycie) =>
        krycie >= 0.999 ? "" : $"/GS{Math.Clamp((int)Math.Round(krycie * 10), 1, 10)} gs ";

    /// <summary>Elementy rysunku (mm kartki od góry) jako operatory PDF na stronie o wysokości <paramref name="h"/> mm.</summary>
    private static void DoPdf(StringBuilder t, List<RendererSvg.Element> elementy, double h, string prefiks, List<(string, ObrazPdf)> zasoby)
    {
        const double k = StronaPdf.PunktyNaMm;
        // Converts millimetres measured down from the top edge into points measured up from the
        // bottom edge.
        string P((double X, double Y) p) => $"{L(p.X * k)} {L((h - p.Y) * k)}";
        string Droga(List<List<(double X, double Y)>> czesci, bool zamknieta)
        {
            var sb = new StringBuilder();
            foreach (var c in czesci)
            {
                for (int i = 0; i < c.Count; i++) sb.Append(P(c[i])).Append(i == 0 ? " m " : " l ");
                if (zamknieta) sb.Append("h ");
            }
            return sb.ToString();
        }
        string Malowanie(uint? wyp, uint? obrys, double gr)
        {
            // The fill's alpha takes precedence, then the stroke's; with neither, the shape is
            // treated as opaque.
            var sb = new StringBuilder(Przezroczystosc(((wyp ?? obrys ?? 0xFF000000) >> 24) / 255.0));
            if (wyp is { } w) sb.Append(Rgb(w, "rg")).Append(' ');
            // Round joins and caps (1 j, 1 J) match the SVG output's stroke-linejoin and
            // stroke-linecap set to round.
            if (obrys is { } o) sb.Append(Rgb(o, "RG")).Append($" {L(gr * k)} w 1 j 1 J ");
            return sb.ToString();
        }
        // Paths are filled even-odd, so holes in polygons stay empty, matching fill-rule evenodd
        // in the SVG output. Circles use the nonzero rule.
        string Operator(uint? wyp, uint? obrys, bool parzyste) =>
            wyp != null && obrys != null ? (parzyste ? "B*" : "B") : wyp != null ? (parzyste ? "f*" : "f") : "S";
        foreach (var e in elementy)
        {
            switch (e)
            {
                case RendererSvg.Przyciecie p:
                    // W* n clips even-odd without painting. The q saves the graphics state so that
                    // the matching KoniecPrzyciecia (Q) removes the clip; this only works if clips
                    // and their ends are nested in balanced pairs.
                    t.Append("q ").Append(Droga(p.Obrys, true)).Append("W* n\n");
                    break;
                case RendererSvg.KoniecPrzyciecia:
                    t.Append("Q\n");
                    break;
                case RendererSvg.Sciezka p:
                    if (p.Wypelnienie == null && p.Obrys == null) break;
                    // An open path is only ever stroked, even if it has a fill colour.
                    var wyp = p.Zamknieta ? p.Wypelnienie : null;
                    t.Append("q ").Append(Malowanie(wyp, p.Obrys, p.GruboscMm));
                    // Dash lengths are converted to points, with phase 0.
                    if (p.KreskaMm is { Length: > 0 } kr) t.Append($"[{string.Join(" ", kr.Select(d => L(d * k)))}] 0 d ");
                    t.Append(Droga(p.Czesci, p.Zamknieta)).Append(Operator(wyp, p.Obrys, true)).Append(" Q\n");
                    break;
                case RendererSvg.Kolo c:
                    // 0.5522847498 is the standard Bézier constant for approximating a quarter
                    // circle; the circle is drawn as four cubic curves, one per quadrant.
                    double r = c.R, b = r * 0.5522847498;
                    (double, double) Q(double dx, double dy) => (c.X + dx, c.Y + dy);
                    t.Append("q ").Append(Malowanie(c.Wypelnienie, c.Obrys, c.GruboscMm))
                     .Append($"{P(Q(r, 0))} m {P(Q(r, b))} {P(Q(b, r))} {P(Q(0, r))} c {P(Q(-b, r))} {P(Q(-r, b))} {P(Q(-r, 0))} c ")
                     .Append($"{P(Q(-r, -b))} {P(Q(-b, -r))} {P(Q(0, -r))} c {P(Q(b, -r))} {P(Q(r, -b))} {P(Q(r, 0))} c h ")
                     .Append(Operator(c.Wypelnienie, c.Obrys, false)).Append(" Q\n");
                    break;
                case RendererSvg.Napis n:
                    if (n.Tekst.Length == 0) break;
                    // The start offset is 0 for left alignment, −width/2 for centred text and
                    // −width for right alignment. The cm matrix then rotates counter-clockwise
                    // about the anchor point, because the PDF y axis points up.
                    double x = -n.Wyrownanie * StronaPdf.Szerokosc(n.Tekst, n.Pt, n.Pismo) / 2, cos = Math.Cos(n.KatRad), sin = Math.Sin(n.KatRad);
                    t.Append("q ").Append(Przezroczystosc((n.Kolor >> 24) / 255.0))
                     .Append($"{L(cos)} {L(sin)} {L(-sin)} {L(cos)} {L(n.X * k)} {L((h - n.Y) * k)} cm ");
                    StronaPdf.Kawalkami(t, n.Tekst, x, 0, n.Pt, n.Pismo, Rgb(n.Kolor, "").TrimEnd());
                    t.Append("Q\n");
                    break;
                case RendererSvg.Obraz o:
                    // Bytes that ZDowolnychBajtow cannot read are skipped, and no image name is
                    // used up for them.
                    if (ObrazPdf.ZDowolnychBajtow(o.Bajty) is not { } obraz) break;
                    string nazwa = $"{prefiks}I{zasoby.Count + 1}";
                    zasoby.Add((nazwa, obraz));
                    // The cm matrix maps the image's unit square so that (0,0) lands on LD, (0,1)
                    // on LG and (1,1) on PG. The image is thus stretched over the parallelogram of
                    // its corners.
                    double lgx = o.LG.X * k, lgy = (h - o.LG.Y) * k, ldx = o.LD.X * k, ldy = (h - o.LD.Y) * k;
                    t.Append("q ").Append(Przezroczystosc(o.Krycie))
                     .Append($"{L(o.PG.X * k - lgx)} {L((h - o.PG.Y) * k - lgy)} {L(lgx - ldx)} {L(lgy - ldy)} {L(ldx)} {L(ldy)} cm /{nazwa} Do Q\n");
                    break;
            }
        }
    }

    /// <summary>Rzutnia okna mapy z miarą geograficzną: rogi okna w WGS 84 (GeoPDF, ISO 32000-2).</summary>
    private static string Rzutnia(RendererSvg.Strona s, int epsg)
    {
        const double k = StronaPdf.PunktyNaMm;
        var (x0, y0, x1, y1) = s.Okno;
        var gpts = string.Join(" ", s.RogiTerenu.Select(p => TransformacjaPL.DoWgs84Epsg(p, epsg))
            .Select(g => $"{g.Lat.ToString("0.#########", System.Globalization.CultureInfo.InvariantCulture)} " +
                         $"{g.Lon.ToString("0.#########", System.Globalization.CultureInfo.InvariantCulture)}"));
        // The BBox is the map window turned over onto the upward y axis. RogiTerenu runs
        // lower-left, upper-left, upper-right, lower-right, in the same order as the LPTS pairs 0
        // 0, 0 1, 1 1, 1 0.
        return $"<< /Type /Viewport /Name (Mapa) /BBox [{L(x0 * k)} {L((s.H - y1) * k)} {L(x1 * k)} {L((s.H - y0) * k)}] " +
               "/Measure << /Type /Measure /Subtype /GEO /Bounds [0 0 0 1 1 1 1 0] /LPTS [0 0 0 1 1 1 1 0] " +
               $"/GPTS [{gpts}] /GCS << /Type /GEOGCS /EPSG 4326 /WKT (GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\"," +
               "SPHEROID[\"WGS 84\",6378137,298.257223563]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]]) >> >> >>";
    }

    /// <summary>Zasoby pism F1–F13 z nazwami bazowymi (F3 — Symbol).</summary>
    private static IEnumerable<(string Zasob, string Nazwa)> Pisma()
    {
        // The order in which fonts are yielded is the order of the entries in the /Font
        // dictionary.
        yield return ("F1", "Helvetica");
        yield return ("F2", "Helvetica-Bold");
        yield return (StronaPdf.ZasobSymbol, "Symbol");
        foreach (var (z, n) in Pismo.Dodatkowe) yield return (z, n);
    }

    /// <summary>Obraz jako XObject: JPEG przechodzi bez zmian (DCTDecode), surowe RGB kompresowane.</summary>
    private static int DodajObraz(PlikPdf pdf, ObrazPdf o)
    {
        // A non-empty Filtr means the data is already encoded, so it is passed through unchanged.
        // Raw samples are Flate-compressed.
        bool jpeg = o.Filtr.Length > 0;
        string slownik = $"/Type /XObject /Subtype /Image /Width {o.Szerokosc} /Height {o.Wysokosc} " +
                         $"/ColorSpace /{(o.Skladowych == 1 ? "DeviceGray" : "DeviceRGB")} /BitsPerComponent 8" +
                         (jpeg ? $" /Filter {o.Filtr}" : "");
        return pdf.DodajStrumien(slownik, o.Dane, !jpeg);
    }

    /// <summary>Tekst metadanych jako UTF-16BE z BOM (łańcuch szesnastkowy).</summary>
    private static string Utf16(string s) => "<FEFF" + Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(s)) + ">";

    /// <summary>Obiekty pliku PDF w kolejności numerów i zapis z tablicą xref.</summary>
    private sealed class PlikPdf
    {
        /// <summary>
        /// Index i holds object number i+1. A null entry is a number that has been reserved but not
        /// yet filled.
        /// </summary>
        private readonly List<byte[]?> _obiekty = new();

        public int Zarezerwuj() { _obiekty.Add(null); return _obiekty.Count; }

        public void Ustaw(int nr, string tresc) => _obiekty[nr - 1] = Encoding.Latin1.GetBytes(tresc);

        public int Dodaj(string tresc) { int nr = Zarezerwuj(); Ustaw(nr, tresc); return nr; }

        public int DodajStrumien(string slownik, byte[] dane, bool kompresuj)
        {
            if (kompresuj)
            {
                using var ms = new MemoryStream();
                // The ZLibStream has to be disposed before ToArray is called, so that the last
                // block and the checksum are written. The zlib format is what FlateDecode expects.
                using (var z = new ZLibStream(ms, CompressionLevel.Optimal)) z.Write(dane);
                dane = ms.ToArray();
                slownik += (slownik.Length > 0 ? " " : "") + "/Filter /FlateDecode";
            }
            int nr = Zarezerwuj();
            // /Length counts the bytes actually stored, which means after compression.
            var glowa = Encoding.Latin1.GetBytes($"<< {slownik}{(slownik.Length > 0 ? " " : "")}/Length {dane.Length} >>\nstream\n");
            var stopka = Encoding.Latin1.GetBytes("\nendstream");
            _obiekty[nr - 1] = [.. glowa, .. dane, .. stopka];
            return nr;
        }

        public byte[] Zapisz(int katalog, int info)
        {
            using var ms = new MemoryStream();
            void Pisz(string s) => ms.Write(Encoding.Latin1.GetBytes(s));
            // The second line is a comment made of high bytes, which by convention marks the file
            // as binary.
            Pisz("%PDF-1.7\n%\u00e2\u00e3\u00cf\u00d3\n");
            var polozenia = new long[_obiekty.Count];
            for (int i = 0; i < _obiekty.Count; i++)
            {
                // Each object's offset is taken before its "N 0 obj" line, which is where xref
                // entries have to point.
                polozenia[i] = ms.Position;
                Pisz($"{i + 1} 0 obj\n");
                ms.Write(_obiekty[i]!);
                Pisz("\nendobj\n");
            }
            long xref = ms.Position;
            // Entry 0 is the head of the free list, with generation 65535. Each entry line is
            // exactly 20 bytes: a 10-digit offset, a 5-digit generation, a flag and a
            // two-character line end.
            var sb = new StringBuilder($"xref\n0 {_obiekty.Count + 1}\n0000000000 65535 f \n");
            foreach (var p in polozenia) sb.Append($"{p:D10} 00000 n \n");
            // startxref gives the byte offset of the "xref" keyword, recorded before the table was
            // written.
            sb.Append($"trailer\n<< /Size {_obiekty.Count + 1} /Root {katalog} 0 R /Info {info} 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            Pisz(sb.ToString());
            return ms.ToArray();
        }
    }
}
