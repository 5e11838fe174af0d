using System.Globalization;

namespace DalviBex.Rdzen;

/// <summary>
/// Odczyt układu odniesienia z pliku projekcji (<c>.prj</c>).
/// </summary>
public static class CzytnikPrj
{
    /// <summary>
    /// EPSG wyczytane z <c>.prj</c>, albo 0, gdy pliku nie da się odczytać albo nie niesie on
    /// numeru EPSG ani rozpoznawalnej nazwy układu.
    /// </summary>
    public static int Epsg(string plikPrj)
    {
        string tekst;
        try { tekst = File.ReadAllText(plikPrj); }
        catch { return 0; }
        if (tekst.Length == 0)
            return 0;

        // Przeglądamy wszystkie zapisy AUTHORITY z EPSG i bierzemy ostatni, którego numer
        // ma od 4 do 6 cyfr.
        int znaleziony = 0;
        for (int od = 0; ;)
        {
            int at = tekst.IndexOf("AUTHORITY", od, StringComparison.OrdinalIgnoreCase);
            if (at < 0)
                break;
            int koniec = tekst.IndexOf(']', at);
            if (koniec < 0)
                break;
            var fragment = tekst[at..koniec];
            if (fragment.Contains("EPSG", StringComparison.OrdinalIgnoreCase))
            {
                // All digits up to the next ']' are joined, e.g. AUTHORITY["EPSG","2180" gives
                // 2180.
                var cyfry = new string(fragment.Where(char.IsDigit).ToArray());
                if (cyfry.Length is >= 4 and <= 6
                    && int.TryParse(cyfry, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                    znaleziony = n;
            }
            // Searching resumes after the ']', so each AUTHORITY is seen once and the loop ends.
            od = koniec + 1;
        }
        if (znaleziony > 0)
            return znaleziony;

        // Brak autorytetu — próbujemy rozpoznać układ po nazwie.
        var bezSpacji = tekst.ToUpperInvariant().Replace(" ", "");
        if (bezSpacji.Contains("CS2000ZONE5") || bezSpacji.Contains("2000ZONE5")) return 2176;
        if (bezSpacji.Contains("CS2000ZONE6") || bezSpacji.Contains("2000ZONE6")) return 2177;
        if (bezSpacji.Contains("CS2000ZONE7") || bezSpacji.Contains("2000ZONE7")) return 2178;
        if (bezSpacji.Contains("CS2000ZONE8") || bezSpacji.Contains("2000ZONE8")) return 2179;
        // Checked after the zones, so a name mentioning a 2000 zone wins even if the text also
        // contains 1992.
        if (bezSpacji.Contains("CS92") || bezSpacji.Contains("1992")) return 2180;
        return 0;
    }
}
