using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace DalviBex.Rdzen;

/// <summary>Jeden profil paczki: po czym paczkę się rozpoznaje i za co wszystko odpowiada.</summary>
public sealed class ProfilPaczki
{
    public string Nazwa { get; init; } = "";
    public bool WypisyEgib { get; init; }

    /// <summary>Katalog materiałów wewnątrz paczki; pusty = cała paczka jest materiałem.</summary>
    public string KatalogMaterialow { get; init; } = "";
    /// <summary>
    /// Matched with EndsWith on the normalised name; an empty list means Rola always returns null.
    /// </summary>
    public IReadOnlyList<string> Rozszerzenia { get; init; } = Array.Empty<string>();
    public IReadOnlyList<RegulaNazwy> Dokumenty { get; init; } = Array.Empty<RegulaNazwy>();
    public string DomyslnaRola { get; init; } = "materialZasobu";

    /// <summary>Kod zakresu KCD które import pokrywa. Puste = nie pokrywa niczego.</summary>
    public string KodZakresuKcd { get; init; } = "";

    /// <summary>Rozpoznanie: po czym rozpoznać paczkę (z profiles.json).</summary>
    public IReadOnlyList<string> RozpoznaniePliki { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Single directory names, matched against every level of an entry's path.
    /// </summary>
    public IReadOnlyList<string> RozpoznanieKatalogi { get; init; } = Array.Empty<string>();

    /// <summary>Ile trafień sygnału żeby uznać paczkę za rozpoznaną.</summary>
    public int Trzeba { get; init; } = 1;

    /// <summary>Ile ciągów sygnału występuje jako pełna nazwa pliku albo katalog.</summary>
    internal int Dopasowanie(IReadOnlyCollection<string> nazwyPlikow, IReadOnlyCollection<string> katalogi)
        => RozpoznaniePliki.Count(p => nazwyPlikow.Contains(p)) + RozpoznanieKatalogi.Count(k => katalogi.Contains(k));

    public sealed record RegulaNazwy(string Fragment, bool OdPoczatku, string Rola);

    /// <summary>
    /// Rola załącznika z ustaleń profilu: taka sama nazwa w różnych paczkach znaczy coś innego.
    /// null = profil ustalił że to nie załącznik.
    /// </summary>
    public string? Rola(string sciezkaWArchiwum)
    {
        // Rules, extensions and the materials directory are normalised on load, so both sides
        // compare in the same form.
        string znorm = ProfilePaczek.Normalizuj(sciezkaWArchiwum);
        int ukos = znorm.LastIndexOf('/');
        string nazwa = ukos >= 0 ? znorm[(ukos + 1)..] : znorm;
        string[] katalogi = ukos >= 0 ? znorm[..ukos].Split('/') : Array.Empty<string>();
        // A path ending in "/" has an empty name and is never an attachment.
        if (nazwa.Length == 0 || !Rozszerzenia.Any(r => nazwa.EndsWith(r, StringComparison.Ordinal))) return null;
        // The materials directory may sit at any depth of the path, not only the first.
        if (KatalogMaterialow.Length > 0 && !katalogi.Contains(KatalogMaterialow)) return null;
        // The first matching rule wins, so rule order in profiles.json matters.
        foreach (var (Fragment, OdPoczatku, dRola) in Dokumenty)
        {
            if (OdPoczatku ? nazwa.StartsWith(Fragment, StringComparison.Ordinal) : nazwa.Contains(Fragment, StringComparison.Ordinal))
                return dRola;
        }
        return DomyslnaRola;
    }
}

/// <summary>
/// Profile paczek wczytane z priv/profiles.json (jedno źródło prawdy, tak samo dla JS).
/// Dopóki plik nie zostanie wczytany, lista profili jest pusta.
/// </summary>
public static class ProfilePaczek
{
    /// <summary>
    /// Wczytaj replaces the whole list at once; a reader sees the old list or the new one, never a
    /// mix.
    /// </summary>
    public static IReadOnlyList<ProfilPaczki> Wszystkie => _profile;

    /// <summary>Normalizacja porównań: małe litery + znaki PL (nie zaszyte w każdym profilu, tylko raz).</summary>
    public static string Normalizuj(string s)
    {
        var sb = new StringBuilder(s.Length);
        // Backslashes become slashes so Windows paths split the same way; lowering first lets "Ł"
        // reach the 'ł' case. Example: "Zgłoszenie\Mapa.PDF" becomes "zgloszenie/mapa.pdf".
        string niski = s.Replace('\\', '/').ToLowerInvariant();
        foreach (char znak in niski)
            sb.Append(znak switch {
                'ą' => 'a', 'ć' => 'c', 'ę' => 'e', 'ł' => 'l', 'ń' => 'n',
                'ó' => 'o', 'ś' => 's', 'ź' => 'z', 'ż' => 'z', var z => z });
        return sb.ToString();
    }

