/*
 * Two constructors share Uklad, which docks a close button under whatever content it is given. The
 * first shows plain read-only text. The second builds three tabs: a parameters table with optional
 * notes, a sections table, and a range editor. The range editor works only through callbacks. The
 * view, active-object and rectangle sources fill its four fields through Wpisz. Only the rectangle
 * pick and the "Ustaw zakres" button pass a range to ustawZakres, whose returned message is shown
 * in the status line.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DalviBex.Rdzen;
using static DalviBex.Ui.Widzety;

namespace DalviBex.Ui;

/// <summary>
/// Niemodalne okno właściwości: sam tekst (statystyki projektu w podglądzie, zestawienie błędów) albo
/// właściwości projektu — parametry, sekcje i zakres opracowania, który można przepisać z widoku,
/// z aktywnego obiektu, wskazać prostokątem na mapie albo wpisać.
/// </summary>
public sealed class OknoWlasciwosci : Window
{
    /// <summary>
    /// Invariant culture keeps coordinates formatted with a dot decimal separator, matching how the
    /// entered values are read back.
    /// </summary>
    private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

    /// <summary>Okno z tekstem tylko do odczytu.</summary>
    public OknoWlasciwosci(string tresc, string tytul = "Właściwości projektu")
    {
        Title = tytul;
        Width = 640;
        Height = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = Uklad(new TextBox
        {
            Text = tresc, IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
        });
    }

    /// <summary>Właściwości projektu z zakresem opracowania.</summary>
    /// <param name="parametry">Parametry projektu (nazwa, wartość).</param>
    /// <param name="sekcje">Zestawienie sekcji projektu (nazwa, opis).</param>
    /// <param name="uwagi">Dodatkowy tekst pod parametrami (może być null).</param>
    /// <param name="inicjalny">Zakres obecny (X — północna, Y — wschodnia).</param>
    /// <param name="ustawZakres">Przyjmuje zakres, zwraca komunikat wyniku.</param>
    public OknoWlasciwosci(IReadOnlyList<(string Nazwa, string Wartosc)> parametry,
        IReadOnlyList<(string Nazwa, string Wartosc)> sekcje, string? uwagi, Obwiednia? inicjalny,
        Func<Obwiednia, string> ustawZakres, Func<Obwiednia?> widocznyZakres, Func<Obwiednia?> zakresAktywnego,
        Func<Task<Obwiednia?>> wskazProstokatem)
    {
        Title = "Właściwości projektu";
        Width = 640;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var projekt = new StackPanel { Spacing = 8, Margin = new Thickness(8) };
        projekt.Children.Add(Tabela(parametry));
        // Null, empty or whitespace-only notes add no block.
        if (!string.IsNullOrWhiteSpace(uwagi)) projekt.Children.Add(new SelectableTextBlock { Text = uwagi, TextWrapping = TextWrapping.Wrap });

        // E fields hold the Y (east) values and N fields hold the X (north) values, following the
        // X-north, Y-east convention of the range.
        var minE = new TextBox { Width = 130 }; var maxE = new TextBox { Width = 130 };
        var minN = new TextBox { Width = 130 }; var maxN = new TextBox { Width = 130 };
        var stan = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray };
        void Wpisz(Obwiednia? o)
        {
            // A null or empty range leaves the four fields as they were and only reports the
            // message.
            if (o is not { Pusta: false } z) { stan.Text = "Brak zakresu do przepisania."; return; }
            minE.Text = z.MinY.ToString("0.00", Ci); maxE.Text = z.MaxY.ToString("0.00", Ci);
            minN.Text = z.MinX.ToString("0.00", Ci); maxN.Text = z.MaxX.ToString("0.00", Ci);
        }
        // An initial range that is present but empty also ends in Wpisz's "Brak zakresu" message.
        if (inicjalny is { } poczatek) Wpisz(poczatek); else stan.Text = "Projekt nie ma jeszcze zakresu opracowania.";
        var zWidoku = new Button { Content = "Z widoku mapy" };
        // Taking the range from the view or the active object only fills the fields; nothing is
        // applied until "Ustaw zakres" is pressed.
        zWidoku.Click += (_, _) => Wpisz(widocznyZakres());
        var zAktywnego = new Button { Content = "Z aktywnego obiektu" };
        zAktywnego.Click += (_, _) => Wpisz(zakresAktywnego());
        var wskaz = new Button { Content = "Wskaż prostokątem…" };
        // Unlike the other two sources, a picked rectangle is applied immediately through
        // ustawZakres, and its message replaces the prompt.
        wskaz.Click += async (_, _) =>
        {
            stan.Text = "Wskaż prostokąt na mapie.";
            if (await wskazProstokatem() is { } o) { Wpisz(o); stan.Text = ustawZakres(o); }
            else stan.Text = "Wskazanie porzucone.";
        };
        var ustaw = new Button { Content = "Ustaw zakres" };
        ustaw.Click += (_, _) =>
        {
            // Each pair is ordered with Min/Max, so swapped entries still give a proper range; for
            // example E from 500 to 300 is passed as 300 to 500. If any of the four fields fails
            // to parse, nothing is applied.
            if (Liczba(minE.Text) is { } a && Liczba(maxE.Text) is { } b && Liczba(minN.Text) is { } c && Liczba(maxN.Text) is { } d)
                stan.Text = ustawZakres(new Obwiednia(Math.Min(c, d), Math.Max(c, d), Math.Min(a, b), Math.Max(a, b)));
            else
                stan.Text = "Wpisz cztery liczby.";
        };
        var zakres = new StackPanel
        {
            Spacing = 8, Margin = new Thickness(8),
            Children =
            {
                Formularz(("E (wschodnia) od", minE), ("E do", maxE), ("N (północna) od", minN), ("N do", maxN)),
                new WrapPanel { Children = { zWidoku, zAktywnego, wskaz, ustaw } },
                stan,
            },
        };
        // Only the first three buttons get a spacing margin; the last one in the row needs none.
        foreach (var b in new[] { zWidoku, zAktywnego, wskaz }) b.Margin = new Thickness(0, 0, 6, 6);

        var zakladki = new TabControl();
        zakladki.Items.Add(new TabItem { Header = "Projekt", Content = new ScrollViewer { Content = projekt } });
        zakladki.Items.Add(new TabItem { Header = "Sekcje", Content = new ScrollViewer { Content = Tabela(sekcje) } });
        zakladki.Items.Add(new TabItem { Header = "Zakres opracowania", Content = zakres });
        Content = Uklad(zakladki);
    }

    private Control Uklad(Control srodek)
    {
        // Both default and cancel, so Enter and Escape each close the window.
        var zamknij = new Button { Content = "Zamknij", IsDefault = true, IsCancel = true, MinWidth = 100, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        zamknij.Click += (_, _) => Close();
        var dok = new DockPanel { Margin = new Thickness(12) };
        // The button is docked to the bottom before the content is added, so the content fills the
        // space above it.
        DockPanel.SetDock(zamknij, Dock.Bottom);
        dok.Children.Add(zamknij);
        dok.Children.Add(srodek);
        return dok;
    }

    private static Control Tabela(IReadOnlyList<(string Nazwa, string Wartosc)> wiersze)
    {
        // An empty list shows "Brak." instead of a grid with no rows.
        if (wiersze.Count == 0) return new TextBlock { Text = "Brak.", Margin = new Thickness(8), Foreground = Brushes.DimGray };
        // Names take their natural width; values take the rest of the width and wrap, and stay
        // selectable for copying.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 12, RowSpacing = 3, Margin = new Thickness(8) };
        for (int i = 0; i < wiersze.Count; i++)
        {
            g.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var n = new TextBlock { Text = wiersze[i].Nazwa, Foreground = Brushes.DimGray };
            var w = new SelectableTextBlock { Text = wiersze[i].Wartosc, TextWrapping = TextWrapping.Wrap };
            Grid.SetRow(n, i); Grid.SetRow(w, i); Grid.SetColumn(w, 1);
            g.Children.Add(n); g.Children.Add(w);
        }
        return g;
    }
}
