using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DalviBex.Ui;

/// <summary>
/// Domiary prostokątne: miara bieżąca z dodanym offsetem oraz domiar.
/// Offset można zmienić, a miara bieżąca przelicza się na bieżąco.
/// </summary>
public sealed class OknoDomiar : Window
{
    /// <summary>
    /// Miara bieżąca without the offset; the displayed value is always recomputed from this and
    /// never from the text box.
    /// </summary>
    private readonly double _mb;
    private readonly TextBox _tbMiara;
    private readonly TextBox _tbDomiar;
    private readonly TextBox _tbOffset;

    /// <summary>Ostatnio przeliczony offset dodawany do miary bieżącej.</summary>
    public double WybranyOffset { get; private set; }

    /// <param name="mb">Miara bieżąca punktu.</param>
    /// <param name="dp">Domiar punktu.</param>
    /// <param name="offset">Offset początkowy.</param>
    public OknoDomiar(double mb, double dp, double offset)
    {
        _mb = mb;
        WybranyOffset = offset;

        Title = "Domiary prostokątne";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _tbMiara = new TextBox { IsReadOnly = true, MinWidth = 110 };
        _tbDomiar = new TextBox { IsReadOnly = true, MinWidth = 110 };
        _tbOffset = new TextBox { MinWidth = 110 };

        _tbDomiar.Text = dp.ToString("0.000", CultureInfo.InvariantCulture);
        _tbOffset.Text = offset.ToString("0.000", CultureInfo.InvariantCulture);
        // The handler is attached after the initial offset text is set, so the constructor must
        // call Przelicz itself to fill the miara box.
        _tbOffset.TextChanged += (_, _) => Przelicz();

        var siatka = new Grid
        {
            Margin = new Avalonia.Thickness(16),
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        Lab(siatka, 0, 0, "Miara bieżąca:");
        Kontrolka(siatka, 0, 1, _tbMiara);
        Lab(siatka, 0, 2, "Domiar:", 12);
        Kontrolka(siatka, 0, 3, _tbDomiar);
        // The long label spans columns 0–2 so the offset box lands in column 3, directly under the
        // domiar box.
        Lab(siatka, 1, 0, "Wartość dodawana do miary bieżącej:", 0, 3);
        Kontrolka(siatka, 1, 3, _tbOffset);

        var ok = new Button { Content = "OK — ponów", IsDefault = true, MinWidth = 110 };
        // Recomputing before closing makes WybranyOffset match the text in the box at the moment
        // OK is pressed.
        ok.Click += (_, _) => { Przelicz(); Close(true); };
        var koniec = new Button { Content = "Zakończ", IsCancel = true, MinWidth = 90 };
        koniec.Click += (_, _) => Close(false);

        var stopka = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(16, 0, 16, 16),
            Children = { ok, koniec }
        };

        var korzen = new StackPanel { Children = { siatka, stopka } };
        Content = korzen;

        // Initial fill of the miara box; see the note above the TextChanged handler.
        Przelicz();
    }

    private void Przelicz()
    {
        // Blank or unparsable text keeps the last good offset, so a half-typed entry such as "-"
        // leaves the previous result shown.
        double offset = ParsujLiczbe(_tbOffset.Text, WybranyOffset);
        WybranyOffset = offset;
        // Example: mb 120.5 and offset 2.25 give "122.750".
        _tbMiara.Text = (_mb + offset).ToString("0.000", CultureInfo.InvariantCulture);
    }

    private static double ParsujLiczbe(string? s, double domyslna)
    {
        if (string.IsNullOrWhiteSpace(s)) return domyslna;
        // A comma is read as the decimal point: "1,25" gives 1.25. "1,234.5" becomes "1.234.5",
        // which fails to parse and falls back to the default.
        return double.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Float,
            CultureInfo.InvariantCulture, out double wynik) ? wynik : domyslna;
    }

    private static void Lab(Grid g, int r, int c, string tekst, double lewy = 0, int colspan = 1)
    {
        var lab = new TextBlock
        {
            Text = tekst,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Avalonia.Thickness(lewy, 8, 8, 8),
            Foreground = new SolidColorBrush(Color.FromRgb(90, 90, 90))
        };
        Grid.SetRow(lab, r);
        Grid.SetColumn(lab, c);
        Grid.SetColumnSpan(lab, colspan);
        g.Children.Add(lab);
    }

    private static void Kontrolka(Grid g, int r, int c, Control k)
    {
        k.Margin = new Avalonia.Thickness(0, 8, 0, 8);
        Grid.SetRow(k, r);
        Grid.SetColumn(k, c);
        g.Children.Add(k);
    }

    /// <summary>Pokazuje okno modalnie: OK zwraca true, Zakończ zwraca false.</summary>
    public Task<bool> Pokaz(Window wlasciciel) => ShowDialog<bool>(wlasciciel);
}
