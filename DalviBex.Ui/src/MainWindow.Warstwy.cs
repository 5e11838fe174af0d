/*
 * Feeds working layers with data from point text files, GML layer files, import plug-ins and
 * map-sheet outlines, and computes layer extents and the trash layers. ZasilWarstwe wraps any feed
 * action: it records the layers before, exposes the target layer through the shared _celZasilania
 * field while the action runs, then moves objects of newly added layers into the target or tidies
 * the new layers. ImportujPunkty reads that field to write straight into the target. Loaded GML
 * and plug-in data are converted to the project's coordinate system when it is known.
 */
using System.Globalization;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Warstwy robocze: zasilanie danymi (punkty XYH, plik warstwy, sekcje mapy, wtyczki importu), zasięg warstwy
/// i warstwy kosza.
/// </summary>
public partial class MainWindow
{
    /// <summary>Nazwa warstwy obrysów sekcji mapy.</summary>
    private const string WarstwaSekcji = "Sekcje mapy";

    /// <summary>Warstwa zasilana w tej chwili (<see cref="ZasilWarstwe"/>); null — dane idą do nowej warstwy.</summary>
    private WarstwaRobocza? _celZasilania;

    /// <summary>
    /// Zasilenie warstwy danymi: <paramref name="zasil"/> dokłada warstwy do obszaru; przy warstwie <paramref name="cel"/>
    /// ich obiekty przechodzą do niej, a bez niej nowe warstwy trafiają do grupy <paramref name="grupa"/>.
    /// Całość cofa jedno „Cofnij”.
    /// </summary>
    private async Task ZasilWarstwe(WarstwaRobocza? cel, string nazwa, Func<Task> zasil, GrupaWarstwy grupa)
    {
        // File preview refuses feeding before anything is recorded.
        if (_tylkoPodglad) { _status.Text = "W podglądzie pliku nie zasila się warstw — zrób z niego projekt."; return; }
        // Set of layer references before feeding; any layer not in it afterwards counts as new.
        var przed = _obszar.Robocza.Warstwy.ToHashSet();
        int wCelu = cel?.Featury.Count ?? 0;
        _obszar.ZapamietajRobocza(false);
        // The field is set only while the feed runs, and the finally block clears it even when the
        // feed throws.
        _celZasilania = cel;
        try { await zasil(); }
        finally { _celZasilania = null; }

        var nowe = _obszar.Robocza.Warstwy.Where(w => !przed.Contains(w)).ToList();
        if (cel is not null)
        {
            // Objects of each new layer move into the target and the layer is removed; the
            // reference check keeps the target itself from being emptied. E.g. a target with 10
            // objects and a new layer of 5 ends with 15 and dodane 5.
            foreach (var w in nowe.Where(w => !ReferenceEquals(w, cel)))
            {
                cel.Featury.AddRange(w.Featury);
                _obszar.Robocza.Usun(w);
            }
            int dodane = cel.Featury.Count - wCelu;
            if (dodane > 0)
            {
                cel.Widoczna = true;
                _status.Text = $"{nazwa}: do warstwy „{cel.Nazwa}” doszło {Polszczyzna.DoMowy(dodane, "obiekt", "obiekty", "obiektów")}.";
            }
        }
        else
            foreach (var w in nowe.Where(w => !w.Uslugowa))
            {
                // Only non-service new layers are touched: grupa Brak keeps their group, the
                // register is cleared and they are made visible; service layers keep their
                // register.
                if (grupa != GrupaWarstwy.Brak) w.Grupa = grupa;
                w.Rejestr = null;
                w.Widoczna = true;
            }
        // A change is also seen when the feed wrote straight into the target without a new layer,
        // as ImportujPunkty does through _celZasilania.
        if (nowe.Count > 0 || cel is not null && cel.Featury.Count != wCelu)
        {
            _daneWlasneWl = true;
            _mapa.UstawDaneWlasne(true);
            if (cel is null && nowe.Count > 0)
                _status.Text = $"{nazwa}: " + string.Join(", ", nowe.Select(w => $"„{w.Nazwa}” ({w.Featury.Count})")) + ".";
        }
        // The map is refreshed and recoloured even when nothing changed.
        _mapa.OdswiezDaneWlasne();
        KolorDaneWlasne();
        AktualizujMenu();
        AktualizujTytul();
    }

