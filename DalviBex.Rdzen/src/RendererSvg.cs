using System.Globalization;
using System.Text;

namespace DalviBex.Rdzen;

/// <summary>
/// Wydruk mapy w skali do SVG: kartka w milimetrach, okno mapy w marginesach, obiekty GML w skali
/// i obrocie arkusza, ramka, nagłówek i stopka z polami wydruku, metryczka, podziałka, strzałka
/// północy, krzyże siatki, przekreślenia i podkłady rastrowe. Ten sam rysunek zapisuje do PDF
/// <see cref="RendererPdf"/>.
/// </summary>
public static partial class RendererSvg
{
    /// <summary>Opcje wydruku: kartka, skala, marginesy okna mapy, dodatki i dane do pól.</summary>
    public record struct OpcjeWydruku
    {
        /// <summary>
        /// Declared so that new OpcjeWydruku() runs the property initializers.
        /// default(OpcjeWydruku) still leaves every number zero and every string null.
        /// </summary>
        public OpcjeWydruku() { }

        // ---- kartka i okno mapy ----
        public double SzerokoscMm { get; init; } = 210;
        public double WysokoscMm { get; init; } = 297;
        public int Skala { get; init; } = 500;
        /// <summary>Obrót mapy w stopniach (przeciwnie do ruchu wskazówek zegara).</summary>
        public double ObrotStopni { get; init; }
        /// <summary>Środek okna mapy (gdy brak <see cref="Arkusze"/>).</summary>
        public Wspolrzedna Srodek { get; init; }
        /// <summary>Środki kolejnych arkuszy — każdy na osobnej stronie.</summary>
        public IReadOnlyList<Wspolrzedna>? Arkusze { get; init; }
        public double MarginesLewyMm { get; init; } = 10;
        public double MarginesGornyMm { get; init; } = 10;
        public double MarginesPrawyMm { get; init; } = 10;
        public double MarginesDolnyMm { get; init; } = 10;
        /// <summary>Wycinek treści — pierścienie w metrach terenu; poza nim mapa pusta.</summary>
        public IReadOnlyList<IReadOnlyList<Wspolrzedna>>? Maska { get; init; }
        /// <summary>Bez białej kartki pod spodem (wydruk na wzorcu).</summary>
        public bool BezTla { get; init; }

        // ---- dodatki ----
        public bool Obramowanie { get; init; }
        public double SzerokoscRamkiMm { get; init; } = 0.5;
        public bool Metryczka { get; init; }
        public bool StrzalkaPolnocy { get; init; }
        public bool Podzialka { get; init; }
        /// <summary>Krzyże siatki kwadratów co 10 cm kartki.</summary>
        public bool SiatkaKwadratow { get; init; }
        /// <summary>Krzyże siatki grubszą kreską.</summary>
        public bool SiatkaWyroznienie { get; init; }
        /// <summary>Nagłówek nad oknem mapy — wiersze z polami wydruku (<see cref="PolaWydruku"/>).</summary>
        public string Naglowek { get; init; } = "";
        public double NaglowekRozmiarMm { get; init; } = 3.5;
        public string Stopka { get; init; } = "";
        public double StopkaRozmiarMm { get; init; } = 2.5;
        /// <summary>Napisy wpisywane w pola wzorca (klamry z polami wydruku).</summary>
        public IReadOnlyList<NapisWzorca>? NapisyWzorca { get; init; }
        public IReadOnlyList<string>? PieczatkaWykonawcy { get; init; }
        public IReadOnlyList<string>? PieczatkaGeodety { get; init; }

        // ---- dane do pól wydruku i metryczki ----
        public string Nazwa { get; init; } = "";
        public string NumerPracy { get; init; } = "";
        public string Bazy { get; init; } = "";
        public string Uklad { get; init; } = "";
        public int Epsg { get; init; }
        public string NazwaPliku { get; init; } = "";
        /// <summary>Dalsze pola wydruku: nazwa pola (bez klamer) → wartość.</summary>
        public IReadOnlyDictionary<string, string>? PolaDodatkowe { get; init; }
        /// <summary>W PDF rzutnia z miarą geograficzną (GeoPDF) nad oknem mapy.</summary>
        public bool Georeferencja { get; init; }

