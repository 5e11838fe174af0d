/*
 * Builds a modal editing dialog in code: a header, a wrapping multi-line text box prefilled with
 * the given content, and OK and Cancel buttons whose clicks close the dialog with true or false.
 * Callers await Pokaz with an owner window and, on true, read Tekst after it closes.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

// Okno z wieloliniowym polem tekstowym — do ręcznego wpisania/poprawienia sprawozdania
// technicznego punktu. Naciśnięcie OK zamyka okno z wynikiem true, a wpisany tekst
// (choćby pusty) jest dostępny we właściwości Tekst.
namespace DalviBex.Ui;

public sealed class OknoTekstPunktu : Window
{
    private readonly TextBox _tekst;

    /// <summary>
    /// Null text is reported as an empty string, so callers never receive null.
    /// </summary>
    public string Tekst => _tekst.Text ?? "";

    public OknoTekstPunktu(string naglowek, string tresc)
    {
        Title = "Sprawozdanie techniczne — " + naglowek;
        Width = 860;
        Height = 440;
        MinWidth = 420;
        MinHeight = 240;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new DockPanel { Margin = new Thickness(14) };

        var nagl = new TextBlock { Text = naglowek, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        nagl.Margin = new Thickness(0, 0, 0, 8);
        DockPanel.SetDock(nagl, Dock.Top);
        panel.Children.Add(nagl);

        var ok = new Button { Content = "OK", MinWidth = 90 };
        ok.Click += (_, _) => Close(true);
        // IsCancel lets Escape trigger this button, which closes with false just like a click.
        var anuluj = new Button { Content = "Anuluj", IsCancel = true, MinWidth = 90 };
        anuluj.Click += (_, _) => Close(false);
        var przyciski = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0)
        };
        przyciski.Children.Add(ok);
        przyciski.Children.Add(anuluj);
        DockPanel.SetDock(przyciski, Dock.Bottom);
        panel.Children.Add(przyciski);

        _tekst = new TextBox
        {
            Text = tresc,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalContentAlignment = VerticalAlignment.Top
        };
        ScrollViewer.SetVerticalScrollBarVisibility(_tekst, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        // Added last so the DockPanel gives the text box all the space left between the header and
        // the buttons.
        panel.Children.Add(_tekst);

        Content = panel;

        Opened += (_, _) =>
        {
            _tekst.Focus();
            // Once shown, the editor gets focus with the caret after the existing text, for
            // example at position 12 for 12-character content.
            _tekst.CaretIndex = _tekst.Text?.Length ?? 0;
        };
    }

    /// <summary>
    /// The owner is needed for CenterOwner placement and modality, and the task completes when the
    /// window closes.
    /// </summary>
    public Task<bool> Pokaz(Window wlasciciel) => ShowDialog<bool>(wlasciciel);
}
