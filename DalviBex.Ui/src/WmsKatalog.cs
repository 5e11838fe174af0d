using System.Xml.Linq;
namespace DalviBex.Ui;

/// <summary>Jedna warstwa usługi WMS.</summary>
public sealed class WmsWarstwa
{
    public string Nazwa = "";
    public string Tytul = "";
    public bool Zazn;
    public bool Aktywna = true;
    public bool Opaque;
    public bool Queryable;
}

/// <summary>Grupa usług WMS.</summary>
public sealed class WmsGrupa
{
    public string Id = "";
    public string Nazwa = "";
}

/// <summary>
/// Definicja usługi WMS z katalogu <c>dalvibex.wms</c>: adres bazowy, obsługiwane CRS-y,
/// formaty i warstwy. Na tej podstawie składane są zapytania GetMap/GetFeatureInfo.
/// </summary>
public sealed class WmsUsluga
{
    public string Id = "";
    public string GrupaId = "";
    public string Nazwa = "WMS";
    public string Tytul = "";
    public string Url = "";
    public string Wersja = "1.1.1";
    public string Format = "image/png";
    public int UkladInfo;
    public bool Zazn;                  // usługa włączona
    public readonly List<string> CRS = [];
    public readonly List<string> Formaty = [];
    public readonly List<WmsWarstwa> Warstwy = [];

