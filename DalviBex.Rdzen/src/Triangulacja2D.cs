using System;
using System.Collections.Generic;
using System.Linq;

namespace DalviBex.Rdzen;

/// <summary>
/// Triangulacja wielokąta z dziurami: dziury łączone z pierścieniem zewnętrznym wąskim
/// przesmykiem (mostkiem), co daje pojedynczy wielokąt, który następnie jest dzielony
/// metodą obcinania uszu.
/// </summary>
public static class Triangulacja2D
{
    /// <summary>
    /// Absolute tolerance for cross products and coordinates. It is meaningful only because input
    /// is first shifted to near the origin.
    /// </summary>
    private const double Eps = 1e-9;

    /// <summary>
    /// Triangulacja wielokąta z dziurami. Tri = (p1, p2, p3). Pierścienie mogą być CCW/CW dowolnie.
    /// </summary>
    public static List<(Punkt2 A, Punkt2 B, Punkt2 C)> Trianguluj(IReadOnlyList<Punkt2> zewnetrzny,
        IReadOnlyList<IReadOnlyList<Punkt2>> otwory)
    {
        var wynik = new List<(Punkt2, Punkt2, Punkt2)>();
        // A degenerate outer ring gives an empty list, and the holes are ignored.
        if (zewnetrzny.Count < 3) return wynik;

        // Przesunięcie do pierwszego wierzchołka nie zmienia geometrii, a usuwa duże
        // bezwzględne współrzędne → lepsza stabilność podwójnej precyzji.
        Punkt2 o = zewnetrzny[0];
        List<Punkt2> Tr(IReadOnlyList<Punkt2> p) => p.Select(x => new Punkt2(x.X - o.X, x.Y - o.Y)).ToList();

        // Znormalizuj orientację: zewnętrzny → CCW; dziury → CW.
        List<Punkt2> zewn = Tr(zewnetrzny);
        // Pole is positive for counter-clockwise rings, so zewn ends up CCW. A zero-area ring
        // stays as is.
        if (Pole(zewn) < 0) zewn.Reverse();   // CW → CCW
        var otws = new List<List<Punkt2>>();
        foreach (var otw in otwory)
        {
            // Holes with fewer than three vertices are dropped without notice.
            if (otw.Count < 3) continue;
            var w = Tr(otw);
            if (Pole(w) > 0) w.Reverse();     // CCW → CW: dziura zawsze jako otwór
            otws.Add(w);
        }

        // Scal dziury w zewnętrzny pierścień przez mostek do najbliższego
        // widocznego wierzchołka.
        var scalony = ZlaczOtwory(zewn, otws);

        var trojkaty = new List<(Punkt2, Punkt2, Punkt2)>();
        TnijUszy(scalony, trojkaty);

        // Cofnij translację.
        foreach (var (a, b, c) in trojkaty)
            wynik.Add((new Punkt2(a.X + o.X, a.Y + o.Y),
                       new Punkt2(b.X + o.X, b.Y + o.Y),
                       new Punkt2(c.X + o.X, c.Y + o.Y)));
        return wynik;
    }

    /// <summary>
    /// Signed shoelace area, positive for counter-clockwise order: (0,0),(1,0),(1,1),(0,1) gives 1.
    /// An empty list gives 0.
    /// </summary>
    public static double Pole(IReadOnlyList<Punkt2> p)
    {
        double suma = 0;
        for (int i = 0; i < p.Count; i++)
        {
            var a = p[i];
            var b = p[(i + 1) % p.Count];
            suma += a.X * b.Y - b.X * a.Y;
        }
        return suma / 2.0;
    }

    // ---- scalanie dziur w zewnętrzny pierścień ----

