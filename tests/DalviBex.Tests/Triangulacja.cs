/*
 * Checks polygon triangulation on two shapes. A square with a square hole must give triangles that
 * cover only the ring between them. A concave L given clockwise must still be split fully.
 */
using DalviBex.Rdzen;

namespace DalviBex.Tests;

public class Triangulacja
{
    private static List<Punkt2> Kwadrat(double x0, double y0, double bok) =>
        [new(x0, y0), new(x0 + bok, y0), new(x0 + bok, y0 + bok), new(x0, y0 + bok)];

    private static double Pole((Punkt2 A, Punkt2 B, Punkt2 C) t) => Triangulacja2D.Pole([t.A, t.B, t.C]);

    [Fact]
    public void Kwadrat_z_otworem_daje_trojkaty_bez_otworu()
    {
        // 10×10 z otworem 4×4 (od 3 do 7): 4 + 4 wierzchołki i mostek → 8 trójkątów, pole 100 − 16
        var otwor = Kwadrat(3, 3, 4);
        // Reversing the hole makes it wind opposite to the outer square, which Kwadrat lists
        // counter-clockwise.
        otwor.Reverse();
        var t = Triangulacja2D.Trianguluj(Kwadrat(0, 0, 10), [otwor]);

        Assert.Equal(8, t.Count);
        Assert.All(t, x => Assert.True(Pole(x) > 0));
        Assert.Equal(84, t.Sum(Pole), 1e-9);
        Assert.DoesNotContain(t, x =>
        {
            // A triangle whose centroid lies between 3 and 7 on both axes would be filling the
            // hole.
            double sx = (x.A.X + x.B.X + x.C.X) / 3, sy = (x.A.Y + x.B.Y + x.C.Y) / 3;
            return sx is > 3 and < 7 && sy is > 3 and < 7;
        });
    }

    [Fact]
    public void Wielokat_wklesly_zgodnie_z_zegarem()
    {
        // litera L (pole 3), podana zgodnie z ruchem wskazówek zegara
        List<Punkt2> l = [new(0, 0), new(0, 2), new(1, 2), new(1, 1), new(2, 1), new(2, 0)];
        var t = Triangulacja2D.Trianguluj(l, []);
        // Six vertices give 6 − 2 = 4 triangles.
        Assert.Equal(4, t.Count);
        Assert.Equal(3, t.Sum(Pole), 1e-9);
    }
}
