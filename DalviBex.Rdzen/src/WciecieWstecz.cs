using System;

namespace DalviBex.Rdzen;

/// <summary>
/// Wcięcie wstecz: znane są punkty lewy, środkowy i prawy; w nowym punkcie P zmierzono kąt
/// między lewym a środkowym (α) oraz między środkowym a prawym (β). Obliczane jest P.
/// </summary>
public static class WciecieWstecz
{
    private const double Zero = 1e-9;

    /// <summary>
    /// Zwraca położenie nowego punktu P albo null, gdy dane są nieprawidłowe lub układ jest nieoznaczony.
    /// Wymogi: α > 0, β > 0, sin(α)≠0, sin(α+β)≠0.
    ///
    /// Wzory:
    ///   BxP = S.X − L.X,  ByP = S.Y − L.Y  (wektor ku środkowemu)
    ///   BxQ = R.X − L.X,  ByQ = R.Y − L.Y  (wektor ku prawemu)
    ///   AL = cot(α), AR = cot(α+β)
    ///   A = BxP − AL·ByP
    ///   B = BxP·AL + ByP
    ///   M = A − BxQ + AR·ByQ
    ///   N = B − BxQ·AR − ByQ
    ///   t = M/N
    ///   w = (A − t·B) / (t² + 1)
    ///   P.X = L.X + w, P.Y = L.Y − t·w
    /// </summary>
    public static Wspolrzedna? Punkt(Wspolrzedna lewy, Wspolrzedna srodkowy, Wspolrzedna prawy,
        double katLewySrodkowy, double katSrodkowyPrawy)
    {
        if (katLewySrodkowy <= 0 || katSrodkowyPrawy <= 0)
        {
            return null;
        }

        var aLewo = MiaraBiegunowa.NaRadiany(katLewySrodkowy);
        var aCalosc = MiaraBiegunowa.NaRadiany(katLewySrodkowy + katSrodkowyPrawy);
        // Both cotangents below divide by these sines, so a zero sine, including α+β equal to a
        // half turn, has no answer.
        if (Math.Abs(Math.Sin(aLewo)) < Zero || Math.Abs(Math.Sin(aCalosc)) < Zero)
        {
            return null;
        }

        // Everything is worked relative to the left point, so the result is added back onto it.
        var bxP = srodkowy.X - lewy.X;
        var byP = srodkowy.Y - lewy.Y;
        var bxQ = prawy.X - lewy.X;
        var byQ = prawy.Y - lewy.Y;

        var al = Math.Cos(aLewo) / Math.Sin(aLewo);
        var ar = Math.Cos(aCalosc) / Math.Sin(aCalosc);
        var a = bxP - (al * byP);
        var b = (bxP * al) + byP;
        var m = a - bxQ + (byQ * ar);
        var n = b - (bxQ * ar) - byQ;
        // With N near zero, t = M/N has no finite value and P cannot be fixed.
        if (Math.Abs(n) < Zero)
        {
            return null;
        }

        // From here on m holds t and n holds t² + 1.
        m /= n;
        n = (m * m) + 1;
        if (Math.Abs(n) < Zero)
        {
            return null;
        }

        var wynik = (a - (m * b)) / n;
        return new Wspolrzedna(lewy.X + wynik, lewy.Y - (m * wynik));
    }
}
