/*
 * Exercises the land-register lists and parcel edits built from small GML fragments: boundary
 * point coordinates, owners and holders, land-use changes on a split, and the merge and split
 * insertions in an edit session. Each test wraps its features in the shared collection header,
 * parses them and runs one builder. It then checks both the returned positions and the texts
 * decoded from the resulting PDF with WydrukTesty.Pdf. The insertion tests work on the parsed
 * document through SesjaEdycji, then read the new parcels' elements and the repointed building
 * link.
 */
using DalviBex.Rdzen;

namespace DalviBex.Tests;

/// <summary>Wykazy EGiB z małego pliku GML: pozycje wykazu i napisy PDF odczytane z pliku.</summary>
public class WykazyTesty
{
    /// <summary>
    /// Opens the collection with the gml, xlink and egb namespaces; Obiekty appends the closing
    /// tag, so every fragment must be a complete featureMember element.
    /// </summary>
    private const string Naglowek = """<?xml version="1.0" encoding="UTF-8"?><gml:FeatureCollection xmlns:gml="http://www.opengis.net/gml/3.2" xmlns:xlink="http://www.w3.org/1999/xlink" xmlns:egb="urn:gugik:specyfikacje:gmlas:ewidencjaGruntowBudynkow:1.0" gml:id="fc">""";

    private static List<ObiektGml> Obiekty(string tresc) =>
        CzytnikGml.WczytajZTekstu(Naglowek + tresc + "</gml:FeatureCollection>", null, "t.gml", true).Graf.Obiekty.ToList();

    /// <summary>
    /// Builds a boundary point whose idPunktu is the fixed prefix plus nr; only the coordinates and
    /// sposobPozyskania vary, so those are the fields the point list can flag as changed.
    /// </summary>
    private static string Punkt(string id, string nr, string x, string y, string spd) => $"""
        <gml:featureMember><egb:EGB_PunktGraniczny gml:id="{id}"><egb:idPunktu>221208_2.0026.{nr}</egb:idPunktu>
         <egb:geometria><gml:Point gml:id="{id}g"><gml:pos>{x} {y}</gml:pos></gml:Point></egb:geometria>
         <egb:sposobPozyskania>{spd}</egb:sposobPozyskania><egb:spelnienieWarunkowDokl>1</egb:spelnienieWarunkowDokl>
         <egb:rodzajStabilizacji>1</egb:rodzajStabilizacji><egb:numerOperatuTechnicznego>P.2212.2002.1003</egb:numerOperatuTechnicznego>
        </egb:EGB_PunktGraniczny></gml:featureMember>
        """;

    /// <summary>
    /// Builds a parcel with the fixed prefix plus nr as idDzialki, a fixed numerKW and a JRG2 link
    /// to the given id; uzytki is inserted raw, which lets tests add land-use elements or boundary
    /// point links.
    /// </summary>
    private static string Dzialka(string id, string nr, string jrg, string pole, string posList, string uzytki = "") => $"""
        <gml:featureMember><egb:EGB_DzialkaEwidencyjna gml:id="{id}"><egb:idDzialki>221208_2.0026.{nr}</egb:idDzialki>
         <egb:geometria><gml:Polygon gml:id="{id}g"><gml:exterior><gml:LinearRing><gml:posList>{posList}</gml:posList></gml:LinearRing></gml:exterior></gml:Polygon></egb:geometria>
         <egb:numerKW>GD1G/00012345/6</egb:numerKW><egb:poleEwidencyjne>{pole}</egb:poleEwidencyjne>{uzytki}<egb:JRG2 xlink:href="#{jrg}"/>
        </egb:EGB_DzialkaEwidencyjna></gml:featureMember>
        """;

