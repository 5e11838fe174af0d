using System;

namespace DalviBex.Rdzen;

/// <summary>
/// Punkty styczności wspólnej stycznej do dwóch okręgów o środkach s1 i s2
/// oraz promieniach r1 i r2.
/// </summary>
public static class PunktyStycznosci
{
    private const double Zero = 1e-9;

    /// <param name="s1">Środek pierwszego okręgu.</param>
    /// <param name="s2">Środek drugiego okręgu.</param>
    /// <param name="r1">Promień pierwszego okręgu.</param>
    /// <param name="r2">Promień drugiego okręgu.</param>
    /// <returns>
    /// Punkt styczności na pierwszym i na drugim okręgu lub <c>null</c>, gdy promień jest ujemny,
    /// środki się pokrywają albo styczna nie istnieje.
    /// </returns>
    public static (Wspolrzedna A, Wspolrzedna B)? Punkty(
        Wspolrzedna s1, Wspolrzedna s2, double r1, double r2)
    {
        if (r1 < 0 || r2 < 0) return null;
        var dx = s2.X - s1.X;
        var dy = s2.Y - s1.Y;
        var d = Math.Sqrt(dx * dx + dy * dy);
        if (d < Zero) return null;

        var omega = Math.Atan2(dy, dx);
        var delta = r1 - r2;

        // Kąt między linią środków a promieniem do punktu styczności: cos λ = (r1 − r2) / D.
        double lamWstecz, lamWprzod;
        // With equal radii, cos λ = 0 and the general formula would divide by δ = 0.
        if (Math.Abs(delta) < Zero)
        {
            // Równe promienie: promienie prostopadłe do linii środków.
            lamWstecz = Math.PI / 2;
            lamWprzod = Math.PI / 2;
        }
        else
        {
            // Styczna istnieje, gdy D > |r1 − r2|.
            var pod = d * d - delta * delta;
            // pod ≤ 0 means D ≤ |r1 − r2|: one circle lies inside the other, or they touch
            // internally.
            if (pod <= Zero) return null;

            // atan(√(D²−δ²)/|δ|) equals arccos(|δ|/D). The sign of δ chooses between that angle
            // and its supplement. Example: D=5, r1=4, r2=1 gives δ=3, √16=4, and atan(4/3) ≈
            // 53.13°, whose cosine is 3/5.
            var kat = Math.Atan(Math.Sqrt(pod) / Math.Abs(delta));
            if (delta > 0) { lamWstecz = kat; lamWprzod = Math.PI - kat; }
            else { lamWstecz = Math.PI - kat; lamWprzod = kat; }
        }

        var katWstecz = omega - lamWstecz;
        // The second point is measured from s2, whose direction back towards s1 is omega + π.
        var katWprzod = omega + Math.PI + lamWprzod;

        return (
            new Wspolrzedna(
                s1.X + r1 * Math.Cos(katWstecz), s1.Y + r1 * Math.Sin(katWstecz)),
            new Wspolrzedna(
                s2.X + r2 * Math.Cos(katWprzod), s2.Y + r2 * Math.Sin(katWprzod)));
    }
}
