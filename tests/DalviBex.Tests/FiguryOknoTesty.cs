/*
 * Headless Avalonia UI tests for the main window's feature menu and vertex editing by keyboard and
 * mouse. `Figura` builds a project with one three-vertex line on a "Szkic" layer. `MenuFigury`
 * opens the menu and returns an item by header prefix, and `Klik` raises its Click event and
 * drains the dispatcher. The GML tests map ground coordinates to screen points, click, confirm
 * with "Zmień" and check the parsed geometry. The shared collection with `EdycjaGmlOknoTesty`,
 * whose static helpers are imported, keeps these tests from running in parallel with that class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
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
        // Clicking the create item must make the feature's layer the drawing layer and switch to
        // line drawing.
        var (s, w, f) = Figura();
        Klik(MenuFigury(s, w, f, "Twórz nowy obiekt na warstwie"));
        Assert.Same(w, s.Mapa.AktywnaRysunkowa);
        Assert.Equal(MapView.Narzedzie.RysujLinia, s.Mapa.AktualneNarzedzie);
    }

    [AvaloniaFact]
    public void Usuniecie_obiektu_z_menu_figury_cofa_sie()
    {
        var (s, w, f) = Figura();
        // The layer object is looked up again by name after undo instead of reusing `w`, and must
        // hold the original three vertices.
        Klik(MenuFigury(s, w, f, "Usuń obiekt"));
        Assert.Empty(w.Featury);
        s.Wywolaj("Cofnij");
        Assert.Equal([new(0, 0), new(10, 0), new(10, 10)], s.Obszar.Robocza.Warstwy.Single(x => x.Nazwa == "Szkic").Featury.Single().Punkty);
    }

    [AvaloniaFact]
    public void G13_punkt_aktywny_figury_klawiszem_Backspace_i_w_menu_figury()
    {
        var (s, w, f) = Figura();
        // Vertex 1 is (10,0); Backspace removes it, and the point submenu stays enabled because an
        // active vertex remains.
        s.Mapa.ZaznaczPunktZewn(w, f, 1);
        s.Okno.KeyPress(Key.Back, RawInputModifiers.None, PhysicalKey.Backspace, null);
        Assert.Equal([new(0, 0), new(10, 10)], f.Punkty);
        Assert.True(MenuFigury(s, w, f, "Operacje na aktywnym punkcie").IsEnabled);
    }

    [AvaloniaFact]
    public void F6_punkt_aktywny_klawiszem_M_i_prawym_kliku_w_miejscu_kursora()
    {
        var s = Projekt(Egib);
        s.Aktywny("b-1", 1);
        s.Okno.KeyPress(Key.M, RawInputModifiers.None, PhysicalKey.M, "m");
        var z = s.Mapa.WidocznyZakres();
        // Screen position from ground coordinates (30,70): the horizontal fraction comes from Y
        // and the vertical one from MaxX − X, so X grows upward.
        var p = s.Mapa.TranslatePoint(new Point((70 - z.MinY) / (z.MaxY - z.MinY) * s.Mapa.Bounds.Width, (z.MaxX - 30) / (z.MaxX - z.MinX) * s.Mapa.Bounds.Height), s.Okno)!.Value;
        s.Okno.MouseDown(p, MouseButton.Right);
        s.Okno.MouseUp(p, MouseButton.Right);
        // Confirms the change dialog so the edit is written into the GML object.
        s.Odpowiedz("Zmień");
        var w = ParserGeometrii.CzesciWspolrzednych(s.Ob("b-1").Element)[0].Punkty[1].W;
        // The moved vertex must land within 0.01 of (30,70).
        Assert.True(w.Blisko(new Wspolrzedna(30, 70), 0.01), w.ToString());
    }

    [AvaloniaFact]
    public void G11_opis_przesuniety_zostaje_po_Esc()
    {
        var (s, w, f) = Figura();
        f.Atrybuty = new() { ["etykieta"] = "ogrodzenie" };
        s.Mapa.PrzesunOpisFiguryStart(f, w);
        // Reflection calls the private label placer with (20,20), as a drag would, before Escape
        // is pressed.
        typeof(MapView).GetMethod("UstawOpisFiguryW", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(s.Mapa, [new Wspolrzedna(20, 20)]);
        s.Okno.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.Equal(MapView.Narzedzie.Brak, s.Mapa.AktualneNarzedzie);
        Assert.NotNull(f.PrzesuniecieOpisu);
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
    /// Menu figury (jak po prawym kliku) i jego pozycja o napisie zaczynającym się tak. Okno testów nie ma motywu,
    /// więc menu dostaje warstwę nakładek, a jego pozycje zbiera się przy tworzeniu.
    /// </summary>
    static MenuItem MenuFigury(Stan s, WarstwaRobocza w, WorkFeature f, string napis)
    {
        var pozycje = new List<MenuItem>();
        // A class-wide header-change subscription records every `MenuItem` whose header is set
        // while the menu is built, including submenu items; the `using` block ends the
        // subscription afterwards.
        using (MenuItem.HeaderProperty.Changed.Subscribe(new AnonymousObserver<AvaloniaPropertyChangedEventArgs<object?>>(e => pozycje.Add((MenuItem)e.Sender))))
        {
            var tresc = (Control)s.Okno.Content!;
            // Content is cleared first so the old tree is detached before it is placed inside the
            // new layer manager, because a control can have only one parent.
            s.Okno.Content = null;
            s.Okno.Content = new VisualLayerManager { Child = tresc };
            s.Wywolaj("PokazMenuFigura", w, f, new Point(0, 0));
        }
        // The last item whose header starts with the prefix wins; `Last` throws when none matches.
        return pozycje.Last(m => (m.Header as string)?.StartsWith(napis) == true);
    }

    static void Klik(MenuItem m)
    {
        m.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // Drains the dispatcher so posted work and async handler continuations finish before the
        // assertions.
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void F10_kontynuacja_linii_3d_do_wierzcholka_innej_linii_bierze_jego_wysokosc()
    {
        var s = Projekt(Gesut);
        s.Aktywny("w-1");
        s.Wywolaj("KontynuujGml");
        var z = s.Mapa.WidocznyZakres();
        // Screen point for ground (70,50), shifted 2 pixels right, so the click lands near the
        // other line's vertex rather than exactly on it.
        var p = s.Mapa.TranslatePoint(new Point((50 - z.MinY) / (z.MaxY - z.MinY) * s.Mapa.Bounds.Width + 2, (z.MaxX - 70) / (z.MaxX - z.MinX) * s.Mapa.Bounds.Height), s.Okno)!.Value;
        s.Okno.MouseDown(p, MouseButton.Left);
        s.Okno.MouseUp(p, MouseButton.Left);
        s.Mapa.ZakonczKontynuacje(true);
        s.Odpowiedz("Zmień");
        // The continued last vertex must take that vertex's height.
        Assert.Equal(98, ParserGeometrii.CzesciGeometrii(s.Ob("w-1").Element)[0].Punkty[^1].Z);   // wierzchołek W3
    }

    [AvaloniaFact]
    public void F6_wstawienie_punktu_w_linii_3d_na_wierzcholku_innej_linii_bierze_jego_wysokosc_i_opis_nowego_punktu()
    {
        var s = Projekt(Gesut);
        s.Aktywny("w-1");
        s.Okno.KeyPress(Key.I, RawInputModifiers.None, PhysicalKey.I, "i");
        var z = s.Mapa.WidocznyZakres();
        var p = s.Mapa.TranslatePoint(new Point((50 - z.MinY) / (z.MaxY - z.MinY) * s.Mapa.Bounds.Width + 2, (z.MaxX - 70) / (z.MaxX - z.MinX) * s.Mapa.Bounds.Height), s.Okno)!.Value;
        s.Okno.MouseDown(p, MouseButton.Left);
        s.Okno.MouseUp(p, MouseButton.Left);
        s.Odpowiedz("Zmień");
        // The inserted vertex becomes index 1 with height 98, and the status reports it as point 2
        // of 4.
        Assert.Equal(98, ParserGeometrii.CzesciGeometrii(s.Ob("w-1").Element)[0].Punkty[1].Z);   // wierzchołek W3
        Assert.StartsWith("Punkt 2/4", s.Status);
    }

    [AvaloniaFact]
    public void F6_wstawienie_i_kontynuacja_linii_2d_na_wierzcholku_linii_3d_zostawiaja_ja_plaska()
    {
        var s = Projekt(Gesut);
        s.Aktywny("w-2");
        var z = s.Mapa.WidocznyZakres();
        var p = s.Mapa.TranslatePoint(new Point((50 - z.MinY) / (z.MaxY - z.MinY) * s.Mapa.Bounds.Width + 2, (z.MaxX - 70) / (z.MaxX - z.MinX) * s.Mapa.Bounds.Height), s.Okno)!.Value;
        s.Okno.KeyPress(Key.I, RawInputModifiers.None, PhysicalKey.I, "i");
        s.Okno.MouseDown(p, MouseButton.Left);
        s.Okno.MouseUp(p, MouseButton.Left);
        s.Odpowiedz("Zmień");
        // After insertion on the 2D line, the line has three vertices.
        Assert.Equal(3, s.Punkty("w-2"));
        s.Mapa.UstawNarzedzie(MapView.Narzedzie.KontynuacjaGml);
        s.Okno.MouseDown(p, MouseButton.Left);
        s.Okno.MouseUp(p, MouseButton.Left);
        s.Mapa.ZakonczKontynuacje(true);
        var punkty = ParserGeometrii.CzesciGeometrii(s.Ob("w-2").Element)[0].Punkty;
        Assert.Equal(4, punkty.Count);
        // Both insertion and continuation at the 3D vertex must leave every vertex of the 2D line
        // without a height.
        Assert.All(punkty, q => Assert.Null(q.Z));   // wierzchołek W3 ma 98, a W2 zostaje 2D
    }
}