    [Fact]
    public void WykazPunktowGranicznychZaznaczaZmianyNaCzerwonoIDajePdf()
    {
        // P1s has the same point number as P1 but X 5600010.00 instead of .123 and
        // sposobPozyskania 5 instead of 1; it is handed back as P1's previous version and is not
        // listed itself.
        var o = Obiekty(Punkt("P1", "1024", "5600010.123", "7400020.5", "1") + Punkt("P2", "367", "5600000", "7400000", "1")
                        + Punkt("P1s", "1024", "5600010.00", "7400020.5", "5"));
        var stara = o.Single(x => x.GmlId == "P1s");

        // The last argument returns an object's previous version or null; only P1 has one, so only
        // its row can carry changed fields.
        var d = WykazPunktow.Zbuduj(o.Where(x => x.GmlId != "P1s"), "GKN.6640.1.2024", false, x => x.GmlId == "P1" ? stara : null);

        // Rows follow numeric point order: 367 comes before 1024, which plain string order would
        // reverse.
        Assert.Equal(["221208_2.0026.367", "221208_2.0026.1024"], d.Pozycje.Select(p => p.IdPunktu));
        // Only X and Spd differ from the previous version; Y is identical and is not flagged.
        // Order() makes the check independent of the order of the flags.
        Assert.Equal(["Spd", "X"], d.Pozycje[1].Czerwone.Order());
        Assert.Empty(d.Pozycje[0].Czerwone);
        var pdf = new WydrukTesty.Pdf(WykazPunktow.Pdf([d], pieczatkaGeodety: ["Jan Żółtowski"]));
        var t = Assert.Single(pdf.Strony).Teksty.Select(x => x.Trim()).ToList();
        Assert.Contains("WYKAZ WSPÓŁRZĘDNYCH PUNKTÓW GRANICZNYCH", t);
        // Coordinates print with two decimals: 5600010.123 becomes 5600010.12 and 7400020.5
        // becomes 7400020.50.
        Assert.Equal(["2.", "221208_2.0026.1024", "5600010.12", "7400020.50", "1"], t.SkipWhile(x => x != "2.").Take(5));
        // The fill colour operator that opens a text block is how the content stream marks the
        // changed fields.
        Assert.Contains("BT 0.85 0 0 rg", pdf.Strony[0].Tresc);
        Assert.Contains("Jan Żółtowski", t);
    }

