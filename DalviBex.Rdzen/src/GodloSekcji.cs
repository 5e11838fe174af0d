using System.Globalization;
using System.Text.RegularExpressions;

namespace DalviBex.Rdzen;

/// <summary>
/// Godła arkuszy (sekcji) mapy i ich obrysy w strefie układu PL-2000.
/// Podział układu 2000: arkusz 1:10 000 ma 5 km (X) na 8 km (Y), godło „strefa.rząd.słup” (np. <c>7.115.27</c>):
/// rząd = ⌊(x − 4920 km) / 5 km⌋, słup = ⌊(y − 330 km) / 8 km⌋ (y bez cyfry strefy). Arkusz 1:10 000 dzieli się
/// na 4 arkusze 1:5000 (1–4) albo na 25 arkuszy 1:2000 (01–25), 1:2000 na 4 arkusze 1:1000, a 1:1000 na 4 arkusze
/// 1:500 — numery od północnego zachodu wierszami. Godła podziału międzynarodowego (np. <c>N-34-139-C-c-1</c>,
/// od 1:1 000 000 do 1:5000) wyznaczają arkusz w stopniach; jego obrys jest przeliczany do strefy.
/// </summary>
public static partial class GodloSekcji
{
    /// <summary>Rozpoznany arkusz: godło, opis ze skalą, układ i zamknięty obrys (X północna, Y wschodnia).</summary>
    public sealed class Sekcja
    {
        public required string Godlo { get; init; }
        public required string Opis { get; init; }
        public required string Uklad { get; init; }
        public required IReadOnlyList<Wspolrzedna> Pierscien { get; init; }
        public double MinN => Pierscien.Min(p => p.X);
        public double MaxN => Pierscien.Max(p => p.X);
        public double MinE => Pierscien.Min(p => p.Y);
        public double MaxE => Pierscien.Max(p => p.Y);
    }

