/*
 * Builds small GML documents as strings and checks how they are read into per-database object
 * graphs. The tests cover identity and life cycle, references, geometry parsing with holes, arcs
 * and heights, byte-exact rewriting, duplicate gml:id handling, arc replacement, change
 * classification, extents built from parcels, and the insertion of geometry and relations.
 * PlikiGml assembles a file from a fixed header, object fragments and a closing tag. Tests either
 * pass that text straight to CzytnikGml.WczytajZTekstu or write it to a unique temporary file
 * first.
 */
using System.Xml;
using System.Xml.Linq;
using DalviBex.Rdzen;

namespace DalviBex.Tests;

/// <summary>Pliki GML pisane przez testy: mała baza EGiB (działki z enklawą i łukiem, punkt graniczny) i GESUT.</summary>
internal static class PlikiGml
{
    /// <summary>
    /// Declares the gml, xlink, bt, egb and ges prefixes used by every fragment. Its exact length
    /// is relied on when a body is sliced out of a built file.
    /// </summary>
    public const string Naglowek = """
        <?xml version="1.0" encoding="UTF-8"?>
        <gml:FeatureCollection xmlns:gml="http://www.opengis.net/gml/3.2" xmlns:xlink="http://www.w3.org/1999/xlink" xmlns:bt="urn:gugik:specyfikacje:gmlas:modelPodstawowy:1.0" xmlns:egb="urn:gugik:specyfikacje:gmlas:ewidencjaGruntowBudynkow:1.0" xmlns:ges="urn:gugik:specyfikacje:gmlas:geodezyjnaEwidencjaSieciUzbrojeniaTerenu:1.0" gml:id="zbior">
        """;

    /// <summary>
    /// The prefix is the class name's first three letters lowercased, so an EGB_ class yields egb
    /// and a GES_ class yields ges. Any class passed in must start with one of the prefixes
    /// declared in the header. The start value fills both the version identifier and
    /// startWersjaObiekt, while startObiekt is a fixed literal. The end elements are emitted only
    /// when given.
    /// </summary>
    public static string Obiekt(string klasa, string gmlId, string lokalnyId, string wnetrze, string start = "2020-01-01T10:00:00", string? koniecWersji = null, string? koniec = null)
    {
        // A class name shorter than three characters would make this range throw.
        var p = klasa[..3].ToLowerInvariant();
        return $"""
              <gml:featureMember>
                <{p}:{klasa} gml:id="{gmlId}">
                  <{p}:idIIP><bt:BT_Identyfikator><bt:lokalnyId>{lokalnyId}</bt:lokalnyId><bt:przestrzenNazw>PL.PZGiK.1.{p}</bt:przestrzenNazw><bt:wersjaId>{start}</bt:wersjaId></bt:BT_Identyfikator></{p}:idIIP>
                  <{p}:startObiekt>2019-05-01T08:00:00</{p}:startObiekt>
                  <{p}:startWersjaObiekt>{start}</{p}:startWersjaObiekt>{(koniecWersji == null ? "" : $"\n      <{p}:koniecWersjaObiekt>{koniecWersji}</{p}:koniecWersjaObiekt>")}{(koniec == null ? "" : $"\n      <{p}:koniecObiekt>{koniec}</{p}:koniecObiekt>")}
                  {wnetrze}
                </{p}:{klasa}>
              </gml:featureMember>
            """;
    }

    /// <summary>
    /// Writes a closed square ring (x0,y0), (x0,y0+bok), (x0+bok,y0+bok), (x0+bok,y0), (x0,y0) with
    /// the first number as X. Without an explicit lokalnyId it becomes "d-" plus the gml:id, which
    /// lets a later version reuse it as B2 does below.
    /// </summary>
    public static string Dzialka(string id, string gmlId, double x0, double y0, double bok, string? koniecWersji = null,
        string? lokalnyId = null, string? koniec = null, string start = "2020-01-01T10:00:00") =>
        Obiekt("EGB_DzialkaEwidencyjna", gmlId, lokalnyId ?? "d-" + gmlId, $"""
            <egb:idDzialki>{id}</egb:idDzialki>
                  <egb:geometria><gml:Polygon gml:id="g{gmlId}"><gml:exterior><gml:LinearRing><gml:posList>{x0} {y0} {x0} {y0 + bok} {x0 + bok} {y0 + bok} {x0 + bok} {y0} {x0} {y0}</gml:posList></gml:LinearRing></gml:exterior></gml:Polygon></egb:geometria>
            """, start, koniecWersji, koniec);