    [Fact]
    public void WykazWlascicieliZUdzialowPodmiotowIAdresow()
    {
        // A 10 × 10 m square reused for both parcels; only ids and links are checked in this test.
        const string kw = "0 0 0 10 10 10 10 0 0 0";
        // Both parcels link to JRG1. U1 gives the person OS1 a 3/4 ownership share, U2 gives the
        // institution I1 a 1/1 holding, and U3 carries an end-of-version date.
        var o = Obiekty(Dzialka("D1", "12/1", "JRG1", "0.0100", kw) + Dzialka("D2", "12/2", "JRG1", "0.0100", kw) + """
            <gml:featureMember><egb:EGB_JednostkaRejestrowaGruntow gml:id="JRG1"><egb:idJednostkiRejestrowej>221208_2.0026.G200</egb:idJednostkiRejestrowej></egb:EGB_JednostkaRejestrowaGruntow></gml:featureMember>
            <gml:featureMember><egb:EGB_OsobaFizyczna gml:id="OS1"><egb:pierwszeImie>Czesław</egb:pierwszeImie><egb:pierwszyCzlonNazwiska>Bażyk</egb:pierwszyCzlonNazwiska><egb:adresOsobyFizycznej xlink:href="#A1"/></egb:EGB_OsobaFizyczna></gml:featureMember>
            <gml:featureMember><egb:EGB_AdresZameldowania gml:id="A1"><egb:miejscowosc>Łódź</egb:miejscowosc><egb:kodPocztowy>90-001</egb:kodPocztowy><egb:ulica>Piotrkowska</egb:ulica><egb:numerPorzadkowy>5</egb:numerPorzadkowy></egb:EGB_AdresZameldowania></gml:featureMember>
            <gml:featureMember><egb:EGB_Instytucja gml:id="I1"><egb:nazwaPelna>Gmina Miasto Łódź</egb:nazwaPelna></egb:EGB_Instytucja></gml:featureMember>
            <gml:featureMember><egb:EGB_UdzialWeWlasnosci gml:id="U1"><egb:licznikUlamkaOkreslajacegoWartoscUdzialu>3</egb:licznikUlamkaOkreslajacegoWartoscUdzialu><egb:mianownikUlamkaOkreslajacegoWartoscUdzialu>4</egb:mianownikUlamkaOkreslajacegoWartoscUdzialu>
              <egb:przedmiotUdzialuWlasnosci><egb:EGB_JednostkaRejestrowa><egb:JRG xlink:href="#JRG1"/></egb:EGB_JednostkaRejestrowa></egb:przedmiotUdzialuWlasnosci>
              <egb:podmiotUdzialuWlasnosci><egb:EGB_Podmiot><egb:osobaFizyczna xlink:href="#OS1"/></egb:EGB_Podmiot></egb:podmiotUdzialuWlasnosci></egb:EGB_UdzialWeWlasnosci></gml:featureMember>
            <gml:featureMember><egb:EGB_UdzialWeWladaniu gml:id="U2"><egb:licznikUlamkaOkreslajacegoWartoscUdzialu>1</egb:licznikUlamkaOkreslajacegoWartoscUdzialu><egb:mianownikUlamkaOkreslajacegoWartoscUdzialu>1</egb:mianownikUlamkaOkreslajacegoWartoscUdzialu>
              <egb:przedmiotUdzialuWladania xlink:href="#JRG1"/><egb:podmiotUdzialuWeWladaniu xlink:href="#I1"/></egb:EGB_UdzialWeWladaniu></gml:featureMember>
            <gml:featureMember><egb:EGB_UdzialWeWlasnosci gml:id="U3"><egb:koniecWersjaObiekt>2020-01-01T00:00:00</egb:koniecWersjaObiekt>
              <egb:przedmiotUdzialuWlasnosci><egb:EGB_JednostkaRejestrowa><egb:JRG xlink:href="#JRG1"/></egb:EGB_JednostkaRejestrowa></egb:przedmiotUdzialuWlasnosci>
              <egb:podmiotUdzialuWlasnosci><egb:EGB_Podmiot><egb:instytucja1 xlink:href="#I1"/></egb:EGB_Podmiot></egb:podmiotUdzialuWlasnosci></egb:EGB_UdzialWeWlasnosci></gml:featureMember>
            """);   // U3 — udział archiwalny, poza wykazem


        // null stands for all parcels; with default Opcje the test expects one position per
        // register unit, holding shares included.
        var d = WykazWlascicieli.Zbuduj(o, null, "GKN.1", SchematAtrybutow.Wbudowany, new WykazWlascicieli.Opcje());
        // Limited to D2, without holding shares and grouped by parcel, so the header names the
        // parcel and the precinct taken from its id prefix.
        var bezWladania = WykazWlascicieli.Zbuduj(o, new HashSet<string> { "D2" }, "GKN.1", SchematAtrybutow.Wbudowany,
            new WykazWlascicieli.Opcje { ZeWladaniem = false, WedlugDzialek = true });

        Assert.True(d.SaDanePodmiotowe);
        var p = Assert.Single(d.Pozycje);
        Assert.Equal("Jednostka rejestrowa 221208_2.0026.G200", p.Naglowek);
        Assert.Equal(["12/1", "12/2"], p.Dzialki.Select(x => x.Numer));
        // Ownership is expected before holding. The person's name is surname first, and the
        // address is built as street and number, postal code, town. The institution has no address
        // and gets an empty string, and the archival U3 is absent.
        Assert.Equal([new("własność", "3/4", "Bażyk Czesław", "ul. Piotrkowska 5, 90-001 Łódź"), new WykazWlascicieli.Udzial("władanie", "1/1", "Gmina Miasto Łódź", "")], p.Udzialy);
        Assert.Equal("Działka 12/2, obręb 221208_2.0026", Assert.Single(bezWladania.Pozycje).Naglowek);
        // Without holding shares, only the 3/4 ownership share remains.
        Assert.Single(bezWladania.Pozycje[0].Udzialy);
        var t = Assert.Single(new WydrukTesty.Pdf(WykazWlascicieli.Pdf(d)).Strony).Teksty.Select(x => x.Trim()).ToList();
        Assert.Contains("WYKAZ WŁAŚCICIELI I WŁADAJĄCYCH", t);
        // In the PDF the fraction comes before the share kind, so the row is found by "3/4".
        Assert.Equal(["3/4", "własność", "Bażyk Czesław", "ul. Piotrkowska 5, 90-001 Łódź"], t.SkipWhile(x => x != "3/4").Take(4));
        // Counts are one position, two parcels and two shares; the archival U3 is not counted.
        Assert.Contains("Pozycji: 1.   Działek: 2.   Udziałów: 2.", t);
    }

