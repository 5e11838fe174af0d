using System.Globalization;
using System.Xml.Linq;

namespace DalviBex.Rdzen;

/// <summary>Opisy obiektów mapy wyliczane z atrybutów: opis przewodu, kierunek osi przewodu, wiersze rzędnej.</summary>
public static class OpisyMapy
{
    /// <summary>
    /// Opis przewodu: symbol sieci (z klasy albo <paramref name="symbol"/>), średnica i materiał, np. <c>w150 PE</c>;
    /// null, gdy przewód nie ma ani średnicy, ani materiału.
    /// </summary>
    public static string? OpisSieci(XElement el, string? symbol = null)
    {
        string srednica = Atrybut(el, "srednica"), material = Atrybut(el, "material");
        if (srednica.Length == 0 && material.Length == 0) return null;
        // ??= replaces only null, so a caller passing "" gets no symbol. Trim removes the leading
        // space when symbol and diameter are empty, so material alone yields e.g. "PE".
        symbol ??= SymbolSieci(el.Name.LocalName);
        return (symbol + srednica + (material.Length > 0 ? " " + material : "")).Trim();
    }

    /// <summary>Symbol sieci z nazwy klasy przewodu (w, k, c, g, t, e, s), pusty dla innych klas.</summary>
    public static string SymbolSieci(string klasa) => klasa switch
    {
        "GES_PrzewodWodociagowy" => "w", "GES_PrzewodKanalizacyjny" => "k", "GES_PrzewodCieplowniczy" => "c",
        "GES_PrzewodGazowy" => "g", "GES_PrzewodTelekomunikacyjny" => "t", "GES_PrzewodElektroenergetyczny" => "e",
        "GES_PrzewodSpecjalny" => "s", _ => "",
    };

    /// <summary>
    /// Kierunek (radiany od osi E ku N, w przedziale (−π/2, π/2] — opis czytelny) boku linii najbliższego punktowi;
    /// null, gdy obiekt nie ma boków.
    /// </summary>
    public static double? KierunekOsi(XElement el, Wspolrzedna punkt)
    {
        double? kat = null, najbl = double.MaxValue;
        foreach (var (_, p) in ZnakiProceduralne.Czesci(el))
            for (int i = 1; i < p.Count; i++)
            {
                double d = OdlegloscOdOdcinka(punkt, p[i - 1], p[i]);
                // Zero-length segments are ignored. Strict < keeps the first of equally near
                // segments.
                if (d < najbl && !p[i - 1].Blisko(p[i], 1e-9)) { najbl = d; kat = Math.Atan2(p[i].X - p[i - 1].X, p[i].Y - p[i - 1].Y); }
            }
        return kat is { } k ? Czytelny(k) : null;
    }

    /// <summary>
    /// Wiersze opisu rzędnej: rzędna góry i dołu (ułamek: góra nad dołem) albo sama rzędna,
    /// z <paramref name="miejsca"/> miejscami po przecinku.
    /// </summary>
    public static (List<string> Wiersze, bool Ulamek) WierszeRzednej(XElement el, int miejsca)
    {
        // A comma decimal separator is accepted. A missing or unparseable value gives "", e.g.
        // "12,3" with 2 places → "12.30".
        string F(string nazwa) => double.TryParse(Atrybut(el, nazwa).Replace(',', '.'), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var v) ? v.ToString("F" + miejsca, CultureInfo.InvariantCulture) : "";
        string gora = F("rzednaGory"), dol = F("rzednaDolu"), rzedna = F("rzedna");
        // The fraction needs both top and bottom. Otherwise the first present of top, bottom,
        // plain rzedna is used.
        if (gora.Length > 0 && dol.Length > 0) return ([gora, dol], true);
        var jedna = gora.Length > 0 ? gora : dol.Length > 0 ? dol : rzedna;
        return (jedna.Length > 0 ? [jedna] : [], false);
    }

    /// <summary>Kąt sprowadzony do przedziału (−π/2, π/2], by tekst nie stał do góry nogami.</summary>
    internal static double Czytelny(double kat)
    {
        while (kat > Math.PI / 2) kat -= Math.PI;
        while (kat <= -Math.PI / 2) kat += Math.PI;
        // E.g. 3π/4 → −π/4 and −π/2 → π/2.
        return kat;
    }

    internal static string Atrybut(XElement el, string nazwa)
        => el.Elements().FirstOrDefault(x => x.Name.LocalName == nazwa)?.Value.Trim() ?? "";

    private static double OdlegloscOdOdcinka(Wspolrzedna p, Wspolrzedna a, Wspolrzedna b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, l = dx * dx + dy * dy;
        // A degenerate segment measures to a. Clamping t makes points beyond the ends measure to
        // the endpoints.
        double t = l < 1e-18 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l, 0, 1);
        return Math.Sqrt(Math.Pow(a.X + t * dx - p.X, 2) + Math.Pow(a.Y + t * dy - p.Y, 2));
    }
}

