using System.Text.Json;

namespace DalviBex.Rdzen;

/// <summary>Osoba wykonawcy (geodeta) z opcji operatu.</summary>
public sealed class OsobaWykonawcy
{
    public string ImieNazwisko { get; set; } = "";
    /// <summary>Numer uprawnień zawodowych.</summary>
    public string Uprawnienia { get; set; } = "";
    /// <summary>Kierownik prac geodezyjnych projektu.</summary>
    public bool Kierownik { get; set; }
}

/// <summary>
/// Opcje operatu technicznego — dane wykonawcy prac: firma, osoby i kierownik prac. Trzymane w profilu
/// wykonawcy (<c>operat.json</c>) i zapisywane w projekcie razem z numerem profilu, z którym go zrobiono.
/// </summary>
public sealed class OpcjeOperatu
{
    /// <summary>
    /// A copy of the project JSON options with indentation on; the shared instance is left
    /// unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(KompozycjeProjektu.Json) { WriteIndented = true };

    /// <summary>Numer profilu (rejestracji) wykonawcy, do którego należą te dane.</summary>
    public string ProfilNumer { get; set; } = "";
    /// <summary>Nazwa firmy z profilu wykonawcy.</summary>
    public string ProfilNazwa { get; set; } = "";
    /// <summary>Wykonawca prac — nazwa firmy do pieczątki i operatu.</summary>
    public string Firma { get; set; } = "";
    public string Adres { get; set; } = "";
    public List<OsobaWykonawcy> Osoby { get; set; } = new();

    /// <summary>Kierownik prac: osoba tak oznaczona, a bez niej pierwsza z listy.</summary>
    public OsobaWykonawcy? KierownikPrac => Osoby.FirstOrDefault(o => o.Kierownik) ?? Osoby.FirstOrDefault();

    /// <summary>Opcje z pliku JSON; brak pliku albo plik uszkodzony — opcje puste.</summary>
    public static OpcjeOperatu Wczytaj(string sciezka)
    {
        try
        {
            // No file, or a file holding JSON null, gives empty options. Only JSON and IO errors
            // are logged and swallowed; other exception types propagate.
            if (File.Exists(sciezka))
                return JsonSerializer.Deserialize<OpcjeOperatu>(File.ReadAllText(sciezka), Json) ?? new();
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        { Dziennik.Zapisz("Opcje operatu (" + sciezka + "): " + ex.Message); }
        return new OpcjeOperatu();
    }

    public void Zapisz(string sciezka)
    {
        // A bare file name has no directory part, so nothing is created. An existing directory is
        // left as is.
        if (Path.GetDirectoryName(sciezka) is { Length: > 0 } katalog) Directory.CreateDirectory(katalog);
        File.WriteAllText(sciezka, DoJson());
    }

    internal string DoJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// Null when the element is JSON null.
    /// </summary>
    internal static OpcjeOperatu? ZJson(JsonElement e) => JsonSerializer.Deserialize<OpcjeOperatu>(e, Json);
}
