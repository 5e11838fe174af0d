/*
 * Drives the Blok features of the main window headlessly, using the EdycjaGmlOknoTesty helpers on
 * the small EGiB or GESUT base. Each test acts through named menu items, commands invoked by name
 * or dialog answers, then checks the map's block counters and ids. Sharing an xUnit collection
 * with EdycjaGmlOknoTesty keeps these tests from running in parallel with it. Klik and Okno are
 * internal so other window tests can reuse them; Okno assumes the dialog under test is the most
 * recently owned window.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using DalviBex.Rdzen;
using DalviBex.Ui;
using static DalviBex.Tests.EdycjaGmlOknoTesty;

namespace DalviBex.Tests;

/// <summary>Blok (zadania E1–E6) z okna głównego: menu Blok, klawisze i schowek na małej bazie EGiB.</summary>
[Collection(nameof(EdycjaGmlOknoTesty))]
public class BlokOknoTesty
{
    [AvaloniaFact]
    public void E1_blok_bazy_i_danych_wlasnych_z_menu()
    {
        // Adds a working layer with one line so the own-data inversion at the end has something to
        // pick up.
        var s = Projekt(Egib);
        var f = new WorkFeature { Rodzaj = RodzajFeatury.Linia, Punkty = [new(0, 0), new(10, 0)] };
        s.Obszar.Robocza.Warstwy.Add(new WarstwaRobocza { Nazwa = "Szkic", Featury = { f } });
        // Selecting the whole EGiB base puts its four objects into the block.
        Klik(s, "MiZazEGiB");
        Assert.Equal(4, s.Mapa.LiczbaBlokuGml);
        s.Aktywny("b-1");
        // Toggling the active b-1 drops it from the block, so the EGiB inversion that follows
        // leaves exactly that object, B1.
        s.Wywolaj("PrzelaczBlokZaznaczonej");
        Klik(s, "MiOdwEGiB");
        Assert.Equal(["B1"], s.Mapa.BlokGmlId);
        // Clearing EGiB empties the GML part; inverting own data then adds the sketch line f while
        // the GML count stays at zero.
        Klik(s, "MiOdzEGiB");
        Klik(s, "MiOdwWD");
        Assert.Equal(0, s.Mapa.LiczbaBlokuGml);
        Assert.True(s.Mapa.WBloku(f));
    }

    [AvaloniaFact]
    public void E2_blok_wedlug_atrybutu_i_kodu_aktywnego()
    {
        var s = Projekt(Egib);
        Klik(s, "MiAtrEGiB");
        // The wildcard pattern *.2 on idDzialki matches only parcel D2.
        Okno(s).GetLogicalDescendants().OfType<TextBox>().First().Text = "idDzialki=*.2";
        s.Odpowiedz("OK");
        Assert.Equal(["D2"], s.Mapa.BlokGmlId);
        s.Aktywny("d-1");
        s.Wywolaj("ZaznaczKodemAktywnego", false);
        Assert.Equal(0, s.Mapa.LiczbaBlokuGml);
    }

    [AvaloniaFact]
    public void E2_blok_z_menu_bazy_i_wedlug_atrybutu_pomija_ukryta_baze()
    {
        var s = Projekt(Gesut);
        // With GESUT hidden, neither whole-base selection nor the attribute filter may add its
        // objects.
        s.Mapa.UstawWidocznosc(Baza.GESUT, false);
        Klik(s, "MiZazGESUT");
        Klik(s, "MiBlokAtrWg");
        Okno(s).GetLogicalDescendants().OfType<TextBox>().First().Text = "przebieg=p";
        s.Odpowiedz("OK");
        Assert.Equal(0, s.Mapa.LiczbaBlokuGml);
    }

    [AvaloniaFact]
    public void E3_informacja_o_bloku_w_oknie()
    {
        var s = Projekt(Egib);
        s.Menu("OnBlokZaznaczWszystko");
        s.Menu("OnBlokInfo");
        Assert.Equal("Informacja o bloku", Assert.IsType<OknoKomunikat>(Okno(s)).Title);
    }

    [AvaloniaFact]
    public void E4_usuniecie_bloku_zamyka_obiekty()
    {
        var s = Projekt(Egib);
        s.Aktywny("b-1");
        s.Wywolaj("PrzelaczBlokZaznaczonej");
        s.Menu("OnBlokUsun");
        s.Odpowiedz("Usuń");
        Assert.DoesNotContain(s.Obszar.WszystkieAktywne, o => o.Tozsamosc.LokalnyId == "b-1");
    }

    [AvaloniaFact]
    public void E5_kopia_obiektu_do_nowej_warstwy_roboczej()
    {
        var s = Projekt(Egib);
        s.Wywolaj("ZrobKopieWarstwyRobocze", s.Ob("b-1"));
        s.Odpowiedz("OK");
        var f = Assert.Single(Assert.Single(s.Obszar.Robocza.Warstwy).Featury);
        Assert.Equal(5, f.ListyPunktow()[0].Count);
    }

    [AvaloniaFact]
    public void E6_schowek_wkleja_kopie_jako_nowy_obiekt()
    {
        var s = Projekt(Egib);
        s.Aktywny("b-1");
        s.Wywolaj("KopiujObiektDoSchowka");
        s.Wywolaj("WklejObiektZeSchowka");
        // Copy and paste adds one more EGB_Budynek, so the base starts with two.
        Assert.Equal(3, s.Obszar.WszystkieAktywne.Count(o => o.NazwaKlasy == "EGB_Budynek"));
    }

    /// <summary>Klik w pozycję menu okna głównego o tej nazwie.</summary>
    internal static void Klik(Stan s, string nazwa)
    {
        // RunJobs drains the UI dispatcher so work posted by the click handler, such as opening a
        // dialog, has finished before the test asserts.
        s.Okno.FindControl<MenuItem>(nazwa)!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    internal static Window Okno(Stan s) => s.Okno.OwnedWindows.Last();
}
