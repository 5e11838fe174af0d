using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DalviBex.Ui;

/// <summary>Okienko pobierające długość.</summary>
public sealed class OknoDlugosc : Window
{
    private readonly TextBox _pole;
    private readonly TextBlock _blad;

    public OknoDlugosc(string tytul, string podpisPola, string objasnienie, double domyslna)
    {
        Title = tytul;
        Width = 400;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _pole = new TextBox { Width = 120 };
        // Invariant culture with three decimals, so 2.5 shows as "2.500" whatever the system
        // locale.
        _pole.Text = domyslna.ToString("0.000", CultureInfo.InvariantCulture);

        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 90 };
        var anuluj = new Button { Content = "Anuluj", IsCancel = true, MinWidth = 90 };
        ok.Click += (_, _) =>
        {
            // A comma becomes a dot first, so "1,5" parses as 1.5. Null text fails TryParse.
            // Values with magnitude under 0.001 (e.g. 0.0004) are rejected, but negatives such as
            // -2 pass.
            if (!double.TryParse(_pole.Text?.Replace(',', '.'), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double d) || Math.Abs(d) < 0.001)
            {
                _blad.Text = "Wartość musi być liczbą różną od zera.";
                _blad.IsVisible = true;
                // Refocusing and selecting the text lets the user simply retype over the bad
                // entry.
                _pole.Focus();
                _pole.SelectAll();
                return;
            }
            // Closing with the number completes the task returned by Pokaz with that value.
            Close(d);
        };
        // Null marks cancellation. IsCancel also routes Escape here.
        anuluj.Click += (_, _) => Close(null);
        // The OK handler uses this field but only runs on a click, after the constructor has
        // finished, so it is already set by then.
        _blad = new TextBlock
        {
            Foreground = Brushes.Firebrick,
            FontSize = 11,
            IsVisible = false,
            TextWrapping = TextWrapping.Wrap,
        };

        var panel = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            Text = objasnienie,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(110, 110, 110)),
        });
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = podpisPola, VerticalAlignment = VerticalAlignment.Center },
                _pole,
            },
        });
        panel.Children.Add(_blad);
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { ok, anuluj },
        });
        Content = panel;

        // Selecting the default text on open makes typing replace it.
        Opened += (_, _) => { _pole.Focus(); _pole.SelectAll(); };
    }

    /// <summary>
    /// Awaiting gives the entered length, or null when the user cancels.
    /// </summary>
    public Task<double?> Pokaz(Window wlasciciel) => ShowDialog<double?>(wlasciciel);
}
