/*
 * Builds the main window entirely in code. The constructor assembles the main menu, the toolbar,
 * the map with its overlay and confirmation buttons, and the status bar. It registers named
 * controls in the window's name scope so other code can find them with FindControl. It then loads
 * the map and layer catalogs, logging failures instead of aborting, and copies user settings into
 * the map and into static rendering classes. Finally it wires window, keyboard, drag-and-drop, map
 * and core events. The helper methods below serve those handlers: toolbar toggles, zoom, tool
 * switching, choosing the active object, two-step close confirmation, the registers flyout and GML
 * file picking.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Konstruktor okna głównego: układ (menu główne, belka narzędzi, mapa z przyciskami zatwierdzania,
/// pasek stanu), katalogi i ustawienia mapy oraz podpięcie zdarzeń okna, mapy i menu.
/// Kontrolki, których kod szuka przez <c>FindControl</c>, są zarejestrowane pod swoimi nazwami.
/// </summary>
public partial class MainWindow
{
    /// <summary>Zamknięcie już uzgodnione (pytanie o porzucenie zmian padło).</summary>
    private bool _zamykanieUzgodnione;

    /// <summary>
    /// The order matters: the name scope comes first so N can register, the layout comes before the
    /// catalogs and settings are applied to _mapa, and events are subscribed last. The closing
    /// calls to AktualizujMenu and AktualizujTytul then see every control and subscription in
    /// place.
    /// </summary>
    public MainWindow()
    {
        Title = "DalviBex";
        Width = 1280;
        Height = 800;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The scope is attached to the window itself, so FindControl on the window resolves every
        // name registered through N.
        var nazwy = new NameScope();
        NameScope.SetNameScope(this, nazwy);
        // Sets Name and registers the control under it. Avalonia's NameScope rejects a second,
        // different control under a name already taken, so every name passed to N must be unique
        // in this window.
        T N<T>(string nazwa, T k) where T : Control { k.Name = nazwa; nazwy.Register(nazwa, k); return k; }
        // A click handler is attached only when one is given. A name is registered only when one
        // is given. InputGesture only shows the shortcut text beside the header; it does not bind
        // the key.
        MenuItem Poz(string naglowek, EventHandler<RoutedEventArgs>? klik = null, KeyGesture? skrot = null, string? nazwa = null)
        {
            var p = new MenuItem { Header = naglowek, InputGesture = skrot };
            if (klik is not null) p.Click += klik;
            return nazwa is null ? p : N(nazwa, p);
        }
        // The parent item is built through Poz, so it is registered only when nazwa is not null.
        // The anonymous submenus pass null.
        MenuItem Podmenu(string naglowek, string? nazwa, params Control[] pozycje)
        {
            var m = Poz(naglowek, nazwa: nazwa);
            foreach (var p in pozycje) m.Items.Add(p);
            return m;
        }
        // Builds four items for one base. The suffix makes the names unique per base, for example
        // "MiZazEGiB", "MiOdzGESUT" and "MiAtrBDOT". The headers pair ZmienBlokBazy's true, false
        // and null with select all, deselect all and invert.
        Control[] PozycjeBloku(string suf, Baza b) =>
        [
            Poz("Zaznacz wszystkie", (_, _) => ZmienBlokBazy(b, true), nazwa: "MiZaz" + suf), Poz("Odznacz wszystkie", (_, _) => ZmienBlokBazy(b, false), nazwa: "MiOdz" + suf),
            Poz("Zaznacz według atrybutu…", (_, _) => ZaznaczWgAtrybutu(b), nazwa: "MiAtr" + suf), Poz("Odwróć zaznaczenie", (_, _) => ZmienBlokBazy(b, null), nazwa: "MiOdw" + suf),
        ];
        static KeyGesture K(Key k, KeyModifiers m = KeyModifiers.None) => new(k, m);
        static Separator S() => new();
        const KeyModifiers Ctrl = KeyModifiers.Control, Shift = KeyModifiers.Shift;

        // ---------- kontrolki, do których kod sięga przez pola ----------
        _mapa = new MapView();
        // Trimming with an ellipsis keeps long messages on one line instead of growing the status
        // bar.
        _status = new TextBlock { Margin = new Thickness(6, 2), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        // The async lambda makes this an async void handler; the click returns at the first await
        // while the file picker is open.
        _miDodaj = Poz("_Dodaj pliki GML do projektu…", async (_, _) => await DodajPlikiGml());
        _miZapisz = Poz("_Zapisz projekt", OnZapiszProjekt, K(Key.F2));
        _miZapiszJako = Poz("Zapisz projekt _jako…", OnZapiszProjektJako, K(Key.S, Ctrl));
        _miExpAll = Poz("_Eksportuj wszystkie bazy do GML…", OnEksportGml);
        _miCofnij = Poz("_Cofnij", (_, _) => Cofnij(), K(Key.Z, Ctrl));
        _miPonow = Poz("_Ponów", (_, _) => Ponow(), K(Key.Y, Ctrl));
        // The toolbar undo and redo buttons call the same Cofnij and Ponow as the Edit menu items
        // and the Ctrl+Z and Ctrl+Y shortcuts.
        _btnCofnij = new Button { Content = "↶" };
        _btnCofnij.Click += (_, _) => Cofnij();
        ToolTip.SetTip(_btnCofnij, "Cofnij (Ctrl+Z)");
        _btnPonow = new Button { Content = "↷" };
        _btnPonow.Click += (_, _) => Ponow();
        ToolTip.SetTip(_btnPonow, "Ponów (Ctrl+Y)");
        _sepCofnij = Pion();
        // The base toggles are registered by name. Their checked state is not bound to the map; it
        // is changed only by clicking, or elsewhere in code.
        _tgEGiB = N("TgEGiB", PrzelacznikBazy("EGiB", Baza.EGiB));
        _tgGESUT = N("TgGESUT", PrzelacznikBazy("GESUT", Baza.GESUT));
        _tgBDOT = N("TgBDOT", PrzelacznikBazy("BDOT500", Baza.BDOT));
        _btnGml = N("BtnGml", new Button { Content = "GML" });
        // Both the GML button and the "Dane własne" button call PrzelaczDaneWlasne, so either one
        // flips the same shared flag.
        _btnGml.Click += (_, _) => PrzelaczDaneWlasne();
        _btnDaneWlasne = N("BtnDaneWlasne", new Button { Content = "Dane własne" });
        _btnDaneWlasne.Click += (_, _) => PrzelaczDaneWlasne();
        _btnWms = N("BtnWms", new Button { Content = "WMS" });
        // Hidden at start; the "make a project from this" button is meant for the preview state.
        _btnZrobProjekt = N("BtnZrobProjekt", new Button { Content = "Zrób z tego projekt", IsVisible = false });
        _btnZrobProjekt.Click += (_, _) => ZrobProjektZPodgladu();

        // ---------- menu główne ----------
        var miOstatnie = Poz("_Ostatnie projekty");
        var miPlik = Podmenu("_Plik", "MiMenuPlik",
            Poz("_Nowy projekt", (_, _) => NowyProjekt(), K(Key.N, Ctrl)),
            Poz("_Otwórz projekt…", OnOtworzProjekt, K(Key.F3)),
            miOstatnie,
            Poz("Podgląd dowolnego pliku _GML…", async (_, _) => await PodgladPlikuGml()),
            S(), _miDodaj, S(), _miZapisz, _miZapiszJako, _miExpAll,
            Poz("Eksport plików DXF…", OnEksportDxf, nazwa: "MiEksportPlikow"), Poz("Identyfikatory zbiorów danych…", OnIdentyfikatoryZbiorow),
            S(),
            Poz("_Właściwości projektu…", OnWlasciwosci, K(Key.F5, Ctrl), "MiWlasciwosci"),
            Poz("_Drukuj…", OnWydruk, K(Key.P, Ctrl), "MiWydruk"),
            Poz("_Kreator wydruku…", OnKreatorWydruku, nazwa: "MiKreatorWydruku"),
            Poz("Pochodzenie danych…", OnPochodzenie, nazwa: "MiPochodzenie"),
            S(),
            Poz("Za_kończ", (_, _) => Close()));
        // SubmenuOpened is a bubbling routed event, so nested submenus also raise it here. The
        // ReferenceEquals check refills the recent list only when File itself opens.
        miPlik.SubmenuOpened += (_, e) => { if (ReferenceEquals(e.Source, miPlik)) WypelnijMenuOstatnich(miOstatnie, Ustawienia.Recent); };

        var miEdycja = Podmenu("_Edycja", "MiMenuEdycja",
            _miCofnij, _miPonow, S(),
            Poz("Kopiuj obiekt", (_, _) => KopiujObiektDoSchowka(), K(Key.C, Ctrl)),
            Poz("Wklej obiekt", (_, _) => WklejObiektZeSchowka(), K(Key.V, Ctrl)),
            Poz("Usuń aktywny obiekt", (_, _) => UsunAktywny(), K(Key.Delete)),
            S(),
            Poz("Kopiuj aktywny obiekt do warstwy roboczej", OnKopiujAktywnyDoRoboczej),
            Poz("Kopiuj blok do warstwy roboczej", OnKopiujBlokDoRoboczej),
            Poz("_Kontynuuj obiekt", (_, _) => KontynuujZaznaczony(), K(Key.K), "MiKontynuuj"),
            S(),
            Poz("Pokaż kosz", OnPokazKosz),
            Poz("Kolor kosza…", OnKolorKosza));

        var miWidok = Podmenu("_Widok", "MiMenuWidok",
            Poz("Bazy", nazwa: "MiWidocznoscBaz"),
            Poz("Obiekty", nazwa: "MiWidocznoscObiektow"),
            Poz("Etykiety", nazwa: "MiWidocznoscEtykiet"),
            S(),
            Poz("Dane własne", nazwa: "MiWidDaneWlasne"),
            Poz("Dane pomiarowe", nazwa: "MiWidDanePomiarowe"),
            Poz("Projekty", nazwa: "MiWidProjekty"),
            S(),
            Poz("Pokaż wszystkie warstwy", (_, _) => PokazWszystkieWarstwy(), K(Key.W, Ctrl)),
            Poz("Przerysuj", (_, _) => _mapa.Przerysuj(), K(Key.F6)),
            Poz("Widok 3D…", (_, _) => PokazWidok3D()),
            Podmenu("Serwisy internetowe", null,
                Poz("Mój Geoportal", OnMojGeoportal), Poz("e-mapa", OnEmapa), Poz("Geoportal", OnGeoportal),
                S(), Poz("Pokaż w Geoportalu", OnPokazWGeoportaluZMenu)),
            Poz("Znaki umowne…", OnZnakiUmowne, nazwa: "MiZnakiUmowne"));
        // One handler object is created here and holds the menu and the window. The same instance
        // refreshes the View menu on every opening.
        miWidok.SubmenuOpened += new KontekstMenuWidok { miWidok = miWidok, glowneOkno = this }.OdswiezMenuWidoku;

        // The factors 1.25 and 0.80 are reciprocals (1.25 × 0.80 = 1), so zooming in and then out
        // returns to the starting scale.
        var miZoom = Podmenu("_Zoom", "MiMenuZoom",
            Poz("Powiększ", (_, _) => Powieksz(1.25), K(Key.Add)),
            Poz("Pomniejsz", (_, _) => Powieksz(0.80), K(Key.Subtract)),
            Poz("Całość w widoku", (_, _) => { _mapa.DopasujDoWidoku(); OdswiezSkale(); }, K(Key.F5)),
            Poz("Poprzedni widok", (_, _) => _mapa.PoprzedniWidok(), K(Key.D0, KeyModifiers.Alt)),
            S(),
            Poz("Przybliż prostokątem", (_, _) => NarzedzieMapy(MapView.Narzedzie.ZoomProstokat)),
            Poz("Przesuń widok", (_, _) => NarzedzieMapy(MapView.Narzedzie.PanWektor)),
            Poz("Wyśrodkuj na punkcie", (_, _) => NarzedzieMapy(MapView.Narzedzie.CentrujPunkt)));

        // true selects and false deselects the objects sharing the active object's code; the mask
        // items follow the same convention.
        var miSzukaj = Podmenu("_Szukaj", "MiMenuSzukaj",
            Poz("Zaznacz o kodzie aktywnego", (_, _) => ZaznaczKodemAktywnego(true), K(Key.L, Ctrl)),
            Poz("Odznacz o kodzie aktywnego", (_, _) => ZaznaczKodemAktywnego(false), K(Key.R, Ctrl)),
            Poz("Zaznacz maską…", (_, _) => WyborMaska(true), K(Key.M, Ctrl)),
            Poz("Odznacz maską…", (_, _) => WyborMaska(false), K(Key.U, Ctrl)));

        var miBlok = Podmenu("_Blok", "MiMenuBlok",
            Poz("Zaznacz wszystko", OnBlokZaznaczWszystko, K(Key.G, Ctrl)),
            Poz("Odznacz wszystko", OnBlokOdznacz, K(Key.H, Ctrl)),
            Poz("Informacja o bloku", OnBlokInfo, K(Key.O, Ctrl)),
            Poz("Usuń obiekty bloku", OnBlokUsun, K(Key.Delete, Ctrl)),
            Poz("Tylko blok", OnTylkoBlok, K(Key.F12)),
            S(),
            Podmenu("EGiB", null, PozycjeBloku("EGiB", Baza.EGiB)),
            Podmenu("GESUT", null, PozycjeBloku("GESUT", Baza.GESUT)),
            Podmenu("BDOT500", null, PozycjeBloku("BDOT", Baza.BDOT)),
            Podmenu("Dane własne", null, Poz("Zaznacz wszystkie", (_, _) => ZmienBlokFigur(true), nazwa: "MiZazWD"),
                Poz("Odznacz wszystkie", (_, _) => ZmienBlokFigur(false), nazwa: "MiOdzWD"), Poz("Odwróć zaznaczenie", (_, _) => ZmienBlokFigur(null), nazwa: "MiOdwWD")),
            Poz("Atrybuty według…", (_, _) => ZaznaczWgAtrybutu(null), nazwa: "MiBlokAtrWg"),
            Poz("Połącz działki do warstwy roboczej…", OnBlokPolaczDzialki, nazwa: "MiBlokPolaczDzialki"));

        var miTworz = Podmenu("_Twórz", "MiMenuTworz",
            Poz("Nowy obiekt GML…", OnNowyObiektGml, K(Key.T)),
            Poz("Nowy obiekt jak aktywny", OnNowyObiektGmlJakAktywny, K(Key.T, Shift), "MiNowyJakAktywny"),
            Poz("Nowa warstwa rysunkowa…", OnNowaWarstwaRysunkowa),
            Poz("Sekcja mapy z godła…", (_, _) => PokazSekcjeMapy()),
            S(),
            Podmenu("Punkt", null,
                Poz("Ze współrzędnych…", OnMenuRysWspolrzedne, K(Key.X, Shift)),
                Poz("Ze współrzędnych z wysokością…", OnMenuRysWspolrzedneH),
                Poz("Ciąg punktów…", OnMenuRysCiag),
                Poz("Z pomiaru biegunowego…", OnPunktZPomiaruBiegunowego, K(Key.B, Shift)),
                Poz("Z domiaru prostokątnego…", async (_, _) => await PunktZDomiaruProstokatnego(), K(Key.D, Shift)),
                Poz("Z domiaru od łamanej…", async (_, _) => await DodajPunktZLamanejPomiarowej()),
                Poz("Z wcięcia liniowego…", OnPunktZWcieciaLiniowego),
                Poz("Z wcięcia kątowego…", OnPunktZWcieciaKatowego),
                Poz("Z wcięcia wstecz…", OnPunktZWcieciaWstecz),
                S(),
                Poz("Środek okręgu wpisanego", OnSrodekWpisanego),
                Poz("Środek okręgu opisanego", OnSrodekOpisanego),
                Poz("Punkty styczności", OnPunktyStycznosci)),
            Podmenu("Konstrukcje", null,
                Poz("Podział odcinka…", OnMenuPodzialOdcinka, K(Key.P, Shift)),
                Poz("Prostokąt z ostatniego odcinka…", OnProstokatZOstatniego, K(Key.R, Shift)),
                Poz("Przedłuż ostatni odcinek…", OnPrzedluzOstatni, K(Key.W, Shift)),
                Poz("Przesuń ostatni odcinek…", async (_, _) => await PrzesunOstatniOdcinek(), K(Key.M, Shift)),
                Poz("Wierzchołek z przecięcia", OnWierzcholekZPrzeciecia, K(Key.V, Shift)),
                Poz("Okrąg…", async (_, _) => await WstawOkrag(), K(Key.O, Shift)),
                Poz("Elipsa…", async (_, _) => await WstawElipse(), K(Key.L, Shift)),
                Poz("Łuk wycinka…", async (_, _) => await ZacznijLukWycinka(), K(Key.U, Shift)),
                Poz("Łuk z przecięcia…", async (_, _) => await WstawLukZPrzeciecia(), K(Key.K, Shift))),
            S(),
            Poz("Do początku bez domknięcia", OnDoPoczatkuRysNie, K(Key.S, Shift)),
            Poz("Domknij do początku", OnDoPoczatkuRysTak, K(Key.F, Shift)),
            Poz("Nowa część", OnNowaCzescRys, K(Key.C, Shift)),
            Poz("Zakończ figurę", OnZakonczFigure, K(Key.Z)),
            Poz("Importuj geometrię do tworzonego", OnImportujGeometrie));

        // Each measurement item only switches the map tool through NarzedzieMapy; the measuring
        // itself happens in the map.
        var miPomiar = Podmenu("_Pomiar", "MiMenuPomiar",
            Poz("Współrzędne", (_, _) => NarzedzieMapy(MapView.Narzedzie.PomiarWsp)),
            Poz("Odległość", (_, _) => NarzedzieMapy(MapView.Narzedzie.PomiarOdl)),
            Poz("Przyrosty", (_, _) => NarzedzieMapy(MapView.Narzedzie.PomiarPrzyrosty)),
            Poz("Kąt", (_, _) => NarzedzieMapy(MapView.Narzedzie.PomiarKat)),
            Poz("Pomiar biegunowy", (_, _) => NarzedzieMapy(MapView.Narzedzie.PomiarBiegunowy)),
            Poz("Domiary", (_, _) => NarzedzieMapy(MapView.Narzedzie.Domiary)));

        var miRaporty = Podmenu("_Raporty", "MiMenuRaporty",
            Poz("Wykaz zmian danych punktów granicznych…", (s, e) => OnRaportZmianPunkty(s!, e)),
            Poz("Wykaz szczegółów…", (s, e) => OnRaportSzczegoly(s!, e)),
            Poz("Wykaz właścicieli…", (s, e) => OnRaportWlasciciele(s!, e)),
            Poz("Wykaz podmiotów władających sieciami…", (s, e) => OnRaportWladajacy(s!, e)),
            Poz("Wykaz zmian danych ewidencyjnych…", OnRaportZmianEwidencyjnych),
            Poz("Wypis z rejestru gruntów…", OnWypis, nazwa: "MiWypis"));

        var miKontrole = Podmenu("_Kontrole", "MiMenuKontrole",
            Poz("Kontrola EGiB", (_, _) => PelnaKontrola(Baza.EGiB, false), nazwa: "MiKontrolaEGiB"),
            Poz("Kontrola GESUT", async (_, _) => await KontrolaRzednych(Baza.GESUT), nazwa: "MiKontrolaGESUT"),
            Poz("Kontrola BDOT500", async (_, _) => await KontrolaRzednych(Baza.BDOT), nazwa: "MiKontrolaBDOT"),
            S(),
            Podmenu("Kompleksowe sprawdzenie plików", null,
                Poz("EGiB", (_, _) => PelnaKontrola(Baza.EGiB, true), nazwa: "MiPelnaEGiB"),
                Poz("GESUT", (_, _) => PelnaKontrola(Baza.GESUT, true), nazwa: "MiPelnaGESUT"),
                Poz("BDOT500", (_, _) => PelnaKontrola(Baza.BDOT, true), nazwa: "MiPelnaBDOT")));

        var miOperat = Podmenu("_Operat", "MiMenuOperat",
            Poz("Dokumenty projektu…", OnMenuDokumentyProjektu, nazwa: "MiDokumenty"),
            Poz("Składniki operatu…", OnZarzadzajSkladnikami),
            Poz("Złóż operat…", nazwa: "MiOperatZloz"),
            Poz("Podgląd operatu…", nazwa: "MiOperatPodglad"));

        var miOpcje = Podmenu("Op_cje", "MiMenuOpcje",
            Poz("_Ustawienia…", async (_, _) => await PokazUstawienia()));

        var miPomoc = Podmenu("Pomo_c", "MiMenuPomoc",
            Poz("_Pomoc", OnPomoc, K(Key.F1)),
            Poz("Dziennik diagnostyczny…", (_, _) => new OknoDziennik().Show(this)),
            Poz("Zgłoś uwagę…", (_, _) => new OknoUwaga().Show(this)),
            S(),
            Poz("O programie…", (_, _) => new OknoOProgramie().ShowDialog(this)));

        var menuGlowne = N("MenuGlowne", new Menu());
        // The array order is the left-to-right order of the menu bar.
        foreach (var m in new[] { miPlik, miEdycja, miWidok, miZoom, miSzukaj, miBlok, miTworz, miPomiar, miRaporty, miKontrole, miOperat, miOpcje, miPomoc })
            menuGlowne.Items.Add(m);
        // When the menu bar closes, focus is handed back to the map, as with the registers flyout
        // below.
        menuGlowne.Closed += OnFokusMapy;
        // These three menus refresh their items on every opening, so their enabled state reflects
        // the moment of opening.
        miTworz.SubmenuOpened += OnMenuTworzOtwarte;
        miBlok.SubmenuOpened += OnMenuBlokuOtwarte;
        miOperat.SubmenuOpened += OnMenuOperatu;

        // ---------- belka narzędzi ----------
        var otworz = N("BtnOtworz", new Button { Content = "Otwórz" });
        otworz.Click += OnOtworzProjekt;
        ToolTip.SetTip(otworz, "Otwórz projekt (F3)");
        var powieksz = N("BtnZoomIn", new Button { Content = "+" });
        powieksz.Click += (_, _) => Powieksz(1.25);
        var pomniejsz = N("BtnZoomOut", new Button { Content = "−" });
        pomniejsz.Click += (_, _) => Powieksz(0.80);
        var osnowy = N("BtnOsnowyGranice", new Button { Content = "Osnowy i granice" });
        osnowy.Click += (_, _) => PokazMenuOsnowyGranic(osnowy);
        // The initial state comes from settings. A click both saves the new value and applies it
        // to the map, so the two stay in step.
        var markowanie = N("CbMarkowanie", new CheckBox { Content = "Markowanie punktów", IsChecked = Ustawienia.MarkeryPunktow });
        markowanie.Click += (_, _) =>
        {
            Ustawienia.UstawMarkeryPunktow(markowanie.IsChecked == true);
            _mapa.UstawMarkeryPunktow(markowanie.IsChecked == true);
        };
        var tylkoBlok = N("CbTylkoBlok", new CheckBox { Content = "Tylko blok" });
        // Shares its handler with the F12 "Tylko blok" menu item.
        tylkoBlok.Click += OnTylkoBlok;
        var wypelnienia = N("CbWypelnienia", new CheckBox { Content = "Wypełnienia", IsChecked = Ustawienia.WypelnieniaNaEkranie });
        wypelnienia.Click += (_, _) =>
        {
            Ustawienia.UstawWypelnieniaNaEkranie(wypelnienia.IsChecked == true);
            // The static flag is reread from Ustawienia after saving, and the map is redrawn so
            // fills appear or vanish at once.
            Symbolizacja.WypelnieniaNaEkranie = Ustawienia.WypelnieniaNaEkranie;
            _mapa.Przerysuj();
        };
        var belka = new WrapPanel { Orientation = Orientation.Horizontal };
        // The array order is the toolbar order, and each control gets the same margin. WrapPanel
        // moves controls to a new row when the window is too narrow.
        foreach (var k in new Control[]
                 {
                     otworz, _btnZrobProjekt, _sepCofnij, _btnCofnij, _btnPonow, powieksz, pomniejsz,
                     N("SepWidocznosc", Pion()), N("LblWidocznosc", new TextBlock { Text = "Bazy:", VerticalAlignment = VerticalAlignment.Center }),
                     _tgEGiB, _tgGESUT, _tgBDOT, _btnGml,
                     N("SepOsnowy", Pion()), osnowy, N("SepWms", Pion()), _btnWms,
                     N("BtnDanePomiarowe", PrzelacznikGrupy("Dane pomiarowe", GrupaWarstwy.DanePomiarowe)),
                     N("BtnProjekty", PrzelacznikGrupy("Projekty", GrupaWarstwy.Projekty)), _btnDaneWlasne,
                     markowanie, tylkoBlok, N("CbPodklad", new CheckBox { Content = "Podkład" }), wypelnienia,
                 })
        {
            k.Margin = new Thickness(2, 1);
            belka.Children.Add(k);
        }
        // A transparent background, unlike a null one, makes empty parts of the toolbar
        // hit-testable, so presses there reach the handler below.
        var pasek = N("PasekNarzedzi", new Border { Child = belka, Background = Brushes.Transparent, Padding = new Thickness(4, 2), BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = Brushes.Gray });
        // Registered with AddHandler without handledEventsToo, so presses already marked handled
        // by a child control do not reach OnBelkaPrawyPrzycisk.
        pasek.AddHandler(PointerPressedEvent, OnBelkaPrawyPrzycisk);

        // ---------- mapa z przyciskami zatwierdzania i pasek stanu ----------
        var zatwierdzanie = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(8),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Children =
            {
                N("BtnKontOk", new Button { Content = "Zatwierdź kontynuację", IsVisible = false }),
                N("BtnKontAnuluj", new Button { Content = "Anuluj kontynuację", IsVisible = false }),
                N("BtnGranicaOk", new Button { Content = "Zatwierdź granicę", IsVisible = false }),
                N("BtnGranicaAnuluj", new Button { Content = "Anuluj edycję granicy", IsVisible = false }),
            }
        };
        // The new-release dot starts hidden.
        var kropka = N("KropkaWydania", new Ellipse { Width = 10, Height = 10, Fill = Brushes.OrangeRed, IsVisible = false, Margin = new Thickness(6, 0), VerticalAlignment = VerticalAlignment.Center });
        ToolTip.SetTip(kropka, "Jest nowsze wydanie programu.");
        var stan = new DockPanel();
        // In a DockPanel the last child fills the remaining space. Docking the dot right and
        // adding _status last lets the text take the rest of the bar.
        DockPanel.SetDock(kropka, Dock.Right);
        stan.Children.Add(kropka);
        stan.Children.Add(_status);
        // Menu and toolbar both dock to the top in insertion order, so the toolbar sits under the
        // menu. The status bar docks to the bottom, and the map grid, added last, fills the
        // middle.
        var uklad = new DockPanel();
        DockPanel.SetDock(menuGlowne, Dock.Top);
        DockPanel.SetDock(pasek, Dock.Top);
        DockPanel.SetDock(stan, Dock.Bottom);
        uklad.Children.Add(menuGlowne);
        uklad.Children.Add(pasek);
        uklad.Children.Add(stan);
        // nakładka na mapę: miejsce na przycisk startowy i kafelki ostatnich projektów (wg _mapa.MiejsceNa…)
        uklad.Children.Add(new Grid { Children = { _mapa, N("NakladkaMapy", new Canvas()), zatwierdzanie } });
        Content = uklad;

        // ---------- katalogi, profil i ustawienia mapy ----------
        try { _katMapy = KatalogMapy.Wbudowany(); }
        catch (Exception ex) { Diagnostyka.Loguj(ex, "Katalog mapy"); }
        // Uses the layer file from settings only if it still exists, otherwise the default path.
        // _katWarstw and the map catalog are assigned only after loading succeeds, so an exception
        // leaves both as they were and is only logged.
        try { _plikWarstw = Ustawienia.PlikWarstw is { } lay && File.Exists(lay) ? lay : SciezkaLay(); var warstwy = KatalogWarstw.WczytajZPliku(_plikWarstw); _katWarstw = warstwy; _mapa.UstawKatalogWarstw(warstwy); }
        catch (Exception ex) { Diagnostyka.Loguj(ex, "Warstwy"); }
        // Hands the map the project's shared objects, the working area and the geometry, map and
        // reference catalogs, before any drawing.
        _mapa.UstawObszar(_obszar);
        _mapa.UstawKatalogGeometrii(_katGeometrii);
        _mapa.UstawKatalogMapy(_katMapy);
        _mapa.UstawReferencyjne(_referencyjne);
        _mapa.UstawRysujPunkty(true);
        _mapa.UstawRysujLinie(true);
        PrzeladujProfil();
        // These are static members, so the values apply to every user of KatalogMapy,
        // BudowniczyOpisow and Symbolizacja, not only this window.
        KatalogMapy.PunktyGraniczneWgDokladnosci = Ustawienia.PunktyGraniczneKolorem;
        BudowniczyOpisow.OpisPunktowGranicznych = Ustawienia.OpisGranicznikow;
        BudowniczyOpisow.OpisPunktowGranicznych2 = Ustawienia.OpisGranicznikow2;
        Symbolizacja.WypelnieniaNaEkranie = Ustawienia.WypelnieniaNaEkranie;
        Symbolizacja.UstawKatalog(_katMapy);
        _mapa.UstawKoloryZmian(Ustawienia.KolorNowego, Ustawienia.KolorZmienionego);
        _mapa.KolorUsunietych = Ustawienia.KolorUsunietych;
        _mapa.UstawWyroznianieZmian(Ustawienia.PokazNowe, Ustawienia.PokazZmienione);
        _mapa.UstawMarkeryPunktow(Ustawienia.MarkeryPunktow);
        _mapa.UstawPokazZalamania(Ustawienia.PokazZalamania);
        _mapa.UstawKryciePodkladu(Ustawienia.KryciePodkladu);
        _mapa.UstawKolorBloku(Ustawienia.KolorBloku);
        _mapa.UstawKolorDucha(Ustawienia.KolorDuchaSkuteczny);
        _mapa.UstawKolorAktywnego(Ustawienia.KolorAktywnego);
        _mapa.UstawKolorAktywnejFigury(Ustawienia.KolorAktywnejFigury);
        _mapa.UstawKolorAktywnegoPunktu(Ustawienia.KolorAktywnegoPunktu);
        _mapa.UstawKolorTla(Ustawienia.KolorTlaMapy);
        _mapa.JednostkaKata = Ustawienia.JednostkaKata;
        _mapa.SkalaRedakcyjna = Ustawienia.SkalaRedakcyjna;
        // The symbology path must be set before WczytajSymbole, which reads from it.
        _plikSymbologii = Ustawienia.PlikSymbologii;
        WczytajSymbole();

        // ---------- zdarzenia okna ----------
        Opened += OnOknoOtwarte;
        // Closing runs the confirmation logic in OnZamykanie.
        Closing += OnZamykanie;
        // EtykietyUkryte.Zmieniono is a static event subscribed below. Unsubscribing on Closed
        // stops it from holding a reference to the closed window.
        Closed += (_, _) => EtykietyUkryte.Zmieniono -= OnUkryteEtykietyZmienione;
        PropertyChanged += OnWlasciwoscOknaZmieniona;
        // Tunnel handlers run on the window before the focused child, for example the map, sees
        // the key. The plain KeyDown handlers below get the bubbling event, fire in subscription
        // order, and are skipped once a handler marks the event handled.
        AddHandler(KeyDownEvent, NaKlawiszPunktu, RoutingStrategies.Tunnel);
        AddHandler(KeyDownEvent, NaKlawiszArkusza, RoutingStrategies.Tunnel);
        KeyDown += NaKlawiszTworzenie;
        KeyDown += NaKlawiszRysowanie;
        KeyDown += NaKlawisz;
        DragDrop.SetAllowDrop(this, true);
        // Drag-over shows a copy cursor only when the data contains files; anything else shows no
        // drop effect.
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
            e.DragEffects = e.DataTransfer.Contains(DataFormat.File) ? DragDropEffects.Copy : DragDropEffects.None);
        AddHandler(DragDrop.DropEvent, OnUpuszczenie);

        // ---------- zdarzenia mapy i rdzenia ----------
        _mapa.Status += OnStatusMapy;
        _mapa.SkalaZmieniona += OnSkalaZmieniona;
        _mapa.Wybrano += OnObiektWybrany;
        _mapa.WybranoFigure += OnFeaturaZaznaczona;
        _mapa.ZadanoMenu += PokazMenu;
        _mapa.ZadanoMenuFigura += PokazMenuFigura;
        _mapa.ZadanoMenuMapy += PokazMenuMapy;
        _mapa.DomiarGotowy += OnDomiarGotowy;
        // The four rectangle arguments are ignored; finishing a block rectangle only refreshes the
        // menu state.
        _mapa.ProstokatBlokuGotowy += (_, _, _, _) => AktualizujMenu();
        _mapa.OdcinekDoPodzialu += PodzielOdcinek;
        _mapa.PunktyBazyWskazane += WyznaczZWskazanejBazy;
        _mapa.MiejsceNaKafelkiZmienione += PlanujKafelki;
        _mapa.MiejsceNaPrzyciskZmienione += PlanujPrzyciskStartowy;
        // These are delegate properties assigned with "=", not events, so each holds exactly one
        // callback. Label moves and label rotation both store the label first through
        // ZapamietajEtykiete.
        _mapa.PrzedZmianaEtykiety = ZapamietajEtykiete;
        _mapa.PrzedZmianaObrotu = ZapamietajEtykiete;
        _mapa.ZapewnijEtykiete = ZapewnijEtykiete;
        _mapa.KlonujEtykiete = KlonujEtykiete;
        _mapa.UsunEtykiete = UsunEtykiete;
        _mapa.ZadanoMenuEtykiety = MenuEtykiety;
        _mapa.PunktZmieniony += OnAktywnyPunktZmieniony;
        _mapa.RysunekZmieniony += OnDaneWlasneZmienione;
        _mapa.WidocznoscZmieniona += AktualizujMenu;
        _mapa.NarzedzieZmienione += OnTrybMapyZmieniony;
        _mapa.RysowanieZmienione += OnRysowanieZmienione;
        _mapa.KontynuacjaWidoczna += OnKontynuacjaWidoczna;
        _mapa.GranicaWidoczna += OnGranicaWidoczna;
        _mapa.EtykietaPrzesunieta += OnEtykietaPrzesunieta;
        _mapa.ReferencyjnyWybrany += OnObiektReferencyjnyWybrany;
        // Resizing the map reflows the recent-project tiles on the overlay.
        _mapa.SizeChanged += OnRozmiarKafelkow;
        EtykietyUkryte.Zmieniono += OnUkryteEtykietyZmienione;
        _referencyjne.Zmieniono += OnZestawyReferencyjneZmienione;

        // ---------- stan początkowy: pusta mapa, bez projektu ----------
        AktualizujMenu();
        AktualizujTytul();
        // The release check starts only when enabled in settings.
        if (Ustawienia.SprawdzajWydania) SprawdzWydanie(true);
    }

    /// <summary>
    /// A 1-pixel gray vertical bar used as a toolbar separator.
    /// </summary>
    private static Control Pion() => new Border { Width = 1, Background = Brushes.Gray, Margin = new Thickness(4, 2) };

    /// <summary>Przełącznik widoczności bazy na belce (kliknięcie, nie samo ustawienie stanu w <see cref="AktualizujMenu"/>).</summary>
    private ToggleButton PrzelacznikBazy(string napis, Baza baza)
    {
        // Starts unchecked. Only a user click calls UstawWidocznosc; setting IsChecked from code
        // raises no Click.
        var tg = new ToggleButton { Content = napis };
        tg.Click += (_, _) => _mapa.UstawWidocznosc(baza, tg.IsChecked == true);
        return tg;
    }

    /// <summary>Przełącznik widoczności grupy warstw na belce; prawy klik na belce daje wykaz jej warstw.</summary>
    private ToggleButton PrzelacznikGrupy(string napis, GrupaWarstwy grupa)
    {
        // Starts checked, unlike the base toggles; a click shows or hides the whole layer group.
        var tg = new ToggleButton { Content = napis, IsChecked = true };
        tg.Click += (_, _) => UstawGrupeWarstw(grupa, tg.IsChecked == true);
        return tg;
    }

    private void Powieksz(double ile)
    {
        // Zooms around the view center, then updates the displayed scale, which the map does not
        // refresh for this call.
        _mapa.ZoomWokolSrodka(ile);
        OdswiezSkale();
    }

    private void NarzedzieMapy(MapView.Narzedzie n)
    {
        _mapa.UstawNarzedzie(n);
        // After picking a tool, the drawing bar is shown and the map takes focus, so the following
        // keystrokes go to the map.
        PokazPasekRysowania();
        _mapa.Focus();
    }

    /// <summary>Dane własne (warstwy robocze) — pokaż albo ukryj.</summary>
    private void PrzelaczDaneWlasne()
    {
        // Flips the flag shared by the GML and "Dane własne" buttons, then applies it to the map
        // and recolors the button.
        _daneWlasneWl = !_daneWlasneWl;
        _mapa.UstawDaneWlasne(_daneWlasneWl);
        KolorDaneWlasne();
    }

    /// <summary>Obiekt GML wskazany na mapie staje się aktywny.</summary>
    private void OnObiektWybrany(ObiektGml o, Point p)
    {
        _aktywny = o;
        // The attribute window is rebuilt only while it is visible and the object belongs to a
        // session in the working area; otherwise only the menu, title and status follow the new
        // active object.
        if (_okno is { IsVisible: true } && _obszar.SesjaObiektu(o) is { } sesja) _okno.Buduj(o, sesja);
        AktualizujMenu();
        AktualizujTytul();
        AktualizujStatusAktywnego();
    }

    /// <summary>Zamknięcie okna: najpierw pytanie o porzucenie zmian, potem zapamiętanie rozmiaru okna.</summary>
    private async void OnZamykanie(object? s, WindowClosingEventArgs e)
    {
        // Close() at the end raises Closing again; the flag lets that second pass through without
        // asking.
        if (_zamykanieUzgodnione) return;
        // Cancel must be set before the first await. The async void handler returns to the window
        // at that await, and the window reads Cancel then. For example, the first Close is
        // cancelled, then the user confirms, the flag is set, Close runs again, and the window
        // closes. If the user refuses, the window stays open and the flag stays false.
        e.Cancel = true;
        if (!await MoznaPorzucicProjekt("Program zostanie zamknięty.")) return;
        _zamykanieUzgodnione = true;
        ZapiszRozmiarZwykly();
        Close();
    }

    /// <summary>Menu „Osnowy i granice”: dla każdego rejestru źródeł mapy zasadniczej — pobranie i widoczność.</summary>
    private void PokazMenuOsnowyGranic(Control przycisk)
    {
        var menu = new MenuFlyout();
        // Collects register names from the map sources, drops empty ones and removes duplicates
        // case-insensitively; "Osnowa" and "osnowa" give one entry, the first one seen.
        var rejestry = _katMapaZas.Zrodla.Select(z => z.Rejestr ?? "").Where(r => r.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var m = new MenuOsnowyGranic
        {
            okno = this, menu = menu,
            wszystkie = _obszar.Robocza.Warstwy.Where(w => rejestry.Contains(w.Rejestr ?? "", StringComparer.OrdinalIgnoreCase)).ToList(),
        };
        // Each register gets one set of items, with the register name serving as both arguments.
        foreach (var r in rejestry) m.DodajZestaw(r, r);
        // "Show all" and "Hide all" are added only when at least one working layer matched.
        if (m.wszystkie.Count > 0)
        {
            menu.Items.Add(new Separator());
            var pokaz = new MenuItem { Header = "Pokaż wszystkie" };
            pokaz.Click += m.PokazWszystkie;
            var ukryj = new MenuItem { Header = "Ukryj wszystkie" };
            ukryj.Click += m.UkryjWszystkie;
            menu.Items.Add(pokaz);
            menu.Items.Add(ukryj);
        }
        // When the flyout closes, focus returns to the map.
        menu.Closed += OnFokusMapy;
        menu.ShowAt(przycisk);
    }

    private async Task<List<string>> WybierzPlikiGml(string tytul)
    {
        // Multiple selection is allowed, and the filter lists .gml and .xml files.
        var pliki = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = tytul,
            AllowMultiple = true,
            FileTypeFilter = [new FilePickerFileType("GML") { Patterns = ["*.gml", "*.xml"] }],
        });
        // TryGetLocalPath gives null for items without a local path; OfType<string> drops those
        // nulls, so the list holds only real paths.
        return pliki.Select(p => p.TryGetLocalPath()).OfType<string>().ToList();
    }

    /// <summary>Plik → Podgląd dowolnego pliku GML…: oglądanie bez zakładania projektu.</summary>
    private async Task PodgladPlikuGml()
    {
        var pliki = await WybierzPlikiGml("Podgląd pliku GML");
        // A cancelled picker gives an empty list, and nothing changes.
        if (pliki.Count == 0) return;
        // Asks about dropping changes only when a real project is open; an earlier preview is
        // replaced without asking.
        if (_projektAktywny && !_tylkoPodglad && !await MoznaPorzucicProjekt("Bieżący projekt zostanie zamknięty.")) return;
        await OtworzPodglad(pliki);
    }

    /// <summary>Plik → Dodaj pliki GML do projektu…: to samo, co upuszczenie plików na mapę.</summary>
    private async Task DodajPlikiGml()
    {
        var pliki = await WybierzPlikiGml("Dodaj pliki GML do projektu");
        if (pliki.Count == 0) return;
        // Files load one after another between PostepStart and PostepStop. Only those
        // WczytajPlikAsync reports as loaded are counted.
        PostepStart();
        int dodane = 0;
        foreach (var p in pliki)
            if (await WczytajPlikAsync(p)) dodane++;
        PostepStop();
        // Shows how many files were loaded now against the total number of bases in the area. For
        // example, three chosen files with one failure give 2, while the area may hold more bases
        // from earlier.
        _status.Text = $"Wczytano baz: {dodane}. Baz w obszarze: {_obszar.LiczbaBaz}.";
        AktualizujMenu();
    }
}
