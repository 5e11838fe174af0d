namespace DalviBex.Rdzen;

/// <summary>
/// Znak przekreślenia — ukośne krzyżyki na bokach geometrii obiektu.
/// </summary>
public static class ZnakPrzekreslenia
{
    /// <summary>Rozmiar znaku na mapie, mm.</summary>
    public const double RozmiarMm = 2.0;

    /// <summary>
    /// Odcinki znaku w metrach mapy: ukośny krzyżyk w środku każdego boku
    /// konturu obiektu nie krótszego niż rozmiar znaku; dla konturu
    /// jednopunktowego — krzyżyk w tym punkcie.
    /// </summary>
    public static List<(Wspolrzedna S1, Wspolrzedna S2)> Dla(
        IEnumerable<ObiektGml> obiekty, int skala, double rozmiarMm = RozmiarMm)
    {
        var wynik = new List<(Wspolrzedna, Wspolrzedna)>();
        double r = rozmiarMm * StandardMapy.MmNaMetry(skala);
        // A non-positive size, from a zero or negative rozmiarMm or scale factor, returns an empty
        // list instead of degenerate crosses.
        if (r <= 0) return wynik;
        double polowa = r / 2.0;
        double min = r; // boki krótsze niż rozmiar znaku są pomijane

        foreach (var obiekt in obiekty)
        {
            List<List<Wspolrzedna>> kontury;
            // A contour whose geometry cannot be parsed skips only this object; the remaining
            // objects are still marked.
            try
            {
                kontury = ParserGeometrii.CzesciWspolrzednych(obiekt.Element)
                    .Select(c => c.Punkty.Select(p => p.W).ToList())
                    .Where(l => l.Count > 0).ToList();
            }
            catch { continue; }
            if (kontury.Count == 0) continue;

            foreach (var kontur in kontury)
            {
                if (kontur.Count == 1)
                {
                    Krzyzyk(wynik, kontur[0], polowa);
                    continue;
                }
                // Only consecutive point pairs form sides. A closing side exists only when the
                // contour repeats its first point.
                for (int i = 0; i + 1 < kontur.Count; i++)
                {
                    var a = kontur[i]; var b = kontur[i + 1];
                    double dx = b.X - a.X, dy = b.Y - a.Y;
                    double dl = Math.Sqrt(dx * dx + dy * dy);
                    if (dl < min) continue;
                    Krzyzyk(wynik, new Wspolrzedna((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0), polowa);
                }
            }
        }
        return wynik;
    }


    /// <summary>
    /// Each cross adds two segments, so the result holds two entries per marked side or point.
    /// </summary>
    private static void Krzyzyk(List<(Wspolrzedna, Wspolrzedna)> doListy, Wspolrzedna s, double polowa)
    {
        // ukośny krzyżyk: dwie przekątne kwadratu o boku 2·polowa
        doListy.Add((new Wspolrzedna(s.X - polowa, s.Y - polowa), new Wspolrzedna(s.X + polowa, s.Y + polowa)));
        doListy.Add((new Wspolrzedna(s.X - polowa, s.Y + polowa), new Wspolrzedna(s.X + polowa, s.Y - polowa)));
    }
}
