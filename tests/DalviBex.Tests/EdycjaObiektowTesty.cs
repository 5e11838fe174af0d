/*
 * Exercises object editing on GML parsed from the PlikiGml texts. It copies geometry into a
 * working-layer feature, splits lines at vertices and outlines along chords, and rewrites a
 * parcel's klasouzytek elements. Refusals show up either as a non-null Przeszkoda or WolnoDzielic
 * result or, for a bad chord, as an exception.
 */
using System.Xml.Linq;
using DalviBex.Rdzen;

namespace DalviBex.Tests;

/// <summary>Kopia obiektów GML do warstwy roboczej, podział obiektu w punkcie i zapis klasoużytków działki.</summary>
public class EdycjaObiektowTesty
{
    private static GrafReferencji Graf(string gml) => CzytnikGml.WczytajZTekstu(gml, null, "t.gml", false).Graf;

    [Fact]
    public void Kopia_do_warstwy_roboczej_zachowuje_obrys_z_enklawa_wysokosci_i_gml_id()
    {
        var d1 = Graf(PlikiGml.Egib).Znajdz("D1")!;
        var f = KopiaGeometrii.ZObiektu(d1, "EGBD", new() { ["gmlId"] = "D1" }, null)!;
        Assert.Equal(RodzajFeatury.Wielokat, f.Rodzaj);
        // Two rings of five points each: the outer boundary and the enclave.
        Assert.Equal([5, 5], f.Pierscienie.Select(r => r.Count));
        Assert.Equal(("D1", "EGBD", "D1"), (f.GmlId, f.Kod, f.Atrybuty!["gmlId"]));

        var przewod = KopiaGeometrii.ZObiektu(Graf(PlikiGml.Gesut).Znajdz("W1")!, null, null, null)!;
        Assert.Equal(RodzajFeatury.Linia, przewod.Rodzaj);
        // Heights from the 3D line survive the copy as the H of each point.
        Assert.Equal([101.5, 101.25, 100.0], przewod.Punkty.Select(p => p.H!.Value));
    }

    [Fact]
    public void Linia_dzieli_sie_w_wierzcholku_wewnetrznym_a_konce_i_obrysy_odmawiaja()
    {
        var graf = Graf(PlikiGml.Gesut);
        var przewod = graf.Znajdz("W1")!;
        // Splitting W1 at vertex 1 gives two halves that both contain the split vertex (10,50).
        var (pierwsza, druga) = PodzialObiektu.Podziel(przewod, 1);
        Assert.Equal([(10.0, 10.0), (10.0, 50.0)], pierwsza.Select(p => (p.X, p.Y)));
        Assert.Equal([(10.0, 50.0), (30.0, 50.0)], druga.Select(p => (p.X, p.Y)));
        // Vertices 0 and 2 are W1's ends, so a split there is refused; R1 is refused at vertex 0
        // too.
        Assert.NotNull(PodzialObiektu.Przeszkoda(przewod, 0));
        Assert.NotNull(PodzialObiektu.Przeszkoda(przewod, 2));
        Assert.NotNull(PodzialObiektu.Przeszkoda(graf.Znajdz("R1")!, 0));
    }

    [Fact]
    public void Obrys_dzieli_sie_cieciwa_na_dwa_domkniete_a_enklawa_i_luk_blokuja_podzial()
    {
        // D5 is a 10 m square at the origin with an area of 100 m², and WolnoDzielic allows
        // dividing it.
        var graf = Graf(PlikiGml.Plik(PlikiGml.Dzialka("1", "D5", 0, 0, 10)));
        var dzialka = graf.Znajdz("D5")!;
        Assert.Null(PodzialObszaru.WolnoDzielic(dzialka));
        // The chord from vertex 0 to vertex 2 is a diagonal; both halves are closed, and their
        // areas add back to 100.
        var (a, b) = PodzialObszaru.Podziel(dzialka, 0, 2);
        Assert.True(a[0] == a[^1] && b[0] == b[^1]);
        Assert.Equal(100, Math.Abs(PodzialDzialki.PoleGaussa(a)) + Math.Abs(PodzialDzialki.PoleGaussa(b)), 6);
        // Vertices 0 and 1 are neighbours, so the chord would run along an edge, and Podziel
        // throws.
        Assert.Throws<InvalidOperationException>(() => PodzialObszaru.Podziel(dzialka, 0, 1));

        var egib = Graf(PlikiGml.Egib);
        Assert.NotNull(PodzialObszaru.WolnoDzielic(egib.Znajdz("D1")!));  // enklawa
        Assert.NotNull(PodzialObszaru.WolnoDzielic(egib.Znajdz("D2")!));  // łuk
    }

    [Fact]
    public void Klasouzytki_zapisane_w_dzialce_zastepuja_dawne_i_czytaja_sie_z_powrotem()
    {
        var dzialka = XElement.Parse("""
            <egb:EGB_DzialkaEwidencyjna xmlns:egb="urn:e"><egb:idDzialki>1</egb:idDzialki>
              <egb:klasouzytek><egb:EGB_Klasouzytek><egb:OFU>R</egb:OFU><egb:OZU>R</egb:OZU><egb:OZK>IIIa</egb:OZK><egb:powierzchnia>0.5</egb:powierzchnia></egb:EGB_Klasouzytek></egb:klasouzytek>
              <egb:JRG2 /></egb:EGB_DzialkaEwidencyjna>
            """);
        // Zapisz drops the one old klasouzytek and writes the two new ones in its place, before
        // JRG2.
        KlasouzytkiDzialki.Zapisz(dzialka, [
            new Klasouzytek { OFU = "B", Powierzchnia = "0.1000" },
            new Klasouzytek { OFU = "S", OZU = "R", OZK = "IVa", Powierzchnia = "0.4000" }]);
        // Oznaczenie is OFU alone when OZU is empty; otherwise it is OFU, a dash, then OZU with
        // OZK.
        Assert.Equal(["B", "S-RIVa"], KlasouzytkiDzialki.Czytaj(dzialka).Select(k => k.Oznaczenie));
        Assert.Equal(["idDzialki", "klasouzytek", "klasouzytek", "JRG2"], dzialka.Elements().Select(e => e.Name.LocalName));
        // No empty OZU element is written for the B entry that has none.
        Assert.DoesNotContain(dzialka.Descendants(), e => e.Name.LocalName == "OZU" && e.Value.Length == 0);
    }
}
