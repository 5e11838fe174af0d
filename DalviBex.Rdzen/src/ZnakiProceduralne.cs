using System.Xml.Linq;

namespace DalviBex.Rdzen;

/// <summary>
/// Znaki liniowe rysowane z geometrii obiektu (linia podwójna, wstęga, drabinka, kwadraty, furtka,
/// brama, wyciąg, ząbki), kropki wzdłuż linii i linia góry skarpy, oraz wspólna geometria płaska
/// symbolizatorów. Wymiary znaków w mm papieru dla 1:500, wynik w metrach terenu.
/// </summary>
public static class ZnakiProceduralne
{
    /// <summary>Odcinek znaku z grubością kreski w mm.</summary>
    public readonly record struct Kreska(Wspolrzedna A, Wspolrzedna B, double GruboscMm = 0.18);

    /// <summary>Kropka (albo kółko z obrysem) znaku kropkowego.</summary>
    public readonly record struct Kropka(Wspolrzedna Srodek, double SrednicaMm, double ObrysMm);

    /// <summary>Sposoby rysowania, które daje <see cref="ZnakiLiniowe"/>.</summary>
    private static readonly HashSet<string> Sposoby = new(StringComparer.Ordinal)
        { "liniaPodwojna", "wstega", "furtka", "wyciag", "kwadraty", "drabinka", "kwadratyWierzcholki", "brama", "zabki" };

    /// <summary>Czy krawędzie obiektu rysuje się znakiem własnym (ząbki po lewej stronie kolejnych boków).</summary>
    public static bool RysujKrawedzie(XElement el, PrezentacjaMapy? pr, int skala)
        => pr?.SposobRysowania == "zabki" && Czesci(el).Any(c => c.Punkty.Count >= 2);

    /// <summary>Odcinki znaku liniowego obiektu wg sposobu rysowania prezentacji, w skali redakcyjnej.</summary>
    public static IEnumerable<Kreska> ZnakiLiniowe(XElement el, PrezentacjaMapy pr, int skala)
    {
        var sposob = pr.SposobRysowania ?? "";
        // An unknown drawing method gives no segments. "kropki" and "kolka" are drawn by Kropki.
        if (!Sposoby.Contains(sposob)) yield break;
        double w = StandardMapy.WymiarMm(pr.RozmiarMm ?? 1.0, skala) * StandardMapy.MmNaMetry(skala);
        double g = pr.GruboscMm ?? 0.18;
        // A zero or negative size would put every offset line onto the axis, so nothing is drawn.
        if (w <= 0) yield break;
        foreach (var (wewn, p) in Czesci(el))
        {
            // A single-point part has no direction to draw along.
            if (p.Count < 2) continue;
            switch (sposob)
            {
                case "liniaPodwojna" or "wstega" or "drabinka":
                    // The double line is two parallels at ±w/2, so its total width is w. The axis
                    // itself is not drawn.
                    foreach (var k in Lamana(Przesun(p, w / 2), g)) yield return k;
                    foreach (var k in Lamana(Przesun(p, -w / 2), g)) yield return k;
                    // The ribbon is closed at both ends by crossbars perpendicular to the end
                    // sides.
                    if (sposob == "wstega")
                        foreach (var (s, kier) in new[] { (p[0], Kierunek(p[0], p[1])), (p[^1], Kierunek(p[^2], p[^1])) })
                            yield return Poprzeczna(s, kier, -w / 2, w / 2, g);
                    // Ladder rungs stand every 2w, the first one at w from the start.
                    if (sposob == "drabinka")
                        foreach (var (s, kier) in Stacje(p, 2 * w, w))
                            yield return Poprzeczna(s, kier, -w / 2, w / 2, g);
                    break;
                case "kwadraty" or "kwadratyWierzcholki":
                    // "kwadraty" places squares every 3w starting at 1.5w. "kwadratyWierzcholki"
                    // places one per vertex, aligned to the incoming side; the first vertex uses
                    // the first side.
                    var srodki = sposob == "kwadraty" ? Stacje(p, 3 * w, 1.5 * w)
                        : p.Select((q, i) => (q, Kierunek(p[Math.Max(0, i - 1)], p[Math.Min(p.Count - 1, Math.Max(1, i))])));
                    foreach (var (s, kier) in srodki)
                        foreach (var k in Kwadrat(s, kier, w / 2, g)) yield return k;
                    break;
                case "furtka" or "brama":
                    foreach (var k in Lamana(p, g)) yield return k;
                    // The gate bar spans 2w (from -w to w) and the wicket bar spans w.
                    double dl = sposob == "brama" ? w : w / 2;
                    yield return Poprzeczna(p[0], Kierunek(p[0], p[1]), -dl, dl, g);
                    yield return Poprzeczna(p[^1], Kierunek(p[^2], p[^1]), -dl, dl, g);
                    break;
                case "wyciag":
                    foreach (var k in Lamana(p, g)) yield return k;
                    foreach (var (s, kier) in Stacje(p, 2 * w, w)) yield return Poprzeczna(s, kier, -w / 2, w / 2, g);
                    break;
                case "zabki":
                    // Teeth lie only on the left side, w/2 long, every 2w; the axis is not drawn.
                    foreach (var (s, kier) in Stacje(p, 2 * w, w)) yield return Poprzeczna(s, kier, 0, w / 2, g);
                    break;
            }
        }
    }

