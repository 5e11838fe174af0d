/*
 * One step of an interactive parcel split. The window shows the parts designed so far and the
 * remainder, takes the number and the area (or width) of the next part, and records which of four
 * decisions closed it. The constructor receives the table rows, the remaining area, an optional
 * error text and the previous input. Once Pokaz completes, Decyzja, Numer, Pole and
 * PokazWyrownanie hold the answer. Every button closes through Zamknij, which stores the decision
 * first.
 */
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace DalviBex.Ui;

/// <summary>
/// Kolejny krok podziału działki: tabela zaprojektowanych części i reszty, numer i pole (albo szerokość)
/// następnej części oraz decyzja — wyznaczenie granicy, cofnięcie ostatniej, reszta jako ostatnia działka
/// albo przerwanie podziału (także Esc i zamknięcie okna).
/// </summary>
public sealed class OknoPodzialu : Window
{
    /// <summary>
    /// Invariant culture, so the formatted areas and widths always use a dot as the decimal
    /// separator, whatever the system locale.
    /// </summary>
    private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;
    private readonly TextBox _numer, _pole;
    private readonly CheckBox _wyrownanie;
    private readonly TextBlock _blad;

    /// <summary>
    /// Starts as Anuluj, so closing the window from its frame, without any button, also reports
    /// Anuluj. Esc presses the IsCancel button, which sets Anuluj explicitly.
    /// </summary>
    public DecyzjaPodzialu Decyzja { get; private set; } = DecyzjaPodzialu.Anuluj;
    /// <summary>Numer następnej działki (pusty — numer proponowany).</summary>
    public string Numer => _numer.Text?.Trim() ?? "";
    /// <summary>Pole następnej części [m²] albo jej szerokość [m] przy podziale na szerokość.</summary>
    public double Pole { get; private set; }
    /// <summary>
    /// Read live from the checkbox, so it reports the state at the moment the window closed.
    /// </summary>
    public bool PokazWyrownanie => _wyrownanie.IsChecked == true;

    /// <summary>Wiersz tabeli działek: numer, pole z geometrii, pole ewidencyjne.</summary>
    public static Control Wiersz(string[] komorki, bool naglowek, IBrush? tlo = null)
    {
        // Reuses the row layout of the parcel-merge window; when a brush is given, the row is
        // wrapped in a padded Border, as done for the header.
        var w = OknoLaczeniaDzialek.Wiersz(komorki, naglowek);
        return tlo is null ? w : new Border { Background = tlo, Padding = new Thickness(4, 2), Child = w };
    }

    /// <summary>Wiersz z numerem działki dzielonej i jej polem ewidencyjnym.</summary>
    public static Control LiniaPolaEwidencyjnego(DaneDzialkiDzielonej d) => new TextBlock
    {
        Text = $"Działka {d.Numer}: pole ewidencyjne "
            + (string.IsNullOrWhiteSpace(d.PoleEwidencyjneHa) ? "— brak w danych" : d.PoleEwidencyjneHa + " ha"),
        FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap,
    };