    /// <summary>
    /// The body is preceded by a newline and followed by the closing tag and a trailing newline.
    /// Slicing off the header and that closing tag therefore leaves just "\n" plus the members.
    /// </summary>
    public static string Plik(params string[] obiekty) => Naglowek + "\n" + string.Concat(obiekty) + "</gml:FeatureCollection>\n";

    /// <summary>Działka D1 z enklawą, działka D2 z łukiem (Ring/Curve/Arc), punkt graniczny P1.</summary>
    public static readonly string Egib = Plik(
        Obiekt("EGB_DzialkaEwidencyjna", "D1", "d-1", """
            <egb:idDzialki>021601_1.0001.12/3</egb:idDzialki>
                  <egb:geometria>
                    <gml:Polygon gml:id="g1" srsName="urn:ogc:def:crs:EPSG::2176">
                      <gml:exterior><gml:LinearRing><gml:posList>0 0 0 100 100 100 100 0 0 0</gml:posList></gml:LinearRing></gml:exterior>
                      <gml:interior><gml:LinearRing><gml:posList>40 40 60 40 60 60 40 60 40 40</gml:posList></gml:LinearRing></gml:interior>
                    </gml:Polygon>
                  </egb:geometria>
                  <egb:punktGranicyDzialki xlink:href="#P1" />
            """),
        Obiekt("EGB_DzialkaEwidencyjna", "D2", "d-2", """
            <egb:idDzialki>021601_1.0001.14</egb:idDzialki>
                  <egb:geometria>
                    <gml:Surface gml:id="g2"><gml:patches><gml:PolygonPatch><gml:exterior><gml:Ring><gml:curveMember><gml:Curve gml:id="c2"><gml:segments>
                      <gml:LineStringSegment><gml:posList>100 200 0 200 0 300 100 300</gml:posList></gml:LineStringSegment>
                      <gml:Arc><gml:posList>100 300 150 250 100 200</gml:posList></gml:Arc>
                    </gml:segments></gml:Curve></gml:curveMember></gml:Ring></gml:exterior></gml:PolygonPatch></gml:patches></gml:Surface>
                  </egb:geometria>
                  <egb:punktGranicyDzialki xlink:href="#P1" />
            """),
        Obiekt("EGB_PunktGraniczny", "P1", "p-1", """
            <egb:idPunktu>P.1</egb:idPunktu>
                  <egb:geometria><gml:Point gml:id="g3"><gml:pos>0 0</gml:pos></gml:Point></egb:geometria>
            """));

    /// <summary>Przewód 3D (srsDimension 3) wskazujący rzędną R1.</summary>
    public static readonly string Gesut = Plik(
        Obiekt("GES_PrzewodWodociagowy", "W1", "w-1", """
            <ges:geometria><gml:LineString gml:id="g4" srsDimension="3"><gml:posList>10 10 101.5 10 50 101.25 30 50 100</gml:posList></gml:LineString></ges:geometria>
                  <ges:przebieg>p</ges:przebieg>
                  <ges:rzednaObiektu xlink:href="#R1" />
            """),
        Obiekt("GES_Rzedna", "R1", "r-1", """
            <ges:geometria><gml:Point gml:id="g5"><gml:pos>10 50</gml:pos></gml:Point></ges:geometria>
                  <ges:rzedna>101.25</ges:rzedna>
            """));

    /// <summary>
    /// Each call writes to a new GUID-named file in the temp folder, so writing the same text twice
    /// yields two distinct paths. The files are not removed.
    /// </summary>
    public static string Zapisz(string tresc)
    {
        var sciezka = Path.Combine(Path.GetTempPath(), "dalvibex-" + Guid.NewGuid().ToString("N") + ".gml");
        File.WriteAllText(sciezka, tresc);
        return sciezka;
    }
}

