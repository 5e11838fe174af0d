/*
 * Edits the land-use class rows of a parcel: OFU, OZU, OZK and area in hectares. `Wczytaj` copies
 * the rows and the optional comparison set (the canon), so edits never touch the caller's objects;
 * the caller reads them through `Zmienione`. Every edit goes through `Zmiana`, which marks the
 * rows changed, rebuilds the whole table in `Buduj` and calls `Zmieniono`. Area arithmetic for
 * plus/minus and transfers is done in whole units of 10^-Miejsca ha, where `Miejsca` is derived
 * from the host's precision text. The host supplies `PoleEwidencyjne`, `Dokladnosc` and `Przelicz`
 * as callbacks. `Bledy` only reports problems and changes nothing.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Klasoużytki działki w oknie atrybutów: wiersze OFU, OZU, OZK i powierzchnia [ha], suma wobec pola
/// ewidencyjnego, dodawanie i odejmowanie wartości (<see cref="OknoZmianyWartosci"/>), przenoszenie powierzchni
/// (<see cref="OknoPrzeniesPowierzchnie"/>), rozliczenie z geometrii (<see cref="Przelicz"/>) i domknięcie do pola.
/// Wiersze różne od kanonu (poprzedniej wersji działki) są wyróżnione.
/// </summary>
public sealed class PanelKlasouzytkow : UserControl
{
    /// <summary>
    /// Formats the m² values in the report with a dot regardless of the system locale.
    /// </summary>
    private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;
    /// <summary>
    /// Background of rows that differ from the canon.
    /// </summary>
    private static readonly IBrush TloZmiany = new SolidColorBrush(Color.FromRgb(255, 249, 219));
    /// <summary>
    /// Null types, or types with no allowed values, get a free text box instead of a list.
    /// </summary>
    private readonly TypAtrybutu? _ofu, _ozu, _ozk;
    private readonly StackPanel _tabela = new() { Spacing = 2 };
    private readonly TextBlock _suma = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray };
    private readonly StackPanel _przyciski = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
    private List<Klasouzytek> _wiersze = [];
    /// <summary>
    /// Null means no comparison, so no row is highlighted.
    /// </summary>
    private List<Klasouzytek>? _kanon;
    /// <summary>
    /// `_podglad` is never cleared in this class, so once set, `Blokuj` cannot enable editing
    /// again.
    /// </summary>
    private bool _edytowalne, _podglad, _zmienione;

    /// <summary>Pole ewidencyjne działki [ha] (tekst z pola okna).</summary>
    public Func<string> PoleEwidencyjne { get; set; } = () => "";
    /// <summary>Dokładność reprezentacji pola (tekst z pola okna).</summary>
    public Func<string> Dokladnosc { get; set; } = () => "";
    /// <summary>Wołane po każdej zmianie klasoużytków.</summary>
    public Action? Zmieniono { get; set; }
    /// <summary>Rozliczenie klasoużytków z geometrii działki i konturów.</summary>
    public Func<RozliczenieKlasouzytkow.Wynik>? Przelicz { get; set; }

    /// <summary>Klasoużytki po zmianach; null — bez zmian.</summary>
    public IReadOnlyList<Klasouzytek>? Zmienione => _zmienione ? _wiersze : null;

    /// <summary>
    /// Recomputed on every read from the current precision text.
    /// </summary>
    private int Miejsca => KlasouzytkiDzialki.MiejscaDlaDokladnosci(Dokladnosc());

    public PanelKlasouzytkow(TypAtrybutu? ofu, TypAtrybutu? ozu, TypAtrybutu? ozk)
    {
        (_ofu, _ozu, _ozk) = (ofu, ozu, ozk);
        Button Przycisk(string napis, string podpowiedz, Func<Task> akcja)
        {
            var b = new Button { Content = napis, Padding = new Thickness(8, 2) };
            ToolTip.SetTip(b, podpowiedz);
            b.Click += async (_, _) => await akcja();
            return b;
        }
        _przyciski.Children.Add(Przycisk("Dodaj", "Nowy wiersz klasoużytku.", () =>
        {
            _wiersze.Add(new Klasouzytek());
            Zmiana();
            return Task.CompletedTask;
        }));
        _przyciski.Children.Add(Przycisk("Przenieś powierzchnię…", "Przeniesienie części powierzchni między pozycjami — suma się nie zmienia.", Przenies));
        _przyciski.Children.Add(Przycisk("Z geometrii", "Powierzchnie pozycji z przecięcia działki z konturami klasyfikacyjnymi i użytków.", ZGeometrii));
        _przyciski.Children.Add(Przycisk("Do pola", "Domyka powierzchnie proporcjonalnie do pola ewidencyjnego.", RozliczDoPola));
        Content = new StackPanel
        {
            Spacing = 4, Margin = new Thickness(0, 10, 0, 0),
            Children =
            {
                new TextBlock { Text = "Klasoużytki", FontWeight = FontWeight.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(80, 90, 160)) },
                _tabela, _suma, _przyciski,
            },
        };
    }

    /// <summary>Wczytuje klasoużytki działki i kanon do porównania (null — bez porównania).</summary>
    public void Wczytaj(IReadOnlyList<Klasouzytek> wiersze, IReadOnlyList<Klasouzytek>? kanon)
    {
        // Copies each row so edits stay inside the panel, and resets the change flag.
        _wiersze = wiersze.Select(Kopia).ToList();
        _kanon = kanon?.Select(Kopia).ToList();
        _zmienione = false;
        Buduj();
    }

    /// <summary>Pozwala (<paramref name="edytowalne"/>) albo zabrania edycji.</summary>
    public void Blokuj(bool edytowalne)
    {
        // Read-only preview mode overrides any request to enable editing.
        _edytowalne = edytowalne && !_podglad;
        Buduj();
    }

    /// <summary>Sam podgląd — bez edycji na stałe (wersja archiwalna).</summary>
    public void TylkoPodglad()
    {
        _podglad = true;
        _edytowalne = false;
        Buduj();
    }

    /// <summary>Pole ewidencyjne albo dokładność się zmieniły — nowa suma.</summary>
    public void PoleZmienione() => PokazSume();

    /// <summary>Czy da się domknąć klasoużytki do pola ewidencyjnego.</summary>
    public bool MoznaRozliczyc() => _edytowalne && _wiersze.Any(w => w.PowierzchniaLiczba > 0) && PoleHa() is > 0;

    /// <summary>Domyka powierzchnie proporcjonalnie do pola ewidencyjnego.</summary>
    public Task RozliczDoPola()
    {
        // The button and any external call do nothing unless editing is allowed, some row has a
        // positive area and the registered area parses as positive.
        if (!MoznaRozliczyc()) return Task.CompletedTask;
        // A row with an unparsed area takes part with 0 ha.
        var pozycje = _wiersze.Select(w => new PozycjaRozliczenia(w.Oznaczenie, w.PowierzchniaLiczba ?? 0)).ToList();
        // The result is read by index below, so it must come back in the same order and count as
        // `pozycje`.
        var domkniete = RozliczenieKlasouzytkow.DomknijDoPola(pozycje, PoleHa()!.Value, Miejsca);
        for (int i = 0; i < _wiersze.Count; i++)
            _wiersze[i].Powierzchnia = RozliczenieKlasouzytkow.Ha(domkniete[i].PoleHa, Miejsca);
        Zmiana();
        return Task.CompletedTask;
    }

    /// <summary>Błędy klasoużytków: puste oznaczenia, złe powierzchnie, wartości spoza słownika, suma różna od pola.</summary>
    public List<string> Bledy()
    {
        var bledy = new List<string>();
        int miejsca = Miejsca;
        for (int i = 0; i < _wiersze.Count; i++)
        {
            var w = _wiersze[i];
            // Rows are numbered from 1 in the messages.
            string nr = $"wiersz {i + 1}";
            // OFU is required; OZU and OZK may be empty.
            if (w.OFU.Trim().Length == 0) bledy.Add(nr + ": brak OFU");
            // A value is checked against the dictionary only when the value is non-empty and its
            // type has allowed values.
            foreach (var (typ, wart, nazwa) in new[] { (_ofu, w.OFU, "OFU"), (_ozu, w.OZU, "OZU"), (_ozk, w.OZK, "OZK") })
                if (wart.Length > 0 && typ?.DoWyboru() is { Count: > 0 } dozwolone && !dozwolone.Contains(wart))
                    bledy.Add($"{nr}: {nazwa} „{wart}” spoza słownika");
            // Null, zero and negative areas fail. Otherwise, decimal digits after a comma or dot
            // are counted: with 4 places, "1,2345" becomes "1.2345", giving 6 - 1 - 1 = 4 digits,
            // which passes, while "1.23456" gives 5 and is reported.
            if (w.PowierzchniaLiczba is not > 0) bledy.Add(nr + ": powierzchnia musi być liczbą dodatnią [ha]");
            else if (w.Powierzchnia.Trim().Replace(',', '.') is var t && t.Contains('.') && t.Length - t.IndexOf('.') - 1 > miejsca)
                bledy.Add($"{nr}: powierzchnia ma więcej niż {miejsca} miejsc po przecinku");
        }
        // Duplicate designations are counted once per group; empty designations are skipped.
        foreach (var g in _wiersze.GroupBy(w => w.Oznaczenie).Where(g => g.Key.Length > 0 && g.Count() > 1))
            bledy.Add($"oznaczenie {g.Key} powtarza się ({g.Count()}×)");
        // The sum is compared only when there are rows and the registered area parses.
        if (_wiersze.Count > 0 && PoleHa() is { } pole)
        {
            double suma = Math.Round(_wiersze.Sum(w => w.PowierzchniaLiczba ?? 0), miejsca);
            // Both values are rounded to `Miejsca` places, and the tolerance is half a unit. With
            // 4 places the tolerance is 0.00005, so 1.2345 against 1.2346 differs by 0.0001 and is
            // reported.
            if (Math.Abs(suma - Math.Round(pole, miejsca)) > Math.Pow(10, -miejsca) / 2)
                bledy.Add($"suma powierzchni {RozliczenieKlasouzytkow.Ha(suma, miejsca)} ha różni się od pola ewidencyjnego {RozliczenieKlasouzytkow.Ha(pole, miejsca)} ha");
        }
        return bledy;
    }

    /// <summary>
    /// A nullable result; the sum text, the closing step and the sum check skip the area when it is
    /// null.
    /// </summary>
    private double? PoleHa() => Widzety.Liczba(PoleEwidencyjne());

    private static Klasouzytek Kopia(Klasouzytek k) => new() { OFU = k.OFU, OZU = k.OZU, OZK = k.OZK, Powierzchnia = k.Powierzchnia };

    /// <summary>
    /// The single path for every edit, so the change flag, the rebuilt table and the host callback
    /// stay in step.
    /// </summary>
    private void Zmiana()
    {
        _zmienione = true;
        Buduj();
        Zmieniono?.Invoke();
    }

    private void PokazSume()
    {
        int miejsca = Miejsca;
        // Rows with an unparsed area add 0 to the displayed sum.
        double suma = _wiersze.Sum(w => w.PowierzchniaLiczba ?? 0);
        _suma.Text = $"Suma: {RozliczenieKlasouzytkow.Ha(suma, miejsca)} ha"
            + (PoleHa() is { } pole ? $"   ·   pole ewidencyjne: {RozliczenieKlasouzytkow.Ha(pole, miejsca)} ha" : "");
    }

    private Control Pole(TypAtrybutu? typ, string wartosc, Action<string> zapisz, double szer)
    {
        if (typ?.DoWyboru() is { Count: > 0 } dozwolone)
        {
            // The leading empty entry lets the user clear the value.
            var lista = dozwolone.Prepend("").ToList();
            // A stored value outside the dictionary is appended so it still shows, and `Bledy`
            // reports it.
            if (wartosc.Length > 0 && !lista.Contains(wartosc)) lista.Add(wartosc);
            var cb = new ComboBox { ItemsSource = lista, SelectedIndex = lista.IndexOf(wartosc), Width = szer, IsEnabled = _edytowalne };
            // Compares against the value at build time; this stays current because every change
            // rebuilds the row.
            cb.SelectionChanged += (_, _) => { if (cb.SelectedItem is string s && s != wartosc) { zapisz(s); Zmiana(); } };
            return cb;
        }
        var tb = new TextBox { Text = wartosc, Width = szer, IsReadOnly = !_edytowalne };
        // Commits on focus loss rather than on each keystroke, with the text trimmed.
        tb.LostFocus += (_, _) => { var s = (tb.Text ?? "").Trim(); if (s != wartosc) { zapisz(s); Zmiana(); } };
        return tb;
    }

    private void Buduj()
    {
        // The table is rebuilt from scratch each time, so row controls and their captured indexes
        // never go stale.
        _tabela.Children.Clear();
        _przyciski.IsVisible = !_podglad;
        foreach (var b in _przyciski.Children) b.IsEnabled = _edytowalne;
        var naglowek = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // Header widths match the field widths used for each row below.
        foreach (var (t, s) in new[] { ("OFU", 90.0), ("OZU", 90.0), ("OZK", 70.0), ("powierzchnia [ha]", 110.0) })
            naglowek.Children.Add(new TextBlock { Text = t, Width = s, Foreground = Brushes.DimGray, FontSize = 11 });
        _tabela.Children.Add(naglowek);
        if (_wiersze.Count == 0) _tabela.Children.Add(Widzety.Objasnienie("— brak klasoużytków —"));
        for (int i = 0; i < _wiersze.Count; i++)
        {
            var w = _wiersze[i];
            // A copy of the loop index for the handlers; it is valid because removing a row
            // triggers a rebuild.
            int nr = i;
            var wiersz = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            wiersz.Children.Add(Pole(_ofu, w.OFU, v => w.OFU = v, 90));
            wiersz.Children.Add(Pole(_ozu, w.OZU, v => w.OZU = v, 90));
            wiersz.Children.Add(Pole(_ozk, w.OZK, v => w.OZK = v, 70));
            wiersz.Children.Add(Pole(null, w.Powierzchnia, v => w.Powierzchnia = v, 110));
            if (!_podglad)
            {
                foreach (var (napis, dodaj) in new[] { ("+", true), ("−", false) })
                {
                    var b = new Button { Content = napis, Padding = new Thickness(8, 0), IsEnabled = _edytowalne };
                    ToolTip.SetTip(b, dodaj ? "Dodaj wartość do pozycji" : "Odejmij wartość od pozycji");
                    b.Click += async (_, _) => await ZmienWartosc(nr, dodaj);
                    wiersz.Children.Add(b);
                }
                var usun = new Button { Content = "✕", Padding = new Thickness(8, 0), IsEnabled = _edytowalne };
                ToolTip.SetTip(usun, "Usuń wiersz");
                usun.Click += (_, _) => { _wiersze.RemoveAt(nr); Zmiana(); };
                wiersz.Children.Add(usun);
            }
            // A row is highlighted when no canon row has the same designation and the same trimmed
            // area text; the comparison is on text, so "1.5" and "1.50" count as different.
            bool inny = _kanon is not null && !_kanon.Any(k => k.Oznaczenie == w.Oznaczenie && k.Powierzchnia.Trim() == w.Powierzchnia.Trim());
            _tabela.Children.Add(new Border { Background = inny ? TloZmiany : Brushes.Transparent, Child = wiersz });
        }
        PokazSume();
    }

    private async Task ZmienWartosc(int nr, bool dodaj)
    {
        // The dialog needs a host window; without one the click does nothing.
        if (TopLevel.GetTopLevel(this) is not Window okno) return;
        var o = new OknoZmianyWartosci(_wiersze[nr], Miejsca, dodaj);
        await o.Pokaz(okno);
        // A null result means the dialog was cancelled.
        if (o.Wynik is not { } u) return;
        double krok = Math.Pow(10, -Miejsca);
        // Converts the area to whole units to avoid floating drift. With 4 places, krok = 0.0001
        // and 1.2345 ha gives 12345; adding u = 100 gives 12445 × 0.0001 = 1.2445 ha.
        long ma = (long)Math.Round((_wiersze[nr].PowierzchniaLiczba ?? 0) / krok);
        _wiersze[nr].Powierzchnia = RozliczenieKlasouzytkow.Ha((ma + u) * krok, Miejsca);
        Zmiana();
    }

    private async Task Przenies()
    {
        // No-op without a host window or with no rows.
        if (TopLevel.GetTopLevel(this) is not Window okno || _wiersze.Count == 0) return;
        var o = new OknoPrzeniesPowierzchnie(_wiersze, 0, Miejsca);
        await o.Pokaz(okno);
        if (o.Wynik is not { } w) return;
        double krok = Math.Pow(10, -Miejsca);
        long Jedn(Klasouzytek k) => (long)Math.Round((k.PowierzchniaLiczba ?? 0) / krok);
        var zrodlo = _wiersze[w.zrodlo];
        // A negative target index means a new row with the source's codes and 0 ha, appended to
        // the list.
        var cel = w.cel >= 0 ? _wiersze[w.cel] : new Klasouzytek { OFU = zrodlo.OFU, OZU = zrodlo.OZU, OZK = zrodlo.OZK, Powierzchnia = "0" };
        if (w.cel < 0) _wiersze.Add(cel);
        // The total is preserved: with 12345 and 5000 units and ile = 345, the rows become 12000
        // and 5345.
        zrodlo.Powierzchnia = RozliczenieKlasouzytkow.Ha((Jedn(zrodlo) - w.ile) * krok, Miejsca);
        cel.Powierzchnia = RozliczenieKlasouzytkow.Ha((Jedn(cel) + w.ile) * krok, Miejsca);
        Zmiana();
    }

    /// <summary>Powierzchnie z rozliczenia geometrii: pozycje o tym samym oznaczeniu dostają pole z rozliczenia.</summary>
    private async Task ZGeometrii()
    {
        if (Przelicz is null || TopLevel.GetTopLevel(this) is not Window okno) return;
        RozliczenieKlasouzytkow.Wynik wynik;
        // A failure is logged and shown in the sum line, and the rows stay as they were.
        try { wynik = Przelicz(); }
        catch (Exception ex) { Diagnostyka.Loguj(ex, "Rozliczenie klasoużytków"); _suma.Text = "Rozliczenie nie powiodło się: " + ex.Message; return; }
        var bezPary = new List<string>();
        foreach (var p in wynik.Pozycje)
        {
            // Only the first row with a matching designation is updated; later duplicates keep
            // their areas.
            var w = _wiersze.FirstOrDefault(x => x.Oznaczenie == p.Oznaczenie);
            // Positions from the geometry with no matching row are listed in the report instead of
            // being added.
            if (w is null) { bezPary.Add($"{p.Oznaczenie} {RozliczenieKlasouzytkow.Ha(p.PoleHa, Miejsca)} ha"); continue; }
            w.Powierzchnia = RozliczenieKlasouzytkow.Ha(p.PoleHa, Miejsca);
        }
        // Runs even when nothing matched, so the rows count as changed after any successful
        // calculation.
        Zmiana();
        var raport = $"Z geometrii: {string.Join(", ", wynik.Pozycje.Select(p => $"{p.Oznaczenie} {RozliczenieKlasouzytkow.Ha(p.PoleHa, Miejsca)}"))} ha; " +
                     $"suma {RozliczenieKlasouzytkow.Ha(wynik.SumaHa, Miejsca)} ha wobec {RozliczenieKlasouzytkow.Ha(wynik.PoleOdniesieniaHa, Miejsca)} ha, " +
                     $"różnica {wynik.RoznicaM2.ToString("0.00", Ci)} m² (dopuszczalna {wynik.OdchylkaDopuszczalnaM2.ToString("0.00", Ci)} m²)" +
                     (wynik.RoznicaDopuszczalna ? "." : " — PRZEKRACZA odchyłkę.");
        if (bezPary.Count > 0)
            raport += "\n\nPozycje z geometrii bez wiersza (dodaj je ręcznie): " + string.Join(", ", bezPary) + ".";
        // The report is shown in a modal text window after the rows are updated.
        await OknoTekstu.Pokaz(okno, "Klasoużytki z geometrii", raport);
    }
}
