/*
 * A modal dialog that asks for a circle radius and a spacing for intermediate points, previews how
 * many points the outline will get, and returns both numbers to the caller. The constructor builds
 * the layout and wires the handlers, and each text edit re-parses both fields through Liczba to
 * refresh the preview and hide any earlier error. OK checks both values, stores the typed text in
 * static fields so the next instance opens with it, and closes with a Wynik; Anuluj closes with
 * null. Pokaz shows the window over an owner and awaits that result.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DalviBex.Ui
{
    /// <summary>Okno tworzenia okręgu o zadanym promieniu.</summary>
    public sealed class OknoOkrag : Window
    {
        // Ostatnio wpisane wartości są pamiętane między kolejnymi otwarciami okna.
        private static string _ostatniPromien = "10.000";
        /// <summary>
        /// These static fields are shared by every instance and keep the raw text, not the parsed
        /// number, so the fields reopen exactly as typed.
        /// </summary>
        private static string _ostatniaGestosc = "1.000";
        private readonly TextBox _promien;
        private readonly TextBox _gestosc;
        private readonly TextBlock _ile;
        private readonly TextBlock _blad;

        /// <summary>Wynik z okna: promień i gęstość punktów pośrednich (metry).</summary>
        public sealed record Wynik(double Promien, double Gestosc);

        private static TextBlock Objasnienie(string tekst) => new()
        {
            Text = tekst,
            FontSize = 11,
            Foreground = Brushes.Gray,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 460
        };

        public OknoOkrag()
        {
            Title = "Okrąg o zadanym promieniu";
            SizeToContent = SizeToContent.WidthAndHeight;
            MinWidth = 420;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var zachowanie = Objasnienie("Ostatnio wskazany punkt jest środkiem okręgu. Obrys obiektu zacznie się od końca promienia skierowanego na północ, natomiast środek zniknie z obiektu.");

            _promien = new TextBox { Width = 120, Text = _ostatniPromien };
            _gestosc = new TextBox { Width = 120, Text = _ostatniaGestosc };
            _ile = Objasnienie("");
            // Hidden until Zle shows it; OdswiezLiczbe hides it again on the next edit.
            _blad = new TextBlock { Foreground = Brushes.Firebrick, FontSize = 11, IsVisible = false, TextWrapping = TextWrapping.Wrap, MaxWidth = 460 };

            // Siatka wyrównuje podpisy z polami do wpisania wartości.
            var siatka = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
                RowDefinitions = new RowDefinitions("Auto,8,Auto")
            };

            // Rows 0 and 2 hold the fields, and row 1 is the fixed 8-unit gap between them.
            Wstaw(siatka, 0, "Promień okręgu [m]:", _promien);
            Wstaw(siatka, 2, "Gęstość punktów pośrednich [m]:", _gestosc);

            var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 90 };
            var nie = new Button { Content = "Anuluj", IsCancel = true, MinWidth = 90 };

            ok.Click += (_, _) =>
            {
                // The pattern `is not > 0` rejects an unparsable entry (null) as well as zero,
                // negatives and NaN, so "abc", "0" and "-5" all stop here with the error shown and
                // that field focused.
                if (Liczba(_promien) is not > 0) { Zle("Promień okręgu musi być liczbą większą od zera.", _promien); return; }
                if (Liczba(_gestosc) is not > 0) { Zle("Gęstość punktów musi być liczbą większą od zera.", _gestosc); return; }
                // The text is remembered only after both checks pass, so an invalid entry is never
                // restored on the next opening.
                _ostatniPromien = _promien.Text ?? "";
                _ostatniaGestosc = _gestosc.Text ?? "";
                // Both values are parsed again here; the checks above guarantee they are non-null
                // and positive.
                Close(new Wynik(Liczba(_promien)!.Value, Liczba(_gestosc)!.Value));
            };
            nie.Click += (_, _) => Close(null);

            _promien.TextChanged += (_, _) => OdswiezLiczbe();
            _gestosc.TextChanged += (_, _) => OdswiezLiczbe();

            var panel = new StackPanel { Margin = new Thickness(16), Spacing = 10 };
            panel.Children.Add(zachowanie);
            panel.Children.Add(siatka);
            panel.Children.Add(_ile);
            panel.Children.Add(_blad);
            panel.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right,
                Children = { ok, nie }
            });
            Content = panel;

            // Runs once so the preview already matches the restored values before the user types
            // anything.
            OdswiezLiczbe();
            // Focus and selection are set on Opened so typing replaces the remembered radius
            // straight away.
            Opened += (_, _) => { _promien.Focus(); _promien.SelectAll(); };
        }

        /// <summary>Wstawia do siatki jeden podpis z polem obok niego.</summary>
        private static void Wstaw(Grid g, int wiersz, string podpis, TextBox pole)
        {
            var etykieta = new TextBlock
            {
                Text = podpis,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetRow(etykieta, wiersz);
            Grid.SetColumn(etykieta, 0);
            g.Children.Add(etykieta);

            Grid.SetRow(pole, wiersz);
            Grid.SetColumn(pole, 1);
            g.Children.Add(pole);
        }

        private void Zle(string tekst, TextBox pole)
        {
            _blad.Text = tekst;
            _blad.IsVisible = true;
            pole.Focus();
            pole.SelectAll();
        }

        /// <summary>
        /// Commas become dots so "2,5" parses as 2.5 under the invariant culture, whatever the
        /// system locale; empty or null text gives null.
        /// </summary>
        private static double? Liczba(TextBox pole)
            => double.TryParse((pole.Text ?? "").Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var w) ? w : null;

        /// <summary>Podpowiada od razu, ile punktów powstanie z podanych wartości.</summary>
        private void OdswiezLiczbe()
        {
            _blad.IsVisible = false;
            if (Liczba(_promien) is not > 0 || Liczba(_gestosc) is not > 0)
            { _ile.Text = ""; return; }
            double r = Liczba(_promien)!.Value, d = Liczba(_gestosc)!.Value;
            double obwod = 2 * Math.PI * r;
            // The point count is the circumference divided by the spacing, rounded and never below
            // 3. For r = 10 and d = 1 the circumference is 62.832, giving 63 points every 0.997 m;
            // for r = 0.1 and d = 1 it rounds to 1, so 3 is used.
            int n = Math.Max(3, (int)Math.Round(obwod / d));
            _ile.Text = $"Obwód {obwod:0.000} m. Powstanie punktów: {n}, co {obwod / n:0.000} m.";
        }

        /// <summary>
        /// The awaited result is null when the dialog is cancelled or closed without OK.
        /// </summary>
        public Task<Wynik?> Pokaz(Window wlasciciel) => ShowDialog<Wynik?>(wlasciciel);
    }
}
