namespace DalviBex.Rdzen;

/// <summary>
/// Obiekt przesunięty równolegle: odsunięcie łamanej o zadaną odległość (dodatnia — w prawo od kierunku łamanej)
/// i odległość punktu od łamanej ze znakiem strony.
/// </summary>
public static class ObiektPrzesuniety
{
    /// <summary>Dlaczego z obiektu nie da się utworzyć przesuniętego; null, gdy się da (linia albo powierzchnia).</summary>
    public static string? Przeszkoda(ObiektGml o)
        => ParserGeometrii.Rodzaj(o.Element) == RodzajGeom.Punktowy ? "Obiekt punktowy nie ma linii do przesunięcia."
            : ParserGeometrii.Wspolrzedne(o.Element).Count < 2 ? "Obiekt nie ma geometrii." : null;

    /// <summary>Odległość punktu <paramref name="p"/> od łamanej ze znakiem: dodatnia po prawej stronie kierunku łamanej.</summary>
    public static double PrzesuniecieDo(IReadOnlyList<Wspolrzedna> lamana, Wspolrzedna p)
    {
        double najl = double.MaxValue, znak = 1;
        for (int i = 1; i < lamana.Count; i++)
        {
            var (a, b) = (lamana[i - 1], lamana[i]);
            double dx = b.X - a.X, dy = b.Y - a.Y, l = dx * dx + dy * dy;
            // Degenerate segments are skipped. A polyline with no usable segment gives 0.
            if (l < 1e-18) continue;
            // Clamping t keeps the foot on the segment, so the nearest point may be an endpoint.
            double t = Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l, 0, 1);
            double d = Math.Sqrt(Math.Pow(a.X + t * dx - p.X, 2) + Math.Pow(a.Y + t * dy - p.Y, 2));
            // The comparison is strict, so on equal distances the earlier segment decides the
            // sign.
            if (d < najl)
            {
                najl = d;
                // X północna, Y wschodnia: wektor (dx, dy) obrócony w prawo to (-dy, dx)
                znak = (p.X - a.X) * -dy + (p.Y - a.Y) * dx >= 0 ? 1 : -1;
            }
        }
        return najl == double.MaxValue ? 0 : znak * najl;
    }

    /// <summary>
    /// Łamana odsunięta o <paramref name="odleglosc"/> (dodatnia — w prawo); wierzchołki na przecięciu odsuniętych boków.
    /// <paramref name="ostrzezenie"/> opisuje boki zbyt krótkie na odsunięcie (null — bez uwag).
    /// </summary>
    public static List<Wspolrzedna> Odsun(IReadOnlyList<Wspolrzedna> lamana, double odleglosc, out string? ostrzezenie)
    {
        ostrzezenie = null;
        var p = new List<Wspolrzedna>();
        // Consecutive points within 1e-9 are dropped, so no side below has zero length.
        foreach (var w in lamana) if (p.Count == 0 || !p[^1].Blisko(w, 1e-9)) p.Add(w);
        // With fewer than two distinct points, a copy is returned without any offset.
        if (p.Count < 2) return [.. p];
        var boki = new List<(Wspolrzedna A, Wspolrzedna B)>();
        for (int i = 1; i < p.Count; i++)
        {
            double dx = p[i].X - p[i - 1].X, dy = p[i].Y - p[i - 1].Y, l = Math.Sqrt(dx * dx + dy * dy);
            // This is the unit normal to the right, scaled. Example: a side pointing north (dx =
            // 1, dy = 0) with odleglosc 2 moves by (0, 2), that is 2 m east.
            double ox = -dy / l * odleglosc, oy = dx / l * odleglosc;
            boki.Add((new Wspolrzedna(p[i - 1].X + ox, p[i - 1].Y + oy), new Wspolrzedna(p[i].X + ox, p[i].Y + oy)));
            // The warning fires for sides shorter than 1% of the offset, e.g. under 5 cm for a 5 m
            // offset.
            if (l < Math.Abs(odleglosc) / 100) ostrzezenie = "Niektóre boki są bardzo krótkie względem odsunięcia.";
        }
        var wynik = new List<Wspolrzedna> { boki[0].A };
        for (int i = 1; i < boki.Count; i++)
            wynik.Add(Przeciecie(boki[i - 1], boki[i]) ?? boki[i].A);
        wynik.Add(boki[^1].B);
        return wynik;
    }

    private static Wspolrzedna? Przeciecie((Wspolrzedna A, Wspolrzedna B) s, (Wspolrzedna A, Wspolrzedna B) t)
    {
        double d1x = s.B.X - s.A.X, d1y = s.B.Y - s.A.Y, d2x = t.B.X - t.A.X, d2y = t.B.Y - t.A.Y;
        double w = d1x * d2y - d1y * d2x;
        // Nearly parallel lines have no usable intersection.
        if (Math.Abs(w) < 1e-12) return null;
        // u is measured along s on the infinite lines, so the vertex may lie beyond either
        // segment.
        double u = ((t.A.X - s.A.X) * d2y - (t.A.Y - s.A.Y) * d2x) / w;
        return new Wspolrzedna(s.A.X + u * d1x, s.A.Y + u * d1y);
    }
}
