using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using DalviBex.Rdzen;
using static DalviBex.Ui.Widzety;

namespace DalviBex.Ui;

/// <summary>
/// Wybór działek projektowanych (figur warstwy) do wykazu: lista z polami wyboru; wynik — zaznaczone działki,
/// null po anulowaniu.
/// </summary>
public sealed class OknoDzialek : Window
{
    private readonly List<(ToggleButton Cb, WorkFeature F)> _lista = [];

    /// <param name="warstwa">Warstwa (kopia działki macierzystej), której dotyczy wykaz.</param>
    /// <param name="zaznaczone">Działki zaznaczone na start; null — wszystkie.</param>
    /// <param name="projekty">Figury projektu (warstwa, figura), od których pochodzą działki.</param>
    /// <param name="dzialki">Działki do wyboru.</param>
    /// <param name="jedna">Wybór najwyżej jednej działki.</param>
    /// <param name="mozliwosci">Możliwości mapy wołającego (okno ich nie potrzebuje; przyjmuje dla zgodności wywołań).</param>
    public static async Task<IReadOnlyList<WorkFeature>?> Pokaz(Window wlasciciel, WarstwaRobocza warstwa,
        IReadOnlyCollection<WorkFeature>? zaznaczone, (WarstwaRobocza, WorkFeature)[] projekty,
        IReadOnlyList<WorkFeature> dzialki, bool jedna, object? mozliwosci = null)
    {
        var okno = new OknoDzialek(warstwa, zaznaczone, projekty, dzialki, jedna);
        if (!await okno.ShowDialog<bool>(wlasciciel)) return null;
        return okno._lista.Where(x => x.Cb.IsChecked == true).Select(x => x.F).ToList();
    }

    private OknoDzialek(WarstwaRobocza warstwa, IReadOnlyCollection<WorkFeature>? zaznaczone,
        (WarstwaRobocza W, WorkFeature F)[] projekty, IReadOnlyList<WorkFeature> dzialki, bool jedna)
    {
        Title = "Działki do wykazu";
        Width = 440;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Spacing = 2 };
        for (int i = 0; i < dzialki.Count; i++)
        {
            var f = dzialki[i];
            var opis = f.TekstOpisu() ?? $"działka {i + 1} (bez numeru)";
            ToggleButton pole = jedna
                ? new RadioButton { Content = opis, GroupName = "dzialka", IsChecked = zaznaczone?.Contains(f) ?? i == 0 }
                : new CheckBox { Content = opis, IsChecked = zaznaczone?.Contains(f) ?? true };
            _lista.Add((pole, f));
            panel.Children.Add(pole);
        }
        var zrodla = string.Join(", ", projekty.Select(p => p.W.Nazwa).Distinct());
        Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 10,
            Children =
            {
                Objasnienie($"Warstwa: {warstwa.Nazwa}" + (zrodla.Length > 0 ? $"; projekt z warstwy: {zrodla}." : ".")),
                new ScrollViewer { MaxHeight = 360, Content = panel },
                OkAnuluj(this, () => _lista.Any(x => x.Cb.IsChecked == true)),
            },
        };
    }
}
