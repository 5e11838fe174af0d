using System.Globalization;
using System.Text.RegularExpressions;

namespace DalviBex.Rdzen;

/// <summary>
/// Domiar prostokątny od linii pomiarowej: punkt odłożony na linii o miarę bieżącą od jej początku
/// i odsunięty prostopadle o domiar (dodatni — w prawo od kierunku linii, ujemny — w lewo).
/// </summary>
public static partial class DomiarProstokatny
{
    /// <summary>
    /// Długość linii do rachunku: pomierzona, gdy opis linii ją podaje (liczba zgodna z długością ze współrzędnych
    /// do 5%, najmniej 0,5 m), a bez niej — długość ze współrzędnych; drugi element mówi, czy wzięto ją z opisu.
    /// </summary>
    public static (double Dlugosc, bool ZOpisu) DlugoscDoRachunku(Wspolrzedna p1, Wspolrzedna p2, string? opis) =>
        DlugoscZOpisu(Odl(p1, p2), opis);

    /// <summary>Punkt o <paramref name="odleglosc"/> od początku linii (x1, y1)→(x2, y2), odsunięty o <paramref name="offset"/>.</summary>
    public static Wspolrzedna Punkt(double x1, double y1, double x2, double y2, double odleglosc, double offset)
    {
        // Side length from coordinates, used to turn the direction into a unit vector.
        double l = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
        // A line shorter than 1e-9 has no direction, so the start point is returned and distance
        // and offset are ignored.
        if (l < 1e-9) return new Wspolrzedna(x1, y1);
        double ux = (x2 - x1) / l, uy = (y2 - y1) / l;
        // The offset is taken along (-uy, ux). Example: line (0,0)→(10,0), distance 4, offset 2
        // gives (4, 2).
        return new Wspolrzedna(x1 + ux * odleglosc - uy * offset, y1 + uy * odleglosc + ux * offset);
    }

    /// <summary>
    /// Punkt z miar pomierzonych na linii o długości pomierzonej <paramref name="dlugoscPomierzona"/>: miara i domiar
    /// wyrównane w proporcji długości ze współrzędnych do pomierzonej; null, gdy linia albo długość są zerowe.
    /// </summary>
    public static Wspolrzedna? Punkt(Wspolrzedna p1, Wspolrzedna p2, double miara, double domiar, double dlugoscPomierzona)
    {
        double l = Odl(p1, p2);
        if (l < 1e-9 || dlugoscPomierzona <= 0 || !double.IsFinite(miara) || !double.IsFinite(domiar)) return null;
        // Scales measured values to the coordinate length. Example: 100.10 from coordinates,
        // 100.00 measured, k = 1.001, so a 50.00 measure becomes 50.05.
        double k = l / dlugoscPomierzona;
        return Punkt(p1.X, p1.Y, p2.X, p2.Y, miara * k, domiar * k);
    }

    internal static double Odl(Wspolrzedna a, Wspolrzedna b) => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

    /// <summary>Długość z opisu (pierwsza liczba z częścią dziesiętną albo całkowita bliska długości ze współrzędnych).</summary>
    internal static (double, bool) DlugoscZOpisu(double zeWspolrzednych, string? opis)
    {
        if (!string.IsNullOrWhiteSpace(opis))
            foreach (Match m in Liczba().Matches(opis))
                if (double.TryParse(m.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                    && d > 0 && Math.Abs(d - zeWspolrzednych) <= Math.Max(0.5, zeWspolrzednych * 0.05))
                    return (d, true);
        return (zeWspolrzednych, false);
    }

    /// <summary>
    /// Matches integers and decimals with a dot or comma. A comma is turned into a dot before
    /// parsing.
    /// </summary>
    [GeneratedRegex(@"\d+(?:[.,]\d+)?")]
    private static partial Regex Liczba();
}

/// <summary>
/// Domiar od łamanej pomiarowej: miara bieżąca liczona wzdłuż kolejnych boków łamanej, domiar prostopadle
/// do boku, na który ta miara wypada (przed początkiem i za końcem — do przedłużenia skrajnego boku).
/// </summary>
public static class DomiarOdLamanej
{
    /// <summary>Długość łamanej ze współrzędnych (suma boków).</summary>
    public static double DlugoscZeWspolrzednych(IReadOnlyList<Wspolrzedna> pkty)
    {
        double s = 0;
        for (int i = 1; i < pkty.Count; i++) s += DomiarProstokatny.Odl(pkty[i - 1], pkty[i]);
        return s;
    }

