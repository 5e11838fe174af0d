// ZAŚLEPKA strony wydań programu (pobierz.php?p=wersja|wersja-dev), o którą pyta SprawdzenieWydania raz dziennie.
// Odpowiada samym numerem wydania (tekst) z pliku dane/wersja.txt — wiersze „klucz=numer”, np. „wersja=1.2.0”.
// Nieznany klucz p → 404.
using System.Net;

namespace DalviBex.Zaslepki;

/// <summary>Zaślepka sprawdzania wydań: <c>/wydania/pobierz.php?p=&lt;klucz&gt;</c>.</summary>
public static class Wydania
{
    public static void Obsluz(HttpListenerContext ctx, Dictionary<string, string> p)
    {
        var klucz = p.GetValueOrDefault("p", "");
        var numer = File.ReadLines(Path.Combine(Program.Dane, "wersja.txt"))
            .Select(l => l.Split('=', 2)).Where(c => c.Length == 2 && !c[0].TrimStart().StartsWith('#') && c[0].Trim() == klucz)
            .Select(c => c[1].Trim()).FirstOrDefault();
        if (numer == null) Program.Tekst(ctx, 404, "text/plain", "nieznany klucz p=" + klucz + "\n");
        else Program.Tekst(ctx, 200, "text/plain", numer);
    }
}
