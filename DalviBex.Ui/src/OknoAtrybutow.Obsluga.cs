/*
 * Runs the interactive side of the attribute window: confirming the area field, comparing it with
 * the area from geometry, cycling focus with Tab, and forwarding button, checkbox and
 * colour-swatch events to the window's callbacks. The area logic shares state between methods:
 * _poleZatwierdzone holds the last confirmed value, _zatwierdzaniePola blocks overlapping
 * confirmations, and _poleGeomM2 with _poleGeomBox and _poleRoznica feed the difference display.
 * DolozPoleZGeometrii builds the geometry column, PodepnijZatwierdzaniePola sets the baseline and
 * hooks Enter and LostFocus, ZatwierdzPole commits a changed value and may offer to settle
 * land-use classes, and OdswiezPoleZGeometrii redraws the comparison.
 */
using System.Globalization;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Okno edycji atrybutów wskazanego obiektu: pola na zakładkach, blokada działek
/// i klasoużytki.
/// </summary>
public sealed partial class OknoAtrybutow : Window
{
    /// <summary>
    /// One editable attribute: its name, type and original text, the control that shows it, and
    /// delegates that read its current text, lock it and flag it as invalid.
    /// </summary>
    private sealed class PoleEdycji
    {
        public required string Nazwa;
        public required TypAtrybutu Typ;
        public required string Oryginal;
        public required Control Ctrl;
        public required Func<string> Czytaj;
        public required Action<bool> Blokuj;
        public required Action<bool> Blad;
        public bool Wielokrotne;
    }

    /// <summary>
    /// Static brushes, so every window instance reuses the same brush objects.
    /// </summary>
    private static readonly IBrush PismoNaglowka = new SolidColorBrush(Color.FromRgb(20, 20, 60));
    private static readonly IBrush NaglowekKolor = new SolidColorBrush(Color.FromRgb(80, 90, 160));
    private static readonly IBrush SzaryKolor = new SolidColorBrush(Color.FromRgb(110, 110, 110));
    private static readonly IBrush BorderNormalny = new SolidColorBrush(Color.FromRgb(200, 200, 200));
    private static readonly IBrush TloPodpowiedzi = new SolidColorBrush(Color.FromRgb(255, 249, 219));
    private static readonly IBrush PismoNaTlePodpowiedzi = new SolidColorBrush(Color.FromRgb(40, 40, 40));

