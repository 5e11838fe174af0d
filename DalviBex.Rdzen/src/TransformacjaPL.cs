namespace DalviBex.Rdzen;

/// <summary>
/// Przeliczenia między współrzędnymi geodezyjnymi GRS80 (WGS84, stopnie) a płaskimi układów
/// PL-2000 (strefy 5–8, EPSG 2176–2179) i PL-1992 (EPSG 2180) — odwzorowanie Gaussa–Krügera
/// w postaci szeregów Krügera. X to północna, Y wschodnia, jak w <see cref="Wspolrzedna"/>.
/// </summary>
public static class TransformacjaPL
{
    private const double A = 6378137.0;
    private const double F = 1 / 298.257222101;
    /// <summary>
    /// First eccentricity squared, e² = f(2 − f); E is its square root.
    /// </summary>
    private static readonly double E2 = F * (2 - F);
    private static readonly double E = Math.Sqrt(E2);
    /// <summary>
    /// Third flattening n = f/(2 − f). Every series below is in powers of n up to n⁴.
    /// </summary>
    private static readonly double N = F / (2 - F);
    /// <summary>
    /// Rectifying radius. Multiplied by k0, it turns the dimensionless ξ and η into metres on the
    /// plane.
    /// </summary>
    private static readonly double B = A / (1 + N) * (1 + N * N / 4 + Math.Pow(N, 4) / 64);

    /// <summary>
    /// Forward Krüger coefficients for the harmonics j = 2, 4, 6, 8, with index i giving j = 2(i +
    /// 1).
    /// </summary>
    private static readonly double[] H = {
        N / 2 - 2 * N * N / 3 + 5 * Math.Pow(N, 3) / 16 + 41 * Math.Pow(N, 4) / 180,
        13 * N * N / 48 - 3 * Math.Pow(N, 3) / 5 + 557 * Math.Pow(N, 4) / 1440,
        61 * Math.Pow(N, 3) / 240 - 103 * Math.Pow(N, 4) / 140,
        49561 * Math.Pow(N, 4) / 161280 };

    /// <summary>
    /// Inverse-series coefficients. They differ from H and belong only to the loop in DoWgs84.
    /// </summary>
    private static readonly double[] Hodwr = {
        N / 2 - 2 * N * N / 3 + 37 * Math.Pow(N, 3) / 96 - Math.Pow(N, 4) / 360,
        N * N / 48 + Math.Pow(N, 3) / 15 - 437 * Math.Pow(N, 4) / 1440,
        17 * Math.Pow(N, 3) / 480 - 37 * Math.Pow(N, 4) / 840,
        4397 * Math.Pow(N, 4) / 161280 };

    /// <summary>Południk osiowy (stopnie): 15/18/21/24 dla stref PL-2000, 19 dla PL-1992, 0 dla innych układów.</summary>
    public static int L0DlaEpsg(int epsg) => epsg switch
    {
        2176 => 15,
        2177 => 18,
        2178 => 21,
        2179 => 24,
        2180 => 19,
        _ => 0,
    };

    /// <summary>
    /// Współrzędne płaskie (x północna, y wschodnia) układu o południku osiowym
    /// <paramref name="l0"/> na szerokość i długość GRS80 w stopniach. Południk 19° to PL-1992.
    /// </summary>
    public static (double Lat, double Lon) DoWgs84(double x, double y, int l0)
    {
        var (k0, fe, fn) = Parametry(l0);
        // Removing both offsets and dividing by B·k0 gives the dimensionless ξ and η.
        var eta = (y - fe) / (B * k0);
        var xi = (x - fn) / (B * k0);
        double xi0 = xi, eta0 = eta;
        for (var i = 0; i < 4; i++)
        {
            var j = 2 * (i + 1);
            xi0 -= Hodwr[i] * Math.Sin(j * xi) * Math.Cosh(j * eta);
            eta0 -= Hodwr[i] * Math.Cos(j * xi) * Math.Sinh(j * eta);
        }
        // beta is the conformal latitude. The longitude difference comes from η0 below.
        var beta = Math.Asin(Math.Sin(xi0) / Math.Cosh(eta0));
        var q0 = Math.Asinh(Math.Tan(beta));
        var q = q0;
        // Fixed-point iteration from conformal to geodetic isometric latitude. It stops when a
        // step is below 1e-15, or after 20 passes with the last value kept.
        for (var i = 0; i < 20; i++)
        {
            var nastepne = q0 + E * Math.Atanh(E * Math.Tanh(q));
            if (Math.Abs(nastepne - q) < 1e-15) { q = nastepne; break; }
            q = nastepne;
        }
        var lat = Math.Atan(Math.Sinh(q));
        var lon = l0 * Math.PI / 180 + Math.Asin(Math.Tanh(eta0) / Math.Cos(beta));
        return (lat * 180 / Math.PI, lon * 180 / Math.PI);
    }

