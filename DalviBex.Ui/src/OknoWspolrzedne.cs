/*
 * Runs a small modal dialog that reads one coordinate pair, or a pair plus an optional height,
 * typed as free text. The dialog stores its result in Wynik and WynikH before closing with true
 * from the add button, or closes with false from the close button. Liczby picks the separator and
 * decimal mark from the characters the text contains, then parses each token with the invariant
 * culture. ParsujXY and ParsujXYH check how many numbers came out and assign them to X, Y and H.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Okno dialogowe wprowadzania współrzędnych X, Y (opcjonalnie H): separator (, ; spacja tab)
/// i znak dziesiętny (kropka lub przecinek) dowolne.
/// </summary>
public sealed class OknoWspolrzedne : Window
{
    /// <summary>Wynik dodania (wciśnięto "Dodaj") — null gdy zamknięto "Zamknij".</summary>
    public Wspolrzedna? Wynik { get; private set; }
    /// <summary>
    /// Set only in height mode, and stays null when just two numbers were entered.
    /// </summary>
    public double? WynikH { get; private set; }

    private readonly TextBox _pole;
    /// <summary>
    /// Chosen in the constructor, this decides both which parser the add button uses and which
    /// error text it shows.
    /// </summary>
    private readonly bool _zH;

    public OknoWspolrzedne(bool zH = false, string? tytul = null, string? przyciskOk = null, string? podpowiedz = null)
    {
        _zH = zH;
        Title = tytul ?? (zH ? "Wprowadź współrzędne (X, Y, H)" : "Wprowadź współrzędne (X, Y)");
        Width = 360;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _pole = new TextBox { Width = 260,
            Watermark = zH ? "np. 5781820.52 7538625.28 152.30" : "np. 5781820.52, 7538625.28" };

        var wiersz = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16, 14, 16, 4) };
        wiersz.Children.Add(new TextBlock { Text = zH ? "X, Y, H:" : "X, Y:", VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0), Foreground = new SolidColorBrush(Color.FromRgb(90, 90, 90)) });
        wiersz.Children.Add(_pole);

        var blad = new TextBlock { Foreground = Brushes.Firebrick, IsVisible = false,
            Margin = new Thickness(16, 0, 16, 0), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var podp = new TextBlock
        {
            Text = podpowiedz ?? (zH
                ? "Kolejność: X, Y, H. H rozpoznaję po wielkości (mała wartość = wysokość), więc kolejność H może być dowolna."
                : "Kolejność: X, Y. Separator: przecinek, spacja, tabulator lub średnik; znak dziesiętny: kropka lub przecinek."),
            Foreground = new SolidColorBrush(Color.FromRgb(120, 120, 120)),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Thickness(16, 8, 16, 0),
        };

        var dodaj = new Button { Content = przyciskOk ?? "Dodaj", IsDefault = true, MinWidth = 90 };
        dodaj.Click += (_, _) =>
        {
            // The result properties are set before Close(true), so the caller can read them as
            // soon as the awaited dialog returns.
            if (_zH && ParsujXYH(_pole.Text, out var x, out var y, out var h)) { Wynik = new Wspolrzedna(x, y); WynikH = h; Close(true); return; }
            if (!_zH && ParsujXY(_pole.Text, out var x2, out var y2))
            { Wynik = new Wspolrzedna(x2, y2); Close(true); return; }
            // On a parse failure the dialog stays open and shows the message, so the user can
            // correct the text and try again.
            blad.Text = _zH ? "Podaj 2 lub 3 liczby (X, Y i opcjonalnie H)." : "Nie rozpoznano X i Y. Przykład: 5781820.52, 7538625.28";
            blad.IsVisible = true;
        };
        var zamknij = new Button { Content = "Zamknij", IsCancel = true, MinWidth = 80 };
        zamknij.Click += (_, _) => Close(false);

        var przyciski = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(16, 8, 16, 12), Children = { dodaj, zamknij } };

        Content = new StackPanel { Children = { wiersz, podp, blad, przyciski } };
    }

    /// <summary>Wyciąga liczby — separator: , ; spacja tab; dziesiętny: kropka lub przecinek. Null, gdy coś nie jest liczbą.</summary>
    public static System.Collections.Generic.List<double> Liczby(string wej)
    {
        string s = (wej ?? "").Trim();
        // Empty or whitespace-only input gives null, so both parsers report failure.
        if (s.Length == 0) return null;
        string[] tokeny;
        // A semicolon always counts as the separator, and a comma inside a token is then a decimal
        // mark, so "1,5; 2,5" gives 1.5 and 2.5.
        if (s.Contains(';'))
            tokeny = Array.ConvertAll(s.Split(';'), t => t.Replace(" ", "").Replace(',', '.'));
        else
        {
            int liczbaKropek = s.Split('.').Length - 1, liczbaPrzecinkow = s.Split(',').Length - 1;
            bool maSpacje = s.IndexOfAny(new[] { ' ', '\t' }) >= 0;
            // When the text has both dots and commas, the dots are decimal marks and the commas
            // are separators, so "5781820.52, 7538625.28" splits into two tokens.
            if (liczbaKropek >= 1 && liczbaPrzecinkow >= 1) tokeny = s.Replace(" ", "").Split(',');
            else if (liczbaPrzecinkow >= 1 && liczbaKropek == 0 && maSpacje)
                tokeny = Array.ConvertAll(s.Split(null as char[], StringSplitOptions.RemoveEmptyEntries), t => t.Replace(',', '.'));
            else if (liczbaPrzecinkow >= 1 && liczbaKropek == 0) tokeny = s.Replace(" ", "").Split(',');
            else tokeny = s.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        }
        var liczby = new System.Collections.Generic.List<double>();
        foreach (string t in tokeny)
            if (!double.TryParse(t.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return null;
            else liczby.Add(d);
        return liczby;
    }

    public static bool ParsujXY(string wej, out double x, out double y)
    {
        x = y = 0;
        var liczby = Liczby(wej);
        // Exactly two numbers are required, so both one number and three numbers are rejected.
        if (liczby == null || liczby.Count != 2) return false;
        x = liczby[0]; y = liczby[1];
        return true;
    }

    public static bool ParsujXYH(string wej, out double x, out double y, out double? h)
    {
        x = y = 0; h = null;
        var liczby = Liczby(wej);
        if (liczby == null) return false;
        if (liczby.Count == 2) { x = liczby[0]; y = liczby[1]; return true; }
        if (liczby.Count == 3)
        {
            // H to liczba o najmniejszej wartości bezwzględnej; pozostałe dwie — X i Y
            // w kolejności wpisania.
            int indeksH = 0;
            // The strict comparison means that on a tie the earlier number is taken as H, so
            // "152.30 5781820.52 7538625.28" gives H = 152.30.
            for (int i = 1; i < 3; i++) if (Math.Abs(liczby[i]) < Math.Abs(liczby[indeksH])) indeksH = i;
            var reszta = new System.Collections.Generic.List<double>();
            for (int i = 0; i < 3; i++) if (i != indeksH) reszta.Add(liczby[i]);
            // The two remaining numbers keep the order they were typed in, so X is always the
            // first of them.
            x = reszta[0]; y = reszta[1]; h = liczby[indeksH];
            return true;
        }
        // Counts other than two or three, such as one or four numbers, are rejected.
        return false;
    }

    /// <summary>Modalnie nad oknem głównym; true = dodano punkt.</summary>
    public Task<bool> Pokaz(Window w) => ShowDialog<bool>(w);
}
