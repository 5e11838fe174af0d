/*
 * Turns an area feature read from XML into drawing primitives at map scale: a repeated symbol
 * pattern, an outline offset inward, or a staggered dot grid. Each method multiplies millimetre
 * sizes from its configuration by the factor from MetryNaMm, builds a grid or line over the rings'
 * bounding box, and keeps only what Wewnatrz places inside the rings. SymbolizatorObrysu.Kreskuj
 * splits a polyline into dashes and gaps, and DlaElementu there uses it for each offset ring.
 */
using System.Xml.Linq;
using static DalviBex.Rdzen.ZnakiProceduralne;

namespace DalviBex.Rdzen;

/// <summary>
/// Wypełnienie powierzchni wzorem znaków (np. użytki, tereny zieleni): znaki wzoru powtarzane w siatce
/// co rozstaw i odstęp wiersza (wiersze nieparzyste przesunięte), zaczepionej w środku ciężkości albo
/// w narożniku obwiedni; rysowane są tylko znaki mieszczące się w powierzchni.
/// </summary>
public static class SymbolizatorWypelnien
{
    public static List<Kreska> DlaElementu(XElement el, string kod, double skala,
        KonfiguracjaWypelnien cfg, uint kolor, double gruboscMm)
    {
        var wynik = new List<Kreska>();
        var wzor = cfg.Wzor(kod);
        // Returns an empty list when the code has no pattern, when the top byte of kolor is zero,
        // or when the scale is past the visibility limit.
        if (wzor is null || kolor >> 24 == 0 || cfg.WidocznyOdSkali > 0 && skala > cfg.WidocznyOdSkali) return wynik;
        var pier = Pierscienie(el);
        if (pier.Count == 0 || Zaczep(pier, wzor) is not { } z) return wynik;
        double m = MetryNaMm(skala, cfg.SkalaBazowa);
        double dx = wzor.RozstawMm * m, dy = wzor.OdstepWierszaMm * m;
        if (dx <= 0 || dy <= 0) return wynik;
        double g = wzor.GruboscMm ?? gruboscMm;
        double przes = (wzor.PrzesuniecieMm ?? wzor.RozstawMm / 2) * m;
        // The number of column phases is the highest Faza plus one.
        int fazy = wzor.Elementy.Max(e => e.Faza) + 1;
        double minN = pier.Min(p => p.Min(q => q.X)), maxN = pier.Max(p => p.Max(q => q.X));
        double minE = pier.Min(p => p.Min(q => q.Y)), maxE = pier.Max(p => p.Max(q => q.Y));
        // The first row lies on the anchor's grid at or below minN. For example, z.X = 10, minN =
        // 3 and dy = 2 give w = floor(-3.5) = -4, so n0 = 2.
        for (long w = (long)Math.Floor((minN - z.X) / dy); z.X + w * dy <= maxN; w++)
        {
            // Odd rows are shifted by przes. The test uses != 0 because w % 2 is -1 for negative
            // odd w.
            double n0 = z.X + w * dy, e0 = z.Y + (w % 2 != 0 ? przes : 0);
            // Columns start one spacing early and run one spacing past maxE, so symbols whose node
            // lies just outside the bounding box are still tested.
            for (long k = (long)Math.Floor((minE - e0) / dx) - 1; e0 + k * dx <= maxE + dx; k++)
            {
                var wezel = new Wspolrzedna(n0, e0 + k * dx);
                foreach (var elem in wzor.Elementy)
                {
                    // A negative Faza draws the element at every column. Otherwise the modulo is
                    // kept non-negative: k = -1 with fazy = 3 gives phase 2.
                    if (elem.Faza >= 0 && ((k % fazy) + fazy) % fazy != elem.Faza) continue;
                    var kreski = Kreski(elem, wezel, m, g);
                    // An element is drawn only if all of its segment ends lie inside the area, so
                    // symbols are never cut at the boundary.
                    if (kreski.All(r => Wewnatrz(r.A, pier) && Wewnatrz(r.B, pier))) wynik.AddRange(kreski);
                }
                // The limit is checked after each node, so the result can pass MaksOdcinkow by up
                // to one node's segments.
                if (wynik.Count > cfg.MaksOdcinkow) return wynik;
            }
        }
        return wynik;
    }