    [Fact]
    public void WykazZmianGruntowychPodzialu()
    {
        // One land-use entry that covers the whole mother parcel, 0.1200 ha.
        var uzytek = "<egb:klasouzytek><egb:EGB_Klasouzytek><egb:OFU>R</egb:OFU><egb:OZU>R</egb:OZU><egb:OZK>IIIa</egb:OZK><egb:powierzchnia>0.1200</egb:powierzchnia></egb:EGB_Klasouzytek></egb:klasouzytek>";
        // The ring spans 30 × 40 m, i.e. 1200 m², matching poleEwidencyjne 0.1200 ha.
        var mac = Assert.Single(Obiekty(Dzialka("D1", "12", "JRG1", "0.1200", "0 0 0 40 30 40 30 0 0 0", uzytek)));
        // A rectangle from x0 to x1 across and 0 to 40 along, given as a list holding one ring.
        static List<List<Wspolrzedna>> Prost(double x0, double x1) => [[new(x0, 0), new(x0, 40), new(x1, 40), new(x1, 0), new(x0, 0)]];
        var uwagi = new List<string>();

        // The cut at 10.004 gives 400.16 m² and 799.84 m², which must round to 0.0400 and 0.0800
        // ha; uwagi is expected to stay empty.
        var d = DalviBex.Rdzen.WykazZmian.Dokument.Podzialu(mac, [("12/1", Prost(0, 10.004)), ("12/2", Prost(10.004, 30))], [], "GKN.2", uwagi);

        Assert.Empty(uwagi);
        Assert.Equal([0.0400, 0.0800], d.Po.Select(p => p.PoleHa));
        Assert.Equal(["RIIIa"], d.Po.SelectMany(p => p.Uzytki).Select(u => u.Oznaczenie).Distinct());
        // The children's land-use areas must add up to the mother's 0.1200 ha within six decimals,
        // so rounding each parcel must not lose area.
        Assert.Equal(0.1200, d.Po.Sum(p => p.Uzytki.Sum(u => u.PoleHa)), 6);
        var t = Assert.Single(new WydrukTesty.Pdf(d.Pdf()).Strony).Teksty.Select(x => x.Trim()).ToList();
        Assert.Contains("WYKAZ ZMIAN GRUNTOWYCH", t);
        // Rows read mother first, then children: number, area, land-use designation and its area.
        Assert.Equal(["12", "0.1200", "RIIIa", "0.1200", "12/1", "0.0400", "RIIIa", "0.0400"], t.SkipWhile(x => x != "12").Take(8));
        // Tabela() is also expected to report a positive height.
        Assert.True(d.Tabela().WysMm > 0);
    }

