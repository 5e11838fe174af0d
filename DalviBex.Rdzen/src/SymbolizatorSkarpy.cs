using System.Xml.Linq;
using static DalviBex.Rdzen.ZnakiProceduralne;

namespace DalviBex.Rdzen;

/// <summary>Góra skarpy: rozpoznanie obiektów ze znakiem skarpy i podział obrysu na linię góry i linię dołu.</summary>
public static class GoraSkarpy
{
    /// <summary>Kody obiektów mapy rysowanych znakiem skarpy.</summary>
    public static readonly HashSet<string> KodySkarp = new(StringComparer.Ordinal) { "OTSK" };

    /// <summary>
    /// A class of "OT_Skarpa" is enough on its own. Otherwise the code must be non-null and listed
    /// in KodySkarp, and that comparison is case-sensitive.
    /// </summary>
    public static bool MaZnakSkarpy(string? kod, string klasa)
        => klasa == "OT_Skarpa" || kod is not null && KodySkarp.Contains(kod);

    /// <summary>
    /// Dzieli pierścień skarpy w wierzchołkach najbliższych początkowi i końcowi góry: linia góry biegnie
    /// od początku do końca w kolejności pierścienia, linia dołu — dalej, od końca do początku.
    /// Null, gdy oba punkty wskazują ten sam wierzchołek.
    /// </summary>
    public static (List<Wspolrzedna> Gora, List<Wspolrzedna> Dol)? Podziel(
        IReadOnlyList<Wspolrzedna> pierscien, Wspolrzedna poczatek, Wspolrzedna koniec)
    {
        // Picks the nearest vertex by squared distance. On a tie the lower index wins, because
        // only a strictly smaller distance replaces it. An empty ring gives index 0 for both
        // points, so the method returns null.
        int n = pierscien.Count, iG = Najblizszy(poczatek), iD = Najblizszy(koniec);
        if (iG == iD) return null;
        var gora = new List<Wspolrzedna>();
        // Walks forward with wrap-around from iG to iD, both included. For example, n = 6, iG = 4,
        // iD = 1 gives vertices 4, 5, 0, 1.
        for (int i = iG; ; i = (i + 1) % n) { gora.Add(pierscien[i]); if (i == iD) break; }
        var dol = new List<Wspolrzedna>();
        // Continues from iD round to iG, so both lines share their two end vertices and together
        // cover every vertex of the ring.
        for (int i = iD; ; i = (i + 1) % n) { dol.Add(pierscien[i]); if (i == iG) break; }
        return (gora, dol);

        int Najblizszy(Wspolrzedna w)
        {
            int wynik = 0;
            double najbl = double.MaxValue;
            for (int i = 0; i < n; i++)
            {
                double d = Math.Pow(pierscien[i].X - w.X, 2) + Math.Pow(pierscien[i].Y - w.Y, 2);
                if (d < najbl) { najbl = d; wynik = i; }
            }
            return wynik;
        }
    }
}

/// <summary>
/// Znak skarpy: kreski od linii góry w dół skarpy, na przemian długie (do linii dołu) i krótkie,
/// oraz linia góry (umocniona — ciągła, nieumocniona — przerywana, wg rodzaju skarpy).
/// </summary>
public static class SymbolizatorSkarpy
{
    public enum StatusSkarpy { Resolved, Unresolved }

    public sealed class Konfiguracja
    {
        public double SkalaBazowa { get; set; } = 500;
        /// <summary>Odstęp kresek wzdłuż góry, mm.</summary>
        public double OdstepMm { get; set; } = 2.0;
        /// <summary>Największa długość krótkiej kreski, mm.</summary>
        public double DlugoscKreskiMm { get; set; } = 2.0;
        /// <summary>Krótka kreska jako część głębokości skarpy.</summary>
        public double WspGlebokosc { get; set; } = 0.5;
        /// <summary>
        /// Scale denominator above which nothing is drawn. A value of 0 or less turns the limit
        /// off.
        /// </summary>
        public double WidocznyOdSkali { get; set; } = 2000;
        /// <summary>Skarpę bez wskazanej góry wypełnić kolorem.</summary>
        public bool FallbackKolorem { get; set; } = true;
    }

    public sealed class Render
    {
        public bool Widoczna { get; init; }
        public StatusSkarpy Status { get; init; }
        public List<(Wspolrzedna, Wspolrzedna)> Kreski { get; } = [];
        /// <summary>Rodzaj skarpy z atrybutu <c>rodzajSkarpy</c> (np. <c>u</c> — umocniona).</summary>
        public string? RodzajSkarpy { get; init; }
        public List<List<Wspolrzedna>> LiniaGory { get; } = [];
    }

