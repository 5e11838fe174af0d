/*
 * Checks the built-in map configuration. Classes are matched to codes, styles and layers,
 * attribute values can select codes, and a static switch changes boundary-point codes. Symbol
 * files are loaded and hatching and outline symbolizers run. Slope, retaining wall and stairs
 * produce hatching, labels are placed, and buildings become 3D solids. Small helpers build
 * unqualified elements that carry gml geometry. Katalog is shared by all tests, and the static
 * switches changed in one test are set back before it ends.
 */
using System.Xml.Linq;
using DalviBex.Rdzen;

namespace DalviBex.Tests;

/// <summary>Katalogi mapy i warstw z konfiguracji wbudowanej, symbolizatory kreskowań, opisy i bryły 3D.</summary>
public class KatalogiMapyTesty
{
    static readonly XNamespace G = Ns.Gml;
    static readonly KatalogMapy Katalog = KatalogMapy.Wbudowany();

    /// <summary>
    /// Wraps posList in a gml Polygon exterior LinearRing under a geometria child and appends any
    /// extra content after it.
    /// </summary>
    static XElement Obiekt(string klasa, string posList, params object[] reszta) => new(klasa,
        new XElement("geometria", new XElement(G + "Polygon", new XElement(G + "exterior",
            new XElement(G + "LinearRing", new XElement(G + "posList", posList))))), reszta);

    /// <summary>
    /// Invariant formatting keeps the dot as decimal separator whatever the test culture is.
    /// </summary>
    static XElement Punkt(string nazwa, double x, double y)
        => new(nazwa, new XElement(G + "Point", new XElement(G + "pos", FormattableString.Invariant($"{x} {y}"))));

    static double Dlugosc((Wspolrzedna A, Wspolrzedna B) k) => Math.Sqrt(Math.Pow(k.B.X - k.A.X, 2) + Math.Pow(k.B.Y - k.A.Y, 2));

    [Theory]
    [InlineData("EGB_DzialkaEwidencyjna", "EGDE", 0xFF000000u, 0.25, Baza.EGiB, "Działki ewidencyjne", "Ewidencja gruntów i budynków")]
    [InlineData("EGB_Budynek", "EGBU", 0xFF000000u, 0.35, Baza.EGiB, "Budynki", "Ewidencja gruntów i budynków")]
    [InlineData("GES_PrzewodWodociagowy", "SUPW", 0xFF0000FFu, 0.35, Baza.GESUT, "Przewody wodociągowe", "Sieć uzbrojenia terenu")]
    public void Katalog_daje_klasie_kod_styl_i_warstwe(string klasa, string kod, uint kolor, double grubosc, Baza baza, string warstwa, string grupa)
    {
        // The attribute lookup always returns null here, so only the class name decides the match.
        var om = Katalog.Dopasuj(klasa, _ => null)!;
        Assert.Equal((kod, baza), (om.Kod, om.Baza()));
        Assert.Equal((kolor, grubosc), (om.Dla(true).KolorArgb(0), om.Dla(true).GruboscMm));
        // Dla(false) gives opaque black for all three classes, whatever colour Dla(true) uses.
        Assert.Equal(0xFF000000u, om.Dla(false).KolorArgb(0));
        var wpis = KatalogWarstw.Wbudowany().Znajdz(klasa, out var indeks)!;
        Assert.Equal((warstwa, grupa), (wpis.Alias, wpis.Grupa));
        Assert.True(indeks >= 0);
    }

