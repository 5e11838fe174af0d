/*
 * Checks the geodetic computations against fixed reference values. It covers PL-2000 and PL-1992
 * projections in both directions, intersections by angles, polar measurement, and heights read
 * from terrain tiles served by an injected downloader. Angles are in grads, as Normalizuj mapping
 * 450 to 50 and −100 to 300 shows.
 */
using DalviBex.Rdzen;
using SkiaSharp;

namespace DalviBex.Tests;

/// <summary>Układy PL-2000/PL-1992, wcięcia, miara biegunowa i wysokości z kafli NMT.</summary>
public class GeodezjaTesty
{
    // Wartości odniesienia z PROJ (cs2cs EPSG:4326 → EPSG:2176…2180).
    [Theory]
    [InlineData(52.2297, 21.0122, 2178, 5788456.4865, 7500833.5124)]
    [InlineData(52.2297, 21.0122, 2180, 486757.2095, 637382.2044)]
    [InlineData(53.5, 15.7, 2176, 5930037.3139, 5546447.4240)]
    [InlineData(50.1, 23.4, 2179, 5551714.9684, 8457075.2854)]
    [InlineData(52.0, 19.4, 2177, 5763825.4241, 6596139.5129)]
    [InlineData(49.3, 14.2, 2180, 170256.2669, 151195.0163)]
    public void PrzeliczenieWObieStrony(double lat, double lon, int epsg, double x, double y)
    {
        var p = TransformacjaPL.DoPlaskichEpsg(lat, lon, epsg);
        Assert.Equal(x, p.X, 0.001);
        Assert.Equal(y, p.Y, 0.001);
        var (la, lo) = TransformacjaPL.DoWgs84Epsg(new(x, y), epsg);
        Assert.Equal(lat, la, 1e-8);
        Assert.Equal(lon, lo, 1e-8);
        // The EPSG-free call with the zone's central meridian must match the EPSG call exactly.
        Assert.Equal((la, lo), TransformacjaPL.DoWgs84(x, y, TransformacjaPL.L0DlaEpsg(epsg)));
    }

    [Fact]
    public void NieznanyUkladOdrzucony()
    {
        // EPSG 4326 has no central meridian, reported as 0, and 0 is rejected as a code.
        Assert.Equal(0, TransformacjaPL.L0DlaEpsg(4326));
        Assert.Throws<ArgumentOutOfRangeException>(() => TransformacjaPL.DoPlaskichEpsg(52, 19, 0));
    }

    [Fact]
    public void WciecieKatoweWPrzod()
    {
        // P = (1300, 1150) po lewej stronie AB; kąty policzone z azymutów niezależnie.
        var p = WciecieKatowe.Punkt(new(1000, 1000), new(1100, 1400), 54.8874503944395, 58.55116858001844);
        Assert.Equal(1300, p!.Value.X, 1e-6);
        Assert.Equal(1150, p.Value.Y, 1e-6);
        // Angles of 120 + 80 = 200 grads leave no triangle, so no point is returned.
        Assert.Null(WciecieKatowe.Punkt(new(0, 0), new(0, 100), 120, 80));
    }

    [Fact]
    public void WciecieWsteczZTrzechPunktow()
    {
        // P = (1234.56, 2345.67); α, β — prawoskrętne kąty L→S i S→R z azymutów w P.
        var p = WciecieWstecz.Punkt(new(1500, 2100), new(1600, 2500), new(1100, 2800), 72.9775902656429, 92.89208574439004);
        Assert.Equal(1234.56, p!.Value.X, 1e-6);
        Assert.Equal(2345.67, p.Value.Y, 1e-6);
        // With a zero angle, no point is returned.
        Assert.Null(WciecieWstecz.Punkt(new(0, 0), new(0, 1), new(1, 1), 0, 50));
    }

    [Theory]
    [InlineData(100, 0, 10, 100)]      // prawoskrętnie od kierunku na północ — na wschód
    [InlineData(-100, 0, -10, 300)]
    [InlineData(450, 7.0710678118654755, 7.0710678118654755, 50)]
    public void MiaraBiegunowaOdKierunkuNawiazania(double kat, double x, double y, double znormalizowany)
    {
        // The reference direction (50,0) points north along +X. Turning 100 grads clockwise lands
        // east at (0,10), −100 lands west, and 450 ≡ 50 grads lands at 45°.
        var p = MiaraBiegunowa.Punkt(new(0, 0), new(50, 0), kat, 10);
        Assert.Equal(x, p!.Value.X, 1e-9);
        Assert.Equal(y, p.Value.Y, 1e-9);
        Assert.Equal(znormalizowany, MiaraBiegunowa.Normalizuj(kat), 9);
        // A reference point equal to the station gives no direction, hence null.
        Assert.Null(MiaraBiegunowa.Punkt(new(0, 0), new(0, 0), kat, 10));
    }

    /// <summary>Kafel, którego wysokość rośnie o 0,5 m na kolumnę i 0,1 m na wiersz, od 200 m.</summary>
    private static byte[] Kafel()
    {
        using var bmp = new SKBitmap(new SKImageInfo(256, 256, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        for (var r = 0; r < 256; r++)
            for (var k = 0; k < 256; k++)
            {
                // Height is stored as (h + 10000)·10 in the 24 RGB bits; for example, pixel (0,0)
                // gives 102000.
                var v = (int)Math.Round((200 + 0.5 * k + 0.1 * r + 10000) * 10);
                bmp.SetPixel(k, r, new SKColor((byte)(v >> 16), (byte)(v >> 8), (byte)v, 255));
            }
        // PNG keeps the channels exact, so decoding recovers the heights.
        using var dane = bmp.Encode(SKEncodedImageFormat.Png, 100);
        return dane.ToArray();
    }

    [Fact]
    public async Task WysokoscZKafliPodanychPrzezPobieracz()
    {
        // Punkt 52.2297 N, 21.0122 E w PL-1992; kafel z14: x = 9148.28857, y = 5394.85878 (wzory kafli OSM).
        var zadane = new List<(int z, int x, int y)>();
        var kafel = Kafel();
        var nmt = await TerenNmt.Pobierz(new Obwiednia(486757.2095, 486757.2095, 637382.2044, 637382.2044), 2180,
            pobieracz: (_, z, x, y) =>
            {
                // The downloader may run concurrently, so the list is filled under a lock.
                lock (zadane) zadane.Add((z, x, y));
                // Only tile 9148/5394 has data; every other request gets null.
                return Task.FromResult<byte[]?>(x == 9148 && y == 5394 ? kafel : null);
            });
        Assert.Contains((14, 9148, 5394), zadane);
        // piksel ułamkowy (0,28857·256 − 0,5; 0,85878·256 − 0,5) = (73,3736; 219,3482)
        Assert.Equal(200 + 0.5 * 73.3736 + 0.1 * 219.3482, nmt.Wysokosc(486757.2095, 637382.2044)!.Value, 0.002);
        Assert.Null(nmt.Wysokosc(486757.2095, 639000));   // kafel sąsiedni nie przyszedł
    }
}
