namespace DalviBex.Rdzen;

/// <summary>
/// Zagęszcza łuk okręgu w wycinku: wyznacza wierzchołki łuku między jego narożnikami,
/// tak aby łuk nie był rysowany jako pojedynczy prosty odcinek.
/// </summary>
public static class LukWycinka
{
    private const double Zero = 1e-9;

    /// <summary>Kąt środkowy łuku o środku srodek od odPkt do doPkt, mierzony przeciwnie do ruchu wskazówek zegara; null, gdy kąta nie da się określić.</summary>
    public static double? Kat(Wspolrzedna srodek, Wspolrzedna odPkt, Wspolrzedna doPkt)
    {
        double odKat = Kierunek(srodek, odPkt) ?? double.NaN;
        double doKat = Kierunek(srodek, doPkt) ?? double.NaN;
        if (double.IsNaN(odKat) || double.IsNaN(doKat))
            return null;
        double kat = doKat - odKat;
        // Adding 2π while kat ≤ 0 turns equal directions into 2π, not 0, so a zero angle and a
        // full turn both end up null below.
        while (kat <= 0)
            kat += 2 * Math.PI;
        while (kat > 2 * Math.PI)
            kat -= 2 * Math.PI;
        return kat < Zero || Math.Abs(kat - 2 * Math.PI) < Zero ? null : kat;
    }

    private static double? Kierunek(Wspolrzedna srodek, Wspolrzedna p)
    {
        double dx = p.X - srodek.X, dy = p.Y - srodek.Y;
        return dx * dx + dy * dy < Zero ? null : Math.Atan2(dy, dx);
    }

    /// <summary>Wierzchołki łuku od odPkt do doPkt (łącznie z oboma końcami), oddalone od siebie o około gestosc; null, gdy nie da się ustalić łuku.</summary>
    public static List<Wspolrzedna>? Punkty(Wspolrzedna srodek, Wspolrzedna odPkt, Wspolrzedna doPkt, double promien, double gestosc)
    {
        if (promien <= Zero || gestosc <= Zero ||
            Kat(srodek, odPkt, doPkt) is not double kat ||
            Kierunek(srodek, odPkt) is not double odKat)
            return null;
        // Segment count is arc length over gestosc, at least 1. For example, promien 10 and kat
        // π/2 give length 15.71, and gestosc 2 rounds that to 8 segments and 9 points.
        int n = Math.Max(1, (int)Math.Round(promien * kat / gestosc));
        double krok = kat / n;
        var wynik = new List<Wspolrzedna>(n + 1);
        for (int i = 0; i <= n; i++)
        {
            // Both ends are recomputed on the circle of radius promien, so they equal odPkt and
            // doPkt only when those lie at that radius.
            double a = odKat + i * krok;
            wynik.Add(new(
                srodek.X + promien * Math.Cos(a),
                srodek.Y + promien * Math.Sin(a), null));
        }
        return wynik;
    }
}
