/*
 * Drives the main window headlessly to check its working layers. A project with one parcel and the
 * layer "Pomiar" is saved to a temporary folder and reopened through the window's private loader.
 * The tests then reach the window's private methods and fields by reflection. Clicks and keys are
 * simulated on the map after converting map coordinates to window pixels. The WFS tests run the
 * stub handler behind an HttpListener on a loopback port, so both the import code and the window's
 * download path get real HTTP responses.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using DalviBex.Rdzen;
using DalviBex.Ui;

namespace DalviBex.Tests;

/// <summary>Warstwy robocze w oknie głównym: nowa warstwa i rysowanie, raster, osnowa z usługi WFS (zaślepka).</summary>
public sealed class WarstwyRoboczeTesty : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder for the saved project, and Dispose deletes
    /// it with everything inside.
    /// </summary>
    private readonly string _kat = Directory.CreateTempSubdirectory("dalvibex-warstwy").FullName;

    public void Dispose() => Directory.Delete(_kat, true);

    /// <summary>Okno z otwartym projektem: jedna działka EGiB (PL-2000 strefa 7, Warszawa) i warstwa „Pomiar”.</summary>
    private async Task<(MainWindow Okno, ObszarRoboczy Obszar, MapView Mapa)> Projekt()
    {
        var obszar = new ObszarRoboczy();
        obszar.Dodaj(CzytnikGml.WczytajZTekstu(PlikiGml.Plik(PlikiGml.Obiekt("EGB_DzialkaEwidencyjna", "D1", "d-1", """
            <egb:idDzialki>146501_8.0101.1</egb:idDzialki>
            <egb:geometria><gml:Polygon gml:id="g1" srsName="urn:ogc:def:crs:EPSG::2178"><gml:exterior><gml:LinearRing><gml:posList>5789200 7500250 5789200 7500850 5789650 7500850 5789650 7500250 5789200 7500250</gml:posList></gml:LinearRing></gml:exterior></gml:Polygon></egb:geometria>
            """)), null, "egib.gml", false));
        obszar.Robocza.Warstwy.Add(new WarstwaRobocza { Nazwa = "Pomiar" });
        var sgp = Path.Combine(_kat, "praca.sgp");
        // The project is written with empty attachment maps and null optional parts, so only the
        // workspace itself goes into the file.
        DalviBex.Rdzen.Projekt.Zapisz(obszar, sgp, null, null, new Dictionary<string, byte[]>(), new Dictionary<string, DalviBex.Rdzen.Projekt.OpisZalacznika>(),
            null, false, new HashSet<string>(), null, null);
        var okno = new MainWindow();
        okno.Show();
        // WczytajProjekt is private and returns a Task. RunJobs then drains dispatcher work queued
        // by the load, so the map is filled before the test reads it.
        await Wolaj(okno, "WczytajProjekt", sgp);
        Dispatcher.UIThread.RunJobs();
        // The workspace and map are read from the window's fields after the load. The local obszar
        // is not reused, since it only served to write the file.
        return (okno, (ObszarRoboczy)Pole(okno, "_obszar"), (MapView)Pole(okno, "_mapa"));
    }

    /// <summary>
    /// The null-forgiving operators mean a misspelled field name ends in an exception rather than a
    /// null result.
    /// </summary>
    private static object Pole(object o, string nazwa) => typeof(MainWindow).GetField(nazwa, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;

    /// <summary>
    /// Fits only private methods that return a Task, because the cast fails for any other return
    /// type. If two methods share the name, GetMethod throws.
    /// </summary>
    private static Task Wolaj(object o, string nazwa, params object?[] argumenty) =>
        (Task)typeof(MainWindow).GetMethod(nazwa, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(o, argumenty)!;

    /// <summary>Okno dialogowe otwarte przez okno główne i klik w jego przycisk.</summary>
    private static T Dialog<T>(MainWindow okno) where T : Window
    {
        // Dialogs open from queued UI work, so jobs run first. Single then requires exactly one
        // owned window of that type.
        Dispatcher.UIThread.RunJobs();
        return okno.OwnedWindows.OfType<T>().Single();
    }

    private static void Klik(Window w, string przycisk)
    {
        // Matches the button whose Content is exactly the given string and raises Click directly,
        // without pointer input. The following RunJobs lets the handler's continuations finish.
        w.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == przycisk).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    private static Point Ekran(MainWindow okno, MapView m, double n, double e)
    {
        // X is north and Y is east. The horizontal pixel comes from east within MinY..MaxY. The
        // vertical one is flipped because screen y grows downward, which puts MaxX at the top.
        // Example: MinY 7500000, MaxY 7501000, width 1000 px and e 7500300 give x = 300. The point
        // is then translated from map to window coordinates, where the simulated mouse events
        // arrive.
        var z = m.WidocznyZakres();
        var p = new Point((e - z.MinY) / (z.MaxY - z.MinY) * m.Bounds.Width, (z.MaxX - n) / (z.MaxX - z.MinX) * m.Bounds.Height);
        return m.TranslatePoint(p, okno)!.Value;
    }

    [AvaloniaFact]
    public async Task NowaWarstwaRysunkowaPrzyjmujeNarysowanaLinie()
    {
        var (okno, obszar, mapa) = await Projekt();
        // The call is kept as a pending task because it waits on the new-layer dialog, which is
        // filled and confirmed before the task can complete.
        var zadanie = Wolaj(okno, "NowaWarstwaRysunkowa", true);
        var dialog = Dialog<OknoNowaWarstwa>(okno);
        dialog.GetLogicalDescendants().OfType<TextBox>().First().Text = "Ogrodzenia";
        Klik(dialog, "Utwórz");
        Assert.True(zadanie.IsCompleted);                      // zwykłe przeglądanie mapy nie pyta o przerwanie czynności

        // Two left clicks inside the parcel become the vertices of the drawn line.
        foreach (var (n, e) in new[] { (5789300.0, 7500300.0), (5789400.0, 7500500.0) })
        {
            var p = Ekran(okno, mapa, n, e);
            okno.MouseDown(p, MouseButton.Left);
            okno.MouseUp(p, MouseButton.Left);
        }
        // After Z the new layer must hold exactly one line with the two clicked points. The second
        // point's north is compared to whole metres because it passed through screen pixels.
        okno.KeyPress(Key.Z, RawInputModifiers.None, PhysicalKey.Z, "z");

        var f = Assert.Single(Assert.Single(obszar.Robocza.Warstwy, w => w.Nazwa == "Ogrodzenia").Featury);
        Assert.Equal((RodzajFeatury.Linia, 2), (f.Rodzaj, f.Punkty.Count));
        Assert.Equal(5789400, f.Punkty[1].X, 0);
        Assert.True(okno.FindControl<Button>("BtnOsnowyGranice")!.IsVisible);
    }

    [AvaloniaFact]
    public async Task RasterZPlikuRozpietyNaMapieRysujeObraz()
    {
        var (okno, obszar, mapa) = await Projekt();
        var w = obszar.Robocza.Warstwy.Single(x => x.Nazwa == "Pomiar");
        // A 40×20 image filled red is rendered and saved as PNG bytes, giving a raster that is
        // easy to find in the captured frame.
        var png = new MemoryStream();
        using (var bmp = new RenderTargetBitmap(new PixelSize(40, 20)))
        {
            using (var ctx = bmp.CreateDrawingContext()) ctx.FillRectangle(Avalonia.Media.Brushes.Red, new Rect(0, 0, 40, 20));
            bmp.Save(png);
        }
        await Wolaj(okno, "ZacznijWstawianieRastra", w, png.ToArray(), "czerwony.png");
        // The drag runs from N 5789600, E 7500300 to N 5789500, E 7500500 and spans the raster.
        // The feature gets four corners, and its greatest north is 5789600.
        var (a, b) = (Ekran(okno, mapa, 5789600, 7500300), Ekran(okno, mapa, 5789500, 7500500));
        okno.MouseDown(a, MouseButton.Left);
        okno.MouseMove(b, RawInputModifiers.LeftMouseButton);
        okno.MouseUp(b, MouseButton.Left);

        var f = Assert.Single(w.Featury);
        Assert.Equal(4, f.Punkty.Count);
        Assert.Equal(5789600, f.Punkty.Max(p => p.X), 0);
        // N 5789580, E 7500340 lies inside that rectangle. The pixel is read from the locked frame
        // at y × RowBytes + x × 4, which treats each pixel as 4 bytes. Its first byte must exceed
        // 200 and its second stay under 60.
        var srodek = Ekran(okno, mapa, 5789580, 7500340);
        using var klatka = okno.CaptureRenderedFrame()!.Lock();
        uint piksel = (uint)Marshal.ReadInt32(klatka.Address, (int)srodek.Y * klatka.RowBytes + (int)srodek.X * 4);
        Assert.True((piksel & 0xFF) > 200 && (piksel >> 8 & 0xFF) < 60, $"piksel {piksel:X8}");   // obraz rastra, nie tło
    }

    /// <summary>Zaślepka WFS (stubs/) na wolnym porcie, dane z jej folderu.</summary>
    private static (HttpListener Serwer, string Url) ZaslepkaWfs()
    {
        // Binding to port 0 lets the OS pick a free port, which is read and released at once so
        // the HttpListener can take it.
        var wolny = new TcpListener(IPAddress.Loopback, 0);
        wolny.Start();
        int port = ((IPEndPoint)wolny.LocalEndpoint).Port;
        wolny.Stop();
        var dane = typeof(DalviBex.Zaslepki.Program).GetProperty("Dane")!;
        // The stub's data folder is set only when still empty. It then points five levels up from
        // the test output folder to stubs/dane.
        if ((string)dane.GetValue(null)! == "")
            dane.SetValue(null, Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "dane"));
        var serwer = new HttpListener();
        serwer.Prefixes.Add($"http://127.0.0.1:{port}/");
        serwer.Start();
        // Requests are served on a background loop while the listener runs; the caller disposes
        // the listener to end it.
        _ = Task.Run(async () =>
        {
            while (serwer.IsListening)
            {
                var ctx = await serwer.GetContextAsync();
                DalviBex.Zaslepki.Wfs.Obsluz(ctx, DalviBex.Zaslepki.Program.Parametry(ctx.Request.RawUrl ?? ""));
            }
        });
        return (serwer, $"http://127.0.0.1:{port}/wfs");
    }

    [Fact]
    public async Task ImportWfsPobieraOsnoweZZaslepkiWZasiegu()
    {
        var (serwer, url) = ZaslepkaWfs();
        using var s = serwer;
        var zrodlo = new ZrodloWfs { Nazwa = "Osnowa", Url = url, Rejestr = "BDSOG", Epsg = 2180, Znak = "PunktOsnowy" };

        // The bounding box spans 487500–487700 and 636800–637100 in EPSG:2180, and point 1002,
        // with Y 637015.47, falls inside the second range.
        var adres = ImportWfs.BudujUrl(zrodlo, ["ms:osnowa_pozioma"], 487500, 636800, 487700, 637100, ImportWfs.PostacBbox.Urn, 2180);
        var w = ImportWfs.Parsuj(System.Text.Encoding.UTF8.GetString((await WmsKlient.PobierzBajty(adres))!),
            "Osnowa", "PunktOsnowy", null, null, "BDSOG", null, null);

        Assert.Equal(["6321.12.1001", "6321.12.1002"], w.Featury.Select(f => f.Numer).Order());
        Assert.Equal(637015.47, w.Featury.Single(f => f.Numer == "6321.12.1002").Punkty[0].Y, 2);
        // A GetCapabilities request makes the stub answer with a service exception. PobierzBajty
        // then returns null and leaves the HTTP status in OstatniOpisBledu.
        Assert.Null(await WmsKlient.PobierzBajty(url + "?SERVICE=WFS&REQUEST=GetCapabilities"));   // wyjątek usługi (HTTP 400)
        Assert.StartsWith("HTTP 400", WmsKlient.OstatniOpisBledu);
    }

    [AvaloniaFact]
    public async Task OsnowyIGraniceDokladajaWarstweUslugowaZWfs()
    {
        var (serwer, url) = ZaslepkaWfs();
        using var s = serwer;
        var (okno, obszar, _) = await Projekt();
        var zrodlo = new ZrodloWfs
        {
            Nazwa = "Osnowa geodezyjna", Rejestr = "BDSOG", Url = url, Znak = "PunktOsnowy",
            Warstwy = [new WarstwaWfs { Typename = "ms:osnowa_pozioma", Etykieta = "Osnowa pozioma" }],
        };
        // The download waits on the WFS dialog, and clicking "Pobierz" lets it finish.
        var zadanie = Wolaj(okno, "PobierzDoMapyZasadniczej", zrodlo);
        Klik(Dialog<OknoWfs>(okno), "Pobierz");
        await zadanie;

        // Unlike the import test, this source sets no Epsg. The added layer must still be marked
        // as a service layer, and its points must fall in the parcel's east range.
        var w = Assert.Single(obszar.Robocza.Warstwy, x => x.Rejestr == "BDSOG");
        Assert.True(w.Uslugowa);
        Assert.Equal(2, w.Featury.Count);                          // dwa punkty osnowy poziomej w zasięgu działki
        Assert.All(w.Featury, f => Assert.InRange(f.Punkty[0].Y, 7500250, 7500850));   // przeliczone do układu projektu
    }

    [AvaloniaFact]
    public async Task WskazanaFiguraZPunktemAktywnymUsuwanaKlawiszemDelete()
    {
        var (okno, obszar, mapa) = await Projekt();
        var w = obszar.Robocza.Warstwy.Single(x => x.Nazwa == "Pomiar");
        // The figure goes straight into the layer model, so OdswiezDaneWlasne is needed before the
        // map can hit-test it.
        w.Featury.Add(new WorkFeature { Rodzaj = RodzajFeatury.Linia, Punkty = [new(5789300, 7500300), new(5789400, 7500400), new(5789300, 7500500)] });
        mapa.OdswiezDaneWlasne();
        // Clicking the middle vertex must make it active, with index 1 and exactly its
        // coordinates.
        var p = Ekran(okno, mapa, 5789400, 7500400);
        okno.MouseDown(p, MouseButton.Left);
        okno.MouseUp(p, MouseButton.Left);
        Assert.Equal((1, new Wspolrzedna(5789400, 7500400)), (mapa.AktywnyWierzcholek, mapa.AktywnyPunkt));

        // Delete removes the whole figure, not just the active vertex. Ctrl+Z then brings back the
        // line with all three points.
        okno.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);
        Assert.Empty(w.Featury);
        okno.KeyPress(Key.Z, RawInputModifiers.Control, PhysicalKey.Z, "z");
        Assert.Equal(3, Assert.Single(obszar.Robocza.Warstwy.Single(x => x.Nazwa == "Pomiar").Featury).Punkty.Count);
    }
}
