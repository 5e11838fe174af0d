/*
 * Tests MapView drawing and input in a bare headless window over one land-use contour, K1, a 100 m
 * square spanning N 1000–1100 and E 2000–2100. The assembly attributes bind every Avalonia test to
 * AplikacjaTestowa and run tests one at a time. Mapa fits the view and forces a redraw before
 * returning. Ekran converts terrain coordinates to map pixels from the current visible extent, so
 * the pixel checks, clicks, zoom, pan and distance measurement all share one mapping.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using DalviBex.Rdzen;
using DalviBex.Ui;

[assembly: AvaloniaTestApplication(typeof(DalviBex.Tests.AplikacjaTestowa))]
// Dziennik, serwer pomocy, adresy usług i konsola są statyczne: testy po kolei, nie równolegle.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalviBex.Tests;

/// <summary>Aplikacja testów mapy: Avalonia bez okien systemowych, rysująca przez Skia.</summary>
public class AplikacjaTestowa : Application
{
    /// <summary>
    /// UseHeadlessDrawing = false makes the headless platform render through Skia, so
    /// CaptureRenderedFrame returns real pixels for the colour checks.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<AplikacjaTestowa>()
        .UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>Mapa: rysunek bazy wg katalogu, wskazywanie, przybliżanie i przesuwanie, pomiar odległości.</summary>
public class MapaTesty
{
    /// <summary>
    /// Each posList pair is read with the first value as northing; the tests treat E 2000 as the
    /// contour's west side.
    /// </summary>
    private const string Gml = """
        <gml:FeatureCollection xmlns:gml="http://www.opengis.net/gml/3.2" xmlns:egb="urn:gugik:specyfikacje:gmlas:ewidencjaGruntowBudynkow:1.0" gml:id="fc">
         <gml:featureMember><egb:EGB_KonturUzytkuGruntowego gml:id="K1"><egb:OFU>R</egb:OFU><egb:geometria><gml:Polygon gml:id="g1">
          <gml:exterior><gml:LinearRing><gml:posList>1000 2000 1000 2100 1100 2100 1100 2000 1000 2000</gml:posList></gml:LinearRing></gml:exterior>
         </gml:Polygon></egb:geometria></egb:EGB_KonturUzytkuGruntowego></gml:featureMember>
        </gml:FeatureCollection>
        """;

    private static (Window Okno, MapView Mapa) Mapa()
    {
        var obszar = new ObszarRoboczy();
        obszar.Dodaj(CzytnikGml.WczytajZTekstu(Gml, null, "test.gml", false));
        var mapa = new MapView();
        var okno = new Window { Width = 400, Height = 300, Content = mapa };
        okno.Show();
        mapa.UstawObszar(obszar);
        mapa.DopasujDoWidoku();
        // Przerysuj and RunJobs make the first frame ready before a test captures pixels.
        mapa.Przerysuj();
        Dispatcher.UIThread.RunJobs();
        return (okno, mapa);
    }

    /// <summary>Punkt ekranu mapy dla współrzędnych terenu (z widocznego zakresu).</summary>
    private static Point Ekran(MapView m, double n, double e)
    {
        var z = m.WidocznyZakres();
        return new Point((e - z.MinY) / (z.MaxY - z.MinY) * m.Bounds.Width, (z.MaxX - n) / (z.MaxX - z.MinX) * m.Bounds.Height);
    }

    [AvaloniaFact]
    public void BazaRysujeSieKoloremKatalogu()
    {
        var (okno, mapa) = Mapa();
        var lewa = Ekran(mapa, 1050, 2000);   // środek zachodniego boku konturu
        using var klatka = okno.CaptureRenderedFrame()!.Lock();
        // Here the lowest byte is taken as red and the byte at bit 16 as blue.
        uint Piksel(int x, int y) => (uint)Marshal.ReadInt32(klatka.Address, y * klatka.RowBytes + x * 4);
        // Scans five columns around the side, because an antialiased line may fall a pixel to
        // either side.
        bool zielony = Enumerable.Range(-2, 5).Any(dx =>
        {
            uint p = Piksel((int)Math.Round(lewa.X) + dx, (int)lewa.Y);
            int r = (int)(p & 0xFF), g = (int)(p >> 8 & 0xFF), b = (int)(p >> 16 & 0xFF);
            return g - r > 40 && g - b > 40;   // kontur użytku w zieleni katalogu (kreska wygładzona)
        });
        Assert.True(zielony);
        var wnetrze = Ekran(mapa, 1025, 2025);
        // Alpha is forced to 0xFF so only colour is compared; the interior must stay white.
        Assert.Equal(0xFFFFFFFFu, Piksel((int)wnetrze.X, (int)wnetrze.Y) | 0xFF000000);
    }

    [AvaloniaFact]
    public void KlikWskazujeObiektPodKursorem()
    {
        var (okno, mapa) = Mapa();
        ObiektGml? wskazany = null;
        mapa.Wybrano += (o, _) => wskazany = o;
        var p = Ekran(mapa, 1090, 2090);
        okno.MouseDown(p, MouseButton.Left);
        okno.MouseUp(p, MouseButton.Left);
        // N 1090, E 2090 lies inside K1, near its north-east corner.
        Assert.Equal("K1", wskazany?.GmlId);
        var obok = Ekran(mapa, 1150, 2150);
        wskazany = null;
        okno.MouseDown(obok, MouseButton.Left);
        okno.MouseUp(obok, MouseButton.Left);
        // N 1150, E 2150 is outside the contour, so no object may be reported.
        Assert.Null(wskazany);
    }

    [AvaloniaFact]
    public void PrzyblizenieIPrzesuniecieTrzymajaPunktPodKursorem()
    {
        var (okno, mapa) = Mapa();
        var kursor = new Point(120, 90);
        var z0 = mapa.WidocznyZakres();
        (double N, double E) Pod(Obwiednia z, Point p) => (z.MaxX - p.Y / mapa.Bounds.Height * (z.MaxX - z.MinX), z.MinY + p.X / mapa.Bounds.Width * (z.MaxY - z.MinY));
        okno.MouseMove(kursor);
        // A positive wheel delta zooms in; the width must shrink by more than a factor of 1.5.
        okno.MouseWheel(kursor, new Vector(0, 2));
        var z1 = mapa.WidocznyZakres();
        Assert.True(z1.MaxY - z1.MinY < (z0.MaxY - z0.MinY) / 1.5);
        // Zooming keeps the terrain point under the cursor fixed to six decimals.
        Assert.Equal(Pod(z0, kursor).N, Pod(z1, kursor).N, 6);
        Assert.Equal(Pod(z0, kursor).E, Pod(z1, kursor).E, 6);
        okno.MouseDown(kursor, MouseButton.Left);
        // Dragging with the left button held moves the map, so the point that was under (120, 90)
        // ends up under (170, 110).
        okno.MouseMove(new Point(170, 110), RawInputModifiers.LeftMouseButton);
        okno.MouseUp(new Point(170, 110), MouseButton.Left);
        var z2 = mapa.WidocznyZakres();
        Assert.Equal(Pod(z1, kursor).N, Pod(z2, new Point(170, 110)).N, 6);
        Assert.Equal(Pod(z1, kursor).E, Pod(z2, new Point(170, 110)).E, 6);
    }

    [AvaloniaFact]
    public void PomiarOdleglosciPodajeOdlegloscWskazanychPunktow()
    {
        var (okno, mapa) = Mapa();
        WynikPomiaru? wynik = null;
        mapa.PomiarGotowy += w => wynik = w;
        mapa.UstawNarzedzie(MapView.Narzedzie.PomiarOdl);
        foreach (var p in new[] { new Point(100, 60), new Point(280, 220) })
        {
            okno.MouseDown(p, MouseButton.Left);
            okno.MouseUp(p, MouseButton.Left);
        }
        var z = mapa.WidocznyZakres();
        // Metres per pixel come from the easting span; the check relies on the same scale
        // vertically.
        double m = (z.MaxY - z.MinY) / mapa.Bounds.Width;   // metrów na piksel
        Assert.NotNull(wynik);
        // The clicks are 180 px apart in x and 160 px in y, so the expected distance is √58000 ≈
        // 240.83 px times that scale.
        Assert.Equal(Math.Sqrt(180 * 180 + 160 * 160) * m, wynik!.Odleglosc!.Value, 3);
    }
}
