/*
 * Exercises the plugin registry. The built-in point import reads XYH text in two layouts and
 * encodings, ImportPunktow is called directly on a tab-separated file, and an external plugin
 * program reads a shapefile and reports errors. Each test instance gets its own temporary
 * directory, which Dispose deletes. Shapefile writes the test data there byte by byte, following
 * the shapefile layout.
 */
using System.Buffers.Binary;
using System.Text;
using DalviBex.Rdzen;

namespace DalviBex.Tests;

/// <summary>Wtyczki przez rejestr: wbudowana „Punkty XYH” i program wtyczek (001) uruchamiany jako proces.</summary>
public sealed class RejestrWtyczekTests : IDisposable
{
    /// <summary>
    /// Easting and northing of the test shapes; the file stores them as x and y, while the imported
    /// Wspolrzedna puts northing first.
    /// </summary>
    private const double E = 7_500_000, N = 5_700_000;
    private readonly string _katalog = Directory.CreateTempSubdirectory("dalvibex-wtyczki").FullName;

    public void Dispose() => Directory.Delete(_katalog, true);

    /// <summary>
    /// The first case has a header, semicolons, decimal commas, CRLF and a row without height, and
    /// is written in code page 1250. The second is space-separated UTF-8 with the description as a
    /// fifth, unnamed column.
    /// </summary>
    [Theory]
    [InlineData("nr;x;y;h;opis\r\n1;5712345,10;6543210,20;101,5;słup\r\n2;5712350,00;6543215,00;;\r\n", true)]
    [InlineData("5001 5712345.10 6543210.20 101.5 słup\n5002 5712350.00 6543215.00\n", false)]
    public void PlikXyhWDwochUkladachWchodziNaWarstweRobocza(string tekst, bool naglowek)
    {
        var plik = Path.Combine(_katalog, "punkty.txt");
        // Without this provider, code page 1250 is unavailable on .NET and GetEncoding(1250)
        // throws.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        File.WriteAllBytes(plik, naglowek ? Encoding.GetEncoding(1250).GetBytes(tekst) : Encoding.UTF8.GetBytes(tekst));

        var (warstwy, bledy, _) = RejestrWtyczek.Wykonaj(RejestrWtyczek.Wg(WtyczkaImportPunktow.IdWtyczki)!,
            new WejscieWtyczki { Plik = plik, Parametry = { ["nazwaWarstwy"] = "Osnowa" } }, 2177);

        Assert.Empty(bledy);
        var w = Assert.Single(warstwy!);
        Assert.Equal(("Osnowa", 2), (w.Nazwa, w.Featury.Count));
        var p = w.Featury[0];
        Assert.Equal((RodzajFeatury.Punkt, new Wspolrzedna(5712345.10, 6543210.20, 101.5)), (p.Rodzaj, p.Punkty[0]));
        Assert.Equal(naglowek ? "1" : "5001", p.Numer);
        // With a header row the fifth column lands in the opis attribute; without one it becomes
        // the point code.
        Assert.Equal("słup", naglowek ? p.Atrybuty!["opis"] : p.Kod);
        // An empty or missing height gives null, not zero.
        Assert.Null(w.Featury[1].H);
    }

    [Fact]
    public void WierszBezNumeruWPlikuZTabulatoramiNiePrzesuwaKolumn()
    {
        // The second line starts with a tab, i.e. an empty number field, which must stay a column
        // and not shift the coordinates left.
        const string tekst = "1\t5712345.10\t6543210.20\n\t5712350.00\t6543215.00\n";
        var w = ImportPunktow.Wczytaj(tekst, ImportPunktow.Wykryj(tekst));
        Assert.Equal(["1", null], w.Featury.Select(f => f.Numer));
        Assert.Equal(new Wspolrzedna(5712350.00, 6543215.00), w.Featury[1].Punkty[0]);
    }