    [Fact]
    public void Filtr_atrybutu_dokladnosc_punktow_i_symbolizacja_wybieraja_znaki()
    {
        // The same class maps to EGBS when rodzajObiektuZwiazanegoZBudynkiem is "s" and to EGBO
        // when every attribute reads "t".
        Assert.Equal("EGBS", Katalog.Dopasuj("EGB_ObiektTrwaleZwiazanyZBudynkiem", a => a == "rodzajObiektuZwiazanegoZBudynkiem" ? "s" : null)!.Kod);
        Assert.Equal("EGBO", Katalog.Dopasuj("EGB_ObiektTrwaleZwiazanyZBudynkiem", _ => "t")!.Kod);
        Assert.Null(Katalog.Dopasuj("EGB_Nieznana", _ => null));
        string? Dokl(string a) => a == "spelnienieWarunkowDokl" ? "0" : null;
        Assert.Equal("EGPG", Katalog.Dopasuj("EGB_PunktGraniczny", Dokl)!.Kod);
        try
        {
            // PunktyGraniczneWgDokladnosci is static and shared. The finally block resets it so
            // other tests still see EGPG.
            KatalogMapy.PunktyGraniczneWgDokladnosci = true;
            Assert.Equal("EGPN", Katalog.Dopasuj("EGB_PunktGraniczny", Dokl)!.Kod);
        }
        finally { KatalogMapy.PunktyGraniczneWgDokladnosci = false; }

        var sym = Path.Combine(KatalogiAplikacji.KonfiguracjaWbudowana, "Symbologia");
        var katalog = KatalogMapy.Wbudowany();
        // The catalog is set before the symbology file is loaded, and the symbolizers below read
        // their fills and outlines from this catalog.
        Symbolizacja.UstawKatalog(katalog);
        Symbolizacja.Wczytaj(Path.Combine(sym, "DalviBex.sym"));
        var teren = Obiekt("OT_ZagospodarowanieTerenu", "0 0 0 40 30 40 30 0 0 0");
        // The polygon spans X 0..30 and Y 0..40, so every hatch line must start within X 0..30.
        var kreski = SymbolizatorWypelnien.DlaElementu(teren, "OTZT", 500, katalog.Wypelnienia, 0xFF008000, 0.18);
        Assert.NotEmpty(kreski);
        Assert.All(kreski, k => Assert.InRange(k.A.X, 0, 30));
        Assert.NotEmpty(SymbolizatorObrysu.DlaElementu(teren, "OTWO", 500, katalog.Obrysy));
        // Setting the catalog while screen fills are off empties its fill codes. Turning the flag
        // back on does not refill them, as the final assertion shows.
        Symbolizacja.WypelnieniaNaEkranie = false;
        Symbolizacja.UstawKatalog(katalog);
        Symbolizacja.WypelnieniaNaEkranie = true;
        Assert.Empty(katalog.Wypelnienia.Kody);

        var znaki = BibliotekaZnakow.WczytajZKatalogu(Path.Combine(sym, "ZnakiUmowne"));
        Assert.Empty(znaki.Bledy);
        // The filter picks the boundary-point symbol whose attribute values include "4". That
        // symbol must exist in the loaded library.
        var kod = KatalogZnakow.WczytajZPliku(Path.Combine(sym, "DalviBex.znaki"))
            .ZnakDla(Baza.EGiB, "EGB_PunktGraniczny", f => f.Wartosci.Contains("4"))!;
        Assert.NotNull(znaki.Znak(kod));
        Assert.NotNull(StrzalkaPolnocy.Znak);
    }

    [Fact]
    public void Skarpa_sciana_oporowa_i_schody_daja_kreskowanie()
    {
        // Skarpa 4 m × 10 m, góra wzdłuż N = 4 (od E = 10 do E = 0, w kolejności pierścienia).
        var skarpa = Obiekt("OT_Skarpa", "0 0 0 10 4 10 4 0 0 0", Punkt("poczatekGorySkarpy", 4, 10), Punkt("koniecGorySkarpy", 4, 0));
        // The polygon spans X 0..4 and Y 0..10, with the top line along X = 4.
        var r = SymbolizatorSkarpy.DlaRenderu(skarpa, 500, new SymbolizatorSkarpy.Konfiguracja())!;
        Assert.Equal(SymbolizatorSkarpy.StatusSkarpy.Resolved, r.Status);
        Assert.Equal([new Wspolrzedna(4, 10), new Wspolrzedna(4, 0)], Assert.Single(r.LiniaGory));
        Assert.Equal(10, r.Kreski.Count);                                  // co 1 m (2 mm w 1:500)
        // Every hatch starts on the top line X = 4.
        Assert.All(r.Kreski, k => Assert.Equal(4, k.Item1.X, 9));
        // Hatches alternate between the full slope width of 4 m and a 1 m short tick.
        Assert.Equal([4.0, 1.0, 4.0, 1.0], r.Kreski.Take(4).Select(k => Math.Round(Dlugosc(k), 9)));
        var bezGory = SymbolizatorSkarpy.DlaRenderu(Obiekt("OT_Skarpa", "0 0 0 10 4 10 4 0 0 0"), 500, new())!;
        // Without top points the slope stays unresolved and draws no hatches.
        Assert.Equal((SymbolizatorSkarpy.StatusSkarpy.Unresolved, 0), (bezGory.Status, bezGory.Kreski.Count));
        // At 1:5000 the slope is marked not visible.
        Assert.False(SymbolizatorSkarpy.DlaRenderu(skarpa, 5000, new())!.Widoczna);

        // Ściana oporowa 0,4 m × 10 m: kreski w poprzek, co 0,75 m.
        var sciana = SymbolizatorScianyOporowej.DlaRenderu(Obiekt("OT_Budowle", "0 0 0.4 0 0.4 10 0 10 0 0"), 500, new())!;
        // The wall runs 10 m along Y. At 0.75 m spacing, 10 / 0.75 ≈ 13.3 gives 13 cross hatches,
        // each spanning the 0.4 m width.
        Assert.Equal(13, sciana.Kreski.Count);
        Assert.All(sciana.Kreski, k => Assert.Equal(0.4, Dlugosc(k), 9));

        // Schody 5 m × 2 m wchodzące na północ: krawędzie stopni co 0,4 m, poprzecznie, plus strzałka kierunku.
        var schody = Obiekt("OT_Komunikacja", "0 0 0 2 5 2 5 0 0 0", new XElement("poliliniaKierunkowa",
            new XElement(G + "LineString", new XElement(G + "posList", "0 1 5 1"))));
        var s = SymbolizatorSchodow.DlaRenderu(schody, 500, new())!;
        // Step edges are the segments with constant X, since the stairs rise along X from 0 to 5.
        var stopnie = s.Kreski.Where(k => Math.Abs(k.Item1.X - k.Item2.X) < 1e-9).Select(k => k.Item1.X).Order().ToList();
        // 5 / 0.4 = 12.5, so depending on whether the ends are drawn there are 12 or 13 edges.
        Assert.InRange(stopnie.Count, 12, 13);
        Assert.All(stopnie.Zip(stopnie.Skip(1)), p => Assert.Equal(0.4, p.Second - p.First, 9));
        // The direction polyline itself is drawn as one of the segments.
        Assert.Contains((new Wspolrzedna(0, 1), new Wspolrzedna(5, 1)), s.Kreski);
    }

