using System.Reflection;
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
        var d = okno.OwnedWindows.OfType<T>().LastOrDefault() ?? throw new Exception("brak okna: " + Status(okno) + " / " + Pole<MapView>(okno, "_mapa").RysujeWielopunktowy + " / " + string.Join(",", okno.OwnedWindows.Select(x => x.GetType().Name + ":" + x.Title)) + " / " + Pole<MapView>(okno, "_mapa").AktualneNarzedzie);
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
}
