/*
 * Shows a dialog that lists the loaded reference data sets from a DaneReferencyjne, with one grid
 * row per ZestawReferencyjny and a summary row above them that applies to every set. Each row
 * control writes directly into its set object and then calls the owner's refresh or redraw
 * callback. The summary checkboxes write one property into every set and then rebuild all rows.
 * Odbuduj first syncs the summary checkboxes through OdswiezZbiorczy and then recreates the rows
 * from scratch, while the _odswiezanieZbiorczego flag keeps the handlers from reacting to those
 * programmatic updates. The header, summary row and set rows all take their columns from Kolumny,
 * so they stay aligned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Okno „Dane referencyjne" — zestawy ładowane wyłącznie do oglądania.
///
/// Kolumny: widoczność, kolor własny, krycie, etykiety, aktywowanie, selekcja, usuń.
/// </summary>
public sealed class OknoDaneReferencyjne : Window
{
    /// <summary>
    /// ARGB value for Color.FromUInt32, used when no kolorBazy function is passed in and as the
    /// picker's starting colour for a set that has no colour of its own.
    /// </summary>
    private const uint DomyslnyKolor = 0xFFC00000u;

    private readonly DaneReferencyjne _dane;
    private readonly Action _odswiez;
    /// <summary>
    /// Used only after label changes; when the caller passes null it falls back to _odswiez (see
    /// the constructor).
    /// </summary>
    private readonly Action _przerysuj;
    /// <summary>
    /// Maps a set's Bazy to a colour and is called only by the summary "Wszystkim" button.
    /// </summary>
    private readonly Func<IReadOnlyList<Baza>, uint> _kolorBazy;
    private readonly StackPanel _wiersze = new() { Spacing = 2 };
    /// <summary>
    /// These are assigned in WierszWszystkie, which the constructor runs before the first Odbuduj,
    /// so OdswiezZbiorczy never sees them unset.
    /// </summary>
    private CheckBox _wszWidoczny;
    private CheckBox _wszEtykiety;
    private CheckBox _wszAktywowanie;
    private CheckBox _wszSelekcja;
    private readonly CheckBox _tylkoZmiany;
    /// <summary>
    /// True only while OdswiezZbiorczy is assigning IsChecked, so the summary and filter handlers
    /// return early instead of writing the value back into every set.
    /// </summary>
    private bool _odswiezanieZbiorczego;

    public OknoDaneReferencyjne(DaneReferencyjne dane, Action odswiez,
        Action? przerysuj = null, Func<IReadOnlyList<Baza>, uint>? kolorBazy = null)
    {
        _dane = dane;
        _odswiez = odswiez;
        _przerysuj = przerysuj ?? odswiez;
        _kolorBazy = kolorBazy ?? (_ => DomyslnyKolor);

        Title = "Dane referencyjne";
        Width = 1020;
        // The width is fixed and the height follows the content; the set rows cannot grow past the
        // ScrollViewer's MaxHeight of 420.
        SizeToContent = SizeToContent.Height;
        MinHeight = 200;
        CanResize = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // --- nagłówek ---
        var nagl = new Grid { ColumnDefinitions = Kolumny(), Margin = new Thickness(0, 0, 0, 4) };
        Dodaj(nagl, Tytul("Zestaw"), 0);
        Dodaj(nagl, Tytul("Obiektów"), 1);
        Dodaj(nagl, Tytul("Widoczny"), 2);
        Dodaj(nagl, Tytul("Kolor"), 3);
        Dodaj(nagl, Tytul("Krycie [%]"), 4);
        Dodaj(nagl, Tytul("Etykiety"), 5);
        Dodaj(nagl, Tytul("Aktywowanie"), 6);
        Dodaj(nagl, Tytul("Selekcja"), 7);

        var zamknij = new Button { Content = "Zamknij", Width = 100, HorizontalAlignment = HorizontalAlignment.Right };
        zamknij.Click += (_, _) => Close();

        var panel = new StackPanel { Margin = new Thickness(12), Spacing = 6 };
        panel.Children.Add(nagl);
        // The summary row is built here, before _tylkoZmiany exists, but OdswiezZbiorczy needs
        // both, and the first Odbuduj runs only at the end of the constructor.
        panel.Children.Add(WierszWszystkie());
        panel.Children.Add(new Border { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(0, 1, 0, 0), Margin = new Thickness(0, 2, 0, 2) });
        panel.Children.Add(new ScrollViewer { Content = _wiersze, MaxHeight = 420 });
        _tylkoZmiany = new CheckBox
        {
            Content = "Pokaż tylko obiekty zmienione, nowe i usunięte",
            IsChecked = _dane.TylkoZmiany,
        };
        ToolTip.SetTip(_tylkoZmiany,
            "Zestawem bywa własna praca wyeksportowana do GML-a. Wtedy po włączeniu widać na tle bieżących danych wyłącznie obiekty utworzone, zmienione i usunięte.");
        // The filter flag lives in _dane, so the owner is refreshed first, and then the rows and
        // the summary state are rebuilt.
        _tylkoZmiany.IsCheckedChanged += (_, _) =>
        {
            if (_odswiezanieZbiorczego) return;
            _dane.TylkoZmiany = _tylkoZmiany.IsChecked == true;
            _odswiez();
            Odbuduj();
        };
        panel.Children.Add(_tylkoZmiany);
        panel.Children.Add(new TextBlock
        {
            Text = "Dane referencyjne służą wyłącznie do oglądania — nie da się ich zmienić ani zapisać do pliku wychodzącego.",
            FontSize = 11, Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(zamknij);
        Content = panel;

        Odbuduj();
    }

    /// <summary>
    /// Nine pixel-width columns: indices 0–7 match the header titles and index 8 holds the row's
    /// unlabeled delete button.
    /// </summary>
    private static ColumnDefinitions Kolumny() =>
        new("260,80,80,70,130,80,100,80,80");

    private static TextBlock Tytul(string t) =>
        new() { Text = t, FontWeight = FontWeight.SemiBold, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };

    private static void Dodaj(Grid g, Control c, int kol)
    {
        Grid.SetColumn(c, kol);
        g.Children.Add(c);
    }

    // --- wiersz zbiorczy ---
    private Control WierszWszystkie()
    {
        var g = new Grid { ColumnDefinitions = Kolumny() };
        var etyk = new TextBlock
        {
            Text = "Wszystkie zestawy", FontStyle = FontStyle.Italic,
            Foreground = Brushes.DimGray, VerticalAlignment = VerticalAlignment.Center,
        };
        Dodaj(g, etyk, 0);
        // Visibility changes call _odswiez, label changes call _przerysuj, and activation and
        // selection pass an empty action, so they only update the sets and rebuild the rows.
        _wszWidoczny = ZrobZbiorczy(g, 2, "Widoczność wszystkich zestawów naraz.",
            z => z.Widoczny, (z, v) => z.Widoczny = v, _odswiez);

        var kolor = new Button
        {
            Content = "Wszystkim", Padding = new Thickness(6, 2),
            Margin = new Thickness(0, 0, 8, 0),
        };
        ToolTip.SetTip(kolor, "Nadaje każdemu zestawowi kolor domyślny jego bazy; powtórne kliknięcie zdejmuje narzucenie.");
        // This is a toggle: colours are cleared only when every set already has one, and otherwise
        // each set gets its base colour, which also overwrites colours chosen by hand. For
        // example, with three sets of which two are coloured, one click colours all three and a
        // second click clears all three.
        kolor.Click += (_, _) =>
        {
            if (_dane.Pusty) return;
            var zdjac = _dane.Zestawy.All(z => z.Kolor != null);
            foreach (var z in _dane.Zestawy)
                z.Kolor = zdjac ? null : _kolorBazy(z.Bazy);
            _odswiez();
            Odbuduj();
        };
        Dodaj(g, kolor, 3);

        _wszEtykiety = ZrobZbiorczy(g, 5, "Opisy doczepiane we wszystkich zestawach naraz.",
            z => z.Etykiety, (z, v) => z.Etykiety = v, _przerysuj);
        _wszAktywowanie = ZrobZbiorczy(g, 6, "Możliwość oznaczania aktywnego obiektu we wszystkich zestawach naraz.",
            z => z.Aktywowanie, (z, v) => z.Aktywowanie = v, () => { });
        _wszSelekcja = ZrobZbiorczy(g, 7, "Możliwość oznaczania bloku we wszystkich zestawach naraz.",
            z => z.Selekcja, (z, v) => z.Selekcja = v, () => { });

        // Krycie nie ma zbiorczego — różne zestawy bywają potrzebne jako mocno, czytelnie
        // albo jako bardzo lekko. Jedno pokrętło dla wszystkich wyrównałoby wyraźny kontrast
        // między obrazem a danymi referencyjnymi.
        return g;
    }

    /// <summary>
    /// A summary checkbox is ticked only when every set has that flag on; with no sets, all four
    /// are disabled and unticked.
    /// </summary>
    private void OdswiezZbiorczy()
    {
        _odswiezanieZbiorczego = true;
        try
        {
            var jest = !_dane.Pusty;
            foreach (var cb in new[] { _wszWidoczny, _wszEtykiety, _wszAktywowanie, _wszSelekcja })
            {
                cb.IsEnabled = jest;
                // The property to read is chosen by comparing the checkbox reference against the
                // four fields, in the same order as the array above.
                cb.IsChecked = jest && _dane.Zestawy.All(z =>
                    cb == _wszWidoczny ? z.Widoczny
                    : cb == _wszEtykiety ? z.Etykiety
                    : cb == _wszAktywowanie ? z.Aktywowanie
                    : z.Selekcja);
            }
            // The filter is enabled only when at least one set reports changes, but its tick
            // always mirrors _dane.TylkoZmiany, even while disabled.
            _tylkoZmiany.IsEnabled = jest && _dane.Zestawy.Any(z => z.MaZmiany);
            _tylkoZmiany.IsChecked = _dane.TylkoZmiany;
        }
        finally { _odswiezanieZbiorczego = false; }
    }

    // --- wiersze zestawów ---
    private void Odbuduj()
    {
        // The summary is synced before the rows are cleared, so it is correct even on the early
        // return for an empty collection.
        OdswiezZbiorczy();
        _wiersze.Children.Clear();
        if (_dane.Pusty)
        {
            _wiersze.Children.Add(new TextBlock
            {
                Text = "Nie wczytano żadnego zestawu.", Foreground = Brushes.DimGray, Margin = new Thickness(0, 6, 0, 6),
            });
            return;
        }
        // A copy of the set list is enumerated, and a new row is built for each set.
        foreach (var z in _dane.Zestawy.ToList())
            _wiersze.Children.Add(Wiersz(z));
    }

    private Control Wiersz(ZestawReferencyjny z)
    {
        var g = new Grid { ColumnDefinitions = Kolumny() };

        // The tooltip shows the file and the bases, with a dash when the set has no bases.
        var alias = new TextBox { Text = z.Alias, Margin = new Thickness(0, 0, 8, 0) };
        // Plik i bazy jako podpowiedź, zamiast jako osobne kolumny.
        ToolTip.SetTip(alias,
            $"Plik: {z.Plik}\nBazy: {(z.Bazy.Count == 0 ? "—" : string.Join(", ", z.Bazy))}");
        // The alias is committed only when focus leaves the box; empty or whitespace-only text
        // restores the previous alias instead of saving it.
        alias.LostFocus += (_, _) =>
        {
            var t = alias.Text?.Trim();
            if (!string.IsNullOrEmpty(t)) z.Alias = t; else alias.Text = z.Alias;
        };
        Dodaj(g, alias, 0);

        Dodaj(g, new TextBlock
        {
            Text = z.Liczba.ToString(), VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 16, 0),
        }, 1);

        var widoczny = new CheckBox { IsChecked = z.Widoczny, VerticalAlignment = VerticalAlignment.Center };
        // A single-row change refreshes the owner and the summary but does not rebuild the rows,
        // so this checkbox keeps its own state.
        widoczny.IsCheckedChanged += (_, _) =>
        {
            z.Widoczny = widoczny.IsChecked == true;
            _odswiez();
            OdswiezZbiorczy();
        };
        Dodaj(g, widoczny, 2);

        // Kolor — przycisk z próbką.
        var probka = new Border { Width = 44, Height = 20, CornerRadius = new CornerRadius(3),
                                  BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1),
                                  VerticalAlignment = VerticalAlignment.Center };
        void OdswiezProbke()
        {
            // A transparent swatch means the set has no colour of its own.
            probka.Background = z.Kolor is { } k
                ? new SolidColorBrush(Color.FromUInt32(k))
                : Brushes.Transparent;
        }
        OdswiezProbke();
        var kolorPrzycisk = new Button { Content = probka, Padding = new Thickness(2), Margin = new Thickness(0, 0, 8, 0) };
        ToolTip.SetTip(kolorPrzycisk, "Kolor narzucony całemu zestawowi. „Kolor domyślny” wraca do kolorów z konfiguracji znaków.");
        kolorPrzycisk.Click += async (_, _) =>
        {
            // If the dialog is cancelled, nothing changes; if it returns with Zdjac set, the set's
            // own colour is removed instead of replaced.
            var ok = new OknoKolor(z.Kolor ?? DomyslnyKolor, true, false, "Kolor domyślny");
            if (!await ok.Pokaz(this)) return;
            z.Kolor = ok.Zdjac ? null : ok.Kolor;
            OdswiezProbke();
            _odswiez();
        };
        Dodaj(g, kolorPrzycisk, 3);

        // Krycie is stored as a fraction and shown as a percentage from 10 to 100 in steps of 5;
        // for example, 0.35 is shown as 35.
        var krycie = new NumericUpDown
        {
            Minimum = 10, Maximum = 100, Increment = 5, FormatString = "0",
            Value = (decimal)Math.Round(z.Krycie * 100),
            Width = 120, HorizontalContentAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 8, 0),
        };
        krycie.ValueChanged += (_, _) =>
        {
            // An empty field counts as 100, so opacity becomes 1.0; a value of 45 is stored as
            // 0.45.
            z.Krycie = (double)(krycie.Value ?? 100) / 100.0;
            _odswiez();
        };
        Dodaj(g, krycie, 4);

        var etykiety = new CheckBox { IsChecked = z.Etykiety, VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(etykiety, "Opisy doczepiane zestawu — rzędne i etykiety z prezentacji graficznej.");
        etykiety.IsCheckedChanged += (_, _) =>
        {
            z.Etykiety = etykiety.IsChecked == true;
            _przerysuj();
            OdswiezZbiorczy();
        };
        Dodaj(g, etykiety, 5);

        var aktywowanie = new CheckBox { IsChecked = z.Aktywowanie, VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(aktywowanie, "Czy obiekt z tego zestawu może zostać obiektem aktywnym.");
        // Activation and selection only change the set and the summary; nothing is redrawn or
        // refreshed.
        aktywowanie.IsCheckedChanged += (_, _) =>
        {
            z.Aktywowanie = aktywowanie.IsChecked == true;
            OdswiezZbiorczy();
        };
        Dodaj(g, aktywowanie, 6);

        var selekcja = new CheckBox { IsChecked = z.Selekcja, VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(selekcja, "Czy obiekt z tego zestawu może wejść do bloku.");
        selekcja.IsCheckedChanged += (_, _) =>
        {
            z.Selekcja = selekcja.IsChecked == true;
            OdswiezZbiorczy();
        };
        Dodaj(g, selekcja, 7);

        var usun = new Button { Content = "Usuń", Padding = new Thickness(8, 2) };
        // Odbuduj runs before the owner refresh; it drops this row, recomputes the summary, and
        // shows the "none loaded" text once the last set is gone.
        usun.Click += (_, _) =>
        {
            _dane.Usun(z);
            Odbuduj();
            _odswiez();
        };
        Dodaj(g, usun, 8);

        return g;
    }

    // --- pomocnicze, używane przez wiersz zbiorczy ---
    private CheckBox ZrobZbiorczy(Grid g, int kolumna, string podpowiedz,
        Func<ZestawReferencyjny, bool> czyta, Action<ZestawReferencyjny, bool> pisze,
        Action poZmianie)
    {
        var cb = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(cb, podpowiedz);
        cb.IsCheckedChanged += (_, _) =>
        {
            // This returns early during OdswiezZbiorczy's own updates and when no sets exist, so a
            // disabled or programmatic change writes nothing.
            if (_odswiezanieZbiorczego || _dane.Pusty) return;
            var v = cb.IsChecked == true;
            foreach (var z in _dane.Zestawy)
                pisze(z, v);
            poZmianie();
            // The rebuild makes every row checkbox show the new value, and its OdswiezZbiorczy
            // call re-sets this checkbox under the guard.
            Odbuduj();
        };
        Dodaj(g, cb, kolumna);
        return cb;
    }

    /// <summary>Pokazuje okno.</summary>
    public async System.Threading.Tasks.Task Pokaz(Window wlasciciel) => await ShowDialog(wlasciciel);
}