        // ---- treść ----
        /// <summary>Gml:id obiektów, których rysunek zastępuje warstwa robocza — nie rysowane z bazy.</summary>
        public IReadOnlyCollection<string>? FiguryPodmienione { get; init; }
        /// <summary>Odcinki znaków przekreślenia w metrach terenu (<see cref="ZnakPrzekreslenia.Dla"/>).</summary>
        public IReadOnlyList<(Wspolrzedna S1, Wspolrzedna S2)>? Przekreslenia { get; init; }
        public uint KolorPrzekreslenia { get; init; } = 0xFFD32F2F;
        /// <summary>Podkłady rastrowe z plików, kryte <see cref="KryciePodkladu"/>.</summary>
        public IReadOnlyList<ArkuszPodkladu>? Podklady { get; init; }
        public double KryciePodkladu { get; init; } = 1;
        /// <summary>Podkład WMS pobrany w rozdzielczości wydruku.</summary>
        public IReadOnlyList<ArkuszPodkladu>? PodkladyWms { get; init; }
        /// <summary>Obrazy wstawione do danych roboczych, z georeferencją.</summary>
        public IReadOnlyList<ArkuszPodkladu>? Obrazy { get; init; }
        /// <summary>Katalog mapy: kolor i grubość kreski obiektów wg klasy i atrybutów.</summary>
        public KatalogMapy? Katalog { get; init; }
        /// <summary>Symbolizacja kropkowania powierzchni (z katalogu mapy).</summary>
        public KonfigSymbolizacji? Kropkowanie { get; init; }
        /// <summary>Znaki umowne obiektów punktowych: biblioteka znaków i wiązania znaków z klasami.</summary>
        public BibliotekaZnakow? Znaki { get; init; }
        public KatalogZnakow? Wiazania { get; init; }
        /// <summary>Obroty znaków nadane w redakcji mapy: gml:id → kąt w radianach (od osi E ku N).</summary>
        public IReadOnlyDictionary<string, double>? Redakcja { get; init; }
        public double RozmiarZnakuMm { get; init; } = 2;
        public int SkalaRedakcyjna { get; init; }
        /// <summary>Opisy obiektów (teksty w terenie, z kątem i wysokością pisma).</summary>
        public IReadOnlyList<OpisMapy>? Opisy { get; init; }
        public ParametryOpisow? ParametryOpisow { get; init; }
        /// <summary>Przewody GESUT na wydruku (false — pominięte).</summary>
        public bool Przewody { get; init; } = true;
        /// <summary>Zestawy referencyjne rysowane pod treścią, w swoim kolorze i kryciu (widoczne).</summary>
        public IReadOnlyList<ZestawReferencyjny>? Referencyjne { get; init; }
        /// <summary>Warstwy robocze użytkownika idące na wydruk (widoczne), w stylu warstwy.</summary>
        public IReadOnlyList<WarstwaRobocza>? DaneWlasne { get; init; }
    }

    /// <summary>Napis wpisany na kartkę w punkcie (mm od lewego górnego rogu); tekst może mieć pola wydruku.</summary>
    public sealed record NapisWzorca(string Tekst, double XMm, double YMm, double RozmiarPt, uint Kolor);

    /// <summary>Obraz z georeferencją: bajty PNG/JPEG pokrywające prostokąt terenu <paramref name="Zakres"/>
    /// (X północna, Y wschodnia).</summary>
    public sealed record ArkuszPodkladu(byte[] Bajty, Obwiednia Zakres);

    private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;
    /// <summary>
    /// Uses invariant culture so the decimal separator is always a point, and rounds to 0.001 mm.
    /// </summary>
    private static string L(double v) => v.ToString("0.###", Ci);

    /// <summary>Wydruk jako SVG — kartka w milimetrach; przy kilku arkuszach kolejne elementy &lt;svg&gt;.</summary>
    public static string RenderujWydruk(IEnumerable<ObiektGml> obiekty, OpcjeWydruku opcje)
    {
        var sb = new StringBuilder();
        var strony = Rysuj(obiekty, opcje);
        for (int i = 0; i < strony.Count; i++) DoSvg(sb, strony[i], i);
        return sb.ToString();
    }

    // ---- rysunek strony: elementy w mm kartki od lewego górnego rogu ----

