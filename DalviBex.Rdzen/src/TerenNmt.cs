/*
 * Supplies terrain height in metres for points given in a Polish EPSG plane system, or in WGS84,
 * from a small set of square elevation tiles on the Web Mercator grid. Pobierz or
 * PobierzDlaPunktow chooses the tiles and creates the instance. WczytajKafle then fetches the
 * tiles concurrently, through a disk cache over HTTP or a supplied fetcher, and decodes each one
 * into a grid of metres. Height queries convert coordinates to tile pixels and interpolate from
 * the four nearest pixel centres. Problems with fetching or decoding do not throw; they are
 * collected in Uwagi, and the affected tile counts as missing.
 */
namespace DalviBex.Rdzen;

using System.Globalization;
using System.Net;

/// <summary>
/// Numeryczny model terenu z kafli wysokościowych PNG/WebP (Web Mercator) dla układów PL (EPSG).
/// Zwraca wysokość w metrach n.p.m. dla wskazanego punktu.
/// </summary>
public sealed class TerenNmt
{
    public const string SzablonAdresu = "https://mojgeoportal.pl/data/nmt/{z}/{x}/{y}.png";

    /// <summary>Adres kafli: pierwszy wiersz „http…” pliku <c>Konfiguracja/Uslugi/nmt.txt</c>, bez niego <see cref="SzablonAdresu"/>.</summary>
    public static string Adres { get; set; } = File.Exists(Path.Combine(KatalogiAplikacji.KonfiguracjaWbudowana, "Uslugi", "nmt.txt"))
        ? File.ReadLines(Path.Combine(KatalogiAplikacji.KonfiguracjaWbudowana, "Uslugi", "nmt.txt")).Select(l => l.Trim())
            .FirstOrDefault(l => l.StartsWith("http", StringComparison.OrdinalIgnoreCase)) ?? SzablonAdresu
        : SzablonAdresu;

