/*
 * Modal dialog that asks for the spacing, in metres, of intermediate points on an arc built from
 * an intersection. It shows the arc's radius and length, and a warning when the measured arc end
 * will shift. A live line reports how many intermediate points `LukZPrzeciecia.Punkty` would
 * produce. OK accepts only a positive number and closes with it. Anuluj closes with null. The last
 * accepted text is kept in a static field, so the next dialog opens with it.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Łuk z przecięcia — okno pyta o gęstość punktów pośrednich.
/// Zwraca gęstość albo <c>null</c> przy rezygnacji.
/// </summary>
public sealed class OknoLukZPrzeciecia : Window
{
    private readonly TextBox _gestosc;
    private readonly TextBlock _ile;
    private readonly TextBlock _blad;
    private readonly LukZPrzeciecia.Wynik _luk;

    /// <summary>
    /// Shared by every instance of the dialog and used to prefill the box. It changes only when OK
    /// accepts a valid value.
    /// </summary>
    private static string _ostatnia = "0.500";

    private static TextBlock Objasnienie(string tekst) => new()
    {
        Text = tekst,
        FontSize = 11,
        Foreground = Brushes.Gray,
        TextWrapping = TextWrapping.Wrap,
    };

    public OknoLukZPrzeciecia(LukZPrzeciecia.Wynik luk)
    {
        _luk = luk;

        Title = "Łuk z przecięcia";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var info = Objasnienie(
            $"Promień okręgu: {luk.Promien:0.000} m. " +
            $"Długość łuku: {luk.DlugoscLuku:0.000} m.");

        // Uses the larger of the two end shifts. The warning is visible only when that shift
        // exceeds 0.001 m.
        var przesuniecie = Math.Max(luk.PrzesuniecieP2, luk.PrzesuniecieP3);
        var ostrzezenie = new TextBlock
        {
            Text = $"Przyjęto mniejszy promień — pomierzony koniec łuku przesunie się o {przesuniecie:0.000} m.",
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(150, 90, 0)),
            IsVisible = przesuniecie > 0.001,
        };

        _gestosc = new TextBox { Width = 120, Text = _ostatnia };
        _ile = Objasnienie("");
        _blad = new TextBlock
        {
            Foreground = Brushes.Firebrick,
            FontSize = 11,
            IsVisible = false,
            TextWrapping = TextWrapping.Wrap,
        };

        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 90 };
        var anuluj = new Button { Content = "Anuluj", IsCancel = true, MinWidth = 90 };

        ok.Click += (_, _) =>
        {
            var gestosc = Liczba();
            // Empty text, non-numeric text or values like "0" or "-2" keep the dialog open. The
            // error is shown and the text is selected so it can be retyped.
            if (gestosc is null or <= 0)
            {
                _blad.Text = "Gęstość punktów musi być liczbą większą od zera.";
                _blad.IsVisible = true;
                _gestosc.Focus();
                _gestosc.SelectAll();
                return;
            }
            // Stores the raw text rather than the parsed number, so "0,25" reappears exactly as
            // typed.
            _ostatnia = _gestosc.Text ?? "";
            Close(gestosc.Value);
        };
        anuluj.Click += (_, _) => Close(null);
        // Recounts the points on every edit, so the count line tracks the box as the user types.
        _gestosc.TextChanged += (_, _) => OdswiezLiczbe();

        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 10,
            Children =
            {
                info,
                ostrzezenie,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        new TextBlock { Text = "Gęstość punktów pośrednich [m]:", VerticalAlignment = VerticalAlignment.Center },
                        _gestosc,
                    },
                },
                _ile,
                _blad,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { ok, anuluj },
                },
            },
        };

        // The handler is attached after the box is filled, so the count for the prefilled text
        // must be computed once here.
        OdswiezLiczbe();
        // Focus and selection are applied once the window has opened, so the remembered value can
        // be overtyped straight away.
        Opened += (_, _) =>
        {
            _gestosc.Focus();
            _gestosc.SelectAll();
        };
    }

    // Gęstość z pola (przecinek albo kropka); null gdy pole nie jest liczbą.
    private double? Liczba() =>
        double.TryParse((_gestosc.Text ?? "").Replace(',', '.'),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            ? x : null;

    // Ile punktów pośrednich powstanie przy tej gestości.
    private void OdswiezLiczbe()
    {
        // Invalid or non-positive input counts as zero points without calling `Punkty`. For
        // example, "0,5" parses as 0.5 and is passed on.
        var ile = Liczba() is double g and > 0 ? LukZPrzeciecia.Punkty(_luk, g).Count : 0;
        _ile.Text = ile == 0
            ? "Przy tej gęstości nie powstanie ani jeden punkt pośredni."
            : $"Powstanie punktów pośrednich: {ile}. Końce łuku już są w obiekcie.";
    }

    /// <summary>
    /// Opens the dialog modally over the owner. The task yields the spacing after OK, or null after
    /// Anuluj.
    /// </summary>
    public Task<double?> Pokaz(Window wlasciciel) => ShowDialog<double?>(wlasciciel);
}
