using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace DalviBex.Rdzen;

/// <summary>
/// Wtyczka z programu wtyczek, uruchamianego jako osobny proces: <c>--manifesty</c> wypisuje opisy
/// wszystkich jego wtyczek, <c>--id &lt;id&gt;</c> wykonuje jedną — zapytanie JSON na standardowym
/// wejściu, wynik JSON na standardowym wyjściu (<see cref="KontraktWtyczki.Json"/>).
/// Nieudany proces wraca jako błąd kontraktu (<see cref="WynikWtyczki.Blad"/>).
/// </summary>
public sealed class WtyczkaZewnetrzna : IWtyczkaImportu
{
    /// <summary>Nazwa programu wtyczek dostarczanego razem z DalviBex.</summary>
    public const string NazwaProgramu = "DalviBex.Wtyczki";

    public WtyczkaZewnetrzna(string program, ManifestWtyczki manifest)
    {
        Program = program;
        Manifest = manifest;
    }

    /// <summary>Ścieżka programu wtyczek (plik wykonywalny albo biblioteka .dll uruchamiana przez dotnet).</summary>
    public string Program { get; }

    public ManifestWtyczki Manifest { get; }

    public WynikWtyczki Uruchom(WejscieWtyczki wejscie)
    {
        int kod;
        string wyjscie, bledy;
        try
        {
            (kod, wyjscie, bledy) = Wykonaj(Program, ["--id", Manifest.Id], JsonSerializer.Serialize(wejscie, KontraktWtyczki.Json));
        }
        catch (Exception ex)
        {
            return new WynikWtyczki { Blad = $"Nie udało się uruchomić programu wtyczek {Path.GetFileName(Program)}: {ex.Message}" };
        }
        // Kod 0 to sukces, 4 — błąd opisany w odpowiedzi; pozostałe oznaczają, że odpowiedzi nie ma.
        if (kod is 0 or 4 && wyjscie.Length > 0)
        {
            try
            {
                // A response of literal JSON null deserializes to null and is turned into an error
                // result.
                return JsonSerializer.Deserialize<WynikWtyczki>(wyjscie, KontraktWtyczki.Json)
                       ?? new WynikWtyczki { Blad = "Program wtyczek zwrócił pusty wynik." };
            }
            catch (JsonException ex)
            {
                return new WynikWtyczki { Blad = "Nieczytelny wynik programu wtyczek: " + ex.Message };
            }
        }
        // The outer Trim drops the trailing space when standard error is empty, leaving just "…
        // kodem 3.".
        return new WynikWtyczki { Blad = $"Program wtyczek zakończył pracę kodem {kod}. {bledy.Trim()}".Trim() };
    }

    /// <summary>Wtyczki programu wtyczek według jego manifestów; pusta lista, gdy programu nie da się zapytać.</summary>
    public static List<WtyczkaZewnetrzna> ZProgramu(string program)
    {
        try
        {
            var (kod, wyjscie, bledy) = Wykonaj(program, ["--manifesty"], null);
            // A non-zero exit code is thrown so that it is logged like a failed start or
            // unreadable JSON, and the caller gets an empty list.
            if (kod != 0) throw new InvalidOperationException($"kod {kod}. {bledy.Trim()}");
            var manifesty = JsonSerializer.Deserialize<List<ManifestWtyczki>>(wyjscie, KontraktWtyczki.Json) ?? [];
            return manifesty.Select(m => new WtyczkaZewnetrzna(program, m)).ToList();
        }
        catch (Exception ex)
        {
            Dziennik.Zapisz($"Program wtyczek {Path.GetFileName(program)} nie podał manifestów: {ex.Message}");
            return [];
        }
    }

    /// <summary>
    /// Wtyczki programu wtyczek leżącego obok DalviBex (w katalogu programu): plik wykonywalny,
    /// a bez niego biblioteka .dll. Brak programu — brak wtyczek.
    /// </summary>
    public static List<WtyczkaZewnetrzna> ObokProgramu()
    {
        var katalog = AppContext.BaseDirectory;
        // The lookup order is .exe, then the file with no extension, then a .dll run through
        // dotnet. The first file that exists wins.
        var program = new[] { NazwaProgramu + ".exe", NazwaProgramu, NazwaProgramu + ".dll" }
            .Select(n => Path.Combine(katalog, n))
            .FirstOrDefault(File.Exists);
        return program is null ? [] : ZProgramu(program);
    }

    /// <summary>Uruchamia program z argumentami, podaje tekst na wejście i czeka na koniec pracy.</summary>
    private static (int Kod, string Wyjscie, string Bledy) Wykonaj(string program, string[] argumenty, string? wejscie)
    {
        var dll = program.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
        // The plug-in program runs with its own folder as the current directory, whatever folder
        // DalviBex was started from.
        var psi = new ProcessStartInfo(dll ? HostDotnet() : program)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(program))!,
        };
        // For a .dll the host is dotnet, and the library path must come first so that the plug-in
        // arguments are passed to the library rather than read by dotnet.
        if (dll) psi.ArgumentList.Add(program);
        foreach (var a in argumenty) psi.ArgumentList.Add(a);

        using var p = Process.Start(psi)!;
        // Wyjście czytane przed pisaniem wejścia — duży wynik nie zablokuje procesu na pełnym potoku.
        var wyjscie = p.StandardOutput.ReadToEndAsync();
        var bledy = p.StandardError.ReadToEndAsync();
        if (wejscie is not null) p.StandardInput.Write(wejscie);
        // Closing standard input signals the end of the request, also when nothing was written. A
        // plug-in that reads to the end of input would otherwise wait forever, and WaitForExit
        // would never return.
        p.StandardInput.Close();
        p.WaitForExit();
        // The reads started before the write finish once the process has closed its streams, so
        // their results are ready after WaitForExit.
        return (p.ExitCode, wyjscie.Result, bledy.Result);
    }

    /// <summary>Host dotnet: ten, który wykonuje bieżący proces, a w programie z własnym plikiem startowym — „dotnet” ze ścieżki.</summary>
    private static string HostDotnet()
        => Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? Environment.ProcessPath! : "dotnet";
}
