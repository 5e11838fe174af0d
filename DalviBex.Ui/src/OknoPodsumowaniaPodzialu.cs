/*
 * Shows a modal summary of a completed division: a table of parcels with their geometric areas,
 * optionally their register areas in hectares, and a totals row, followed by buttons for the
 * user's decision. The table is rebuilt from the same parcel list each time the alignment checkbox
 * changes, so the third column and its total appear or disappear together. Every way of closing
 * stores a value in `_decyzja` before `Close`. The `Closing` handler uses the `_zamykamy` flag to
 * tell a button-driven close apart from any other close. Callers await `Pokaz` and then read
 * `Decyzja` and `PokazWyrownanie`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Podsumowanie wykonanego podziału: tabela działek (numer, pole z geometrii,
/// opcjonalnie pole ewid.) z wierszem sumy oraz decyzja użytkownika —
/// zatwierdzenie podziału, powrót do podziału albo wycofanie podziału
/// (po ponownym potwierdzeniu). Escape i zamknięcie okna oznaczają powrót.
/// </summary>
public sealed class OknoPodsumowaniaPodzialu : Window
{
    /// <summary>
    /// Starts as Wroc, so a window closed without any button still reports a return to division.
    /// </summary>
    private DecyzjaPodsumowania _decyzja = DecyzjaPodsumowania.Wroc;
    /// <summary>
    /// Set only by Zamknij just before Close, so the Closing handler can keep the chosen decision
    /// instead of overwriting it.
    /// </summary>
    private bool _zamykamy;
    private readonly CheckBox _wyrownanie;

    public DecyzjaPodsumowania Decyzja => _decyzja;
    public bool PokazWyrownanie => _wyrownanie.IsChecked == true;

    public OknoPodsumowaniaPodzialu(
        IReadOnlyList<WierszProjektu> dzialki,
        int miejscaPola,
        string wzorHa,
        bool pokazPrzycWycofaj,
        Func<Window, Task>? podgladWykazu = null)
    {
        var ci = TextUtil.PL;
        Title = "Podsumowanie podziału";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        MinHeight = 280;
        CanResize = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;

        _wyrownanie = new CheckBox
        {
            Content = "Wyrównanie do RCN",
            IsChecked = dzialki.Any(d => d.Rozniace) || dzialki.Any(d => d.PoleEwidHa is not null),
        };

        var tabela = new StackPanel { Spacing = 3 };
        // Clears and rebuilds every row, so it can be called repeatedly without duplicating rows.
        void Odswiez()
        {
            tabela.Children.Clear();
            bool rcn = _wyrownanie.IsChecked == true;
            // With alignment off, the third header cell is an empty string, so the column stays in
            // place but shows nothing.
            tabela.Children.Add(OknoPodzialu.Wiersz(new[] { "Działka", "Pole z geometrii", rcn ? "Pole ewid. [ha]" : "" }, true, new SolidColorBrush(Color.FromRgb(243, 246, 250))));
            foreach (var d in dzialki)
            {
                tabela.Children.Add(OknoPodzialu.Wiersz(new[]
                {
                    d.Reszta ? $"{d.Numer}  (reszta)" : d.Numer,
                    d.PoleM2.ToString("0.00", ci) + " m²",
                    rcn ? d.PoleEwidHa?.ToString(wzorHa, ci) ?? "" : "",
                }, false));
            }
            tabela.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.FromRgb(210, 210, 210), 1), Margin = new Thickness(0, 3) });
            // Parcels without a register area count as 0; the sum is rounded to miejscaPola
            // places, e.g. 0.12344 + 0.5 with 4 places gives 0.6234.
            double poleEwid = dzialki.Sum(r => r.PoleEwidHa ?? 0);
            tabela.Children.Add(OknoPodzialu.Wiersz(
                new[]
                {
                    $"Razem ({dzialki.Count})",
                    dzialki.Sum(r => r.PoleM2).ToString("0.00", ci) + " m²",
                    rcn ? Math.Round(poleEwid, miejscaPola).ToString(wzorHa, ci) : "",
                }, true, null));
        }
        _wyrownanie.IsCheckedChanged += (_, _) => Odswiez();
        Odswiez();

        var przyciski = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8,
        };
        var wroc = new Button { Content = "Powrót do podziału" };
        var zatwierdz = new Button { Content = "Zatwierdź podział" };
        var podglad = new Button { Content = "Podgląd z możliwością wydruku" };
        var wycofaj = new Button { Content = "Wycofaj podział (cofnij)" };
        // Enter triggers the return to division, not approval.
        wroc.IsDefault = true;
        przyciski.Children.Add(wroc);
        przyciski.Children.Add(zatwierdz);
        przyciski.Children.Add(podglad);
        if (pokazPrzycWycofaj) przyciski.Children.Add(wycofaj);

        wroc.Click += (_, _) => Zamknij(DecyzjaPodsumowania.Wroc);
        // Preview leaves this window open and does nothing when no callback was passed.
        podglad.Click += async (_, _) =>
        {
            if (podgladWykazu is not null) await podgladWykazu(this);
        };
        zatwierdz.Click += (_, _) => Zamknij(DecyzjaPodsumowania.Zatwierdz);
        wycofaj.Click += async (_, _) =>
        {
            var potwierdzenie = new OknoPotwierdzenie(
                "Wycofać podział?",
                "Wyznaczone granice i punkty graniczne zostaną usunięte, a działka dzielona wróci do stanu sprzed podziału. "
                    + "Nic z tego podziału nie zostanie w warstwie.",
                "Wycofaj podział", "Wróć", false);
            // The window closes with Wycofaj only if the user confirms; declining leaves the
            // summary open.
            if (await potwierdzenie.Pokaz(this)) Zamknij(DecyzjaPodsumowania.Wycofaj);
        };

        KeyDown += (_, e) =>
        {
            if (e.Key != Avalonia.Input.Key.Escape) return;
            e.Handled = true;
            Zamknij(DecyzjaPodsumowania.Wroc);
        };
        // A close from the title bar or any Close outside Zamknij resets the decision to Wroc.
        Closing += (_, e) =>
        {
            if (!_zamykamy) _decyzja = DecyzjaPodsumowania.Wroc;
        };

        Content = new StackPanel
        {
            Margin = new Thickness(14), Spacing = 10,
            Children =
            {
                new Border
                {
                    BorderThickness = new Thickness(1), BorderBrush = Brushes.LightGray, CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(10, 8), Child = tabela,
                },
                _wyrownanie,
                przyciski,
            },
        };
    }

    /// <summary>Podsumowanie podziału działki <paramref name="dane"/> z przyciskiem wycofania.</summary>
    public OknoPodsumowaniaPodzialu(DaneDzialkiDzielonej dane, bool redukcja, IReadOnlyList<WierszProjektu> dzialki,
        bool wyrownanie, int miejscaPola, Func<Window, Task>? podgladWykazu)
        : this(dzialki, miejscaPola, "0." + new string('0', miejscaPola), true, podgladWykazu)
    { if (wyrownanie) _wyrownanie.IsChecked = true; }

    private void Zamknij(DecyzjaPodsumowania d)
    {
        _decyzja = d;
        _zamykamy = true;
        Close();
    }

    /// <summary>
    /// The task completes when the window closes; Decyzja is meaningful only after that.
    /// </summary>
    public Task Pokaz(Window wlasciciel) => ShowDialog(wlasciciel);
}