    internal abstract record Element;
    /// <summary>Łamane (zamknięte — wielokąt z otworami, wypełniany parzysto-nieparzyście).</summary>
    internal sealed record Sciezka(List<List<(double X, double Y)>> Czesci, bool Zamknieta, uint? Wypelnienie, uint? Obrys,
        double GruboscMm, double[]? KreskaMm = null) : Element;
    internal sealed record Kolo(double X, double Y, double R, uint? Wypelnienie, uint? Obrys, double GruboscMm) : Element;
    /// <summary>Napis od linii bazowej <see cref="Y"/>; wyrównanie 0 — od X, 1 — środkiem, 2 — do X; obrócony o <see cref="KatRad"/>
    /// (przeciwnie do ruchu wskazówek zegara) wokół (X, Y).</summary>
    internal sealed record Napis(string Tekst, double X, double Y, double Pt, Pismo Pismo, uint Kolor, int Wyrownanie = 0, double KatRad = 0) : Element;
    /// <summary>Obraz rozpięty na równoległoboku: lewy górny, prawy górny i lewy dolny róg.</summary>
    internal sealed record Obraz(byte[] Bajty, (double X, double Y) LG, (double X, double Y) PG, (double X, double Y) LD, double Krycie) : Element;
    /// <summary>Początek przycięcia do obrysu (kończy je <see cref="KoniecPrzyciecia"/>).</summary>
    internal sealed record Przyciecie(List<List<(double X, double Y)>> Obrys) : Element;
    internal sealed record KoniecPrzyciecia : Element;

    /// <summary>Strona wydruku: kartka, elementy i prostokąt okna mapy z jego rogami w terenie (do georeferencji).</summary>
    internal sealed record Strona(double W, double H, List<Element> Elementy, (double X0, double Y0, double X1, double Y1) Okno,
        Wspolrzedna[] RogiTerenu);

    private const uint Czarny = 0xFF000000, Bialy = 0xFFFFFFFF;
    private static readonly Pismo Helvetica = new(KrojPisma.Helvetica, false, false);

    /// <summary>Rysunek wszystkich arkuszy wydruku.</summary>
    internal static List<Strona> Rysuj(IEnumerable<ObiektGml> obiekty, OpcjeWydruku o)
    {
        // The list is materialised once because it is enumerated again for every sheet.
        var lista = obiekty as IReadOnlyList<ObiektGml> ?? obiekty.ToList();
        // Without Arkusze there is a single page centred on Srodek.
        IReadOnlyList<Wspolrzedna> srodki = o.Arkusze is { Count: > 0 } a ? a : [o.Srodek];
        return srodki.Select((s, i) => RysujArkusz(lista, o, s, i, srodki.Count)).ToList();
    }

