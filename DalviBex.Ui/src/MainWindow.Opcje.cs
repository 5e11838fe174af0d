/*
 * Handles the options dialog and the project-extent tools of the main window. PokazUstawienia
 * fills OknoOpcje from Ustawienia, the map and the project area, then shows it. When the user
 * confirms, it writes each chosen value back into Ustawienia and pushes it on to the map, the
 * description builder and the symbolization. It reloads a symbol or layer file only when a
 * different path was picked. WczytajSymbole picks a .sym file from the folder that
 * KatalogSymbologii resolves. OnWlasciwosci hands callbacks such as ZakresAktywnego and
 * UstawZakres to the properties window, and UstawZakres checks a rectangle before it becomes the
 * map's working extent.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

public partial class MainWindow : Window
{
    /// <summary>
    /// A non-null wymagajDanychPracy makes the window demand work data, together with
    /// najpierwOperat. Returns false when the dialog is cancelled and true once all values have
    /// been applied.
    /// </summary>
    private async Task<bool> PokazUstawienia(string? wymagajDanychPracy = null, bool najpierwOperat = false)
    {
        DanePracyZeZgloszenia(null);
        // Dostępne pliki symbolizacji (.sym) i katalogu warstw (.lay).
        string katSym = KatalogSymbologii();
        // A missing folder yields an empty list instead of an exception. The files are sorted so
        // the choices appear in a stable order.
        var symbole = System.IO.Directory.Exists(katSym)
            ? [.. System.IO.Directory.EnumerateFiles(katSym, "*.sym").OrderBy(x => x)]
            : new List<string>();
        // GetDirectoryName can return null. Directory.Exists(null) returns false, so in that case
        // the .lay list is simply empty.
        string? katLay = Path.GetDirectoryName(SciezkaLay());
        var pliki = Directory.Exists(katLay!) ? Directory.EnumerateFiles(katLay!, "*.lay").OrderBy(x => x).ToList() : new List<string>();
        // The constructor takes the current values by position, so the argument order must match
        // its parameter order. The remaining values are set as properties below.
        var okno = new OknoOpcje(symbole, _plikSymbologii, _mapa.JednostkaKata, Ustawienia.OstrzegajPorzucenie,
            Ustawienia.UkladEPSG, _obszar.UkladEPSG, pliki, _plikWarstw, Ustawienia.MarkeryPunktow, Ustawienia.KolorBloku,
            Ustawienia.OstrzegajUsuwanieGml, Ustawienia.WypelnieniaNaEkranie, Ustawienia.BudynkiCzerwoneNaEkranie, _mapa.SkalaRedakcyjna,
            Ustawienia.StopkaWydruku, Ustawienia.KolorAktywnego, Ustawienia.KolorAktywnegoPunktu,
            Ustawienia.KolorZakresuPracy, Ustawienia.SzerokoscZakresuPracy, Ustawienia.NaglowekWydruku, _obszar.NumerPracy,
            OpisProjektuDoOpcji(), Ustawienia.KopiaCoMinut, Ustawienia.KolorNowego, Ustawienia.KolorZmienionego,
            Ustawienia.OpisGranicznikow, Ustawienia.PrzejmujZalaczniki,
            Ustawienia.SiatkaWidoczna, Ustawienia.SiatkaDx, Ustawienia.SiatkaDy, Ustawienia.SiatkaKolor, Ustawienia.SiatkaPelna);
        okno.KolorTla = Ustawienia.KolorTlaMapy;
        okno.OpisGranicznikow2 = Ustawienia.OpisGranicznikow2;
        okno.KolorUsunietych = Ustawienia.KolorUsunietych;
        okno.KursorTworzenia = Ustawienia.KursorTworzenia;
        okno.KursorPelnyKrzyz = Ustawienia.KursorPelnyKrzyz;
        okno.KursorPomiaru = Ustawienia.KursorPomiaru;
        okno.KursorEdycji = Ustawienia.KursorEdycji;
        okno.KursorPelnyKrzyzPomiaru = Ustawienia.KursorPelnyKrzyzPomiaru;
        okno.KursorPelnyKrzyzEdycji = Ustawienia.KursorPelnyKrzyzEdycji;
        okno.ZakresZDzialek = Ustawienia.ZakresZDzialek;
        okno.OdsuniecieZakresu = Ustawienia.OdsuniecieZakresu;
        okno.ObrazProjektu = ObrazProjektuDoOpcji;
        okno.ZmienObrazProjektu = PokazObrazProjektu;
        okno.KolorAktywnejFigury = Ustawienia.KolorAktywnejFigury;
        okno.PokazNowe = Ustawienia.PokazNowe;
        okno.BezOpisuBlokuJakBudynek = Ustawienia.BezOpisuBlokuJakBudynek;
        okno.AutoRozliczanieUzytkow = Ustawienia.AutoRozliczanieUzytkow;
        okno.PokazZmienione = Ustawienia.PokazZmienione;
        okno.Operat = _opcjeOperatu;
        okno.CelPracy = _obszar.CelPracy;
        okno.UzupelnienieCelu = _obszar.UzupelnienieCelu;
        okno.DataPomiaru = _obszar.DataPomiaru;
        okno.Dzialki = _obszar.Dzialki;
        // Reopens the tab stored the last time the dialog closed.
        okno.OtworzZakladke(Ustawienia.ZakladkaOpcji);
        if (wymagajDanychPracy is not null)
            okno.WymagajDanychPracy(wymagajDanychPracy, najpierwOperat);
        // On cancel only the current tab is remembered; none of the other edits are applied.
        if (!await okno.Pokaz(this)) { Ustawienia.UstawZakladkeOpcji(okno.BiezacaZakladka); return false; }
        Ustawienia.UstawZakladkeOpcji(okno.BiezacaZakladka);
        _opcjeOperatu = okno.Operat;
        _operatZProjektu = false;
        ZapiszOperatDoProfilu();                          // zapamiętany w profilu
        // Wybrany w oknie ustawień profil wykonawcy.
        string wybranyProfil = okno.WybranyProfilNumer;
        // The performer profile changes only when a number was chosen and Przelacz reports
        // success. The save hint appears only when the project already has a file path.
        if (!string.IsNullOrEmpty(wybranyProfil) && Rejestracja.Przelacz(wybranyProfil))
        {
            PrzeladujProfil();
            _status.Text = $"Wykonawca projektu: {Rejestracja.Firma}." + (!string.IsNullOrEmpty(_sciezkaProjektu) ? " Zapisz projekt, żeby to zapamiętał." : "");
        }
        _obszar.NumerPracy = okno.WybranyNumerPracy;
        _obszar.CelPracy = okno.CelPracy;
        _obszar.UzupelnienieCelu = okno.UzupelnienieCelu;
        _obszar.DataPomiaru = okno.DataPomiaru;
        _obszar.Dzialki = okno.Dzialki;
        Ustawienia.UstawNaglowekWydruku(okno.WybranyNaglowek);
        Ustawienia.UstawKopiaCoMinut(okno.WybranaKopiaMinuty);
        Ustawienia.UstawLogo(okno.WybraneLogo, okno.WybranaWysokoscLogo);
        // Runs after the new backup interval has been stored, so the timer sees the new value.
        UstawZegarKopii();
        Ustawienia.UstawPodgladZmian(okno.WybranyKolorNowego, okno.WybranyKolorZmienionego,
            okno.PokazNowe, okno.PokazZmienione);
        _mapa.UstawKoloryZmian(Ustawienia.KolorNowego, Ustawienia.KolorZmienionego);
        Ustawienia.UstawKolorUsunietych(okno.WybranyKolorUsunietych);
        _mapa.KolorUsunietych = Ustawienia.KolorUsunietych;
        _mapa.UstawWyroznianieZmian(Ustawienia.PokazNowe, Ustawienia.PokazZmienione);
        _mapa.JednostkaKata = okno.WybranaJednostka;
        Ustawienia.UstawJednostkeKata(okno.WybranaJednostka);
        Ustawienia.UstawOstrzeganie(okno.WybraneOstrzeganie);
        Ustawienia.UstawMarkeryPunktow(okno.WybraneMarkeryPunktow);
        _mapa.UstawMarkeryPunktow(okno.WybraneMarkeryPunktow);
        Ustawienia.UstawPokazZalamania(okno.WybraneZalamania);
        // Punkty z wysokością wyróżnione kolorem.
        bool wyrozniajWczesniej = Ustawienia.WyrozniajPunktyZWysokoscia;
        uint kolorWczesniej = Ustawienia.KolorPunktuZWysokoscia;
        Ustawienia.UstawPunktyZWysokoscia(okno.WybranePunktyZWysokoscia, okno.WybranyKolorPunktuZWysokoscia);
        if (wyrozniajWczesniej != Ustawienia.WyrozniajPunktyZWysokoscia || kolorWczesniej != Ustawienia.KolorPunktuZWysokoscia)
            _mapa.OdswiezMarkowaniePunktow();
        _mapa.UstawPokazZalamania(okno.WybraneZalamania);
        Ustawienia.UstawPokazCofnijPonow(okno.WybranePokazCofnij);
        Ustawienia.UstawPokazPowiekszPomniejsz(okno.WybranePokazZoom);
        Ustawienia.UstawPokazOtworzNaBelce(okno.WybranePokazOtworz);
        Ustawienia.UstawZapamietujUkladWarstw(okno.WybraneUkladWarstw);
        Ustawienia.UstawEksportBezWysokosciWlasnych(okno.WybranyBezWysokosciWlasnych);
        Ustawienia.UstawDeklaracjaWymiaruWPos(okno.WybranaDeklaracjaWymiaru);
        // Three outcomes. Turning checking off hides the update dot and clears the pending flag.
        // Turning it on from off runs a check at once. Leaving it on does nothing here.
        bool sprawdzalWczesniej = Ustawienia.SprawdzajWydania;
        Ustawienia.UstawSprawdzajWydania(okno.WybraneSprawdzajWydania);
        if (!Ustawienia.SprawdzajWydania)
        {
            var kropka = this.FindControl<Avalonia.Controls.Shapes.Ellipse>("KropkaWydania");
            if (kropka is not null) kropka.IsVisible = false;
            _jestNowszeWydanie = false;
        }
        else if (!sprawdzalWczesniej)
            SprawdzWydanie(false);                        // włączono sprawdzanie — sprawdź od razu
        AktualizujMenu();
        OdswiezUklad();
        Ustawienia.UstawKryciePodkladu(okno.WybraneKryciePodkladu);
        _mapa.UstawKryciePodkladu(okno.WybraneKryciePodkladu);
        // The stored thicknesses are compared before they are overwritten, so the map is redrawn
        // only when a thickness differs.
        if (Ustawienia.GruboscLiniiCienkie != okno.WybranaGruboscCienkich || Ustawienia.GruboscLiniiGrube != okno.WybranaGruboscGrubych)
        {
            Ustawienia.UstawGruboscLinii(okno.WybranaGruboscCienkich, okno.WybranaGruboscGrubych);
            _mapa.Przerysuj();
        }
        Ustawienia.UstawOpisGranicznikow(okno.WybranyOpisGranicznikow);
        Ustawienia.UstawOpisGranicznikow2(okno.OpisGranicznikow2);
        Ustawienia.UstawPrzejmujZalaczniki(okno.WybranePrzejmowanieZalacznikow);
        // The description builder keeps its own static copies, which are refreshed after both
        // description settings have been stored.
        BudowniczyOpisow.OpisPunktowGranicznych = Ustawienia.OpisGranicznikow;
        BudowniczyOpisow.OpisPunktowGranicznych2 = Ustawienia.OpisGranicznikow2;
        if (Ustawienia.AutoRozliczanieUzytkow != okno.AutoRozliczanieUzytkow) Ustawienia.UstawAutoRozliczanieUzytkow(okno.AutoRozliczanieUzytkow);
        if (Ustawienia.BezOpisuBlokuJakBudynek != okno.BezOpisuBlokuJakBudynek)
        {
            Ustawienia.UstawBezOpisuBlokuJakBudynek(okno.BezOpisuBlokuJakBudynek);
            foreach (var b in _obszar.WczytaneBazy) _mapa.UniewaznijOpisy(b);   // typ obiektu inny — odpytaj na nowo
        }
        Ustawienia.UstawKolorBloku(okno.WybranyKolorBloku);
        _mapa.UstawKolorBloku(okno.WybranyKolorBloku);
        Ustawienia.UstawOstrzeganieUsuwaniaGml(okno.WybraneOstrzeganieUsuwania);
        Ustawienia.UstawWypelnieniaNaEkranie(okno.WybraneWypelnienia);
        Ustawienia.UstawBudynkiCzerwone(okno.WybraneBudynkiCzerwone);
        // A change is also copied into the static KatalogMapy flag before the sign colouring is
        // refreshed. When the value is unchanged, nothing happens.
        if (Ustawienia.PunktyGraniczneKolorem != okno.WybranePunktyGraniczneKolorem)
        {
            Ustawienia.UstawPunktyGraniczneKolorem(okno.WybranePunktyGraniczneKolorem);
            KatalogMapy.PunktyGraniczneWgDokladnosci = Ustawienia.PunktyGraniczneKolorem;
            _mapa.OdswiezKolorowanieZnakow();
        }
        // Siatka na mapie.
        Ustawienia.UstawSiatkaWidoczna(okno.WybranaSiatka);
        Ustawienia.UstawSiatkaKrok(okno.WybranySiatkaDx, okno.WybranySiatkaDy);
        Ustawienia.UstawSiatkaKolor(okno.WybranyKolorSiatki);
        Ustawienia.UstawSiatkaPelna(okno.WybranaSiatkaPelna);
        // Called after all grid settings are stored.
        OdswiezWypelnienia();
        Ustawienia.UstawStopkeWydruku(okno.WybranaStopka);
        Ustawienia.UstawZachowajWysokosc(okno.WybraneZachowanieWysokosci);
        Ustawienia.UstawPrzeciecieDoWszystkich(okno.WybranePrzeciecieDoWszystkich);
        Ustawienia.UstawRozliczaniePrzyGranicy(okno.WybraneRozliczaniePrzyGranicy);
        Ustawienia.UstawAutoRelacjaBudynekDzialka(okno.WybraneAutoRelacjeBudynku);
        Ustawienia.UstawAutoPoleZabudowy(okno.WybraneAutoPoleZabudowy);
        Ustawienia.UstawAutoPoleEwidencyjne(okno.WybraneAutoPoleEwidencyjne);
        Ustawienia.UstawDomyslnaDokladnoscPola(okno.WybranaDomyslnaDokladnoscPola);
        Ustawienia.UstawDomyslneZrodlo(okno.WybraneDomyslneZrodlo);
        Ustawienia.UstawDomyslnyStatus(okno.WybranyDomyslnyStatus);
        Ustawienia.UstawDomyslnaEksploatacje(okno.WybranaDomyslnaEksploatacja);
        Ustawienia.UstawDomyslneKondygnacjePodziemne(okno.WybraneKondygnacjePodziemne);
        Ustawienia.UstawGranicaBezOgraniczen(okno.WybranaGranicaBezOgraniczen);
        Ustawienia.UstawWykazDlaGranic(okno.WybranyWykazDlaGranic);
        Ustawienia.UstawWykazMiejscaXY(okno.WybraneMiejscaXY);
        Ustawienia.UstawWykazMiejscaH(okno.WybraneMiejscaH);
        Ustawienia.UstawSzkicGranicy(okno.WybranySzkicGranicy);
        Ustawienia.UstawKolorAktywnego(okno.WybranyKolorAktywnego);
        // Reads the effective ghost colour right after the active colour is stored.
        _mapa.UstawKolorDucha(Ustawienia.KolorDuchaSkuteczny);
        Ustawienia.UstawKolorAktywnegoPunktu(okno.WybranyKolorPunktu);
        _mapa.UstawKolorAktywnego(Ustawienia.KolorAktywnego);
        _mapa.UstawKolorAktywnejFigury(Ustawienia.KolorAktywnejFigury);
        _mapa.UstawKolorAktywnegoPunktu(Ustawienia.KolorAktywnegoPunktu);
        Ustawienia.UstawKolorTlaMapy(okno.KolorTla);
        Ustawienia.UstawKolorAktywnejFigury(okno.KolorAktywnejFigury);
        _mapa.UstawKolorTla(Ustawienia.KolorTlaMapy);
        Ustawienia.UstawZakresPracy(okno.WybranyKolorZakresu, okno.WybranaSzerokoscZakresu);
        // Restyles every working layer that ZakresPracy recognises as a work extent with the newly
        // stored colour and width. The map's own data is refreshed afterwards.
        foreach (var w in _obszar.Robocza.Warstwy.Where(ZakresPracy.JestZakresem))
            ZakresPracy.Ostyluj(w, Ustawienia.KolorZakresuPracy, Ustawienia.SzerokoscZakresuPracy);
        _mapa.OdswiezDaneWlasne();
        Ustawienia.UstawZakresZDzialek(okno.ZakresZDzialek, okno.OdsuniecieZakresu);
        Ustawienia.UstawKursory(okno.KursorTworzenia, okno.KursorPomiaru, okno.KursorEdycji,
            okno.KursorPelnyKrzyz, okno.KursorPelnyKrzyzPomiaru, okno.KursorPelnyKrzyzEdycji);
        WarstwaZakresuPracy(true);                        // szerokość/kolor zakresu z okna
        // Wypełnienia, katalog znaków i skala redakcyjna.
        Symbolizacja.WypelnieniaNaEkranie = okno.WybraneWypelnienia;
        Symbolizacja.UstawKatalog(_katMapy);
        // The map receives the chosen scale first, and the value the map ends up holding is what
        // gets persisted.
        UstawSkaleRedakcyjna(okno.WybranaSkalaRedakcyjna);
        Ustawienia.UstawSkaleRedakcyjna(_mapa.SkalaRedakcyjna);
        _mapa.Odswiez();
        // Symbolizacja — wybrana w oknie ustawień.
        string? wybranySym = okno.WybranaSymbolizacja;
        // Symbolization is reloaded only when the path differs, ignoring case. Any failure is
        // logged under "Symbole" and shown in the status bar, and the method still returns true.
        if (wybranySym is not null && !string.Equals(wybranySym, _plikSymbologii, StringComparison.OrdinalIgnoreCase))
        {
            try { _plikSymbologii = wybranySym; Symbolizacja.Wczytaj(wybranySym); Ustawienia.UstawPlikSymbologii(wybranySym); _status.Text = "Symbolizacja: " + Path.GetFileName(wybranySym); }
            catch (System.Exception ex) { Diagnostyka.Loguj(ex, "Symbole"); _status.Text = $"Błąd symbolizacji: {ex.Message}"; }
        }
        // Plik warstw (.lay) — wybrany w tym samym oknie.
        string? wybranyLay = okno.WybranyLay;
        // Same rule for the layer file: it is loaded, applied to the layers and then stored.
        // Failures are logged and shown without stopping the dialog's result.
        if (wybranyLay is not null && !string.Equals(wybranyLay, _plikWarstw, StringComparison.OrdinalIgnoreCase))
        {
            try { _plikWarstw = wybranyLay; _katWarstw = KatalogWarstw.WczytajZPliku(wybranyLay); ZastosujKatalogWarstw(); Ustawienia.UstawPlikWarstw(wybranyLay); _status.Text = "Warstwy: " + Path.GetFileName(wybranyLay); }
            catch (System.Exception ex) { Diagnostyka.Loguj(ex, "Warstwy"); _status.Text = $"Błąd pliku warstw: {ex.Message}"; }
        }
        // One final redraw after all changes. The materials folder opens only afterwards, if the
        // user asked for it.
        _mapa.Przerysuj();
        if (okno.OtworzMaterialy) await PokazMaterialy();   // folder materiałów z projektu
        return true;
    }

    /// <summary>Katalog symbologii: <c>./Konfiguracja/Symbologia/</c> w bieżącym katalogu, a gdy go nie ma,
    /// katalog w konfiguracji wbudowanej (<see cref="KatalogiAplikacji.KonfiguracjaWbudowana"/>).</summary>
    private static string KatalogSymbologii()
    {
        // Resolved against the process's current directory rather than the program's location, so
        // the result depends on where the program was started from.
        var bieg = Path.Combine(Directory.GetCurrentDirectory(), "Konfiguracja", "Symbologia");
        if (Directory.Exists(bieg)) return bieg;
        return Path.Combine(KatalogiAplikacji.KonfiguracjaWbudowana, "Symbologia");
    }

    /// <summary>Wczytuje symbologię: plik wskazany w ustawieniach, a gdy go nie ma, domyślny lub pierwszy .sym
    /// z katalogu symbologii, inaczej wbudowane domyślne.</summary>
    private void WczytajSymbole()
    {
        try
        {
            var katalog = KatalogSymbologii();
            string? sciezka = _plikSymbologii;
            // Fallback order: first the stored path if the file exists, then DalviBex.sym in the
            // folder, then the alphabetically first *.sym, otherwise null.
            if (sciezka is null || !File.Exists(sciezka))
            {
                var domyslny = Path.Combine(katalog, "DalviBex.sym");
                sciezka = File.Exists(domyslny) ? domyslny
                        : Directory.Exists(katalog) ? Directory.EnumerateFiles(katalog, "*.sym").OrderBy(x => x).FirstOrDefault() : null;
            }
            // With no file at all, no library or catalogue is loaded. The map is redrawn with the
            // built-in defaults.
            if (sciezka is null || !File.Exists(sciezka))
            {
                _status.Text = "Brak plików symbolizacji (.sym) — używam wbudowanych domyślnych.";
                _mapa.Przerysuj();
                return;
            }
            _plikSymbologii = sciezka;
            Symbolizacja.Wczytaj(sciezka);
            // The sign library comes from the ZnakiUmowne subfolder, and the sign catalogue from
            // DalviBex.znaki in the same symbology folder.
            var znaki = BibliotekaZnakow.WczytajZKatalogu(Path.Combine(katalog, "ZnakiUmowne"));
            _mapa.UstawBiblioteke(znaki);
            _mapa.UstawKatalogZnakow(KatalogZnakow.WczytajZPliku(Path.Combine(katalog, "DalviBex.znaki")));
            _mapa.Przerysuj();
            // Counts only signs without an error. For example, 40 signs with 3 errors shows
            // "znaki: 37" and then lists at most the first five error entries.
            var rysowalne = znaki.Znaki.Count(k => k.Value.Blad is null);
            _status.Text = $"Symbolizacja: {Path.GetFileName(sciezka)} • znaki: {rysowalne}";
            if (znaki.Bledy.Count > 0)
                _status.Text += $" • BŁĘDNE znaki ({znaki.Bledy.Count}): " + string.Join("; ", znaki.Bledy.Take(5));
        }
        catch (Exception ex)
        {
            // Any failure is logged and reported in the status bar. It is not rethrown, so the
            // window keeps working.
            Diagnostyka.Loguj(ex, "Symbole");
            _status.Text = $"Błąd symbolizacji: {ex.Message}";
        }
    }

    /// <summary>Znaki umowne (tryb diagnostyczny): wczytana biblioteka znaków, przy każdym znaku jego błąd.</summary>
    private void OnZnakiUmowne(object? s, RoutedEventArgs e) =>
        OknoKomunikat.Pokaz(this, "Znaki umowne", string.Join("\n", _mapa.BibliotekaZnakow.Znaki.Values.Select(z => $"{z.Kod}: {z.Blad ?? "OK"}")));

    /// <summary>
    /// With no active project, or in preview-only mode, only a statistics window opens, without any
    /// extent-editing callbacks.
    /// </summary>
    public void OnWlasciwosci(object? s, RoutedEventArgs e)
    {
        if (!_projektAktywny || _tylkoPodglad)
        {
            new OknoWlasciwosci(StatystykiProjektu()).Show(this);
            return;
        }
        // The map's extent tuple is ordered (minN, maxN, minE, maxE), as UstawZakres stores it,
        // and is passed to Obwiednia by position.
        Obwiednia? inicjalny = _mapa.ZakresOpracowania is { } zo
            ? new Obwiednia(zo.Item1, zo.Item2, zo.Item3, zo.Item4) : null;
        // The visible-extent callback returns null instead of an empty box.
        new OknoWlasciwosci(ParametryProjektu(), ZestawienieSekcje(), null,
            inicjalny, UstawZakres,
            () => { var z = _mapa.WidocznyZakres(); return z.Pusta ? null : z; },
            ZakresAktywnego, WskazZakresProstokatem).Show(this);
    }

    /// <summary>Zakres proponowany w oknie właściwości: obwiednia aktywnego obiektu albo zasięg wybranej
    /// figury; gdy żadnego z nich nie ma, nic.</summary>
    private Obwiednia? ZakresAktywnego()
    {
        // The active object takes priority over the selected figure. An empty box from either
        // source is skipped.
        if (_aktywny is { } o && !o.Obwiednia.Pusta) return o.Obwiednia;
        if (_mapa.WybranaFigura is { } f && SzukanieLokalne.Zasieg(f) is { Pusta: false } z) return z;
        return null;
    }

    private async Task<Dictionary<Baza, string>?> PobierzIdentyfikatoryZEziudp()
    {
        // Yields the EZiUDP client and the per-base identifier suffixes that are added to or
        // stripped from dataset identifiers.
        var (klient, sufiksy) = KonfiguracjaEziudp();
        var czytane = new[] { Baza.EGiB, Baza.GESUT, Baza.BDOT };
        try
        {
            // 1) TERYT z identyfikatora zbioru zapisanego w projekcie (bez końcówki).
            string? teryt = czytane.Select(b => _obszar.IdentyfikatorZbioru(b)).FirstOrDefault(x => x.Length > 0) is { } id
                ? await klient.PoIdIIP(KlientEziudp.BezKoncowki(id, sufiksy.Values)) is { Teryt.Length: > 0 } z ? z.Teryt : null
                : null;
            // 2) Brak — pytamy o TERYT.
            if (teryt is not { Length: > 0 })
            {
                // The prompt is prefilled with the last stored TERYT. Cancelling or entering an
                // empty name ends with null.
                var pyt = new OknoNazwa("Identyfikatory z EZiUDP", "Podaj numer TERYT powiatu (np. 1465):", Ustawienia.TerytPowiatu);
                if (!await pyt.ShowDialog<bool>(this) || pyt.Nazwa.Length == 0) return null;
                teryt = pyt.Nazwa;
            }
            // The TERYT is stored before the county query, so it is kept even if the query then
            // fails.
            Ustawienia.UstawTerytPowiatu(teryt);
            var zbiory = await klient.Powiat(teryt);
            var wynik = new Dictionary<Baza, string>();
            foreach (var b in czytane)
                if (KlientEziudp.DlaBazy(zbiory, b) is { } zbior) wynik[b] = zbior.IdIIP + sufiksy.GetValueOrDefault(b);
            if (wynik.Count == 0)
            {
                // Nic nie znaleziono — wybór w oknie EZiUDP.
                _status.Text = $"EZiUDP: dla TERYT {teryt} nie znaleziono zbiorów EGiB/GESUT/BDOT500.";
                // When no dataset matched, the user picks manually. The window's values are
                // returned only if it is confirmed.
                var okno = new OknoEziudp(klient, sufiksy, teryt);
                return await okno.Pokaz(this) ? okno.Wartosci : null;
            }
            _status.Text = $"EZiUDP (TERYT {teryt}): pobrano identyfikatory — {string.Join(", ", wynik.Keys)}.";
            return wynik;
        }
        catch (Exception ex)
        {
            // Network or parsing errors all end here: they are logged, shown in the status bar,
            // and the method returns null.
            Diagnostyka.Loguj(ex, "EZiUDP");
            _status.Text = $"Nie udało się pobrać z EZiUDP: {ex.Message}";
            return null;
        }
    }

    /// <summary>
    /// Returns the same message it writes to the status bar, so the properties window can show it
    /// too.
    /// </summary>
    private string UstawZakres(Obwiednia ob)
    {
        string Powiedz(string tekst) { _status.Text = "Zakres projektu: " + tekst; return tekst; }
        // The box's X range is used as north and its Y range as east.
        double minN = ob.MinX, maxN = ob.MaxX, minE = ob.MinY, maxE = ob.MaxY;
        // Rejects an empty box or one under 1 unit on either side. For example, a box 0.5 wide is
        // refused and the current extent stays.
        if (ob.Pusta || Math.Abs(maxE - minE) < 1.0 || Math.Abs(maxN - minN) < 1.0)
            return Powiedz("Obszar za mały — nie zmieniono.");
        var gp = _granicaPowiatu;
        // The check runs only when a county boundary is loaded. The rectangle must pass
        // WolnoPrzyjac with a tolerance of 1e-06, or it is refused with an error sound.
        if (gp is not null && !ZakresWPowiecie.WolnoPrzyjac(gp, minN, maxN, minE, maxE, 1e-06))
        {
            Dzwiek.Blad();
            return Powiedz($"Zakres leży poza powiatem {_obszar.TerytPowiatu} — nie zmieniono.");
        }
        // Sets the map extent, marks it as agreed and reconciles the coordinate system before
        // redrawing. It stays in memory until the project is saved.
        _mapa.ZakresOpracowania = (minN, maxN, minE, maxE);
        _zakresUzgodniony = true;
        UzgodnijUkladZeWskazanegoZakresu();
        _mapa.Przerysuj();
        return Powiedz("Zakres przyjęty. Zapisz projekt, żeby go zachować.");
    }
}
