using System.Net.Http;
using System.Text.Json;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Klient EZiUDP (ewidencja zbiorów i usług danych przestrzennych): zbiór danych po identyfikatorze idIIP
/// i zbiory powiatu po kodzie TERYT. Adres usługi: <c>Konfiguracja/Uslugi/eziudp.txt</c> (pierwszy wiersz
/// z „http”), a bez pliku — adres wbudowany. Pytania: <c>{adres}/zbior?idIIP=…</c>, <c>{adres}/powiat?teryt=…</c>.
/// </summary>
public sealed class KlientEziudp
{
    /// <summary>Zbiór danych przestrzennych z EZiUDP.</summary>
    public sealed record Zbior(string IdIIP, string Teryt, string Baza, string Nazwa, string Organ);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly string _adres;

    public KlientEziudp(string adres) => _adres = adres.TrimEnd('/');

    /// <summary>Adres usługi z pliku ustawień albo wbudowany.</summary>
    public static string AdresDomyslny => AdresUslugi.Z("eziudp.txt", "https://eziudp.example/eziudp");

    /// <summary>Zbiór o identyfikatorze idIIP; null — EZiUDP go nie zna.</summary>
    public async Task<Zbior?> PoIdIIP(string idIIP)
    {
        using var odp = await Http.GetAsync($"{_adres}/zbior?idIIP={Uri.EscapeDataString(idIIP.Trim())}");
        if (odp.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        odp.EnsureSuccessStatusCode();
        using var dok = JsonDocument.Parse(await odp.Content.ReadAsStringAsync());
        return ZJson(dok.RootElement);
    }

    /// <summary>Zbiory danych powiatu o kodzie TERYT (4 cyfry).</summary>
    public async Task<List<Zbior>> Powiat(string teryt)
    {
        using var odp = await Http.GetAsync($"{_adres}/powiat?teryt={Uri.EscapeDataString(teryt.Trim())}");
        if (!odp.IsSuccessStatusCode)
            throw new InvalidOperationException($"EZiUDP odpowiedział {(int)odp.StatusCode}: {await odp.Content.ReadAsStringAsync()}");
        using var dok = JsonDocument.Parse(await odp.Content.ReadAsStringAsync());
        return dok.RootElement.ValueKind == JsonValueKind.Array
            ? dok.RootElement.EnumerateArray().Select(ZJson).ToList() : [];
    }

    /// <summary>Zbiór bazy (EGiB, GESUT, BDOT500) spośród zbiorów powiatu; null — brak.</summary>
    public static Zbior? DlaBazy(IEnumerable<Zbior> zbiory, Baza baza) =>
        zbiory.FirstOrDefault(z => NazwaBazy(z.Baza) == baza);

    /// <summary>Identyfikator bez końcówki bazy (np. „.EGIB”), jeśli kończy się którąś z podanych.</summary>
    public static string BezKoncowki(string id, IEnumerable<string> koncowki)
    {
        id = id.Trim();
        foreach (var k in koncowki.Where(k => k.Length > 0).OrderByDescending(k => k.Length))
            if (id.EndsWith(k, StringComparison.OrdinalIgnoreCase)) return id[..^k.Length];
        return id;
    }

    private static Baza? NazwaBazy(string nazwa) => nazwa.Trim().ToUpperInvariant() switch
    {
        "EGIB" => Baza.EGiB,
        "GESUT" => Baza.GESUT,
        "BDOT500" or "BDOT" => Baza.BDOT,
        _ => null,
    };

    private static Zbior ZJson(JsonElement e)
    {
        string P(string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
        return new Zbior(P("idIIP"), P("teryt"), P("baza"), P("nazwa"), P("organ"));
    }
}
