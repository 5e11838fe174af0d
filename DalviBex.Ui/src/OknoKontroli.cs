/*
 * Shows a list of data-check issues (Rdzen.Usterka) in a resizable dialog, with a read-only
 * details box, a copy-report button, a close button and an optional "Uzupełnij" button. The
 * constructor builds the whole layout, using Wiersz for each row and Szczegoly for the details
 * text. Selecting or clicking a row fills the details box and, when the issue has a non-empty
 * GmlId, passes it to the caller's wskaz callback. The optional uzupelnij callback runs only after
 * the window has closed, and plain E runs EdytujAtrybuty when it is set.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

// Okno „Kontrola danych" z listą usterek i reakcją na kliknięcie.
public sealed class OknoKontroli : Avalonia.Controls.Window
{
    /// <summary>
    /// Field so the selection and pointer handlers can read the current SelectedItem.
    /// </summary>
    private readonly Avalonia.Controls.ListBox _lista;

    // Skrót klawiszowy bez przycisku: klawisz „E” rusza do edycji
    // atrybutów wskazanego punktu.
    public System.Action? EdytujAtrybuty { get; set; }

    /// <summary>
    /// usterki feeds the list, the report and the completion count; naglowek heads both the window
    /// and the copied report; wskaz receives only issues that have a gml:id.
    /// </summary>
    public OknoKontroli(
        System.Collections.Generic.IReadOnlyList<Rdzen.Usterka> usterki,
        string naglowek,
        string tytul,
        System.Action<Rdzen.Usterka> wskaz,
        System.Action? uzupelnij = null)
    {
        // Tunnel routing lets the window see E before the focused list or text box does. Only E
        // with no modifiers triggers it, and only when a handler is assigned; marking it handled
        // stops children from also processing the key.
        AddHandler(Avalonia.Input.InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.E && e.KeyModifiers == Avalonia.Input.KeyModifiers.None
                && EdytujAtrybuty != null)
            {
                EdytujAtrybuty();
                e.Handled = true;
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);

        Title = tytul;
        Width = 820;
        Height = 520;
        CanResize = true;
        WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner;

        var naglowekTb = new Avalonia.Controls.TextBlock
        {
            Text = naglowek,
            FontFamily = new Avalonia.Media.FontFamily("Consolas,monospace"),
            Margin = new Avalonia.Thickness(0, 0, 0, 8),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };

        _lista = new Avalonia.Controls.ListBox
        {
            ItemsSource = usterki,
            FontFamily = new Avalonia.Media.FontFamily("Consolas,monospace"),
            SelectionMode = Avalonia.Controls.SelectionMode.Single
        };
        // Computed once over all issues, so either every row gets the extra column or none does,
        // which keeps the columns aligned.
        var jestUzupelnianie = usterki.Any(u => u.DoUzupelnienia);
        // The second argument enables recycling of row controls; Wiersz rebuilds a row from the
        // item alone.
        _lista.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<Rdzen.Usterka>(
            (u, _) => Wiersz(u, jestUzupelnianie), true);

        var szczegoly = new Avalonia.Controls.TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            FontFamily = new Avalonia.Media.FontFamily("Consolas,monospace"),
            FontSize = 12,
            MinHeight = 48,
            MaxHeight = 96,
            Margin = new Avalonia.Thickness(0, 8, 0, 0),
            Watermark = "Wskaż usterkę — tu pojawią się jej szczegóły do skopiowania."
        };

        // Clearing the selection empties the details box; issues without a gml:id still show
        // details but never reach wskaz.
        _lista.SelectionChanged += (_, _) =>
        {
            if (_lista.SelectedItem is Rdzen.Usterka u)
            {
                szczegoly.Text = Szczegoly(u);
                // pozycji bez gml:id nie da się wskazać
                if (u.GmlId.Length > 0)
                    wskaz(u);
            }
            else
                szczegoly.Text = "";
        };
        // Registered with handledEventsToo = true because list items consume pointer events. This
        // lets a click on the already-selected row run wskaz again, which SelectionChanged would
        // not do because the selection stays the same.
        _lista.AddHandler(Avalonia.Input.InputElement.PointerReleasedEvent, (_, _) =>
        {
            if (_lista.SelectedItem is Rdzen.Usterka u)
            {
                szczegoly.Text = Szczegoly(u);
                if (u.GmlId.Length > 0)
                    wskaz(u);
            }
            else
                szczegoly.Text = "";
        }, Avalonia.Interactivity.RoutingStrategies.Bubble, true);

        // Drives both whether the "Uzupełnij" button exists and the number shown on it.
        var doUzupelnienia = usterki.Count(u => u.DoUzupelnienia);

        var kopiuj = new Avalonia.Controls.Button { Content = "Kopiuj raport", MinWidth = 110 };
        kopiuj.Click += async (_, _) =>
        {
            // Report layout: the header, a blank line, then one line per issue from its ToString.
            // A "[gml:id=…]" suffix is added only when the id is non-empty.
            string tekst = naglowek + System.Environment.NewLine + System.Environment.NewLine +
                string.Join(System.Environment.NewLine, usterki.Select(u =>
                    u + (u.GmlId.Length > 0 ? "   [gml:id=" + u.GmlId + "]" : "")));
            // If no clipboard is available, or setting the text throws, nothing is copied and no
            // message is shown.
            try
            {
                var schowek = Clipboard;
                if (schowek != null)
                    await schowek.SetTextAsync(tekst);
            }
            catch { }
        };

        // IsCancel lets Escape close the window through this button.
        var zamknij = new Avalonia.Controls.Button { Content = "Zamknij", IsCancel = true, MinWidth = 90 };
        zamknij.Click += (_, _) => Close();

        var przyciski = new Avalonia.Controls.StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(0, 8, 0, 0)
        };
        // The button appears only if a callback was supplied and at least one issue is marked
        // DoUzupelnienia.
        if (uzupelnij != null && doUzupelnienia > 0)
        {
            var przyciskUzupelnij = new Avalonia.Controls.Button
            {
                Content = $"Uzupełnij ({doUzupelnienia})",
                MinWidth = 120,
                FontWeight = Avalonia.Media.FontWeight.SemiBold
            };
            Avalonia.Controls.ToolTip.SetTip(przyciskUzupelnij,
                "Doprowadza do porządku pozycje oznaczone jako „do uzupełnienia”: dopisuje brakujące\n" +
                "odwołania działek do punktów granicznych i usuwa zbędne. Reszty nie dotyka.");
            // The window closes before uzupelnij runs, so the callback does not work under this
            // open dialog.
            przyciskUzupelnij.Click += (_, _) => { Close(); uzupelnij(); };
            przyciski.Children.Add(przyciskUzupelnij);
        }
        przyciski.Children.Add(kopiuj);
        przyciski.Children.Add(zamknij);

        // DockPanel docks children in the order they are added. The buttons take the very bottom,
        // the details box sits above them, and the list, added last without a dock, fills the
        // remaining space.
        var dok = new Avalonia.Controls.DockPanel { Margin = new Avalonia.Thickness(12) };
        Avalonia.Controls.DockPanel.SetDock(naglowekTb, Avalonia.Controls.Dock.Top);
        Avalonia.Controls.DockPanel.SetDock(przyciski, Avalonia.Controls.Dock.Bottom);
        Avalonia.Controls.DockPanel.SetDock(szczegoly, Avalonia.Controls.Dock.Bottom);
        dok.Children.Add(naglowekTb);
        dok.Children.Add(przyciski);
        dok.Children.Add(szczegoly);
        dok.Children.Add(_lista);
        Content = dok;
    }

    /// <summary>
    /// Builds the details text: a gml:id line only when present, then the message, then a hint
    /// pointing to the "Uzupełnij" button for issues marked DoUzupelnienia.
    /// </summary>
    private static string Szczegoly(Rdzen.Usterka u)
    {
        var sb = new System.Text.StringBuilder();
        if (u.GmlId.Length > 0)
            sb.Append("gml:id=").Append(u.GmlId).Append(System.Environment.NewLine);
        sb.Append(u.Komunikat);
        if (u.DoUzupelnienia)
            sb.Append(System.Environment.NewLine).Append("To program ustali sam — przycisk „Uzupełnij”.");
        return sb.ToString();
    }

    // Pozycja listy: waga (BŁĄD/uwaga), miejsce usterki (w. 918 / w pamięci),
    // klasa, opcjonalnie znacznik „do uzupełnienia” i komunikat.
    private static Avalonia.Controls.Control Wiersz(Rdzen.Usterka u, bool zKolumnaUzupelnienia)
    {
        // Only Blad counts as an error, and any other weight shows as "uwaga".
        var blad = u.Waga == Rdzen.WagaUsterki.Blad;
        bool wskazywalna = u.GmlId.Length > 0;

        var wiersz = new Avalonia.Controls.StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10 };

        wiersz.Children.Add(new Avalonia.Controls.TextBlock
        {
            Text = blad ? "BŁĄD" : "uwaga",
            Width = 46,
            Foreground = blad
                ? Avalonia.Media.Brushes.Firebrick
                : new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(150, 110, 0)),
            FontWeight = blad ? Avalonia.Media.FontWeight.SemiBold : Avalonia.Media.FontWeight.Normal
        });

        // A positive line number is padded to seven characters to keep columns even, so 918
        // becomes "w. 918    ". Zero or less shows "w pamięci".
        wiersz.Children.Add(new Avalonia.Controls.TextBlock
        {
            Text = u.Linia > 0 ? $"w. {u.Linia,-7}" : "w pamięci",
            Width = 86,
            Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(120, 120, 120))
        });

        wiersz.Children.Add(new Avalonia.Controls.TextBlock { Text = u.Klasa, Width = 220, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis });

        // Kolumna „do uzupełnienia” jest tylko wtedy, gdy któraś usterka jej dotyczy.
        if (zKolumnaUzupelnienia)
            wiersz.Children.Add(new Avalonia.Controls.TextBlock
            {
                Text = u.DoUzupelnienia ? "do uzupełnienia" : "",
                Width = 104,
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(0, 110, 60)),
                FontWeight = Avalonia.Media.FontWeight.SemiBold
            });

        // The message is the only column without a fixed width, so it takes the rest of the row
        // and is trimmed with an ellipsis. It is grey when the row cannot be pointed to.
        wiersz.Children.Add(new Avalonia.Controls.TextBlock
        {
            Text = u.Komunikat,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            Foreground = wskazywalna ? Avalonia.Media.Brushes.Black : new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(120, 120, 120))
        });

        // wiersze bez gml:id nie wskazują obiektu - niech kursor i podpowiedź to mówią
        wiersz.Cursor = wskazywalna ? new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand) : Avalonia.Input.Cursor.Default;
        // Rows that can be pointed to get a full tooltip with class, id, message and a click hint.
        // Other rows show only the message, and both can have the completion hint appended.
        Avalonia.Controls.ToolTip.SetTip(wiersz,
            (wskazywalna ? $"{u.Klasa}\ngml:id={u.GmlId}\n{u.Komunikat}\n\nKliknij, żeby zaznaczyć obiekt na mapie." : u.Komunikat)
            + (u.DoUzupelnienia ? "\n\nTo program ustali sam — przycisk „Uzupełnij”." : ""));

        return wiersz;
    }
}