    /// <summary>Wczytuje profile z priv/profiles.json; brak pliku albo błąd = zostają dotychczasowe.</summary>
    public static void Wczytaj(string sciezka)
    {
        try
        {
            if (!File.Exists(sciezka)) return;
            // A file of the wrong shape is ignored like a missing one.
            if (JsonNode.Parse(File.ReadAllText(sciezka)) is not JsonObject korzen) return;
            if (korzen["profile"] is not JsonArray blokProfili) return;

            var wynik = new List<ProfilPaczki>();
            foreach (var wpis in blokProfili.OfType<JsonObject>())
            {
                var rozp = wpis["rozpoznanie"] as JsonObject;
                wynik.Add(new ProfilPaczki
                {
                    Nazwa = wpis["nazwa"]?.GetValue<string>() ?? "",
                    WypisyEgib = wpis["wypisyEgib"]?.GetValue<bool>() ?? false,
                    KatalogMaterialow = Normalizuj(wpis["katalogMaterialow"]?.GetValue<string>() ?? ""),
                    Rozszerzenia = Napisy(wpis["rozszerzenia"]),
                    DomyslnaRola = wpis["domyslnaRola"]?.GetValue<string>() is { Length: > 0 } dRola ? dRola : "materialZasobu",
                    KodZakresuKcd = (wpis["kodZakresuKcd"]?.GetValue<string>() ?? "").Trim(),
                    Dokumenty = Reguly(wpis["dokumenty"]),
                    RozpoznaniePliki = Napisy(rozp?["pliki"]),
                    RozpoznanieKatalogi = Napisy(rozp?["katalogi"]),
                    Trzeba = Math.Max(1, rozp?["trzeba"]?.GetValue<int>() ?? 1)
                });
            }
            // A file with no profile objects leaves the current list in place.
            if (wynik.Count > 0) _profile = wynik;
        }
        catch
        {
            // uszkodzony plik = zostają dotychczasowe profile
        }
    }

    private static List<string> Napisy(JsonNode? w) =>
        w is JsonArray t ? t.Select(x => Normalizuj(x?.GetValue<string>() ?? "")).Where(x => x.Length > 0).ToList() : [];

    private static List<ProfilPaczki.RegulaNazwy> Reguly(JsonNode? w)
    {
        var lista = new List<ProfilPaczki.RegulaNazwy>();
        if (w is not JsonArray t) return lista;
        foreach (var r in t.OfType<JsonObject>())
        {
            string regulaRola = r["rola"]?.GetValue<string>() ?? "";
            // Rules without a role are skipped; when both fields are given, "zaczynaSie" wins over
            // "zawiera".
            if (regulaRola.Length == 0) continue;
            if (r["zaczynaSie"]?.GetValue<string>() is { Length: > 0 } poczatek)
                lista.Add(new ProfilPaczki.RegulaNazwy(Normalizuj(poczatek), true, regulaRola));
            else if (r["zawiera"]?.GetValue<string>() is { Length: > 0 } zawiera)
                lista.Add(new ProfilPaczki.RegulaNazwy(Normalizuj(zawiera), false, regulaRola));
        }
        return lista;
    }

    /// <summary>
    /// Miękkie rozpoznanie. Z zawartości paczki wyłuskuje ciągi sygnału i dopasowuje je do
    /// rozpoznania każdego profilu; bierze profil z najwyższym wynikiem, który sięgnął progu (<c>trzeba</c>).
    /// null = nie rozpoznano (nic nie zgadujemy).
    /// </summary>
    public static ProfilPaczki? Rozpoznaj(IEnumerable<string> nazwyWpisow)
    {
        var nazwyPlikow = new HashSet<string>(StringComparer.Ordinal);
        var katalogi = new HashSet<string>(StringComparer.Ordinal);
        foreach (string surowa in nazwyWpisow)
        {
            string znorm = Normalizuj(surowa);
            int ukos = znorm.LastIndexOf('/');
            if (ukos >= 0)
            {
                // Every directory level is a signal; empty segments from leading or doubled
                // slashes are dropped.
                foreach (string k in znorm[..ukos].Split('/', StringSplitOptions.RemoveEmptyEntries)) katalogi.Add(k);
                // An entry ending in "/" is a directory and adds no file name.
                if (ukos + 1 < znorm.Length) nazwyPlikow.Add(znorm[(ukos + 1)..]);
            }
            else if (znorm.Length > 0) nazwyPlikow.Add(znorm);
        }

        // Biorę profil z najwyższym trafieniem, ale tylko jeśli sięga progu.
        ProfilPaczki? najlepszy = null;
        // Starting at 0 with a strict comparison, ties go to the earlier profile and a zero score
        // never wins.
        int najlepszyWynik = 0;
        foreach (var profil in _profile)
        {
            int wynik = profil.Dopasowanie(nazwyPlikow, katalogi);
            if (wynik >= profil.Trzeba && wynik > najlepszyWynik) { najlepszy = profil; najlepszyWynik = wynik; }
        }
        return najlepszy;
    }

    private static List<ProfilPaczki> _profile = new();
}
