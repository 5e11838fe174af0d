/*
 * Tests ObszarRoboczy, which holds one SesjaEdycji per loaded base plus the working layers, and
 * keeps a shared undo and redo history for both. Sessions edit by versions: Modyfikuj closes the
 * active version and adds a new one with the same identity, Dodaj inserts a fresh object, and Usun
 * ends a lifecycle or drops an object added in the session. Edits are stamped with Czas, whose 700
 * ms part checks that version times are cut to whole seconds. Fragment groups and working-layer
 * snapshots decide how many edits one undo step reverses.
 */
using System.Xml.Linq;
using DalviBex.Rdzen;

namespace DalviBex.Tests;

/// <summary>Obszar roboczy: wersjonowana edycja baz, cofanie i ponawianie zmian GML oraz warstw roboczych.</summary>
public class ObszarRoboczyTesty
{
    /// <summary>
    /// 12:00:00.700; versions are expected at 12:00:00.
    /// </summary>
    private static readonly DateTime Czas = new(2024, 3, 5, 12, 0, 0, 700);

    private static (ObszarRoboczy Obszar, SesjaEdycji Sesja) Egib()
    {
        var obszar = new ObszarRoboczy();
        var sesja = obszar.Dodaj(CzytnikGml.WczytajZTekstu(PlikiGml.Egib, null, "egib.gml", false));
        return (obszar, sesja);
    }

    private static XElement Punkt(double x, double y) => XElement.Parse($"""
        <egb:EGB_PunktGraniczny xmlns:egb="urn:gugik:specyfikacje:gmlas:ewidencjaGruntowBudynkow:1.0" xmlns:gml="http://www.opengis.net/gml/3.2">
        <egb:geometria><gml:Point><gml:pos>{x} {y}</gml:pos></gml:Point></egb:geometria><egb:idPunktu>P.2</egb:idPunktu></egb:EGB_PunktGraniczny>
        """);

    [Fact]
    public void Zmiana_dodanie_i_usuniecie_daja_wersje_z_datami_a_odsylacze_ida_za_zmiana()
    {
        var (obszar, sesja) = Egib();
        var p1 = sesja.Graf.Znajdz("P1")!;

        var nowa = sesja.Modyfikuj(p1, Czas, el => el.Elements().First(e => e.Name.LocalName == "idPunktu").Value = "P.9");
        // The old version is closed at the whole second and keeps its attribute value.
        Assert.Equal(new DateTime(2024, 3, 5, 12, 0, 0), p1.Cykl.KoniecWersjaObiekt);
        Assert.False(p1.Aktywny);
        Assert.Equal("P.1", p1.Atrybut("idPunktu"));
        // The new version keeps the identity and the object's start date.
        Assert.Equal(("P.9", p1.Tozsamosc, p1.Cykl.StartObiekt), (nowa.Atrybut("idPunktu"), nowa.Tozsamosc, nowa.Cykl.StartObiekt));
        Assert.Equal(new DateTime(2024, 3, 5, 12, 0, 0), nowa.Id.WersjaId);
        Assert.Equal(nowa.Id.WersjaId, nowa.Cykl.StartWersjaObiekt);
        // The new gml:id ends with the version time written with dashes.
        Assert.Equal("PL.PZGiK.1.egb_p-1_2024-03-05T12-00-00", nowa.GmlId);
        // The inner geometry gets a fresh gml:id rather than reusing g3.
        Assert.NotEqual("g3", nowa.Element.Descendants().Single(e => e.Attribute(Ns.Gml + "id") != null).Attribute(Ns.Gml + "id")!.Value);
        Assert.Same(nowa, sesja.Aktywna(p1.Tozsamosc));
        // Parcels that refer to the point now resolve to the new version.
        Assert.Equal(["D1", "D2"], sesja.AktywniWskazujacy(nowa).Select(o => o.GmlId));

        // Druga zmiana tej samej pracy poprawia założoną wersję, nie dokłada trzeciej.
        Assert.Same(nowa, sesja.Modyfikuj(nowa, Czas.AddHours(1), el => el.Elements().First(e => e.Name.LocalName == "idPunktu").Value = "P.10"));
        // One original version plus one new version, so only two.
        Assert.Equal(2, sesja.Graf.Wersje(p1.Tozsamosc).Count());

        // The list sets the order of the child elements and missing ones are added, so a point
        // given only geometria and idPunktu ends up with five children.
        var dodany = sesja.Dodaj(Punkt(5, 5), obszar.IdentyfikatorZbioru(Baza.EGiB), Czas, sesja.Wczytana.Dokument.Root!,
            ["idIIP", "startObiekt", "startWersjaObiekt", "idPunktu", "geometria"]);
        // The added object gets an identifier that MennicaWersji treats as its own, in the
        // dataset's namespace.
        Assert.True(MennicaWersji.Wlasny(dodany.Id.LokalnyId));
        Assert.Equal("PL.PZGiK.1.egb", dodany.Id.PrzestrzenNazw);
        Assert.Equal(new DateTime(2024, 3, 5, 12, 0, 0), dodany.Cykl.StartObiekt);
        Assert.Equal(["idIIP", "startObiekt", "startWersjaObiekt", "idPunktu", "geometria"], dodany.Element.Elements().Select(e => e.Name.LocalName));
        Assert.Equal(Ns.Gml + "featureMember", dodany.Element.Parent!.Name);
        Assert.Same(dodany, sesja.Graf.Znajdz(dodany.GmlId));

        var d2 = sesja.Graf.Znajdz("D2")!;
        sesja.Usun(d2, Czas);
        // Deletion sets both end dates at Czas without its 700 ms.
        Assert.Equal((Czas.AddMilliseconds(-700), Czas.AddMilliseconds(-700)), (d2.Cykl.KoniecObiekt, d2.Cykl.KoniecWersjaObiekt));
        Assert.Null(sesja.Aktywna(d2.Tozsamosc));
        sesja.Usun(dodany, Czas);
        // An object added in the same session is removed from the document and the graph instead
        // of being closed.
        Assert.Null(dodany.Element.Document);
        Assert.Null(sesja.Graf.Znajdz(dodany.GmlId));

        var stany = KlasyfikacjaZmian.Policz(sesja.Graf.Obiekty);
        // Changes are classified per identity: D1 untouched, P1 changed, D2 deleted.
        Assert.Equal((StanZmiany.Nietkniety, StanZmiany.Zmieniony, StanZmiany.Usuniety),
            (stany[sesja.Graf.Znajdz("D1")!.Tozsamosc], stany[p1.Tozsamosc], stany[d2.Tozsamosc]));
        // A closed version can no longer be modified.
        Assert.Throws<InvalidOperationException>(() => sesja.Modyfikuj(p1, Czas, _ => { }));
    }

