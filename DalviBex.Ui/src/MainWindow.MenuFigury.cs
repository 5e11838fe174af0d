/*
 * Builds the right-click context menu for one feature on a working layer, shows it at the pointer,
 * and carries out whatever the user picks. The feature is selected on the map before the menu is
 * built. Which items appear is decided once, when the menu is built, from the feature's kind
 * (point, linear or areal), the layer's flags, the feature's attributes and whether it belongs to
 * a block. Click handlers call the map view (`_mapa`) for interactive modes and redraws, and open
 * dialogs through the `Okno*` helpers. Most handlers that change data call
 * `_obszar.ZapamietajRobocza(false)` before the change, so one undo reverts it. Two toggle helpers
 * flip the report and print-mask flags and count the flagged features on every layer for the
 * status bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds and opens the menu for feature `f` on layer `w`; `poz` is the pointer position used
    /// when selecting. Item texts, visibility and enabled states are read once here, so the menu
    /// shows the state at the moment it opens. Some handlers (block membership) check the state
    /// again when clicked.
    /// </summary>
    private void PokazMenuFigura(WarstwaRobocza w, WorkFeature f, Avalonia.Point poz)
    {
        // Zaznacz figurę niezależnie od wyniku menu (Escape, zamknięcie); figura już wskazana zachowuje punkt aktywny
        if (!ReferenceEquals(_mapa.WybranaFigura, f)) _mapa.ZaznaczFigureZewn(w, f, poz);

        var menu = new MenuFlyout();

        // Maps the feature kind to a display word; any kind not listed here falls through to the
        // collection label.
        string opisF = f.Rodzaj switch
        {
            RodzajFeatury.Punkt => "punkt",
            RodzajFeatury.Linia => "linia",
            RodzajFeatury.Wielokat => "poligon",
            RodzajFeatury.MultiPunkt => "multipunkt",
            RodzajFeatury.MultiLiniowy => "multilinia",
            RodzajFeatury.MultiPowierzchniowy => "multipoligon",
            _ => "kolekcja",
        };
        // A disabled item used as a title: kind, vertex count and layer name, which cannot be
        // clicked.
        menu.Items.Add(new MenuItem
        {
            Header = $"{opisF} — {f.LiczbaWierzcholkow()} pkt, warstwa „{w.Nazwa}”",
            IsEnabled = false,
        });
        menu.Items.Add(new Separator());

        var miEdycja = new MenuItem { Header = "Edycja atrybutów", InputGesture = new KeyGesture(Key.E) };
        miEdycja.Click += async (_, _) =>
        {
            // The dialog returns `bool?`; only an explicit `true` goes on, so cancelling or
            // closing the window leaves the feature untouched and records no undo step.
            var ok = await OknoAtrybutow.Pokaz(this, w, f);
            if (ok != true) return;
            _obszar.ZapamietajRobocza(false);   // punkt do cofania: poprzednie atrybuty cofają się jednym ⌘Z
            f.Dodatkowe = null;  // ponowna interpretacja przez rozpoznawacz (w tym Zasieg = koło)
            f.Raster = null; f.MaskaDane = null; f.MaskaBadx = 0;   // obraz przelicza się z nowych opisów
            f.PrzesuniecieOpisu = null; f.KatOpisu = null; f.OpisyDodatkowe = null;   // opis gubi swoje przesunięcie
            // Redraw after clearing the derived fields above, so recognition, raster and label
            // placement are rebuilt from the new attributes.
            _mapa.OdswiezDaneWlasne();
            // Status shows the feature's `Kod`, falling back to `GmlId`, then to a generic word.
            _status.Text = f.Kod ?? f.GmlId ?? "obiekt";
        };
        menu.Items.Add(miEdycja);

        // Czołówka: linia (nie pomiarowa) na warstwie pomiarowej albo już oznaczona flagą.
        if (f.TypLiniowy && !f.LiniaPomiarowa && (w.Pomiarowa || f.Czolowka))
        {
            // The header follows the current flag, and the click flips it, so the same item both
            // sets and clears the marker.
            var miCz = new MenuItem { Header = f.Czolowka ? "Zdejmij znacznik czołówki" : "Czołówka (opis długości zamiast kreski)" };
            miCz.Click += (_, _) =>
            {
                // Undo point is taken before the flag flips, so one undo restores the previous
                // marker state.
                _obszar.ZapamietajRobocza(false);
                f.Czolowka = !f.Czolowka;
                _mapa.OdswiezDaneWlasne();
                AktualizujMenu();
                _status.Text = f.Czolowka ? "Linia jako czołówka obrębu" : "Zdjęto znacznik czołówki";
            };
            menu.Items.Add(miCz);
        }

        // A block counts only when it holds more than one object; a feature alone in its block
        // gets the single-object appearance and move items. The value is captured by the handlers
        // below.
        bool naBloku = _mapa.WBloku(f) && _mapa.LiczbaBlokuWorkData > 1;
        // `Polszczyzna.DoMowy` receives the count plus three word forms and picks the form that
        // fits the count.
        var miStyl = new MenuItem { Header = naBloku ? $"Wygląd graficzny bloku ({Polszczyzna.DoMowy(_mapa.LiczbaBlokuWorkData, "obiekt", "obiekty", "obiektów")})…" : "Wygląd graficzny…" };
        miStyl.Click += async (_, _) =>
        {
            if (naBloku)
            {
                // Snapshot of the block's appearance before the dialog, compared afterwards so an
                // unchanged confirm adds no undo step.
                var przedBloku = _mapa.WygladBloku(w, f);
                // Podpowiedź w systemowym kolorze tematu — taki sam jak nalepki
                var atBloku = f.Atrybuty;
                // Hint text for the dialog: empty when the feature has no attributes; otherwise
                // built from the listed register keys, with a found value trimmed and prefixed by
                // two spaces.
                string etBloku = atBloku == null ? ""
                    : (new[] { "JPT", "EGIB", "ULDK", "FED" }.Select(k =>
                        atBloku.TryGetValue(k, out string? v) && !string.IsNullOrWhiteSpace(v) ? "  " + v.Trim() : "").FirstOrDefault() ?? "");
                // System theme brush, passed only to the block sketch; the single-object sketch
                // below uses the default.
                var brush = WygladFigury.PedzelSystemowy();
                var wygBloku = await OknoWygladu.Pokaz(this, w, f, false, podklad: BitmapaPodkladu.MiniaturaPodkladu(w), podpowiedz: etBloku,
                    szkicObiektu: SzkicProjektu.MiniaturaBitmapa(new[] { f }, this, brush));
                // `null` means the dialog was cancelled; nothing changes.
                if (wygBloku is null) return;
                // The undo point and the new block appearance are applied only when `Taki` reports
                // a difference from the snapshot.
                if (!WygladFigury.Taki(wygBloku, przedBloku)) { _obszar.ZapamietajRobocza(false); _mapa.UstawWygladBloku(w, f, wygBloku); }
                AktualizujMenu();
                return;
            }
            // Stały wygląd obiektu na danych, osobny od stylu warstwy
            var przed = f.Reczny;
            // Podpowiedź = treść nalepki, którą kreator malowania poda obiekt: identyfikator
            // lub oznaczenie ewidencyjne (JPT/EGIB/ULDK/FED), a dopiero bez nich nazwa obiektu.
            var at = f.Atrybuty;
            // Same hint rule as for the block, read from this feature's attributes.
            string et = at == null ? ""
                : (new[] { "JPT", "EGIB", "ULDK", "FED" }.Select(k =>
                    at.TryGetValue(k, out string? v) && !string.IsNullOrWhiteSpace(v) ? "  " + v.Trim() : "").FirstOrDefault() ?? "");
            var wyg = await OknoWygladu.Pokaz(this, w, f, podklad: BitmapaPodkladu.MiniaturaPodkladu(w), podpowiedz: et,
                szkicObiektu: SzkicProjektu.MiniaturaBitmapa(new[] { f }, this));
            if (wyg is null) return;
            // The appearance is stored on the feature itself (`Reczny`), and only when it differs
            // from the value held before the dialog opened.
            if (!WygladFigury.Taki(wyg, przed)) { _obszar.ZapamietajRobocza(false); f.Reczny = wyg; }
            AktualizujMenu();
        };
        menu.Items.Add(miStyl);

        // Obiekt GML oznaczony jako usunięty można przywrócić
        var atr = f.Atrybuty;
        // Restoring is offered only when `gml:id` is present and non-empty and the `usunięty` key
        // exists, whatever its value; the id is captured for the click.
        if (atr != null && atr.TryGetValue("gml:id", out var gidWykr) && gidWykr.Length > 0 && atr.ContainsKey("usunięty"))
        {
            menu.Items.Add(new Separator());
            var miPrzywroc = new MenuItem { Header = "Przywróć obiekt GML…" };
            miPrzywroc.Click += (_, _) => PrzywrocObiektGml(w, f, gidWykr);
            menu.Items.Add(miPrzywroc);
        }

        // ----- Edycja punktów -----
        if (!f.TypPunktowy)
        {
            // Enabled only when the map had an active vertex as the menu opened; the sub-items are
            // not disabled separately.
            var miPunkt = new MenuItem { Header = "Operacje na aktywnym punkcie", IsEnabled = _mapa.MaAktywnyPunkt };

            // Local helper for the vertex-choice items. It redraws, then passes the map's active
            // vertex index (paired with `f`) or null to the chooser. A returned (layer, feature,
            // index) selects that vertex, which may be on another feature; null falls back to
            // selecting the whole feature at the last pointer position. The status bar is updated
            // afterwards.
            void PrzeniesAktywny(Func<(WorkFeature f, int w)?, (WarstwaRobocza, WorkFeature, int)?> nowy)
            {
                _mapa.OdswiezDaneWlasne();
                var nowyAkt = nowy(_mapa.AktywnyWierzcholek is int aw ? (f, aw) : null);
                if (nowyAkt.HasValue) _mapa.ZaznaczPunktZewn(nowyAkt.Value.Item1, nowyAkt.Value.Item2, nowyAkt.Value.Item3);
                else                  _mapa.ZaznaczFigureZewn(w, f, _mapa.PozaOstatnia);
                AktualizujStatusAktywnego();
            }

            // Wybór aktywnego wierzchołka: następny/poprzedni, pierwszy/ostatni.
            var wyborF = new MenuItem { Header = "Wybór punktu" };
            // Adds one vertex-choice item. `InputGesture` only labels the shortcut in the menu; it
            // does not bind the key.
            void DodajWyb(string nazwa, Key klawisz, KeyModifiers mod, Action akcja)
            {
                var mi = new MenuItem
                {
                    Header = nazwa,
                    InputGesture = new KeyGesture(klawisz, mod)
                };
                mi.Click += (_, _) => akcja();
                wyborF.Items.Add(mi);
            };
            // Tab and Shift+Tab step forward and back; Home and End jump to the first and last
            // vertex.
            DodajWyb("następny",  Key.Tab, KeyModifiers.None, () => PrzeniesAktywny(_mapa.WybierzNastepny));
            DodajWyb("poprzedni", Key.Tab, KeyModifiers.Shift, () => PrzeniesAktywny(_mapa.WybierzPoprzedni));
            DodajWyb("pierwszy",  Key.Home, KeyModifiers.None, () => PrzeniesAktywny(_mapa.WybierzPierwszy));
            DodajWyb("ostatni",   Key.End, KeyModifiers.None, () => PrzeniesAktywny(_mapa.WybierzOstatni));
            miPunkt.Items.Add(wyborF);

            var miUsunP = new MenuItem { Header = "Usuń punkt", InputGesture = new KeyGesture(Key.Back) };
            miUsunP.Click += (_, _) =>
            {
                // Without an active vertex the click does nothing.
                if (_mapa.AktywnyWierzcholek is not int k) return;
                w.UsunWierzcholek(f, k);
                // Keeps the same index after removal, so it now points at the vertex that followed
                // the removed one. For example, removing index 1 of (0,0),(10,0),(10,10) leaves
                // (10,10) active.
                _mapa.UstawAktywny(f, k);
                _mapa.OdswiezDaneWlasne();
                _mapa.PoczatekTrasy();
                AktualizujStatusAktywnego();
            };
            var miPrzesunP = new MenuItem { Header = "Przesuń punkt", InputGesture = new KeyGesture(Key.M) };
            miPrzesunP.Click += (_, _) => _mapa.PrzesunPunkt(w, f);
            var miDodajP = new MenuItem { Header = "Dodaj punkt", InputGesture = new KeyGesture(Key.I) };
            miDodajP.Click += (_, _) => _mapa.DodajPunktNaSladzie(w, f);

            miPunkt.Items.Add(miUsunP);
            miPunkt.Items.Add(miPrzesunP);
            miPunkt.Items.Add(miDodajP);

            var miWys = new MenuItem { Header = "Wysokość punktu…", InputGesture = new KeyGesture(Key.H) };
            miWys.Click += (_, _) => _mapa.EdytujAktywny(w, f);
            miPunkt.Items.Add(new Separator());
            miPunkt.Items.Add(miWys);

            // Podział obiektu w aktywnym wierzchołku: poligon cięciwą, linia na dwie.
            if (f.TypPowierzchniowy || f.Rodzaj == RodzajFeatury.Linia)
            {
                // An areal feature waits for a second vertex to form the chord (hence the
                // ellipsis); a line is split at once at the active vertex.
                var miPodz = new MenuItem { Header = f.TypPowierzchniowy ? "Podziel obiekt od tego punktu…" : "Podziel obiekt w tym punkcie",
                                            IsEnabled = _mapa.MaAktywnyPunkt };
                ToolTip.SetTip(miPodz, f.TypPowierzchniowy
                    ? "Skrót: ukośnik (/). Wskażesz drugi wierzchołek, a cięciwa między nimi rozetnie obrys na dwie części. W miejsce jednego obiektu wchodzą dwa."
                    : "Skrót: ukośnik (/). Linia rozpada się na dwie w tym wierzchołku; punkt cięcia należy do obu części, więc przerwy nie ma.");
                miPodz.Click += (_, _) => _mapa.PrzetnijObiektTutaj(w, f);
                miPunkt.Items.Add(new Separator());
                miPunkt.Items.Add(miPodz);
            }

            // Przecięcie: wstawia w obrys figury punkt jej przecięcia z obrysem figury wskazanej kursorem.
            var miPrzec = new MenuItem { Header = "Wstaw punkt przecięcia", InputGesture = new KeyGesture(Key.X) };
            ToolTip.SetTip(miPrzec, "Wstawia w obrys tego obiektu punkt jego przecięcia z obrysem obiektu wskazanego kursorem. Szuka w promieniu 15 pikseli; gdy przecięć jest kilka, bierze najbliższe. Czy punkt trafia także do obiektu przecinanego, rozstrzyga ustawienie w Opcje → Edycja → Włączanie punktów przecięcia.");
            miPrzec.Click += (_, _) => _mapa.DodajPunktPrzeciecia(w, f);
            miPunkt.Items.Add(new Separator());
            miPunkt.Items.Add(miPrzec);

            menu.Items.Add(miPunkt);
        }
        else
        {
            // Dla punktu zostaje tylko „Wysokość punktu…” bezpośrednio (bez podmenu)
            var miWys = new MenuItem { Header = "Wysokość punktu…", InputGesture = new KeyGesture(Key.H) };
            // For a point feature the height item sits at the top level and is enabled only when
            // an active point exists.
            miWys.IsEnabled = _mapa.MaAktywnyPunkt;
            miWys.Click += (_, _) => _mapa.EdytujAktywny(w, f);
            menu.Items.Add(miWys);
        }

        // Przesuwanie obiektu albo całego bloku.
        var miRuch = new MenuItem { Header = naBloku ? $"Przesuń blok ({Polszczyzna.DoMowy(_mapa.LiczbaBlokuWorkData, "obiekt", "obiekty", "obiektów")})…" : "Przesuń obiekt…" };
        ToolTip.SetTip(miRuch, "Wskaż punkt odniesienia, potem docelowy (lewy = punkt, prawy = kursor).");
        // The map view runs the two-click move; with a block the whole block moves.
        miRuch.Click += (_, _) => _mapa.PrzesunFigure(w, f);
        menu.Items.Add(miRuch);

        // Zmiana wielkości rastra: tylko gdy obiekt ma raster.
        if (f.Raster is { Length: > 0 })
        {
            var miRastr = new MenuItem { Header = "Zmień wielkość rastra…" };
            ToolTip.SetTip(miRastr, "Rozpina prostokąt pod obrazem od nowa — tymi samymi regułami co przy wstawianiu.");
            miRastr.Click += async (_, _) =>
            {
                // The options dialog returns null on cancel, and then nothing changes.
                var opis = await OknoOpcjiRastra.Pokaz(this);
                if (opis is null) return;
                // The new rectangle is spanned from the feature's current vertices and the chosen
                // options.
                _mapa.ZastosujRozmiarRastra(w, f, f.Punkty, opis);
                AktualizujStatusAktywnego();
            };
            menu.Items.Add(miRastr);
        }

        // `MapView.MoznaKontynuowac` decides whether this feature can be extended with further
        // vertices.
        if (MapView.MoznaKontynuowac(f))
        {
            var miKont = new MenuItem { Header = "Kontynuuj obiekt", InputGesture = new KeyGesture(Key.K) };
            miKont.Click += (_, _) => _mapa.KontynuujFigure(w, f);
            menu.Items.Add(miKont);
        }

        // Warstwa usługowa nie przyjmuje nowych obiektów — pozycję wtedy chowamy, a nie szarzymy, bo nic by nie mówiła
        if (!w.Uslugowa)
        {
            // The layer name is shortened to 40 characters by `Skroc` so the header stays
            // readable.
            var miNowy = new MenuItem { Header = "Twórz nowy obiekt na warstwie „" + Skroc(w.Nazwa, 40) + "”" };
            ToolTip.SetTip(miNowy, "Włącza tworzenie obiektów na warstwie, do której należy ten obiekt.");
            miNowy.Click += async (_, _) => await WybierzWarstweDoTworzenia(w);
            menu.Items.Add(miNowy);
        }

        // Podział działki: tylko powierzchniowe. Jeśli działka sama pochodzi z podziału
        // albo połączenia wykonanego w programie, pozycji nie ma.
        if (f.TypPowierzchniowy)
        {
            // Parcels produced in the program are recognised by the code `działka projektowana` or
            // a non-blank `zDzialki` or `zDzialek` attribute. With no attributes, `?.` yields
            // null, which counts as blank.
            bool zPodzialuLubPolaczenia = f.Kod == "działka projektowana" || !string.IsNullOrWhiteSpace(f.Atrybuty?.GetValueOrDefault("zDzialki"))
                || !string.IsNullOrWhiteSpace(f.Atrybuty?.GetValueOrDefault("zDzialek"));
            string? gidF = f.Atrybuty?.GetValueOrDefault("gmlId");
            // Also hidden when another feature on the same layer has a `GmlId` equal to this
            // feature's `gmlId` attribute. For example, with attribute `gmlId` = "A" and a second
            // feature whose `GmlId` is "A", the division item is not added.
            bool zZewidPodzialu = !string.IsNullOrWhiteSpace(gidF)
                && w.Featury.Any(x => x != f && x.GmlId == gidF);
            if (!zPodzialuLubPolaczenia && !zZewidPodzialu)
            {
                var miPodzial = new MenuItem { Header = "Podział działki…" };
                miPodzial.Click += (_, _) => PokazKreatorPodzialu(w, f);
                menu.Items.Add(miPodzial);
            }

            // Wynik gotowego projektu podziału wraca do GML-a — tylko gdy działka
            // macierzysta pochodzi z GML-a i są działki z podziału do wstawienia.
            var macPodzialu = MacierzystaZGml(f);
            // Shown only when a parent parcel from GML is found and `MaDzialkiZPodzialu` reports
            // parcels for its `GmlId`.
            if (macPodzialu is not null && MaDzialkiZPodzialu(macPodzialu.GmlId))
            {
                var miGml = new MenuItem { Header = "Wstaw wynik podziału działki do GML" };
                miGml.Click += (_, _) => PokazWstawPodzialu(w, f);
                menu.Items.Add(miGml);
            }

            // Wykaz zmian dla projektu podziału: czyta działki z tej konkretnej warstwy wariantu.
            var kopiaMac = KopiaMacierzystejWarstwy(w, f);
            // The project parcels are read here only to decide whether to show the item; the
            // handler reads them again when clicked.
            if (kopiaMac is not null && DzialkiProjektuWarstwy(w, kopiaMac).Count > 0)
            {
                var miWykaz = new MenuItem { Header = "Wykaz zmian gruntowych dla projektu podziału…" };
                ToolTip.SetTip(miWykaz, "Wykaz dla wariantu podziału z tej warstwy — do sekcji „Kopie map do celów prawnych”.\n" +
                    "To nie jest wykaz zmian danych ewidencyjnych: ten powstaje z porównania wersji GML.");
                miWykaz.Click += async (_, _) =>
                {
                    // The layer chooser lists only other layers that are present and visible; null
                    // means cancelled.
                    var zakres = await OknoWarstw.Pokaz(this, "Opis zmian w danych ewidencyjnych", "Wykaz zmian gruntowych",
                        _obszar.Robocza.Warstwy.Where(x => x != w && x.Obecna && x.Widoczna), _mapa.Mozliwosci);
                    if (zakres is null) return;
                    // The statement page is built from the loaded file and the ids of the chosen
                    // layers.
                    var str = new StronaWykazu(_obszar.Robocza.Ladowanie.Plik, zakres.Select(x => x.Id).ToHashSet());
                    // When `Pobierz` yields no page, the check summary from `Kontrola` is shown,
                    // or a fixed message when that is null, and the flow stops.
                    if (str.Pobierz() is not StronaWykazu gotowa)
                    { await OknoTekstu.Pokaz(this, "Wykaz zmian gruntowych", str.Kontrola()?.StreszczenieUzytkownikowi ?? "Brak stron wykazu."); return; }
                    // The user picks parcels from the parent copy and this layer's project
                    // parcels; null means cancelled.
                    var wybrane = await OknoDzialek.Pokaz(this, kopiaMac, null, new[] { (w, f) }, DzialkiProjektuWarstwy(w, kopiaMac), false, _mapa.Mozliwosci);
                    if (wybrane is null) return;
                    await CiagWykazu(gotowa, kopiaMac, wybrane);
                };
                menu.Items.Add(miWykaz);
            }

            // Połączenie działek: tylko gdy są aktywne działki do połączenia.
            var laczoneAkt = DzialkiPolaczeniaAktywne(f);
            // `DzialkiPolaczeniaAktywne` returns null when there is nothing to merge, and the item
            // is then left out.
            if (laczoneAkt is not null)
            {
                var miGml = new MenuItem { Header = "Wstaw wynik połączenia działek do GML…" };
                ToolTip.SetTip(miGml, "Działka łączna staje się działką ewidencyjną, a działki, które przykrywa,\n" +
                                      "są wykreślane. Budynki wskazujące łączone działki zostają przepięte na łączną.");
                miGml.Click += (_, _) => PokazWstawPolaczenia(w, f);
                menu.Items.Add(miGml);
            }
            // The merger statement depends only on a non-blank `zDzialek` attribute.
            if (!string.IsNullOrWhiteSpace(f.Atrybuty?.GetValueOrDefault("zDzialek")))
            {
                var miWykaz = new MenuItem { Header = "Wykaz zmian gruntowych dla projektu połączenia…" };
                ToolTip.SetTip(miWykaz, "Po lewej łączone działki z GML-a, po prawej działka łączna z tej warstwy.\n" +
                                        "Na mapę z projektem trafia przez kreator wydruku (Dodaj → Wykaz zmian gruntowych).");
                miWykaz.Click += async (_, _) =>
                {
                    var zakres = await OknoWarstw.Pokaz(this, "Opis zmian w danych ewidencyjnych", "Wykaz zmian gruntowych",
                        _obszar.Robocza.Warstwy.Where(x => x != w && x.Obecna && x.Widoczna), _mapa.Mozliwosci);
                    if (zakres is null) return;
                    var str = new StronaWykazu(_obszar.Robocza.Ladowanie.Plik, zakres.Select(x => x.Id).ToHashSet());
                    if (str.Pobierz() is not StronaWykazu gotowa)
                    { await OknoTekstu.Pokaz(this, "Wykaz zmian gruntowych", str.Kontrola()?.StreszczenieUzytkownikowi ?? "Brak stron wykazu."); return; }
                    // Unlike the division statement, no parcel chooser appears: this layer and the
                    // merged parcel go straight into the statement.
                    await CiagWykazu(gotowa, w, new[] { f });
                };
                menu.Items.Add(miWykaz);
            }
        }

        // Zakres pracy geodezyjnej: ustawienie albo zgłoszenie pracy.
        if (f.TypPowierzchniowy && !ZakresPracy.JestZakresem(w))
        {
            // This condition and the next are opposites for areal features, so exactly one of the
            // two work-scope items appears.
            var miZakres = new MenuItem { Header = "Ustaw jako zakres pracy geodezyjnej" };
            miZakres.Click += (_, _) => UstawZakresPracy(f);
            menu.Items.Add(miZakres);
        }
        if (f.TypPowierzchniowy && ZakresPracy.JestZakresem(w))
        {
            var miSpraw = new MenuItem { Header = "Zgłoś pracę geodezyjną…" };
            miSpraw.Click += (_, _) => OtworzSprawozdanie(f);
            menu.Items.Add(miSpraw);
        }

        // Przesunięcie opisu: tylko gdy obiekt w ogóle ma opis do przesunięcia.
        if (MapView.MaOpis(f))
        {
            var miOpis = new MenuItem { Header = "Przesuń opis…", InputGesture = new KeyGesture(Key.S) };
            ToolTip.SetTip(miOpis, "Prawy klik ustawia położenie napisu, Alt + prawy klik obraca. Enter kończy, Esc cofa.");
            miOpis.Click += (_, _) => _mapa.RozpocznijPrzesuwanieOpisu(w, f);
            menu.Items.Add(miOpis);

            // Powrót także wtedy, gdy zmieniono sam obrót opisu albo opisy dodatkowe.
            if (f.PrzesuniecieOpisu.HasValue || f.KatOpisu.HasValue || f.OpisyDodatkowe is not null)
            {
                // Reset is offered when any of the offset, the angle or the extra labels has been
                // set.
                var miOpisReset = new MenuItem { Header = "Przywróć domyślne położenie opisu" };
                miOpisReset.Click += (_, _) =>
                {
                    // Undo point first, so one undo brings back the moved label.
                    _obszar.ZapamietajRobocza(false);
                    _mapa.PrzywrocDomyslnyOpis(w, f);
                    _status.Text = f.Kod ?? f.GmlId ?? "obiekt";
                };
                menu.Items.Add(miOpisReset);
            }
        }

        // Maska wydruku — tylko powierzchniowa: mówi, co wychodzi na arkusz (granica zakresu
        // na mapie z projektem). Czy wchodzi w grę na danym wydruku, rozstrzyga znacznik w oknie wydruku.
        if (f.TypPowierzchniowy)
        {
            // The header follows the current flag; the click goes to `PrzelaczMaskeWydruku`, which
            // flips it.
            var miMaska = new MenuItem
            {
                Header = f.MaskaWydruku ? "Zdejmij maskę wydruku" : "Ustaw jako maskę wydruku"
            };
            ToolTip.SetTip(miMaska, "Figura wyznaczająca, co wychodzi na arkusz — poza nią nie drukuje się nic z treści.\n" +
                "Czy maska wchodzi w grę na danym wydruku, rozstrzyga znacznik w oknie wydruku.");
            miMaska.Click += (_, _) => PrzelaczMaskeWydruku(w, f);
            menu.Items.Add(miMaska);
        }

        // Zmiana kolejności punktów
        if (!f.TypPunktowy)
        {
            var miKol = new MenuItem { Header = "Zmiana kolejności punktów", InputGesture = new KeyGesture(Key.P) };
            miKol.Click += (_, _) => UstawRecznie();
            menu.Items.Add(miKol);
        }

        // Punkt osnowy wchodzący w skład sprawozdania technicznego. Tylko w wersji z modułem operatu.
        if (FunkcjeWersji.OperatDostepny && f.Rodzaj == RodzajFeatury.Punkt && OsnowaSprawozdania.Osnowa(f.Kod))
        {
            // Shown only when the operat module is available, the feature is a single point and
            // its code is a control-point code.
            var miSpraw = new MenuItem { Header = f.WSprawozdaniu ? "Usuń ze sprawozdania" : "Dodaj do sprawozdania" };
            ToolTip.SetTip(miSpraw, "Punkt osnowy, na którym wykonano pomiar kontrolny — trafia do punktu 10 sprawozdania technicznego.");
            miSpraw.Click += (_, _) => PrzelaczWSprawozdaniu(w, f);
            menu.Items.Add(miSpraw);
        }

        // Składanie obiektów w jeden blok — przeniesienie jednego obiektu
        // przenosi cały blok, patrz MapView.WBloku.
        var miBlok = new MenuItem { Header = _mapa.WBloku(f) ? "Wyłącz z bloku" : "Dodaj do bloku" };
        // As elsewhere in this menu, the gesture only labels the key.
        miBlok.InputGesture = new KeyGesture(Key.B);
        miBlok.Click += (_, _) =>
        {
            // Membership is read again at click time, not taken from the header; the call removes
            // from or adds to the group and returns the affected (layer, feature), or null.
            var z = _mapa.WBloku(f) ? _mapa.WyjmijZGrupy(w, f) : _mapa.DolaczDoGrupy(w, f);
            // On null no undo point is recorded; the message depends on whether the feature is
            // currently in a block.
            if (z is null) { _status.Text = _mapa.WBloku(f) ? "Obiekt w bloku albo nie ma go na liście" : "Obiektu nie ma na liście"; return; }
            _obszar.ZapamietajRobocza(false);
            // Selects the feature returned by the group operation, which need not be `f`.
            _mapa.ZaznaczFigureZewn(z.Value.ww, z.Value.wf);
            AktualizujMenu();
            // Checks the returned feature's membership to word the result.
            _status.Text = _mapa.WBloku(z.Value.wf) ? $"Do bloku dodano: {z.Value.wf.Kod ?? z.Value.wf.GmlId ?? "obiekt"}" : $"Zabrano z listy i wyłączono z bloku: {z.Value.wf.Kod ?? z.Value.wf.GmlId ?? "obiekt"}";
        };
        menu.Items.Add(miBlok);

        menu.Items.Add(new Separator());

        var miUsun = new MenuItem { Header = "Usuń obiekt", InputGesture = new KeyGesture(Key.Delete) };
        miUsun.Click += (_, _) =>
        {
            // Undo point before removal, so undo brings the feature back with its vertices.
            _obszar.ZapamietajRobocza(false);
            w.Featury.Remove(f);
            _mapa.OdswiezDaneWlasne();
            AktualizujMenu();
            _status.Text = "Obiekt usunięty";
        };
        menu.Items.Add(miUsun);

        // Posted to the UI dispatcher so the menu opens after the current event has finished;
        // `true` places it at the pointer.
        Dispatcher.UIThread.Post(() => menu.ShowAt(_mapa, true));
    }

    /// <summary>Włącza/wyłącza punkt osnowy w sprawozdaniu technicznym (menu obiektu).</summary>
    private void PrzelaczWSprawozdaniu(WarstwaRobocza w, WorkFeature f)
    {
        // Undo point first, so one undo reverts the toggle.
        _obszar.ZapamietajRobocza(false);
        f.WSprawozdaniu = !f.WSprawozdaniu;
        // Counted after the toggle, across every feature on every layer. For example, with two
        // points already flagged and this one added, `ile` is 3.
        int ile = _obszar.Robocza.Warstwy.SelectMany(x => x.Featury).Count(x => x.WSprawozdaniu);
        _mapa.OdswiezDaneWlasne();
        AktualizujMenu();
        _status.Text = (f.WSprawozdaniu ? "Punkt " + f.Numer + " dodany do sprawozdania" : "Punkt " + f.Numer + " usunięty ze sprawozdania")
            + $" — punktów osnowy w sprawozdaniu: {ile}.";
    }

    /// <summary>Włącza/wyłącza figurę jako maskę wydruku (menu obiektu).</summary>
    private void PrzelaczMaskeWydruku(WarstwaRobocza w, WorkFeature f)
    {
        // Undo point first, so one undo reverts the toggle.
        _obszar.ZapamietajRobocza(false);
        f.MaskaWydruku = !f.MaskaWydruku;
        // Counted after the toggle across all layers; the hint about the print window is appended
        // only when at least one mask remains.
        int ile = _obszar.Robocza.Warstwy.SelectMany(x => x.Featury).Count(x => x.MaskaWydruku);
        _mapa.OdswiezDaneWlasne();
        AktualizujMenu();
        _status.Text = (f.MaskaWydruku ? "Figura ustawiona jako maska wydruku" : "Zdjęto maskę wydruku z figury")
            + $" — figur maskujących: {ile}."
            + (ile > 0 ? " Przycinanie włącza się w oknie wydruku." : "");
    }

    /// <summary>Obrys wszystkich figur-masek wydruku widocznych warstw — do przycinania scalonych
    /// części i do pozostawienia żywego obrysu zakresu na mapie z projektem.</summary>
    private List<List<Wspolrzedna>> ObrysMaskiWydruku()
    {
        // Delegates to `MaskaWydruku.Obrys` over all working layers.
        return MaskaWydruku.Obrys(_obszar.Robocza.Warstwy);
    }
}
