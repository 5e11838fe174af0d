/*
 * Builds a modal dialog that collects the parameters for splitting a parcel: the division method,
 * whether projection reduction applies to the area, and an optional list of new parcel numbers.
 * The form starts from the previously used parameters. Pressing the default button turns the
 * current control state into a new parameter object and closes the window. Pokaz shows the dialog
 * over an owner and returns that object, or null when the dialog closes any other way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DalviBex.Ui;

public sealed class OknoPodzialuStart : Window
{
    private readonly ComboBox _sposob;
    private readonly CheckBox _redukcja;
    private readonly TextBox _numery;
    /// <summary>
    /// Stays null unless the default button is clicked, so a null result from Pokaz means cancelled
    /// or closed.
    /// </summary>
    private ParametryPodzialu? _wynik;

    public OknoPodzialuStart(DaneDzialkiDzielonej d, ParametryPodzialu poprzednie)
    {
        Title = "Podział działki" + (string.IsNullOrEmpty(d.Numer) ? "" : " " + d.Numer) + " — parametry";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var szaro = new SolidColorBrush(Color.FromRgb(100, 100, 100));
        var ci = CultureInfo.InvariantCulture;

        var korzen = new StackPanel { Margin = new Thickness(16), Spacing = 10 };
        korzen.Children.Add(OknoPodzialu.LiniaPolaEwidencyjnego(d));

        var poleGeom = new TextBlock { Foreground = szaro, VerticalAlignment = VerticalAlignment.Center };
        // Recomputes the geometric area from the parcel data, passing the current reduction flag,
        // and formats it with two decimals in invariant culture, e.g. 1234.5 becomes "1234.50 m²".
        void OdswiezPole() => poleGeom.Text = "Pole z geometrii: " + d.PoleM2(_redukcja.IsChecked == true).ToString("0.00", ci) + " m²";

        _redukcja = new CheckBox
        {
            Content = "Redukcja odwzorowawcza pola",
            IsChecked = poprzednie.Redukcja,
        };
        _redukcja.IsCheckedChanged += (_, _) => OdswiezPole();
        ToolTip.SetTip(_redukcja, "Obowiązuje dla całego podziału — w trakcie nie da się jej zmienić.");
        // Called once explicitly because the handler fires only on later changes, not for the
        // initial IsChecked value.
        OdswiezPole();

        var wiersz = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(_redukcja, 1);
        wiersz.Children.Add(poleGeom);
        wiersz.Children.Add(_redukcja);
        korzen.Children.Add(wiersz);

        _sposob = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _sposob.Items.Add("Na zadane pole — granice równoległe do wskazanego kierunku");
        _sposob.Items.Add("Na zadaną szerokość — granice prostopadłe do wskazanej linii");
        _sposob.Items.Add("Przyjęcie działek projektowanych utworzonych na warstwie");
        // The combo items are added in an order whose indices are cast directly to and from
        // SposobPodzialu here and in the click handler, so item order and enum values must stay
        // aligned.
        _sposob.SelectedIndex = (int)poprzednie.Sposob;
        korzen.Children.Add(Ramka.Pudelko(Tytul("Sposób podziału"),
            new StackPanel { Margin = new Thickness(0, 4, 0, 0), Children = { _sposob } }));

        _numery = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 72, Watermark = "opcjonalnie, np.\n245/34\n245/35" };
        // Previous numbers are shown one per line so that re-opening the dialog keeps them
        // editable.
        _numery.Text = string.Join("\n", poprzednie.Numery);
        var trescNumerow = new StackPanel { Spacing = 6, Margin = new Thickness(0, 4, 0, 0) };
        trescNumerow.Children.Add(new TextBlock { Text = "Z ośrodka, po jednym w wierszu — opcjonalnie.", Foreground = szaro });
        trescNumerow.Children.Add(_numery);
        trescNumerow.Children.Add(new TextBlock
        {
            Text = "Bez numerów — kolejne od numeru działki dzielonej. Numer każdej działki można też zmienić przy jej projektowaniu.",
            TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = szaro,
        });
        var pudloNumerow = Ramka.Pudelko(Tytul("Numery projektowanych działek"), trescNumerow);
        korzen.Children.Add(pudloNumerow);

        var notaEtykiet = new TextBlock
        {
            Text = "Numery nowych działek program bierze z etykiet utworzonych działek (pole „Etykieta” we właściwościach obiektu). Można je jeszcze poprawić w oknie przyjęcia.",
            TextWrapping = TextWrapping.Wrap, Foreground = szaro, Margin = new Thickness(2, 0, 2, 0),
        };
        korzen.Children.Add(notaEtykiet);

        var dalej = new Button { IsDefault = true };
        // Switches the form between the adopt-from-layer mode and the two drawing modes: the
        // button caption changes, and the numbers box is replaced by the note about labels.
        void Dostosuj()
        {
            var przyjecie = _sposob.SelectedIndex == (int)SposobPodzialu.PrzyjecieDzialekProjektowanych;
            dalej.Content = przyjecie ? "Dalej — przyjmij działki projektowane" : "Dalej — wskaż kierunek projektowania";
            pudloNumerow.IsVisible = !przyjecie;
            notaEtykiet.IsVisible = przyjecie;
        }
        _sposob.SelectionChanged += (_, _) => Dostosuj();
        // Applies the layout for the initially selected method before the window is shown.
        Dostosuj();
        dalej.Click += (_, _) =>
        {
            _wynik = new ParametryPodzialu
            {
                Sposob = (SposobPodzialu)Math.Max(0, _sposob.SelectedIndex),
                Redukcja = _redukcja.IsChecked == true,
                Numery = _sposob.SelectedIndex == (int)SposobPodzialu.PrzyjecieDzialekProjektowanych
                    ? new List<string>()
                    : (_numery.Text ?? "").Split(new[] { '\n', '\r', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim()).Where(x => x.Length > 0).ToList(),
            };
            Close();
        };
        var anuluj = new Button { Content = "Anuluj", IsCancel = true, MinWidth = 90 };
        // Closes without setting the result, so Pokaz returns null.
        anuluj.Click += (_, _) => Close();
        korzen.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8,
            Children = { dalej, anuluj },
        });
        Content = korzen;
    }

    private static TextBlock Tytul(string t) => new()
    {
        Text = t, FontWeight = FontWeight.SemiBold, Margin = new Thickness(6, 0, 6, 0),
        Foreground = new SolidColorBrush(Color.FromRgb(40, 90, 150)),
    };

    /// <summary>
    /// Awaits the modal dialog over the given owner and then returns whatever the default button
    /// stored, or null.
    /// </summary>
    public async System.Threading.Tasks.Task<ParametryPodzialu?> Pokaz(Window wlasciciel)
    {
        await ShowDialog(wlasciciel);
        return _wynik;
    }
}
