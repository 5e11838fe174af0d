namespace DalviBex.Rdzen;

/// <summary>Punkty obiektów GML do dalszych konstrukcji (np. szkicu tyczenia): wierzchołki geometrii z wysokością.</summary>
public static class KopiaPunktow
{
    /// <summary>Wierzchołki geometrii obiektu (z wysokością z trzeciej współrzędnej, gdy jest), bez powtórzeń kolejnych.</summary>
    public static List<Wspolrzedna> Wierzcholki(ObiektGml o)
    {
        var wynik = new List<Wspolrzedna>();
        // Only consecutive vertices within 1e-6 are merged. A ring's closing point is not adjacent
        // to its first, so it is kept.
        foreach (var p in ParserGeometrii.WspolrzedneZ(o.Element))
            if (wynik.Count == 0 || !wynik[^1].Blisko(p, 1e-6)) wynik.Add(p);
        return wynik;
    }
}
