/*
 * Modal settings dialog that builds a new set of height-check options without modifying the object
 * passed in. The constructor fills a tolerance box, one min/max text-box pair per depth threshold
 * and three check boxes from that object, and keeps each threshold with its boxes in _wiersze.
 * Zatwierdz validates the boxes with Liczba, stores a new options object in _wynik and closes with
 * true; on invalid input it shows a message in _blad and keeps the window open. Pokaz awaits the
 * dialog and returns _wynik only when it closed with true, otherwise null.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>Okno ustawień kontroli rzędnych względem NMT — tolerancja, progi głębokości i zakres sprawdzeń.</summary>
public sealed class OknoOpcjeWysokosci : Window
{
    private readonly TextBox _tolerancja;
    private readonly CheckBox _wierzch, _minimalne, _maksymalne;
    /// <summary>
    /// Keeps each original threshold paired with its two boxes, so Zatwierdz can copy the threshold
    /// with new bounds in the same order as ListaProgow.
    /// </summary>
    private readonly List<(ProgGlebokosci prog, TextBox min, TextBox max)> _wiersze = new();
    private readonly TextBlock _blad;
    /// <summary>
    /// Set only by a successful Zatwierdz; stays null after a cancel.
    /// </summary>
    private OpcjeKontroliWysokosci? _wynik;

    /// <summary>
    /// Uses the current culture with at most two decimals. Under a comma culture 0.25 shows as
    /// "0,25" and 2.0 as "2", and both read back through Liczba.
    /// </summary>
    private static string Tekst(double v) => v.ToString("0.##", CultureInfo.CurrentCulture);

    /// <summary>
    /// Commas become dots before an invariant-culture parse, so "0,25" and "0.25" both give 0.25.
    /// Only values from 0 up to but excluding 1000 pass; "-1", "1000" and empty or null text all
    /// fail.
    /// </summary>
    private static bool Liczba(string? t, out double v) =>
        double.TryParse((t ?? "").Trim().Replace(',', '.'), NumberStyles.Float,
            CultureInfo.InvariantCulture, out v) && v >= 0 && v < 1000;

    public OknoOpcjeWysokosci(OpcjeKontroliWysokosci opcje, string baza)
    {
        Title = "Kontrola rzędnych względem NMT — " + baza;
        Width = 620;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _tolerancja = new TextBox { Text = Tekst(opcje.TolerancjaTerenu), Width = 70 };
        _maksymalne = new CheckBox
        {
            Content = "Sprawdzaj też zbyt głębokie ułożenie (głębiej niż „najwięcej”)",
            IsChecked = opcje.Maksymalne,
        };
        _wierzch = new CheckBox
        {
            Content = "Sprawdzaj też wierzch urządzeń (rzednaGory) — przy szafach i słupach da to uwagi",
            IsChecked = opcje.WierzchUrzadzen,
        };
        _minimalne = new CheckBox
        {
            Content = "Sprawdzaj minimalne przykrycie (zgłaszaj obiekty podziemne ułożone zbyt płytko)",
            IsChecked = opcje.Minimalne,
        };
        // Hidden until validation fails. Once shown, it keeps the latest message until the window
        // closes.
        _blad = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(180, 30, 30)),
            IsVisible = false, TextWrapping = TextWrapping.Wrap };

        var panel = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = "Rzędne zapisane w danych porównuję z terenem z modelu wysokościowego (kafle NMT). "
                 + "To tylko uwagi: wskazują miejsca, gdzie wysokość może być błędna — nie blokują zapisu. "
                 + "Model ma piksel ok. 3 m i wysokości co 0,1 m, więc na stromych skarpach dopuszczalna "
                 + "różnica powinna być większa. Głębokość = ile metrów rzędna leży pod terenem. "
                 + "Progi domyślne pochodzą z tabeli zalecanych głębokości ułożenia sieci.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
        });
        panel.Children.Add(new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                _tolerancja,
                new TextBlock
                {
                    Text = "m — dopuszczalna różnica rzędnej od terenu (±)",
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        });
        // The header row goes through Wiersz too, so its labels sit in the same columns as the
        // threshold boxes.
        panel.Children.Add(Wiersz(
            new TextBlock { Text = "Głębokość pod terenem [m]", FontWeight = FontWeight.SemiBold },
            new TextBlock { Text = "najmniej", FontWeight = FontWeight.SemiBold },
            new TextBlock { Text = "najwięcej", FontWeight = FontWeight.SemiBold }));
        // One row per threshold, in ListaProgow order. An empty list leaves only the header, and
        // Zatwierdz then produces an empty threshold list.
        foreach (var prog in opcje.ListaProgow)
        {
            var min = new TextBox { Text = Tekst(prog.Min), Width = 70 };
            var max = new TextBox { Text = Tekst(prog.Max), Width = 70 };
            _wiersze.Add((prog, min, max));
            panel.Children.Add(Wiersz(
                new TextBlock { Text = prog.Nazwa, VerticalAlignment = VerticalAlignment.Center },
                min, max));
        }
        panel.Children.Add(new TextBlock
        {
            Text = "Najmniej 0 = minimalnego przykrycia nie sprawdzam. „Najwięcej” działa tylko przy "
                 + "zaznaczonym polu „zbyt głębokie” poniżej. Dla urządzeń kanalizacyjnych obowiązuje "
                 + "większy z limitów: ogólnego i kanalizacji.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(90, 90, 90)),
        });
        panel.Children.Add(_minimalne);
        panel.Children.Add(_maksymalne);
        panel.Children.Add(_wierzch);
        panel.Children.Add(_blad);

        var ok = new Button { Content = "Sprawdź", IsDefault = true, MinWidth = 90 };
        var anuluj = new Button { Content = "Anuluj", IsCancel = true, MinWidth = 90 };
        ok.Click += (_, _) => Zatwierdz();
        // Closing with false makes Pokaz return null; closing from the title bar also gives the
        // default false.
        anuluj.Click += (_, _) => Close(false);
        panel.Children.Add(new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { ok, anuluj },
        });

        Content = panel;
    }

    private static StackPanel Wiersz(Control nazwa, Control min, Control max)
    {
        // Setting the first control's width to 360 changes the control that was passed in, and it
        // lines the min and max boxes up under the header columns.
        nazwa.Width = 360;
        return new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            Children = { nazwa, min, max },
        };
    }

    private void Zatwierdz()
    {
        var progi = new List<ProgGlebokosci>();
        // The tolerance result is only recorded here. The threshold loop still runs, so a bad
        // tolerance is reported only after the rows pass.
        var ok = Liczba(_tolerancja.Text, out var tolerancja);
        foreach (var (prog, min, max) in _wiersze)
        {
            // The first unparsable box stops the loop and leads to the generic number message
            // below; later rows are not checked.
            if (!Liczba(min.Text, out var mn) || !Liczba(max.Text, out var mx)) { ok = false; break; }
            // Equal bounds pass. Max below min returns at once with that row's name, even if the
            // tolerance was invalid; for example, min 0,8 with max 0,5 shows this message and
            // keeps the window open.
            if (mx < mn)
            {
                _blad.Text = prog.Nazwa + ": „najwięcej” nie może być mniejsze niż „najmniej”.";
                _blad.IsVisible = true;
                return;
            }
            // The with expression copies the threshold, keeping its name and any other members,
            // and replaces only Min and Max.
            progi.Add(prog with { Min = mn, Max = mx });
        }
        if (!ok)
        {
            _blad.Text = "Podaj liczby nieujemne w metrach (np. 0,25).";
            _blad.IsVisible = true;
            return;
        }
        // A check box counts as set only when IsChecked is exactly true, so a null or
        // indeterminate state is treated as off.
        _wynik = new OpcjeKontroliWysokosci(tolerancja, _wierzch.IsChecked == true,
            _minimalne.IsChecked == true, _maksymalne.IsChecked == true, progi, false);
        // Closing with true is what makes Pokaz return _wynik.
        Close(true);
    }

    /// <summary>
    /// Awaits the dialog as modal over wlasciciel. It returns the new options on confirm and null
    /// on cancel or close.
    /// </summary>
    public async Task<OpcjeKontroliWysokosci?> Pokaz(Window wlasciciel) =>
        await ShowDialog<bool>(wlasciciel) ? _wynik : null;
}
