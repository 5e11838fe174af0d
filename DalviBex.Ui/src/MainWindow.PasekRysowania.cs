/*
 * Event handlers of the main window for layer upkeep (clearing a layer, editing its properties,
 * choosing the layer to draw on or create on) and for the drawing toolbar and its menus. Most
 * handlers only pass the click to a method of `_mapa` or to an async helper of the window. Several
 * then give focus back to `_mapa`, so keys pressed next reach the map. Clearing a layer calls
 * `_obszar.ZapamietajRobocza(false)` before removing objects, then refreshes the map, menu and
 * title.
 */
using System;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using BitMiracle.LibTiff.Classic;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

public partial class MainWindow : Window
{
    // ======================================================== czyszczenie warstwy

    /// <summary>
    /// Wyczyszczenie warstwy roboczej: sama warstwa zostaje — razem z nazwą, grupą i
    /// stylem — znikają jej obiekty. O potwierdzeniu: jest czego żal.
    /// </summary>
    private async void OnCzyscWarstwe(WarstwaRobocza w)
    {
        // When the dialog returns false, the method returns before anything is touched.
        if (!await new OknoPotwierdzenie(
                "Wyczyszczenie warstwy",
                $"Usunąć wszystkie obiekty z warstwy „{w.Nazwa}”? Obiektów: {w.Featury.Count}.\n\n" +
                "Sama warstwa zostanie — razem z nazwą, grupą i stylem.", "Wyczyść", "Anuluj")
            .Pokaz(this))
            return;

        // The count is read before `Clear`, because afterwards it would be 0 and the status line
        // could not report it.
        var ile = w.Featury.Count;
        // Called before `Clear`, so whatever it records still sees the layer with its objects.
        _obszar.ZapamietajRobocza(false);
        w.Featury.Clear();
        // The layer object itself stays in place, so only its drawing and the dependent menu,
        // title and colouring are refreshed.
        _mapa.OdswiezDaneWlasne();
        KolorDaneWlasne();
        AktualizujMenu();
        AktualizujTytul();
        _status.Text = $"Wyczyszczono warstwę „{w.Nazwa}” — usunięto obiektów: {ile}.";
    }

    // ======================================================== właściwości warstw

    /// <summary>
    /// Okno właściwości warstwy. Gdy warstwa zmieniła w nim grupę — komunikat, który
    /// przycisk rządzi teraz jej widocznością i w jakiej grupie była wcześniej.
    /// </summary>
    private async void OnWlasciwosciWarstwy(WarstwaRobocza warstwa)
    {
        // The group is read before the dialog because the dialog edits the same `warstwa` object,
        // and this comparison is the only way to see a change.
        var grupaPrzed = warstwa.Grupa;
        // `KolorDaneWlasne` is handed to the dialog as a callback, so colours can be refreshed
        // from inside it.
        await new OknoWlasciwosciWarstwy(warstwa, KolorDaneWlasne).Pokaz(this);
        AktualizujMenu();
        // The note only appears when the group changed. The line about the former group is left
        // out when the layer had been in `GrupaWarstwy.Brak`. An empty second label is passed for
        // the dialog's second button.
        if (warstwa.Grupa != grupaPrzed)
            await new OknoPotwierdzenie(
                    "Warstwa zmieniła grupę",
                    $"Warstwa „{warstwa.Nazwa}” należy teraz do grupy „{OknoWlasciwosciWarstwy.NazwaGrupy(warstwa.Grupa)}”.\n\n" +
                    $"Widocznością rządzi przycisk „{PrzyciskGrupy(warstwa.Grupa)}” i tam — pod prawym klikiem — " +
                    $"jest od tej chwili wykaz tej warstwy." +
                    (grupaPrzed == GrupaWarstwy.Brak
                        ? ""
                        : $"\n\nWcześniej była w grupie „{OknoWlasciwosciWarstwy.NazwaGrupy(grupaPrzed)}”."),
                    "OK", "")
                .Pokaz(this);
    }

    // ======================================================== warstwy

    private async void OnPrzelaczRysunkowa(WarstwaRobocza w)
    {
        await PrzelaczAktywnaRysunkowa(w);
    }

    /// <summary>
    /// Wybór warstwy, na której powstają nowe obiekty — z zamknięciem menu głównego.
    /// </summary>
    private async void OnWybierzWarstweDoTworzenia(WarstwaRobocza w, RoutedEventArgs e)
    {
        // Marking the event handled stops it from bubbling further. The main menu is closed before
        // the awaited selection starts.
        e.Handled = true;
        this.FindControl<Menu>("MenuGlowne")?.Close();
        await WybierzWarstweDoTworzenia(w);
    }

    // ======================================================== pasek rysowania

    private void OnMenuRysWspolrzedne(object? a, RoutedEventArgs b)
    {
        // Reuses the toolbar handler, passing a null sender and fresh event args.
        OnRysWspolrzedne(null, new RoutedEventArgs());
    }

    private void OnMenuRysWspolrzedneH(object? a, RoutedEventArgs b)
    {
        OnRysWspolrzedneH();
    }

