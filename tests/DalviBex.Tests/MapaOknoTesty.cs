/*
 * Drives MapView inside headless windows with simulated mouse input, and reads back rendered
 * pixels. Two setups are used. Mapa builds a bare map window over the EGiB sample, with a
 * print-mask polygon on a working layer. The Projekt helper from EdycjaGmlOknoTesty supplies a
 * full MainWindow, whose private members are reached by reflection. Ekran turns terrain northing
 * and easting into map-local pixels from the visible extent, and Klik sends a press and a release
 * at one point; repeated clicks at the same spot move to the next object under the cursor.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DalviBex.Rdzen;
using DalviBex.Ui;
using static DalviBex.Tests.EdycjaGmlOknoTesty;

namespace DalviBex.Tests;

/// <summary>Mapa w oknie: wskazywanie obiektu pod kursorem, podkład, menu belki, maska wydruku, całość w widoku.</summary>
public class MapaOknoTesty
{
    /// <summary>Mapa z bazą EGiB i figurą (maską wydruku) na działce D1 — N 10–60, E 10–60, wokół budynku B1.</summary>
    private static (Window Okno, MapView Mapa, WorkFeature Maska) Mapa()
    {
        var obszar = new ObszarRoboczy();
        obszar.Dodaj(CzytnikGml.WczytajZTekstu(Egib, null, "egib.gml", false));
        // The mask ring lists four corners without repeating the first.
        var maska = new WorkFeature { Rodzaj = RodzajFeatury.Wielokat, MaskaWydruku = true, Pierscienie = [[new(10, 10), new(10, 60), new(60, 60), new(60, 10)]] };
        obszar.Robocza.Warstwy.Add(new WarstwaRobocza { Nazwa = "Robocza", Featury = [maska] });
        var mapa = new MapView();
        var okno = new Window { Width = 400, Height = 300, Content = mapa };
        okno.Show();
        mapa.UstawObszar(obszar);
        mapa.DopasujDoWidoku();
        // Runs the queued UI jobs so that layout and the fitted view are settled before tests read
        // extents or pixels.
        Dispatcher.UIThread.RunJobs();
        return (okno, mapa, maska);
    }

    private static Point Ekran(MapView m, double n, double e)
    {
        var z = m.WidocznyZakres();
        // Obwiednia keeps northing in X and easting in Y. Easting runs left to right and northing
        // runs down from MaxX, so the middle of the extent maps to the centre of the map.
        return new Point((e - z.MinY) / (z.MaxY - z.MinY) * m.Bounds.Width, (z.MaxX - n) / (z.MaxX - z.MinX) * m.Bounds.Height);
    }

    private static void Klik(Window o, Point p, MouseButton b = MouseButton.Left) { o.MouseDown(p, b); o.MouseUp(p, b); }

    [AvaloniaFact]
    public void Prawy_klik_daje_menu_obiektu_wybranego_kolejnym_kliknieciem()
    {
        var (okno, mapa, maska) = Mapa();
        WorkFeature? menu = null;
        mapa.ZadanoMenuFigura += (_, f, _) => menu = f;
        var p = Ekran(mapa, 50, 50);   // działka D1 i maska nad nią
        // The first click selects parcel D1, the first candidate at this point.
        Klik(okno, p);
        Klik(okno, p);                 // drugie kliknięcie — następny kandydat: maska
        // The menu event must report the object picked by the second click, not the first.
        Klik(okno, p, MouseButton.Right);
        Assert.Same(maska, menu);
    }

    [AvaloniaFact]
    public void Klik_na_krawedzi_budynku_wskazuje_budynek()
    {
        var (okno, mapa, _) = Mapa();
        ObiektGml? wskazany = null;
        mapa.Wybrano += (o, _) => wskazany = o;
        Klik(okno, Ekran(mapa, 30, 20) - new Point(0.5, 0));   // na kresce zachodniego boku B1, tuż poza budynkiem
        // The click lands half a pixel left of the terrain point, and the assertion still expects
        // B1 to be picked.
        Assert.Equal("B1", wskazany?.GmlId);
    }

    [AvaloniaFact]
    public void Maska_wydruku_to_ciemnorozowa_ramka()
    {
        var (okno, mapa, _) = Mapa();
        var bok = Ekran(mapa, 50, 10);
        var wnetrze = Ekran(mapa, 50, 50);
        using var klatka = okno.CaptureRenderedFrame()!.Lock();
        // Reads the 32-bit pixel at row y and column x; OR-ing 0xFF000000 sets the top byte, so
        // comparisons ignore alpha.
        uint Piksel(double x, double y) => (uint)Marshal.ReadInt32(klatka.Address, (int)y * klatka.RowBytes + (int)x * 4) | 0xFF000000;
        // Inside the mask the map stays plain white, so the mask draws only an outline.
        Assert.Equal(0xFFFFFFFFu, Piksel(wnetrze.X, wnetrze.Y));
        // Samples 25 rows, from 12 above to 12 below the point on the mask's west side at N 50. At
        // least one pixel must have its byte at bit 16 more than 40 above its byte at bit 8.
        Assert.Contains(Enumerable.Range(-12, 25), dy => Piksel(bok.X, bok.Y + dy) is var k && (k >> 16 & 0xFF) - (k >> 8 & 0xFF) > 40);
    }

    [AvaloniaFact]
    public void Odznaczenie_podkladu_chowa_wms()
    {
        var s = Projekt(Egib);
        var wms = new List<WmsUsluga> { new() { Nazwa = "z", CRS = { "EPSG:0" } } };
        // The WMS service list and the enabled flag are private fields of MainWindow, so
        // reflection sets them before the menu is refreshed.
        typeof(MainWindow).GetField("_uslugiWms", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(s.Okno, wms);
        typeof(MainWindow).GetField("_wmsWlaczone", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(s.Okno, true);
        s.Mapa.UstawWms(wms);
        s.Wywolaj("AktualizujMenu");
        var cb = s.Okno.FindControl<CheckBox>("CbPodklad")!;
        cb.IsChecked = false;
        s.Wywolaj("AktualizujMenu");
        // After unchecking and refreshing, the WMS layer must be off, and the refresh must not
        // tick the box again.
        Assert.False(s.Mapa.WmsCzynny || cb.IsChecked == true);
        cb.IsChecked = true;
        // Re-checking turns WMS back on without another AktualizujMenu call.
        Assert.True(s.Mapa.WmsCzynny);
    }

    [AvaloniaFact]
    public void Prawy_przycisk_na_belce_otwiera_wykaz_warstw_a_lewy_nie()
    {
        var s = Projekt(Egib);
        new Avalonia.Themes.Fluent.FluentTheme().TryGetResource(typeof(Window), null, out var motyw);
        s.Okno.Theme = (Avalonia.Styling.ControlTheme)motyw!;   // szablon okna z warstwą nakładki — menu ma gdzie się otworzyć
        Dispatcher.UIThread.RunJobs();
        var pasek = s.Okno.FindControl<Border>("PasekNarzedzi")!;
        // The menu counts as open once a MenuFlyoutPresenter appears among the window's visuals.
        bool Otwarte() => s.Okno.GetVisualDescendants().OfType<MenuFlyoutPresenter>().Any();
        // A left click on the visibility label must not open the menu.
        Klik(s.Okno, s.Okno.FindControl<Control>("LblWidocznosc")!.TranslatePoint(new Point(3, 3), s.Okno)!.Value);
        Assert.False(Otwarte());
        // A right click 5 px from the right end of the toolbar must open it.
        Klik(s.Okno, pasek.TranslatePoint(new Point(pasek.Bounds.Width - 5, 5), s.Okno)!.Value, MouseButton.Right);
        Assert.True(Otwarte());
    }

    [AvaloniaFact]
    public async Task Pierwszy_widok_pliku_obejmuje_cale_dane()
    {
        var plik = Path.Combine(Path.GetTempPath(), "dalvibex-wysoki-" + Guid.NewGuid().ToString("N") + ".gml");
        // Three parcels are written to a temporary file named with a fresh GUID, so runs do not
        // share a file.
        File.WriteAllText(plik, PlikiGml.Plik(PlikiGml.Dzialka("021601_1.0001.1", "D1", 0, 0, 100), PlikiGml.Dzialka("021601_1.0001.2", "D2", 100, 0, 100),
            PlikiGml.Dzialka("021601_1.0001.3", "D3", 200, 0, 100)));
        var okno = new MainWindow { Width = 1000, Height = 700 };
        okno.Show();
        // OtworzPodglad is private and asynchronous; the returned Task is awaited so loading has
        // finished before the extent is read.
        await (Task)typeof(MainWindow).GetMethod("OtworzPodglad", BindingFlags.Instance | BindingFlags.NonPublic, [typeof(string)])!.Invoke(okno, [plik])!;
        Dispatcher.UIThread.RunJobs();
        var mapa = (MapView)typeof(MainWindow).GetField("_mapa", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(okno)!;
        var z = mapa.WidocznyZakres();
        mapa.DopasujDoWidoku();   // F5 przy ułożonym oknie
        // Refitting must leave the northing span unchanged to six decimals, which shows the first
        // view already covered all three parcels.
        Assert.Equal(mapa.WidocznyZakres().MaxX - mapa.WidocznyZakres().MinX, z.MaxX - z.MinX, 6);
    }

    [AvaloniaFact]
    public void Po_wskazaniu_kierunku_podzialu_klik_znow_wskazuje_obiekty()
    {
        var s = Projekt(Egib);
        var f = WorkFeature.Poligon([[new(0, 0), new(0, 100), new(100, 100), new(100, 0), new(0, 0)]]);
        var w = new WarstwaRobocza { Nazwa = "Podział", Featury = [f] };
        s.Obszar.Robocza.Warstwy.Add(w);
        s.Wywolaj("PokazKreatorPodzialu", w, f);
        s.Odpowiedz("Dalej — wskaż kierunek projektowania");
        // Map-local points from Ekran are translated to window coordinates, because here the map
        // sits inside MainWindow among other controls. The two clicks at E 0 and E 100 along N 0
        // give the division direction.
        foreach (var e in new[] { 0.0, 100.0 }) Klik(s.Okno, s.Mapa.TranslatePoint(Ekran(s.Mapa, 0, e), s.Okno)!.Value);
        // Once the direction is given, the map returns to no tool, so later clicks select objects
        // again.
        Assert.Equal(MapView.Narzedzie.Brak, s.Mapa.AktualneNarzedzie);
        s.Okno.OwnedWindows.Last().Close();   // okno kroku podziału — przerwanie podziału
    }

    [AvaloniaFact]
    public void Kolejny_klik_w_tym_samym_miejscu_po_zmianie_danych_nie_wskazuje_usunietego()
    {
        var (okno, mapa, maska) = Mapa();
        WorkFeature? wskazana = null;
        mapa.WybranoFigure += (_, f) => wskazana = f;
        var p = Ekran(mapa, 50, 50);
        Klik(okno, p);                                   // działka D1
        ((ObszarRoboczy)typeof(MapView).GetField("_obszar", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(mapa)!).Robocza.Warstwy[0].Featury.Remove(maska);
        // The mask is removed straight from the working layer held in the private _obszar field,
        // and then the map rebuilds its own data.
        mapa.OdswiezDaneWlasne();
        Klik(okno, p);
        // In the menu test a second click at the same point moves on to the mask; after the
        // removal, no figure may be reported.
        Assert.Null(wskazana);
    }
}
