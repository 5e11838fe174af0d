/*
 * Modal list of working layers with one checkbox per layer, all checked at start and labelled with
 * the name and feature count. The static Pokaz builds the window, awaits a boolean dialog result
 * and returns the checked layers in their original order, or null when the result is false.
 */
using Avalonia;
using Avalonia.Controls;
using DalviBex.Rdzen;
using static DalviBex.Ui.Widzety;

namespace DalviBex.Ui;

/// <summary>Wybór warstw roboczych (lista z polami wyboru); wynik — zaznaczone warstwy, null po anulowaniu.</summary>
public sealed class OknoWarstw : Window
{
    /// <summary>
    /// Keeps each checkbox paired with its layer so the checked boxes can be mapped back to layers
    /// after the dialog has closed.
    /// </summary>
    private readonly List<(CheckBox Cb, WarstwaRobocza W)> _lista = [];

    /// <param name="mozliwosci">Możliwości mapy wołającego (okno ich nie potrzebuje; przyjmuje dla zgodności wywołań).</param>
    public static async Task<IReadOnlyList<WarstwaRobocza>?> Pokaz(Window wlasciciel, string tytul, string naglowek,
        IEnumerable<WarstwaRobocza> warstwy, object? mozliwosci = null)
    {
        var okno = new OknoWarstw(tytul, naglowek, warstwy.ToList());
        // Any close without a true result, including closing the window without one, gives default
        // false and therefore null.
        if (!await okno.ShowDialog<bool>(wlasciciel)) return null;
        return okno._lista.Where(x => x.Cb.IsChecked == true).Select(x => x.W).ToList();
    }

    private OknoWarstw(string tytul, string naglowek, List<WarstwaRobocza> warstwy)
    {
        Title = tytul;
        Width = 440;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Spacing = 2 };
        foreach (var w in warstwy)
        {
            var cb = new CheckBox { Content = $"{w.Nazwa} ({w.Featury.Count})", IsChecked = true };
            _lista.Add((cb, w));
            panel.Children.Add(cb);
        }
        // An empty list still opens the window; confirming it returns an empty list rather than
        // null.
        if (warstwy.Count == 0) panel.Children.Add(Objasnienie("Nie ma widocznych warstw roboczych z obiektami."));
        Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 10,
            Children =
            {
                new TextBlock { Text = naglowek, FontWeight = Avalonia.Media.FontWeight.SemiBold },
                Objasnienie("Zaznacz warstwy, z których brać dane."),
                new ScrollViewer { MaxHeight = 360, Content = panel },
                OkAnuluj(this),
            },
        };
    }
}
