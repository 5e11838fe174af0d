/*
 * Checks a plugin's WynikWtyczki before it is accepted and returns messages for the user instead
 * of throwing. Sprawdz walks layers, then features, then rings, then vertices. Inside a ring it
 * stops at the first bad vertex, so one ring yields at most one message. It stops visiting layers
 * and features once 50 messages have been collected. Coordinate bounds come from Zakres for the
 * EPSG the plugin declared, or for the project's EPSG when the plugin declares 0. An empty list
 * means nothing was found; an error reported by the plugin ends the check early.
 */
using System.Globalization;

namespace DalviBex.Rdzen;

/// <summary>
/// Kontrola wyniku wtyczki zewnętrznej przed wciągnięciem go do projektu: wersja kontraktu,
/// limity liczby warstw, obiektów i wierzchołków, poprawność geometrii oraz zakres współrzędnych
/// układu, który wyłapuje m.in. zamienione X z Y.
/// </summary>
public static class KontrolaWynikuWtyczki
{
    /// <summary>Najwyżej tyle warstw roboczych wtyczka może zwrócić.</summary>
    public const int MaksWarstw = 200;

    /// <summary>Najwyżej tyle obiektów w całym wyniku.</summary>
    public const int MaksFeatur = 2_000_000;

    /// <summary>Najwyżej tyle wierzchołków w całym wyniku.</summary>
    public const int MaksWierzcholkow = 20_000_000;

    /// <summary>
    /// Zakres współrzędnych układu w metrach. Dla nieznanego układu zakres jest pełny — wtedy
    /// odrzucane są tylko wartości, które nie są liczbami skończonymi.
    /// Margines jest celowo szeroki — kontrola ucina bzdury, nie sprawdza dokładności.
    /// </summary>
    private static (double MinX, double MaxX, double MinY, double MaxY) Zakres(int epsg) => epsg switch
    {
        2176 => (5_300_000, 6_300_000, 5_100_000, 5_900_000),
        2177 => (5_300_000, 6_300_000, 6_100_000, 6_900_000),
        2178 => (5_300_000, 6_300_000, 7_100_000, 7_900_000),
        2179 => (5_300_000, 6_300_000, 8_100_000, 8_900_000),
        2180 => (100_000, 900_000, 100_000, 900_000),
        _ => (double.MinValue, double.MaxValue, double.MinValue, double.MaxValue),
    };

