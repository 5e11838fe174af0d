/*
 * Modal dialog that asks for a tolerance in centimetres, prefilled from the constructor argument,
 * and hands the accepted value back to the caller. The "Sprawdź" button runs Zatwierdz, which
 * either shows an inline error and keeps the window open, or stores the value in _wynik and closes
 * with true. "Anuluj" closes with false. Pokaz shows the window modally over an owner and returns
 * _wynik only when the dialog closed with true, otherwise null.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DalviBex.Ui;

/// <summary>Okno porównania wysokości obiektów OTRS/OTRN z NMT.</summary>
public sealed class OknoRzedneTerenowe : Window
{
    private readonly TextBox _tolerancja;
    private readonly TextBlock _blad;
    /// <summary>
    /// Set only by Zatwierdz after validation succeeds, so it stays null when the dialog is
    /// cancelled.
    /// </summary>
    private double? _wynik;

    public OknoRzedneTerenowe(double tolerancjaCm)
    {
        Title = "Kontrola rzędnych terenowych — BDOT500";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The initial text uses the current culture, so 12.5 shows as "12,5" under a comma-decimal
        // culture. Zatwierdz turns commas into dots and parses with the invariant culture, so
        // either separator reads back correctly.
        _tolerancja = new TextBox
        {
            Text = tolerancjaCm.ToString("0.##", CultureInfo.CurrentCulture),
            Width = 70,
        };
        // Hidden until the first failed validation and never hidden again afterwards; a later
        // valid entry closes the window anyway.
        _blad = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(180, 30, 30)),
            IsVisible = false,
            TextWrapping = TextWrapping.Wrap,
        };

        // The click handlers are attached by child index: 0 is the accept button and 1 is cancel,
        // so reordering Children would swap their actions.
        var akcje = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children =
            {
                new Button { Content = "Sprawdź", IsDefault = true, MinWidth = 90 },
                new Button { Content = "Anuluj", IsCancel = true, MinWidth = 90 },
            },
        };
        ((Button)akcje.Children[0]).Click += (_, _) => Zatwierdz();
        ((Button)akcje.Children[1]).Click += (_, _) => Close(false);

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(16),
            Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    Text =
                        "Funkcja porównuje wysokości w obiektach OTRS i OTRN z numerycznym " +
                        "modelem terenu i pokazuje różnice przekraczające zadaną tolerancję " +
                        "(od największej). Rozbieżności nie blokują zapisu, ale warto je " +
                        "sprawdzać.",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Dopuszczalna różnica od terenu ±",
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                        _tolerancja,
                        new TextBlock
                        {
                            Text = "cm",
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                    },
                },
                _blad,
                akcje,
            },
        };
    }

    private void Zatwierdz()
    {
        // The comma-to-dot swap makes "12,5" and "12.5" both parse as 12.5, but a grouped value
        // such as "1,000" becomes "1.000" and reads as 1.
        var tekst = (_tolerancja.Text ?? "").Trim().Replace(',', '.');
        // Rejects unparsable text, zero, negatives and anything above 1000; for example 1000 is
        // accepted and 1000.5 is not.
        if (!double.TryParse(
                tekst,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var cm) ||
            cm <= 0 || cm > 1000)
        {
            _blad.Text = "Podaj liczbę większą od zera w centymetrach (np. 25).";
            _blad.IsVisible = true;
            return;
        }

        // The value must be stored before Close(true), because Pokaz reads it as soon as
        // ShowDialog completes.
        _wynik = cm;
        Close(true);
    }

    public async Task<double?> Pokaz(Window wlasciciel)
    {
        // A window closed without an explicit result yields false, which is mapped to null just
        // like Anuluj.
        var zatwierdzone = await ShowDialog<bool>(wlasciciel);
        return zatwierdzone ? _wynik : null;
    }
}
