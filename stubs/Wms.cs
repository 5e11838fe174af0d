// ZAŚLEPKA usługi WMS (podkłady mapowe, np. geoportalowe), z której DalviBex pobiera obraz mapy
// (WmsKatalog.BudujGetMap → MapView) i identyfikację punktu (WmsKatalog.BudujGetFeatureInfo).
// Obraz nie jest gotowym rysunkiem: liczony z BBOX-u — siatka linii w okrągłych współrzędnych z opisami
// (warstwa „siatka”) i kolorowe pola siatki, których barwa wynika z numeru pola (warstwa „pola”).
// Kolejność osi BBOX: WMS 1.3.0 z EPSG:2176–2180 → N,E (minN,minE,maxN,maxE); w pozostałych → E,N.
using System.Globalization;
using System.Net;
using System.Security;
using SkiaSharp;

namespace DalviBex.Zaslepki;

/// <summary>Zaślepka WMS: GetMap (PNG/JPEG), GetFeatureInfo (HTML/XML).</summary>
public static class Wms
{
    private static readonly string[] Warstwy = ["siatka", "pola"];
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Zakres mapy w układzie zapytania: E rośnie w prawo, N w górę.</summary>
    private readonly record struct Zakres(double MinE, double MinN, double MaxE, double MaxN, int Szer, int Wys)
    {
        public float Px(double e) => (float)((e - MinE) / (MaxE - MinE) * Szer);
        public float Py(double n) => (float)((MaxN - n) / (MaxN - MinN) * Wys);
        /// <summary>Okrągły krok siatki: 1, 2 albo 5 × 10^k, co najmniej 120 pikseli.</summary>
        public double Krok
        {
            get
            {
                double surowy = (MaxE - MinE) / Szer * 120, p = Math.Pow(10, Math.Floor(Math.Log10(surowy)));
                return new[] { 1, 2, 5, 10 }.Select(m => m * p).First(k => k >= surowy * 0.999);
            }
        }
    }

    public static void Obsluz(HttpListenerContext ctx, Dictionary<string, string> p)
    {
        string wersja = p.GetValueOrDefault("VERSION", "1.3.0");
        try
        {
            // GetCapabilities, which every WMS server must answer, is not offered. Clients have to
            // know the two layers, siatka and pola, beforehand.
            switch (p.GetValueOrDefault("REQUEST", "").ToLowerInvariant())
            {
                case "getmap": Mapa(ctx, p, wersja); break;
                case "getfeatureinfo": Info(ctx, p, wersja); break;
                default: throw new BladUslugi("OperationNotSupported", "REQUEST: GetMap albo GetFeatureInfo");
            }
        }
        catch (BladUslugi b)
        {
            // The EXCEPTIONS parameter is ignored. Errors always come back as an XML report with
            // status 400, never as an image (INIMAGE or BLANK).
            Program.Tekst(ctx, 400, "text/xml", $"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<ServiceExceptionReport version=\"{Esc(wersja)}\">" +
                $"<ServiceException code=\"{b.Kod}\">{Esc(b.Message)}</ServiceException></ServiceExceptionReport>\n");
        }
    }

    private static string Esc(string s) => SecurityElement.Escape(s) ?? "";

