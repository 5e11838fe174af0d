/*
 * Builds the dialog in which the user accepts proposed parcels. Each proposed number gets one grid
 * row with three parts: an editable number, the geometric area shown read-only, and an editable
 * registry area in hectares. Every edit of a hectare field calls Przelicz, and Przelicz is also
 * called once after all rows exist. The accept button sets _ok and closes only when Sprawdz
 * returns true. The text boxes are stored in _numery and _pola in row order, so index i in both
 * lists refers to the same parcel.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DalviBex.Ui;

public sealed partial class OknoPrzyjeciaDzialek
{
    /// <param name="numery">Numery proponowane działkom.</param>
    /// <param name="powierzchnieM2">Pola z geometrii (z redukcją, gdy <paramref name="redukcja"/>).</param>
    /// <param name="polaEwidHa">Pola ewidencyjne proponowane (rozdzielone z pola działki dzielonej).</param>
    public OknoPrzyjeciaDzialek(DaneDzialkiDzielonej dane, bool redukcja, IReadOnlyList<string> numery,
        IReadOnlyList<double> powierzchnieM2, IReadOnlyList<double> polaEwidHa, int miejsca, double? poleDzielonej)
    {
        _miejsca = miejsca;
        _poleDzielonej = poleDzielonej;
        var ci = CultureInfo.InvariantCulture;
        // Format string with `miejsca` decimal places; for example miejsca = 4 gives "0.0000", so
        // 0.12345 ha is shown as "0.1235".
        string wzor = "0." + new string('0', miejsca);
        Title = "Przyjęcie działek projektowanych" + (string.IsNullOrEmpty(dane.Numer) ? "" : " — działka " + dane.Numer);
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var siatka = new Grid { ColumnDefinitions = new ColumnDefinitions("150,*,140"), RowSpacing = 4, ColumnSpacing = 8 };
        // Row 0 holds the headers, so parcel rows are placed at i + 1 below.
        siatka.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        string[] naglowki = ["Numer działki", redukcja ? "Pole z geometrii (z redukcją)" : "Pole z geometrii", "Pole ewid. [ha]"];
        for (int k = 0; k < 3; k++)
        {
            var t = new TextBlock { Text = naglowki[k], FontWeight = FontWeight.SemiBold };
            Grid.SetColumn(t, k);
            siatka.Children.Add(t);
        }
        _numery = [];
        _pola = [];
        // The row count follows numery only. A missing geometric area shows as 0.00 m², and a
        // missing registry area leaves the field empty, instead of an index exception.
        for (int i = 0; i < numery.Count; i++)
        {
            siatka.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var nr = new TextBox { Text = numery[i] };
            var m2 = new TextBlock
            {
                Text = (i < powierzchnieM2.Count ? powierzchnieM2[i] : 0).ToString("0.00", ci) + " m²",
                VerticalAlignment = VerticalAlignment.Center,
            };
            var ha = new TextBox { Text = i < polaEwidHa.Count ? polaEwidHa[i].ToString(wzor, ci) : "" };
            // The handler is attached after Text was set in the initializer, so filling the row
            // does not trigger it; the single explicit Przelicz call below covers the initial
            // state.
            ha.TextChanged += (_, _) => Przelicz();
            Grid.SetRow(nr, i + 1); Grid.SetRow(m2, i + 1); Grid.SetRow(ha, i + 1);
            Grid.SetColumn(m2, 1); Grid.SetColumn(ha, 2);
            siatka.Children.Add(nr); siatka.Children.Add(m2); siatka.Children.Add(ha);
            _numery.Add(nr);
            _pola.Add(ha);
        }
        Przelicz();

        var ok = new Button { Content = "Przyjmij działki", IsDefault = true, MinWidth = 90 };
        // _ok stays false unless Sprawdz passes, so closing by Anuluj or the title bar leaves it
        // unset.
        ok.Click += (_, _) => { if (Sprawdz()) { _ok = true; Close(); } };
        var anuluj = new Button { Content = "Anuluj", IsCancel = true, MinWidth = 90 };
        anuluj.Click += (_, _) => Close();
        Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 8,
            Children =
            {
                Widzety.Objasnienie("Nadaj działkom numery i pola ewidencyjne. Suma pól musi się równać polu działki dzielonej."),
                siatka, _suma, _blad, Widzety.PasekPrzyciskow(ok, anuluj),
            },
        };
    }
}
