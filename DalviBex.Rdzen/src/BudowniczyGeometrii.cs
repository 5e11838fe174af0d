using System.Globalization;
using System.Xml.Linq;

namespace DalviBex.Rdzen;

/// <summary>Sposób zapisu nowej geometrii: układ płaski (<c>srsName</c>) i układ wysokości dla punktów z rzędną.</summary>
public sealed class StylGeometrii(string srsName, string srsWysokosci)
{
    /// <summary>Układ płaski; z układu złożonego (<c>urn:ogc:def:crs,crs:…,crs:…</c>) — jego pierwsza, płaska część.</summary>
    public string SrsName { get; } = srsName.StartsWith("urn:ogc:def:crs,crs:", StringComparison.Ordinal)
        ? "urn:ogc:def:crs:" + srsName.Split(',')[1]["crs:".Length..] : srsName;
    public string SrsWysokosci { get; } = srsWysokosci;

    /// <summary>srsName geometrii z wysokością: układ złożony <c>urn:ogc:def:crs,crs:…,crs:…</c>.</summary>
    internal string SrsName3D => SrsName.Replace("urn:ogc:def:crs:", "urn:ogc:def:crs,crs:") + ",crs:" + SrsWysokosci;
}

/// <summary>Zapis geometrii GML 3.2 do elementów obiektów.</summary>
public static class BudowniczyGeometrii
{
    private static readonly XNamespace G = Ns.Gml;

    /// <summary>Część geometrii: punkty (punkt, linia albo pierścień).</summary>
    public sealed record Czesc(List<Wspolrzedna> Punkty);

    /// <summary>
    /// Zapisuje geometrię we właściwości geometrii klasy (domyślnie <c>geometria</c>), zastępując dotychczasową.
    /// Punktowa: <c>Point</c> albo <c>MultiPoint</c>; liniowa: <c>LineString</c> albo <c>MultiCurve</c>;
    /// powierzchniowa: <c>Polygon</c> z pierwszą częścią jako obrysem i pozostałymi jako enklawami.
    /// Gdy punkty mają wysokość, współrzędne są trójwymiarowe. Zwraca <paramref name="element"/>.
    /// </summary>
    public static XElement Wstaw(XElement element, List<Czesc> czesci, RodzajGeom rodzaj, KlasaGeometrii? klasa, StylGeometrii styl)
    {
        // The number of decimal places comes from the schema of the element's name.
        int miejsca = RejestrSchematow.Miejsca(element.Name.LocalName);
        // One point with a height makes the whole geometry 3D. Points without a height are then
        // written with 0.
        bool zH = czesci.Any(c => c.Punkty.Any(p => p.H != null));
        string Pos(IEnumerable<Wspolrzedna> pkt) => Tekst(pkt, miejsca, zH);

        XElement geometria;
        if (rodzaj == RodzajGeom.Powierzchniowy)
            geometria = new XElement(G + "Polygon",
                czesci.Select((c, i) => new XElement(G + (i == 0 ? "exterior" : "interior"), Pierscien(c.Punkty, Pos))));
        else if (rodzaj == RodzajGeom.Liniowy)
            geometria = czesci.Count == 1
                ? new XElement(G + "LineString", new XElement(G + "posList", Pos(czesci[0].Punkty)))
                : new XElement(G + "MultiCurve", czesci.Select(c => new XElement(G + "curveMember",
                    new XElement(G + "LineString", NoweId(), new XElement(G + "posList", Pos(c.Punkty))))));
        else
        {
            var punkty = czesci.SelectMany(c => c.Punkty).ToList();
            // Zero points give an empty MultiPoint. Likewise, zero parts give an empty Polygon or
            // MultiCurve.
            geometria = punkty.Count == 1
                ? new XElement(G + "Point", new XElement(G + "pos", Pos(punkty)))
                : new XElement(G + "MultiPoint", punkty.Select(p => new XElement(G + "pointMember",
                    new XElement(G + "Point", NoweId(), new XElement(G + "pos", Pos([p]))))));
        }
        // The id and srsName go on the outer geometry only. srsDimension is added only in 3D.
        geometria.Add(NoweId(), new XAttribute("srsName", zH ? styl.SrsName3D : styl.SrsName));
        if (zH) geometria.Add(new XAttribute("srsDimension", 3));

        var nazwa = klasa?.Geometria?.Wlasciwosc ?? "geometria";
        var wlasciwosc = new XElement(element.Name.Namespace + nazwa, geometria);
        // An existing property is replaced in place and keeps its position. Otherwise the new one
        // goes before the first element that comes later in Kolejnosc. Elements not in Kolejnosc
        // (IndexOf −1) are never chosen, and as a last resort it is appended.
        if (element.Elements().FirstOrDefault(e => e.Name.LocalName == nazwa) is { } stara)
            stara.ReplaceWith(wlasciwosc);
        else if (klasa?.Kolejnosc.IndexOf(nazwa) is >= 0 and var miejsce
                 && element.Elements().FirstOrDefault(e => klasa.Kolejnosc.IndexOf(e.Name.LocalName) > miejsce) is { } dalszy)
            dalszy.AddBeforeSelf(wlasciwosc);
        else
            element.Add(wlasciwosc);
        return element;
    }

    /// <summary>Pierścień enklawy jako gotowy <c>gml:interior</c> (współrzędne płaskie, <paramref name="miejsca"/> miejsc).</summary>
    public static XElement Enklawa(List<Wspolrzedna> pierscien, int miejsca, StylGeometrii styl) =>
        new(G + "interior", Pierscien(pierscien, p => Tekst(p, miejsca, false)));

    private static XElement Pierscien(List<Wspolrzedna> punkty, Func<IEnumerable<Wspolrzedna>, string> pos)
    {
        var p = punkty.ToList();
        // Closes the ring by repeating the first point. Rings of two or fewer points are left as
        // they are.
        if (p.Count > 2 && p[0] != p[^1]) p.Add(p[0]);
        return new XElement(G + "LinearRing", new XElement(G + "posList", pos(p)));
    }

    private static string Tekst(IEnumerable<Wspolrzedna> punkty, int miejsca, bool zH)
    {
        // Invariant culture keeps '.' as the decimal separator. For example, miejsca 2 and X 5.5
        // give "5.50". Heights always use two places.
        var f = "F" + miejsca.ToString(CultureInfo.InvariantCulture);
        return string.Join(" ", punkty.Select(p =>
            p.X.ToString(f, CultureInfo.InvariantCulture) + " " + p.Y.ToString(f, CultureInfo.InvariantCulture)
            + (zH ? " " + (p.H ?? 0).ToString("F2", CultureInfo.InvariantCulture) : "")));
    }

    /// <summary>
    /// The "geom." prefix keeps the id from starting with a digit, which a GUID may do and an XML
    /// id must not.
    /// </summary>
    private static XAttribute NoweId() => new(G + "id", "geom." + Guid.NewGuid().ToString("D"));
}
