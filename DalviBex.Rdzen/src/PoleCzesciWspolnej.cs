namespace DalviBex.Rdzen;

/// <summary>
/// Pole części wspólnej kilku figur (wielokątów z enklawami, także wieloczęściowych).
/// Figury są przesunięte do wspólnego początku lokalnego, żeby duże współrzędne układu
/// nie zjadały dokładności. Pole liczone jest pasami pionowymi: granice pasów wyznaczają
/// wierzchołki i przecięcia boków różnych figur, więc w pasie boki się nie krzyżują,
/// a obszar między dwoma kolejnymi bokami jest trapezem w całości wewnątrz albo na zewnątrz.
/// Wnętrze figury określa reguła parzystości, więc enklawy odejmują się same.
/// </summary>
public static class PoleCzesciWspolnej
{
    /// <summary>
    /// Tolerance in local metres; strips narrower than this are skipped.
    /// </summary>
    private const double Eps = 1e-9;

    /// <summary>Figura w układzie lokalnym: boki wszystkich pierścieni (bez boków pionowych).</summary>
    public sealed class Figura
    {
        /// <summary>
        /// Sides in local coordinates; vertical sides are never stored.
        /// </summary>
        internal readonly List<(double X1, double Y1, double X2, double Y2)> Boki = new();
        /// <summary>
        /// Every vertex X, used as a strip boundary in Policz.
        /// </summary>
        internal readonly List<double> WierzcholkiX = new();
        internal double MinX = double.MaxValue, MaxX = double.MinValue, MinY = double.MaxValue, MaxY = double.MinValue;
    }

    /// <summary>
    /// Buduje figurę z pierścieni (zamkniętych albo otwartych) w układzie o początku
    /// <paramref name="y0"/> (wschodnia), <paramref name="x0"/> (północna).
    /// Null, gdy żaden pierścień nie ma trzech wierzchołków.
    /// </summary>
    public static Figura? Zbuduj(IEnumerable<IReadOnlyList<Wspolrzedna>> pierscienie, double y0, double x0)
    {
        var f = new Figura();
        foreach (var r in pierscienie)
        {
            var n = r.Count;
            // A ring repeating its first vertex at the end is treated as open, so the modulo below
            // closes it exactly once.
            if (n > 1 && r[0].X == r[^1].X && r[0].Y == r[^1].Y) n--;
            if (n < 3) continue;
            for (var i = 0; i < n; i++)
            {
                var a = r[i];
                var b = r[(i + 1) % n];
                double ax = a.X - x0, ay = a.Y - y0, bx = b.X - x0, by = b.Y - y0;
                f.WierzcholkiX.Add(ax);
                f.MinX = Math.Min(f.MinX, ax); f.MaxX = Math.Max(f.MaxX, ax);
                f.MinY = Math.Min(f.MinY, ay); f.MaxY = Math.Max(f.MaxY, ay);
                // A vertical side has no width, so it adds no area, and Y(x) in Policz would
                // divide by zero on it.
                if (ax != bx) f.Boki.Add((ax, ay, bx, by));
            }
        }
        // Null also when every ring has only vertical sides, not just when rings are too short.
        return f.Boki.Count == 0 ? null : f;
    }

