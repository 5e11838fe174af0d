using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace DalviBex.Rdzen;

/// <summary>Warstwa (typ obiektów) usługi WFS: nazwa typu w zapytaniu, etykieta w oknie wyboru i znak umowny jej punktów.</summary>
public sealed class WarstwaWfs
{
    public required string Typename { get; init; }
    public string Etykieta { get; init; } = "";
    /// <summary>Znak umowny punktów tej warstwy (nazwa z biblioteki znaków); null — znak źródła.</summary>
    public string? Znak { get; init; }
}

/// <summary>
/// Źródło danych WFS (np. osnowa geodezyjna BDSOG, granice PRG): adres usługi, jej warstwy, granice zapytania
/// i sposób nadawania znaków umownych pobranym punktom.
/// </summary>
public sealed class ZrodloWfs
{
    public required string Nazwa { get; init; }
    /// <summary>Adres usługi (bez parametrów GetFeature).</summary>
    public required string Url { get; init; }
    /// <summary>Rejestr, z którego pochodzą dane (np. „BDSOG”); pobrane warstwy noszą go w <see cref="WarstwaRobocza.Rejestr"/>.</summary>
    public string? Rejestr { get; init; }
    public List<WarstwaWfs> Warstwy { get; init; } = [];
    /// <summary>Ile sekund czekać na odpowiedź.</summary>
    public int TimeoutSek { get; init; } = 60;
    /// <summary>Granica liczby obiektów jednej odpowiedzi (COUNT / MAXFEATURES).</summary>
    public int Count { get; init; } = 10000;
    /// <summary>Układ (EPSG) zasięgu podawany, gdy zapytanie nie wskazuje innego; 0 — bez układu (usługa przyjmuje swój).</summary>
    public int Epsg { get; init; }
    /// <summary>Znak umowny punktów bez znaku warstwy.</summary>
    public string? Znak { get; init; }
    /// <summary>Atrybut obiektu, którego wartość wybiera znak z <see cref="Znaki"/>.</summary>
    public string? ZnakAtrybut { get; init; }
    /// <summary>Znaki według wartości atrybutu <see cref="ZnakAtrybut"/>.</summary>
    public Dictionary<string, string>? Znaki { get; init; }
    /// <summary>Atrybut z numerem punktu (pytanie o punkt po numerze).</summary>
    public string AtrybutNumeru { get; init; } = "numer";
    /// <summary>Kolor pobranych obiektów (ARGB).</summary>
    public uint Kolor { get; init; } = 0xFFD00000u;
}

/// <summary>
/// Pobieranie obiektów z usług WFS 2.0.0 i 1.1.0: adresy GetFeature (zasięg w kilku postaciach, pytanie bez zasięgu,
/// pytanie o punkt po numerze) i odczyt odpowiedzi GML do warstwy roboczej.
/// Współrzędne jak w programie: X północna, Y wschodnia; zasięg w zapisie <c>urn:ogc:def:crs:EPSG::n</c> ma kolejność
/// osi N,E, w krótkim zapisie <c>EPSG:n</c> — E,N.
/// </summary>
public static class ImportWfs
{
    /// <summary>Postać zasięgu w zapytaniu — usługi różnie rozumieją BBOX, więc próbuje się kolejnych.</summary>
    public enum PostacBbox
    {
        /// <summary>BBOX=N,E,N,E z układem w zapisie URN.</summary>
        Urn,
        /// <summary>BBOX=E,N,E,N z układem w krótkim zapisie „EPSG:n”.</summary>
        KrotkiEpsg,
        /// <summary>BBOX=N,E,N,E bez układu.</summary>
        BezUkladu,
        /// <summary>Filtr OGC z warunkiem BBOX na obwiedni.</summary>
        Filtr,
    }

    private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;
    private const string Fes = "http://www.opengis.net/fes/2.0";
    private const string Gml32 = "http://www.opengis.net/gml/3.2";

    private static readonly HashSet<string> Geometrie =
    [
        "Point", "MultiPoint", "LineString", "Curve", "MultiCurve", "MultiLineString", "CompositeCurve",
        "Polygon", "Surface", "MultiSurface", "MultiPolygon", "CompositeSurface",
    ];

