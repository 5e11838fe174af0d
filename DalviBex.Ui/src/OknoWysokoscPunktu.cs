/*
 * Modal Avalonia dialog for editing the height of a point. It shows a numeric field seeded with
 * the current height and looks up a terrain-model height when the window opens or when the user
 * asks again. A button copies that looked-up value into the field. Save or "Bez wysokości" set
 * Wysokosc and close with true, and cancel closes with false; the caller awaits Pokaz and then
 * reads Wysokosc.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Okno do wpisania (lub zdjęcia) wysokości punktu z linii charakterystycznej.
/// </summary>
public sealed class OknoWysokoscPunktu : Window
{
    private readonly NumericUpDown _num;
    private readonly TextBlock _nmt;
    /// <summary>
    /// Last terrain-model height from PobierzNmt, or null if the lookup failed; the copy button
    /// reads it.
    /// </summary>
    private double? _hNmt;

    /// <summary>Wynik: <c>null</c> = punkt bez wysokości.</summary>
    public double? Wysokosc { get; private set; }

    public OknoWysokoscPunktu(double? wysokosc, string opisPunktu, Wspolrzedna punkt, int epsg)
    {
        // Value is a nullable decimal, so an empty field is a legitimate state that means "no
        // height".
        _num = new NumericUpDown { Minimum = -500, Maximum = 5000, Increment = 0.01m, FormatString = "0.00", Width = 150, HorizontalAlignment = HorizontalAlignment.Left };
        // A missing height leaves the field empty, so pressing Save unchanged keeps the point
        // without a height.
        _num.Value = wysokosc.HasValue ? (decimal)wysokosc.Value : null;
        _nmt = new TextBlock { Text = "Wysokość z NMT: pobieram…", TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(110, 110, 110)) };

        Title = "Wysokość punktu";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Starts disabled; only a successful lookup in PobierzNmt enables it, so there is never
        // nothing to copy.
        var przepisz = new Button { Content = "Wstaw wysokość z NMT", MinWidth = 160, IsEnabled = false };
        przepisz.Click += (_, _) => { if (_hNmt.HasValue) _num.Value = (decimal)_hNmt.Value; };
        var odswiez = new Button { Content = "Pobierz ponownie", MinWidth = 130 };
        odswiez.Click += async (_, _) => await PobierzNmt(punkt, epsg, przepisz);
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { przepisz, odswiez } };

        var panel = new StackPanel { Spacing = 8, Margin = new Thickness(16), Children =
        {
            new TextBlock { Text = opisPunktu, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(90, 90, 90)) },
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center, Children =
            {
                new TextBlock { Text = "Wysokość [m]:", VerticalAlignment = VerticalAlignment.Center, Width = 110 },
                _num,
            } },
            new TextBlock { Text = wysokosc.HasValue
                ? "Puste pole zdejmuje wysokość i zostawia punkt dwuwymiarowym."
                : "Punkt nie ma wysokości. Wpisanie wartości doda ją do geometrii.",
                TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(110, 110, 110)) },
            _nmt,
            tools,
            new TextBlock { Text = "NMT to model terenu, nie pomiar. Wysokość punktu charakterystycznego określa się pomiarem (§ 3 ust. 2 rozporządzenia GESUT) — wartość z modelu służy do porównania i wpisuje się ją świadomie.",
                TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(140, 140, 140)) },
            new Func<StackPanel>(() =>
            {
                var zapisz = new Button { Content = "Zapisz", IsDefault = true, MinWidth = 90 };
                // An empty field gives null here, so Save can also remove an existing height.
                zapisz.Click += (_, _) => { Wysokosc = (double?)_num.Value; Close(true); };
                // Enabled only when the point already had a height, since there is nothing to
                // remove otherwise.
                var zdejmij = new Button { Content = "Bez wysokości", MinWidth = 110, IsEnabled = wysokosc.HasValue };
                zdejmij.Click += (_, _) => { Wysokosc = null; Close(true); };
                var anuluj = new Button { Content = "Anuluj", IsCancel = true, MinWidth = 90 };
                anuluj.Click += (_, _) => Close(false);
                return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0), Children = { zdejmij, zapisz, anuluj } };
            })(),
        } };
        Content = panel;
        // The lookup runs after the window is shown, so the dialog appears before the result
        // arrives.
        Opened += async (_, _) => await PobierzNmt(punkt, epsg, przepisz);
    }

    /// <summary>
    /// Resets the status text and disables the copy button before each lookup, so a previous value
    /// cannot be copied while a new one loads. The result goes to _hNmt; on null the failure text
    /// is shown and the button stays disabled.
    /// </summary>
    private async Task PobierzNmt(Wspolrzedna punkt, int epsg, Button przepisz)
    {
        _nmt.Text = "Wysokość z NMT: pobieram…";
        przepisz.IsEnabled = false;
        _hNmt = await UslugaNmt.Wysokosc(punkt, epsg);
        if (_hNmt is double h)
        {
            // Formatted with the current culture to two decimals, e.g. 123.456 shows as "123.46",
            // or "123,46" under Polish settings.
            _nmt.Text = $"Wysokość z NMT: {h.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture)} m (PL-EVRF2007-NH)";
            przepisz.IsEnabled = true;
        }
        else
        {
            _nmt.Text = "Wysokość z NMT: niedostępna (szczegóły w dzienniku diagnostycznym).";
        }
    }

    /// <summary>Pokazuje okno modalne; zwraca true po zatwierdzeniu, false po anulowaniu.</summary>
    public Task<bool> Pokaz(Window wlasciciel) => ShowDialog<bool>(wlasciciel);
}
