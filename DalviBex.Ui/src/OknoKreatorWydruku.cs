/*
 * Builds part of a print-composer window that lays out sheets ("compositions") with maps, frames,
 * labels, images, stamps and tables, and saves the current one as a template file. The window gets
 * its map data, options, project saving and other services through delegates held in readonly
 * fields, so it works only through what the host passes in. Its shared state is the composition
 * list `_lista`, the current composition `_k`, and the selected element index `_wybrany`, where -1
 * means nothing is selected. Every method that changes the composition set calls `Zmieniono`, then
 * `OdswiezKompozycje`, then `OdswiezWszystko`. Table edits go through `PrzyjmijTabelke` and
 * `PoZmianieTabelki` instead.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DalviBex.Rdzen;
using static DalviBex.Rdzen.RendererSvg;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace DalviBex.Ui;

/// <summary>
/// Kreator wydruku: kartka z formatem i orientacją, a na niej mapy, ramki, etykiety
/// z polami, obrazy, pieczątki i tabelki. Kompozycje zapisują się razem z projektem,
/// można je zapisać jako szablon albo do PDF.
/// </summary>
public sealed partial class OknoKreatorWydruku : Window
{
    /// <summary>
    /// For a map element, returns the objects to draw together with the print options used to
    /// render that map.
    /// </summary>
    private readonly Func<ElementMapy, (IEnumerable<ObiektGml>, OpcjeWydruku)> _mapaDla;
    private readonly Func<OpcjeWydruku> _opcjePol;
    private readonly Func<Wspolrzedna> _srodekWidoku;
    private readonly Func<int> _skalaRedakcyjna;
    private readonly Action _zmieniono;
    private readonly string _nazwaPracy;
    private readonly Func<string, string, byte[], string> _doOperatu;

    // Zapis całego projektu — kompozycje zapisują się razem z nim.
    private readonly Func<System.Threading.Tasks.Task<bool>> _zapiszProjekt;
    private readonly Func<IReadOnlyList<string>> _warstwyWycinka;
    private readonly Func<ElementPieczatki, IReadOnlyList<string>> _pieczatka;
    private readonly Func<IReadOnlyList<string>> _osoby;
    private readonly Func<IReadOnlyList<string>> _warstwyProjektow;
    private readonly Func<string, List<string>, DalviBex.Rdzen.WykazZmian.TabelaWykazu> _tabela;
    private readonly Func<Projekt.UkladWarstw> _ukladZEkranu;
    private readonly ComboBox _tryb;
    private readonly ComboBox _sekcja;
    private readonly Button _wynik;
    private MenuItem? _miDoOperatu;
    /// <summary>
    /// Holds every composition of the project; `_k` always refers to one of its entries after
    /// `NowaKompozycja` or `PowielKompozycje`.
    /// </summary>
    private readonly List<KompozycjaWydruku> _lista;
    private KompozycjaWydruku _k;
    /// <summary>
    /// Index of the selected element in the current composition's element order; -1 when nothing is
    /// selected, as set after creating or duplicating a composition.
    /// </summary>
    private int _wybrany;
    private readonly ComboBox _kompozycje;
    private readonly TextBox _nazwaKompozycji;
    private readonly ComboBox _format;
    private readonly ComboBox _orientacja;
    private readonly Border _pulpit;
    private readonly Canvas _kartka;
    private readonly Image _podglad;
    private readonly TextBlock _stan;
    private readonly List<MenuItem> _pozycjeElementu;
    private readonly ListBox _wykaz;
    private readonly StackPanel _wlasciwosci;
    private readonly TextBlock _naglowek;
    private readonly TextBox _tNazwa;
    private readonly NumericUpDown _nX;
    private readonly NumericUpDown _nY;
    private readonly NumericUpDown _nSzer;
    private readonly NumericUpDown _nWys;
    private readonly Expander _ePolozenie;
    private readonly StackPanel _sMapa;
    private readonly NumericUpDown _nSkala;
    private readonly NumericUpDown _nObrot;
    private readonly TextBox _tN;
    private readonly TextBox _tE;
    private readonly Expander _eSrodek;
    private readonly CheckBox _cRamka;
    private readonly CheckBox _cSiatka;
    private readonly CheckBox _cStrzalkaMapy;
    private readonly CheckBox _cPodzialka;
    private readonly CheckBox _cStrzalkaPrzez;
    private readonly CheckBox _cBialeTlo;
    private readonly Border _pKolorRamkiMapy;
    private readonly NumericUpDown _nGruboscRamkiMapy;
    private readonly StackPanel _ramkaMapy;
    private readonly ComboBox _ksztalt;
    private readonly ComboBox _wycinek;
    private readonly List<(ZrodloWycinka, string)> _pozycjeWycinka;
    private readonly CheckBox _cPoObrysie;
    private readonly CheckBox _cZamrozona;
    private readonly TextBlock _opisUkladu;
    private readonly Button _ukladZEkranuPrzycisk;
    private readonly StackPanel _sRamka;
    private readonly Border _pKolorLinii;
    private readonly NumericUpDown _nGrubosc;
    private readonly ComboBox _styl;
    private readonly CheckBox _cTlo;
    private readonly Border _pTlo;
    private readonly StackPanel _sEtykieta;
    private readonly TextBox _tTekst;
    private readonly NumericUpDown _nPismo;
    private readonly Border _pKolorTekstu;
    private readonly CheckBox _cPogrubienie;
    private readonly CheckBox _cKursywa;
    private readonly ComboBox _kroj;
    private readonly ComboBox _wyrownanie;
    private readonly ComboBox _pionowo;
    private readonly StackPanel _sStrzalka;
    private readonly ComboBox _mapaStrzalki;
    private readonly ComboBox _mapaSkali;
    private readonly List<string> _idMapSkali;
    private readonly NumericUpDown _nObrotStrzalki;
    private readonly List<string> _idMapStrzalki;
    private readonly StackPanel _sObraz;
    private readonly TextBlock _opisObrazu;
    private readonly CheckBox _cProporcje;
    private readonly StackPanel _sPieczatka;
    private readonly ComboBox _czyja;
    private readonly ComboBox _osoba;
    private readonly List<string> _osobyListy;
    /// <summary>
    /// Kept so the person row of the stamp properties can be reached after the panel is built.
    /// </summary>
    private Control? _wierszOsoby;
    private readonly NumericUpDown _nPismoPieczatki;
    private readonly Border _pKolorPieczatki;
    private readonly StackPanel _sWykaz;
    private readonly StackPanel _sTabelka;
    private readonly NumericUpDown _nWierszy;
    private readonly NumericUpDown _nKolumn;
    private readonly NumericUpDown _nPismoTab;
    private readonly NumericUpDown _nLiniaTab;
    private readonly NumericUpDown _nObrysTab;
    private readonly NumericUpDown _nMarginesTab;
    private readonly CheckBox _cDopasujTab;
    private readonly ComboBox _mapaSkaliTab;
    private readonly List<string> _idMapSkaliTab;
    private readonly ComboBox _komorkiTab;
    private readonly TextBox _tKomorka;
    private readonly NumericUpDown _nPismoKom;
    private readonly CheckBox _cPogrKom;
    private readonly CheckBox _cKursKom;
    private readonly ComboBox _wyrKom;
    private readonly ComboBox _pionKom;
    private readonly CheckBox _cTloKom;
    private readonly CheckBox _cLiniaDolKom;
    private readonly CheckBox _cLiniaPrawaKom;
    private readonly Border _pTloKom;
    private readonly NumericUpDown _nSzerKol;
    private readonly NumericUpDown _nWysWier;
    /// <summary>
    /// Row and column of the table cell being edited; `WybranaKomorka` and `PrzyjmijTabelke` both
    /// read the cell at this pair.
    /// </summary>
    private int _komW;
    private int _komK;
    private readonly ComboBox _warstwaWykazu;
    private readonly List<string> _warstwyWykazuListy;
    private bool _wStronie;
    private Chwyt _chwyt;
    private Point _startMm;
    /// <summary>
    /// Snapping distance measured in screen pixels rather than millimetres, so it stays the same at
    /// any zoom.
    /// </summary>
    private const double ZasiegDociaganiaPx = 8;
    private readonly List<(bool, double)> _prowadnice;
    private (double x, double y, double szer, double wys) _startProst;
    private (double srodN, double srodE) _startSrodek;
    private readonly List<(int, TextBlock)> _podpisy;
    private Control? _nakladka;
    private Image? _nakladkaObraz;
    private ElementMapy? _nakladkaMapa;
    private (int, double, double) _nakladkaKadr;
    private Dictionary<string, (int, double, double)>? _kadryPodgladu;
    private Dictionary<string, (int, double, double)>? _kadryZlecone;
    private int _licznikZmian;
    private int _wersjaPodgladu;
    private readonly DispatcherTimer _zwloka;
    private const double UchwytPx = 9;
    private bool _wykazUstawiany;
    private bool _wObsludzeWykazu;
    private bool _wykazZaplanowany;
    private string? _ostatniaSekcja;

    /// <summary>
    /// Returns null unless the selected element is a table. If no cell sits at (`_komW`, `_komK`),
    /// it falls back to the table's first cell, and it is null only for a table with no cells.
    /// </summary>
    private KomorkaTabelki? WybranaKomorka()
    {
        if (Wybrany() is not ElementTabelki tabelka)
            return null;
        return tabelka.Komorka(_komW, _komK) ?? tabelka.Komorki.FirstOrDefault();
    }

    /// <summary>
    /// Builds three top-level menus: Kompozycja for whole-sheet actions, Dodaj for adding elements,
    /// and Element for acting on the selected element.
    /// </summary>
    private Menu BudujMenu()
    {
        // Only the items created through this helper go into `_pozycjeElementu`, so that list
        // holds exactly the Element-menu entries and none from the other two menus.
        MenuItem Elem(string naglowek, Action akcja)
        {
            var pozycja = Pozycja(naglowek, akcja, null);
            _pozycjeElementu.Add(pozycja);
            return pozycja;
        }

        var kompozycja = new MenuItem { Header = "_Kompozycja" };
        kompozycja.Items.Add(Pozycja("Odśwież  (F5)", Odswiez,
            "Składa kartkę od nowa z bieżących danych: warstwy, figury, wycinki, tabele, pieczątki,\na podkłady WMS pobiera ponownie. Na wypadek, gdyby podgląd nie złapał zmiany."));
        kompozycja.Items.Add(new Separator());
        kompozycja.Items.Add(Pozycja("Nowa", NowaKompozycja, "Nowa, pusta kartka. Kompozycje zapisują się razem z projektem."));
        kompozycja.Items.Add(Pozycja("Powiel", PowielKompozycje, "Kopia bieżącej kartki ze wszystkimi elementami."));
        kompozycja.Items.Add(Pozycja("Usuń", UsunKompozycje, null));
        kompozycja.Items.Add(new Separator());
        kompozycja.Items.Add(Pozycja("Zapisz jako szablon…", () => ZapiszSzablon(),
            "Bieżąca kompozycja do pliku .sgkomp — układ ramek, etykiet, map z oprawą, pieczątek\ni obrazów, do użycia w innym projekcie albo do przekazania innym."));
        kompozycja.Items.Add(Pozycja("Wczytaj z szablonu lub projektu…", () => WczytajSzablon(),
            "Z pliku szablonu .sgkomp albo z innego projektu .sgp (jego kompozycje).\nMapy stają w środku bieżącego widoku mapy głównej — szablon niesie układ, nie teren."));
        kompozycja.Items.Add(new Separator());
        kompozycja.Items.Add(Pozycja("Zapisz PDF do pliku…", () => ZapiszPdf(),
            "Zawsze do pliku — także wtedy, gdy kompozycja ma ustawioną sekcję operatu."));
        // The item is always created and stored in `_miDoOperatu`, but it is placed in the menu
        // only when `FunkcjeWersji.OperatDostepny` is true.
        _miDoOperatu = Pozycja("Dołącz do operatu", () => DolaczDoOperatu(), null);
        if (FunkcjeWersji.OperatDostepny)
            kompozycja.Items.Add(_miDoOperatu);
        kompozycja.Items.Add(new Separator());
        kompozycja.Items.Add(Pozycja("Zapisz projekt  (Ctrl+S)", () => ZapiszProjekt(),
            "Zapis całego projektu razem z kompozycjami — bez zamykania kreatora."));

        var dodaj = new MenuItem { Header = "_Dodaj" };
        dodaj.Items.Add(Pozycja("Mapa", DodajMape,
            "Mapa w środku bieżącego widoku mapy głównej, w skali redakcyjnej.\nMap w kompozycji może być dowolnie wiele."));
        dodaj.Items.Add(Pozycja("Ramka", DodajRamke,
            "Prostokąt z kreską i tłem — obramowanie kartki, otoczenie mapy, tło pod napisem."));
        dodaj.Items.Add(Pozycja("Etykieta", DodajEtykiete,
            "Napis: tytuł, opis, objaśnienie. W tekście działają pola wydruku, np. {data}, {numer-pracy}."));
        dodaj.Items.Add(Pozycja("Obraz z pliku…", () => DodajObraz(false),
            "Raster PNG albo JPEG — tabelka, zdjęcie, logo, wycinek mapy. Kopia zostaje w projekcie."));
        dodaj.Items.Add(Pozycja("Obraz ze schowka", () => DodajObraz(true),
            "Obraz skopiowany do schowka, np. print screen. Kopia zostaje w projekcie."));
        dodaj.Items.Add(Pozycja("Pieczątka wykonawcy", () => DodajPieczatke(CzyjaPieczatka.Wykonawca),
            "Nazwa i adres wykonawcy z opcji operatu — stawiasz ją, gdzie chcesz."));
        dodaj.Items.Add(Pozycja("Pieczątka geodety", () => DodajPieczatke(CzyjaPieczatka.Geodeta),
            "Geodeta uprawniony z opcji operatu — osobę wybierasz we właściwościach\n(domyślnie kierownik prac projektu)."));
        dodaj.Items.Add(Pozycja("Wykaz zmian gruntowych (podział, połączenie)", DodajWykazGruntowy,
            "Tabela wykazu z wybranej warstwy z projektem podziału albo połączenia działek — wektorowo i na żywo:\nprzesunięta granica w warstwie od razu zmienia tabelę. Bez daty i podpisów."));
        dodaj.Items.Add(Pozycja("Tabelka", () => DodajTabelke(false),
            "Siatka komórek z tekstem i polami ({obreb}, {kw}, {skala}…) — metryczka mapy jednym elementem.\nKomórki scala się we właściwościach; komórkę wybiera kliknięcie w nią na kartce."));
        dodaj.Items.Add(Pozycja("Tabelka mapy do celów prawnych", () => DodajTabelke(true),
            "Gotowa tabelka: województwo, powiat, jednostka, obręb, działka, KW, skala, zgłoszenie,\ntytuł z podstawą prawną, wykonawca, sporządzający, klauzula. Teksty w [nawiasach] do uzupełnienia."));
        dodaj.Items.Add(Pozycja("Strzałka północy", DodajStrzalke,
            "Strzałka dla całej kompozycji — kierunek bierze z wybranej mapy (jej obrotu)."));

        var element = new MenuItem { Header = "_Element" };
        // The targets are positions in the element order: `int.MaxValue` stands for the top and 0
        // for the bottom. The lambdas read `_wybrany` when clicked, not when the menu is built, so
        // "Wyżej" and "Niżej" always move relative to the current selection.
        element.Items.Add(Elem("Na wierzch", () => PrzeniesWybrany(int.MaxValue)));
        element.Items.Add(Elem("Wyżej", () => PrzeniesWybrany(_wybrany + 1)));
        element.Items.Add(Elem("Niżej", () => PrzeniesWybrany(_wybrany - 1)));
        element.Items.Add(Elem("Na spód", () => PrzeniesWybrany(0)));
        element.Items.Add(new Separator());
        element.Items.Add(Elem("Powiel", PowielWybrany));
        element.Items.Add(Elem("Usuń", UsunWybrany));

        var menu = new Menu();
        menu.Items.Add(kompozycja);
        menu.Items.Add(dodaj);
        menu.Items.Add(element);
        return menu;
    }

    /// <summary>
    /// The new sheet keeps the page size of the current one and is named from the list size. For
    /// example, with two compositions it is named "Kompozycja 3". Names can repeat after a
    /// deletion, because only the count is used.
    /// </summary>
    private void NowaKompozycja()
    {
        var nowa = new KompozycjaWydruku
        {
            Nazwa = $"Kompozycja {_lista.Count + 1}",
            SzerokoscMm = _k.SzerokoscMm,
            WysokoscMm = _k.WysokoscMm,
        };
        _lista.Add(nowa);
        _k = nowa;
        // The new composition has no elements, so no selection can carry over from the previous
        // sheet.
        _wybrany = -1;
        Zmieniono();
        OdswiezKompozycje();
        OdswiezWszystko();
    }

    /// <summary>
    /// The copy is inserted directly after the original and becomes current. Its name adds "
    /// (kopia)", so copying a copy stacks the suffix.
    /// </summary>
    private void PowielKompozycje()
    {
        var kopia = _k.Kopia();
        kopia.Nazwa = _k.Nazwa + " (kopia)";
        _lista.Insert(_lista.IndexOf(_k) + 1, kopia);
        _k = kopia;
        _wybrany = -1;
        Zmieniono();
        OdswiezKompozycje();
        OdswiezWszystko();
    }

    /// <summary>
    /// Copies the property controls back into the table. Each numeric box that yields no value
    /// leaves its setting unchanged. The table settings are written first, then the settings of the
    /// cell at (`_komW`, `_komK`).
    /// </summary>
    private void PrzyjmijTabelke(ElementTabelki tb)
    {
        // An empty rows or columns box falls back to the table's current count, so no resize
        // happens. Otherwise the value is rounded, for example 3.6 becomes 4.
        var wierszy = (int)Math.Round(Wartosc(_nWierszy) ?? tb.LiczbaWierszy);
        var kolumn = (int)Math.Round(Wartosc(_nKolumn) ?? tb.LiczbaKolumn);
        // `UstawRozmiar` is called only on a real change, so the existing cell layout is left
        // alone when the counts match.
        if (wierszy != tb.LiczbaWierszy || kolumn != tb.LiczbaKolumn)
            tb.UstawRozmiar(wierszy, kolumn);
        // A font size of zero or less is ignored rather than stored.
        if (Wartosc(_nPismoTab) is double pismo && pismo > 0)
            tb.RozmiarPt = pismo;
        if (Wartosc(_nLiniaTab) is double linia)
            tb.GruboscLiniiMm = linia;
        if (Wartosc(_nObrysTab) is double obrys)
            tb.GruboscObrysuMm = obrys;
        if (Wartosc(_nMarginesTab) is double margines)
            tb.MarginesMm = margines;
        tb.Dopasuj = _cDopasujTab.IsChecked == true;
        // Entry 0 of the map combo means no map, so `MapaId` becomes null. Entry k (k ≥ 1) selects
        // `_idMapSkaliTab[k-1]`; for example, SelectedIndex 2 gives `_idMapSkaliTab[1]`.
        // SelectedIndex -1 (no choice) leaves `MapaId` untouched.
        var indeksMapy = _mapaSkaliTab.SelectedIndex - 1;
        if (_mapaSkaliTab.SelectedIndex >= 0)
            tb.MapaId = indeksMapy >= 0 && indeksMapy < _idMapSkaliTab.Count ? _idMapSkaliTab[indeksMapy] : null;

        // Unlike `WybranaKomorka`, there is no fallback to the first cell here: if no cell sits at
        // the stored position, the cell settings are skipped.
        var komorka = tb.Komorka(_komW, _komK);
        if (komorka == null)
            return;
        komorka.Tekst = _tKomorka.Text ?? "";
        if (Wartosc(_nPismoKom) is double pismoKom)
            komorka.RozmiarPt = pismoKom;
        komorka.Pogrubienie = _cPogrKom.IsChecked == true;
        komorka.Kursywa = _cKursKom.IsChecked == true;
        // These casts rely on the combo items being listed in the same order as the enum members.
        if (_wyrKom.SelectedIndex >= 0)
            komorka.Wyrownanie = (WyrownanieTekstu)_wyrKom.SelectedIndex;
        if (_pionKom.SelectedIndex >= 0)
            komorka.Pionowo = (WyrownaniePionowe)_pionKom.SelectedIndex;
        // Ticking the box keeps an existing cell colour and sets the fixed default only when the
        // cell has none. Unticking clears the colour to null.
        if (_cTloKom.IsChecked == true)
            komorka.Tlo ??= 0xFFEEEEEE;
        else
            komorka.Tlo = null;
        komorka.LiniaDol = _cLiniaDolKom.IsChecked == true;
        komorka.LiniaPrawa = _cLiniaPrawaKom.IsChecked == true;
        // A width is written only when it differs from the stored one by more than 0.05 mm. For
        // example, stored 25.03 against a box showing 25.0 differs by 0.03 and is ignored, so
        // rounding in the box does not rewrite the column on every apply.
        if (Wartosc(_nSzerKol) is double szerokosc
            && Math.Abs(szerokosc - tb.SzerokoscKolumnyMm(komorka.Kolumna)) > 0.05)
            tb.UstawSzerokoscKolumny(komorka.Kolumna, szerokosc);
        // Row height uses the same 0.05 mm threshold, and it applies to the row of the edited
        // cell.
        if (Wartosc(_nWysWier) is double wysokosc
            && Math.Abs(wysokosc - tb.WysokoscWierszaMm(komorka.Wiersz)) > 0.05)
            tb.UstawWysokoscWiersza(komorka.Wiersz, wysokosc);
    }

    /// <summary>
    /// Merges the selected cell rightward or downward. On failure only the status text changes, and
    /// no change or refresh is triggered. On success the shared refresh sequence runs.
    /// </summary>
    private void Scal(bool wPrawo)
    {
        if (Wybrany() is not ElementTabelki tabelka || WybranaKomorka() is not { } komorka)
            return;
        if (!tabelka.Scal(komorka, wPrawo))
        {
            // `tabelka.Scal` returns only a bool, so the message names both possible causes
            // instead of the actual one.
            _stan.Text = wPrawo
                ? "Nie da się scalić w prawo — sąsiednie komórki nie tworzą z tą prostokąta (albo to ostatnia kolumna)."
                : "Nie da się scalić w dół — sąsiednie komórki nie tworzą z tą prostokąta (albo to ostatni wiersz).";
            return;
        }
        PoZmianieTabelki();
    }

    /// <summary>
    /// Shared refresh after a structural table change. The overlay is removed first, then the
    /// change is recorded, then the properties panel, frames and preview are rebuilt from the new
    /// table.
    /// </summary>
    private void PoZmianieTabelki()
    {
        ZdejmijNakladke(true);
        Zmieniono();
        PokazWlasciwosci();
        OdswiezRamki();
        ZaplanujPodglad();
    }

    /// <summary>
    /// Writes only the current composition, wrapped in a one-element array, as a template file. An
    /// empty sheet is rejected before the save dialog opens, and cancelling the dialog returns
    /// without any message.
    /// </summary>
    private async Task ZapiszSzablon()
    {
        if (_k.Elementy.Count == 0)
        {
            _stan.Text = "Kartka jest pusta — nie ma czego zapisać jako szablon.";
            return;
        }
        var plik = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Szablon kompozycji",
            DefaultExtension = "sgkomp",
            SuggestedFileName = BezZnakowZakazanych(_k.Nazwa) + ".sgkomp",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("Szablon kompozycji DalviBex") { Patterns = new[] { "*.sgkomp" } },
            },
        });
        if (plik == null)
            return;
        try
        {
            await using var strumien = await plik.OpenWriteAsync();
            // Truncates the stream, so overwriting a longer existing file leaves no trailing bytes
            // from it.
            strumien.SetLength(0);
            // UTF-8 without a byte-order mark.
            await using var pisarz = new StreamWriter(strumien, new UTF8Encoding(false));
            await pisarz.WriteAsync(SzablonyKompozycji.DoPliku(new[] { _k }));
            _stan.Text = "Zapisano szablon: " + plik.Name + ". Wczytasz go w każdym projekcie: Kompozycja → Wczytaj z szablonu lub projektu.";
        }
        catch (Exception ex)
        {
            Diagnostyka.Loguj(ex, "Kreator wydruku — zapis szablonu");
            _stan.Text = "Nie udało się zapisać szablonu: " + ex.Message;
        }
    }

    /// <summary>
    /// Replaces every character that is invalid in a file name with '-' and trims the result. For
    /// example, "Plan 1/2" becomes "Plan 1-2". A null or all-whitespace name falls back to
    /// "Kompozycja".
    /// </summary>
    private static string BezZnakowZakazanych(string nazwa)
    {
        var zle = Path.GetInvalidFileNameChars();
        var wynik = new string((nazwa ?? "").Select(c => zle.Contains(c) ? '-' : c).ToArray()).Trim();
        return wynik.Length != 0 ? wynik : "Kompozycja";
    }
}
