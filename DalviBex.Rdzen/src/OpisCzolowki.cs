using System.Globalization;
using System.Text.RegularExpressions;

namespace DalviBex.Rdzen;

/// <summary>
/// Opis czołówki: tekst z długością odcinka, tworzony ze wzorca obiektu
/// (znacznik {dl} lub {dl:N}) dla każdego niezerowego odcinka polilinii,
/// oraz położenie tego tekstu nad odcinkiem w DXF.
/// </summary>
public static class OpisCzolowki
{
    public const string WzorzecDomyslny = "-{dl:2}-";
    public const double Odstep = 0.25;    // odstęp opisu od linii
    public const double WysokoscLiter = 0.7; // szacunek wys. liter (odstęp odwrócony)

    public static string Wzorzec(WorkFeature f)
    {
        if (!string.IsNullOrWhiteSpace(f.WzorzecOpisu))
            return f.WzorzecOpisu.Trim();
        return WzorzecDomyslny;
    }

    /// <summary>Długość czołówki [m] = suma odcinków polilinii.</summary>
    public static double Dlugosc(WorkFeature f)
    {
        double d = 0.0;
        // Gaps between separate parts are not counted.
        foreach (var czesc in f.ListyPunktow())
            for (int i = 1; i < czesc.Count; i++)
                d += Math.Sqrt(
                    Math.Pow(czesc[i].X - czesc[i - 1].X, 2)
                    + Math.Pow(czesc[i].Y - czesc[i - 1].Y, 2));
        return d;
    }

    private static readonly Regex ZnakDlugosci =
        new(@"\{dl(?::(\d{1,6}))?\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Wzorzec → tekst z długością {dl:N}. N = liczba miejsc
    /// po przecinku, max 6; brak → 2.</summary>
    public static string Rozwin(string wzorzec, double dlugosc) =>
        ZnakDlugosci.Replace(wzorzec, m =>
        {
            // The regex allows at most 6 digits, so int.Parse cannot overflow; for example,
            // "{dl:3}" with 12.3456 gives "12.346".
            int n = m.Groups[1].Success
                ? Math.Min(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), 6)
                : 2;
            // Invariant culture always writes a dot as the decimal separator.
            return dlugosc.ToString("F" + n, CultureInfo.InvariantCulture);
        });

    /// <summary>Odcinki polilinii czołówki: (poczatek, koniec, tekst umieszczany
    /// na tym odcinku z jego długością); pomijane są odcinki o długości zerowej.</summary>
    public static List<(Wspolrzedna A, Wspolrzedna B, string Tekst)> Odcinki(WorkFeature f)
    {
        var t = new List<(Wspolrzedna, Wspolrzedna, string)>();
        string? wz = null; // wzorzec z {dl}
        foreach (var czesc in f.ListyPunktow())
            for (int i = 1; i < czesc.Count; i++)
            {
                double d = Math.Sqrt(
                    Math.Pow(czesc[i].X - czesc[i - 1].X, 2)
                    + Math.Pow(czesc[i].Y - czesc[i - 1].Y, 2));
                // Repeated points give zero-length segments, which get no text.
                if (d <= 0) continue;
                if (wz is null) wz = Wzorzec(f);
                t.Add((czesc[i - 1], czesc[i], Rozwin(wz, d)));
            }
        return t;
    }

    /// <summary>Tekst opisu pierwszego odcinka; null, gdy brak odcinków.</summary>
    public static string? Tekst(WorkFeature f)
    {
        var od = Odcinki(f);
        return od.Count > 0 ? od[0].Tekst : null;
    }

    /// <summary>Czy odcinek o przyrostach (dWschod, dPolnoc) czyta się odwrotnie:
    /// biegnie na zachód albo, gdy pionowy, na południe.</summary>
    public static bool CzytanyOdwrotnie(double dWschod, double dPolnoc)
        => dWschod < 0 || (Math.Abs(dWschod) < 1e-12 && dPolnoc < 0);

    /// <summary>Położenie tekstu nad odcinkiem AB (DXF): punkt wstawienia
    /// (odsunięty od linii w STRONĘ CZYTANIA) i kąt obrotu. Zwraca null dla
    /// odcinka zerowego.</summary>
    public static (Wspolrzedna Punkt, double KatStopnie)? UlozenieDxf(
        Wspolrzedna a, Wspolrzedna b, string tekst, double wysokosc)
    {
        // Wspolrzedna X is taken as north and Y as east, so dx is the east increment and dy the
        // north one, matching the (dWschod, dPolnoc) order of CzytanyOdwrotnie.
        double dx = b.Y - a.Y, dy = b.X - a.X;
        double dlugosc = Math.Sqrt(dx * dx + dy * dy);
        if (dlugosc <= 0) return null;

        double Wx = dx / dlugosc, Wy = dy / dlugosc; // wzdłuż odcinka
        double Nx = -Wy, Ny = Wx;          // normalna w stronę "do czytania"
        bool odwrocony = CzytanyOdwrotnie(Wx, Wy); // jak CzytanyOdwrotnie: (dE,dN)
        double sx = odwrocony ? -Wx : Wx;  // czytane-do-przodu kierunek
        double sy = odwrocony ? -Wy : Wy;
        // When reversed, the text is turned 180° and its letters grow back toward the line, so one
        // estimated letter height is added to keep them clear of it.
        double odsuniecie = wysokosc * (Odstep + (odwrocony ? WysokoscLiter : 0));
        // About 0.6 of the height per character, e.g. "-12.35-" (7 chars) at height 1 gives 4.2.
        double szerTekstu = tekst.Length * 0.6 * wysokosc; // szacunek

        // Results go back to X = north, Y = east; shifting back half the text width along the
        // reading direction centres the text on the midpoint.
        double cx = (a.X + b.X) / 2 - sy * szerTekstu / 2 + Ny * odsuniecie;
        double cy = (a.Y + b.Y) / 2 - sx * szerTekstu / 2 + Nx * odsuniecie;
        double kat = Math.Atan2(sy, sx) * 180.0 / Math.PI;
        return (new Wspolrzedna(cx, cy), kat);
    }
}
