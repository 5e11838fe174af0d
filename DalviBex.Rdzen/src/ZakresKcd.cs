/*
 * Reads polygon rings for one element code from a KCD file. The file's zlib payload is inflated to
 * Latin-1 text and scanned line by line. A line starting with ':' starts a new element, and only
 * an element whose line equals ":E" plus the code collects 'p' points and an 'a18,' number. A
 * local close step turns each collected element into a closed ring.
 */
using System.Globalization;
using System.IO.Compression;

namespace DalviBex.Rdzen;

public static class ZakresKcd
{
    public sealed record Zakres(string? Numer, List<Wspolrzedna> Pierscien);

    public static List<Zakres> Odczytaj(byte[] dane, string kodElementu)
    {
        var wynik = new List<Zakres>();
        var gml = Rozpakuj(dane);
        if (gml is null) return wynik;

        var znacznik = ":E" + kodElementu;
        var wElemencie = false;
        var punkty = new List<Wspolrzedna>();
        string? numer = null;

        // Runs before each ':' line and once after the loop, so the last element is also kept, and
        // it always resets the shared state.
        void Zamknij()
        {
            if (wElemencie)
            {
                // An explicit closing point within 1e-06 of the first is dropped. For example,
                // four points ending where they began count as three and still form a ring.
                if (punkty.Count > 1 && punkty[0].Blisko(punkty[^1], 1e-06))
                    punkty.RemoveAt(punkty.Count - 1);
                if (punkty.Count >= 3)
                {
                    var pier = new List<Wspolrzedna>(punkty) { punkty[0] };
                    wynik.Add(new Zakres(numer, pier));
                }
            }
            wElemencie = false;
            punkty = new List<Wspolrzedna>();
            numer = null;
        }

        foreach (var raw in gml.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.StartsWith(':'))
            {
                Zamknij();
                wElemencie = line == znacznik;
            }
            else if (wElemencie && line.Length >= 2)
            {
                // Point lines are parsed as x then y with the invariant culture, stored as (y, x),
                // and skipped silently if malformed.
                if (line[0] == 'p')
                {
                    var cz = line[1..].Split(',');
                    if (cz.Length >= 2
                        && double.TryParse(cz[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                        && double.TryParse(cz[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                        punkty.Add(new Wspolrzedna(y, x));
                }
                else if (line[0] == 'a' && line.StartsWith("a18,"))
                    numer = line[4..].Trim();
            }
        }
        Zamknij();
        return wynik;
    }

    /// Rozpakowuje kontener KCD: strumień zlib zaczyna się od pierwszego nagłówka 0x78 0x9C za sygnaturą.
    public static string? Rozpakuj(byte[] dane)
    {
        // Requires more than 8 bytes and the 'K','C','D' signature.
        if (dane is null || dane.Length <= 8 || dane[0] != 'K' || dane[1] != 'C' || dane[2] != 'D')
            return null;
        var start = -1;
        for (var i = 3; i + 1 < dane.Length; i++)
            if (dane[i] == 0x78 && dane[i + 1] == 0x9C) { start = i; break; }
        if (start < 0) return null;
        // Any decompression failure returns null, which Odczytaj turns into an empty list.
        try
        {
            using var ms = new MemoryStream(dane, start, dane.Length - start);
            using var zl = new ZLibStream(ms, CompressionMode.Decompress);
            using var rozpakowane = new MemoryStream();
            zl.CopyTo(rozpakowane);
            return System.Text.Encoding.Latin1.GetString(rozpakowane.ToArray());
        }
        catch { return null; }
    }
}
