/*
 * Keeps the main window's menus, toolbar toggles, empty-map hints and start icons in step with the
 * loaded data, and picks the first part of GML export file names. AktualizujMenu is the central
 * refresh: it reads _projektAktywny, _tylkoPodglad, the loaded area _obszar and the map view
 * _mapa, and sets enabled and visible flags in one pass, with later steps overriding earlier ones.
 * The visibility submenus are rebuilt from scratch on each call, and their checkboxes write
 * straight back to the map and, for bases, to the toolbar toggles. WczytajPlikStartowy consumes
 * the file given at program start: it opens a .sgp as a project and any other file in preview.
 * PrefiksNazwyEksportu may store a suggested or typed number in _obszar.NumerPracy, so later
 * exports reuse it without asking again.
 */
#pragma warning disable CS8618
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Rendering.Composition;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

public partial class MainWindow : Window
{
    /// <summary>Nagie współrzędne to odwrotność ustawienia „Deklaracja wymiaru”.</summary>
    private static bool NagiePos => !Ustawienia.DeklaracjaWymiaruWPos;

    /// <summary>Pierwszy człon nazwy pliku przy eksporcie GML: numer pracy geodezyjnej (Opcje → Projekt).
    /// Brak numeru: nazwa podsunięta z plików GML albo z pliku projektu; gdy i tej brak — pytanie
    /// o numer, a przy pustej odpowiedzi nazwa zestawu.</summary>
    private async Task<string?> PrefiksNazwyEksportu()
    {
        // A stored work number wins. It is returned trimmed, but the stored value itself is left
        // as it is.
        if (!string.IsNullOrWhiteSpace(_obszar.NumerPracy))
            return _obszar.NumerPracy.Trim();
        // domyślna nazwa z plików GML, w ostateczności z pliku projektu
        var bazowa = DalviBex.Rdzen.ZakresPracy.IdZNazwy(_obszar.NazwaZestawu);
        // The project path counts only when it is set and non-empty. For example,
        // "C:\prace\P.123.sgp" gives "P.123", because only the last extension is dropped.
        var z_projektu = _sciezkaProjektu is { Length: > 0 } ? System.IO.Path.GetFileNameWithoutExtension(_sciezkaProjektu).Trim() : "";
        // A name taken from the GML set takes precedence over the project file name.
        var podsuniety = bazowa.Length > 0 ? bazowa : z_projektu;
        if (podsuniety.Length > 0)
        {
            // The suggestion is written back to NumerPracy, so the next export takes the early
            // return and shows no dialog.
            _obszar.NumerPracy = podsuniety;
            DalviBex.Rdzen.Dziennik.Zapisz($"Numer pracy przy zapisie GML przyjęty z nazwy " +
                $"{(bazowa.Length > 0 ? "plików GML" : "projektu")}: {podsuniety}");
            // The status bar tells the user where the adopted number can be changed.
            _status.Text = $"Numer pracy przyjęty z nazwy {(bazowa.Length > 0 ? "plików GML" : "projektu")}: {podsuniety} (Opcje → Projekt).";
            return podsuniety;
        }
        var okno = new OknoNazwa("Numer pracy geodezyjnej",
            "Nazwa pliku oddawanego do ośrodka zaczyna się zwykle od identyfikatora zgłoszenia prac " +
            "geodezyjnych albo numeru zamówienia publicznego (§ 35 ust. 5 " +
            "rozporządzenia w sprawie standardów technicznych). Wpisz numer — zapamiętam go w Opcje → Projekt. " +
            "Pole można zostawić puste: pliki dostaną wtedy nazwę zestawu.", "");
        // Cancelling returns null, which callers must treat as an abort. A confirmed empty answer
        // instead falls through to the set-name fallback.
        if (!await okno.Pokaz(this)) { _status.Text = "Eksport anulowany."; return null; }
        var wpisany = okno.Nazwa;
        // A non-empty answer is stored and returned. Unlike the first branch, it is not trimmed
        // here.
        if (wpisany.Length > 0)
        {
            _obszar.NumerPracy = wpisany;
            DalviBex.Rdzen.Dziennik.Zapisz("Numer pracy wpisany przy eksporcie GML: " + wpisany);
            return wpisany;
        }
        // bez wpisanego numeru pracy: nazwa zestawu bez znaków niedozwolonych w nazwie pliku
        var podstawa = _obszar.NazwaZestawu;
        // Every character invalid in a file name on the current platform becomes '_'. For example,
        // "zestaw 1/2" turns into "zestaw 1_2".
        foreach (char c in Path.GetInvalidFileNameChars())
            podstawa = podstawa.Replace(c, '_');
        podstawa = podstawa.Trim();
        // If nothing is left after trimming, "eksport" is used, so this path never returns an
        // empty prefix.
        var nazwaZestawu = podstawa.Length > 0 ? podstawa : "eksport";
        DalviBex.Rdzen.Dziennik.Zapisz("Eksport GML bez numeru pracy — pierwszy człon nazwy: " + nazwaZestawu);
        return nazwaZestawu;
    }
    /// <summary>Rozdzielczość i skala ekranów w dzienniku.</summary>
    private void ZapiszEkranyDoDziennika()
    {
        // Screen data is diagnostic only. Any exception is logged and swallowed, so it cannot stop
        // the caller.
        try
        {
            var ekrany = Screens.All;
            // The window's own screen is recognised by equal bounds. ScreenFromWindow may give
            // null, and then no screen is marked.
            var ten = Screens.ScreenFromWindow(this);
            int n = 0;
            foreach (var ekran in ekrany)
            {
                n++;
                // A non-positive scale is treated as 1.0 so the division below stays finite. For
                // example, a 2560 px work area at 1.5 logs "150%" and 1707 logical pixels.
                double skala = ekran.Scaling > 0 ? ekran.Scaling : 1.0;
                DalviBex.Rdzen.Dziennik.Zapisz($"Ekran {n}/{ekrany.Count}{(ekran.IsPrimary ? " (główny)" : "")}{(ten != null && ekran.Bounds == ten.Bounds ? " [okno programu]" : "")}: " +
                    $"{ekran.Bounds.Width}×{ekran.Bounds.Height} px, obszar roboczy {ekran.WorkingArea.Width}×{ekran.WorkingArea.Height} px, " +
                    $"skala {skala * 100:0}% → dla programu {ekran.WorkingArea.Width / skala:0}×{ekran.WorkingArea.Height / skala:0}");
            }
        }
        catch (Exception wyjatek) { Diagnostyka.Loguj(wyjatek, "Ekrany w dzienniku"); }
    }

