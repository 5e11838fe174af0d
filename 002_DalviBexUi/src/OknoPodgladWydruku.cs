using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace DalviBex.Ui;

/// <summary>
/// Podgląd wydruku przed wysłaniem na drukarkę: strony PDF rasteryzowane przez PDFium (<see cref="CzytnikGeoPdf"/>).
/// <see cref="Pokaz"/> zwraca <c>true</c> po „Drukuj”, <c>false</c> po odwołaniu.
/// </summary>
public sealed class OknoPodgladWydruku : Window
{
    private const int MaxStron = 50;

    public OknoPodgladWydruku(byte[] pdf, string opis)
    {
        Title = "Podgląd wydruku";
        Width = 820;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var strony = new StackPanel { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(12) };
        var stan = new TextBlock { Text = opis, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        var drukuj = new Button { Content = "Drukuj", IsDefault = true, MinWidth = 90 };
        drukuj.Click += (_, _) => Close(true);
        var odwolaj = new Button { Content = "Odwołaj", IsCancel = true, MinWidth = 90 };
        odwolaj.Click += (_, _) => Close(false);
        var dok = new DockPanel { Margin = new Thickness(12) };
        var dol = Widzety.PasekPrzyciskow(drukuj, odwolaj);
        DockPanel.SetDock(stan, Dock.Top);
        DockPanel.SetDock(dol, Dock.Bottom);
        dok.Children.Add(stan);
        dok.Children.Add(dol);
        dok.Children.Add(new ScrollViewer { Content = strony, Background = Brushes.Gray });
        Content = dok;

        Opened += async (_, _) =>
        {
            if (!CzytnikGeoPdf.Dostepny)
            {
                stan.Text = opis + "\nPodgląd wymaga biblioteki PDFium, której nie ma — wydruk działa bez podglądu.";
                return;
            }
            for (int i = 0; i < MaxStron; i++)
            {
                int nr = i;
                var obraz = await Task.Run(() => CzytnikGeoPdf.Miniatura(pdf, 760, nr));
                if (obraz is null) break;
                strony.Children.Add(new Border
                {
                    Background = Brushes.White, BoxShadow = BoxShadows.Parse("0 2 6 0 #60000000"),
                    Child = new Image { Source = obraz, Width = 760, Stretch = Stretch.Uniform },
                });
            }
            if (strony.Children.Count == 0) stan.Text = opis + "\nNie udało się pokazać stron wydruku.";
        };
        Closed += (_, _) =>
        {
            foreach (var b in strony.Children.OfType<Border>())
                if (b.Child is Image { Source: Bitmap bm }) bm.Dispose();
        };
    }

    public Task<bool> Pokaz(Window wlasciciel) => ShowDialog<bool>(wlasciciel);
}
