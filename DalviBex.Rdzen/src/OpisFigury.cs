namespace DalviBex.Rdzen;

/// <summary>
/// Opis figury warstwy roboczej: wiersze tekstu, punkt zaczepienia, kierunek czytania
/// i zapis ułamkiem (numer działki „licznik/mianownik”).
/// </summary>
public static class OpisFigury
{
    /// <summary>Wiersze tekstu opisu (podział na znakach nowej linii).</summary>
    public static string[] Wiersze(string tekst)
        => tekst.Replace("\r\n", "\n").Split('\n');

    /// <summary>
    /// Kąt obrotu tekstu [stopnie] sprowadzony tak, by opis nie stał do góry nogami,
    /// i czy przy tym został odbity o 180° (tekst leży wtedy po drugiej stronie punktu).
    /// </summary>
    public static (double stopnie, bool odbite) KierunekOpisu(double katStopnie)
    {
        // C# % keeps the sign, so k lies in (−360, 360) before being folded into (−180, 180].
        var k = katStopnie % 360;
        if (k <= -180) k += 360;
        else if (k > 180) k -= 360;
        // Folds into (−90, 90]: 135 → (−45, flipped), −90 → (90, flipped), 90 stays unflipped.
        if (k > 90) return (k - 180, true);
        if (k <= -90) return (k + 180, true);
        return (k, false);
    }

    /// <summary>
    /// Domyślny punkt opisu: dla punktu jego pierwszy wierzchołek, dla linii środek jej długości,
    /// dla wielokąta środek ciężkości obrysu; null, gdy figura nie ma wierzchołków.
    /// </summary>
    public static Wspolrzedna? PunktDomyslny(WorkFeature f)
    {
        // Only the first point list is used.
        var listy = f.ListyPunktow();
        if (listy.Count == 0 || listy[0].Count == 0) return null;
        var p = listy[0];
        // Any figure with a single point is described at that point. A surface with fewer than
        // three points falls back to the half-length point.
        if (f.TypPunktowy || p.Count == 1) return p[0];
        return f.TypPowierzchniowy && p.Count >= 3 ? Srodek(p) : Polowa(p);
    }

    /// <summary>Punkt opisu: domyślny przesunięty o <see cref="WorkFeature.PrzesuniecieOpisu"/>.</summary>
    public static Wspolrzedna PunktOpisu(WorkFeature f, Wspolrzedna domyslny)
        => f.PrzesuniecieOpisu is { } d ? new Wspolrzedna(domyslny.X + d.X, domyslny.Y + d.Y, domyslny.H) : domyslny;

    /// <summary>Czy opis przesunięto albo obrócono ręcznie.</summary>
    public static bool Zredagowany(WorkFeature f) => f.PrzesuniecieOpisu is not null || f.KatOpisu is not null;

    /// <summary>Opis w postaci „licznik/mianownik” rozbity na części; null, gdy nie jest ułamkiem.</summary>
    public static (string Licznik, string Mianownik)? Ulamek(WorkFeature f)
    {
        var t = f.TekstOpisu();
        var i = t?.IndexOf('/') ?? -1;
        // Exactly one slash, neither first nor last: "12/", "/3" and "1/2/3" give null.
        if (t is null || i <= 0 || i == t.Length - 1 || t.IndexOf('/', i + 1) >= 0) return null;
        return (t[..i].Trim(), t[(i + 1)..].Trim());
    }

    private static Wspolrzedna Polowa(List<Wspolrzedna> p)
    {
        double dl = 0;
        // Example: (0,0),(4,0),(4,4) has length 8. Half is 4, so t=1 on the first segment, giving
        // (4,0). H is not carried.
        for (int i = 1; i < p.Count; i++) dl += Odl(p[i - 1], p[i]);
        var reszta = dl / 2;
        for (int i = 1; i < p.Count; i++)
        {
            var d = Odl(p[i - 1], p[i]);
            // Zero-length segments are skipped to avoid dividing by zero. A line of zero total
            // length falls through to p[0].
            if (d > 0 && reszta <= d)
            {
                var t = reszta / d;
                return new Wspolrzedna(p[i - 1].X + t * (p[i].X - p[i - 1].X), p[i - 1].Y + t * (p[i].Y - p[i - 1].Y));
            }
            reszta -= d;
        }
        return p[0];
    }

    /// <summary>
    /// Shoelace centroid; a is twice the signed area. The modulo closes the ring, so a repeated
    /// closing point only adds a zero term. E.g. square (0,0)…(0,2): a=8, giving (1,1).
    /// </summary>
    private static Wspolrzedna Srodek(List<Wspolrzedna> p)
    {
        double a = 0, cx = 0, cy = 0;
        for (int i = 0; i < p.Count; i++)
        {
            var (p1, p2) = (p[i], p[(i + 1) % p.Count]);
            var w = p1.X * p2.Y - p2.X * p1.Y;
            a += w;
            cx += (p1.X + p2.X) * w;
            cy += (p1.Y + p2.Y) * w;
        }
        // A degenerate (zero-area) ring uses the half-length point instead.
        if (Math.Abs(a) < 1e-12) return Polowa(p);
        return new Wspolrzedna(cx / (3 * a), cy / (3 * a));
    }

    private static double Odl(Wspolrzedna a, Wspolrzedna b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}
