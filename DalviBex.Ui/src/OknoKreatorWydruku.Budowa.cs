using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using DalviBex.Rdzen;
using static DalviBex.Rdzen.RendererSvg;

namespace DalviBex.Ui;

public sealed partial class OknoKreatorWydruku
{
    /// <param name="kompozycje">Kompozycje projektu (lista wspólna z projektem; pusta dostaje jedną nową).</param>
    /// <param name="nazwaPracy">Numer pracy albo nazwa zestawu — początek nazwy zapisywanego PDF.</param>
    /// <param name="mapaDla">Obiekty i opcje wydruku dla mapy kompozycji.</param>
    /// <param name="opcjePol">Opcje z polami wydruku do podstawiania w etykietach.</param>
    /// <param name="srodekWidoku">Środek bieżącego widoku mapy głównej (X — N, Y — E).</param>
    /// <param name="skalaRedakcyjna">Skala redakcyjna projektu — skala nowej mapy.</param>
    /// <param name="zmieniono">Powiadomienie okna głównego o zmianie kompozycji (projekt do zapisu).</param>
    /// <param name="doOperatu">Dołącza PDF (rola sekcji, nazwa, bajty) do dokumentów projektu; zwraca komunikat.</param>
    /// <param name="zapiszProjekt">Zapis projektu razem z kompozycjami.</param>
    /// <param name="warstwyWycinka">Warstwy robocze, z których figur można wyciąć treść mapy.</param>
    /// <param name="pieczatka">Wiersze pieczątki (z opcji operatu).</param>
    /// <param name="osoby">Geodeci z opcji operatu.</param>
    /// <param name="warstwyProjektow">Warstwy z projektem podziału albo połączenia działek.</param>
    /// <param name="tabela">Tabela wykazu zmian gruntowych z warstwy (uwagi dopisuje do listy).</param>
    /// <param name="ukladZEkranu">Układ warstw widoczny teraz na ekranie (zamrożenie mapy).</param>
    public OknoKreatorWydruku(List<KompozycjaWydruku> kompozycje, string nazwaPracy,
        Func<ElementMapy, (IEnumerable<ObiektGml>, OpcjeWydruku)> mapaDla, Func<OpcjeWydruku> opcjePol,
        Func<Wspolrzedna> srodekWidoku, Func<int> skalaRedakcyjna, Action zmieniono,
        Func<string, string, byte[], string> doOperatu, Func<Task<bool>> zapiszProjekt,
        Func<IReadOnlyList<string>> warstwyWycinka, Func<ElementPieczatki, IReadOnlyList<string>> pieczatka,
        Func<IReadOnlyList<string>> osoby, Func<IReadOnlyList<string>> warstwyProjektow,
        Func<string, List<string>, DalviBex.Rdzen.WykazZmian.TabelaWykazu> tabela, Func<Projekt.UkladWarstw> ukladZEkranu)
    {
        (_mapaDla, _opcjePol, _srodekWidoku, _skalaRedakcyjna, _zmieniono, _nazwaPracy, _doOperatu, _zapiszProjekt) =
            (mapaDla, opcjePol, srodekWidoku, skalaRedakcyjna, zmieniono, nazwaPracy, doOperatu, zapiszProjekt);
        (_warstwyWycinka, _pieczatka, _osoby, _warstwyProjektow, _tabela, _ukladZEkranu) =
            (warstwyWycinka, pieczatka, osoby, warstwyProjektow, tabela, ukladZEkranu);
        // The caller's list is kept, not copied, so compositions added or removed here show up in
        // the project. An empty list gets one "Kompozycja 1" in place, so _lista[0] always exists.
        _lista = kompozycje;
        if (_lista.Count == 0) _lista.Add(new KompozycjaWydruku { Nazwa = "Kompozycja 1" });
        _k = _lista[0];
        // -1 means no element is selected.
        _wybrany = -1;
        Title = "Kreator wydruku";
        Width = 1280;
        Height = 860;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // ---- pasek kompozycji ----
        _pozycjeElementu = [];
        _kompozycje = new ComboBox { MinWidth = 180 };
        _kompozycje.SelectionChanged += KompozycjaZmieniona;
        _nazwaKompozycji = new TextBox { MinWidth = 180 };
        _nazwaKompozycji.LostFocus += ZmienNazwe;
        _nazwaKompozycji.KeyDown += KlawiaturaNazwyKompozycji;
        _format = new ComboBox { ItemsSource = SkladKompozycji.Formaty.Select(f => f.Item1).ToList(), MinWidth = 70 };
        _format.SelectionChanged += FormatZmieniony;
        _orientacja = new ComboBox { ItemsSource = new[] { "pionowo", "poziomo" } };
        _orientacja.SelectionChanged += OrientacjaZmieniona;
        // The output mode combo is shown only when FunkcjeWersji.OperatDostepny is true. The
        // section combo below starts hidden.
        _tryb = new ComboBox { ItemsSource = new[] { "zapis do pliku", "zapis do operatu" }, IsVisible = FunkcjeWersji.OperatDostepny };
        _tryb.SelectionChanged += TrybZmieniony;
        _sekcja = new ComboBox { ItemsSource = SekcjeKompozycji.Select(s => s.Nazwa).ToList(), MinWidth = 200, IsVisible = false };
        _sekcja.SelectionChanged += SekcjaZmieniona;
        _wynik = new Button { Content = "Zapisz PDF…" };
        _wynik.Click += UWynik;
        var odswiez = new Button { Content = "Odśwież" };
        ToolTip.SetTip(odswiez, "Składa kartkę od nowa z bieżących danych projektu (F5).");
        odswiez.Click += Odswiez;
        var pasek = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 4) };
        foreach (var c in new Control[]
        {
            new TextBlock { Text = "Kompozycja" }, _kompozycje, new TextBlock { Text = "Nazwa" }, _nazwaKompozycji,
            new TextBlock { Text = "Kartka" }, _format, _orientacja, _tryb, _sekcja, _wynik, odswiez,
        })
        {
            // Every bar control gets the same margin and vertical centring so the wrap panel lines
            // them up.
            c.Margin = new Thickness(0, 2, 8, 2);
            c.VerticalAlignment = VerticalAlignment.Center;
            pasek.Children.Add(c);
        }

        // ---- pulpit z kartką ----
        _podglad = new Image { Stretch = Stretch.Fill, IsHitTestVisible = false };
        // A transparent background, unlike a null one, lets the canvas receive pointer events over
        // empty areas. Focusable lets it take keyboard focus.
        _kartka = new Canvas { Background = Brushes.Transparent, Focusable = true };
        _kartka.Children.Add(new Border
        {
            Background = Brushes.White, Child = _podglad, IsHitTestVisible = false,
            BoxShadow = BoxShadows.Parse("0 2 8 0 #50000000"),
        });
        _kartka.PointerPressed += KartkaPressed;
        _kartka.PointerMoved += KartkaMoved;
        _kartka.PointerReleased += KartkaReleased;
        _kartka.PointerWheelChanged += KartkaKolko;
        // ClipToBounds keeps a sheet that is larger than the desk, or moved, from drawing over the
        // side panel and bars.
        _pulpit = new Border
        {
            Background = TloPulpitu, ClipToBounds = true,
            Child = new Panel { Children = { _kartka }, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        _pulpit.SizeChanged += PowierzchniaZmieniona;
        _stan = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 4), FontSize = 12, Foreground = Brushes.DimGray };

        // ---- wykaz elementów i właściwości ----
        _wykaz = new ListBox { MaxHeight = 180 };
        _wykaz.SelectionChanged += WykazZmieniony;
        _wlasciwosci = new StackPanel { Spacing = 4, Margin = new Thickness(8) };
        _naglowek = new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
        _tNazwa = new TextBox();
        _nX = Pole(-1000, 2000, 1, "0.#"); _nY = Pole(-1000, 2000, 1, "0.#");
        _nSzer = Pole(3, 2000, 1, "0.#"); _nWys = Pole(3, 2000, 1, "0.#");
        _ePolozenie = new Expander { Header = "Położenie i wymiary [mm]", HorizontalAlignment = HorizontalAlignment.Stretch };
        _eSrodek = new Expander { Header = "Środek mapy w terenie", HorizontalAlignment = HorizontalAlignment.Stretch };

        CheckBox Cb(string napis) => new() { Content = napis };
        _sMapa = new StackPanel { Spacing = 4 };
        _nSkala = Pole(1, 10000000, 50, "0");
        _nObrot = Pole(-360, 360, 1, "0.##");
        _tN = new TextBox(); _tE = new TextBox();
        _cRamka = Cb("Ramka"); _cSiatka = Cb("Siatka kwadratów"); _cStrzalkaMapy = Cb("Strzałka północy"); _cPodzialka = Cb("Podziałka");
        _cStrzalkaPrzez = Cb("Linia północy przez kadr"); _cBialeTlo = Cb("Białe tło pod mapą");
        _pKolorRamkiMapy = Probka();
        _nGruboscRamkiMapy = Pole(0.05, 5, 0.05, "0.##");
        _ramkaMapy = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        _ksztalt = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _wycinek = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _pozycjeWycinka = [];
        _cPoObrysie = Cb("Ramka po obrysie kadru i wycinka");
        _cZamrozona = Cb("Zamrożone warstwy mapy");
        _opisUkladu = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = Brushes.Gray };
        _ukladZEkranuPrzycisk = new Button { Content = "Zamroź od nowa z ekranu", HorizontalAlignment = HorizontalAlignment.Stretch };

        _sRamka = new StackPanel { Spacing = 4 };
        _pKolorLinii = Probka();
        _nGrubosc = Pole(0, 10, 0.1, "0.##");
        _styl = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _cTlo = Cb("Tło");
        _pTlo = Probka();

        _sEtykieta = new StackPanel { Spacing = 4 };
        _tTekst = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60 };
        _nPismo = Pole(1, 400, 1, "0.#");
        _pKolorTekstu = Probka();
        _cPogrubienie = Cb("Pogrubienie"); _cKursywa = Cb("Kursywa");
        _kroj = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _wyrownanie = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _pionowo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _mapaSkali = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _idMapSkali = [];

        _sStrzalka = new StackPanel { Spacing = 4 };
        _mapaStrzalki = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _idMapStrzalki = [];
        _nObrotStrzalki = Pole(-360, 360, 1, "0.##");

        _sObraz = new StackPanel { Spacing = 4 };
        _opisObrazu = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _cProporcje = Cb("Zachowaj proporcje obrazu");

        _sPieczatka = new StackPanel { Spacing = 4 };
        _czyja = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _osoba = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _osobyListy = [];
        _nPismoPieczatki = Pole(4, 72, 0.5, "0.#");
        _pKolorPieczatki = Probka();

        _sWykaz = new StackPanel { Spacing = 4 };
        _warstwaWykazu = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _warstwyWykazuListy = [];

        _sTabelka = new StackPanel { Spacing = 4 };
        _nWierszy = Pole(1, 50, 1, "0"); _nKolumn = Pole(1, 50, 1, "0");
        _nPismoTab = Pole(2, 72, 0.5, "0.#");
        _nLiniaTab = Pole(0, 5, 0.05, "0.##"); _nObrysTab = Pole(0, 5, 0.05, "0.##");
        _nMarginesTab = Pole(0, 20, 0.5, "0.#");
        _cDopasujTab = Cb("Pismo zmniejszane, gdy tekst nie mieści się w komórce");
        _mapaSkaliTab = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _idMapSkaliTab = [];
        _komorkiTab = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _tKomorka = new TextBox { AcceptsReturn = true, AcceptsTab = true, TextWrapping = TextWrapping.Wrap, MinHeight = 48 };
        _nPismoKom = Pole(0, 72, 0.5, "0.#");
        _cPogrKom = Cb("Pogrubienie"); _cKursKom = Cb("Kursywa"); _cTloKom = Cb("Tło");
        _cLiniaDolKom = Cb("Linia u dołu"); _cLiniaPrawaKom = Cb("Linia z prawej");
        _wyrKom = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _pionKom = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _pTloKom = Probka();
        _nSzerKol = Pole(1, 2000, 0.5, "0.#"); _nWysWier = Pole(1, 2000, 0.5, "0.#");

        _prowadnice = [];
        _podpisy = [];
        // Fires 400 ms after being started. The Tick handler is KoniecZwloki.
        _zwloka = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _zwloka.Tick += KoniecZwloki;

        // ---- układ okna ----
        var prawy = new DockPanel { Width = 380 };
        var wykazPudelko = new StackPanel
        {
            Margin = new Thickness(8, 8, 8, 0), Spacing = 4,
            Children = { new TextBlock { Text = "Elementy (od przodu kartki)", FontWeight = FontWeight.SemiBold }, _wykaz },
        };
        DockPanel.SetDock(wykazPudelko, Dock.Top);
        prawy.Children.Add(wykazPudelko);
        prawy.Children.Add(new ScrollViewer { Content = _wlasciwosci });
        var srodek = new DockPanel();
        // prawy is docked right and added before _pulpit, so the desk fills the remaining width.
        DockPanel.SetDock(prawy, Dock.Right);
        srodek.Children.Add(prawy);
        srodek.Children.Add(_pulpit);
        var menu = BudujMenu();
        var glowny = new DockPanel();
        // Menu and bar dock to the top, status to the bottom. srodek is added last and takes the
        // rest of the window.
        DockPanel.SetDock(menu, Dock.Top);
        DockPanel.SetDock(pasek, Dock.Top);
        DockPanel.SetDock(_stan, Dock.Bottom);
        glowny.Children.Add(menu);
        glowny.Children.Add(pasek);
        glowny.Children.Add(_stan);
        glowny.Children.Add(srodek);
        Content = glowny;

        KeyDown += Klawiatura;
        // Tunnel routing gives Strzalki the arrow keys before focused controls such as the list or
        // text boxes use them for their own navigation.
        AddHandler(KeyDownEvent, Strzalki, RoutingStrategies.Tunnel);
        // Runs after every field above is created. The property panel is built before the
        // compositions and the sheet are filled in.
        BudujWlasciwosci();
        OdswiezKompozycje();
        OdswiezWszystko();
    }

    /// <summary>Lista map kompozycji do wyboru (pierwsza pozycja — <paramref name="bezMapy"/>) i zaznaczenie mapy o <paramref name="id"/>.</summary>
    private void PokazMapy(ComboBox lista, List<string> idMap, string? id, string bezMapy)
    {
        // Items are rebuilt only when the labels differ, which keeps the combo from clearing and
        // refilling on every refresh. Selection is cleared before Clear so no stale index
        // survives.
        var mapy = _k.Mapy.ToList();
        var napisy = mapy.Select(m => m.Nazwa).Prepend(bezMapy).ToList();
        bool bylo = lista.Items.Count == napisy.Count;
        for (int i = 0; bylo && i < napisy.Count; i++) bylo = Equals(lista.Items[i], napisy[i]);
        if (!bylo)
        {
            lista.SelectedIndex = -1;
            lista.Items.Clear();
            foreach (var n in napisy) lista.Items.Add(n);
        }
        // idMap is one shorter than the combo items because item 0 is bezMapy. Combo index i maps
        // to idMap[i - 1].
        idMap.Clear();
        idMap.AddRange(mapy.Select(IdMapy));
        // A null id and an id not found both give index 0 (IndexOf −1 + 1). Example: maps A and B
        // with id of B gives IndexOf 1, so SelectedIndex 2.
        lista.SelectedIndex = id is null ? 0 : idMap.IndexOf(id) + 1;
    }

    /// <summary>Przepisuje zaznaczony element do pól panelu właściwości (odwrotność <see cref="PrzyjmijPola"/>).</summary>
    private void PokazWlasciwosci()
    {
        var e = Wybrany();
        // Set for the whole fill. The finally clears it on the early return and on exceptions.
        _wStronie = true;
        try
        {
            // With nothing selected, only the header stays visible.
            foreach (var c in _wlasciwosci.Children) c.IsVisible = e is not null || c == _naglowek;
            if (e is null)
            {
                _naglowek.Text = _k.Elementy.Count == 0
                    ? "Kartka jest pusta — elementy kładzie menu „Dodaj”."
                    : "Nic nie zaznaczono — kliknij element na kartce albo w wykazie.";
                return;
            }
            // The name is added to the header only when it differs from the kind, e.g. "Mapa —
            // Mapa główna".
            _naglowek.Text = e.Rodzaj + (e.Nazwa == e.Rodzaj ? "" : " — " + e.Nazwa);
            // Assigned only when different, so a box the user is typing in is not rewritten with
            // its own text.
            if (_tNazwa.Text != e.Nazwa) _tNazwa.Text = e.Nazwa;
            Ustaw(_nX, e.XMm); Ustaw(_nY, e.YMm); Ustaw(_nSzer, e.SzerMm); Ustaw(_nWys, e.WysMm);
            // Exactly one type section is shown. The centre expander belongs to maps only.
            _sMapa.IsVisible = _eSrodek.IsVisible = e is ElementMapy;
            _sRamka.IsVisible = e is ElementRamki;
            _sEtykieta.IsVisible = e is ElementEtykiety;
            _sStrzalka.IsVisible = e is ElementStrzalki;
            _sObraz.IsVisible = e is ElementObrazu;
            _sPieczatka.IsVisible = e is ElementPieczatki;
            _sWykaz.IsVisible = e is ElementWykazuGruntowego;
            _sTabelka.IsVisible = e is ElementTabelki;
            switch (e)
            {
                case ElementMapy m:
                    Ustaw(_nSkala, m.Skala);
                    Ustaw(_nObrot, m.ObrotStopni);
                    _tN.Text = F(m.SrodekN, "0.00");
                    _tE.Text = F(m.SrodekE, "0.00");
                    _cRamka.IsChecked = m.Ramka;
                    _cSiatka.IsChecked = m.SiatkaKwadratow;
                    _cStrzalkaMapy.IsChecked = m.StrzalkaPolnocy;
                    _cPodzialka.IsChecked = m.Podzialka;
                    _cStrzalkaPrzez.IsChecked = m.StrzalkaPrzezKadr;
                    _cBialeTlo.IsChecked = m.BialeTlo;
                    _pKolorRamkiMapy.Background = Pedzel(m.KolorRamki);
                    Ustaw(_nGruboscRamkiMapy, m.SzerokoscRamkiMm);
                    _ramkaMapy.IsEnabled = m.Ramka;
                    // Combo indices are the enum values cast to int, so the item order must follow
                    // the enum's declaration order.
                    _ksztalt.SelectedIndex = (int)m.Ksztalt;
                    PokazWycinek(m);
                    _cPoObrysie.IsChecked = m.RamkaPoObrysie;
                    _cZamrozona.IsChecked = m.Uklad is not null;
                    _opisUkladu.Text = m.Uklad?.Opis() ?? "Warstwy jak na ekranie — przełączanie widoczności zmienia mapę.";
                    _ukladZEkranuPrzycisk.IsVisible = m.Uklad is not null;
                    break;
                case ElementRamki r:
                    _pKolorLinii.Background = Pedzel(r.KolorLinii);
                    Ustaw(_nGrubosc, r.GruboscMm);
                    _styl.SelectedIndex = (int)r.Styl;
                    _cTlo.IsChecked = r.Wypelnienie is not null;
                    // With no fill, a white sample is prepared but hidden until the fill box is
                    // ticked.
                    _pTlo.Background = Pedzel(r.Wypelnienie ?? 0xFFFFFFFF);
                    _pTlo.IsVisible = r.Wypelnienie is not null;
                    break;
                case ElementEtykiety t:
                    if (_tTekst.Text != t.Tekst) _tTekst.Text = t.Tekst;
                    Ustaw(_nPismo, t.RozmiarPt);
                    _pKolorTekstu.Background = Pedzel(t.Kolor);
                    _cPogrubienie.IsChecked = t.Pogrubienie;
                    _cKursywa.IsChecked = t.Kursywa;
                    _kroj.SelectedIndex = (int)t.Kroj;
                    _wyrownanie.SelectedIndex = (int)t.Wyrownanie;
                    _pionowo.SelectedIndex = (int)t.Pionowo;
                    PokazMapy(_mapaSkali, _idMapSkali, t.MapaId, "— pierwsza mapa kartki —");
                    break;
                case ElementStrzalki s:
                    PokazMapy(_mapaStrzalki, _idMapStrzalki, s.MapaId, "— kąt własny —");
                    Ustaw(_nObrotStrzalki, s.ObrotStopni);
                    // The angle is editable only when the arrow is not tied to a map.
                    _nObrotStrzalki.IsEnabled = s.MapaId is null;
                    break;
                case ElementObrazu o:
                    // Integer division rounds down, so 1536 bytes shows "1 kB" and anything under
                    // 1024 shows "0 kB".
                    _opisObrazu.Text = $"{o.Zrodlo}: {o.Obraz.SzerokoscPx} × {o.Obraz.WysokoscPx} px, {o.Obraz.Bajtow / 1024} kB w projekcie.";
                    _cProporcje.IsChecked = o.ZachowajProporcje;
                    break;
                case ElementPieczatki p:
                    _czyja.SelectedIndex = (int)p.Czyja;
                    // The person row may not exist yet. When present, it is shown only for a
                    // surveyor's stamp.
                    if (_wierszOsoby is not null) _wierszOsoby.IsVisible = p.Czyja == CzyjaPieczatka.Geodeta;
                    PokazOsoby(p);
                    Ustaw(_nPismoPieczatki, p.RozmiarPt);
                    _pKolorPieczatki.Background = Pedzel(p.Kolor);
                    break;
                case ElementWykazuGruntowego w:
                    PokazWarstwyWykazu(w);
                    break;
                case ElementTabelki tb:
                    PokazTabelke(tb);
                    break;
            }
        }
        finally { _wStronie = false; }
    }

    private void PokazTabelke(ElementTabelki tb)
    {
        Ustaw(_nWierszy, tb.LiczbaWierszy);
        Ustaw(_nKolumn, tb.LiczbaKolumn);
        Ustaw(_nPismoTab, tb.RozmiarPt);
        Ustaw(_nLiniaTab, tb.GruboscLiniiMm);
        Ustaw(_nObrysTab, tb.GruboscObrysuMm);
        Ustaw(_nMarginesTab, tb.MarginesMm);
        _cDopasujTab.IsChecked = tb.Dopasuj;
        // An empty MapaId is treated like null, which selects "first map of the sheet".
        PokazMapy(_mapaSkaliTab, _idMapSkaliTab, string.IsNullOrEmpty(tb.MapaId) ? null : tb.MapaId, "— pierwsza mapa kartki —");
        var opisy = tb.Komorki.Select(OpisKomorki).ToList();
        // The cell list is rebuilt only when the count or some description differs, so the current
        // selection is not dropped on every refresh.
        bool bylo = _komorkiTab.Items.Count == opisy.Count;
        for (int i = 0; bylo && i < opisy.Count; i++) bylo = !InnaKomorka(opisy[i], i);
        if (!bylo)
        {
            _komorkiTab.SelectedIndex = -1;
            _komorkiTab.Items.Clear();
            foreach (var o in opisy) _komorkiTab.Items.Add(o);
        }
        var k = WybranaKomorka();
        // The index comes from tb.Komorki, which matches the combo order because both are built
        // from that list. With no cell selected, the cell fields keep their old values.
        _komorkiTab.SelectedIndex = k is null ? -1 : tb.Komorki.IndexOf(k);
        if (k is null) return;
        if (_tKomorka.Text != k.Tekst) _tKomorka.Text = k.Tekst;
        Ustaw(_nPismoKom, k.RozmiarPt);
        _cPogrKom.IsChecked = k.Pogrubienie;
        _cKursKom.IsChecked = k.Kursywa;
        _wyrKom.SelectedIndex = (int)k.Wyrownanie;
        _pionKom.SelectedIndex = (int)k.Pionowo;
        _cTloKom.IsChecked = k.Tlo is not null;
        // With no cell background, a light grey sample is shown in its place.
        _pTloKom.Background = Pedzel(k.Tlo ?? 0xFFEEEEEE);
        _cLiniaDolKom.IsChecked = k.LiniaDol;
        _cLiniaPrawaKom.IsChecked = k.LiniaPrawa;
        // Width and height are read for the selected cell's column and row, not for the cell
        // itself.
        Ustaw(_nSzerKol, tb.SzerokoscKolumnyMm(k.Kolumna));
        Ustaw(_nWysWier, tb.WysokoscWierszaMm(k.Wiersz));
    }
}
