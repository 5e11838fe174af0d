/*
 * Tests the main window's map in headless mode. A GML file with one parcel and one two-storey
 * building is opened either as a preview or into a new project, and the map is fitted to it. The
 * tests press keys and click the map through simulated input and call private window members by
 * reflection. They check the visible extent, scale, base visibility, selection, the 3D window and
 * copying of reference objects. The WMS test runs the stub handler on a loopback HttpListener,
 * with a local catalog file pointing at it. The last test checks sheet outlines built from sheet
 * identifiers.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using DalviBex.Rdzen;
using DalviBex.Ui;

namespace DalviBex.Tests;

/// <summary>Mapa głównego okna: nawigacja klawiszami, widoczność baz, podkład WMS z zaślepki, widok 3D, sekcja z godła, dane referencyjne.</summary>
public class WidokMapyTesty
{
    private const double X0 = 5560000, Y0 = 7480000;   // strefa 7 układu PL-2000 (EPSG:2178)

    /// <summary>
    /// The building ring spans north X0+10 to X0+25 and east Y0+10 to Y0+30. A point at +40/+40
    /// therefore misses it, which the selection test relies on.
    /// </summary>
    private static readonly string Gml = PlikiGml.Plik(
        PlikiGml.Dzialka("146501_8.0101.12", "D1", X0, Y0, 50),
        PlikiGml.Obiekt("EGB_Budynek", "B1", "b-1", $"""
            <egb:liczbaKondygnacjiNadziemnych>2</egb:liczbaKondygnacjiNadziemnych>
            <egb:geometria><gml:Polygon gml:id="gB1"><gml:exterior><gml:LinearRing><gml:posList>{X0 + 10} {Y0 + 10} {X0 + 10} {Y0 + 30} {X0 + 25} {Y0 + 30} {X0 + 25} {Y0 + 10} {X0 + 10} {Y0 + 10}</gml:posList></gml:LinearRing></gml:exterior></gml:Polygon></egb:geometria>
            """));

    /// <summary>
    /// Picks the first private instance method with this name that has as many parameters as there
    /// are arguments and accepts each non-null argument. A null argument matches any parameter
    /// type. The result comes back as is, so callers cast it to Task or Task&lt;bool&gt; for async
    /// methods.
    /// </summary>
    private static object? Wolaj(MainWindow o, string nazwa, params object?[] a) => typeof(MainWindow)
        .GetMethods(BindingFlags.NonPublic | BindingFlags.Instance).First(m => m.Name == nazwa && m.GetParameters().Length == a.Length
            && m.GetParameters().Zip(a).All(p => p.Second is null || p.First.ParameterType.IsInstanceOfType(p.Second))).Invoke(o, a);

    private static T Pole<T>(MainWindow o, string nazwa) =>
        (T)typeof(MainWindow).GetField(nazwa, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    /// <summary>
    /// Each call writes a new file under a GUID name in the temp folder, so tests never share a
    /// file.
    /// </summary>
    private static string Plik(string tresc)
    {
        var p = Path.Combine(Path.GetTempPath(), "dalvibex-widok-" + Guid.NewGuid().ToString("N") + ".gml");
        File.WriteAllText(p, tresc);
        return p;
    }

    /// <summary>Główne okno z bazą: podgląd pliku albo nowy projekt z dodanym plikiem.</summary>
    private static async Task<(MainWindow Okno, MapView Mapa)> Okno(bool projekt = false)
    {
        // The fixed 1000×700 size gives the map real bounds, which the pixel calculations and zoom
        // steps depend on.
        var okno = new MainWindow { Width = 1000, Height = 700 };
        okno.Show();
        // With projekt the file is loaded into a fresh project, and the loader must report
        // success. Otherwise it goes through the preview path.
        if (projekt)
        {
            Wolaj(okno, "NowyProjekt");
            Assert.True(await (Task<bool>)Wolaj(okno, "WczytajPlikAsync", Plik(Gml))!);
        }
        else await (Task)Wolaj(okno, "OtworzPodglad", Plik(Gml))!;
        Dispatcher.UIThread.RunJobs();
        var mapa = Pole<MapView>(okno, "_mapa");
        // Fitting after the jobs have run gives every test the same starting extent around the
        // loaded data.
        mapa.DopasujDoWidoku();
        return (okno, mapa);
    }

    /// <summary>
    /// Width along the east axis, since Y is east.
    /// </summary>
    private static double Szer(Obwiednia z) => z.MaxY - z.MinY;

    [AvaloniaFact]
    public async Task KlawiszePrzyblizajaDopasowujaIPamietajaMiejsca()
    {
        var (okno, mapa) = await Okno();
        var calosc = mapa.WidocznyZakres();
        // Plus zooms in by a factor of 1.25, so a 100 m wide view becomes 80 m.
        okno.KeyPress(Key.Add, RawInputModifiers.None, PhysicalKey.NumPadAdd, "+");
        var blizej = mapa.WidocznyZakres();
        Assert.Equal(Szer(calosc) / 1.25, Szer(blizej), 6);
        // Digit 1 stores the current view as place 1 and Alt+1 restores it. F5 shows the whole
        // data in between, so the restore must bring back both the position and the width.
        okno.KeyPress(Key.D1, RawInputModifiers.None, PhysicalKey.Digit1, "1");
        Assert.StartsWith("Zapamiętano miejsce 1", Pole<TextBlock>(okno, "_status").Text);
        okno.KeyPress(Key.F5, RawInputModifiers.None, PhysicalKey.F5, null);
        Assert.Equal(Szer(calosc), Szer(mapa.WidocznyZakres()), 6);
        okno.KeyPress(Key.D1, RawInputModifiers.Alt, PhysicalKey.Digit1, "1");
        Assert.Equal(blizej.MinX, mapa.WidocznyZakres().MinX, 6);
        Assert.Equal(Szer(blizej), Szer(mapa.WidocznyZakres()), 6);
        okno.KeyPress(Key.D0, RawInputModifiers.Alt, PhysicalKey.Digit0, "0");   // poprzedni widok — całość
        Assert.Equal(Szer(calosc), Szer(mapa.WidocznyZakres()), 6);
        // A click without dragging at the map centre halves the width, e.g. 100 m to 50 m.
        Wolaj(okno, "NarzedzieMapy", MapView.Narzedzie.ZoomProstokat);   // klik bez przeciągania przybliża dwukrotnie
        var srodek = mapa.TranslatePoint(new Point(mapa.Bounds.Width / 2, mapa.Bounds.Height / 2), okno)!.Value;
        okno.MouseDown(srodek, MouseButton.Left);
        okno.MouseUp(srodek, MouseButton.Left);
        Assert.Equal(Szer(calosc) / 2, Szer(mapa.WidocznyZakres()), 6);
    }

    [AvaloniaFact]
    public async Task OknoSkaliUstawiaSkaleWidoku()
    {
        var (okno, mapa) = await Okno();
        // The test creates the scale dialog itself and hands it to UstawSkale, which awaits it.
        // Entering 1000 and pressing the default button completes the task.
        var skala = new OknoSkala(mapa.AktualnaSkala);
        var zadanie = (Task)Wolaj(okno, "UstawSkale", skala)!;
        skala.GetLogicalDescendants().OfType<TextBox>().Single().Text = "1000";
        skala.GetLogicalDescendants().OfType<Button>().First(b => b.IsDefault).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        await zadanie;
        Assert.Equal(1000, mapa.AktualnaSkala, 3);
    }

    [AvaloniaFact]
    public async Task PrzelacznikBazyUkrywaBazeNaMapie()
    {
        var (okno, mapa) = await Okno();
        var tg = Pole<Avalonia.Controls.Primitives.ToggleButton>(okno, "_tgEGiB");
        Assert.True(tg.IsVisible && mapa.Widoczna(Baza.EGiB));
        // Setting IsChecked does not raise Click, so the event is raised by hand to reach the
        // window's handler.
        tg.IsChecked = false;
        tg.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.False(mapa.Widoczna(Baza.EGiB));
    }

    [AvaloniaFact]
    public async Task FiltrTylkoNowychUkrywaObiektyWczytane()
    {
        var (okno, mapa) = await Okno();
        ObiektGml? wskazany = null;
        mapa.Wybrano += (o, _) => wskazany = o;
        var z = mapa.WidocznyZakres();
        // The point is N X0+40, E Y0+40, mapped to pixels the same way as in the map and shifted
        // by the map's offset in the window.
        var p = new Point((Y0 + 40 - z.MinY) / Szer(z) * mapa.Bounds.Width, (z.MaxX - X0 - 40) / (z.MaxX - z.MinX) * mapa.Bounds.Height)
            + mapa.TranslatePoint(default, okno)!.Value;   // wnętrze działki poza budynkiem
        // With Shift+F11 active the click finds nothing and Wybrano never fires. After plain F11
        // the same click must select parcel D1.
        okno.KeyPress(Key.F11, RawInputModifiers.Shift, PhysicalKey.F11, null);
        okno.MouseDown(p, MouseButton.Left);
        okno.MouseUp(p, MouseButton.Left);
        Assert.Null(wskazany);
        okno.KeyPress(Key.F11, RawInputModifiers.None, PhysicalKey.F11, null);
        okno.MouseDown(p, MouseButton.Left);
        okno.MouseUp(p, MouseButton.Left);
        Assert.Equal("D1", wskazany?.GmlId);
    }

    [AvaloniaFact]
    public async Task PodkladWmsPrzychodziZUslugiKataloguIOdpowiadaNaPytanieOPunkt()
    {
        // Same free-port trick: port 0 yields a free port, which is released for the HttpListener.
        var wolny = new TcpListener(IPAddress.Loopback, 0);
        wolny.Start();
        int port = ((IPEndPoint)wolny.LocalEndpoint).Port;
        wolny.Stop();
        using var serwer = new HttpListener();
        serwer.Prefixes.Add($"http://127.0.0.1:{port}/");
        serwer.Start();
        _ = Task.Run(async () =>
        {
            while (serwer.IsListening)
            {
                var ctx = await serwer.GetContextAsync();
                DalviBex.Zaslepki.Wms.Obsluz(ctx, DalviBex.Zaslepki.Program.Parametry(ctx.Request.RawUrl!));
            }
        });
        // The catalog names the stub as a WMS 1.3.0 service in EPSG:2178 with one checked,
        // queryable layer "pola". The port in the file name keeps runs on different ports apart.
        var katalog = Path.Combine(Path.GetTempPath(), $"dalvibex-{port}.wms");
        File.WriteAllText(katalog, $"""
            <WmsCatalog><ChosenGroupId>l</ChosenGroupId><Version>1</Version><Groups><Group id="l" name="Lokalna" /></Groups><Services>
            <WMS_Service id="z" groupId="l" name="Zaslepka" url="http://127.0.0.1:{port}/wms" version="1.3.0" format="image/png">
            <SupportedCRS>EPSG:2178</SupportedCRS><WMSLayer name="pola" title="Pola" checked="1" active="1" opaque="0" queryable="1" /></WMS_Service>
            </Services></WmsCatalog>
            """);
        var (okno, mapa) = await Okno();
        string? stan = null;
        mapa.Status += s => stan = s;
        mapa.UstawWms(WmsKatalog.WczytajLokalny(katalog).Uslugi);
        // Tiles load asynchronously, so the loop pumps the dispatcher and waits up to 200 × 20 ms,
        // about 4 s, for the first status message.
        for (int i = 0; i < 200 && stan is null; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(20); }
        Assert.Equal("WMS: wczytano 1 kafli.", stan);
        var z = mapa.WidocznyZakres();
        // The box is passed east first (MinY, MinX, MaxY, MaxX) for a 100×100 image, queried at
        // its centre pixel 50,50.
        var url = mapa.UslugiWms[0].BudujGetFeatureInfo(2178, z.MinY, z.MinX, z.MaxY, z.MaxX, 100, 100, 50, 50)!;
        var info = System.Text.Encoding.UTF8.GetString((await WmsKlient.PobierzBajty(url))!);
        Assert.Contains("X od", info);
        // A BBOX with only two numbers must be refused with an HTTP 4xx code, which PobierzBajty
        // reports as null.
        Assert.Null(await WmsKlient.PobierzBajty($"http://127.0.0.1:{port}/wms?SERVICE=WMS&REQUEST=GetMap&LAYERS=pola&CRS=EPSG:2178&BBOX=1,2&WIDTH=10&HEIGHT=10"));
        Assert.StartsWith("HTTP 4", WmsKlient.OstatniOpisBledu);
    }

    [AvaloniaFact]
    public async Task Widok3DBudujeBrylyBazProjektu()
    {
        var (okno, _) = await Okno();
        // PokazWidok3D returns the 3D window. After the jobs run, that window must count one
        // building from the loaded base.
        var w3d = (OknoWidok3D?)Wolaj(okno, "PokazWidok3D");
        Assert.NotNull(w3d);
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(w3d!.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith("Budynków: 1") == true);
    }

    [AvaloniaFact]
    public async Task ObiektReferencyjnyKopiujeSieDoProjektuZNowymIdentyfikatorem()
    {
        var (okno, _) = await Okno(projekt: true);
        // The reference parcel is placed 60 m east of the loaded one and has its own parcel
        // identifier.
        var zestaw = ZestawReferencyjny.WczytajPlik(Plik(PlikiGml.Plik(PlikiGml.Dzialka("146501_8.0101.20", "R1", X0, Y0 + 60, 50))));
        Pole<DaneReferencyjne>(okno, "_referencyjne").Dodaj(zestaw);
        var wzor = Assert.Single(zestaw.Obiekty);
        // Cloning goes through the private method. The copy is then found among the active EGiB
        // objects by its parcel identifier, since its GmlId must differ from R1.
        await (Task)Wolaj(okno, "KlonujReferencyjny", zestaw, wzor)!;
        var obszar = Pole<ObszarRoboczy>(okno, "_obszar");
        var kopia = Assert.Single(obszar.Sesja(Baza.EGiB)!.Aktywne, o => o.Element.Elements().Any(e => e.Value == "146501_8.0101.20"));
        Assert.NotEqual("R1", kopia.GmlId);
        Assert.Single(zestaw.Obiekty);   // zestaw referencyjny zostaje bez zmian
    }

    [Theory]
    [InlineData("7.128.18.3", 5560000, 5562500, 7474000, 7478000)]
    [InlineData("7.128.18", 5560000, 5565000, 7474000, 7482000)]
    public void GodloWyznaczaObrysSekcji(string godlo, double minN, double maxN, double minE, double maxE)
    {
        // The first identifier must give an outline of 2500 m north by 4000 m east. The shorter
        // one must give 5000 m by 8000 m, which contains the first. Asked for zone 6, the same
        // identifier gives null and a non-empty error message.
        var s = GodloSekcji.Rozpoznaj(godlo, 7, out _)!;
        Assert.Equal((minN, maxN, minE, maxE), (s.MinN, s.MaxN, s.MinE, s.MaxE));
        Assert.Null(GodloSekcji.Rozpoznaj(godlo, 6, out var blad));
        Assert.NotEmpty(blad);
    }
}