    /// <summary>Dopina przy polu ewidencyjnym kolumnę „z geometrii” i różnicę —
    /// poprawkę, którą trzeba dodać do pola z geometrii, żeby wyjść na pole
    /// ewidencyjne.</summary>
    private void DolozPoleZGeometrii(ObiektGml o)
    {
        // Expects the last child of _opisowe to be the area row just built, with the value control
        // as its last child; if not, no geometry column is added.
        if (_opisowe.Children.LastOrDefault() is not Grid g || g.Children.Count < 2) return;
        // The value control is taken out of the row and placed in column 0 of a nested grid
        // (value, label, geometry box, difference), and that grid then takes column 1 of the
        // original row.
        var ev = g.Children[^1];
        g.Children.Remove(ev);

        var kol = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*,Auto") };
        Grid.SetColumn(ev, 0);
        kol.Children.Add(ev);
        var etykieta = new TextBlock
        {
            Text = "z geometrii", Foreground = SzaryKolor,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 8, 0)
        };
        Grid.SetColumn(etykieta, 1);
        kol.Children.Add(etykieta);
        _poleGeomBox = new TextBox
        {
            IsReadOnly = true, IsTabStop = false, VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Color.FromRgb(240, 240, 240)),
            Foreground = new SolidColorBrush(Color.FromRgb(32, 32, 32))
        };
        ToolTip.SetTip(_poleGeomBox, "Pole z geometrii (z poprawką odwzorowawczą), w dokładności działki — tylko do odczytu.");
        Grid.SetColumn(_poleGeomBox, 2);
        kol.Children.Add(_poleGeomBox);
        _poleRoznica = new TextBlock
        {
            MinWidth = 90, TextAlignment = TextAlignment.Right,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0)
        };
        ToolTip.SetTip(_poleRoznica, "Pole ewidencyjne minus pole z geometrii — poprawka, którą trzeba dodać do geometrii, żeby wyjść na pole ewidencyjne.");
        Grid.SetColumn(_poleRoznica, 3);
        kol.Children.Add(_poleRoznica);
        Grid.SetColumn(kol, 1);
        g.Children.Add(kol);

        // The reduced area is preferred and the plain area is the fallback. The result is divided
        // by 10000 to give hectares, so it is treated as square metres.
        _poleGeomM2 = MiaryGeometrii.PoleZredukowane(o.Element) ?? MiaryGeometrii.Pole(o.Element);
        OdswiezPoleZGeometrii();
    }

    /// <summary>
    /// The area field is found by its attribute name; this is null when the object has no such
    /// field.
    /// </summary>
    private PoleEdycji? PolePola => _pola.FirstOrDefault(x => x.Nazwa == "poleEwidencyjne");

    /// <summary>
    /// True when the text in the box differs from the last confirmed value once both are rounded to
    /// the current precision.
    /// </summary>
    private bool PoleNiezatwierdzone()
        => PolePola is { } pole
           && !TaSamaWartoscPola(pole.Czytaj(), _poleZatwierdzone);

    /// <summary>
    /// Both values are trimmed, null becomes empty and a comma becomes a dot. If both parse, they
    /// are compared after rounding to the decimal places given by the precision field, so with 4
    /// places "1,2" and "1.2000" count as equal. Otherwise the normalised strings are compared
    /// ordinally.
    /// </summary>
    private bool TaSamaWartoscPola(string? a, string? b)
    {
        var kulturaWspolna = CultureInfo.InvariantCulture;
        a = (a ?? "").Trim().Replace(',', '.');
        b = (b ?? "").Trim().Replace(',', '.');

        // When the precision field is missing, null is passed and the place count comes from
        // MiejscaDlaDokladnosci.
        var miejsca = KlasouzytkiDzialki.MiejscaDlaDokladnosci(
            _pola.FirstOrDefault(x => x.Nazwa == "dokladnoscReprezentacjiPola")?.Czytaj());
        if (double.TryParse(a, NumberStyles.Float, kulturaWspolna, out var wa)
            && double.TryParse(b, NumberStyles.Float, kulturaWspolna, out var wb))
            return Math.Round(wa, miejsca, MidpointRounding.AwayFromZero)
                   == Math.Round(wb, miejsca, MidpointRounding.AwayFromZero);

        return string.Equals(a, b, StringComparison.Ordinal);
    }

    private void PodepnijZatwierdzaniePola()
    {
        if (PolePola is not { } pole) return;
        // The current text becomes the confirmed baseline before any handler is attached.
        _poleZatwierdzone = pole.Czytaj();
        if (pole.Ctrl is not TextBox box) return;

        // Tunnel routing runs this handler before the key reaches the text box's own handling.
        // Setting Handled stops Enter from going any further.
        box.AddHandler(InputElement.KeyDownEvent,
            (_, e) =>
            {
                if (e.Key != Key.Enter) return;
                e.Handled = true;
                _ = ZatwierdzPole();
            },
            RoutingStrategies.Tunnel);

        // Leaving the box also commits, so a value edited and tabbed away from is confirmed.
        box.LostFocus += (_, _) => ZatwierdzPole();
        OdswiezPoleZGeometrii();
    }

    /// <summary>Zatwierdza nową wartość pola ewidencyjnego i — za zgodą operatora —
    /// rozlicza klasoużytki do nowego pola.</summary>
    private async Task<bool> ZatwierdzPole()
    {
        // Returns false, with no side effects, while another confirmation is running or when the
        // value matches the baseline at the current precision.
        if (_zatwierdzaniePola || PolePola is not { } pole) return false;
        var nowa = pole.Czytaj().Trim();
        if (TaSamaWartoscPola(nowa, _poleZatwierdzone)) return false;

        // Enter i LostFocus mogą próbować potwierdzić tę samą zmianę;
        // druga próba jest pomijana, dopóki pierwsza trwa.
        _zatwierdzaniePola = true;
        try
        {
            var poprzednia = _poleZatwierdzone.Trim();
            // The baseline is updated before validation and the dialog. A second Enter or
            // LostFocus that fires while the dialog is open therefore sees no change.
            _poleZatwierdzone = nowa;
            WalidujWszystko();

            // The new value stays committed even when no dialog follows. False here means only
            // that no question was asked.
            if (_klasouzytki is not { } pk
                || !_odblokowane
                || !pk.MoznaRozliczyc())
                return false;

            const string tytul = "Zmiana pola ewidencyjnego";
            // An empty previous value is shown as "—".
            var tresc = $"Pole ewidencyjne zmienione z {(poprzednia.Length > 0 ? poprzednia : "—")} " +
                        $"na {nowa} ha.\n\n" +
                        "Rozliczyć klasoużytki do nowego pola?";
            var rozliczyc = await new OknoPotwierdzenie(
                tytul, tresc, "Rozlicz", "Nie", false).Pokaz(this);
            if (rozliczyc)
                await pk.RozliczDoPola();

            // True means the dialog was shown, whatever the answer was. NaOk relies on this to
            // keep the window open.
            return true;
        }
        finally
        {
            _zatwierdzaniePola = false;
        }
    }

    private void OdswiezPoleZGeometrii()
    {
        // Does nothing until both controls exist and the geometry area is known and positive.
        if (_poleGeomBox is null || _poleRoznica is null
            || _poleGeomM2 is not { } geomM2 || geomM2 <= 0) return;
        var kultura = CultureInfo.InvariantCulture;
        var miejsca = KlasouzytkiDzialki.MiejscaDlaDokladnosci(
            _pola.FirstOrDefault(x => x.Nazwa == "dokladnoscReprezentacjiPola")?.Czytaj());
        // Example with 4 places: 12345.6 m² gives 1.23456 ha, which rounds to 1.2346 and is shown
        // as "1.2346".
        double powGeom = Math.Round(geomM2 / 10000, miejsca, MidpointRounding.AwayFromZero);
        _poleGeomBox.Text = powGeom.ToString("0." + new string('0', miejsca), kultura);

        // The difference uses the confirmed value, not the live text, so it changes only after a
        // commit. An unparsable or empty value clears it.
        if (!double.TryParse(_poleZatwierdzone.Trim().Replace(',', '.'),
                NumberStyles.Float, kultura, out var ev))
        {
            _poleRoznica.Text = "";
            return;
        }
        var diff = Math.Round(ev - powGeom, miejsca, MidpointRounding.AwayFromZero);
        // Anything under half a unit of the last decimal place counts as a match. With 4 places
        // that is 0.00005.
        if (Math.Abs(diff) < Math.Pow(10, -miejsca) / 2)
        {
            _poleRoznica.Text = "✓";
            _poleRoznica.Foreground = new SolidColorBrush(Color.FromRgb(30, 140, 60));
        }
        else
        {
            // The difference is expressed in units of the last decimal place of a hectare value:
            // at 2 places 0.01 ha is one are, and at 4 places 0.0001 ha is one square metre.
            // Continuing the example, a confirmed 1.2350 against 1.2346 gives "+4 m²".
            double jednostki = Math.Round(Math.Abs(diff) * Math.Pow(10, miejsca));
            string jednostkaKrotka = miejsca switch
            {
                2 => "a",
                4 => "m²",
                _ => "j."
            };
            _poleRoznica.Text = $"{(diff > 0 ? "+" : "−")}{jednostki.ToString("0", kultura)} {jednostkaKrotka}";
            _poleRoznica.Foreground = Brushes.Firebrick;
        }
    }

    /// <summary>
    /// Looks up the attribute type in the land-use class of the current schema base. Returns null
    /// when there is no schema or the base name is empty.
    /// </summary>
    private TypAtrybutu? TypPola(string nazwa)
        => Schemat != null && _baza.Length > 0
            ? Schemat.Typ(_baza, "EGB_Klasouzytek", nazwa)
            : null;

    private static string Data(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>Opis aktywnego znaku z katalogu — albo powód, dla którego żaden
    /// znak nie pasuje do obiektu.</summary>
    private string OpisZnaku(ObiektGml o)
    {
        if (KatalogZnakowStatyczny is not { } kat)
            return "— katalog znaków niewczytany —";

        var atr = o.Element.Elements().ToList();
        var wTabeli = kat.ZnakDla(o.Baza, o.NazwaKlasy,
            f => atr.FirstOrDefault(x => x.Name.LocalName == f.Atrybut)?.Value?.Trim() is { } w
                 && f.Wartosci.Contains(w));
        if (wTabeli != null) return wTabeli;

        var wiazania = kat.Wiazania.Where(w =>
            w.Baza == o.Baza && w.Klasa == o.NazwaKlasy && w.Filtr != null).ToList();
        if (wiazania.Count == 0)
            return "— brak wiązania dla klasy —";
        // Only the first filtered binding's attribute is used to explain the mismatch.
        var attr = wiazania[0].Filtr!.Atrybut;
        var wart = atr.FirstOrDefault(x => x.Name.LocalName == attr)?.Value?.Trim() ?? "";
        return wart.Length == 0
            ? $"— brak: atrybut {attr} jest pusty —"
            : $"— brak: {attr} = „{wart}” nie pasuje do żadnego wiązania —";
    }

    /// ---------------------------------------------------------
    /// Układ
    /// ---------------------------------------------------------
    private void Naglowek(StackPanel cel, string tekst)
        => cel.Children.Add(new SelectableTextBlock
        {
            Text = tekst, FontWeight = FontWeight.SemiBold,
            Foreground = NaglowekKolor, Margin = new Thickness(0, 10, 0, 3)
        });

    /// <summary>
    /// Adds a row with a 200-pixel label column and a read-only text box, and returns the box to
    /// the caller.
    /// </summary>
    private TextBox WierszPole(StackPanel cel, string etykieta, string wartosc, bool edytowalne = false)
    {
        var wiersz = new Grid { ColumnDefinitions = new ColumnDefinitions("200,*"), Margin = new Thickness(0, 2) };
        var lab = new SelectableTextBlock
        {
            Text = etykieta, VerticalAlignment = VerticalAlignment.Center,
            Foreground = SzaryKolor, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(lab, 0);
        var box = new TextBox { Text = wartosc, IsReadOnly = true, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(box, 1);
        wiersz.Children.Add(lab);
        wiersz.Children.Add(box);
        cel.Children.Add(wiersz);
        return box;
    }

    /// <summary>Tabulator przesuwa fokus przez pola edytowalne w kolejności
    /// występowania w drzewie wizualnym; Shift+Tab odwraca kolejność.
    /// Przyciski OK i Anuluj zamykają sekwencję tabulacji.</summary>
    private void NaTabulator(object? sender, KeyEventArgs e)
    {
        // Reacts only to plain Tab or Shift+Tab. Any other modifier lets the key through
        // unchanged.
        if (e.Key != Key.Tab || ((int)e.KeyModifiers & ~(int)KeyModifiers.Shift) != 0)
            return;

        // The candidates are rebuilt on every press, so changes in visibility or enabled state are
        // picked up.
        var kandydaci = PolaTabulatora();
        if (kandydaci.Count == 0) return;

        var fokus = FocusManager?.GetFocusedElement() as Visual;
        var aktualny = -1;
        if (fokus is not null)
        {
            for (var i = 0; i < kandydaci.Count; i++)
            {
                // Ancestor matching maps focus on an inner part of a composite control, such as a
                // ComboBox, back to its candidate.
                if (ReferenceEquals(kandydaci[i], fokus)
                    || kandydaci[i].IsVisualAncestorOf(fokus))
                {
                    aktualny = i;
                    break;
                }
            }
        }

        var wstecz = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // C# % keeps the sign, so the count is added before the second modulo. Example: 5
        // candidates, at index 0, going backward gives (-1 % 5 + 5) % 5 = 4. With nothing focused,
        // Tab goes to the first candidate and Shift+Tab to the last.
        var docelowy = aktualny < 0
            ? (wstecz ? kandydaci.Count - 1 : 0)
            : ((aktualny + (wstecz ? -1 : 1)) % kandydaci.Count +
               kandydaci.Count) % kandydaci.Count;

        kandydaci[docelowy].Focus(NavigationMethod.Tab);
        e.Handled = true;
    }

    private List<InputElement> PolaTabulatora()
    {
        var kandydaci = new List<InputElement>();
        // Visual descendants come in tree order, which sets the Tab order of the fields.
        var wszystkie = this.GetVisualDescendants();
        foreach (var v in wszystkie)
        {
            if (v is not InputElement ia
                || !ia.IsEffectivelyVisible
                || !ia.IsEffectivelyEnabled
                || ReferenceEquals(v, _przyciskOk)
                || ReferenceEquals(v, _przyciskAnuluj))
                continue;

            // Accepts editable text boxes, combo boxes and checkboxes other than the block
            // checkbox. Read-only boxes and the two dialog buttons are skipped here.
            var akceptuje = v is TextBox { IsReadOnly: false }
                || v is ComboBox
                || (v is CheckBox cb && !ReferenceEquals(cb, _cbBlok));
            if (akceptuje)
                kandydaci.Add(ia);
        }

        // Przyciski mają stałe miejsce na końcu cyklu.
        if (_przyciskOk is { IsEffectivelyVisible: true, IsEffectivelyEnabled: true })
            kandydaci.Add(_przyciskOk);
        if (_przyciskAnuluj is { IsEffectivelyVisible: true, IsEffectivelyEnabled: true })
            kandydaci.Add(_przyciskAnuluj);
        return kandydaci;
    }

    private void NaFokusPrzywrocBelke(object? a, GotFocusEventArgs b) => PrzywrocBelke();

    private void NaZdarzeniePrzywrocBelke(object? a, RoutedEventArgs b) => PrzywrocBelke();

    /// <summary>
    /// A press on the bar clears _pilnujBelki.
    /// </summary>
    private void NaWcisnieciuBelki(object? a, PointerPressedEventArgs b) => _pilnujBelki = false;

    private void NaOdblokuj(object? a, RoutedEventArgs b) => Odblokuj();

    private async void NaOk(object? a, RoutedEventArgs b)
    {
        // Ignored while a confirmation is in progress.
        if (_zatwierdzaniePola) return;
        // If a pending area change led to the settlement question, the window stays open so the
        // result can be checked. Otherwise it closes only when ZapiszLubBlad reports success.
        if (PoleNiezatwierdzone() && await ZatwierdzPole())
            return;
        if (ZapiszLubBlad()) Close();
    }

    private void NaAnuluj(object? a, RoutedEventArgs b) => Close();

    private void NaWypis(object? a, RoutedEventArgs b)
    {
        if (_obiekt is { } ob)
            PokazWypis?.Invoke(ob);
    }

    private void NaKsiege(object? a, RoutedEventArgs b)
    {
        // With no callback or no numbers, nothing happens. One number opens directly, and several
        // open a menu anchored at the book button.
        var ksiegi = NumeryKsiag();
        if (PokazKsiege is not { } pokaz || ksiegi.Count == 0)
            return;

        if (ksiegi.Count == 1)
        {
            pokaz(ksiegi[0]);
            return;
        }

        var menu = new MenuFlyout();
        foreach (var numer in ksiegi)
        {
            var item = new MenuItem { Header = numer };
            // Each foreach iteration has its own variable, so every item opens its own number.
            item.Click += (_, _) => pokaz(numer);
            menu.Items.Add(item);
        }
        menu.ShowAt(_ksiega);
    }

    private void NaWersjeZOsrodka(object? a, RoutedEventArgs b)
    {
        if (_obiekt is { } ob)
        {
            PokazWersjeZOsrodka?.Invoke(ob);
        }
    }

    private void NaDawnyObrys(object? a, RoutedEventArgs b)
    {
        if (DawnyObrysNaMapie is not { } f) return;
        // The callback gets the requested visibility and returns the actual state. The stored flag
        // and the button label follow that returned state.
        _duchWidoczny = f(!_duchWidoczny);
        _dawnyObrys.Content = _duchWidoczny ? "Ukryj dawny obrys" : "Pokaż dawny obrys na mapie";
    }

    private void NaPrzywrocWersje(object? a, RoutedEventArgs b)
    {
        PrzywrocWersje?.Invoke();
    }

    /// <summary>Zamykanie okna chowa dawny obrys — nie zostaje na mapie, gdy okno zniknęło.</summary>
    private void NaZamkniecie(object? a, EventArgs b)
    {
        if (_duchWidoczny)
        {
            DawnyObrysNaMapie?.Invoke(false);
            _duchWidoczny = false;
        }
    }

    /// <summary>Klik w próbkę: lewy — wybór koloru, prawy — wyczyść.</summary>
    private async void NaProbkeKoloru(object? a, PointerPressedEventArgs e)
    {
        if (_obiekt is not { } ob || UstawWypelnienie == null) return;
        var punkt = e.GetCurrentPoint(_probkaKoloru);
        // A right click clears the fill without opening the picker.
        if (punkt.Properties.IsRightButtonPressed)
        {
            UstawWypelnienie(ob, null);
            PokazKolor(null);
            return;
        }
        if (WybierzKolor == null) return;
        // The picker starts from the object's current colour. A null result means the picker was
        // cancelled, and the usun flag turns the result into a clear.
        var wybor = await WybierzKolor(WypelnieniaWlasne.Kolor(ob));
        if (wybor is not { } w) return;
        uint? kol = w.usun ? null : w.kolor;
        UstawWypelnienie(ob, kol);
        PokazKolor(kol);
    }

    private void NaUkryjEtykiete(object? a, RoutedEventArgs b)
    {
        // Does nothing while _wStronieEtykiety is set or no object is shown. An indeterminate
        // checkbox counts as unchecked.
        if (_wStronieEtykiety || _obiekt == null) return;
        EtykietyUkryte.Ustaw(_obiekt, _cbUkryjEtykiete.IsChecked == true);
    }

    private void NaBlok(object? a, RoutedEventArgs b)
    {
        // Same guard as the label checkbox, using _wStronieBloku.
        if (_wStronieBloku || _obiekt == null) return;
        PrzelaczBlok?.Invoke(_obiekt, _cbBlok.IsChecked == true);
    }

    /// <summary>Szerokość wiersza: suma pożądanych szerokości widocznych elementów
    /// i odstępów między nimi.</summary>
    internal static double SzerokoscWiersza(StackPanel g)
    {
        // DesiredSize is meaningful only after a measure pass. Hidden children add neither width
        // nor spacing. Example: widths 50, 60 and 70 with spacing 8 give 180 + 16 = 196, and an
        // empty panel gives 0.
        double suma = 0;
        int n = 0;
        foreach (var c in g.Children)
        {
            if (!c.IsVisible) continue;
            suma += c.DesiredSize.Width;
            n++;
        }
        return suma + Math.Max(0, n - 1) * g.Spacing;
    }

    private void NaZmianeZakladki(object? a, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from selectors nested in the tabs, such as combo boxes, so
        // only events raised by the tab control itself redo the layout.
        if (e.Source == _zakladki) UkladOkna();
    }

    /// <summary>Wartość atrybutu obiektu o podanej nazwie albo „—”, gdy brak.</summary>
    private static string WartoscAtrybutu(string nazwa, ObiektGml p)
    {
        // Matches direct children by local name, ignoring namespace. A missing or whitespace-only
        // value gives "—".
        var wart = p.Element.Elements().FirstOrDefault(e => e.Name.LocalName == nazwa)?.Value?.Trim();
        return wart is { Length: > 0 } ? wart : "—";
    }

    private void NaEnterPola(object? a, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        // Started without awaiting. A repeated call returns early through the flag and the
        // equality check in ZatwierdzPole.
        _ = ZatwierdzPole();
    }

    private void NaUtracieFokusuPola(object? a, RoutedEventArgs b)
    {
        _ = ZatwierdzPole();
    }

}
