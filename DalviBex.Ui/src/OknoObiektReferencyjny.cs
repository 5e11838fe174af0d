/*
 * Shows one GML feature from a reference set in a read-only window. It has a banner naming the
 * set's alias, a header built from the code, the code's name and the class name, and a line with
 * area, length and point count. Below that are two tabs: a table of simple attributes and a
 * fixed-width coordinate listing. The constructor builds every control once from the feature. The
 * two static helpers turn the XElement and the point list into controls, and Pokaz shows the
 * window modally and completes when it is closed.
 */
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Okienko podglądu obiektu z danych referencyjnych (np. granica powiatu z BDOT): kod i nazwa
/// klasy, atrybuty oraz wykaz współrzędnych. Świadomie niemodyfikowalne — obiekt
/// żyje tylko w pamięci i do pliku wychodzącego nie trafia.
/// </summary>
public sealed class OknoObiektReferencyjny : Window
{
    public OknoObiektReferencyjny(ZestawReferencyjny zestaw, ObiektGml obiekt,
        string kod, string nazwaKodu)
    {
        Title = "Obiekt z danych referencyjnych";
        Width = 720;
        SizeToContent = SizeToContent.Height;
        MinHeight = 320;
        CanResize = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The background is chosen once from the application theme at construction; if there is no
        // current Application, the light colour is used.
        var ciemny = global::Avalonia.Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;
        Background = ciemny ? Brush.Parse("#2B3340") : Brush.Parse("#EEF3FA");

        var etykieta = new TextBlock
        {
            Text = "DANE REFERENCYJNE — zestaw „" + zestaw.Alias + "”. Obiekt tylko do oglądania; nie wchodzi "
                   + "do pliku wychodzącego i nie można go zmienić.",
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeight.SemiBold,
            Background = Brush.Parse("#C9DCF5"),
            Foreground = Brushes.Black,
            Padding = new Thickness(10, 6)
        };
        // Empty parts are dropped. For example, kod "A1" with an empty nazwaKodu gives "A1 —
        // (class name)", and with both empty only "(class name)" remains.
        var naglowek = new TextBlock
        {
            Text = (!string.IsNullOrEmpty(kod) ? kod + " — " : "")
                   + (!string.IsNullOrEmpty(nazwaKodu) ? nazwaKodu + "  " : "")
                   + "(" + obiekt.NazwaKlasy + ")",
            FontWeight = FontWeight.SemiBold, FontSize = 14,
            Margin = new Thickness(12, 10, 12, 0)
        };
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        // Each coordinate is paired with its optional height H, matching the tuple list
        // WykazWspolrzednych expects. The list is materialised so the count and the listing come
        // from one pass.
        var punkty = ParserGeometrii.WspolrzedneZ(obiekt.Element).Select(w => (w, w.H)).ToList();
        var pole = 0.0; var dlugosc = 0.0;
        // A measure that throws leaves its value at 0. A value of 0 or below is left out of the
        // summary line below.
        try { pole = MiaryGeometrii.Pole(obiekt.Element); } catch { }
        try { dlugosc = MiaryGeometrii.Dlugosc(obiekt.Element); } catch { }
        // For example, an area of 1234.567 and a length of 0 give "Pole: 1234.57 m²  •  Punktów:
        // n". The invariant culture keeps a dot as the decimal separator.
        var miary = new TextBlock
        {
            Text = (pole > 0 ? $"Pole: {pole.ToString("0.00", ci)} m²  •  " : "")
                   + (dlugosc > 0 ? $"Długość: {dlugosc.ToString("0.000", ci)} m  •  " : "")
                   + $"Punktów: {punkty.Count}",
            Foreground = Brushes.DimGray, FontSize = 12,
            Margin = new Thickness(12, 2, 12, 0)
        };
        var zakladki = new TabControl { Margin = new Thickness(8) };
        zakladki.Items.Add(new TabItem { Header = "Atrybuty", Content = TabelaAtrybutow(obiekt.Element) });
        zakladki.Items.Add(new TabItem { Header = "Współrzędne punktów",
            Content = WykazWspolrzednych(punkty) });
        var zamknij = new Button { Content = "Zamknij", Width = 110, HorizontalAlignment = HorizontalAlignment.Right };
        zamknij.Click += (_, _) => Close();
        Content = new StackPanel
        {
            Spacing = 4,
            Children = { etykieta, naglowek, miary, zakladki,
                new StackPanel { Margin = new Thickness(12, 0, 12, 12), Children = { zamknij } } }
        };
    }

    /// <summary>
    /// Only direct children with no child elements and non-blank trimmed text become rows. Nested
    /// structures are skipped, and wiersz counts only the rows actually added.
    /// </summary>
    private static Control TabelaAtrybutow(XElement feature)
    {
        var siatka = new Grid { ColumnDefinitions = new ColumnDefinitions("260,*"), Margin = new Thickness(12, 8) };
        var wiersz = 0;
        foreach (var atr in feature.Elements())
        {
            if (atr.HasElements) continue;
            var wartosc = atr.Value.Trim();
            if (wartosc.Length == 0) continue;
            siatka.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var nazwa = new TextBlock { Text = atr.Name.LocalName, FontSize = 12,
                Margin = new Thickness(0, 2, 8, 2), Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap };
            Grid.SetRow(nazwa, wiersz); Grid.SetColumn(nazwa, 0); siatka.Children.Add(nazwa);
            // A read-only, borderless TextBox instead of a TextBlock, so the values can be
            // selected and copied.
            var tekst = new TextBox { Text = wartosc, IsReadOnly = true, BorderThickness = new Thickness(0),
                Background = Brushes.Transparent, FontSize = 12, Padding = new Thickness(0),
                Margin = new Thickness(0, 2), TextWrapping = TextWrapping.Wrap };
            Grid.SetRow(tekst, wiersz); Grid.SetColumn(tekst, 1); siatka.Children.Add(tekst);
            wiersz++;
        }
        // When no child passes the filters, a message is shown instead of an empty grid.
        if (wiersz == 0)
            return new TextBlock { Text = "Obiekt nie ma atrybutów opisowych.",
                Foreground = Brushes.DimGray, Margin = new Thickness(12, 10) };
        return new ScrollViewer { Content = siatka, MaxHeight = 420 };
    }

    /// <summary>
    /// Each line holds the running number (width 5), then X and Y with three decimals (width 14
    /// each), then the height with two decimals (width 8) only when present. The monospace font
    /// keeps these columns aligned.
    /// </summary>
    private static Control WykazWspolrzednych(IReadOnlyList<(Wspolrzedna P, double? Z)> punkty)
    {
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        var sb = new System.Text.StringBuilder();
        var nr = 1;
        foreach (var (p, z) in punkty)
        {
            sb.Append(nr++.ToString().PadLeft(5)).Append("   ").Append(p.X.ToString("0.000", ci).PadLeft(14))
              .Append("   ").Append(p.Y.ToString("0.000", ci).PadLeft(14));
            if (z is { } h) sb.Append("   ").Append(h.ToString("0.00", ci).PadLeft(8));
            sb.Append('\n');
        }
        var tekst = new TextBox
        {
            Text = punkty.Count == 0 ? "— brak współrzędnych —" : sb.ToString(),
            IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap,
            BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            FontFamily = new FontFamily("Consolas,monospace"), Margin = new Thickness(12, 8)
        };
        return new ScrollViewer { Content = tekst, MaxHeight = 420 };
    }

    public async Task Pokaz(Window wlasciciel)
    {
        // Has no result; it only waits until the user closes the window.
        await ShowDialog(wlasciciel);
    }
}