    private async Task WczytajPlikStartowy()
    {
        var plik = Program.PlikStartowy;
        // A null or non-existent path returns without clearing PlikStartowy. The path is cleared
        // only once it is about to be opened, so a file is loaded at most once.
        if (plik is null || !File.Exists(plik)) return;
        Program.PlikStartowy = null;
        // The extension check ignores case, so ".SGP" also opens as a project.
        if (plik.EndsWith(".sgp", StringComparison.OrdinalIgnoreCase))
        {
            await WczytajProjekt(plik);   // plik projektu
            return;
        }
        await OtworzPodglad(plik);        // każdy inny plik — w trybie podglądu
    }

    /// <summary>
    /// Recomputes every menu and toolbar state from scratch, so it is safe to call after any change
    /// to the project, data or map. Order matters: preview-mode and no-data steps run after the
    /// general ones and override them.
    /// </summary>
    private void AktualizujMenu()
    {
        OdswiezKopiujDoRoboczej();
        OdswiezTworzNaWarstwie();
        OdswiezPodklad();
        OdswiezUklad();
        _miDodaj.IsEnabled = _projektAktywny && !_tylkoPodglad;
        // Save and Save As need an active, editable project with unsaved content.
        _miZapisz.IsEnabled = _projektAktywny && !_tylkoPodglad && JestCoZapisac();
        _miZapiszJako.IsEnabled = _projektAktywny && !_tylkoPodglad && JestCoZapisac();
        _miCofnij.IsEnabled = _obszar.MoznaCofnac;
        _miPonow.IsEnabled = _obszar.MoznaPonowic;
        _sepCofnij.IsVisible = _btnCofnij.IsVisible = _btnPonow.IsVisible = Ustawienia.PokazCofnijPonow && _projektAktywny;
        _btnCofnij.IsEnabled = _obszar.MoznaCofnac;
        if (this.FindControl<Button>("BtnZoomIn") is { } btnPowieksz) btnPowieksz.IsVisible = Ustawienia.PokazPowiekszPomniejsz;
        if (this.FindControl<Button>("BtnZoomOut") is { } btnPomniejsz) btnPomniejsz.IsVisible = Ustawienia.PokazPowiekszPomniejsz;
        if (this.FindControl<Button>("BtnOtworz") is { } btnOtworz) btnOtworz.IsVisible = Ustawienia.PokazOtworzNaBelce;
        _btnPonow.IsEnabled = _obszar.MoznaPonowic;
        _miExpAll.IsEnabled = !_obszar.Pusty;
        if (this.FindControl<MenuItem>("MiDokumenty") is { } miDok) miDok.IsEnabled = DokumentyDostepne;
        if (this.FindControl<MenuItem>("MiOperatZloz") is { } miZlozOd) miZlozOd.IsEnabled = DokumentyDostepne;
        if (this.FindControl<MenuItem>("MiOperatPodglad") is { } miPodOd) miPodOd.IsEnabled = DokumentyDostepne;
        // "Data to view" means either loaded bases or the map's own data. Most navigation menus,
        // print and export depend on it.
        var maDaneDoPodgladu = !_obszar.Pusty || _mapa.MaDaneWlasne;
        foreach (var nazwaMenu in new[] { "MiMenuZoom", "MiMenuWidok", "MiMenuPomiar", "MiMenuTworz", "MiMenuEdycja", "MiMenuSzukaj", "MiMenuBlok", "MiWlasciwosci" })
            if (this.FindControl<MenuItem>(nazwaMenu) is { } poz) poz.IsEnabled = maDaneDoPodgladu;
        // Preview mode disables editing, creation, block, reports and the operat menu even when
        // data is present, after they were enabled above.
        if (_tylkoPodglad)
            foreach (var nazwaMenu in new[] { "MiMenuTworz", "MiMenuEdycja", "MiMenuBlok", "MiWlasciwosci", "MiMenuRaporty", "MiMenuOperat" })
                if (this.FindControl<MenuItem>(nazwaMenu) is { } pozMenu) pozMenu.IsEnabled = false;
        if (this.FindControl<MenuItem>("MiWypis") is { } miWypis)
            miWypis.IsEnabled = _aktywny is { NazwaKlasy: "EGB_DzialkaEwidencyjna" } && MaWypis();
        if (this.FindControl<MenuItem>("MiZnakiUmowne") is { } miZnaki)
            miZnaki.IsVisible = Dziennik.Debug;
        if (this.FindControl<MenuItem>("MiMenuKontrole") is { } miKontrole)
            miKontrole.IsEnabled = !_obszar.Pusty;
        // Check and full-check items are enabled per base, only for bases present in the area.
        foreach (var (suf, b) in new[] { ("EGiB", Baza.EGiB), ("GESUT", Baza.GESUT), ("BDOT", Baza.BDOT) })
        {
            if (this.FindControl<MenuItem>("MiKontrola" + suf) is { } miK) miK.IsEnabled = _obszar.Zawiera(b);
            if (this.FindControl<MenuItem>("MiPelna" + suf) is { } miP) miP.IsEnabled = _obszar.Zawiera(b);
        }
        if (this.FindControl<MenuItem>("MiWydruk") is { } miWydruk) miWydruk.IsEnabled = maDaneDoPodgladu;
        if (this.FindControl<MenuItem>("MiKreatorWydruku") is { } miKreatorWydruku) { miKreatorWydruku.IsVisible = true; miKreatorWydruku.IsEnabled = maDaneDoPodgladu; }
        if (this.FindControl<MenuItem>("MiPochodzenie") is { } miPoch) miPoch.IsVisible = TrybyRobocze.Wlaczony("dev");
        if (this.FindControl<MenuItem>("MiEksportPlikow") is { } miEksport) miEksport.IsEnabled = maDaneDoPodgladu;
        // Report items for a base (MiZaz, MiOdz, MiAtr, MiOdw plus the suffix) are hidden, not
        // just disabled, when that base is absent.
        foreach (var (suf, b) in new[] { ("EGiB", Baza.EGiB), ("GESUT", Baza.GESUT), ("BDOT", Baza.BDOT) })
        {
            var maBaze = _obszar.Zawiera(b);
            foreach (var pref in new[] { "MiZaz", "MiOdz", "MiAtr", "MiOdw" })
                if (this.FindControl<MenuItem>(pref + suf) is { } miR) miR.IsVisible = maBaze;
        }
        // Working-layer report items appear only when at least one working layer is non-empty.
        var maRobotnicze = _obszar.Robocza.Warstwy.Any(x => !x.Pusta);
        foreach (var pref in new[] { "MiZazWD", "MiOdzWD", "MiOdwWD" })
            if (this.FindControl<MenuItem>(pref) is { } miWd) miWd.IsVisible = maRobotnicze;
        if (this.FindControl<MenuItem>("MiBlokAtrWg") is { } miB)
            miB.IsVisible = _obszar.LiczbaBaz > 0;
        if (this.FindControl<MenuItem>("MiKontynuuj") is { } miKontynuuj)
            miKontynuuj.IsEnabled = _mapa.WybranaFigura is { } figura && MapView.MoznaKontynuowac(figura);
        if (this.FindControl<MenuItem>("MiNowyJakAktywny") is { } miJakAkt)
            miJakAkt.IsEnabled = _aktywny is not null || _mapa.AktywnyJestReferencyjny;
        // WMS stays usable without data if it is already switched on, so it can still be turned
        // off.
        _btnWms.IsEnabled = _projektAktywny && (maDaneDoPodgladu || _wmsWlaczone);
        _btnDaneWlasne.Content = _tylkoPodglad ? "GML" : "Dane własne";
        _btnDaneWlasne.IsVisible = !_tylkoPodglad;
        _btnDaneWlasne.IsEnabled = _projektAktywny;
        if (_btnGml is not null)
        {
            _btnGml.IsVisible = _tylkoPodglad && _mapa.MaDaneWlasne;
            _btnGml.IsEnabled = true;
        }
        KolorDaneWlasne();
        PokazPasekRysowania();
        foreach (var nazwaSteruj in new[] { "SepWidocznosc", "LblWidocznosc", "TgEGiB", "TgGESUT", "TgBDOT" })
            if (this.FindControl<Control>(nazwaSteruj) is { } steruj) steruj.IsVisible = _projektAktywny;
        // In preview, a base toggle is shown only for bases actually loaded. Otherwise all three
        // follow _projektAktywny, overriding the loop above.
        if (_tylkoPodglad)
        {
            _tgEGiB.IsVisible = _obszar.Zawiera(Baza.EGiB);
            _tgGESUT.IsVisible = _obszar.Zawiera(Baza.GESUT);
            _tgBDOT.IsVisible = _obszar.Zawiera(Baza.BDOT);
        }
        else
        {
            _tgEGiB.IsVisible = _tgGESUT.IsVisible = _tgBDOT.IsVisible = _projektAktywny;
        }
        _btnWms.IsVisible = true;
        if (_btnZrobProjekt is not null)
            _btnZrobProjekt.IsVisible = _tylkoPodglad && (!_obszar.Pusty || _mapa.MaDaneWlasne);
        // With no data, these toolbar controls are hidden regardless of earlier settings. The
        // subset re-shown below must stay consistent with this list.
        foreach (var nazwaW in new[] { "SepWidocznosc", "LblWidocznosc", "TgEGiB", "TgGESUT", "TgBDOT", "BtnGml", "SepOsnowy", "BtnOsnowyGranice", "SepWms", "BtnWms", "BtnDanePomiarowe", "BtnProjekty", "BtnDaneWlasne", "CbMarkowanie", "CbTylkoBlok", "CbPodklad", "CbWypelnienia" })
            if (this.FindControl<Control>(nazwaW) is { } w && !maDaneDoPodgladu) w.IsVisible = false;
        if (this.FindControl<Control>("PasekNarzedzi") is { } pasek) pasek.IsVisible = maDaneDoPodgladu;
        // Reports and Operat need data and no preview mode. Options need only data.
        foreach (var nazwaMenu in new[] { "MiMenuRaporty", "MiMenuOperat", "MiMenuOpcje" })
            if (this.FindControl<MenuItem>(nazwaMenu) is { } poz)
                poz.IsEnabled = maDaneDoPodgladu && (nazwaMenu == "MiMenuRaporty" || nazwaMenu == "MiMenuOperat" ? !_tylkoPodglad : true);
        // With data present, only separators and checkboxes are forced visible. The other controls
        // keep the visibility set earlier in this method.
        if (maDaneDoPodgladu)
            foreach (var nazwaW in new[] { "SepOsnowy", "SepWms", "CbMarkowanie", "CbTylkoBlok", "CbPodklad", "CbWypelnienia" })
                if (this.FindControl<Control>(nazwaW) is { } w) w.IsVisible = true;
        // Icons are loaded lazily, once, through ??=. The drawn fallback is made only when the PNG
        // start icon is missing.
        _mapa.IkonaPustaPng ??= IkonaStartowaPng();
        if (_mapa.IkonaPustaPng is null)
            _mapa.IkonaPusta ??= IkonaStartowa();            // rezerwa, gdy brak ikony PNG
        _mapa.IkonaProjektuPng ??= IkonaKonfig("projekt.png");
        _mapa.IkonaZipPng ??= IkonaKonfig("zip.png");
        _mapa.IkonaSgpPng ??= IkonaKonfig("sgp.png");
        // Hint choice: preview shows nothing, no project explains how to start, an empty project
        // explains dragging files in, and loaded data shows nothing.
        _mapa.PodpowiedzPusta = _tylkoPodglad ? "" :
            !_projektAktywny ? "DalviBex — edytor plików GML dla PZGiK\nZacznij od: Plik → Nowy projekt albo Otwórz projekt…\nSam obejrzeć plik, bez zakładania projektu: Plik → Podgląd dowolnego pliku GML…" :
            _obszar.Pusty ? "Użyj menu Plik i wczytaj co potrzebujesz, albo przeciągnij tutaj plik lub pliki GML uzyskane z PODGiK w ramach zgłoszonej pracy geodezyjnej, plik projektu SGP lub dowolny plik GML\nZ plików GML zawierających bazy EGiB, GESUT, BDOT500 automatycznie zostanie utworzony projekt zapisywany w jednym pliku .SGP, a każdy inny plik GML zostanie otwarty w trybie podglądu." : "";
        var jestHistoriaProj = Ustawienia.Recent.Count > 0;
        _mapa.PodpowiedzProjekt = _projektAktywny && !_tylkoPodglad && _obszar.Pusty && !jestHistoriaProj
            ? "Zadaniem projektu (pliku .sgp) jest utrzymanie wszystkich elementów pracy geodezyjnej w jednym miejscu, dlatego w miarę realizacji pracy geodezyjnej będą do niego dodawane wytwarzane dane i raporty." : "";
        // An empty editable project without own data shows the Create button. Recent-project tiles
        // appear only when the history list is also non-empty.
        var puste = _projektAktywny && !_tylkoPodglad && _obszar.Pusty && !_mapa.MaDaneWlasne;
        _mapa.PodpowiedzSkroty = puste ? "Jeżeli nie masz jeszcze żadnych danych, to dla wskazanego obszaru można utworzyć pusty projekt, klikając przycisk Utwórz." : "";
        _mapa.PokazPrzyciskStartowy = puste;
        UstawPrzyciskStartowy();
        _mapa.PokazKafelki = puste && jestHistoriaProj;
        OdswiezKafelki();
        // A base toggle is enabled only when the base is loaded, and checked only when it is
        // loaded and currently visible on the map.
        _tgEGiB.IsEnabled = _obszar.Zawiera(Baza.EGiB);
        _tgGESUT.IsEnabled = _obszar.Zawiera(Baza.GESUT);
        _tgBDOT.IsEnabled = _obszar.Zawiera(Baza.BDOT);
        _tgEGiB.IsChecked = _obszar.Zawiera(Baza.EGiB) && _mapa.Widoczna(Baza.EGiB);
        _tgGESUT.IsChecked = _obszar.Zawiera(Baza.GESUT) && _mapa.Widoczna(Baza.GESUT);
        _tgBDOT.IsChecked = _obszar.Zawiera(Baza.BDOT) && _mapa.Widoczna(Baza.BDOT);
    }

