/*
 * Modal Avalonia dialog that asks for two non-negative radii for circles centred at two picked
 * points, and returns them as a Wynik, or null on Anuluj. The constructor takes the distance
 * between the centres, shows it in the explanation and builds the input grid. On OK, each field is
 * parsed by Liczba, and a failure is reported through Zle. Only input that passes all checks is
 * stored in the static fields, so the next dialog opens with it. Callers await Pokaz, which shows
 * the window over its owner.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace DalviBex.Ui;

public sealed class OknoPunktyStycznosci : Window
{
    public sealed record Wynik(double R1, double R2);

    /// <summary>
    /// Static, so the last accepted texts carry over to every later instance of the dialog.
    /// </summary>
    private static string _ostR1 = "50.000";
    private static string _ostR2 = "20.000";
    private readonly TextBox _r1;
    private readonly TextBox _r2;
    private readonly TextBlock _blad;

    private static TextBlock Objasnienie(string tekst) => new()
    {
        Text = tekst,
        FontSize = 11,
        Foreground = Brushes.Gray,
        TextWrapping = TextWrapping.Wrap,
        MaxWidth = 500,
    };

    public OknoPunktyStycznosci(double odlegloscSrodkow)
    {
        _r1 = new TextBox { Width = 110, Text = _ostR1 };
        _r2 = new TextBox { Width = 110, Text = _ostR2 };
        _blad = new TextBlock
        {
            Foreground = Brushes.Firebrick,
            FontSize = 11,
            IsVisible = false,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 500,
        };

        Title = "Punkty styczności";
        SizeToContent = SizeToContent.WidthAndHeight;
        MinWidth = 460;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var wyjasnienie = Objasnienie(
            $"Wskazane punkty są środkami okręgów, odległość między nimi {odlegloscSrodkow:0.000} m. " +
            "Powstaną dwa punkty: po jednym na każdym okręgu, leżące na wspólnej stycznej. " +
            "Strona wynika z kolejności wskazania środków — odwrotna kolejność daje styczną z drugiej strony.");

        // Columns are label, R1 box, a 16-pixel gap, label, R2 box. Wstaw puts the label in the
        // given column and the box in the next one, which is why R2 starts at 3.
        var siatka = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,16,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto"),
        };
        Wstaw(siatka, 0, "Promień R1 [m]:", _r1);
        Wstaw(siatka, 3, "Promień R2 [m]:", _r2);

        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 90 };
        var anuluj = new Button { Content = "Anuluj", IsCancel = true, MinWidth = 90 };
        ok.Click += (_, _) =>
        {
            var r1 = Liczba(_r1);
            if (r1 is null or < 0)
            {
                Zle("Promień R1 musi być liczbą nieujemną.", _r1);
                return;
            }

            var r2 = Liczba(_r2);
            if (r2 is null or < 0)
            {
                Zle("Promień R2 musi być liczbą nieujemną.", _r2);
                return;
            }

            // This rejects one circle lying inside the other or touching it internally. For
            // example, R1=50, R2=20 and distance 30 gives 30 >= 30, which fails, while distance
            // 30.001 passes. The error always focuses R1.
            if (Math.Abs(r1.Value - r2.Value) >= odlegloscSrodkow)
            {
                Zle("Różnica promieni nie może dorównywać odległości środków — mniejszy okrąg leżałby " +
                    "wtedy wewnątrz większego i wspólnej stycznej nie ma.", _r1);
                return;
            }

            // The raw text is stored rather than the parsed number, so a comma typed by the user
            // is restored as typed.
            _ostR1 = _r1.Text ?? "";
            _ostR2 = _r2.Text ?? "";
            Close(new Wynik(r1.Value, r2.Value));
        };

        anuluj.Click += (_, _) => Close(null);

        var przyciski = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        przyciski.Children.Add(ok);
        przyciski.Children.Add(anuluj);

        var panel = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 10 };
        panel.Children.Add(wyjasnienie);
        panel.Children.Add(siatka);
        panel.Children.Add(_blad);
        panel.Children.Add(przyciski);
        Content = panel;

        // Focus is set once the window has opened, not in the constructor.
        Opened += (_, _) =>
        {
            _r1.Focus();
            _r1.SelectAll();
        };
    }

    private static void Wstaw(Grid g, int kolumna, string podpis, TextBox pole)
    {
        var t = new TextBlock { Text = podpis, VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(0, 0, 8, 0) };
        Grid.SetColumn(t, kolumna);
        g.Children.Add(t);
        Grid.SetColumn(pole, kolumna + 1);
        g.Children.Add(pole);
    }

    /// <summary>
    /// The message stays visible and is simply overwritten by the next failed check.
    /// </summary>
    private void Zle(string tekst, TextBox pole)
    {
        _blad.Text = tekst;
        _blad.IsVisible = true;
        pole.Focus();
        pole.SelectAll();
    }

    /// <summary>
    /// Commas become dots so either decimal separator parses under the invariant culture, e.g.
    /// "12,5" gives 12.5. Empty or null text returns null.
    /// </summary>
    private static double? Liczba(TextBox pole)
        => double.TryParse((pole.Text ?? "").Replace(',', '.'),
                           System.Globalization.NumberStyles.Float,
                           System.Globalization.CultureInfo.InvariantCulture, out var wynik)
            ? wynik : null;

    public Task<Wynik?> Pokaz(Window wlasciciel) => ShowDialog<Wynik?>(wlasciciel);
}
