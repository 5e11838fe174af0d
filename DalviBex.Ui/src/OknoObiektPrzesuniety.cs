/*
 * Modal dialog that asks for an offset distance and whether to copy the object's attributes and
 * point heights, opening with the values last confirmed. The three static fields carry those
 * values between instances. The constructor loads them into the controls, and only the Create
 * button writes them back through Zapamietaj, so Cancel leaves them as they were. The caller
 * awaits Pokaz, which gives true for Create and false for Cancel, and then reads the three public
 * properties. The hint under the distance field changes with obszar.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DalviBex.Ui;

/// <summary>
/// Okienko tworzenia obiektu przesuniętego: odległość oraz dwie decyzje — czy przepisać atrybuty
/// obiektu i wysokości punktów. Ustawienia są zapamiętywane do kolejnego wywołania okienka.
/// </summary>
public sealed class OknoObiektPrzesuniety : Window
{
    /// <summary>
    /// Static, so shared by every instance for the life of the process: 0.10 m, attributes on and
    /// heights off until the first confirmed dialog changes them.
    /// </summary>
    private static decimal _ostPrzes = 0.10M;
    private static bool _ostAtrybuty = true;
    private static bool _ostWysokosci;
    private readonly NumericUpDown _przes;
    private readonly CheckBox _atrybuty;
    private readonly CheckBox _wysokosci;

    /// <summary>
    /// An empty field (null Value) reads as 0 here, and the decimal is converted to double for the
    /// caller.
    /// </summary>
    public double Przesuniecie => (double)(_przes.Value ?? 0);
    public bool PrzepiszAtrybuty => _atrybuty.IsChecked == true;
    public bool PrzepiszWysokosci => _wysokosci.IsChecked == true;

    public OknoObiektPrzesuniety(string opisObiektu, bool obszar)
    {
        // The range is ±10 000 m, changed in steps of 0.1 but displayed with three decimals.
        _przes = new NumericUpDown
        {
            Minimum = -10_000, Maximum = 10_000, Increment = 0.1M, FormatString = "0.000",
            Width = 140, HorizontalContentAlignment = HorizontalAlignment.Left
        };
        _atrybuty = new CheckBox { Content = "Przepisz atrybuty obiektu" };
        _wysokosci = new CheckBox { Content = "Przepisz wysokości punktów" };
        Title = "Obiekt przesunięty";
        Width = 430;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Set after the controls exist, so the dialog reopens with the last confirmed choices.
        _przes.Value = _ostPrzes;
        _atrybuty.IsChecked = _ostAtrybuty;
        _wysokosci.IsChecked = _ostWysokosci;

        var tekst = new TextBlock
        {
            Text = opisObiektu, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap,
            MaxWidth = 390
        };
        var wiersz = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 12, 0, 0),
            Children =
            {
                new TextBlock { Text = "Przesunięcie [m]:", VerticalAlignment = VerticalAlignment.Center,
                    Foreground = new SolidColorBrush(Color.FromRgb(90, 90, 90)) },
                _przes
            }
        };
        // The sign convention differs: for an area the sign means outward or inward, otherwise it
        // means right or left of the object's direction.
        var opis = new TextBlock
        {
            Text = obszar
                ? "Wartość dodatnia odsuwa obrys NA ZEWNĄTRZ, ujemna DO WEWNĄTRZ."
                : "Wartość dodatnia odsuwa W PRAWO, ujemna W LEWO — patrząc od początku obiektu. "
                  + "Kierunek obiektu zmienia się poleceniem „Zmiana kolejności punktów” (klawisz P).",
            FontSize = 11, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap,
            MaxWidth = 390, Margin = new Thickness(0, 4, 0, 0)
        };
        _atrybuty.Margin = new Thickness(0, 14, 0, 0);
        var opisAtrybutow = new TextBlock
        {
            Text = "Bez tego nowy obiekt dostaje samą geometrię; wskazania na inne obiekty zostają, bo bez "
                   + "nich bywa niezgodny ze schematem.",
            FontSize = 11, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap,
            MaxWidth = 390, Margin = new Thickness(22, 2, 0, 0)
        };
        _wysokosci.Margin = new Thickness(0, 10, 0, 0);
        var opisWysokosci = new TextBlock
        {
            Text = "Domyślnie nie: punkt odsunięty leży gdzie indziej w terenie, więc przepisana rzędna jest "
                   + "założeniem, a nie pomiarem.",
            FontSize = 11, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap,
            MaxWidth = 390, Margin = new Thickness(22, 2, 0, 0)
        };
        var tak = new Button { Content = "Utwórz", IsDefault = true, MinWidth = 100 };
        // Storing happens only on this path, so the values are kept only when the user confirms,
        // and Close(true) makes Pokaz yield true.
        tak.Click += (_, _) => { Zapamietaj(); Close(true); };
        var nie = new Button { Content = "Anuluj", IsCancel = true, MinWidth = 90 };
        nie.Click += (_, _) => Close(false);
        var przyciski = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 18, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { tak, nie }
        };

        Content = new StackPanel
        {
            Margin = new Thickness(18, 12, 18, 14),
            Spacing = 0,
            Children = { tekst, wiersz, opis, _atrybuty, opisAtrybutow, _wysokosci, opisWysokosci, przyciski }
        };
    }

    private void Zapamietaj()
    {
        // An empty field is remembered as the starting 0.10, not as the 0 that Przesuniecie
        // reports for the same field.
        _ostPrzes = _przes.Value ?? 0.10M;
        _ostAtrybuty = PrzepiszAtrybuty;
        _ostWysokosci = PrzepiszWysokosci;
    }

    /// <summary>
    /// The task completes when the window closes; its result is true only after Create.
    /// </summary>
    public Task<bool> Pokaz(Window w) => ShowDialog<bool>(w);
}
