/*
 * Builds EGiB objects as XML with rectangular polygons and runs the evidential calculations on
 * them. The calculations cover area, length, PL-2000 scale reduction and area tolerance; splitting
 * classification and land-use contours into klasouzytek positions fitted to the recorded parcel
 * area; inserting and removing enclaves; the list header from the obreb and gmina; and detecting
 * new, changed and deleted parcels. All geometry comes from Obiekt, so the expected numbers follow
 * directly from the rectangle corners.
 */
using System.Xml.Linq;
using DalviBex.Rdzen;

namespace DalviBex.Tests;

/// <summary>Miary, rozliczenie klasoużytków, enklawy, nagłówek wykazu i zmiany — na obiektach GML.</summary>
public class EwidencjaGmlTesty
{
    private static readonly XNamespace Egb = "urn:gugik:specyfikacje:gmlas:ewidencjaGruntowBudynkow:1.0";
    private static readonly XNamespace G = Ns.Gml;

    /// <summary>
    /// Writes a closed rectangle ring as five invariant-culture coordinate pairs, so decimals use a
    /// point whatever the machine's culture.
    /// </summary>
    private static XElement Pierscien(string rola, double x0, double y0, double x1, double y1) =>
        new(G + rola, new XElement(G + "LinearRing", new XElement(G + "posList", FormattableString.Invariant(
            $"{x0} {y0} {x1} {y0} {x1} {y1} {x0} {y1} {x0} {y0}"))));

    /// <summary>Obiekt EGiB z poligonem: pierwszy prostokąt to obrys, kolejne — enklawy; pola atrybutów jako pary.</summary>
    private static XElement Obiekt(string klasa, double[][] prostokaty, params (string Nazwa, string Wartosc)[] pola) =>
        new(Egb + klasa, pola.Select(p => new XElement(Egb + p.Nazwa, p.Wartosc)),
            new XElement(Egb + "geometria", new XElement(G + "Polygon",
                prostokaty.Select((r, i) => Pierscien(i == 0 ? "exterior" : "interior", r[0], r[1], r[2], r[3])))));

    [Fact]
    public void MiaryDzialkiZEnklawaIRedukcjaPL2000()
    {
        // środek w 52° N, 19,4° E (strefa 6); skala pól wg PROJ 1,00007286
        const double X = 5763825.4241, Y = 6596139.5129;
        // A 100 m square with a 20 m enclave has an area of 10000 − 400 = 9600 m².
        var el = Obiekt("EGB_DzialkaEwidencyjna",
            [[X - 50, Y - 50, X + 50, Y + 50], [X - 10, Y - 10, X + 10, Y + 10]], ("dokladnoscReprezentacjiPola", "1"));
        Assert.Equal(9600, MiaryGeometrii.Pole(el), 6);
        // The reduced area divides by the scale factor: 9600 / 1.00007286 ≈ 9599.30.
        Assert.Equal(9599.3006, MiaryGeometrii.PoleZredukowane(el)!.Value, 3);
        // The hint is the reduced area in hectares to four places, 0.9599.
        Assert.Equal("0.9599", MiaryGeometrii.PodpowiedzZGeometrii("EGB_DzialkaEwidencyjna", "poleEwidencyjne", el, null));
        Assert.Equal(1 / 1.00007286, MiaryGeometrii.WspolczynnikRedukcji([new(X, Y)]), 1e-8);
        // Length counts both rings: the 400 m perimeter plus the 80 m enclave.
        Assert.Equal(480, MiaryGeometrii.Dlugosc(el), 6);
        // With P = 9600, 0.0004·P + 0.2·√P = 3.84 + 19.596 = 23.4359.
        Assert.Equal(23.4359, MiaryGeometrii.OdchylkaDopuszczalnaPola(ParserGeometrii.Pierscienie(el)), 4);
        // Układ nierozpoznany: bez redukcji.
        var lokalny = Obiekt("EGB_DzialkaEwidencyjna", [[0, 0, 10, 10]]);
        Assert.Null(MiaryGeometrii.PoleZredukowane(lokalny));
        Assert.Equal(1, MiaryGeometrii.WspolczynnikRedukcji([new(0, 0)]));
    }

    [Fact]
    public void RozliczenieKlasouzytkowDomknieteDoPolaEwidencyjnego()
    {
        // The contours extend 5 m past the parcel, so only their overlap with the 100 m square
        // counts.
        var dzialka = new ObiektGml(Obiekt("EGB_DzialkaEwidencyjna", [[0, 0, 100, 100]]), Baza.EGiB);
        ObiektGml Kontur(string klasa, double[] r, params (string, string)[] pola) => new(Obiekt(klasa, [r], pola), Baza.EGiB);
        var klasyfikacyjne = new[]
        {
            Kontur("EGB_KonturKlasyfikacyjny", [-5, -5, 105, 50], ("OZU", "R"), ("OZK", "IIIa")),
            Kontur("EGB_KonturKlasyfikacyjny", [-5, 50, 105, 105], ("OZU", "R"), ("OZK", "IVa")),
        }.Select(RozliczenieKlasouzytkow.ZKonturuKlasyfikacyjnego).ToList();
        var uzytki = new[]
        {
            Kontur("EGB_KonturUzytkuGruntowego", [50, -5, 105, 105], ("OFU", "S")),
            Kontur("EGB_KonturUzytkuGruntowego", [-5, 25, 10, 75], ("OFU", "B")),
        }.Select(RozliczenieKlasouzytkow.ZKonturuUzytku).ToList();
        // The parcel itself is not a land-use contour, so ZKonturuUzytku yields null.
        Assert.Null(RozliczenieKlasouzytkow.ZKonturuUzytku(dzialka));

        // pole ewidencyjne 1,0004 ha: różnica 4 m² w odchyłce 0,0004·P + 0,2·√P = 24 m²
        var w = RozliczenieKlasouzytkow.Policz(dzialka, klasyfikacyjne!, uzytki!, 4, "1,0004");
        var pozycje = w.Pozycje.ToDictionary(p => p.Oznaczenie, p => (p.PoleHa, p.Dozwolone));
        Assert.Equal(4, w.RoznicaM2, 9);
        Assert.True(w.RoznicaDopuszczalna);
        Assert.Equal(1.0004, w.SumaHa, 9);
        Assert.Equal((0.2501, true), pozycje["S-RIIIa"]);
        Assert.Equal((0.2501, true), pozycje["S-RIVa"]);
        // klasa bez konturu użytku: 0,25 − 0,025 (B) = 0,225 ha, a reszty 0,9 jednostki biorą brakujące 2
        Assert.Equal((0.2251, true), pozycje["RIIIa"]);
        Assert.Equal((0.0250, false), pozycje["B-RIVa"]);   // zabudowa na klasyfikacji — niedozwolone
        // The B contour straddles y = 50, so it forms a piece on each class; together with S and
        // the bare class parts, that gives six positions.
        Assert.Equal(6, pozycje.Count);
    }

