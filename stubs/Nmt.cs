// ZAŚLEPKA usługi kafli wysokościowych NMT (…/data/nmt/{z}/{x}/{y}.png), z której DalviBex czyta teren
// (TerenNmt.Pobierz / PobierzDlaPunktow, kontrola wysokości, widok 3D).
// Kafle 256×256 Web Mercator w kodowaniu Terrain-RGB: h = -10000 + (R·65536 + G·256 + B)·0,1 m.
// Wysokości liczone z gładkiej funkcji długości i szerokości geograficznej środka piksela;
// poza prostokątem 14,0–24,2°E × 49,0–55,0°N piksel ma alfę 0 (brak danych).
using System.Net;
using System.Text.RegularExpressions;
using SkiaSharp;

namespace DalviBex.Zaslepki;

/// <summary>Zaślepka kafli NMT: <c>/nmt/{z}/{x}/{y}.png</c>.</summary>
public static partial class Nmt
{
    private const int Rozmiar = 256;

    [GeneratedRegex(@"/nmt/(\d+)/(\d+)/(\d+)\.png$", RegexOptions.IgnoreCase)]
    private static partial Regex Adres();

    /// <summary>Wysokość terenu (m n.p.m.) w punkcie o długości <paramref name="lon"/> i szerokości <paramref name="lat"/> (stopnie):
    /// łagodne fale niżu, pojedyncze wzgórza i pasmo gór na południu.</summary>
    public static double Wysokosc(double lon, double lat) =>
        150 + 60 * Math.Sin(lon * 1.7) * Math.Cos(lat * 2.3)
            + 25 * Math.Sin(lon * 23 + lat * 17) * Math.Cos(lon * 11 - lat * 29)
            + 4 * Math.Sin(lon * 260) * Math.Sin(lat * 310)
            + 1600 * Math.Exp(-Math.Pow((lat - 49.25) / 0.35, 2)) * (0.6 + 0.4 * Math.Cos(lon * 3.1));

    public static void Obsluz(HttpListenerContext ctx, string sciezka)
    {
        var m = Adres().Match(sciezka);
        if (!m.Success || !int.TryParse(m.Groups[1].Value, out int z) || z > 22
            || !long.TryParse(m.Groups[2].Value, out long x) || !long.TryParse(m.Groups[3].Value, out long y)
            || x >= 1L << z || y >= 1L << z)
        {
            Program.Tekst(ctx, 404, "text/plain", "Kafel: /nmt/{z}/{x}/{y}.png, z 0–22, x i y w zakresie 0..2^z-1\n");
            return;
        }
        using var bmp = new SKBitmap(new SKImageInfo(Rozmiar, Rozmiar, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        double n = Math.Pow(2, z);
        for (int j = 0; j < Rozmiar; j++)
        {
            double ty = y + (j + 0.5) / Rozmiar;
            double lat = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * ty / n))) * 180 / Math.PI;
            for (int i = 0; i < Rozmiar; i++)
            {
                double lon = (x + (i + 0.5) / Rozmiar) / n * 360 - 180;
                if (lon < 14 || lon > 24.2 || lat < 49 || lat > 55)
                {
                    bmp.SetPixel(i, j, SKColors.Transparent);
                    continue;
                }
                int v = (int)Math.Round((Wysokosc(lon, lat) + 10000) * 10);
                bmp.SetPixel(i, j, new SKColor((byte)(v >> 16), (byte)(v >> 8), (byte)v, 255));
            }
        }
        using var obraz = SKImage.FromBitmap(bmp);
        using var dane = obraz.Encode(SKEncodedImageFormat.Png, 100);
        Program.Wyslij(ctx, 200, "image/png", dane.ToArray());
    }
}
