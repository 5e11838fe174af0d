using System.Text;
using System.Text.Json;
using DalviBex.Rdzen;

namespace DalviBex.Wtyczki;

/// <summary>
/// Obsługa wtyczek importu formatów.
///
/// Wtyczka to osobny program (osobny proces) uruchamiany przez rdzeń programu.
/// Kontrakt jest prosty: rdzeń podaje na standardowe wejście zapytanie w JSON, a wtyczka
/// odpowiada zwracając na standardowe wyjście wynik w JSON.
/// </summary>
public static class Program
{
    /// <summary>Wtyczki zainstalowane w tym programie.</summary>
    private static readonly IWtyczkaImportu[] Dostepne = { new WtyczkaShp() };

    /// <summary>Punkt wejścia. Zwraca kod operacji: 0 po sukcesie, inny kod przy błędzie.</summary>
    public static int Main(string[] args)
    {
        // W konsoli Windowsa polska diakrytyka wychodzi w złej stronie kodowej bez UTF8.
        Console.OutputEncoding = new UTF8Encoding(false);

        // Exit codes: 0 success, 1 unexpected exception, 2 bad command or missing id, 3 unknown
        // plugin, 4 plugin answered with an error.
        try
        {
            // Calling with no arguments prints the help and counts as success.
            if (args.Length == 0 || args[0] is "--pomoc" or "-h" or "--help")
            {
                Pomoc();
                return 0;
            }

            if (args[0] == "--manifesty")
            {
                var manifesty = Dostepne.Select(w => w.Manifest).ToList();
                // Only JSON goes to stdout; help and diagnostics go to stderr, so the core can
                // parse stdout as is.
                Console.Out.Write(JsonSerializer.Serialize(manifesty, KontraktWtyczki.Json));
                return 0;
            }

            if (args[0] == "--id")
            {
                if (args.Length < 2)
                {
                    Console.Error.WriteLine("Brak identyfikatora wtyczki po --id.");
                    return 2;
                }

                // The plugin id is matched case-insensitively.
                var wtyczka = Dostepne.FirstOrDefault(
                    w => string.Equals(w.Manifest.Id, args[1], StringComparison.OrdinalIgnoreCase));
                if (wtyczka is null)
                {
                    Console.Error.WriteLine($"Nie znam wtyczki „{args[1]}”.");
                    return 3;
                }

                // The whole of stdin is read before parsing, so the caller must close its end or
                // this call waits.
                var wejscie = Console.In.ReadToEnd();
                WejscieWtyczki? zapytanie;
                WynikWtyczki wynik;
                try
                {
                    zapytanie = JsonSerializer.Deserialize<WejscieWtyczki>(wejscie, KontraktWtyczki.Json);
                }
                catch (JsonException ex)
                {
                    return Odpowiedz(new WynikWtyczki { Blad = $"Nieczytelne wejście: {ex.Message}" });
                }

                // Reached for the JSON literal null; empty text throws JsonException above
                // instead.
                if (zapytanie is null)
                {
                    return Odpowiedz(new WynikWtyczki { Blad = "Puste wejście." });
                }

                // The versions must match exactly; there is no compatible range.
                if (zapytanie.WersjaKontraktu != KontraktWtyczki.Wersja)
                {
                    // Rdzeń może pracować na innej wersji kontraktu niż ta wtyczka.
                    return Odpowiedz(new WynikWtyczki
                    {
                        Blad = $"Program wywołujący pracuje na kontrakcie w wersji {zapytanie.WersjaKontraktu}, " +
                               $"ta wtyczka obsługuje {KontraktWtyczki.Wersja}."
                    });
                }

                try
                {
                    wynik = wtyczka.Uruchom(zapytanie);
                }
                catch (Exception ex)
                {
                    // Wyjątek wtyczki wraca do rdzenia jako błąd w odpowiedzi.
                    wynik = new WynikWtyczki { Blad = $"Błąd wtyczki: {ex.Message}" };
                }

                return Odpowiedz(wynik);
            }

            Console.Error.WriteLine($"Nieznane polecenie „{args[0]}”.");
            Pomoc();
            return 2;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Błąd krytyczny: {ex}");
            return 1;
        }
    }

    /// <summary>Wypisuje odpowiedź JSON i za pomocą kodu operacji informuje rdzeń o tym,
    /// czy wystąpił błąd.</summary>
    private static int Odpowiedz(WynikWtyczki wynik)
    {
        Console.Out.Write(JsonSerializer.Serialize(wynik, KontraktWtyczki.Json));
        // Exit code 4 whenever Blad is set, even if layers were also filled.
        return string.IsNullOrEmpty(wynik.Blad) ? 0 : 4;
    }

    private static void Pomoc()
    {
        Console.Error.WriteLine("DalviBex — konwertery formatów (wtyczki importu).");
        Console.Error.WriteLine("  --manifesty     wypisuje opisy wszystkich wtyczek w tym programie");
        Console.Error.WriteLine("  --id <id>       wykonuje wtyczkę; wejście i wyjście w JSON");
        Console.Error.WriteLine();
        Console.Error.WriteLine("Dostępne wtyczki:");
        foreach (var w in Dostepne)
        {
            // The id is padded to 16 columns so the names line up.
            Console.Error.WriteLine($"  {w.Manifest.Id,-16} {w.Manifest.Nazwa}");
        }
    }
}