    private static Strona RysujArkusz(IReadOnlyList<ObiektGml> obiekty, OpcjeWydruku o, Wspolrzedna srodek, int nr, int stron)
    {
        double W = o.SzerokoscMm, H = o.WysokoscMm;
        double x0 = o.MarginesLewyMm, y0 = o.MarginesGornyMm, x1 = W - o.MarginesPrawyMm, y1 = H - o.MarginesDolnyMm;
        // m is metres of terrain per millimetre of paper, so 1:500 gives 0.5. Scales below 1 are
        // treated as 1, which keeps Na from dividing by zero when Skala is left at 0 (for example
        // in a default struct).
        double cx = (x0 + x1) / 2, cy = (y0 + y1) / 2, m = Math.Max(1, o.Skala) / 1000.0;   // metrów terenu na mm
        double th = o.ObrotStopni * Math.PI / 180, cos = Math.Cos(th), sin = Math.Sin(th);
        (double X, double Y) Na(Wspolrzedna p)
        {
            // Terrain X points north and Y east, while paper y grows downward, so north is negated
            // before rotating. Example at 1:500 (m = 0.5): a point 10 m east of the centre gives
            // dx = 20 mm, and one 10 m north gives dy = -20 mm.
            double dx = (p.Y - srodek.Y) / m, dy = -(p.X - srodek.X) / m;
            return (cx + cos * dx + sin * dy, cy - sin * dx + cos * dy);
        }
        Wspolrzedna WTeren(double x, double y)
        {
            // This is the exact inverse of Na: it undoes the rotation and then the scaling, so
            // WTeren(Na(p)) returns p.
            double ex = x - cx, ey = y - cy, dx = cos * ex - sin * ey, dy = sin * ex + cos * ey;
            return new Wspolrzedna(srodek.X - dy * m, srodek.Y + dx * m);
        }
        var el = new List<Element>();
        List<List<(double, double)>> Prostokat(double a, double b, double c, double d) => [[(a, b), (c, b), (c, d), (a, d)]];
        // The white sheet is added first so every later element lies on top of it.
        if (!o.BezTla) el.Add(new Sciezka(Prostokat(0, 0, W, H), true, Bialy, null, 0));

        // treść w oknie mapy (i w wycinku)
        el.Add(new Przyciecie(Prostokat(x0, y0, x1, y1)));
        if (o.Maska is { Count: > 0 } maska) el.Add(new Przyciecie(maska.Select(r => r.Select(Na).ToList()).ToList()));
        void Rastry(IReadOnlyList<ArkuszPodkladu>? rastry, double krycie)
        {
            foreach (var r in rastry ?? [])
            {
                var z = r.Zakres;
                // Zakres has X pointing north, so the top-left corner is (MaxX, MinY), top-right
                // is (MaxX, MaxY) and bottom-left is (MinX, MinY). Mapping three corners lets a
                // rotated sheet turn the raster into a parallelogram.
                el.Add(new Obraz(r.Bajty, Na(new(z.MaxX, z.MinY)), Na(new(z.MaxX, z.MaxY)), Na(new(z.MinX, z.MinY)), krycie));
            }
        }
        // Drawing order sets stacking: file base maps, WMS, images, reference sets, database
        // objects, work layers, descriptions, strike-throughs, then the grid. Later elements cover
        // earlier ones.
        Rastry(o.Podklady, Math.Clamp(o.KryciePodkladu, 0, 1));
        Rastry(o.PodkladyWms, 1);
        Rastry(o.Obrazy, 1);
        var pominiete = o.FiguryPodmienione is { Count: > 0 } f ? new HashSet<string>(f, StringComparer.Ordinal) : null;
        foreach (var z in o.Referencyjne ?? [])
            if (z.Widoczny)
                foreach (var ob in z.Obiekty)
                    RysujObiekt(el, o, ob, Na, th, (z.Kolor ?? 0xFF808080) & 0x00FFFFFF | (uint)Math.Round(Math.Clamp(z.Krycie, 0, 1) * 255) << 24);
        foreach (var ob in obiekty)
            if (pominiete?.Contains(ob.GmlId) != true && (o.Przewody || !ob.NazwaKlasy.StartsWith("GES_Przewod", StringComparison.Ordinal)))
                RysujObiekt(el, o, ob, Na, th, null);
        foreach (var w in o.DaneWlasne ?? [])
            if (w.Widoczna)
                foreach (var wf in w.Featury) RysujFigure(el, w.Styl, wf, Na);
        foreach (var op in o.Opisy ?? [])
        {
            var (x, y) = Na(op.Punkt);
            // Moves the baseline half the text height below the anchor along the rotated vertical,
            // so centred text straddles the point. At angle 0 this is h/2 straight down the page.
            double kat = op.KatRad + th, h = op.WysokoscMm;       // linia bazowa pół wysokości pisma pod punktem
            // Font size comes from height as h / 0.716 mm converted to points. For example, h =
            // 2.5 mm gives about 3.49 mm.
            el.Add(new Napis(op.Tekst, x + Math.Sin(kat) * h / 2, y + Math.Cos(kat) * h / 2, h / 0.716 * StronaPdf.PunktyNaMm,
                Helvetica, Czarny, 1, kat));
        }
        if (o.Przekreslenia is { Count: > 0 } prz)
            el.Add(new Sciezka(prz.Select(s => new List<(double, double)> { Na(s.S1), Na(s.S2) }).ToList(), false, null, o.KolorPrzekreslenia, 0.25));
        // The four window corners are mapped back to terrain so that, on a rotated sheet, the grid
        // loop covers the whole window's bounding box.
        if (o.SiatkaKwadratow) Siatka(el, o, Na, WTeren(x0, y0), WTeren(x1, y0), WTeren(x1, y1), WTeren(x0, y1), (x0, y0, x1, y1));
        if (o.Maska is { Count: > 0 }) el.Add(new KoniecPrzyciecia());
        el.Add(new KoniecPrzyciecia());

        // dodatki wokół okna
        if (o.Obramowanie && o.SzerokoscRamkiMm > 0)
            el.Add(new Sciezka(Prostokat(x0, y0, x1, y1), true, null, Czarny, o.SzerokoscRamkiMm));
        // Added after the clip groups close, so the bar is not cut off by the window. It starts 5
        // mm in from the lower-left corner.
        if (o.Podzialka) Podzialka(el, o.Skala, x0 + 5, y1 - 5);
        if (o.StrzalkaPolnocy && StrzalkaPolnocy.Znak is { } znak)
            Znak(el, znak, x1 - 10, y0 + 12, 14, -th, 1);
        var pismo = Helvetica;
        string Pola(string w) => PolaWydruku.Podstaw(w, o, nr, stron);
        // Fields are substituted before splitting, so a field value that contains line breaks
        // produces extra lines. CRLF is normalised first so no stray \r is left.
        IEnumerable<string> Wiersze(string t) => Pola(t.Replace("\r\n", "\n")).Split('\n');
        if (o.Naglowek.Length > 0)
        {
            var w = Wiersze(o.Naglowek).ToList();
            double pt = o.NaglowekRozmiarMm * StronaPdf.PunktyNaMm, krok = o.NaglowekRozmiarMm * 1.2;
            for (int i = 0; i < w.Count; i++)
                el.Add(new Napis(w[i], x0, y0 - 1.5 - (w.Count - 1 - i) * krok, pt, pismo, Czarny));
        }
        double yPod = y1 + 1.5;
        if (o.Stopka.Length > 0)
        {
            double pt = o.StopkaRozmiarMm * StronaPdf.PunktyNaMm;
            foreach (var w in Wiersze(o.Stopka))
                el.Add(new Napis(w, x0, yPod += o.StopkaRozmiarMm, pt, pismo, Czarny));
        }
        if (o.Metryczka)
        {
            // Empty parts are dropped so no doubled separators appear. The sheet number is added
            // only when there is more than one page.
            var czesci = new[] { $"Skala 1:{o.Skala}", o.Uklad, o.Bazy, o.NumerPracy, "wydruk " + Pola("{data}") }.Where(c => c.Length > 0);
            el.Add(new Napis(string.Join("  ·  ", czesci) + (stron > 1 ? $"  ·  arkusz {nr + 1}/{stron}" : ""),
                x1, y1 + 1.5 + 2, 2 * StronaPdf.PunktyNaMm, pismo, Czarny, 2));
        }
        foreach (var n in o.NapisyWzorca ?? [])
            foreach (var (w, i) in Wiersze(n.Tekst).Select((w, i) => (w, i)))
                el.Add(new Napis(w, n.XMm, n.YMm + i * n.RozmiarPt * 1.2 / StronaPdf.PunktyNaMm, n.RozmiarPt, pismo, n.Kolor));
        // Terrain corners are listed in this order: lower-left, upper-left, upper-right,
        // lower-right of the window.
        return new Strona(W, H, el, (x0, y0, x1, y1), [WTeren(x0, y1), WTeren(x0, y0), WTeren(x1, y0), WTeren(x1, y1)]);
    }