    [Fact]
    public void Cofanie_i_ponawianie_kolejnych_zmian_odtwarza_dokument_i_graf()
    {
        var (obszar, sesja) = Egib();
        var wb = sesja.Wczytana;
        sesja.Modyfikuj(sesja.Graf.Znajdz("P1")!, Czas, el => el.Add(new XElement(el.Name.Namespace + "uwagi", "x")));
        sesja.Dodaj(Punkt(5, 5), "PL.PZGiK.1.egb", Czas, wb.Dokument.Root!, null);
        sesja.Usun(sesja.Graf.Znajdz("D2")!, Czas);
        // Three separate edits give three undo steps.
        var poZmianach = wb.Tekst();

        Assert.True(obszar.MoznaCofnac);
        // Undo returns the bases it touched.
        Assert.Equal([Baza.EGiB], obszar.Cofnij());
        Assert.True(sesja.Graf.Znajdz("D2")!.Aktywny);
        obszar.Cofnij();
        // Once the added point is undone, the graph holds D1, D2, P1 and P1's new version.
        Assert.Equal(4, sesja.Graf.Obiekty.Count);
        obszar.Cofnij();
        // After the third undo the text matches the loaded file exactly, and nothing is left to
        // undo.
        Assert.Equal(PlikiGml.Egib, wb.Tekst());
        Assert.Equal(["D1", "D2", "P1"], sesja.Graf.Obiekty.Select(o => o.GmlId));
        Assert.True(sesja.Graf.Znajdz("P1")!.Aktywny);
        Assert.False(obszar.MoznaCofnac);

        while (obszar.MoznaPonowic) obszar.Ponow();
        Assert.Equal(poZmianach, wb.Tekst());
        Assert.Equal(5, sesja.Graf.Obiekty.Count);
        // Five objects, three of them active: D1, P1's new version and the added point. D2 and the
        // old P1 are closed.
        Assert.Equal(3, sesja.Aktywne.Count());
    }