    /// <summary>GetFeature WFS 2.0.0 dla typów <paramref name="typy"/> w prostokącie N <paramref name="n0"/>…<paramref name="n1"/>,
    /// E <paramref name="e0"/>…<paramref name="e1"/>; <paramref name="epsg"/> null — układ źródła.</summary>
    public static string BudujUrl(ZrodloWfs z, IEnumerable<string> typy, double n0, double e0, double n1, double e1,
        PostacBbox postac, int? epsg)
    {
        // An explicit epsg wins over the source's own; with neither, the request carries no
        // SRSNAME and the BBOX carries no system.
        int? uklad = Uklad(z, epsg);
        var url = Podstawa(z, "2.0.0") + "&TYPENAMES=" + Esc(string.Join(",", typy)) + "&COUNT=" + z.Count;
        if (uklad is int u) url += "&SRSNAME=" + Esc(Urn(u));
        // Only KrotkiEpsg swaps the order to E,N, matching the axis order of the short EPSG:n
        // notation. The default (Urn) appends the URN as a fifth BBOX value after N,E.
        return url + postac switch
        {
            PostacBbox.KrotkiEpsg => "&BBOX=" + Esc(Liczby(e0, n0, e1, n1) + (uklad is int k ? ",EPSG:" + k : "")),
            PostacBbox.BezUkladu => "&BBOX=" + Esc(Liczby(n0, e0, n1, e1)),
            PostacBbox.Filtr => "&FILTER=" + Esc(FiltrBbox(n0, e0, n1, e1, uklad)),
            _ => "&BBOX=" + Esc(Liczby(n0, e0, n1, e1) + (uklad is int k ? "," + Urn(k) : "")),
        };
    }

    /// <summary>GetFeature WFS 1.1.0 dla jednego typu; zasięg N,E z układem w zapisie URN.</summary>
    public static string BudujUrl110(ZrodloWfs z, string typ, double n0, double e0, double n1, double e1, int? epsg)
    {
        int? uklad = Uklad(z, epsg);
        // WFS 1.1.0 uses the singular TYPENAME and MAXFEATURES where 2.0.0 uses TYPENAMES and
        // COUNT.
        var url = Podstawa(z, "1.1.0") + "&TYPENAME=" + Esc(typ) + "&MAXFEATURES=" + z.Count
                  + "&BBOX=" + Esc(Liczby(n0, e0, n1, e1) + (uklad is int u ? "," + Urn(u) : ""));
        return uklad is int s ? url + "&SRSNAME=" + Esc(Urn(s)) : url;
    }

    /// <summary>GetFeature WFS 2.0.0 bez zasięgu, najwyżej <paramref name="count"/> obiektów.</summary>
    public static string BudujUrlBezZasiegu(ZrodloWfs z, IEnumerable<string> typy, int count, int? epsg)
    {
        var url = Podstawa(z, "2.0.0") + "&TYPENAMES=" + Esc(string.Join(",", typy)) + "&COUNT=" + count;
        return Uklad(z, epsg) is int u ? url + "&SRSNAME=" + Esc(Urn(u)) : url;
    }

    /// <summary>
    /// GetFeature WFS 2.0.0 o punkt po numerze (atrybut <see cref="ZrodloWfs.AtrybutNumeru"/>): dokładnie ten numer,
    /// a przy <paramref name="niepelne"/> — numer zawierający podany tekst (bez wielkości liter).
    /// </summary>
    public static string BudujUrlPoNumerze(ZrodloWfs z, string typ, string numer, bool niepelne)
    {
        XNamespace f = Fes;
        // The number is trimmed. In the partial match it is wrapped in '*' wildcards, so "12" also
        // finds "A12-3", and matchCase=false ignores letter case.
        var warunek = niepelne
            ? new XElement(f + "PropertyIsLike", new XAttribute("wildCard", "*"), new XAttribute("singleChar", "?"),
                new XAttribute("escapeChar", "\\"), new XAttribute("matchCase", "false"),
                new XElement(f + "ValueReference", z.AtrybutNumeru), new XElement(f + "Literal", "*" + numer.Trim() + "*"))
            : new XElement(f + "PropertyIsEqualTo",
                new XElement(f + "ValueReference", z.AtrybutNumeru), new XElement(f + "Literal", numer.Trim()));
        var filtr = new XElement(f + "Filter", new XAttribute(XNamespace.Xmlns + "fes", Fes), warunek);
        var url = Podstawa(z, "2.0.0") + "&TYPENAMES=" + Esc(typ) + "&COUNT=" + z.Count
                  + "&FILTER=" + Esc(filtr.ToString(SaveOptions.DisableFormatting));
        // Only the source's own Epsg applies here; 0 leaves the service to answer in its own
        // system.
        return z.Epsg > 0 ? url + "&SRSNAME=" + Esc(Urn(z.Epsg)) : url;
    }

