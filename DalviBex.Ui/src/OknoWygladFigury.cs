/*
 * Builds a fixed-width dialog around a PanelWygladuFigury for one or more map features, with OK,
 * Anuluj and a "Jak warstwa" button that calls the panel's JakWarstwa. Confirmation is tracked in
 * _zatwierdzono. Every close other than through OK, including Anuluj and the window's own close
 * control, calls _panel.Przywroc from the Closing handler.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>Okienko dialogowe edytora wyglądu dla obiektu mapy.</summary>
public sealed class OknoWygladFigury : Window
{
    private readonly PanelWygladuFigury _panel;
    /// <summary>
    /// Only the OK handler sets this, and it does so just before Close, so the Closing handler
    /// already sees true and skips Przywroc.
    /// </summary>
    private bool _zatwierdzono;

    /// <summary>Czy okno zamknięto przyciskiem OK.</summary>
    public bool Zatwierdzono => _zatwierdzono;

    public OknoWygladFigury(IReadOnlyList<WorkFeature> figury, WarstwaRobocza w, Action odswiez)
    {
        // More than one feature gives a title with a count phrase from Polszczyzna.DoMowy. A
        // single feature gives the fixed singular title.
        Title = figury.Count > 1 ? "Wygląd graficzny — " + Polszczyzna.DoMowy(figury.Count, "obiekt", "obiekty", "obiektów", Rodzaj.Mnoczny, false) : "Wygląd graficzny obiektu";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _panel = new PanelWygladuFigury(figury, w, odswiez, dlaWarstwy: true);
        var jakWarstwa = new Button { Content = "Jak warstwa" };
        ToolTip.SetTip(jakWarstwa, "Zdejmuje własny wygląd — obiekt wraca do wyglądu warstwy.");
        jakWarstwa.Click += (_, _) => _panel.JakWarstwa();
        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 90 };
        ok.Click += (_, _) => { _zatwierdzono = true; Close(); };
        var anuluj = new Button { Content = "Anuluj", IsCancel = true, MinWidth = 80 };
        anuluj.Click += (_, _) => Close();
        Closing += (_, _) => { if (!_zatwierdzono) _panel.Przywroc(); };
        var dol = new DockPanel { Margin = new Avalonia.Thickness(16, 10, 16, 12) };
        DockPanel.SetDock(jakWarstwa, Dock.Left);
        dol.Children.Add(jakWarstwa);
        dol.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, anuluj } });
        var srodek = new StackPanel { Margin = new Avalonia.Thickness(16, 14, 16, 0), Spacing = 4 };
        // The note about the whole block is added only for more than one feature. For a single
        // feature the panel stands alone.
        if (figury.Count > 1)
            srodek.Children.Add(new TextBlock { Text = $"Ustawienie obejmie wszystkie obiekty bloku ({figury.Count}).", Foreground = Szary, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 0, 0, 4) });
        srodek.Children.Add(_panel);
        Content = new StackPanel
        {
            Children =
            {
                srodek,
                dol,
            },
        };
    }
    private static readonly Avalonia.Media.IBrush Szary = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(90, 90, 90));
}