    public OknoPodzialu(DaneDzialkiDzielonej dane, bool redukcja, int nr, int liczbaNumerow, string numerCzesci,
        double pozostale, List<WierszProjektu> wiersze, bool wyrownanie, string? blad, string? poleWpisane,
        double? pozostalaSzerokosc)
    {
        // Width mode is chosen only by the presence of the remaining width; it switches the input
        // label to metres and adds the width to the remaining-area line.
        bool naSzerokosc = pozostalaSzerokosc is not null;
        Title = $"Podział działki {dane.Numer} — działka {nr}";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var szaro = new SolidColorBrush(Color.FromRgb(100, 100, 100));

        _wyrownanie = new CheckBox { Content = "Pokaż pola wyrównane do pola ewidencyjnego", IsChecked = wyrownanie };
        var tabela = new StackPanel { Spacing = 3 };
        // Rebuilds the whole table. The third column stays blank in the header and in every row
        // unless the checkbox is ticked. PoleM2 1234.5 shows as "1234.50 m²", PoleEwidHa 0.12
        // shows as "0.1200", and a null PoleEwidHa shows as an empty cell.
        void Odswiez()
        {
            tabela.Children.Clear();
            bool rcn = PokazWyrownanie;
            tabela.Children.Add(Wiersz(["Działka", "Pole z geometrii", rcn ? "Pole ewid. [ha]" : ""], true,
                new SolidColorBrush(Color.FromRgb(243, 246, 250))));
            foreach (var w in wiersze)
                tabela.Children.Add(Wiersz([w.Reszta ? $"{w.Numer}  (reszta)" : w.Numer, w.PoleM2.ToString("0.00", Ci) + " m²",
                    rcn ? w.PoleEwidHa?.ToString("0.0000", Ci) ?? "" : ""], false, null));
        }
        // Toggling the checkbox rebuilds the table at once; the call below fills it for the first
        // time.
        _wyrownanie.IsCheckedChanged += (_, _) => Odswiez();
        Odswiez();

        _numer = new TextBox { Text = numerCzesci, Width = 160 };
        _pole = new TextBox { Text = poleWpisane ?? "", Width = 160 };
        // The error from the previous attempt is visible whenever it is non-null, even if it is an
        // empty string.
        _blad = new TextBlock { Text = blad ?? "", IsVisible = blad is not null, Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };
        // The "(z listy)" hint appears while nr is within liczbaNumerow: with 3 numbers, parts 1–3
        // get it and part 4 does not.
        var formularz = Widzety.Formularz(
            ($"Numer działki {nr}" + (nr <= liczbaNumerow ? " (z listy)" : ""), _numer),
            (naSzerokosc ? "Szerokość [m]" : "Pole [m²]", _pole));
        var pozostaje = new TextBlock
        {
            Foreground = szaro, TextWrapping = TextWrapping.Wrap,
            Text = $"Pozostało do podziału: {pozostale.ToString("0.00", Ci)} m²"
                + (naSzerokosc ? $", szerokość {pozostalaSzerokosc!.Value.ToString("0.00", Ci)} m" : "")
                + (redukcja ? " (pola z redukcją odwzorowawczą)." : "."),
        };

        var wyznacz = new Button { Content = "Wyznacz granicę", IsDefault = true };
        wyznacz.Click += (_, _) =>
        {
            // Text that does not parse, or a value of 0 or less (for example "abc" or "0"), keeps
            // the window open, shows the message and returns focus to the field.
            if (Widzety.Liczba(_pole.Text) is not { } v || v <= 0)
            {
                _blad.Text = naSzerokosc ? "Podaj szerokość większą od zera." : "Podaj pole większe od zera.";
                _blad.IsVisible = true;
                _pole.Focus();
                return;
            }
            // Pole is set only on this path; the other decisions leave it at 0.
            Pole = v;
            Zamknij(DecyzjaPodzialu.WyznaczGranice);
        };
        // Both undo and "remainder as last" are disabled while nr is 1 or less.
        var cofnij = new Button { Content = "Cofnij ostatnią granicę", IsEnabled = nr > 1 };
        cofnij.Click += (_, _) => Zamknij(DecyzjaPodzialu.CofnijGranice);
        var reszta = new Button { Content = "Reszta jako ostatnia działka", IsEnabled = nr > 1 };
        ToolTip.SetTip(reszta, "Pozostała część działki dzielonej staje się ostatnią działką podziału.");
        reszta.Click += (_, _) => Zamknij(DecyzjaPodzialu.ResztaOstatnia);
        var przerwij = new Button { Content = "Przerwij podział", IsCancel = true };
        przerwij.Click += (_, _) => Zamknij(DecyzjaPodzialu.Anuluj);

        Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 10,
            Children =
            {
                LiniaPolaEwidencyjnego(dane),
                new Border
                {
                    BorderThickness = new Thickness(1), BorderBrush = Brushes.LightGray, CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(10, 8), Child = tabela,
                },
                _wyrownanie, pozostaje, formularz, _blad,
                Widzety.PasekPrzyciskow(wyznacz, cofnij, reszta, przerwij),
            },
        };
        // Focuses the area field with its text selected, so typing replaces any value carried over
        // from the previous attempt.
        Opened += (_, _) => { _pole.Focus(); _pole.SelectAll(); };
    }

    /// <summary>
    /// The decision is stored before Close, so the caller can read it once the awaited ShowDialog
    /// completes.
    /// </summary>
    private void Zamknij(DecyzjaPodzialu d)
    {
        Decyzja = d;
        Close();
    }

    /// <summary>
    /// Non-generic dialog: it carries no result value, and the outcome is read from Decyzja and the
    /// other properties.
    /// </summary>
    public Task Pokaz(Window wlasciciel) => ShowDialog(wlasciciel);
}
