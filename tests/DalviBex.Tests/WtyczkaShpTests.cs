/*
 * Runs the plugin program's Main in-process, with console input, output and error swapped for
 * strings. The tests check the manifest listing, the reading of a generated shapefile and the exit
 * codes for bad requests. The shape, attribute table, code page and projection files are written
 * byte by byte into a temporary folder for each code page tested. This way, decoding the Polish
 * text depends on the .cpg file.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using DalviBex.Rdzen;

namespace DalviBex.Tests;

/// <summary>
/// Console redirection affects the whole process, so classes in this collection never run in
/// parallel with each other.
/// </summary>
[CollectionDefinition("Konsola", DisableParallelization = true)]
public sealed class KolekcjaKonsoli;

/// <summary>Program wtyczek (001) z wtyczką SHP, wołany przez Main z podmienioną konsolą.</summary>
[Collection("Konsola")]
public sealed class WtyczkaShpTests : IDisposable
{
    /// <summary>
    /// Easting and northing in zone 7 of PL-2000, the zone named in the .prj written below.
    /// </summary>
    private const double E = 7_500_000, N = 5_800_000;
    private readonly string _katalog = Directory.CreateTempSubdirectory("dalvibex-shp").FullName;

    public void Dispose() => Directory.Delete(_katalog, true);

    [Fact]
    public void Manifesty_WymieniajaWtyczkeShp()
    {
        // --manifesty needs no input, and its output must deserialize to exactly one manifest.
        var (kod, wyjscie, _) = Uruchom(["--manifesty"], "");

        Assert.Equal(0, kod);
        var manifest = Assert.Single(JsonSerializer.Deserialize<List<ManifestWtyczki>>(wyjscie, KontraktWtyczki.Json)!);
        Assert.Equal("shp", manifest.Id);
        Assert.Equal([".shp"], manifest.Rozszerzenia);
    }

    [Theory]
    [InlineData(1250)]
    [InlineData(852)]
    public void Id_WczytujePunktLiniePoligonZDziuraIAtrybuty(int stronaKodowa)
    {
        var plik = ZapiszShapefile(stronaKodowa);
        var zapytanie = JsonSerializer.Serialize(
            new WejscieWtyczki { Plik = plik, Parametry = { ["poleNumeru"] = "numer" } }, KontraktWtyczki.Json);

        var (kod, wyjscie, _) = Uruchom(["--id", "SHP"], zapytanie);

        Assert.Equal(0, kod);
        var wynik = JsonSerializer.Deserialize<WynikWtyczki>(wyjscie, KontraktWtyczki.Json)!;
        Assert.Equal(2178, wynik.Epsg);
        // Sprawdz returns a list of problems, so an empty list means the result passes its checks
        // for EPSG 2178.
        Assert.Empty(KontrolaWynikuWtyczki.Sprawdz(wynik, 2178));
        var f = Assert.Single(wynik.Warstwy).Featury;
        Assert.Equal(["punkt", "linia", "poligon"], f.Select(x => x.Rodzaj));
        // The pairs were written east first, so the plugin has to swap them.
        Assert.Equal([N, E], f[0].Pierscienie[0][0]);          // X = północ, Y = wschód
        Assert.Equal([N + 5, E + 10], f[1].Pierscienie[0][1]);
        Assert.Equal(2, f[2].Pierscienie.Count);                // zewnętrzny i dziura
        Assert.Equal([N + 10, E + 20], f[2].Pierscienie[1][1]);
        Assert.Equal(["P1", "L1", "W1"], f.Select(x => x.Numer));
        Assert.Equal("Łódź źdźbło", f[0].Atrybuty!["OPIS"]);
        Assert.Equal("działka żółta", f[2].Atrybuty!["OPIS"]);
    }

    [Theory]
    [InlineData("nieznana", """{"plik":"x.shp"}""", 3, "Nie znam wtyczki")]
    [InlineData("shp", """{"wersjaKontraktu":2,"plik":"x.shp"}""", 4, "kontrakcie w wersji 2")]
    [InlineData("shp", "to nie JSON", 4, "Nieczytelne wejście")]
    public void Id_BledneZapytanie_DajeKodIKomunikat(string id, string zapytanie, int oczekiwanyKod, string tresc)
    {
        var (kod, wyjscie, bledy) = Uruchom(["--id", id], zapytanie);

        Assert.Equal(oczekiwanyKod, kod);
        // With code 4 the message comes back in the JSON result's Blad; for other codes it is read
        // from standard error.
        var komunikat = kod == 4 ? JsonSerializer.Deserialize<WynikWtyczki>(wyjscie, KontraktWtyczki.Json)!.Blad : bledy;
        Assert.Contains(tresc, komunikat);
    }

    private static (int Kod, string Wyjscie, string Bledy) Uruchom(string[] argumenty, string wejscie)
    {
        // The previous streams are kept and restored in finally, even if Main throws.
        var (staryIn, staryOut, staryErr) = (Console.In, Console.Out, Console.Error);
        var (wyjscie, bledy) = (new StringWriter(), new StringWriter());
        try
        {
            Console.SetIn(new StringReader(wejscie));
            Console.SetOut(wyjscie);
            Console.SetError(bledy);
            return (DalviBex.Wtyczki.Program.Main(argumenty), wyjscie.ToString(), bledy.ToString());
        }
        finally
        {
            Console.SetIn(staryIn);
            Console.SetOut(staryOut);
            Console.SetError(staryErr);
        }
    }

    /// <summary>Zapisuje t.shp (punkt, linia, poligon z dziurą), t.dbf w danej stronie kodowej, t.cpg i t.prj.</summary>
    private string ZapiszShapefile(int stronaKodowa)
    {
        (double, double)[] zewnetrzny = [(E, N), (E, N + 100), (E + 100, N + 100), (E + 100, N), (E, N)];
        (double, double)[] dziura = [(E + 10, N + 10), (E + 20, N + 10), (E + 20, N + 20), (E + 10, N + 10)];
        // Shape types follow the shapefile format: 1 is a point, 3 a polyline and 5 a polygon.
        byte[][] rekordy =
        [
            Tresc(1, w => { w.Write(E); w.Write(N); }),
            Wielo(3, [(E, N), (E + 10, N + 5)]),
            Wielo(5, zewnetrzny, dziura),
        ];
        using (var w = new BinaryWriter(File.Create(Path.Combine(_katalog, "t.shp"))))
        {
            // The main header starts with big-endian integers: file code 9994, five unused ones,
            // then the file length in 16-bit words. The records here are 20, 80 and 196 bytes,
            // each with an 8-byte header, so the length is (100 + 28 + 88 + 204) / 2 = 210.
            int[] naglowek = [9994, 0, 0, 0, 0, 0, (100 + rekordy.Sum(r => 8 + r.Length)) / 2];
            foreach (var liczba in naglowek)
                w.Write(BinaryPrimitives.ReverseEndianness(liczba));
            // Version and shape type are little-endian, and the header's shape type is polygon.
            // The 64 zero bytes fill the bounding box and Z/M ranges.
            w.Write(1000);
            w.Write(5);
            w.Write(new byte[64]);
            for (var i = 0; i < rekordy.Length; i++)
            {
                // Record headers are big-endian too: a record number counted from 1, then the
                // content length in 16-bit words.
                w.Write(BinaryPrimitives.ReverseEndianness(i + 1));
                w.Write(BinaryPrimitives.ReverseEndianness(rekordy[i].Length / 2));
                w.Write(rekordy[i]);
            }
        }

        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var kodowanie = Encoding.GetEncoding(stronaKodowa);
        (string Numer, string Opis)[] wiersze = [("P1", "Łódź źdźbło"), ("L1", "ścieżka"), ("W1", "działka żółta")];
        using (var w = new BinaryWriter(File.Create(Path.Combine(_katalog, "t.dbf"))))
        {
            // The .dbf header opens with a version byte and three date bytes, followed by the
            // record count. The header length is 32 + 2 fields × 32 + 1 terminator = 97. The
            // record length is 1 deletion flag + 10 + 20 = 31.
            w.Write(new byte[] { 3, 125, 1, 1 });
            w.Write(wiersze.Length);
            w.Write((short)(32 + 2 * 32 + 1));
            w.Write((short)(1 + 10 + 20));
            w.Write(new byte[20]);
            foreach (var (nazwa, dlugosc) in new[] { ("NUMER", 10), ("OPIS", 20) })
            {
                // Each 32-byte field descriptor holds an 11-byte NUL-padded name, type C for
                // character, 4 reserved bytes, the length, and 15 bytes for decimals and reserved
                // space.
                w.Write(Encoding.ASCII.GetBytes(nazwa.PadRight(11, '\0')));
                w.Write((byte)'C');
                w.Write(new byte[4]);
                w.Write((byte)dlugosc);
                w.Write(new byte[15]);
            }
            w.Write((byte)0x0D);
            foreach (var (numer, opis) in wiersze)
                w.Write(kodowanie.GetBytes(" " + numer.PadRight(10) + opis.PadRight(20)));
        }
        // The .cpg names the code page the rows were encoded with. The .prj carries EPSG 2178,
        // which the result's Epsg must match.
        File.WriteAllText(Path.Combine(_katalog, "t.cpg"), stronaKodowa.ToString());
        File.WriteAllText(Path.Combine(_katalog, "t.prj"), """PROJCS["ETRS89 / Poland CS2000 zone 7",AUTHORITY["EPSG","2178"]]""");
        return Path.Combine(_katalog, "t.shp");
    }

    private static byte[] Tresc(int typ, Action<BinaryWriter> pisz)
    {
        using var pamiec = new MemoryStream();
        using var w = new BinaryWriter(pamiec);
        w.Write(typ);
        pisz(w);
        w.Flush();
        return pamiec.ToArray();
    }

    private static byte[] Wielo(int typ, params (double, double)[][] czesci) => Tresc(typ, w =>
    {
        // The 32-byte record bounding box is written as zeros, followed by the part count and the
        // total point count.
        w.Write(new byte[32]);
        w.Write(czesci.Length);
        w.Write(czesci.Sum(c => c.Length));
        // Part starts are point offsets. For the polygon they are 0 and 5, because the outer ring
        // has five points.
        for (int i = 0, od = 0; i < czesci.Length; od += czesci[i++].Length)
            w.Write(od);
        foreach (var (e, n) in czesci.SelectMany(c => c))
        {
            w.Write(e);
            w.Write(n);
        }
    });
}
