/*
 * Exercises LaczenieDzialek.Polacz, which merges parcels given as coordinate rings into one
 * outline and reports success, area, rings and enclave count, or an error text. Every case builds
 * axis-aligned rectangles with the Dzialka helper, then checks either the merged geometry or a
 * fragment of the error message.
 */
using DalviBex.Rdzen;

namespace DalviBex.Tests;

public class LaczenieDzialekTesty
{
    /// <summary>
    /// Reads the arguments as x, y pairs, so eight numbers give a four-vertex ring; the ring is
    /// left unclosed and wrapped as the parcel's only ring.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<Wspolrzedna>> Dzialka(params double[] xy) =>
        [Enumerable.Range(0, xy.Length / 2).Select(i => new Wspolrzedna(xy[2 * i], xy[2 * i + 1])).ToList()];

    [Fact]
    public void Dwie_przylegle_daja_prostokat()
    {
        var w = LaczenieDzialek.Polacz([Dzialka(0, 0, 0, 10, 10, 10, 10, 0), Dzialka(0, 10, 0, 20, 10, 20, 10, 10)]);
        Assert.True(w.Udane, w.Blad);
        // Two 10×10 squares sharing the side y = 10 give 100 + 100 = 200.
        Assert.Equal(200, w.PoleM2, 1e-9);
        var r = Assert.Single(w.Pierscienie);
        Assert.Equal(7, r.Count);   // 6 wierzchołków (w tym dwa na dawnej granicy) + domknięcie
        Assert.Equal(r[0], r[^1]);
        // Sorting the vertices after the closing duplicate makes the check independent of where
        // the ring starts and which way it turns.
        Assert.Equal(
            new[] { (0.0, 0.0), (0, 10), (0, 20), (10, 0), (10, 10), (10, 20) },
            r.Skip(1).Select(p => (p.X, p.Y)).Order());
    }

    [Fact]
    public void Domkniecie_wneki_daje_enklawe()
    {
        // „C” 30×30 z wnęką 20×10 otwartą na bok X=30, domknięta działką 10×30
        var c = Dzialka(0, 0, 0, 30, 30, 30, 30, 20, 10, 20, 10, 10, 30, 10, 30, 0);
        // The strip carries points at y = 10 and y = 20, so both mouth corners of the C are
        // vertices of both parcels.
        var pas = Dzialka(30, 0, 30, 10, 30, 20, 30, 30, 40, 30, 40, 0);
        var w = LaczenieDzialek.Polacz([c, pas]);
        Assert.True(w.Udane, w.Blad);
        Assert.Equal(1, w.Enklawy);
        Assert.Equal(1000, w.PoleM2, 1e-9);   // 700 + 300; enklawa 200 poza polem
        // The second ring is the closed-off notch: four corners plus the repeated first point.
        Assert.Equal(5, w.Pierscienie[1].Count);
    }

    [Fact]
    public void Enklawa_dzialki_zostaje()
    {
        var zEnklawa = Dzialka(0, 0, 0, 10, 10, 10, 10, 0).Append(Dzialka(4, 4, 4, 6, 6, 6, 6, 4)[0]).ToList();
        var w = LaczenieDzialek.Polacz([zEnklawa, Dzialka(0, 10, 0, 20, 10, 20, 10, 10)]);
        Assert.True(w.Udane, w.Blad);
        Assert.Equal(1, w.Enklawy);
        // 100 − 2×2 enclave + 100 = 196; the first parcel's enclave stays a hole.
        Assert.Equal(196, w.PoleM2, 1e-9);
    }

    /// <summary>
    /// y0 shifts the second square: 10.004 leaves the shared corners 4 mm apart, 30 leaves a gap of
    /// 20, and 0 repeats the first square.
    /// </summary>
    [Theory]
    [InlineData(10.004, "różnica 4 mm")]        // wspólny punkt zapisany różnie
    [InlineData(30, "rozpadłyby się na 2")]     // działki rozłączne
    [InlineData(0, "nakładają się")]           // ta sama działka dwa razy
    public void Odrzuca_niezgodne_i_rozlaczne(double y0, string powod)
    {
        var w = LaczenieDzialek.Polacz([Dzialka(0, 0, 0, 10, 10, 10, 10, 0),
            Dzialka(0, y0, 0, y0 + 10, 10, y0 + 10, 10, y0)]);
        Assert.Contains(powod, w.Blad);
    }

    [Fact]
    public void Punkt_na_cudzym_boku_bez_wierzcholka_to_blad()
    {
        // Corner (5, 10) of the narrower second parcel lies on the first parcel's top side, which
        // has no vertex there.
        var w = LaczenieDzialek.Polacz([Dzialka(0, 0, 0, 10, 10, 10, 10, 0), Dzialka(0, 10, 0, 20, 5, 20, 5, 10)]);
        Assert.Contains("nie jest jej wierzchołkiem", w.Blad);
    }

    /// <summary>
    /// The squares meet only at the corner (10, 10).
    /// </summary>
    [Fact]
    public void Styk_w_punkcie_to_blad() =>
        Assert.Contains("tylko w punkcie", LaczenieDzialek.Polacz(
            [Dzialka(0, 0, 0, 10, 10, 10, 10, 0), Dzialka(10, 10, 10, 20, 20, 20, 20, 10)]).Blad);
}
