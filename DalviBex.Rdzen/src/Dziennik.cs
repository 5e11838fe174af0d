using System.Globalization;
using System.Text;

namespace DalviBex.Rdzen;

/// <summary>
/// Dziennik programu: plik tekstowy w katalogu ustawień, jeden wpis w wierszu z czasem.
/// Wpisy diagnostyczne (<see cref="Diag"/>) trafiają do pliku tylko po <see cref="WlaczDebug"/>.
/// Bezpieczny dla wielu wątków (NMT pisze z równoległych zadań).
/// </summary>
public static class Dziennik
{
    private static readonly object Zamek = new();

    /// <summary>Pełna ścieżka pliku dziennika.</summary>
    public static string SciezkaPliku { get; } = Path.Combine(KatalogiAplikacji.Ustawienia, "dziennik.txt");

    /// <summary>Czy włączono tryb diagnostyczny (argument <c>debug</c>, <c>--debug</c>, <c>-d</c>).</summary>
    public static bool Debug { get; private set; }

    /// <summary>Włącza tryb diagnostyczny: od teraz zapisywane są też wpisy <see cref="Diag"/>.</summary>
    public static void WlaczDebug()
    {
        Debug = true;
        Zapisz("Tryb diagnostyczny włączony.");
    }

    /// <summary>Dopisuje wpis do dziennika. Błąd zapisu nie przerywa programu.</summary>
    public static void Zapisz(string tekst)
    {
        // The time is taken outside the lock, so across threads the file order may differ slightly
        // from the timestamp order.
        var wiersz = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  " + tekst + Environment.NewLine;
        // The lock serialises writers within this process so lines from parallel tasks do not
        // interleave. It also guards reading and clearing.
        lock (Zamek)
        {
            try
            {
                // The directory is created on every write, so logging continues if the folder is
                // removed while running.
                Directory.CreateDirectory(Path.GetDirectoryName(SciezkaPliku)!);
                File.AppendAllText(SciezkaPliku, wiersz, Encoding.UTF8);
            }
            catch (Exception)
            {
                // Dziennik nie może zatrzymać programu (np. dysk tylko do odczytu).
            }
        }
    }

    /// <summary>Wpis diagnostyczny: zapisywany tylko w trybie <see cref="Debug"/>.</summary>
    public static void Diag(string tekst)
    {
        if (Debug) Zapisz("[diag] " + tekst);
    }

    /// <summary>Ostatnie <paramref name="ileWierszy"/> wierszy dziennika (pusty tekst, gdy pliku nie ma).</summary>
    public static string Ostatnie(int ileWierszy)
    {
        lock (Zamek)
        {
            try
            {
                if (!File.Exists(SciezkaPliku)) return "";
                // Read under the same lock as writes, so no half-written line is returned.
                var wiersze = File.ReadAllLines(SciezkaPliku, Encoding.UTF8);
                // Asking for more lines than exist returns them all; zero or a negative count
                // returns an empty text.
                return string.Join("\n", wiersze.Skip(Math.Max(0, wiersze.Length - ileWierszy)));
            }
            catch (Exception ex)
            {
                // Read errors are returned as the text instead of thrown, so callers can show them
                // directly.
                return "Nie można odczytać dziennika: " + ex.Message;
            }
        }
    }

    /// <summary>Opróżnia plik dziennika.</summary>
    public static void Wyczysc()
    {
        lock (Zamek)
        {
            try
            {
                // Truncates the file instead of deleting it; a missing file stays missing.
                if (File.Exists(SciezkaPliku)) File.WriteAllText(SciezkaPliku, "");
            }
            catch (Exception)
            {
            }
        }
    }
}