    /// <summary>
    /// Arkusz o godle <paramref name="godlo"/> w strefie <paramref name="strefa"/> (5–8) układu PL-2000;
    /// null z powodem w <paramref name="blad"/>, gdy godła nie da się rozpoznać albo arkusz leży w innej strefie.
    /// </summary>
    public static Sekcja? Rozpoznaj(string godlo, int strefa, out string blad)
    {
        blad = "";
        var g = (godlo ?? "").Trim();
        // Example: zone 7 gives EPSG:2178.
        var uklad = $"PL-2000 strefa {strefa} (EPSG:{2171 + strefa})";
        if (Uklad2000().Match(g) is { Success: true } m)
        {
            int strefaGodla = m.Groups[1].Value[0] - '0';
            if (strefaGodla != strefa)
            {
                blad = $"Godło {g} leży w strefie {strefaGodla}, a projekt jest w strefie {strefa}.";
                return null;
            }
            // Example: 7.115.27 gives minN = 4 920 000 + 115 · 5000 = 5 495 000 and minE = 7 000
            // 000 + 330 000 + 27 · 8000 = 7 546 000.
            double minN = 4_920_000 + 5000.0 * int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            double minE = strefa * 1_000_000 + 330_000 + 8000.0 * int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            double maxN = minN + 5000, maxE = minE + 8000;
            int mianownik = 10_000;
            var podzialy = new List<(string Numer, int Dzielnik)>();
            // A one-digit number splits the sheet 2×2 (1:5000), a two-digit one 5×5 (1:2000). The
            // regex lookbehind allows further levels only after a two-digit number.
            if (m.Groups[4].Success) podzialy.Add((m.Groups[4].Value, m.Groups[4].Length == 1 ? 2 : 5));
            if (m.Groups[5].Success) podzialy.Add((m.Groups[5].Value, 2));
            if (m.Groups[6].Success) podzialy.Add((m.Groups[6].Value, 2));
            foreach (var (numer, n) in podzialy)
            {
                int k = int.Parse(numer, CultureInfo.InvariantCulture) - 1;
                if (k < 0 || k >= n * n) { blad = $"Godło {g}: arkusz {numer} spoza podziału na {n * n}."; return null; }
                double wN = (maxN - minN) / n, wE = (maxE - minE) / n;
                // Sheets are numbered from the north-west, row by row: k / n is the row counted
                // from the north, k % n the column from the west. Example: n = 5 and sheet 25 (k =
                // 24) is the south-east corner.
                maxN -= k / n * wN; minN = maxN - wN;
                minE += k % n * wE; maxE = minE + wE;
                // A 5×5 split always yields 1:2000. Every 2×2 split halves the scale: 10 000 →
                // 5000, 2000 → 1000 → 500.
                mianownik = n == 5 ? 2000 : mianownik / 2;
            }
            var obrys = new List<Wspolrzedna> { new(minN, minE), new(minN, maxE), new(maxN, maxE), new(maxN, minE), new(minN, minE) };
            return new Sekcja { Godlo = g, Opis = OpisArkusza(g, mianownik), Uklad = uklad, Pierscien = obrys };
        }
        if (Miedzynarodowe().Match(g) is { Success: true } mm)
        {
            // 1:1 000 000: pas 4° od równika (litera), słup 6° od 180° W (numer)
            double latMin = 4.0 * (char.ToUpperInvariant(mm.Groups[1].Value[0]) - 'A');
            // Column 31 starts at 0°. Example: column 34 starts at 18° E.
            double lonMin = 6.0 * (int.Parse(mm.Groups[2].Value, CultureInfo.InvariantCulture) - 31);
            double dLat = 4, dLon = 6;
            int mianownik = 1_000_000;
            var czesci = new List<string> { mm.Groups[1].Value.ToUpperInvariant(), mm.Groups[2].Value };
            if (mm.Groups[3].Success)
            {
                int nr = int.Parse(mm.Groups[3].Value, CultureInfo.InvariantCulture);
                if (nr is < 1 or > 144) { blad = $"Godło {g}: arkusz 1:100 000 numer {nr} spoza 1–144."; return null; }
                dLat /= 12; dLon /= 12;
                // Numbers run from the north, so row (nr − 1) / 12 is counted down from the top.
                // Example: sheet 139 is in row 11 (the southern edge) and column 6, which is +3°
                // in longitude.
                latMin += (11 - (nr - 1) / 12) * dLat;
                lonMin += (nr - 1) % 12 * dLon;
                mianownik = 100_000;
                czesci.Add(nr.ToString(CultureInfo.InvariantCulture));
            }
            for (int i = 4; i <= 7 && mm.Groups[i].Success; i++)
            {
                var znak = mm.Groups[i].Value[0];
                // Letters A–D and digits 1–4 both map to 0–3. Values 0 and 1 are the northern
                // half, 0 and 2 the western half.
                int k = char.IsDigit(znak) ? znak - '1' : char.ToUpperInvariant(znak) - 'A';
                dLat /= 2; dLon /= 2;
                latMin += (1 - k / 2) * dLat;
                lonMin += k % 2 * dLon;
                mianownik /= 2;
                czesci.Add(i == 4 ? char.ToUpperInvariant(znak).ToString() : i == 5 ? char.ToLowerInvariant(znak).ToString() : znak.ToString());
            }
            // Halving from 100 000 gives 50 000, 25 000, 12 500 and 6 250. The last two are shown
            // as the nominal 1:10 000 and 1:5000.
            if (mianownik == 12_500) mianownik = 10_000;
            else if (mianownik == 6_250) mianownik = 5_000;
            int l0 = 3 * strefa;
            // The sheet's middle longitude must lie within 3° of the zone's central meridian.
            // Example: zone 7 has its meridian at 21°.
            if (Math.Abs(lonMin + dLon / 2 - l0) > 3)
            {
                blad = $"Arkusz {g} leży daleko poza strefą {strefa} układu PL-2000 (południk {l0}°).";
                return null;
            }
            // Each side gets 8 points, so the ring has 32 points plus a repeat of the first to
            // close it.
            const int kroki = 8;   // boki arkusza w układzie płaskim są lekko wygięte
            var obrys = new List<Wspolrzedna>();
            for (int j = 0; j < kroki; j++) obrys.Add(Plaski(latMin, lonMin + dLon * j / kroki));
            for (int j = 0; j < kroki; j++) obrys.Add(Plaski(latMin + dLat * j / kroki, lonMin + dLon));
            for (int j = 0; j < kroki; j++) obrys.Add(Plaski(latMin + dLat, lonMin + dLon * (kroki - j) / kroki));
            for (int j = 0; j < kroki; j++) obrys.Add(Plaski(latMin + dLat * (kroki - j) / kroki, lonMin));
            obrys.Add(obrys[0]);
            var znormalizowane = string.Join("-", czesci);
            return new Sekcja { Godlo = znormalizowane, Opis = OpisArkusza(znormalizowane, mianownik), Uklad = uklad, Pierscien = obrys };

            Wspolrzedna Plaski(double lat, double lon) => TransformacjaPL.DoPlaskichEpsg(lat, lon, 2171 + strefa);
        }
        blad = $"Nie rozpoznano godła „{g}” (np. 7.115.27, 7.115.27.25.4.4 albo N-34-139-C-c-1).";
        return null;
    }

    private static string OpisArkusza(string godlo, int mianownik) =>
        $"{godlo} (1:{mianownik.ToString("N0", CultureInfo.GetCultureInfo("pl-PL"))})";

    /// <summary>strefa.rząd.słup[.1:5000 | .1:2000[.1:1000[.1:500]]]</summary>
    [GeneratedRegex(@"^([5-8])\.(\d{3})\.(\d{2})(?:\.([1-4]|\d{2})(?:(?<=\.\d{2})\.([1-4])(?:\.([1-4]))?)?)?$")]
    private static partial Regex Uklad2000();

    /// <summary>litera-słup[-1:100 000[-1:50 000[-1:25 000[-1:10 000[-1:5000]]]]]</summary>
    [GeneratedRegex(@"^([A-Va-v])-(\d{1,2})(?:-(\d{1,3})(?:-([A-Da-d])(?:-([A-Da-d])(?:-([1-4])(?:-([1-4]))?)?)?)?)?$")]
    private static partial Regex Miedzynarodowe();
}