    /// <summary>Pozycja menu z ptaszkiem w nagłówku.</summary>
    private static MenuItem PozycjaZPtaszkiem(string tekst, bool stan, Action<bool> poZmianie, bool czynna = true, KeyGesture? skrot = null)
    => new()
    {
        Header = CheckboxNaglowek(stan, tekst, poZmianie),
        IsEnabled = czynna,
        InputGesture = skrot
    };
    /// <summary>
    /// Gets the checkbox from a header built as a Panel. It returns null for any other header, or
    /// for a panel without a checkbox.
    /// </summary>
    private static CheckBox? PolePtaszka(object? naglowek)
    {
        if (naglowek is not Panel panel) return null;
        return panel.Children.OfType<CheckBox>().FirstOrDefault();
    }

    /// <summary>
    /// Rebuilds the base-visibility submenu each time it is called. Each tuple carries its toolbar
    /// toggle, so menu and toolbar show the same state.
    /// </summary>
    private void OdswiezMenuWidocznosciBaz()
    {
        if (this.FindControl<MenuItem>("MiWidocznoscBaz") is not { } poz) return;
        poz.Items.Clear();
        foreach (var (nazwa, b, tg) in new[] { ("EGiB", Baza.EGiB, _tgEGiB), ("GESUT", Baza.GESUT, _tgGESUT), ("BDOT500", Baza.BDOT, _tgBDOT) })
        {
            var maBaze = _obszar.Zawiera(b);                     // baza nieaktywna: ptaszek wyłączony
            // maBaze is passed as the enabled flag, so items for absent bases are greyed and
            // unchecked.
            poz.Items.Add(PozycjaZPtaszkiem(nazwa, maBaze && _mapa.Widoczna(b), st =>
            {
                tg.IsChecked = st;             // jawne odwzorowanie stanu checkboxa
                _mapa.UstawWidocznosc(b, st);
            }, maBaze));
        }
    }