    /// <summary>
    /// Lista usterek; pusta oznacza wynik bezpieczny do przyjęcia.
    /// </summary>
    public static List<string> Sprawdz(WynikWtyczki wynik, int epsgProjektu)
    {
        var usterki = new List<string>();

        // A version mismatch is recorded but does not stop the check, so the other defects are
        // still listed next to it.
        if (wynik.WersjaKontraktu != KontraktWtyczki.Wersja)
            usterki.Add($"Wtyczka pracuje na kontrakcie w wersji {wynik.WersjaKontraktu}, program oczekuje {KontraktWtyczki.Wersja}.");

        // A non-empty Blad ends the check here and no geometry is inspected; any version message
        // added above stays in the returned list. A null or empty Blad lets the check continue.
        if (wynik.Blad is { Length: > 0 } blad)
        {
            usterki.Add("Wtyczka zgłosiła błąd: " + blad);
            return usterki;
        }

        // Example: the plugin declares 0 and the project is 2180, so a vertex with X=5 500 000
        // falls outside 100 000–900 000 and is reported. An EPSG not listed in Zakres gives the
        // full double range, so only non-finite values fail.
        var epsg = wynik.Epsg == 0 ? epsgProjektu : wynik.Epsg;
        var (minX, maxX, minY, maxY) = Zakres(epsg);

        // Exceeding the layer limit is reported, yet the layers are still walked, subject to the
        // 50-message cap.
        if (wynik.Warstwy.Count > MaksWarstw)
            usterki.Add($"Wtyczka zwróciła {wynik.Warstwy.Count} warstw — dopuszczamy najwyżej {MaksWarstw}.");

        // These totals include only the layers and rings the loops actually reach before the cap
        // or a continue stops them. The limit checks at the end compare against what was visited.
        long featury = 0, wierzcholki = 0;
        // The cap of 50 is tested before each layer and each feature. The ring loop has no cap
        // test, so a polygon with many faulty rings can add one message per ring.
        for (var ii = 0; ii < wynik.Warstwy.Count && usterki.Count < 50; ii++)
        {
            var warstwa = wynik.Warstwy[ii];
            var opis = $"warstwa {ii + 1} ({(warstwa.Nazwa.Length > 0 ? warstwa.Nazwa : "bez nazwy")})";
            featury += warstwa.Featury.Count;

            for (var jj = 0; jj < warstwa.Featury.Count && usterki.Count < 50; jj++)
            {
                var fe = warstwa.Featury[jj];
                var kto = $"{opis}, obiekt {jj + 1}";
                // The kind is compared trimmed and lower-cased, so " Punkt" passes. A null Rodzaj
                // gives null and fails the pattern below.
                var geo = fe.Rodzaj?.Trim().ToLowerInvariant();

                if (geo is not ("punkt" or "linia" or "poligon"))
                {
                    usterki.Add($"{kto}: nieznany rodzaj geometrii „{fe.Rodzaj}”.");
                    continue;
                }
                if (fe.Pierscienie.Count == 0)
                {
                    usterki.Add($"{kto}: brak geometrii.");
                    continue;
                }
                // Kilka pierścieni (dziury) dopuszczalne tylko dla poligonu
                if (geo != "poligon" && fe.Pierscienie.Count > 1)
                {
                    usterki.Add($"{kto}: {fe.Rodzaj} nie może mieć kilku pierścieni.");
                    continue;
                }

                for (var kk = 0; kk < fe.Pierscienie.Count; kk++)
                {
                    var pierscien = fe.Pierscienie[kk];
                    wierzcholki += pierscien.Count;
                    // The minimum ring size is 1 for a point, 2 for a line and 3 for a polygon
                    // ring. For example, a polygon ring with 2 vertices yields a message naming 2
                    // and 3.
                    var minWierzcholkow = geo switch { "punkt" => 1, "linia" => 2, _ => 3 };
                    if (pierscien.Count < minWierzcholkow)
                    {
                        usterki.Add($"{kto}: pierścień {kk + 1} ma {pierscien.Count} wierzchołków, wymagane co najmniej {minWierzcholkow}.");
                        // This break leaves only the current ring; later rings of the same feature
                        // are still checked and counted.
                        break;
                    }
                    if (geo == "punkt" && pierscien.Count > 1)
                    {
                        usterki.Add($"{kto}: punkt ma {pierscien.Count} wierzchołków.");
                        break;
                    }
                    for (var ll = 0; ll < pierscien.Count; ll++)
                    {
                        var punkt = pierscien[ll];
                        // A vertex must hold at least [x, y]; entries after the third are not
                        // inspected.
                        if (punkt is null || punkt.Length < 2)
                        {
                            usterki.Add($"{kto}: wierzchołek {ll + 1} nie ma pary współrzędnych.");
                            break;
                        }
                        if (!double.IsFinite(punkt[0]) || !double.IsFinite(punkt[1]))
                        {
                            usterki.Add($"{kto}: wierzchołek {ll + 1} ma współrzędną, która nie jest liczbą.");
                            break;
                        }
                        // Wysokość (trzecia pozycja) też musi być liczbą skończoną
                        if (punkt.Length > 2 && !double.IsFinite(punkt[2]))
                        {
                            usterki.Add($"{kto}: wierzchołek {ll + 1} ma wysokość, która nie jest liczbą.");
                            break;
                        }
                        // Index 0 is tested against the X bounds and index 1 against the Y bounds.
                        // For the 2000 zones X spans 5.3–6.3 million while the Y band differs per
                        // zone, so swapped axes land outside.
                        if (punkt[0] < minX || punkt[0] > maxX || punkt[1] < minY || punkt[1] > maxY)
                        {
                            usterki.Add($"{kto}: wierzchołek {ll + 1} leży poza zakresem układu EPSG:{epsg} — " +
                                        $"X={punkt[0].ToString("F2", CultureInfo.InvariantCulture)}, " +
                                        $"Y={punkt[1].ToString("F2", CultureInfo.InvariantCulture)}. " +
                                        "Częsta przyczyna: zamienione X z Y albo inny układ niż zadeklarowany.");
                            break;
                        }
                    }
                }
            }
        }

        if (featury > MaksFeatur)
            usterki.Add($"Wtyczka zwróciła {featury} obiektów — dopuszczamy najwyżej {MaksFeatur}.");
        if (wierzcholki > MaksWierzcholkow)
            usterki.Add($"Wtyczka zwróciła {wierzcholki} wierzchołków — dopuszczamy najwyżej {MaksWierzcholkow}.");
        // The note is added after the cap was reached, so the list can end up longer than 50
        // entries.
        if (usterki.Count >= 50)
            usterki.Add("… lista skrócona, usterek jest więcej.");

        return usterki;
    }
}
