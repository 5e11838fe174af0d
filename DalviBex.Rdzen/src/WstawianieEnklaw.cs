using System.Xml.Linq;

namespace DalviBex.Rdzen;

/// <summary>
/// Wstawianie enklaw: obrysy kandydatów łatają <b>istniejące</b> geometrie
/// powierzchniowe obiektu (<c>gml:Polygon</c>, <c>gml:PolygonPatch</c>)
/// jako <c>gml:interior</c>, bez zmiany numeracji. Na kandydata najpierw
/// kontrola <c>KontrolaPierscieni.SprawdzEnklawe</c>, potem wstawienie.
/// </summary>
public static class WstawianieEnklaw
{
    private static readonly XName Polygon = Ns.Gml + "Polygon";
    private static readonly XName PolygonPatch = Ns.Gml + "PolygonPatch";
    private static readonly XName Exterior = Ns.Gml + "exterior";
    private static readonly XName Interior = Ns.Gml + "interior";

    /// <summary>Kandydat: nazwa/opis (np. numer porządkowy + nr działki) i
    /// obrys poligonalny w tym samym układzie co geometria dokumentu.</summary>
    public sealed record Kandydat(string Opis, IReadOnlyList<Wspolrzedna> Obrys);

    public sealed record Wynik(int Wstawione, IReadOnlyList<string> Pominiete);

    /// <summary>Wstawia enklawy do <paramref name="feature"/>. Każda enklawa
    /// trafia do pierwszego obiektu bazowego z niepustą geometrią
    /// powierzchniową, którego zewnętrzny pierścień zawiera pierwszy
    /// wierzchołek obrysu. Wynik zależny od kolejności kandydatów.</summary>
    public static Wynik Wstaw(XElement feature, IReadOnlyList<Kandydat> enklawy,
        StylGeometrii styl)
    {
        var pominiete = new List<string>();
        int wstawione = 0;
        // The number of decimal places for written coordinates depends on the feature's class
        // name.
        int miejsca = RejestrSchematow.Miejsca(feature.Name.LocalName);

        // Obiekty bazowe z geometrią powierzchniową:
        // (element, exterior, istniejące dziury).
        var bazowe = new List<(XElement Element, List<Wspolrzedna> Ext,
            List<List<Wspolrzedna>> Dziury)>();
        // Every Polygon or PolygonPatch at any depth is a separate target, in document order.
        foreach (var element in feature.Descendants()
                     .Where(e => e.Name == Polygon || e.Name == PolygonPatch))
        {
            var ext = element.Element(Exterior);
            if (ext == null)
                continue;
            // Four points is the smallest closed ring: a triangle with its first point repeated.
            if (ParserGeometrii.Pierscienie(ext).FirstOrDefault() is not { Count: >= 4 } zewn)
                continue;
            // Holes with fewer than four points are left out of the checks but stay in the XML.
            var dziury = element.Elements(Interior)
                .Select(i => ParserGeometrii.Pierscienie(i).FirstOrDefault())
                .Where(r => r is { Count: >= 4 })
                .Select(r => Domknij(r!)).ToList();
            bazowe.Add((element, Domknij(zewn), dziury));
        }
        // Without any target, every candidate would be skipped, so one message covers them all.
        if (bazowe.Count == 0)
        {
            return new Wynik(0,
                new[] { "obiekt nie ma geometrii powierzchniowej, do której można dodać enklawę" });
        }

        foreach (var kandydat in enklawy)
        {
            // A three-vertex open outline becomes four points here and passes the size check.
            var ring = Domknij(kandydat.Obrys);
            if (ring.Count < 4)
            {
                pominiete.Add(kandydat.Opis + ": za mało wierzchołków");
                continue;
            }
            // Only the first vertex is tested, and the first containing target in document order
            // wins.
            int cel = bazowe.FindIndex(w => KontrolaPierscieni.PunktWewnatrz(ring[0], w.Ext));
            if (cel < 0)
            {
                pominiete.Add(kandydat.Opis + ": leży poza obiektem");
                continue;
            }
            var (element, ext, dziury) = bazowe[cel];
            if (KontrolaPierscieni.SprawdzEnklawe(ext, dziury, ring) is { } powod)
            {
                pominiete.Add(kandydat.Opis + ": " + powod);
                continue;
            }
            // Enklawa w enklawie ani enklawa obejmująca inną nie są dopuszczalne.
            if (dziury.Any(d => ring.All(p => KontrolaPierscieni.PunktWewnatrz(p, d))))
            {
                pominiete.Add(kandydat.Opis + ": leży wewnątrz istniejącej enklawy");
                continue;
            }
            // Only the first vertex of each existing hole is tested against the candidate.
            if (dziury.Any(d => KontrolaPierscieni.PunktWewnatrz(d[0], ring)))
            {
                pominiete.Add(kandydat.Opis + ": obejmuje istniejącą enklawę");
                continue;
            }
            // Pierścień wewnętrzny o kierunku obiegu przeciwnym do zewnętrznego.
            if (Math.Sign(PolePodpisane(ring)) == Math.Sign(PolePodpisane(ext)))
                ring.Reverse();
            // The ring is reversed before building, so the written hole has the opposite
            // orientation to the exterior.
            var dziura = BudowniczyGeometrii.Enklawa(ring, miejsca, styl);
            // Za ostatnim pierścieniem (exterior albo interior); bez pierścieni
            // na końcu elementu.
            var za = element.Elements().LastOrDefault(e => e.Name == Exterior || e.Name == Interior);
            if (za != null)
                za.AddAfterSelf(dziura);
            else
                element.Add(dziura);
            // Later candidates in the same call are checked against this hole, which is why the
            // result depends on their order.
            dziury.Add(ring);
            wstawione++;
        }
        return new Wynik(wstawione, pominiete);
    }