    /// <summary>Pole (m²) części wspólnej wszystkich figur; jedna figura daje swoje pole.</summary>
    public static double Policz(params Figura[] figury)
    {
        if (figury.Length == 0) return 0;
        // Only the overlap of all bounding boxes can hold common area; an empty overlap gives 0.
        double lewa = figury.Max(f => f.MinX), prawa = figury.Min(f => f.MaxX);
        double dol = figury.Max(f => f.MinY), gora = figury.Min(f => f.MaxY);
        if (lewa >= prawa || dol >= gora) return 0;

        // Granice pasów: wierzchołki oraz przecięcia boków różnych figur.
        var xs = new List<double> { lewa, prawa };
        foreach (var f in figury)
            xs.AddRange(f.WierzcholkiX.Where(x => x > lewa && x < prawa));
        // Only sides of different figures are crossed, as the class summary describes.
        for (var i = 0; i < figury.Length; i++)
            for (var j = i + 1; j < figury.Length; j++)
                foreach (var p in figury[i].Boki)
                    foreach (var q in figury[j].Boki)
                        if (Przeciecie(p, q) is { } x && x > lewa && x < prawa)
                            xs.Add(x);
        // Duplicate boundaries stay in the list; the Eps check below skips the zero-width strips
        // they make.
        xs.Sort();

        var boki = new List<(double Ya, double Yb, double Ys, int Figura)>();
        var wewnatrz = new bool[figury.Length];
        double pole = 0;
        for (var k = 0; k + 1 < xs.Count; k++)
        {
            double xa = xs[k], xb = xs[k + 1];
            // Strip boundaries include every vertex and crossing, so no side starts, ends or
            // crosses another strictly inside a strip.
            if (xb - xa < Eps) continue;
            var xs2 = (xa + xb) / 2;
            boki.Clear();
            for (var i = 0; i < figury.Length; i++)
                foreach (var (x1, y1, x2, y2) in figury[i].Boki)
                {
                    // A side counts when it spans the midpoint; one that doesn't lies wholly
                    // outside this strip.
                    if (xs2 <= Math.Min(x1, x2) || xs2 >= Math.Max(x1, x2)) continue;
                    double Y(double x) => y1 + (y2 - y1) * (x - x1) / (x2 - x1);
                    boki.Add((Y(xa), Y(xb), Y(xs2), i));
                }
            // Sides don't cross inside the strip, so order at the midpoint is their order along
            // the whole strip.
            boki.Sort((p, q) => p.Ys.CompareTo(q.Ys));
            // Parity starts afresh in each strip, below every side.
            Array.Clear(wewnatrz);
            var ile = 0;
            // The last side only closes the top region, so the loop stops one short.
            for (var b = 0; b + 1 < boki.Count; b++)
            {
                var fi = boki[b].Figura;
                wewnatrz[fi] = !wewnatrz[fi];
                // ile counts figures whose interior is between side b and b+1; the trapezoid
                // counts only when it equals all of them.
                ile += wewnatrz[fi] ? 1 : -1;
                if (ile == figury.Length)
                    pole += (boki[b + 1].Ya - boki[b].Ya + boki[b + 1].Yb - boki[b].Yb) / 2 * (xb - xa);
            }
        }
        return pole;
    }

    /// <summary>Współrzędna X przecięcia wnętrz dwóch boków albo null.</summary>
    private static double? Przeciecie((double X1, double Y1, double X2, double Y2) p, (double X1, double Y1, double X2, double Y2) q)
    {
        // Bounding-box rejection before any division.
        if (Math.Max(p.X1, p.X2) < Math.Min(q.X1, q.X2) || Math.Max(q.X1, q.X2) < Math.Min(p.X1, p.X2)) return null;
        if (Math.Max(p.Y1, p.Y2) < Math.Min(q.Y1, q.Y2) || Math.Max(q.Y1, q.Y2) < Math.Min(p.Y1, p.Y2)) return null;
        double rx = p.X2 - p.X1, ry = p.Y2 - p.Y1, sx = q.X2 - q.X1, sy = q.Y2 - q.Y1;
        var mian = rx * sy - ry * sx;
        // Parallel sides give no crossing.
        if (Math.Abs(mian) < 1e-18) return null;
        var t = ((q.X1 - p.X1) * sy - (q.Y1 - p.Y1) * sx) / mian;
        var u = ((q.X1 - p.X1) * ry - (q.Y1 - p.Y1) * rx) / mian;
        // Strict bounds drop touching at endpoints; those points are vertices and already strip
        // boundaries.
        if (t <= 0 || t >= 1 || u <= 0 || u >= 1) return null;
        return p.X1 + t * rx;
    }
}