    /// <summary>Kropki (sposób <c>kropki</c>) albo kółka (<c>kolka</c>) wzdłuż linii; odstęp trzy średnice w skali 1:500.</summary>
    public static IEnumerable<Kropka> Kropki(XElement el, PrezentacjaMapy pr)
    {
        double sr = pr.RozmiarMm ?? 0.6;
        double obrys = pr.SposobRysowania == "kolka" ? pr.GruboscMm ?? 0.13 : 0;
        // Spacing always follows 1:500, whatever the map scale. Dots have no outline (obrys 0).
        double krok = 3 * sr * StandardMapy.MmNaMetry(500);
        foreach (var (_, p) in Czesci(el))
            if (p.Count >= 2)
                foreach (var (s, _) in Stacje(p, krok, 0)) yield return new Kropka(s, sr, obrys);
    }

    /// <summary>Odcinki linii góry skarpy (kolejne boki łamanej).</summary>
    public static IEnumerable<(Wspolrzedna, Wspolrzedna)> LiniaGory(IReadOnlyList<Wspolrzedna> linia, PrezentacjaMapy? pr)
    {
        // Zero-length sides (repeated points) give no segment.
        for (int i = 1; i < linia.Count; i++)
            if (!linia[i - 1].Blisko(linia[i], 1e-9)) yield return (linia[i - 1], linia[i]);
    }

    // ---------------- Geometria płaska symbolizatorów (X = N, Y = E) ----------------

    /// <summary>Części geometrii obiektu: flaga pierścienia wewnętrznego i wierzchołki.</summary>
    internal static List<(bool Wewnetrzny, List<Wspolrzedna> Punkty)> Czesci(XElement el)
        => ParserGeometrii.CzesciGeometrii(el).Select(c => (c.Item1, c.Item2.Select(p => p.Item1).ToList())).ToList();

    /// <summary>Pierścienie powierzchni (zewnętrzne i wewnętrzne) bez powtórzonego punktu zamknięcia.</summary>
    internal static List<List<Wspolrzedna>> Pierscienie(XElement el)
        => Czesci(el).Select(c => Otwarty(c.Punkty)).Where(p => p.Count >= 3).ToList();

    /// <summary>
    /// The last point is dropped only when it repeats the first within 1e-9.
    /// </summary>
    internal static List<Wspolrzedna> Otwarty(List<Wspolrzedna> p)
        => p.Count > 1 && p[0].Blisko(p[^1], 1e-9) ? p.Take(p.Count - 1).ToList() : p;

    /// <summary>Pole ze znakiem w osiach (E, N): dodatnie dla pierścienia przeciwnego do ruchu wskazówek zegara.</summary>
    internal static double PoleZnak(IReadOnlyList<Wspolrzedna> p)
    {
        double s = 0;
        // Shoelace formula with E as x and N as y. The square (E,N) (0,0),(1,0),(1,1),(0,1) gives
        // +1.
        for (int i = 0, j = p.Count - 1; i < p.Count; j = i++) s += p[j].Y * p[i].X - p[i].Y * p[j].X;
        return s / 2;
    }

