/*
 * Runs the map printout, the document roles of the project, the "Operat" menu and the help command
 * for the main window. Wydruk takes its settings from the print dialog and subscribes two map
 * events that track where the user places and turns the sheet. The click handler removes both
 * subscriptions and passes the objects of visible bases to WydrukujAsync. The print creator is a
 * separate window that gets its data through callbacks and writes the composition list back to the
 * project. The "Operat" menu is rebuilt each time it opens. Assembly merges the section PDFs into
 * one attachment that the preview item then reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using DalviBex.Rdzen;
using static DalviBex.Rdzen.RendererSvg;

namespace DalviBex.Ui;

/// <summary>
/// Wydruk mapy (okno wydruku, arkusz na mapie, zapis do pliku, drukarka, sekcja operatu), role i grupy dokumentów
/// projektu, menu „Operat” (złożenie i podgląd operatu) oraz pomoc.
/// </summary>
public partial class MainWindow
{
    // ---------- role, grupy i nazwy dokumentów projektu ----------

    private const string RolaZgloszenie = "zgloszenie-pracy";
    /// <summary>
    /// Role strings that tag project attachments; ZbudujMenuOperatu and OnOperatZloz select
    /// documents by comparing these roles, and RolaOperatuGotowego marks the merged PDF.
    /// </summary>
    private const string RolaWykazMaterialow = "wykaz-materialow";
    private const string RolaWydrukMapy = "mapa-porownania";
    private const string RolaMaterialZasobu = "material-zasobu";
    private const string RolaOperatuGotowego = "operat-zlozony";
    private const string RolaSprawozdania = SekcjeOperatu.RolaSprawozdania;
    private const string RolaMapyPorownaniaOperat = SekcjeOperatu.RolaMapyPorownania;
    private const string GrupaMaterialy = "Materiały zasobu";
    private const string GrupaOperatu = "Operat techniczny";
    /// <summary>Formatka (definicja strony) mapy porównania z terenem — i tytuł okien tej czynności.</summary>
    private const string FormatkaPorownania = "Mapa porównania z terenem";
    /// <summary>Wpis sprawozdania technicznego z pliku PDF w projekcie.</summary>
    private const string WpisSprawozdaniaPdf = "Sprawozdanie techniczne.pdf";
    /// <summary>
    /// Attachment name under which OnOperatZloz stores the merged PDF; every assembly passes this
    /// same name to DolaczDoOperatu.
    /// </summary>
    private const string WpisOperatu = "Operat techniczny.pdf";

    /// <summary>Czy rola jest jedną z ról materiałów zasobu.</summary>
    private static bool CzyRolaMaterialu(string rola) => RodzajeMaterialow.Any(r => r.Rola == rola);

    /// <summary>Wpis roli „raster”: obraz podkładu (a nie plik jego georeferencji).</summary>
    private static bool CzyWpisRastra(string wpis, string rola) => rola == "raster"
        && Path.GetExtension(wpis).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".tif" or ".tiff" or ".webp" or ".bmp" or ".gif";

    /// <summary>Wynik porównania z terenem do sprawozdania: rodzaj („zmiany” albo „bez zmian”) i data.</summary>
    private string _wynikPorownania = "";

    /// <summary>
    /// Besides keeping the kind for the report, stores the date as the work's measurement date, so
    /// it also appears as {data} in PolaDanychPracy, and flags the work attributes as changed.
    /// </summary>
    private void UstawWynikPorownania(string rodzaj, string data)
    {
        _wynikPorownania = rodzaj;
        _obszar.DataPomiaru = data;
        _atrybutyPracyZmienione = true;
    }

    /// <summary>Obiekty wykreślone (zamknięte, bez wersji bieżącej) w bazach — ostatnia wersja każdego.</summary>
    private List<ObiektGml> ObiektyWykreslone(Baza[] bazy)
    {
        // For each requested base that has a session, collects objects whose lifecycle has an end
        // and whose identity has no active version.
        var wynik = new List<ObiektGml>();
        foreach (var b in bazy)
        {
            if (_obszar.Sesja(b) is not { } sesja) continue;
            // Versions of one identity are grouped and the one with the latest WersjaId is taken;
            // a null WersjaId counts as DateTime.MinValue, so a versioned copy always wins over an
            // unversioned one.
            wynik.AddRange(sesja.Graf.Obiekty.Where(o => o.Cykl.KoniecObiekt != null && sesja.Aktywna(o.Tozsamosc) == null)
                .GroupBy(o => o.Tozsamosc).Select(g => g.OrderBy(o => o.Id.WersjaId ?? DateTime.MinValue).Last()));
        }
        return wynik;
    }

    // ---------- wydruk ----------

    private void OnWydruk(object? sender, RoutedEventArgs e) => Wydruk();

    /// <summary>
    /// Wydruk mapy: okno wydruku (formatka, skala, dodatki, cel), potem położenie arkusza na mapie (Tab obraca,
    /// Esc odwołuje) i <see cref="WydrukujAsync"/> dla obiektów widocznych baz.
    /// </summary>
    private async void Wydruk()
    {
        // Parses as (no active project and not preview) or no bases: preview mode may print
        // without an active project, but zero loaded bases always stops.
        if (!_projektAktywny && !_tylkoPodglad || _obszar.LiczbaBaz == 0)
        { _status.Text = "Wydruk: nie ma wczytanych danych."; Dzwiek.Blad(); return; }
        // The dialog offers only layers that are present and not service layers, together with the
        // printer list.
        var dlg = new OknoWydruku(_mapa.SkalaRedakcyjna, _obszar.Robocza.Warstwy.Where(w => w.Obecna && !w.Uslugowa).ToList(), Drukarki.Lista());
        if (!await dlg.Pokaz(this))
        {
            // The section target is dropped on cancel so it does not stay set for a later
            // printout.
            _wydrukDoSekcji = null;
            _status.Text = "Wydruk odwołany.";
            return;
        }
        var strona = dlg.Strona;
        // With a template that has a map window, the map area is that window; otherwise it is the
        // paper minus the margins, e.g. 210 mm wide with margins 20 and 10 gives 180 mm.
        bool okno = strona.MaWzorzec && strona.MaOknoMapy;
        double szerMm = okno ? strona.OknoSzerMm : dlg.SzerokoscMm - strona.MarginesLewyMm - strona.MarginesPrawyMm;
        double wysMm = okno ? strona.OknoWysMm : dlg.WysokoscMm - strona.MarginesGornyMm - strona.MarginesDolnyMm;
        int skala = dlg.Skala;
        // Metres of terrain per millimetre of paper: at 1:500 m is 0.5, so a 180 mm window covers
        // 90 m.
        double m = skala / 1000.0;
        // Handlers from an earlier, unfinished placement are removed before new ones are made, so
        // one click never starts two printouts.
        if (_handlerArkusza != null) _mapa.ArkuszWydrukuGotowy -= _handlerArkusza;
        if (_handlerObrotuArkusza != null) _mapa.ArkuszObrotZmieniony -= _handlerObrotuArkusza;
        _handlerObrotuArkusza = kat => _status.Text = $"Arkusz obrócony o {kat:0.##}° — kliknij położenie arkusza (Tab obraca, Esc odwołuje).";
        // The handler unsubscribes itself first, so a second click on the map prints nothing; it
        // then resets the tool and prints the active objects of the bases visible at that moment.
        _handlerArkusza = async (srodek, obrot) =>
        {
            _mapa.ArkuszWydrukuGotowy -= _handlerArkusza;
            _mapa.ArkuszObrotZmieniony -= _handlerObrotuArkusza;
            _handlerArkusza = null;
            _handlerObrotuArkusza = null;
            _mapa.UstawNarzedzie(MapView.Narzedzie.Brak);
            PokazPasekRysowania();
            var obiekty = _obszar.WszystkieAktywne.Where(o => _mapa.Widoczna(o.Baza)).ToList();
            // The angle set with Tab replaces the dialog's rotation so WydrukujAsync uses the
            // placed orientation.
            dlg.ObrotStopni = obrot;   // obrót arkusza z mapy (Tab)
            // A single sheet: the clicked centre is the only entry in the list of sheet centres.
            await WydrukujAsync(obiekty, [srodek], dlg, skala, srodek);
        };
        _mapa.ArkuszWydrukuGotowy += _handlerArkusza;
        _mapa.ArkuszObrotZmieniony += _handlerObrotuArkusza;
        // Sizes are passed in terrain metres; Math.Max keeps the map window at least 1 mm, so
        // margins wider than the paper do not give a zero or negative frame.
        _mapa.RozpocznijArkuszWydruku(Math.Max(1, szerMm) * m, Math.Max(1, wysMm) * m, dlg.SzerokoscMm * m, dlg.WysokoscMm * m, dlg.ObrotStopni);
        _status.Text = $"Wydruk 1:{skala}: kliknij na mapie środek arkusza {dlg.SzerokoscMm:0} × {dlg.WysokoscMm:0} mm (Tab obraca, Esc odwołuje).";
        // Focus goes to the map so Tab and Esc reach the sheet placement.
        _mapa.Focus();
    }

    /// <summary>Nazwa pliku wydruku: praca, skala, data.</summary>
    private string NazwaWydruku(int skala, string rozszerzenie)
    {
        var nazwa = $"wydruk-{_obszar.NumerPracyLubNazwa}-1_{skala}-{DateTime.Now:yyyyMMdd}".Trim('-');
        // Characters not allowed in file names, and '/', become '_', e.g. a work number "P/12"
        // gives "P_12".
        foreach (var c in Path.GetInvalidFileNameChars().Append('/')) nazwa = nazwa.Replace(c, '_');
        // The extension may come with or without a leading dot; either way the name has exactly
        // one dot before it.
        return nazwa + "." + rozszerzenie.TrimStart('.');
    }

    /// <summary>Typ pliku w oknie zapisu wydruku — tylko wybrany format.</summary>
    private static IReadOnlyList<FilePickerFileType> TypyPlikowWydruku(string format) => format.ToLowerInvariant() switch
    {
        "svg" => [new FilePickerFileType("Rysunek SVG") { Patterns = ["*.svg"] }],
        "html" => [new FilePickerFileType("Strona HTML") { Patterns = ["*.html", "*.htm"] }],
        _ => [new FilePickerFileType("Dokument PDF") { Patterns = ["*.pdf"] }],
    };

    /// <summary>Pola wydruku z danych pracy (nagłówek, stopka, klamry wzorca): {numer}, {cel}, {data}, {obreb}, {dzialki},
    /// {wykonawca}, {kierownik}, {uprawnienia}, {dataWydruku}.</summary>
    private IReadOnlyDictionary<string, string> PolaDanychPracy()
    {
        // District name from the first active EGB_ObrebEwidencyjny: nazwaWlasna first, then
        // idObrebu, else empty.
        var obreb = _obszar.Sesja(Baza.EGiB)?.Aktywne.FirstOrDefault(o => o.NazwaKlasy == "EGB_ObrebEwidencyjny");
        var kier = _opcjeOperatu.KierownikPrac;
        // Keys match the braces exactly (ordinal); the nullable work fields become empty strings.
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["numer"] = _obszar.NumerPracy ?? "", ["cel"] = _obszar.CelPracy ?? "", ["data"] = _obszar.DataPomiaru ?? "",
            ["dzialki"] = _obszar.Dzialki ?? "", ["obreb"] = obreb?.Atrybut("nazwaWlasna") ?? obreb?.Atrybut("idObrebu") ?? "",
            ["wykonawca"] = _opcjeOperatu.Firma, ["kierownik"] = kier?.ImieNazwisko ?? "", ["uprawnienia"] = kier?.Uprawnienia ?? "",
            ["dataWydruku"] = Daty.ZRokiem(DateTime.Now),
        };
    }

    /// <summary>Bazy opisów szkicu do aktualizacji EGiB (formatka dołączana do sekcji szkiców EGiB) — tylko EGiB; inaczej null.</summary>
    private static Baza[]? BazySzkicuEgib(DefinicjaStrony strona)
        => SekcjeOperatu.SzkicEwidencyjny(strona.DolaczDoSekcji.Trim()) ? [Baza.EGiB] : null;

    /// <summary>Wzorzec PDF formatki: bajty pliku i klamry pól w jego tekście; null — formatka bez wzorca albo pliku nie ma.</summary>
    private static (byte[] Bajty, WzorzecWydruku.Opis opisy)? WzorzecDoWydruku(DefinicjaStrony strona)
    {
        // Without a template no file is read.
        if (!strona.MaWzorzec) return null;
        try
        {
            var bajty = File.ReadAllBytes(strona.Wzorzec);
            // A page that WzorzecWydruku.Odczytaj cannot read makes the whole result null; a read
            // error, e.g. a missing file, is logged and also gives null.
            return WzorzecWydruku.Odczytaj(bajty, strona.WzorzecStrona) is { } opis ? (bajty, opis) : null;
        }
        catch (Exception ex) { Diagnostyka.Loguj(ex, "Wzorzec wydruku"); return null; }
    }

    /// <summary>Nazwa kolejnego arkusza sekcji, której nie ma jeszcze wśród dokumentów projektu.</summary>
    private string WolnaNazwaSzkicu(SekcjaOperatu sekcja)
    {
        // Taken names are the attachments added in this session plus those stored in the project
        // file, except the ones marked removed; case is ignored.
        var zajete = new HashSet<string>(_przejeteZalaczniki.Keys, StringComparer.OrdinalIgnoreCase);
        if (_sciezkaProjektu is { Length: > 0 } p && File.Exists(p))
            foreach (var (nazwa, _) in Projekt.OdczytajZalaczniki(p))
                if (!_usunieteZalaczniki.Contains(nazwa)) zajete.Add(nazwa);
        var rdzen = sekcja.NazwaDokumentu;
        foreach (var c in Path.GetInvalidFileNameChars()) rdzen = rdzen.Replace(c, '_');
        // Counts up from 1 and returns the first free name, e.g. with "Szkic 1.pdf" and "Szkic
        // 2.pdf" taken the result is "Szkic 3.pdf"; the check includes the section folder, the
        // returned name does not.
        for (int n = 1; ; n++)
        {
            var nazwa = $"{rdzen} {n}.pdf";
            if (!zajete.Contains(sekcja.Katalog + nazwa)) return nazwa;
        }
    }

    /// <summary>Po wydruku do sekcji: wraca okno dokumentów projektu, z którego czynność ruszyła.</summary>
    private Task PokazSekcjeOperatu(SekcjaOperatu sekcja)
    {
        // The flag is cleared before reopening, so the documents window comes back only once per
        // started action; the method itself finishes synchronously.
        if (_sekcjaWrociSama)
        {
            _sekcjaWrociSama = false;
            OnDokumentyProjektu(this, new RoutedEventArgs());
        }
        return Task.CompletedTask;
    }

    /// <summary>Domknięcie wydruku (funkcja lokalna <see cref="WydrukujAsync"/>): strumień i stan wydruku dla <see cref="KontekstWydruku.ZlozPdf"/>.</summary>
    private struct DaneWydruku
    {
        public List<ObiektGml> obiekty;
        public IReadOnlyList<Wspolrzedna> arkusze;
        public OknoWydruku dlg;
        public int skala;
        public Wspolrzedna srodek;
        public MainWindow okno;
    }

    /// <summary>Stan wydruku złożony w <see cref="WydrukujAsync"/> — marginesy, formatka, wzorzec, opisy, pieczątki i podkłady.</summary>
    private sealed partial class KontekstWydruku
    {
        public double margL, margP, margG, margD;
        public bool naWzorcu;
        public DefinicjaStrony str = null!;
        public List<NapisWzorca>? napisyWzorca;
        public IReadOnlyDictionary<string, string>? polaPracy;
        public string naglowekWzorzec = "", stopkaWzorzec = "";
        public List<OpisMapy> opisyWydruku = null!;
        public IReadOnlyList<string>? pieczatkaFirmy, pieczatkaGeodety;
        public (List<ObiektGml> Usuniete, Dictionary<string, uint> Kolor, HashSet<string> Id, string Warstwa)? wykreslone;
        public List<(Wspolrzedna S1, Wspolrzedna S2)>? przekreslenia;
        public uint kolorPrzekreslenia;
        public IReadOnlyList<ArkuszPodkladu>? podkladyPliku;
        public List<ArkuszPodkladu>? kafleWms;
        public List<List<Wspolrzedna>>? maskaWydruku;
        public (byte[] Bajty, WzorzecWydruku.Opis opisy)? wzorzec;
        public string uwagaWydruku = "";
        public string wskazanaDrukarka = "";
    }

    // ---------- kreator wydruku ----------

    /// <summary>„Kreator wydruku…”: kompozycje projektu (mapy, ramki, etykiety, pieczątki, tabelki, wykazy zmian gruntowych)
    /// w oknie kreatora; zmiany wracają do kompozycji projektu.</summary>
    private void OnKreatorWydruku(object? sender, RoutedEventArgs e)
    {
        // Only one creator window exists; a second call brings the open one to the front.
        if (_oknoKreatora is { } jest) { jest.Activate(); return; }
        if (_obszar.LiczbaBaz == 0 && _obszar.Robocza.Puste) { _status.Text = "Kreator wydruku: nie ma danych do wydruku."; Dzwiek.Blad(); return; }
        // The creator edits this copy; it goes back to the project on each change callback, on
        // save and when the window closes.
        var lista = KompozycjeProjektu.Lista.ToList();
        var okno = new OknoKreatorWydruku(lista, _obszar.NumerPracyLubNazwa, MapaKompozycji, OpcjeWydrukuMapy,
            () => _mapa.WidocznyZakres() is { Pusta: false } z ? new Wspolrzedna((z.MinX + z.MaxX) / 2, (z.MinY + z.MaxY) / 2) : default,
            () => _mapa.SkalaRedakcyjna,
            () => { KompozycjeProjektu.Ustaw(lista); _atrybutyPracyZmienione = true; },
            (rola, nazwa, pdf) =>
            {
                // An unknown role falls back to the section of maps for legal purposes, which must
                // exist.
                var sekcja = SekcjeOperatu.PoRoli(rola.Trim()) ?? SekcjeOperatu.PoRoli(SekcjeOperatu.RolaMapDoCelowPrawnych)!;
                // A non-empty name gets ".pdf"; otherwise the next free sheet name of the section
                // is used; invalid file name characters then become '_'.
                var plik = nazwa.Trim().Length > 0 ? nazwa.Trim() + ".pdf" : WolnaNazwaSzkicu(sekcja);
                foreach (var c in Path.GetInvalidFileNameChars()) plik = plik.Replace(c, '_');
                DolaczDoOperatu(sekcja.Katalog + plik, pdf, sekcja.Rola);
                return $"Dołączono do operatu — „{sekcja.Nazwa}”: {plik}. Zapisz projekt.";
            },
            async () =>
            {
                // Save callback: compositions are stored first; without an active project it
                // reports false, otherwise it starts the project save and reports true.
                KompozycjeProjektu.Ustaw(lista);
                if (!_projektAktywny) return false;
                OnZapiszProjekt(this, new RoutedEventArgs());
                await Task.Yield();
                return true;
            },
            () => _obszar.Robocza.Warstwy.Where(w => w.Featury.Any(f => f.TypPowierzchniowy)).Select(w => w.Nazwa).ToList(),
            PieczatkaElementu,
            () => _opcjeOperatu.Osoby.Select(o => o.ImieNazwisko.Trim()).Where(n => n.Length > 0).ToList(),
            () => _obszar.Robocza.Warstwy.Where(w => w.Featury.Any(f => f.Kod == KodDzialkiProjektowanej)).Select(w => w.Nazwa).ToList(),
            TabelaWykazuWarstwy,
            () => new Projekt.UkladWarstw
            {
                Bazy = _obszar.WczytaneBazy.Where(_mapa.Widoczna).Select(b => b.ToString()).ToList(),
                WarstwyRobocze = _obszar.Robocza.Warstwy.Where(w => w.Widoczna && w.Obecna).Select(w => w.Nazwa).ToList(),
            });
        _oknoKreatora = okno;
        // Closing writes the list back and clears the reference, so the next call creates a new
        // window.
        okno.Closed += (_, _) => { KompozycjeProjektu.Ustaw(lista); _oknoKreatora = null; };
        okno.Show(this);
    }

    /// <summary>Opcje wydruku wspólne dla map kompozycji: znaki, katalog, redakcja, opisy widocznych baz, pola pracy.</summary>
    private OpcjeWydruku OpcjeWydrukuMapy()
    {
        // Stamp lines are built with no "osoba" entry.
        var (firma, geodeta) = Pieczatka(new Dictionary<string, string>());
        return new OpcjeWydruku
        {
            Nazwa = _obszar.NazwaZestawu, NumerPracy = _obszar.NumerPracyLubNazwa, Bazy = string.Join(", ", _obszar.WczytaneBazy),
            Uklad = OpisUkladu(), Epsg = Ustawienia.UkladEPSG, Znaki = _mapa.BibliotekaZnakow, Wiazania = _mapa.WiazaniaZnakow,
            RozmiarZnakuMm = _mapa.RozmiarZnakuMm, Redakcja = _mapa.RedakcjaZnakow, SkalaRedakcyjna = _mapa.SkalaRedakcyjna,
            Opisy = _mapa.OpisyWidoczne(), ParametryOpisow = _mapa.ParametryOpisow, Przewody = _mapa.Przewody,
            Referencyjne = _mapa.ZestawyDoWydruku(), Kropkowanie = _mapa.KatalogMapy?.Kropkowanie, Katalog = _mapa.KatalogMapy,
            PieczatkaWykonawcy = firma, PieczatkaGeodety = geodeta, PolaDodatkowe = PolaDanychPracy(),
            Obrazy = _obszar.Robocza.Obrazy, KryciePodkladu = _mapa.KryciePodkladu,
            DaneWlasne = _obszar.Robocza.Warstwy.Where(w => w.Widoczna && w.Obecna && !w.Uslugowa).ToList(),
        };
    }

    /// <summary>Treść mapy kompozycji: obiekty baz z układu warstw mapy (bez układu — widoczne), jej warstwy robocze i wycinek.</summary>
    private (IEnumerable<ObiektGml>, OpcjeWydruku) MapaKompozycji(ElementMapy m)
    {
        // A layout that lists bases picks the loaded bases with those names; without a layout, or
        // with one listing no bases, the visible bases are used.
        var bazy = m.Uklad is { Bazy.Count: > 0 } u
            ? _obszar.WczytaneBazy.Where(b => u.Bazy.Contains(b.ToString())).ToList()
            : _obszar.WczytaneBazy.Where(_mapa.Widoczna).ToList();
        // Working layers follow the layout whenever one exists, even when it lists no bases.
        var opcje = OpcjeWydrukuMapy() with
        {
            Opisy = _mapa.OpisyBaz(bazy),
            DaneWlasne = m.Uklad is { } uk
                ? _obszar.Robocza.Warstwy.Where(w => uk.WarstwyRobocze.Contains(w.Nazwa)).ToList()
                : _obszar.Robocza.Warstwy.Where(w => w.Widoczna && w.Obecna && !w.Uslugowa).ToList(),
            Maska = m.Wycinek switch
            {
                ZrodloWycinka.MaskaWydruku => ObrysMaskiWydruku() is { Count: > 0 } mk ? mk : null,
                ZrodloWycinka.Warstwa => _obszar.Robocza.Warstwy.FirstOrDefault(w => w.Nazwa == m.WycinekWarstwa)?.Featury
                    .Where(f => f.TypPowierzchniowy && f.Pierscienie.Count > 0).Select(f => (IReadOnlyList<Wspolrzedna>)f.Pierscienie[0]).ToList() is { Count: > 0 } w ? w : null,
                _ => null,
            },
        };
        return (_obszar.WszystkieAktywne.Where(o => bazy.Contains(o.Baza)).ToList(), opcje);
    }

    /// <summary>Wiersze pieczątki elementu kompozycji: wykonawcy albo geodety (osoba z elementu, bez niej — kierownik prac).</summary>
    private IReadOnlyList<string> PieczatkaElementu(ElementPieczatki p)
    {
        // The element's person goes in as "osoba"; a missing stamp gives an empty list.
        var (firma, geodeta) = Pieczatka(new Dictionary<string, string> { ["osoba"] = p.Osoba });
        return (p.Czyja == CzyjaPieczatka.Wykonawca ? firma : geodeta) ?? [];
    }

    /// <summary>Tabela wykazu zmian gruntowych z działek projektowanych warstwy (podział albo połączenie); uwagi do <paramref name="info"/>.</summary>
    private WykazZmian.TabelaWykazu TabelaWykazuWarstwy(string warstwa, List<string> info)
    {
        var w = _obszar.Robocza.Warstwy.FirstOrDefault(x => x.Nazwa == warstwa);
        var dzialki = w?.Featury.Where(x => x.Kod == KodDzialkiProjektowanej).ToList() ?? [];
        try
        {
            // A designed parcel with zDzialek means a merger: its comma-separated list names the
            // source parcels, and those DzialkaGmlKopii cannot find are dropped.
            if (dzialki.FirstOrDefault(x => x.Atrybuty?.ContainsKey("zDzialek") == true) is { } laczna)
            {
                var laczone = laczna.Atrybuty!["zDzialek"].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(DzialkaGmlKopii).OfType<ObiektGml>().ToList();
                // The area accepts a decimal comma: "0,1234" becomes 0.1234; text that does not
                // parse gives 0.
                double ha = double.TryParse((laczna.Atrybuty.GetValueOrDefault("poleEwidencyjne") ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
                return DokumentProjektuPolaczenia(laczone, laczna.TekstOpisu() ?? "", laczna.Pierscienie, ha, info).Tabela();
            }
            // Otherwise a division: the first non-empty zDzialki names the parent parcel, and
            // every designed parcel with the same value gives its label and rings.
            var zDzialki = dzialki.Select(x => x.Atrybuty?.GetValueOrDefault("zDzialki")).FirstOrDefault(x => x is { Length: > 0 });
            if (zDzialki != null && DzialkaGmlKopii(zDzialki) is { } mac)
                return DokumentProjektuPodzialu(mac, dzialki.Where(x => x.Atrybuty?.GetValueOrDefault("zDzialki") == zDzialki)
                    .Select(x => (x.TekstOpisu() ?? "", x.Pierscienie)).ToList(), info).Tabela();
            info.Add($"na warstwie „{warstwa}” nie ma działek projektowanych z działki z GML");
        }
        catch (Exception ex) { Diagnostyka.Loguj(ex, "Wykaz zmian gruntowych w kompozycji"); info.Add(ex.Message); }
        // Without a table the result is null, and the reason is left in info.
        return null!;
    }

    // ---------- menu „Operat” ----------

    /// <summary>Menu „Operat” przy otwarciu: złożenie operatu tylko z dokumentami sekcji, podgląd tylko operatu złożonego,
    /// a pod nimi czynności dodające dokumenty do sekcji.</summary>
    private void ZbudujMenuOperatu()
    {
        // Without the menu control nothing is built.
        if (this.FindControl<MenuItem>("MiMenuOperat") is not { } menu) return;
        var sekcje = DokumentyORolach(r => SekcjeOperatu.PoRoli(r) != null);
        var gotowy = DokumentyORolach(r => r == RolaOperatuGotowego);
        if (this.FindControl<MenuItem>("MiOperatZloz") is { } zloz)
        {
            // Assembly needs an active project and at least one section document; the preview
            // needs only a merged operat.
            zloz.IsEnabled = _projektAktywny && sekcje.Count > 0;
            // Removing before adding keeps exactly one handler however many times the menu is
            // rebuilt.
            zloz.Click -= OnOperatZloz;
            zloz.Click += OnOperatZloz;
        }
        if (this.FindControl<MenuItem>("MiOperatPodglad") is { } podglad)
        {
            podglad.IsEnabled = gotowy.Count > 0;
            podglad.Click -= OnOperatPodglad;
            podglad.Click += OnOperatPodglad;
        }
        // Items tagged "dodaj" from the previous build are removed; ToList takes a copy first, so
        // the collection is not changed while it is enumerated.
        foreach (var stara in menu.Items.OfType<MenuItem>().Where(x => x.Tag as string == "dodaj").ToList()) menu.Items.Remove(stara);
        foreach (var s in menu.Items.OfType<Separator>().Where(x => x.Tag as string == "dodaj").ToList()) menu.Items.Remove(s);
        if (!_projektAktywny || _tylkoPodglad) return;
        menu.Items.Add(new Separator { Tag = "dodaj" });
        // A hidden component is skipped only while its section has no documents.
        var ukryte = Ustawienia.UkryteSkladnikiOperatu;   // ukryta jest tylko sekcja pusta
        void Dodaj(string naglowek, Func<Task<bool>> akcja, string? rola = null)
        {
            if (rola != null && ukryte.Contains(rola) && !sekcje.Any(d => d.Rola == rola)) return;
            // Items need loaded bases, except those whose header starts with "Sprawozdanie", which
            // work from a PDF file.
            var mi = new MenuItem { Header = naglowek, Tag = "dodaj", IsEnabled = _obszar.LiczbaBaz > 0 || naglowek.StartsWith("Sprawozdanie", StringComparison.Ordinal) };
            mi.Click += async (_, _) =>
            {
                // After a successful action a pending continuation is cleared before it is called,
                // so it runs only once.
                if (await akcja() && _poZamknieciuDokumentow is { } dalej) { _poZamknieciuDokumentow = null; _sekcjaWrociSama = false; dalej(); }
            };
            menu.Items.Add(mi);
        }
        // One item for each sketch section, general or cadastral.
        foreach (var s in SekcjeOperatu.Wszystkie.Where(s => s.Rola == SekcjeOperatu.RolaSzkicu || SekcjeOperatu.SzkicEwidencyjny(s.Rola)))
            Dodaj($"{s.NazwaDokumentu} — wydruk do sekcji {s.Nr}…", () => SzkicZSekcji(s), s.Rola);
        Dodaj("Mapa porównania z terenem…", MapaZeZmianamiZSekcji, SekcjeOperatu.RolaMapyPorownania);
        Dodaj("Wykaz współrzędnych punktów granicznych do operatu", () => WykazPunktowGranicznychZDanych(true), SekcjeOperatu.RolaWykazuGranicznych);
        Dodaj("Wykaz współrzędnych szczegółów do operatu", () => WykazSzczegolowZDanych(true), SekcjeOperatu.RolaWykazuWspolrzednych);
        Dodaj("Wykaz zmian danych ewidencyjnych do operatu", () => WykazZmianEwidencyjnych(true), SekcjeOperatu.RolaWykazuZmian);
        Dodaj("Sprawozdanie techniczne z pliku PDF…", DodajSprawozdaniePdf, SekcjeOperatu.RolaSprawozdania);
        // Sections filled from ready PDF files get a multi-file add item each.
        foreach (var s in SekcjeOperatu.Wszystkie.Where(s => s.Rola is SekcjeOperatu.RolaOsnowy or SekcjeOperatu.RolaAnalizyMaterialow
                     or SekcjeOperatu.RolaProtokolow or SekcjeOperatu.RolaKlasyfikacji or SekcjeOperatu.RolaUpowaznieniaKlasyfikacji or SekcjeOperatu.RolaInnychDokumentow))
            Dodaj($"Pliki PDF do sekcji {s.Nr}: {s.Nazwa}…", () => DodajWiele($"{s.Nazwa} (PDF)", s.Katalog, s.Rola), s.Rola);
    }

    /// <summary>„Złóż operat…”: dokumenty sekcji operatu w kolejności sekcji w jednym PDF, dołączonym do projektu.</summary>
    private async void OnOperatZloz(object? sender, RoutedEventArgs e)
    {
        const string tytul = "Złożenie operatu";
        // Only section documents whose bytes are PDF, ordered by section number and then by name
        // in the current culture, e.g. section 3 "B" comes before section 4 "A".
        var dokumenty = DokumentyORolach(r => SekcjeOperatu.PoRoli(r) != null)
            .Where(d => CzyPdf(d.Bajty))
            .OrderBy(d => SekcjeOperatu.PoRoli(d.Rola)!.Nr).ThenBy(d => d.Nazwa, StringComparer.CurrentCulture).ToList();
        if (dokumenty.Count == 0) { await PustyWykaz(tytul, "W sekcjach operatu nie ma dokumentów PDF."); return; }
        // Merging needs PDFium, so this is checked before anything is read.
        if (!CzytnikGeoPdf.Dostepny) { await PustyWykaz(tytul, "Biblioteka PDFium jest niedostępna — operatu nie da się złożyć."); return; }
        _status.Text = $"Składam operat z {dokumenty.Count} dokumentów…";
        // Merging runs off the UI thread; a null result means some document could not be read.
        var bajty = await Task.Run(() => WzorzecWydruku.Polacz(dokumenty.Select(d => d.Bajty).ToList()));
        if (bajty is null) { _status.Text = "Nie udało się złożyć operatu — któryś dokument PDF jest uszkodzony."; Dzwiek.Blad(); return; }
        DolaczDoOperatu(WpisOperatu, bajty, RolaOperatuGotowego);
        // Status counts the documents and the distinct section roles.
        _status.Text = $"Operat złożony: {WpisOperatu} — dokumentów {dokumenty.Count}, " +
                       $"sekcji {dokumenty.Select(d => d.Rola).Distinct().Count()}. Zapisz projekt.";
    }

    /// <summary>„Podgląd operatu…”: złożony operat w oknie podglądu.</summary>
    private async void OnOperatPodglad(object? sender, RoutedEventArgs e)
    {
        // Takes the first merged document; if there is none, or it has no bytes, nothing happens.
        if (DokumentyORolach(r => r == RolaOperatuGotowego).FirstOrDefault() is not { Bajty: { } bajty }) return;
        if (!await new OknoPodgladWydruku(bajty, "Operat techniczny — " + _obszar.NumerPracyLubNazwa).Pokaz(this)) return;
        // Printing uses one copy on A4, 210 × 297 mm; without a printer a failure result with a
        // reason is made locally.
        var drukarka = Drukarki.Lista().FirstOrDefault();   // „Drukuj”: pierwsza drukarka systemu, arkusz A4
        var wynik = drukarka is null ? new Drukarki.Wynik(false, "w systemie nie ma drukarki.") : Drukarki.Drukuj(drukarka, bajty, 1, 210, 297);
        _status.Text = wynik.Ok ? $"Operat wysłany na drukarkę {drukarka}." : "Operat nie został wydrukowany: " + wynik.Powod;
    }

    // ---------- pomoc ----------

    /// <summary>Pomoc programu (F1): strony z katalogu „Pomoc” obok programu, przez lokalny serwer pomocy, w przeglądarce.</summary>
    private void OnPomoc(object? sender, RoutedEventArgs e)
    {
        // Help pages must lie in "Pomoc" next to the executable, with index.html present.
        var katalog = Path.Combine(AppContext.BaseDirectory, "Pomoc");
        if (!File.Exists(Path.Combine(katalog, "index.html")))
        { _status.Text = "Pomoc: nie ma plików pomocy w katalogu programu."; Dzwiek.Blad(); return; }
        if (SerwerPomocy.Adres(katalog, "index.html") is not { } adres)
        { _status.Text = "Pomoc: nie udało się uruchomić lokalnego serwera pomocy."; Dzwiek.Blad(); return; }
        // UseShellExecute lets the system open the address in the default browser; if that fails
        // the status shows the address so it can be opened by hand.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(adres) { UseShellExecute = true }); }
        catch (Exception ex) { Diagnostyka.Loguj(ex, "Pomoc"); _status.Text = "Pomoc: " + adres; }
    }
}