    /// <summary>Wspólne parametry GetMap/GetFeatureInfo: warstwy, układ i zakres z uwzględnieniem kolejności osi.</summary>
    private static (string[] warstwy, int epsg, Zakres z) Wspolne(Dictionary<string, string> p, string wersja, string klucz)
    {
        var warstwy = p.GetValueOrDefault(klucz, "").Split(',', StringSplitOptions.RemoveEmptyEntries);
        // STYLES is never read, so a missing or unknown style is accepted and each layer has a
        // single look.
        if (warstwy.Length == 0 || !warstwy.All(Warstwy.Contains))
            throw new BladUslugi("LayerNotDefined", $"{klucz}={string.Join(",", warstwy)}; są warstwy: siatka, pola");
        bool v130 = wersja.StartsWith("1.3");
        var crs = v130 ? p.GetValueOrDefault("CRS") ?? p.GetValueOrDefault("SRS") : p.GetValueOrDefault("SRS") ?? p.GetValueOrDefault("CRS");
        int epsg = Program.Epsg(crs) ?? throw new BladUslugi("InvalidCRS", "nieznany układ " + crs);
        var b = Program.Zasieg(p.GetValueOrDefault("BBOX"));
        // Only EPSG 2176–2180 are flipped. EPSG:4326 in WMS 1.3.0, which a server reads as
        // latitude, longitude, is read here as E,N.
        bool ne = v130 && epsg is >= 2176 and <= 2180;
        int szer = Calkowita(p, "WIDTH"), wys = Calkowita(p, "HEIGHT");
        var z = ne ? new Zakres(b[1], b[0], b[3], b[2], szer, wys) : new Zakres(b[0], b[1], b[2], b[3], szer, wys);
        if (z.MaxE <= z.MinE || z.MaxN <= z.MinN) throw new BladUslugi("InvalidParameterValue", "BBOX: min nie mniejsze od max");
        return (warstwy, epsg, z);
    }

    private static int Calkowita(Dictionary<string, string> p, string klucz) =>
        int.TryParse(p.GetValueOrDefault(klucz), out int v) && v is > 0 and <= 8192 ? v
            : throw new BladUslugi("InvalidParameterValue", klucz + " musi być liczbą 1–8192");

