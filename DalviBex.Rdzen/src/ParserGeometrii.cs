using System.Globalization;
using System.Xml.Linq;

namespace DalviBex.Rdzen;

/// <summary>
/// Odczyt geometrii GML 3.2 obiektu: <c>Point</c>, <c>LineString</c>, <c>Curve</c> z segmentami
/// (<c>LineStringSegment</c>, <c>Arc</c>, <c>ArcString</c>), <c>LinearRing</c>, <c>Ring</c>,
/// <c>Polygon</c>/<c>Surface</c>/<c>PolygonPatch</c> i ich odmiany <c>Multi…</c>/<c>Composite…</c>.
/// Dla elementu obiektu (albo jego właściwości) czytana jest pierwsza geometria w dokumencie;
/// element z przestrzeni GML jest czytany wprost. Współrzędne: X północna, Y wschodnia,
/// trzecia współrzędna (<c>srsDimension="3"</c>) to wysokość.
/// </summary>
public static class ParserGeometrii
{
    private static readonly XNamespace G = Ns.Gml;

    /// <summary>
    /// LinearRing and Ring are listed as areas, so a bare ring is classified as a surface.
    /// </summary>
    private static readonly HashSet<string> Powierzchnie =
        ["Polygon", "Surface", "PolygonPatch", "CompositeSurface", "MultiSurface", "MultiPolygon", "LinearRing", "Ring"];
    private static readonly HashSet<string> Linie =
        ["LineString", "Curve", "OrientableCurve", "CompositeCurve", "MultiCurve", "MultiLineString"];
    private static readonly HashSet<string> Punkty = ["Point", "MultiPoint"];

    /// <summary>Elementy, z których każdy daje jedną część geometrii.</summary>
    private static readonly HashSet<string> Nosniki = ["Point", "LineString", "LinearRing", "Ring", "Curve"];

    /// <summary>Wszystkie wierzchołki geometrii (płaskie), łuki przez swoje punkty zapisane w pliku.</summary>
    public static List<Wspolrzedna> Wspolrzedne(XElement el) =>
        Czesci(el, false).SelectMany(c => c.Punkty).Select(p => p.Wsp).ToList();

    /// <summary>Wszystkie wierzchołki geometrii z wysokością z trzeciej współrzędnej (gdy jest).</summary>
    public static List<Wspolrzedna> WspolrzedneZ(XElement el) =>
        Czesci(el, false).SelectMany(c => c.Punkty).Select(p => p.Wsp with { H = p.Z }).ToList();

    /// <summary>
    /// Części geometrii w kolejności dokumentu: punkt, linia albo pierścień (<c>Wewnetrzny</c> dla
    /// <c>gml:interior</c>), z wierzchołkami zapisanymi w pliku i ich wysokością <c>Z</c>.
    /// </summary>
    public static List<(bool Wewnetrzny, List<(Wspolrzedna Wsp, double? Z)> Punkty)> CzesciGeometrii(XElement el) =>
        Czesci(el, false).Select(c => (c.Wewnetrzny, c.Punkty)).ToList();

    /// <summary>To samo co <see cref="CzesciGeometrii"/>, z wierzchołkiem nazwanym <c>W</c>.</summary>
    public static List<(bool Wewnetrzny, List<(Wspolrzedna W, double? Z)> Punkty)> CzesciWspolrzednych(XElement el) =>
        CzesciGeometrii(el);

    /// <summary>
    /// Pierścienie (zewnętrzne i wewnętrzne) geometrii albo sam pierścień <c>gml:exterior</c>/<c>gml:interior</c>;
    /// łuki są zagęszczone cięciwami (<see cref="LukiGeometrii.PunktyLuku"/>).
    /// </summary>
    public static List<List<Wspolrzedna>> Pierscienie(XElement el) =>
        Czesci(el, true).Where(c => c.Pierscien).Select(c => c.Punkty.Select(p => p.Wsp).ToList()).ToList();

    /// <summary>Rodzaj geometrii; bez geometrii — punktowy.</summary>
    public static RodzajGeom Rodzaj(XElement el)
    {
        var g = Geometria(el);
        // Geometry containers are unwrapped to their first real geometry. A nested MultiGeometry
        // repeats the loop, and a container with no geometry leaves g null, which gives the point
        // type.
        while (g is { Name.LocalName: "MultiGeometry" or "geometryMember" or "geometryMembers" })
            g = g.Descendants().FirstOrDefault(JestGeometria);
        var n = g?.Name.LocalName ?? "";
        return Powierzchnie.Contains(n) ? RodzajGeom.Powierzchniowy
            : Linie.Contains(n) ? RodzajGeom.Liniowy : RodzajGeom.Punktowy;
    }

    /// <summary>Współrzędna geometrii punktowej (pierwszy punkt <c>MultiPoint</c>); null dla innych geometrii.</summary>
    public static Wspolrzedna? PunktWspolrzedna(XElement el)
    {
        var g = Geometria(el);
        if (g == null || !Punkty.Contains(g.Name.LocalName)) return null;
        var czesc = Czesci(g, false).FirstOrDefault(c => c.Punkty.Count > 0);
        // If no part has points, FirstOrDefault yields a default tuple whose Punkty is null, and
        // the result is null.
        return czesc.Punkty?[0].Wsp;
    }

