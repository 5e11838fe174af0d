/*
 * Event handlers for the print-layout window. Selection, keyboard and button events change the
 * current composition `_k` or its selected element, then call the same chain of refresh methods.
 * These are `Zmieniono`, `PokazWlasciwosci`, and, where needed, `OdswiezRamki` and
 * `ZaplanujPodglad`. The flags `_wStronie` and `_wykazUstawiany` make handlers ignore selection
 * events while those flags are set. Paired colour getters and setters are passed to `WyborKoloru`,
 * which builds a pointer handler that opens the colour dialog for the selected element.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

public sealed partial class OknoKreatorWydruku : Window
{
    private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;
    private static readonly IBrush KolorRamki = new SolidColorBrush(Color.FromRgb(0, 116, 224));
    private static readonly IBrush KolorWybranej = new SolidColorBrush(Color.FromRgb(224, 0, 127));
    private static readonly IBrush TloPulpitu = new SolidColorBrush(Color.FromRgb(214, 218, 222));
    private static readonly IBrush TloPodpisu = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255));

    /// <summary>
    /// Role names become sections through `SekcjeOperatu.PoRoli`, and `OfType` drops any role that
    /// gives no section. `SekcjaZmieniona` reads this list by the `_sekcja` combo's index, so that
    /// combo's item order is expected to match this list.
    /// </summary>
    private static readonly IReadOnlyList<SekcjaOperatu> SekcjeKompozycji = new[]
        {
            "osnowa-pomiarowa", "mapa-porownania-operat", "szkic-pomiarowy",
            "szkic-egib", "mapa-do-celow-prawnych", "szkic-klasyfikacyjny",
        }
        .Select(r => SekcjeOperatu.PoRoli(r))
        .OfType<SekcjaOperatu>()
        .ToList();

    private async void UWynik(object? nadawca, RoutedEventArgs e) => await Wynik();

    private void TrybZmieniony(object? nadawca, SelectionChangedEventArgs e)
    {
        // Returns early while `_wStronie` is set, so mode changes raised in that state leave the
        // composition untouched.
        if (_wStronie)
            return;
        // Mode index 1 ties the composition to a section. It reuses the last section the user
        // picked, or else the first one. Every other mode, or an empty section list, stores an
        // empty string.
        _k.DoSekcji = _tryb.SelectedIndex == 1 && SekcjeKompozycji.Count > 0
            ? _ostatniaSekcja ?? SekcjeKompozycji[0].Rola
            : "";
        Zmieniono();
        PokazSekcje();
    }

    private void SekcjaZmieniona(object? nadawca, SelectionChangedEventArgs e)
    {
        if (_wStronie || _sekcja.SelectedIndex < 0 || _sekcja.SelectedIndex >= SekcjeKompozycji.Count)
            return;
        // The chained assignment also keeps the role in `_ostatniaSekcja`, so switching the mode
        // away and back restores this section.
        _k.DoSekcji = _ostatniaSekcja = SekcjeKompozycji[_sekcja.SelectedIndex].Rola;
        Zmieniono();
        PokazSekcje();
    }

    private void KompozycjaZmieniona(object? nadawca, SelectionChangedEventArgs e)
    {
        if (_wStronie || _kompozycje.SelectedIndex < 0 || _kompozycje.SelectedIndex >= _lista.Count)
            return;
        // `_k` becomes the list item itself, not a copy. Setting `_wybrany` to -1 drops an element
        // index that belonged to the previous composition.
        _k = _lista[_kompozycje.SelectedIndex];
        _nazwaKompozycji.Text = _k.Nazwa;
        _wybrany = -1;
        OdswiezWszystko();
    }

    private void ZmienNazwe(object? nadawca, RoutedEventArgs e) => ZmienNazweKompozycji();

    private void KlawiaturaNazwyKompozycji(object? nadawca, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            ZmienNazweKompozycji();
    }

    private void FormatZmieniony(object? nadawca, SelectionChangedEventArgs e)
    {
        if (!_wStronie)
            UstawKartke();
    }

    private void OrientacjaZmieniona(object? nadawca, SelectionChangedEventArgs e)
    {
        if (!_wStronie)
            UstawKartke();
    }

    private void Odswiez(object? n, RoutedEventArgs e) => Odswiez();

    private void WykazZmieniony(object? n, SelectionChangedEventArgs e)
    {
        // Ignores changes while `_wykazUstawiany` is set and when the list has no selection (index
        // -1).
        if (_wykazUstawiany || _wykaz.SelectedIndex < 0)
            return;
        // The list shows elements in reverse order, topmost first. With 5 elements, list index 0
        // maps to element 4.
        _wybrany = _k.Elementy.Count - 1 - _wykaz.SelectedIndex;
        _wObsludzeWykazu = true;
        try {
            OdswiezRamki();
            PokazWlasciwosci();
        } finally {
            _wObsludzeWykazu = false;
        }
    }

    private void PowierzchniaZmieniona(object? n, SizeChangedEventArgs e) => Przeskaluj();
    private void KoniecZwloki(object? n, EventArgs e)
    {
        // Stopping the timer before refreshing makes each scheduled preview fire once.
        _zwloka.Stop();
        OdswiezPodglad();
    }

    /// <summary>
    /// Only schedules the preview through the delay timer instead of redrawing at once.
    /// </summary>
    private void Odswiezanie(object? n, EventArgs e) => ZaplanujPodglad();

    private void Klawiatura(object? nadawca, KeyEventArgs e)
    {
        // Delete is ignored while a `TextBox` has focus, so removing typed characters does not
        // also delete the element.
        if (e.Key == Key.Delete && FocusManager?.GetFocusedElement() is not TextBox)
            UsunWybrany();
        if (e.Key == Key.F5 && e.KeyModifiers == KeyModifiers.None)
        {
            e.Handled = true;
            Odswiez();
        }
        // Only Ctrl alone or Meta alone matches, so Ctrl+Shift+S does not save. The save task is
        // started and not awaited.
        if (e.Key == Key.S && (e.KeyModifiers == KeyModifiers.Control || e.KeyModifiers == KeyModifiers.Meta))
        {
            e.Handled = true;
            _ = ZapiszProjekt();
        }
    }

    private void Strzalki(object? n, KeyEventArgs e)
    {
        // Acts only on keys no earlier handler consumed, and marks the key handled only when
        // `PrzesunStrzalka` reports it moved something.
        if (!e.Handled && PrzesunStrzalka(e.Key, e.KeyModifiers))
            e.Handled = true;
    }

    internal static MenuItem Pozycja(string naglowek, Action akcja, string? podpowiedz = null)
    {
        var p = new MenuItem { Header = naglowek };
        p.Click += (_, _) => akcja();
        // The tooltip is attached only when a hint text is given.
        if (podpowiedz != null)
            ToolTip.SetTip(p, podpowiedz);
        return p;
    }

    /// <summary>
    /// Map `i` sits at combo item `i + 1` because the combo's first item comes before the maps.
    /// Returns true when that entry differs from the map's name.
    /// </summary>
    private bool InnaMapaSkaliTab(ElementMapy m, int i) =>
        !Equals(_mapaSkaliTab.Items[i + 1], m.Nazwa);

    private bool InnaKomorka(string n, int i) =>
        !Equals(_komorkiTab.Items[i], n);

    private void USrodekZWidoku(object? n, RoutedEventArgs e)
    {
        if (Wybrany() is not ElementMapy m)
            return;
        var srodek = _srodekWidoku();
        // X of the view centre goes to `SrodekN` and Y to `SrodekE`.
        m.SrodekN = srodek.X;
        m.SrodekE = srodek.Y;
        ZdejmijNakladke(true);
        Zmieniono();
        PokazWlasciwosci();
        ZaplanujPodglad();
    }

    private void UUkladZEkranu(object? n, RoutedEventArgs e)
    {
        if (Wybrany() is not ElementMapy m)
            return;
        m.Uklad = _ukladZEkranu();
        Zmieniono();
        PokazWlasciwosci();
        ZaplanujPodglad();
    }

    private void UDopasujPieczatke(object? n, RoutedEventArgs e)
    {
        if (Wybrany() is not ElementPieczatki p)
            return;
        DopasujPieczatke(p);
        Zmieniono();
        PokazWlasciwosci();
        OdswiezRamki();
        ZaplanujPodglad();
    }

    private void UDopasujWykaz(object? n, RoutedEventArgs e)
    {
        if (Wybrany() is not ElementWykazuGruntowego w)
            return;
        DopasujWykaz(w);
        Zmieniono();
        PokazWlasciwosci();
        OdswiezRamki();
        ZaplanujPodglad();
    }

    private void UWyrownajSzerokosci(object? n, RoutedEventArgs e)
    {
        if (Wybrany() is ElementTabelki t)
        {
            // `true` is passed by the widths handler and `false` by the heights handler.
            // `PoZmianieTabelki` then does the shared refresh.
            t.Wyrownaj(true);
            PoZmianieTabelki();
        }
    }

    private void UWyrownajWysokosci(object? n, RoutedEventArgs e)
    {
        if (Wybrany() is ElementTabelki t)
        {
            t.Wyrownaj(false);
            PoZmianieTabelki();
        }
    }

    /// <summary>
    /// `true` merges along the row, `false` along the column.
    /// </summary>
    private void UScalWiersz(object? n, RoutedEventArgs e) => Scal(true);

    private void UScalKolumne(object? n, RoutedEventArgs e) => Scal(false);

    private void URozdziel(object? n, RoutedEventArgs e)
    {
        if (Wybrany() is ElementTabelki t)
        {
            var komorka = WybranaKomorka();
            if (komorka != null)
            {
                t.Rozdziel(komorka);
                PoZmianieTabelki();
            }
        }
    }

    /// <summary>
    /// When the lookup gives null, such as when no cell is selected, this falls back to opaque
    /// light grey `0xFFEEEEEE`.
    /// </summary>
    private uint? TloKomorki(ElementKompozycji e) => WybranaKomorka()?.Tlo ?? 0xFFEEEEEEu;

    private void UstawTloKomorki(ElementKompozycji e, uint k)
    {
        var komorka = WybranaKomorka();
        if (komorka != null)
            komorka.Tlo = k | 0xFF000000u;
    }

    private void KomorkaWybrana(object? n, SelectionChangedEventArgs e)
    {
        if (_wStronie || Wybrany() is not ElementTabelki t)
            return;
        int i = _komorkiTab.SelectedIndex;
        if (i < 0 || i >= t.Komorki.Count)
            return;
        // The cell is remembered by row and column, not by its index in the list.
        _komW = t.Komorki[i].Wiersz;
        _komK = t.Komorki[i].Kolumna;
        PokazWlasciwosci();
        OdswiezRamki();
    }

    private void UProporcjaObrazu(object? n, RoutedEventArgs e)
    {
        // A ratio of zero or less is rejected, which avoids dividing by zero or getting a negative
        // height.
        if (Wybrany() is not ElementObrazu o || o.Obraz.Proporcja <= 0)
            return;
        // Height is width divided by the image ratio, rounded to 0.1 mm. For example, 150 mm / 1.5
        // gives 100.0 mm.
        o.WysMm = Math.Round(o.SzerMm / o.Obraz.Proporcja, 1);
        Zmieniono();
        PokazWlasciwosci();
        OdswiezRamki();
        ZaplanujPodglad();
    }

    private async void UPodmienZPliku(object? n, RoutedEventArgs e) => await PodmienObraz(false);

    private async void UPodmienZeSchowka(object? n, RoutedEventArgs e) => await PodmienObraz(true);

    /// <summary>
    /// Numeric, text, toggle and choice edits, plus Enter and the accept button, all go through
    /// `PrzyjmijPola`.
    /// </summary>
    private void PoleLiczboweZmienione(object? n, NumericUpDownValueChangedEventArgs e) => PrzyjmijPola();

    private void UPrzyjmijPola(object? n, RoutedEventArgs e) => PrzyjmijPola();

    private void KlawiaturaPola(object? n, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            PrzyjmijPola();
    }

    private void TekstZmieniony(object? n, TextChangedEventArgs e) => PrzyjmijPola();

    private void OpisZmieniony(object? n, TextChangedEventArgs e) => PrzyjmijPola();

    private void PrzelacznikZmieniony(object? n, RoutedEventArgs e) => PrzyjmijPola();

    private void WyborPolaZmieniony(object? n, SelectionChangedEventArgs e) => PrzyjmijPola();

    /// <summary>
    /// Same `i + 1` offset as for the table's map combo. Here the check is against the scale-bar
    /// map list.
    /// </summary>
    private bool InnaMapaSkali(DalviBex.Rdzen.ElementMapy m, int i) =>
        !Equals(_mapaSkali.Items[i + 1], m.Nazwa);

    private bool InnaMapaStrzalki(DalviBex.Rdzen.ElementMapy m, int i) =>
        !Equals(_mapaStrzalki.Items[i + 1], m.Nazwa);

    private static KompozycjaWydruku KopiaKompozycji(KompozycjaWydruku x) => x.Kopia();

    private static string IdMapy(ElementMapy m) => m.Id;

    private static string OpisKomorki(KomorkaTabelki x)
    {
        // Carriage returns are removed and line feeds become spaces, so a multi-line cell fits on
        // one list line.
        string tekst = (x.Tekst ?? "").Replace("\r", "").Replace('\n', ' ').Trim();
        // Text over 34 characters is cut to 34 plus an ellipsis, so a 40-character text shows its
        // first 34. Empty text shows "(pusta)".
        return x.Opis + ": " + (tekst.Length > 34 ? tekst.Substring(0, 34) + "…" : tekst.Length == 0 ? "(pusta)" : tekst);
    }

    private static uint? KolorRamkiMapy(ElementKompozycji e) => (e as ElementMapy)?.KolorRamki;

    private static void UstawKolorRamkiMapy(ElementKompozycji e, uint k)
    {
        if (e is ElementMapy m)
            m.KolorRamki = k | 0xFF000000u;
    }

    private static uint? KolorLiniiRamki(ElementKompozycji e) => (e as ElementRamki)?.KolorLinii;

    private static void UstawKolorLiniiRamki(ElementKompozycji e, uint k)
    {
        if (e is ElementRamki r)
            r.KolorLinii = k | 0xFF000000u;
    }

    /// <summary>
    /// A non-frame element gives `uint.MaxValue`, which is opaque white `0xFFFFFFFF`.
    /// </summary>
    private static uint? WypelnienieRamki(ElementKompozycji e) => (e as ElementRamki)?.Wypelnienie ?? uint.MaxValue;

    private static void UstawWypelnienieRamki(ElementKompozycji e, uint k)
    {
        // Unlike the other setters, the fill keeps the alpha chosen in the dialog, because it is
        // stored without the `0xFF000000` mask.
        if (e is ElementRamki r)
            r.Wypelnienie = k;
    }

    private static uint? KolorEtykiety(ElementKompozycji e) => (e as ElementEtykiety)?.Kolor;

    private static void UstawKolorEtykiety(ElementKompozycji e, uint k)
    {
        if (e is ElementEtykiety et)
            et.Kolor = k | 0xFF000000u;
    }

    private static uint? KolorPieczatki(ElementKompozycji e) => (e as ElementPieczatki)?.Kolor;

    private static void UstawKolorPieczatki(ElementKompozycji e, uint k)
    {
        if (e is ElementPieczatki p)
            p.Kolor = k | 0xFF000000u;
    }

    /// <summary>
    /// Builds a handler that reads the element selected at press time. It opens `OknoKolor` with
    /// that element's colour, or `uint.MaxValue` when the getter gives null. `zKryciem` is passed
    /// on to the dialog. Only if `Pokaz` returns true is the chosen colour written back and the
    /// views refreshed. Cancelling leaves the element unchanged.
    /// </summary>
    private EventHandler<PointerPressedEventArgs> WyborKoloru(
        Func<ElementKompozycji, uint?> pobierz, Action<ElementKompozycji, uint> zapisz, bool zKryciem) =>
        async (_, _) =>
        {
            var element = Wybrany();
            if (element == null)
                return;
            var okno = new OknoKolor(pobierz(element) ?? uint.MaxValue, false, zKryciem, null);
            if (!await okno.Pokaz(this))
                return;
            zapisz(element, okno.Kolor);
            Zmieniono();
            PokazWlasciwosci();
            ZaplanujPodglad();
        };
}
