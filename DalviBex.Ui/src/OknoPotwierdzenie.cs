using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DalviBex.Ui;

/// <summary>
/// Modalne pytanie z jednym albo dwoma przyciskami. Pusty napis drugiego przycisku daje samo „OK”.
/// <see cref="Pokaz"/> zwraca <c>true</c>, gdy wybrano pierwszy przycisk; Esc i zamknięcie okna — <c>false</c>.
/// </summary>
public sealed class OknoPotwierdzenie : Window
{
    /// <param name="domyslnieTak">Enter wybiera pierwszy przycisk; fałsz — drugi (gdy jest), np. przy czynności nieodwracalnej.</param>
    public OknoPotwierdzenie(string tytul, string tresc, string przyciskTak = "OK", string przyciskNie = "", bool domyslnieTak = true)
    {
        Title = tytul;
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        bool dwa = !string.IsNullOrEmpty(przyciskNie);
        // Without a second button this one answers both Enter and Esc. With two buttons it is the
        // default only when `domyslnieTak` is set.
        var tak = new Button { Content = przyciskTak, MinWidth = 90, IsDefault = !dwa || domyslnieTak, IsCancel = !dwa };
        // `Pokaz` gets this value. Closing from the title bar gives the default of bool, i.e.
        // false.
        tak.Click += (_, _) => Close(true);
        var przyciski = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
            Children = { tak },
        };
        if (dwa)
        {
            // The second button always takes Esc and takes Enter only when `domyslnieTak` is
            // false, so exactly one button is the default.
            var nie = new Button { Content = przyciskNie, MinWidth = 90, IsCancel = true, IsDefault = !domyslnieTak };
            nie.Click += (_, _) => Close(false);
            przyciski.Children.Add(nie);
        }
        Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 14,
            Children =
            {
                new SelectableTextBlock
                {
                    Text = tresc, TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x3C, 0x3C, 0x3C)),
                },
                przyciski,
            },
        };
        // Focus lands on the default button. `Children[1]` exists only when `dwa` is true, hence
        // the check before indexing.
        Opened += (_, _) => (dwa && !domyslnieTak ? przyciski.Children[1] : tak).Focus();
    }

    /// <summary>Pokazuje pytanie modalnie; <c>true</c> — pierwszy przycisk.</summary>
    public Task<bool> Pokaz(Window wlasciciel) => ShowDialog<bool>(wlasciciel);
}
