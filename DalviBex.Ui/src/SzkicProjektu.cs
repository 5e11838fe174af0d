/*
 * Draws work-layer figures into a 96-unit square bitmap. All vertices set one bounding box, and
 * one uniform scale fits its longer side into the square with a 6-unit margin on each side. Each
 * vertex list is then drawn either as dots or as a polyline stroked with the pen, closed only for
 * area figures.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>Szkic figur warstwy roboczej jako mała bitmapa (podgląd w oknie wyglądu): obrysy, linie i punkty wpisane w kwadrat.</summary>
public static class SzkicProjektu
{
    private const int Bok = 96;

    /// <summary>Miniatura figur narysowana pędzlem <paramref name="pedzel"/> (domyślnie czarnym); null, gdy figury nie mają wierzchołków.</summary>
    public static IImage? MiniaturaBitmapa(IEnumerable<WorkFeature> figury, Visual wlasciciel, IBrush? pedzel = null)
    {
        var lista = figury.ToList();
        var punkty = lista.SelectMany(f => f.ListyPunktow()).SelectMany(l => l).ToList();
        if (punkty.Count == 0) return null;
        // X is used as the vertical axis and Y as the horizontal one: Ekran maps Y to screen x and
        // flips X, so larger X ends up higher in the image.
        double minN = punkty.Min(p => p.X), maxN = punkty.Max(p => p.X), minE = punkty.Min(p => p.Y), maxE = punkty.Max(p => p.Y);
        // Example: a box 200 by 100 gives a scale of 84/200 = 0.42, and dx and dy then centre the
        // shorter side. The 1e-6 floor avoids dividing by zero when all vertices coincide.
        double skala = (Bok - 12) / Math.Max(Math.Max(maxN - minN, maxE - minE), 1e-6);
        double dx = (Bok - (maxE - minE) * skala) / 2, dy = (Bok - (maxN - minN) * skala) / 2;
        Point Ekran(Wspolrzedna p) => new(dx + (p.Y - minE) * skala, Bok - dy - (p.X - minN) * skala);
        double dpi = 96 * (TopLevel.GetTopLevel(wlasciciel)?.RenderScaling ?? 1);
        var bmp = new RenderTargetBitmap(new PixelSize((int)(Bok * dpi / 96), (int)(Bok * dpi / 96)), new Vector(dpi, dpi));
        var pioro = new Pen(pedzel ?? Brushes.Black, 1.5);
        using (var ctx = bmp.CreateDrawingContext())
            foreach (var f in lista)
                foreach (var l in f.ListyPunktow().Where(l => l.Count > 0))
                {
                    if (f.TypPunktowy || l.Count == 1)
                    {
                        foreach (var p in l) ctx.DrawEllipse(pedzel ?? Brushes.Black, null, Ekran(p), 2.5, 2.5);
                        continue;
                    }
                    var g = new StreamGeometry();
                    using (var gc = g.Open())
                    {
                        gc.BeginFigure(Ekran(l[0]), f.TypPowierzchniowy);
                        foreach (var p in l.Skip(1)) gc.LineTo(Ekran(p));
                        gc.EndFigure(f.TypPowierzchniowy);
                    }
                    ctx.DrawGeometry(null, pioro, g);
                }
        return bmp;
    }
}