    /// <summary>Szerokość i długość GRS80 (stopnie) na współrzędne płaskie układu EPSG 2176–2180.</summary>
    public static Wspolrzedna DoPlaskichEpsg(double lat, double lon, int epsg)
    {
        var l0 = L0DlaEpsg(epsg);
        // Rejecting here puts epsg in the exception, instead of the l0 that Parametry would
        // report.
        if (l0 == 0) throw new ArgumentOutOfRangeException(nameof(epsg), epsg, "Obsługiwane są układy EPSG 2176–2180.");
        var (k0, fe, fn) = Parametry(l0);
        var fi = lat * Math.PI / 180;
        var q = Math.Asinh(Math.Tan(fi)) - E * Math.Atanh(E * Math.Sin(fi));
        var beta = Math.Atan(Math.Sinh(q));
        var eta0 = Math.Atanh(Math.Cos(beta) * Math.Sin((lon - l0) * Math.PI / 180));
        var xi0 = Math.Asin(Math.Sin(beta) * Math.Cosh(eta0));
        double xi = xi0, eta = eta0;
        for (var i = 0; i < 4; i++)
        {
            var j = 2 * (i + 1);
            xi += H[i] * Math.Sin(j * xi0) * Math.Cosh(j * eta0);
            eta += H[i] * Math.Cos(j * xi0) * Math.Sinh(j * eta0);
        }
        return new Wspolrzedna(fn + k0 * B * xi, fe + k0 * B * eta);
    }

    /// <summary>Punkt płaski układu EPSG 2176–2180 na szerokość i długość GRS80 (stopnie).</summary>
    public static (double Lat, double Lon) DoWgs84Epsg(Wspolrzedna p, int epsg) => DoWgs84(p.X, p.Y, L0DlaEpsg(epsg));

    /// <summary>
    /// Skala długości odwzorowania w punkcie, z układem rozpoznanym po zakresie współrzędnych
    /// (PL-2000 — strefa z pierwszej cyfry Y, PL-1992); null poza tymi układami.
    /// m = k0 (1 + y²/2R² + y⁴/24R⁴), y — odległość od południka osiowego na elipsoidzie.
    /// </summary>
    internal static double? Skala(Wspolrzedna p)
    {
        int l0;
        // PL-2000 is recognised when the millions digit of Y is the zone number: Y = 6 512 000
        // gives zone 6, so l0 = 18. Otherwise, both axes within 100–900 km are taken as PL-1992.
        if (p.X is > 5_300_000 and < 6_300_000 && Math.Floor(p.Y / 1e6) is >= 5 and <= 8 and var strefa)
            l0 = (int)strefa * 3;
        else if (p.X is > 100_000 and < 900_000 && p.Y is > 100_000 and < 900_000)
            l0 = 19;
        else
            return null;
        var (k0, fe, _) = Parametry(l0);
        var fi = DoWgs84(p.X, p.Y, l0).Lat * Math.PI / 180;
        var w2 = 1 - E2 * Math.Sin(fi) * Math.Sin(fi);
        // R² = M·N for the point's latitude, the meridian radius times the prime-vertical radius.
        var r2 = A * A * (1 - E2) / (w2 * w2);
        // Easting is taken from the false easting and divided by k0 to give distance on the
        // ellipsoid.
        var y2 = Math.Pow((p.Y - fe) / k0, 2) / r2;
        return k0 * (1 + y2 / 2 + y2 * y2 / 24);
    }

    /// <summary>
    /// False easting = zone·10⁶ + 500 000, e.g. l0 = 21 → 7 500 000. l0/3 is exact for 15–24. Any
    /// other meridian throws.
    /// </summary>
    private static (double K0, double Fe, double Fn) Parametry(int l0) => l0 switch
    {
        15 or 18 or 21 or 24 => (0.999923, l0 / 3 * 1_000_000 + 500_000, 0),
        19 => (0.9993, 500_000, -5_300_000),
        _ => throw new ArgumentOutOfRangeException(nameof(l0), l0, "Południk osiowy spoza układów PL-2000 i PL-1992."),
    };
}
