namespace DalviBex.Rdzen;

/// <summary>
/// Miara biegunowa: punkt wyznaczony kątem (w gradach, prawoskrętnie od kierunku na punkt
/// nawiązania) i odległością od stanowiska.
/// </summary>
public static class MiaraBiegunowa
{
    /// <summary>Grady na radiany.</summary>
    public static double NaRadiany(double grady) => grady * Math.PI / 200.0;

    /// <summary>Kąt sprowadzony do przedziału [0, 400) gradów.</summary>
    public static double Normalizuj(double grady)
    {
        // C# % keeps the dividend's sign, so -50 % 400 gives -50, and adding 400 turns it into
        // 350.
        var k = grady % 400.0;
        return k < 0 ? k + 400.0 : k;
    }

    /// <summary>
    /// Punkt ze stanowiska <paramref name="stanowisko"/> zorientowanego na <paramref name="nawiazanie"/>:
    /// azymut = azymut stanowisko→nawiązanie + <paramref name="kat"/>. Null, gdy punkty się pokrywają
    /// albo dane nie są liczbami.
    /// </summary>
    public static Wspolrzedna? Punkt(Wspolrzedna stanowisko, Wspolrzedna nawiazanie, double kat, double odleglosc)
    {
        double dx = nawiazanie.X - stanowisko.X, dy = nawiazanie.Y - stanowisko.Y;
        // Coincident points give no orientation direction. The test is on squared distance, so it
        // means points closer than 1e-6 m.
        if (dx * dx + dy * dy < 1e-12 || !double.IsFinite(kat) || !double.IsFinite(odleglosc)) return null;
        // With X north and Y east, Atan2(dy, dx) is the azimuth measured clockwise from north, so
        // adding the angle keeps that sense.
        var azymut = Math.Atan2(dy, dx) + NaRadiany(kat);
        return new Wspolrzedna(stanowisko.X + odleglosc * Math.Cos(azymut), stanowisko.Y + odleglosc * Math.Sin(azymut));
    }
}
