using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using DalviBex.Rdzen;
using DalviBex.Ui;

namespace DalviBex.Tests;

/// <summary>Okno główne z projektem zmienia stan wspólny (ustawienia, dziennik) — te testy idą osobno, po pozostałych.</summary>
[CollectionDefinition(nameof(EdycjaGmlOknoTesty), DisableParallelization = true)]
public class KolekcjaEdycjiGml;

/// <summary>Blok i edycja obiektów GML z okna głównego: handlery menu i klawiszy na małej bazie EGiB.</summary>
[Collection(nameof(EdycjaGmlOknoTesty))]
public class EdycjaGmlOknoTesty
{
    [AvaloniaFact]
    public void F1_okno_atrybutow_wstrzymuje_blad_a_zapis_tworzy_nowa_wersje()
    {
        // D2 has no poleEwidencyjne, so the attribute dialog reports that required field.
        var s = Projekt(Egib);
        s.Aktywny("d-2");
        s.Wywolaj("EdytujAtrybutyObiektu", s.Ob("d-2"));
        var w = Assert.IsType<OknoAtrybutow>(s.Okno.OwnedWindows.Last());
        s.Odpowiedz("Odblokuj");
        s.Odpowiedz("OK");
        // OK with an error leaves the dialog open, and the error list names the missing field.
        Assert.True(w.IsVisible);   // brak wymaganego pola ewidencyjnego — okno zostaje z błędem
        Assert.Contains(w.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith("• poleEwidencyjne") == true);
        // Saving directly with the handler bypasses the dialog; a saved change gets a new version,
        // so gml:id stops being "D2".
        s.Wywolaj("ZapiszAtrybuty", s.Ob("d-2"), new Dictionary<string, string> { ["numerKW"] = "KR1P/00012345/6" });
        Assert.Equal("KR1P/00012345/6", s.Ob("d-2").Atrybut("numerKW"));
        Assert.NotEqual("D2", s.Ob("d-2").GmlId);
    }

    [AvaloniaFact]
    public void F4_relacja_budynku_z_dzialka_bloku()
    {
        var s = Projekt(Egib);
        s.Aktywny("d-1");
        s.Wywolaj("PrzelaczBlokZaznaczonej");
        s.Aktywny("b-1");
        s.Wywolaj("UtworzRelacjeZObiektamiBloku");
        Assert.Contains(s.Ob("b-1").Referencje, r => r.CelGmlId == "D1");
    }

    [AvaloniaFact]
    public void F6_usuniecie_punktu_aktywnego()
    {
        var s = Projekt(Egib);
        s.Aktywny("b-1", 1);
        s.Wywolaj("UsunAktywnyPunkt");
        s.Odpowiedz("Zmień");
        // B1's ring has 5 positions, counting the closing repeat; removing vertex 1 leaves 4.
        Assert.Equal(4, s.Punkty("b-1"));
    }

