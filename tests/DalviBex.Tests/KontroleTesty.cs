using System.Net;
using System.Net.Sockets;
using DalviBex.Rdzen;
using SkiaSharp;

namespace DalviBex.Tests;

/// <summary>Kompleksowa kontrola bazy EGiB z uzupełnieniem, rzędne GESUT i BDOT500 względem NMT, wysokość punktu z NMT.</summary>
public class KontroleTesty
{
    /// <summary>
    /// The geometry id is a parameter so that two points can share one id. P2 and P3 below both use
    /// "gP", which triggers the duplicate gml:id finding.
    /// </summary>
    private static string Punkt(string gmlId, string idGeom, double x, double y) => PlikiGml.Obiekt("EGB_PunktGraniczny", gmlId, "p-" + gmlId, $"""
        <egb:idPunktu>{gmlId}</egb:idPunktu>
              <egb:geometria><gml:Point gml:id="{idGeom}"><gml:pos>{x} {y}</gml:pos></gml:Point></egb:geometria>
              <egb:sposobPozyskania>1</egb:sposobPozyskania><egb:spelnienieWarunkowDokl>1</egb:spelnienieWarunkowDokl><egb:rodzajStabilizacji>1</egb:rodzajStabilizacji>
        """);

    /// <summary>
    /// The ring's id is "g" + gmlId. The recorded area is always 1.0000 ha, so any parcel whose
    /// ring gives a different area is reported.
    /// </summary>
    private static string Dzialka(string gmlId, string lokalnyId, string posList, string atrybuty) => PlikiGml.Obiekt("EGB_DzialkaEwidencyjna", gmlId, lokalnyId, $"""
        <egb:geometria><gml:Polygon gml:id="g{gmlId}"><gml:exterior><gml:LinearRing><gml:posList>{posList}</gml:posList></gml:LinearRing></gml:exterior></gml:Polygon></egb:geometria>
              <egb:poleEwidencyjne>1.0000</egb:poleEwidencyjne>
              {atrybuty}
        """);

    [Fact]
    public void KontrolaKompleksowaZnajdujeUsterkiIUzupelniaPunktyGraniczne()
    {
        // D1 lists P1 and P3 but not P2, which lies on its boundary at (0, 100); P3 at (50, 50) is
        // inside it. D2's vertex order makes the ring cross itself. D3 repeats idDzialki 1 and its
        // 50 × 100 m ring gives 0.5 ha.
        var wb = CzytnikGml.WczytajZTekstu(PlikiGml.Plik(
            Dzialka("D1", "d-1", "0 0 0 100 100 100 100 0 0 0", """
                <egb:idDzialki>1</egb:idDzialki><egb:dokladnoscReprezentacjiPola>3</egb:dokladnoscReprezentacjiPola>
                      <egb:punktGranicyDzialki xlink:href="#P1" /><egb:punktGranicyDzialki xlink:href="#P3" />
                """),
            Dzialka("D2", "d-2", "200 0 200 100 300 0 300 100 200 0", ""),                                   // bez idDzialki, ósemka
            Dzialka("D3", MennicaWersji.NowyLokalnyId(), "900 900 900 1000 950 1000 950 900 900 900", "<egb:idDzialki>1</egb:idDzialki>"),
            Punkt("P1", "gP1", 0, 0), Punkt("P2", "gP", 0, 100), Punkt("P3", "gP", 50, 50),
            """
              <gml:featureMember><egb:PrezentacjaGraficzna gml:id="E1"><egb:obiektPrzedstawiany xlink:href="#D1" />
                <egb:geometria><gml:Point gml:id="gE1"><gml:pos>50 50</gml:pos></gml:Point></egb:geometria><egb:tekst>1</egb:tekst><egb:skala>3</egb:skala>
              </egb:PrezentacjaGraficzna></gml:featureMember>
            """), SchematAtrybutow.Wbudowany, "egib", false);
        // The work range from −10 to 400 covers D1 and D2 but not D3, whose ring spans 900–1000.
        List<Wspolrzedna> zakres = [new(-10, -10), new(-10, 400), new(400, 400), new(400, -10)];

        // 0.5 and 2.0 bound the label scale, so E1 with skala 3 falls outside the range.
        var usterki = KontrolaKompleksowa.Sprawdz(wb, SchematAtrybutow.Wbudowany, new KatalogGeometrii(), 0.5, 2.0, [zakres]);
        var opis = usterki.Select(u => $"{u.GmlId} {(u.Waga == WagaUsterki.Blad ? "B" : "U")}{(u.DoUzupelnienia ? "+" : "")} {u.Komunikat}").ToList();
        // Each entry reads "gmlId weight[+] message". B is an error, U is a note, and "+" marks
        // findings that Uzupelnij can fix.
        void Ma(string poczatek, string fragment) => Assert.Contains(opis, o => o.StartsWith(poczatek + " ") && o.Contains(fragment));
        Ma("D1 B", "dokladnoscReprezentacjiPola: wartość „3” spoza listy");
        Ma("D1 B+", "nie wskazuje punktu granicznego P2");
        Ma("D1 B+", "wskazuje punkt graniczny P3");
        Ma("D2 B", "brak wymaganego atrybutu „idDzialki”");
        Ma("D2 B", "obrys przecina sam siebie");
        Ma("D3 U", "≠ pole z geometrii 0.5000 ha");
        Ma("D3 B", "idDzialki „1” powtarza się");
        Ma("D3 U", "poza zakres pracy");
        Ma("P3 B", "gml:id „gP” powtórzony");
        Ma("E1 U", "skalowanie opisu 3 poza zakresem 0.5–2");
        // Ten Ma checks and exactly ten findings mean nothing outside the list above is reported.
        Assert.Equal(10, usterki.Count);
        Assert.Equal(WagaUsterki.Blad, usterki[0].Waga);

        // Only D1 carries "+" findings. After the fix its references are P1 and P2: P3 is dropped
        // and P2 is added.
        Assert.Equal(1, KontrolaKompleksowa.Uzupelnij(wb));
        Assert.Equal(["P1", "P2"], wb.Graf.Znajdz("D1")!.Referencje.Select(r => r.CelGmlId));
        // The rerun passes no work range and must report no fixable findings.
        Assert.DoesNotContain(KontrolaKompleksowa.Sprawdz(wb, SchematAtrybutow.Wbudowany, new KatalogGeometrii(), 0.5, 2.0, null), u => u.DoUzupelnienia);
    }