/// <summary>Opis obiektu na mapie: tekst w punkcie, obrócony o kąt (radiany od osi E ku N), wysokość pisma w mm.</summary>
public sealed class OpisMapy
{
    public string? GmlIdObiektu { get; init; }
    public string Klasa { get; init; } = "";
    public required string Tekst { get; init; }
    public Wspolrzedna Punkt { get; init; }
    public double KatRad { get; init; }
    public double WysokoscMm { get; init; } = 1.8;
}

/// <summary>
/// Budowa opisów obiektów z katalogu mapy: tekst wg wzorca opisu wpisu katalogu i domyślne położenie —
/// punkt wewnątrz powierzchni, środek najdłuższego boku linii (z kątem boku) albo punkt obiektu.
/// </summary>
public static class BudowniczyOpisow
{
    /// <summary>
    /// Opis punktów granicznych (wiersz pierwszy): <c>numer</c> — numer z końca identyfikatora punktu,
    /// <c>id</c> — cały identyfikator, inna wartość — nazwa atrybutu; pusty — bez opisu.
    /// </summary>
    public static string OpisPunktowGranicznych { get; set; } = "";

    /// <summary>Drugi wiersz opisu punktów granicznych, w tej samej postaci.</summary>
    public static string OpisPunktowGranicznych2 { get; set; } = "";

    /// <summary>Wpis katalogu mapy dla obiektu (z jego atrybutami).</summary>
    public static ObiektMapy? Dopasuj(KatalogMapy? katalog, ObiektGml o)
        => katalog?.Dopasuj(o.NazwaKlasy, a => o.Element.Elements().FirstOrDefault(x => x.Name.LocalName == a)?.Value);

    /// <summary>
    /// Tekst opisu wg wzorca wpisu: <c>@numerDzialki</c>, <c>@numerPunktu</c>, <c>@siec</c>, <c>@kondygnacje</c>,
    /// <c>@rzedna</c> albo nazwa atrybutu; null, gdy nie ma czego opisać.
    /// </summary>
    public static string? Tekst(ObiektGml o, ObiektMapy? def, ParametryOpisow? p = null)
    {
        var el = o.Element;
        // No entry or no pattern means no text.
        string? t = def?.Opis switch
        {
            null => null,
            "@numerDzialki" => Ogon(OpisyMapy.Atrybut(el, "idDzialki")),
            "@numerPunktu" => string.Join("\n", new[] { OpisPunktowGranicznych, OpisPunktowGranicznych2 }
                .Select(w => w switch
                {
                    "" => "", "numer" => Ogon(OpisyMapy.Atrybut(el, "idPunktu")), "id" => OpisyMapy.Atrybut(el, "idPunktu"),
                    _ => OpisyMapy.Atrybut(el, w),
                }).Where(w => w.Length > 0)),
            "@siec" => OpisyMapy.OpisSieci(el),
            "@kondygnacje" => OpisyMapy.Atrybut(el, "liczbaKondygnacjiNadziemnych"),
            "@rzedna" => string.Join("/", OpisyMapy.WierszeRzednej(el, p?.MiejscaDziesietne ?? 2).Wiersze),
            var nazwa => OpisyMapy.Atrybut(el, nazwa),
        };
        // Whitespace-only results count as no text.
        return string.IsNullOrWhiteSpace(t) ? null : t;

        // Text after the last dot; with no dot, LastIndexOf is −1 and the whole id is kept.
        static string Ogon(string id) => id[(id.LastIndexOf('.') + 1)..];
    }

