namespace DalviBex.Rdzen;

/// <summary>
/// Obrysy obiektów powierzchniowych do maski wydruku, jako zamknięte pierścienie:
/// obrys zewnętrzny z dodatnim polem, otwory z ujemnym.
/// </summary>
public static class MaskaWydruku
{
    public static List<List<Wspolrzedna>>? Obrys(IEnumerable<WarstwaRobocza> warstwy)
        => Obrys(warstwy, f => f.MaskaWydruku);

    /// <summary>Obrys wszystkich obiektów powierzchniowych jednej warstwy, bez względu na znacznik maski.</summary>
    public static List<List<Wspolrzedna>>? ObrysWarstwy(WarstwaRobocza warstwa)
        => warstwa == null ? null : Obrys(new[] { warstwa }, _ => true);

    public static List<List<Wspolrzedna>>? Obrys(IEnumerable<WarstwaRobocza> warstwy, Func<WorkFeature, bool> bierz)
    {
        var wynik = new List<List<Wspolrzedna>>();
        foreach (var w in warstwy)
            foreach (var f in w.Featury)
            {
                if (!bierz(f) || !f.TypPowierzchniowy) continue;
                var listy = f.ListyPunktow();
                for (int i = 0; i < listy.Count; i++)
                {
                    var obrys = Domkniety(listy[i]);
                    // A closed ring needs at least three distinct vertices plus the repeated first
                    // one to enclose any area.
                    if (obrys.Count < 4) continue;

                    // Pierwsza lista to obrys zewnętrzny — ma mieć dodatnie pole; kolejne to otwory — ujemne.
                    bool chcemyDodatnio = i == 0;
                    // Reversing flips the shoelace sign. A zero-area ring counts as non-positive.
                    if (PoleZnakowane(obrys) > 0 != chcemyDodatnio) obrys.Reverse();
                    wynik.Add(obrys);
                }
            }
        // Callers get null rather than an empty list when no ring survives.
        return wynik.Count > 0 ? wynik : null;
    }

    private static List<Wspolrzedna> Domkniety(List<Wspolrzedna> pkt)
    {
        // Works on a copy, so the later Reverse never alters the feature's own point list.
        var wynik = new List<Wspolrzedna>(pkt);
        if (wynik.Count >= 2)
        {
            var a = wynik[0];
            var b = wynik[^1];
            if (a.X != b.X || a.Y != b.Y) wynik.Add(a);
        }
        return wynik;
    }

    /// <summary>
    /// Shoelace sum over consecutive pairs, so the ring must already be closed. Example:
    /// (0,0),(1,0),(1,1),(0,1),(0,0) gives 1.
    /// </summary>
    private static double PoleZnakowane(List<Wspolrzedna> r)
    {
        double suma = 0;
        for (int i = 0; i < r.Count - 1; i++)
            suma += r[i].X * r[i + 1].Y - r[i + 1].X * r[i].Y;
        return suma / 2;
    }
}
