/*
 * Lets the user edit the boundary-point list entries in place before a printout is generated. The
 * constructor first snapshots every entry as a string. It then flattens all parts into one list of
 * caption and row records. A data template turns each record into either a bold caption or a row
 * of text boxes built by Rzad. Each text box writes back into its entry on every change, and
 * Zmieniono compares the current entries with the snapshot. Pokaz opens the window modally and
 * returns true from the generate button and false from cancel.
 */
using System.Collections.Generic;
using System.Linq;
using DalviBex.Rdzen;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace DalviBex.Ui;

/// <summary>Okno edycji pozycji wykazu punktów granicznych przed wygenerowaniem
/// wydruku. Każda pozycja to wiersz pól tekstowych na liście.</summary>
public sealed class OknoEdycjiWykazu : Window
{
    /// <summary>Stan pozycji sprzed edycji, do porównania w <see cref="Zmieniono"/>.</summary>
    readonly List<(WykazPunktow.Pozycja P, string Stan)> _przed = new();
    /// <summary>
    /// True once any entry's joined state differs from its snapshot, so an edit that is typed and
    /// then reverted counts as no change.
    /// </summary>
    public bool Zmieniono => _przed.Any(x => Stan(x.P) != x.Stan);
    /// <summary>
    /// The \x01 separator keeps field boundaries apart, so IdPunktu "ab" with NumerRoboczy "c" does
    /// not equal "a" with "bc".
    /// </summary>
    static string Stan(WykazPunktow.Pozycja p) => string.Join('\x01', p.IdPunktu, p.NumerRoboczy, p.X, p.Y, p.Spd, p.Isd, p.Stb, p.NumerOperatu);

