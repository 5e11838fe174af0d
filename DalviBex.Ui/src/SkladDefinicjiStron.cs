using System.Text.Json;

namespace DalviBex.Ui;

/// <summary>
/// Definicja strony wydruku (formatka): arkusz, marginesy, nagłówek i stopka, ramka, siatka kwadratów,
/// opcjonalny wzorzec PDF z oknem mapy oraz sekcja operatu, do której trafia gotowy wydruk.
/// </summary>
public sealed class DefinicjaStrony
{
    /// <summary>
    /// All sizes are in millimetres. The defaults describe an A4 portrait sheet with 10 mm margins
    /// on every side.
    /// </summary>
    public string Nazwa { get; set; } = "";
    public double SzerokoscMm { get; set; } = 210;
    public double WysokoscMm { get; set; } = 297;
    public double MarginesLewyMm { get; set; } = 10;
    public double MarginesPrawyMm { get; set; } = 10;
    public double MarginesGornyMm { get; set; } = 10;
    public double MarginesDolnyMm { get; set; } = 10;
    public bool NaglowekAktywny { get; set; } = true;
    /// <summary>Nagłówek strony; pusty — nagłówek z ustawień.</summary>
    public string Naglowek { get; set; } = "";
    public double NaglowekRozmiarMm { get; set; } = 3.5;
    public bool StopkaAktywna { get; set; } = true;
    /// <summary>Stopka strony; pusta — stopka z ustawień.</summary>
    public string Stopka { get; set; } = "";
    public double StopkaRozmiarMm { get; set; } = 2.5;
    public bool Obramowanie { get; set; } = true;
    public double SzerokoscRamkiMm { get; set; } = 0.5;
    public bool SiatkaKwadratow { get; set; }
    public bool SiatkaWyroznienie { get; set; }
    /// <summary>Plik PDF wzorca (formularza), na który nakłada się mapę; pusty — bez wzorca.</summary>
    public string Wzorzec { get; set; } = "";
    /// <summary>Strona wzorca (od zera).</summary>
    public int WzorzecStrona { get; set; }
    /// <summary>Wzorzec pod rysunkiem (mapa bez tła) zamiast na nim.</summary>
    public bool WzorzecPodSpodem { get; set; }
    /// <summary>Okno mapy na wzorcu [mm od lewego górnego rogu]; zerowe — cała strona bez marginesów wzorca.</summary>
    public double OknoXMm { get; set; }
    public double OknoYMm { get; set; }
    public double OknoSzerMm { get; set; }
    public double OknoWysMm { get; set; }
    /// <summary>Rola sekcji operatu, do której dołącza się gotowy wydruk; pusta — zwykły wydruk.</summary>
    public string DolaczDoSekcji { get; set; } = "";

    /// <summary>
    /// A path made only of whitespace counts as no template.
    /// </summary>
    public bool MaWzorzec => !string.IsNullOrWhiteSpace(Wzorzec);
    /// <summary>
    /// Both sides must be positive. A window with only X and Y set, or with any zero side, means
    /// the whole template page is used.
    /// </summary>
    public bool MaOknoMapy => OknoSzerMm > 0 && OknoWysMm > 0;
    /// <summary>
    /// A role made only of spaces still means a plain print, because it is trimmed before the
    /// length check.
    /// </summary>
    public bool DoOperatu => DolaczDoSekcji.Trim().Length > 0;
}

/// <summary>
/// Definicje stron wydruku: plik <c>strony.json</c> w folderze ustawień, a bez niego — formatki A4 i A3 w obu ułożeniach.
/// </summary>
public static class SkladDefinicjiStron
{
    private static string Plik => Path.Combine(Ustawienia.Folder, "strony.json");

    /// <summary>Nazwa formatki wybranej ostatnio (w oknie wydruku albo przez czynność, która wydruk przygotowuje).</summary>
    public static string? OstatnioWybrana { get; set; }

    /// <summary>
    /// Builds a new list on each call, so a caller may edit the returned formats without changing
    /// later defaults.
    /// </summary>
    private static List<DefinicjaStrony> Domyslne() =>
    [
        new() { Nazwa = "A4 pionowo", SzerokoscMm = 210, WysokoscMm = 297 },
        new() { Nazwa = "A4 poziomo", SzerokoscMm = 297, WysokoscMm = 210 },
        new() { Nazwa = "A3 pionowo", SzerokoscMm = 297, WysokoscMm = 420 },
        new() { Nazwa = "A3 poziomo", SzerokoscMm = 420, WysokoscMm = 297 },
    ];

    public static List<DefinicjaStrony> Wczytaj()
    {
        try
        {
            // The file is used only when it parses to at least one definition. A missing file, an
            // empty array or a JSON null all fall back to the defaults. A read or parse error is
            // logged first.
            if (File.Exists(Plik) && JsonSerializer.Deserialize<List<DefinicjaStrony>>(File.ReadAllText(Plik)) is { Count: > 0 } l)
                return l;
        }
        catch (Exception ex) { Diagnostyka.Loguj(ex, "Definicje stron wydruku"); }
        return Domyslne();
    }

    /// <summary>
    /// Rewrites the whole file. I/O errors are not caught here and reach the caller.
    /// </summary>
    public static void Zapisz(IReadOnlyList<DefinicjaStrony> definicje) =>
        File.WriteAllText(Plik, JsonSerializer.Serialize(definicje, new JsonSerializerOptions { WriteIndented = true }));
}
