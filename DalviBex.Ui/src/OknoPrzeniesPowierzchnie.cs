/*
 * Shows a dialog for moving a whole number of working units of area from one land-use item to
 * another, or to a new item. The user picks the items instead of typing them. The constructor
 * fills both drop-downs from the same list of descriptions. It routes every change of selection or
 * amount to Podglad, which recomputes a live preview. Areas become working units by rounding
 * hectares to steps of 10^-miejsca. Only OK runs Zbierz, which validates the input and stores
 * Wynik, while Anuluj clears it. The caller awaits Pokaz and then reads Wynik.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Okno „Przenieś powierzchnię” z uzgodnienia. Z listy klasoużytków użytkownik wybiera,
/// z której pozycji i do której przenieść podany areał, zamiast wpisywać oznaczenia ręcznie.
/// Przenoszona powierzchnia jest liczbą całkowitą w jednostce roboczej, więc operacja
/// nie zmienia sumy powierzchni.
/// </summary>
public sealed class OknoPrzeniesPowierzchnie : Window
{
    /// <summary>
    /// Always the last entry of the destination list, at index _lista.Count; Zbierz turns that
    /// choice into −1 in Wynik.
    /// </summary>
    private const string NowaPozycja = "nowa pozycja…";

    private readonly IReadOnlyList<Klasouzytek> _lista;
    /// <summary>
    /// Number of decimal places of hectares; it sets both the unit size (Krok) and the display
    /// format (Ha).
    /// </summary>
    private readonly int _miejsca;
    private readonly ComboBox _z = new() { MinWidth = 170 };
    private readonly ComboBox _do = new() { MinWidth = 170 };
    private readonly TextBox _ile = new() { MinWidth = 80, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBlock _podglad = new()
    {
        Foreground = new SolidColorBrush(Color.FromRgb(110, 110, 110)),
        Margin = new Avalonia.Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap,
        MaxWidth = 520,
    };
    private readonly TextBlock _blad = new()
    {
        Foreground = Brushes.Firebrick, IsVisible = false, TextWrapping = TextWrapping.Wrap,
        MaxWidth = 520, Margin = new Avalonia.Thickness(0, 6, 0, 0),
    };

    /// <summary>
    /// Wynik: indeks pozycji źródłowej, indeks pozycji docelowej (−1 = nowa pozycja)
    /// i ile powierzchni przenosić — w jednostce roboczej (j., a albo m²).
    /// </summary>
    public (int zrodlo, int cel, long ile)? Wynik { get; private set; }

    public OknoPrzeniesPowierzchnie(IReadOnlyList<Klasouzytek> lista, int wskazany, int miejsca)
    {
        _lista = lista;
        _miejsca = miejsca;
        Title = "Przenieś powierzchnię";
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var opisy = lista.Select(k => k.Oznaczenie + "   " + k.Powierzchnia).ToList();
        _z.ItemsSource = opisy;
        // Indices below lista.Count match _lista in both drop-downs, so the same index means the
        // same item in each.
        _do.ItemsSource = opisy.Append(NowaPozycja).ToList();
        // An out-of-range hint such as −1 falls back to the first item.
        _z.SelectedIndex = wskazany >= 0 && wskazany < lista.Count ? wskazany : 0;
        _z.SelectionChanged += (_, _) => Podglad();
        _do.SelectionChanged += (_, _) => Podglad();
        _ile.TextChanged += (_, _) => Podglad();

        string jedn = Jednostka(miejsca);
        var rzad = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto"), RowDefinitions = new RowDefinitions("Auto,Auto") };

        void Wstaw(int c, string podpis, Control pole)
        {
            var etykieta = new TextBlock { Text = podpis, Margin = new Avalonia.Thickness(0, 0, 0, 3) };
            // Only the first two columns get a right gap of 10, so the last field ends flush with
            // the grid.
            pole.Margin = new Avalonia.Thickness(0, 0, c < 2 ? 10 : 0, 0);
            Grid.SetRow(etykieta, 0); Grid.SetColumn(etykieta, c);
            rzad.Children.Add(etykieta);
            Grid.SetRow(pole, 1); Grid.SetColumn(pole, c);
            rzad.Children.Add(pole);
        }

        Wstaw(0, "z pozycji", _z);
        Wstaw(1, "do pozycji", _do);
        Wstaw(2, $"ile [{jedn}]", _ile);

        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 90 };
        ok.Click += (_, _) => { if (Zbierz()) Close(); };
        var anuluj = new Button { Content = "Anuluj", IsCancel = true, MinWidth = 90 };
        anuluj.Click += (_, _) => { Wynik = null; Close(); };

        var przyciski = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(0, 12, 0, 0),
            Children = { ok, anuluj },
        };
        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(16),
            Children = { rzad, _podglad, _blad, przyciski },
        };
        Opened += (_, _) => _ile.Focus();
        // Runs once after wiring so the preview starts in a known state; with the amount field
        // empty it just clears the text.
        Podglad();
    }

    /// <summary>Jednostka robocza — j., a albo m².</summary>
    public static string Jednostka(int miejsca) => miejsca switch { 2 => "a", 4 => "m²", _ => "j." };

    /// <summary>
    /// Size of one working unit in hectares, e.g. miejsca 4 gives 0.0001 ha, which is one m².
    /// </summary>
    private double Krok => System.Math.Pow(10, -_miejsca);

    /// <summary>
    /// A null area counts as 0; rounding removes floating-point noise, e.g. 1.2345 ha with miejsca
    /// 4 gives 12345 units.
    /// </summary>
    private long Jedn(Klasouzytek k) => (long)System.Math.Round((k.PowierzchniaLiczba ?? 0) / Krok);

    /// <summary>
    /// Converts units back to hectares with exactly _miejsca decimals in invariant culture, e.g.
    /// 12345 → "1.2345".
    /// </summary>
    private string Ha(long u) => (u * Krok).ToString("0." + new string('0', _miejsca), CultureInfo.InvariantCulture);

    private long? Ilosc()
    {
        // Only integers parse, surrounded by optional whitespace and with an optional sign; "1.5"
        // yields null, so fractional amounts are rejected.
        return long.TryParse((_ile.Text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long u)
            ? u : null;
    }

    private void Podglad()
    {
        _blad.IsVisible = false;
        // The error line is hidden on every edit, and no preview is shown until both items and a
        // positive amount are present.
        if (_z.SelectedIndex < 0 || _do.SelectedIndex < 0 || Ilosc() is not { } ile || ile <= 0)
        {
            _podglad.Text = "";
            return;
        }
        var zrodlo = _lista[_z.SelectedIndex];
        // The remainder can go negative here; only Zbierz rejects an amount larger than the
        // source.
        long zostaje = Jedn(zrodlo) - ile;
        // The new-item entry shows only the moved amount; an existing item shows its old area and
        // its area plus the amount, e.g. 500 + 200 → 700 units.
        string cel = _do.SelectedIndex >= _lista.Count
            ? "nowa pozycja " + Ha(ile) + " ha"
            : $"{_lista[_do.SelectedIndex].Oznaczenie} {_lista[_do.SelectedIndex].Powierzchnia} → {Ha(Jedn(_lista[_do.SelectedIndex]) + ile)} ha";
        _podglad.Text = $"{zrodlo.Oznaczenie} {zrodlo.Powierzchnia} → {Ha(zostaje)} ha" + "   ·   " + cel;
    }

    private bool Zbierz()
    {
        // The checks run in order; the first failure shows its message and keeps the window open.
        if (_z.SelectedIndex < 0) { PokazBlad("Wybierz pozycję, z której zabierasz."); return false; }
        if (_do.SelectedIndex < 0) { PokazBlad("Wybierz pozycję, do której dodajesz."); return false; }
        if (_do.SelectedIndex == _z.SelectedIndex) { PokazBlad("Pozycja źródłowa i docelowa muszą być różne."); return false; }
        if (Ilosc() is not { } ile || ile <= 0) { PokazBlad("Podaj ilość jako liczbę całkowitą dodatnią — w " + Jednostka(_miejsca) + "."); return false; }
        // Moving the whole source area is allowed and leaves it at zero units.
        if (ile > Jedn(_lista[_z.SelectedIndex])) { PokazBlad($"Pozycja {_lista[_z.SelectedIndex].Oznaczenie} ma tylko {Jedn(_lista[_z.SelectedIndex])} {Jednostka(_miejsca)}."); return false; }
        Wynik = (_z.SelectedIndex, _do.SelectedIndex >= _lista.Count ? -1 : _do.SelectedIndex, ile);
        return true;
    }

    /// <summary>Pokazuje okno modalnie; wynik w <see cref="Wynik"/> (null — anulowano).</summary>
    public System.Threading.Tasks.Task Pokaz(Window wlasciciel) => ShowDialog(wlasciciel);

    /// <summary>
    /// The message stays visible until the next input change, because Podglad hides it.
    /// </summary>
    private void PokazBlad(string t) { _blad.Text = t; _blad.IsVisible = true; }
}