    /// <summary>Obiekt GML w kolorze i grubości z katalogu mapy (albo w <paramref name="kolor"/> — zestaw referencyjny);
    /// punkt — znakiem umownym z wiązania klasy, a bez znaku kółkiem.</summary>
    private static void RysujObiekt(List<Element> el, OpcjeWydruku o, ObiektGml ob, Func<Wspolrzedna, (double X, double Y)> na,
        double th, uint? kolor)
    {
        var pr = BudowniczyOpisow.Dopasuj(o.Katalog, ob)?.Prezentacja;
        // Colour priority is: the reference-set colour, then the forced print colour, then the
        // catalog presentation, then black.
        uint k = kolor ?? BlokNaWydruku.KolorObiektu(ob) ?? pr?.KolorArgb(Czarny) ?? Czarny;
        double gr = pr?.GruboscMm ?? 0.18;
        switch (ParserGeometrii.Rodzaj(ob.Element))
        {
            case RodzajGeom.Powierzchniowy:
                // Rings with fewer than two points are dropped. If nothing remains, no path is
                // added.
                var pierscienie = ParserGeometrii.Pierscienie(ob.Element).Where(r => r.Count > 1).Select(r => r.Select(na).ToList()).ToList();
                if (pierscienie.Count > 0) el.Add(new Sciezka(pierscienie, true, null, k, gr));
                break;
            case RodzajGeom.Liniowy:
                var linie = ParserGeometrii.CzesciGeometrii(ob.Element).Where(c => c.Punkty.Count > 1)
                    .Select(c => c.Punkty.Select(p => na(p.Wsp)).ToList()).ToList();
                if (linie.Count > 0) el.Add(new Sciezka(linie, false, null, k, gr));
                break;
            default:
                var kod = o.Wiazania?.ZnakDla(ob.Baza, ob.NazwaKlasy, f => f.Pasuje(ob.Atrybut));
                var znak = kod is null ? null : (o.Znaki ?? BibliotekaZnakow.Wbudowana).Znak(kod);
                // Sheet rotation plus the editorial angle. It is negated at the Znak call because
                // Znak rotates clockwise for positive angles.
                double obrot = th + (o.Redakcja?.GetValueOrDefault(ob.GmlId) ?? 0);
                foreach (var c in ParserGeometrii.CzesciGeometrii(ob.Element))
                    foreach (var p in c.Punkty)
                    {
                        var (x, y) = na(p.Wsp);
                        if (znak != null) Znak(el, znak, x, y, pr?.RozmiarMm ?? o.RozmiarZnakuMm, -obrot, 1, k);
                        else el.Add(new Kolo(x, y, 0.35, k, null, 0));
                    }
                break;
        }
    }

