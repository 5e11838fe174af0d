namespace DalviBex.Ui;

/// <summary>
/// Adresy usług zewnętrznych z plików <c>Konfiguracja/Uslugi/&lt;plik&gt;</c> obok programu (pierwszy wiersz
/// zaczynający się od „http”) — tak jak <c>uwagi.txt</c> okna <see cref="OknoUwaga"/>. Bez pliku — adres domyślny.
/// Pozwala skierować program na inny serwer, np. lokalną zaślepkę <c>http://127.0.0.1:&lt;port&gt;/…</c>.
/// </summary>
public static class AdresUslugi
{
    /// <summary>
    /// The first trimmed line starting with "http", in any case, wins. With no file, no such line
    /// or any error, the default is returned; errors are logged.
    /// </summary>
    public static string Z(string plik, string domyslny)
    {
        try
        {
            // The path is relative to the program directory, not the working directory.
            var sciezka = Path.Combine(AppContext.BaseDirectory, "Konfiguracja", "Uslugi", plik);
            if (File.Exists(sciezka))
                foreach (var linia in File.ReadLines(sciezka))
                    if (linia.Trim() is var t && t.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        return t;
        }
        catch (Exception ex) { Diagnostyka.Loguj(ex, "Adres usługi z " + plik); }
        return domyslny;
    }
}