    /// <summary>Enklawy, których wierzchołek leży w pobliżu podanego punktu.</summary>
    public static List<XElement> EnklawyZPunktem(XElement feature, Wspolrzedna w, double tol)
    {
        return feature.Descendants(Interior)
            .Where(i => ParserGeometrii.Pierscienie(i).FirstOrDefault()?.Any(p => p.Blisko(w, tol)) == true)
            .ToList();
    }

    /// <summary>Usuwa enklawę w aktywnym punkcie; null przy powodzeniu.</summary>
    public static string? UsunEnklawe(XElement feature, Wspolrzedna w, double tol)
    {
        var enklawy = EnklawyZPunktem(feature, w, tol);
        if (enklawy.Count == 0)
            return "aktywny punkt nie leży na żadnej enklawie obiektu";
        // When the point is ambiguous, nothing is removed rather than a guessed hole.
        if (enklawy.Count > 1)
            return "w aktywnym punkcie stykają się dwie enklawy — wskaż punkt należący tylko do tej, którą chcesz usunąć";
        enklawy[0].Remove();
        return null;
    }

    private static List<Wspolrzedna> Domknij(IReadOnlyList<Wspolrzedna> r)
    {
        var l = r.ToList();
        // A two-point list is returned unchanged, since closing it would not form a ring.
        if (l.Count > 2 && !l[0].Blisko(l[^1], 1e-9))
            l.Add(l[0]);
        return l;
    }

    private static double PolePodpisane(IReadOnlyList<Wspolrzedna> r)
    {
        // znak = kierunek obiegu.
        double suma = 0;
        // This is the shoelace sum, and it needs a closed ring for the last edge to count. The
        // unit square (0,0),(1,0),(1,1),(0,1),(0,0) sums to 2, giving 1. Only the sign is
        // compared.
        for (int i = 1; i < r.Count; i++)
            suma += r[i - 1].X * r[i].Y - r[i].X * r[i - 1].Y;
        return suma / 2;
    }
}
