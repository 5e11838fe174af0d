using System.Diagnostics;
using System.Globalization;

namespace DalviBex.Ui;

/// <summary>
/// Drukarki systemu: lista kolejek i wysłanie pliku PDF na drukarkę w rozmiarze rzeczywistym — przez CUPS
/// (<c>lpstat</c>, <c>lp</c>) na Linuksie i macOS, przez PowerShell i skojarzoną przeglądarkę PDF na Windows.
/// </summary>
public static class Drukarki
{
    /// <summary>Wynik wysłania: powodzenie i opis (przyczyna błędu albo uwaga do udanego wydruku).</summary>
    public sealed record Wynik(bool Ok, string? Powod);

    /// <summary>Nazwy drukarek systemu; pusta lista, gdy systemu druku nie ma.</summary>
    public static IReadOnlyList<string> Lista()
    {
        // On Windows, printer names come from Get-Printer; elsewhere from "lpstat -e". Both print
        // one queue per line.
        var (kod, wyjscie) = OperatingSystem.IsWindows()
            ? Uruchom("powershell", "-NoProfile -Command \"Get-Printer | Select-Object -ExpandProperty Name\"")
            : Uruchom("lpstat", "-e");
        // Any failure, including a missing program (code -1), gives an empty list.
        if (kod != 0) return [];
        return wyjscie.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct().ToList();
    }

    /// <summary>Drukuje plik PDF na drukarce <paramref name="drukarka"/>: <paramref name="kopii"/> kopii, arkusz
    /// <paramref name="szerMm"/> × <paramref name="wysMm"/> mm, bez skalowania.</summary>
    public static Wynik Drukuj(string drukarka, byte[] pdf, int kopii, double szerMm, double wysMm)
    {
        // A unique name per print, so parallel prints do not overwrite each other's file.
        var plik = Path.Combine(Path.GetTempPath(), $"dalvibex-wydruk-{Guid.NewGuid():N}.pdf");
        try
        {
            File.WriteAllBytes(plik, pdf);
            if (OperatingSystem.IsWindows())
            {
                // printto prints one copy per run, so there is one run per copy, each waited up to
                // 60 s. There is always at least one copy.
                for (int i = 0; i < Math.Max(1, kopii); i++)
                    Process.Start(new ProcessStartInfo(plik) { Verb = "printto", Arguments = "\"" + drukarka + "\"", UseShellExecute = true, CreateNoWindow = true })?.WaitForExit(60000);
                return new Wynik(true, "Drukuje przeglądarka PDF systemu — sprawdź w niej skalę 100%.");
            }
            var ic = CultureInfo.InvariantCulture;
            // A custom sheet size in mm with an invariant decimal point: 420 × 297.5 gives
            // "Custom.420x297.5mm". print-scaling=none keeps real size.
            var (kod, wyjscie) = Uruchom("lp", $"-d \"{drukarka}\" -n {Math.Max(1, kopii)} -o media=Custom.{szerMm.ToString("0.#", ic)}x{wysMm.ToString("0.#", ic)}mm -o print-scaling=none \"{plik}\"");
            // A failure reports the tool's own output when there is any, else the exit code.
            return kod == 0 ? new Wynik(true, null) : new Wynik(false, wyjscie.Trim().Length > 0 ? wyjscie.Trim() : $"lp zakończył się kodem {kod}.");
        }
        catch (Exception ex) { return new Wynik(false, ex.Message); }
        finally
        {
            if (!OperatingSystem.IsWindows()) try { File.Delete(plik); } catch (IOException) { }
        }
    }

    /// <summary>To samo z argumentami w kolejności (pdf, drukarka).</summary>
    public static Wynik Drukuj(byte[] pdf, string drukarka, int kopii, double szerMm, double wysMm)
        => Drukuj(drukarka, pdf, kopii, szerMm, wysMm);

    private static (int Kod, string Wyjscie) Uruchom(string program, string argumenty)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(program, argumenty)
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true });
            if (p == null) return (-1, "");
            // Standard output is read to the end before standard error, and both are joined into
            // one text.
            var wyjscie = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            // The wait is capped at 15 s. A process still running then reports -1.
            p.WaitForExit(15000);
            return (p.HasExited ? p.ExitCode : -1, wyjscie);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { return (-1, ex.Message); }
    }
}