    [AvaloniaFact]
    public void F6_odrzucone_wstawienie_punktu_zostawia_punkt_aktywny()
    {
        var s = Projekt(Gesut);
        s.Aktywny("w-1");
        // W1 is 3D and the inserted point has no height, so the insert is refused and vertex 0
        // stays active.
        typeof(MapView).GetMethod("WstawPunktZaAktywnym", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(s.Mapa, [new Wspolrzedna(10, 30)]);
        s.Odpowiedz("Zmień");
        Assert.Contains("musi mieć wysokość", s.Status);
        Assert.Equal(0, s.Mapa.AktywnyPunktNr);
    }

    [AvaloniaFact]
    public void F6_usuniecie_punktu_linii_dwupunktowej_odrzucone()
    {
        var s = Projekt(Gesut);
        s.Aktywny("w-2");
        s.Wywolaj("UsunAktywnyPunkt");
        s.Odpowiedz("Zmień");
        // W2 has only two points, so deleting one would leave no line; the count stays 2.
        Assert.Equal(2, s.Punkty("w-2"));
        Assert.Contains("Za mało punktów", s.Status);
    }

    [AvaloniaFact]
    public void F9_punkty_przeciecia_z_obiektem_bloku()
    {
        var s = Projekt(Egib);
        s.Mapa.UstawBlokGml(["B2"]);
        s.Aktywny("d-1");
        s.Wywolaj("WstawPunktPrzeciecia");
        s.Odpowiedz("Zmień");
        // B2 spans y 90–110 and crosses D1's edge y = 100 at x = 50 and x = 60, which adds 2
        // points to D1's 5.
        Assert.Equal(7, s.Punkty("d-1"));
    }

    [AvaloniaFact]
    public void F11_obiekt_przesuniety_z_aktywnego()
    {
        var s = Projekt(Egib);
        s.Aktywny("b-1");
        s.Wywolaj("UtworzPrzesuniety");
        s.Odpowiedz("Utwórz");
        // Egib has two buildings; the shifted copy makes three.
        Assert.Equal(3, s.Obszar.WszystkieAktywne.Count(o => o.NazwaKlasy == "EGB_Budynek"));
    }

    [AvaloniaFact]
    public void F12_odwrocenie_kolejnosci_punktow()
    {
        var s = Projekt(Egib);
        s.Aktywny("b-1");
        s.Wywolaj("ZmienKolejnoscPunktow");
        s.Odpowiedz("Zmień");
        // B1 runs (20,20),(20,40),(40,40),(40,20); reversed, its second point is (40,20).
        Assert.Equal(new Wspolrzedna(40, 20), ParserGeometrii.CzesciWspolrzednych(s.Ob("b-1").Element)[0].Punkty[1].W);
    }

    [AvaloniaFact]
    public void F13_enklawa_z_budynku_bloku()
    {
        var s = Projekt(Egib);
        s.Mapa.UstawBlokGml(["B1"]);
        s.Aktywny("d-1");
        s.Wywolaj("WstawEnklawy");
        s.Odpowiedz("Zmień");
        // B1 lies inside D1, so it becomes an interior ring: exterior plus one enclave.
        Assert.Equal(2, ParserGeometrii.CzesciGeometrii(s.Ob("d-1").Element).Count);
    }

    [AvaloniaFact]
    public void F18_usuniety_obiekt_w_koszu_i_przywrocony()
    {
        var s = Projekt(Egib);
        s.Aktywny("b-1");
        s.Wywolaj("PrzelaczBlokZaznaczonej");
        s.Menu("OnBlokUsun");
        s.Odpowiedz("Usuń");
        // Of the four Egib objects, three remain after the delete; the deleted one goes to the
        // single trash layer.
        Assert.Equal(3, s.Obszar.WszystkieAktywne.Count());
        s.Wywolaj("OdswiezKosz");
        var kosz = Assert.Single(s.Obszar.Robocza.Warstwy);
        var f = Assert.Single(kosz.Featury);
        // Restoring takes the trash feature's gml:id and brings the count back to 4 with an empty
        // trash.
        s.Wywolaj("PrzywrocObiektGml", kosz, f, f.Atrybuty!["gml:id"]);
        Assert.Equal(4, s.Obszar.WszystkieAktywne.Count());
        Assert.Empty(kosz.Featury);
    }

    [AvaloniaFact]
    public void F3_dawny_obrys_wersji_z_osrodka_na_mapie()
    {
        var s = Projekt(Egib);
        s.Aktywny("b-1", 1);
        s.Wywolaj("UsunAktywnyPunkt");
        s.Odpowiedz("Zmień");
        s.Wywolaj("EdytujAtrybutyObiektu", s.Ob("b-1"));
        // The button label switching to "Ukryj dawny obrys" shows that the ghost outline is on.
        Assert.True(s.Odpowiedz("Pokaż dawny obrys na mapie").GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Ukryj dawny obrys").IsVisible);
        var duch = (List<List<Wspolrzedna>>?)typeof(MapView).GetField("_dawnyObrys", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(s.Mapa);
        // The ghost is the outline before the vertex was removed: 5 positions, against 4 in the
        // current ring.
        Assert.Equal(5, Assert.Single(duch!).Count);
    }

    [AvaloniaFact]
    public void F5_shift_t_z_budynku_przenosi_rodzaj_wg_kst()
    {
        var s = Projekt(Egib);
        s.Aktywny("b-1");
        s.Wywolaj("PowtorzKodAktywnego");
        // Shift+T starts a new object with the active building's code, carrying rodzajWgKST 110
        // from B1.
        Assert.Equal("110", s.Mapa.SzkicTworzonego()!.Elements().Single(e => e.Name.LocalName == "rodzajWgKST").Value);
    }

    [AvaloniaFact]
    public void F7_wysokosc_wierzcholka_linii_z_jej_gml()
    {
        var s = Projekt(Gesut);
        s.Aktywny("w-1", 2);
        // Vertex 2 of W1 is (30, 50, 100), so its height comes from the third posList value.
        Assert.Equal(100, s.Mapa.AktywnyPunktH);
    }

    [AvaloniaFact]
    public void F7_wysokosc_rzednej_w_pozycji_3d_i_atrybucie()
    {
        var s = Projekt(Gesut);
        s.Aktywny("r-1");
        s.Wywolaj("EdytujWysokoscPunktu");
        s.Okno.OwnedWindows.Last().GetLogicalDescendants().OfType<NumericUpDown>().Single().Value = 102.5m;
        s.Odpowiedz("Zapisz");
        s.Odpowiedz("Zmień");
        // The height is stored with two decimals, and the point is written as 3D in the compound
        // CRS.
        Assert.Equal("102.50", s.Ob("r-1").Atrybut("rzedna"));
        var punkt = s.Ob("r-1").Element.Descendants(Ns.Gml + "Point").Single();
        Assert.Equal(("3", "urn:ogc:def:crs,crs:EPSG::2178,crs:EPSG::9651"), ((string?)punkt.Attribute("srsDimension"), (string?)punkt.Attribute("srsName")));
    }

    [AvaloniaFact]
    public void F9_punkt_przeciecia_w_linii_3d_z_wysokoscia_miedzy_sasiadami()
    {
        var s = Projekt(Gesut);
        s.Mapa.UstawBlokGml(["W2"]);
        s.Aktywny("w-1");
        s.Wywolaj("WstawPunktPrzeciecia");
        s.Odpowiedz("Zmień");
        // (10,20) lies 10/40 = 0.25 along (10,10,101.5)–(10,50,101.25), so Z = 101.5 − 0.25·0.25 =
        // 101.4375, which is 101.44.
        Assert.Equal(101.44, ParserGeometrii.CzesciGeometrii(s.Ob("w-1").Element)[0].Punkty[1].Z);
    }

    [AvaloniaFact]
    public void F14_rzedna_w_punkcie_linii_3d_z_etykieta_w_ukladzie_plaskim()
    {
        var s = Projekt(Gesut);
        s.Aktywny("w-1", 2);
        s.Wywolaj("DodajRzedna");
        s.Odpowiedz("Zmień");
        var etykieta = s.Obszar.Wczytana(Baza.GESUT)!.Dokument.Descendants().Single(e => e.Name.LocalName == "Etykieta");
        // The label's point stays in the flat 2178 CRS even though the line it annotates is 3D.
        Assert.Equal("urn:ogc:def:crs:EPSG::2178", (string?)etykieta.Descendants(Ns.Gml + "Point").Single().Attribute("srsName"));
    }

    [AvaloniaFact]
    public void F6_przesuniecie_punktu_linii_3d_zachowuje_jego_wysokosc()
    {
        var s = Projekt(Gesut);
        s.Aktywny("w-1", 2);
        s.Wywolaj("RozpocznijPrzesuwaniePunktu");
        typeof(MapView).GetMethod("PrzesunAktywnyPunktDo", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(s.Mapa, [new Wspolrzedna(35, 55)]);
        s.Odpowiedz("Zmień");
        // Only X and Y move; the vertex keeps its height of 100.
        Assert.Equal((new Wspolrzedna(35, 55), 100.0), ParserGeometrii.CzesciWspolrzednych(s.Ob("w-1").Element)[0].Punkty[2]);
    }

    [AvaloniaFact]
    public void F10_kontynuacja_linii_3d_bez_wysokosci_nie_wpisuje_zera()
    {
        var s = Projekt(Gesut);
        s.Aktywny("w-1");
        s.Wywolaj("KontynuujGml");
        ((List<Wspolrzedna>)typeof(MapView).GetField("_kontNowe", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(s.Mapa)!).Add(new(60, 50));
        s.Mapa.ZakonczKontynuacje(true);
        s.Odpowiedz("Zmień");
        // The 2D point is refused on a 3D line, so W1 keeps its 3 points and no 0 height is
        // written.
        Assert.Equal(3, s.Punkty("w-1"));
        Assert.Contains("musi mieć wysokość", s.Status);
    }

    [AvaloniaFact]
    public void F16_etykieta_obiektu_bez_prezentacji_zapisana_w_gml()
    {
        var s = Projekt(Gesut);
        s.Aktywny("r-1");
        s.Wywolaj("PrzesunEtykiete");
        // Sets the label position privately, then saves, without any mouse dragging.
        typeof(MapView).GetField("_etykPunkt", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(s.Mapa, new Wspolrzedna(12, 52));
        typeof(MapView).GetMethod("ZapiszEtykiete", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(s.Mapa, null);
        var pg = s.Obszar.Wczytana(Baza.GESUT)!.Dokument.Descendants().Single(e => e.Name.LocalName == "PrezentacjaGraficzna");
        // The label position is written with three decimals.
        Assert.Equal("12.000 52.000", pg.Descendants(Ns.Gml + "pos").Single().Value);
        s.Mapa.ZakonczPrzesuwanieEtykiety(true);
        Assert.Equal(new Wspolrzedna(12, 52), s.Obszar.Wczytana(Baza.GESUT)!.Kartografia!.Etykiety("R1").Single().Punkt);
    }

    [AvaloniaFact]
    public void F16_kopie_etykiety_po_powrocie_do_oryginalu_w_jednej_prezentacji()
    {
        var s = Projekt(Gesut);
        s.Aktywny("r-1");
        s.Wywolaj("PrzesunEtykiete");
        s.Mapa.KlonujBiezacaEtykiete(new Wspolrzedna(12, 52));
        s.Mapa.NastepnaEtykieta(-1);                     // Tab wstecz — oryginał
        s.Mapa.KlonujBiezacaEtykiete(new Wspolrzedna(14, 54));
        s.Mapa.ZakonczPrzesuwanieEtykiety(true);
        // Both copies share the single PrezentacjaGraficzna created for R1.
        Assert.Single(s.Obszar.Wczytana(Baza.GESUT)!.Dokument.Descendants(), e => e.Name.LocalName == "PrezentacjaGraficzna");
        // The original label plus two copies make 3 labels.
        Assert.Equal(3, s.Obszar.Wczytana(Baza.GESUT)!.Kartografia!.Etykiety("R1").Count());
    }

    [AvaloniaFact]
    public void F16_tab_w_trybie_etykiet_przechodzi_do_nastepnej()
    {
        var s = Projekt(Gesut);
        s.Aktywny("r-1");
        s.Wywolaj("PrzesunEtykiete");
        s.Okno.KeyPress(Avalonia.Input.Key.Tab, Avalonia.Input.RawInputModifiers.None, Avalonia.Input.PhysicalKey.Tab, "\t");
        Assert.StartsWith("Etykieta:", s.Status);
    }

    [AvaloniaFact]
    public void F16_obrot_znaku_bez_prezentacji_zapisany_w_gml()
    {
        // Uses PlikiGml.Egib because p-1 is not in this class's Egib.
        var s = Projekt(PlikiGml.Egib);
        s.Aktywny("p-1");
        s.Wywolaj("ObrocZnak");
        typeof(MapView).GetField("_obrKat", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(s.Mapa, 0.5);
        s.Mapa.ZakonczObrotZnaku(true);
        var pg = s.Obszar.Wczytana(Baza.EGiB)!.Dokument.Descendants().Single(e => e.Name.LocalName == "PrezentacjaGraficzna");
        // The rotation angle is written in the same units it was set in: 0.5 in gives "0.5".
        Assert.Equal("0.5", pg.Elements().Single(e => e.Name.LocalName == "katObrotu").Value);
    }

    /// <summary>
    /// Closed 5-position rectangle starting up the second axis; the corner goes into gml:id so each
    /// rectangle's id is distinct.
    /// </summary>
    internal static string Obrys(double x0, double y0, double dx, double dy) =>
        $"<egb:geometria><gml:Polygon gml:id=\"g{x0}_{y0}\"><gml:exterior><gml:LinearRing><gml:posList>{x0} {y0} {x0} {y0 + dy} {x0 + dx} {y0 + dy} {x0 + dx} {y0} {x0} {y0}</gml:posList></gml:LinearRing></gml:exterior></gml:Polygon></egb:geometria>";

    /// <summary>Działki D1, D2 (wspólny bok), budynek B1 w D1, budynek B2 na granicy D1/D2.</summary>
    internal static readonly string Egib = PlikiGml.Plik(
        PlikiGml.Obiekt("EGB_DzialkaEwidencyjna", "D1", "d-1", "<egb:idDzialki>021601_1.0001.1</egb:idDzialki><egb:poleEwidencyjne>1.0000</egb:poleEwidencyjne>" + Obrys(0, 0, 100, 100)),
        PlikiGml.Obiekt("EGB_DzialkaEwidencyjna", "D2", "d-2", "<egb:idDzialki>021601_1.0001.2</egb:idDzialki>" + Obrys(0, 100, 100, 100)),
        PlikiGml.Obiekt("EGB_Budynek", "B1", "b-1", "<egb:rodzajWgKST>110</egb:rodzajWgKST>" + Obrys(20, 20, 20, 20)),
        PlikiGml.Obiekt("EGB_Budynek", "B2", "b-2", "<egb:rodzajWgKST>110</egb:rodzajWgKST>" + Obrys(50, 90, 10, 20)));

    /// <summary>Przewód 3D W1 (101.50, 101.25, 100.00) z rzędną R1 w drugim punkcie, płaski W2 przecinający jego pierwszy odcinek, 3D W3 (98.00) obok.</summary>
    internal static readonly string Gesut = PlikiGml.Plik(
        PlikiGml.Obiekt("GES_PrzewodWodociagowy", "W1", "w-1", "<ges:geometria><gml:LineString gml:id=\"g1\" srsName=\"urn:ogc:def:crs,crs:EPSG::2178,crs:EPSG::9651\" srsDimension=\"3\"><gml:posList>10 10 101.5 10 50 101.25 30 50 100</gml:posList></gml:LineString></ges:geometria><ges:przebieg>p</ges:przebieg><ges:rzednaObiektu xlink:href=\"#R1\" />"),
        PlikiGml.Obiekt("GES_PrzewodWodociagowy", "W2", "w-2", "<ges:geometria><gml:LineString gml:id=\"g2\"><gml:posList>0 20 20 20</gml:posList></gml:LineString></ges:geometria><ges:przebieg>p</ges:przebieg>"),
        PlikiGml.Obiekt("GES_PrzewodWodociagowy", "W3", "w-3", "<ges:geometria><gml:LineString gml:id=\"g4\" srsName=\"urn:ogc:def:crs,crs:EPSG::2178,crs:EPSG::9651\" srsDimension=\"3\"><gml:posList>70 50 98 70 80 98</gml:posList></gml:LineString></ges:geometria><ges:przebieg>p</ges:przebieg>"),
        PlikiGml.Obiekt("GES_Rzedna", "R1", "r-1", "<ges:geometria><gml:Point gml:id=\"g3\"><gml:pos>10 50</gml:pos></gml:Point></ges:geometria><ges:rzedna>101.25</ges:rzedna>"));

    /// <summary>
    /// Handle to the headless main window, its workspace and the private map view, all reached by
    /// reflection.
    /// </summary>
    internal sealed record Stan(MainWindow Okno, ObszarRoboczy Obszar, MapView Mapa)
    {
        public string Status => ((TextBlock)Pole("_status")!).Text ?? "";
        public object? Pole(string n) => typeof(MainWindow).GetField(n, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Okno);

        /// <summary>Wywołuje metodę okna (handler menu/klawisza) i oddaje kolejce UI czas na dokończenie.</summary>
        public object? Wywolaj(string metoda, params object?[] a)
        {
            // Picks the first private method with this name and argument count, so overloads are
            // told apart only by arity.
            var r = typeof(MainWindow).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                .First(m => m.Name == metoda && m.GetParameters().Length == a.Length).Invoke(Okno, a);
            // Runs queued UI jobs so dialogs and status updates exist before the test reads them.
            Dispatcher.UIThread.RunJobs();
            return r;
        }

        /// <summary>
        /// Menu handlers take (sender, RoutedEventArgs); the sender is passed as null.
        /// </summary>
        public void Menu(string metoda) => Wywolaj(metoda, null, new RoutedEventArgs());

        /// <summary>Obiekt bieżący o lokalnym id (wersje zmieniają gml:id).</summary>
        public ObiektGml Ob(string lokalnyId) => Obszar.WszystkieAktywne.Single(o => o.Tozsamosc.LokalnyId == lokalnyId);

        /// <summary>Obiekt staje się aktywny, a jego wierzchołek <paramref name="punkt"/> — punktem aktywnym (Tab).</summary>
        public void Aktywny(string lokalnyId, int punkt = 0)
        {
            Wywolaj("ZaznaczIAktywnyTenObiekt", Ob(lokalnyId));
            // The loop runs punkt + 1 times, because the first call selects vertex 0.
            for (int i = 0; i <= punkt; i++) Mapa.WybierzNastepny();
        }

        /// <summary>Najnowsze okno dialogowe: klik w przycisk o tym napisie.</summary>
        public Window Odpowiedz(string przycisk)
        {
            // The last owned window is the one opened most recently.
            var w = Okno.OwnedWindows.Last();
            w.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == przycisk)
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();
            return w;
        }

        /// <summary>
        /// The count covers every part and includes a ring's closing repeat.
        /// </summary>
        public int Punkty(string lokalnyId) => ParserGeometrii.CzesciWspolrzednych(Ob(lokalnyId).Element).Sum(c => c.Punkty.Count);
    }

    /// <summary>
    /// Opens the main window on a workspace loaded from GML text, skipping any file dialog.
    /// </summary>
    internal static Stan Projekt(string gml)
    {
        var okno = new MainWindow();
        okno.Show();
        var obszar = new ObszarRoboczy();
        // The file name is "egib.gml" even for the GESUT data.
        obszar.Dodaj(CzytnikGml.WczytajZTekstu(gml, SchematAtrybutow.Wbudowany, "egib.gml", false));
        var s = new Stan(okno, obszar, (MapView)typeof(MainWindow).GetField("_mapa", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(okno)!);
        s.Wywolaj("UstawObszar", obszar);
        // The flag is set by reflection, so PoZmianieProjektu runs with the project marked active.
        typeof(MainWindow).GetField("_projektAktywny", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(okno, true);
        s.Wywolaj("PoZmianieProjektu");
        return s;
    }
}