    /// <summary>Czy punkt leży wewnątrz zbioru pierścieni (reguła parzystości — dziury wyłączone).</summary>
    internal static bool Wewnatrz(Wspolrzedna q, IEnumerable<IReadOnlyList<Wspolrzedna>> pierscienie)
    {
        bool w = false;
        foreach (var p in pierscienie)
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
                if ((p[i].X > q.X) != (p[j].X > q.X)
                    && q.Y < (p[j].Y - p[i].Y) * (q.X - p[i].X) / (p[j].X - p[i].X) + p[i].Y) w = !w;
        return w;
    }

    /// <summary>Jednostkowy kierunek odcinka (dN, dE).</summary>
    internal static (double N, double E) Kierunek(Wspolrzedna a, Wspolrzedna b)
    {
        double dn = b.X - a.X, de = b.Y - a.Y, d = Math.Sqrt(dn * dn + de * de);
        // A degenerate segment returns east (0, 1), so callers always get a unit vector.
        return d < 1e-12 ? (0, 1) : (dn / d, de / d);
    }

    /// <summary>Punkt przesunięty w lewo od kierunku o <paramref name="o"/> metrów (ujemne — w prawo).</summary>
    internal static Wspolrzedna WLewo(Wspolrzedna s, (double N, double E) k, double o) => new(s.X + k.E * o, s.Y - k.N * o);

    /// <summary>Odcinek poprzeczny do kierunku od odsunięcia <paramref name="o1"/> do <paramref name="o2"/> (w lewo dodatnie).</summary>
    internal static Kreska Poprzeczna(Wspolrzedna s, (double N, double E) k, double o1, double o2, double g)
        => new(WLewo(s, k, o1), WLewo(s, k, o2), g);

    internal static IEnumerable<Kreska> Lamana(IReadOnlyList<Wspolrzedna> p, double g)
    {
        for (int i = 1; i < p.Count; i++) yield return new Kreska(p[i - 1], p[i], g);
    }

    /// <summary>Łamana równoległa, odsunięta w lewo o <paramref name="o"/> (wierzchołki na dwusiecznych).</summary>
    internal static List<Wspolrzedna> Przesun(IReadOnlyList<Wspolrzedna> p, double o, bool zamknieta = false)
    {
        var wynik = new List<Wspolrzedna>(p.Count);
        int n = p.Count;
        for (int i = 0; i < n; i++)
        {
            // End vertices of an open line use only their one side. A closed line wraps around
            // with modulo n.
            bool maPoprz = zamknieta || i > 0, maNast = zamknieta || i < n - 1;
            var k1 = maPoprz ? Kierunek(p[(i - 1 + n) % n], p[i]) : Kierunek(p[i], p[(i + 1) % n]);
            var k2 = maNast ? Kierunek(p[i], p[(i + 1) % n]) : k1;
            double bn = k1.N + k2.N, be = k1.E + k2.E, bd = Math.Sqrt(bn * bn + be * be);
            // A 180° turn cancels the bisector. The fallback is the plain perpendicular offset of
            // the next side.
            if (bd < 1e-9) { wynik.Add(WLewo(p[i], k2, o)); continue; }
            (double N, double E) kb = (bn / bd, be / bd);
            double cos = kb.N * k2.N + kb.E * k2.E;          // kąt między dwusieczną a bokiem
            // Dividing by cos of the half-angle keeps distance o from both sides. At a 90° turn
            // cos ≈ 0.707, so the vertex moves 1.41·o. The 0.2 floor caps sharp spikes at 5·o.
            wynik.Add(WLewo(p[i], kb, o / Math.Max(cos, 0.2)));
        }
        return wynik;
    }

