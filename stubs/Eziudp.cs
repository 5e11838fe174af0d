// ZAŚLEPKA usługi EZiUDP (ewidencja zbiorów i usług danych przestrzennych), z której DalviBex bierze identyfikatory
// zbiorów (idIIP) EGiB/GESUT/BDOT500 powiatu (MainWindow.PobierzIdentyfikatoryZEziudp → KlientEziudp.PoIdIIP / Powiat).
// Rekordy z pliku dane/eziudp.json: tablica obiektów {"idIIP","teryt","baza","nazwa","organ"}.
//   GET /eziudp/zbior?idIIP=<id>   → 200 jeden obiekt (jak w pliku), 404 {"blad": "..."} gdy nie ma takiego zbioru
//   GET /eziudp/powiat?teryt=<4 cyfry> → 200 tablica obiektów zbiorów powiatu (może być pusta), 400 przy złym kodzie
// Porównanie idIIP i TERYT bez względu na wielkość liter.
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DalviBex.Zaslepki;

/// <summary>Zaślepka EZiUDP: zbiór po identyfikatorze idIIP i zbiory powiatu po kodzie TERYT.</summary>
public static class Eziudp
{
    private static readonly JsonSerializerOptions Zapis = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static void Obsluz(HttpListenerContext ctx, string sciezka, Dictionary<string, string> p)
    {
        var rekordy = (JsonNode.Parse(File.ReadAllText(Path.Combine(Program.Dane, "eziudp.json"))) as JsonArray ?? [])
            .OfType<JsonObject>().ToList();
        bool Pole(JsonObject r, string nazwa, string wartosc) =>
            string.Equals((string?)r[nazwa], wartosc.Trim(), StringComparison.OrdinalIgnoreCase);
        switch (sciezka.TrimEnd('/').ToLowerInvariant())
        {
            case "/eziudp/zbior":
                var id = p.GetValueOrDefault("idIIP", "");
                var zbior = rekordy.FirstOrDefault(r => Pole(r, "idIIP", id));
                Json(ctx, zbior == null ? 404 : 200, zbior ?? new JsonObject { ["blad"] = "nie ma zbioru o idIIP " + id });
                break;
            case "/eziudp/powiat":
                var teryt = p.GetValueOrDefault("teryt", "").Trim();
                if (!Regex.IsMatch(teryt, @"^\d{4}$"))
                    Json(ctx, 400, new JsonObject { ["blad"] = "TERYT powiatu to 4 cyfry" });
                else
                    Json(ctx, 200, new JsonArray(rekordy.Where(r => Pole(r, "teryt", teryt)).Select(r => (JsonNode)r.DeepClone()).ToArray()));
                break;
            default:
                Json(ctx, 404, new JsonObject { ["blad"] = "są: /eziudp/zbior?idIIP=…, /eziudp/powiat?teryt=…" });
                break;
        }
    }

    private static void Json(HttpListenerContext ctx, int kod, JsonNode tresc) =>
        Program.Tekst(ctx, kod, "application/json", tresc.ToJsonString(Zapis) + "\n");
}
