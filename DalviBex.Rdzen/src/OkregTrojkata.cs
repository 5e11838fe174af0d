/*
 * Computes the incenter and circumcenter of a triangle, each returning null when the points are
 * collinear within an absolute tolerance.
 */
namespace DalviBex.Rdzen;

/// <summary>Środki okręgu wpisanego i opisanego na trójkącie.</summary>
public static class OkregTrojkata
{
    private const double Zero = 1e-9;

    /// <summary>
    /// Cross product of AB and AC, twice the signed area, positive for counterclockwise order.
    /// </summary>
    private static double PodwojonePole(Wspolrzedna a, Wspolrzedna b, Wspolrzedna c) =>
        (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

    private static double Odleglosc(Wspolrzedna p, Wspolrzedna q)
    {
        var dx = q.X - p.X;
        var dy = q.Y - p.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    public static Wspolrzedna? Wpisany(Wspolrzedna a, Wspolrzedna b, Wspolrzedna c)
    {
        if (Math.Abs(PodwojonePole(a, b, c)) <= Zero) return null;
        var bokA = Odleglosc(b, c);
        var bokB = Odleglosc(c, a);
        var bokC = Odleglosc(a, b);
        var suma = bokA + bokB + bokC;
        if (suma <= Zero) return null;
        // Vertices weighted by opposite side lengths; for (0,0),(4,0),(0,3) the sides are 5, 3, 4
        // with sum 12, giving (1,1).
        return new Wspolrzedna((bokA * a.X + bokB * b.X + bokC * c.X) / suma,
            (bokA * a.Y + bokB * b.Y + bokC * c.Y) / suma);
    }

    public static Wspolrzedna? Opisany(Wspolrzedna a, Wspolrzedna b, Wspolrzedna c)
    {
        // The center is solved relative to A; for the same triangle m is 24, giving (2,1.5), the
        // midpoint of the hypotenuse.
        var m = 2.0 * PodwojonePole(a, b, c);
        if (Math.Abs(m) <= Zero) return null;
        var abx = b.X - a.X;
        var aby = b.Y - a.Y;
        var acx = c.X - a.X;
        var acy = c.Y - a.Y;
        var dAb2 = abx * abx + aby * aby;
        var dAc2 = acx * acx + acy * acy;
        return new Wspolrzedna(a.X + (acy * dAb2 - aby * dAc2) / m,
            a.Y + (abx * dAc2 - acx * dAb2) / m);
    }
}