    [Fact]
    public void WstawieniePolaczeniaZastepujeLaczoneDzialkeLacznaIPrzepinaBudynek()
    {
        // Boundary point whose idPunktu equals its gml:id, so links and ids use the same name.
        static string Pkt(string id, double x, double y) => $"""<gml:featureMember><egb:EGB_PunktGraniczny gml:id="{id}"><egb:idPunktu>{id}</egb:idPunktu><egb:geometria><gml:Point gml:id="{id}g"><gml:pos>{x} {y}</gml:pos></gml:Point></egb:geometria></egb:EGB_PunktGraniczny></gml:featureMember>""";
        // The boundary point links of a parcel, passed in through Dzialka's raw uzytki parameter.
        static string Ref(params string[] id) => string.Concat(id.Select(i => $"""<egb:punktGranicyDzialki xlink:href="#{i}"/>"""));
        var r = "<egb:klasouzytek><egb:EGB_Klasouzytek><egb:OFU>R</egb:OFU><egb:OZU>R</egb:OZU><egb:OZK>IIIa</egb:OZK><egb:powierzchnia>0.0100</egb:powierzchnia></egb:EGB_Klasouzytek></egb:klasouzytek>";
        // D1 is the square from 0 to 10 and D2 the square from 10 to 20 along the second
        // coordinate. P7 at (5, 10) lies only on their shared edge, while P2 and P5 are also
        // corners of the merged outline.
        var gml = Naglowek + Dzialka("D1", "12/1", "JRG1", "0.0100", "0 0 0 10 10 10 10 0 0 0", r + Ref("P1", "P2", "P7", "P5", "P6"))
            + Dzialka("D2", "12/2", "JRG1", "0.0100", "0 10 0 20 10 20 10 10 0 10", r + Ref("P2", "P3", "P4", "P5", "P7"))
            + Pkt("P1", 0, 0) + Pkt("P2", 0, 10) + Pkt("P3", 0, 20) + Pkt("P4", 10, 20) + Pkt("P5", 10, 10) + Pkt("P6", 10, 0) + Pkt("P7", 5, 10)
            + """<gml:featureMember><egb:EGB_Budynek gml:id="B1"><egb:dzialkaZabudowana xlink:href="#D2"/></egb:EGB_Budynek></gml:featureMember></gml:FeatureCollection>""";
        var wb = CzytnikGml.WczytajZTekstu(gml, null, "t.gml", true);
        var sesja = new SesjaEdycji(wb);
        var laczone = new List<ObiektGml> { wb.Graf.Znajdz("D1")!, wb.Graf.Znajdz("D2")! };
        // The merged outline has six vertices, including (0, 10) and (10, 10) where the removed
        // edge met the outer boundary; repeating (0, 0) closes the ring.
        var laczna = WorkFeature.Poligon([[new(0, 0), new(0, 10), new(0, 20), new(10, 20), new(10, 10), new(10, 0), new(0, 0)]]);
        laczna.Numer = "12/3";
        laczna.Atrybuty = new() { ["poleEwidencyjne"] = "0.0200" };

        var w = WstawieniePolaczenia.Wykonaj(sesja, wb.Dokument.Root!, "PL.PZGiK.1.EGIB", laczone, laczna, new KatalogGeometrii(), new DateTime(2025, 3, 1));

        // One building repointed, six boundary points on the new outline (P1 to P6) and one point,
        // P7, left on the removed edge.
        Assert.Equal((1, 6, 1), (w.Przepietych, w.PunktowGranicy, w.PunktowNaZniesionejGranicy));
        Assert.All(laczone, o => Assert.False(o.Aktywny));
        Assert.Equal("221208_2.0026.12/3", w.Dzialka.Atrybut("idDzialki"));
        // From the two RIIIa entries of 0.0100 in the parents, the new parcel is expected to hold
        // a single entry of 0.0200.
        Assert.Equal("0.0200", KlasouzytkiDzialki.Czytaj(w.Dzialka.Element).Single().Powierzchnia);
        // The parents' register unit link carries over unchanged.
        Assert.Equal("#JRG1", w.Dzialka.Element.Elements().Single(e => e.Name.LocalName == "JRG2").Attribute(Ns.Href)!.Value);
        var budynek = sesja.Aktywne.Single(o => o.NazwaKlasy == "EGB_Budynek");
        // B1 pointed at D2 and must now point at the new parcel's gml:id.
        Assert.Equal("#" + w.Dzialka.GmlId, budynek.Element.Descendants().Single(e => e.Name.LocalName == "dzialkaZabudowana").Attribute(Ns.Href)!.Value);
    }

