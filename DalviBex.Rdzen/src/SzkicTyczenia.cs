namespace DalviBex.Rdzen;

/// <summary>
/// Szkic tyczenia od linii (albo łamanej) pomiarowej: dla każdego punktu do wytyczenia miara bieżąca jego rzutu
/// na linię i domiar prostopadły, w miarach pomierzonych (wyrównanych do długości linii do rachunku).
/// Punkty dalej od linii niż dopuszczalny domiar i poza linią z przedłużeniami są pomijane, powtórzone — liczone raz.
/// </summary>
public static class SzkicTyczenia
{
    /// <summary>Punkt szkicu: bok linii (od–do), spodek na nim, sam punkt, miara bieżąca i domiar (+ w prawo).</summary>
    public sealed record Punkt(Wspolrzedna BokA, Wspolrzedna BokB, Wspolrzedna Spodek, Wspolrzedna P, double Biezaca, double Domiar);

    /// <summary>Punkty szkicu w kolejności miar bieżących i liczby pominiętych.</summary>
    public sealed record Wynik(List<Punkt> Punkty, int ZaDaleko, int PozaLinia, int Powtorzone);

    /// <summary>Szkic od linii pomiarowej <paramref name="p1"/>→<paramref name="p2"/> o długości do rachunku <paramref name="dlugosc"/>.</summary>
    public static Wynik Policz(Wspolrzedna p1, Wspolrzedna p2, double dlugosc, IEnumerable<Wspolrzedna> punkty, double maxDomiar, double przedluzenie) =>
        PoliczOdLamanej([p1, p2], dlugosc, punkty, maxDomiar, przedluzenie);

    /// <summary>Szkic od łamanej pomiarowej: rzut na najbliższy bok (skrajne boki z przedłużeniami).</summary>
    public static Wynik PoliczOdLamanej(IReadOnlyList<Wspolrzedna> pkty, double dlugosc, IEnumerable<Wspolrzedna> punkty, double maxDomiar, double przedluzenie)
    {
        var wynik = new List<Punkt>();
        int zaDaleko = 0, poza = 0, powtorzone = 0;
        double l = DomiarOdLamanej.DlugoscZeWspolrzednych(pkty);
        // Fewer than two vertices, a zero-length line or a non-positive dlugosc give an empty
        // result with all counts zero.
        if (pkty.Count < 2 || l < 1e-9 || dlugosc <= 0) return new Wynik(wynik, 0, 0, 0);
        // For example, 100.00 m computed and 100.05 m measured give k = 1.0005.
        double k = dlugosc / l;   // metry ze współrzędnych → miary pomierzone
        var widziane = new List<Wspolrzedna>();
        foreach (var p in punkty)
        {
            // A point within 0.01 of any earlier point counts as repeated. The linear scan makes
            // this quadratic in the point count.
            if (widziane.Any(w => w.Blisko(p, 0.01))) { powtorzone++; continue; }
            widziane.Add(p);
            (int bok, double t, double d, double biezaca, double odl)? najlepszy = null;
            double s = 0;
            for (int i = 0; i + 1 < pkty.Count; i++)
            {
                var a = pkty[i];
                var b = pkty[i + 1];
                double dl = DomiarProstokatny.Odl(a, b);
                if (dl < 1e-9) continue;
                double ux = (b.X - a.X) / dl, uy = (b.Y - a.Y) / dl;
                double t = (p.X - a.X) * ux + (p.Y - a.Y) * uy;
                // With X as northing and Y as easting, a positive d lies to the right of a→b.
                double d = -(p.X - a.X) * uy + (p.Y - a.Y) * ux;
                // Skrajne boki przedłużone na zewnątrz łamanej, wewnętrzne — tylko w swoich granicach.
                double tt = Math.Clamp(t, i == 0 ? double.NegativeInfinity : 0, i + 2 == pkty.Count ? double.PositiveInfinity : dl);
                // Past a vertex of an inner side, this is the distance to that vertex.
                double odl = Math.Sqrt((t - tt) * (t - tt) + d * d);
                // On equal distance the earlier side wins. s + tt is the chainage from the start
                // of the line.
                if (najlepszy is null || odl < najlepszy.Value.odl) najlepszy = (i, tt, d, s + tt, odl);
                s += dl;
            }
            // Reached only when every side has zero length.
            if (najlepszy is not { } n) { poza++; continue; }
            double biez = n.biezaca * k, dom = n.d * k;
            // The offset limit is tested before the chainage limit, so a point failing both counts
            // as ZaDaleko.
            if (Math.Abs(dom) > maxDomiar) { zaDaleko++; continue; }
            if (biez < -przedluzenie || biez > dlugosc + przedluzenie) { poza++; continue; }
            var bokA = pkty[n.bok];
            var bokB = pkty[n.bok + 1];
            double dlb = DomiarProstokatny.Odl(bokA, bokB);
            // The foot uses the clamped t, so on the end sides it may lie beyond the line's end
            // vertices.
            var spodek = new Wspolrzedna(bokA.X + (bokB.X - bokA.X) / dlb * n.t, bokA.Y + (bokB.Y - bokA.Y) / dlb * n.t);
            wynik.Add(new Punkt(bokA, bokB, spodek, p, biez, dom));
        }
        // List.Sort is unstable, so points with equal chainage can come out in any order.
        wynik.Sort((a, b) => a.Biezaca.CompareTo(b.Biezaca));
        return new Wynik(wynik, zaDaleko, poza, powtorzone);
    }
}
