/*
 * Ends pointer drags on the page and builds the property-panel widgets for the print-layout
 * designer window: colour swatches, a two-column label/control grid and section headings. Every
 * completed edit marks the window as changed and schedules a preview refresh.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using DalviBex.Rdzen;
using System;

namespace DalviBex.Ui;

public sealed partial class OknoKreatorWydruku : Window
{
    // Zwalnia chwyt po puszczeniu myszy nad kartką, czyści prowadnice i odświeża podgląd.
    private void KartkaReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Releases that don't end an active grab return here, so they never mark the layout as
        // changed or schedule a preview.
        if (_chwyt == Chwyt.Brak) return;
        _chwyt = Chwyt.Brak;
        // Releasing capture lets later pointer events go to whatever is under the pointer again.
        e.Pointer.Capture(null);
        // The frames are redrawn only when guides were actually shown.
        if (_prowadnice.Count > 0)
        {
            _prowadnice.Clear();
            OdswiezRamki();
        }
        Zmieniono();
        ZaplanujPodglad();
    }

    #region Widżety właściwości

    private static Border Probka()
    {
        return new Border
        {
            Width = 64, Height = 22, HorizontalAlignment = HorizontalAlignment.Left,
            BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
    }

    private void PodepnijKolor(Border probka, Func<ElementKompozycji, uint?> pobierz,
        Action<ElementKompozycji, uint> zapisz, bool zKryciem = false)
    {
        ToolTip.SetTip(probka, "Kliknij, aby zmienić kolor");
        probka.PointerPressed += async (_, _) =>
        {
            // Clicks with no selected element are ignored.
            if (Wybrany() is not { } e) return;
            // An element with no colour yet opens the dialog with uint.MaxValue as its starting
            // value.
            var okno = new OknoKolor(pobierz(e) ?? uint.MaxValue, false, zKryciem, null);
            // A cancelled dialog leaves the element untouched.
            if (!await okno.Pokaz(this)) return;
            zapisz(e, okno.Kolor);
            Zmieniono();
            PokazWlasciwosci();
            ZaplanujPodglad();
        };
    }

    private static Grid Siatka(params (string Etykieta, Control Kontrolka, string? Podpowiedz)[] wiersze)
    {
        // The label column is fixed at 110 pixels and the controls take the remaining width.
        var siatka = new Grid { ColumnDefinitions = new ColumnDefinitions("110,*") };
        for (int i = 0; i < wiersze.Length; i++)
        {
            siatka.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            // This overwrites any margin the caller set on the control.
            wiersze[i].Kontrolka.Margin = new Thickness(0, 2);
            var caption = new TextBlock { Text = wiersze[i].Etykieta, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(caption, i);
            siatka.Children.Add(caption);
            Grid.SetRow(wiersze[i].Kontrolka, i);
            Grid.SetColumn(wiersze[i].Kontrolka, 1);
            siatka.Children.Add(wiersze[i].Kontrolka);
            // The hint goes on the control only, not on its label.
            if (wiersze[i].Podpowiedz is { } podp) ToolTip.SetTip(wiersze[i].Kontrolka, podp);
        }
        return siatka;
    }

    private static TextBlock Sekcja(string tekst) => new()
    {
        Text = tekst, Margin = new Thickness(0, 6, 0, 0), Foreground = Brushes.DimGray
    };

    #endregion
}
