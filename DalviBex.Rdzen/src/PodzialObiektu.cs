namespace DalviBex.Rdzen;

/// <summary>
/// Podział obiektu liniowego GML w wierzchołku: dwie linie, których wspólnym punktem jest wierzchołek podziału.
/// Numer wierzchołka liczy się jak na mapie — kolejno przez wszystkie wierzchołki geometrii.
/// </summary>
public static class PodzialObiektu
{
    /// <summary>Dlaczego obiektu nie da się podzielić w wierzchołku <paramref name="nr"/>; null, gdy się da.</summary>
    public static string? Przeszkoda(ObiektGml o, int nr)
    {
        var rodzaj = ParserGeometrii.Rodzaj(o.Element);
        if (rodzaj == RodzajGeom.Punktowy) return "obiekt punktowy nie ma czego dzielić.";
        if (rodzaj == RodzajGeom.Powierzchniowy) return "obrys dzieli się cięciwą między dwoma wierzchołkami.";
        if (MaLuki(o)) return "obiekt ma łuki — podział w wierzchołku zmieniłby ich kształt.";
        var czesci = ParserGeometrii.CzesciGeometrii(o.Element);
        if (czesci.Count != 1) return "obiekt ma kilka części — dzieli się tylko obiekt jednoczęściowy.";
        int n = czesci[0].Punkty.Count;
        // Numbering follows the file's vertices after consecutive duplicates are dropped, and only
        // interior vertices qualify: with five points, 1 to 3.
        if (nr <= 0 || nr >= n - 1) return "punkt podziału nie może być końcem obiektu.";
        return null;
    }

    /// <summary>Obie części linii (z wysokościami punktów); wierzchołek podziału należy do obu.</summary>
    public static (List<Wspolrzedna> Pierwsza, List<Wspolrzedna> Druga) Podziel(ObiektGml o, int nr)
    {
        if (Przeszkoda(o, nr) is { } blad) throw new InvalidOperationException("Nie można podzielić: " + blad);
        // H comes from the third coordinate and is null for 2D data.
        var punkty = ParserGeometrii.CzesciGeometrii(o.Element)[0].Punkty.Select(p => p.Wsp with { H = p.Z }).ToList();
        // The split vertex belongs to both parts: with five points and nr 2, the parts are 0–2 and
        // 2–4.
        return (punkty.GetRange(0, nr + 1), punkty.GetRange(nr, punkty.Count - nr));
    }

    /// <summary>
    /// Arc elements are searched anywhere under the object, including all of its properties.
    /// </summary>
    internal static bool MaLuki(ObiektGml o) =>
        o.Element.Descendants().Any(e => e.Name.Namespace == Ns.Gml && e.Name.LocalName is "Arc" or "ArcString" or "Circle" or "ArcByCenterPoint" or "CircleByCenterPoint");
}

/// <summary>Podział obiektu powierzchniowego GML cięciwą między dwoma wierzchołkami obrysu.</summary>
public static class PodzialObszaru
{
    /// <summary>Czy geometria elementu jest powierzchniowa.</summary>
    public static bool Powierzchniowy(System.Xml.Linq.XElement el) => ParserGeometrii.Rodzaj(el) == RodzajGeom.Powierzchniowy;

    /// <summary>Dlaczego obrysu nie da się podzielić cięciwą; null, gdy się da (jeden obrys bez enklaw i łuków).</summary>
    public static string? WolnoDzielic(ObiektGml o)
    {
        if (!Powierzchniowy(o.Element)) return "obiekt nie jest powierzchniowy.";
        if (PodzialObiektu.MaLuki(o)) return "obrys ma łuki.";
        var czesci = ParserGeometrii.CzesciGeometrii(o.Element);
        if (czesci.Count != 1) return czesci.Any(c => c.Wewnetrzny) ? "obiekt ma enklawy — usuń je przed podziałem." : "obiekt ma kilka obrysów.";
        // Five points with the closing one means at least four vertices, the minimum that has a
        // non-adjacent pair.
        if (czesci[0].Punkty.Count < 5) return "obrys ma za mało wierzchołków.";
        return null;
    }

    /// <summary>
    /// Dwa obrysy z podziału cięciwą między wierzchołkami <paramref name="a"/> i <paramref name="b"/>
    /// (numery wierzchołków obrysu bez punktu zamykającego); każdy obrys jest domknięty.
    /// </summary>
    public static (List<Wspolrzedna> Pierwszy, List<Wspolrzedna> Drugi) Podziel(ObiektGml o, int a, int b)
    {
        if (WolnoDzielic(o) is { } blad) throw new InvalidOperationException("Nie można podzielić: " + blad);
        var p = ParserGeometrii.CzesciGeometrii(o.Element)[0].Punkty.Select(x => x.Wsp with { H = x.Z }).ToList();
        // The closing duplicate is removed, so the numbers a and b index distinct vertices.
        if (p.Count > 1 && p[0].Blisko(p[^1], 1e-9)) p.RemoveAt(p.Count - 1);
        int n = p.Count;
        if (a > b) (a, b) = (b, a);
        // b − a < 2 rejects equal or adjacent vertices, and a + n − b < 2 rejects neighbours
        // across the wrap. With four vertices, only (0,2) and (1,3) pass.
        if (a < 0 || b >= n || b - a < 2 || a + n - b < 2)
            throw new InvalidOperationException("Cięciwa musi łączyć dwa niesąsiednie wierzchołki obrysu.");
        // Both rings contain the two chord ends: the first runs a..b, the second runs b..n−1 then
        // 0..a.
        var pierwszy = p.GetRange(a, b - a + 1);
        pierwszy.Add(pierwszy[0]);
        var drugi = p.GetRange(b, n - b).Concat(p.GetRange(0, a + 1)).ToList();
        drugi.Add(drugi[0]);
        return (pierwszy, drugi);
    }
}
