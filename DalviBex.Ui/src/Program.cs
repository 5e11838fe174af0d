/*
 * Decides at startup whether to run a one-off publisher tool or open the Avalonia desktop app.
 * Arguments are sorted first: debug flags switch on logging, arguments that TrybyRobocze.Przyjmij
 * accepts are consumed, and the rest are kept in order. If the first kept argument names a
 * publisher tool, the tool writes its result to a file and the console, and the process ends
 * without a window. Otherwise, on Windows a named mutex is held, global exception logging is set
 * up, and the classic desktop lifetime runs.
 */
using System;
using Avalonia;
using Avalonia.Input;
using DalviBex.Rdzen;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DalviBex.Ui;

internal static class Program
{
    [DllImport("kernel32.dll")]
    static extern bool AttachConsole(int dwProcessId);

    /// <summary>
    /// Holds the mutex for as long as the app runs. It stays null on non-Windows systems and when
    /// both attempts in ZnakDzialania fail.
    /// </summary>
    static Mutex? _znakDzialania;

    /// <summary>
    /// Takes the first argument that was neither a debug flag nor a working mode. It is set before
    /// the publisher-tool check, so it is also set for "klucze" or "wystaw".
    /// </summary>
    public static string? PlikStartowy { get; set; }

    /// <summary>Nazwany muteks, po którym widać, że program działa.</summary>
    static Mutex? ZnakDzialania()
    {
        // The Global\ prefix makes the name visible across Windows sessions. If creating it
        // throws, a session-local name is tried instead, and only if that also throws is null
        // returned.
        try { return new Mutex(true, @"Global\DalviBex-dziala-8F3C9A41"); }
        catch
        {
            try { return new Mutex(true, @"DalviBex-dziala-8F3C9A41"); }
            catch { return null; }
        }
    }

    /// <summary>
    /// Each step has its own try, so a failed file write still lets the console output happen.
    /// Passing -1 to AttachConsole attaches to the parent process's console, so a GUI executable
    /// started from a command window can print there.
    /// </summary>
    static void Wypisz(string tekst, string plik)
    {
        try { File.WriteAllText(plik, tekst); } catch { }
        try
        {
            if (OperatingSystem.IsWindows()) AttachConsole(-1);   // przywróć okno cmd
        }
        catch { }
        try
        {
            Console.WriteLine(tekst);
            Console.WriteLine("Zapisano również do pliku: " + Path.GetFullPath(plik));
        }
        catch { }
    }

    /// <summary>
    /// Returns true once the first argument, compared case-insensitively, has been handled as
    /// "klucze" or "wystaw", and false for anything else so Main goes on to start the app.
    /// </summary>
    static bool NarzedziaWydawcy(List<string> a)
    {
        var tryb = a[0].ToLowerInvariant();
        if (tryb == "klucze")
        {
            var (pri, pub) = Rejestracja.GenerujKlucze();
            Wypisz("KLUCZ PRYWATNY (zachowaj u siebie, nie umieszczaj w programie):\n" + pri
                 + "\n\nKLUCZ PUBLICZNY (wklej do Rejestracja.KluczPubliczny):\n" + pub + "\n",
                   "dalvibex-klucze.txt");
            return true;
        }
        if (tryb == "wystaw")
        {
            // "wystaw" needs the mode, number, company, date and key, which is five items. A sixth
            // item, if present, becomes the output path instead of dalvibex.reg. Errors still
            // return true, so a bad publisher call never opens the window.
            if (a.Count < 5)
            { Wypisz("Użycie: wystaw <numer|auto> \"<firma>\" <RRRR-MM-DD> <kluczPrywatny> [plik.reg]\n", "dalvibex-wystaw.txt"); return true; }
            var numer = a[1].Equals("auto", StringComparison.OrdinalIgnoreCase) ? Rejestracja.NowyNumer() : a[1];
            // Parsing with the invariant culture makes the accepted date format independent of the
            // system locale.
            if (!DateTime.TryParse(a[3], System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var wsp))
            { Wypisz("Zła data wsparcia (oczekiwano RRRR-MM-DD).\n", "dalvibex-wystaw.txt"); return true; }
            Wypisz(Rejestracja.Wystaw(numer, a[2], wsp, a[4]), a.Count > 5 ? a[5] : "dalvibex.reg");
            return true;
        }
        return false;
    }

    [STAThread]
    public static void Main(string[] args)
    {
        var tryby = new List<string>();
        foreach (var arg in args)
        {
            // Debug flags and accepted modes never reach the kept list, so they cannot become
            // PlikStartowy.
            if (arg.Equals("debug", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--debug", StringComparison.OrdinalIgnoreCase) ||
                arg == "-d") Dziennik.WlaczDebug();
            else if (!TrybyRobocze.Przyjmij(arg)) tryby.Add(arg);
        }

        // Tryb prowadzony zostaje włączony także bez ponownego uruchamiania tą samą linią poleceń.
        try
        {
            // A mode is also switched on when a file named after its id with ".txt" exists in
            // Ustawienia.Folder. Any error here is ignored so that startup continues.
            foreach (var id in TrybyRobocze.Znane)
            {
                if (File.Exists(Path.Combine(Ustawienia.Folder, id + ".txt")))
                    TrybyRobocze.Przyjmij(id);
            }
        }
        catch { }

        if (tryby.Count > 0) PlikStartowy = tryby[0];

        if (tryby.Count > 0 && NarzedziaWydawcy(tryby)) return;   // narzędzia wydawcy nie otwierają programu

        // The publisher-tool return comes before this line, so tool runs never create the mutex or
        // the exception handlers.
        if (OperatingSystem.IsWindows()) _znakDzialania = ZnakDzialania();   // znak, że DalviBex.exe działa

        AppDomain.CurrentDomain.UnhandledException += (_, e) => Diagnostyka.Loguj(e.ExceptionObject as Exception, "AppDomain.UnhandledException");
        // The exception is marked observed after logging, so logging is its only effect.
        TaskScheduler.UnobservedTaskException += (_, e) => { Diagnostyka.Loguj(e.Exception, "UnobservedTaskException"); e.SetObserved(); };
        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            Diagnostyka.Loguj(ex, "StartWithClassicDesktopLifetime");
            // Rethrowing after logging keeps a startup failure fatal.
            throw;
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
