using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalviBex.Rdzen;

/// <summary>
/// Szablony kompozycji wydruku: powtarzalne układy zapisywane w plikach,
/// bez wycinków danych. Ten sam JSON co kompozycje projektu.
/// </summary>
public static class SzablonyKompozycji
{
    public const string Rozszerzenie = ".sgkomp";
    public const string Rodzaj = "DalviBex — szablon kompozycji wydruku";

    /// <summary>
    /// Copies the project serializer options and adds only indentation, so templates and projects
    /// read the same composition JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonPliku = new(KompozycjeProjektu.Json)
    {
        WriteIndented = true,
    };

    private sealed class Plik
    {
        /// <summary>Znacznik rodzaju pliku — inny = zły plik.</summary>
        public string Rodzaj { get; set; } = SzablonyKompozycji.Rodzaj;
        public int Wersja { get; set; } = 1;
        public string Utworzono { get; set; } = "";
        public List<KompozycjaWydruku> Kompozycje { get; set; } = new();
    }

    /// <summary>Szablon <c>.sgkomp</c> — kopie kompozycji bez wycinków danych.</summary>
    public static string DoPliku(IEnumerable<KompozycjaWydruku> kompozycje)
    {
        // Local time, written for information. Nothing here reads it back.
        var plik = new Plik { Utworzono = DateTime.Now.ToString("yyyy-MM-dd HH:mm") };
        foreach (var k in kompozycje)
        {
            var kopia = k.Kopia();
            foreach (var m in kopia.Mapy)
                m.KopiaWycinka = null; // szablon nie niesie wycinka
            plik.Kompozycje.Add(kopia);
        }
        return JsonSerializer.Serialize(plik, JsonPliku);
    }

    /// <summary>Wczytuje szablon (<c>.sgkomp</c>) lub kompozycje projektu (<c>.sgp</c>).</summary>
    public static List<KompozycjaWydruku> Wczytaj(string sciezka)
    {
        List<KompozycjaWydruku> kompozycje;
        // The extension alone decides the format, compared case-insensitively.
        if (sciezka.EndsWith(".sgp", StringComparison.OrdinalIgnoreCase))
        {
            using var arch = ZipFile.OpenRead(sciezka);
            var wpis = Projekt.Metadane(arch)
                ?? throw new InvalidDataException("To nie jest projekt DalviBex — brak opisu projektu.");
            using var czyt = new StreamReader(wpis.Open());
            using var doc = JsonDocument.Parse(czyt.ReadToEnd());
            // A missing or non-array "kompozycje" gives an empty list, not an error.
            kompozycje = doc.RootElement.TryGetProperty("kompozycje", out var tab) &&
                   tab.ValueKind == JsonValueKind.Array
                ? JsonSerializer.Deserialize<List<KompozycjaWydruku>>(tab, KompozycjeProjektu.Json)
                  ?? new List<KompozycjaWydruku>()
                : new List<KompozycjaWydruku>();
        }
        else
        {
            var plik = JsonSerializer.Deserialize<Plik>(File.ReadAllText(sciezka), JsonPliku);
            if (plik is null || plik.Rodzaj != Rodzaj) // bez tego pusty JSON przechodzi jako "szablon"
                throw new InvalidDataException("To nie jest szablon kompozycji DalviBex.");
            kompozycje = plik.Kompozycje;
        }
        foreach (var k in kompozycje) // kompozycje ze starszej wersji — zaczepy na miejsce
            k.PrzeniesDawne();
        return kompozycje;
    }

    /// <summary>Szablon gotowy do dołączenia: mapy przesunięte nad wskazany środek,
    /// nazwa niekolidująca z tym, co już jest.</summary>
    public static KompozycjaWydruku Dostosuj(
        KompozycjaWydruku szablon, Wspolrzedna? srodek, IEnumerable<string> zajeteNazwy)
    {
        var k = szablon.Kopia();
        foreach (var m in k.Mapy)
            m.KopiaWycinka = null; // wycinek nie pasuje do nowego miejsca
        // All maps move by the first map's offset to srodek, which keeps their layout. With no
        // srodek or no maps, positions stay as they are.
        if (srodek is { } s && k.Mapy.FirstOrDefault() is { } pierwsza)
        {
            var dn = s.X - pierwsza.SrodekN;
            var de = s.Y - pierwsza.SrodekE;
            foreach (var m in k.Mapy)
            {
                m.SrodekN += dn;
                m.SrodekE += de;
            }
        }
        // Names clash case-insensitively. For example, with "Plan" and "plan (2)" taken, the
        // result is "Plan (3)".
        var zajete = new HashSet<string>(zajeteNazwy, StringComparer.OrdinalIgnoreCase);
        var baza = string.IsNullOrWhiteSpace(k.Nazwa) ? "Kompozycja" : k.Nazwa.Trim();
        var nazwa = baza;
        for (var i = 2; zajete.Contains(nazwa); i++) nazwa = $"{baza} ({i})";
        k.Nazwa = nazwa;
        return k;
    }
}