    /// <summary>Czy usługa deklaruje obsługę danego CRS (pusta lista = nie znamy, puszczamy).</summary>
    public bool WspieraCRS(int epsg) => CRS.Count == 0 ||
        CRS.Any(c => c.Equals("EPSG:" + epsg, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Składa adres GetMap dla wskazanego CRS-a: tylko warstwy zaznaczone i aktywne.
    /// Dla WMS 1.3 i układów EPSG:2176-2180 wyciąg wysyłany jest w kolejności N,E
    /// (najpierw oś północna), w pozostałych przypadkach w kolejności E,N.
    /// </summary>
    public string? BudujGetMap(int epsg, double minE, double minN, double maxE, double maxN, int w, int h)
    {
        // Only layers that are both active and checked go into the request. With none, the method
        // returns null instead of a URL, so callers must handle null.
        var layers = Warstwy.Where(l => l.Aktywna && l.Zazn).Select(l => l.Nazwa).ToList();
        if (layers.Count == 0) return null;
        var crs = "EPSG:" + epsg;
        var sb = new System.Text.StringBuilder(Url);
        // The URL may already carry its own query string, in which case the parameters are
        // appended with '&'.
        sb.Append(Url.Contains('?') ? '&' : '?');
        sb.Append("SERVICE=WMS&VERSION=").Append(Wersja).Append("&REQUEST=GetMap");
        sb.Append("&LAYERS=").Append(string.Join(",", layers));
        // One empty style is sent per layer, so three layers give "STYLES=,,".
        sb.Append("&STYLES=").Append(string.Join(",", layers.Select(_ => "")));
        // SRS and CRS are both sent, so WMS 1.1.1 (which reads SRS) and 1.3 (which reads CRS) each
        // get their parameter.
        sb.Append("&SRS=").Append(crs).Append("&CRS=").Append(crs);
        bool osPojednyczaWParam = Wersja.StartsWith("1.3")
            && epsg is >= 2176 and <= 2180;
        sb.Append("&BBOX=");
        // Example for 1.3 and EPSG:2180 with minE=500000, minN=300000: BBOX starts
        // "300000,500000,...". In 1.1.1 the same box starts "500000,300000,...".
        if (osPojednyczaWParam)
            sb.Append(F(minN)).Append(',').Append(F(minE)).Append(',')
              .Append(F(maxN)).Append(',').Append(F(maxE));
        else
            sb.Append(F(minE)).Append(',').Append(F(minN)).Append(',')
              .Append(F(maxE)).Append(',').Append(F(maxN));
        sb.Append("&WIDTH=").Append(w).Append("&HEIGHT=").Append(h);
        var fmt = NajlepszyFormat();
        sb.Append("&FORMAT=").Append(fmt);
        // JPEG has no alpha channel, so transparency is requested only for other formats.
        sb.Append("&TRANSPARENT=").Append(fmt == "image/jpeg" ? "FALSE" : "TRUE");
        return sb.ToString();
    }

    /// <summary>
    /// GetFeatureInfo (IDENTYFIKACJA) dla wskazanego punktu i CRS-a: <paramref name="x"/>,
    /// <paramref name="y"/> to piksele widoku, <paramref name="w"/>/<paramref name="h"/> jego
    /// wymiary. Wyciąg budowany w tej samej kolejności osi, co GetMap.
    /// </summary>
    public string? BudujGetFeatureInfo(int epsg, double minE, double minN, double maxE, double maxN,
        int w, int h, int x, int y)
    {
        // Unlike GetMap, layers also need Queryable. The same list is sent as LAYERS and
        // QUERY_LAYERS.
        var layers = Warstwy.Where(l => l.Aktywna && l.Zazn && l.Queryable).Select(l => l.Nazwa).ToList();
        if (layers.Count == 0) return null;
        var crs = "EPSG:" + epsg;
        var v130 = Wersja.StartsWith("1.3");
        var osPojednyczaWParam = v130 && epsg is >= 2176 and <= 2180;
        var sb = new System.Text.StringBuilder(Url);
        sb.Append(Url.Contains('?') ? '&' : '?');
        sb.Append("SERVICE=WMS&VERSION=").Append(Wersja).Append("&REQUEST=GetFeatureInfo");
        sb.Append("&LAYERS=").Append(string.Join(",", layers));
        sb.Append("&QUERY_LAYERS=").Append(string.Join(",", layers));
        sb.Append("&STYLES=").Append(string.Join(",", layers.Select(_ => "")));
        sb.Append("&SRS=").Append(crs).Append("&CRS=").Append(crs);
        sb.Append("&BBOX=");
        if (osPojednyczaWParam)
            sb.Append(F(minN)).Append(',').Append(F(minE)).Append(',')
              .Append(F(maxN)).Append(',').Append(F(maxE));
        else
            sb.Append(F(minE)).Append(',').Append(F(minN)).Append(',')
              .Append(F(maxE)).Append(',').Append(F(maxN));
        sb.Append("&WIDTH=").Append(w).Append("&HEIGHT=").Append(h);
        // WMS 1.3 names the pixel parameters I/J, while earlier versions use X/Y.
        sb.Append(v130 ? "&I=" : "&X=").Append(x);
        sb.Append(v130 ? "&J=" : "&Y=").Append(y);
        sb.Append("&FORMAT=").Append(NajlepszyFormat());
        // Services whose URL contains "KrajowaIntegracja" get text/xml, and all others get
        // text/html.
        sb.Append("&INFO_FORMAT=").Append(Url.Contains("KrajowaIntegracja", StringComparison.OrdinalIgnoreCase)
            ? "text/xml" : "text/html");
        sb.Append("&FEATURE_COUNT=10");
        return sb.ToString();
    }

    /// <summary>
    /// Format na żądanie mapy: jeżeli choć jedna włączona warstwa jest "nieprzezroczysta"
    /// (opaque - typowo ortofoto), a serwer umie JPEG, żądamy JPEG. W przeciwnym razie PNG,
    /// a gdy serwer go nie deklaruje - pierwszy z obsługiwanych formatów.
    /// </summary>
    private string NajlepszyFormat()
    {
        var mapa = Warstwy.Any(l => l.Aktywna && l.Zazn && l.Opaque);
        // Any active, checked opaque layer switches the request to JPEG when the server lists it.
        // Otherwise PNG is used, even if the server does not list PNG.
        if (mapa) return Formaty.Contains("image/jpeg") ? "image/jpeg" : "image/png";
        return Formaty.Contains("image/png") ? "image/png" : (Formaty.FirstOrDefault() ?? "image/png");
    }

    /// <summary>
    /// Coordinates are written with up to three decimals and a dot, so 12.3456 becomes "12.346"
    /// regardless of the system culture.
    /// </summary>
    private static string F(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>Katalog usług WMS (plik .wms), pogrupowany w grupy.</summary>
public sealed partial class WmsKatalog
{
    public readonly List<WmsGrupa> Grupy = [];
    public readonly List<WmsUsluga> Uslugi = [];
    public string WybranaGrupa = "";
    public string Wersja = "";

    public static WmsKatalog Parsuj(Stream strumien)
    {
        // The whole stream is buffered so the header can be sniffed before the same bytes are
        // decoded.
        using var ms = new MemoryStream();
        strumien.CopyTo(ms);
        var bajty = ms.ToArray();
        var naglowek = System.Text.Encoding.ASCII.GetString(bajty, 0, Math.Min(bajty.Length, 200));
        string tekst;
        // Any "1250" within the first 200 bytes, such as encoding="windows-1250" in the
        // declaration, selects the Windows-1250 decoder. Everything else is read as UTF-8, with
        // the BOM honoured.
        if (naglowek.IndexOf("1250", StringComparison.OrdinalIgnoreCase) >= 0)
            tekst = DekodujCp1250(bajty);
        else
        {
            using var rd = new StreamReader(new MemoryStream(bajty), System.Text.Encoding.UTF8, true);
            tekst = rd.ReadToEnd();
        }
        // XDocument.Parse na stringu odrzuca deklarację z innym kodowaniem (np. windows-1250).
        // Tekst jest już zdekodowany, więc wycinamy całą deklarację <?xml ... ?>.
        {
            var end = tekst.IndexOf("?>", StringComparison.Ordinal);
            if (tekst.TrimStart().StartsWith("<?xml", StringComparison.Ordinal) && end >= 0)
                tekst = tekst[(end + 2)..];
        }
        var doc = XDocument.Parse(tekst);
        var w = new WmsKatalog();
        w.WybranaGrupa = doc.Root?.Element("ChosenGroupId")?.Value ?? "";
        w.Wersja = doc.Root?.Element("Version")?.Value?.Trim() ?? "";
        foreach (var g in doc.Descendants("Group"))
            w.Grupy.Add(new WmsGrupa { Id = (string?)g.Attribute("id") ?? "", Nazwa = (string?)g.Attribute("name") ?? "" });
        foreach (var s in doc.Descendants("WMS_Service"))
        {
            var u = new WmsUsluga
            {
                Id = (string?)s.Attribute("id") ?? "",
                GrupaId = (string?)s.Attribute("groupId") ?? "",
                Nazwa = (string?)s.Attribute("name") ?? "WMS",
                Tytul = (string?)s.Attribute("title") ?? "",
                Url = (string?)s.Attribute("url") ?? "",
                Wersja = (string?)s.Attribute("version") ?? "1.1.1",
                Format = (string?)s.Attribute("format") ?? "image/png",
                UkladInfo = int.TryParse((string?)s.Attribute("ukladInfo"), out var ui) ? ui : 0,
            };
            var crs = s.Element("SupportedCRS")?.Value;
            // An empty or missing SupportedCRS leaves the list empty, and WspieraCRS then accepts
            // every EPSG code.
            if (crs != null) u.CRS.AddRange(crs.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0));
            var fm = s.Element("SupportedFormats")?.Value;
            if (fm != null) u.Formaty.AddRange(fm.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0));
            // Warstwy: dzieci WMS_Service.
            foreach (var l in s.Elements("WMSLayer"))
                u.Warstwy.Add(new WmsWarstwa
                {
                    Nazwa = (string?)l.Attribute("name") ?? "",
                    Tytul = (string?)l.Attribute("title") ?? "",
                    Zazn = (string?)l.Attribute("checked") == "1",
                    Aktywna = (string?)l.Attribute("active") != "0",
                    Opaque = (string?)l.Attribute("opaque") == "1",
                    Queryable = (string?)l.Attribute("queryable") == "1",
                });
            w.Uslugi.Add(u);
        }
        return w;
    }

    // Windows-1250 -> Unicode dla 0x80-0xFF (pozycje niezdefiniowane = U+FFFD).
    private const string Cp1250High =
        "€�‚�„…†‡�‰Š‹ŚŤŽŹ�‘’“”•–—�™š›śťžź\u00A0ˇ˘Ł¤Ą¦§¨©Ş«¬\u00AD®Ż°±˛ł´µ¶·¸ąş»Ľ˝ľżŔÁÂĂÄĹĆÇČÉĘËĚÍÎĎĐŃŇÓÔŐÖ×ŘŮÚŰÜÝŢßŕáâăäĺćçčéęëěíîďđńňóôőö÷řůúűüýţ˙";

    private static string DekodujCp1250(byte[] b)
    {
        var sb = new System.Text.StringBuilder(b.Length);
        foreach (var x in b)
            sb.Append(x < 0x80 ? (char)x : Cp1250High[x - 0x80]);
        return sb.ToString();
    }

    public static WmsKatalog WczytajLokalny(string sciezka)
    { using var f = File.OpenRead(sciezka); return Parsuj(f); }

    /// <summary>Wbudowany katalog usług WMS (dalvibex.wms jako EmbeddedResource).</summary>
    public static WmsKatalog WczytajKatalog()
    {
        // The manifest resource name must be exactly "dalvibex.wms". Otherwise this throws
        // FileNotFoundException.
        using var s = typeof(WmsKatalog).Assembly.GetManifestResourceStream("dalvibex.wms")
            ?? throw new FileNotFoundException("Wbudowany katalog 'dalvibex.wms' nie został znaleziony (EmbeddedResource).");
        return Parsuj(s);
    }
}