    /// <summary>Figura warstwy roboczej w stylu warstwy (grubości ekranowe w pikselach — 0,25 mm na piksel).</summary>
    private static void RysujFigure(List<Element> el, Styl styl, WorkFeature f, Func<Wspolrzedna, (double X, double Y)> na)
    {
        // Components are drawn before their parent, so the parent ends up on top.
        foreach (var s in f.Skladowe ?? []) RysujFigure(el, styl, s, na);
        var czesci = f.Pierscienie.Where(r => r.Count > 0).Select(r => r.Select(na).ToList()).ToList();
        if (czesci.Count == 0) return;
        var wymuszony = BlokNaWydruku.KolorFigury(f);
        if (f.TypPunktowy)
            foreach (var (x, y) in czesci.SelectMany(c => c))
                el.Add(new Kolo(x, y, Math.Max(0.3, styl.Punkt.Rozmiar * 0.125), null, wymuszony ?? styl.Punkt.KolorArgb, 0.18));
        else if (f.TypPowierzchniowy)
        {
            var pw = styl.Powierzchnia;
            el.Add(new Sciezka(czesci, true, pw.Wypelnienie == StylWypelnienia.Brak ? null : pw.KolorWypelnienia,
                wymuszony ?? pw.Obrys.KolorArgb, pw.Obrys.Grubosc * 0.25));
        }
        else el.Add(new Sciezka(czesci, false, null, wymuszony ?? styl.Linia.KolorArgb, styl.Linia.Grubosc * 0.25));
    }

    /// <summary>Krzyże siatki kwadratów co 10 cm kartki (co skala/10 m terenu), ramiona po 2 mm.</summary>
    private static void Siatka(List<Element> el, OpcjeWydruku o, Func<Wspolrzedna, (double X, double Y)> na,
        Wspolrzedna a, Wspolrzedna b, Wspolrzedna c, Wspolrzedna d, (double X0, double Y0, double X1, double Y1) okno)
    {
        // Ten centimetres of paper equal Skala/10 metres of terrain, for example 50 m at 1:500.
        double krok = Math.Max(1, o.Skala) / 10.0;
        var rogi = new[] { a, b, c, d };
        double minX = rogi.Min(p => p.X), maxX = rogi.Max(p => p.X), minY = rogi.Min(p => p.Y), maxY = rogi.Max(p => p.Y);
        var krzyze = new List<List<(double, double)>>();
        double th = o.ObrotStopni * Math.PI / 180, ux = Math.Cos(th) * 2, uy = -Math.Sin(th) * 2;   // ramię wschodnie, 2 mm
        // Starts at the first multiple of the step that is at least the minimum, so crosses land
        // on round terrain coordinates.
        for (double x = Math.Ceiling(minX / krok) * krok; x <= maxX; x += krok)
            for (double y = Math.Ceiling(minY / krok) * krok; y <= maxY; y += krok)
            {
                var (px, py) = na(new Wspolrzedna(x, y));
                // The bounding box is larger than a rotated window, so crosses outside the window
                // are skipped.
                if (px < okno.X0 || px > okno.X1 || py < okno.Y0 || py > okno.Y1) continue;
                krzyze.Add([(px - ux, py - uy), (px + ux, py + uy)]);
                // The second arm is the east arm turned 90 degrees, giving a cross aligned with
                // the rotated grid.
                krzyze.Add([(px + uy, py - ux), (px - uy, py + ux)]);
            }
        if (krzyze.Count > 0) el.Add(new Sciezka(krzyze, false, null, Czarny, o.SiatkaWyroznienie ? 0.35 : 0.18));
    }