    [Fact]
    public void PoleZabudowyZBlokamiPonadObrys()
    {
        // Builds a 10 m high rectangle from x0 to x1. Invariant formatting keeps dots as decimal
        // separators in posList.
        string Obrys(string klasa, string id, double x0, double x1, string reszta = "") => PlikiGml.Obiekt(klasa, id, "b-" + id, FormattableString.Invariant(
            $"<egb:geometria><gml:Polygon gml:id=\"g{id}\"><gml:exterior><gml:LinearRing><gml:posList>{x0} 0 {x0} 10 {x1} 10 {x1} 0 {x0} 0</gml:posList></gml:LinearRing></gml:exterior></gml:Polygon></egb:geometria>{reszta}"));
        var graf = CzytnikGml.WczytajZTekstu(PlikiGml.Plik(
            Obrys("EGB_Budynek", "B1", 0, 10),
            Obrys("EGB_BlokBudynku", "K1", 10, 12, "<egb:budynekZBlokiemBudynku xlink:href=\"#B1\" />"),    // nawis poza obrysem
            Obrys("EGB_BlokBudynku", "K2", 2, 4, "<egb:budynekZBlokiemBudynku xlink:href=\"#B1\" />")),     // w obrysie
            null, "egib", false).Graf;
        var b1 = graf.Znajdz("B1")!;
        // B1 covers 10 × 10 = 100 m². K1 overhangs by 2 × 10 = 20 m², and K2 lies inside the
        // outline and adds nothing, giving 120.
        Assert.Equal("120", MiaryGeometrii.PodpowiedzZGeometrii("EGB_Budynek", "powZabudowy", b1.Element, KontrolaKompleksowa.BlokiPonadObrys(graf, b1)));
    }

    // Punkt odniesienia: 52.2297 N, 21.0122 E w PL-1992.
    private const double X0 = 486757.2095, Y0 = 637382.2044;