    /// <summary>Długość łamanej do rachunku: pomierzona z opisu (jak przy linii) albo ze współrzędnych.</summary>
    public static (double Dlugosc, bool ZOpisu) DlugoscDoRachunku(IReadOnlyList<Wspolrzedna> pkty, string? opis) =>
        DomiarProstokatny.DlugoscZOpisu(DlugoscZeWspolrzednych(pkty), opis);

    /// <summary>Punkt o miarę bieżącą <paramref name="odleglosc"/> wzdłuż łamanej, odsunięty o <paramref name="offset"/>; drugi element — bok (od zera).</summary>
    public static (Wspolrzedna Punkt, int Bok) Punkt(IReadOnlyList<Wspolrzedna> pkty, double odleglosc, double offset)
    {
        var (bok, odPoczatkuBoku, _) = Bok(pkty, odleglosc);
        var a = pkty[bok];
        var b = pkty[bok + 1];
        return (DomiarProstokatny.Punkt(a.X, a.Y, b.X, b.Y, odPoczatkuBoku, offset), bok);
    }

    /// <summary>
    /// Punkt z miar pomierzonych wzdłuż łamanej o długości pomierzonej <paramref name="dlugoscPomierzona"/> (miary
    /// wyrównane w proporcji długości): punkt, numer boku (od jedynki) i czy wypadł na przedłużeniu; null przy łamanej
    /// bez długości.
    /// </summary>
    public static (Wspolrzedna Punkt, int Bok, bool NaPrzedluzeniu)? Punkt(IReadOnlyList<Wspolrzedna> pkty, double miara, double domiar, double dlugoscPomierzona)
    {
        double l = DlugoscZeWspolrzednych(pkty);
        // A polyline with fewer than two points has zero length and returns null here, so Bok
        // never throws from this overload.
        if (pkty.Count < 2 || l < 1e-9 || dlugoscPomierzona <= 0 || !double.IsFinite(miara) || !double.IsFinite(domiar)) return null;
        double k = l / dlugoscPomierzona;
        var (bok, odPoczatkuBoku, poza) = Bok(pkty, miara * k);
        var a = pkty[bok];
        var b = pkty[bok + 1];
        // Here the side is reported from one; the other Punkt overload reports it from zero.
        return (DomiarProstokatny.Punkt(a.X, a.Y, b.X, b.Y, odPoczatkuBoku, domiar * k), bok + 1, poza);
    }

    /// <summary>Bok łamanej, na który wypada miara bieżąca, miara od początku tego boku i czy to przedłużenie skrajnego boku.</summary>
    private static (int Bok, double OdPoczatku, bool Poza) Bok(IReadOnlyList<Wspolrzedna> pkty, double miara)
    {
        if (pkty.Count < 2) throw new ArgumentException("Łamana musi mieć co najmniej dwa punkty.", nameof(pkty));
        // A negative measure lies before the start, so it maps to the first side extended
        // backwards with a negative distance from its start.
        if (miara < 0) return (0, miara, true);
        double s = 0;
        for (int i = 0; i + 1 < pkty.Count; i++)
        {
            double d = DomiarProstokatny.Odl(pkty[i], pkty[i + 1]);
            // A measure exactly at a side's end stays on that side. The last side takes everything
            // beyond the end, with Poza set. Example: sides 3 and 4, measure 5 gives side 1 at 2;
            // measure 9 gives side 1 at 6, beyond.
            if (miara <= s + d || i + 2 == pkty.Count) return (i, miara - s, miara > s + d);
            s += d;
        }
        return (pkty.Count - 2, miara - s, true);
    }
}