public class GmlTesty
{
    [Fact]
    public void Egib_wczytany_w_obiekty_z_tozsamoscia_cyklem_i_odsylaczami()
    {
        // Egib holds only egb objects, so reading it yields exactly one database result. Objects
        // keep their file order.
        var wb = Assert.Single(CzytnikGml.WczytajPlikWszystkie(PlikiGml.Zapisz(PlikiGml.Egib), null, false));
        Assert.Equal(Baza.EGiB, wb.Opis.Baza);
        Assert.Equal(["D1", "D2", "P1"], wb.Graf.Obiekty.Select(o => o.GmlId));

        var d1 = wb.Graf.Znajdz("D1")!;
        Assert.Equal("EGB_DzialkaEwidencyjna", d1.NazwaKlasy);
        // The namespace part comes from the bt:przestrzenNazw text that Obiekt writes for the egb
        // prefix.
        Assert.Equal(new Tozsamosc("d-1", "PL.PZGiK.1.egb"), d1.Tozsamosc);
        Assert.Equal(new DateTime(2020, 1, 1, 10, 0, 0), d1.Id.WersjaId);
        Assert.Equal(new DateTime(2019, 5, 1, 8, 0, 0), d1.Cykl.StartObiekt);
        // No koniecWersjaObiekt or koniecObiekt was written, so the object counts as active.
        Assert.True(d1.Aktywny);
        Assert.Equal("021601_1.0001.12/3", d1.Atrybut("idDzialki"));
        Assert.Equal(new Referencja("punktGranicyDzialki", "P1"), Assert.Single(d1.Referencje));
        // Obwiednia is given as minX, maxX, minY, maxY. For D2 the maxX of 150 comes from the
        // arc's middle point (150,250), not from the straight segments.
        Assert.Equal(new Obwiednia(0, 150, 200, 300), wb.Graf.Znajdz("D2")!.Obwiednia);
        Assert.True(((IXmlLineInfo)d1.Element).LineNumber > 2);

        // The reverse lookup lists both parcels that point at P1, in object order, and each entry
        // carries the role element's local name.
        Assert.Equal(["D1", "D2"], wb.Graf.WskazujacyNa("P1").Select(w => w.Obiekt.GmlId));
        Assert.All(wb.Graf.WskazujacyNa("P1"), w => Assert.Equal("punktGranicyDzialki", w.Rola));
    }

