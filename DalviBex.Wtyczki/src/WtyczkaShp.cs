/*
 * Imports an ESRI shapefile and its .dbf, .cpg and .prj side files into one plugin layer. Uruchom
 * checks the SHP header and settles the EPSG code. It reads the attribute rows through CzytajDbf,
 * which picks a text encoding via Kodowanie and ZNazwy. It then walks the SHP records in step with
 * those rows, handing each record to Geometria. Geometria uses Wierzcholek and Na for axis order,
 * and PoleZeZnakiem and Zawiera to sort polygon rings into shells and holes. Failures are reported
 * through Blad in the result rather than thrown, and progress messages build up in Komunikaty.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using DalviBex.Rdzen;

namespace DalviBex.Wtyczki;

/// <summary>
/// Import plików ESRI Shapefile: geometria z <c>.shp</c>, atrybuty z <c>.dbf</c> w stronie kodowej
/// z <c>.cpg</c>, układ z <c>.prj</c>. Współrzędne wyniku idą w kolejności kontraktu: X = północ,
/// Y = wschód (w pliku SHP x to wschód, y to północ).
/// </summary>
public sealed class WtyczkaShp : IWtyczkaImportu
{
    /// <summary>Identyfikator wtyczki w kontrakcie.</summary>
    public const string IdWtyczki = "shp";

    /// <summary>
    /// These two labels are compared against the "epsg" parameter; they are not numeric, so
    /// int.TryParse in Uruchom fails for them and the prj or project branch is taken.
    /// </summary>
    private const string EpsgZPrj = "z pliku .prj";
    private const string EpsgProjektu = "układ projektu";

    // Strony kodowe 1250 i 852 dla .dbf są w dostawcy CodePages, domyślnie niezarejestrowanym.
    static WtyczkaShp() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public ManifestWtyczki Manifest { get; } = new()
    {
        Id = IdWtyczki,
        Nazwa = "Shapefile (SHP)",
        Opis = "Wczytuje punkty, multipunkty, linie i poligony z dziurami z plików .shp; " +
               "atrybuty z .dbf (kodowanie z .cpg), układ współrzędnych z .prj.",
        Autor = "DalviBex",
        Wersja = "1.0",
        Rozszerzenia = new() { ".shp" },
        DeklarujeEpsg = true,
        Parametry = new()
        {
            new ParametrWtyczki
            {
                // The numeric choices are exactly the codes 2176–2180 that Uruchom accepts; a prj
                // resolving to any other code is rejected.
                Nazwa = "epsg",
                Etykieta = "Układ współrzędnych pliku",
                Rodzaj = RodzajParametru.Wybor,
                Wartosci = new() { EpsgZPrj, EpsgProjektu, "2176", "2177", "2178", "2179", "2180" },
                Domyslna = EpsgZPrj,
                Podpowiedz = "Bez pliku .prj przyjmowany jest układ projektu."
            },
            new ParametrWtyczki
            {
                Nazwa = "kodowanie",
                Etykieta = "Kodowanie atrybutów (.dbf)",
                Rodzaj = RodzajParametru.Wybor,
                Wartosci = new() { "wykryj", "UTF-8", "Windows-1250", "CP852", "ISO-8859-2" },
                Domyslna = "wykryj",
                Podpowiedz = "Wykrywanie: plik .cpg, potem znacznik strony kodowej w .dbf, w końcu Windows-1250."
            },
            new ParametrWtyczki { Nazwa = "poleNumeru", Etykieta = "Pole z numerem obiektu", Rodzaj = RodzajParametru.Tekst },
            new ParametrWtyczki { Nazwa = "poleKodu", Etykieta = "Pole z kodem obiektu", Rodzaj = RodzajParametru.Tekst },
            new ParametrWtyczki { Nazwa = "poleH", Etykieta = "Pole z wysokością", Rodzaj = RodzajParametru.Tekst },
            new ParametrWtyczki
            {
                Nazwa = "zamienXY",
                Etykieta = "Zamień X z Y",
                Rodzaj = RodzajParametru.Przelacznik,
                Domyslna = "nie",
                Podpowiedz = "Gdy plik zapisano z północą w pierwszej współrzędnej."
            },
            new ParametrWtyczki
            {
                Nazwa = "nazwaWarstwy",
                Etykieta = "Nazwa warstwy",
                Rodzaj = RodzajParametru.Tekst,
                Podpowiedz = "Puste — nazwa pliku."
            }
        }
    };

    public WynikWtyczki Uruchom(WejscieWtyczki wejscie)
    {
        var wynik = new WynikWtyczki { Komunikaty = new() };
        if (!File.Exists(wejscie.Plik))
            return Blad(wynik, "Nie znaleziono pliku: " + wejscie.Plik);

        var shp = File.ReadAllBytes(wejscie.Plik);
        // The first 100 bytes are the SHP main header, and its first big-endian int32 must be the
        // file code 9994.
        if (shp.Length < 100 || BinaryPrimitives.ReadInt32BigEndian(shp) != 9994)
            return Blad(wynik, "To nie jest plik SHP: " + Path.GetFileName(wejscie.Plik));

        // Układ: parametr, a przy „z pliku .prj” — plik .prj (brak = układ projektu).
        var parEpsg = Par(wejscie, "epsg");
        var prj = Path.ChangeExtension(wejscie.Plik, ".prj");
        // When parsing fails, epsg is 0, and the project-CRS branches leave it at 0, meaning
        // "project CRS". For example "2180" gives 2180, while "układ projektu" gives 0.
        if (int.TryParse(parEpsg, NumberStyles.Integer, CultureInfo.InvariantCulture, out var epsg))
            wynik.Komunikaty.Add($"Układ EPSG:{epsg} wskazany w parametrze.");
        else if (parEpsg == EpsgProjektu || !File.Exists(prj))
            wynik.Komunikaty.Add("Przyjęto układ projektu.");
        else if ((epsg = CzytnikPrj.Epsg(prj)) != 0)
            wynik.Komunikaty.Add($"Układ EPSG:{epsg} z pliku .prj.");
        else
            wynik.Komunikaty.Add("Nie rozpoznano układu w pliku .prj — przyjęto układ projektu.");
        // Only 0 or 2176–2180 pass; a .prj read as 4326 ends with an error and no layer.
        if (epsg is not (0 or >= 2176 and <= 2180))
            return Blad(wynik, $"Układ EPSG:{epsg} nie jest obsługiwany — wskaż układ w parametrze „epsg”.");
        wynik.Epsg = epsg;

        // Both values are null when no .dbf exists; geometry is then imported without attributes.
        var (rekordy, kodowanie) = CzytajDbf(wejscie);
        if (kodowanie is not null)
            wynik.Komunikaty.Add("Kodowanie atrybutów: " + kodowanie);

        var zamien = Prawda(Par(wejscie, "zamienXY"));
        var warstwa = new WarstwaWtyczki
        {
            Nazwa = Par(wejscie, "nazwaWarstwy") is { Length: > 0 } n ? n : Path.GetFileNameWithoutExtension(wejscie.Plik)
        };
        // Counts only records whose geometry yielded no features; records skipped for a deleted
        // .dbf row are not counted.
        int pominiete = 0;
        // Each record has an 8-byte header (big-endian record number, then content length). Twelve
        // bytes are required so the shape type can be read too. nr is the record's position in the
        // file, used as the .dbf row index.
        for (int poz = 100, nr = 0; poz + 12 <= shp.Length; nr++)
        {
            // Content length is stored in 16-bit words, so 10 words means 20 bytes.
            var dlugosc = BinaryPrimitives.ReadInt32BigEndian(shp.AsSpan(poz + 4)) * 2;
            // Clamped to the bytes left, so a truncated last record yields a shorter span instead
            // of running past the array.
            var tresc = shp.AsSpan(poz + 8, Math.Min(dlugosc, shp.Length - poz - 8));
            poz += 8 + dlugosc;
            // Deleted .dbf rows still occupy an index, so the matching geometry is dropped. SHP
            // records beyond the .dbf row count are kept without attributes.
            if (rekordy is not null && nr < rekordy.Count && rekordy[nr] is null)
                continue; // rekord usunięty w .dbf
            var atrybuty = rekordy is not null && nr < rekordy.Count ? rekordy[nr] : null;

            var nowe = Geometria(tresc, zamien);
            if (nowe.Count == 0)
                pominiete++;
            foreach (var fe in nowe)
            {
                if (atrybuty is not null)
                {
                    // All features split from one record share the same attribute dictionary
                    // instance.
                    fe.Atrybuty = atrybuty;
                    fe.Numer = Pole(atrybuty, Par(wejscie, "poleNumeru"));
                    fe.Kod = Pole(atrybuty, Par(wejscie, "poleKodu"));
                    // A parseable height field overrides the H a point took from its Z; if parsing
                    // fails, the geometry's H stays.
                    if (double.TryParse(Pole(atrybuty, Par(wejscie, "poleH")), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out var h))
                        fe.H = h;
                }
                warstwa.Featury.Add(fe);
            }
        }

        if (warstwa.Featury.Count == 0)
            return Blad(wynik, "Plik nie zawiera obiektów do wczytania.");
        wynik.Warstwy.Add(warstwa);
        wynik.Komunikaty.Add($"Obiekty wczytane: {warstwa.Featury.Count}.");
        if (pominiete > 0)
            wynik.Komunikaty.Add($"Rekordy pominięte (pusta lub nieobsługiwana geometria): {pominiete}.");
        return wynik;
    }

    /// <summary>
    /// Obiekty wyniku z treści jednego rekordu SHP: punkt, po punkcie na multipunkt, linia na każdą
    /// część, poligon na każdy pierścień zewnętrzny z jego dziurami. Pusta lista dla rekordu pustego
    /// lub nieobsługiwanego typu (np. MultiPatch).
    /// </summary>
    private static List<FeaturaWtyczki> Geometria(ReadOnlySpan<byte> r, bool zamien)
    {
        var wynik = new List<FeaturaWtyczki>();
        if (r.Length < 4)
            return wynik;
        // Shape type is little-endian, unlike the big-endian record header.
        var typ = BinaryPrimitives.ReadInt32LittleEndian(r);
        // Types 21, 23, 25 and 28 carry M instead of Z. They are decoded, but their M values are
        // ignored.
        var zTyp = typ is 11 or 13 or 15 or 18;

        // Point layout is type (4 bytes), X at 4, Y at 12, Z at 20. The value at 20 is read only
        // for PointZ.
        if (typ is 1 or 11 or 21)
        {
            double? z = zTyp ? D(r, 20) : null;
            var v = Wierzcholek(D(r, 4), D(r, 12), z, zamien);
            wynik.Add(new FeaturaWtyczki { Rodzaj = "punkt", Pierscienie = { new() { v } }, H = v.Length > 2 ? v[2] : null });
            return wynik;
        }

        var multi = typ is 8 or 18 or 28;
        // Polylines are 3/13/23 and polygons 5/15/25; other types, such as 0 or 31, return the
        // empty list.
        if (!multi && typ is not (3 or 13 or 23 or 5 or 15 or 25))
            return wynik;
        // After the type and the 32-byte bounding box, offset 36 holds NumParts for polylines and
        // polygons, but NumPoints for multipoints.
        var czesci = multi ? 0 : I(r, 36);
        var liczba = I(r, multi ? 36 : 40);
        // Points follow the part index array; a polyline with 2 parts starts its points at 44 + 8
        // = 52.
        var odPunktow = multi ? 40 : 44 + 4 * czesci;
        // Z: za punktami zakres (2 liczby), potem wartość na każdy punkt.
        var odZ = odPunktow + 16 * liczba + 16;
        var punkty = new double[liczba][];
        for (var i = 0; i < liczba; i++)
            punkty[i] = new[] { D(r, odPunktow + 16 * i), D(r, odPunktow + 16 * i + 8), zTyp ? D(r, odZ + 8 * i) : double.NaN };

        if (czesci == 0)
        {
            foreach (var p in punkty)
            {
                var v = Wierzcholek(p[0], p[1], p[2], zamien);
                wynik.Add(new FeaturaWtyczki { Rodzaj = "punkt", Pierscienie = { new() { v } }, H = v.Length > 2 ? v[2] : null });
            }
            return wynik;
        }

        var pierscienie = new List<double[][]>(czesci);
        for (var c = 0; c < czesci; c++)
        {
            // Part entries are starting point indices. The end is the next start, or liczba for
            // the last part: parts [0,5] with 9 points give [0..5) and [5..9).
            var od = I(r, 44 + 4 * c);
            var @do = c + 1 < czesci ? I(r, 44 + 4 * (c + 1)) : liczba;
            pierscienie.Add(punkty[od..@do]);
        }

        // Parts with fewer than 2 points are dropped; each remaining part becomes its own line
        // feature.
        if (typ is 3 or 13 or 23)
        {
            foreach (var p in pierscienie.Where(p => p.Length >= 2))
                wynik.Add(new FeaturaWtyczki { Rodzaj = "linia", Pierscienie = { Na(p, zamien) } });
            return wynik;
        }

        // Poligon: pierścienie zewnętrzne zgodnie z ruchem wskazówek zegara, dziury przeciwnie
        // (w układzie wschód/północ pliku). Dziura trafia do zewnętrznego, który ją zawiera.
        var zewnetrzne = new List<List<double[][]>>();
        var dziury = new List<double[][]>();
        // Rings under 3 points are dropped. The sign is taken on raw (east, north), so a zero-area
        // ring counts as a shell.
        foreach (var p in pierscienie.Where(p => p.Length >= 3))
        {
            if (PoleZeZnakiem(p) <= 0)
                zewnetrzne.Add(new() { p });
            else
                dziury.Add(p);
        }
        foreach (var d in dziury)
        {
            // A hole is tested by its first vertex against shells in list order, and the first
            // shell containing it wins.
            var wlasciciel = zewnetrzne.FirstOrDefault(z => Zawiera(z[0], d[0][0], d[0][1]));
            if (wlasciciel is not null)
                wlasciciel.Add(d);
            else
                zewnetrzne.Add(new() { d }); // dziura poza każdym pierścieniem — źle skierowany zewnętrzny
        }
        // Each shell group becomes one polygon feature, with the shell first, then its holes.
        foreach (var z in zewnetrzne)
        {
            var fe = new FeaturaWtyczki { Rodzaj = "poligon" };
            foreach (var p in z)
                fe.Pierscienie.Add(Na(p, zamien));
            wynik.Add(fe);
        }
        return wynik;
    }

    /// <summary>Wierzchołek kontraktu [X = północ, Y = wschód, (H)] z pary (wschód, północ) pliku SHP.</summary>
    private static double[] Wierzcholek(double e, double n, double? z, bool zamien)
    {
        // Without swapping, x takes north and y takes east; with swapping, the file's first
        // coordinate goes straight into x.
        var (x, y) = zamien ? (e, n) : (n, e);
        // NaN (no Z) or an infinite Z drops the height, giving a 2-element vertex.
        return z is { } h && double.IsFinite(h) ? new[] { x, y, h } : new[] { x, y };
    }

    private static List<double[]> Na(double[][] punkty, bool zamien)
        => punkty.Select(p => Wierzcholek(p[0], p[1], p[2], zamien)).ToList();

    /// <summary>Podwójne pole ze znakiem; ujemne, gdy pierścień biegnie zgodnie z ruchem wskazówek zegara.</summary>
    private static double PoleZeZnakiem(double[][] p)
    {
        // Shoelace sum with wrap-around. For the square (0,0),(0,1),(1,1),(1,0) the terms are 0,
        // -1, -1, 0, giving -2: clockwise, so a shell. A repeated closing vertex adds 0.
        double s = 0;
        for (var i = 0; i < p.Length; i++)
        {
            var q = p[(i + 1) % p.Length];
            s += p[i][0] * q[1] - q[0] * p[i][1];
        }
        return s;
    }

    /// <summary>Czy punkt (e, n) leży wewnątrz pierścienia (test promienia).</summary>
    private static bool Zawiera(double[][] p, double e, double n)
    {
        var wewnatrz = false;
        // Even-odd ray cast toward growing east; j trails i, so edge (j, i) starts with the
        // closing edge from the last vertex.
        for (int i = 0, j = p.Length - 1; i < p.Length; j = i++)
        {
            // The first test keeps only edges that straddle the line at n, which also keeps
            // horizontal edges out of the division.
            if ((p[i][1] > n) != (p[j][1] > n)
                && e < (p[j][0] - p[i][0]) * (n - p[i][1]) / (p[j][1] - p[i][1]) + p[i][0])
                wewnatrz = !wewnatrz;
        }
        return wewnatrz;
    }

    /// <summary>
    /// Rekordy pliku <c>.dbf</c> (rekord usunięty = null) i opis użytego kodowania; null, gdy pliku nie ma.
    /// </summary>
    private static (List<Dictionary<string, string>?>? Rekordy, string? Kodowanie) CzytajDbf(WejscieWtyczki wejscie)
    {
        var plik = Path.ChangeExtension(wejscie.Plik, ".dbf");
        if (!File.Exists(plik))
            return (null, null);
        var b = File.ReadAllBytes(plik);

        var (kodowanie, skad) = Kodowanie(wejscie, b);
        // dBase header: record count at 4 (int32), header length at 8 and record length at 10
        // (int16).
        var liczba = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(4));
        int naglowek = BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(8));
        int dlugoscRekordu = BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(10));

        var pola = new List<(string Nazwa, int Dlugosc)>();
        // Field descriptors are 32 bytes each from offset 32, up to the 0x0D terminator or the
        // header end. The name is the first 11 bytes and the length is byte 16, so 0–255.
        for (var p = 32; p + 32 <= naglowek && b[p] != 0x0D; p += 32)
            pola.Add((kodowanie.GetString(b, p, 11).TrimEnd('\0').Trim(), b[p + 16]));

        var rekordy = new List<Dictionary<string, string>?>(liczba);
        // Stops early on a truncated file, so the list may hold fewer rows than the declared
        // count.
        for (var i = 0; i < liczba && naglowek + (i + 1) * dlugoscRekordu <= b.Length; i++)
        {
            var od = naglowek + i * dlugoscRekordu;
            // Byte 0 of each row is the deletion flag; a non-deleted row skips it with od++.
            if (b[od] == (byte)'*')
            {
                rekordy.Add(null);
                continue;
            }
            var rekord = new Dictionary<string, string>();
            od++;
            foreach (var (nazwa, dlugosc) in pola)
            {
                // A repeated field name overwrites the earlier value in the row.
                rekord[nazwa] = kodowanie.GetString(b, od, dlugosc).TrimEnd('\0').Trim();
                od += dlugosc;
            }
            rekordy.Add(rekord);
        }
        return (rekordy, $"{kodowanie.WebName} ({skad})");
    }

    /// <summary>Kodowanie .dbf: parametr, plik .cpg, znacznik strony kodowej w nagłówku .dbf, Windows-1250.</summary>
    private static (Encoding Kodowanie, string Skad) Kodowanie(WejscieWtyczki wejscie, byte[] dbf)
    {
        // An unrecognised parameter value falls through to detection instead of failing.
        if (Par(wejscie, "kodowanie") is { } par && par != "wykryj" && ZNazwy(par) is { } zPar)
            return (zPar, "parametr");
        var cpg = Path.ChangeExtension(wejscie.Plik, ".cpg");
        if (File.Exists(cpg) && ZNazwy(File.ReadAllText(cpg)) is { } zCpg)
            return (zCpg, "plik .cpg");
        // Byte 29 is the language driver mark; only 0xC8 and 0x64 are mapped, and anything else
        // falls back to 1250.
        var strona = dbf.Length > 29 ? dbf[29] switch { 0xC8 => 1250, 0x64 => 852, _ => 0 } : 0;
        return strona > 0 ? (Encoding.GetEncoding(strona), "znacznik .dbf") : (Encoding.GetEncoding(1250), "domyślne");
    }

    /// <summary>Kodowanie z nazwy w stylu .cpg („UTF-8”, „1250”, „ANSI 1250”, „CP852”, „ISO-8859-2”); null, gdy nieznane.</summary>
    private static Encoding? ZNazwy(string nazwa)
    {
        // "utf-8" becomes "UTF8" and "ISO-8859-2" becomes "ISO88592", so both match the checks
        // below.
        var n = nazwa.Trim().ToUpperInvariant().Replace("-", "");
        if (n is "UTF8")
            return new UTF8Encoding(false);
        if (n.Contains("88592"))
            return Encoding.GetEncoding(28592);
        try
        {
            // The trimmed original name is tried first, e.g. "windows-1250".
            return Encoding.GetEncoding(nazwa.Trim());
        }
        catch (ArgumentException)
        {
            // „1250”, „ANSI 1250”, „CP852” — sam numer strony kodowej.
        }
        try
        {
            // Only the digits are kept: "ANSI 1250" gives 1250 and "CP852" gives 852. With no
            // digits, TryParse fails and the result is null.
            var cyfry = new string(n.Where(char.IsDigit).ToArray());
            return int.TryParse(cyfry, CultureInfo.InvariantCulture, out var strona) ? Encoding.GetEncoding(strona) : null;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            // An unknown code page number also yields null, so the caller moves on to the next
            // source.
            return null;
        }
    }

    private static double D(ReadOnlySpan<byte> r, int od) => BinaryPrimitives.ReadDoubleLittleEndian(r[od..]);

    private static int I(ReadOnlySpan<byte> r, int od) => BinaryPrimitives.ReadInt32LittleEndian(r[od..]);

    /// <summary>
    /// Field names match case-insensitively after trimming. A missing field returns the default
    /// pair's Value, which is null.
    /// </summary>
    private static string? Pole(Dictionary<string, string> atrybuty, string? nazwa)
        => string.IsNullOrWhiteSpace(nazwa) ? null
            : atrybuty.FirstOrDefault(a => string.Equals(a.Key, nazwa.Trim(), StringComparison.OrdinalIgnoreCase)).Value;

    private static string? Par(WejscieWtyczki w, string nazwa)
        => w.Parametry.TryGetValue(nazwa, out var v) ? v : null;

    /// <summary>
    /// Only "1", "tak" and "true" count as on; anything else, including null, is off.
    /// </summary>
    private static bool Prawda(string? v)
        => v is "1" || string.Equals(v, "tak", StringComparison.OrdinalIgnoreCase)
           || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the same result object, so messages added earlier stay alongside the error.
    /// </summary>
    private static WynikWtyczki Blad(WynikWtyczki w, string tresc)
    {
        w.Blad = tresc;
        return w;
    }
}
