/*
 * Covers helpers used when new objects are created. GodloSekcji turns a sheet code into an extent
 * and a closed ring in a given zone. KopiaAtrybutow moves descriptive attributes from one XML
 * feature to another. BudowniczyPrezentacji writes a text label that KatalogPrezentacji reads
 * back, and ZakresPracy takes a job number out of a file name.
 */
using System.Xml.Linq;
using DalviBex.Rdzen;

namespace DalviBex.Tests;

public class GodloSekcjiTesty
{
    [Theory]
    [InlineData("7.115.27", 5_495_000, 5_500_000, 7_546_000, 7_554_000)]
    [InlineData("7.115.27.3", 5_495_000, 5_497_500, 7_546_000, 7_550_000)]
    [InlineData("7.115.27.25.4.4", 5_495_000, 5_495_250, 7_553_600, 7_554_000)]
    public void Arkusz_ukladu_2000_z_godla(string godlo, double minN, double maxN, double minE, double maxE)
    {
        var s = GodloSekcji.Rozpoznaj(godlo, 7, out _)!;
        // Each extra number narrows the sheet: 5×8 km, then 2.5×4 km, then 250×400 m for the
        // deepest code.
        Assert.Equal((minN, maxN, minE, maxE), (s.MinN, s.MaxN, s.MinE, s.MaxE));
        Assert.Equal(s.Pierscien[0], s.Pierscien[^1]);
    }

    [Fact]
    public void Arkusz_podzialu_miedzynarodowego_przeliczony_do_strefy()
    {
        var s = GodloSekcji.Rozpoznaj("n-34-139-c-c-1", 7, out _)!;   // 52°02'30"–52°05' N, 21°00'–21°03'45" E
        // Letter case is normalised in the returned code.
        Assert.Equal("N-34-139-C-c-1", s.Godlo);
        Assert.Equal(7_500_000, s.MinE, 0.01);                         // zachodni bok na południku osiowym strefy
        // Sheet sides are checked only within ranges, because the corners are converted from
        // geographic coordinates.
        Assert.InRange(s.MaxN - s.MinN, 4600, 4660);
        Assert.InRange(s.MaxE - s.MinE, 4250, 4320);
    }

    [Theory]
    [InlineData("6.115.27")]
    [InlineData("7.115.27.26")]
    [InlineData("N-34-145")]
    [InlineData("7-115-27")]
    public void Godlo_spoza_strefy_albo_podzialu_odrzucone(string godlo)
    {
        // Each case must give null together with a non-empty error message.
        Assert.Null(GodloSekcji.Rozpoznaj(godlo, 7, out var blad));
        Assert.NotEmpty(blad);
    }
}

public class NowyObiektTesty
{
    [Fact]
    public void Atrybuty_opisowe_przeniesione_bez_identyfikatora_geometrii_relacji_i_pomiaru()
    {
        var ns = RejestrSchematow.DlaBazy(Baza.EGiB).PrzestrzenNazw;
        var zrodlo = new XElement(ns + "EGB_Budynek",
            new XElement(ns + "startObiekt", "2020-01-01T00:00:00"),
            new XElement(ns + "idBudynku", "B.1"),
            new XElement(ns + "geometria", new XElement(Ns.Gml + "Polygon")),
            new XElement(ns + "liczbaKondygnacjiNadziemnych", "3"),
            new XElement(ns + "liczbaKondygnacjiPodziemnych", "1"),
            new XElement(ns + "powZabudowy", "120"),
            new XElement(ns + "dzialkaZabudowana", new XAttribute(Ns.Href, "#D1")));
        // The target already holds liczbaKondygnacjiPodziemnych, so the copy must keep its 0
        // rather than take the source's 1.
        var cel = new XElement(ns + "EGB_Budynek", new XElement(ns + "liczbaKondygnacjiPodziemnych", "0"));

        int n = KopiaAtrybutow.Przenies(zrodlo, cel, RejestrSchematow.DlaBazy(Baza.EGiB), ["powZabudowy"],
            SchematAtrybutow.Wbudowany.NieDoPowielenia("EGiB", "EGB_Budynek"));

        // Only liczbaKondygnacjiNadziemnych is copied. The lifecycle date, identifier, geometry,
        // href relation and the explicitly excluded powZabudowy are skipped, and the copied
        // element is appended after the existing one.
        Assert.Equal(1, n);
        Assert.Equal(["liczbaKondygnacjiPodziemnych=0", "liczbaKondygnacjiNadziemnych=3"],
            cel.Elements().Select(e => e.Name.LocalName + "=" + e.Value));
    }

    [Fact]
    public void Etykieta_rzednej_zapisana_i_odczytana_jako_prezentacja_graficzna()
    {
        var wb = CzytnikGml.WczytajZTekstu(PlikiGml.Gesut, null, "gesut", false);
        var root = wb.Dokument.Root!;
        // No label is built for W1.
        Assert.Null(BudowniczyPrezentacji.Utworz(root, wb.Opis, wb.Graf.Znajdz("W1")!, new Wspolrzedna(10, 50), 0, 4, "EPSG:2176", 2));

        // The label point is given as (10.004, 50) and is expected back as (10, 50).
        var pg = BudowniczyPrezentacji.Utworz(root, wb.Opis, wb.Graf.Znajdz("R1")!, new Wspolrzedna(10.004, 50), 0.5, 4, "EPSG:2176", 2)!;

        // The label feature gets its own gml:id, not the object's.
        Assert.NotEqual("R1", (string?)pg.Attribute(Ns.Gml + "id"));
        var e = Assert.Single(KatalogPrezentacji.Wczytaj(wb.Dokument, wb.Opis)!.Etykiety("R1"));
        Assert.Equal(("101.25", new Wspolrzedna(10, 50), 0.5), (e.Tekst, e.Punkt, e.KatRad));
    }
}

public class ZakresPracyTesty
{
    [Theory]
    [InlineData("P.1465.2024.123_EGiB", "P.1465.2024.123")]
    [InlineData("zestaw P.1465.2024.7.2", "P.1465.2024.7.2")]
    [InlineData("GP.1465.2024.123", "")]
    [InlineData("projekt 2024", "")]
    public void Numer_pracy_z_nazwy_pliku(string nazwa, string id) => Assert.Equal(id, ZakresPracy.IdZNazwy(nazwa));
}
