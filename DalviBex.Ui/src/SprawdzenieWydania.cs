using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// Czy jest nowa gotowka - sprawdzane raz dziennie, wynik trzymany w pliku pamieci.
/// W trybie DEV pytamy o numer DEV-owej gotowki.
public static class SprawdzenieWydania
{
    /// Gdzie wisi potwierdzony numer gotowki.
    /// Adres strony: Konfiguracja/Uslugi/wydania.txt, a bez niego adres wbudowany.
    private static string Adres =>
        AdresUslugi.Z("wydania.txt", "https://wydania.example/pobierz.php")
        + (TrybyRobocze.Wlaczony("dev") ? "?p=wersja-dev" : "?p=wersja");

    /// Dzien, w ktorym sie pytalismy i co wtedy bylo... przepisane przez ZPamieci/DoPamieci.
    private static string PlikPamieci => Path.Combine(Ustawienia.Folder, "wydanie.txt");

    /// <summary>
    /// Each request gives up after 4 seconds, so a slow server cannot hold up the check for long.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(4);

    public readonly record struct Wynik(Stan Stan, string? NumerZeStrony);

    public enum Stan
    {
        Nieznany = 0,
        Najnowsze = 1,
        JestNowsze = 2,
    }

    /// Sprawdza ciche zapytanie, chyba ze uzytkownik wylaczyl je w ustawieniach.
    public static async Task<Wynik> Sprawdz(string naszNumer)
    {
        // With checking switched off, neither the memory file nor the network is touched.
        return Ustawienia.SprawdzajWydania
            ? await Sprawdz(naszNumer, teraz: false)
            : new Wynik(Stan.Nieznany, null);
    }

    /// Sprawdza od razu i zasila pamiec nowym wynikiem.
    public static Task<Wynik> SprawdzTeraz(string naszNumer) => Sprawdz(naszNumer, teraz: true);

    private static async Task<Wynik> Sprawdz(string naszNumer, bool teraz)
    {
        // An immediate check skips the memory, but it still stores its fresh result below.
        string? zeStrony = teraz ? null : ZPamieci();
        if (zeStrony == null)
        {
            zeStrony = await ZeStrony();
            // Only a number that passed validation is remembered. A failed request leaves the
            // memory as it was, so the next call asks the site again.
            if (zeStrony != null) DoPamieci(zeStrony);
        }
        if (zeStrony == null) return new Wynik(Stan.Nieznany, null);

        int roznica = Porownaj(naszNumer, zeStrony);
        // Equal numbers and a local number newer than the site's both count as up to date.
        return new Wynik(roznica < 0 ? Stan.JestNowsze : Stan.Najnowsze, zeStrony);
    }

    /// Co o strzelaniu w strone strony pamieta z dzisiaj... (null = nic nie ma)
    private static string? ZPamieci()
    {
        try
        {
            if (!File.Exists(PlikPamieci)) return null;
            string[] czesci = File.ReadAllText(PlikPamieci).Trim().Split('|');
            // The memory line is "yyyy-MM-dd|number" in local time. An entry from another day is
            // ignored, so a successful answer is reused only until midnight.
            return czesci.Length == 2 && czesci[0] == DateTime.Now.ToString("yyyy-MM-dd") && czesci[1].Length > 0
                ? czesci[1]
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static void DoPamieci(string numer)
    {
        try
        {
            Directory.CreateDirectory(Ustawienia.Folder);
            // A write failure is ignored; the only effect is that the next call asks the site
            // again.
            File.WriteAllText(PlikPamieci, DateTime.Now.ToString("yyyy-MM-dd") + "|" + numer);
        }
        catch
        {
        }
    }

    private static async Task<string?> ZeStrony()
    {
        try
        {
            using var klient = new HttpClient { Timeout = Limit };
            klient.DefaultRequestHeaders.UserAgent.ParseAdd("DalviBex/" + OknoOProgramie.NumerWydania());
            string numer = (await klient.GetStringAsync(Adres)).Trim();
            return PoprawnyNumer(numer) ? numer : null;
        }
        catch
        {
            return null; // siec nie gra albo nie odpowiada - wtedy milczymy
        }
    }

    /// Poskladany z liczb... (2-4 czlony) i nie bardziej skomplikowany - taki ma byc numer gotowki.
    private static bool PoprawnyNumer(string s)
    {
        // Accepts 1 to 20 characters forming 2 to 4 dot-separated parts of plain digits.
        // NumberStyles.None rejects signs and spaces, and int overflow fails too. "1.2.3" passes;
        // "1" and "1.-2" do not.
        if (s.Length > 20 || s.Length == 0) return false;
        string[] czlony = s.Split('.');
        if (czlony.Length < 2 || czlony.Length > 4) return false;

        foreach (string czlon in czlony)
        {
            if (czlon.Length == 0 || !int.TryParse(czlon, System.Globalization.NumberStyles.None,
                                                   System.Globalization.CultureInfo.InvariantCulture, out _))
                return false;
        }

        return true;
    }

    /// Czyta numery wydan: <0 (u nas starszy), 0 (te same), >0 (u nas nowszy).
    public static int Porownaj(string nasze, string zeStrony)
    {
        int[] czlonyNasze = Czlony(nasze);
        int[] czlonyStrony = Czlony(zeStrony);
        // Missing parts count as zero, so "1.2" equals "1.2.0". A part that does not parse also
        // counts as zero.
        for (int i = 0; i < Math.Max(czlonyNasze.Length, czlonyStrony.Length); i++)
        {
            int nasz = i < czlonyNasze.Length ? czlonyNasze[i] : 0;
            int zeStronyCzlon = i < czlonyStrony.Length ? czlonyStrony[i] : 0;
            if (nasz != zeStronyCzlon) return nasz > zeStronyCzlon ? 1 : -1;
        }

        return 0;
    }

    private static int[] Czlony(string s) =>
        s.Split('.').Select(c => int.TryParse(c, System.Globalization.NumberStyles.None,
                                              System.Globalization.CultureInfo.InvariantCulture, out int l) ? l : 0).ToArray();
}