    private static void Mapa(HttpListenerContext ctx, Dictionary<string, string> p, string wersja)
    {
        var (warstwy, epsg, z) = Wspolne(p, wersja, "LAYERS");
        string format = p.GetValueOrDefault("FORMAT", "image/png").ToLowerInvariant();
        bool jpeg = format is "image/jpeg" or "image/jpg";
        if (!jpeg && format != "image/png") throw new BladUslugi("InvalidFormat", "FORMAT: image/png albo image/jpeg");
        bool przezroczysty = !jpeg && p.GetValueOrDefault("TRANSPARENT", "FALSE").Equals("TRUE", StringComparison.OrdinalIgnoreCase);

        using var bmp = new SKBitmap(new SKImageInfo(z.Szer, z.Wys, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var c = new SKCanvas(bmp);
        // BGCOLOR is ignored, and an opaque map always gets this fixed light background.
        c.Clear(przezroczysty ? SKColors.Transparent : new SKColor(250, 250, 244));
        double k = z.Krok;
        foreach (var w in warstwy)
            if (w == "pola") RysujPola(c, z, k); else RysujSiatke(c, z, k, epsg);
        using var obraz = SKImage.FromBitmap(bmp);
        using var dane = obraz.Encode(jpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png, 90);
        Program.Wyslij(ctx, 200, jpeg ? "image/jpeg" : "image/png", dane.ToArray());
    }

    /// <summary>Barwa pola siatki o numerach (i, j) — z numeru, więc ta sama w każdym kaflu.</summary>
    private static SKColor Barwa(long i, long j)
    {
        uint h = (uint)(i * 73856093 ^ j * 19349663);
        return SKColor.FromHsv(h % 360, 35, 95).WithAlpha(110);
    }

    private static void RysujPola(SKCanvas c, Zakres z, double k)
    {
        using var farba = new SKPaint { Style = SKPaintStyle.Fill };
        for (long i = (long)Math.Floor(z.MinE / k); i * k < z.MaxE; i++)
            for (long j = (long)Math.Floor(z.MinN / k); j * k < z.MaxN; j++)
            {
                farba.Color = Barwa(i, j);
                c.DrawRect(SKRect.Create(z.Px(i * k), z.Py((j + 1) * k), z.Px((i + 1) * k) - z.Px(i * k), z.Py(j * k) - z.Py((j + 1) * k)), farba);
            }
    }

    private static void RysujSiatke(SKCanvas c, Zakres z, double k, int epsg)
    {
        using var linia = new SKPaint { Style = SKPaintStyle.Stroke, IsAntialias = true };
        using var pismo = new SKPaint { IsAntialias = true, TextSize = 12, Color = new SKColor(20, 40, 120), Typeface = SKTypeface.Default };
        int miejsca = Math.Max(0, (int)-Math.Floor(Math.Log10(k)));
        string F(double v) => v.ToString("#,0." + new string('0', miejsca), new CultureInfo("pl-PL")).TrimEnd('.', ',');
        for (double e = Math.Ceiling(z.MinE / k) * k; e <= z.MaxE; e += k)
        {
            Styl(linia, e, k);
            c.DrawLine(z.Px(e), 0, z.Px(e), z.Wys, linia);
            c.DrawText("Y " + F(e), z.Px(e) + 3, 14, pismo);
        }
        for (double n = Math.Ceiling(z.MinN / k) * k; n <= z.MaxN; n += k)
        {
            Styl(linia, n, k);
            c.DrawLine(0, z.Py(n), z.Szer, z.Py(n), linia);
            c.DrawText("X " + F(n), 3, z.Py(n) - 3, pismo);
        }
        string napis = $"EPSG:{epsg}, krok {k.ToString(Inv)}";
        c.DrawText(napis, z.Szer - pismo.MeasureText(napis) - 4, z.Wys - 4, pismo);
    }

    /// <summary>Co piąta linia grubsza i ciemniejsza.</summary>
    private static void Styl(SKPaint linia, double v, double k)
    {
        bool gruba = Math.Abs(Math.IEEERemainder(v, 5 * k)) < k * 1e-6;
        linia.Color = gruba ? new SKColor(200, 30, 30) : new SKColor(90, 90, 90, 180);
        linia.StrokeWidth = gruba ? 2 : 1;
    }

    private static void Info(HttpListenerContext ctx, Dictionary<string, string> p, string wersja)
    {
        var (warstwy, epsg, z) = Wspolne(p, wersja, "QUERY_LAYERS");
        bool v130 = wersja.StartsWith("1.3");
        if (!int.TryParse(p.GetValueOrDefault(v130 ? "I" : "X"), out int i) || !int.TryParse(p.GetValueOrDefault(v130 ? "J" : "Y"), out int j)
            || i < 0 || j < 0 || i >= z.Szer || j >= z.Wys)
            throw new BladUslugi("InvalidPoint", (v130 ? "I/J" : "X/Y") + " poza obrazem");
        double e = z.MinE + (i + 0.5) * (z.MaxE - z.MinE) / z.Szer, n = z.MaxN - (j + 0.5) * (z.MaxN - z.MinN) / z.Wys, k = z.Krok;
        long pi = (long)Math.Floor(e / k), pj = (long)Math.Floor(n / k);
        var cechy = warstwy.Select(w => (w, w == "pola"
            ? new[] { ("pole", $"{pi}/{pj}"), ("barwa", "#" + Barwa(pi, pj).ToString()[3..]), ("X od", (pj * k).ToString(Inv)), ("Y od", (pi * k).ToString(Inv)) }
            : new[] { ("X", n.ToString("0.00", Inv)), ("Y", e.ToString("0.00", Inv)), ("EPSG", epsg.ToString()),
                      ("najbliższa linia X", (Math.Round(n / k) * k).ToString(Inv)), ("najbliższa linia Y", (Math.Round(e / k) * k).ToString(Inv)) })).ToList();
        // Any INFO_FORMAT containing xml gives this XML, and any other gives HTML, so unsupported
        // formats are answered in HTML rather than refused.
        bool xml = p.GetValueOrDefault("INFO_FORMAT", "text/html").Contains("xml", StringComparison.OrdinalIgnoreCase);
        var tresc = string.Concat(cechy.Select(c => xml
            ? $" <Layer name=\"{c.w}\">{string.Concat(c.Item2.Select(a => $"<Attribute name=\"{a.Item1}\" value=\"{a.Item2}\"/>"))}</Layer>\n"
            : $"<h3>{c.w}</h3><table>{string.Concat(c.Item2.Select(a => $"<tr><th>{a.Item1}</th><td>{a.Item2}</td></tr>"))}</table>\n"));
        Program.Tekst(ctx, 200, xml ? "text/xml" : "text/html", xml
            ? $"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<FeatureInfoResponse>\n{tresc}</FeatureInfoResponse>\n"
            : $"<html><head><meta charset=\"utf-8\"></head><body>\n{tresc}</body></html>\n");
    }
}