    [Fact]
    public void Grupa_fragmentow_cofa_sie_jednym_krokiem_razem_z_warstwami()
    {
        var (obszar, sesja) = Egib();
        var warstwa = new WarstwaRobocza { Nazwa = "szkic" };
        obszar.Robocza.Warstwy.Add(warstwa);
        // Records the state of the working layers before the group starts.
        obszar.ZapamietajRobocza(false);

        var m = obszar.ZacznijFragmenty(Baza.EGiB, true);
        // A second group cannot open while one is in progress.
        Assert.Null(obszar.ZacznijFragmenty(Baza.EGiB, false));
        sesja.Modyfikuj(sesja.Graf.Znajdz("D1")!, Czas, el => el.Add(new XElement(el.Name.Namespace + "numerKW", "KW1")));
        sesja.Dodaj(Punkt(1, 1), "PL.PZGiK.1.egb", Czas, sesja.Wczytana.Dokument.Root!, null);
        var prezentacja = new XElement(Ns.Gml + "featureMember", new XElement("opis"));
        sesja.Wczytana.Dokument.Root!.Add(prezentacja);
        // An element added to the document by hand joins the group only through ZapamietajDodany.
        m!.ZapamietajDodany(prezentacja);
        warstwa.Featury.Add(WorkFeature.Punkt(new Wspolrzedna(1, 1)));
        // Closing the group turns the GML edits, the hand-added element and the layer change into
        // one step.
        obszar.ZakonczFragmenty(m);
        var poZmianach = sesja.Wczytana.Tekst();

        obszar.Cofnij();
        // One undo restores the original text and the empty layer.
        Assert.Equal(PlikiGml.Egib, sesja.Wczytana.Tekst());
        Assert.Empty(warstwa.Featury);
        Assert.False(obszar.MoznaCofnac);
        obszar.Ponow();
        Assert.Equal(poZmianach, sesja.Wczytana.Tekst());
        Assert.Single(warstwa.Featury);
    }

    [Fact]
    public void Zmiana_warstw_cofa_sie_od_punktu_postawionego_przed_i_po_zmianie()
    {
        var obszar = new ObszarRoboczy();
        var warstwa = new WarstwaRobocza { Nazwa = "pomiar" };
        // The polygon has an outer ring and one hole; both must survive the round trip.
        warstwa.Featury.Add(WorkFeature.Poligon([[new(0, 0), new(0, 10), new(10, 10), new(0, 0)], [new(1, 1), new(1, 2), new(2, 2), new(1, 1)]]));
        obszar.Robocza.Warstwy.Add(warstwa);

        obszar.ZapamietajRobocza(false);          // punkt przed zmianą
        warstwa.Featury[0].Numer = "1";
        warstwa.Featury.Add(WorkFeature.Punkt(new Wspolrzedna(5, 5)));
        warstwa.Featury.RemoveAt(1);
        obszar.ZapamietajRobocza(false);          // punkt po zmianie
        // The rename comes after the second snapshot, so the first undo goes back to that
        // snapshot.
        warstwa.Nazwa = "zmieniona";

        obszar.Cofnij();
        Assert.Equal("pomiar", warstwa.Nazwa);
        // Undoing to the second snapshot restores the name but keeps the number set before that
        // snapshot.
        Assert.Equal("1", warstwa.Featury[0].Numer);
        obszar.Cofnij();
        // Undo restores the same layer object, not a copy.
        Assert.Same(warstwa, Assert.Single(obszar.Robocza.Warstwy));
        Assert.Null(Assert.Single(warstwa.Featury).Numer);
        // The first snapshot's single feature comes back with its hole.
        Assert.Equal(2, warstwa.Featury[0].Pierscienie.Count);
        Assert.False(obszar.MoznaCofnac);
        obszar.Ponow();
        Assert.Equal("1", warstwa.Featury[0].Numer);

        // Zmiana wycofana ręcznie i porzucona nie zostawia kroku; nowa zmiana kasuje ponawianie.
        warstwa.Featury.Add(WorkFeature.Punkt(new Wspolrzedna(7, 7)));
        warstwa.Featury.RemoveAt(warstwa.Featury.Count - 1);
        // Adding and then removing a point leaves the layer as it was. Dropping the latest
        // snapshot then leaves no step, and redo stays available.
        obszar.PorzucOstatniaMigawke();
        Assert.True(obszar.MoznaPonowic);
        warstwa.Featury.Clear();
        // Changing the feature list directly clears redo.
        Assert.False(obszar.MoznaPonowic);
    }