    static HttpClient UtworzKlienta()
    {
        // One shared client serves every tile request. A request that exceeds 20 s fails, and
        // ZBledem records that as a note rather than an exception.
        var klient = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.All
        })
        { Timeout = TimeSpan.FromSeconds(20) };
        klient.DefaultRequestHeaders.UserAgent.ParseAdd("DalviBex");
        klient.DefaultRequestHeaders.Referrer = new Uri("https://mojgeoportal.pl/");
        klient.DefaultRequestHeaders.TryAddWithoutValidation("Origin", "https://mojgeoportal.pl");
        klient.DefaultRequestHeaders.Accept.ParseAdd("image/png,image/*;q=0.8");
        return klient;
    }
    static readonly HttpClient Klient = UtworzKlienta();
    public const int ZoomMin = 4, ZoomMax = 14;

    /// <summary>
    /// Pobierz lowers the zoom until the bounding rectangle spans at most this many tiles, for
    /// example 3×3.
    /// </summary>
    const int MaxKafli = 9;
    /// <summary>
    /// Clamping to this latitude keeps the tangent and secant in KafelXY finite near the poles.
    /// </summary>
    const double MaxLat = 85.0511287798066;

    readonly int _epsg;
    /// <summary>
    /// A null value marks a tile that was requested but not loaded, so KafliZadanych counts it
    /// while KafliWczytanych does not.
    /// </summary>
    readonly Dictionary<(int z, int x, int y), KafelNmt?> _kafle = [];

    public int Zoom { get; }
    /// <summary>
    /// Stays 0 until the first tile decodes, and then holds that tile's side length; WysokoscWgs84
    /// returns null while it is 0.
    /// </summary>
    public int Rozmiar { get; private set; }
    public List<string> Uwagi { get; } = [];

    public int KafliWczytanych => _kafle.Values.Count(k => k != null);
    public int KafliZadanych => _kafle.Count;

    public TerenNmt(int epsg, int zoom)
    {
        _epsg = epsg;
        Zoom = zoom;
    }

    /// <summary>Ułamkowy numer kafla Web Mercator dla współrzędnych geodezyjnych (stopnie).</summary>
    public static (double x, double y) KafelXY(double lat, double lon, int zoom)
    {
        // Example: lat 0, lon 0, zoom 1 gives n = 2, x = 180/360·2 = 1 and y = (1 − ln(0 +
        // 1)/π)/2·2 = 1, the shared corner of the four tiles.
        lat = Math.Clamp(lat, -MaxLat, MaxLat);
        var n = Math.Pow(2, zoom);
        var r = lat * Math.PI / 180.0;
        var x = (lon + 180.0) / 360.0 * n;
        var y = (1 - Math.Log(Math.Tan(r) + 1 / Math.Cos(r)) / Math.PI) / 2.0 * n;
        return (x, y);
    }

    /// <summary>Szerokość/długość (stopnie) dla ułamkowych numerów kafla.</summary>
    public static (double lat, double lon) LatLon(double x, double y, int zoom)
    {
        var n = Math.Pow(2, zoom);
        var lon = x / n * 360.0 - 180.0;
        // Inverse of KafelXY: y = n/2 gives sinh(0) = 0, which is latitude 0.
        var lat = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * y / n))) * 180.0 / Math.PI;
        return (lat, lon);
    }

    public (double lat, double lon) DoWgs84(double n, double e) =>
        TransformacjaPL.DoWgs84Epsg(new(n, e), _epsg);

    /// <summary>Odkodowuje kafel PNG/WebP do siatki metrów; <c>NaN</c> = brak wysokości.</summary>
    public static KafelNmt Dekoduj(byte[] png, int z, int x, int y)
    {
        var d = DekoderWebP.JestWebP(png) ? DekoderWebP.Dekoduj(png) : DekoderPng.Dekoduj(png);
        if (d.Szer != d.Wys)
            throw new InvalidDataException($"kafel {d.Szer}×{d.Wys} nie jest kwadratem");
        var h = new float[d.Szer * d.Wys];
        for (var i = 0; i < h.Length; i++)
        {
            var p = i * 4;
            // Each pixel packs height in 0.1 m steps into RGB, offset by −10000 m. Example: R=1,
            // G=134, B=160 gives 65536+34304+160 = 100000, and −10000 + 10000 = 0 m.
            var v = -10000.0 + (d.Rgba[p] * 65536 + d.Rgba[p + 1] * 256 + d.Rgba[p + 2]) * 0.1;
            // Fully transparent pixels, and values outside −100…2600 m, become NaN so that
            // interpolation treats them as having no height.
            h[i] = d.Rgba[p + 3] == 0 || v < -100 || v > 2600 ? float.NaN : (float)v;
        }
        return new KafelNmt { Z = z, X = x, Y = y, Rozmiar = d.Szer, H = h };
    }

    /// <summary>Wartość piksela w globalnych numerach; wyjście poza kafel bierze sąsiadów.</summary>
    float Piksel(long gx, long gy)
    {
        var rz = Rozmiar;
        // DivRem truncates toward zero, so a negative global index leaves a negative remainder.
        // Example: gx = −1, rz = 256 gives x = 0, i = −1, which is corrected to tile −1, column
        // 255.
        var x = Math.DivRem(gx, rz, out var i);
        if (i < 0) { i += rz; x--; }
        var y = Math.DivRem(gy, rz, out var j);
        if (j < 0) { j += rz; y--; }
        // Indexes into a neighbouring tile only if that tile was loaded; otherwise it yields NaN.
        return _kafle.TryGetValue((Zoom, (int)x, (int)y), out var k) && k != null ? k.H[j * rz + i] : float.NaN;
    }

    /// <summary>Wysokość n.p.m. (m) w WGS84, interpolacja dwuliniowa; <c>null</c> poza NMT.</summary>
    public double? WysokoscWgs84(double lat, double lon)
    {
        if (Rozmiar == 0) return null;
        var (x, y) = KafelXY(lat, lon, Zoom);
        // The −0.5 offset puts pixel values at pixel centres. Example: fx = 10.3 uses columns 10
        // and 11 with weight dx = 0.3.
        var fx = x * Rozmiar - 0.5;
        var fy = y * Rozmiar - 0.5;
        var i = (long)Math.Floor(fx);
        var j = (long)Math.Floor(fy);
        var dx = fx - i;
        var dy = fy - j;
        float a = Piksel(i, j), b = Piksel(i + 1, j), c = Piksel(i, j + 1), d = Piksel(i + 1, j + 1);
        // If any of the four corners is missing, the result is null rather than an interpolation
        // with a gap.
        if (float.IsNaN(a) || float.IsNaN(b) || float.IsNaN(c) || float.IsNaN(d)) return null;
        return (a * (1 - dx) + b * dx) * (1 - dy) + (c * (1 - dx) + d * dx) * dy;
    }

    /// <summary>Wysokość dla współrzędnych płaskich w układzie EPSG modelu.</summary>
    public double? Wysokosc(double n, double e)
    {
        var (lat, lon) = DoWgs84(n, e);
        return WysokoscWgs84(lat, lon);
    }

    /// <summary>Min i maks wysokości próbkowanej siatki obwiedni (n.p.m., m), liczba punktów z wysokością i poza NMT; <c>null</c> jeśli brak pokrycia.</summary>
    public (double min, double max, int pokrycie, int poza)? Statystyka(Obwiednia zakres, int boki = 24)
    {
        var min = double.MaxValue;
        var max = double.MinValue;
        var pokrycie = 0;
        var poza = 0;
        for (var i = 0; i <= boki; i++)
            for (var j = 0; j <= boki; j++)
            {
                // X bounds feed n and Y bounds feed e; with boki = 24 the grid holds 25×25 = 625
                // samples, corners included.
                var n = zakres.MinX + (zakres.MaxX - zakres.MinX) * i / boki;
                var e = zakres.MinY + (zakres.MaxY - zakres.MinY) * j / boki;
                if (Wysokosc(n, e) is { } v)
                {
                    pokrycie++;
                    if (v < min) min = v;
                    if (v > max) max = v;
                }
                else poza++;
            }
        return pokrycie == 0 ? null : (min, max, pokrycie, poza);
    }

    /// <summary>Pobiera prostokąt kafli obejmujący obwiednię z marginesem, zmniejszając zoom, aż zmieści się w limicie; <paramref name="pobieracz"/> domyślnie pobiera przez HTTP z pamięcią podręczną.</summary>
    public static async Task<TerenNmt> Pobierz(Obwiednia zakres, int epsg, double margines = 30,
        string? szablon = null, string? katalogPamieci = null,
        Func<string, int, int, int, Task<byte[]?>>? pobieracz = null,
        CancellationToken ct = default)
    {
        katalogPamieci ??= KatalogPamieci;
        szablon ??= Adres;
        // The margin is added in plane units before conversion, and all four corners are
        // converted, because the projected rectangle is not axis-aligned in degrees.
        var naroznikow = new (double n, double e)[]
        {
            (zakres.MinX - margines, zakres.MinY - margines),
            (zakres.MinX - margines, zakres.MaxY + margines),
            (zakres.MaxX + margines, zakres.MinY - margines),
            (zakres.MaxX + margines, zakres.MaxY + margines)
        }.Select(r => TransformacjaPL.DoWgs84Epsg(new(r.n, r.e), epsg)).ToList();

        var zoom = ZoomMax;
        int x0 = 0, x1 = 0, y0 = 0, y1 = 0;
        while (true)
        {
            var kafelki = naroznikow.Select(p => KafelXY(p.Item1, p.Item2, zoom)).ToList();
            x0 = (int)Math.Floor(kafelki.Min(p => p.x));
            x1 = (int)Math.Floor(kafelki.Max(p => p.x));
            y0 = (int)Math.Floor(kafelki.Min(p => p.y));
            y1 = (int)Math.Floor(kafelki.Max(p => p.y));
            // Each lower zoom roughly halves the tile span. Below ZoomMin the loop stops even if
            // the limit is still exceeded.
            if ((x1 - x0 + 1) * (y1 - y0 + 1) <= MaxKafli || zoom <= ZoomMin) break;
            zoom--;
        }

        var teren = new TerenNmt(epsg, zoom);
        var lista = new List<(int x, int y)>();
        for (var y = y0; y <= y1; y++)
            for (var x = x0; x <= x1; x++)
                lista.Add((x, y));

        await teren.WczytajKafle(lista, szablon, katalogPamieci, pobieracz, ct);
        return teren;
    }

    /// <summary>
    /// Pobiera tylko kafle z najdrobniejszego poziomu (14) obejmujące podane punkty,
    /// najwyżej <paramref name="maxKafli"/> kafli z największą liczbą punktów.
    /// </summary>
    public static async Task<TerenNmt> PobierzDlaPunktow(
        IReadOnlyCollection<(double n, double e)> punkty, int epsg, int maxKafli = 60,
        string? szablon = null, string? katalogPamieci = null,
        Func<string, int, int, int, Task<byte[]?>>? pobieracz = null,
        CancellationToken ct = default)
    {
        katalogPamieci ??= KatalogPamieci;
        szablon ??= Adres;
        var teren = new TerenNmt(epsg, ZoomMax);

        // Kafel każdego punktu, a sąsiedni tylko gdy punkt leży o piksel od brzegu,
        // żeby interpolacja dwuliniowa nie ucinała się na brzegu kafla.
        var liczby = new Dictionary<(int x, int y), int>();
        foreach (var (n, e) in punkty)
        {
            var (lat, lon) = TransformacjaPL.DoWgs84Epsg(new(n, e), epsg);
            var (cx, cy) = KafelXY(lat, lon, teren.Zoom);
            foreach (var dx in new[] { 0, -1, 1 })
                foreach (var dy in new[] { 0, -1, 1 })
                {
                    var ux = cx - Math.Floor(cx);
                    var uy = cy - Math.Floor(cy);
                    // Example: ux = 0.002 is under 1/256, about 0.0039, so the left neighbour is
                    // added too. At ux = 0.5 only the point's own tile is added.
                    if (dx == -1 && ux > 1.0 / 256) continue;
                    if (dx == 1 && ux < 255.0 / 256) continue;
                    if (dy == -1 && uy > 1.0 / 256) continue;
                    if (dy == 1 && uy < 255.0 / 256) continue;
                    var klucz = ((int)Math.Floor(cx) + dx, (int)Math.Floor(cy) + dy);
                    // liczba punktów w kaflu; kafle sąsiednie dostają 0
                    liczby[klucz] = liczby.GetValueOrDefault(klucz) + (dx == 0 && dy == 0 ? 1 : 0);
                }
        }

        // Neighbour tiles carry a count of 0 and sort after tiles that contain points, so they are
        // the first to be dropped by the limit.
        var kafle = liczby.OrderByDescending(p => p.Value).Take(maxKafli).Select(p => p.Key).ToList();
        if (liczby.Count > maxKafli)
            teren.Uwagi.Add($"obszar zajmuje {liczby.Count} kafli — pobrano {maxKafli} z największą liczbą punktów, pozostałe punkty bez terenu");

        await teren.WczytajKafle(kafle, szablon, katalogPamieci, pobieracz, ct);
        return teren;
    }

    async Task WczytajKafle(IReadOnlyCollection<(int x, int y)> kafle, string szablon, string katalogPamieci,
        Func<string, int, int, int, Task<byte[]?>>? pobieracz, CancellationToken ct)
    {
        var zoom = Zoom;
        // The default fetcher captures the cache directory and the token, so it matches the
        // fetcher signature.
        pobieracz ??= (sz, z, x, y) => PobierzHttp(sz, z, x, y, katalogPamieci, ct);
        // Allows at most six tile fetches at once.
        var bramka = new SemaphoreSlim(6);

        var zadania = kafle.Select(xy =>
            new
            {
                xy.x,
                xy.y,
                pobranie = Task.Run(async () =>
                {
                    // Waiting sits outside the try, so cancellation propagates through WhenAll.
                    // Fetch errors are absorbed by ZBledem.
                    await bramka.WaitAsync(ct);
                    try { return await ZBledem(pobieracz, szablon, zoom, xy.x, xy.y, this); } finally { bramka.Release(); }
                }, ct)
            }).ToList();

        await Task.WhenAll(zadania.Select(z => z.pobranie));

        foreach (var z in zadania)
        {
            KafelNmt? kafel = null;
            // All tasks have completed by this point, so Result does not block. Decoding and the
            // Uwagi updates run sequentially here, which is why no lock is taken.
            var png = z.pobranie.Result;
            if (png != null)
            {
                try
                {
                    kafel = Dekoduj(png, zoom, z.x, z.y);
                    // The first tile that decodes sets the side length used by Piksel's index
                    // arithmetic; a tile with a different side would index out of step, so it is
                    // dropped.
                    if (Rozmiar == 0) Rozmiar = kafel.Rozmiar;
                    else if (Rozmiar != kafel.Rozmiar)
                    {
                        Uwagi.Add($"kafel {zoom}/{z.x}/{z.y} ma bok {kafel.Rozmiar} px, inny niż pozostałe ({Rozmiar}) — pominięty");
                        kafel = null;
                    }
                }
                catch (Exception ex)
                {
                    Uwagi.Add($"kafel {zoom}/{z.x}/{z.y}: {ex.Message}");
                    Dziennik.Zapisz($"NMT kafel {zoom}/{z.x}/{z.y}: {ex.Message}");
                }
            }
            // Written even when the tile is null, so the request still counts in KafliZadanych.
            _kafle[(zoom, z.x, z.y)] = kafel;
        }
        Dziennik.Diag($"NMT: zoom {zoom}, kafli {KafliWczytanych}/{KafliZadanych}, bok {Rozmiar} px");
    }

    static async Task<byte[]?> ZBledem(Func<string, int, int, int, Task<byte[]?>> pobieracz,
        string szablon, int z, int x, int y, TerenNmt teren)
    {
        try
        {
            var r = await pobieracz(szablon, z, x, y);
            // A null from the fetcher means the service has no such tile. Concurrent fetches share
            // Uwagi, hence the lock.
            if (r == null)
                lock (teren.Uwagi)
                    teren.Uwagi.Add($"kafla {z}/{x}/{y} nie ma w usłudze");
            return r;
        }
        catch (Exception ex)
        {
            lock (teren.Uwagi)
                teren.Uwagi.Add($"kafel {z}/{x}/{y}: {ex.Message}");
            Dziennik.Zapisz($"NMT kafel {z}/{x}/{y}: {ex.Message}");
            return null;
        }
    }

    public static string KatalogPamieci =>
        Path.Combine(KatalogiAplikacji.Ustawienia, "Nmt");

    static readonly TimeSpan WaznoscPamieci = TimeSpan.FromDays(30);

    /// <summary>GET kafla z pamięcią podręczną na dysku ważną 30 dni; brak kafla w usłudze (404) daje <c>null</c>.</summary>
    static async Task<byte[]?> PobierzHttp(string szablon, int z, int x, int y, string katalog, CancellationToken ct = default)
    {
        // The cache file always has a .png name, even when it holds WebP bytes.
        var plik = Path.Combine(katalog, $"{z}_{x}_{y}.png");
        try
        {
            // Freshness is judged by the file's last write time. A cached file whose content is
            // not a recognised image is deleted and fetched again.
            if (File.Exists(plik) && DateTime.UtcNow - File.GetLastWriteTimeUtc(plik) < WaznoscPamieci)
            {
                var zPamieci = await File.ReadAllBytesAsync(plik, ct);
                if (JestPng(zPamieci)) return zPamieci;
                File.Delete(plik);
            }
        }
        catch (IOException)
        {
        }

        var url = szablon.Replace("{z}", z.ToString(CultureInfo.InvariantCulture))
            .Replace("{x}", x.ToString(CultureInfo.InvariantCulture))
            .Replace("{y}", y.ToString(CultureInfo.InvariantCulture));
        using var odp = await Klient.GetAsync(url, ct);
        // A missing tile is a normal outcome; any other error status throws here, and ZBledem
        // turns it into a note.
        if (odp.StatusCode == HttpStatusCode.NotFound) return null;
        odp.EnsureSuccessStatusCode();
        var bajty = await odp.Content.ReadAsByteArrayAsync(ct);
        // The message includes the media type and DekoderPng.Rozpoznaj's view of the bytes, to
        // show what arrived instead.
        if (!JestPng(bajty))
            throw new InvalidDataException(
                $"serwer odpowiedział „{odp.Content.Headers.ContentType?.MediaType ?? "brak"}” zamiast PNG/WebP ({DekoderPng.Rozpoznaj(bajty)}), adres {url}");

        try
        {
            Directory.CreateDirectory(katalog);
            await File.WriteAllBytesAsync(plik, bajty, ct);
        }
        catch (Exception ex)
        {
            Dziennik.Diag("NMT: nie zapisano pamięci podręcznej: " + ex.Message);
        }
        return bajty;
    }

    /// <summary>
    /// Accepts WebP, or at least nine bytes starting with the eight-byte PNG signature.
    /// </summary>
    static bool JestPng(byte[] b) =>
        DekoderWebP.JestWebP(b) || (b.Length > 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E &&
                                    b[3] == 0x47 && b[4] == 0x0D && b[5] == 0x0A && b[6] == 0x1A && b[7] == 0x0A);
}
