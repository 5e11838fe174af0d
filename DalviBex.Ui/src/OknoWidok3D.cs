/*
 * Shows a 3D scene of building solids and flat layers built from reference graphs, and lets the
 * user tune assumed heights and terrain exaggeration through text fields. Przebuduj is the central
 * step. It validates each field, rebuilds the result with BudowniczyBryl, prepares terrain, hands
 * the result to the canvas, rebuilds the layers menu and refreshes the status text. Terrain comes
 * from the cached elevation model when its extent covers the needed grid; otherwise it is fetched
 * in the background, and a generation counter drops fetches overtaken by a later rebuild. Checkbox
 * choices sit in a static dictionary, so they survive menu rebuilds within one run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Okno widoku 3D: bryły z grafu referencji + warstwy płaskie drapowane na terenie.
/// </summary>
public sealed partial class OknoWidok3D : Window
{
    /// <summary>
    /// Input graphs, passed unchanged to every rebuild.
    /// </summary>
    private readonly IReadOnlyList<GrafReferencji> _grafy;
    /// <summary>
    /// Settings that Przebuduj overwrites from the text fields. The builder, the terrain fetch and
    /// the status text all read them.
    /// </summary>
    private readonly UstawieniaBryl _ust;
    private readonly Widok3DPlotno _plotno;
    private readonly TextBlock _status;
    private readonly TextBox _poleWysokosci;
    private readonly ToggleButton _przPerspektywa;
    private readonly TextBox _poleStopnia;
    private readonly TextBox _poleDrzewa;
    private readonly TextBox _poleOpisu;
    private readonly TextBox _poleSkarpy;
    private readonly Button _przWarstwy;
    private readonly ToggleButton _przTeren;
    private readonly TextBox _polePrzewyzszenia;
    /// <summary>
    /// Last elevation model that loaded successfully. It is reused while _nmtZakres covers the grid
    /// a new scene needs.
    /// </summary>
    private TerenNmt? _nmt;
    private Obwiednia _nmtZakres;
    /// <summary>
    /// Generation counter, raised on every PrzygotujTeren call. A finished fetch applies its result
    /// only if the number it was started with still matches.
    /// </summary>
    private int _numerTerenu;
    /// <summary>
    /// Terrain line shown under the status; an empty string means no line is shown.
    /// </summary>
    private string _statusTerenu;
    /// <summary>
    /// Vertical terrain exaggeration factor. It is kept here rather than in the settings because
    /// only the terrain grid uses it.
    /// </summary>
    private double _przewyzszenie;
    /// <summary>
    /// Current build result, replaced on every rebuild and passed to Teren3D.Zastosuj when terrain
    /// is applied.
    /// </summary>
    private WynikBryl _wynik;
    /// <summary>
    /// Description of the building the user picked; a rebuild clears it because the old solids are
    /// gone.
    /// </summary>
    private string _opisWskazanego;

    // Pamięć wyboru list rozwijanych w obrębie uruchomienia (klucz: klasa warstwy albo "#budynki",
    // "#opisy", "#wypDzialek"). Przebudowa listy nie kasuje wyborów.
    private static readonly Dictionary<string, bool> Pamiec = new(StringComparer.Ordinal);

    private void UstawWysokoscOpisow()
    {
        // Liczba w cm (5–500). Pusta albo zła — pole wraca do bieżącej wartości.
        const double minCm = 5, maxCm = 500;
        // A comma is swapped for a dot before the invariant parse, so "12,5" reads as 12.5 cm and
        // sets 0.125 m letters. Input such as "3" or "abc" fails the check, and the field is
        // rewritten with the current height in cm.
        if (double.TryParse((_poleOpisu.Text ?? "").Trim().Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var cm)
            && cm >= minCm && cm <= maxCm)
        {
            _plotno.WysokoscLiter = cm / 100.0;
        }
        else
        {
            _poleOpisu.Text = (_plotno.WysokoscLiter * 100).ToString("0.#", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Every field follows the same pattern: parse it invariantly with commas accepted, take the
    /// value only inside its range, and otherwise put the current setting back into the field.
    /// Settings therefore never leave their ranges. All fields are read before Zbuduj, so the build
    /// sees every edit at once. Example: a step field of "18" gives 0.18 m, while "30" (above 25)
    /// reverts to the previous value.
    /// </summary>
    private void Przebuduj(bool zachowajKamere)
    {
        // Wysokość stopnia schodów (cm).
        const double minStopnia = 10, maxStopnia = 25;
        if (double.TryParse((_poleStopnia.Text ?? "").Trim().Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var cm)
            && cm >= minStopnia && cm <= maxStopnia)
        {
            _ust.WysokoscStopnia = cm / 100.0;
        }
        else
        {
            _poleStopnia.Text = (_ust.WysokoscStopnia * 100).ToString("0.#", CultureInfo.InvariantCulture);
        }

        // Wysokość drzewa (m); sensowny zakres 2–40 m.
        const double minDrzewa = 2, maxDrzewa = 40;
        if (double.TryParse((_poleDrzewa.Text ?? "").Trim().Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var m)
            && m >= minDrzewa && m <= maxDrzewa)
        {
            _ust.WysokoscDrzewa = m;
        }
        else
        {
            _poleDrzewa.Text = _ust.WysokoscDrzewa.ToString("0.#", CultureInfo.InvariantCulture);
        }

        // Letter height is also applied here, so a rebuild picks up a pending edit in that field
        // even without Enter.
        UstawWysokoscOpisow();

        // Wysokość kondygnacji (m).
        const double minH = 1.5, maxH = 8.0;
        if (double.TryParse((_poleWysokosci.Text ?? "").Trim().Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v >= minH && v <= maxH)
        {
            _ust.WysokoscKondygnacji = v;
        }
        else
        {
            _poleWysokosci.Text = _ust.WysokoscKondygnacji.ToString("0.0#", CultureInfo.InvariantCulture);
        }

        // Wysokość skarpy (m) do skarp bez rzędnych — zakres 0,1–20 m.
        const double minSkarpy = 0.1, maxSkarpy = 20.0;
        if (double.TryParse((_poleSkarpy.Text ?? "").Trim().Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var sk) && sk >= minSkarpy && sk <= maxSkarpy)
        {
            _ust.WysokoscSkarpy = sk;
        }
        else
        {
            _poleSkarpy.Text = _ust.WysokoscSkarpy.ToString("0.0#", CultureInfo.InvariantCulture);
        }

        // Przewyższenie terenu (×), zakres ×0,5–×20.
        if (double.TryParse((_polePrzewyzszenia.Text ?? "").Trim().Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var prz) && prz >= 0.5 && prz <= 20.0)
        {
            // Accepted range is ×0.5 to ×20; an invalid entry keeps the previous factor.
            _przewyzszenie = prz;
        }
        else
        {
            _polePrzewyzszenia.Text = _przewyzszenie.ToString("0.#", CultureInfo.InvariantCulture);
        }

        // The scene is built first because PrzygotujTeren takes its extent from the new result.
        // The picked description is cleared because its solid no longer exists.
        _wynik = BudowniczyBryl.Zbuduj(_grafy, _ust);
        _opisWskazanego = "";
        PrzygotujTeren();
        // Cached terrain has been applied by now. If a fetch is still pending, PobierzTerenAsync
        // calls Ustaw again when it ends.
        _plotno.Ustaw(_wynik, resetujKamere: !zachowajKamere);
        // The menu is rebuilt after Ustaw, so the remembered visibility choices are pushed to a
        // canvas that already holds the new result.
        BudujMenuWarstw();
        OdswiezStatus();
    }

    /// <summary>
    /// True only when a is non-empty and fully contains b, edges included. For example, a spanning
    /// X 0–100 covers b spanning 10–90 but not 10–110.
    /// </summary>
    private static bool Pokrywa(Obwiednia a, Obwiednia b) =>
        !a.Pusta && a.MinX <= b.MinX && a.MaxX >= b.MaxX && a.MinY <= b.MinY && a.MaxY >= b.MaxY;

    /// <summary>
    /// Przygotowuje teren: bierze NMT dla zasięgu sceny (z pamięci, gdy ją pokrywa, inaczej pobiera w tle)
    /// i drapuje podłoże. Numer generacji unieważnia wynik pobrania, gdy w tym czasie zaczęło się nowe.
    /// </summary>
    private void PrzygotujTeren()
    {
        // The counter is raised even on the early returns below. A fetch still running then cannot
        // apply terrain after the user turns terrain off or the extent becomes empty.
        var gen = ++_numerTerenu;
        _statusTerenu = "";
        if (_przTeren.IsChecked != true)
        {
            _statusTerenu = "Teren: wyłączony (płaskie podłoże).";
            return;
        }
        // The scene extent is preferred and the plain extent is the fallback. If both are empty,
        // the method returns with no terrain status line.
        var zasieg = _wynik.ZasiegSceny.Pusta ? _wynik.Zasieg : _wynik.ZasiegSceny;
        if (zasieg.Pusta) return;
        // A non-positive EPSG code means the coordinate system is unknown, so tiles cannot be
        // requested.
        if (_ust.UkladEPSG <= 0)
        {
            _statusTerenu = "Teren: nieznany układ współrzędnych — płaskie podłoże.";
            return;
        }

        // The cache is checked against the grid extent derived from the scene, not against the raw
        // scene extent.
        var potrzebny = Teren3D.ZakresSiatki(zasieg);
        if (_nmt is not null && Pokrywa(_nmtZakres, potrzebny))
        {
            ZastosujTeren(_nmt, zasieg);
            return;
        }
        _statusTerenu = "Teren: pobieram kafle NMT…";
        // The task is not awaited; its exceptions are caught inside. Meanwhile the status shows
        // the download message.
        _ = PobierzTerenAsync(potrzebny, zasieg, gen);
    }

    private async System.Threading.Tasks.Task PobierzTerenAsync(Obwiednia potrzebny, Obwiednia zasieg, int numer)
    {
        TerenNmt? nmt = null;
        string? blad = null;
        try
        {
            // A failure leaves any previously cached model and extent untouched.
            nmt = await TerenNmt.Pobierz(potrzebny, _ust.UkladEPSG, szablon: UslugaNmt.Szablon);
        }
        catch (Exception ex)
        {
            // The message is kept so it can be appended to the status if this fetch is still
            // current.
            blad = ex.Message;
            Dziennik.Zapisz("Widok 3D: teren NMT — " + ex.Message);
        }

        // W międzyczasie zaczęła się nowa przebudowa terenu — ten wynik nie jest już aktualny.
        if (numer != _numerTerenu) return;

        // On success, the model and its grid extent are cached, so later rebuilds inside that
        // extent skip the download.
        if (nmt is null)
            _statusTerenu = "Teren: nie udało się pobrać modelu NMT — płaskie podłoże. " + blad;
        else
        {
            _nmt = nmt;
            _nmtZakres = potrzebny;
            ZastosujTeren(nmt, zasieg);
        }
        // Runs for both outcomes and keeps the camera, so the view does not jump when the terrain
        // arrives late.
        _plotno.Ustaw(_wynik, resetujKamere: false);
        OdswiezStatus();
    }

    /// <summary>
    /// A null grid leaves the flat ground in place, and only the first model note is quoted.
    /// Otherwise the status reports tiles loaded out of tiles requested, the height range, and the
    /// grid size and spacing.
    /// </summary>
    private void ZastosujTeren(TerenNmt nmt, Obwiednia zasieg)
    {
        var ci = CultureInfo.InvariantCulture;
        var siatka = Teren3D.Zbuduj(nmt, zasieg, _przewyzszenie);
        if (siatka is null)
        {
            _statusTerenu = "Teren: brak danych NMT dla tego obszaru — płaskie podłoże."
                            + (nmt.Uwagi.Count > 0 ? " " + nmt.Uwagi[0] : "");
            return;
        }
        Teren3D.Zastosuj(_wynik, siatka);
        var st = $"Teren NMT: kafli {nmt.KafliWczytanych}/{nmt.KafliZadanych} (zoom {nmt.Zoom}), " +
                 $"wysokości {siatka.MinNpm.ToString("0.0", ci)}–{siatka.MaxNpm.ToString("0.0", ci)} m n.p.m., " +
                 $"siatka {siatka.LiczbaE}×{siatka.LiczbaN} co {siatka.Krok.ToString("0.#", ci)} m";
        // The exaggeration is mentioned only when it differs from exactly 1.
        if (siatka.Przewyzszenie != 1.0)
            st += ", przewyższenie terenu ×" + siatka.Przewyzszenie.ToString("0.#", ci);
        // Counts grid nodes without data that were filled from their neighbours.
        if (siatka.Uzupelnionych > 0)
            st += $", węzłów bez danych (uzupełnione z sąsiadów): {siatka.Uzupelnionych}";
        if (nmt.Uwagi.Count > 0) st += $". Uwagi: {nmt.Uwagi.Count} (np. {nmt.Uwagi[0]})";
        _statusTerenu = st;
    }

    /// <summary>Zapamiętany wybór listy rozwijanej albo wartość domyślna.</summary>
    private bool Wybor(string klucz, bool domyslnie) =>
        Pamiec.TryGetValue(klucz, out var v) ? v : domyslnie;

    /// <summary>
    /// Builds the menu in this order: three fixed toggles (buildings, labels, parcel fill), then
    /// one row per flat layer. Each fixed toggle is applied to the canvas straight away, and on
    /// change it is stored and applied without rebuilding the scene. A grey header is added
    /// whenever a layer's group differs from the previous layer's, so a group split across
    /// non-adjacent layers gets its header twice.
    /// </summary>
    private void BudujMenuWarstw()
    {
        // Classes that start switched on; they are sent to the canvas in a single call after the
        // loop.
        var wlaczone = new HashSet<string>(StringComparer.Ordinal);

        var panel = new StackPanel { Spacing = 2, Margin = new Thickness(6) };

        // Na górze listy — bryły budynków; przełączenie bez przebudowy sceny.
        var budynki = Wybor("#budynki", true);
        _plotno.PokazBudynki = budynki;
        panel.Children.Add(JedenWybor($"Budynki (bryły): {_wynik.Bryly.Count}", budynki,
            v => { Pamiec["#budynki"] = v; _plotno.PokazBudynki = v; }));

        // Pod budynkami — etykiety (numery działek, symbole użytków); bez przebudowy sceny.
        var opisy = Wybor("#opisy", true);
        _plotno.PokazOpisy = opisy;
        panel.Children.Add(JedenWybor("Opisy (numery działek, symbole użytków)", opisy,
            v => { Pamiec["#opisy"] = v; _plotno.PokazOpisy = v; }));

        // Pod opisami — wypełnienie działek; wyłączone zostawia same granice.
        var wypDzialek = Wybor("#wypDzialek", true);
        _plotno.WypelnienieDzialek = wypDzialek;
        panel.Children.Add(JedenWybor("Wypełnienie działek (wyłączone: same granice)", wypDzialek,
            v => { Pamiec["#wypDzialek"] = v; _plotno.WypelnienieDzialek = v; }));

        string? grupa = null;
        foreach (var w in _wynik.Warstwy)
        {
            if (w.Grupa != grupa)
            {
                grupa = w.Grupa;
                // A null or empty group adds no header but still resets the comparison.
                if (!string.IsNullOrEmpty(grupa))
                    panel.Children.Add(new TextBlock
                    {
                        Text = grupa,
                        FontWeight = FontWeight.SemiBold,
                        Margin = new Thickness(0, 8, 0, 0),
                        Foreground = new SolidColorBrush(Color.FromRgb(0x5A, 0x5A, 0x5A))
                    });
            }
            var klasa = w.Klasa;
            // A remembered choice overrides the style's default.
            var domyslne = Wybor(klasa, w.Styl.DomyslnieWlaczona);
            if (domyslne) wlaczone.Add(klasa);

            // Prostokącik koloru warstwy: wypełnienie stylu, pierwszego elementu z wypełnieniem
            // albo kolor obrysu.
            var staly = w.Styl.Wypelnienie
                        ?? w.Elementy.FirstOrDefault(e => e.Wypelnienie is not null)?.Wypelnienie
                        ?? w.Styl.Obrys;
            // Colours are packed as 0xRRGGBB integers; the shifts and byte casts keep the low 8
            // bits of each part. For example, 0x336699 gives R 0x33, G 0x66 and B 0x99.
            var swatch = new Border
            {
                Width = 14, Height = 14, Margin = new Thickness(0, 0, 6, 0),
                Background = new SolidColorBrush(Color.FromRgb((byte)(staly >> 16), (byte)(staly >> 8), (byte)staly)),
                BorderBrush = new SolidColorBrush(Color.FromRgb((byte)(w.Styl.Obrys >> 16), (byte)(w.Styl.Obrys >> 8), (byte)w.Styl.Obrys)),
                BorderThickness = new Thickness(1)
            };
            // A truncated layer shows e.g. "12, ponad limit: 3"; otherwise only the element count.
            var naleznosc = w.Ucieto > 0 ? $"{w.Elementy.Count}, ponad limit: {w.Ucieto}" : $"{w.Elementy.Count}";
            var wiersz = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
            wiersz.Children.Add(swatch);
            wiersz.Children.Add(new TextBlock { Text = $"{w.Alias} ({naleznosc})", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });

            // Przebudowa tworzy menu na nowo — wybór trafia do pamięci, żeby nie wrócił do domyślnego.
            var klasaLokalna = klasa;
            // A change is stored under the layer class and toggles just that layer on the canvas,
            // with no scene rebuild.
            panel.Children.Add(JedenWybor(wiersz, domyslne,
                v => { Pamiec[klasaLokalna] = v; _plotno.UstawWarstwe(klasaLokalna, v); }));
        }
        if (_wynik.Warstwy.Count == 0)
            panel.Children.Add(new TextBlock { Text = "Brak innych obiektów z geometrią w kadrze.",
                Margin = new Thickness(0, 8, 0, 0), Foreground = new SolidColorBrush(Color.FromRgb(0x6E, 0x6E, 0x6E)) });

        _plotno.UstawWlaczone(wlaczone);

        // A new flyout replaces the previous one on every rebuild.
        _przWarstwy.Flyout = new Flyout { Content = new ScrollViewer { MaxHeight = 560, MinWidth = 320, Content = panel } };
    }

    /// <summary>Pole wyboru o dowolnej treści, zgłaszające każdą zmianę stanu.</summary>
    internal static CheckBox JedenWybor(object tresc, bool stan, Action<bool> zmiana)
    {
        // The handler is attached after the initial state is set, so building the menu does not
        // fire the callbacks.
        var cb = new CheckBox { Content = tresc, IsChecked = stan };
        // An indeterminate (null) state counts as false.
        cb.IsCheckedChanged += (_, _) => zmiana(cb.IsChecked == true);
        return cb;
    }

    /// <summary>
    /// Builds the status from the result's counters. Skipped items are gathered into one
    /// "Pominięto" list, where tree layers report LimitDrzew and all other layers LimitElementow.
    /// The terrain and picked-building lines follow on separate lines only when they are non-empty.
    /// </summary>
    private void OdswiezStatus()
    {
        var w = _wynik;
        var ci = CultureInfo.InvariantCulture;
        var tekst = $"Budynków: {w.Bryly.Count}";
        if (w.Warstwy.Count > 0)
            tekst += $", warstw płaskich: {w.Warstwy.Count} (menu „Warstwy”)";
        if (w.BezDanych > 0)
            tekst += $" (w tym {w.BezDanych} bez liczby kondygnacji — szare, przyjęto 1 kondygnację)";
        var pomin = new List<string>();
        if (w.Podziemnych > 0) pomin.Add($"podziemnych {w.Podziemnych}");
        if (w.BezGeometrii > 0) pomin.Add($"bez geometrii {w.BezGeometrii}");
        if (w.Uciete > 0) pomin.Add($"budynków ponad limit {_ust.Limit}: {w.Uciete}");
        foreach (var wg in w.Warstwy.Where(x => x.Ucieto > 0))
            pomin.Add($"{wg.Alias} ponad limit {(wg.Klasa is "DRZEWO_L" or "DRZEWO_G" ? _ust.LimitDrzew : _ust.LimitElementow)}: {wg.Ucieto}");
        if (pomin.Count > 0) tekst += ". Pominięto: " + string.Join(", ", pomin);
        // Adds up, across slope layers, the elements whose height was assumed rather than taken
        // from elevations.
        var skarp = w.Warstwy.Where(x => x.Klasa == "OT_Skarpa").Sum(x => x.ZWysokosciaPrzyjeta);
        var schody = w.Warstwy.FirstOrDefault(x => x.Klasa == "SCHODY");
        if (schody?.Elementy is { Count: > 0 })
            tekst += $", schodów: {schody.Elementy.Count} (stopień " +
                     $"{(_ust.WysokoscStopnia * 100).ToString("0.#", ci)} cm — przyjęty, wyżej przy budynku)";
        var lisc = w.Warstwy.FirstOrDefault(x => x.Klasa == "DRZEWO_L")?.Elementy.Count ?? 0;
        var igla = w.Warstwy.FirstOrDefault(x => x.Klasa == "DRZEWO_G")?.Elementy.Count ?? 0;
        if (lisc + igla > 0)
            tekst += $", drzew: {lisc + igla} (liściastych {lisc}, iglastych {igla}; wysokość przyjęta ok. " +
                     $"{_ust.WysokoscDrzewa.ToString("0.#", ci)} m ±20% — pole „Drzewo”)";
        if (skarp > 0)
            tekst += $". Skarp bez rzędnych: {skarp} (wysokość przyjęta {_ust.WysokoscSkarpy.ToString("0.0#", ci)} m " +
                     "— pole „Skarpa”)";
        tekst += ". Wysokość kondygnacji: " + _ust.WysokoscKondygnacji.ToString("0.0#", ci) +
                 " m (wysokości liczone od poziomu terenu).";
        if (_statusTerenu.Length > 0) tekst += "\n" + _statusTerenu;
        if (_opisWskazanego.Length > 0) tekst += "\nWskazany: " + _opisWskazanego;
        _status.Text = tekst;
    }

    // ---- Zdarzenia ----

    private void NaZGory(object? _, RoutedEventArgs __) => _plotno.ZGory();
    /// <summary>
    /// Restores the canvas's default view without rebuilding.
    /// </summary>
    private void NaResetuj(object? _, RoutedEventArgs __) => _plotno.Resetuj();
    private void NaPerspektywe(object? _, RoutedEventArgs __) => _plotno.Perspektywa = _przPerspektywa.IsChecked == true;
    /// <summary>
    /// Every rebuild triggered from the UI keeps the current camera.
    /// </summary>
    private void NaPrzebuduj(object? _, RoutedEventArgs __) => Przebuduj(zachowajKamere: true);
    private void NaKlawiszWysokosci(object? _, KeyEventArgs e)
    { if (e.Key == Key.Enter) { Przebuduj(zachowajKamere: true); e.Handled = true; } }
    /// <summary>
    /// Leaving a bound field rebuilds even without Enter, so edits are never silently dropped.
    /// </summary>
    private void NaOpuszczeniuPola(object? _, RoutedEventArgs __) => Przebuduj(zachowajKamere: true);
    private void NaKlawiszStopnia(object? _, KeyEventArgs e)
    { if (e.Key == Key.Enter) { Przebuduj(zachowajKamere: true); e.Handled = true; } }
    private void NaKlawiszDrzewa(object? _, KeyEventArgs e)
    { if (e.Key == Key.Enter) { Przebuduj(zachowajKamere: true); e.Handled = true; } }
    private void NaKlawiszSkarpy(object? _, KeyEventArgs e)
    { if (e.Key == Key.Enter) { Przebuduj(zachowajKamere: true); e.Handled = true; } }
    private void NaKlawiszPrzewyzszenia(object? _, KeyEventArgs e)
    { if (e.Key == Key.Enter) { Przebuduj(zachowajKamere: true); e.Handled = true; } }
    // Pole wysokości opisów: Enter zmienia tylko wysokość liter, bez przebudowy sceny.
    private void NaKlawiszOpisu(object? _, KeyEventArgs e)
    { if (e.Key == Key.Enter) { UstawWysokoscOpisow(); e.Handled = true; } }
    /// <summary>
    /// A null pick clears the description line.
    /// </summary>
    private void NaWskazanie(BrylaBudynku? b) { _opisWskazanego = b?.Opis() ?? ""; OdswiezStatus(); }
    /// <summary>
    /// Escape closes the window and marks the key as handled.
    /// </summary>
    private void NaKlawiszOkna(object? _, KeyEventArgs e) { if (e.Key == Key.Escape) { Close(); e.Handled = true; } }
    /// <summary>
    /// Focuses the canvas on opening so its keyboard controls work straight away.
    /// </summary>
    private void NaOtwarciu(object? _, System.EventArgs __) => _plotno.Focus();
}