    private static double Cross(Punkt2 a, Punkt2 b, Punkt2 c) =>
        (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

    private static double Odl2(Punkt2 a, Punkt2 b)
    {
        double dx = a.X - b.X, dy = a.Y - b.Y;
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// Expects a, b, c counter-clockwise. A point on an edge, or within Eps of it, counts as
    /// inside.
    /// </summary>
    private static bool WTrojkacie(Punkt2 p, Punkt2 a, Punkt2 b, Punkt2 c)
    {
        double d1 = Cross(a, b, p), d2 = Cross(b, c, p), d3 = Cross(c, a, p);
        return d1 >= -Eps && d2 >= -Eps && d3 >= -Eps;
    }

    // Segment-segment intersection (general + boundary).
    private static bool NaOdcinku(Punkt2 a, Punkt2 b, Punkt2 p) =>
        p.X >= Math.Min(a.X, b.X) - Eps && p.X <= Math.Max(a.X, b.X) + Eps &&
        p.Y >= Math.Min(a.Y, b.Y) - Eps && p.Y <= Math.Max(a.Y, b.Y) + Eps;

    /// <summary>
    /// True for a proper crossing, and also when an endpoint lies on the other segment within Eps.
    /// Touching therefore counts as a collision.
    /// </summary>
    private static bool Przecinaja(Punkt2 a, Punkt2 b, Punkt2 c, Punkt2 d)
    {
        double d1 = Cross(a, b, c), d2 = Cross(a, b, d);
        double d3 = Cross(c, d, a), d4 = Cross(c, d, b);
        if (((d1 > Eps && d2 < -Eps) || (d1 < -Eps && d2 > Eps)) &&
            ((d3 > Eps && d4 < -Eps) || (d3 < -Eps && d4 > Eps))) return true;
        if (Math.Abs(d1) <= Eps && NaOdcinku(a, b, c)) return true;
        if (Math.Abs(d2) <= Eps && NaOdcinku(a, b, d)) return true;
        if (Math.Abs(d3) <= Eps && NaOdcinku(c, d, a)) return true;
        if (Math.Abs(d4) <= Eps && NaOdcinku(c, d, b)) return true;
        return false;
    }

    // Ray-cast point-in-polygon.
    private static bool WWielokacie(Punkt2 p, IReadOnlyList<Punkt2> w)
    {
        bool inside = false;
        for (int i = 0, j = w.Count - 1; i < w.Count; j = i++)
        {
            // The half-open Y test counts each vertex on the ray once and keeps the divisor below
            // nonzero.
            if ((w[i].Y > p.Y) != (w[j].Y > p.Y))
            {
                if (p.X < (w[j].X - w[i].X) * (p.Y - w[i].Y) / (w[j].Y - w[i].Y) + w[i].X)
                    inside = !inside;
            }
        }
        return inside;
    }

    /// <summary>
    /// Edges with an endpoint equal to pomin1 or pomin2 are skipped, since the bridge necessarily
    /// meets them at its own end.
    /// </summary>
    private static bool KrawedzieKoliduja(Punkt2 p, Punkt2 m, IReadOnlyList<Punkt2> pierscien, Punkt2 pomin1, Punkt2 pomin2)
    {
        int n = pierscien.Count;
        for (int i = 0; i < n; i++)
        {
            var a = pierscien[i]; var b = pierscien[(i + 1) % n];
            if (a == pomin1 || b == pomin1 || a == pomin2 || b == pomin2) continue;
            if (Przecinaja(p, m, a, b)) return true;
        }
        return false;
    }

    // Angle condition: the connection M lies inside the CCW interior angle at polygon
    // vertex i.
    private static bool WKacieWierzcholka(IReadOnlyList<Punkt2> w, int i, Punkt2 m)
    {
        // At a convex vertex, m must lie strictly between the two edges. At a reflex vertex, m
        // must not lie in the outer wedge, edges included.
        int n = w.Count;
        var b = w[i]; var a = w[(i + n - 1) % n]; var c = w[(i + 1) % n];
        double cross = Cross(a, b, c);
        if (cross > 0)
            return Cross(b, c, m) > Eps && Cross(b, m, a) > Eps;
        return !(Cross(b, a, m) >= -Eps && Cross(b, m, c) >= -Eps);
    }

    private static List<Punkt2> ZlaczOtwory(List<Punkt2> z, List<List<Punkt2>> otwory)
    {
        var wynik = new List<Punkt2>(z);
        // Przetwarzaj dziury od największej współrzędnej X (najbardziej po prawej).
        var dziury = otwory.OrderByDescending(o => o.Max(p => p.X)).ToList();

        while (dziury.Count > 0)
        {
            var hole = dziury[0];
            dziury.RemoveAt(0);

            // Rightmost vertex M of the hole; on ties the first one found wins.
            int holeStart = 0;
            for (int i = 1; i < hole.Count; i++)
                if (hole[i].X > hole[holeStart].X) holeStart = i;
            var m = hole[holeStart];

            // Candidates considered in order of distance from hole vertex M — the closest
            // valid one wins.
            int best = -1;
            // Ring vertices, including those of holes merged earlier, are tried nearest first. The
            // first one passing every test is used.
            foreach (int i in Enumerable.Range(0, wynik.Count).OrderBy(ix => Odl2(wynik[ix], m)))
            {
                var p = wynik[i];
                // Connection m-p must start inside the angle at p and its midpoint must lie
                // inside the polygon and outside the hole.
                var mid = new Punkt2((p.X + m.X) / 2, (p.Y + m.Y) / 2);
                if (!WKacieWierzcholka(wynik, i, m)) continue;
                // The midpoint test rejects bridges that run outside the polygon or through the
                // hole itself.
                if (!WWielokacie(mid, wynik) || WWielokacie(mid, hole)) continue;
                if (KrawedzieKoliduja(p, m, wynik, p, p) || KrawedzieKoliduja(p, m, hole, m, m)) continue;
                // Mostek nie może przecinać dziur jeszcze niescalonych.
                bool conflict = false;
                foreach (var other in dziury)
                    if (KrawedzieKoliduja(p, m, other, p, p)) { conflict = true; break; }
                if (conflict) continue;
                best = i; break;
            }

            // A hole with no valid bridge is left out, so its area is triangulated as filled.
            if (best < 0) continue; // degenerate/self-intersecting hole — skip

            // Splice: the ring up to P, the whole hole from M back to M, then P again onward. P
            // and M each appear twice, so 4 ring + 3 hole vertices give 9.
            var newRing = new List<Punkt2>(wynik.Count + hole.Count + 2);
            for (int i = 0; i <= best; i++) newRing.Add(wynik[i]);
            for (int i = 0; i <= hole.Count; i++) newRing.Add(hole[(holeStart + i) % hole.Count]);
            for (int i = best; i < wynik.Count; i++) newRing.Add(wynik[i]);
            wynik = newRing;
        }
        return wynik;
    }

    // ---- proste obcinanie uszu ----

    private static void TnijUszy(List<Punkt2> punkty, List<(Punkt2, Punkt2, Punkt2)> wynik)
    {
        // Indices into punkty rather than points, so duplicated bridge vertices remain distinct
        // entries.
        var aktyw = new List<int>();
        for (int i = 0; i < punkty.Count; i++) aktyw.Add(i);

        int start = 0;
        while (aktyw.Count > 3)
        {
            int n = aktyw.Count;
            bool znaleziono = false;

            for (int i = 0; i < n; i++)
            {
                int pos = (start + i) % n;
                int prev = aktyw[(pos + n - 1) % n];
                int cur = aktyw[pos];
                int next = aktyw[(pos + 1) % n];

                var a = punkty[prev]; var b = punkty[cur]; var c = punkty[next];
                // Reflex or near-collinear corners cannot be ears.
                if (Cross(a, b, c) <= Eps) continue;

                bool pusty = true;
                for (int k = 0; k < n; k++)
                {
                    int cand = aktyw[k];
                    if (cand == prev || cand == cur || cand == next) continue;
                    var p = punkty[cand];
                    // Copies of the ear's corners left by bridges sit on its boundary and would
                    // otherwise block every ear at a bridge.
                    if (p == a || p == b || p == c) continue;
                    if (WTrojkacie(p, a, b, c)) { pusty = false; break; }
                }
                if (!pusty) continue;

                wynik.Add((a, b, c));
                aktyw.RemoveAt(pos);
                // The next search starts at the removed vertex's predecessor, whose angle has just
                // changed.
                start = (pos + aktyw.Count - 1) % aktyw.Count;
                znaleziono = true;
                break;
            }

            // Fallback that guarantees progress: one vertex is dropped without emitting a
            // triangle, so some area may stay uncovered.
            if (!znaleziono)
            {
                // Awaryjnie: usuń wierzchołek o najmniejszym module pola (klin).
                int best = 0;
                double bestArea = double.MaxValue;
                for (int i = 0; i < n; i++)
                {
                    double obszar = Math.Abs(Cross(
                        punkty[aktyw[(i + n - 1) % n]], punkty[aktyw[i]], punkty[aktyw[(i + 1) % n]]));
                    if (obszar < bestArea) { bestArea = obszar; best = i; }
                }
                aktyw.RemoveAt(best);
                start = 0;
            }
        }

        if (aktyw.Count == 3)
        {
            var a = punkty[aktyw[0]]; var b = punkty[aktyw[1]]; var c = punkty[aktyw[2]];
            // The last triangle is kept only if it is CCW and non-degenerate.
            if (Cross(a, b, c) > Eps) wynik.Add((a, b, c));
        }
    }
}
