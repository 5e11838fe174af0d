// ZAŚLEPKA powiatowej/krajowej usługi WFS (np. osnowa, granice), z której DalviBex pobiera obiekty do warstwy
// (MainWindow.PobierzZWfs → ImportWfs.BudujUrl*/Parsuj). Odpowiada obiektami z plików *.gml folderu danych.
// GetFeature: TYPENAMES (2.0) / TYPENAME (1.x); BBOX=a,b,c,d[,crs]; FILTER (OGC Filter: And, Or, PropertyIsEqualTo,
// PropertyIsLike, BBOX); COUNT/MAXFEATURES.
// Współrzędne w plikach czytane są jako N E (X Y geodezyjne). Kolejność osi zasięgu: E,N gdy układ podano krótko „EPSG:n”,
// w każdym innym razie (urn:ogc:def:crs:EPSG::n, http://www.opengis.net/def/crs/EPSG/0/n, bez układu) N,E.
// Zaślepka nie przelicza układów: pytanie w innym układzie niż dane kończy się ExceptionReport (400).
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace DalviBex.Zaslepki;

/// <summary>Zaślepka WFS 1.1.0/2.0.0: GetFeature na obiektach z lokalnych plików GML.</summary>
public static class Wfs
{
    /// <summary>Obiekt z pliku: element, nazwa typu bez przedrostka, obwiednia w N/E i układ pliku.</summary>
    private sealed record Obiekt(XElement El, (double MinN, double MinE, double MaxN, double MaxE) O, int? Epsg, XElement Korzen)
    {
        public string Typ => El.Name.LocalName;
    }

    private static readonly XNamespace Ows = "http://www.opengis.net/ows/1.1";

    public static void Obsluz(HttpListenerContext ctx, Dictionary<string, string> p)
    {
        string wersja = p.GetValueOrDefault("VERSION", "2.0.0");
        try
        {
            // Only GetFeature is answered. GetCapabilities and DescribeFeatureType, which a WFS
            // server has to offer, end here in an OperationNotSupported report with status 400.
            if (!p.GetValueOrDefault("REQUEST", "").Equals("GetFeature", StringComparison.OrdinalIgnoreCase))
                throw new BladUslugi("OperationNotSupported", "REQUEST: GetFeature");
            Obiekty(ctx, Wczytaj(), p, wersja);
        }
        catch (BladUslugi b)
        {
            var raport = new XElement(Ows + "ExceptionReport", new XAttribute(XNamespace.Xmlns + "ows", Ows), new XAttribute("version", wersja),
                new XElement(Ows + "Exception", new XAttribute("exceptionCode", b.Kod), new XElement(Ows + "ExceptionText", b.Message)));
            Program.Tekst(ctx, 400, "text/xml", raport.ToString());
        }
    }

    /// <summary>Obiekty wszystkich plików GML folderu danych (czytane przy każdym pytaniu, więc zmiany plików widać od razu).</summary>
    private static List<Obiekt> Wczytaj()
    {
        var wynik = new List<Obiekt>();
        foreach (var plik in Directory.GetFiles(Program.Dane, "*.gml"))
        {
            var korzen = XDocument.Load(plik).Root!;
            int? epsg = Program.Epsg(korzen.DescendantsAndSelf().Attributes("srsName").FirstOrDefault()?.Value);
            var elementy = korzen.Descendants().Where(e => e.Parent!.Name.LocalName is "featureMember" or "member" or "featureMembers").ToList();
            if (elementy.Count == 0) elementy = korzen.Elements().Where(e => e.Attributes().Any(a => a.Name.LocalName == "id")).ToList();
            wynik.AddRange(elementy.Select(el => new Obiekt(el, Obwiednia(el), epsg, korzen)));
        }
        return wynik;
    }

