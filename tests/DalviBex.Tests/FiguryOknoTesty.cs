using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Reactive;
using Avalonia.Threading;
using DalviBex.Rdzen;
using DalviBex.Ui;
using static DalviBex.Tests.EdycjaGmlOknoTesty;

namespace DalviBex.Tests;

/// <summary>Menu figury warstwy roboczej z okna głównego: tworzenie na warstwie figury, operacje na punkcie aktywnym.</summary>
[Collection(nameof(EdycjaGmlOknoTesty))]
public class FiguryOknoTesty
{
    [AvaloniaFact]
    public void G3_tworz_nowy_obiekt_na_warstwie_figury_zaczyna_rysowanie()
    {
        var (s, w, f) = Figura();
        MenuFigury(s, w, f, "Twórz nowy obiekt na warstwie");
        Assert.Same(w, s.Mapa.AktywnaRysunkowa);
        Assert.Equal(MapView.Narzedzie.RysujLinia, s.Mapa.AktualneNarzedzie);
    }

    /// <summary>Projekt z warstwą „Szkic” i linią 0,0–10,0–10,10 na niej.</summary>
    static (Stan, WarstwaRobocza, WorkFeature) Figura()
    {
        var s = Projekt(Egib);
        var f = new WorkFeature { Rodzaj = RodzajFeatury.Linia, Punkty = [new(0, 0), new(10, 0), new(10, 10)] };
        var w = new WarstwaRobocza { Nazwa = "Szkic", Featury = { f } };
        s.Obszar.Robocza.Warstwy.Add(w);
        s.Mapa.OdswiezDaneWlasne();
        return (s, w, f);
    }

    /// <summary>
    /// Menu figury (jak po prawym kliku) i klik w jego pozycję o napisie zaczynającym się tak. Okno testów nie ma motywu,
    /// więc menu dostaje warstwę nakładek, a jego pozycje zbiera się przy tworzeniu.
    /// </summary>
    static void MenuFigury(Stan s, WarstwaRobocza w, WorkFeature f, string napis)
    {
        var pozycje = new List<MenuItem>();
        using (MenuItem.HeaderProperty.Changed.Subscribe(new AnonymousObserver<AvaloniaPropertyChangedEventArgs<object?>>(e => pozycje.Add((MenuItem)e.Sender))))
        {
            var tresc = (Control)s.Okno.Content!;
            s.Okno.Content = null;
            s.Okno.Content = new VisualLayerManager { Child = tresc };
            s.Wywolaj("PokazMenuFigura", w, f, new Point(0, 0));
        }
        pozycje.Last(m => (m.Header as string)?.StartsWith(napis) == true)
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }
}