    public OknoEdycjiWykazu(IReadOnlyList<WykazPunktow.Dokument> czesci)
    {
        // Taken before any rows exist, while the entries still hold their incoming values, because
        // the text boxes later overwrite these same Pozycja objects.
        foreach (var cz in czesci) foreach (var p in cz.Pozycje) _przed.Add((p, Stan(p)));
        Title = "Edycja wykazu punktów granicznych"; Width = 1100; Height = 720; MinWidth = 800; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var elementy = new List<object>();
        int lp = 0;
        foreach (var r in czesci)
        {
            lp++;
            // A caption appears only when the part has a title or there are several parts. For
            // example, with two parts where only the first has a title, the captions read "1.
            // <title>" and "2.".
            if (r.Tytul.Length > 0 || czesci.Count > 1) elementy.Add(new Naglowek(r.Tytul.Length > 0 ? $"{lp}. {r.Tytul}" : $"{lp}."));
            // An empty part shows a placeholder caption instead of rows, and row numbers restart
            // at 1 in every part.
            if (r.Pozycje.Count == 0) elementy.Add(new Naglowek("Nie występują."));
            else for (int i = 0; i < r.Pozycje.Count; i++) elementy.Add(new Wiersz(i + 1, r.Pozycje[i]));
        }
        var lista = new ListBox { Background = Brushes.Transparent, ItemsSource = elementy, SelectionMode = SelectionMode.Single };
        // Records are matched by type: Naglowek becomes a caption, Wiersz becomes a row of fields,
        // and anything else becomes an empty block.
        lista.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<object>((o, _) => o switch
        {
            Naglowek h => new TextBlock { Text = h.Tekst, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 10, 0, 2), TextWrapping = TextWrapping.Wrap },
            Wiersz w => Rzad(w),
            _ => new TextBlock()
        });
        lista.Styles.Add(new Style(x => x.OfType<ListBoxItem>()) { Setters = { new Setter(TemplatedControl.PaddingProperty, new Thickness(2, 1)) } });
        // Nagłówek kolumn: osobny wiersz nad listą, w siatce o tych samych
        // kolumnach co wiersze pól.
        var naglowki = new Grid { Margin = new Thickness(4, 0, 22, 4), ColumnDefinitions = new ColumnDefinitions(Kolumny) };
        // There are nine labels, one per column of Kolumny: the row number, then the eight
        // editable fields in the order Rzad places them.
        string[] opisy = { "Lp.", "Identyfikator punktu", "Roboczy numer", "X", "Y", "SPD", "ISD", "STB", "Nr operatu" };
        for (int i = 0; i < opisy.Length; i++)
        {
            var tb = new TextBlock { Text = opisy[i], FontWeight = FontWeight.SemiBold, FontSize = 12, Margin = new Thickness(4, 0) };
            Grid.SetColumn(tb, i); naglowki.Children.Add(tb);
        }
        var gen = new Button { Content = "Generuj wykaz", IsDefault = true, MinWidth = 120 };
        // The edits are already stored in the entries at this point, so the dialog result only
        // tells the caller whether to generate.
        gen.Click += (_, _) => Close(true);
        var anuluj = new Button { Content = "Anuluj", IsCancel = true, MinWidth = 90 };
        // Closing with false leaves typed changes in place, because each change is written into
        // its Pozycja immediately.
        anuluj.Click += (_, _) => Close(false);
        var dol = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var akcje = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        akcje.Children.Add(gen); akcje.Children.Add(anuluj);
        DockPanel.SetDock(akcje, Dock.Right); dol.Children.Add(akcje);
        dol.Children.Add(new TextBlock { Text = "Poprawki trafiają tylko do tego wydruku — dane GML zostają bez zmian. Długi numer operatu na wydruku łamie się sam.", TextWrapping = TextWrapping.Wrap, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush(Color.FromRgb(110, 110, 110)) });
        var tresc = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(naglowki, Dock.Top); DockPanel.SetDock(dol, Dock.Bottom);
        tresc.Children.Add(naglowki); tresc.Children.Add(dol); tresc.Children.Add(lista);
        Content = tresc;
    }
    /// <summary>
    /// Shared by the header grid and every row grid so the columns line up. It has eight fixed
    /// widths plus a star column that gives the operat number the remaining width.
    /// </summary>
    const string Kolumny = "44,200,110,100,100,44,44,44,*";

    sealed record Naglowek(string Tekst);
    sealed record Wiersz(int Lp, WykazPunktow.Pozycja P);

    static Control Rzad(Wiersz w)
    {
        var p = w.P;
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(Kolumny) };
        var nr = new TextBlock { Text = w.Lp.ToString(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0) };
        grid.Children.Add(nr);
        Pole(1, p.IdPunktu, v => p.IdPunktu = v); Pole(2, p.NumerRoboczy, v => p.NumerRoboczy = v);
        Pole(3, p.X, v => p.X = v, TextAlignment.Right); Pole(4, p.Y, v => p.Y = v, TextAlignment.Right);
        Pole(5, p.Spd, v => p.Spd = v, TextAlignment.Center); Pole(6, p.Isd, v => p.Isd = v, TextAlignment.Center); Pole(7, p.Stb, v => p.Stb = v, TextAlignment.Center);
        Pole(8, p.NumerOperatu, v => p.NumerOperatu = v);
        return grid;
        void Pole(int kol, string wartosc, System.Action<string> zapisz, TextAlignment wyr = TextAlignment.Left)
        {
            var tb = new TextBox { Text = wartosc, Margin = new Thickness(1, 0), MinHeight = 26, MinWidth = 0, Padding = new Thickness(4, 2), FontSize = 12, TextAlignment = wyr };
            // Null text is stored as an empty string, so an entry never receives null from the
            // editor.
            tb.TextChanged += (_, _) => zapisz(tb.Text ?? "");
            Grid.SetColumn(tb, kol); grid.Children.Add(tb);
        }
    }

    public System.Threading.Tasks.Task<bool> Pokaz(Window wlasciciel) => ShowDialog<bool>(wlasciciel);
}
