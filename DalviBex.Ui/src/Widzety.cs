using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DalviBex.Ui;

/// <summary>Drobne kontrolki i układy wspólne dla okien dialogowych budowanych w kodzie.</summary>
public static class Widzety
{
    /// <summary>Formularz dwukolumnowy: etykieta po lewej, pole po prawej.</summary>
    public static Grid Formularz(params (string Etykieta, Control Pole)[] wiersze)
    {
        // One Auto row is added per pair, and the label and the field share row index i. Any
        // control passed in as a field is moved into this grid.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), RowSpacing = 6, ColumnSpacing = 10 };
        for (int i = 0; i < wiersze.Length; i++)
        {
            g.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var t = new TextBlock { Text = wiersze[i].Etykieta, VerticalAlignment = VerticalAlignment.Center };
            var p = wiersze[i].Pole;
            Grid.SetRow(t, i); Grid.SetRow(p, i); Grid.SetColumn(p, 1);
            g.Children.Add(t); g.Children.Add(p);
        }
        return g;
    }

    /// <summary>Przyciski wyrównane do prawej, jak na dole każdego okna.</summary>
    public static StackPanel PasekPrzyciskow(params Control[] przyciski)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        foreach (var b in przyciski) p.Children.Add(b);
        return p;
    }

    /// <summary>Para przycisków OK/Anuluj zamykających okno wynikiem <c>true</c>/<c>false</c>;
    /// <paramref name="przyOk"/> może zatrzymać zamknięcie, zwracając fałsz.</summary>
    public static StackPanel OkAnuluj(Window okno, Func<bool>? przyOk = null, string napisOk = "OK")
    {
        // IsDefault and IsCancel let Enter and Escape trigger these buttons. With no przyOk, OK
        // always closes the window with true.
        var ok = new Button { Content = napisOk, IsDefault = true, MinWidth = 90 };
        // If przyOk returns false, the window stays open and nothing is reported to the caller.
        ok.Click += (_, _) => { if (przyOk?.Invoke() ?? true) okno.Close(true); };
        var anuluj = new Button { Content = "Anuluj", IsCancel = true, MinWidth = 90 };
        anuluj.Click += (_, _) => okno.Close(false);
        return PasekPrzyciskow(ok, anuluj);
    }

    /// <summary>Szary opis pod polem albo nad formularzem.</summary>
    public static TextBlock Objasnienie(string tekst) => new()
    {
        Text = tekst, FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Color.FromRgb(110, 110, 110)),
    };

    /// <summary>Liczba wpisana z przecinkiem albo kropką; null, gdy to nie liczba.</summary>
    public static double? Liczba(string? tekst) =>
        double.TryParse((tekst ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>Pole liczbowe z zakresem i krokiem.</summary>
    public static NumericUpDown PoleLiczby(double wartosc, double min, double max, double krok, string format = "0.##") => new()
    {
        Value = (decimal)Math.Clamp(wartosc, min, max), Minimum = (decimal)min, Maximum = (decimal)max,
        Increment = (decimal)krok, FormatString = format, MinWidth = 130, HorizontalAlignment = HorizontalAlignment.Left,
    };

    /// <summary>Próbka koloru, której kliknięcie otwiera <see cref="OknoKolor"/>.</summary>
    public static Button PrzyciskKoloru(Func<uint> pobierz, Action<uint> ustaw, bool zKryciem = false)
    {
        var probka = new Border { Width = 56, Height = 18, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };
        // Rereads the colour through pobierz, so the swatch shows whatever ustaw actually stored.
        void Odswiez() => probka.Background = new SolidColorBrush(Color.FromUInt32(pobierz()));
        Odswiez();
        var b = new Button { Content = probka, Padding = new Thickness(3), HorizontalAlignment = HorizontalAlignment.Left };
        ToolTip.SetTip(b, "Kliknij, aby zmienić kolor");
        b.Click += async (_, _) =>
        {
            // The dialog needs a Window owner. If the button is not hosted in one, the click does
            // nothing.
            if (TopLevel.GetTopLevel(b) is not Window w) return;
            var okno = new OknoKolor(pobierz(), false, zKryciem);
            // Cancelling the dialog leaves the colour unchanged and does not call ustaw.
            if (!await okno.Pokaz(w)) return;
            ustaw(okno.Kolor);
            Odswiez();
        };
        return b;
    }
}