    /// <summary>Kafel Terrain-RGB o stałej wysokości.</summary>
    private static byte[] KafelStaly(double h)
    {
        // Unpremultiplied colour with alpha 255 leaves the RGB bytes exactly as written.
        using var bmp = new SKBitmap(new SKImageInfo(256, 256, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        // Terrain-RGB stores height × 10 + 100000 in 24 bits. For h = 100, v = 101000, which
        // splits into R = 1, G = 138, B = 136.
        var v = (int)Math.Round((h + 10000) * 10);
        bmp.Erase(new SKColor((byte)(v >> 16), (byte)(v >> 8), (byte)v, 255));
        using var dane = bmp.Encode(SKEncodedImageFormat.Png, 100);
        return dane.ToArray();
    }

    /// <summary>Pobieracz z kaflem terenu 100 m tylko tam, gdzie leży punkt odniesienia.</summary>
    private static Func<string, int, int, int, Task<byte[]?>> Teren100()
    {
        // Only the max-zoom tile containing the reference point returns data. Points elsewhere
        // must end up counted as lacking DTM.
        var (lat, lon) = TransformacjaPL.DoWgs84Epsg(new(X0, Y0), 2180);
        var (kx, ky) = TerenNmt.KafelXY(lat, lon, TerenNmt.ZoomMax);
        var kafel = KafelStaly(100);
        // Only x and y are compared; the string and the first int are ignored. The tile
        // coordinates are truncated to int to match.
        return (_, _, x, y) => Task.FromResult(x == (int)kx && y == (int)ky ? kafel : null);
    }

    [Fact]
    public async Task RzedneGesutPorownaneZTerenem()
    {
        // Shifts the point along X by dx at height h, formatted invariantly for posList.
        string Poz(double dx, double h) => FormattableString.Invariant($"{X0 + dx} {Y0} {h}");
        // The terrain is 100 m everywhere on the tile, so W1's vertices lie 1.5, 1.1 and 1.0 m
        // below it. R1 at 100.6 is 0.6 m above it, and G2 lies 30 km away, off the tile.
        var wb = CzytnikGml.WczytajZTekstu(PlikiGml.Plik(
            PlikiGml.Obiekt("GES_PrzewodWodociagowy", "W1", "w-1", $"""
                <ges:geometria><gml:LineString gml:id="g1" srsDimension="3"><gml:posList>{Poz(0, 98.5)} {Poz(5, 98.9)} {Poz(10, 99.0)}</gml:posList></gml:LineString></ges:geometria>
                      <ges:przebieg>p</ges:przebieg>
                """),
            PlikiGml.Obiekt("GES_PrzewodGazowy", "G1", "g-1", $"""
                <ges:geometria><gml:LineString gml:id="g2" srsDimension="3"><gml:posList>{Poz(0, 99.2)} {Poz(10, 99.1)}</gml:posList></gml:LineString></ges:geometria>
                      <ges:przebieg>p</ges:przebieg><ges:rzednaObiektu xlink:href="#R1" />
                """),
            PlikiGml.Obiekt("GES_Rzedna", "R1", "r-1", $"<ges:geometria><gml:Point gml:id=\"g3\"><gml:pos>{X0 + 8} {Y0}</gml:pos></gml:Point></ges:geometria><ges:rzedna>100.6</ges:rzedna>"),
            PlikiGml.Obiekt("GES_Rzedna", "R2", "r-2", $"<ges:geometria><gml:Point gml:id=\"g4\"><gml:pos>{X0} {Y0}</gml:pos></gml:Point></ges:geometria><ges:rzedna>99</ges:rzedna>"),
            PlikiGml.Obiekt("GES_PrzewodGazowy", "G2", "g-2", $"""
                <ges:geometria><gml:LineString gml:id="g5" srsDimension="3"><gml:posList>{Poz(-30000, 99)} {Poz(-29990, 99)}</gml:posList></gml:LineString></ges:geometria>
                """)), null, "gesut", false);

        // The fake fetcher replaces the real tile download.
        var wynik = await KontrolaWysokosci.SprawdzAsync(wb, 2180, pobieracz: Teren100());

        Assert.Equal(6, wynik.Sprawdzono);          // 3 + 2 wierzchołki i rzędna R1 przewodu G1
        Assert.Equal(2, wynik.BezNmt);              // przewód G2 poza pobranym kaflem
        Assert.Equal(1, wynik.BezMacierzystego);    // R2 nie należy do żadnego obiektu
        // z W1 najdalsze od terenu naruszenie minimum 1,40 − 0,25 m; rzędna R1 gazociągu nad terenem
        Assert.Equal(["W1 tylko 1.10 m pod terenem", "G1 0.60 m NAD terenem"],
            wynik.Usterki.Select(u => u.GmlId + " " + u.Komunikat[(u.Komunikat.IndexOf(" m leży ") + 8)..u.Komunikat.IndexOf(" z NMT")]));
        Assert.All(wynik.Usterki, u => Assert.Equal(WagaUsterki.Uwaga, u.Waga));
    }

    [Theory]
    [InlineData(25, 1)]
    [InlineData(70, 0)]
    public async Task RzedneTerenoweBdot500PorownaneZTerenem(double tolerancjaCm, int uwag)
    {
        // Height point at X0 + dx. Invariant formatting keeps the dot in both coordinates and
        // height.
        string Rzedna(string id, double dx, double h) => FormattableString.Invariant($"""
              <gml:featureMember><bdz:OT_Rzedna gml:id="{id}"><bdz:geometria><gml:Point gml:id="g{id}"><gml:pos>{X0 + dx} {Y0}</gml:pos></gml:Point></bdz:geometria>
                <bdz:rzedna>{h}</bdz:rzedna><bdz:rodzajRzednej>n</bdz:rodzajRzednej></bdz:OT_Rzedna></gml:featureMember>
            """);
        var wb = CzytnikGml.WczytajZTekstu($"""
            <?xml version="1.0" encoding="UTF-8"?>
            <gml:FeatureCollection xmlns:gml="http://www.opengis.net/gml/3.2" xmlns:bdz="urn:gugik:specyfikacje:gmlas:bazaDanychObiektowTopograficznych500:1.0" gml:id="z">
            {Rzedna("T1", 0, 100.1)}{Rzedna("T2", 5, 99.4)}
            </gml:FeatureCollection>
            """, null, "bdot", false);

        // The tolerance is passed in metres. T1 lies 0.10 m above the 100 m terrain and T2 0.60 m
        // below it, so only T2 exceeds 25 cm and neither exceeds 70 cm.
        var wynik = await KontrolaWysokosci.SprawdzAsync(wb, 2180, new OpcjeKontroliWysokosci(tolerancjaCm / 100, TylkoRzedneTerenowe: true), Teren100());

        Assert.Equal(2, wynik.Sprawdzono);
        Assert.Equal(uwag, wynik.Usterki.Count);
        if (uwag > 0) Assert.StartsWith("T2 rzędna naturalna 99.40 m leży 0.60 m niżej", wynik.Usterki[0].GmlId + " " + wynik.Usterki[0].Komunikat);
    }

    [Fact]
    public async Task UslugaNmtPodajeWysokoscZUslugiKafli()
    {
        // Port 0 makes the system pick a free port. The listener is stopped again only so that
        // HttpListener can bind to that port.
        var wolny = new TcpListener(IPAddress.Loopback, 0);
        wolny.Start();
        var port = ((IPEndPoint)wolny.LocalEndpoint).Port;
        wolny.Stop();
        using var serwer = new HttpListener();
        serwer.Prefixes.Add($"http://127.0.0.1:{port}/");
        serwer.Start();
        // Serves requests in the background through the stub for as long as the listener runs.
        _ = Task.Run(async () =>
        {
            while (serwer.IsListening)
            {
                var ctx = await serwer.GetContextAsync();
                DalviBex.Zaslepki.Nmt.Obsluz(ctx, ctx.Request.Url!.AbsolutePath);
            }
        });
        // Adres is static and is restored in finally, so tests after this one see the original
        // address.
        var dawny = TerenNmt.Adres;
        TerenNmt.Adres = $"http://127.0.0.1:{port}/nmt/{{z}}/{{x}}/{{y}}.png";
        try
        {
            var (lat, lon) = TransformacjaPL.DoWgs84Epsg(new(X0, Y0), 2180);
            var (kx, ky) = TerenNmt.KafelXY(lat, lon, TerenNmt.ZoomMax);
            // The cache directory is created first, because File.Delete throws when the directory
            // is missing.
            Directory.CreateDirectory(TerenNmt.KatalogPamieci);
            File.Delete(Path.Combine(TerenNmt.KatalogPamieci, $"{TerenNmt.ZoomMax}_{(int)kx}_{(int)ky}.png"));   // kafel ma przyjść z usługi
            // The height from the service must match the stub's own height at the same longitude
            // and latitude to within 0.2 m.
            Assert.Equal(DalviBex.Zaslepki.Nmt.Wysokosc(lon, lat), (await UslugaNmt.Wysokosc(new(X0, Y0), 2180))!.Value, 0.2);
            Assert.Null(await UslugaNmt.Wysokosc(new(100000, 300000), 2180));   // poza Polską — kafel bez danych
        }
        finally { TerenNmt.Adres = dawny; }
    }
}