    /// <summary>Punkt zaczepienia siatki wzoru dla obiektu; null, gdy kod nie ma wzoru lub obiekt nie jest powierzchnią.</summary>
    public static Wspolrzedna? PunktZaczepienia(XElement el, string kod, KonfiguracjaWypelnien cfg)
    {
        var wzor = cfg.Wzor(kod);
        var pier = Pierscienie(el);
        return wzor is null || pier.Count == 0 ? null : Zaczep(pier, wzor);
    }

    private static Wspolrzedna? Zaczep(List<List<Wspolrzedna>> pier, WzorWypelnienia wzor)
    {
        // Any anchoring other than "srodekCiezkosci" uses the bounding box's minimum corner.
        if (wzor.Zaczepienie != "srodekCiezkosci")
            return new Wspolrzedna(pier.Min(p => p.Min(q => q.X)), pier.Min(p => p.Min(q => q.Y)));
        // The centroid uses only the first ring. A zero-area ring yields null, and DlaElementu
        // then returns nothing.
        var p = pier[0];
        double a = PoleZnak(p);
        if (Math.Abs(a) < 1e-12) return null;
        double sn = 0, se = 0;
        for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
        {
            double c = p[j].Y * p[i].X - p[i].Y * p[j].X;
            sn += (p[j].X + p[i].X) * c;
            se += (p[j].Y + p[i].Y) * c;
        }
        return new Wspolrzedna(sn / (6 * a), se / (6 * a));
    }

    /// <summary>Kreski elementu wzoru w terenie: x w mm na wschód, y w mm na północ od węzła; okręgi i łuki łamanymi.</summary>
    private static List<Kreska> Kreski(ElementWzoru e, Wspolrzedna wezel, double m, double g)
    {
        var r = new List<Kreska>();
        // Pattern x runs east (Y) and y runs north (X), both scaled from mm by m.
        Wspolrzedna P(double x, double y) => new(wezel.X + y * m, wezel.Y + x * m);
        foreach (var o in e.Odcinki.Where(o => o.Length >= 4)) r.Add(new Kreska(P(o[0], o[1]), P(o[2], o[3]), g));
        foreach (var o in e.Okregi.Where(o => o.Length >= 3)) Luk(o[0], o[1], o[2], 0, 360);
        foreach (var o in e.Luki.Where(o => o.Length >= 5)) Luk(o[0], o[1], o[2], o[3], o[4]);
        return r;

        void Luk(double cx, double cy, double rr, double a0, double a1)
        {
            // Arcs are split into pieces of at most 30°, with at least two pieces: a full circle
            // gives 12 and a 45° arc gives 2.
            int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(a1 - a0) / 30));
            for (int i = 0; i < n; i++)
            {
                double t0 = (a0 + (a1 - a0) * i / n) * Math.PI / 180, t1 = (a0 + (a1 - a0) * (i + 1) / n) * Math.PI / 180;
                r.Add(new Kreska(P(cx + rr * Math.Cos(t0), cy + rr * Math.Sin(t0)), P(cx + rr * Math.Cos(t1), cy + rr * Math.Sin(t1)), g));
            }
        }
    }
}

