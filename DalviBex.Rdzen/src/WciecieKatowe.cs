using System;

namespace DalviBex.Rdzen;

/// <summary>
/// Wcięcie kątowe w przód. Oblicza współrzędne nowego punktu P
/// na podstawie współrzędnych dwóch znanych punktów A, B i kątów przy tych punktach (w gradach).
/// </summary>
public static class WciecieKatowe
{
    private const double Zero = 1e-9;

    /// <summary>
    /// Zwraca położenie nowego punktu P albo null, gdy dane są nieprawidłowe.
    /// Wymogi: α > 0, β > 0, α+β &lt; 200 gon.
    ///
    /// Wzory (po zamianie A z B oraz α z β):
    ///   cot(α) = cos(α)/sin(α), cot(β) = cos(β)/sin(β)
    ///   mianownik = cot(α)+cot(β)
    ///   P.X = (A.X*cot(β) + A.Y + B.X*cot(α) − B.Y) / mianownik
    ///   P.Y = (−A.X + A.Y*cot(β) + B.X + B.Y*cot(α)) / mianownik
    /// </summary>
    public static Wspolrzedna? Punkt(Wspolrzedna a, Wspolrzedna b, double przyA, double przyB)
    {
        // Angles are in gon. When α+β ≥ 200 the rays from A and B never meet, so no point is
        // returned.
        if (przyA <= 0 || przyB <= 0 || przyA + przyB >= 200)
        {
            return null;
        }

        (a, b, przyB, przyA) = (b, a, przyA, przyB);

        var ra = MiaraBiegunowa.NaRadiany(przyA);
        var rb = MiaraBiegunowa.NaRadiany(przyB);
        // This guards the cotangent division. After the range check, only angles within rounding
        // of 0 gon can reach it.
        if (Math.Abs(Math.Sin(ra)) <= Zero || Math.Abs(Math.Sin(rb)) <= Zero)
        {
            return null;
        }

        var cotA = Math.Cos(ra) / Math.Sin(ra);
        var cotB = Math.Cos(rb) / Math.Sin(rb);
        var mianownik = cotB + cotA;
        // cot α + cot β vanishes as α+β approaches 200 gon. This catches sums that rounded past
        // the check above.
        if (Math.Abs(mianownik) <= Zero)
        {
            return null;
        }

        var x = (a.X * cotB + a.Y + b.X * cotA - b.Y) / mianownik;
        var y = (-a.X + a.Y * cotB + b.X + b.Y * cotA) / mianownik;
        return new Wspolrzedna(x, y);
    }
}