    /// <summary>
    /// Punkty z pliku tekstowego {nr, X, Y, [H], [kod]} (układ pliku rozpoznany): do nowej warstwy nazwanej od pliku,
    /// a przy <paramref name="nowaWarstwa"/> fałszywym — do warstwy zasilanej albo aktywnej warstwy rysunkowej.
    /// </summary>
    private async Task ImportujPunkty(bool nowaWarstwa)
    {
        var pliki = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Punkty XYH z pliku tekstowego",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("Punkty (txt, csv, xyz)") { Patterns = ["*.txt", "*.csv", "*.xyz", "*.pkt"] },
                new FilePickerFileType("Wszystkie pliki") { Patterns = ["*"] },
            ],
        });
        // Cancel or a file without a local path ends without a message.
        if (pliki.Count == 0 || pliki[0].TryGetLocalPath() is not { Length: > 0 } sciezka) return;
        string tekst;
        // Only read and access errors are reported here; TekstPliku turns the raw bytes into text.
        try { tekst = ImportPunktow.TekstPliku(await File.ReadAllBytesAsync(sciezka)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _status.Text = "Nie udało się odczytać pliku: " + ex.Message;
            Dzwiek.Blad();
            return;
        }
        var format = ImportPunktow.Wykryj(tekst);
        // No recognised columns means no X and Y were found, so nothing is loaded.
        if (format.Kolumny.Count == 0)
        {
            await PustyWykaz("Punkty XYH", $"W pliku „{Path.GetFileName(sciezka)}” nie rozpoznano kolumn współrzędnych X i Y.\n\n" +
                                           "Plik powinien mieć w wierszu numer, X, Y i ewentualnie H oraz kod — oddzielone średnikiem, tabulatorem, przecinkiem albo spacją.");
            return;
        }
        var wczytane = ImportPunktow.Wczytaj(tekst, format);
        if (wczytane.Featury.Count == 0)
        {
            await PustyWykaz("Punkty XYH", $"W pliku „{Path.GetFileName(sciezka)}” nie ma punktów ze współrzędnymi.");
            return;
        }
        // No target when a new layer is asked for; otherwise the layer being fed through
        // ZasilWarstwe, else the active drawing layer. A service layer never receives points, and
        // a new layer is made instead.
        var cel = nowaWarstwa ? null : _celZasilania ?? _mapa.AktywnaRysunkowa;
        if (cel is not null && !cel.Uslugowa)
        {
            cel.Featury.AddRange(wczytane.Featury);
            _status.Text = $"Do warstwy „{cel.Nazwa}” wczytano {Polszczyzna.DoMowy(wczytane.Featury.Count, "punkt", "punkty", "punktów")} z pliku {Path.GetFileName(sciezka)}.";
        }
        else
        {
            // The new layer is named after the file without extension; its source records the
            // current time in the invariant sortable format.
            wczytane.Nazwa = Path.GetFileNameWithoutExtension(sciezka);
            wczytane.Zrodlo = new ZrodloDanych { Rodzaj = RodzajZrodla.ImportPunktow, Opis = Path.GetFileName(sciezka), Data = DateTime.Now.ToString("s", CultureInfo.InvariantCulture) };
            _obszar.Robocza.Warstwy.Add(wczytane);
            _status.Text = $"Nowa warstwa „{wczytane.Nazwa}”: {Polszczyzna.DoMowy(wczytane.Featury.Count, "punkt", "punkty", "punktów")}.";
        }
        // Only the own-data view is refreshed; when called through ZasilWarstwe, that method
        // updates the rest.
        _mapa.OdswiezDaneWlasne();
    }

    /// <summary>Pochodzenie danych (tryb „dev”): plik każdej wczytanej bazy i źródło każdej warstwy roboczej.</summary>
    private void OnPochodzenie(object? s, RoutedEventArgs e) =>
        OknoKomunikat.Pokaz(this, "Pochodzenie danych", string.Join("\n",
            _obszar.WczytaneBazy.Select(b => $"{b}: {_obszar.Wczytana(b)!.Nazwa}").Concat(_obszar.Robocza.Warstwy.Select(w =>
                $"{w.Nazwa}: " + (w.Zrodlo is { } z ? $"{z.Rodzaj} — {z.Opis} ({z.Data})" : "—") + (w.Rejestr is { } r ? $", rejestr {r}" : "")))));

    /// <summary>Warstwa z pliku GML (obiekty <c>featureMember</c>/<c>member</c> z geometrią) — każdy plik jako nowa warstwa.</summary>
    private async Task WczytajWarstweZPliku()
    {
        var pliki = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Plik warstwy",
            AllowMultiple = true,
            FileTypeFilter = [new FilePickerFileType("GML") { Patterns = ["*.gml", "*.xml"] }],
        });
        // Counts only files that actually became layers.
        int wczytanych = 0;
        foreach (var plik in pliki)
        {
            if (plik.TryGetLocalPath() is not { Length: > 0 } sciezka) continue;
            WarstwaRobocza w;
            try
            {
                var tekst = await File.ReadAllTextAsync(sciezka);
                var nazwa = Path.GetFileNameWithoutExtension(sciezka);
                // Parsing runs on the thread pool with no typename, sign or style data.
                w = await Task.Run(() => ImportWfs.Parsuj(tekst, nazwa, null, null, null, null, null, null));
                // Converted under the same conditions as WFS data: the file names an EPSG and
                // TransformacjaPL knows both it and the project system.
                if (ImportWfs.EpsgDanych(tekst) is int epsg && TransformacjaPL.L0DlaEpsg(epsg) != 0 && TransformacjaPL.L0DlaEpsg(Ustawienia.UkladEPSG) != 0)
                    ImportWfs.Przelicz(w, epsg, Ustawienia.UkladEPSG);   // do układu projektu, jak dane z WFS
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only read and access errors are caught; the status shows the last one and the
                // next file is tried.
                _status.Text = "Nie udało się odczytać pliku: " + ex.Message;
                Dzwiek.Blad();
                continue;
            }
            if (w.Featury.Count == 0)
            {
                // A file without objects that have geometry gets its own message and adds no
                // layer.
                await PustyWykaz("Plik warstwy", $"W pliku „{Path.GetFileName(sciezka)}” nie ma obiektów z geometrią.");
                continue;
            }
            w.ZnakiKatalogowe = false;
            w.Zrodlo = new ZrodloDanych { Rodzaj = RodzajZrodla.Wlasne, Opis = Path.GetFileName(sciezka), Data = DateTime.Now.ToString("s", CultureInfo.InvariantCulture) };
            _obszar.Robocza.Warstwy.Add(w);
            wczytanych++;
        }
        // The status is written only when at least one layer was added.
        if (wczytanych > 0) _status.Text = $"Wczytano {Polszczyzna.DoMowy(wczytanych, "warstwę", "warstwy", "warstw")} z plików.";
    }

    /// <summary>
    /// Import przez wtyczkę: plik o rozszerzeniu z manifestu, odpowiedzi na parametry wtyczki, wynik sprawdzony
    /// przez rejestr wtyczek i zamieniony na warstwy w układzie projektu.
    /// </summary>
    private async Task ImportujWtyczka(IWtyczkaImportu wtyczka)
    {
        var m = wtyczka.Manifest;
        // Extensions become patterns with or without a leading dot, e.g. "shp" and ".shp" both
        // give "*.shp"; with none listed only the all-files filter is offered.
        var wzorce = m.Rozszerzenia.Select(r => "*" + (r.StartsWith('.') ? r : "." + r)).ToList();
        var pliki = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = m.Nazwa,
            AllowMultiple = false,
            FileTypeFilter = wzorce.Count > 0
                ? [new FilePickerFileType(m.Nazwa) { Patterns = wzorce }, new FilePickerFileType("Wszystkie pliki") { Patterns = ["*"] }]
                : [new FilePickerFileType("Wszystkie pliki") { Patterns = ["*"] }],
        });
        if (pliki.Count == 0 || pliki[0].TryGetLocalPath() is not { Length: > 0 } sciezka) return;

        // The plug-in gets the chosen file and the project's EPSG; parameters are filled below.
        var wejscie = new WejscieWtyczki { Plik = sciezka, EpsgProjektu = Ustawienia.UkladEPSG };
        foreach (var p in m.Parametry)
        {
            // The manifest default is the starting answer.
            string? odp = p.Domyslna;
            switch (p.Rodzaj)
            {
                // A choice dialog appears only when the parameter lists values; a choice without
                // values falls to the text prompt.
                case RodzajParametru.Wybor when p.Wartosci is { Count: > 0 } wartosci:
                    int i = await new OknoWybor(m.Nazwa, p.Etykieta + (p.Podpowiedz is { } pw ? "\n\n" + pw : ""), wartosci.ToArray()).Pokaz(this);
                    // A negative index means cancel, which abandons the whole import.
                    if (i < 0) return;
                    odp = wartosci[i];
                    break;
                case RodzajParametru.Przelacznik:
                    int tak = await new OknoWybor(m.Nazwa, p.Etykieta, ["tak", "nie"]).Pokaz(this);
                    if (tak < 0) return;
                    // The first option "tak" maps to "true", the second to "false".
                    odp = tak == 0 ? "true" : "false";
                    break;
                default:
                    var okno = new OknoNazwa(m.Nazwa, p.Etykieta + (p.Podpowiedz is { } pp ? $" ({pp})" : ""), p.Domyslna ?? "", null, null);
                    if (!await okno.Pokaz(this)) return;
                    odp = okno.Nazwa;
                    // Numbers accept a decimal comma: "2,5" is checked as "2.5", but the answer is
                    // stored as typed.
                    if (p.Rodzaj == RodzajParametru.Liczba && odp.Length > 0
                        && !double.TryParse(odp.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    {
                        await PustyWykaz(m.Nazwa, $"„{p.Etykieta}”: „{odp}” nie jest liczbą.");
                        return;
                    }
                    break;
            }
            // An empty or blank answer stops the import for a required parameter; an optional one
            // is left out of Parametry entirely.
            if (string.IsNullOrWhiteSpace(odp))
            {
                if (p.Wymagany) { await PustyWykaz(m.Nazwa, $"Parametr „{p.Etykieta}” jest wymagany."); return; }
                continue;
            }
            wejscie.Parametry[p.Nazwa] = odp.Trim();
        }

        _status.Text = $"{m.Nazwa}: wczytywanie {Path.GetFileName(sciezka)}…";
        PostepStart();
        (List<WarstwaRobocza>? Warstwy, List<string> Bledy, List<string> Ostrzezenia) wynik;
        // The plug-in runs on the thread pool through RejestrWtyczek; the finally block stops the
        // progress indicator even if it throws.
        try { wynik = await Task.Run(() => RejestrWtyczek.Wykonaj(wtyczka, wejscie, Ustawienia.UkladEPSG)); }
        finally { PostepStop(); }
        // Warnings are logged even when the import fails.
        foreach (var o in wynik.Ostrzezenia) Dziennik.Zapisz($"Wtyczka „{m.Nazwa}”: {o}");
        // Any error counts as failure, even when layers were returned.
        if (wynik.Warstwy is null || wynik.Bledy.Count > 0)
        {
            Dzwiek.Blad();
            OknoKomunikat.Pokaz(this, m.Nazwa + " — import nieudany", string.Join("\n", wynik.Bledy.Select(b => "• " + b)));
            _status.Text = $"{m.Nazwa}: import nieudany.";
            return;
        }
        _obszar.Robocza.Warstwy.AddRange(wynik.Warstwy);
        _status.Text = $"{m.Nazwa}: {Polszczyzna.DoMowy(wynik.Warstwy.Count, "warstwa", "warstwy", "warstw")}, " +
                       $"{Polszczyzna.DoMowy(wynik.Warstwy.Sum(w => w.Featury.Count), "obiekt", "obiekty", "obiektów")}" +
                       (wynik.Ostrzezenia.Count > 0 ? $"; uwag wtyczki: {wynik.Ostrzezenia.Count} (w dzienniku)." : ".");
    }

    /// <summary>
    /// Sekcje mapy z godeł (kilka godeł rozdzielonych przecinkiem lub spacją) — obrysy w warstwie <paramref name="cel"/>,
    /// a bez niej w warstwie <see cref="WarstwaSekcji"/>.
    /// </summary>
    private async Task UtworzSekcjeWObszarze(WarstwaRobocza? cel)
    {
        // The PL-2000 zone is the project EPSG minus 2171, e.g. 2176 gives 5 and 2179 gives 8; any
        // other system is refused.
        int strefa = Ustawienia.UkladEPSG - 2171;
        if (strefa < 5 || strefa > 8)
        {
            await PustyWykaz("Sekcja mapy", "Sekcje wyznaczamy w układzie PL-2000. Ustaw układ współrzędnych w Opcjach → Ogólne.");
            return;
        }
        var okno = new OknoNazwa("Sekcje mapy", "Godła sekcji (np. 7.115.27, 7.115.28):", "", null, null);
        if (!await okno.Pokaz(this) || okno.Nazwa.Length == 0) return;
        // Outlines go to the given layer, else to an existing layer named WarstwaSekcji, else to a
        // new one created below.
        var warstwa = cel ?? _obszar.Robocza.Warstwy.FirstOrDefault(x => x.Nazwa == WarstwaSekcji);
        if (warstwa is null)
        {
            warstwa = new WarstwaRobocza
            {
                Nazwa = WarstwaSekcji,
                Zrodlo = new ZrodloDanych { Rodzaj = RodzajZrodla.Wlasne, Opis = "sekcje mapy z godła" },
            };
            // The style is set only on a newly created layer; an existing one keeps its own.
            warstwa.Styl.Linia.KolorArgb = 0xFFE0245Eu;
            warstwa.Styl.Powierzchnia.Obrys.KolorArgb = 0xFFE0245Eu;
            warstwa.Styl.Powierzchnia.KolorWypelnienia = 0x30E0245Eu;
            warstwa.Styl.Powierzchnia.Wypelnienie = StylWypelnienia.Pelne;
            _obszar.Robocza.Warstwy.Add(warstwa);
        }
        var bledy = new List<string>();
        int dodane = 0;
        // Sheet codes are split on comma, semicolon and space, with empty entries dropped.
        foreach (var godlo in okno.Nazwa.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries))
        {
            // An unrecognised code is recorded with the reason given by GodloSekcji and skipped.
            if (GodloSekcji.Rozpoznaj(godlo, strefa, out string blad) is not { } sekcja) { bledy.Add(godlo + ": " + blad); continue; }
            // A feature with the same code is removed first, so entering a sheet again replaces
            // its outline instead of adding a second one.
            warstwa.Featury.RemoveAll(f => f.Numer == sekcja.Godlo);
            var poligon = WorkFeature.Poligon([sekcja.Pierscien.ToList()]);
            poligon.Kod = "sekcja mapy";
            poligon.Numer = sekcja.Godlo;
            poligon.Atrybuty = new Dictionary<string, string> { ["etykieta"] = sekcja.Godlo, ["opis"] = sekcja.Opis, ["uklad"] = sekcja.Uklad };
            warstwa.Featury.Add(poligon);
            dodane++;
        }
        // The count includes replaced sheets; unrecognised codes are listed and signalled with the
        // error sound.
        _status.Text = $"Sekcje mapy: {dodane} w warstwie „{warstwa.Nazwa}”." + (bledy.Count > 0 ? " Nie rozpoznano: " + string.Join("; ", bledy) : "");
        if (bledy.Count > 0) Dzwiek.Blad();
    }

    /// <summary>Zasięg figur warstwy: (X od, X do, Y od, Y do); null, gdy warstwa nie ma wierzchołków.</summary>
    internal static (double, double, double, double)? ZasiegWarstwy(WarstwaRobocza w)
    {
        // Starting at the opposite extremes lets the first vertex set all four bounds.
        double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
        bool jest = false;
        foreach (var p in w.Featury.SelectMany(f => f.ListyPunktow()).SelectMany(l => l))
        {
            jest = true;
            minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
            minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
        }
        // Null when no feature has a vertex, so an empty layer adds nothing to ZakresProjektuWfs.
        return jest ? (minX, maxX, minY, maxY) : null;
    }

    /// <summary>Warstwy kosza: obiekty GML usunięte w tej pracy, do przywrócenia z menu figury.</summary>
    private IEnumerable<WarstwaRobocza> WarstwyKosza() =>
        _obszar.Robocza.Warstwy.Where(w => w.Nazwa == NazwaWarstwyKosza).ToList();
}
