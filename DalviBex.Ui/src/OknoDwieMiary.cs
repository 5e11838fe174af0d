/*
 * A dialog for entering a point as two numbers. Each click on "Dodaj punkt" parses both boxes and
 * passes the values to the Odloz callback, then shows the returned message in the status line. The
 * message is green if it starts with "Dodano" and red otherwise. The window stays open so several
 * points can be added in a row. After a successful add, the raw texts are kept in a static
 * dictionary keyed by window title, so a later window with the same title opens prefilled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DalviBex.Ui;

/// <summary>
/// Okno wprowadzania dwóch miar dla punktu. Przycisk dodaje punkt i nie
/// zamyka okna; ostatnio dodane wartości są pamiętane dla danego tytułu.
/// </summary>
public sealed class OknoDwieMiary : Window
{
    /// <summary>
    /// Shared by every instance for the life of the process and never cleared; it holds the texts
    /// of both boxes from the last successful add for each title.
    /// </summary>
    private static readonly Dictionary<string, (string, string)>
        _ostatnie = new();
    private readonly TextBox _pierwsza;
    private readonly TextBox _druga;
    private readonly TextBlock _blad;

    /// <summary>
    /// Receives both parsed values and returns a message; only a message starting with "Dodano"
    /// counts as success. If it is null the result is "", so nothing is shown and nothing is
    /// remembered.
    /// </summary>
    public Func<double, double, string>? Odloz;

    public OknoDwieMiary(string tytul, string opisLinii, string opisMiar,
                         string etykietaPierwszej, string wzorPierwszej,
                         string etykietaDrugiej, string wzorDrugiej)
    {
        _pierwsza = new TextBox { Width = 150, HorizontalAlignment = HorizontalAlignment.Left };
        _druga = new TextBox { Width = 150, HorizontalAlignment = HorizontalAlignment.Left };
        _blad = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, IsVisible = false };

        Title = tytul;
        Width = 500;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _pierwsza.Watermark = wzorPierwszej;
        _druga.Watermark = wzorDrugiej;

        var korzen = new StackPanel { Spacing = 8, Margin = new Avalonia.Thickness(16) };
        korzen.Children.Add(new TextBlock
        {
            Text = opisLinii,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(90, 90, 90))
        });
        korzen.Children.Add(new TextBlock
        {
            Text = opisMiar,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(110, 110, 110))
        });
        korzen.Children.Add(Wiersz(etykietaPierwszej, _pierwsza));
        korzen.Children.Add(Wiersz(etykietaDrugiej, _druga));

        // The prefill is written before the handlers exist, so it does not count as an add.
        if (_ostatnie.TryGetValue(tytul, out var ostatnie))
        {
            _pierwsza.Text = ostatnie.Item1;
            _druga.Text = ostatnie.Item2;
        }
        korzen.Children.Add(_blad);

        var dodaj = new Button { Content = "Dodaj punkt", IsDefault = true, MinWidth = 120 };
        dodaj.Click += (_, _) =>
        {
            // The colour is reset to red on every click because a previous success left it green,
            // and the parse errors below must show red.
            _blad.Foreground = Brushes.Firebrick;
            if (!Liczba(_pierwsza.Text, out double wartosc1))
            {
                Blad(etykietaPierwszej.TrimEnd(':') + " — to nie jest liczba.");
                return;
            }
            if (!Liczba(_druga.Text, out double wartosc2))
            {
                Blad(etykietaDrugiej.TrimEnd(':') + " — to nie jest liczba.");
                return;
            }
            string wynik = Odloz?.Invoke(wartosc1, wartosc2) ?? "";
            // The comparison is ordinal and case-sensitive, so "dodano" would count as a failure.
            bool dodano = wynik.StartsWith("Dodano", StringComparison.Ordinal);
            // An empty message leaves the previous text visible, still in its old wording but now
            // red.
            if (wynik.Length > 0)
            {
                _blad.Foreground = dodano ? Brushes.SeaGreen : Brushes.Firebrick;
                Blad(wynik);
            }
            // On failure the values are not stored and the first box is selected, so the user can
            // retype it.
            if (!dodano)
            {
                _pierwsza.Focus();
                _pierwsza.SelectAll();
                return;
            }
            // The texts are stored as typed, not as parsed doubles, so "1,5" comes back as "1,5".
            _ostatnie[tytul] = (_pierwsza.Text ?? "", _druga.Text ?? "");
            _pierwsza.Focus();
            _pierwsza.SelectAll();
        };
        var zamknij = new Button { Content = "Zamknij", IsCancel = true, MinWidth = 100 };
        zamknij.Click += (_, _) => Close();

        var stopka = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(0, 6, 0, 0)
        };
        stopka.Children.Add(dodaj);
        stopka.Children.Add(zamknij);
        korzen.Children.Add(stopka);
        Content = korzen;

        // The first box is focused once the window has opened, so the user can type straight away.
        Opened += (_, _) =>
        {
            _pierwsza.Focus();
        };
    }

    /// <summary>
    /// This is used for success messages too; the line stays visible until the next message
    /// replaces it.
    /// </summary>
    private void Blad(string tekst)
    {
        _blad.Text = tekst;
        _blad.IsVisible = true;
    }

    /// <summary>
    /// The fixed 220-pixel label width keeps the boxes of stacked rows lined up.
    /// </summary>
    internal static StackPanel Wiersz(string etykieta, Control pole)
    {
        var rzad = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        rzad.Children.Add(new TextBlock { Text = etykieta, VerticalAlignment = VerticalAlignment.Center, Width = 220 });
        rzad.Children.Add(pole);
        return rzad;
    }

    /// <summary>
    /// The input is trimmed and commas become dots before an invariant-culture parse, so "1,5" and
    /// "1.5" both give 1.5. Null gives "", which fails. Because Float allows no thousands
    /// separator, "1,000" becomes "1.000" and parses as 1.
    /// </summary>
    private static bool Liczba(string? t, out double v) =>
        double.TryParse((t ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    /// <summary>Pokazuje okno modalnie względem właściciela.</summary>
    public Task Pokaz(Window wlasciciel) => ShowDialog(wlasciciel);
}