    /// <summary>
    /// Geometria znaku skarpy w skali mapy; góra z atrybutów <c>poczatekGorySkarpy</c>/<c>koniecGorySkarpy</c>
    /// albo z <paramref name="gora"/>. Null, gdy obiekt nie jest powierzchnią; bez góry — status <c>Unresolved</c>.
    /// </summary>
    public static Render? DlaRenderu(XElement el, double skala, Konfiguracja cfg,
        (Wspolrzedna Poczatek, Wspolrzedna Koniec)? gora = null)
    {
        // Only the first outer part with at least three points is used. Inner parts are ignored.
        var zewn = Czesci(el).Where(c => !c.Wewnetrzny).Select(c => Otwarty(c.Punkty)).FirstOrDefault(p => p.Count >= 3);
        if (zewn is null) return null;
        // The ring test comes first, so an object that is not an area returns null even beyond the
        // visibility scale.
        if (cfg.WidocznyOdSkali > 0 && skala > cfg.WidocznyOdSkali) return new Render { Widoczna = false };
        string? rodzaj = el.Elements().FirstOrDefault(x => x.Name.LocalName == "rodzajSkarpy")?.Value.Trim();
        // An explicit gora argument wins. The attributes are used only when both of them are
        // present.
        gora ??= Punkt(el, "poczatekGorySkarpy") is { } p && Punkt(el, "koniecGorySkarpy") is { } k ? (p, k) : null;
        // The status is also Unresolved when both ends snap to the same vertex.
        if (gora is not { } g || GoraSkarpy.Podziel(zewn, g.Poczatek, g.Koniec) is not { } podzial)
            return new Render { Widoczna = true, Status = StatusSkarpy.Unresolved, RodzajSkarpy = rodzaj };

        var r = new Render { Widoczna = true, Status = StatusSkarpy.Resolved, RodzajSkarpy = rodzaj };
        r.LiniaGory.Add(podzial.Gora);
        double m = MetryNaMm(skala, cfg.SkalaBazowa), odstep = cfg.OdstepMm * m;
        int nr = 0;
        foreach (var (s, kier) in Stacje(podzial.Gora, odstep, odstep / 2))
        {
            // kreska prostopadła do góry, skierowana do wnętrza skarpy, aż do linii dołu
            double zwrot = Wewnatrz(WLewo(s, kier, odstep / 10), [zewn]) ? 1 : -1;
            // A station whose ray misses the bottom line is skipped. nr is not advanced, so long
            // and short hatches keep alternating over the hatches actually drawn.
            if (Przeciecie(s, kier, zwrot, podzial.Dol) is not { } t) continue;
            // Even hatches reach the bottom line. Odd ones take the smaller of depth ×
            // WspGlebokosc and the length cap converted to metres. For example, t = 10, Wsp 0.5
            // and a cap of 1 m give 1.
            double dl = nr++ % 2 == 0 ? t : Math.Min(t * cfg.WspGlebokosc, cfg.DlugoscKreskiMm * m);
            r.Kreski.Add((s, WLewo(s, kier, zwrot * dl)));
        }
        return r;
    }

    /// <summary>Odległość od punktu wzdłuż normalnej (w lewo razy zwrot) do najbliższego boku łamanej.</summary>
    private static double? Przeciecie(Wspolrzedna s, (double N, double E) kier, double zwrot, List<Wspolrzedna> linia)
    {
        // The ray is (E, −N) of kier times zwrot. For a unit kier, the returned t is a distance in
        // metres.
        double rn = kier.E * zwrot, re = -kier.N * zwrot;       // kierunek promienia (N, E)
        double? najbl = null;
        for (int i = 1; i < linia.Count; i++)
        {
            double an = linia[i - 1].X - s.X, ae = linia[i - 1].Y - s.Y;
            double bn = linia[i].X - linia[i - 1].X, be = linia[i].Y - linia[i - 1].Y;
            double mian = rn * be - re * bn;
            // Sides parallel to the ray have a near-zero cross product and are skipped.
            if (Math.Abs(mian) < 1e-12) continue;
            double t = (an * be - ae * bn) / mian, u = (an * re - ae * rn) / mian;
            // t > 1e-6 drops a hit at the station itself. u in [0, 1] accepts segment endpoints.
            // The nearest hit wins.
            if (t > 1e-6 && u >= 0 && u <= 1 && (najbl is null || t < najbl)) najbl = t;
        }
        return najbl;
    }

    private static Wspolrzedna? Punkt(XElement el, string nazwa)
        => el.Elements().FirstOrDefault(x => x.Name.LocalName == nazwa) is { } e ? ParserGeometrii.PunktWspolrzedna(e) : null;
}
