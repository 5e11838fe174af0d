using System;

namespace DalviBex.Rdzen;

/// <summary>
/// Wcięcie liniowe w przód — nowy punkt P wyznaczony ze znanych odległości od dwóch znanych punktów.
/// </summary>
public static class WciecieLiniowe
{
    private const double Zero = 1e-9;

    /// <summary>
    /// Zwraca położenie nowego punktu P albo null, gdy dane są nieprawidłowe.
    /// Wymogi: ODA > 0, ODB > 0, |AB| > 0.
    ///
    /// Wzory (po zamianie A z B oraz ODA z ODB):
    ///   Sr1 = (ODA² + |AB|² − ODB²)
    ///   Sr2 = (ODB² + |AB|² − ODA²)
    ///   Sr3 = (ODA² + ODB² − |AB|²)
    ///   RHO = Sr1·Sr2 + Sr2·Sr3 + Sr3·Sr1
    ///   P.X  = (A.X·Sr2 + A.Y·sqrt(RHO) + B.X·Sr1 − B.Y·sqrt(RHO)) / (Sr1+Sr2)
    ///   P.Y  = (−A.X·sqrt(RHO) + A.Y·Sr2 + B.X·sqrt(RHO) + B.Y·Sr1) / (Sr1+Sr2)
    /// </summary>
    public static Wspolrzedna? Punkt(Wspolrzedna a, Wspolrzedna b, double odA, double odB)
    {
        // The |AB| > 0 requirement is checked after the swap, on the squared length.
        if (odA <= 0 || odB <= 0)
        {
            return null;
        }

        (a, b, odB, odA) = (b, a, odA, odB);

        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var dAb2 = (dx * dx) + (dy * dy);
        // The tolerance applies to the squared distance, so points closer than about 3.2e-5 apart
        // count as coincident.
        if (dAb2 <= Zero)
        {
            return null;
        }

        var odA2 = odA * odA;
        var odB2 = odB * odB;
        var sr1 = odA2 + dAb2 - odB2;
        var sr2 = odB2 + dAb2 - odA2;
        var sr3 = odA2 + odB2 - dAb2;
        var rho = (sr1 * sr2) + (sr2 * sr3) + (sr3 * sr1);
        // RHO equals 16·(triangle area)²; for sides 1, 1, 1 each Sr is 1 and RHO is 3. A negative
        // value means the distances cannot form a triangle. Touching circles (RHO = 0) are also
        // rejected.
        if (rho < Zero)
        {
            return null;
        }

        rho = Math.Sqrt(rho);
        // Sr1+Sr2 equals 2·|AB|², which the earlier check keeps away from zero.
        var mianownik = sr1 + sr2;
        if (Math.Abs(mianownik) <= Zero)
        {
            return null;
        }

        var x = (a.X * sr2 + a.Y * rho + b.X * sr1 - b.Y * rho) / mianownik;
        var y = (-a.X * rho + a.Y * sr2 + b.X * rho + b.Y * sr1) / mianownik;
        return new Wspolrzedna(x, y);
    }
}
