using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalviBex.Rdzen;

/// <summary>
/// Kontrakt wtyczek importu punktów.
///
/// Wtyczka czyta plik wejściowy i oddaje współrzędne, dzięki czemu nowy format może wejść
/// bez nowego wydania programu.
///
/// Wersję kontraktu sprawdza program przy kontroli wyniku. <see cref="JsonNamingPolicy.CamelCase"/>
/// obowiązuje przy zapisie i odczycie, więc odczyt nie zgubi pola przez wielkość liter.
/// </summary>
public static class KontraktWtyczki
{
    /// <summary>Wersja kontraktu czasu działania, jaką program rozumie.</summary>
    public const int Wersja = 1;

    /// <summary>Serializator z zadeklarowaną polityką nazw — program i manifest wtyczki używają tego samego.</summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };
}

/// <summary>
/// Manifest wtyczki.
///
/// Wszystko poza identyfikatorem, nazwą, wersją i wskazaniem rozszerzeń ma domyślną wartość,
/// żeby prosty skrypt zadeklarował się kilkoma liniami.
/// </summary>
public sealed class ManifestWtyczki
{
    /// <summary>
    /// A manifest that omits this field is read with the program's current contract version,
    /// because missing JSON properties keep the initializer value.
    /// </summary>
    public int WersjaKontraktu { get; set; } = KontraktWtyczki.Wersja;

    /// <summary>Stabilny identyfikator, np. "dalvibex.seg". Po nim wtyczka jest rozpoznawana; zmiana = nowa wtyczka.</summary>
    public string Id { get; set; } = "";

    /// <summary>Nazwa wyświetlana w oknie importu.</summary>
    public string Nazwa { get; set; } = "";

    /// <summary>Wersja wtyczki, informacyjna.</summary>
    public string Wersja { get; set; } = "1.0";

    /// <summary>Rozszerzenia plików, które wtyczka proponuje obsłużyć, np. [".seg", ".geodez"].</summary>
    public List<string> Rozszerzenia { get; set; } = [];

    /// <summary>Parametry pytane użytkownika przed wywołaniem.</summary>
    public List<ParametrWtyczki> Parametry { get; set; } = [];

    /// <summary>Czy wtyczka sama deklaruje EPSG wyniku (<see cref="WynikWtyczki.Epsg"/>).</summary>
    public bool DeklarujeEpsg { get; set; } = true;

    /// <summary>Dłuższy opis wtyczki.</summary>
    public string? Opis { get; set; }

    /// <summary>Autor, tylko do wyświetlenia.</summary>
    public string? Autor { get; set; }
}

/// <summary>
/// Parametr pytany przed wywołaniem wtyczki; odpowiedzi trafiają do
/// <see cref="WejscieWtyczki.Parametry"/>.
/// </summary>
public sealed class ParametrWtyczki
{
    /// <summary>Nazwa klucza w <see cref="WejscieWtyczki.Parametry"/>, np. "nawis".</summary>
    public string Nazwa { get; set; } = "";

    /// <summary>Etykieta pytania, np. "Nawis nad drzewem korony [m]".</summary>
    public string Etykieta { get; set; } = "";

    /// <summary>
    /// No enum converter is registered in KontraktWtyczki.Json, so this travels as the member's
    /// number, and an omitted field gives Tekst. Reordering RodzajParametru changes the meaning of
    /// existing manifests.
    /// </summary>
    public RodzajParametru Rodzaj { get; set; }

    /// <summary>Wartość startowa pola. Zawsze tekst, także dla liczb — jak w <see cref="WejscieWtyczki.Parametry"/>.</summary>
    public string? Domyslna { get; set; }

    /// <summary>Dozwolone wartości dla <see cref="RodzajParametru.Wybor"/>.</summary>
    public List<string>? Wartosci { get; set; }

    /// <summary>Krótka podpowiedź pod polem.</summary>
    public string? Podpowiedz { get; set; }

    public bool Wymagany { get; set; }
}

/// <summary>Typ pola pytania ze strony programu.</summary>
public enum RodzajParametru
{
    /// <summary>Tekst bez walidacji.</summary>
    Tekst,

    /// <summary>Liczba dziesiętna.</summary>
    Liczba,

    /// <summary>Wybór jednej wartości z <see cref="ParametrWtyczki.Wartosci"/>.</summary>
    Wybor,

    /// <summary>Przełącznik tak/nie.</summary>
    Przelacznik,
}

/// <summary>
/// Wejście przekazywane do skryptu wtyczki.
///
/// <see cref="Parametry"/> zbiera odpowiedzi na pytania zadane przed wywołaniem
/// (manifest deklaruje je jako <see cref="ParametrWtyczki"/>).
/// </summary>
public sealed class WejscieWtyczki
{
    /// <summary>
    /// Filled in by the program with its own contract version, so the script can see which version
    /// it is being called under.
    /// </summary>
    public int WersjaKontraktu { get; set; } = KontraktWtyczki.Wersja;

    /// <summary>Ścieżka pliku wejściowego.</summary>
    public string Plik { get; set; } = "";

    /// <summary>EPSG układu projektu.</summary>
    public int EpsgProjektu { get; set; }

    /// <summary>Odpowiedzi użytkownika na parametry zadeklarowane w <see cref="ManifestWtyczki.Parametry"/>.</summary>
    public Dictionary<string, string> Parametry { get; set; } = [];
}

/// <summary>Obiekt wyniku: geometria i wybrane atrybuty.</summary>
public sealed class FeaturaWtyczki
{
    /// <summary>"punkt" | "linia" | "poligon".</summary>
    public string Rodzaj { get; set; } = "punkt";

    /// <summary>Lista wierzchołków [x, y, (h)] na pierścień; drugi i kolejne to dziury poligonu.</summary>
    public List<List<double[]>> Pierscienie { get; set; } = new();

    /// <summary>
    /// Numer, Kod and Atrybuty are optional; with WhenWritingNull they are left out of written JSON
    /// rather than written as null.
    /// </summary>
    public string? Numer { get; set; }
    /// <summary>Wysokość obiektu.</summary>
    public double? H { get; set; }
    public string? Kod { get; set; }
    public Dictionary<string, string>? Atrybuty { get; set; }
}

/// <summary>Jedna warstwa robocza produkowana przez wtyczkę.</summary>
public sealed class WarstwaWtyczki
{
    /// <summary>
    /// A layer without a name in the result is called "Import".
    /// </summary>
    public string Nazwa { get; set; } = "Import";
    public List<FeaturaWtyczki> Featury { get; set; } = new();
}

/// <summary>Wynik działania wtyczki.</summary>
public sealed class WynikWtyczki
{
    /// <summary>
    /// A result that omits this field reads as the current version, so the version check cannot
    /// tell it apart from a plugin that wrote the number.
    /// </summary>
    public int WersjaKontraktu { get; set; } = KontraktWtyczki.Wersja;
    public List<WarstwaWtyczki> Warstwy { get; set; } = new();

    /// <summary>EPSG zadeklarowane przez wtyczkę; 0, gdy wtyczka go nie zna.</summary>
    public int Epsg { get; set; }

    /// <summary>Komunikaty informacyjne wtyczki.</summary>
    public List<string>? Komunikaty { get; set; }

    /// <summary>Komunikat błędu przeznaczony dla użytkownika.</summary>
    public string? Blad { get; set; }
}
