/*
 * Builds the working extent of a project from cadastral parcel outlines in an EGiB XML document.
 * Zbuduj picks the current versions of the requested parcels, Scal merges their outer rings by
 * cancelling edges shared by neighbours, and Bufor can grow the result by a fixed distance. Scal
 * and Bufor both end by chaining directed segments end to start into closed rings, simplifying
 * them with Uprosc and keeping only rings with positive PoleZnak. Bufor swaps X and Y into a
 * sketch plane where that orientation is counter-clockwise, so right-hand normals point outward,
 * and swaps back on output.
 */
namespace DalviBex.Rdzen;

using System.Xml.Linq;

/// <summary>
/// Obrys roboczy projektu z działek pracy.
/// </summary>
public static class ZakresZDzialek
{
    /// <summary>
    /// Tol also sets the merge grid in Scal, whose keys round to steps of 2*Tol: 100.004 and
    /// 100.0049 share a key, while 100.006 rounds to the next one.
    /// </summary>
    private const double Tol = 0.005;      // tolerancja Wspolrzedna.Blisko
    /// <summary>
    /// A 90-degree convex corner gets ceil(90/5) = 18 arc steps, which means 17 inserted points
    /// between the two offset edge ends.
    /// </summary>
    private const double KrokLuku = 5.0;   // stopni, krok aproksymacji łuków

    /// <summary>
    /// Buduje zakres roboczy z działek pracy o podanych numerach ewidencyjnych.
    /// </summary>
    public static Wynik Zbuduj(XDocument egib, IReadOnlyCollection<string> idDzialek,
                               double odsuniecie)
    {
        // Ids are trimmed and blanks are dropped; the set removes duplicates, so Brakujace lists
        // each missing id once.
        var szukane = new HashSet<string>(
            idDzialek.Select(x => x.Trim()).Where(x => x.Length > 0), StringComparer.Ordinal);

        if (szukane.Count == 0)
            return new Wynik(new List<List<Wspolrzedna>>(), new List<string>(), 0,
                "Projekt nie ma działek pracy.");

        var obrysy = new List<List<Wspolrzedna>>();
        var znalezione = new HashSet<string>(StringComparer.Ordinal);

        // Elements are matched by local name only, so the document's namespace does not matter.
        foreach (var el in egib.Descendants().Where(e => e.Name.LocalName == "EGB_DzialkaEwidencyjna"))
        {
            // A parcel without idDzialki gets an empty id, which never matches because blank ids
            // were removed.
            var id = el.Elements().FirstOrDefault(e => e.Name.LocalName == "idDzialki")?.Value.Trim() ?? "";
            if (!szukane.Contains(id)) continue;
            if (el.Elements().Any(e => e.Name.LocalName == "koniecWersjaObiekt"
                                       && e.Value.Trim().Length > 0))
                continue;        // nieaktualna wersja

            foreach (var (wewnetrzny, punkty) in ParserGeometrii.CzesciWspolrzednych(el))
            {
                // Parts flagged wewnetrzny are skipped, as are parts with fewer than four points,
                // which cannot close a triangle; only Item1 of each point is kept.
                if (wewnetrzny || punkty.Count < 4) continue;
                obrysy.Add(punkty.Select(p => p.Item1).ToList());
            }
            // The id counts as found even when none of its parts passed the filter, so it does not
            // appear in Brakujace.
            znalezione.Add(id);
        }

        var brakujace = szukane.Where(s => !znalezione.Contains(s))
                               .OrderBy(s => s, StringComparer.Ordinal)
                               .ToList();

        // In this branch Znalezionych is reported as 0, even if some ids matched but yielded no
        // usable outline.
        if (obrysy.Count == 0)
            return new Wynik(new List<List<Wspolrzedna>>(), brakujace, 0,
                "Żadnej z działek pracy nie ma we wczytanym EGiB.");

        var pierscienie = Scal(obrysy);
        // A zero or negative offset returns the merged rings unbuffered.
        var wynik = odsuniecie > 0 ? Bufor(pierscienie, odsuniecie) : pierscienie;

        return wynik.Count > 0
            ? new Wynik(wynik, brakujace, znalezione.Count, null)
            : new Wynik(new List<List<Wspolrzedna>>(), brakujace, znalezione.Count,
                "Obrysu działek nie udało się złożyć.");
    }