    private void OnMenuRysCiag(object? a, RoutedEventArgs b)
    {
        OnRysCiag(null, new RoutedEventArgs());
    }

    private void OnDoPoczatkuRysNie(object? a, RoutedEventArgs b)
    {
        // `false` here and `true` in the next handler are the only difference between the two menu
        // choices.
        _mapa.DoPoczatkuRys(false);
    }

    private void OnDoPoczatkuRysTak(object? a, RoutedEventArgs b)
    {
        _mapa.DoPoczatkuRys(true);
    }

    private void OnNowaCzescRys(object? a, RoutedEventArgs b)
    {
        _mapa.NowaCzescRys();
        // Focus goes back to the map, so drawing can continue from the keyboard.
        _mapa.Focus();
    }

    private void OnZakonczFigure(object? a, RoutedEventArgs b)
    {
        _mapa.ZakonczFigure();
    }

    private async void OnPunktZPomiaruBiegunowego(object? a, RoutedEventArgs b)
    {
        await PunktZPomiaruBiegunowego();
    }

    private async void OnPunktZWcieciaLiniowego(object? a, RoutedEventArgs b)
    {
        await PunktZWcieciaLiniowego();
    }

    private async void OnPunktZWcieciaKatowego(object? a, RoutedEventArgs b)
    {
        await PunktZWcieciaKatowego();
    }

    private async void OnPunktZWcieciaWstecz(object? a, RoutedEventArgs b)
    {
        await PunktZWcieciaWstecz();
    }

    private void OnSrodekWpisanego(object? a, RoutedEventArgs b)
    {
        // Each of the three handlers starts the same base-picking mode on the map, differing only
        // in the `CelBazy` target.
        _mapa.ZacznijWskazywanieBazy(CelBazy.SrodekWpisanego);
    }

    private void OnSrodekOpisanego(object? a, RoutedEventArgs b)
    {
        _mapa.ZacznijWskazywanieBazy(CelBazy.SrodekOpisanego);
    }

    private void OnPunktyStycznosci(object? a, RoutedEventArgs b)
    {
        _mapa.ZacznijWskazywanieBazy(CelBazy.PunktyStycznosci);
    }

    private void OnMenuPodzialOdcinka(object? a, RoutedEventArgs b)
    {
        OnPodzialOdcinka(null, new RoutedEventArgs());
    }

    private async void OnProstokatZOstatniego(object? a, RoutedEventArgs b)
    {
        await ProstokatZOstatniego();
    }

    private async void OnPrzedluzOstatni(object? a, RoutedEventArgs b)
    {
        await PrzedluzOstatni();
    }

    private void OnWierzcholekZPrzeciecia(object? a, RoutedEventArgs b)
    {
        WierzcholekZPrzeciecia();
    }

    /// <summary>
    /// Pozycja „Dodaj enklawę”: do tworzonego poligonu (Shift+I) albo do poligonu
    /// zaznaczonego lewym klikiem.
    /// </summary>
    private MenuItem PozycjaEnklawy(bool doTworzonego)
    {
        var pozycja = new MenuItem
        {
            Header = doTworzonego ? "Dodaj enklawę (do tworzonego poligonu)" : "Dodaj enklawę (do zaznaczonego poligonu)",
            InputGesture = doTworzonego ? new KeyGesture(Key.I, KeyModifiers.Shift) : null,
        };
        if (doTworzonego)
        {
            pozycja.Click += OnDodajEnklaweRysowana;
        }
        else
        {
            // The selected figure is read when the item is clicked, not when the menu is built.
            // The figure must be a polygon (`Wielokat`).
            pozycja.Click += (_, _) =>
            {
                var f = _mapa.WybranaFigura;
                if (f != null && f.Rodzaj == RodzajFeatury.Wielokat)
                {
                    _mapa.RozpocznijEnklawe(f);
                    return;
                }
                // Reached when nothing is selected or the selection is not a polygon.
                _status.Text = "Najpierw zaznacz poligon (lewy klik), potem „Dodaj enklawę”.";
            };
        }
        return pozycja;
    }

    private void OnDodajEnklaweRysowana(object? a, RoutedEventArgs b)
    {
        _mapa.DodajEnklaweRysowana();
        _mapa.Focus();
    }

    private void OnImportujGeometrie(object? a, RoutedEventArgs b)
    {
        var f = _mapa.WybranaFigura;
        // Short-circuiting skips the import when nothing is selected. The toolbar is shown only
        // when the import reports success.
        if (f != null && _mapa.ImportujGeometrieDoTworzonego(f))
            PokazPasekRysowania();
        _mapa.Focus();
    }

    private static void DodajImport(MenuFlyout m, MenuItem? import)
    {
        // A null item leaves the flyout unchanged, without even the separator.
        if (import == null) return;
        m.Items.Add(new Separator());
        m.Items.Add(import);
    }

    private void OnZamknietoMenuRysowania(object? a, EventArgs b)
    {
        // When the drawing menu closes, keyboard focus returns to the map.
        _mapa.Focus();
    }
}
