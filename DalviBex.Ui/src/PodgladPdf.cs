/*
 * Renders the pages of a PDF to bitmaps on a worker thread and stacks them in a gray scroll view,
 * each inside a white, shadowed Border. A version counter throws away the results of an overtaken
 * call, and Wyczysc disposes the shown bitmaps whenever pages are replaced or the control leaves
 * the visual tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace DalviBex.Ui;

/// <summary>Przewijany podgląd stron dokumentu PDF rasteryzowanych przez PDFium (<see cref="CzytnikGeoPdf"/>).</summary>
public sealed class PodgladPdf : UserControl
{
    private const int MaxStron = 50;
    private readonly StackPanel _strony = new() { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(12) };
    private readonly int _szerokoscPx;
    private int _wersja;

    public PodgladPdf(int szerokoscPx = 760)
    {
        _szerokoscPx = szerokoscPx;
        Content = new ScrollViewer { Content = _strony, Background = Brushes.Gray };
        DetachedFromVisualTree += (_, _) => Wyczysc();
    }

    /// <summary>Pokazuje strony dokumentu; zwraca liczbę pokazanych stron (0 — PDFium brak albo PDF nieczytelny).</summary>
    public async Task<int> Pokaz(byte[] pdf)
    {
        // Each call takes a new number. If another Pokaz starts during the await, this call
        // disposes its own bitmaps and returns 0 instead of showing stale pages.
        int wersja = ++_wersja;
        var obrazy = new List<Bitmap>();
        if (CzytnikGeoPdf.Dostepny)
            await Task.Run(() =>
            {
                // Stops at the first page index for which Miniatura yields no bitmap, and never
                // goes past MaxStron pages.
                for (int i = 0; i < MaxStron && CzytnikGeoPdf.Miniatura(pdf, _szerokoscPx, i) is { } b; i++) obrazy.Add(b);
            });
        if (wersja != _wersja) { obrazy.ForEach(b => b.Dispose()); return 0; }
        Wyczysc();
        foreach (var b in obrazy)
            _strony.Children.Add(new Border
            {
                Background = Brushes.White, BoxShadow = BoxShadows.Parse("0 2 6 0 #60000000"),
                Child = new Image { Source = b, Width = _szerokoscPx, Stretch = Stretch.Uniform },
            });
        return obrazy.Count;
    }

    private void Wyczysc()
    {
        foreach (var b in _strony.Children.OfType<Border>())
            if (b.Child is Image { Source: Bitmap bm }) bm.Dispose();
        _strony.Children.Clear();
    }
}
