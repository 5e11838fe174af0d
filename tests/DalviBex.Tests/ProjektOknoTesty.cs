/*
 * Headless tests of project handling in the main window. They cover the read-only preview, undo
 * after deletions and layer removal, the unsaved-changes star in the title, the work extent
 * entered in the properties dialog, saving and reopening .sgp files, Ctrl+S without a project, DXF
 * labels and persisted options. Projekt, Egib, Gesut and Stan come from EdycjaGmlOknoTesty, and
 * sharing its xUnit collection keeps these tests from running in parallel with those. Czekaj runs
 * the UI queue while a background task finishes, and Plik gives each test its own file path.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using DalviBex.Rdzen;
using DalviBex.Ui;
using static DalviBex.Tests.EdycjaGmlOknoTesty;

namespace DalviBex.Tests;

/// <summary>Projekt i pliki z okna głównego (B1–B13, G2): podgląd, cofanie usunięć, zakres, zapis, DXF, opcje.</summary>
[Collection(nameof(EdycjaGmlOknoTesty))]
public class ProjektOknoTesty
{
    /// <summary>Czeka na zadanie okna (odczyt w tle), oddając kolejce UI czas; pytanie bez odpowiedzi — błąd, nie zawieszenie.</summary>
    private static void Czekaj(Stan s, object? zadanie)
    {
        // Polls every 5 ms while running UI jobs so continuations and dialogs can proceed. After
        // 10 s it throws with the titles of the owned windows, which point to a dialog still
        // awaiting an answer; one more pass after completion runs work queued at the end.
        var t = (Task)zadanie!;
        for (var sw = System.Diagnostics.Stopwatch.StartNew(); !t.IsCompleted; Thread.Sleep(5))
        {
            Dispatcher.UIThread.RunJobs();
            if (sw.Elapsed.TotalSeconds > 10) throw new TimeoutException(string.Join(", ", s.Okno.OwnedWindows.Select(o => o.Title)));
        }
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Ścieżka w nowym katalogu tymczasowym; z treścią — plik zapisany.</summary>
    private static string Plik(string nazwa, string? tresc = null)
    {
        // Each call creates a new temporary directory, so paths never clash between tests; without
        // content, no file is written.
        var p = Path.Combine(Directory.CreateTempSubdirectory("dalvibex-projekt").FullName, nazwa);
        if (tresc is not null) File.WriteAllText(p, tresc);
        return p;
    }

    [AvaloniaFact]
    public void B4_przycisk_zrob_z_tego_projekt()
    {
        var s = Projekt(Egib);
        // Opening as a preview shows the make-project button; clicking it must clear _tylkoPodglad
        // and hide the button.
        Czekaj(s, s.Wywolaj("OtworzPodglad", Plik("egib.gml", Egib)));
        var przycisk = s.Okno.FindControl<Button>("BtnZrobProjekt")!;
        Assert.True(przycisk.IsVisible);
        przycisk.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.False((bool)s.Pole("_tylkoPodglad")!);
        Assert.False(przycisk.IsVisible);
    }

    [AvaloniaFact]
    public void B7_usuniecie_cofa_jedno_Ctrl_Z()
    {
        var s = Projekt(Egib);
        s.Aktywny("b-1");
        s.Wywolaj("UsunWybrane");
        // The deletion asks two questions; answering Usuń and then Zmień removes one of the four
        // objects, and a single undo brings all four back.
        s.Odpowiedz("Usuń");
        s.Odpowiedz("Zmień");
        Assert.Equal(3, s.Obszar.WszystkieAktywne.Count());
        s.Wywolaj("Cofnij");
        Assert.Equal(4, s.Obszar.WszystkieAktywne.Count());
    }

    [AvaloniaFact]
    public void G2_usuniecie_warstwy_jest_osobnym_krokiem_cofania_i_gwiazdka_w_tytule()
    {
        var s = Projekt(Egib);
        var w = new WarstwaRobocza { Nazwa = "XYH" };
        s.Obszar.ZapamietajRobocza(false);
        s.Obszar.Robocza.Warstwy.Add(w);              // jak import: punkt cofania przed zmianą
        // A project path set through reflection gives ZapiszProjekt its target; after this save
        // the title has no star, so the star checked later comes from removing the layer.
        typeof(MainWindow).GetField("_sciezkaProjektu", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(s.Okno, Plik("warstwa.sgp"));
        Czekaj(s, s.Wywolaj("ZapiszProjekt", false));
        s.Wywolaj("UsunWarstwe", w);
        Assert.EndsWith(" *", s.Okno.Title);            // tytuł znaczy zmianę
        s.Wywolaj("Cofnij");
        Assert.Contains(s.Obszar.Robocza.Warstwy, x => x.Nazwa == "XYH");
    }

    [AvaloniaFact]
    public void G11_przesuniecie_opisu_figury_i_jego_cofniecie_po_zapisie_daja_gwiazdke_w_tytule()
    {
        var s = Projekt(Egib);
        var f = new WorkFeature { Rodzaj = RodzajFeatury.Linia, Punkty = [new(0, 0), new(10, 0)], Atrybuty = new() { ["etykieta"] = "ogrodzenie" } };
        var w = new WarstwaRobocza { Nazwa = "Szkic", Featury = { f } };
        s.Obszar.Robocza.Warstwy.Add(w);
        typeof(MainWindow).GetField("_sciezkaProjektu", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(s.Okno, Plik("opis.sgp"));
        Czekaj(s, s.Wywolaj("ZapiszProjekt", false));
        // Starts moving the figure label and drops it at 20,20 through the private map method,
        // ending the move.
        s.Mapa.PrzesunOpisFiguryStart(f, w);
        typeof(MapView).GetMethod("UstawOpisFiguryW", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(s.Mapa, [new Wspolrzedna(20, 20)]);
        Assert.EndsWith(" *", s.Okno.Title);            // zaraz po przesunięciu
        Czekaj(s, s.Wywolaj("ZapiszProjekt", false));
        Assert.DoesNotContain("*", s.Okno.Title);
        s.Wywolaj("Cofnij");
        Assert.EndsWith(" *", s.Okno.Title);            // cofnięcie po zapisie — znów do zapisania
    }

    [AvaloniaFact]
    public void G11_tryb_etykiet_zakonczony_bez_zmiany_nie_daje_niczego_do_zapisania()
    {
        var s = Projekt(Gesut);
        typeof(MainWindow).GetField("_sciezkaProjektu", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(s.Okno, Plik("etykiety.sgp"));
        Czekaj(s, s.Wywolaj("ZapiszProjekt", false));
        s.Aktywny("r-1");
        // Enters label-move mode and leaves it with Escape without moving anything, so no label
        // object may remain held and nothing may be left to save.
        s.Wywolaj("PrzesunEtykiete");
        s.Okno.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.Null(s.Mapa.EtykietaObiekt);
        Assert.False((bool)s.Wywolaj("JestCoZapisac")!);   // Zakończ nie pyta o zapis
    }

    [AvaloniaFact]
    public void B10_zakres_wpisany_w_oknie_E_wschodnia_N_polnocna_w_mapie_i_w_sgp()
    {
        var s = Projekt(Egib);
        var epsg = Ustawienia.UkladEPSG;
        s.Okno.OnWlasciwosci(null, new RoutedEventArgs());
        var okno = s.Okno.OwnedWindows.Last();
        var pola = okno.GetLogicalDescendants().OfType<TextBox>().ToList();
        (pola[0].Text, pola[1].Text, pola[2].Text, pola[3].Text) = ("5500100", "5500200", "5789900", "5790000");
        s.Odpowiedz("Ustaw zakres");
        Assert.Equal((5789900, 5790000, 5500100, 5500200), s.Mapa.ZakresOpracowania);
        Assert.Equal(2176, Ustawienia.UkladEPSG);     // strefa 5 ze wschodniej
        // The EPSG setting is global, so it is restored right after the check, before the project
        // is saved.
        Ustawienia.UstawUkladEPSG(epsg);
        var sgp = Plik("zakres.sgp");
        typeof(MainWindow).GetField("_sciezkaProjektu", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(s.Okno, sgp);
        Czekaj(s, s.Wywolaj("ZapiszProjekt", false));
        // The saved JSON keeps the E minimum under minE, and reopening the file must restore the
        // same extent.
        Assert.Contains("\"minE\":5500100", DalviBex.Rdzen.Projekt.Odczytaj(sgp).Item1);
        okno.Close();
        Czekaj(s, s.Wywolaj("WczytajProjekt", sgp));
        Assert.Equal((5789900, 5790000, 5500100, 5500200), s.Mapa.ZakresOpracowania);
    }

    [AvaloniaFact]
    public void B2_po_otwarciu_projektu_nie_ma_czego_zapisac()
    {
        var s = Projekt(Egib);
        var sgp = Plik("otwarty.sgp");
        typeof(MainWindow).GetField("_sciezkaProjektu", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(s.Okno, sgp);
        Czekaj(s, s.Wywolaj("ZapiszProjekt", false));
        
        // Reopening the file just saved must leave nothing to save.
        Czekaj(s, s.Wywolaj("WczytajProjekt", sgp));
        Assert.False((bool)s.Wywolaj("JestCoZapisac")!);
    }

    [AvaloniaFact]
    public void B3_Ctrl_S_zapisuje_jako()
    {
        var okno = new MainWindow();
        okno.Show();
        // With no project open, Ctrl+S ends with this status message.
        okno.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.S, KeyModifiers = KeyModifiers.Control });
        Assert.Equal("Nie ma otwartego projektu.", ((TextBlock)typeof(MainWindow).GetField("_status", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(okno)!).Text);
    }

    [AvaloniaFact]
    public void B12_DXF_wierny_z_opisami_mapy()
    {
        var s = Projekt(Egib);
        // Only the element list is checked; the dictionary returned with it is ignored.
        var (elementy, _) = ((List<ZapisDxf.Element>, Dictionary<string, int>))s.Wywolaj("RysunekDxf", WariantDxf.Wierny, null, false)!;
        Assert.Contains(elementy, e => e.Tekst == "1" && e.Wysrodkowany);   // środkiem w punkcie, jak na mapie
    }

    [AvaloniaFact]
    public void B13_jednostka_kata_i_skala_redakcyjna_zostaja_po_ponownym_uruchomieniu()
    {
        var s = Projekt(Egib);
        s.Wywolaj("PokazUstawienia", null, false);
        var opcje = (OknoOpcje)s.Okno.OwnedWindows.Last();
        ((ComboBox)typeof(OknoOpcje).GetField("_jednostka", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(opcje)!).SelectedIndex = 1;
        ((NumericUpDown)typeof(OknoOpcje).GetField("_skala", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(opcje)!).Value = 1000;
        s.Odpowiedz("OK");
        try
        {
            // A new window must read the persisted settings; finally restores degrees and scale
            // 500 so that other tests start from those values.
            var nowe = Projekt(Egib).Mapa;
            Assert.Equal((JednostkaKata.Grady, 1000), (nowe.JednostkaKata, nowe.SkalaRedakcyjna));
        }
        finally { Ustawienia.UstawJednostkeKata(JednostkaKata.Stopnie); Ustawienia.UstawSkaleRedakcyjna(500); }
    }
}