    [Fact]
    public void WstawieniePodzialuWykreslaMacierzystaIPrzepinaBudynekDoDzialkiWKtorejLezy()
    {
        // D1 spans 0 to 10 by 0 to 20; the building ring from (2, 12) to (8, 18) lies wholly in
        // the part from 10 to 20, i.e. inside the second new parcel.
        var gml = Naglowek + Dzialka("D1", "12", "JRG1", "0.0200", "0 0 0 20 10 20 10 0 0 0")
            + """<gml:featureMember><egb:EGB_Budynek gml:id="B1"><egb:geometria><gml:Polygon gml:id="B1g"><gml:exterior><gml:LinearRing><gml:posList>2 12 2 18 8 18 8 12 2 12</gml:posList></gml:LinearRing></gml:exterior></gml:Polygon></egb:geometria><egb:dzialkaZabudowana xlink:href="#D1"/></egb:EGB_Budynek></gml:featureMember></gml:FeatureCollection>""";
        var wb = CzytnikGml.WczytajZTekstu(gml, null, "t.gml", true);
        var sesja = new SesjaEdycji(wb);
        // Builds one new parcel as the strip between y0 and y1; klasouzytki is given as text, with
        // entries separated by ';', each a designation and an area.
        WorkFeature Nowa(string nr, double y0, double y1, string uzytki)
        {
            var f = WorkFeature.Poligon([[new(0, y0), new(0, y1), new(10, y1), new(10, y0), new(0, y0)]]);
            f.Numer = nr;
            f.Atrybuty = new() { ["poleEwidencyjne"] = "0.0100", ["klasouzytki"] = uzytki };
            return f;
        }

        var w = WstawieniePolaczenia.WykonajPodzial(sesja, wb.Dokument.Root!, "PL.PZGiK.1.EGIB", wb.Graf.Znajdz("D1")!,
            [Nowa("12/1", 0, 10, "S-RIVb 0.0060; B 0.0040"), Nowa("12/2", 10, 20, "RIIIa 0.0100")], new KatalogGeometrii(), new DateTime(2025, 3, 1));

        // The mother parcel stays in the graph but is no longer active.
        Assert.False(wb.Graf.Znajdz("D1")!.Aktywny);
        Assert.Equal(["221208_2.0026.12/1", "221208_2.0026.12/2"], w.Dzialki.Select(d => d.Atrybut("idDzialki")));
        // Entries keep the order of the text, parcel by parcel.
        Assert.Equal(["S-RIVb", "B", "RIIIa"], w.Dzialki.SelectMany(d => KlasouzytkiDzialki.Czytaj(d.Element)).Select(k => k.Oznaczenie));
        // numerKW is taken over from the mother parcel, which got it from Dzialka.
        Assert.Equal("GD1G/00012345/6", w.Dzialki[1].Atrybut("numerKW"));
        Assert.Equal(1, w.Przepietych);
        var budynek = sesja.Aktywne.Single(o => o.NazwaKlasy == "EGB_Budynek");
        // The building goes to 12/2, the parcel whose area contains its outline, not to the first
        // new parcel.
        Assert.Equal("#" + w.Dzialki[1].GmlId, budynek.Element.Descendants().Single(e => e.Name.LocalName == "dzialkaZabudowana").Attribute(Ns.Href)!.Value);
    }
}