    [Fact]
    public void Opis_numeru_dzialki_stoi_wewnatrz_a_opis_przewodu_wzdluz_osi()
    {
        // Działka w kształcie litery L — jej środek ciężkości leży poza nią.
        var plik = PlikiGml.Plik(
            PlikiGml.Obiekt("EGB_DzialkaEwidencyjna", "D1", "d-1", """
                <egb:idDzialki>321606_2.0001.123/4</egb:idDzialki>
                <egb:geometria><gml:Polygon gml:id="g1"><gml:exterior><gml:LinearRing><gml:posList>0 0 0 20 2 20 2 2 20 2 20 0 0 0</gml:posList></gml:LinearRing></gml:exterior></gml:Polygon></egb:geometria>
                """),
            PlikiGml.Obiekt("GES_PrzewodWodociagowy", "W1", "w-1", """
                <ges:geometria><gml:LineString gml:id="g2"><gml:posList>0 0 0 30 30 60</gml:posList></gml:LineString></ges:geometria>
                <ges:srednica>150</ges:srednica><ges:material>PE</ges:material>
                """),
            """
              <gml:featureMember><egb:PrezentacjaGraficzna gml:id="PG1"><egb:obiektPrzedstawiany xlink:href="#D1"/>
                <egb:etykieta><egb:Etykieta><egb:tekst>123/4</egb:tekst><egb:geometria><gml:Point gml:id="g3"><gml:pos>1 1</gml:pos></gml:Point></egb:geometria><egb:katObrotu>0.5</egb:katObrotu></egb:Etykieta></egb:etykieta>
              </egb:PrezentacjaGraficzna></gml:featureMember>
            """);
        // The file mixes egb and ges objects, so bazy[0] is the EGiB graph and bazy[1] the GESUT
        // one.
        var bazy = CzytnikGml.WczytajPlikWszystkie(PlikiGml.Zapisz(plik), null, false);
        var grafy = bazy.Select(b => b.Graf).ToList();
        var dz = grafy[0].Znajdz("D1")!;
        // The default label text is the part of idDzialki after the last dot, and its angle is 0.
        var (punkt, kat, tekst) = BudowniczyOpisow.PolozenieDomyslne(dz, BudowniczyOpisow.Dopasuj(Katalog, dz), Katalog.Opisy);
        var p = punkt!.Value;
        Assert.Equal(("123/4", 0.0), (tekst, kat));
        // The point must fall inside the L: within 0..20 on both axes and in one of the 2 m wide
        // arms.
        Assert.True(p.X is > 0 and < 20 && p.Y is > 0 and < 20 && (p.X < 2 || p.Y < 2), $"poza działką: {p}");
        // The stored label comes from PrezentacjaGraficzna, which points at D1 through
        // obiektPrzedstawiany, with its own point and angle of 0.5 rad.
        var zapisana = Assert.Single(KatalogPrezentacji.Wczytaj(bazy[0].Dokument, bazy[0].Opis)!.Etykiety("D1"));
        Assert.Equal((new Wspolrzedna(1, 1), 0.5, "123/4"), (zapisana.Punkt, zapisana.KatRad, zapisana.Tekst));

        var opisy = BudowniczyOpisow.Zbuduj(grafy.SelectMany(g => g.Obiekty), Katalog);
        var przewod = Assert.Single(opisy, o => o.GmlIdObiektu == "W1");
        // The pipe label joins the srednica and material values.
        Assert.Equal("w150 PE", przewod.Tekst);
        // The segment from (0,30) to (30,60) is √1800 ≈ 42.4 long, against 30 for the first one,
        // so the label follows its 45° direction.
        Assert.Equal(Math.PI / 4, przewod.KatRad, 9);                          // najdłuższy bok: z (0,30) do (30,60)
        // (20,50) lies on that second segment, where y = x + 30.
        Assert.Equal(Math.PI / 4, OpisyMapy.KierunekOsi(grafy[1].Znajdz("W1")!.Element, new Wspolrzedna(20, 50))!.Value, 9);
    }