    /// <summary>Obwiednia wszystkich współrzędnych obiektu (pos, posList, lowerCorner/upperCorner).</summary>
    private static (double, double, double, double) Obwiednia(XElement el)
    {
        double minN = double.MaxValue, minE = double.MaxValue, maxN = double.MinValue, maxE = double.MinValue;
        foreach (var w in el.Descendants().Where(d => d.Name.LocalName is "pos" or "posList" or "lowerCorner" or "upperCorner"))
        {
            var wymiar = w.AncestorsAndSelf().Select(a => (string?)a.Attribute("srsDimension")).FirstOrDefault(a => a != null);
            int krok = int.TryParse(wymiar, out int d) ? d : 2;
            var liczby = w.Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i + 1 < liczby.Length; i += krok)
            {
                double n = Program.Liczba(liczby[i]), e = Program.Liczba(liczby[i + 1]);
                minN = Math.Min(minN, n); maxN = Math.Max(maxN, n); minE = Math.Min(minE, e); maxE = Math.Max(maxE, e);
            }
        }
        return (minN, minE, maxN, maxE);
    }

    private static string BezPrzedrostka(string nazwa) => nazwa[(nazwa.LastIndexOfAny([':', '/', '@']) + 1)..];

    /// <summary>Zasięg (minN, minE, maxN, maxE) z czterech liczb w kolejności osi wynikającej z zapisu układu.</summary>
    private static (double, double, double, double) Zasieg(double[] b, string? uklad, List<Obiekt> obiekty)
    {
        Sprawdz(uklad, obiekty);
        bool en = uklad != null && Regex.IsMatch(uklad.Trim(), @"^EPSG:\d+$", RegexOptions.IgnoreCase);
        return en ? (b[1], b[0], b[3], b[2]) : (b[0], b[1], b[2], b[3]);
    }

    /// <summary>Odmowa, gdy pytanie jest w innym układzie niż dane (zaślepka nie przelicza).</summary>
    private static void Sprawdz(string? uklad, List<Obiekt> obiekty)
    {
        int? pytany = Program.Epsg(uklad), danych = obiekty.Select(o => o.Epsg).FirstOrDefault(e => e != null);
        if (pytany != null && danych != null && pytany != danych)
            throw new BladUslugi("InvalidParameterValue", $"dane zaślepki są w EPSG:{danych}, pytanie w EPSG:{pytany} (zaślepka nie przelicza układów)");
    }

    private static void Obiekty(HttpListenerContext ctx, List<Obiekt> obiekty, Dictionary<string, string> p, string wersja)
    {
        bool v2 = wersja.StartsWith('2');
        var typy = (p.GetValueOrDefault("TYPENAMES") ?? p.GetValueOrDefault("TYPENAME") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries).Select(t => BezPrzedrostka(t.Trim('(', ')', ' '))).ToList();
        var znane = obiekty.Select(o => o.Typ).Distinct().ToList();
        if (typy.Count == 0 || typy.Except(znane, StringComparer.OrdinalIgnoreCase).Any())
            throw new BladUslugi("InvalidParameterValue", $"TYPENAMES={string.Join(",", typy)}; są typy: {string.Join(", ", znane)}");
        Sprawdz(p.GetValueOrDefault("SRSNAME"), obiekty);
        var wybrane = obiekty.Where(o => typy.Contains(o.Typ, StringComparer.OrdinalIgnoreCase));
        if (p.GetValueOrDefault("BBOX") is { Length: > 0 } bbox)
        {
            var cz = bbox.Split(',');
            var z = Zasieg(Program.Zasieg(bbox), cz.Length > 4 ? cz[4] : p.GetValueOrDefault("SRSNAME"), obiekty);
            wybrane = wybrane.Where(o => Przecina(o, z));
        }
        if (p.GetValueOrDefault("FILTER") is { Length: > 0 } filtr)
        {
            XElement f;
            try { f = XElement.Parse(filtr); } catch (System.Xml.XmlException ex) { throw new BladUslugi("InvalidParameterValue", "FILTER: " + ex.Message); }
            wybrane = wybrane.Where(o => Spelnia(f, o, obiekty)).ToList();
        }
        var lista = wybrane.ToList();
        // STARTINDEX is never read, so unlike a WFS 2.0 server this stub cannot page. Every
        // request starts at the first matching object, and numberMatched counts all matches before
        // the limit.
        var zwracane = int.TryParse(p.GetValueOrDefault("COUNT") ?? p.GetValueOrDefault("MAXFEATURES"), out int limit) && limit >= 0 ? lista.Take(limit).ToList() : lista;

        XNamespace wfs = v2 ? "http://www.opengis.net/wfs/2.0" : "http://www.opengis.net/wfs";
        XNamespace gml = obiekty.FirstOrDefault()?.Korzen.GetNamespaceOfPrefix("gml") ?? (v2 ? "http://www.opengis.net/gml/3.2" : "http://www.opengis.net/gml");
        var kolekcja = new XElement(wfs + "FeatureCollection", new XAttribute(XNamespace.Xmlns + "wfs", wfs), new XAttribute(XNamespace.Xmlns + "gml", gml),
            new XAttribute("timeStamp", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")));
        foreach (var a in obiekty.Select(o => o.Korzen).Distinct().SelectMany(k => k.Attributes()).Where(a => a.IsNamespaceDeclaration))
            if (kolekcja.Attribute(a.Name) == null && kolekcja.GetPrefixOfNamespace(a.Value) == null) kolekcja.Add(new XAttribute(a));
        if (v2) kolekcja.Add(new XAttribute("numberMatched", lista.Count), new XAttribute("numberReturned", zwracane.Count));
        else kolekcja.Add(new XAttribute("numberOfFeatures", zwracane.Count));
        // Each object is copied from its file as it stands. PROPERTYNAME and OUTPUTFORMAT are
        // ignored, so all properties come back in the file's GML, where a WFS server would return
        // only the requested properties.
        kolekcja.Add(zwracane.Select(o => new XElement(v2 ? wfs + "member" : gml + "featureMember", new XElement(o.El))));
        Program.Tekst(ctx, 200, v2 ? "application/gml+xml; version=3.2" : "text/xml; subtype=gml/3.1.1",
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + kolekcja);
    }

    private static bool Przecina(Obiekt o, (double minN, double minE, double maxN, double maxE) z) =>
        o.O.MinN <= z.maxN && o.O.MaxN >= z.minN && o.O.MinE <= z.maxE && o.O.MaxE >= z.minE;

    /// <summary>Czy obiekt spełnia warunek filtra OGC (FES 1.1/2.0).</summary>
    private static bool Spelnia(XElement w, Obiekt o, List<Obiekt> obiekty)
    {
        var dzieci = w.Elements().ToList();
        switch (w.Name.LocalName)
        {
            case "Filter" or "And": return dzieci.All(d => Spelnia(d, o, obiekty));
            case "Or": return dzieci.Any(d => Spelnia(d, o, obiekty));
            case "PropertyIsEqualTo":
                bool wielkie = (string?)w.Attribute("matchCase") != "false";
                // Values are compared as text, so a number written differently than in the file
                // (10 against 10.0) does not match. A comparison of numeric values would treat
                // them as equal.
                return Wartosci(w, o).Any(v => string.Equals(v, Literal(w), wielkie ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase));
            case "PropertyIsLike":
                string wzor = Wzorzec(Literal(w), (string?)w.Attribute("wildCard") ?? "*", (string?)w.Attribute("singleChar") ?? "?",
                    (string?)w.Attribute("escapeChar") ?? (string?)w.Attribute("escape") ?? "\\");
                var opcje = (string?)w.Attribute("matchCase") == "false" ? RegexOptions.IgnoreCase : RegexOptions.None;
                return Wartosci(w, o).Any(v => Regex.IsMatch(v, wzor, opcje));
            case "BBOX":
                var obw = w.Descendants().First(d => d.Name.LocalName == "Envelope");
                var rogi = obw.Elements().Where(e => e.Name.LocalName is "lowerCorner" or "upperCorner")
                    .SelectMany(e => e.Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).Select(Program.Liczba).ToArray();
                if (rogi.Length != 4) throw new BladUslugi("InvalidParameterValue", "BBOX filtra: lowerCorner i upperCorner po 2 liczby");
                return Przecina(o, Zasieg(rogi, (string?)obw.Attribute("srsName"), obiekty));
            default:
                // Not, PropertyIsLessThan, PropertyIsBetween and the other FES operators end in
                // OperationProcessingFailed here, while a filter-capable WFS evaluates them.
                throw new BladUslugi("OperationProcessingFailed", "zaślepka nie obsługuje warunku " + w.Name.LocalName);
        }
    }

    private static string Literal(XElement w) => w.Elements().FirstOrDefault(e => e.Name.LocalName == "Literal")?.Value ?? "";

    /// <summary>Wartości właściwości (PropertyName/ValueReference, ostatni człon ścieżki) — elementy i atrybuty obiektu o tej nazwie.</summary>
    private static IEnumerable<string> Wartosci(XElement w, Obiekt o)
    {
        var nazwa = BezPrzedrostka(w.Elements().First(e => e.Name.LocalName is "PropertyName" or "ValueReference").Value.Trim());
        return o.El.Descendants().Where(d => d.Name.LocalName == nazwa).Select(d => d.Value.Trim())
            .Concat(o.El.DescendantsAndSelf().Attributes().Where(a => a.Name.LocalName == nazwa).Select(a => a.Value));
    }

    /// <summary>Wzorzec PropertyIsLike zamieniony na wyrażenie regularne dopasowujące całą wartość.</summary>
    private static string Wzorzec(string wzor, string dowolne, string jeden, string ucieczka)
    {
        var sb = new System.Text.StringBuilder("^");
        for (int i = 0; i < wzor.Length; i++)
        {
            string z = wzor[i].ToString();
            if (z == ucieczka && i + 1 < wzor.Length) sb.Append(Regex.Escape(wzor[++i].ToString()));
            else sb.Append(z == dowolne ? ".*" : z == jeden ? "." : Regex.Escape(z));
        }
        return sb.Append('$').ToString();
    }
}