    /// <summary>Podziałka liniowa 5 cm (pięć pól na przemian czarnych) od lewego dolnego punktu (mm).</summary>
    private static void Podzialka(List<Element> el, int skala, double x, double y)
    {
        const double dl = 50, wys = 1.2;
        for (int i = 0; i < 5; i++)
            el.Add(new Sciezka([[(x + i * 10, y - wys), (x + i * 10 + 10, y - wys), (x + i * 10 + 10, y), (x + i * 10, y)]],
                true, i % 2 == 0 ? Czarny : Bialy, Czarny, 0.15));
        double pt = 2 * StronaPdf.PunktyNaMm;
        el.Add(new Napis("0", x, y - wys - 1, pt, Helvetica, Czarny, 1));
        // The bar is 50 mm of paper, so the label is skala times 0.05 m, for example 25 m at
        // 1:500.
        el.Add(new Napis($"{(skala * dl / 1000).ToString("0.#", Ci)} m", x + dl, y - wys - 1, pt, Helvetica, Czarny, 1));
        el.Add(new Napis($"1:{skala}", x + dl + 3, y, pt, Helvetica, Czarny));
    }

    /// <summary>Znak umowny wpisany w kwadrat <paramref name="rozmiarMm"/> o środku (<paramref name="cx"/>, <paramref name="cy"/>)
    /// w mm kartki, obrócony o <paramref name="obrotRad"/> (dodatni — zgodnie z ruchem wskazówek zegara); grubości kresek
    /// razy <paramref name="skala"/>.</summary>
    internal static void Znak(List<Element> el, ZnakUmowny znak, double cx, double cy, double rozmiarMm, double obrotRad, double skala,
        uint kolor = Czarny)
    {
        // Symbols with an error or no elements draw nothing.
        if (znak.Blad != null || znak.Elementy.Count == 0) return;
        // j scales the larger cell side to rozmiarMm. Symbol points are taken relative to the cell
        // centre, so (cx, cy) is the symbol's centre.
        double j = rozmiarMm / Math.Max(znak.CellW, znak.CellH), c = Math.Cos(obrotRad), s = Math.Sin(obrotRad);
        (double X, double Y) P(double x, double y)
        {
            double u = (x - znak.CellW / 2) * j, v = (y - znak.CellH / 2) * j;
            return (cx + u * c - v * s, cy + u * s + v * c);
        }
        foreach (var e in znak.Elementy)
        {
            uint? wyp = e.Wypelniony ? kolor : null;
            // Filled non-line elements get no outline. Lines are always stroked in kolor.
            uint? obrys = e.Wypelniony && e.Rodzaj != RodzajElementuZnaku.Linia ? null : kolor;
            if (e.Rodzaj == RodzajElementuZnaku.Kolo)
            {
                // For a circle, the first two values of Punkty are its centre.
                var q = P(e.Punkty[0], e.Punkty[1]);
                el.Add(new Kolo(q.X, q.Y, e.Promien * j, wyp, obrys, e.GruboscMm * skala));
                continue;
            }
            var pkt = Enumerable.Range(0, e.Punkty.Length / 2).Select(i => P(e.Punkty[2 * i], e.Punkty[2 * i + 1])).ToList();
            bool zamk = e.Rodzaj == RodzajElementuZnaku.Wielokat;
            // Fill is applied only to closed polygons, even when an open element is marked filled.
            el.Add(new Sciezka([pkt], zamk, zamk ? wyp : null, obrys, e.GruboscMm * skala));
        }
    }

    // ---- zapis SVG ----

    private static string Kolor(uint argb) => $"#{argb & 0xFFFFFF:x6}";
    /// <summary>
    /// The opacity attribute is written only when alpha is below 255, because Kolor drops alpha.
    /// </summary>
    private static string Krycie(uint argb) => (argb >> 24) is var a and < 255 ? $" opacity=\"{L(a / 255.0)}\"" : "";

    private static string Droga(List<List<(double X, double Y)>> czesci, bool zamknieta)
    {
        var sb = new StringBuilder();
        foreach (var c in czesci)
        {
            // Each part starts with its own M, and with Z when closed. Together with the even-odd
            // rule this lets inner rings cut holes.
            for (int i = 0; i < c.Count; i++) sb.Append(i == 0 ? "M" : "L").Append(L(c[i].X)).Append(' ').Append(L(c[i].Y)).Append(' ');
            if (zamknieta) sb.Append("Z ");
        }
        return sb.ToString().TrimEnd();
    }

    private static string Styl(uint? wyp, uint? obrys, double gr) =>
        $" fill=\"{(wyp is { } w ? Kolor(w) : "none")}\"" + (wyp is { } w2 && (w2 >> 24) < 255 ? $" fill-opacity=\"{L((w2 >> 24) / 255.0)}\"" : "") +
        (obrys is { } o ? $" stroke=\"{Kolor(o)}\"" + ((o >> 24) < 255 ? $" stroke-opacity=\"{L((o >> 24) / 255.0)}\"" : "") +
            $" stroke-width=\"{L(gr)}\" stroke-linejoin=\"round\" stroke-linecap=\"round\"" : "");

    private static void DoSvg(StringBuilder sb, Strona s, int nr)
    {
        // Width and height are in mm and the viewBox matches them, so one user unit equals one
        // millimetre.
        sb.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" width=\"{L(s.W)}mm\" height=\"{L(s.H)}mm\" viewBox=\"0 0 {L(s.W)} {L(s.H)}\">\n");
        int otwarte = 0, id = 0;
        foreach (var e in s.Elementy)
        {
            switch (e)
            {
                case Przyciecie p:
                    // Ids combine the page index and a counter, so several svg elements in one
                    // string never share a clip id.
                    string nazwa = $"w{nr}_{id++}";
                    sb.Append($"<clipPath id=\"{nazwa}\"><path d=\"{Droga(p.Obrys, true)}\" clip-rule=\"evenodd\"/></clipPath><g clip-path=\"url(#{nazwa})\">\n");
                    otwarte++;
                    break;
                case KoniecPrzyciecia:
                    sb.Append("</g>\n"); otwarte--;
                    break;
                case Sciezka p:
                    sb.Append($"<path d=\"{Droga(p.Czesci, p.Zamknieta)}\"{Styl(p.Wypelnienie, p.Obrys, p.GruboscMm)}" +
                              (p.Zamknieta ? " fill-rule=\"evenodd\"" : "") + "/>\n");
                    break;
                case Kolo k:
                    sb.Append($"<circle cx=\"{L(k.X)}\" cy=\"{L(k.Y)}\" r=\"{L(k.R)}\"{Styl(k.Wypelnienie, k.Obrys, k.GruboscMm)}/>\n");
                    break;
                case Napis n:
                    string rodzina = n.Pismo.Kroj switch
                    {
                        KrojPisma.Times => "'Times New Roman',Times,serif",
                        KrojPisma.Courier => "'Courier New',Courier,monospace",
                        _ => "Helvetica,Arial,sans-serif",
                    };
                    string kotwica = n.Wyrownanie switch { 1 => " text-anchor=\"middle\"", 2 => " text-anchor=\"end\"", _ => "" };
                    // KatRad is counterclockwise, while SVG rotate with y pointing down turns
                    // clockwise, hence the negation.
                    if (n.KatRad != 0) kotwica += $" transform=\"rotate({L(-n.KatRad * 180 / Math.PI)} {L(n.X)} {L(n.Y)})\"";
                    // Font size is converted back from points to mm because viewBox units are
                    // millimetres.
                    sb.Append($"<text x=\"{L(n.X)}\" y=\"{L(n.Y)}\" font-family=\"{rodzina}\" font-size=\"{L(n.Pt / StronaPdf.PunktyNaMm)}\"" +
                              (n.Pismo.Pogrubienie ? " font-weight=\"bold\"" : "") + (n.Pismo.Kursywa ? " font-style=\"italic\"" : "") +
                              $" fill=\"{Kolor(n.Kolor)}\"{Krycie(n.Kolor)}{kotwica} xml:space=\"preserve\">{System.Security.SecurityElement.Escape(n.Tekst)}</text>\n");
                    break;
                case Obraz o:
                    // Bytes FF D8 mark JPEG. Anything else is labelled PNG.
                    string typ = o.Bajty.Length > 1 && o.Bajty[0] == 0xFF && o.Bajty[1] == 0xD8 ? "jpeg" : "png";
                    sb.Append($"<image x=\"0\" y=\"0\" width=\"1\" height=\"1\" preserveAspectRatio=\"none\" " +
                              $"transform=\"matrix({L(o.PG.X - o.LG.X)} {L(o.PG.Y - o.LG.Y)} {L(o.LD.X - o.LG.X)} {L(o.LD.Y - o.LG.Y)} {L(o.LG.X)} {L(o.LG.Y)})\"" +
                              (o.Krycie < 1 ? $" opacity=\"{L(o.Krycie)}\"" : "") +
                              $" xlink:href=\"data:image/{typ};base64,{Convert.ToBase64String(o.Bajty)}\"/>\n");
                    break;
            }
        }
        // Closes any clip groups that were left open, so the output stays well-formed.
        for (; otwarte > 0; otwarte--) sb.Append("</g>\n");
        sb.Append("</svg>\n");
    }
}