    /// <summary>Pierwszy atrybut <c>srsName</c> w dokumencie albo null.</summary>
    public static string? WykryjSrsName(XDocument? d) =>
        d?.Root?.DescendantsAndSelf().Select(e => (string?)e.Attribute("srsName")).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));

    private static bool JestGeometria(XElement e) =>
        e.Name.Namespace == G && (Powierzchnie.Contains(e.Name.LocalName) || Linie.Contains(e.Name.LocalName)
                                  || Punkty.Contains(e.Name.LocalName) || e.Name.LocalName == "MultiGeometry");

    /// <summary>Element GML podany wprost albo pierwsza geometria pod elementem obiektu/właściwości.</summary>
    private static XElement? Geometria(XElement el) =>
        el.Name.Namespace == G ? el : el.Descendants().FirstOrDefault(JestGeometria);

    /// <summary>
    /// With luki false, arc segments keep only the points written in the file; with true they are
    /// densified with chords.
    /// </summary>
    private static List<(bool Wewnetrzny, List<(Wspolrzedna Wsp, double? Z)> Punkty, bool Pierscien)> Czesci(XElement el, bool luki)
    {
        var wynik = new List<(bool, List<(Wspolrzedna, double?)>, bool)>();
        void Zbierz(XElement e, bool wewn)
        {
            if (e.Name.Namespace != G) return;
            var n = e.Name.LocalName;
            // Once set by gml:interior, the flag is passed to every descendant.
            wewn |= n == "interior";
            if (Nosniki.Contains(n))
            {
                // A carrier is one part, and its subtree is not searched further, so the Curves
                // inside a Ring merge into a single part. Carriers directly under exterior or
                // interior also count as rings.
                wynik.Add((wewn, PunktyNosnika(e, luki), n is "LinearRing" or "Ring" || e.Parent?.Name.LocalName is "exterior" or "interior"));
                return;
            }
            foreach (var c in e.Elements()) Zbierz(c, wewn);
        }
        if (Geometria(el) is { } g) Zbierz(g, false);
        return wynik;
    }

    /// <summary>Punkty nośnika w kolejności segmentów, bez powtórzeń na styku segmentów.</summary>
    private static List<(Wspolrzedna Wsp, double? Z)> PunktyNosnika(XElement nosnik, bool luki)
    {
        var wynik = new List<(Wspolrzedna Wsp, double? Z)>();
        // Each element holding pos or posList is one segment, in document order.
        foreach (var seg in nosnik.DescendantsAndSelf().Where(e => e.Elements(G + "pos").Any() || e.Elements(G + "posList").Any()))
        {
            var pkt = Wartosci(seg);
            if (luki && seg.Name.LocalName is "Arc" or "ArcString")
                pkt = Zageszcz(pkt);
            // Only exact equality is compared, so a point equal to the previous one is dropped
            // both at segment joints and inside a segment.
            foreach (var p in pkt)
                if (wynik.Count == 0 || wynik[^1].Wsp != p.Wsp)
                    wynik.Add(p);
        }
        return wynik;
    }

    private static List<(Wspolrzedna Wsp, double? Z)> Wartosci(XElement seg)
    {
        var pkt = new List<(Wspolrzedna Wsp, double? Z)>();
        foreach (var e in seg.Elements())
        {
            if (e.Name != G + "pos" && e.Name != G + "posList") continue;
            // A token that is not a number makes double.Parse throw FormatException.
            var s = e.Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .Select(v => double.Parse(v, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
            // A pos is always one point. A posList is split by srsDimension: "1 2 3 4 5 6" with
            // dimension 3 gives (1,2) with Z 3 and (4,5) with Z 6.
            int wymiar = e.Name.LocalName == "pos" ? Math.Max(2, s.Length) : Wymiar(e);
            // A trailing tuple with fewer than two values is dropped. With dimension 3 and five
            // values, the second point is (s3,s4) with Z null.
            for (int i = 0; i + 1 < s.Length; i += wymiar)
                pkt.Add((new Wspolrzedna(s[i], s[i + 1]), wymiar >= 3 && i + 2 < s.Length ? s[i + 2] : null));
        }
        return pkt;
    }

    /// <summary>Wymiar współrzędnych z <c>srsDimension</c> elementu lub najbliższego przodka; domyślnie 2.</summary>
    private static int Wymiar(XElement e) =>
        e.AncestorsAndSelf().Select(a => (string?)a.Attribute("srsDimension")).FirstOrDefault(v => v != null) is { } v
        && int.TryParse(v, out var d) && d >= 2 ? d : 2;

    /// <summary>Łuk przez kolejne trójki punktów zastąpiony cięciwami.</summary>
    private static List<(Wspolrzedna Wsp, double? Z)> Zageszcz(List<(Wspolrzedna Wsp, double? Z)> pkt)
    {
        // Fewer than three points cannot describe an arc, so they pass through unchanged.
        if (pkt.Count < 3) return pkt;
        var wynik = new List<(Wspolrzedna Wsp, double? Z)> { pkt[0] };
        int i = 0;
        // Consecutive arcs of an ArcString share an end point: triples are (0,1,2), (2,3,4)…
        // Inserted chord points get Z null, while points from the file keep their Z.
        for (; i + 2 < pkt.Count; i += 2)
        {
            var (a, b) = LukiGeometrii.PunktyLuku(pkt[i].Wsp, pkt[i + 1].Wsp, pkt[i + 2].Wsp);
            wynik.AddRange(a.Select(w => (w, (double?)null)));
            wynik.Add(pkt[i + 1]);
            wynik.AddRange(b.Select(w => (w, (double?)null)));
            wynik.Add(pkt[i + 2]);
        }
        // After the loop, i points at the last arc's end, which is already added, so it is
        // skipped. Any remaining point is appended as is: with four points, pkt[3] is added after
        // the arc 0-1-2.
        for (i++; i < pkt.Count; i++) wynik.Add(pkt[i]);
        return wynik;
    }
}
