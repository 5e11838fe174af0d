namespace DalviBex.Rdzen;

/// <summary>Środki okręgu wpisanego i opisanego na trójkącie.</summary>
public static class OkregTrojkata
{
    private const double Zero = 1e-9;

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
        var ab = Odleglosc(b, c);
        var ac = Odleglosc(c, a);
        var bc = Odleglosc(a, b);
        var suma = ab + ac + bc;
        if (suma <= Zero) return null;
        return new Wspolrzedna((ab * a.X + ac * b.X + bc * c.X) / suma,
            (ab * a.Y + ac * b.Y + bc * c.Y) / suma);
    }

    public static Wspolrzedna? Opisany(Wspolrzedna a, Wspolrzedna b, Wspolrzedna c)
    {
        var m = 2.0 * PodwojonePole(a, b, c);
        if (Math.Abs(m) <= Zero) return null;
        var abx = b.X - a.X;
        var aby = b.Y - a.Y;
        var acx = c.X - a.X;
        var acy = c.Y - a.Y;
        var cross = abx * abx + aby * aby;
        var dot = acx * acx + acy * acy;
        return new Wspolrzedna(a.X + (acy * cross - aby * dot) / m,
            a.Y + (abx * dot - acx * cross) / m);
    }
}