    [Fact]
    public void Geometria_z_enklawa_lukiem_punktem_i_wysokoscia()
    {
        var egib = CzytnikGml.WczytajZTekstu(PlikiGml.Egib, null, "egib", false).Graf;
        var czesci = ParserGeometrii.CzesciGeometrii(egib.Znajdz("D1")!.Element);
        // The exterior comes first with Wewnetrzny false, followed by the 40..60 interior ring.
        Assert.Equal([false, true], czesci.Select(c => c.Wewnetrzny));
        Assert.Equal(new Wspolrzedna(40, 40), czesci[1].Punkty[0].Wsp);
        Assert.Equal(RodzajGeom.Powierzchniowy, ParserGeometrii.Rodzaj(egib.Znajdz("D1")!.Element));

        // Łuk: w częściach tylko jego punkty z pliku, w pierścieniach zagęszczony po okręgu (środek 100,250, r = 50).
        var d2 = egib.Znajdz("D2")!.Element;
        // The straight segment gives 4 points and the arc gives 3. The shared joint (100,300) is
        // counted once, which makes 6, with the last point equal to the first.
        Assert.Equal(6, Assert.Single(ParserGeometrii.CzesciWspolrzednych(d2)).Punkty.Count);
        var pierscien = Assert.Single(ParserGeometrii.Pierscienie(d2));
        // Only the arc bulges past X = 100, so these are its densified points. All of them must
        // lie at radius 50 from (100,250).
        var naLuku = pierscien.Where(p => p.X > 100).ToList();
        Assert.True(naLuku.Count > 5);
        Assert.All(naLuku, p => Assert.Equal(50, Math.Sqrt((p.X - 100) * (p.X - 100) + (p.Y - 250) * (p.Y - 250)), 6));
        Assert.Equal(pierscien[0], pierscien[^1]);

        var p1 = egib.Znajdz("P1")!.Element;
        Assert.Equal(RodzajGeom.Punktowy, ParserGeometrii.Rodzaj(p1));
        Assert.Equal(new Wspolrzedna(0, 0), ParserGeometrii.PunktWspolrzedna(p1));
        // A surface has no single point, so PunktWspolrzedna returns null.
        Assert.Null(ParserGeometrii.PunktWspolrzedna(d2));

        var gesut = CzytnikGml.WczytajZTekstu(PlikiGml.Gesut, null, "gesut", false);
        Assert.Equal(Baza.GESUT, gesut.Opis.Baza);
        var w1 = gesut.Graf.Znajdz("W1")!;
        Assert.Equal(RodzajGeom.Liniowy, ParserGeometrii.Rodzaj(w1.Element));
        // With srsDimension 3 the posList is read in triples: (10,10,101.5), (10,50,101.25) and
        // (30,50,100).
        Assert.Equal([101.5, 101.25, 100.0], ParserGeometrii.CzesciGeometrii(w1.Element)[0].Punkty.Select(p => p.Z!.Value));
        Assert.Equal(new Wspolrzedna(30, 50, 100), ParserGeometrii.WspolrzedneZ(w1.Element)[^1]);
        // Each reverse entry pairs the source object with the reference. Assert.Same shows that
        // the graph hands out the same ObiektGml instance as Znajdz.
        var (zrodlo, referencja) = Assert.Single(gesut.Graf.WskazujacyNa("R1"));
        Assert.Same(w1, zrodlo);
        Assert.Equal("rzednaObiektu", referencja.Rola);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Zapis_bez_zmian_oddaje_plik_bajt_w_bajt(bool gesut)
    {
        var tresc = gesut ? PlikiGml.Gesut : PlikiGml.Egib;
        var wb = CzytnikGml.WczytajPlikWszystkie(PlikiGml.Zapisz(tresc), null, false)[0];
        // Zapisz("") is used only to obtain a fresh temp name. ChangeExtension then replaces .gml
        // with .kopia.gml.
        var cel = Path.ChangeExtension(PlikiGml.Zapisz(""), ".kopia.gml");
        wb.Zapisz(cel);
        // The comparison is against the same text written again to a new file, so both sides use
        // the same File.WriteAllText encoding.
        Assert.Equal(File.ReadAllBytes(PlikiGml.Zapisz(tresc)), File.ReadAllBytes(cel));
        Assert.Equal(tresc, wb.Tekst());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Powtorzony_gml_id_przerywa_tylko_odczyt_scisly(bool awaryjnie)
    {
        // Both parcels carry gml:id "X". The lenient read keeps both objects, while the strict
        // read is expected to throw with a message that contains "wiersz".
        var plik = PlikiGml.Zapisz(PlikiGml.Plik(PlikiGml.Dzialka("1", "X", 0, 0, 10), PlikiGml.Dzialka("2", "X", 0, 10, 10)));
        if (awaryjnie)
            Assert.Equal(2, CzytnikGml.WczytajPlikWszystkie(plik, null, true)[0].Graf.Obiekty.Count);
        else
            Assert.Contains("wiersz", Assert.Throws<InvalidOperationException>(() => CzytnikGml.WczytajPlikWszystkie(plik, null, false)).Message);
    }

    [Fact]
    public void Plik_dwoch_baz_dzieli_sie_na_bazy()
    {
        // Cutting the header and closing tag from Gesut leaves only its members. These are
        // appended after an egb parcel, so one file holds objects of two databases.
        var gesut = PlikiGml.Gesut[PlikiGml.Naglowek.Length..^"</gml:FeatureCollection>\n".Length];
        var bazy = CzytnikGml.WczytajPlikWszystkie(PlikiGml.Zapisz(PlikiGml.Plik(PlikiGml.Dzialka("1", "A", 0, 0, 10), gesut)), null, false);
        // The file is split into one result per database in order of appearance, and the second
        // result holds only the ges objects.
        Assert.Equal([Baza.EGiB, Baza.GESUT], bazy.Select(b => b.Opis.Baza));
        Assert.Equal(["W1", "R1"], bazy[1].Graf.Obiekty.Select(o => o.GmlId));
    }
}

public class LukiGeometriiTesty
{
    /// <summary>
    /// Substituted for {0} in every fragment so that each parses on its own with the gml prefix
    /// bound.
    /// </summary>
    private static readonly string G = "xmlns:gml=\"http://www.opengis.net/gml/3.2\"";

    /// <summary>
    /// A plain LineString and a Curve with one straight segment need no change. An Arc, a Curve of
    /// several segments, and a Ring built from curveMember all do.
    /// </summary>
    [Theory]
    [InlineData("<gml:LineString {0}><gml:posList>0 0 1 1</gml:posList></gml:LineString>", false)]
    [InlineData("<gml:Curve {0}><gml:segments><gml:LineStringSegment><gml:posList>0 0 1 1</gml:posList></gml:LineStringSegment></gml:segments></gml:Curve>", false)]
    [InlineData("<gml:Curve {0}><gml:segments><gml:Arc><gml:posList>0 0 1 1 2 0</gml:posList></gml:Arc></gml:segments></gml:Curve>", true)]
    [InlineData("<gml:Curve {0}><gml:segments><gml:LineStringSegment><gml:posList>0 0 1 1</gml:posList></gml:LineStringSegment><gml:LineStringSegment><gml:posList>1 1 2 0</gml:posList></gml:LineStringSegment></gml:segments></gml:Curve>", true)]
    [InlineData("<gml:Polygon {0}><gml:exterior><gml:Ring><gml:curveMember><gml:LineString><gml:posList>0 0 0 1 1 1 0 0</gml:posList></gml:LineString></gml:curveMember></gml:Ring></gml:exterior></gml:Polygon>", true)]
    public void Wykrywa_luki_i_pierscienie_do_zamiany(string xml, bool wymaga) =>
        Assert.Equal(wymaga, LukiGeometrii.WymagaZamiany(XElement.Parse(string.Format(xml, G))));

    [Fact]
    public void Luk_dzialki_zastapiony_cieciwami_po_obwodzie_bez_zmiany_oryginalu()
    {
        // BezLukow returns a new element. The original still reports that it needs replacement,
        // which shows it was not modified.
        var d2 = CzytnikGml.WczytajZTekstu(PlikiGml.Egib, null, "egib", false).Graf.Znajdz("D2")!.Element;
        var bez = LukiGeometrii.BezLukow(d2);

        Assert.NotSame(d2, bez);
        Assert.True(LukiGeometrii.WymagaZamiany(d2));
        Assert.False(LukiGeometrii.WymagaZamiany(bez));
        // A second call for the same source element returns the very same result instance.
        Assert.Same(bez, LukiGeometrii.BezLukow(d2));
        var pierscien = bez.Descendants(Ns.Gml + "LinearRing").Single();
        var punkty = ParserGeometrii.Wspolrzedne(pierscien);
        Assert.Equal(punkty[0], punkty[^1]);
        // Nowe wierzchołki łuku z dokładnością schematu EGiB (2 miejsca) i na okręgu (środek 100,250, r = 50).
        Assert.All(punkty.Where(p => p.X > 100), p =>
        {
            // Rounded values must equal themselves, so every new arc vertex carries at most two
            // decimals.
            Assert.Equal(Math.Round(p.X, 2), p.X);
            // The 0.01 tolerance absorbs the shift caused by rounding to two decimals.
            Assert.InRange(Math.Sqrt((p.X - 100) * (p.X - 100) + (p.Y - 250) * (p.Y - 250)), 49.99, 50.01);
        });
    }
}

public class ZmianyObiektowTesty
{
    /// <summary>
    /// Parses a one-building file and extracts the building element. A random gml:id keeps several
    /// versions of one lokalnyId from colliding.
    /// </summary>
    private static ObiektGml Wersja(string lokalnyId, string wersja, string? koniecWersji = null, string? koniec = null) =>
        new(XElement.Parse(PlikiGml.Plik(PlikiGml.Obiekt("EGB_Budynek", "B" + Guid.NewGuid().ToString("N"), lokalnyId, "", wersja, koniecWersji, koniec)))
            .Descendants().First(e => e.Name.LocalName == "EGB_Budynek"), Baza.EGiB);

    [Fact]
    public void Tozsamosci_klasyfikowane_jako_nowe_zmienione_usuniete_i_nietkniete()
    {
        var nowy = MennicaWersji.NowyLokalnyId();
        var wersje = new[]
        {
            Wersja("stary", "2020-01-01T10:00:00"),
            Wersja("zmieniony", "2020-01-01T10:00:00", koniecWersji: "2024-03-01T12:00:00"),
            Wersja("zmieniony", "2024-03-01T12:00:00"),
            Wersja("usuniety", "2020-01-01T10:00:00", koniecWersji: "2024-03-01T12:00:00", koniec: "2024-03-01T12:00:00"),
            Wersja(nowy, "2024-03-01T12:00:00"),
        };

        // The versions are grouped by identity. Stary has one open version and stays untouched.
        // Zmieniony has a closed version followed by a new one. Usuniety has its object ended. The
        // freshly minted id counts as new.
        var stany = KlasyfikacjaZmian.Policz(wersje);
        Assert.Equal(StanZmiany.Nietkniety, stany[wersje[0].Tozsamosc]);
        Assert.Equal(StanZmiany.Zmieniony, stany[wersje[1].Tozsamosc]);
        Assert.Equal(StanZmiany.Usuniety, stany[wersje[3].Tozsamosc]);
        Assert.Equal(StanZmiany.Nowy, stany[wersje[4].Tozsamosc]);
        // Each of the three counts is 1, so this check does not fix which position means which
        // state.
        Assert.Equal((1, 1, 1), KlasyfikacjaZmian.Zestawienie(wersje));
        Assert.False(MennicaWersji.Wlasny("stary"));
    }

    [Fact]
    public void Zestaw_referencyjny_pokazuje_aktywne_i_same_zmiany_w_zakresie()
    {
        // B2 is a newer version of B1 because it takes lokalnyId d-B1. C passes its version end
        // positionally and also ends the object, and Daleko lies far outside the range used first.
        var plik = PlikiGml.Zapisz(PlikiGml.Plik(
            PlikiGml.Dzialka("1", "A", 0, 0, 10),
            PlikiGml.Dzialka("2", "B1", 0, 10, 10, koniecWersji: "2024-01-01T00:00:00"),
            PlikiGml.Dzialka("2", "B2", 0, 10, 10, lokalnyId: "d-B1", start: "2024-01-01T00:00:00"),
            PlikiGml.Dzialka("3", "C", 10, 0, 10, "2024-01-01T00:00:00", koniec: "2024-01-01T00:00:00"),
            PlikiGml.Dzialka("4", "Daleko", 5000, 5000, 10)));

        // The range given as minX, maxX, minY, maxY keeps only active objects inside it. C is
        // ended and B1 is an ended version, so A and B2 remain.
        var z = ZestawReferencyjny.WczytajPlik(plik, zakres: new Obwiednia(-1, 100, -1, 100));
        Assert.Equal([Baza.EGiB], z.Bazy);
        Assert.Equal(["A", "B2"], z.Obiekty.Select(o => o.GmlId));
        Assert.True(z.MaZmiany);
        Assert.Equal(StanZmiany.Zmieniony, z.Stan(z.Obiekty[1]));
        // With changes only, the list holds the deleted C and the changed B2, with C first.
        Assert.Equal(["C", "B2"], z.DoPokazania(true).Select(o => o.GmlId));
        // Covers A (0..10, 0..10) and B2 (0..10, 10..20).
        Assert.Equal(new Obwiednia(0, 10, 0, 20), z.Obwiednia);
        // A range around 5000 picks up only the Daleko parcel.
        Assert.Single(ZestawReferencyjny.WczytajPlik(plik, zakres: new Obwiednia(4000, 6000, 4000, 6000)).Obiekty);
    }
}

public class ZakresZDzialekTesty
{
    [Fact]
    public void Zakres_z_dwoch_sasiednich_dzialek_z_buforem()
    {
        var egib = XDocument.Parse(PlikiGml.Plik(
            PlikiGml.Dzialka("1", "A", 0, 0, 100),
            PlikiGml.Dzialka("2", "B", 0, 100, 100),
            PlikiGml.Dzialka("3", "Stara", 500, 500, 10, koniecWersji: "2024-01-01T00:00:00")));

        // Parcel 3 exists only as an ended version and 9 does not exist, so both are reported
        // missing and only 1 and 2 count as found.
        var w = ZakresZDzialek.Zbuduj(egib, ["1", "2", "3", "9"], 0);
        Assert.Equal(2, w.Znalezionych);
        Assert.Equal(["3", "9"], w.Brakujace);
        // The two squares share the edge Y = 100 and merge into one closed ring of 4 corners plus
        // the closing point, 0..100 by 0..200.
        var obrys = Assert.Single(w.Pierscienie);
        Assert.Equal(5, obrys.Count);
        Assert.Equal((0, 100, 0, 200), (obrys.Min(p => p.X), obrys.Max(p => p.X), obrys.Min(p => p.Y), obrys.Max(p => p.Y)));

        // A buffer of 2 pushes the outline 2 m outward on every side: minX −2 and maxY 202.
        var zBuforem = Assert.Single(ZakresZDzialek.Zbuduj(egib, ["1", "2"], 2).Pierscienie);
        Assert.Equal(-2, zBuforem.Min(p => p.X), 6);
        Assert.Equal(202, zBuforem.Max(p => p.Y), 6);

        // When none of the requested parcels is found, Powod is set.
        Assert.NotNull(ZakresZDzialek.Zbuduj(egib, ["9"], 0).Powod);
    }
}

public class ZapisGeometriiTesty
{
    [Fact]
    public void Rzedna_zapisana_i_dopisana_do_przewodu_w_kolejnosci_schematu()
    {
        var gesut = CzytnikGml.WczytajZTekstu(PlikiGml.Gesut, null, "gesut", false);
        var opis = RejestrSchematow.DlaBazy(Baza.GESUT);
        var katalog = new KatalogGeometrii();
        // The element given to Wstaw already holds rzedna. The expected child order shows
        // geometria placed before it.
        var rzedna = BudowniczyGeometrii.Wstaw(new XElement(opis.PrzestrzenNazw + "GES_Rzedna", new XElement(opis.PrzestrzenNazw + "rzedna", "99.5")),
            [new BudowniczyGeometrii.Czesc([new Wspolrzedna(20.123, 30.456, 99.5)])], RodzajGeom.Punktowy,
            katalog.Klasa("GESUT", "GES_Rzedna"), new StylGeometrii("urn:ogc:def:crs:EPSG::2176", "EPSG::9651"));

        Assert.Equal(["geometria", "rzedna"], rzedna.Elements().Select(e => e.Name.LocalName));
        // X and Y are rounded to two decimals (20.123 → 20.12, 30.456 → 30.46), while the height
        // of 99.5 is kept.
        Assert.Equal(new Wspolrzedna(20.12, 30.46, 99.5), ParserGeometrii.WspolrzedneZ(rzedna).Single());
        // The srsName joins the horizontal and vertical codes from StylGeometrii into one compound
        // identifier.
        Assert.Equal("urn:ogc:def:crs,crs:EPSG::2176,crs:EPSG::9651", (string?)rzedna.Descendants(Ns.Gml + "Point").Single().Attribute("srsName"));

        rzedna.SetAttributeValue(Ns.Gml + "id", "R2");
        var przewod = gesut.Graf.Znajdz("W1")!;
        var klasa = new KatalogRelacji().Klasa("GESUT", przewod.NazwaKlasy)!;
        // Both calls return true, but the reference list below holds R2 only once next to the
        // existing R1, and the new rzednaObiektu is the last child.
        Assert.True(klasa.DopiszRelacje(przewod.Element, new ObiektGml(rzedna, Baza.GESUT)));
        Assert.True(klasa.DopiszRelacje(przewod.Element, new ObiektGml(rzedna, Baza.GESUT)));
        Assert.Equal(["R1", "R2"], przewod.Referencje.Select(r => r.CelGmlId));
        Assert.Equal("rzednaObiektu", przewod.Element.Elements().Last().Name.LocalName);
        // The graph's reverse lookup already sees R2 without reloading the file.
        Assert.Single(gesut.Graf.WskazujacyNa("R2"));
        Assert.Equal("rzednaObiektu", new KatalogRelacji().Rola("GESUT", "GES_PrzewodGazowy", "GES_Rzedna", KategoriaRelacji.ZwiazekWzglednyZObiektem));
        // GES_Rzedna has no relation entry in the catalog, so Klasa returns null.
        Assert.Null(new KatalogRelacji().Klasa("GESUT", "GES_Rzedna"));
    }
}
