/*
 * A modal dialog asks for one text value, optionally with a precision choice and a checkbox, and
 * reports true for OK and false for Cancel. The constructor builds one vertical stack: the label
 * and text box, then the precision combo and the checkbox (each only when its label is non-empty),
 * then the buttons. The caller awaits Pokaz and then reads Nazwa, Precyzja and Znacznik, which
 * read the controls directly. The prefilled default is replaced by the first typed character
 * unless a navigation or delete key was pressed first.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace DalviBex.Ui;

// Okno z polem tekstowym i przyciskami OK/Anuluj.
public sealed class OknoNazwa : Window
{
    private readonly TextBox _tb;
    private readonly ComboBox? _precyzja;    // tylko gdy wywołujący podał etykietę precyzji
    private readonly CheckBox? _znacznik;    // tylko gdy wywołujący podał etykietę znacznika

    /// <summary>
    /// The name is the trimmed text, or an empty string when the box holds null.
    /// </summary>
    public string Nazwa => _tb.Text?.Trim() ?? "";

    // Wybrana precyzja, null, gdy okno nie pyta o precyzję.
    public int? Precyzja => _precyzja == null ? null : OknoFigura.PrecyzjaZIndeksu(_precyzja.SelectedIndex);

    // Stan znacznika, domyślnie tak.
    public bool Znacznik => _znacznik?.IsChecked ?? true;

    public OknoNazwa(string tytul, string etykieta, string domyslna,
                     string? etykietaPrecyzji = null, string? etykietaZnacznika = null)
    {
        Title      = tytul;
        Width      = 380;
        SizeToContent = SizeToContent.Height;
        CanResize  = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _tb = new TextBox { Text = domyslna, MinWidth = 320 };

        var panel = new StackPanel { Margin = new(16), Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = etykieta, MaxWidth = 420,
                                           TextWrapping = TextWrapping.Wrap,
                                           Foreground = new SolidColorBrush(Color.FromRgb(90, 90, 90)) });
        panel.Children.Add(_tb);

        // A null or empty label skips the combo, so _precyzja stays null and Precyzja reports
        // null. When shown, the combo starts on the first entry.
        if (etykietaPrecyzji is { Length: > 0 })
        {
            _precyzja = new ComboBox
            {
                ItemsSource   = OknoFigura.PrecyzjeWysokosci,
                SelectedIndex = 0,
                MinWidth      = 320,
            };
            panel.Children.Add(new TextBlock { Text = etykietaPrecyzji, MaxWidth = 420,
                                               Margin = new(0, 6, 0, 0),
                                               TextWrapping = TextWrapping.Wrap,
                                               Foreground = new SolidColorBrush(Color.FromRgb(90, 90, 90)) });
            panel.Children.Add(_precyzja);
        }

        if (etykietaZnacznika is { Length: > 0 })
        {
            _znacznik = new CheckBox { Content = etykietaZnacznika, IsChecked = true,
                                       Margin = new(0, 6, 0, 0) };
            panel.Children.Add(_znacznik);
        }

        var ok  = new Button { Content = "OK",     IsDefault = true, MinWidth = 90 };
        var nie = new Button { Content = "Anuluj", IsCancel  = true, MinWidth = 90 };
        // The value passed to Close becomes the result of the ShowDialog call awaited in Pokaz.
        // Enter and Escape reach these handlers through IsDefault and IsCancel.
        ok.Click  += (_, _) => Close(true);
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

        // The caret is placed after the default text.
        _tb.CaretIndex = _tb.Text?.Length ?? 0;

        // Gdy pole wciąż ma domyślną nazwę, pierwszy wpisany znak wymienia ją.
        bool dotkniete = false;
        // The Tunnel strategy runs this before the TextBox inserts the character, so clearing
        // first leaves the typed character as the whole value. For example, with the default
        // "Warstwa 1", typing "a" gives "a". Later keystrokes edit normally because dotkniete
        // stays true.
        _tb.AddHandler(InputElement.TextInputEvent,
                       (_, _) => {
                           if (!dotkniete)
                           {
                               dotkniete = true;
                               _tb.Text = "";
                               _tb.CaretIndex = 0;
                           }
                       },
                       Avalonia.Interactivity.RoutingStrategies.Tunnel, false);

        // Klawisz kursora lub kasowania przed pierwszym znakiem zostawia domyślną nazwę.
        _tb.KeyDown += (_, e) =>
        {
            // Once one of these keys sets dotkniete, typing edits the default in place instead of
            // clearing it.
            if (e.Key is Key.Back or Key.End or Key.Home or Key.Left or Key.Up or Key.Right or Key.Down or Key.Delete)
                dotkniete = true;
        };

        // Focus is given once the window is shown, and the caret is moved to the end of the text
        // again.
        Opened += (_, _) =>
        {
            _tb.Focus();
            _tb.CaretIndex = _tb.Text?.Length ?? 0;
        };
    }

    public Task<bool> Pokaz(Window wlasciciel) => ShowDialog<bool>(wlasciciel);
}
