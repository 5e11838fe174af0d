/*
 * A modal dialog collects a name, an optional group and a starting geometry for a new layer. Grupa
 * and Geometria are updated by control event handlers as the user changes them, while Nazwa reads
 * the text box on demand. The caller awaits Pokaz and reads the three values when it returns true.
 * The two group checkboxes behave as a mutually exclusive pair that also allows neither, and the
 * _wStronie flag keeps their change events from re-entering. Utwórz closes the dialog only when
 * the trimmed name is non-empty.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

// Małe okno pytające o nazwę, grupę i geometrię nowo dodawanej warstwy.
public sealed class OknoNowaWarstwa : Window
{
    private readonly TextBox _nazwa;
    /// <summary>
    /// This is set while one checkbox handler unchecks the others, so the IsCheckedChanged events
    /// raised by those changes return early instead of overwriting Grupa.
    /// </summary>
    private bool _wStronie;

    // Nazwa, już przycięta.
    public string Nazwa => _nazwa.Text?.Trim() ?? "";

    // Grupa, domyślnie zwykły rysunek.
    public GrupaWarstwy Grupa { get; private set; }

    // Geometria, jaką warstwa ma mieć na start, domyślnie linia.
    public RodzajFeatury Geometria { get; private set; } = RodzajFeatury.Linia;

    public OknoNowaWarstwa(string nazwaDomyslna = "Rysunek", GrupaWarstwy grupaStart = GrupaWarstwy.Rysunek)
    {
        Title = "Nowa warstwa";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var szary = new SolidColorBrush(Color.FromRgb(110, 110, 110));

        var panel = new StackPanel { Margin = new(16), Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = "Nazwa warstwy:", Foreground = szary });
        _nazwa = new TextBox { Text = nazwaDomyslna };   // nazwa proponowana, domyślnie Rysunek
        panel.Children.Add(_nazwa);

        panel.Children.Add(new TextBlock { Text = "Grupa (nieobowiązkowa):", Foreground = szary, Margin = new(0, 6, 0, 0) });
        // Najwyżej jeden znacznik naraz, bez niego warstwa zostaje zwykłym rysunkiem.
        var znaczniki = new System.Collections.Generic.List<(GrupaWarstwy Grupa, CheckBox Pole)>();
        foreach (var g in new[] { GrupaWarstwy.DaneWlasne, GrupaWarstwy.Szkic })
        {
            var cb = new CheckBox { Content = OknoWlasciwosciWarstwy.NazwaGrupy(g) };
            znaczniki.Add((g, cb));
            cb.IsCheckedChanged += (_, _) =>
            {
                if (_wStronie) return;
                _wStronie = true;
                // For example, checking Szkic while DaneWlasne is on sets Grupa to Szkic and
                // unchecks DaneWlasne, whose handler exits on the flag. Unchecking the only
                // checked box sets Grupa back to Rysunek.
                Grupa = cb.IsChecked == true ? g : GrupaWarstwy.Rysunek;
                foreach (var (g2, pole) in znaczniki)
                    if (g2 != g) pole.IsChecked = false;
                _wStronie = false;
            };
            // The handler is already attached, so setting IsChecked here also runs it. If
            // grupaStart matches neither box, both start unchecked and Grupa keeps its initial
            // value.
            if (g == grupaStart) { Grupa = g; cb.IsChecked = true; }
            panel.Children.Add(cb);
        }
        panel.Children.Add(new TextBlock
        {
            Text = "Bez zaznaczenia warstwa jest zwykłym rysunkiem i podlega przyciskowi „Dane własne”. Grupę można zmienić później we właściwościach warstwy.",
            TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = szary,
        });

        panel.Children.Add(new TextBlock { Text = "Geometria na start:", Foreground = szary, Margin = new(0, 6, 0, 0) });
        var rodzaje = new[]
        {
            (RodzajFeatury.Punkt,       "Punkt"),
            (RodzajFeatury.MultiPunkt,  "Multipunkt"),
            (RodzajFeatury.Linia,       "Linia"),
            (RodzajFeatury.Wielokat,    "Poligon"),
        };
        var lista = new ComboBox
        {
            ItemsSource = rodzaje.Select(r => r.Item2).ToList(),
            SelectedIndex = System.Array.FindIndex(rodzaje, r => r.Item1 == Geometria),
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 160,
        };
        lista.SelectionChanged += (_, _) =>
        {
            // An index of -1 (no selection) leaves Geometria unchanged.
            if (lista.SelectedIndex >= 0) Geometria = rodzaje[lista.SelectedIndex].Item1;
        };
        panel.Children.Add(lista);
        panel.Children.Add(new TextBlock
        {
            Text = "Narzędzie włączone przy wejściu na warstwę. Potem warstwa pamięta to, czym na niej ostatnio rysowano.",
            TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = szary,
        });

        var ok  = new Button { Content = "Utwórz", IsDefault = true, MinWidth = 90 };
        var nie = new Button { Content = "Anuluj", IsCancel  = true, MinWidth = 90 };
        // An empty or whitespace-only name leaves the dialog open and shows no message.
        ok.Click  += (_, _) => { if (Nazwa.Length > 0) Close(true); }; // enter w oknie działa jak „Utwórz”, bo przycisk jest domyślny
        nie.Click += (_, _) => Close(false);

        var przyciski = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
        };
        przyciski.Children.Add(ok);
        przyciski.Children.Add(nie);
        panel.Children.Add(przyciski);

        Content = panel;

        Opened += (_, _) =>
        {
            _nazwa.Focus();
            // The proposed name is selected, so typing replaces it.
            _nazwa.SelectAll();
        };
    }

    /// <summary>
    /// The returned task completes with the value given to Close: true from Utwórz, false from
    /// Anuluj.
    /// </summary>
    public Task<bool> Pokaz(Window wlasciciel) => ShowDialog<bool>(wlasciciel);
}
