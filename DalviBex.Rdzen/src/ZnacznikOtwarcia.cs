using System.Diagnostics;

namespace DalviBex.Rdzen;

/// <summary>
/// Znacznik „projekt otwarty”: mały plik obok projektu (<c>.~nazwa.sgp.otwarty</c>) z komputerem, użytkownikiem
/// i procesem, który projekt otworzył. Drugi program (albo drugi komputer przy projekcie na dysku sieciowym)
/// widzi go i ostrzega przed pracą na tym samym pliku. Znacznik procesu, którego już nie ma, nie liczy się.
/// </summary>
public static class ZnacznikOtwarcia
{
    /// <summary>Ścieżka znacznika projektu.</summary>
    public static string Sciezka(string sciezkaProjektu) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(sciezkaProjektu)) ?? "",
            ".~" + Path.GetFileName(sciezkaProjektu) + ".otwarty");

    /// <summary>
    /// Identity of this process as machine|user|pid. The marker file adds a fourth field, the time
    /// of opening.
    /// </summary>
    private static string Ten => $"{Environment.MachineName}|{Environment.UserName}|{Environment.ProcessId}";

    /// <summary>
    /// Only the first three fields are compared, so the time stamp never matters. A line with fewer
    /// than three fields is never ours.
    /// </summary>
    private static bool TegoProcesu(string[] c) => c.Length >= 3 && string.Join('|', c[..3]) == Ten;

    /// <summary>Znacznik projektu założył ten proces.</summary>
    public static bool Nasz(string sciezkaProjektu) => Czytaj(sciezkaProjektu) is { } z && TegoProcesu(z.Split('|'));

    /// <summary>
    /// Kto inny ma projekt otwarty: „użytkownik na komputerze (od kiedy)”; null — nikt albo ten proces.
    /// Znacznik z tego komputera po procesie, który już nie działa, jest porzucony — nie liczy się.
    /// </summary>
    public static string? Kto(string sciezkaProjektu)
    {
        if (Czytaj(sciezkaProjektu) is not { } z) return null;
        var c = z.Split('|');
        // A marker with fewer than four fields is treated as no marker.
        if (c.Length < 4 || TegoProcesu(c)) return null;
        // Whether a process is alive can be checked only on this machine. A marker from another
        // machine, or with a non-numeric pid, always counts.
        if (c[0] == Environment.MachineName && int.TryParse(c[2], out int pid) && !Dziala(pid)) return null;
        return $"{c[1]} na komputerze {c[0]} (od {c[3]})";
    }

    /// <summary>Zakłada znacznik projektu w imieniu tego procesu; false, gdy nie dało się go zapisać
    /// (np. katalog tylko do odczytu) — projekt i tak można otworzyć.</summary>
    public static bool Zaloz(string sciezkaProjektu)
    {
        try
        {
            var plik = Sciezka(sciezkaProjektu);
            // Any existing marker is overwritten, including one left by another user.
            File.WriteAllText(plik, Ten + "|" + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            // A failure to hide the file is ignored, and the marker still counts as written.
            try { File.SetAttributes(plik, File.GetAttributes(plik) | FileAttributes.Hidden); } catch (IOException) { }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Dziennik.Zapisz("Znacznik otwarcia projektu: " + ex.Message);
            return false;
        }
    }

    /// <summary>Zdejmuje znacznik projektu, o ile założył go ten proces (cudzego nie rusza).</summary>
    public static void Zdejmij(string sciezkaProjektu)
    {
        // The file content is read again, so a marker rewritten by another process is left alone.
        if (!Nasz(sciezkaProjektu)) return;
        try { File.Delete(Sciezka(sciezkaProjektu)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Dziennik.Zapisz("Znacznik otwarcia projektu: " + ex.Message); }
    }

    private static string? Czytaj(string sciezkaProjektu)
    {
        try
        {
            var plik = Sciezka(sciezkaProjektu);
            // Trim drops a trailing newline so the last field compares and displays cleanly. A
            // read error means no marker.
            return File.Exists(plik) ? File.ReadAllText(plik).Trim() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private static bool Dziala(int pid)
    {
        // GetProcessById throws ArgumentException when no process has that id.
        try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
    }
}