    /// <summary>Podpis przycisku filtru: co ekran pomija celowo; null, gdy nic.</summary>
    private string? OpisFiltrowaniaEkranu()
    {
        // Returns null when the map filters nothing. Otherwise it gives a comma-joined list of the
        // reasons.
        if (!_mapa.FiltrowanieCzynne) return null;
        var co = new List<string>();
        if (_mapa.Filtr != MapView.FiltrTresci.Wszystko) co.Add("filtr widoczności obiektów");
        if (_mapa.TylkoBlok) co.Add("tryb „tylko blok”");
        // If filtering is active but neither a content filter nor block mode explains it, hidden
        // layers are named. For example, block mode alone gives "tryb „tylko blok”".
        if (co.Count == 0 || _mapa.MaUkryteWarstwy) co.Add("wyłączone warstwy");
        return string.Join(", ", co);
    }

    /// <summary>Filtry ekranowe — widoczność obiektów według roli w pracy (nowe / zmienione).</summary>
    private void OdswiezMenuWidocznosciObiektow()
    {
        if (this.FindControl<MenuItem>("MiWidocznoscObiektow") is not { } poz) return;
        poz.Items.Clear();
        var pola = new List<(MapView.FiltrTresci filtr, CheckBox pole)>();
        bool przestawiam = false;
        // Adds one checkbox row. The hint label depends only on the Shift flag: None and Alt show
        // "Alt", and any mask containing Shift shows "Alt+Shift".
        void DodajFiltr(string nazwa, MapView.FiltrTresci f, KeyModifiers alt)
        {
            var pole = new CheckBox { Content = nazwa, IsChecked = _mapa.Filtr == f };
            pole.IsCheckedChanged += (_, _) =>
            {
                // Checking a box applies its filter, and unchecking falls back to Wszystko. The
                // map state is then refreshed without updating the window title.
                if (!przestawiam) _mapa.UstawFiltrTresci(pole.IsChecked == true ? f : MapView.FiltrTresci.Wszystko);
                _mapa.OdswiezStan(aktualizujTytul: false);
            };
            pola.Add((f, pole));
            poz.Items.Add(new MenuItem
            {
                Header = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        pole,
                        new TextBlock
                        {
                            Text = alt.HasFlag(KeyModifiers.Shift) ? "Alt+Shift" : "Alt",
                            Foreground = Brushes.Gray,
                            VerticalAlignment = VerticalAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Margin = new Thickness(20, 0, 0, 0)
                        }
                    }
                },
                HorizontalAlignment = HorizontalAlignment.Stretch
            });
        }
        // The "all objects" entry is set apart by a separator from the three narrowing filters.
        DodajFiltr("Wszystkie obiekty", MapView.FiltrTresci.Wszystko, KeyModifiers.None);
        poz.Items.Add(new Separator());
        DodajFiltr("Tylko nowe i zmienione", MapView.FiltrTresci.NoweIZmienione, KeyModifiers.Alt | KeyModifiers.Shift);
        DodajFiltr("Tylko nowe", MapView.FiltrTresci.Nowe, KeyModifiers.Shift);
        DodajFiltr("Tylko zmienione", MapView.FiltrTresci.Zmienione, KeyModifiers.Alt);
    }

    /// <summary>
    /// Rebuilds the label submenu: one always-enabled item per base, then the switch for labels
    /// marked hidden.
    /// </summary>
    private void OdswiezMenuWidocznosciEtykiet()
    {
        if (this.FindControl<MenuItem>("MiWidocznoscEtykiet") is not { } poz) return;
        poz.Items.Clear();
        foreach (var (nazwa, baza) in new[] { ("Etykiety EGiB", Baza.EGiB), ("Etykiety GESUT", Baza.GESUT), ("Etykiety BDOT500", Baza.BDOT) })
            poz.Items.Add(PozycjaZPtaszkiem(nazwa, _mapa.Etykiety(baza), st => _mapa.UstawEtykiety(baza, st)));
        poz.Items.Add(PozycjaZPtaszkiem("Pokaż ukryte etykiety", _mapa.PokazUkryteEtykiety, UstawPokazUkryteEtykiety));
    }
}