    [Fact]
    public void ProgramWtyczekWczytujeShapefileNaWarstwyRobocze()
    {
        var plik = Shapefile();
        var wtyczka = Assert.IsType<WtyczkaZewnetrzna>(Assert.Single(RejestrWtyczek.DlaPliku(plik)));

        var (warstwy, bledy, ostrzezenia) = RejestrWtyczek.Wykonaj(wtyczka, new WejscieWtyczki { Plik = plik }, 2178);

        Assert.Empty(bledy);
        // Import succeeds, yet warnings are still expected for this file.
        Assert.NotEmpty(ostrzezenia);
        var w = Assert.Single(warstwy!);
        Assert.Equal(("t", "t.shp"), (w.Nazwa, w.Zrodlo!.Opis));
        Assert.Equal([RodzajFeatury.Punkt, RodzajFeatury.Linia], w.Featury.Select(f => f.Rodzaj));
        // The line's second vertex, written as (E + 30, N + 40), comes back as (N + 40, E + 30).
        Assert.Equal(new Wspolrzedna(N + 40, E + 30), w.Featury[1].Punkty[1]);   // X = północ
    }

    [Theory]
    [InlineData("shp", "2180", true, "poza zakresem układu EPSG:2180")]      // zły wynik: współrzędne nie z układu
    [InlineData("shp", null, false, "Wtyczka zgłosiła błąd: Nie znaleziono pliku")]
    [InlineData("nieznana", null, true, "zakończył pracę kodem 3")]              // proces bez odpowiedzi
    public void BladWtyczkiWracaJakoBlad(string id, string? epsg, bool plikJest, string tresc)
    {
        var plik = plikJest ? Shapefile() : Path.Combine(_katalog, "brak.shp");
        // Reuses the program of the registered shp plugin with a fresh manifest, so cases differ
        // only in id and input.
        var program = ((WtyczkaZewnetrzna)RejestrWtyczek.Wg("shp")!).Program;
        var wejscie = new WejscieWtyczki { Plik = plik };
        if (epsg is not null) wejscie.Parametry["epsg"] = epsg;

        var (warstwy, bledy, _) = RejestrWtyczek.Wykonaj(new WtyczkaZewnetrzna(program, new ManifestWtyczki { Id = id }), wejscie, 2178);

        // Any reported error leaves no layers at all.
        Assert.Null(warstwy);
        Assert.Contains(bledy, b => b.Contains(tresc));
    }

    /// <summary>Zapisuje t.shp z punktem i linią (w pliku x = wschód, y = północ), bez .dbf i .prj.</summary>
    private string Shapefile()
    {
        byte[][] rekordy = [Rekord(1, (E, N)), Rekord(3, (E, N), (E + 30, N + 40))];
        var plik = Path.Combine(_katalog, "t.shp");
        using var w = new BinaryWriter(File.Create(plik));
        // Header integers are big-endian: file code 9994, five unused zeros, then the length in
        // 16-bit words. Here that is 100 header bytes + (8 + 20) + (8 + 80) record bytes = 216,
        // giving 108.
        foreach (var liczba in new[] { 9994, 0, 0, 0, 0, 0, (100 + rekordy.Sum(r => 8 + r.Length)) / 2 })
            w.Write(BinaryPrimitives.ReverseEndianness(liczba));
        // Version 1000 and shape type 3 are written little-endian, as BinaryWriter writes them.
        w.Write(1000);
        w.Write(3);
        // The header's bounding box is eight doubles, left as zeros.
        w.Write(new byte[64]);
        for (var i = 0; i < rekordy.Length; i++)
        {
            // Each record header holds a 1-based record number and the content length in 16-bit
            // words, both big-endian.
            w.Write(BinaryPrimitives.ReverseEndianness(i + 1));
            w.Write(BinaryPrimitives.ReverseEndianness(rekordy[i].Length / 2));
            w.Write(rekordy[i]);
        }
        return plik;
    }

    /// <summary>
    /// Builds record content in little-endian. Type 1 is the type plus one x,y pair (20 bytes). Any
    /// other type adds a zero 32-byte box, one part, the point count and part start 0, so two
    /// points give 4 + 32 + 12 + 32 = 80 bytes.
    /// </summary>
    private static byte[] Rekord(int typ, params (double E, double N)[] punkty)
    {
        using var m = new MemoryStream();
        using var w = new BinaryWriter(m);
        w.Write(typ);
        if (typ != 1)
        {
            w.Write(new byte[32]);
            w.Write(1);
            w.Write(punkty.Length);
            w.Write(0);
        }
        foreach (var (e, n) in punkty)
        {
            w.Write(e);
            w.Write(n);
        }
        // Flush pushes buffered bytes into the stream before ToArray copies it.
        w.Flush();
        return m.ToArray();
    }
}
