using System.Globalization;
using Avalonia;
using Avalonia.Styling;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>Zapis wyjątków programu do dziennika.</summary>
public static class Diagnostyka
{
    /// <summary>
    /// A null exception still logs where it was reported.
    /// </summary>
    public static void Loguj(Exception? wyjatek, string gdzie) =>
        Dziennik.Zapisz(wyjatek is null ? $"[{gdzie}] (brak wyjątku)" : $"[{gdzie}] {wyjatek}");
}

/// <summary>Tryby robocze włączane argumentem programu albo plikiem &lt;Ustawienia.Folder&gt;/&lt;id&gt;.txt.</summary>
public static class TrybyRobocze
{
    private static readonly HashSet<string> Wlaczone = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Identyfikatory znanych trybów.</summary>
    public static IEnumerable<string> Znane { get; } = ["dev"];

    /// <summary>Włącza tryb, jeśli argument jest jego nazwą; false — argument to plik albo polecenie.</summary>
    public static bool Przyjmij(string argument)
    {
        // Leading dashes are ignored and matching is case-insensitive, so "dev", "-dev" and
        // "--DEV" all enable the same mode.
        var id = argument.TrimStart('-');
        if (!Znane.Contains(id, StringComparer.OrdinalIgnoreCase)) return false;
        Wlaczone.Add(id);
        return true;
    }

    public static bool Wlaczony(string id) => Wlaczone.Contains(id);
}

/// <summary>Sygnał dźwiękowy błędu (na Windows brzęczyk systemu; gdzie indziej znak BEL na konsolę).</summary>
public static class Dzwiek
{
    public static void Blad()
    {
        try
        {
            if (OperatingSystem.IsWindows()) Console.Beep();
            else Console.Write('\a');
        }
        catch { }
    }
}

/// <summary>Rodzaj gramatyczny liczebnika.</summary>
public enum Rodzaj { MeskoRzeczowy, Nijaki, Mnoczny }

/// <summary>Odmiana rzeczownika przy liczbie.</summary>
public static class Polszczyzna
{
    private static readonly string[] Slownie = ["zero", "", "dwa", "trzy", "cztery", "pięć", "sześć", "siedem", "osiem", "dziewięć"];

    /// <summary>„1 punkt”, „3 punkty”, „5 punktów”; gdy <paramref name="zLiczba"/> jest fałszem, liczby
    /// do dziewięciu słownie („jeden punkt”, „jedno”, „dwa punkty”), z formą „jeden” wg rodzaju.</summary>
    public static string DoMowy(int liczba, string jeden, string kilka, string wiele, Rodzaj rodzaj = Rodzaj.MeskoRzeczowy, bool zLiczba = true)
    {
        // Polish plural rule: 1 takes "jeden"; 2–4 (also 22–24, 102) take "kilka" unless the last
        // two digits are 12–14; everything else, including 0, 5, 11 and 12, takes "wiele".
        // Negatives use the absolute value.
        int n = Math.Abs(liczba), j = n % 10, d = n % 100;
        string slowo = n == 1 ? jeden : j is >= 2 and <= 4 && d is < 12 or > 14 ? kilka : wiele;
        // Negative numbers and numbers above 9 always use digits, which keeps the Slownie index in
        // range.
        if (zLiczba || liczba is < 0 or > 9) return $"{liczba} {slowo}";
        // Index 1 of Slownie is never read. One takes its form from rodzaj instead.
        var l = liczba != 1 ? Slownie[liczba] : rodzaj switch { Rodzaj.Nijaki => "jedno", Rodzaj.Mnoczny => "jedne", _ => "jeden" };
        return $"{l} {slowo}";
    }
}

/// <summary>Stałe ustawienia wydruków i kontroli, wspólne dla wszystkich profili.</summary>
public static class KonfiguracjaSystemowa
{
    /// <summary>Margines nad logo na wydrukach wykazów [mm].</summary>
    public const double LogoGoraMm = 8;
    /// <summary>Margines pod logo [mm].</summary>
    public const double LogoDolMm = 0;
    /// <summary>Najmniejsze dopuszczalne skalowanie opisu (atrybut skrót/skala etykiety) w kontroli.</summary>
    public const double SkalowanieOpisuMin = 0.5;
    /// <summary>Największe dopuszczalne skalowanie opisu.</summary>
    public const double SkalowanieOpisuMax = 2.0;
}

/// <summary>Funkcje tego wydania programu.</summary>
public static class FunkcjeWersji
{
    /// <summary>Czy wydanie ma moduł operatu (składanie dokumentów operatu, sprawozdanie).</summary>
    public static bool OperatDostepny => true;
}

/// <summary>Domyślne kolory wyróżnień na mapie (ARGB).</summary>
public static class Kolory
{
    public const uint Aktywny = 0xFFFF0000;
    public const uint Nowy = 0xFF00A000;
    public const uint Zmieniony = 0xFF0070FF;
    public const uint ZmienionyGeometria = 0xA0FF0000;
}

/// <summary>Motyw programu (jasny/ciemny wg systemu).</summary>
public static class Motyw
{
    public static bool Ciemny => Application.Current?.ActualThemeVariant == ThemeVariant.Dark;
}

/// <summary>Formatowanie liczb w komunikatach.</summary>
public static class Formatowanie
{
    /// <summary>Współrzędna z dokładnością do centymetra.</summary>
    public static string Wsp(double w) => w.ToString("0.00", CultureInfo.InvariantCulture);
}

/// <summary>Wspólne ustawienia tekstu.</summary>
public static class TextUtil
{
    /// <summary>
    /// Cached culture for Polish formatting and comparisons.
    /// </summary>
    public static CultureInfo PL { get; } = CultureInfo.GetCultureInfo("pl-PL");
}