/// <summary>Obrys wewnętrzny powierzchni: linia równoległa do boków, odsunięta do wnętrza, ciągła, kreskowa albo kropkowa.</summary>
public static class SymbolizatorObrysu
{
    public static List<(Wspolrzedna, Wspolrzedna)> DlaElementu(XElement el, string kod, double skala, KonfigSymbolizacji cfg)
    {
        var wynik = new List<(Wspolrzedna, Wspolrzedna)>();
        if (cfg.Znak(kod) is not { } znak) return wynik;
        double m = MetryNaMm(skala, cfg.SkalaBazowa);
        foreach (var (wewn, surowy) in Czesci(el))
        {
            var p = Otwarty(surowy);
            if (p.Count < 3) continue;
            // wnętrze powierzchni leży po lewej stronie pierścienia zewnętrznego przeciwnego do zegara
            double znakOds = (PoleZnak(p) > 0) != wewn ? 1 : -1;
            var o = Przesun(p, znakOds * znak.OdsuniecieMm * m, zamknieta: true);
            // The first point is repeated so that Kreskuj also draws the closing side.
            o.Add(o[0]);
            // The dotted style uses 0.2 mm dashes. Any style other than "kreskowa" or "kropkowa"
            // gives 0, which means a solid line.
            double kreska = znak.Wzor switch { "kreskowa" => znak.KreskaMm, "kropkowa" => 0.2, _ => 0 } * m;
            wynik.AddRange(Kreskuj(o, kreska, znak.PrzerwaMm * m));
        }
        return wynik;
    }

    /// <summary>Łamana podzielona na kreski i przerwy; kreska 0 — linia ciągła.</summary>
    internal static IEnumerable<(Wspolrzedna, Wspolrzedna)> Kreskuj(List<Wspolrzedna> p, double kreska, double przerwa)
    {
        if (kreska <= 0 || przerwa <= 0)
        {
            for (int i = 1; i < p.Count; i++) yield return (p[i - 1], p[i]);
            yield break;
        }
        // The phase carries over between sides, so the pattern runs on past corners. With dash 1,
        // gap 0.5 and a side of 1.2, the side ends 0.2 into the gap, and the next side starts with
        // the remaining 0.3 of gap.
        double faza = 0;                                    // położenie w cyklu kreska + przerwa
        for (int i = 1; i < p.Count; i++)
        {
            var (kn, ke) = Kierunek(p[i - 1], p[i]);
            double d = Math.Sqrt(Math.Pow(p[i].X - p[i - 1].X, 2) + Math.Pow(p[i].Y - p[i - 1].Y, 2)), t = 0;
            Wspolrzedna W(double s) => new(p[i - 1].X + kn * s, p[i - 1].Y + ke * s);
            while (t < d)
            {
                double doKonca = faza < kreska ? kreska - faza : kreska + przerwa - faza;
                double s = Math.Min(d, t + doKonca);
                if (faza < kreska) yield return (W(t), W(s));
                faza = (faza + s - t) % (kreska + przerwa);
                t = s;
            }
        }
    }
}

/// <summary>Kropkowanie powierzchni: kropki w siatce mijankowej co rozstaw znaku, tylko wewnątrz powierzchni.</summary>
public static class SymbolizatorKropek
{
    public static List<Wspolrzedna> DlaElementu(XElement el, string kod, double skala, KonfigSymbolizacji cfg)
    {
        var wynik = new List<Wspolrzedna>();
        if (cfg.Znak(kod) is not { } znak) return wynik;
        var pier = Pierscienie(el);
        double krok = znak.RozstawMm * MetryNaMm(skala, cfg.SkalaBazowa);
        if (pier.Count == 0 || krok <= 0) return wynik;
        double minN = pier.Min(p => p.Min(q => q.X)), maxN = pier.Max(p => p.Max(q => q.X));
        double minE = pier.Min(p => p.Min(q => q.Y)), maxE = pier.Max(p => p.Max(q => q.Y));
        // Dots sit on multiples of krok from the coordinate origin, not from the feature, so
        // neighbouring features share one grid. The 100 000 cap is checked only before each row.
        for (long w = (long)Math.Floor(minN / krok); w * krok <= maxN && wynik.Count < 100_000; w++)
        {
            // Odd rows are shifted by half a step, which staggers the dots.
            double przes = w % 2 != 0 ? krok / 2 : 0;
            for (long k = (long)Math.Floor((minE - przes) / krok); k * krok + przes <= maxE; k++)
            {
                var q = new Wspolrzedna(w * krok, k * krok + przes);
                if (Wewnatrz(q, pier)) wynik.Add(q);
            }
        }
        return wynik;
    }
}
