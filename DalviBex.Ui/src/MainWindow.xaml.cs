/*
 * Builds the right-click context menu for a clicked map object and shows it over the map.
 * PokazMenu first makes the clicked object the active one. It then assembles a MenuFlyout whose
 * item handlers call other window methods, covering attributes, block membership, selection by
 * code and relations, point editing, splitting, offset copies, enclaves and deletion. Whether an
 * item is enabled, and often whether it is added at all, depends on _mapa, _aktywny and
 * _tylkoPodglad as they stand while the menu is built, and counts in captions are fixed at that
 * moment.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

public partial class MainWindow : Window
{
    /// <summary>Menu kontekstowe klikniętego obiektu.</summary>
    private void PokazMenu(ObiektGml obiekt, Point pozycja)
    {
        // A null object produces no menu and leaves the active object and the title unchanged.
        if (obiekt is null) return;
        // This must happen before the menu is built, because later checks read _aktywny rather
        // than the parameter: sign rotation, splitting, offset objects and enclaves.
        _aktywny = obiekt;                                    // prawy klik aktywuje obiekt
        AktualizujTytul();
        var menu = new MenuFlyout();

        // Edycja atrybutów obiektu.
        var atrybuty = new MenuItem { Header = "Edycja atrybutów", InputGesture = new KeyGesture(Key.E) };
        atrybuty.Click += (_, _) => EdytujAtrybutyObiektu(obiekt);
        menu.Items.Add(atrybuty);

        // The caption reflects block membership at build time. The handler first makes this object
        // selected and active, so the toggle applies to it even if another object became active in
        // the meantime.
        var blok = new MenuItem { Header = _mapa.WBlokuGml(obiekt.GmlId) ? "Wyłącz z bloku" : "Dodaj do bloku", InputGesture = new KeyGesture(Key.B) };
        blok.Click += (_, _) => { ZaznaczIAktywnyTenObiekt(obiekt); PrzelaczWBlok(); };
        menu.Items.Add(blok);

        // Kopia pojedynczego obiektu — tylko ta jedna geometria, niezależnie od zaznaczenia.
        var kopia = new MenuItem { Header = "Kopiuj do warstwy roboczej…" };
        var doKopii = obiekt;                                 // żeby nie ujął tego, co aktywne później
        kopia.Click += (_, _) => ZrobKopieWarstwyRobocze(doKopii);
        menu.Items.Add(kopia);

        menu.Items.Add(new Separator());
        // The WMS information item receives the click position rather than the object, so it
        // describes the clicked place on the map.
        menu.Items.Add(PozycjaInfoWms(pozycja));
        menu.Items.Add(MenuSerwisyInternetowe());
        // The land-register item is optional. When PozycjaKsiegiWieczystej returns null, nothing
        // is added.
        var ksiegaMenu = PozycjaKsiegiWieczystej(obiekt);
        if (ksiegaMenu is not null) menu.Items.Add(ksiegaMenu);

        // Zaznaczanie po kodzie i po relacjach.
        menu.Items.Add(new Separator());
        // The outgoing count is the object's own reference list. The incoming count comes from the
        // object's session, and is 0 when SesjaObiektu returns null. For example, an object with 3
        // references and no session shows an enabled "(3)" item and a disabled "(0)" item.
        int wskazywane = obiekt.Referencje.Count;
        int wskazujace = _obszar.SesjaObiektu(obiekt)?.AktywniWskazujacy(obiekt).Count ?? 0;
        // A missing catalogue code becomes an empty string. That disables the whole
        // select/deselect submenu and drops the parenthesised code from both captions.
        string kod = _mapa.KodKatalogowy(obiekt) ?? "";
        var zaznaczPodkod = new MenuItem { Header = "Zaznacz/Odznacz", IsEnabled = kod.Length > 0 };
        var zaznaczKod = new MenuItem { Header = kod.Length > 0 ? $"Zaznacz o kodzie aktywnego ({kod})" : "Zaznacz o kodzie aktywnego" };
        zaznaczKod.InputGesture = new KeyGesture(Key.L, KeyModifiers.Control);
        // klasa: false is passed both here and for deselection, so these two items work on the
        // code rather than on the class.
        zaznaczKod.Click += (_, _) => ZaznaczPoKoduAktywnego(klasa: false);
        zaznaczPodkod.Items.Add(zaznaczKod);
        var odznaczKod = new MenuItem { Header = kod.Length > 0 ? $"Odznacz o kodzie aktywnego ({kod})" : "Odznacz o kodzie aktywnego" };
        odznaczKod.InputGesture = new KeyGesture(Key.Q, KeyModifiers.Control);
        odznaczKod.Click += (_, _) => OdznaczPoKoduAktywnego(klasa: false);
        zaznaczPodkod.Items.Add(odznaczKod);
        menu.Items.Add(zaznaczPodkod);
        var relacje = new MenuItem { Header = "Relacje z innymi obiektami" };
        var zaznaczWskazywane = new MenuItem { Header = $"Zaznacz obiekty wskazywane przez obiekt ({wskazywane})", IsEnabled = wskazywane > 0 };
        zaznaczWskazywane.Click += (_, _) => ZaznaczRelacje(wskazywane: true);
        relacje.Items.Add(zaznaczWskazywane);
        var zaznaczWskazujace = new MenuItem { Header = $"Zaznacz obiekty wskazujące na obiekt ({wskazujace})", IsEnabled = wskazujace > 0 };
        zaznaczWskazujace.Click += (_, _) => ZaznaczRelacje(wskazywane: false);
        relacje.Items.Add(zaznaczWskazujace);

        // Etykieta obiektu.
        relacje.Items.Add(new Separator());
        // The label item goes into the top-level menu, not into the relations submenu that
        // receives the separator just above.
        var etykieta = new MenuItem { Header = "Przesuń etykietę obiektu", InputGesture = new KeyGesture(Key.S) };
        etykieta.Click += (_, _) => RozpocznijPrzesuwanieEtykiety();
        menu.Items.Add(etykieta);

        // The enabled state is decided once from _aktywny. The handler still checks the field
        // again at click time, because it acts on the current active object, not on the captured
        // parameter.
        var znak = new MenuItem { Header = "Obróć znak umowny", InputGesture = new KeyGesture(Key.R),
                                  IsEnabled = _aktywny is not null && _mapa.ZnakObracalny(_aktywny) };
        znak.Click += (_, _) =>
        {
            if (_aktywny is null) return;
            _mapa.ObrocZnak(_aktywny);
            // After rotation, both the topology drawing and the labels are refreshed, so the map
            // shows the sign's new orientation.
            RysujTopologie();
            OdswiezEtykiety();
        };
        menu.Items.Add(znak);

        // Relacje z obiektami bloku — bez możliwych relacji pozycja jest wyszarzona.
        int mozliweRelacje = IleMozliwychRelacji();
        // The count comes from IleMozliwychRelacji while the menu is built. A count of zero greys
        // the item out, and the caption shows the number, for example "(2)".
        var relacjaBloku = new MenuItem
        {
            Header = $"Utwórz dozwolone relacje z obiektami bloku ({mozliweRelacje})",
            IsEnabled = mozliweRelacje > 0,
        };
        relacjaBloku.Click += (_, _) => UtworzRelacjeZObiektamiBloku();
        relacje.Items.Add(relacjaBloku);
        menu.Items.Add(relacje);

        // Operacje na punktach — jedna pozycja z podmenu.
        var punkt = new MenuItem { Header = "Operacje na aktywnym punkcie", IsEnabled = _mapa.MaAktywnyPunkt };
        var usunPunkt = new MenuItem { Header = "Usuń punkt", InputGesture = new KeyGesture(Key.Back) };
        usunPunkt.Click += (_, _) => UsunAktywnyPunkt();
        var przesunPunkt = new MenuItem { Header = "Przesuń punkt", InputGesture = new KeyGesture(Key.M) };
        przesunPunkt.Click += (_, _) => RozpocznijPrzesuwaniePunktu();
        var dodajPunkt = new MenuItem { Header = "Dodaj punkt", InputGesture = new KeyGesture(Key.I) };
        dodajPunkt.Click += (_, _) => RozpocznijDodawaniePunktu();
        var wybor = new MenuItem { Header = "Wybór punktu" };
        // Wybor is a local helper that adds one entry to the point-choice submenu. Each action
        // defined with it changes the active point and then calls OdswiezPunkty, so the display
        // follows the selection.
        void Wybor(string naglowek, Key klawisz, KeyModifiers mod, Action akcja)
        {
            var pozycja = new MenuItem { Header = naglowek, InputGesture = new KeyGesture(klawisz, mod) };
            pozycja.Click += (_, _) => akcja();
            wybor.Items.Add(pozycja);
        }
        Wybor("następny", Key.Tab, KeyModifiers.None, () => { _mapa.WybierzNastepny(); OdswiezPunkty(); });
        Wybor("poprzedni", Key.Tab, KeyModifiers.Shift, () => { _mapa.WybierzPoprzedni(); OdswiezPunkty(); });
        Wybor("pierwszy", Key.Home, KeyModifiers.None, () => { _mapa.WybierzPierwszy(); OdswiezPunkty(); });
        Wybor("ostatni", Key.End, KeyModifiers.None, () => { _mapa.WybierzOstatni(); OdswiezPunkty(); });
        punkt.Items.Add(wybor);
        punkt.Items.Add(usunPunkt);
        punkt.Items.Add(przesunPunkt);
        punkt.Items.Add(dodajPunkt);

        // Edytuj granicę.
        var edycjaGranicy = new MenuItem { Header = "Edytuj granicę", IsEnabled = _mapa.MoznaEdytowacGranice() };
        edycjaGranicy.Click += (_, _) => EdytujGranice();
        punkt.Items.Add(new Separator());
        punkt.Items.Add(edycjaGranicy);

        // Wysokość aktywnego punktu.
        var wysokosc = new MenuItem { Header = "Wysokość punktu…", InputGesture = new KeyGesture(Key.H) };
        wysokosc.Click += (_, _) => EdytujWysokoscPunktu();
        punkt.Items.Add(wysokosc);

        // Podział obiektu w aktywnym punkcie — w podmenu punktu, poza trybem podglądu.
        int aktywnyNr = _mapa.AktywnyPunktNr;
        // The split item is added only outside preview mode, with an active object and an active
        // point number of at least 0. It also needs either no obstacle from
        // PodzialObiektu.Przeszkoda, or an areal element for which PodzialObszaru.WolnoDzielic
        // returns null. So an areal object whose point split is blocked still gets the item when
        // outline splitting is allowed.
        if (!_tylkoPodglad && _aktywny is { } dzielony && aktywnyNr >= 0 &&
            (PodzialObiektu.Przeszkoda(dzielony, aktywnyNr) is null ||
             (PodzialObszaru.Powierzchniowy(dzielony.Element) && PodzialObszaru.WolnoDzielic(dzielony) is null)))
        {
            // For areal objects the caption and tooltip describe cutting the outline with a chord
            // to a second vertex. For other objects they describe replacing the object at this
            // point. Both call RozpocznijClipNaPunkcie with wyjmuj: true.
            bool dzieliObrys = PodzialObszaru.Powierzchniowy(dzielony.Element);
            var podzialMenu = new MenuItem { Header = dzieliObrys ? "Podziel obiekt od tego punktu…" : "Podziel obiekt w tym punkcie" };
            ToolTip.SetTip(podzialMenu, dzieliObrys
                ? "Skrót: ukośnik (/). Wskażesz drugi wierzchołek, a cięciwa między nimi rozetnie obrys na dwie części — obie firmowane przez tę pracę."
                : "Skrót: ukośnik (/). Obiekt zostaje wykreślony, a w jego miejsce powstają dwie części — obie firmowane przez tę pracę.");
            podzialMenu.Click += (_, _) => RozpocznijClipNaPunkcie(wyjmuj: true);
            punkt.Items.Add(new Separator());
            punkt.Items.Add(podzialMenu);
        }

        // Rzędna w punkcie — w podmenu punktu.
        if (obiekt is { Baza: DalviBex.Rdzen.Baza.GESUT })
        {
            punkt.Items.Add(new Separator());
            // The elevation item appears only for objects whose Baza is GESUT.
            var rzedna = new MenuItem { Header = "Dodaj rzędną w tym punkcie", InputGesture = new KeyGesture(Key.V) };
            rzedna.Click += (_, _) => DodajRzedna();
            punkt.Items.Add(rzedna);
        }

        // Specjalne polecenia skarpy.
        if (_mapa.AktywnaJestSkarpa)
        {
            // The value is the Kolejnosc of the active object's class, looked up in the geometry
            // catalogue by base name and class name. It is null without an active object or a
            // matching class, and it is passed unchanged to both edge-marking handlers.
            var kolSk = _aktywny is null ? null : _katGeometrii.Klasa(_aktywny.Baza.ToString(), _aktywny.NazwaKlasy)?.Kolejnosc;
            punkt.Items.Add(new Separator());
            var poczatek = new MenuItem { Header = "Zaznacz punkt jako początek góry skarpy", InputGesture = new KeyGesture(Key.D1, KeyModifiers.Control) };
            poczatek.Click += (_, _) => OznaczBrzegGory(poczatek: true, kolSk);
            var koniec = new MenuItem { Header = "Zaznacz punkt jako koniec góry skarpy", InputGesture = new KeyGesture(Key.D2, KeyModifiers.Control) };
            koniec.Click += (_, _) => OznaczBrzegGory(poczatek: false, kolSk);
            punkt.Items.Add(poczatek);
            punkt.Items.Add(koniec);
        }

        // The point submenu is added to the main menu only after all its conditional parts, so
        // their order inside it is fixed above.
        menu.Items.Add(punkt);

        // The intersection item is always listed but is disabled in preview mode.
        var przeciecie = new MenuItem
        {
            Header = "Wstaw punkt przecięcia", InputGesture = new KeyGesture(Key.X),
            IsEnabled = !_tylkoPodglad,
        };
        ToolTip.SetTip(przeciecie, "Wstawia w obrys obiektu aktywnego punkt jego przecięcia z obrysem obiektu wskazanego kursorem. Szuka w promieniu 15 pikseli od wskazanego miejsca; gdy przecięć jest kilka, bierze najbliższe. Czy punkt trafia także do obiektu przecinanego, rozstrzyga ustawienie w Opcje → Edycja → Włączanie punktów przecięcia.");
        przeciecie.Click += (_, _) => WstawPunktPrzeciecia();
        menu.Items.Add(przeciecie);

        // Polilinia kierunkowa schodów — osobne podmenu.
        if (_mapa.AktywneSaSchody)
        {
            var kierunkowaMenu = new MenuItem { Header = "Polilinia kierunkowa schodów" };
            // Same catalogue lookup as for embankments. The value goes to RozpocznijKierunkowa
            // together with podczasBudowania: false.
            var kolKier = _aktywny is null ? null : _katGeometrii.Klasa(_aktywny.Baza.ToString(), _aktywny.NazwaKlasy)?.Kolejnosc;
            var narysuj = new MenuItem { Header = "Narysuj polilinię kierunkową", InputGesture = new KeyGesture(Key.L) };
            narysuj.Click += (_, _) => RozpocznijKierunkowa(podczasBudowania: false, kolKier);
            // Removal is enabled only when the active object already has a directional polyline,
            // while drawing is always enabled inside this submenu.
            var usunKier = new MenuItem { Header = "Usuń polilinię kierunkową", IsEnabled = _mapa.AktywnyMaPolilinie };
            usunKier.Click += (_, _) => UsunKierunkowa();
            kierunkowaMenu.Items.Add(narysuj);
            kierunkowaMenu.Items.Add(usunKier);
            menu.Items.Add(kierunkowaMenu);
        }

        // The continue item is enabled only when _mapa reports that continuing the object is
        // possible.
        var kontynuuj = new MenuItem { Header = "Kontynuuj obiekt", InputGesture = new KeyGesture(Key.K), IsEnabled = _mapa.MoznaKontynuowacGml() };
        kontynuuj.Click += (_, _) => KontynuujGml();
        menu.Items.Add(kontynuuj);

        // Obiekt przesunięty — tylko poza trybem podglądu i gdy nic nie stoi na przeszkodzie.
        if (!_tylkoPodglad && _aktywny is { } obiektMenu && ObiektPrzesuniety.Przeszkoda(obiektMenu) is null)
        {
            // Both offset-object items are added only outside preview mode and when
            // ObiektPrzesuniety.Przeszkoda returns null for the active object.
            var przesuniety = new MenuItem { Header = "Obiekt przesunięty…", InputGesture = new KeyGesture(Key.G) };
            przesuniety.Click += (_, _) => UtworzPrzesuniety();
            var przesunietyPrzez = new MenuItem { Header = "Obiekt przesunięty przez punkt" };
            ToolTip.SetTip(przesunietyPrzez, "Lewy przycisk przyciąga do istniejącego punktu, prawy bierze położenie kursora. Atrybuty i wysokości przepisujemy; Esc anuluje.");
            przesunietyPrzez.Click += (_, _) => UtworzPrzesunietyPrzez();
            menu.Items.Add(przesuniety);
            menu.Items.Add(przesunietyPrzez);
        }

        // This submenu is disabled when there is no active object, but its children are still
        // created.
        var operacjeMenu = new MenuItem { Header = "Operacje na punktach obiektu", IsEnabled = _aktywny is not null };
        var kolejnoscMenu = new MenuItem { Header = "Zmiana kolejności punktów", InputGesture = new KeyGesture(Key.P) };
        kolejnoscMenu.Click += (_, _) => ZmienKolejnoscPunktow();
        operacjeMenu.Items.Add(kolejnoscMenu);
        var wspolrzedneMenu = new MenuItem { Header = "Pokaż współrzędne", InputGesture = new KeyGesture(Key.Q) };
        wspolrzedneMenu.Click += (_, _) => PokazWspolrzedne();
        operacjeMenu.Items.Add(wspolrzedneMenu);
        // The checkbox item reads and writes _mapa.PokazZalamania through the getter and setter.
        // It is marked only when the active geometry is areal or linear, and it passes no change
        // callback.
        operacjeMenu.Items.Add(PozycjaZPtaszkiem(
            "Pokaż punkty załamania", _mapa.PokazZalamania, v => _mapa.PokazZalamania = v,
            zaznaczona: _mapa.AktywnyRodzaj is RodzajGeom.Powierzchniowy or RodzajGeom.Liniowy,
            onZmiana: null));

        // Enklawy wstawia się tylko do obiektu powierzchniowego.
        // Pozycja stoi na liście zawsze, nawet wyszarzona — podpowiedź mówi, dlaczego.
        bool powierzchniowy = _mapa.AktywnyRodzaj == RodzajGeom.Powierzchniowy;
        // Because of the short-circuit, KandydaciEnklaw is called only for an areal active object,
        // and the item needs at least one candidate.
        bool sa = powierzchniowy && KandydaciEnklaw(_aktywny).Count > 0;
        var enklawa = new MenuItem
        {
            Header = "Wstaw enklawy z obiektów bloku",
            IsEnabled = sa,
        };
        // The tooltip text depends on why the item is disabled: the active object is not areal, or
        // there are no areal candidates in the block.
        ToolTip.SetTip(enklawa, sa
            ? "Obrysy powierzchni zaznaczonych w bloku stają się enklawami obiektu aktywnego. Bierzemy samą geometrię — obiekty bloku zostają nietknięte."
            : !powierzchniowy
                ? "Enklawę można wstawić tylko do obiektu powierzchniowego."
                : "W bloku nie ma obiektów powierzchniowych — obiekty liniowe, także zamknięte, nie mogą być enklawą.");
        // Without this flag, the tooltip would not appear on the disabled item, so the explanation
        // would be hidden when it is most needed.
        ToolTip.SetShowOnDisabled(enklawa, true);
        enklawa.Click += (_, _) => WstawEnklawy();

        // Punkt musi być aktywny i należeć do jakiejś enklawy tego obiektu.
        var dziura = _aktywny is not null && _mapa.AktywnyPunkt is { } pd &&
                     WstawianieEnklaw.EnklawyZPunktem(_aktywny.Element, pd, 0.001).Count > 0;
        // Enabled only when an active point exists and EnklawyZPunktem, called with tolerance
        // 0.001, finds at least one enclave containing that point.
        var usunEnklawe = new MenuItem
        {
            Header = "Usuń enklawę z aktywnym punktem",
            IsEnabled = dziura,
        };
        ToolTip.SetTip(usunEnklawe, dziura
            ? "Usuwa całą enklawę, do której należy aktywny punkt. Obiekt zostaje, znika tylko ta dziura."
            : "Ustaw aktywny punkt na dowolnym wierzchołku enklawy, którą chcesz usunąć.");
        ToolTip.SetShowOnDisabled(usunEnklawe, true);
        usunEnklawe.Click += (_, _) => UsunEnklawe();

        // The enclave items follow a separator at the end of the point-operations submenu.
        operacjeMenu.Items.Add(new Separator());
        operacjeMenu.Items.Add(enklawa);
        operacjeMenu.Items.Add(usunEnklawe);

        menu.Items.Add(operacjeMenu);
        var usun = new MenuItem { Header = "Usuń obiekt", InputGesture = new KeyGesture(Key.Delete) };
        // The handler calls UsunWybrane without passing this object, so it acts on whatever is
        // selected when clicked.
        usun.Click += (_, _) => UsunWybrane();
        menu.Items.Add(usun);

        // Menu pokazywane dopiero po obsłużeniu bieżącego zdarzenia.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => menu.ShowAt(_mapa, true));
    }
}
