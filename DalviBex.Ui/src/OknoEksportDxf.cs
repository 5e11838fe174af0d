/*
 * Asks for the DXF export variant, the area to export and whether to include working layers, in a
 * fixed-width modal window. The two combo boxes are read only when the export button is clicked.
 * That click fills Wariant and Obszar and closes the window with true. Cancel closes it with false
 * and leaves those properties unset. DolaczRobocze is read from the check box at the moment it is
 * queried, not stored on click.
 */
using System.Threading.Tasks;
using DalviBex.Rdzen;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DalviBex.Ui;

/// <summary>Zakres i wariant eksportu DXF.</summary>
public sealed class OknoEksportDxf : Window
{
    /// <summary>
    /// Member order must match the items of the Obszar combo box, because the selected index is
    /// cast directly to this type.
    /// </summary>
    public enum ObszarDxf { Widok, Prostokat, Calosc }

    readonly ComboBox _wariant, _obszar;
    readonly CheckBox _robocze;

    public WariantDxf Wariant { get; private set; }
    public ObszarDxf Obszar { get; private set; }
    public bool DolaczRobocze => _robocze.IsChecked == true;

    public OknoEksportDxf()
    {
        _wariant = new ComboBox
        {
            ItemsSource = new[] { "Wierny wygląd mapy", "Czysta geometria (warstwy = klasy obiektów)" },
            SelectedIndex = 0, Width = 400,
        };
        _obszar = new ComboBox
        {
            ItemsSource = new[] { "Bieżący widok", "Wskazany prostokąt", "Zakres projektu" },
            SelectedIndex = 0, Width = 400,
        };
        _robocze = new CheckBox { Content = "Dołącz warstwy robocze", IsChecked = true };

        Title = "Eksport DXF";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var grid = new Grid
        {
            Margin = new Thickness(16),
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
        };
        // Puts a grey label in column 0 and the given control in column 1 of row r.
        void Wiersz(int r, string lab, Control c)
        {
            var l = new TextBlock
            {
                Text = lab, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 5, 12, 5),
                Foreground = new SolidColorBrush(Color.FromRgb(90, 90, 90)),
            };
            Grid.SetRow(l, r);
            Grid.SetColumn(l, 0);
            grid.Children.Add(l);
            Grid.SetRow(c, r);
            Grid.SetColumn(c, 1);
            grid.Children.Add(c);
        }

        Wiersz(0, "Wariant:", _wariant);
        Wiersz(1, "Obszar:", _obszar);
        // The check box sits in column 1 under the two combo boxes, with no label of its own.
        Grid.SetRow(_robocze, 2);
        Grid.SetColumn(_robocze, 1);
        grid.Children.Add(_robocze);

        var ok = new Button { Content = "Eksportuj…", IsDefault = true, MinWidth = 120 };
        ok.Click += (_, _) =>
        {
            // Index 1 selects pure geometry. Any other index, including -1 when nothing is
            // selected, falls back to the faithful map look.
            Wariant = _wariant.SelectedIndex == 1 ? WariantDxf.Geometria : WariantDxf.Wierny;
            // Max turns -1 (no selection) into 0, which is Widok. Indices 1 and 2 give Prostokat
            // and Calosc.
            Obszar = (ObszarDxf)System.Math.Max(0, _obszar.SelectedIndex);
            Close(true);
        };
        var anuluj = new Button { Content = "Anuluj", IsCancel = true, MinWidth = 90 };
        anuluj.Click += (_, _) => Close(false);

        var akcje = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(16, 0, 16, 14),
        };
        akcje.Children.Add(ok);
        akcje.Children.Add(anuluj);

        Content = new StackPanel { Children = { grid, akcje } };
    }

    public Task<bool> Pokaz(Window w) => ShowDialog<bool>(w);
}