    [Fact]
    public void Budynki_z_pliku_GML_staja_sie_brylami_z_powodami_pominiec()
    {
        // A 10 × 10 square whose gml:id is built from its corner, so each call yields a distinct
        // id.
        static string Kwadrat(double x, double y) => FormattableString.Invariant(
            $"<egb:geometria><gml:Polygon gml:id=\"g{x}{y}\"><gml:exterior><gml:LinearRing><gml:posList>{x} {y} {x} {y + 10} {x + 10} {y + 10} {x + 10} {y} {x} {y}</gml:posList></gml:LinearRing></gml:exterior></gml:Polygon></egb:geometria>");
        var plik = PlikiGml.Plik(
            PlikiGml.Obiekt("EGB_Budynek", "B1", "b-1", Kwadrat(0, 0) + "<egb:liczbaKondygnacjiNadziemnych>2</egb:liczbaKondygnacjiNadziemnych>"),
            PlikiGml.Obiekt("EGB_Budynek", "B2", "b-2", Kwadrat(20, 0) + "<egb:liczbaKondygnacjiNadziemnych>0</egb:liczbaKondygnacjiNadziemnych><egb:liczbaKondygnacjiPodziemnych>1</egb:liczbaKondygnacjiPodziemnych>"),
            PlikiGml.Obiekt("EGB_Budynek", "B3", "b-3", "<egb:geometria><gml:Point gml:id=\"g3\"><gml:pos>50 50</gml:pos></gml:Point></egb:geometria>"),
            PlikiGml.Obiekt("EGB_Budynek", "B4", "b-4", Kwadrat(40, 0)),
            PlikiGml.Obiekt("EGB_BlokBudynku", "K1", "k-1", Kwadrat(40, 0) + "<egb:numerNajwyzszejKondygnacji>3</egb:numerNajwyzszejKondygnacji><egb:budynek xlink:href=\"#B4\"/>"),
            PlikiGml.Obiekt("EGB_BlokBudynku", "K2", "k-2", Kwadrat(40, 10) + "<egb:numerNajwyzszejKondygnacji>1</egb:numerNajwyzszejKondygnacji><egb:budynek xlink:href=\"#B4\"/>"),
            PlikiGml.Dzialka("321606_2.0001.7", "D1", -5, -5, 60));
        var wb = Assert.Single(CzytnikGml.WczytajPlikWszystkie(PlikiGml.Zapisz(plik), null, false));

        var w = BudowniczyBryl.Zbuduj([wb.Graf], new UstawieniaBryl { Katalog = KatalogWarstw.Wbudowany() });

        // B2 has no storeys above ground and one below, so it counts as underground. B3 has only a
        // point, so it counts as having no geometry. Neither becomes a solid.
        Assert.Equal((1, 1), (w.Podziemnych, w.BezGeometrii));
        var b1 = Assert.Single(w.Bryly, b => b.Budynek.GmlId == "B1");
        // The expected heights equal 3 m per storey: 2 storeys give 6.0 here, and B4's highest
        // block storey of 3 gives 9.0.
        Assert.Equal((2, 6.0, 0), (b1.Kondygnacje, b1.Wysokosc, b1.LiczbaBlokow));
        // A square footprint yields four walls followed by one roof.
        Assert.Equal([RodzajScianki.Sciana, RodzajScianki.Sciana, RodzajScianki.Sciana, RodzajScianki.Sciana, RodzajScianki.Dach], b1.Sciany.Select(s => s.Rodzaj));
        // B4 has no storey counts of its own. It takes its blocks from the two EGB_BlokBudynku
        // objects whose budynek reference points at it.
        var b4 = Assert.Single(w.Bryly, b => b.Budynek.GmlId == "B4");
        Assert.Equal((2, 9.0), (b4.LiczbaBlokow, b4.Wysokosc));
        Assert.Equal(2, w.Bryly.Count);
        var dzialki = Assert.Single(w.Warstwy, x => x.Klasa == "EGB_DzialkaEwidencyjna");
        Assert.Equal(("Działki ewidencyjne", "Ewidencja gruntów i budynków"), (dzialki.Alias, dzialki.Grupa));
        // The parcel's caption is the part of its id after the last dot.
        Assert.Equal("7", Assert.Single(dzialki.Elementy).Podpis);
    }
}
