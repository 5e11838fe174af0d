/*
 * Builds a titled group frame out of plain Borders and a Grid. The header row has a short left
 * piece, the title, and a right piece that fills the remaining width. The tops of these pieces
 * draw the frame's upper edge on both sides of the title. Below the header, a Border with no top
 * edge completes the sides and the bottom. Odepnij removes a control from its current parent so it
 * can be placed elsewhere, for example into a new frame.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DalviBex.Ui;

/// <summary>
/// Ramka grupy: u góry belka z tytułem między dwoma cokołami, pod nią obramowane wnętrze.
/// </summary>
public static class Ramka
{
    /// <summary>
    /// These are the preset header heights for the polWiersza parameter. The corner pieces are
    /// bottom-aligned, so this height sets how far above the body the top line is drawn.
    /// </summary>
    public const double PolWierszaZnacznik = 15.5;
    public const double PolWierszaNapis = 10.5;

    private static readonly SolidColorBrush Kreska = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA), 1);

    public static Control Pudelko(Control tytul, Control wnetrze,
        double polWiersza = PolWierszaZnacznik, double? szerokosc = null)
    {
        // The left piece is 10 units wide and draws only its top and left edges, with a rounded
        // top-left corner. The right piece sits in the "*" column, so its top line stretches to
        // the frame's right edge.
        var cokolL = new Border
        {
            Width = 10, Height = polWiersza, VerticalAlignment = VerticalAlignment.Bottom,
            BorderThickness = new Thickness(1, 1, 0, 0), BorderBrush = Kreska,
            CornerRadius = new CornerRadius(4, 0, 0, 0),
        };
        var cokolP = new Border
        {
            Height = polWiersza, VerticalAlignment = VerticalAlignment.Bottom,
            BorderThickness = new Thickness(0, 1, 1, 0), BorderBrush = Kreska,
            CornerRadius = new CornerRadius(0, 4, 0, 0),
        };
        // This replaces any margin and vertical alignment the caller set on the title control.
        tytul.Margin = new Thickness(6, 0, 6, 0);
        tytul.VerticalAlignment = VerticalAlignment.Center;
        var belka = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*") };
        Grid.SetColumn(cokolL, 0); Grid.SetColumn(tytul, 1); Grid.SetColumn(cokolP, 2);
        belka.Children.Add(cokolL); belka.Children.Add(tytul); belka.Children.Add(cokolP);

        // The top edge is left out because the header row already draws it. The bottom corners use
        // the same radius of 4 as the header corners.
        var obramowanie = new Border
        {
            BorderThickness = new Thickness(1, 0, 1, 1), BorderBrush = Kreska,
            CornerRadius = new CornerRadius(0, 0, 4, 4),
            Padding = new Thickness(12, 2, 12, 12),
            Child = wnetrze,
        };
        var obudowa = new StackPanel { Spacing = 0, Margin = new Thickness(0, 6, 0, 0) };
        // Only when a width is given does the frame get a fixed width and stick to the left edge.
        // Without one, it keeps the StackPanel's default layout.
        if (szerokosc is double w) { obudowa.Width = w; obudowa.HorizontalAlignment = HorizontalAlignment.Left; }
        obudowa.Children.Add(belka);
        obudowa.Children.Add(obramowanie);
        return obudowa;
    }

    /// <summary>
    /// Odłącza kontrolkę od dotychczasowego rodzica (panelu, ramki, kontrolki z zawartością lub dekoratora).
    /// </summary>
    public static void Odepnij(Control c)
    {
        // A null parent or an unlisted container type matches none of the checks, and nothing
        // happens. The Child and Content comparisons ensure that a different control occupying the
        // slot is never cleared.
        var rodzic = c.Parent;
        if (rodzic is Panel p) { p.Children.Remove(c); return; }
        if (rodzic is Border b) { if (b.Child == c) b.Child = null; return; }
        if (rodzic is ContentControl cc) { if (cc.Content == c) cc.Content = null; return; }
        if (rodzic is Decorator d) { if (d.Child == c) d.Child = null; }
    }
}