    /// <summary>
    /// Odpowiedź GetFeature jako warstwa robocza <paramref name="nazwa"/>: każdy obiekt z geometrią staje się figurą
    /// z atrybutami prostymi, numerem i kodem — znakiem umownym z <paramref name="znakiTypow"/> (wg typu),
    /// z <paramref name="znaki"/> (wg wartości atrybutu <paramref name="znakAtrybut"/>) albo <paramref name="znak"/>.
    /// Odpowiedź z odmową usługi albo nie-XML daje warstwę pustą (powód w dzienniku).
    /// <paramref name="przelicz"/> — przeliczenie każdej współrzędnej (np. do układu projektu).
    /// </summary>
    public static WarstwaRobocza Parsuj(string gml, string nazwa, string? znak, string? znakAtrybut,
        IReadOnlyDictionary<string, string>? znaki, string? rejestr, IReadOnlyDictionary<string, string>? znakiTypow,
        Func<Wspolrzedna, Wspolrzedna>? przelicz)
    {
        var warstwa = new WarstwaRobocza
        {
            Nazwa = nazwa,
            Rejestr = rejestr,
            ZnakiKatalogowe = true,
            Zrodlo = new ZrodloDanych { Rodzaj = RodzajZrodla.Wlasne, Opis = "WFS: " + nazwa, Data = DateTime.Now.ToString("s", Ci) },
        };
        XDocument dok;
        // A non-XML reply, such as an HTML error page, gives an empty layer and logs its first 200
        // characters instead of throwing.
        try { dok = XDocument.Parse(gml); }
        catch (XmlException ex)
        {
            Dziennik.Zapisz($"WFS „{nazwa}”: odpowiedź nie jest XML-em ({ex.Message}): {Poczatek(gml)}");
            return warstwa;
        }
        var korzen = dok.Root!;
        // Both the ExceptionReport root and the ServiceExceptionReport root count as a refusal.
        // The logged reason joins the text of all leaf elements.
        if (korzen.Name.LocalName is "ExceptionReport" or "ServiceExceptionReport")
        {
            Dziennik.Zapisz($"WFS „{nazwa}”: usługa odmówiła — " +
                            string.Join(" ", korzen.Descendants().Where(e => !e.HasElements).Select(e => e.Value.Trim())));
            return warstwa;
        }
        // Objects without a recognised geometry are skipped, so the logged count can be lower than
        // the number of members.
        foreach (var obiekt in Obiekty(korzen))
            if (Figura(obiekt, znak, znakAtrybut, znaki, znakiTypow, przelicz) is { } f)
                warstwa.Featury.Add(f);
        Dziennik.Diag($"WFS „{nazwa}”: {warstwa.Featury.Count} obiektów");
        return warstwa;
    }

    /// <summary>Zostawia figury mające choć część obwiedni w prostokącie; oddaje, ile zostało i ile usunięto.</summary>
    public static (int WProstokacie, int Poza) Przytnij(WarstwaRobocza w, double n0, double e0, double n1, double e1)
    {
        // A figure is kept when its bounding box overlaps the window. For example, X 100–200
        // against n0=150, n1=300 stays because 200 ≥ 150. Figures with no points are always
        // removed.
        int poza = w.Featury.RemoveAll(f =>
        {
            var p = f.ListyPunktow().SelectMany(l => l).ToList();
            return p.Count == 0 || p.Max(x => x.X) < n0 || p.Min(x => x.X) > n1 || p.Max(x => x.Y) < e0 || p.Min(x => x.Y) > e1;
        });
        return (w.Featury.Count, poza);
    }

