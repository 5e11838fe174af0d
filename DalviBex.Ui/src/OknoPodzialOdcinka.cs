/*
 * Shows a modal dialog that splits the segment a–b, either into a number of parts or by a fixed
 * interval, and chooses where the resulting points go. Point positions come from PodzialOdcinka;
 * `Policz` recomputes them from the current controls. Any change to the method or its value
 * refreshes a preview line with the point count. OK closes the window with a `Wynik` built from a
 * fresh calculation, or with null when no points result or the layer target has no selected layer.
 * Anuluj closes with null. `Pokaz` hands that result to the awaiting caller.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DalviBex.Rdzen;

namespace DalviBex.Ui
{
    /// <summary>
    /// Okno dialogowe podziału odcinka: podział na określoną liczbę części albo
    /// wg podanego interwału, z podglądem liczby punktów, które powstaną.
    /// Wyznaczone punkty mogą trafić do obiektu tworzonego (gdy trwa rysowanie)
    /// albo do wybranej warstwy roboczej. Wynik zwracany jest po zamknięciu okna.
    /// </summary>
    public sealed class OknoPodzialOdcinka : Window
    {
        private readonly RadioButton _naCzesci;
        private readonly RadioButton _coInterwal;
        private readonly NumericUpDown _czesci;
        private readonly NumericUpDown _interwal;
        private readonly RadioButton _doObiektu;
        private readonly RadioButton _naWarstwe;
        private readonly ComboBox _warstwy;
        private readonly TextBlock _ile;
        /// <summary>
        /// Computed once in the constructor, since the endpoints never change; reused in the title
        /// and the preview text.
        /// </summary>
        private readonly double _dlugosc;
        private readonly Wspolrzedna _a, _b;

        public OknoPodzialOdcinka(Wspolrzedna a, Wspolrzedna b, bool wolnoDoObiektu,
            IReadOnlyList<WarstwaRobocza> warstwy)
        {
            _a = a;
            _b = b;
            _dlugosc = PodzialOdcinka.Dlugosc(a, b);
            Title = $"Podział odcinka   <{_dlugosc:0.000}>";
            Width = 430;
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            _naCzesci = new RadioButton { Content = "Podział na określoną liczbę części", GroupName = "sposob", IsChecked = true };
            _coInterwal = new RadioButton { Content = "Podział wg podanego interwału", GroupName = "sposob" };
            // At least 2 parts, at most 1000, starting at 2.
            _czesci = new NumericUpDown
            {
                Minimum = 2, Maximum = 1000, Increment = 1, Value = 2, Width = 110,
                FormatString = "0", HorizontalContentAlignment = HorizontalAlignment.Left,
            };
            // Interval between 0.001 and 100000, starting at 1.000; the value is in the units of
            // the segment length.
            _interwal = new NumericUpDown
            {
                Minimum = 0.001m, Maximum = 100000, Increment = 0.5m, Value = 1.000m, Width = 110,
                FormatString = "0.000", HorizontalContentAlignment = HorizontalAlignment.Left,
            };
            _doObiektu = new RadioButton { Content = "Włączenie do obiektu tworzonego", GroupName = "cel" };
            _naWarstwe = new RadioButton { Content = "Dodanie punktów do warstwy", GroupName = "cel" };
            _warstwy = new ComboBox { Width = 220, HorizontalAlignment = HorizontalAlignment.Left };
            _ile = new TextBlock { Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap };

            // The object target is available only when the caller allows it, the layer target only
            // when at least one layer exists; tooltips explain why an option is disabled.
            _doObiektu.IsEnabled = wolnoDoObiektu;
            _naWarstwe.IsEnabled = warstwy.Count > 0;
            if (!wolnoDoObiektu)
                ToolTip.SetTip(_doObiektu,
                    "Dostępne tylko w trakcie rysowania obiektu liniowego, powierzchniowego albo wielopunktowego.");
            if (warstwy.Count == 0)
                ToolTip.SetTip(_naWarstwe,
                    "W pracy nie ma żadnej warstwy własnej, na którą mogłyby trafić punkty.");

            foreach (var w in warstwy) _warstwy.Items.Add(w);
            // Preselects the first layer so choosing the layer target gives a valid result without
            // further clicks.
            _warstwy.SelectedIndex = warstwy.Count > 0 ? 0 : -1;
            _warstwy.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<WarstwaRobocza>(
                (w, _) => new TextBlock { Text = w?.Nazwa ?? "" }, true);
            // Starts disabled and is enabled only below when the layer target is checked by
            // default, or later by the handler that follows its radio button.
            _warstwy.IsEnabled = false;

            // Prefers the object target; if neither target is available, no target radio is
            // checked and Zbierz returns a null Warstwa.
            if (wolnoDoObiektu) _doObiektu.IsChecked = true;
            else if (warstwy.Count > 0)
            {
                _naWarstwe.IsChecked = true;
                _warstwy.IsEnabled = true;
            }

            _naWarstwe.IsCheckedChanged += (_, _) => _warstwy.IsEnabled = _naWarstwe.IsChecked == true;
            // One handler covers both methods, because checking the interval option unchecks
            // _naCzesci in the same group and raises this event.
            _naCzesci.IsCheckedChanged += (_, _) => OdswiezLiczbe();
            _czesci.ValueChanged += (_, _) => OdswiezLiczbe();
            _interwal.ValueChanged += (_, _) => OdswiezLiczbe();

            var ok = new Button { Content = "OK", Width = 90, IsDefault = true };
            var anuluj = new Button { Content = "Anuluj", Width = 90, IsCancel = true };
            // A null from Zbierz still closes the window, so the caller gets the same null as
            // after Anuluj.
            ok.Click += (_, _) => Close(Zbierz());
            anuluj.Click += (_, _) => Close(null);

            Content = new StackPanel
            {
                Margin = new Thickness(14), Spacing = 10,
                Children =
                {
                    Ramka("Sposób podziału", new StackPanel
                    {
                        Spacing = 6,
                        Children = { Wiersz(_naCzesci, _czesci), Wiersz(_coInterwal, _interwal) },
                    }),
                    Ramka("Postępowanie z wyznaczonymi punktami", new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            _doObiektu,
                            _naWarstwe,
                            new StackPanel { Margin = new Thickness(24, 0, 0, 0), Children = { _warstwy } },
                        },
                    }),
                    _ile,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8,
                        Children = { ok, anuluj },
                    },
                },
            };

            // Runs after Content is built so _ile shows the count for the default settings before
            // the user changes anything.
            OdswiezLiczbe();
        }

        /// <summary>
        /// Puts a semibold heading above a light bordered frame around the given content.
        /// </summary>
        private static Control Ramka(string tytul, Avalonia.Controls.Control wnetrze) => new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new TextBlock { Text = tytul, FontWeight = FontWeight.SemiBold },
                new Border
                {
                    BorderThickness = new Thickness(1), BorderBrush = Brushes.LightGray,
                    CornerRadius = new CornerRadius(3), Padding = new Thickness(10, 8), Child = wnetrze,
                },
            },
        };

        /// <summary>
        /// The option label takes the star column and stretches; the numeric field sits in the Auto
        /// column on the right.
        /// </summary>
        private static Control Wiersz(RadioButton przycisk, Avalonia.Controls.Control pole) =>
            new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children = { Umiesc(przycisk, 0), Umiesc(pole, 1) },
            };

        /// <summary>
        /// Changes the control in place and returns it, so it can be used inside a collection
        /// initializer.
        /// </summary>
        private static Control Umiesc(Avalonia.Controls.Control c, int kolumna)
        {
            c.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(c, kolumna);
            return c;
        }

        // Podgląd liczby punktów, które powstaną przy bieżących ustawieniach.
        private void OdswiezLiczbe()
        {
            var punkty = Policz();
            _ile.Text = punkty.Count == 0
                ? "Przy tych ustawieniach nie powstanie ani jeden punkt."
                : $"Odcinek {_dlugosc:0.000} m — powstanie punktów: {punkty.Count}.";
        }

        private List<Wspolrzedna> Policz()
        {
            // Falls back to 2 parts or a 1.0 interval when a field is empty; the decimal-to-int
            // cast truncates, e.g. 3.7 becomes 3.
            return _naCzesci.IsChecked == true
                ? PodzialOdcinka.NaCzesci(_a, _b, (int)(_czesci.Value ?? 2))
                : PodzialOdcinka.CoInterwal(_a, _b, (double)(_interwal.Value ?? 1));
        }

        // Brak punktów albo brak wybranej warstwy docelowej daje pusty wynik.
        private Wynik? Zbierz()
        {
            // Recomputes instead of reusing the preview, so the result matches the controls at the
            // moment OK is pressed.
            var punkty = Policz();
            if (punkty.Count == 0) return null;
            // A layer is taken only when the layer target is checked; otherwise Warstwa stays null
            // even if the combo has a selection.
            WarstwaRobocza? docelowa = _naWarstwe.IsChecked == true ? _warstwy.SelectedItem as WarstwaRobocza : null;
            if (_naWarstwe.IsChecked == true && docelowa is null) return null;
            return new Wynik(punkty, docelowa);
        }

        /// <summary>
        /// Pokazuje okno modalnie względem <paramref name="wlasciciel"/>.
        /// </summary>
        public Task<Wynik?> Pokaz(Avalonia.Controls.Window wlasciciel) =>
            ShowDialog<Wynik?>(wlasciciel);

        /// <summary>
        /// Punkty are the points computed by PodzialOdcinka; Warstwa is null whenever the layer
        /// target is not checked.
        /// </summary>
        public sealed record Wynik(IReadOnlyList<Wspolrzedna> Punkty, WarstwaRobocza? Warstwa);
    }
}
