using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Wygląd graficzny figury albo bloku obiektów w oknie <see cref="OknoWygladFigury"/>: podgląd (podkład i szkic obiektu),
/// symbol i wysokość opisu na kopii wyglądu. Zwraca nowy wygląd — pusty, gdy „Jak warstwa” — albo null po anulowaniu;
/// figury nie zmienia.
/// </summary>
public static class OknoWygladu
{
    /// <param name="dlaFigury">Wygląd własny figury; fałsz — wygląd bloku obiektów GML.</param>
    /// <param name="podklad">Miniatura podkładu warstwy.</param>
    /// <param name="podpowiedz">Nalepka obiektu (identyfikator albo oznaczenie).</param>
    /// <param name="szkicObiektu">Szkic obiektu.</param>
    public static async Task<StylFigury?> Pokaz(Window wlasciciel, WarstwaRobocza w, WorkFeature f, bool dlaFigury = true,
        IImage? podklad = null, string podpowiedz = "", IImage? szkicObiektu = null)
    {
        // The dialog edits a throwaway feature with its own StylFigury, so f is never changed.
        // Only Ksztalt and WysokoscOpisuMm are carried over.
        var kopia = new WorkFeature
        {
            Rodzaj = f.Rodzaj,
            Styl = f.Styl is { } s ? new StylFigury { Ksztalt = s.Ksztalt, WysokoscOpisuMm = s.WysokoscOpisuMm } : null,
        };
        // The copy is not drawn anywhere, so there is nothing to refresh.
        var okno = new OknoWygladFigury([kopia], w, () => { });
        if (!dlaFigury) okno.Title = "Wygląd graficzny bloku";
        var naglowek = new StackPanel { Margin = new Thickness(16, 14, 16, 0), Spacing = 8 };
        // A hint that is only whitespace adds no header line.
        if (podpowiedz.Trim().Length > 0) naglowek.Children.Add(new TextBlock { Text = podpowiedz.Trim(), FontWeight = FontWeight.SemiBold });
        var obrazy = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var o in new[] { podklad, szkicObiektu })
            if (o is not null)
                obrazy.Children.Add(new Border
                {
                    BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1),
                    Child = new Image { Source = o, MaxWidth = 180, MaxHeight = 140, Stretch = Stretch.Uniform },
                });
        if (obrazy.Children.Count > 0) naglowek.Children.Add(obrazy);
        // The header goes above the panel only when it has content and the window's Content is the
        // StackPanel built by OknoWygladFigury.
        if (naglowek.Children.Count > 0 && okno.Content is StackPanel tresc) tresc.Children.Insert(0, naglowek);
        await okno.ShowDialog(wlasciciel);
        // After OK, a copy left without a style becomes an empty StylFigury, so null always means
        // cancelled.
        return okno.Zatwierdzono ? kopia.Styl ?? new StylFigury() : null;
    }
}
