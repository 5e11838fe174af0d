using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;

namespace DalviBex.Rdzen;

/// <summary>Schemat aplikacyjny jednej bazy: przestrzeń nazw i prefiks elementów.</summary>
public sealed class OpisSchematu
{
    public required Baza Baza { get; init; }

    /// <summary>Przestrzeń nazw elementów obiektów bazy.</summary>
    public required XNamespace PrzestrzenNazw { get; init; }

    /// <summary>Zwyczajowy prefiks przestrzeni nazw (np. <c>egb</c>).</summary>
    public required string Prefiks { get; init; }
}

/// <summary>
/// Rejestr schematów EGiB, GESUT i BDOT500 — dane wbudowane (zasób <c>Schematy.json</c>): przestrzenie
/// nazw, klasy z właściwościami w kolejności schematu, rodzaje atrybutów, geometria i relacje.
/// </summary>
public static class RejestrSchematow
{
    /// <summary>Właściwości cyklu życia na początku każdej klasy.</summary>
    internal static readonly string[] Naglowek = ["idIIP", "startObiekt", "startWersjaObiekt", "koniecWersjaObiekt", "koniecObiekt"];

    /// <summary>
    /// The resource is parsed once, on first access. Lazy in its default mode also caches an
    /// exception from Wczytaj and rethrows it on every later access.
    /// </summary>
    private static readonly Lazy<List<DaneBazy>> _dane = new(Wczytaj);

    internal static IReadOnlyList<DaneBazy> Dane => _dane.Value;

    /// <summary>Schemat bazy.</summary>
    /// <exception cref="ArgumentException">Baza bez schematu GML.</exception>
    public static OpisSchematu DlaBazy(Baza b) =>
        Dane.FirstOrDefault(d => d.Baza == b)?.Opis ?? throw new ArgumentException($"{b} nie ma schematu GML.", nameof(b));

    /// <summary>Schemat o podanej przestrzeni nazw albo null.</summary>
    public static OpisSchematu? DlaPrzestrzeni(XNamespace ns) =>
        Dane.FirstOrDefault(d => d.PrzestrzenNazw == ns.NamespaceName)?.Opis;

    /// <summary>Liczba miejsc dziesiętnych współrzędnych obiektów klasy (3 dla klasy spoza baz).</summary>
    public static int Miejsca(string nazwaKlasy) =>
        Klasa(nazwaKlasy) is { } k ? k.Klasa.Miejsca ?? k.Baza.Miejsca : BazaKlasy(nazwaKlasy)?.Miejsca ?? 3;

    /// <summary>Baza klasy z prefiksu nazwy (np. <c>GES_</c>), także dla klas, których dane nie opisują.</summary>
    internal static DaneBazy? BazaKlasy(string nazwaKlasy) =>
        Dane.FirstOrDefault(d => nazwaKlasy.StartsWith(d.PrefiksKlas, StringComparison.Ordinal));

    /// <summary>Współrzędna zaokrąglona do podanej liczby miejsc (wysokość bez zmian).</summary>
    public static Wspolrzedna Zaokraglij(Wspolrzedna w, int miejsca) =>
        w with { X = Math.Round(w.X, miejsca, MidpointRounding.AwayFromZero), Y = Math.Round(w.Y, miejsca, MidpointRounding.AwayFromZero) };

    /// <summary>Klasa o podanej nazwie z bazą, do której należy.</summary>
    internal static (DaneBazy Baza, DaneKlasy Klasa)? Klasa(string nazwaKlasy)
    {
        // The first match in data order wins, so a class name listed under two bases resolves to
        // the earlier one.
        foreach (var b in Dane)
            foreach (var k in b.Klasy)
                if (k.Nazwy.Contains(nazwaKlasy)) return (b, k);
        return null;
    }

    /// <summary>Klasa podanej bazy (nazwa bazy jak <c>Baza.ToString()</c>).</summary>
    internal static DaneKlasy? Klasa(string baza, string nazwaKlasy) =>
        Klasa(nazwaKlasy) is { } k && k.Baza.Baza.ToString() == baza ? k.Klasa : null;

    private static List<DaneBazy> Wczytaj()
    {
        // The resource name is the assembly's default namespace plus the file name. Renaming
        // either breaks loading.
        using var s = typeof(RejestrSchematow).Assembly.GetManifestResourceStream("DalviBex.Rdzen.Schematy.json")
            ?? throw new InvalidOperationException("Brak zasobu Schematy.json.");
        // Property names match regardless of case, and enum values are read as their names.
        var opcje = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
        return JsonSerializer.Deserialize<List<DaneBazy>>(s, opcje)!;
    }
}

/// <summary>Baza w danych schematów.</summary>
internal sealed class DaneBazy
{
    public Baza Baza { get; init; }
    public string PrzestrzenNazw { get; init; } = "";
    public string Prefiks { get; init; } = "";
    public string PrefiksKlas { get; init; } = "";
    /// <summary>
    /// Used when the JSON omits the field. It is the fallback for classes without their own
    /// Miejsca.
    /// </summary>
    public int Miejsca { get; init; } = 2;
    public List<DaneKlasy> Klasy { get; init; } = [];

    private OpisSchematu? _opis;
    /// <summary>
    /// Built once per base, so repeated lookups return the same instance.
    /// </summary>
    public OpisSchematu Opis => _opis ??= new OpisSchematu { Baza = Baza, PrzestrzenNazw = PrzestrzenNazw, Prefiks = Prefiks };
}

/// <summary>Klasa (albo klasy o wspólnym opisie) w danych schematów.</summary>
internal sealed class DaneKlasy
{
    /// <summary>
    /// Several class names can share one description.
    /// </summary>
    public List<string> Nazwy { get; init; } = [];
    /// <summary>
    /// Null means the base's Miejsca applies.
    /// </summary>
    public int? Miejsca { get; init; }
    public List<DaneWlasciwosci> Wlasciwosci { get; init; } = [];

    /// <summary>Nagłówek cyklu życia i właściwości w kolejności schematu.</summary>
    public List<string> Kolejnosc => [.. RejestrSchematow.Naglowek, .. Wlasciwosci.Select(w => w.Nazwa)];
}

/// <summary>Właściwość klasy: atrybut, geometria (typ XSD) albo relacja (klasa celu).</summary>
internal sealed class DaneWlasciwosci
{
    public string Nazwa { get; init; } = "";
    public RodzajAtrybutu Rodzaj { get; init; }
    public List<string>? Wartosci { get; init; }
    public bool Opcjonalny { get; init; }
    public bool Wielokrotny { get; init; }
    public bool NiePowielaj { get; init; }
    public string? Geometria { get; init; }
    public string? Relacja { get; init; }
    public KategoriaRelacji Kategoria { get; init; }
}