    /// <summary>Punkty wzdłuż łamanej co <paramref name="krok"/> metrów, od odległości <paramref name="od"/>, z kierunkiem boku.</summary>
    internal static IEnumerable<(Wspolrzedna Punkt, (double N, double E) Kier)> Stacje(IReadOnlyList<Wspolrzedna> p, double krok, double od)
    {
        // A non-positive step would never advance and the loop would not end.
        if (krok <= 0) yield break;
        // Distance runs on across vertices, so the spacing holds around corners.
        double nastepna = od, przebyte = 0;
        for (int i = 1; i < p.Count; i++)
        {
            double dn = p[i].X - p[i - 1].X, de = p[i].Y - p[i - 1].Y, d = Math.Sqrt(dn * dn + de * de);
            // Zero-length sides are skipped because they have no direction.
            if (d < 1e-12) continue;
            var k = (dn / d, de / d);
            while (nastepna <= przebyte + d)
            {
                double t = (nastepna - przebyte) / d;
                yield return (new Wspolrzedna(p[i - 1].X + dn * t, p[i - 1].Y + de * t), k);
                nastepna += krok;
            }
            przebyte += d;
        }
    }

    private static IEnumerable<Kreska> Kwadrat(Wspolrzedna s, (double N, double E) k, double pol, double g)
    {
        // Corners are offset by ±pol along the side and to its left, so the square stays aligned
        // with the side.
        var r = new[] { (-pol, -pol), (pol, -pol), (pol, pol), (-pol, pol) }
            .Select(x => WLewo(new Wspolrzedna(s.X + k.N * x.Item1, s.Y + k.E * x.Item1), k, x.Item2)).ToArray();
        for (int i = 0; i < 4; i++) yield return new Kreska(r[i], r[(i + 1) % 4], g);
    }

    /// <summary>
    /// Odcinki prostych równoległych do kierunku <paramref name="kat"/> (radiany od osi E ku N), co
    /// <paramref name="odstep"/> metrów, przycięte do wnętrza pierścieni; proste przechodzą przez <paramref name="zaczep"/>.
    /// </summary>
    internal static List<(Wspolrzedna A, Wspolrzedna B)> LinieWWielokacie(
        IReadOnlyList<IReadOnlyList<Wspolrzedna>> pierscienie, double kat, double odstep, Wspolrzedna zaczep, int limit = 100_000)
    {
        var wynik = new List<(Wspolrzedna, Wspolrzedna)>();
        // No rings, or a non-positive spacing, gives no lines.
        if (odstep <= 0 || pierscienie.Count == 0) return wynik;
        double ce = Math.Cos(kat), cn = Math.Sin(kat);               // kierunek prostych (E, N)
        double U(Wspolrzedna w) => (w.Y - zaczep.Y) * ce + (w.X - zaczep.X) * cn;   // wzdłuż
        double V(Wspolrzedna w) => -(w.Y - zaczep.Y) * cn + (w.X - zaczep.X) * ce;  // w poprzek
        // Z inverts U and V, turning (along, across) back into (N, E).
        Wspolrzedna Z(double u, double v) => new(zaczep.X + u * cn + v * ce, zaczep.Y + u * ce - v * cn);
        var wsz = pierscienie.SelectMany(p => p).ToList();
        double vMin = wsz.Min(V), vMax = wsz.Max(V);
        // Lines sit at whole multiples of the spacing measured from the anchor, so hatching of
        // neighbouring areas with the same anchor lines up. The limit caps the segment count.
        for (double v = Math.Ceiling(vMin / odstep) * odstep; v <= vMax && wynik.Count < limit; v += odstep)
        {
            var us = new List<double>();
            foreach (var p in pierscienie)
                for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
                {
                    double v1 = V(p[j]), v2 = V(p[i]);
                    // The half-open test counts a vertex lying exactly on the line only once.
                    if ((v1 > v) != (v2 > v)) us.Add(U(p[j]) + (U(p[i]) - U(p[j])) * (v - v1) / (v2 - v1));
                }
            us.Sort();
            // Sorted crossings pair up even-odd, so the gaps over holes are left out.
            for (int i = 0; i + 1 < us.Count; i += 2)
                if (us[i + 1] - us[i] > 1e-9) wynik.Add((Z(us[i], v), Z(us[i + 1], v)));
        }
        return wynik;
    }

    /// <summary>Metrów terenu na milimetr znaku: w skali mapy, nie mniej niż w skali bazowej.</summary>
    internal static double MetryNaMm(double skala, double skalaBazowa) => Math.Max(skala, skalaBazowa) / 1000.0;
}
