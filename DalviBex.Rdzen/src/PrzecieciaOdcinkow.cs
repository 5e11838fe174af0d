namespace DalviBex.Rdzen;

/// <summary>
/// Przecięcia odcinków 2D — służą do dzielenia ścian: ściana, która w rzucie
/// biegnie przez obrys obiektu wyższego, zostaje przycięta do części poza obrysem.
/// Liczone są przecięcia z parametrami t,u ∈ [0,1], a więc także styk w końcach odcinków.
/// </summary>
public static class PrzecieciaOdcinkow
{
    /// <summary>Punkt przecięcia odcinków 2D lub null (brak przecięcia albo odcinki równoległe).</summary>
    public static Wspolrzedna? Punkt(Wspolrzedna a1, Wspolrzedna a2, Wspolrzedna b1, Wspolrzedna b2)
    {
        double dx1 = a2.X - a1.X, dy1 = a2.Y - a1.Y;
        double dx2 = b2.X - b1.X, dy2 = b2.Y - b1.Y;
        // Cross product of the two directions; zero means parallel. The threshold is absolute, not
        // scaled, so very short segments can also be rejected.
        double d = dx1 * dy2 - dy1 * dx2;
        if (Math.Abs(d) < 1e-12) return null; // odcinki współliniowe/równoległe — bez jednoznacznego przecięcia

        double rx = b1.X - a1.X, ry = b1.Y - a1.Y;
        // Example: a (0,0)-(2,0), b (1,-1)-(1,1) gives d=4, t=0.5, u=0.5, point (1,0).
        double t = (rx * dy2 - ry * dx2) / d;
        double u = (rx * dy1 - ry * dx1) / d;
        if (t is < 0 or > 1 || u is < 0 or > 1) return null;

        // Punkt liczony jako a1 + t*(a2-a1).
        return new Wspolrzedna(a1.X + t * dx1, a1.Y + t * dy1);
    }
}