    /// <summary>Dopisuje do warstwy figury, których jeszcze w niej nie ma (ten sam gml:id albo ta sama geometria i rodzaj); oddaje liczbę dopisanych.</summary>
    public static int DopiszBezPowtorek(WarstwaRobocza cel, IEnumerable<WorkFeature> nowe)
    {
        var id = cel.Featury.Select(f => f.GmlId).Where(g => !string.IsNullOrEmpty(g)).ToHashSet(StringComparer.Ordinal);
        var geometrie = cel.Featury.Select(Klucz).ToHashSet(StringComparer.Ordinal);
        int n = 0;
        // The input is materialised first, so nowe may be a view over cel.Featury without the list
        // changing during enumeration.
        foreach (var f in nowe.ToList())
        {
            // A figure with a gml:id is compared by id only; one without an id is compared by its
            // geometry key.
            if (!string.IsNullOrEmpty(f.GmlId) ? !id.Add(f.GmlId) : !geometrie.Add(Klucz(f))) continue;
            // The geometry key is recorded for figures with an id too, so a later figure without
            // an id but with the same geometry is skipped.
            geometrie.Add(Klucz(f));
            cel.Featury.Add(f);
            n++;
        }
        return n;
    }

    /// <summary>Układ (EPSG) danych odpowiedzi z pierwszego atrybutu <c>srsName</c>; null, gdy go nie ma.</summary>
    public static int? EpsgDanych(string gml)
    {
        // The digits must close the attribute value: both "urn:ogc:def:crs:EPSG::2180" and
        // "EPSG:2180" give 2180. The first srsName that matches is used.
        var m = Regex.Match(gml, "srsName\\s*=\\s*\"[^\"]*?EPSG[^\"\\d]*(\\d+)\"", RegexOptions.IgnoreCase);
        return m.Success ? int.Parse(m.Groups[1].Value, Ci) : null;
    }

    /// <summary>Przelicza wszystkie wierzchołki warstwy z układu <paramref name="zEpsg"/> do <paramref name="doEpsg"/> (EPSG 2176–2180).</summary>
    public static void Przelicz(WarstwaRobocza w, int zEpsg, int doEpsg)
    {
        if (zEpsg == doEpsg) return;
        foreach (var l in w.Featury.SelectMany(f => f.ListyPunktow()))
            for (int i = 0; i < l.Count; i++)
            {
                var (lat, lon) = TransformacjaPL.DoWgs84Epsg(l[i], zEpsg);
                // The conversion goes through WGS84 latitude and longitude. The height is carried
                // over unchanged from the original point.
                l[i] = TransformacjaPL.DoPlaskichEpsg(lat, lon, doEpsg) with { H = l[i].H };
            }
    }

    // ------------------------------------------------------------------ adresy

    private static int? Uklad(ZrodloWfs z, int? epsg) => epsg ?? (z.Epsg > 0 ? z.Epsg : null);

    /// <summary>
    /// Parameters are joined with '?' or '&amp;' depending on the address: "…/wfs" gets '?',
    /// "…/wfs?map=a" gets '&amp;', and an address already ending in '?' or '&amp;' gets nothing.
    /// </summary>
    private static string Podstawa(ZrodloWfs z, string wersja) =>
        z.Url + (z.Url.Contains('?') ? (z.Url.EndsWith('?') || z.Url.EndsWith('&') ? "" : "&") : "?")
        + "SERVICE=WFS&VERSION=" + wersja + "&REQUEST=GetFeature";

    private static string Urn(int epsg) => "urn:ogc:def:crs:EPSG::" + epsg.ToString(Ci);

    /// <summary>
    /// At most three decimals, with trailing zeros dropped: 12.3456 gives "12.346" and 12.5 gives
    /// "12.5". The invariant culture keeps a dot as the decimal sign, since commas separate BBOX
    /// values.
    /// </summary>
    private static string Liczby(params double[] v) => string.Join(",", v.Select(x => x.ToString("0.###", Ci)));

    /// <summary>
    /// Commas, colons and XML markup are escaped too, so filters and URN systems travel as single
    /// parameter values.
    /// </summary>
    private static string Esc(string s) => Uri.EscapeDataString(s);

    private static string FiltrBbox(double n0, double e0, double n1, double e1, int? uklad)
    {
        XNamespace f = Fes, g = Gml32;
        var obwiednia = new XElement(g + "Envelope",
            new XElement(g + "lowerCorner", n0.ToString("0.###", Ci) + " " + e0.ToString("0.###", Ci)),
            new XElement(g + "upperCorner", n1.ToString("0.###", Ci) + " " + e1.ToString("0.###", Ci)));
        if (uklad is int u) obwiednia.Add(new XAttribute("srsName", Urn(u)));
        return new XElement(f + "Filter", new XAttribute(XNamespace.Xmlns + "fes", Fes), new XAttribute(XNamespace.Xmlns + "gml", Gml32),
            new XElement(f + "BBOX", obwiednia)).ToString(SaveOptions.DisableFormatting);
    }

