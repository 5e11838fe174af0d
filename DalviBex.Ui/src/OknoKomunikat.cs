/*
 * Builds a non-modal window that shows read-only text in a scrollable box, with an optional row of
 * link buttons and a close button beneath it. The constructor assembles the layout, and Pokaz
 * creates the window and shows it, attached to an owner when one is given.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DalviBex.Ui;

/// <summary>Niemodalne okno z dużym polem tekstu tylko do odczytu.
/// Opcjonalnie pasek odnośników: każdy odnośnik to przycisk otwierający podany adres
/// w domyślnej przeglądarce.</summary>
public sealed class OknoKomunikat : Window
{
    public OknoKomunikat(string tytul, string tresc, bool monospace = true,
        IReadOnlyList<(string Napis, string Url)>? odnosniki = null)
    {
        Title = tytul;
        Width = 760;
        Height = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var pole = new TextBox
        {
            Text = tresc, IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap,
            FontFamily = monospace ? new FontFamily("Consolas, monospace") : FontFamily.Default,
            FontSize = 12.5,
        };
        // Wrapping is off, so long lines stay on one line, and the horizontal scroll bar appears
        // only when they overflow.
        var przewijanie = new ScrollViewer { Content = pole,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        // Being both default and cancel, this button closes the window on Enter as well as on
        // Escape.
        var zamknij = new Button { Content = "Zamknij", IsDefault = true, IsCancel = true, MinWidth = 100 };
        zamknij.Click += (_, _) => Close();
        var odnosnikiPasek = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // A null list counts as empty, and entries with a blank URL are skipped, so the link bar
        // can end up empty.
        foreach (var (napis, url) in odnosniki ?? [])
        {
            if (string.IsNullOrWhiteSpace(url)) continue;
            var przycisk = new Button { Content = napis, MinWidth = 120 };
            ToolTip.SetTip(przycisk, url);
            przycisk.Click += (_, _) =>
            {
                // Shell execution hands the URL to the system's default handler. Failures are
                // logged and not rethrown, so the window stays open.
                try { System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); }
                catch (Exception ex) { Diagnostyka.Loguj(ex, "Odnośnik z okna komunikatu"); }
            };
            odnosnikiPasek.Children.Add(przycisk);
        }
        var stopka = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 8, 0, 0) };
        Grid.SetColumn(odnosnikiPasek, 0);
        Grid.SetColumn(zamknij, 1);
        stopka.Children.Add(odnosnikiPasek);
        stopka.Children.Add(zamknij);
        var dok = new DockPanel { Margin = new Thickness(12) };
        // The footer is added before the scroll viewer, so the viewer, as the last child, fills
        // the space left above the docked footer.
        DockPanel.SetDock(stopka, Dock.Bottom);
        dok.Children.Add(stopka);
        dok.Children.Add(przewijanie);
        Content = dok;
    }

    /// <summary>
    /// Always uses the monospace default. With no owner, the window opens on its own.
    /// </summary>
    public static OknoKomunikat Pokaz(Window? wlasciciel, string tytul, string tresc,
        IReadOnlyList<(string Napis, string Url)>? odnosniki = null)
        { var o = new OknoKomunikat(tytul, tresc, odnosniki: odnosniki); if (wlasciciel is null) o.Show(); else o.Show(wlasciciel); return o; }
}
