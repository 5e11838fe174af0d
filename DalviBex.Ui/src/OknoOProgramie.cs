/*
 * Builds a fixed-width, non-resizable About dialog entirely in code. A vertical panel gets, in
 * order, a theme-dependent logo image, a text wordmark, a tagline, an author link, version and
 * user lines, a licences link and a close button. The logo variant and the wordmark colours both
 * read the theme through CiemneTlo once, at construction, so a later theme switch does not repaint
 * an open window. Version text comes from the executing assembly's metadata. NumerWydania is the
 * public variant that returns only the release number.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>Okno „O programie": logo, wersja i link do strony autora (otwiera przeglądarkę).</summary>
public sealed class OknoOProgramie : Window
{
    /// <summary>
    /// Shown as the author link's tooltip and handed to the shell when the link is clicked.
    /// </summary>
    private const string Url = "https://autor.example";

    private static readonly IBrush Niebieski = new SolidColorBrush(Color.FromRgb(47, 107, 216));
    private static readonly IBrush NiebieskiZnaku = new SolidColorBrush(Color.FromRgb(0, 116, 224));

    public OknoOProgramie()
    {
        Title = "O programie";
        Width = 420;
        // Height follows the content, so adding or removing panel children changes the window
        // height while the width stays 420.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel
        {
            Margin = new Thickness(24, 20),
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        // Logo z zasobów (wersja zależna od jasnego/ciemnego motywu), pod nim tekstowy znak GML.
        try
        {
            // The avares URI authority must be the name of the assembly that embeds the asset, so
            // it is read at runtime instead of being written out.
            var asm = Assembly.GetExecutingAssembly().GetName().Name;
            // A dark theme selects the IxteNiaJasne image; a light or undetermined theme selects
            // IxteNia.
            var uri = new Uri($"avares://{asm}/Assets/{(CiemneTlo() ? "IxteNiaJasne" : "IxteNia")}.png");
            // The stream is disposed when the try block ends, after the Bitmap has been built from
            // it. A missing asset or a decode failure lands in the empty catch, and the window
            // simply has no image.
            using var strumien = AssetLoader.Open(uri);
            panel.Children.Add(new Image
            {
                Source = new Bitmap(strumien),
                Width = 220,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 6),
            });
        }
        catch
        {
            // grafika niedostępna — okno pokazuje tylko tekstowy znak GML
        }
        // Added whatever happened with the logo, so the window always shows at least the wordmark.
        panel.Children.Add(Znak());

        panel.Children.Add(new TextBlock
        {
            Text = "Podgląd, edycja i zarządzanie plikami GML",
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Foreground = Niebieski,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 340,
            HorizontalAlignment = HorizontalAlignment.Center,
        });

        var autor = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
        };
        autor.Children.Add(new TextBlock { Text = "Autor:", FontSize = 16, VerticalAlignment = VerticalAlignment.Center });
        // Link podkreślony i w kolorze akcentu, wskaźnik „ręka" — jak przystoi odnośnikowi.
        var link = new TextBlock
        {
            Text = "Jan Przykładowy",
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            Foreground = Niebieski,
            TextDecorations = TextDecorations.Underline,
            Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Adres pokazuję jako podpowiedź zamiast osobnego wiersza.
        ToolTip.SetTip(link, Url);
        // Any pointer release over the name opens the address, whichever button was used.
        link.PointerReleased += (_, _) => OtworzUrl();
        autor.Children.Add(link);

        panel.Children.Add(autor);
        panel.Children.Add(new TextBlock
        {
            Text = Wersja(),
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        // Takes Rejestracja.Opis as it is when the window is built, wrapped within 340 units.
        panel.Children.Add(new TextBlock
        {
            Text = "Użytkownik: " + Rejestracja.Opis,
            FontSize = 14,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 340,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0),
        });
        // Licencje składników obcych dostępne bez wychodzenia z okna „O programie":
        // klikalny odnośnik otwiera pełny tekst licencji w osobnym oknie.
        var licencje = new TextBlock
        {
            Text = "Licencje składników obcych",
            FontSize = 13,
            Foreground = Niebieski,
            TextDecorations = TextDecorations.Underline,
            Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 10, 0, 0),
        };
        // Each click creates a new licence window and awaits it as a modal dialog owned by this
        // one, so the About window stays blocked until it closes.
        licencje.PointerReleased += async (_, _) => await new OknoLicencje().ShowDialog(this);
        panel.Children.Add(licencje);

        // Because the button is both default and cancel, Enter and Escape both trigger it, and
        // either one closes the window.
        var zamknij = new Button
        {
            Content = "Zamknij",
            IsDefault = true,
            IsCancel = true,
            MinWidth = 100,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 14, 0, 0),
        };
        zamknij.Click += (_, _) => Close();
        panel.Children.Add(zamknij);

        Content = panel;
    }

    /// <summary>Tekstowy znak programu „&lt;DalviBex/&gt;" — „GML" w kolorze akcentu,
    /// „Smart" ciemny na jasnym tle, a biały na ciemnym.</summary>
    private static TextBlock Znak()
    {
        var gray = new SolidColorBrush(Color.FromRgb(155, 170, 180));
        var jasneTlo = !CiemneTlo();
        // Only the name run changes with the theme: it is dark on a light theme and white on a
        // dark one. The brackets and the GML run keep the same colours in both themes.
        IBrush kolorNazwy = jasneTlo ? new SolidColorBrush(Color.FromRgb(22, 34, 43)) : Brushes.White;
        // The font family is a comma-separated fallback list, so the first installed face on it is
        // used, down to the generic monospace.
        return new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            FontFamily = new FontFamily("IBM Plex Mono,Cascadia Mono,Consolas,monospace"),
            FontSize = 30,
            FontWeight = FontWeight.Bold,
            Inlines =
            {
                new Avalonia.Controls.Documents.Run("<") { Foreground = gray },
                new Avalonia.Controls.Documents.Run("Smart") { Foreground = kolorNazwy },
                new Avalonia.Controls.Documents.Run("GML") { Foreground = NiebieskiZnaku },
                new Avalonia.Controls.Documents.Run("/>") { Foreground = gray },
            },
        };
    }

    // Otwarcie adresu w domyślnej przeglądarce — bez błędów, gdyby shell odmówił.
    private static void OtworzUrl()
    {
        try
        {
            // UseShellExecute must be true so the address goes to the system's default handler
            // instead of being started as an executable. Any exception is swallowed, so a failed
            // launch changes nothing and shows no message.
            Process.Start(new ProcessStartInfo(Url) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    /// <summary>Czy aktywny jest ciemny motyw.</summary>
    private static bool CiemneTlo() => Application.Current?.ActualThemeVariant == ThemeVariant.Dark;

    /// <summary>Numer wydania bez dopisku po „+" (np. „1.8.5").</summary>
    public static string NumerWydania()
    {
        var asm = Assembly.GetExecutingAssembly();
        // Fallback order is the informational version attribute, then the assembly Version, then
        // an empty string. With an empty string the split yields one empty element, so the method
        // returns an empty string instead of failing.
        var informacyjna = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? asm.GetName().Version?.ToString() ?? "";
        // For example, "1.8.5+abc" splits into "1.8.5" and "abc", and index 0 gives "1.8.5". A
        // value without '+' is returned whole.
        return informacyjna.Split('+')[0];
    }

    // Wersja z atrybutu informacyjnego (np. „1.2.0+2026-05-14") zamieniona na „ver. 1.2.0, 14 maja 2026".
    // Zapasowo: numer z metadanych złożenia.
    private static string Wersja()
    {
        var asm = Assembly.GetExecutingAssembly();
        // Same fallback chain as NumerWydania, so both produce the same number part.
        var informacyjna = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? asm.GetName().Version?.ToString() ?? "";
        var czesci = informacyjna.Split('+');
        var numer = czesci[0];
        // Only the segment after the first '+' is considered, and it must match yyyy-MM-dd
        // exactly. A suffix such as "abc" fails the parse, so "1.8.5+abc" becomes "ver. 1.8.5".
        if (czesci.Length > 1
            && DateTime.TryParseExact(czesci[1], "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var data))
        {
            // Polskie nazwy miesięcy wymuszam niezależnie od ustawień regionalnych systemu.
            var pl = CultureInfo.GetCultureInfo("pl-PL");
            // Day, full month name and year are formatted with pl-PL, so the output does not
            // depend on the current UI culture.
            return "ver. " + numer + ", " + data.ToString("d MMMM yyyy", pl);
        }
        return "ver. " + numer;
    }
}