    [Fact]
    public void WstawianieIUsuwanieEnklaw()
    {
        var el = Obiekt("EGB_DzialkaEwidencyjna", [[0, 0, 100, 100], [40, 40, 60, 60]]);
        List<Wspolrzedna> P(double x0, double y0, double x1, double y1) => [new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1)];
        // Candidates are checked in order against the enclaves present at that moment, so 5 is
        // refused because it crosses enclave 1, inserted just before it.
        var wynik = WstawianieEnklaw.Wstaw(el, [
            new("1", P(10, 10, 20, 20)),
            new("2", P(200, 200, 210, 210)),
            new("3", P(45, 45, 50, 50)),
            new("4", P(30, 30, 70, 70)),
            new("5", P(15, 15, 25, 25)),
        ], new StylGeometrii("urn:ogc:def:crs:EPSG::2177", "urn:ogc:def:crs:EPSG::9651"));
        Assert.Equal(1, wynik.Wstawione);
        Assert.Equal(["2: leży poza obiektem", "3: leży wewnątrz istniejącej enklawy", "4: obejmuje istniejącą enklawę",
            "5: enklawa przecina istniejącą enklawę"], wynik.Pominiete);
        // Enclave 1 removes another 100 m² on top of the existing 400.
        Assert.Equal(100 * 100 - 400 - 100, MiaryGeometrii.Pole(el), 6);
        // Point (10,20) is a corner of enclave 1. Removing it returns null and restores 9600; a
        // second try finds nothing and returns non-null.
        Assert.Null(WstawianieEnklaw.UsunEnklawe(el, new(10, 20), 0.01));
        Assert.Equal(9600, MiaryGeometrii.Pole(el), 6);
        Assert.NotNull(WstawianieEnklaw.UsunEnklawe(el, new(10, 20), 0.01));
    }

    [Fact]
    public void NaglowekWykazuZNazwGminyIObrebu()
    {
        var obreb = new ObiektGml(new XElement(Egb + "EGB_ObrebEwidencyjny",
            new XElement(Egb + "idObrebu", "321606_2.0003"), new XElement(Egb + "nazwaWlasna", "Lekowo")), Baza.EGiB);
        // The lookup hands out the obreb only when asked for EGB_ObrebEwidencyjny.
        var naglowek = NaglowekWykazu.Zbuduj("321606_2.0003", k => k == "EGB_ObrebEwidencyjny" ? [obreb] : []);
        // The gmina code is the part of the obreb id before the dot.
        Assert.Equal(("Świdwin", "321606_2", "Lekowo (321606_2.0003)"), naglowek);
        Assert.Equal("", DanePracy.NazwaGminy("999999_9"));
    }

    [Fact]
    public void ZmianyDzialekNoweZmienioneUsuniete()
    {
        // The version attribute is the id plus the side, so a different side also changes it.
        ObiektGml D(string id, double bok, string pole) =>
            new(Obiekt("EGB_DzialkaEwidencyjna", [[0, 0, bok, bok]], ("startWersjaObiekt", id + bok), ("idDzialki", id), ("poleEwidencyjne", pole)), Baza.EGiB);
        var nowa = D("1", 10, "0.0100");
        var zmieniona = D("2", 20, "0.0400");
        var bezZmian = D("3", 10, "0.0100");
        var usunieta = D("4", 10, "0.0100");
        var poprzednie = new Dictionary<ObiektGml, ObiektGml> { [zmieniona] = D("2", 10, "0.0400"), [bezZmian] = D("3", 10, "0.0100") };
        // Passes the current objects, the deleted ones, a lookup of each object's previous
        // version, and a test for new ones.
        var zmiany = ZmianyEwidencyjne.Wykryj([nowa, zmieniona, bezZmian], [usunieta],
            o => poprzednie.GetValueOrDefault(o), o => o == nowa);
        // bezZmian has the same geometry and fields as before, so it yields no entry.
        Assert.Equal([(StanZmiany.Nowy, "1"), (StanZmiany.Zmieniony, "2"), (StanZmiany.Usuniety, "4")],
            zmiany.Select(z => (z.Stan, ZmianyEwidencyjne.Pod(z.Obiekt, "idDzialki"))));
        // Only the side of parcel 2 changed, and the change is reported as geometria alone,
        // without its differing version attribute.
        Assert.Equal(["geometria"], zmiany[1].Pola);
        Assert.Equal("", ZmianyEwidencyjne.Pod(nowa, "brak"));
    }
}