    [Fact]
    public void Obszar_pusty_sesja_obiektu_i_dane_z_baz()
    {
        var obszar = new ObszarRoboczy();
        Assert.True(obszar.Pusty);
        Assert.True(obszar.Robocza.Puste);
        // Without data, the EPSG code is 0, the name is empty and the county code is null.
        Assert.Equal((0, "", (string?)null), (obszar.UkladEPSG, obszar.NumerPracyLubNazwa, obszar.TerytPowiatu));

        var gesut = obszar.Dodaj(CzytnikGml.WczytajZTekstu(PlikiGml.Gesut, null, "gesut.gml", false));
        var egib = obszar.Dodaj(CzytnikGml.WczytajZTekstu(PlikiGml.Egib, null, "egib.gml", false));
        Assert.False(obszar.Pusty);
        // Loaded bases are listed EGiB first, even though GESUT was loaded first.
        Assert.Equal([Baza.EGiB, Baza.GESUT], obszar.WczytaneBazy);
        Assert.Same(gesut, obszar.SesjaObiektu(gesut.Graf.Znajdz("R1")!));
        // An object from a separate load of the same file belongs to no session here.
        Assert.Null(obszar.SesjaObiektu(CzytnikGml.WczytajZTekstu(PlikiGml.Egib, null, "inny", false).Graf.Znajdz("D1")!));
        // Three active objects come from EGiB and two from GESUT.
        Assert.Equal(5, obszar.WszystkieAktywne.Count());
        // The name, county code and EPSG code come from the loaded data.
        Assert.Equal(("gesut", "0216", 2176), (obszar.NumerPracyLubNazwa, obszar.TerytPowiatu, obszar.UkladEPSG));
        Assert.Equal("PL.PZGiK.1.ges", obszar.IdentyfikatorZbioru(Baza.GESUT));
        obszar.UstawIdentyfikatorZbioru(Baza.GESUT, " PL.PZGiK.2.GESUT ");
        // The identifier is stored trimmed.
        Assert.Equal("PL.PZGiK.2.GESUT", obszar.IdentyfikatorZbioru(Baza.GESUT));

        // Ta sama baza wczytana ponownie zastępuje poprzednią razem z jej historią.
        egib.Usun(egib.Graf.Znajdz("D1")!, Czas);
        var nowa = obszar.Dodaj(CzytnikGml.WczytajZTekstu(PlikiGml.Egib, null, "egib2.gml", false));
        Assert.Equal(2, obszar.LiczbaBaz);
        Assert.Same(nowa, obszar.Sesja(Baza.EGiB));
        // The edit made on the old EGiB session does not stay undoable.
        Assert.False(obszar.MoznaCofnac);
    }

    [Fact]
    public void Enklawa_zmienia_obiekt_tylko_gdy_sie_udala()
    {
        var (_, sesja) = Egib();
        var d1 = sesja.Graf.Znajdz("D1")!;
        // Point (10, 10) is rejected, so nothing changes.
        var (zmienione, blad) = sesja.UsunEnklawe(d1, new Wspolrzedna(10, 10), Czas);
        Assert.NotNull(blad);
        Assert.Empty(zmienione);
        // On failure, D1 is still the active version.
        Assert.True(d1.Aktywny);

        (zmienione, blad) = sesja.UsunEnklawe(d1, new Wspolrzedna(40, 40), Czas);
        Assert.Null(blad);
        var nowa = zmienione[d1];
        Assert.Empty(nowa.Element.Descendants(Ns.Gml + "interior"));
        // The old version keeps its interior ring; only the new one loses it.
        Assert.Single(d1.Element.Descendants(Ns.Gml + "interior"));

        var (wstawione, wynik) = sesja.WstawEnklawy(nowa, [new("dziura", [new(20, 20), new(30, 20), new(30, 30), new(20, 30)])],
            new StylGeometrii("urn:ogc:def:crs:EPSG::2176", "EPSG::9651"), Czas);
        Assert.Equal(1, wynik.Wstawione);
        // Inserting into the version made in this work changes that version in place.
        Assert.Same(nowa, wstawione[nowa]);
        Assert.Single(nowa.Element.Descendants(Ns.Gml + "interior"));
    }
}
