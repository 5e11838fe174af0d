using System.Net;
using System.Text.Json;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>Zbiór danych z EZiUDP: identyfikator IIP, TERYT powiatu, baza (EGiB, GESUT, BDOT500), nazwa i organ.</summary>
public sealed record ZbiorEziudp(string IdIIP, string Teryt, string Baza, string Nazwa, string Organ);

/// <summary>
/// Klient EZiUDP (ewidencja zbiorów i usług danych przestrzennych): zbiór po identyfikatorze IIP
/// (<c>{adres}/zbior?idIIP=…</c>) i zbiory powiatu po kodzie TERYT (<c>{adres}/powiat?teryt=…</c>), odpowiedzi JSON.
/// Adres usługi z <c>Konfiguracja/Uslugi/eziudp.txt</c> (<see cref="AdresZKonfiguracji"/>).
/// </summary>
public sealed class KlientEziudp(string adres)
{
    /// <summary>
    /// One client shared by all instances. The 20-second timeout applies to every request, and a
    /// slower answer ends the call with a TaskCanceledException.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Case-insensitive, so camelCase JSON names still bind to the record's positional parameters.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Adres usługi: pierwszy adres z <c>Konfiguracja/Uslugi/eziudp.txt</c>, a bez pliku adres GUGiK.</summary>
    public static string AdresZKonfiguracji => AdresUslugi.Z("eziudp.txt", "https://integracja.gugik.gov.pl/eziudp");

    /// <summary>Zbiór o identyfikatorze IIP; null, gdy usługa go nie zna.</summary>
    public async Task<ZbiorEziudp?> PoIdIIP(string idIIP)
    {
        // TrimEnd lets the configured address end with or without '/'. The id is escaped so spaces
        // or '&' cannot break the query.
        using var odp = await Http.GetAsync(adres.TrimEnd('/') + "/zbior?idIIP=" + Uri.EscapeDataString(idIIP));
        // Only 404 means "unknown id" and gives null. Every other error status throws in
        // EnsureSuccessStatusCode.
        if (odp.StatusCode == HttpStatusCode.NotFound) return null;
        odp.EnsureSuccessStatusCode();
        return JsonSerializer.Deserialize<ZbiorEziudp>(await odp.Content.ReadAsStringAsync(), Json);
    }

    /// <summary>Zbiory powiatu o kodzie TERYT (4 cyfry).</summary>
    public async Task<IReadOnlyList<ZbiorEziudp>> Powiat(string teryt)
    {
        using var odp = await Http.GetAsync(adres.TrimEnd('/') + "/powiat?teryt=" + Uri.EscapeDataString(teryt.Trim()));
        odp.EnsureSuccessStatusCode();
        // A literal JSON null body gives an empty list, never null.
        return JsonSerializer.Deserialize<List<ZbiorEziudp>>(await odp.Content.ReadAsStringAsync(), Json) ?? [];
    }

    /// <summary>Zbiór danej bazy wśród zbiorów powiatu (BDOT — BDOT500); null, gdy go nie ma.</summary>
    public static ZbiorEziudp? DlaBazy(IReadOnlyList<ZbiorEziudp> zbiory, Baza baza) =>
        zbiory.FirstOrDefault(z => z.Baza.StartsWith(baza.ToString(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Identyfikator zbioru bez końcówki bazy (najdłuższej pasującej z <paramref name="koncowki"/>).</summary>
    public static string BezKoncowki(string id, IEnumerable<string> koncowki) =>
        koncowki.Where(k => k.Length > 0 && id.EndsWith(k, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(k => k.Length).FirstOrDefault() is { } k2 ? id[..^k2.Length] : id;
}
