using System.Security.Cryptography;
using System.Text;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Rejestracje wykonawców (pliki .reg podpisane kluczem wydawcy) i narzędzia wydawcy do ich wystawiania.
/// Rejestracja jest ważna tylko wtedy, gdy jej podpis zgadza się z <see cref="KluczPubliczny"/>;
/// program nie ma w sobie klucza wydawcy, więc bez niego żadna rejestracja nie przechodzi.
/// </summary>
public static class Rejestracja
{
    /// <summary>Klucz publiczny wydawcy (Base64, SubjectPublicKeyInfo ECDSA P-256) — wkleja go wydawca.</summary>
    public const string KluczPubliczny = "";

    /// <summary>Jedna zainstalowana rejestracja.</summary>
    public sealed record Uzytkownik(string Numer, string Firma, DateTime WsparcieDo, string Katalog);

    /// <summary>
    /// Null means the first valid registration found is active.
    /// </summary>
    private static string? _numerAktywnego;

    /// <summary>Katalog zainstalowanych rejestracji: każda w swoim podkatalogu z plikiem dalvibex.reg.</summary>
    private static string KatalogRejestracji => Path.Combine(KatalogiAplikacji.Ustawienia, "Rejestracje");

    /// <summary>Rejestracje na tym komputerze, których podpis się zgadza.</summary>
    public static IReadOnlyList<Uzytkownik> Uzytkownicy
    {
        get
        {
            var lista = new List<Uzytkownik>();
            if (!Directory.Exists(KatalogRejestracji)) return lista;
            foreach (var kat in Directory.EnumerateDirectories(KatalogRejestracji))
            {
                var plik = Path.Combine(kat, "dalvibex.reg");
                if (File.Exists(plik) && Sprawdz(File.ReadAllText(plik), kat) is { } u) lista.Add(u);
            }
            return lista;
        }
    }

    /// <summary>
    /// Every access rescans the directory and verifies every signature. If the chosen number is no
    /// longer valid, the result is null rather than another registration.
    /// </summary>
    private static Uzytkownik? Aktywny =>
        Uzytkownicy.FirstOrDefault(u => _numerAktywnego is null
            || string.Equals(u.Numer, _numerAktywnego, StringComparison.OrdinalIgnoreCase));

    public static string Numer => Aktywny?.Numer ?? "";
    public static string Firma => Aktywny?.Firma ?? "";
    public static string? KatalogBiezacego => Aktywny?.Katalog;
    public static string Opis => Aktywny is { } u
        ? $"{u.Firma} (nr {u.Numer}, wsparcie do {u.WsparcieDo:yyyy-MM-dd})"
        : "wersja niezarejestrowana";

    /// <summary>Przełącza aktywną rejestrację; false, gdy takiej ważnej rejestracji nie ma.</summary>
    public static bool Przelacz(string numer)
    {
        if (!Uzytkownicy.Any(u => string.Equals(u.Numer, numer, StringComparison.OrdinalIgnoreCase))) return false;
        _numerAktywnego = numer;
        return true;
    }

    /// <summary>
    /// This exact text is what gets signed and verified. Field order, '\n' separators and the date
    /// format must stay identical in Wystaw and Sprawdz, or every signature fails.
    /// </summary>
    private static string Tresc(string numer, string firma, DateTime wsparcieDo) =>
        $"numer={numer}\nfirma={firma}\nwsparcie={wsparcieDo:yyyy-MM-dd}\n";

    /// <summary>Sprawdza podpis pliku .reg kluczem wydawcy; null, gdy plik nie jest ważny.</summary>
    private static Uzytkownik? Sprawdz(string plik, string katalog)
    {
        if (KluczPubliczny.Length == 0) return null;
        try
        {
            // Only the first '=' splits, so Base64 padding in the signature survives. Trim removes
            // '\r' from CRLF lines. Lines without '=' are ignored, and a duplicate key throws,
            // which makes the file invalid.
            var pola = plik.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(w => w.Split('=', 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim(), p => p[1].Trim());
            var data = DateTime.ParseExact(pola["wsparcie"], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(KluczPubliczny), out _);
            // The check runs over text rebuilt from the fields, not the raw file, so extra lines
            // and field order in the file do not matter. Values are trimmed, so a company name
            // with surrounding spaces or a newline cannot verify.
            var ok = ec.VerifyData(Encoding.UTF8.GetBytes(Tresc(pola["numer"], pola["firma"], data)),
                Convert.FromBase64String(pola["podpis"]), HashAlgorithmName.SHA256);
            return ok ? new Uzytkownik(pola["numer"], pola["firma"], data, katalog) : null;
        }
        catch { return null; }
    }

    /// <summary>Narzędzie wydawcy: nowa para kluczy ECDSA P-256 (prywatny PKCS#8, publiczny SPKI; Base64).</summary>
    public static (string prywatny, string publiczny) GenerujKlucze()
    {
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (Convert.ToBase64String(ec.ExportPkcs8PrivateKey()), Convert.ToBase64String(ec.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>Narzędzie wydawcy: nowy numer rejestracji (rok i losowa część).</summary>
    public static string NowyNumer() =>
        $"{DateTime.Now:yyyy}-{RandomNumberGenerator.GetInt32(0, 1_000_000):D6}";

    /// <summary>Narzędzie wydawcy: treść pliku .reg podpisana kluczem prywatnym.</summary>
    public static string Wystaw(string numer, string firma, DateTime wsparcieDo, string kluczPrywatny)
    {
        // The curve comes from the imported key.
        using var ec = ECDsa.Create();
        ec.ImportPkcs8PrivateKey(Convert.FromBase64String(kluczPrywatny), out _);
        var tresc = Tresc(numer, firma, wsparcieDo);
        // The signature is the last line, after the signed text.
        return tresc + "podpis=" + Convert.ToBase64String(ec.SignData(Encoding.UTF8.GetBytes(tresc), HashAlgorithmName.SHA256)) + "\n";
    }
}