    /// <summary>Domyślne położenie opisu obiektu: punkt (null — brak geometrii), kąt w radianach i tekst.</summary>
    public static (Wspolrzedna? Punkt, double KatRad, string? Tekst) PolozenieDomyslne(ObiektGml o, ObiektMapy? def, ParametryOpisow p)
    {
        var tekst = Tekst(o, def, p);
        var el = o.Element;
        // Carrier classes are labelled at their own point, angle 0.
        if (p.Nosnik(o.NazwaKlasy) && ParserGeometrii.PunktWspolrzedna(el) is { } pkt) return (pkt, 0, tekst);
        var czesci = ZnakiProceduralne.Czesci(el).Where(c => c.Punkty.Count > 0).ToList();
        if (czesci.Count == 0) return (null, 0, tekst);
        switch (ParserGeometrii.Rodzaj(el))
        {
            case RodzajGeom.Powierzchniowy:
                var pier = czesci.Select(c => ZnakiProceduralne.Otwarty(c.Punkty)).Where(r => r.Count >= 3).ToList();
                if (pier.Count > 0) return (PunktWewnetrzny(pier), 0, tekst);
                break;
            case RodzajGeom.Liniowy:
                (Wspolrzedna a, Wspolrzedna b, double d) naj = default;
                foreach (var (_, l) in czesci)
                    for (int i = 1; i < l.Count; i++)
                    {
                        // Squared lengths are compared. Strict > keeps the first longest side, and
                        // naj.d > 0 rejects lines made only of zero-length sides.
                        double d = Math.Pow(l[i].X - l[i - 1].X, 2) + Math.Pow(l[i].Y - l[i - 1].Y, 2);
                        if (d > naj.d) naj = (l[i - 1], l[i], d);
                    }
                if (naj.d > 0)
                    return (new Wspolrzedna((naj.a.X + naj.b.X) / 2, (naj.a.Y + naj.b.Y) / 2),
                        OpisyMapy.Czytelny(Math.Atan2(naj.b.X - naj.a.X, naj.b.Y - naj.a.Y)), tekst);
                break;
        }
        // Fallback for other kinds and for surfaces without a usable ring: first point of the
        // first part.
        return (czesci[0].Punkty[0], 0, tekst);
    }

    /// <summary>Opisy obiektów, które mają tekst i położenie; wysokość pisma z katalogu albo z parametrów.</summary>
    public static List<OpisMapy> Zbuduj(IEnumerable<ObiektGml> obiekty, KatalogMapy? katalog)
    {
        // Without a catalogue, default description parameters are used.
        var p = katalog?.Opisy ?? new ParametryOpisow();
        var wynik = new List<OpisMapy>();
        foreach (var o in obiekty)
        {
            var def = Dopasuj(katalog, o);
            // Objects lacking either a point or a text are skipped.
            if (PolozenieDomyslne(o, def, p) is not ({ } punkt, var kat, { } tekst)) continue;
            wynik.Add(new OpisMapy
            {
                GmlIdObiektu = o.GmlId, Klasa = o.NazwaKlasy, Tekst = tekst, Punkt = punkt, KatRad = kat,
                WysokoscMm = def?.Prezentacja.TekstMm ?? p.TekstMm,
            });
        }
        return wynik;
    }

    /// <summary>
    /// Punkt wewnątrz powierzchni: środek ciężkości obrysu, gdy leży wewnątrz (poza dziurami), inaczej środek
    /// najszerszego odcinka wnętrza na poziomie środka ciężkości (albo środka obwiedni).
    /// </summary>
    public static Wspolrzedna PunktWewnetrzny(List<List<Wspolrzedna>> pierscienie)
    {
        // The first ring is the exterior; the rest are holes.
        var zew = pierscienie[0];
        double a = ZnakiProceduralne.PoleZnak(zew), sn = 0, se = 0;
        for (int i = 0, j = zew.Count - 1; i < zew.Count; j = i++)
        {
            double c = zew[j].Y * zew[i].X - zew[i].Y * zew[j].X;
            sn += (zew[j].X + zew[i].X) * c;
            se += (zew[j].Y + zew[i].Y) * c;
        }
        // Near-zero area skips the centroid and scans the middle of the X extent.
        if (Math.Abs(a) > 1e-12)
        {
            var c = new Wspolrzedna(sn / (6 * a), se / (6 * a));
            if (ZnakiProceduralne.Wewnatrz(c, pierscienie)) return c;
            // A centroid outside the shape (concave outline or inside a hole) is replaced by a
            // scan along X = centroid X.
            if (Najszerszy(c.X) is { } w) return w;
        }
        // When no scan finds an interval, the first exterior vertex is used.
        return Najszerszy((zew.Min(q => q.X) + zew.Max(q => q.X)) / 2) ?? zew[0];

        Wspolrzedna? Najszerszy(double n)
        {
            var es = new List<double>();
            foreach (var p in pierscienie)
                for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
                    if ((p[i].X > n) != (p[j].X > n))
                        es.Add(p[j].Y + (p[i].Y - p[j].Y) * (n - p[j].X) / (p[i].X - p[j].X));
            es.Sort();
            Wspolrzedna? wynik = null;
            double szer = 0;
            // Sorted crossings pair into inside intervals, holes included; e.g. 0, 2, 5, 9 gives
            // [0,2] and [5,9], and the midpoint 7 of the wider one is returned.
            for (int i = 0; i + 1 < es.Count; i += 2)
                if (es[i + 1] - es[i] > szer) { szer = es[i + 1] - es[i]; wynik = new Wspolrzedna(n, (es[i] + es[i + 1]) / 2); }
            return wynik;
        }
    }
}
