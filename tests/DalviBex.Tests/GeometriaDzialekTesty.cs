/*
 * Exercises parcel geometry: signed shoelace area, point-in-ring tests, enclave validation,
 * intersection area of holed figures, cutting a parcel into strips of a requested area, numbering
 * of new parcels, and acceptance of a set of parts against the parcel being divided. Most tests
 * build open rectangular rings with Prostokat. They close a ring themselves where a closed one is
 * needed. No state is shared between tests, and every expected value below follows from
 * axis-aligned rectangles or a right triangle.
 */
using DalviBex.Rdzen;

namespace DalviBex.Tests;

/// <summary>Pola, punkt w wielokącie, enklawy, część wspólna, podział i przyjęcie działek.</summary>
public class GeometriaDzialekTesty
{
    /// <summary>
    /// Returns a new open ring each call, with corners in the order (x0,y0), (x1,y0), (x1,y1),
    /// (x0,y1) and no repeated closing point. Because the list is fresh and mutable, tests can
    /// append a closing point or let WstawNaObrys insert a vertex into it.
    /// </summary>
    private static List<Wspolrzedna> Prostokat(double x0, double y0, double x1, double y1) =>
        [new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1)];

    [Fact]
    public void PoleGaussaMaZnakObieguIPomijaDomkniecie()
    {
        var r = Prostokat(0, 0, 100, 50);   // X północ, Y wschód: N→NE→E — zgodnie z zegarem na mapie
        // 100 × 50 = 5000. The test expects the clockwise order to give a positive sign and the
        // reversed ring to give the same magnitude with a negative sign.
        Assert.Equal(5000, PodzialDzialki.PoleGaussa(r), 6);
        Assert.Equal(-5000, PodzialDzialki.PoleGaussa(Enumerable.Reverse(r).ToList()), 6);
        // Appending the first vertex again adds an edge from a point to itself, whose shoelace
        // term x0·y0 − x0·y0 is zero, so the area must not change.
        Assert.Equal(5000, PodzialDzialki.PoleGaussa([.. r, r[0]]), 6);
    }

    [Fact]
    public void PoleCzesciWspolnejFigurZEnklawa()
    {
        // Współrzędne rzędu PL-2000 — początek lokalny musi chronić dokładność.
        const double X = 5_900_000, Y = 6_500_000;
        // Shifts each rectangle by millions of metres. The last two arguments of the following
        // Zbuduj calls pass the shift as Y then X, and the exact expected areas check that no
        // precision is lost.
        List<Wspolrzedna> P(double x0, double y0, double x1, double y1) => Prostokat(X + x0, Y + y0, X + x1, Y + y1);
        // The first ring is the outer boundary and the second is a 20 × 20 hole, so the parcel
        // area is 100² − 20² = 9600.
        var dzialka = PoleCzesciWspolnej.Zbuduj([P(0, 0, 100, 100), P(40, 40, 60, 60)], Y, X)!;
        var przesuniety = PoleCzesciWspolnej.Zbuduj([P(50, 50, 150, 150)], Y, X)!;
        var pas = PoleCzesciWspolnej.Zbuduj([P(0, 55, 200, 56)], Y, X)!;
        Assert.Equal(9600, PoleCzesciWspolnej.Policz(dzialka), 6);
        // The overlap with the shifted square is 50..100 on both axes, which is 2500. The hole's
        // 50..60 corner is removed from that, which is 100.
        Assert.Equal(2500 - 100, PoleCzesciWspolnej.Policz(dzialka, przesuniety), 6);
        // The strip is X 0..200 and Y 55..56, so the three-way overlap is 50 × 1 = 50. Minus the
        // hole's 10 × 1 piece this gives 40.
        Assert.Equal(50 - 10, PoleCzesciWspolnej.Policz(dzialka, przesuniety, pas), 6);
        // A ring of only two points encloses nothing, and Zbuduj is expected to return null rather
        // than an empty figure.
        Assert.Null(PoleCzesciWspolnej.Zbuduj([[new(0, 0), new(1, 1)]], 0, 0));
        // Trójkąt i kwadrat ze wspólnym bokiem: część wspólna to sam trójkąt.
        var trojkat = PoleCzesciWspolnej.Zbuduj([[new(0, 0), new(100, 0), new(0, 100)]], 0, 0)!;
        var kwadrat = PoleCzesciWspolnej.Zbuduj([Prostokat(0, 0, 100, 100)], 0, 0)!;
        // The triangle lies inside the square and shares two of its sides, so the common area is
        // the triangle's 100 × 100 / 2.
        Assert.Equal(5000, PoleCzesciWspolnej.Policz(trojkat, kwadrat), 6);
    }

    /// <summary>
    /// The ring is passed open. The last case sits 0.001 inside the corner (100,0) and must still
    /// count as inside.
    /// </summary>
    [Theory]
    [InlineData(50, 50, true)]
    [InlineData(150, 50, false)]
    [InlineData(50, -1, false)]
    [InlineData(99.999, 0.001, true)]
    public void PunktWewnatrzPierscienia(double x, double y, bool wewnatrz) =>
        Assert.Equal(wewnatrz, KontrolaPierscieni.PunktWewnatrz(new(x, y), Prostokat(0, 0, 100, 100)));

    /// <summary>
    /// Each row is x0, y0, x1, y1 of a candidate rectangle, paired with the reason expected from
    /// SprawdzEnklawe, or null for acceptance. The outer square is 0..100 and the existing hole is
    /// 40..60. The row [65,65,70,65] has y0 = y1, so its area is zero.
    /// </summary>
    public static TheoryData<double[], string?> Enklawy => new()
    {
        { [10, 10, 20, 20], null },
        { [90, 90, 120, 95], "enklawa wychodzi poza obiekt" },
        { [35, 35, 45, 45], "enklawa przecina istniejącą enklawę" },
        { [65, 65, 70, 65], "enklawa ma zerowe pole" },
        { [62, 62, 80, 80], null },   // obejmuje istniejącą — tę ocenia wołający
    };

    [Theory]
    [MemberData(nameof(Enklawy))]
    public void SprawdzenieEnklawy(double[] p, string? powod)
    {
        // The outer and hole rings are closed explicitly here, unlike the open ring used in the
        // figure-eight test below.
        var zewn = Prostokat(0, 0, 100, 100);
        zewn.Add(zewn[0]);
        var dziura = Prostokat(40, 40, 60, 60);
        dziura.Add(dziura[0]);
        // After the Insert, index 0 holds the closed 40..60 hole. Take(1) below passes only that
        // ring, so the 65..70 square never reaches SprawdzEnklawe.
        var dziury = new List<IReadOnlyList<Wspolrzedna>> { Prostokat(65, 65, 70, 70) };
        dziury.Insert(0, dziura);
        var enklawa = Prostokat(p[0], p[1], p[2], p[3]);
        enklawa.Add(enklawa[0]);
        Assert.Equal(powod, KontrolaPierscieni.SprawdzEnklawe(zewn, dziury.Take(1).ToList(), enklawa));
    }

    [Fact]
    public void SamoprzecinajacaSieEnklawaOdrzucona()
    {
        // The edges (10,10)–(20,20) and (20,10)–(10,20) cross at (15,15). The outer ring is passed
        // open and the hole list is empty, so the self-crossing is the only reason for rejection.
        List<Wspolrzedna> osemka = [new(10, 10), new(20, 20), new(20, 10), new(10, 20), new(10, 10)];
        Assert.Equal("obrys enklawy przecina sam siebie",
            KontrolaPierscieni.SprawdzEnklawe(Prostokat(0, 0, 100, 100), [], osemka));
    }

    [Fact]
    public void PodzialNaPolaOdcinaKolejneDzialkiZRedukcja()
    {
        var obrys = Prostokat(0, 0, 100, 50);
        // With X as north, a–b runs along Y = 0. Strips grow toward larger Y, as the expected
        // boundaries at Y = 20 and 30 show.
        Wspolrzedna a = new(0, 0), b = new(100, 0);        // kierunek wzdłuż zachodniego boku
        // wRed 0,5: 1000 m² po redukcji to 2000 m² na płaszczyźnie — pas do Y = 20.
        var (w1, g1) = PodzialDzialki.Wyznacz(obrys, a, b, 1000, 0, 0.5, 2);
        // The reported Pole of 1000 is the reduced area, while the strip itself is 100 × 20 = 2000
        // on the plane.
        Assert.Equal(PodzialDzialki.Wynik.Ok, w1);
        Assert.Equal(new PodzialDzialki.Granica(new(0, 20), new(100, 20), 1000), g1);
        // The 1000 passed as the fifth argument is area already taken. 1000 reduced is 2000 plane,
        // ending at Y = 20, and 500 more reduced is 1000 plane, which is 10 m more, so the
        // boundary lands at Y = 30.
        var (_, g2) = PodzialDzialki.Wyznacz(obrys, a, b, 500, 1000, 0.5, 2);
        Assert.Equal(new(0, 30), g2!.A);
        Assert.Equal(500, g2.Pole, 6);
        // Cutting along both boundaries gives strips Y 0..20, 20..30 and 30..50, with plane areas
        // 2000, 1000 and 2000.
        var dzialki = PodzialDzialki.Dzialki(obrys, a, b, [g1!, g2]);
        Assert.Equal([2000.0, 1000, 2000], dzialki.Select(d => Math.Round(Math.Abs(PodzialDzialki.PoleGaussa(d)), 6)));
    }

    [Fact]
    public void PodzialTrojkataIGranicaNaSzerokosc()
    {
        List<Wspolrzedna> trojkat = [new(0, 0), new(100, 0), new(0, 100)];
        // pas 0 ≤ Y ≤ c trójkąta: 5000 − (100 − c)²/2 = 1250 → c = 100 − √7500 ≈ 13,3975
        var (_, g) = PodzialDzialki.Wyznacz(trojkat, new(0, 0), new(100, 0), 1250, 0, 1, 2);
        // The exact c ≈ 13.3975 and the far end 100 − c ≈ 86.6025 are expected rounded to two
        // decimals.
        Assert.Equal(new(0, 13.40), g!.A);
        Assert.Equal(new(86.60, 13.40), g.B);
        // Rounding moves the line, so the area is checked only to whole metres: 5000 − 86.60²/2 ≈
        // 1250.22.
        Assert.Equal(1250, g.Pole, 0);

        var obrys = Prostokat(0, 0, 100, 50);
        Wspolrzedna osA = new(0, 0), osB = new(0, 50);      // oś wzdłuż południowego boku
        // The axis (0,0)–(0,50) runs along Y. The parcel reaches 50 in that direction, which is
        // what ZasiegWzdluz must return.
        Assert.Equal(50, PodzialDzialki.ZasiegWzdluz(obrys, osA, osB), 9);
        // A width of 20 along the axis puts the boundary across the parcel at Y = 20, enclosing 20
        // × 100 = 2000 with reduction factor 1.
        var (w, gs) = PodzialDzialki.WyznaczNaSzerokosc(obrys, osA, osB, 20, 0, 1, 2);
        Assert.Equal(PodzialDzialki.Wynik.Ok, w);
        Assert.Equal(2000, gs!.Pole, 6);
        Assert.Equal(20, gs.A.Y, 9);
        Assert.Equal(20, gs.B.Y, 9);
    }

    /// <summary>
    /// Identical points give no direction. 6000 exceeds the 5000 parcel and 0 asks for no area, and
    /// both of these are PozaDzialka. Every failure returns a null boundary.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 1000, PodzialDzialki.Wynik.ZerowyKierunek)]
    [InlineData(100, 0, 6000, PodzialDzialki.Wynik.PozaDzialka)]
    [InlineData(100, 0, 0, PodzialDzialki.Wynik.PozaDzialka)]
    public void PodzialBledneDane(double bx, double by, double pole, PodzialDzialki.Wynik wynik) =>
        Assert.Equal((wynik, null), PodzialDzialki.Wyznacz(Prostokat(0, 0, 100, 50), new(0, 0), new(bx, by), pole, 0, 1, 2));

    [Fact]
    public void NumeryLiteryIPunktyNaObrysie()
    {
        // A non-empty entry in the last list replaces the generated number at its index, while the
        // empty string keeps 123/2's place as generated. An existing number 45/3 continues from 4.
        Assert.Equal(["123/1", "7/2", "123/3"], PodzialDzialki.Numery("123", 3, ["", "7/2"]));
        Assert.Equal(["45/4", "45/5"], PodzialDzialki.Numery("45/3", 2));
        // Letters work like spreadsheet columns: 0 → A, 25 → Z, then two letters from 26.
        Assert.Equal(["A", "Z", "AA", "AB"], new[] { 0, 25, 26, 27 }.Select(PodzialDzialki.Litera));
        var obrys = Prostokat(0, 0, 100, 50);
        // (50,50.005) is 0.005 from the edge Y = 50, within the 0.01 tolerance. (50,49) is 1 m
        // away.
        Assert.True(PodzialDzialki.NaObrysie(obrys, new(50, 50.005), 0.01));
        Assert.False(PodzialDzialki.NaObrysie(obrys, new(50, 49), 0.01));
        // (100,20) lies on the edge (100,0)–(100,50). The first call inserts it into the list in
        // place, and the test expects the second call with the same point to return false.
        Assert.True(PodzialDzialki.WstawNaObrys(obrys, new(100, 20), 0.002));
        Assert.False(PodzialDzialki.WstawNaObrys(obrys, new(100, 20), 0.002));
        Assert.Equal(new Wspolrzedna(100, 20), obrys[2]);
    }

    [Fact]
    public void PrzyjecieDzialekWypelniajacychDzielona()
    {
        var obrys = Prostokat(0, 0, 100, 50);
        // The third rectangle lies wholly outside the parcel, and the test expects it to be left
        // out of Wybrane rather than reported as an error.
        var wynik = PrzyjecieDzialek.Sprawdz(obrys,
            [Prostokat(0, 0, 100, 25), Prostokat(0, 25, 100, 50), Prostokat(200, 0, 300, 50)], ["1/1", "1/2", "obca"]);
        Assert.Empty(wynik.Bledy);
        Assert.Equal([0, 1], wynik.Wybrane);
        Assert.Equal(5000, wynik.SumaPol, 6);
        // The shared edge Y = 25 meets the parcel outline at (0,25) and (100,25). These are
        // reported in NaObwod, and the sort by X fixes the order for comparison.
        Assert.Equal([new(100, 25), new(0, 25)], wynik.NaObwod.OrderByDescending(p => p.X));
    }

    [Fact]
    public void PrzyjecieDzialekOdrzucaNakladajaceSieINiepelne()
    {
        // The parts overlap on Y 20..30, which is 100 × 10 = 1000 m² and is written with two
        // decimals. Together they end at Y = 45, leaving the parcel incomplete.
        var wynik = PrzyjecieDzialek.Sprawdz(Prostokat(0, 0, 100, 50),
            [Prostokat(0, 0, 100, 30), Prostokat(0, 20, 100, 45)], ["A", "B"]);
        Assert.Contains("Działki A i B zachodzą na siebie (1000.00 m²).", wynik.Bledy);
        Assert.Contains(wynik.Bledy, b => b.StartsWith("Działki nie wypełniają działki dzielonej"));
    }
}
