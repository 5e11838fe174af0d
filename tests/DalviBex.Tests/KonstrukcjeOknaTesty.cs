using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using DalviBex.Rdzen;
using DalviBex.Ui;

namespace DalviBex.Tests;

/// <summary>Konstrukcje paska rysowania (H1–H16) w oknie programu: od polecenia przez okno miar do szkicu.</summary>
public class KonstrukcjeOknaTesty
{
    /// <summary>
    /// Testy nie czytają ani nie piszą ustawień użytkownika: okno programu przy otwarciu pyta o kopię odzyskiwania
    /// z katalogu ustawień (pytanie bez odpowiedzi wstrzymałoby test), a zegar kopii ją tam zapisuje.
    /// </summary>
    [ModuleInitializer]
    internal static void OsobneUstawienia() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("dalvibex-testy").FullName);

    private const BindingFlags Wszystkie = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    private static object? Wolaj(object o, string nazwa, params object?[] a)
    {
        var m = o.GetType().GetMethods(Wszystkie).First(x => x.Name == nazwa && x.GetParameters().Length == a.Length);
        var wynik = m.Invoke(o, a);
        Dispatcher.UIThread.RunJobs();
        return wynik;
    }

    private static T Pole<T>(object o, string nazwa) => (T)o.GetType().GetField(nazwa, Wszystkie)!.GetValue(o)!;

    /// <summary>Okno programu rysujące linię na nowej warstwie, z wierzchołkami <paramref name="pkt"/> w szkicu.</summary>
    private static (MainWindow Okno, MapView Mapa) Rysowanie(params (double X, double Y)[] pkt)
    {
        var okno = new MainWindow();
        okno.Show();
        Wolaj(okno, "NowyProjekt");
        var w = new WarstwaRobocza { Nazwa = "Szkic" };
        Pole<ObszarRoboczy>(okno, "_obszar").Robocza.Warstwy.Add(w);
        Wolaj(okno, "RysujNaWarstwie", w);
        var mapa = Pole<MapView>(okno, "_mapa");
        foreach (var (x, y) in pkt) mapa.DodajWierzcholekRys(new Wspolrzedna(x, y));
        return (okno, mapa);
    }

    private static List<Wspolrzedna> Szkic(MapView m) => Pole<List<Wspolrzedna>>(m, "_rysWierz");

    private static string Status(MainWindow o) => Pole<TextBlock>(o, "_status").Text ?? "";

    /// <summary>Otwarte okno dialogowe: pola tekstowe dostają <paramref name="teksty"/> po kolei, potem przycisk domyślny.</summary>
    private static T Dialog<T>(MainWindow okno, params string[] teksty) where T : Window
    {
        Dispatcher.UIThread.RunJobs();
        var d = okno.OwnedWindows.OfType<T>().LastOrDefault() ?? throw new Exception("brak okna: " + Status(okno) + " / " + Pole<MapView>(okno, "_mapa").RysujeWielopunktowy + " / " + okno.OwnedWindows.Count);
        var pola = d.GetLogicalDescendants().OfType<TextBox>().ToList();
        for (int i = 0; i < teksty.Length; i++) pola[i].Text = teksty[i];
        d.GetLogicalDescendants().OfType<Button>().First(b => b.IsDefault).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        return d;
    }

    /// <summary>Wskazanie punktów bazy kliknięciami na mapie (zdarzenie mapy, jak po klikach).</summary>
    private static void Wskaz(MapView mapa, params (double X, double Y)[] pkt)
    {
        var f = typeof(MapView).GetField("PunktyBazyWskazane", Wszystkie)!;
        var cel = Pole<CelBazy>(mapa, "_celBazy");
        ((Action<CelBazy, IReadOnlyList<Wspolrzedna>>)f.GetValue(mapa)!)(cel, pkt.Select(p => new Wspolrzedna(p.X, p.Y)).ToList());
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void H1_PunktZeWspolrzednychWchodziDoSzkicu()
    {
        var (okno, mapa) = Rysowanie();
        Wolaj(okno, "OnRysWspolrzedne", null, new RoutedEventArgs());
        Dialog<OknoWspolrzedne>(okno, "5781820.52 7538625.28 152.3");
        var p = Assert.Single(Szkic(mapa));
        Assert.Equal((5781820.52, 7538625.28, 152.3), (p.X, p.Y, p.H!.Value));
    }

    [AvaloniaFact]
    public void H4_WciecieLinioweDokladaPunktIWracaDoRysowania()
    {
        var (okno, mapa) = Rysowanie((0, 0));
        Wolaj(okno, "OnPunktZWcieciaLiniowego", null, new RoutedEventArgs());
        Wskaz(mapa, (0, 0), (10, 0));
        var d = Dialog<OknoDwieMiary>(okno, "6", "8");
        d.Close();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(2, Szkic(mapa).Count);
        Assert.Equal(3.6, Szkic(mapa)[1].X, 6);
        Assert.Equal(4.8, Math.Abs(Szkic(mapa)[1].Y), 6);
        Assert.True(mapa.RysujeWielopunktowy);
        Assert.Contains("dodano 1 punkt", Status(okno));
    }

    [AvaloniaFact]
    public void H2_CiagOdAzymutuIKataNaStanowisku()
    {
        var (okno, mapa) = Rysowanie((0, 0));
        Wolaj(okno, "OnRysCiag", null, new RoutedEventArgs());
        Dialog<OknoDwieMiary>(okno, "100", "10");
        Dialog<OknoDwieMiary>(okno, "100", "10").Close();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal([(0.0, 0.0), (0.0, 10.0), (10.0, 10.0)], Szkic(mapa).Select(p => (Math.Round(p.X, 3), Math.Round(p.Y, 3))));
        Assert.Contains("dodano 2 punkty", Status(okno));
    }

    [AvaloniaTheory]
    [InlineData("OnPunktZPomiaruBiegunowego", "100", "5", 0, 5)]
    [InlineData("OnPunktZWcieciaKatowego", "50", "50", 5, 5)]
    [InlineData("OnPunktZWcieciaWstecz", "50", "50", 0, 0)]
    public void H3_H5_H6_KonstrukcjeZDwochMiarDokladajaPunkt(string polecenie, string m1, string m2, double x, double y)
    {
        var (okno, mapa) = Rysowanie((20, 20));
        Wolaj(okno, polecenie, null, new RoutedEventArgs());
        if (polecenie.EndsWith("Wstecz")) Wskaz(mapa, (10, -10), (15, 0), (10, 10));
        else Wskaz(mapa, (0, 0), (10, 0));
        Dialog<OknoDwieMiary>(okno, m1, m2).Close();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal((x, y), (Math.Round(Szkic(mapa)[^1].X, 3), Math.Round(Math.Abs(Szkic(mapa)[^1].Y), 3)));
        Assert.Equal(2, Szkic(mapa).Count);
        Assert.True(mapa.RysujeWielopunktowy);
    }

    [AvaloniaTheory]
    [InlineData("OnSrodekWpisanego", 2, 2)]
    [InlineData("OnSrodekOpisanego", 3, 4)]
    public void H7_SrodekOkreguTrojkataWchodziDoSzkicu(string polecenie, double x, double y)
    {
        var (okno, mapa) = Rysowanie((20, 20));
        Wolaj(okno, polecenie, null, new RoutedEventArgs());
        Wskaz(mapa, (0, 0), (6, 0), (0, 8));
        Assert.Equal((x, y), (Math.Round(Szkic(mapa)[^1].X, 3), Math.Round(Szkic(mapa)[^1].Y, 3)));
    }

    [AvaloniaFact]
    public void H8_PunktyStycznosciDwochOkregow()
    {
        var (okno, mapa) = Rysowanie((20, 20));
        Wolaj(okno, "OnPunktyStycznosci", null, new RoutedEventArgs());
        Wskaz(mapa, (0, 0), (10, 0));
        Dialog<OknoPunktyStycznosci>(okno, "2", "2");
        var s = Szkic(mapa);
        Assert.Equal(3, s.Count);
        Assert.Equal((0, 2, 10, 2), (Math.Round(s[1].X, 3), Math.Round(Math.Abs(s[1].Y), 3), Math.Round(s[2].X, 3), Math.Round(Math.Abs(s[2].Y), 3)));
    }

    [AvaloniaFact]
    public void H9_LukWycinkaZageszczonyDoSzkicu()
    {
        var (okno, mapa) = Rysowanie((20, 20));
        Wolaj(okno, "ZacznijLukWycinka");
        Wskaz(mapa, (0, 0), (10, 0), (0, 10));
        Dialog<OknoLukWycinka>(okno, "10", "1");
        var luk = Szkic(mapa).Skip(1).ToList();
        Assert.True(luk.Count >= 10);
        Assert.All(luk, p => Assert.Equal(10, Math.Sqrt(p.X * p.X + p.Y * p.Y), 2));
    }

    [AvaloniaFact]
    public void H10_LukZPrzecieciaZastepujeNaroznik()
    {
        var (okno, mapa) = Rysowanie((0, 0), (5, 0), (10, 4), (10, 8));
        Wolaj(okno, "WstawLukZPrzeciecia");
        Dialog<OknoLukZPrzeciecia>(okno, "1.5708");
        var s = Szkic(mapa);
        Assert.Equal(7, s.Count);
        Assert.Equal((6, 0, 10, 4), (Math.Round(s[1].X, 3), Math.Round(s[1].Y, 3), Math.Round(s[^2].X, 3), Math.Round(s[^2].Y, 3)));
    }

    [AvaloniaTheory]
    [InlineData("WstawOkrag", new[] { "10", "1" }, 10)]
    [InlineData("WstawElipse", new[] { "10", "5", "0", "1" }, 5)]
    public void H11_OkragIElipsaZeSrodka(string polecenie, string[] miary, double najblizej)
    {
        var (okno, mapa) = Rysowanie((0, 0));
        Wolaj(okno, polecenie);
        Dialog<Window>(okno, miary);
        var odl = Szkic(mapa).Select(p => Math.Sqrt(p.X * p.X + p.Y * p.Y)).ToList();
        Assert.True(odl.Count > 30);
        Assert.Equal((najblizej, 10), (Math.Round(odl.Min(), 1), Math.Round(odl.Max(), 1)));
    }

    [AvaloniaFact]
    public void H12_WierzcholekZPrzecieciaPrzedluzen()
    {
        var (okno, mapa) = Rysowanie((0, 0), (10, 0), (20, 10), (20, 20));
        Wolaj(okno, "OnWierzcholekZPrzeciecia", null, new RoutedEventArgs());
        Assert.Equal(new Wspolrzedna(20, 0), Szkic(mapa)[2]);
        Assert.Equal(5, Szkic(mapa).Count);
    }

    [AvaloniaTheory]
    [InlineData("OnProstokatZOstatniego", "0,0 10,0 10,5 0,5")]
    [InlineData("OnPrzedluzOstatni", "0,0 15,0")]
    [InlineData("PrzesunOstatniOdcinek", "0,0 0,5 10,5 10,0")]
    public void H13_KonstrukcjeNaOstatnimOdcinku(string polecenie, string oczekiwane)
    {
        var (okno, mapa) = Rysowanie((0, 0), (10, 0));
        if (polecenie.StartsWith("On")) Wolaj(okno, polecenie, null, new RoutedEventArgs());
        else Wolaj(okno, polecenie);
        Dialog<OknoDlugosc>(okno, "5");
        Assert.Equal(oczekiwane, string.Join(" ", Szkic(mapa).Select(p => $"{p.X:0.###},{p.Y:0.###}")));
    }

    [AvaloniaTheory]
    [InlineData(true)]
    [InlineData(false)]
    public void H14_DomiarProstokatnyOdLiniiPomiarowejAlboWskazanejBazy(bool zLinia)
    {
        var (okno, mapa) = Rysowanie((20, 20));
        var linia = new WorkFeature { Rodzaj = RodzajFeatury.Linia, Punkty = [new(0, 0), new(10, 0)] };
        Pole<ObszarRoboczy>(okno, "_obszar").Robocza.Warstwy.Add(new WarstwaRobocza { Nazwa = "Pomiar", Featury = { linia } });
        if (zLinia) mapa.PrzelaczBlok(linia);
        Wolaj(okno, "PunktZDomiaruProstokatnego");
        if (!zLinia) Wskaz(mapa, (0, 0), (10, 0));
        Dialog<OknoPunktZDomiaru>(okno, "4", "2").Close();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(new Wspolrzedna(4, 2), Szkic(mapa)[^1]);
        Assert.True(mapa.RysujeWielopunktowy);
    }

    [AvaloniaFact]
    public void H15_PodzialOdcinkaNaCzesciDoSzkicu()
    {
        var (okno, mapa) = Rysowanie((20, 20));
        Wolaj(okno, "OnMenuPodzialOdcinka", null, new RoutedEventArgs());
        var f = typeof(MapView).GetField("OdcinekDoPodzialu", Wszystkie)!;
        ((Action<Wspolrzedna, Wspolrzedna>)f.GetValue(mapa)!)(new(0, 0), new(0, 8));
        Dispatcher.UIThread.RunJobs();
        okno.OwnedWindows.Single().GetLogicalDescendants().OfType<NumericUpDown>().First().Value = 4;
        Dialog<Window>(okno);
        Assert.Equal([new(20, 20), new(0, 2), new(0, 4), new(0, 6)], Szkic(mapa));
        Assert.True(mapa.RysujeWielopunktowy);
    }

    [AvaloniaFact]
    public void H16_SzkicTyczeniaNaWarstwieLiniiPomiarowej()
    {
        var (okno, mapa) = Rysowanie();
        var linia = new WorkFeature { Rodzaj = RodzajFeatury.Linia, Punkty = [new(0, 0), new(20, 0)] };
        var punkt = WorkFeature.Punkt(new Wspolrzedna(10, 3));
        var pomiar = new WarstwaRobocza { Nazwa = "Pomiar", Featury = { linia, punkt } };
        Pole<ObszarRoboczy>(okno, "_obszar").Robocza.Warstwy.Add(pomiar);
        mapa.PrzelaczBlok(linia);
        mapa.PrzelaczBlok(punkt);
        Wolaj(okno, "SzkicTyczeniaOdLinii");
        Dialog<OknoSzkicTyczenia>(okno);
        Assert.True(linia.LiniaPomiarowa);
        Assert.True(pomiar.Featury.Count > 2, Status(okno));
    }
}