    /// <summary>
    /// Bufor w płaszczyźnie o stałej d metrów.
    /// Krawędzie obrysu przesunięte równolegle; narożniki wypukłe zaokrąglone łukiem co <see cref="KrokLuku"/> stopni.
    /// </summary>
    public static List<List<Wspolrzedna>> Bufor(
        IReadOnlyList<IReadOnlyList<Wspolrzedna>> pierscienie, double d)
    {
        // Each ring is opened and its coordinates are swapped into the sketch plane; rings with
        // fewer than three vertices are dropped.
        var pierscienieSzkic = pierscienie
            .Select(p => Otworz(p).Select(w => (X: w.Y, Y: w.X)).ToList())
            .Where(p => p.Count >= 3)
            .ToList();

        if (pierscienieSzkic.Count == 0)
            return new List<List<Wspolrzedna>>();

        // Holds, per ring, a raw offset outline that may cross itself; the splitting and filtering
        // below remove those crossings.
        var cienkie = new List<List<(double X, double Y)>>();
        foreach (var p in pierscienieSzkic)
        {
            int n = p.Count;
            var q = new List<(double X, double Y)>();
            for (int i = 0; i < n; i++)
            {
                var a = p[i];
                var b = p[(i + 1) % n];
                var c = p[(i + 2) % n];
                // For rings oriented as Scal leaves them, Normalna points outward, so both ends of
                // edge a→b move d outward.
                var na1 = Normalna(a, b);
                var na2 = Normalna(b, c);
                q.Add((a.X + d * na1.Dx, a.Y + d * na1.Dy));
                q.Add((b.X + d * na1.Dx, b.Y + d * na1.Dy));
                // Łuk tylko na wierzchołku wypukłym.
                double cross = (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
                // cross is the turn from a→b to b→c: positive is a convex corner of a
                // counter-clockwise ring. Near-zero values add nothing, because the next edge's
                // offset starts where this one ends.
                if (cross > 1e-9)
                {
                    // The arc sweeps counter-clockwise from the normal of a→b to that of b→c, with
                    // a2 wrapped so the sweep is positive: normals at -90° and 0° give 90°.
                    double a1 = Math.Atan2(na1.Dy, na1.Dx), a2 = Math.Atan2(na2.Dy, na2.Dx);
                    while (a2 < a1) a2 += 2 * Math.PI;
                    // No step exceeds KrokLuku; only the kroki-1 interior points are added,
                    // because the arc's ends are the offset edge ends.
                    int kroki = Math.Max(1, (int)Math.Ceiling((a2 - a1) / (KrokLuku * Math.PI / 180.0)));
                    for (int k = 1; k < kroki; k++)
                    {
                        double ang = a1 + (a2 - a1) * k / kroki;
                        q.Add((b.X + d * Math.Cos(ang), b.Y + d * Math.Sin(ang)));
                    }
                }
                else if (cross < -1e-9)
                {
                    // This detour through b lies on the original boundary, so the distance test
                    // below discards it.
                    q.Add(b);   // wierzchołek wklęsły: przejście przez punkt obrysu
                }
            }
            cienkie.Add(q);
        }

        // ——— przecięcie odcinków i usunięcie odpadu przez środek ———
        var sciany = new List<((double X, double Y) a, (double X, double Y) b)>();
        foreach (var p in cienkie)
        {
            int n = p.Count;
            for (int i = 0; i < n; i++)
                sciany.Add((p[i], p[(i + 1) % n]));
        }

        // Collects, for each edge, the parameters where other edges cross it; every pair is
        // tested.
        var przeciecia = sciany.Select(_ => new List<double>()).ToList();
        for (int i = 0; i < sciany.Count; i++)
        {
            for (int j = i + 1; j < sciany.Count; j++)
            {
                // Adjacent edges meet at their shared end, with t near 0 or 1, and those
                // parameters are filtered out when splitting.
                if (Przeciecie(sciany[i], sciany[j], out var ti, out var tj))
                {
                    przeciecia[i].Add(ti);
                    przeciecia[j].Add(tj);
                }
            }
        }

        var segmenty = new List<((double X, double Y) a, (double X, double Y) b)>();
        // Chords of an arc split every 5° come no closer than d·cos(2.5°) to the corner, so the
        // limit sits 1 mm below that; pieces nearer the original boundary lie inside the buffer.
        double tol = d * Math.Cos(2.5 * Math.PI / 180.0) - 0.001;
        for (int i = 0; i < sciany.Count; i++)
        {
            var (a, b) = sciany[i];
            // Each edge is cut at its interior crossings plus both ends, and the cut points are
            // sorted along the edge.
            var podzialy = przeciecia[i].Where(t => t > 1e-9 && t < 1.0 - 1e-9).Append(0.0).Append(1.0)
                .Distinct().OrderBy(t => t).ToList();
            for (int k = 0; k + 1 < podzialy.Count; k++)
            {
                var p1 = Punkt(a, b, podzialy[k]);
                var p2 = Punkt(a, b, podzialy[k + 1]);
                if (Math.Abs(p1.X - p2.X) + Math.Abs(p1.Y - p2.Y) < 1e-9) continue;
                // The piece's midpoint decides for the whole piece: it is kept only outside every
                // source ring and at least tol from all their boundaries.
                var s = Punkt(a, b, (podzialy[k] + podzialy[k + 1]) / 2);
                bool wsrodek = pierscienieSzkic.Any(w => Wewnatrz(s, w));
                if (!wsrodek && pierscienieSzkic.Min(w => OdlegloscOdBrzegu(s, w)) >= tol)
                    segmenty.Add((p1, p2));
            }
        }

        // ——— składanie pierścieni z odcinków ———
        var kraw2 = new Dictionary<string, List<int>>();
        // Indexes segments by the Klucz of their start point, so the walk can find a successor
        // from the current end.
        for (int i = 0; i < segmenty.Count; i++)
        {
            var k = Klucz(segmenty[i].a);
            if (!kraw2.TryGetValue(k, out var lista))
                kraw2[k] = lista = new List<int>();
            lista.Add(i);
        }

        var uzyty = new bool[segmenty.Count];
        var wynik = new List<List<Wspolrzedna>>();
        for (int start = 0; start < segmenty.Count; start++)
        {
            if (uzyty[start]) continue;

            var sciezka = new List<(double X, double Y)> { segmenty[start].a };
            int cur = start;
            bool domknieto = false;
            // Bounds the walk at one step more than the segment count.
            for (int guard = 0; guard <= segmenty.Count; guard++)
            {
                uzyty[cur] = true;
                var b = segmenty[cur].b;
                sciezka.Add(b);
                var kb = Klucz(b);
                var ka = Klucz(segmenty[start].a);

                // The ring closes when the end rounds to the start's Klucz; otherwise the first
                // unused segment from that point is taken, so branch points resolve in index
                // order.
                if (kb == ka) { domknieto = true; break; }

                int nast = kraw2.TryGetValue(kb, out var l)
                    ? l.FirstOrDefault(x => !uzyty[x], -1)
                    : -1;
                if (nast < 0) break;
                cur = nast;
            }

            // Open chains and chains of fewer than three segments are discarded, and their
            // segments stay marked as used.
            if (!domknieto || sciezka.Count < 4) continue;

            // Forces an exact closure, since the end matched the start only within the key grid.
            sciezka[^1] = sciezka[0];
            var upros = Uprosc(sciezka.Select(x => new Wspolrzedna(x.Y, x.X, null)).ToList());
            // Clockwise rings, such as holes enclosed by the buffer, have negative PoleZnak and
            // are dropped.
            if (upros.Count >= 4 && PoleZnak(upros) > 0)
                wynik.Add(upros);
        }
        return wynik;
    }

    private static List<Wspolrzedna> Otworz(IReadOnlyList<Wspolrzedna> p)
    {
        if (p.Count > 1 && p[0].Blisko(p[^1], Tol))
            return p.Take(p.Count - 1).ToList();
        return p.ToList();
    }

    /// <summary>Jednostkowa normalna do odcinka a→b.</summary>
    private static (double Dx, double Dy) Normalna((double X, double Y) a, (double X, double Y) b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // Returns the right-hand normal, so an edge along +X gives (0, -1); a zero-length edge
        // gives a zero normal and leaves its offset points on the vertices.
        return len < 1e-12 ? (0.0, 0.0) : (dy / len, -dx / len);
    }

    private static (double X, double Y) Punkt((double X, double Y) a, (double X, double Y) b, double t)
        => (a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

    private static bool Przeciecie(((double X, double Y) a, (double X, double Y) b) p,
                                   ((double X, double Y) a, (double X, double Y) b) q,
                                   out double tp, out double tq)
    {
        tp = tq = 0;
        double r1 = p.b.X - p.a.X, s1 = p.b.Y - p.a.Y, r2 = q.b.X - q.a.X, s2 = q.b.Y - q.a.Y;
        // Solves p.a + tp·(p.b−p.a) = q.a + tq·(q.b−q.a) by Cramer's rule; parallel or collinear
        // segments report no crossing, even when they overlap.
        double det = r1 * s2 - s1 * r2;
        if (Math.Abs(det) < 1e-12) return false;
        double f1 = q.a.X - p.a.X, f2 = q.a.Y - p.a.Y;
        tp = (f1 * s2 - f2 * r2) / det;
        tq = (f1 * s1 - f2 * r1) / det;
        // Both parameters may pass [0,1] by 1e-9, so touching end points count as crossings.
        return tp > -1e-9 && tp < 1.0 + 1e-9 && tq > -1e-9 && tq < 1.0 + 1e-9;
    }

    /// <summary>Punkt wewnątrz wielokąta (parzystość przecięć promienia).</summary>
    private static bool Wewnatrz((double X, double Y) s, List<(double X, double Y)> w)
    {
        bool wynik = false;
        int n = w.Count;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            // Counts crossings of a ray from s toward +X, using only edges whose ends lie on
            // opposite sides of s.Y, which also keeps the divisor non-zero.
            if ((w[i].Y > s.Y) != (w[j].Y > s.Y)
                && s.X < (w[j].X - w[i].X) * (s.Y - w[i].Y) / (w[j].Y - w[i].Y) + w[i].X)
                wynik = !wynik;
        }
        return wynik;
    }

    /// <summary>Odległość punktu od brzegu wielokąta.</summary>
    private static double OdlegloscOdBrzegu((double X, double Y) s, List<(double X, double Y)> w)
    {
        double best = double.MaxValue;
        for (int i = 0; i < w.Count; i++)
        {
            var a = w[i]; var b = w[(i + 1) % w.Count];
            double dx = b.X - a.X, dy = b.Y - a.Y, len2 = dx * dx + dy * dy;
            // Projects s onto the edge, clamped to its ends; the wrap to index 0 supplies the
            // closing edge of the open ring.
            double t = len2 < 1e-12 ? 0 : Math.Clamp(((s.X - a.X) * dx + (s.Y - a.Y) * dy) / len2, 0, 1);
            double ox = a.X + t * dx - s.X, oy = a.Y + t * dy - s.Y;
            best = Math.Min(best, Math.Sqrt(ox * ox + oy * oy));
        }
        return best;
    }

    /// <summary>
    /// Rounds to a 0.0001 grid, so end points differing only by floating-point noise meet in the
    /// ring walk.
    /// </summary>
    internal static string Klucz((double X, double Y) w)
        => $"{Math.Round(w.X / 0.0001)}|{Math.Round(w.Y / 0.0001)}";

    /// <summary>
    /// Scalenie obrysów działek w pierścienie brzegu zewnętrznego; krawędzie wspólne sąsiadów znoszą się.
    /// </summary>
    public static List<List<Wspolrzedna>> Scal(IReadOnlyList<IReadOnlyList<Wspolrzedna>> obrysy)
    {
        var pierscienie = new List<List<Wspolrzedna>>();
        foreach (var obrys in obrysy)
        {
            // Each outline is opened, dropped below three vertices and reversed to positive
            // PoleZnak, so the edges of neighbours along a shared border run in opposite
            // directions.
            var p = new List<Wspolrzedna>(obrys);
            if (p.Count > 1 && p[0].Blisko(p[^1], Tol))
                p.RemoveAt(p.Count - 1);
            if (p.Count < 3) continue;
            if (PoleZnak(p) < 0) p.Reverse();
            pierscienie.Add(p);
        }

        var wierzcholki = pierscienie.SelectMany(p => p).ToList();
        string K(Wspolrzedna w)
            => $"{Math.Round(w.X / Tol / 2)}|{Math.Round(w.Y / Tol / 2)}";

        // Krawędzie dzielone w wierzchołkach innych obrysów, które na nich leżą.
        var segmenty = new List<(Wspolrzedna a, Wspolrzedna b)>();
        foreach (var p in pierscienie)
        {
            for (int i = 0; i < p.Count; i++)
            {
                var a = p[i]; var b = p[(i + 1) % p.Count];
                // A vertex splits a→b when it projects strictly inside the edge, lies within 5 mm
                // of the line and is not within Tol of either end. A long edge A→B with a
                // neighbour's vertex C on it becomes A→C and C→B, matching the neighbour's edges.
                var podzialy = wierzcholki
                    .Where(w => !w.Blisko(a, Tol) && !w.Blisko(b, Tol)
                             && NaOdcinku(w, a, b))
                    .Distinct().OrderBy(w => Odl(a, w)).ToList();
                var kon = a;
                foreach (var w in podzialy) { segmenty.Add((kon, w)); kon = w; }
                segmenty.Add((kon, b));
            }
        }

        // Counts directed segments by their end keys; repeats in the same direction are counted,
        // not merged.
        var kraw = new Dictionary<(string, string), int>();
        foreach (var (sa, sb) in segmenty)
        {
            var k1 = K(sa); var k2 = K(sb);
            var k3 = (k1, k2);
            kraw[k3] = kraw.GetValueOrDefault(k3) + 1;
        }

        var brzegowe = new List<(Wspolrzedna a, Wspolrzedna b)>();
        var zniesione = new Dictionary<(string, string), int>();
        // A segment a→b is cancelled while an unconsumed reverse b→a remains, and zniesione counts
        // the reverses consumed. A shared A→B and B→A cancel each other; two A→B against one B→A
        // leave one A→B.
        foreach (var (a, b) in segmenty)
        {
            var ka = K(a); var kb = K(b);
            var para = (kb, ka);
            int n = kraw.GetValueOrDefault(para);
            int r = zniesione.GetValueOrDefault(para);
            if (r < n) zniesione[para] = r + 1;
            else brzegowe.Add((a, b));
        }

        var kraw2 = new Dictionary<string, List<int>>();
        for (int i = 0; i < brzegowe.Count; i++)
        {
            var k = K(brzegowe[i].a);
            if (!kraw2.TryGetValue(k, out var lista))
                kraw2[k] = lista = new List<int>();
            lista.Add(i);
        }

        var uzyty = new bool[brzegowe.Count];
        var wynik = new List<List<Wspolrzedna>>();
        for (int start = 0; start < brzegowe.Count; start++)
        {
            if (uzyty[start]) continue;

            var sciezka = new List<Wspolrzedna> { brzegowe[start].a };
            int cur = start;
            bool domknieto = false;
            for (int guard = 0; guard <= brzegowe.Count; guard++)
            {
                uzyty[cur] = true;
                var b = brzegowe[cur].b;
                sciezka.Add(b);
                // Closure is tested by distance within Tol, while successors are looked up by key.
                if (b.Blisko(brzegowe[start].a, Tol)) { domknieto = true; break; }
                int nast = kraw2.TryGetValue(K(b), out var l)
                    ? l.FirstOrDefault(x => !uzyty[x], -1)
                    : -1;
                if (nast < 0) break;
                cur = nast;
            }

            if (!domknieto || sciezka.Count < 4) continue;

            sciezka[^1] = sciezka[0];
            var upros = Uprosc(sciezka);
            // Only outer boundaries survive: the boundary around a gap enclosed by parcels runs
            // clockwise and has negative PoleZnak.
            if (upros.Count >= 4 && PoleZnak(upros) > 0)
                wynik.Add(upros);
        }
        return wynik;
    }

    /// <summary>
    /// Usuwa wierzchołki leżące na odcinku między sąsiednimi wierzchołkami.
    /// </summary>
    private static List<Wspolrzedna> Uprosc(List<Wspolrzedna> p)
    {
        // Expects a closed ring. It drops the repeated last point, removes one vertex per pass
        // that lies on the segment between its neighbours, restarts the scan, and closes the ring
        // again; it stops at three vertices.
        var w = p.Take(p.Count - 1).ToList();
        bool usunieto = true;
        while (usunieto && w.Count > 3)
        {
            usunieto = false;
            for (int i = 0; i < w.Count; i++)
            {
                var a = w[(i - 1 + w.Count) % w.Count];
                var b = w[i];
                var c = w[(i + 1) % w.Count];
                if (NaOdcinku(b, a, c))
                {
                    w.RemoveAt(i);
                    usunieto = true;
                    break;
                }
            }
        }
        w.Add(w[0]);
        return w;
    }

    private static double Odl(Wspolrzedna a, Wspolrzedna b)
        => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    private static bool NaOdcinku(Wspolrzedna w, Wspolrzedna a, Wspolrzedna b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double len2 = dx * dx + dy * dy;
        if (len2 < 1e-12) return false;
        double wr = ((w.X - a.X) * dx + (w.Y - a.Y) * dy) / len2;
        // Only points that project strictly between the ends count, so the ends themselves never
        // lie on the segment.
        if (wr <= 0 || wr >= 1) return false;
        double rx = a.X + wr * dx, ry = a.Y + wr * dy;
        double d2 = (w.X - rx) * (w.X - rx) + (w.Y - ry) * (w.Y - ry);
        return d2 <= 2.5e-5;          // do 5 mm od prostej
    }

    private static double PoleZnak(IReadOnlyList<Wspolrzedna> p)
    {
        int n = p.Count;
        // Ignores a closing point within Tol of the first, so open and closed rings give the same
        // value.
        if (n > 1 && p[0].Blisko(p[^1], Tol)) n--;
        double suma = 0;
        for (int i = 0; i < n; i++)
        {
            var a = p[i]; var b = p[(i + 1) % n];
            // This shoelace sum, with Y as the horizontal axis, gives twice the signed area: (X,Y)
            // corners (0,0),(0,1),(1,1),(1,0) yield +2.
            suma += a.Y * b.X - b.Y * a.X;
        }
        return suma;
    }

    /// <summary>Wynik budowy zakresu roboczego.</summary>
    public sealed record Wynik(
        List<List<Wspolrzedna>> Pierscienie,
        List<string> Brakujace,
        int Znalezionych,
        string Powod);
}
