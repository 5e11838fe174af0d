/*
 * A read-only viewer for the diagnostic log, with buttons to refresh it, clear it or close the
 * window. The text is loaded once when the window is built. After that it changes only when a
 * button is clicked, so new log entries appear only after "Odśwież". Clearing empties the log
 * through Dziennik.Wyczysc and then reloads the view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Podgląd dziennika diagnostycznego z odświeżaniem i czyszczeniem.
/// </summary>
public sealed class OknoDziennik : Window
{
    private readonly TextBox _tekst;

    public OknoDziennik()
    {
        Title = "Dziennik diagnostyczny";
        Width = 820;
        Height = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // No wrapping and a monospace font keep long log lines on one line and in columns; the
        // ScrollViewer supplies horizontal scrolling.
        _tekst = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = new FontFamily("Consolas, monospace"),
            FontSize = 12
        };

        var scroll = new ScrollViewer
        {
            Content = _tekst,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };

        var sciezka = new TextBlock
        {
            Text = "Plik: " + Dziennik.SciezkaPliku,
            Margin = new Thickness(0, 0, 0, 6),
            Foreground = Brushes.Gray
        };

        var odswiez = new Button { Content = "Odśwież" };
        odswiez.Click += (_, _) => Zaladuj();
        var wyczysc = new Button { Content = "Wyczyść" };
        // The reload after clearing makes the view match the emptied log.
        wyczysc.Click += (_, _) => { Dziennik.Wyczysc(); Zaladuj(); };
        var zamknij = new Button { Content = "Zamknij", IsCancel = true };
        zamknij.Click += (_, _) => Close();

        var przyciski = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0)
        };
        przyciski.Children.Add(odswiez);
        przyciski.Children.Add(wyczysc);
        przyciski.Children.Add(zamknij);

        var zawartosc = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(sciezka, Dock.Top);
        DockPanel.SetDock(przyciski, Dock.Bottom);
        zawartosc.Children.Add(sciezka);
        zawartosc.Children.Add(przyciski);
        // The scroll viewer is added last so the DockPanel gives it the space left between the
        // docked path and buttons.
        zawartosc.Children.Add(scroll);
        Content = zawartosc;
        Zaladuj();
    }

    /// <summary>
    /// The whole text is replaced with Dziennik.Ostatnie(400) on each load, so any scroll position
    /// or selection is lost.
    /// </summary>
    private void Zaladuj() => _tekst.Text = Dziennik.Ostatnie(400);
}
