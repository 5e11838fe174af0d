/*
 * Builds Avalonia styles for the TabItem controls of a TabControl, taking colours from a light or
 * dark set chosen by Motyw.Ciemny when each style is built. Zaloz adds the plain style first and
 * the :selected style after it, so for the properties both set, the later selected style applies
 * to the current tab. It also hooks a deferred remeasure of every tab and its visual descendants
 * whenever the control joins the visual tree. Colours are copied into new brushes at build time,
 * so a later theme switch only shows once the styles are built again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace DalviBex.Ui;

/// <summary>Jak maja wygladac zakladki otwartych plikow - per-zakladka motywu.</summary>
public static class StyleZakladek
{
    /// <summary>
    /// Argument order follows Barwy: plain background, border and text, then the selected
    /// background, border and text.
    /// </summary>
    private static Barwy Jasne =>
        new Barwy(Color.FromRgb(239, 242, 245), Color.FromRgb(212, 220, 226), Color.FromRgb(30, 40, 51),
                  Color.FromRgb(255, 255, 255), Color.FromRgb(0, 116, 224), Color.FromRgb(10, 37, 64));

    private static Barwy Ciemne =>
        new Barwy(Color.FromRgb(42, 49, 56), Color.FromRgb(70, 80, 90), Color.FromRgb(200, 209, 217),
                  Color.FromRgb(58, 68, 78), Color.FromRgb(127, 192, 255), Color.FromRgb(255, 255, 255));

    /// <summary>
    /// Evaluated on every read, so each style call picks up the current theme flag.
    /// </summary>
    private static Barwy Teraz => Motyw.Ciemny ? Ciemne : Jasne;

    public static Style Zwykla()
    {
        Barwy b = Teraz;
        // Matches every TabItem, selected ones included, so font size, padding, corners and margin
        // come only from here.
        var styl = new Style(x => x.OfType<TabItem>());
        styl.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 18.0));
        // 14 left and right, 2 top and bottom.
        styl.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 2)));
        styl.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new SolidColorBrush(b.TloZwykle)));
        styl.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, new SolidColorBrush(b.ObwodkaZwykla)));
        styl.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new SolidColorBrush(b.PismoZwykle)));
        styl.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)));
        // Rounds only the top-left and top-right corners, 6 each.
        styl.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6, 6, 0, 0)));
        styl.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 5, 0)));
        return styl;
    }

    /// <summary>Jak wyglada zakladka, na ktorej teraz stoja (class=":selected").</summary>
    public static Style Wybrana()
    {
        Barwy b = Teraz;
        var styl = new Style(x => x.OfType<TabItem>().Class(":selected"));
        styl.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new SolidColorBrush(b.TloWybrane)));
        styl.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, new SolidColorBrush(b.ObwodkaWybrana)));
        styl.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new SolidColorBrush(b.PismoWybrane)));
        styl.Setters.Add(new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold));
        return styl;
    }

    /// <summary>
    /// Osadza obie reguly do zakladek i po podlaczeniu do drzewa wymusza ponowny pomiar zakladek.
    /// </summary>
    public static void Zaloz(TabControl zakladki)
    {
        // Calling Zaloz twice on one control adds both styles and the attach handler a second
        // time.
        zakladki.Styles.Add(Zwykla());
        zakladki.Styles.Add(Wybrana());
        PrzemierzPoOtwarciu(zakladki);
    }

    // Po podlaczeniu do drzewa przemierza kazda zakladke z jej wnetrzem (z priorytetem Loaded).
    private static void PrzemierzPoOtwarciu(TabControl zakladki)
    {
        // The handler is never removed, so it runs on every attach; Loaded priority defers the
        // work until after the attach completes.
        zakladki.AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            foreach (object? rzecz in zakladki.Items)
            {
                // Items may hold plain content rather than TabItem; those entries are skipped.
                if (rzecz is not TabItem nalepka) continue;
                nalepka.InvalidateMeasure();
                foreach (Visual dziecko in nalepka.GetVisualDescendants())
                {
                    if (dziecko is Layoutable l) l.InvalidateMeasure();
                }
            }
            zakladki.InvalidateMeasure();
        }, DispatcherPriority.Loaded);
    }

    private readonly record struct Barwy(Color TloZwykle, Color ObwodkaZwykla, Color PismoZwykle,
                                         Color TloWybrane, Color ObwodkaWybrana, Color PismoWybrane);
}