    // ------------------------------------------------------------------ odczyt

    /// <summary>Elementy obiektów odpowiedzi: dzieci <c>member</c>, <c>featureMember</c> i <c>featureMembers</c>.</summary>
    private static IEnumerable<XElement> Obiekty(XElement korzen) =>
        korzen.Descendants().Where(e => e.Parent?.Name.LocalName is "member" or "featureMember" or "featureMembers"
                                        && e.Parent.Parent?.Name.LocalName is "FeatureCollection" or "member" or "additionalObjects"
                                        && !Geometrie.Contains(e.Name.LocalName));

    private static WorkFeature? Figura(XElement obiekt, string? znak, string? znakAtrybut, IReadOnlyDictionary<string, string>? znaki,
        IReadOnlyDictionary<string, string>? znakiTypow, Func<Wspolrzedna, Wspolrzedna>? przelicz)
    {
        // Only the first geometry in document order is read; any further geometry properties of
        // the object are ignored.
        var geom = obiekt.Descendants().FirstOrDefault(e => Geometrie.Contains(e.Name.LocalName));
        if (geom is null) return null;
        // The nearest srsName on the geometry or its ancestors wins; otherwise the first one
        // anywhere in the document is used.
        var srs = geom.AncestorsAndSelf().Select(a => (string?)a.Attribute("srsName")).FirstOrDefault(s => s != null)
                  ?? obiekt.Document?.Root?.Descendants().Select(a => (string?)a.Attribute("srsName")).FirstOrDefault(s => s != null);
        // Only the short EPSG:n form is read as E,N and swapped. URN and every other form are
        // taken as N,E.
        bool en = srs != null && Regex.IsMatch(srs.Trim(), @"^EPSG:\d+$", RegexOptions.IgnoreCase);
        List<Wspolrzedna> Czytaj(XElement nosnik)
        {
            var wynik = new List<Wspolrzedna>();
            foreach (var e in nosnik.DescendantsAndSelf().Where(d => d.Name.LocalName is "pos" or "posList" or "coordinates"))
            {
                if (e.Name.LocalName == "coordinates")
                {
                    // GML 2 coordinates: tuples are separated by whitespace and values within a
                    // tuple by commas. Tuples with fewer than two values are skipped.
                    foreach (var para in e.Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                        if (para.Split(',') is { Length: >= 2 } c)
                            wynik.Add(Punkt(Liczba(c[0]), Liczba(c[1]), c.Length > 2 ? Liczba(c[2]) : null));
                    continue;
                }
                var s = e.Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(v => Liczba(v)).ToArray();
                // A pos holds one point, so its dimension is its own value count. A posList takes
                // srsDimension from itself or the nearest ancestor, otherwise 2. For example, "1 2
                // 3 4 5 6" with srsDimension 3 gives two points with heights 3 and 6.
                int wymiar = e.Name.LocalName == "pos" ? Math.Max(2, s.Length)
                    : e.AncestorsAndSelf().Select(a => (string?)a.Attribute("srsDimension")).FirstOrDefault(v => v != null) is { } d
                      && int.TryParse(d, out var dw) && dw >= 2 ? dw : 2;
                for (int i = 0; i + 1 < s.Length; i += wymiar)
                    wynik.Add(Punkt(s[i], s[i + 1], wymiar >= 3 && i + 2 < s.Length ? s[i + 2] : null));
            }
            return wynik;
        }
        Wspolrzedna Punkt(double a, double b, double? h)
        {
            var w = en ? new Wspolrzedna(b, a, h) : new Wspolrzedna(a, b, h);
            // The height is restored after przelicz, so a conversion that changes or drops it
            // never alters the stored height.
            return przelicz is null ? w : przelicz(w) with { H = h };
        }

        var f = new WorkFeature();
        var nazwa = geom.Name.LocalName;
        if (nazwa is "Point" or "MultiPoint")
        {
            f.Rodzaj = nazwa == "Point" ? RodzajFeatury.Punkt : RodzajFeatury.MultiPunkt;
            f.Pierscienie = [Czytaj(geom)];
        }
        else if (nazwa is "Polygon" or "Surface" or "MultiSurface" or "MultiPolygon" or "CompositeSurface")
        {
            f.Rodzaj = nazwa is "Polygon" or "Surface" ? RodzajFeatury.Wielokat : RodzajFeatury.MultiPowierzchniowy;
            // Exterior and interior rings each become a separate list; rings with fewer than three
            // points are dropped.
            f.Pierscienie = geom.Descendants().Where(e => e.Name.LocalName is "LinearRing" or "Ring").Select(Czytaj)
                .Where(l => l.Count > 2).ToList();
        }
        else
        {
            // Only the outermost LineString or Curve is read, so segments nested inside a Curve
            // are not counted twice. Parts with fewer than two points are dropped.
            var czesci = geom.DescendantsAndSelf().Where(e => e.Name.LocalName is "LineString" or "Curve"
                                                             && e.Ancestors().TakeWhile(a => a != geom).All(a => a.Name.LocalName is not ("LineString" or "Curve")))
                .Select(Czytaj).Where(l => l.Count > 1).ToList();
            // More than one part makes a multi-line even when the geometry is a CompositeCurve or
            // Curve.
            f.Rodzaj = czesci.Count > 1 || nazwa is "MultiCurve" or "MultiLineString" ? RodzajFeatury.MultiLiniowy : RodzajFeatury.Linia;
            f.Pierscienie = czesci;
        }
        if (f.Pierscienie.Count == 0 || f.Pierscienie[0].Count == 0) return null;
        if (f.Rodzaj == RodzajFeatury.Punkt) f.H = f.Punkty[0].H;

        // The attribute is matched by local name, so gml:id is found whatever prefix the reply
        // uses.
        f.GmlId = obiekt.Attributes().FirstOrDefault(a => a.Name.LocalName == "id")?.Value;
        var atrybuty = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only leaf children with text become attributes. The first occurrence of a repeated name
        // wins, and boundedBy is left out.
        foreach (var e in obiekt.Elements().Where(e => !e.HasElements && e.Name.LocalName != "boundedBy"))
            if (e.Value.Trim() is { Length: > 0 } v) atrybuty.TryAdd(e.Name.LocalName, v);
        var typ = obiekt.Name.LocalName;
        // The type name always overwrites any attribute of the same name.
        atrybuty["warstwa"] = typ;
        f.Atrybuty = atrybuty;
        // An attribute named numer or nr, in any letter case, is preferred; otherwise the first
        // one whose name starts with numer is used.
        f.Numer = atrybuty.FirstOrDefault(a => a.Key.Equals("numer", StringComparison.OrdinalIgnoreCase)
                                               || a.Key.Equals("nr", StringComparison.OrdinalIgnoreCase)).Value
                  ?? atrybuty.FirstOrDefault(a => a.Key.StartsWith("numer", StringComparison.OrdinalIgnoreCase)).Value;
        // Keys of znakiTypow may carry a namespace prefix; they are compared without it, ignoring
        // case.
        string? znakObiektu = znakiTypow?.FirstOrDefault(k => BezPrzedrostka(k.Key).Equals(typ, StringComparison.OrdinalIgnoreCase)).Value;
        if (znakObiektu is null && znakAtrybut != null && znaki != null && atrybuty.TryGetValue(znakAtrybut, out var wartosc))
            znaki.TryGetValue(wartosc, out znakObiektu);
        // Point figures take the type's sign first, then the attribute-value sign, then the source
        // sign, then the type name. Other figures always get the type name.
        f.Kod = f.TypPunktowy ? znakObiektu ?? znak ?? typ : typ;
        return f;
    }

    /// <summary>
    /// A name without a colon is returned whole, since LastIndexOf gives -1.
    /// </summary>
    private static string BezPrzedrostka(string nazwa) => nazwa[(nazwa.LastIndexOf(':') + 1)..];

    /// <summary>
    /// A non-numeric value throws FormatException, which Parsuj does not catch.
    /// </summary>
    private static double Liczba(string s) => double.Parse(s, NumberStyles.Float, Ci);

    /// <summary>
    /// The key is the kind plus coordinates rounded to 0.001, with heights ignored; figures
    /// differing only from the fourth decimal on share a key.
    /// </summary>
    private static string Klucz(WorkFeature f) => f.Rodzaj + ":" + string.Join(";",
        f.ListyPunktow().Select(l => string.Join(" ", l.Select(p => p.X.ToString("0.###", Ci) + "," + p.Y.ToString("0.###", Ci)))));

    private static string Poczatek(string s) => s.Length <= 200 ? s : s[..200] + "…";
}
