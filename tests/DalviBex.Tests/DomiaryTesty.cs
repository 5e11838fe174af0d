/*
 * Checks the measuring-line constructions on baseline A–B, which runs 100 m along X: right-angle
 * offsets, offsets along a polyline, and the setting-out sketch that filters points by their
 * distance from the line.
 */
using DalviBex.Rdzen;

namespace DalviBex.Tests;

/// <summary>Konstrukcje od linii pomiarowej: domiary prostokątne, domiar od łamanej i szkic tyczenia.</summary>
public sealed class DomiaryTesty
{
    private static readonly Wspolrzedna A = new(0, 0), B = new(100, 0);

    [Fact]
    public void DomiarOdkladaWPrawoIWyrownujeDoDlugosciZOpisu()
    {
        Assert.Equal(new Wspolrzedna(10, 2), DomiarProstokatny.Punkt(0, 0, 100, 0, 10, 2));
        Assert.Equal((100.2, true), DomiarProstokatny.DlugoscDoRachunku(A, B, "100,20"));
        Assert.Equal((100.0, false), DomiarProstokatny.DlugoscDoRachunku(A, B, "3"));
        // Measured length 200 against the computed 100 scales station 50 and offset −4 by one
        // half, giving (25, −2).
        var p = DomiarProstokatny.Punkt(A, B, 50, -4, 200)!.Value;
        Assert.Equal((25.0, -2.0), (p.X, p.Y));

        var lamana = new[] { A, new Wspolrzedna(10, 0), new Wspolrzedna(10, 10) };
        // Station 15 lies 5 m into the second segment (10,0)–(10,10), and offset 1 to the right of
        // its +Y direction gives (9, 5).
        Assert.Equal((new Wspolrzedna(9, 5), 1), DomiarOdLamanej.Punkt(lamana, 15, 1));
        Assert.Equal((new Wspolrzedna(10, 12), 2, true), DomiarOdLamanej.Punkt(lamana, 22, 0, 20));
    }

    [Fact]
    public void SzkicTyczeniaPomijaPunktyDalekiePozaLiniaIPowtorzone()
    {
        // (50,−40) lies 40 m off the line, (130,0) lies past B, and the second (20,3) is a repeat;
        // the remaining points come out ordered by station, each with its foot on the line.
        var w = SzkicTyczenia.Policz(A, B, 100, [new(60, -3), new(20, 3), new(20, 3), new(50, -40), new(130, 0)], 30, 10);

        Assert.Equal((1, 1, 1), (w.ZaDaleko, w.PozaLinia, w.Powtorzone));
        Assert.Equal([(20.0, 3.0), (60.0, -3.0)], w.Punkty.Select(p => (p.Biezaca, p.Domiar)));
        Assert.Equal(new Wspolrzedna(20, 0), w.Punkty[0].Spodek);
    }
}
