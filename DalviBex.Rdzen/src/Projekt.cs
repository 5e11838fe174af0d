/*
 * Saves and loads a project as one ZIP archive holding a JSON description entry, the GML text of
 * each loaded base under a reserved folder, and any number of attachments under their own names.
 * Zapisz builds the whole archive in a temporary file next to the target, carrying over
 * attachments from the previous file and those taken in this session, and then moves it over the
 * target. Odczytaj returns the description text and base texts, which Zastosuj then applies to the
 * workspace and the static stores, handing the remaining state back as Stan. The smaller readers
 * each open the archive on their own and turn read errors into null or an empty list.
 * OpisZArchiwum accepts a description only if its "rodzaj" field equals Rodzaj.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DalviBex.Rdzen;

/// <summary>
/// Projekt DalviBex (<c>.sgp</c>): cała praca w jednym pliku — archiwum ZIP z opisem projektu
/// (<c>projekt.json</c>: dane pracy, identyfikatory zbiorów, warstwy robocze, zakres, stan WMS, układ warstw,
/// kompozycje wydruku, redakcja, opcje operatu, profil wykonawcy, opisy załączników), bazami GML
/// (<c>Bazy/…</c>) i załącznikami pod ich własnymi nazwami (np. <c>Materialy/zgloszenie.pdf</c>).
/// </summary>
public static class Projekt
{
    public const string Rozszerzenie = ".sgp";
    /// <summary>Znacznik rodzaju pliku w opisie — inny = to nie projekt.</summary>
    public const string Rodzaj = "DalviBex — projekt";
    public const string WpisOpisu = "projekt.json";
    /// <summary>
    /// This prefix and the description entry are reserved: Zarezerwowany keeps them out of
    /// attachments when saving, listing and fetching, so an attachment can never overwrite a base
    /// or the description.
    /// </summary>
    private const string KatalogBaz = "Bazy/";

    /// <summary>
    /// Copies the composition serializer options and only turns on indentation, so the range, WMS,
    /// layout and attachment descriptions are written with the same settings as compositions.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(KompozycjeProjektu.Json) { WriteIndented = true };

    /// <summary>Opis załącznika projektu: rola w operacie, rozmiar, liczba stron, tytuł w spisie.</summary>
    public sealed class OpisZalacznika
    {
        /// <summary>
        /// Empty when the archive has no saved description for the attachment.
        /// </summary>
        public string Rola { get; set; } = "";
        /// <summary>
        /// Recomputed on every save from the actual byte length, whatever the incoming description
        /// says.
        /// </summary>
        public long Rozmiar { get; set; }
        public int? Strony { get; set; }
        public string? Tytul { get; set; }
    }

    /// <summary>Zakres opracowania (obszar pracy) w metrach układu projektu.</summary>
    public sealed record Zakres(double MinE, double MaxE, double MinN, double MaxN);

    /// <summary>Układ warstw rysowanych na mapie (w projekcie i w kadrze mapy kompozycji): bazy,
    /// ukryte i robocze warstwy, podkłady oraz zamrożone mapy WMS.</summary>
    public sealed class UkladWarstw
    {
        public List<string> Bazy { get; set; } = new();
        /// <summary>Wyłączone warstwy baz.</summary>
        public List<string> UkryteWarstwy { get; set; } = new();
        public List<string> WarstwyRobocze { get; set; } = new();
        public bool Podklady { get; set; }
        public List<WmsZamrozony> Wms { get; set; } = new();

        /// <summary>Krótki opis do listy i okna.</summary>
        public string Opis()
        {
            var czesci = new List<string>();
            // Without bases the summary starts with "bez baz" and no hidden-layer count is shown.
            // Example: Bazy [A, B], three hidden layers, Podklady true gives "A, B (wyłączonych
            // warstw: 3); podkład".
            czesci.Add(Bazy.Count > 0
                ? string.Join(", ", Bazy) + (UkryteWarstwy.Count > 0
                    ? $" (wyłączonych warstw: {UkryteWarstwy.Count})" : "")
                : "bez baz");
            if (WarstwyRobocze.Count > 0)
                czesci.Add("robocze: " + string.Join(", ", WarstwyRobocze));
            if (Podklady) czesci.Add("podkład");
            if (Wms.Count > 0)
                czesci.Add("WMS: " + string.Join(", ", Wms.Select(w => w.Nazwa)));
            return string.Join("; ", czesci);
        }
    }

    /// <summary>Odczytany z projektu stan spoza baz i obszaru — to, co ustawia okno programu.</summary>
    public sealed record Stan(Zakres? Zakres, bool ZakresUzgodniony, List<WmsZamrozony>? Wms, UkladWarstw? Uklad,
        OpcjeOperatu? Operat, string ProfilNumer, string ProfilNazwa);

    /// <summary>Wpis opisu projektu w archiwum; null — to nie projekt DalviBex.</summary>
    public static ZipArchiveEntry? Metadane(ZipArchive archiwum) => archiwum.GetEntry(WpisOpisu);

    // ================================================================
    //  Zapis
    // ================================================================

    /// <summary>
    /// Zapisuje projekt. Załączniki z pliku <paramref name="zrodlo"/> (poprzedni zapis projektu) przechodzą do
    /// nowego pliku, poza usuniętymi i zastąpionymi przez <paramref name="przejete"/>; opisy załączników z
    /// <paramref name="opisy"/> mają pierwszeństwo przed zapisanymi. Plik powstaje obok i zastępuje stary
    /// dopiero w całości — przerwany zapis nie psuje projektu.
    /// </summary>
    public static void Zapisz(ObszarRoboczy obszar, string sciezka, Zakres? zakres, string? zrodlo,
        IReadOnlyDictionary<string, byte[]> przejete, IReadOnlyDictionary<string, OpisZalacznika> opisy,
        IReadOnlyList<WmsZamrozony>? wms, bool zakresUzgodniony, IReadOnlySet<string> usuniete,
        OpcjeOperatu? operat, UkladWarstw? uklad)
    {
        // The archive must be fully closed by the end of both using blocks before File.Move runs,
        // otherwise an unfinished ZIP would replace the project.
        var tymczasowy = sciezka + ".zapis";
        using (var plik = File.Create(tymczasowy))
        using (var arch = new ZipArchive(plik, ZipArchiveMode.Create))
        {
            var opis = new JsonObject
            {
                ["rodzaj"] = Rodzaj,
                ["wersja"] = 1,
                ["zapisano"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                ["profilNumer"] = operat?.ProfilNumer ?? "",
                ["profilNazwa"] = operat?.ProfilNazwa ?? "",
                ["nazwaZestawu"] = obszar.NazwaZestawu,
                ["numerPracy"] = obszar.NumerPracy,
                ["celPracy"] = obszar.CelPracy,
                ["uzupelnienieCelu"] = obszar.UzupelnienieCelu,
                ["dataPomiaru"] = obszar.DataPomiaru,
                ["dzialki"] = obszar.Dzialki,
            };
            var identyfikatory = new JsonObject();
            var bazy = new JsonArray();
            // Case-insensitive set of entry names already written; when a name is taken, the loop
            // tries "2_name", "3_name" and so on until one is free.
            var uzyte = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var b in obszar.WczytaneBazy)
            {
                // The null-forgiving operator assumes every base in WczytaneBazy has loaded
                // content.
                var wczytana = obszar.Wczytana(b)!;
                var nazwa = Path.GetFileName(wczytana.Nazwa);
                // Falls back to the base name plus ".gml" when the stored name has no file part.
                if (nazwa.Length == 0) nazwa = b + ".gml";
                var wpis = $"{KatalogBaz}{b}/{nazwa}";
                for (int i = 2; !uzyte.Add(wpis); i++) wpis = $"{KatalogBaz}{b}/{i}_{nazwa}";
                ZapiszWpis(arch, wpis, Encoding.UTF8.GetBytes(wczytana.Tekst()));
                bazy.Add(wpis);
                // Identifiers are keyed by the enum name, which Zastosuj parses back with
                // Enum.TryParse; empty identifiers are not stored.
                if (obszar.IdentyfikatorZbioru(b) is { Length: > 0 } id) identyfikatory[b.ToString()] = id;
            }
            opis["bazy"] = bazy;
            opis["identyfikatory"] = identyfikatory;
            // The working layers serialize themselves to JSON text; parsing it embeds a node
            // instead of a quoted string, and Zastosuj restores it only when it is an array.
            opis["robocze"] = JsonNode.Parse(obszar.Robocza.Stan());
            if (zakres != null) opis["zakres"] = JsonSerializer.SerializeToNode(zakres, Json);
            opis["zakresUzgodniony"] = zakresUzgodniony;
            if (wms is { Count: > 0 }) opis["wms"] = JsonSerializer.SerializeToNode(wms, Json);
            if (uklad != null) opis["uklad"] = JsonSerializer.SerializeToNode(uklad, Json);
            // Compositions, hidden labels and the block come from static stores, not from
            // parameters, so the save captures their state at this moment.
            if (KompozycjeProjektu.DoZapisu() is { } kompozycje) opis["kompozycje"] = JsonNode.Parse(kompozycje.GetRawText());
            opis["etykietyUkryte"] = new JsonArray(EtykietyUkryte.DoZapisu().Select(k => (JsonNode?)k).ToArray());
            opis["blok"] = new JsonArray(BlokProjektu.DoZapisu().Select(k => (JsonNode?)k).ToArray());
            if (operat != null) opis["operat"] = JsonNode.Parse(operat.DoJson());

            // Załączniki: z poprzedniego zapisu, potem przejęte w tej sesji.
            var zalaczniki = new SortedDictionary<string, OpisZalacznika>(StringComparer.Ordinal);
            // Skips removed and reserved names; the description is taken from this session's opisy
            // first, then the previously saved one, then an empty one.
            void Dolacz(string nazwa, byte[] bajty, OpisZalacznika? zapisany)
            {
                if (usuniete.Contains(nazwa) || Zarezerwowany(nazwa)) return;
                var o = opisy.GetValueOrDefault(nazwa) ?? zapisany ?? new OpisZalacznika();
                ZapiszWpis(arch, nazwa, bajty);
                zalaczniki[nazwa] = new OpisZalacznika { Rola = o.Rola, Rozmiar = bajty.LongLength, Strony = o.Strony, Tytul = o.Tytul };
            }
            // Old entries are skipped when reserved, when they are folders (name ending in '/') or
            // when przejete replaces them; replacements are written by the next loop, so no name
            // is written twice.
            if (zrodlo is { Length: > 0 } && File.Exists(zrodlo))
            {
                // Even when zrodlo is the same path as sciezka it can be read here, because the
                // new archive goes to the temporary file.
                using var stare = ZipFile.OpenRead(zrodlo);
                // If the old file has no valid description this map is empty, and its attachments
                // are still copied, just with empty descriptions.
                var zapisane = OpisyZalacznikow(stare);
                foreach (var e in stare.Entries)
                    if (!Zarezerwowany(e.FullName) && !przejete.ContainsKey(e.FullName) && e.FullName[^1] != '/')
                        Dolacz(e.FullName, Bajty(e), zapisane.GetValueOrDefault(e.FullName));
            }
            foreach (var (nazwa, bajty) in przejete) Dolacz(nazwa, bajty, null);
            // Serialized only after both loops, so the map lists exactly the attachments written.
            opis["zalaczniki"] = JsonSerializer.SerializeToNode(zalaczniki, Json);

            // The description goes in last, once every field including zalaczniki is set.
            ZapiszWpis(arch, WpisOpisu, Encoding.UTF8.GetBytes(opis.ToJsonString(Json)));
        }
        // Overwrite is on, so an existing project at the path is replaced.
        File.Move(tymczasowy, sciezka, true);
    }

    // ================================================================
    //  Odczyt
    // ================================================================

    /// <summary>Opis projektu (JSON) i teksty jego baz GML (nazwa pliku bazy, treść).</summary>
    /// <exception cref="InvalidDataException">Plik nie jest projektem DalviBex albo jest uszkodzony.</exception>
    public static (string Opis, List<(string Nazwa, string Gml)> Bazy) Odczytaj(string sciezka)
    {
        // InvalidDataException already raised here (not a project, missing base) passes through
        // unchanged; other read and parse errors are wrapped with the "damaged" message.
        try
        {
            using var arch = Otworz(sciezka);
            var opis = OpisZArchiwum(arch);
            var bazy = new List<(string, string)>();
            if (opis["bazy"] is JsonArray wpisy)
                foreach (var w in wpisy.Select(w => w?.GetValue<string>() ?? ""))
                {
                    var e = arch.GetEntry(w) ?? throw new InvalidDataException($"Brak bazy {w} w pliku projektu.");
                    // Honours a byte order mark if present, otherwise reads UTF-8.
                    using var czyt = new StreamReader(e.Open(), Encoding.UTF8, true);
                    // Only the file part of the entry name is returned: a "2_" prefix stays, the
                    // base folder is dropped.
                    bazy.Add((Path.GetFileName(w), czyt.ReadToEnd()));
                }
            // The description is returned as text and parsed again by Zastosuj.
            return (opis.ToJsonString(), bazy);
        }
        catch (InvalidDataException) { throw; }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException or FormatException)
        {
            throw new InvalidDataException("Plik projektu jest uszkodzony: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Ustawia z opisu projektu (<see cref="Odczytaj"/>) dane pracy i identyfikatory zbiorów obszaru, jego warstwy
    /// robocze oraz kompozycje wydruku, ukryte etykiety i blok; resztę oddaje oknu programu.
    /// </summary>
    public static Stan Zastosuj(string opis, ObszarRoboczy obszar, string sciezka)
    {
        var o = JsonNode.Parse(opis) as JsonObject ?? throw new InvalidDataException("Opis projektu nie jest obiektem JSON.");
        // Missing or non-string fields give null; NazwaZestawu then keeps its current value, while
        // the other work fields are overwritten with null.
        string? Tekst(string pole) => o[pole] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
        obszar.NazwaZestawu = Tekst("nazwaZestawu") ?? obszar.NazwaZestawu;
        obszar.NumerPracy = Tekst("numerPracy");
        obszar.CelPracy = Tekst("celPracy");
        obszar.UzupelnienieCelu = Tekst("uzupelnienieCelu");
        obszar.DataPomiaru = Tekst("dataPomiaru");
        obszar.Dzialki = Tekst("dzialki");
        if (o["identyfikatory"] is JsonObject ids)
            foreach (var (klucz, v) in ids)
                if (Enum.TryParse<Baza>(klucz, out var b) && v?.GetValue<string>() is { Length: > 0 } id)
                    obszar.UstawIdentyfikatorZbioru(b, id);
        if (o["robocze"] is JsonArray robocze) obszar.Robocza.Przywroc(robocze.ToJsonString());
        // Set whether or not the description had working layers.
        obszar.Robocza.Ladowanie = new DaneRobocze.ZrodloLadowania(sciezka);
        // Passes null when the field is missing or is not an array.
        KompozycjeProjektu.Wczytaj(o["kompozycje"] is JsonArray k ? JsonSerializer.SerializeToElement(k) : null);
        EtykietyUkryte.Wczytaj(Napisy(o["etykietyUkryte"]));
        BlokProjektu.Wczytaj(Napisy(o["blok"]));
        return new Stan(
            o["zakres"]?.Deserialize<Zakres>(Json),
            o["zakresUzgodniony"]?.GetValue<bool>() ?? false,
            o["wms"]?.Deserialize<List<WmsZamrozony>>(Json),
            o["uklad"]?.Deserialize<UkladWarstw>(Json),
            o["operat"] is JsonObject op ? OpcjeOperatu.ZJson(JsonSerializer.SerializeToElement(op)) : null,
            Tekst("profilNumer") ?? "", Tekst("profilNazwa") ?? "");
    }

    /// <summary>Załączniki projektu z opisami (bez opisu — rola pusta); nieczytelny plik — żadnych.</summary>
    public static List<(string Nazwa, OpisZalacznika Opis)> OdczytajZalaczniki(string sciezka)
    {
        var wynik = new List<(string, OpisZalacznika)>();
        try
        {
            // No kind check stops the listing: OpisyZalacznikow turns a missing or foreign
            // description into an empty map, so entries of any ZIP are still listed.
            using var arch = ZipFile.OpenRead(sciezka);
            var opisy = OpisyZalacznikow(arch);
            foreach (var e in arch.Entries)
                if (!Zarezerwowany(e.FullName) && e.FullName[^1] != '/')
                    wynik.Add((e.FullName, opisy.GetValueOrDefault(e.FullName) ?? new OpisZalacznika { Rozmiar = e.Length }));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        { Dziennik.Zapisz("Załączniki projektu " + sciezka + ": " + ex.Message); }
        return wynik;
    }

    /// <summary>Treść załącznika projektu; null — nie ma go albo plik nieczytelny.</summary>
    public static byte[]? OdczytajZalacznik(string sciezka, string nazwa)
    {
        try
        {
            using var arch = ZipFile.OpenRead(sciezka);
            // Reserved names return null, so the description and bases cannot be fetched as
            // attachments.
            return Zarezerwowany(nazwa) ? null : arch.GetEntry(nazwa) is { } e ? Bajty(e) : null;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Dziennik.Zapisz("Załącznik projektu " + nazwa + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>Pole tekstowe opisu projektu (np. <c>profilNumer</c>); null — brak pola albo nieczytelny plik.</summary>
    public static string? PoleMetadanych(string sciezka, string pole)
    {
        try
        {
            using var arch = ZipFile.OpenRead(sciezka);
            // An empty string counts as a missing field.
            return OpisZArchiwum(arch)[pole] is JsonValue v && v.TryGetValue(out string? s) && s.Length > 0 ? s : null;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        { return null; }
    }

    /// <summary>Opcje operatu zapisane w projekcie (dane wykonawcy, z którym go zrobiono); null — brak.</summary>
    public static OpcjeOperatu? OperatZProjektu(string sciezka)
    {
        try
        {
            using var arch = ZipFile.OpenRead(sciezka);
            return OpisZArchiwum(arch)["operat"] is JsonObject op
                ? OpcjeOperatu.ZJson(JsonSerializer.SerializeToElement(op)) : null;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        { return null; }
    }

    // ================================================================

    private static ZipArchive Otworz(string sciezka)
    {
        // ZIP format errors get the "damaged" message; Odczytaj's first catch then rethrows them
        // as they are.
        try { return ZipFile.OpenRead(sciezka); }
        catch (InvalidDataException ex) { throw new InvalidDataException("Plik projektu jest uszkodzony: " + ex.Message, ex); }
    }

    private static JsonObject OpisZArchiwum(ZipArchive arch)
    {
        var e = Metadane(arch) ?? throw new InvalidDataException("To nie jest projekt DalviBex — brak opisu projektu.");
        using var czyt = new StreamReader(e.Open(), Encoding.UTF8, true);
        // A description that parses to null or a non-object, or whose marker differs, is rejected
        // the same way as a missing one.
        if (JsonNode.Parse(czyt.ReadToEnd()) is not JsonObject o || o["rodzaj"]?.GetValue<string>() != Rodzaj)
            throw new InvalidDataException("To nie jest projekt DalviBex.");
        return o;
    }

    private static Dictionary<string, OpisZalacznika> OpisyZalacznikow(ZipArchive arch)
    {
        try
        {
            // A missing "zalaczniki" field gives an empty map; only InvalidDataException is
            // swallowed, JSON errors reach the caller.
            return OpisZArchiwum(arch)["zalaczniki"]?.Deserialize<Dictionary<string, OpisZalacznika>>(Json)
                ?? new Dictionary<string, OpisZalacznika>();
        }
        catch (InvalidDataException) { return new Dictionary<string, OpisZalacznika>(); }
    }

    /// <summary>
    /// Null elements become empty strings; a missing or non-array node gives an empty sequence.
    /// </summary>
    private static IEnumerable<string> Napisy(JsonNode? n) =>
        n is JsonArray t ? t.Select(x => x?.GetValue<string>() ?? "") : [];

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "bazy/x" is not reserved.
    /// </summary>
    private static bool Zarezerwowany(string wpis) =>
        wpis == WpisOpisu || wpis.StartsWith(KatalogBaz, StringComparison.Ordinal);

    private static byte[] Bajty(ZipArchiveEntry e)
    {
        using var s = e.Open();
        using var m = new MemoryStream();
        // The whole entry is loaded into memory.
        s.CopyTo(m);
        return m.ToArray();
    }

    private static void ZapiszWpis(ZipArchive arch, string nazwa, byte[] bajty)
    {
        // Disposing the stream completes the entry, so each entry is written in one piece before
        // the next is created.
        using var s = arch.CreateEntry(nazwa, CompressionLevel.Optimal).Open();
        s.Write(bajty);
    }
}
