/*
 * Modal dialog for entering a scale denominator, prefilled with the current value, or with 1000
 * when that value is not positive. The OK button parses the text into Wynik and then closes with
 * true; Anuluj closes with false. After Pokaz completes the caller reads Wynik, and a true result
 * can still come with a null Wynik, because OK closes even when parsing fails.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace DalviBex.Ui;

/// <summary>Proste okno do wpisania mianownika skali: 1 : [ ... ].</summary>
public sealed class OknoSkala : Window
{
    private readonly TextBox _tb;

    /// <summary>
    /// Null after cancel, or after OK with text that is unparsable or not positive.
    /// </summary>
    public double? Wynik { get; private set; }

    public OknoSkala(double biezaca)
    {
        Title = "Skala";
        Width = 320;
        SizeToContent = SizeToContent.Height;      // dopasuj wysokość do treści
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The "0" format rounds a fractional current value, so 500.6 shows as "501" and reads back
        // as 501.
        _tb = new TextBox
        {
            Text = biezaca > 0
                ? biezaca.ToString("0", CultureInfo.InvariantCulture)
                : "1000",
            MinWidth = 140,
        };

        var ukl = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                new TextBlock
                {
                    Text = "Mianownik skali (1 :)",
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Avalonia.Thickness(0, 0, 10, 0),
                },
                _tb,
            },
        };

        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 90 };
        // Zbierz runs before Close so that Wynik is set by the time ShowDialog returns. The dialog
        // still closes with true when Zbierz rejected the text.
        ok.Click += (_, _) => { Zbierz(); Close(true); };
        var anuluj = new Button { Content = "Anuluj", IsCancel = true, MinWidth = 90 };
        anuluj.Click += (_, _) => Close(false);

        var przyciski = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(0, 14, 0, 0),
            Children = { ok, anuluj },
        };

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(16),
            Children = { ukl, przyciski },
        };
    }

    private void Zbierz()
    {
        // Commas become dots, so "2,5" parses as 2.5; NumberStyles.Float also accepts surrounding
        // spaces, a sign and exponents such as "1e3".
        if (double.TryParse(
                (_tb.Text ?? "").Replace(',', '.'),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var v) && v > 0)
        {
            Wynik = v;
        }
    }

    public Task<bool> Pokaz(Window wlasciciel) => ShowDialog<bool>(wlasciciel);
}
