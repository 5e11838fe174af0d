/*
 * Modal choice among several options, each shown as a full-width button, with the first one as the
 * default. Each button closes the dialog with its own index. Anuluj closes with -1, and any other
 * close gives a null result that Pokaz also maps to -1.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DalviBex.Ui;

/// <summary>Modalny wybór jednego z kilku sposobów — każdy sposób to osobny przycisk.
/// <see cref="Pokaz"/> zwraca numer wybranego sposobu, a -1 po anulowaniu.</summary>
public sealed class OknoWybor : Window
{
    public OknoWybor(string tytul, string tresc, string[] sposoby)
    {
        Title = tytul;
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Margin = new Thickness(16), Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = tresc, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
        for (int i = 0; i < sposoby.Length; i++)
        {
            // Copies the loop index so each handler closes with its own number; capturing i
            // directly would give every button sposoby.Length.
            int nr = i;
            var b = new Button
            {
                Content = new TextBlock { Text = sposoby[i], TextWrapping = TextWrapping.Wrap },
                HorizontalAlignment = HorizontalAlignment.Stretch, IsDefault = i == 0,
            };
            // Close passes nr as the dialog result, which is read back as int? in Pokaz.
            b.Click += (_, _) => Close(nr);
            panel.Children.Add(b);
        }
        var anuluj = new Button { Content = "Anuluj", IsCancel = true, MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0) };
        anuluj.Click += (_, _) => Close(-1);
        panel.Children.Add(anuluj);
        Content = panel;
    }

    /// <summary>Numer wybranego sposobu albo -1.</summary>
    public async Task<int> Pokaz(Window wlasciciel) => await ShowDialog<int?>(wlasciciel) ?? -1;
}
