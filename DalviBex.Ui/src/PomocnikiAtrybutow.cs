using System.Xml.Linq;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Pamięć atrybutów: ostatnie wartości zapisane w oknie atrybutów dla klasy obiektu (w tej sesji) —
/// podpowiedź dla następnego obiektu tej klasy.
/// </summary>
public static class PamiecAtrybutow
{
    /// <summary>
    /// The key includes the base, so the same class and attribute names in different bases are
    /// remembered separately. The data is static and lasts only for the process.
    /// </summary>
    private static readonly Dictionary<(string Baza, string Klasa, string Atrybut), string> Wartosci = [];

    /// <summary>Zapamiętuje niepuste wartości zapisanych atrybutów.</summary>
    public static void Zapamietaj(string baza, string klasa, IReadOnlyDictionary<string, string> wartosci)
    {
        // Values are trimmed. Blank values are skipped so they never erase a remembered value; a
        // later non-empty value replaces the earlier one.
        foreach (var (atrybut, wartosc) in wartosci)
            if (wartosc.Trim().Length > 0) Wartosci[(baza, klasa, atrybut)] = wartosc.Trim();
    }

    /// <summary>Ostatnio zapisana wartość atrybutu klasy; null, gdy jej nie ma.</summary>
    public static string? Podpowiedz(string baza, string klasa, string atrybut) =>
        Wartosci.GetValueOrDefault((baza, klasa, atrybut));
}

/// <summary>Rozpoznanie obiektów założonych w programie.</summary>
public static class OperacjeEdycji
{
    /// <summary>Obiekt założony w programie (lokalny id z <see cref="MennicaWersji"/>) — nie ma wersji w ośrodku.</summary>
    public static bool NaszObiekt(ObiektGml o) => MennicaWersji.Wlasny(o.Id.LokalnyId);
}

/// <summary>Opis geometrii obiektu tak, jak zapisano ją w pliku GML.</summary>
public static class OpisGeometrii
{
    private static readonly HashSet<string> Geometrie =
    [
        "Point", "LineString", "Curve", "Polygon", "Surface", "MultiPoint", "MultiCurve", "MultiSurface",
        "CompositeCurve", "CompositeSurface", "OrientableCurve", "MultiGeometry",
    ];

    /// <summary>Np. „gml:Polygon (2 pierścienie, 15 wierzchołków, EPSG:2178)”; pusty, gdy obiekt nie ma geometrii.</summary>
    public static string Opisz(XElement obiekt)
    {
        // Only outermost geometries are listed. A GML geometry whose parent is another GML element
        // (e.g. a Polygon under a MultiSurface member) is counted within its container.
        var geometrie = obiekt.Descendants().Where(e => e.Name.Namespace == Ns.Gml && Geometrie.Contains(e.Name.LocalName)
            && (e.Parent is null || e.Parent.Name.Namespace != Ns.Gml)).ToList();
        return string.Join("; ", geometrie.Select(g =>
        {
            // Rings are matched by local name in any namespace.
            int pierscienie = g.Descendants().Count(e => e.Name.LocalName is "exterior" or "interior");
            // A pos counts as one vertex. A posList counts its whitespace-separated numbers
            // divided by srsDimension (default 2): "1 2 3 4 5 6" is 3 vertices, or 2 with
            // srsDimension="3".
            int wierzcholki = g.Descendants(Ns.Gml + "pos").Count()
                + g.Descendants(Ns.Gml + "posList").Sum(p => p.Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length
                                                               / ((int?)p.Attribute("srsDimension") ?? 2));
            int luki = g.Descendants().Count(e => e.Name.LocalName is "Arc" or "ArcString" or "Circle");
            var czesci = new List<string>();
            if (pierscienie > 0) czesci.Add(Polszczyzna.DoMowy(pierscienie, "pierścień", "pierścienie", "pierścieni"));
            if (luki > 0) czesci.Add(Polszczyzna.DoMowy(luki, "łuk", "łuki", "łuków"));
            czesci.Add(Polszczyzna.DoMowy(wierzcholki, "wierzchołek", "wierzchołki", "wierzchołków"));
            // The code is the last segment after ':' or '/': "urn:ogc:def:crs:EPSG::2178" gives
            // 2178. An empty last segment adds nothing.
            if (((string?)g.Attribute("srsName"))?.Split(':', '/').LastOrDefault() is { Length: > 0 } uklad) czesci.Add("EPSG:" + uklad);
            return $"gml:{g.Name.LocalName} ({string.Join(", ", czesci)})";
        }));
    }
}

/// <summary>
/// Własne kolory wypełnienia obiektów powierzchniowych (redakcja użytkownika, niezależna od danych GML),
/// pamiętane dla tożsamości obiektu — jak <see cref="EtykietyUkryte"/>.
/// </summary>
public static class WypelnieniaWlasne
{
    private static readonly Dictionary<Tozsamosc, uint> Kolory = [];

    /// <summary>Dzieje się po każdej zmianie kolorów.</summary>
    public static event Action? Zmieniono;

    /// <summary>Kolor wypełnienia obiektu (ARGB); null — wypełnienie jak w symbolizacji.</summary>
    public static uint? Kolor(ObiektGml o) => Kolory.TryGetValue(o.Tozsamosc, out var k) ? k : null;

    /// <summary>Ustawia albo (null) zdejmuje kolor wypełnienia obiektu.</summary>
    public static void Ustaw(ObiektGml o, uint? kolor)
    {
        // The event fires on every set, but removing a colour that was never set returns without
        // firing.
        if (kolor is { } k) Kolory[o.Tozsamosc] = k;
        else if (!Kolory.Remove(o.Tozsamosc)) return;
        Zmieniono?.Invoke();
    }
}
