/*
 * Collects the number, evidential area and target layer for a plot formed by merging the listed
 * plots, and checks them before accepting. The constructor fills a read-only table of the source
 * plots and pre-sets the area to their sum. It wires one local check, Przyjmij, which both the
 * merge button and the optional preview button use. Only a passing check writes Numer,
 * PoleEwidencyjneHa and Warstwa, so after a successful preview these can already hold new values
 * even if the user then cancels.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Połączenie działek: lista łączonych działek (numer, księga wieczysta, pole ewidencyjne), numer i pole
/// ewidencyjne działki łącznej oraz warstwa, na której ma powstać jej obrys. Wynik w <see cref="Numer"/>,
/// <see cref="PoleEwidencyjneHa"/> i <see cref="Warstwa"/>; <see cref="Pokaz"/> zwraca <c>true</c> po „Połącz”.
/// </summary>
public sealed partial class OknoLaczeniaDzialek
{
    /// <param name="podglad">Podgląd wykazu zmian dla wpisanego numeru i pola (może być null).</param>
    public OknoLaczeniaDzialek(IReadOnlyList<DzialkaDoLaczenia> dzialki, List<WarstwaRobocza> warstwy, string numer,
        Func<Window, string, double, Task>? podglad = null)
    {
        var ci = CultureInfo.InvariantCulture;
        _warstwy = warstwy;
        Numer = numer;
        // Plots without an area count as zero: areas 0.1234, none and 0.5000 give a starting sum
        // of 0.6234.
        PoleEwidencyjneHa = dzialki.Sum(d => d.PoleEwHa ?? 0);
        // With an empty layer list this stays null until Przyjmij assigns the selected layer.
        Warstwa = warstwy.FirstOrDefault()!;
        Title = "Połączenie działek";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var tabela = new StackPanel { Spacing = 3 };
        tabela.Children.Add(Wiersz(["Działka", "Księga wieczysta", "Pole ewid. [ha]"], true));
        foreach (var d in dzialki)
            tabela.Children.Add(Wiersz([d.Numer, d.Kw, d.PoleEwHa?.ToString("0.0000", ci) ?? "—"], false));

        var nr = new TextBox { Text = numer, Width = 160 };
        var pole = new TextBox { Text = PoleEwidencyjneHa.ToString("0.0000", ci), Width = 160 };
        _lista = new ComboBox { MinWidth = 220 };
        _polacz = new Button { Content = "Połącz", IsDefault = true, MinWidth = 90 };
        var blad = new TextBlock { Foreground = Brushes.Firebrick, IsVisible = false, TextWrapping = TextWrapping.Wrap };
        bool Przyjmij()
        {
            // Checks run in order (number, area, layer) and the first failure decides the message;
            // the area fails when Widzety.Liczba gives null, zero or a negative value.
            string? b = (nr.Text ?? "").Trim().Length == 0 ? "Podaj numer działki łącznej."
                : Widzety.Liczba(pole.Text) is not > 0 ? "Podaj dodatnie pole ewidencyjne (ha)."
                : _lista.SelectedIndex < 0 ? "Wybierz warstwę." : null;
            blad.Text = b ?? "";
            blad.IsVisible = b is not null;
            // On failure the result properties keep their previous values.
            if (b is not null) return false;
            Numer = nr.Text!.Trim();
            PoleEwidencyjneHa = Widzety.Liczba(pole.Text)!.Value;
            Warstwa = _warstwy[_lista.SelectedIndex];
            // The chosen layer's name is also recorded in _ostatniaWarstwa.
            _ostatniaWarstwa = Warstwa.Nazwa;
            return true;
        }
        _polacz.Click += (_, _) => { if (Przyjmij()) Close(true); };
        var anuluj = new Button { Content = "Anuluj", IsCancel = true, MinWidth = 90 };
        anuluj.Click += (_, _) => Close(false);
        var przyciski = Widzety.PasekPrzyciskow(_polacz, anuluj);
        if (podglad is not null)
        {
            var pokaz = new Button { Content = "Podgląd wykazu zmian" };
            // The preview runs the same check first, so the callback only receives a number and
            // area that passed validation, and those values are already stored in the result
            // properties.
            pokaz.Click += async (_, _) => { if (Przyjmij()) await podglad(this, Numer, PoleEwidencyjneHa); };
            // Inserting at index 0 puts the preview button ahead of the merge and cancel buttons.
            przyciski.Children.Insert(0, pokaz);
        }
        // Called only after _lista and _polacz are assigned above, so both are initialised when it
        // runs.
        OdswiezListe();

        Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 10,
            Children =
            {
                new Border
                {
                    BorderThickness = new Thickness(1), BorderBrush = Brushes.LightGray, CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(10, 8), Child = tabela,
                },
                Widzety.Formularz(("Numer działki łącznej", nr), ("Pole ewidencyjne [ha]", pole), ("Warstwa obrysu", _lista)),
                blad, przyciski,
            },
        };
    }
}
