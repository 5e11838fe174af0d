/*
 * Headless tests of parcel division, acceptance of designed parcels, merging, inserting results
 * into the GML base and setting the work extent, all driven through private MainWindow methods and
 * dialog buttons. Projekt builds a working area from a two-parcel GML text, adds a working layer,
 * attaches both to a shown window and marks the project active. Each test calls a private method,
 * finds the dialog it opened with Okno and presses buttons by caption with Klik. Results are read
 * back as designed parcels on the layer, as objects in the EGiB session and as status text.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using DalviBex.Rdzen;
using DalviBex.Ui;


namespace DalviBex.Tests;

/// <summary>Podział, przyjęcie i łączenie działek, wstawienie wyników do GML i zakres pracy — w oknie głównym programu.</summary>
public class PodzialDzialekTesty
{
    /// <summary>
    /// Two adjacent 30 by 40 parcels: 12 spans x 0 to 30 and 13 spans x 30 to 60. Each has a
    /// geometric area of 1200, a recorded area of 0.1200 and the same JRG2 link.
    /// </summary>
    private const string Gml = """
        <gml:FeatureCollection xmlns:gml="http://www.opengis.net/gml/3.2" xmlns:xlink="http://www.w3.org/1999/xlink" xmlns:egb="urn:gugik:specyfikacje:gmlas:ewidencjaGruntowBudynkow:1.0" gml:id="fc">
        <gml:featureMember><egb:EGB_DzialkaEwidencyjna gml:id="D1"><egb:idDzialki>221208_2.0026.12</egb:idDzialki>
         <egb:geometria><gml:Polygon gml:id="D1g"><gml:exterior><gml:LinearRing><gml:posList>0 0 0 40 30 40 30 0 0 0</gml:posList></gml:LinearRing></gml:exterior></gml:Polygon></egb:geometria>
         <egb:poleEwidencyjne>0.1200</egb:poleEwidencyjne><egb:JRG2 xlink:href="#JRG1"/></egb:EGB_DzialkaEwidencyjna></gml:featureMember>
        <gml:featureMember><egb:EGB_DzialkaEwidencyjna gml:id="D2"><egb:idDzialki>221208_2.0026.13</egb:idDzialki>
         <egb:geometria><gml:Polygon gml:id="D2g"><gml:exterior><gml:LinearRing><gml:posList>30 0 30 40 60 40 60 0 30 0</gml:posList></gml:LinearRing></gml:exterior></gml:Polygon></egb:geometria>
         <egb:poleEwidencyjne>0.1200</egb:poleEwidencyjne><egb:JRG2 xlink:href="#JRG1"/></egb:EGB_DzialkaEwidencyjna></gml:featureMember>
        </gml:FeatureCollection>
        """;

    private static (MainWindow Okno, ObszarRoboczy Obszar, WarstwaRobocza Warstwa) Projekt()
    {
        var obszar = new ObszarRoboczy();
        obszar.Dodaj(CzytnikGml.WczytajZTekstu(Gml, null, "t.gml", true));
        obszar.UstawIdentyfikatorZbioru(Baza.EGiB, "PL.PZGiK.1.EGIB");
        var w = new WarstwaRobocza { Nazwa = "Podział", Grupa = GrupaWarstwy.Projekty };
        obszar.Robocza.Warstwy.Add(w);
        var okno = new MainWindow();
        okno.Show();
        // Hands the prepared area to the window; the project-active flag is then set directly
        // because no project is created through the menu.
        Wywolaj(okno, "UstawObszar", obszar);
        typeof(MainWindow).GetField("_projektAktywny", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(okno, true);
        return (okno, obszar, w);
    }

    /// <summary>
    /// Unlike Okna.Wywolaj, this looks only at non-public instance methods and matches by name and
    /// parameter count; Single throws if two overloads share both.
    /// </summary>
    private static object? Wywolaj(MainWindow o, string nazwa, params object?[] a) =>
        typeof(MainWindow).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance)
            .Single(m => m.Name == nazwa && m.GetParameters().Length == a.Length).Invoke(o, a);

    private static string Status(MainWindow o) =>
        ((TextBlock)typeof(MainWindow).GetField("_status", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!).Text ?? "";

    /// <summary>Otwarte okno dialogowe danego typu (po przebiegu kolejki UI).</summary>
    private static T Okno<T>(MainWindow o) where T : Window
    {
        // Running queued UI jobs first lets a dialog whose opening was posted to the queue show up
        // among the owned windows; Last takes the most recent dialog of that type.
        Dispatcher.UIThread.RunJobs();
        return o.OwnedWindows.OfType<T>().Last();
    }

    private static void Klik(Window w, string tekst)
    {
        // Raises a click on the first button with that caption, then runs jobs so the windows the
        // handler opens become visible to the next lookup.
        w.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == tekst).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    private static WorkFeature Kopia(WarstwaRobocza w, string gmlId, string nr, double x0, double x1)
    {
        // A working copy of a GML parcel: a rectangle 40 high from x0 to x1, with gmlId, class,
        // number and recorded area 0.1200 in its attributes.
        var f = WorkFeature.Poligon([[new(x0, 0), new(x0, 40), new(x1, 40), new(x1, 0), new(x0, 0)]]);
        f.Atrybuty = new() { ["gmlId"] = gmlId, ["klasa"] = "EGB_DzialkaEwidencyjna", ["etykieta"] = nr, ["poleEwidencyjne"] = "0.1200" };
        w.Featury.Add(f);
        return f;
    }

    /// <summary>
    /// Designed parcels are recognised only by this code string.
    /// </summary>
    private static List<WorkFeature> Projektowane(WarstwaRobocza w) => w.Featury.Where(x => x.Kod == "działka projektowana").ToList();

    [AvaloniaFact]
    public void PodzialNaPoleDajeDzialkiProjektowaneZPolamiEwidencyjnymi()
    {
        var (okno, _, w) = Projekt();
        var f = Kopia(w, "D1", "12", 0, 30);
        var obrys = f.Pierscienie[0].Take(4).ToList();
        // Parcel 12 with a recorded area of 0.1200 and a geometric area of 1200.
        var dane = new DaneDzialkiDzielonej("12", "0.1200", 1200, 1);
        Wywolaj(okno, "PetlaPodzialu", w, f, obrys, new Wspolrzedna(0, 0), new Wspolrzedna(30, 0), new ParametryPodzialu { Redukcja = false }, dane);

        var krok = Okno<OknoPodzialu>(okno);
        // The last text box takes the area of the first new parcel. 400 of the 1200 becomes 12/1
        // with 0.0400, and the 800 left over becomes 12/2 with 0.0800.
        krok.GetLogicalDescendants().OfType<TextBox>().Last().Text = "400";
        Klik(krok, "Wyznacz granicę");
        // The step dialog is looked up again, taking the newest one, before the remainder is
        // chosen as the last parcel.
        Klik(Okno<OknoPodzialu>(okno), "Reszta jako ostatnia działka");
        Klik(Okno<OknoPodsumowaniaPodzialu>(okno), "Zatwierdź podział");

        var dzialki = Projektowane(w);
        Assert.Equal(["12/1", "12/2"], dzialki.Select(d => d.Numer));
        Assert.Equal(["0.0400", "0.0800"], dzialki.Select(d => d.Atrybuty!["poleEwidencyjne"]));
        Assert.All(dzialki, d => Assert.Equal("D1", d.Atrybuty!["zDzialki"]));
        // A single new boundary across the rectangle is expected to give two designed boundary
        // markers.
        Assert.Equal(2, w.Featury.Count(x => x.Kod == "granicznik projektowany"));
    }

    [AvaloniaFact]
    public void PrzyjecieDzialekProjektowanychWewnatrzDzielonej()
    {
        var (okno, _, w) = Projekt();
        var mac = Kopia(w, "D1", "12", 0, 30);
        // Two designed parcels split the 30-wide parent at x 10. Widths 10 and 20 times height 40
        // give 400 and 800, hence 0.0400 and 0.0800.
        foreach (var (x0, x1) in new[] { (0.0, 10.0), (10.0, 30.0) })
        {
            var d = WorkFeature.Poligon([[new(x0, 0), new(x0, 40), new(x1, 40), new(x1, 0), new(x0, 0)]]);
            d.Kod = "działka projektowana";
            w.Featury.Add(d);
        }
        var obrys = mac.Pierscienie[0].Take(4).ToList();
        var par = new ParametryPodzialu { Redukcja = false, Sposob = SposobPodzialu.PrzyjecieDzialekProjektowanych };
        Wywolaj(okno, "PrzyjmijDzialkiProjektowane", mac, w, obrys, new DaneDzialkiDzielonej("12", "0.1200", 1200, 1), par);

        Klik(Okno<OknoPrzyjeciaDzialek>(okno), "Przyjmij działki");

        var dzialki = Projektowane(w);
        Assert.Equal(["12/1", "12/2"], dzialki.Select(d => d.Numer));
        Assert.Equal(["0.0400", "0.0800"], dzialki.Select(d => d.Atrybuty!["poleEwidencyjne"]));
        Assert.StartsWith("Przyjęto 2 działek", Status(okno));
    }

    [AvaloniaFact]
    public void WstawieniePodzialuDoGmlWykreslaMacierzysta()
    {
        var (okno, obszar, w) = Projekt();
        var mac = Kopia(w, "D1", "12", 0, 30);
        // The designed parcels already carry numbers, recorded areas and zDzialki pointing at D1,
        // as a division leaves them.
        foreach (var (nr, x0, x1, ha) in new[] { ("12/1", 0.0, 10.0, "0.0400"), ("12/2", 10.0, 30.0, "0.0800") })
        {
            var d = WorkFeature.Poligon([[new(x0, 0), new(x0, 40), new(x1, 40), new(x1, 0), new(x0, 0)]]);
            d.Kod = "działka projektowana";
            d.Numer = nr;
            d.Atrybuty = new() { ["etykieta"] = nr, ["poleEwidencyjne"] = ha, ["zDzialki"] = "D1" };
            w.Featury.Add(d);
        }

        Wywolaj(okno, "PokazWstawPodzialu", w, mac);
        Klik(Okno<OknoPotwierdzenie>(okno), "Wstaw");

        var sesja = obszar.Sesja(Baza.EGiB)!;
        // Inserting deactivates the parent D1 and adds new parcels whose idDzialki extend the
        // parent's id with 12/1 and 12/2; D2 is left out of the comparison because it is
        // untouched.
        Assert.False(sesja.Graf.Znajdz("D1")!.Aktywny);
        Assert.Equal(["221208_2.0026.12/1", "221208_2.0026.12/2"], sesja.Aktywne
            .Where(o => o.NazwaKlasy == "EGB_DzialkaEwidencyjna" && o.GmlId != "D2").Select(o => o.Atrybut("idDzialki")).Order());
        Assert.StartsWith("Wstawiono do GML działki 12/1, 12/2", Status(okno));
    }

    [AvaloniaFact]
    public void PolaczenieDzialekBlokuIWstawienieDoGml()
    {
        var (okno, obszar, w) = Projekt();
        // Marks D1 and D2 as the block, then merges them through the block menu handler with a
        // null sender.
        Wywolaj(okno, "ZmienBlok", new[] { "D1", "D2" }, true);
        Wywolaj(okno, "OnBlokPolaczDzialki", null, new RoutedEventArgs());
        Klik(Okno<OknoLaczeniaDzialek>(okno), "Połącz");

        var laczna = Assert.Single(Projektowane(w));
        // The merged parcel lists both sources and sums their recorded areas: 0.1200 + 0.1200 =
        // 0.2400.
        Assert.Equal("D1,D2", laczna.Atrybuty!["zDzialek"]);
        Assert.Equal("0.2400", laczna.Atrybuty["poleEwidencyjne"]);

        Wywolaj(okno, "PokazWstawPolaczenia", w, laczna);
        Klik(Okno<OknoPotwierdzenie>(okno), "Wstaw");
        var sesja = obszar.Sesja(Baza.EGiB)!;
        // After insertion both sources are inactive, and only the merged parcel remains active.
        Assert.All(new[] { "D1", "D2" }, id => Assert.False(sesja.Graf.Znajdz(id)!.Aktywny));
        Assert.Single(sesja.Aktywne, o => o.NazwaKlasy == "EGB_DzialkaEwidencyjna");
    }

    [AvaloniaFact]
    public void FiguraUstawionaJakoZakresPracy()
    {
        var (okno, obszar, w) = Projekt();
        var f = Kopia(w, "D1", "12", 0, 30);
        // The parcel becomes the single feature of a work-extent layer and keeps its 30 by 40
        // ring, so the area is 1200 to six decimals.
        Wywolaj(okno, "UstawZakresPracy", f);
        var zakres = Assert.Single(obszar.Robocza.Warstwy, ZakresPracy.JestZakresem);
        Assert.Equal(1200, MiaryGeometrii.Powierzchnia(Assert.Single(zakres.Featury).Pierscienie[0]), 6);
    }
}
