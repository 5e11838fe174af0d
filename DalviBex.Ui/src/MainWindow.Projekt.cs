/*
 * Runs the project life-cycle of the main window: a new project, opening a .sgp file, turning a
 * ZIP package into a new project, a read-only GML preview, adding GML files, saving and a
 * timer-driven recovery copy. The open, ZIP and preview paths read their data first and only then
 * call ZamknijProjekt and UstawObszar, so a failed read leaves the current project in place. The
 * new, open, ZIP and preview paths each finish with PoZmianieProjektu. Unsaved state combines
 * several sources: _projektZmieniony (set by document Changed events and map drawing changes),
 * pending or removed attachments, and a signature of the working layers compared with
 * _podpisZapisu. JestCoZapisac merges these for the discard prompts and the recovery copy.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Projekt (.sgp): nowy, otwarcie (także z listy ostatnich, z upuszczenia i z paczki ZIP ośrodka), zapis,
/// podgląd dowolnego pliku GML, dodawanie plików GML, kopia odzyskiwania, zakres projektu i zakres pracy,
/// identyfikatory zbiorów, dokumenty projektu i sprawdzanie wydań.
/// </summary>
public partial class MainWindow
{
    /// <summary>Załącznik z obrazem projektu (kafelek na ekranie startowym, okno opcji).</summary>
    private const string WpisObrazuProjektu = "Obraz projektu.png";
    /// <summary>
    /// DokumentyProjektu filters out this role, so the project image never appears among the
    /// project documents.
    /// </summary>
    private const string RolaObrazuProjektu = "obraz-projektu";

    /// <summary>Zmiana danych od ostatniego zapisu albo odczytu (GML, warstwy robocze, dane pracy).</summary>
    private bool _projektZmieniony;
    /// <summary>Podpis warstw roboczych przy ostatnim zapisie — zmiana = jest co zapisać.</summary>
    private string _podpisZapisu = "";
    /// <summary>
    /// Created lazily by UstawZegarKopii and stopped when the window closes.
    /// </summary>
    private DispatcherTimer? _zegarKopii;
    /// <summary>
    /// Guards the one-time subscription in UstawObszar; without it, every new workspace would add
    /// another map handler and another Closed handler.
    /// </summary>
    private bool _projektPodpiety;

    /// <summary>Domknięcie otwierania projektu: czy znacznik otwarcia był nasz przed otwarciem.</summary>
    private struct StanZnacznikaOtwarcia
    {
        /// <summary>
        /// Read before the marker is placed and passed by ref to ZdejmijZnacznik in the finally
        /// block of WczytajProjekt.
        /// </summary>
        public bool bylNasz;
    }

    /// <summary>Domknięcie wczytywania plików GML: opisy błędów plików.</summary>
    private struct BledyWczytywania
    {
        /// <summary>
        /// Filled by the catch blocks of WczytajPlikAsync and handed by ref to PokazBledyPlikow.
        /// </summary>
        public List<string> szczegoly;
    }

    // ================================================================
    //  Nowy, otwarcie, zamknięcie
    // ================================================================

    /// <summary>Plik → Nowy projekt (Ctrl+N): pusty projekt bez pliku.</summary>
    private async void NowyProjekt()
    {
        // Only an editable project triggers the prompt; a preview is dropped without asking, and a
        // declined prompt leaves everything unchanged.
        if (_projektAktywny && !_tylkoPodglad && !await MoznaPorzucicProjekt("Bieżący projekt zostanie zamknięty.")) return;
        // Closing first removes the old open marker and clears the attachment and range state
        // before the empty workspace replaces it.
        ZamknijProjekt();
        UstawObszar(new ObszarRoboczy());
        _projektAktywny = true;
        _tylkoPodglad = false;
        // This is the baseline for later comparisons. A project without a file is judged by its
        // content in JestCoZapisac, so a fresh empty project does not count as unsaved.
        _podpisZapisu = PodpisRoboczych();
        _status.Text = "Nowy projekt. Przeciągnij pliki GML z ośrodka albo wskaż obszar przyciskiem „Utwórz”; F2 zapisuje projekt.";
        PoZmianieProjektu();
    }

    /// <summary>Plik → Otwórz projekt… (F3).</summary>
    private async void OnOtworzProjekt(object? sender, RoutedEventArgs e)
    {
        // One picker serves both kinds of input; OtworzZListy later chooses the loader by
        // extension.
        var pliki = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Otwórz projekt",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Projekt DalviBex") { Patterns = ["*.sgp"] },
                              new FilePickerFileType("Paczka ZIP z ośrodka") { Patterns = ["*.zip"] }],
        });
        // A cancelled picker, or a file with no local path (null or empty), ends the handler.
        if (pliki.Count == 0 || pliki[0].TryGetLocalPath() is not { Length: > 0 } sciezka) return;
        await OtworzZListy(sciezka);
    }

    /// <summary>Otwarcie z listy ostatnich (menu, kafelki): projekt .sgp albo paczka ZIP.</summary>
    private async Task OtworzZListy(string sciezka)
    {
        // A vanished file is removed from the recent list, and the menu is rebuilt so that the
        // stale entry disappears.
        if (!File.Exists(sciezka))
        {
            Ustawienia.DodajRecent(sciezka, usun: true);
            _status.Text = "Nie ma już pliku " + sciezka + " — usunięty z listy ostatnich.";
            Dzwiek.Blad();
            AktualizujMenu();
            return;
        }
        // The comparison ignores case. An editable project with the same path is not read again,
        // so its unsaved edits survive.
        if (string.Equals(sciezka, _sciezkaProjektu, StringComparison.OrdinalIgnoreCase) && !_tylkoPodglad)
        {
            _status.Text = "Ten projekt jest już otwarty.";
            return;
        }
        // The discard prompt comes before the type dispatch, so declining it cancels every kind of
        // opening.
        if (_projektAktywny && !_tylkoPodglad && !await MoznaPorzucicProjekt("Bieżący projekt zostanie zamknięty.")) return;
        // Dispatch is by extension: .zip builds a new project from a package, the project
        // extension loads a project, and any other file opens as a read-only preview.
        if (sciezka.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) await OtworzZZipJakoProjekt(sciezka);
        else if (sciezka.EndsWith(Projekt.Rozszerzenie, StringComparison.OrdinalIgnoreCase)) await WczytajProjekt(sciezka);
        else await OtworzPodglad(sciezka);
    }

    /// <summary>Wczytuje projekt .sgp: bazy GML, warstwy robocze, załączniki, kompozycje, zakres, WMS i opcje operatu.</summary>
    private async Task WczytajProjekt(string sciezkaSgp)
    {
        var nazwa = Path.GetFileName(sciezkaSgp);
        // A missing file is dropped from the recent list before any marker or state is touched.
        if (!File.Exists(sciezkaSgp))
        {
            _status.Text = "Nie ma pliku projektu " + sciezkaSgp + ".";
            Ustawienia.DodajRecent(sciezkaSgp, usun: true);
            return;
        }
        // When Kto reports a holder, the user must confirm; declining returns before the marker is
        // placed or any state changes.
        if (ZnacznikOtwarcia.Kto(sciezkaSgp) is { } kto
            && !await new OknoPotwierdzenie("Projekt jest otwarty",
                $"Projekt „{nazwa}” ma otwarty {kto}.\n\nZmiany zapisane w dwóch miejscach nadpiszą się nawzajem. Otworzyć mimo to?",
                "Otwórz", "Anuluj", false).Pokaz(this))
            return;

        // Holds the window and path for the background read in Odczytaj and for the per-base reads
        // below.
        var otwieranie = new OtwieranieProjektu { okno = this, sciezka = sciezkaSgp };
        var stan = new StanZnacznikaOtwarcia { bylNasz = ZnacznikOtwarcia.Nasz(sciezkaSgp) };
        // The marker is placed before reading, so another instance sees the project as taken while
        // it loads.
        ZnacznikOtwarcia.Zaloz(sciezkaSgp);
        // Stops ZapiszKopieOdzyskiwania from writing a copy of the half-replaced project while the
        // timer ticks during loading.
        _wczytywanieProjektu = true;
        PostepStart();
        _status.Text = "Wczytuję projekt " + nazwa + "…";
        try
        {
            // Reading the description and the GML texts runs on the thread pool; the UI thread
            // only waits.
            var (opis, bazy) = await Task.Run(otwieranie.Odczytaj);
            // The new workspace is built beside the current one. If any read below throws, the
            // catch block runs with the open project still intact.
            var obszar = new ObszarRoboczy();
            var uwagi = new List<string>();
            foreach (var (nz, gml) in bazy)
            {
                var w = new WczytywanieGml { gml = gml, nz = nz, otwieranie = otwieranie };
                WczytanaBaza wb;
                // A strict read that throws InvalidOperationException is retried with
                // WczytajAwaryjnie and the message is kept for the report. An
                // InvalidOperationException from the lenient retry reaches the outer catch
                // instead.
                try { wb = await Task.Run(w.Wczytaj); }
                catch (InvalidOperationException ex)
                {
                    uwagi.Add(nz + ": " + ex.Message);
                    wb = await Task.Run(w.WczytajAwaryjnie);
                }
                obszar.Dodaj(wb);
            }
            // Kept only for the log line, because ZamknijProjekt clears the path.
            var sciezkaStara = _sciezkaProjektu;
            // The old project is closed only after all bases have been read successfully.
            ZamknijProjekt();
            ZnacznikOtwarcia.Zaloz(sciezkaSgp);             // gdy otwierany był już otwarty, zamknięcie zdjęło znacznik
            // Applies the saved description to the new workspace and returns the saved range, WMS
            // services, layer layout and agreed-range flag.
            var zapis = Projekt.Zastosuj(opis, obszar, sciezkaSgp);
            UstawObszar(obszar);
            _sciezkaProjektu = sciezkaSgp;
            _projektAktywny = true;
            _tylkoPodglad = false;
            _zakresUzgodniony = zapis.ZakresUzgodniony;
            // The range tuple is filled by position; ZapiszProjekt reads it back by position into
            // Projekt.Zakres.
            _mapa.ZakresOpracowania = zapis.Zakres is { } z ? (z.MinN, z.MaxN, z.MinE, z.MaxE) : null;
            // WMS services replace the current list only when the file has at least one; otherwise
            // the existing services stay.
            if (zapis.Wms is { Count: > 0 } wms) _mapa.UstawWms(_uslugiWms = wms.Select(UslugaZZapisu).ToList());
            _wmsWlaczone = _mapa.WmsCzynny;
            // The saved layout is ignored unless the settings ask for layouts to be remembered.
            if (zapis.Uklad is { } uklad && Ustawienia.ZapamietujUkladWarstw) ZastosujUkladWarstw(uklad);
            var profil = UstawProfilZProjektu(sciezkaSgp);
            _mapa.DopasujDoWidoku();
            // Baseline signature and clean flag are set after everything is applied, so Changed
            // events raised while loading do not make the project look unsaved.
            _podpisZapisu = PodpisRoboczych();
            _projektZmieniony = false;
            Ustawienia.DodajRecent(sciezkaSgp);
            _status.Text = $"Projekt {nazwa}: baz {obszar.LiczbaBaz}, warstw roboczych {obszar.Robocza.Warstwy.Count}. {profil}".Trim();
            // Bases read leniently are listed in a non-modal window; the project stays open
            // anyway.
            if (uwagi.Count > 0)
                new OknoWlasciwosci("Bazy wczytane w trybie pobłażliwym — popraw je przed oddaniem do ośrodka:\n\n" +
                    string.Join("\n\n", uwagi), "Błędy w bazach projektu").Show(this);
            Dziennik.Zapisz($"Otwarto projekt {sciezkaSgp} (poprzedni: {sciezkaStara ?? "—"})");
            PoZmianieProjektu();
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException
                                       or InvalidOperationException or System.Text.Json.JsonException or System.Xml.XmlException)
        {
            Diagnostyka.Loguj(ex, "Otwarcie projektu " + sciezkaSgp);
            Dzwiek.Blad();
            await new OknoPotwierdzenie("Nie można otworzyć projektu", nazwa + ": " + ex.Message, "OK", "", false).Pokaz(this);
            _status.Text = "Nie otwarto projektu " + nazwa + ".";
        }
        finally
        {
            // Runs on success and failure alike, so the marker handling, the end of loading and
            // the progress indicator are never skipped.
            otwieranie.ZdejmijZnacznik(ref stan);
            otwieranie.ZakonczWczytywanie();
            PostepStop();
        }
    }

    /// <summary>
    /// Paczka ZIP z ośrodka jako nowy projekt: pliki GML stają się bazami, dokumenty — załącznikami z rolami
    /// według rozpoznanego profilu paczki (<see cref="ProfilePaczek"/>).
    /// </summary>
    private async Task OtworzZZipJakoProjekt(string zip)
    {
        PostepStart();
        try
        {
            // Package profiles are loaded once from the built-in profiles.json, on the first ZIP
            // opened.
            if (ProfilePaczek.Wszystkie.Count == 0)
                ProfilePaczek.Wczytaj(Path.Combine(KatalogiAplikacji.KonfiguracjaWbudowana, "profiles.json"));
            // The archive is read and parsed on the thread pool.
            var (bazy, dokumenty, profil, bledy) = await Task.Run(() => CzytajPaczke(zip));
            // A package with neither bases nor documents only shows a message; the current project
            // is kept.
            if (bazy.Count == 0 && dokumenty.Count == 0)
            {
                await new OknoPotwierdzenie("Paczka ZIP", Path.GetFileName(zip) + ": brak plików GML baz EGiB, GESUT, BDOT500 i dokumentów." +
                    (bledy.Count > 0 ? "\n\n" + string.Join("\n", bledy) : ""), "OK", "", false).Pokaz(this);
                return;
            }
            // The current project is closed only after the package has yielded something usable.
            ZamknijProjekt();
            var obszar = new ObszarRoboczy();
            foreach (var wb in bazy) obszar.Dodaj(wb);
            UstawObszar(obszar);
            // Package documents become pending attachments held in memory, with their role and
            // size; the first save writes them into the project file.
            foreach (var (wpis, bajty, rola) in dokumenty)
            {
                _przejeteZalaczniki[wpis] = bajty;
                _opisyZalacznikow[wpis] = new Projekt.OpisZalacznika { Rola = rola, Rozmiar = bajty.LongLength };
            }
            // The work number is taken from the ZIP file name through ZakresPracy.IdZNazwy; an
            // empty result leaves it null.
            obszar.NumerPracy = ZakresPracy.IdZNazwy(Path.GetFileNameWithoutExtension(zip)) is { Length: > 0 } id ? id : null;
            _projektAktywny = true;
            _tylkoPodglad = false;
            // The project has no file yet, so it is marked changed, and the status line asks for
            // F2; the ZIP itself goes onto the recent list.
            _projektZmieniony = true;
            _mapa.DopasujDoWidoku();
            Ustawienia.DodajRecent(zip);
            _status.Text = $"Paczka {Path.GetFileName(zip)}" + (profil is null ? "" : $" ({profil.Nazwa})") +
                $": baz {bazy.Count}, dokumentów {dokumenty.Count} — zapisz projekt (F2)." +
                (bledy.Count > 0 ? $" Pominięto plików: {bledy.Count}." : "");
            if (bledy.Count > 0)
                new OknoWlasciwosci(string.Join("\n\n", bledy), "Pliki paczki pominięte").Show(this);
            PoZmianieProjektu();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Diagnostyka.Loguj(ex, "Paczka ZIP " + zip);
            _status.Text = "Nie udało się otworzyć paczki: " + ex.Message;
            Dzwiek.Blad();
        }
        finally { PostepStop(); }
    }

    /// <summary>Bazy i dokumenty paczki ZIP (dokumenty z rolą profilu albo „materiał zasobu”).</summary>
    private (List<WczytanaBaza> Bazy, List<(string Wpis, byte[] Bajty, string Rola)> Dokumenty, ProfilPaczki? Profil, List<string> Bledy)
        CzytajPaczke(string zip)
    {
        var bazy = new List<WczytanaBaza>();
        var dokumenty = new List<(string, byte[], string)>();
        var bledy = new List<string>();
        using var arch = ZipFile.OpenRead(zip);
        // Entries with an empty Name are directories and are skipped.
        var pliki = arch.Entries.Where(e => e.Name.Length > 0).ToList();
        // The profile is recognised from the full names of all file entries and may be null.
        var profil = ProfilePaczek.Rozpoznaj(pliki.Select(e => e.FullName));
        foreach (var e in pliki)
        {
            // Each entry is copied whole into memory, because the same bytes serve both as GML
            // text and as attachment content.
            using var s = e.Open();
            using var m = new MemoryStream();
            s.CopyTo(m);
            var bajty = m.ToArray();
            var roz = Path.GetExtension(e.Name).ToLowerInvariant();
            // Files ending in .gml or .xml are decoded as UTF-8 text and checked for PZGiK
            // namespaces.
            if (roz is ".gml" or ".xml")
            {
                try
                {
                    var tekst = Encoding.UTF8.GetString(bajty);
                    // GML or XML without a PZGiK namespace becomes a document. Its role comes from
                    // the profile, and falls back to the resource-material role when there is no
                    // profile or the profile gives none.
                    if (!ZawieraPzgik(tekst)) { dokumenty.Add(("Materialy/" + e.Name, bajty, profil?.Rola(e.FullName) ?? RolaMaterialZasobu)); continue; }
                    bazy.Add(CzytnikGml.WczytajZTekstu(tekst, _schematAtr, e.Name, false));
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.Xml.XmlException)
                { bledy.Add(e.FullName + ": " + ex.Message); }
                // GML and XML entries never fall through to the document branch below, even after
                // a parse error.
                continue;
            }
            // Without a profile every other file is resource material; with a profile, its role
            // decides, and null means skip.
            var rola = profil is null ? RolaMaterialZasobu : profil.Rola(e.FullName);
            if (rola is null) continue;                     // profil: to nie załącznik
            dokumenty.Add(("Materialy/" + e.Name, bajty, rola));
        }
        return (bazy, dokumenty, profil, bledy);
    }

    /// <summary>Zamyka bieżący projekt (bez pytania): zdejmuje znacznik, czyści stan projektu i redakcji.</summary>
    private void ZamknijProjekt()
    {
        // The marker of the current path is removed before the path is cleared. _obszar,
        // _projektAktywny and _tylkoPodglad are left for the caller to set.
        if (_sciezkaProjektu is { } stara) ZnacznikOtwarcia.Zdejmij(stara);
        _sciezkaProjektu = null;
        _aktywny = null;
        _przejeteZalaczniki.Clear();
        _usunieteZalaczniki.Clear();
        _opisyZalacznikow.Clear();
        _zakresUzgodniony = false;
        _granicaPowiatu = null;
        _atrybutyPracyZmienione = false;
        _projektZmieniony = false;
        // Project-wide print compositions, hidden labels and the project block are emptied so that
        // nothing carries over into the next project.
        KompozycjeProjektu.Wyczysc();
        EtykietyUkryte.Wyczysc();
        BlokProjektu.Wyczysc();
        _mapa.ZakresOpracowania = null;
        // Operator options taken from the closed project are replaced by reloading the profile.
        if (_operatZProjektu) PrzeladujProfil();
    }

    /// <summary>Nowy obszar roboczy projektu — mapa rysuje go odtąd, a zmiany jego baz znaczą projekt jako zmieniony.</summary>
    private void UstawObszar(ObszarRoboczy obszar)
    {
        _obszar = obszar;
        // Every loaded base gets its presentations and change tracking; Wczytana(b) is non-null
        // because b comes from WczytaneBazy.
        foreach (var b in obszar.WczytaneBazy) PilnujZmian(obszar.Wczytana(b)!);
        _mapa.UstawObszar(obszar);
        // These handlers read the fields at the moment they fire, so one subscription serves every
        // later workspace.
        if (!_projektPodpiety)
        {
            _projektPodpiety = true;
            // Any drawing change on the map marks the project changed and refreshes the title.
            _mapa.RysunekZmieniony += () => { _projektZmieniony = true; AktualizujTytul(); };
            // On window close, the marker of whatever project is open at that moment is removed
            // and the recovery timer stops.
            Closed += (_, _) =>
            {
                if (_sciezkaProjektu is { } s) ZnacznikOtwarcia.Zdejmij(s);
                _zegarKopii?.Stop();
            };
        }
    }

    /// <summary>Wczytana baza w oknie: prezentacje graficzne z danych i pilnowanie zmian jej dokumentu.</summary>
    private void PilnujZmian(WczytanaBaza wb)
    {
        // Presentations are built from the base's own document and description.
        wb.Kartografia = KatalogPrezentacji.Wczytaj(wb.Dokument, wb.Opis);
        // Any change to the base document marks the project as unsaved.
        wb.Dokument.Changed += (_, _) => _projektZmieniony = true;
    }

    /// <summary>Po otwarciu/założeniu projektu: menu, tytuł, kafelki, zegar kopii.</summary>
    private void PoZmianieProjektu()
    {
        // The map is redrawn first, then menu and title reflect the new state, and the recovery
        // timer restarts with the current interval.
        _mapa.Odswiez();
        _mapa.OdswiezDaneWlasne();
        AktualizujMenu();
        AktualizujTytul();
        UstawZegarKopii();
    }

    /// <summary>Czy wolno porzucić bieżący projekt; przy niezapisanych zmianach pyta o zapis.</summary>
    private async Task<bool> MoznaPorzucicProjekt(string komunikat)
    {
        // Returns true without asking when no editable project is open, when nothing needs saving,
        // or when the discard warning is turned off in the settings.
        if (!_projektAktywny || _tylkoPodglad || !JestCoZapisac() || !Ustawienia.OstrzegajPorzucenie) return true;
        var nazwa = _sciezkaProjektu is { } s ? "„" + Path.GetFileName(s) + "”" : "nowy projekt (jeszcze bez pliku)";
        int wybor = await new OknoWybor("Niezapisane zmiany",
            $"{komunikat}\n\nProjekt {nazwa} ma niezapisane zmiany. Zapisać je?",
            ["Zapisz", "Nie zapisuj", "Anuluj"]).Pokaz(this);
        // Save returns true only if the save succeeded, so a cancelled picker also cancels. Don't
        // save deletes the recovery copy and returns true. Cancel, or closing the dialog, returns
        // false.
        return wybor switch
        {
            0 => await ZapiszProjekt(false),
            1 => UsunKopieOdzyskiwania(),
            _ => false,
        };
    }

    /// <summary>Czy projekt ma coś do zapisania: zmiany od ostatniego zapisu albo dane bez pliku projektu.</summary>
    private bool JestCoZapisac()
    {
        // A preview or a missing project never has anything to save.
        if (!_projektAktywny || _tylkoPodglad) return false;
        // Without a file, content decides: any loaded base, any non-empty working layer or any
        // pending attachment.
        if (_sciezkaProjektu is null) return !_obszar.Pusty || _obszar.Robocza.Warstwy.Any(w => !w.Pusta) || _przejeteZalaczniki.Count > 0;
        // With a file, the flags, pending and removed attachments, and a changed working-layer
        // signature each count as unsaved.
        return _projektZmieniony || _atrybutyPracyZmienione || _przejeteZalaczniki.Count > 0 || _usunieteZalaczniki.Count > 0
            || PodpisRoboczych() != _podpisZapisu;
    }

    /// <summary>Krótki podpis warstw roboczych (warstwy, liczby i wierzchołki figur, widoczność).</summary>
    private string PodpisRoboczych()
    {
        // Example: a visible layer with id 1 and name Szkic, holding two figures of 4 and 3
        // vertices, gives 1Szkic+2:7;. Moving a vertex without changing any count leaves the
        // signature unchanged.
        var sb = new StringBuilder();
        foreach (var w in _obszar.Robocza.Warstwy)
            sb.Append(w.Id).Append(w.Nazwa).Append(w.Widoczna ? '+' : '-').Append(w.Featury.Count).Append(':')
              .Append(w.Featury.Sum(f => f.LiczbaWierzcholkow())).Append(';');
        return sb.ToString();
    }

    // ================================================================
    //  Zapis
    // ================================================================

    /// <summary>Plik → Zapisz projekt (F2).</summary>
    private async void OnZapiszProjekt(object? sender, RoutedEventArgs e) => await ZapiszProjekt(false);

    /// <summary>Plik → Zapisz projekt jako….</summary>
    private async void OnZapiszProjektJako(object? sender, RoutedEventArgs e) => await ZapiszProjekt(true);

    /// <summary>Zapis projektu; bez pliku albo przy „zapisz jako” — pytanie o plik. False — nie zapisano.</summary>
    private async Task<bool> ZapiszProjekt(bool jako)
    {
        // A preview or no project returns false with an explanation in the status line.
        if (!_projektAktywny || _tylkoPodglad)
        {
            _status.Text = _tylkoPodglad ? "Podgląd pliku nie jest projektem — nie ma czego zapisać." : "Nie ma otwartego projektu.";
            return false;
        }
        var sciezka = _sciezkaProjektu;
        // A picker is shown when the project has no file yet, or when the user chose save-as.
        if (sciezka is null || jako)
        {
            var plik = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = jako ? "Zapisz projekt jako" : "Zapisz projekt",
                SuggestedFileName = NazwaPlikuProjektu() + Projekt.Rozszerzenie,
                DefaultExtension = Projekt.Rozszerzenie.TrimStart('.'),
                FileTypeChoices = [new FilePickerFileType("Projekt DalviBex") { Patterns = ["*.sgp"] }],
            });
            // A cancelled picker returns false and nothing changes.
            if (plik?.TryGetLocalPath() is not { Length: > 0 } wybrana) return false;
            // The extension is appended when missing; for example, praca becomes praca.sgp.
            sciezka = wybrana.EndsWith(Projekt.Rozszerzenie, StringComparison.OrdinalIgnoreCase) ? wybrana : wybrana + Projekt.Rozszerzenie;
        }
        // When operator options do not come from the project, the registered number and company
        // are written into them before saving.
        if (!_operatZProjektu)
        {
            _opcjeOperatu.ProfilNumer = Rejestracja.Numer;
            _opcjeOperatu.ProfilNazwa = Rejestracja.Firma;
        }
        // zrodlo is the current project path, or an empty string for a project without a file. The
        // range is taken from the map, and the layout is null when layouts are not remembered.
        var zapis = new ZapisProjektu
        {
            okno = this, sciezka = sciezka, zrodlo = _sciezkaProjektu ?? "",
            zakres = _mapa.ZakresOpracowania is { } z ? new Projekt.Zakres(z.MinY, z.MaxY, z.MinX, z.MaxX) : null,
            uklad = UkladWarstwProjektu(),
        };
        try
        {
            // Only IOException and UnauthorizedAccessException are caught; after such a failure no
            // state below is touched.
            zapis.Zapisz();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Diagnostyka.Loguj(ex, "Zapis projektu " + sciezka);
            Dzwiek.Blad();
            _status.Text = "Nie zapisano projektu: " + ex.Message;
            return false;
        }
        // After a first save or a save-as to another path, the marker moves from the old path to
        // the new one.
        if (!string.Equals(sciezka, _sciezkaProjektu, StringComparison.OrdinalIgnoreCase))
        {
            if (_sciezkaProjektu is { } stara) ZnacznikOtwarcia.Zdejmij(stara);
            ZnacznikOtwarcia.Zaloz(sciezka);
        }
        _sciezkaProjektu = sciezka;
        // Working data now count as loaded from the saved file.
        _obszar.Robocza.Ladowanie = new DaneRobocze.ZrodloLadowania(sciezka);
        // Pending and removed attachments are now part of the file, so both collections are
        // cleared and the flags and signature get a new baseline.
        _przejeteZalaczniki.Clear();
        _usunieteZalaczniki.Clear();
        _projektZmieniony = false;
        _atrybutyPracyZmienione = false;
        _podpisZapisu = PodpisRoboczych();
        // A saved project no longer needs its recovery copy.
        UsunKopieOdzyskiwania();
        Ustawienia.DodajRecent(sciezka);
        _status.Text = "Zapisano projekt: " + sciezka;
        AktualizujMenu();
        AktualizujTytul();
        return true;
    }

    /// <summary>Podpowiadana nazwa pliku projektu: numer pracy albo nazwa zestawu, bez znaków niedozwolonych.</summary>
    private string NazwaPlikuProjektu()
    {
        var nazwa = _obszar.NumerPracyLubNazwa;
        // Characters not allowed in file names are replaced; for example, A/1 becomes A_1.
        foreach (char c in Path.GetInvalidFileNameChars()) nazwa = nazwa.Replace(c, '_');
        // An empty or whitespace-only name falls back to projekt.
        return nazwa.Trim() is { Length: > 0 } n ? n : "projekt";
    }

    /// <summary>Stan WMS zapisywany w projekcie: włączone usługi z wybranymi warstwami.</summary>
    private List<WmsZamrozony> StanWms() => _uslugiWms.Select(u => new WmsZamrozony
    {
        Nazwa = u.Nazwa, Url = u.Url, Wersja = u.Wersja, Format = u.Format,
        Formaty = [.. u.Formaty], Crs = [.. u.CRS],
        Warstwy = u.Warstwy.Where(w => w.Zazn && w.Aktywna).Select(w => w.Nazwa).ToList(),
    }).ToList();

    /// <summary>
    /// Rebuilds a service from its saved form, with the title equal to the name. Every saved layer
    /// is marked selected, because StanWms keeps only selected, active layers.
    /// </summary>
    private static WmsUsluga UslugaZZapisu(WmsZamrozony z)
    {
        var u = new WmsUsluga { Nazwa = z.Nazwa, Tytul = z.Nazwa, Url = z.Url, Wersja = z.Wersja, Format = z.Format, Zazn = true };
        u.Formaty.AddRange(z.Formaty);
        u.CRS.AddRange(z.Crs);
        u.Warstwy.AddRange(z.Warstwy.Select(n => new WmsWarstwa { Nazwa = n, Tytul = n, Zazn = true }));
        return u;
    }

    /// <summary>Układ warstw do zapisu w projekcie (gdy Opcje każą go pamiętać): widoczne bazy i warstwy robocze, podkłady, WMS.</summary>
    private Projekt.UkladWarstw? UkladWarstwProjektu() => !Ustawienia.ZapamietujUkladWarstw ? null : new Projekt.UkladWarstw
    {
        Bazy = _obszar.WczytaneBazy.Where(_mapa.Widoczna).Select(b => b.ToString()).ToList(),
        WarstwyRobocze = _obszar.Robocza.Warstwy.Where(w => w.Widoczna).Select(w => w.Nazwa).ToList(),
        Podklady = _obszar.Robocza.Obrazy.Count > 0,
        Wms = StanWms(),
    };

    /// <summary>Widoczność baz i warstw roboczych z układu zapisanego w projekcie.</summary>
    private void ZastosujUkladWarstw(Projekt.UkladWarstw uklad)
    {
        // Bases are matched by their ToString text; any base not listed is hidden. Working layers
        // are matched by name, so layers sharing a name get the same visibility.
        foreach (var b in _obszar.WczytaneBazy) _mapa.UstawWidocznosc(b, uklad.Bazy.Contains(b.ToString()));
        foreach (var w in _obszar.Robocza.Warstwy) w.Widoczna = uklad.WarstwyRobocze.Contains(w.Nazwa);
    }

    // ================================================================
    //  Podgląd i dodawanie plików GML
    // ================================================================

    private Task OtworzPodglad(string plik) => OtworzPodglad([plik]);

    /// <summary>Podgląd plików GML bez projektu: bazy EGiB/GESUT/BDOT500 tylko do odczytu, każdy inny GML jako warstwa.</summary>
    private async Task OtworzPodglad(List<string> pliki)
    {
        // Files are read one by one into a new read-only workspace; the current project is
        // replaced only if something was read.
        PostepStart();
        try
        {
            var obszar = new ObszarRoboczy { TylkoOdczyt = true };
            var bledy = new List<string>();
            foreach (var p in pliki)
            {
                try
                {
                    // Every base found in the file is added to the preview.
                    foreach (var wb in await Task.Run(() => CzytnikGml.WczytajPlikWszystkie(p, _schematAtr, true)))
                        obszar.Dodaj(wb);
                }
                catch (InvalidOperationException)
                {
                    var tekst = await File.ReadAllTextAsync(p);
                    var w = await Task.Run(() => ImportWfs.Parsuj(tekst, Path.GetFileName(p), null, null, null, null, null, null));
                    if (w.Featury.Count > 0) obszar.Robocza.Warstwy.Add(w);
                    else bledy.Add(Path.GetFileName(p) + ": brak obiektów z geometrią.");
                    // The first such file names the preview set; later files leave the name alone.
                    if (obszar.NazwaZestawu.Length == 0) obszar.NazwaZestawu = Path.GetFileNameWithoutExtension(p);
                }
                catch (Exception ex) when (ex is IOException or System.Xml.XmlException or UnauthorizedAccessException)
                { bledy.Add(Path.GetFileName(p) + ": " + ex.Message); }
            }
            // When nothing could be read, only the status line changes and the current project
            // stays open.
            if (obszar.Pusty && obszar.Robocza.Puste)
            {
                _status.Text = "Podgląd: nic do pokazania. " + string.Join(" ", bledy);
                Dzwiek.Blad();
                return;
            }
            // Closing here does not ask; OtworzZListy asks before it reaches this method.
            ZamknijProjekt();
            UstawObszar(obszar);
            _tylkoPodglad = true;
            _projektAktywny = true;
            _mapa.DopasujDoWidoku();
            _status.Text = $"Podgląd (tylko odczyt): {string.Join(", ", pliki.Select(Path.GetFileName))}" +
                (bledy.Count > 0 ? " — " + string.Join(" ", bledy) : "");
            PoZmianieProjektu();
        }
        finally { PostepStop(); }
    }

    /// <summary>„Zrób z tego projekt”: podgląd staje się nowym projektem (bez pliku) z tymi samymi danymi.</summary>
    private void ZrobProjektZPodgladu()
    {
        // Works only from a preview. The data stay the same, the workspace becomes writable, and,
        // with no file path, saving will ask for one.
        if (!_tylkoPodglad) return;
        _obszar.TylkoOdczyt = false;
        _tylkoPodglad = false;
        _projektZmieniony = true;
        _status.Text = "Podgląd jest teraz projektem — zapisz go (F2).";
        AktualizujMenu();
        AktualizujTytul();
    }

    /// <summary>Czy plik jest plikiem baz PZGiK (EGiB, GESUT, BDOT500) — po przestrzeniach nazw z początku pliku.</summary>
    private static bool CzyPzgik(string plikGml)
    {
        // Only the first 65536 characters are examined; a read failure counts as not PZGiK.
        try { return ZawieraPzgik(CzytajPoczatek(plikGml, 65536)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// The pattern matches default and prefixed xmlns declarations in either quote style and
    /// captures the URI. A single URI known to RejestrSchematow is enough.
    /// </summary>
    private static bool ZawieraPzgik(string tekst) =>
        Regex.Matches(tekst, "xmlns(?::[\\w.-]+)?\\s*=\\s*[\"']([^\"']+)[\"']")
            .Any(m => RejestrSchematow.DlaPrzestrzeni(m.Groups[1].Value) is not null);

    /// <summary>Początek pliku tekstowego (kodowanie z BOM albo UTF-8).</summary>
    private static string CzytajPoczatek(string sciezka, int ileZnakow)
    {
        // The byte order mark decides the encoding when present; otherwise UTF-8 is used.
        using var czyt = new StreamReader(sciezka, Encoding.UTF8, true);
        var bufor = new char[ileZnakow];
        // ReadBlock stops at end of file, so n is smaller than ileZnakow for short files.
        int n = czyt.ReadBlock(bufor, 0, ileZnakow);
        return new string(bufor, 0, n);
    }

    /// <summary>Wczytuje plik GML do projektu (każda baza pliku osobno); plik spoza PZGiK — propozycja podkładu.</summary>
    private async Task<bool> WczytajPlikAsync(string plikGml)
    {
        // Without a project, an empty editable one is created on the spot; no close or
        // PoZmianieProjektu happens on this path.
        if (!_projektAktywny)
        {
            UstawObszar(new ObszarRoboczy());
            _projektAktywny = true;
            _tylkoPodglad = false;
        }
        var wczytywanie = new WczytywaniePlikuGml { sciezka = plikGml, okno = this };
        // Starts with an empty list, because PokazBledyPlikow receives the struct by ref.
        var wynik = new BledyWczytywania { szczegoly = [] };
        try
        {
            // The file is parsed on the thread pool; each base found in it is offered separately.
            var bazy = await Task.Run(wczytywanie.WczytajBazy);
            foreach (var wb in bazy)
            {
                var b = wb.Opis.Baza;
                // A base already in the project is replaced only after confirmation; choosing
                // Pomiń skips just that base.
                if (_obszar.Zawiera(b) && !await new OknoPotwierdzenie("Baza już jest w projekcie",
                        $"Projekt ma już bazę {b} ({_obszar.Wczytana(b)!.Nazwa}). Zastąpić ją plikiem {Path.GetFileName(plikGml)}?",
                        "Zastąp", "Pomiń", false).Pokaz(this))
                    continue;
                // Added bases get change tracking, and the project is marked changed.
                _obszar.Dodaj(wb);
                PilnujZmian(wb);
                _projektZmieniony = true;
                // Only the affected base is redrawn.
                _mapa.Odswiez(b);
            }
            // The view is fitted only when every base in the project came from this file. Example:
            // an empty project and a file with 2 bases give 2 = 2, so the view is fitted; a
            // project holding EGiB plus a file with GESUT gives 2 ≠ 1, so it is not.
            if (_obszar.LiczbaBaz == bazy.Count) _mapa.DopasujDoWidoku();
            AktualizujTytul();
            // True when the file held any base, even if the user skipped all of them.
            return bazy.Count > 0;
        }
        catch (InvalidOperationException ex)
        {
            // Nie baza PZGiK (albo baza z błędami): naglowek mówi, czy to w ogóle GML baz.
            if (ZawieraPzgik(wczytywanie.CzytajNaglowek()))
                wynik.szczegoly.Add(Path.GetFileName(plikGml) + ": " + ex.Message);
            else
                Dispatcher.UIThread.Post(new PropozycjaPodkladu { okno = this, sciezka = plikGml, ex = ex }.Zaproponuj);
        }
        catch (Exception ex) when (ex is IOException or System.Xml.XmlException or UnauthorizedAccessException)
        {
            // Read failures are collected and shown together below.
            wynik.szczegoly.Add(Path.GetFileName(plikGml) + ": " + ex.Message);
        }
        // The list is empty when the layer proposal was posted instead; the proposal then runs
        // later on the UI thread.
        PokazBledyPlikow(ref wynik);
        return false;
    }

    /// <summary>GML spoza baz PZGiK w projekcie: propozycja dołożenia go jako warstwy roboczej (podkładu).</summary>
    private async Task ZaproponujPodklad(string sciezka, string komunikatBledu)
    {
        // Declining the proposal leaves the project untouched.
        var nazwa = Path.GetFileName(sciezka);
        if (!await new OknoPotwierdzenie("To nie jest baza PZGiK",
                $"{nazwa} nie zawiera baz EGiB, GESUT ani BDOT500 ({komunikatBledu}).\n\nDodać jego obiekty jako warstwę roboczą (podkład)?",
                "Dodaj warstwę", "Anuluj").Pokaz(this))
            return;
        var tekst = await File.ReadAllTextAsync(sciezka);
        // The layer is named after the file without its extension.
        var w = await Task.Run(() => ImportWfs.Parsuj(tekst, Path.GetFileNameWithoutExtension(sciezka), null, null, null, null, null, null));
        // A file with no geometry adds nothing and only reports this in the status line.
        if (w.Featury.Count == 0) { _status.Text = nazwa + ": brak obiektów z geometrią."; Dzwiek.Blad(); return; }
        // ZapamietajRobocza is called before and after the layer is added, as in UstawZakresPracy.
        _obszar.ZapamietajRobocza(false);
        _obszar.Robocza.Warstwy.Add(w);
        _obszar.ZapamietajRobocza(false);
        _mapa.OdswiezDaneWlasne();
        KolorDaneWlasne();
        _status.Text = $"{nazwa}: dodano warstwę „{w.Nazwa}” ({w.Featury.Count} obiektów).";
        AktualizujMenu();
    }

    // ================================================================
    //  Kopia odzyskiwania
    // ================================================================

    private static string KatalogKopii => Path.Combine(Ustawienia.Folder, "Odzyskiwanie");
    /// <summary>
    /// One fixed copy file is shared by every project, so each new copy overwrites the previous
    /// one.
    /// </summary>
    private static string PlikKopii => Path.Combine(KatalogKopii, "kopia" + Projekt.Rozszerzenie);
    /// <summary>
    /// The first line holds the project path (empty for a project without a file); the second holds
    /// the time of the copy.
    /// </summary>
    private static string OpisKopii => Path.Combine(KatalogKopii, "kopia.txt");

    /// <summary>Zegar kopii odzyskiwania co <see cref="Ustawienia.KopiaCoMinut"/> minut (0 — bez kopii).</summary>
    private void UstawZegarKopii()
    {
        // Stopping first lets a changed interval take effect, and a value of zero or less turns
        // the copies off.
        _zegarKopii?.Stop();
        if (Ustawienia.KopiaCoMinut <= 0) return;
        _zegarKopii ??= new DispatcherTimer();
        _zegarKopii.Interval = TimeSpan.FromMinutes(Ustawienia.KopiaCoMinut);
        // Removing the handler before adding it keeps repeated calls from stacking handlers;
        // removing one that is not attached does nothing.
        _zegarKopii.Tick -= OnZegarKopii;
        _zegarKopii.Tick += OnZegarKopii;
        _zegarKopii.Start();
    }

    /// <summary>
    /// Each tick tries a copy; the guards inside ZapiszKopieOdzyskiwania decide whether anything is
    /// written.
    /// </summary>
    private void OnZegarKopii(object? s, EventArgs e) => ZapiszKopieOdzyskiwania();

    /// <summary>Zapis kopii odzyskiwania projektu z niezapisanymi zmianami (plik projektu zostaje nietknięty).</summary>
    private void ZapiszKopieOdzyskiwania()
    {
        // No copy is written for a preview, while loading, or when there is nothing to save.
        if (!_projektAktywny || _tylkoPodglad || _wczytywanieProjektu || !JestCoZapisac()) return;
        try
        {
            Directory.CreateDirectory(KatalogKopii);
            // The same writer as a normal save is used, but aimed at the copy path; the project
            // path, the flags and the attachment state stay unchanged.
            new ZapisProjektu
            {
                okno = this, sciezka = PlikKopii, zrodlo = _sciezkaProjektu ?? "",
                zakres = _mapa.ZakresOpracowania is { } z ? new Projekt.Zakres(z.MinY, z.MaxY, z.MinX, z.MaxX) : null,
                uklad = UkladWarstwProjektu(),
            }.Zapisz();
            // The project path and the copy time go into the description read by
            // SprawdzKopieOdzyskiwania at the next start.
            File.WriteAllText(OpisKopii, (_sciezkaProjektu ?? "") + "\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            Dziennik.Zapisz("Kopia odzyskiwania: " + PlikKopii);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Diagnostyka.Loguj(ex, "Kopia odzyskiwania"); }
    }

    /// <summary>Usuwa kopię odzyskiwania (po zapisie albo porzuceniu zmian); zawsze true.</summary>
    private static bool UsunKopieOdzyskiwania()
    {
        try
        {
            // Each file is deleted only if it exists; failures are logged, not thrown.
            if (File.Exists(PlikKopii)) File.Delete(PlikKopii);
            if (File.Exists(OpisKopii)) File.Delete(OpisKopii);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Diagnostyka.Loguj(ex, "Kopia odzyskiwania — usunięcie"); }
        // Returning true lets the Nie zapisuj branch of MoznaPorzucicProjekt use this call as its
        // result.
        return true;
    }

    /// <summary>Przy starcie: kopia odzyskiwania po przerwanej pracy — propozycja przywrócenia.</summary>
    private async Task SprawdzKopieOdzyskiwania()
    {
        // With no copy file, start-up continues silently.
        if (!File.Exists(PlikKopii)) return;
        var opis = File.Exists(OpisKopii) ? File.ReadAllLines(OpisKopii) : [];
        // A missing or blank first line means the copy came from a project without a file.
        var zrodlo = opis.Length > 0 && opis[0].Trim().Length > 0 ? opis[0].Trim() : null;
        // Without a description, the copy file's last write time stands in for the copy time.
        var kiedy = opis.Length > 1 ? opis[1] : File.GetLastWriteTime(PlikKopii).ToString("yyyy-MM-dd HH:mm");
        int wybor = await new OknoWybor("Kopia odzyskiwania",
            $"Poprzednia praca nie została zamknięta zwyczajnie. Jest kopia odzyskiwania z {kiedy}" +
            (zrodlo is null ? " (projekt bez pliku)." : $" projektu {Path.GetFileName(zrodlo)}.") +
            "\n\nPrzywrócić niezapisane zmiany?",
            ["Przywróć", "Usuń kopię", "Później"]).Pokaz(this);
        // Usuń kopię deletes both files; Później or closing the dialog keeps them for the next
        // start.
        if (wybor == 1) { UsunKopieOdzyskiwania(); return; }
        if (wybor != 0) return;
        // The copy is loaded from a temporary file whose name carries the process id; the recovery
        // files stay in place until a save or discard deletes them.
        var tymczasowa = Path.Combine(Path.GetTempPath(), "DalviBex-odzyskany-" + Environment.ProcessId + Projekt.Rozszerzenie);
        File.Copy(PlikKopii, tymczasowa, true);
        // Loading goes through the normal path, including the open-marker check and the recent
        // list.
        await WczytajProjekt(tymczasowa);
        // If loading failed or was declined, the temporary path is not the project path, and the
        // restore stops here.
        if (!string.Equals(_sciezkaProjektu, tymczasowa, StringComparison.OrdinalIgnoreCase)) return;
        // Marker and recent entry on the temporary path are undone, because that path is not the
        // real project.
        ZnacznikOtwarcia.Zdejmij(tymczasowa);
        Ustawienia.DodajRecent(tymczasowa, usun: true);
        // Every attachment of the temporary file is copied into memory as pending, because the
        // project path changes below and the next save must still write them.
        foreach (var (nazwa, o) in Projekt.OdczytajZalaczniki(tymczasowa))
            if (Projekt.OdczytajZalacznik(tymczasowa, nazwa) is { } bajty)
            {
                _przejeteZalaczniki[nazwa] = bajty;
                _opisyZalacznikow[nazwa] = o;
            }
        // The original path is restored only if that file still exists; otherwise the project has
        // no file, and saving will ask for one.
        _sciezkaProjektu = zrodlo is not null && File.Exists(zrodlo) ? zrodlo : null;
        if (_sciezkaProjektu is { } s) ZnacznikOtwarcia.Zaloz(s);
        // The restored data differ from the original file, so the project is marked changed.
        _projektZmieniony = true;
        _status.Text = "Przywrócono kopię odzyskiwania" + (_sciezkaProjektu is { } p ? " projektu " + Path.GetFileName(p) : "") + " — zapisz projekt (F2).";
        AktualizujMenu();
        AktualizujTytul();
    }

    // ================================================================
    //  Właściwości, zakres projektu i zakres pracy
    // ================================================================

    /// <summary>Parametry projektu do okna właściwości.</summary>
    private IReadOnlyList<(string Nazwa, string Wartosc)> ParametryProjektu()
    {
        var wynik = new List<(string, string)>
        {
            ("Plik projektu", _sciezkaProjektu ?? "(jeszcze nie zapisany)"),
            ("Numer pracy", _obszar.NumerPracy ?? ""),
            ("Cel pracy", _obszar.CelPracy ?? ""),
            ("Data pomiaru", _obszar.DataPomiaru ?? ""),
            ("Działki pracy", _obszar.Dzialki ?? ""),
            ("Układ współrzędnych", OpisUkladu()),
        };
        // Each base line shows its name and number of active objects, plus its dataset identifier
        // when one is set.
        foreach (var b in _obszar.WczytaneBazy)
            wynik.Add(($"Baza {b}", $"{_obszar.Wczytana(b)!.Nazwa} — obiektów {_obszar.Sesja(b)!.Aktywne.Count()}" +
                (_obszar.IdentyfikatorZbioru(b) is { Length: > 0 } id ? $", zbiór {id}" : "")));
        wynik.Add(("Warstwy robocze", $"{_obszar.Robocza.Warstwy.Count} (figur {_obszar.Robocza.Warstwy.Sum(w => w.Featury.Count)})"));
        wynik.Add(("Kompozycje wydruku", KompozycjeProjektu.Lista.Count.ToString(CultureInfo.InvariantCulture)));
        // The contractor comes from the project's operator options when those were loaded with the
        // project, otherwise from the registration.
        wynik.Add(("Wykonawca", _operatZProjektu ? _opcjeOperatu.ProfilNazwa + " (z projektu)" : Rejestracja.Firma));
        return wynik;
    }

    /// <summary>Zestawienie dokumentów projektu według sekcji (grupa — liczba dokumentów).</summary>
    private IReadOnlyList<(string Nazwa, string Wartosc)> ZestawienieSekcje() =>
        DokumentyProjektu().GroupBy(d => GrupaRoli(d.Rola, d.Nazwa).Grupa)
            .OrderBy(g => g.Min(d => GrupaRoli(d.Rola, d.Nazwa).Numer))
            .Select(g => (g.Key, string.Join(", ", g.Select(d => Path.GetFileName(d.Nazwa)))))
            .ToList();

    /// <summary>Statystyka podglądu: pliki, obiekty według klas, warstwy.</summary>
    private string StatystykiProjektu()
    {
        var sb = new StringBuilder();
        // An empty workspace with no working data yields a fixed text.
        if (_obszar.Pusty && _obszar.Robocza.Puste) return "Brak danych.";
        foreach (var b in _obszar.WczytaneBazy)
        {
            var s = _obszar.Sesja(b)!;
            var obiekty = s.Aktywne.ToList();
            sb.AppendLine($"{b} — {s.Wczytana.Nazwa}: obiektów {obiekty.Count}");
            // Classes are listed from the most numerous down.
            foreach (var g in obiekty.GroupBy(o => o.NazwaKlasy).OrderByDescending(g => g.Count()))
                sb.AppendLine($"    {g.Key}: {g.Count()}");
            sb.AppendLine();
        }
        foreach (var w in _obszar.Robocza.Warstwy)
            sb.AppendLine($"Warstwa „{w.Nazwa}”: figur {w.Featury.Count}");
        if (_obszar.UkladEPSG != 0) sb.AppendLine().Append("Układ danych: ").AppendLine(OpisUkladu());
        return sb.ToString().TrimEnd();
    }

    /// <summary>Układ współrzędnych projektu (Opcje → Ogólne) — opis do wydruku i właściwości.</summary>
    private static string OpisUkladu()
    {
        int epsg = Ustawienia.UkladEPSG;
        // Codes 2176 to 2179 are PL-2000 zones numbered code − 2171; for example, 2178 is zone 7.
        // Code 2180 is PL-1992, and any other code is shown as is.
        return epsg is >= 2176 and <= 2179 ? $"PL-2000 strefa {epsg - 2171} (EPSG:{epsg})"
            : epsg == 2180 ? "PL-1992 (EPSG:2180)" : $"EPSG:{epsg}";
    }

    /// <summary>Wskazanie zakresu projektu prostokątem na mapie; null — porzucone.</summary>
    private Task<Obwiednia?> WskazZakresProstokatem()
    {
        // The completion source turns the map's finish and abandon events into a single awaitable
        // result.
        var wynik = new TaskCompletionSource<Obwiednia?>();
        void Gotowy(double minN, double maxN, double minE, double maxE) => Koniec(new Obwiednia(minN, maxN, minE, maxE));
        void Porzucony() => Koniec(null);
        // Both handlers are removed on the first event, so the task completes once; TrySetResult
        // ignores any later call.
        void Koniec(Obwiednia? o)
        {
            _mapa.ZakresOpracowaniaGotowy -= Gotowy;
            _mapa.ZakresOpracowaniaPorzucony -= Porzucony;
            wynik.TrySetResult(o);
        }
        _mapa.ZakresOpracowaniaGotowy += Gotowy;
        _mapa.ZakresOpracowaniaPorzucony += Porzucony;
        // The rectangle tool is switched on only after the handlers are attached, so no event can
        // be missed.
        _mapa.UstawNarzedzie(MapView.Narzedzie.ObwiedzProstakt);
        _status.Text = "Wskaż prostokąt zakresu projektu (Esc — rezygnacja).";
        _mapa.Focus();
        return wynik.Task;
    }

    /// <summary>Zakres wskazany bez danych GML: układ projektu ze strefy PL-2000 leżącej pod zakresem.</summary>
    private void UzgodnijUkladZeWskazanegoZakresu()
    {
        // A system is guessed only when the data carry none and a range exists; otherwise the
        // system display is just refreshed.
        if (_obszar.UkladEPSG != 0 || _mapa.ZakresOpracowania is not { } z) { OdswiezUklad(); return; }
        // Midpoint of the range's Y values, used as the easting.
        double e = (z.MinY + z.MaxY) / 2;
        // In PL-2000 the millions digit of the easting is the zone number. Example: e = 7,450,000
        // gives zone 7 and EPSG 2178. e = 550,000 gives zone 0, which falls in the 100,000 to
        // 900,000 band, so 2180 is used. Any other value gives 0 and leaves the settings alone.
        int strefa = (int)Math.Floor(e / 1_000_000);
        int epsg = strefa is >= 5 and <= 8 ? 2171 + strefa : e is > 100_000 and < 900_000 ? 2180 : 0;
        // The settings change only when a system was found and it differs from the current one;
        // the change is logged.
        if (epsg != 0 && epsg != Ustawienia.UkladEPSG)
        {
            Ustawienia.UstawUkladEPSG(epsg);
            Dziennik.Zapisz($"Układ projektu z zakresu: EPSG:{epsg}");
        }
        OdswiezUklad();
    }

    /// <summary>Figura staje się zakresem pracy geodezyjnej (warstwa „Zakres pracy”).</summary>
    private void UstawZakresPracy(WorkFeature f)
    {
        _obszar.ZapamietajRobocza(false);
        // The existing work-range layer is reused; a new one is created only when none exists.
        var w = _obszar.Robocza.Warstwy.FirstOrDefault(ZakresPracy.JestZakresem) ?? NowaWarstwaZakresu();
        w.Featury.Clear();
        // The layer's figures are replaced by a single polygon whose rings are copies of the
        // figure's point lists.
        w.Featury.Add(new WorkFeature { Rodzaj = RodzajFeatury.Wielokat, Pierscienie = f.ListyPunktow().Select(l => l.ToList()).ToList() });
        // Colour and width always come from the settings, whatever the source figure looked like.
        ZakresPracy.Ostyluj(w, Ustawienia.KolorZakresuPracy, Ustawienia.SzerokoscZakresuPracy);
        _obszar.ZapamietajRobocza(false);
        _mapa.OdswiezDaneWlasne();
        KolorDaneWlasne();
        _status.Text = "Figura ustawiona jako zakres pracy geodezyjnej.";
    }

    private WarstwaRobocza NowaWarstwaZakresu()
    {
        // The layer goes straight into the working layers, among the user's own data, without
        // descriptions.
        var w = new WarstwaRobocza { Nazwa = ZakresPracy.NazwaWarstwy, Grupa = GrupaWarstwy.DaneWlasne, Opisy = false };
        _obszar.Robocza.Warstwy.Add(w);
        return w;
    }

    /// <summary>
    /// Warstwa zakresu pracy w wyglądzie z ustawień; przy zakresie z działek (Opcje) jej obrys składa się z działek
    /// pracy EGiB. <paramref name="utworz"/> — założenie warstwy, gdy jej nie ma.
    /// </summary>
    private WarstwaRobocza? WarstwaZakresuPracy(bool utworz)
    {
        var w = _obszar.Robocza.Warstwy.FirstOrDefault(ZakresPracy.JestZakresem);
        // The outline is rebuilt from parcels only when the setting is on, EGiB is loaded and the
        // parcel list is not empty.
        if (Ustawienia.ZakresZDzialek && _obszar.Wczytana(Baza.EGiB) is { } egib && _obszar.Dzialki is { Length: > 0 } dzialki)
        {
            // The list is split on commas, semicolons, spaces and newlines; for example, 12/1,
            // 12/2;13 gives 12/1, 12/2 and 13.
            var ids = dzialki.Split([',', ';', ' ', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var wynik = ZakresZDzialek.Zbuduj(egib.Dokument, ids, Ustawienia.OdsuniecieZakresu);
            // The layer is replaced only when rings were built, and only if it exists or creation
            // was requested; otherwise the existing outline stays.
            if (wynik.Pierscienie.Count > 0 && (w is not null || utworz))
            {
                w ??= NowaWarstwaZakresu();
                w.Featury.Clear();
                w.Featury.Add(new WorkFeature { Rodzaj = RodzajFeatury.Wielokat, Pierscienie = wynik.Pierscienie });
                // Parcels missing from EGiB are reported, but the range is still built from the
                // rest.
                if (wynik.Brakujace.Count > 0)
                    _status.Text = "Zakres pracy bez działek spoza EGiB: " + string.Join(", ", wynik.Brakujace);
            }
            else if (wynik.Pierscienie.Count == 0) _status.Text = "Zakres pracy z działek: " + wynik.Powod;
        }
        // Null when no layer exists and none was created.
        if (w is null) return null;
        ZakresPracy.Ostyluj(w, Ustawienia.KolorZakresuPracy, Ustawienia.SzerokoscZakresuPracy);
        _mapa.OdswiezDaneWlasne();
        return w;
    }

    /// <summary>Pierścienie zakresu pracy do kontroli; null — zakresu nie ustawiono.</summary>
    private IReadOnlyList<List<Wspolrzedna>>? PierscienieZakresuPracy() =>
        ZakresPracy.Pierscienie(_obszar.Robocza.Warstwy) is { Count: > 0 } p ? p : null;

    private void UstawSkaleRedakcyjna(int skala)
    {
        // A scale of zero or less is ignored.
        if (skala <= 0) return;
        _mapa.SkalaRedakcyjna = skala;
        OdswiezSkale();
    }

    // ================================================================
    //  Tworzenie obiektów w projekcie: baza, identyfikator, kadr
    // ================================================================

    /// <summary>Czy można zacząć nową czynność na mapie: nie w podglądzie; trwająca czynność — po potwierdzeniu.</summary>
    private async Task<bool> WolnoZmienicTryb()
    {
        // A preview refuses every editing tool.
        if (_tylkoPodglad)
        {
            _status.Text = "Podgląd pliku — dane tylko do odczytu. Żeby je zmieniać, zrób z podglądu projekt.";
            Dzwiek.Blad();
            return false;
        }
        if (!_projektAktywny)
        {
            _status.Text = "Najpierw utwórz lub otwórz projekt (Plik → Nowy / Otwórz projekt).";
            return false;
        }
        // With no tool active, or only the measuring tool, a new action starts without asking.
        if (_mapa.AktualneNarzedzie is MapView.Narzedzie.Brak or MapView.Narzedzie.Pomiar) return true;
        // Any other active tool is stopped only after the user confirms.
        if (!await new OknoPotwierdzenie("Trwa inna czynność", "Przerwać bieżącą czynność na mapie?", "Przerwij", "Anuluj").Pokaz(this))
            return false;
        _mapa.UstawNarzedzie(MapView.Narzedzie.Brak);
        return true;
    }

    /// <summary>Zakłada pustą bazę GML dla obiektu o kodzie spoza wczytanych baz.</summary>
    private async Task<bool> ZalozPustaBaze(Baza baza, ObiektMapy kod)
    {
        if (!await new OknoPotwierdzenie("Brak bazy " + baza,
                $"Projekt nie ma bazy {baza}, do której należy {kod.Kod} {kod.Nazwa}.\n\nZałożyć pustą bazę {baza}? Trafi do projektu i do eksportu GML.",
                "Załóż", "Anuluj").Pokaz(this))
            return false;
        // The schema of the base supplies the prefix and namespace for the empty collection.
        var s = RejestrSchematow.DlaBazy(baza);
        // The collection declares the base's namespace, the same thing ZawieraPzgik checks to tell
        // PZGiK files apart, and holds no features.
        var gml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
            $"<gml:FeatureCollection xmlns:gml=\"http://www.opengis.net/gml/3.2\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" " +
            $"xmlns:{s.Prefiks}=\"{s.PrzestrzenNazw.NamespaceName}\" gml:id=\"DalviBex_{baza}\">\n</gml:FeatureCollection>\n";
        // The base gets a name made from the suggested project file name and the base; for
        // example, projekt_EGiB.gml when there is no work number.
        var wb = CzytnikGml.WczytajZTekstu(gml, _schematAtr, $"{NazwaPlikuProjektu()}_{baza}.gml", false);
        _obszar.Dodaj(wb);
        PilnujZmian(wb);
        _projektZmieniony = true;
        _mapa.Odswiez(baza);
        AktualizujMenu();
        _status.Text = $"Założono pustą bazę {baza}.";
        return true;
    }

    /// <summary>Baza ma identyfikator zbioru danych (przestrzeń nazw idIIP nowych obiektów) — z EZiUDP albo wpisany.</summary>
    private async Task<bool> UpewnijSieOIdentyfikator(Baza baza)
    {
        // An identifier that is already set returns at once, without asking.
        if (_obszar.IdentyfikatorZbioru(baza).Length > 0) return true;
        int wybor = await new OknoWybor("Identyfikator zbioru danych",
            $"Baza {baza} nie ma identyfikatora zbioru danych (idIIP), a nowe obiekty muszą go dostać.",
            ["Pobierz z EZiUDP", "Wpisz ręcznie", "Anuluj"]).Pokaz(this);
        // Fetching from EZiUDP applies every identifier returned, not only this base's. A null
        // result from the fetch leaves all identifiers unchanged.
        if (wybor == 0 && await PobierzIdentyfikatoryZEziudp() is { } ids)
            foreach (var (b, id) in ids) _obszar.UstawIdentyfikatorZbioru(b, id);
        else if (wybor == 1)
        {
            var okno = new OknoNazwa("Identyfikator zbioru " + baza, "Identyfikator zbioru danych (np. PL.PZGiK.339.EGiB):", "");
            if (await okno.Pokaz(this) && okno.Nazwa.Length > 0) _obszar.UstawIdentyfikatorZbioru(baza, okno.Nazwa);
        }
        // The final check decides, whatever path was taken; a cancel or an empty entry returns
        // false.
        if (_obszar.IdentyfikatorZbioru(baza).Length == 0) return false;
        _projektZmieniony = true;
        return true;
    }

    /// <summary>Plik → Identyfikatory zbiorów danych…: pobranie z EZiUDP i zapamiętanie w projekcie.</summary>
    private async void OnIdentyfikatoryZbiorow(object? sender, RoutedEventArgs e)
    {
        if (!_projektAktywny || _tylkoPodglad) { _status.Text = "Identyfikatory zbiorów należą do projektu — otwórz projekt."; return; }
        // A null or empty fetch result changes nothing.
        if (await PobierzIdentyfikatoryZEziudp() is not { Count: > 0 } ids) return;
        foreach (var (b, id) in ids) _obszar.UstawIdentyfikatorZbioru(b, id);
        _projektZmieniony = true;
        AktualizujTytul();
    }

    /// <summary>Klient EZiUDP i końcówki identyfikatorów baz (wiersze <c>EGiB=.EGIB</c> w <c>eziudp.txt</c>).</summary>
    private (KlientEziudp klient, Dictionary<Baza, string> sufiksy) KonfiguracjaEziudp()
    {
        // Built-in suffixes are used when the file is missing or silent about a base.
        var sufiksy = new Dictionary<Baza, string> { [Baza.EGiB] = ".EGIB", [Baza.GESUT] = ".GESUT", [Baza.BDOT] = ".BDOT500" };
        var plik = Path.Combine(AppContext.BaseDirectory, "Konfiguracja", "Uslugi", "eziudp.txt");
        try
        {
            // Each line of the form name=suffix overrides a default. The name is matched to Baza
            // without regard to case; lines without = or with an unknown name are ignored.
            if (File.Exists(plik))
                foreach (var linia in File.ReadLines(plik))
                    if (linia.Split('=', 2) is [var k, var v] && Enum.TryParse<Baza>(k.Trim(), true, out var b))
                        sufiksy[b] = v.Trim();
        }
        catch (IOException ex) { Diagnostyka.Loguj(ex, "eziudp.txt"); }
        // The client address always comes from the shared configuration, while the suffixes may
        // differ per installation.
        return (new KlientEziudp(KlientEziudp.AdresZKonfiguracji), sufiksy);
    }

    /// <summary>Mapa ma kadr, w którym można rysować: dane albo zakres projektu; bez nich — wskazanie zakresu.</summary>
    private async Task<bool> UpewnijSieOKadr()
    {
        // Data, own layers or a project range give the map somewhere to draw, but only if the
        // visible extent is also non-empty.
        bool maKadr = !_obszar.Pusty || _mapa.MaDaneWlasne || _mapa.ZakresOpracowania is not null;
        if (maKadr && !_mapa.WidocznyZakres().Pusta) return true;
        if (!await new OknoPotwierdzenie("Brak obszaru",
                "Projekt nie ma jeszcze danych ani zakresu — mapa nie wie, gdzie rysować.\n\nWskaż prostokątem zakres projektu.",
                "Wskaż", "Anuluj").Pokaz(this))
            return false;
        // Abandoning the rectangle returns false.
        if (await WskazZakresProstokatem() is not { } o) return false;
        UstawZakres(o);
        // UstawZakres may not set a range, so the map's range is checked again before the view is
        // fitted to it.
        if (_mapa.ZakresOpracowania is not { } z) return false;
        _mapa.DopasujDoProstokata(z.MinX, z.MaxX, z.MinY, z.MaxY);
        return true;
    }

    // ================================================================
    //  Opcje: dane pracy, obraz projektu, materiały, katalog warstw
    // ================================================================

    /// <summary>Dane pracy (numer, cel, działki) ze zgłoszenia pracy — podanego albo dołączonego do projektu (ODT).
    /// Wypełnia tylko pola puste.</summary>
    private void DanePracyZeZgloszenia(DaneZgloszenia? zgloszenie)
    {
        // Without a given notice, the first attached document with the notice role that is an ODT
        // file is read.
        if (zgloszenie is null)
        {
            var dok = DokumentyORolach(r => r == RolaZgloszenie).FirstOrDefault(d => OdczytZgloszeniaOdt.CzyOdt(d.Bajty));
            // When no such document exists, FirstOrDefault returns a default tuple with null
            // bytes, and nothing is filled.
            if (dok.Bajty is null) return;
            zgloszenie = OdczytZgloszeniaOdt.Odczytaj(dok.Bajty);
        }
        // Whitespace-only text counts as empty.
        static string? Puste(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
        if (Puste(_obszar.NumerPracy) is null && Puste(zgloszenie.Identyfikator) is { } id) _obszar.NumerPracy = id;
        if (Puste(_obszar.CelPracy) is null && Puste(zgloszenie.CelPracy) is { } cel) _obszar.CelPracy = cel;
        // Parcels are joined with a comma and space, which the parcel split in WarstwaZakresuPracy
        // accepts.
        if (Puste(_obszar.Dzialki) is null && zgloszenie.Dzialki.Count > 0) _obszar.Dzialki = string.Join(", ", zgloszenie.Dzialki);
    }

    /// <summary>Opis projektu w oknie opcji.</summary>
    private string OpisProjektuDoOpcji() =>
        !_projektAktywny || _tylkoPodglad ? "Brak otwartego projektu — dane pracy zapiszą się dopiero w projekcie."
        : (_sciezkaProjektu is { } s ? "Projekt: " + s : "Projekt jeszcze nie zapisany.") +
          $"\nBaz: {_obszar.LiczbaBaz}, warstw roboczych: {_obszar.Robocza.Warstwy.Count}, dokumentów: {DokumentyProjektu().Count}." +
          (_operatZProjektu ? $"\nDane wykonawcy z projektu: {_opcjeOperatu.ProfilNazwa}." : "");

    /// <summary>
    /// Pending bytes win; otherwise the image is read from the project file unless it was marked
    /// removed; otherwise null.
    /// </summary>
    private byte[]? BajtyObrazuProjektu() =>
        _przejeteZalaczniki.TryGetValue(WpisObrazuProjektu, out var b) ? b
        : _sciezkaProjektu is { } s && !_usunieteZalaczniki.Contains(WpisObrazuProjektu) ? Projekt.OdczytajZalacznik(s, WpisObrazuProjektu) : null;

    /// <summary>Obraz projektu do okna opcji; null — projekt go nie ma.</summary>
    private Bitmap? ObrazProjektuDoOpcji()
    {
        if (BajtyObrazuProjektu() is not { } bajty) return null;
        // Bytes that cannot be decoded as an image are logged and treated as no image.
        try { return new Bitmap(new MemoryStream(bajty)); }
        catch (Exception ex) { Diagnostyka.Loguj(ex, "Obraz projektu"); return null; }
    }

    /// <summary>Zmiana obrazu projektu: obraz PNG/JPEG z pliku staje się załącznikiem projektu.</summary>
    private async Task PokazObrazProjektu()
    {
        var pliki = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Obraz projektu", AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Obraz PNG lub JPEG") { Patterns = ["*.png", "*.jpg", "*.jpeg"] }],
        });
        if (pliki.Count == 0 || pliki[0].TryGetLocalPath() is not { Length: > 0 } sciezka) return;
        var bajty = await File.ReadAllBytesAsync(sciezka);
        // The image becomes a pending attachment, and any earlier removal is undone. JestCoZapisac
        // counts pending attachments, so the project becomes unsaved without setting
        // _projektZmieniony.
        _przejeteZalaczniki[WpisObrazuProjektu] = bajty;
        _usunieteZalaczniki.Remove(WpisObrazuProjektu);
        _opisyZalacznikow[WpisObrazuProjektu] = new Projekt.OpisZalacznika { Rola = RolaObrazuProjektu, Rozmiar = bajty.LongLength };
        _status.Text = "Obraz projektu zmieniony — zapisz projekt.";
    }

    /// <summary>Materiały zasobu projektu w folderze tymczasowym, otwartym w menedżerze plików.</summary>
    private async Task PokazMaterialy()
    {
        // Materials are picked by the group of their role alone.
        var materialy = DokumentyORolach(r => GrupaRoli(r, "").Grupa == GrupaMaterialy);
        if (materialy.Count == 0) { await PustyWykaz(GrupaMaterialy, "W projekcie nie ma jeszcze żadnych materiałów zasobu."); return; }
        // The temporary folder is named after the suggested project file name, so each project
        // gets its own folder.
        var katalog = Path.Combine(Path.GetTempPath(), "DalviBex", NazwaPlikuProjektu(), "Materialy");
        Directory.CreateDirectory(katalog);
        // Files are written under their plain names; files with the same name overwrite each other
        // in this folder.
        foreach (var (nazwa, _, bajty) in materialy)
            await File.WriteAllBytesAsync(Path.Combine(katalog, Path.GetFileName(nazwa)), bajty);
        OtworzWSystemie(katalog);
    }

    private void OtworzWSystemie(string sciezka)
    {
        // Shell execution lets the system open the path with its default application or file
        // manager; failures are logged and shown in the status line.
        try { Process.Start(new ProcessStartInfo(sciezka) { UseShellExecute = true }); }
        catch (Exception ex) { Diagnostyka.Loguj(ex, "Otwarcie " + sciezka); _status.Text = "Nie udało się otworzyć: " + sciezka; }
    }

    /// <summary>Plik katalogu warstw (.lay): <c>./Konfiguracja/Warstwy/DalviBex.lay</c>, a bez niego — z konfiguracji wbudowanej.</summary>
    private static string SciezkaLay()
    {
        // A layer catalogue in the current working directory takes precedence over the built-in
        // one.
        var bieg = Path.Combine(Directory.GetCurrentDirectory(), "Konfiguracja", "Warstwy", "DalviBex.lay");
        return File.Exists(bieg) ? bieg : Path.Combine(KatalogiAplikacji.KonfiguracjaWbudowana, "Warstwy", "DalviBex.lay");
    }

    private void ZastosujKatalogWarstw()
    {
        // Without a loaded catalogue, nothing changes.
        if (_katWarstw is null) return;
        _mapa.UstawKatalogWarstw(_katWarstw);
        _mapa.Przerysuj();
    }

    // ================================================================
    //  Dokumenty projektu
    // ================================================================

    /// <summary>Wszystkie dokumenty projektu (w pamięci i w pliku, bez usuniętych) z rolami.</summary>
    private List<(string Nazwa, string Rola, byte[] Bajty)> DokumentyProjektu() =>
        DokumentyORolach(r => r != RolaObrazuProjektu);

    /// <summary>Okno dokumentów projektu: dokumenty w sekcjach według ról, otwarcie, usunięcie i dodawanie.</summary>
    private async void OnDokumentyProjektu(object? sender, RoutedEventArgs e)
    {
        // Documents exist only in an editable project.
        if (!_projektAktywny || _tylkoPodglad) { _status.Text = "Dokumenty należą do projektu — otwórz projekt."; return; }
        // The follow-up action is cleared so that a leftover from an earlier dialog cannot run.
        _poZamknieciuDokumentow = null;
        // Passed to the window as a function so that the sections are rebuilt from the current
        // attachment state after each action.
        IReadOnlyList<OknoDokumentyProjektu.Sekcja> Sekcje()
        {
            var grupy = DokumentyProjektu().GroupBy(d => GrupaRoli(d.Rola, d.Nazwa).Grupa).ToDictionary(g => g.Key, g => g.ToList());
            // The materials section always exists, even when empty, so its add and mark buttons
            // are always shown.
            grupy.TryAdd(GrupaMaterialy, []);
            // Sections are ordered by the lowest group number of their documents; an empty section
            // counts as 1.
            return grupy.OrderBy(g => g.Value.Select(d => GrupaRoli(d.Rola, d.Nazwa).Numer).DefaultIfEmpty(1).Min())
                .Select(g => new OknoDokumentyProjektu.Sekcja(g.Key,
                g.Value.Select(d => new OknoDokumentyProjektu.Dokument(Path.GetFileName(d.Nazwa),
                    $"{OpisRoli(d.Rola, d.Nazwa)}, {d.Bajty.Length / 1024.0:0.#} kB",
                    () => OtworzDokument(d.Nazwa, d.Bajty), () => Task.FromResult(UsunDokument(d.Nazwa)))).ToList(),
                g.Key == GrupaMaterialy
                    ? [PrzyciskDodania("Dodaj materiał…", DodajMaterial), PrzyciskDodania("Oznacz materiał…", OznaczMaterial)]
                    : Array.Empty<OknoDokumentyProjektu.PrzyciskDodania>())).ToList();
        }
        // The window closes after an action whenever that action stored a follow-up.
        var okno = new OknoDokumentyProjektu(Sekcje) { ZamknijPoAkcji = () => _poZamknieciuDokumentow is not null };
        await okno.ShowDialog(this);
        AktualizujMenu();
        AktualizujTytul();
        // The follow-up is cleared before it runs, so it runs once, after the dialog has closed.
        if (_poZamknieciuDokumentow is { } dalej) { _poZamknieciuDokumentow = null; dalej(); }
    }

    private async Task OtworzDokument(string nazwa, byte[] bajty)
    {
        // Documents are written into the project's temporary folder under their plain names before
        // the system opens them.
        var katalog = Path.Combine(Path.GetTempPath(), "DalviBex", NazwaPlikuProjektu());
        Directory.CreateDirectory(katalog);
        var plik = Path.Combine(katalog, Path.GetFileName(nazwa));
        await File.WriteAllBytesAsync(plik, bajty);
        OtworzWSystemie(plik);
    }

    private bool UsunDokument(string nazwa)
    {
        // A pending copy is simply dropped. When the project has a file, the name is also recorded
        // so the next save leaves it out.
        _przejeteZalaczniki.Remove(nazwa);
        _opisyZalacznikow.Remove(nazwa);
        if (_sciezkaProjektu is not null) _usunieteZalaczniki.Add(nazwa);
        _status.Text = Path.GetFileName(nazwa) + " usunięty z projektu — zapisz projekt.";
        // Always true, which the documents window receives as the result of the delete.
        return true;
    }

    /// <summary>Operat → składniki: które puste sekcje operatu widać w menu „Operat”.</summary>
    private async Task ZarzadzajSkladnikami()
    {
        var ukryte = Ustawienia.UkryteSkladnikiOperatu;
        var dokumenty = DokumentyProjektu();
        // For each operator section, the number of documents with its role is counted, and the
        // section is shown unless its role is hidden.
        var pozycje = SekcjeOperatu.Wszystkie.Select(s => new OknoSkladnikiOperatu.Pozycja(s.Rola, s.Nazwa,
            dokumenty.Count(d => d.Rola == s.Rola), !ukryte.Contains(s.Rola), s.Podstawa)).ToList();
        var okno = new OknoSkladnikiOperatu(pozycje);
        // Cancelling leaves the settings and the menu unchanged.
        if (!await okno.Pokaz(this)) return;
        Ustawienia.UstawUkryteSkladnikiOperatu(okno.Ukryte);
        // The Operat menu is rebuilt so the new visibility takes effect at once.
        ZbudujMenuOperatu();
        _status.Text = okno.Ukryte.Count == 0 ? "Wszystkie składniki operatu widoczne w menu." : $"Ukryte składniki operatu: {okno.Ukryte.Count}.";
    }

    // ================================================================
    //  Wydania programu
    // ================================================================

    /// <summary>Sprawdza, czy jest nowsze wydanie; <paramref name="ciche"/> — raz dziennie i bez komunikatu.</summary>
    private async void SprawdzWydanie(bool ciche)
    {
        var nasz = OknoOProgramie.NumerWydania();
        // A quiet check goes through Sprawdz; an explicit one goes through SprawdzTeraz.
        var wynik = ciche ? await SprawdzenieWydania.Sprawdz(nasz) : await SprawdzenieWydania.SprawdzTeraz(nasz);
        _jestNowszeWydanie = wynik.Stan == SprawdzenieWydania.Stan.JestNowsze;
        // The dot is looked up by name; if it is missing, only the field and the status line are
        // updated.
        if (this.FindControl<Avalonia.Controls.Shapes.Ellipse>("KropkaWydania") is { } kropka)
        {
            kropka.IsVisible = _jestNowszeWydanie;
            // The tooltip is set only when the page gave a version number.
            if (wynik.NumerZeStrony is { } numer) ToolTip.SetTip(kropka, $"Jest nowsze wydanie programu: {numer} (masz {nasz}).");
        }
        // Only an explicit check reports in the status line; any state other than newer or latest
        // reads as a failed check.
        if (!ciche)
            _status.Text = wynik.Stan switch
            {
                SprawdzenieWydania.Stan.JestNowsze => $"Jest nowsze wydanie programu: {wynik.NumerZeStrony} (masz {nasz}).",
                SprawdzenieWydania.Stan.Najnowsze => $"Masz najnowsze wydanie programu ({nasz}).",
                _ => "Nie udało się sprawdzić wydań programu.",
            };
    }
}
