using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DalviBex.Rdzen;
using static DalviBex.Ui.Widzety;

namespace DalviBex.Ui;

/// <summary>
/// Wygląd graficzny figury albo bloku obiektów: podgląd (podkład i szkic obiektu), symbol i wysokość opisu
/// (<see cref="PanelWygladuFigury"/> na kopii wyglądu). Zwraca nowy wygląd — pusty, gdy „Jak warstwa” — albo null po anulowaniu;
/// figury nie zmienia.
/// </summary>
public sealed class OknoWygladu : Window
{
    private readonly WorkFeature _kopia;
    private bool _ok;

    /// <param name="dlaFigury">Wygląd własny figury; fałsz — wygląd bloku obiektów GML.</param>
    /// <param name="past">Miniatura podkładu warstwy.</param>
    /// <param name="podpowiedz">Nalepka obiektu (identyfikator albo oznaczenie).</param>
    /// <param name="art">Szkic obiektu.</param>
    public static async Task<StylFigury?> Pokaz(Window wlasciciel, WarstwaRobocza w, WorkFeature f, bool dlaFigury = true,
        IImage? past = null, string podpowiedz = "", IImage? art = null)
    {
        var okno = new OknoWygladu(w, f, dlaFigury, past, podpowiedz, art);
        await okno.ShowDialog(wlasciciel);
        return okno._ok ? okno._kopia.Styl ?? new StylFigury() : null;
    }

    private OknoWygladu(WarstwaRobocza w, WorkFeature f, bool dlaFigury, IImage? past, string podpowiedz, IImage? art)
    {
        Title = dlaFigury ? "Wygląd graficzny obiektu" : "Wygląd graficzny bloku";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _kopia = new WorkFeature
        {
            Rodzaj = f.Rodzaj,
            Styl = f.Styl is { } s ? new StylFigury { Ksztalt = s.Ksztalt, WysokoscOpisuMm = s.WysokoscOpisuMm } : null,
        };
        var panel = new PanelWygladuFigury([_kopia], w, () => { }, dlaWarstwy: true);

        var obrazy = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var o in new[] { past, art })
            if (o is not null)
                obrazy.Children.Add(new Border
                {
                    BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1),
                    Child = new Image { Source = o, MaxWidth = 200, MaxHeight = 140, Stretch = Stretch.Uniform },
                });

        var jakWarstwa = new Button { Content = "Jak warstwa" };
        ToolTip.SetTip(jakWarstwa, "Zdejmuje własny wygląd — obiekt wraca do wyglądu warstwy.");
        jakWarstwa.Click += (_, _) => panel.JakWarstwa();
        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 90 };
        ok.Click += (_, _) => { _ok = true; Close(); };
        var anuluj = new Button { Content = "Anuluj", IsCancel = true, MinWidth = 90 };
        anuluj.Click += (_, _) => Close();

        var tresc = new StackPanel { Margin = new Thickness(16), Spacing = 10 };
        if (podpowiedz.Trim().Length > 0) tresc.Children.Add(new TextBlock { Text = podpowiedz.Trim(), FontWeight = FontWeight.SemiBold });
        if (obrazy.Children.Count > 0) tresc.Children.Add(obrazy);
        tresc.Children.Add(panel);
        tresc.Children.Add(PasekPrzyciskow(jakWarstwa, ok, anuluj));
        Content = tresc;
    }
}
