using System.Globalization;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DalviBex.Rdzen;
using static DalviBex.Ui.Widzety;

namespace DalviBex.Ui;

/// <summary>
/// Niemodalne okno figury warstwy roboczej: rodzaj, numer, kod, wysokość z precyzją opisu, atrybuty
/// (edycja w <see cref="OknoAtrybutow.Pokaz(Window, WarstwaRobocza, WorkFeature)"/>) i wykaz wierzchołków,
/// w którym <see cref="PodswietlPunkt"/> zaznacza punkt aktywny na mapie.
/// </summary>
public sealed class OknoFigura : Window
{
    /// <summary>Pozycje listy precyzji wysokości; pierwsza (domyślna) — precyzja warstwy.</summary>
    public static IReadOnlyList<string> PrecyzjeWysokosci { get; } =
        ["jak w warstwie", "1 m", "0,1 m", "0,01 m", "0,001 m"];

    /// <summary>Liczba miejsc po przecinku dla pozycji listy <see cref="PrecyzjeWysokosci"/>; null — precyzja warstwy.</summary>
    public static int? PrecyzjaZIndeksu(int indeks) =>
        indeks >= 1 && indeks < PrecyzjeWysokosci.Count ? indeks - 1 : null;

    private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;
    private readonly WarstwaRobocza _warstwa;
    private readonly WorkFeature _figura;
    private readonly Action? _poZmianie;
    private readonly TextBox _wierzcholki;
    private readonly TextBlock _atrybuty;
    private readonly List<(int Start, int Dlugosc, Wspolrzedna W)> _wiersze = [];

    /// <param name="poZmianie">Wołane po zmianie figury w oknie (odświeżenie mapy, projekt do zapisu).</param>
    public OknoFigura(WarstwaRobocza warstwa, WorkFeature figura, Action? poZmianie = null)
    {
        (_warstwa, _figura, _poZmianie) = (warstwa, figura, poZmianie);
        Title = "Obiekt warstwy „" + warstwa.Nazwa + "”";
        Width = 560;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var precyzja = new ComboBox
        {
            ItemsSource = PrecyzjeWysokosci, MinWidth = 160,
            SelectedIndex = figura.MiejscaWysokosci is { } m ? Math.Clamp(m + 1, 0, PrecyzjeWysokosci.Count - 1) : 0,
        };
        precyzja.SelectionChanged += (_, _) =>
        {
            figura.MiejscaWysokosci = PrecyzjaZIndeksu(precyzja.SelectedIndex);
            _poZmianie?.Invoke();
            Odswiez();
        };
        _atrybuty = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var edytuj = new Button { Content = "Atrybuty…" };
        edytuj.Click += async (_, _) =>
        {
            if (await OknoAtrybutow.Pokaz(this, _warstwa, _figura) == true) { _poZmianie?.Invoke(); Odswiez(); }
        };
        _wierzcholki = new TextBox
        {
            IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap,
            FontFamily = new FontFamily("Consolas, Menlo, DejaVu Sans Mono, monospace"), FontSize = 12.5,
        };
        var zamknij = new Button { Content = "Zamknij", IsCancel = true, MinWidth = 90 };
        zamknij.Click += (_, _) => Close();
        var gora = new StackPanel
        {
            Spacing = 8, Margin = new Thickness(0, 0, 0, 8),
            Children = { _atrybuty, Formularz(("Precyzja wysokości w opisie", precyzja)), edytuj },
        };
        var dol = PasekPrzyciskow(zamknij);
        var dok = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(gora, Dock.Top);
        DockPanel.SetDock(dol, Dock.Bottom);
        dok.Children.Add(gora);
        dok.Children.Add(dol);
        dok.Children.Add(new ScrollViewer { Content = _wierzcholki, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto });
        Content = dok;
        Odswiez();
    }

    /// <summary>Opis i wykaz wierzchołków figury od nowa.</summary>
    public void Odswiez()
    {
        var f = _figura;
        string rodzaj = f.TypPunktowy ? "punkt" : f.TypLiniowy ? "linia" : f.TypPowierzchniowy ? "powierzchnia" : "obiekt";
        var opis = new StringBuilder($"{rodzaj}, wierzchołków: {f.LiczbaWierzcholkow()}");
        if (f.Numer is { Length: > 0 } n) opis.Append(", numer ").Append(n);
        if (f.Kod is { Length: > 0 } k) opis.Append(", kod ").Append(k);
        if (f.H is { } h) opis.Append(", H = ").Append(h.ToString("0.###", Ci)).Append(" m");
        foreach (var (nazwa, wartosc) in f.Atrybuty ?? []) opis.Append('\n').Append(nazwa).Append(": ").Append(wartosc);
        _atrybuty.Text = opis.ToString();

        var txt = new StringBuilder();
        _wiersze.Clear();
        int lp = 1;
        var listy = f.ListyPunktow();
        for (int c = 0; c < listy.Count; c++)
        {
            if (listy.Count > 1) txt.Append(c == 0 ? "  obrys / część 1\n" : $"  część {c + 1}\n");
            foreach (var w in listy[c])
            {
                int start = txt.Length;
                txt.Append(lp++.ToString().PadLeft(4)).Append("   ").Append(w.X.ToString("0.00", Ci).PadLeft(12))
                   .Append("   ").Append(w.Y.ToString("0.00", Ci).PadLeft(12));
                if (w.H is { } wh) txt.Append("   ").Append(wh.ToString("0.00", Ci).PadLeft(8));
                _wiersze.Add((start, txt.Length - start, w));
                txt.Append('\n');
            }
        }
        _wierzcholki.Text = lp == 1 ? "— brak wierzchołków —" : txt.ToString();
    }

    /// <summary>Zaznacza w wykazie wierzchołek leżący w punkcie <paramref name="p"/> (null — zdejmuje zaznaczenie).</summary>
    public void PodswietlPunkt(Wspolrzedna? p) => Zaznacz(_wierzcholki, _wiersze, p);

    /// <summary>Zaznacza w polu tekstu wiersz wierzchołka leżącego w punkcie <paramref name="p"/>.</summary>
    internal static void Zaznacz(TextBox pole, List<(int Start, int Dlugosc, Wspolrzedna W)> wiersze, Wspolrzedna? p)
    {
        var wiersz = p is { } pp ? wiersze.FindIndex(w => w.W.Blisko(pp, 0.001)) : -1;
        if (wiersz < 0) { pole.SelectionStart = pole.SelectionEnd = 0; return; }
        pole.SelectionStart = wiersze[wiersz].Start;
        pole.SelectionEnd = wiersze[wiersz].Start + wiersze[wiersz].Dlugosc;
        pole.CaretIndex = pole.SelectionEnd;
    }
}
