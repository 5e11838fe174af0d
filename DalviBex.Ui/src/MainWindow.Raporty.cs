/*
 * Builds the main window's reports as PDF bytes: lists of parcel boundary points, lists of
 * coordinates of survey details, a list of changes to registry data and a land-register extract,
 * plus two database checks. The report methods collect objects from the sessions of the loaded
 * bases, lay them out on A4 StronaPdf pages in millimetres and join them with RendererPdf.ZlozPdf.
 * Each result is then either attached to the project or saved through a picker. Attaching goes
 * through DolaczWykazDoProjektu and DolaczDoOperatu, which update the shared attachment
 * dictionaries and the work-changed flag. Saving goes through ZapiszDoPliku and then
 * PokazWykazPoZapisie. The checks open OknoKontroli with callbacks that select the object behind a
 * chosen defect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Raporty (menu „Raporty”): wykazy punktów granicznych, szczegółów, właścicieli, wypis; pieczątki i logo
/// wykazów, zapis wykazu do pliku i dołączanie go do dokumentów projektu; kompleksowa kontrola bazy.
/// </summary>
public partial class MainWindow
{
    // ---------- logo i pieczątki ----------

    /// <summary>Logo wykazów z pliku wskazanego w ustawieniach; null — bez logo.</summary>
    private ObrazPdf? LogoZKonfiguracji() => Ustawienia.LogoPlik is { Length: > 0 } plik ? ObrazPdf.ZPliku(plik) : null;

    /// <summary>Wysokość logo na wykazach [mm].</summary>
    private static double WysokoscLogo() => Ustawienia.LogoWysokoscMm;

    /// <summary>Pieczątki osoby: wiersze pieczątki wykonawcy (firma, adres) i geodety (imię i nazwisko, uprawnienia).</summary>
    private (IReadOnlyList<string>? Firma, IReadOnlyList<string>? Geodeta) PieczatkaOsoby(OsobaWykonawcy osoba)
    {
        // Company name and address, each trimmed, with blank values dropped, so a stamp never
        // carries empty lines.
        var firma = new[] { _opcjeOperatu.Firma, _opcjeOperatu.Adres }.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).ToList();
        var geodeta = new List<string>();
        if (osoba.ImieNazwisko.Trim().Length > 0) geodeta.Add(osoba.ImieNazwisko.Trim());
        // Licence numbers get a fixed "upr. zaw. nr" prefix, so the surveyor's stamp reads name,
        // then licence.
        if (osoba.Uprawnienia.Trim().Length > 0) geodeta.Add("upr. zaw. nr " + osoba.Uprawnienia.Trim());
        // Either part is null when it has no lines, so callers can leave that stamp out entirely.
        return (firma.Count > 0 ? firma : null, geodeta.Count > 0 ? geodeta : null);
    }

    /// <summary>Pieczątki wydruku: wykonawcy z opcji operatu i kierownika prac (albo osoby z pola „osoba”).</summary>
    private (IReadOnlyList<string>? Firma, IReadOnlyList<string>? Geodeta) Pieczatka(Dictionary<string, string> pola)
    {
        // The "osoba" field picks a person by trimmed name, case-insensitively in the current
        // culture; a blank field or an unmatched name gives null here.
        var osoba = pola.TryGetValue("osoba", out var kto) && kto.Trim().Length > 0
            ? _opcjeOperatu.Osoby.FirstOrDefault(o => string.Equals(o.ImieNazwisko.Trim(), kto.Trim(), StringComparison.CurrentCultureIgnoreCase))
            : null;
        // Falls back to the head of works when no person was named or matched.
        osoba ??= _opcjeOperatu.KierownikPrac;
        if (osoba != null) return PieczatkaOsoby(osoba);
        // Used only when neither a named person nor a head of works exists: a company stamp only,
        // with no surveyor stamp.
        var firma = new[] { _opcjeOperatu.Firma, _opcjeOperatu.Adres }.Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
        return (firma.Count > 0 ? firma : null, null);
    }

    /// <summary>Osoby z opcji operatu z kierownikiem prac na czele.</summary>
    private List<OsobaWykonawcy> OsobyKierownikNaCzele()
    {
        // People with a blank name are skipped, because they could not fill a stamp or a list
        // entry.
        var osoby = _opcjeOperatu.Osoby.Where(o => o.ImieNazwisko.Trim().Length > 0).ToList();
        if (_opcjeOperatu.KierownikPrac is { } kier)
        {
            int i = osoby.FindIndex(new WyborKierownika { kier = kier }.JestKierownikiem);
            // Moves the head of works to the front only when found at index 1 or later; at index 0
            // nothing changes, and at -1 (not in the list) the head of works is not added.
            if (i > 0) { osoby.RemoveAt(i); osoby.Insert(0, kier); }
        }
        return osoby;
    }

    /// <summary>Wybór geodety, którego pieczątka stanie na wykazie; null — bez pieczątki (także po „Anuluj”).</summary>
    private async Task<OsobaWykonawcy?> WybierzGeodete(string tytul)
    {
        var osoby = OsobyKierownikNaCzele();
        // With nobody to choose from, no dialog opens and the list gets no surveyor stamp.
        if (osoby.Count == 0) return null;
        // The extra "no stamp" option sits at index osoby.Count, so picking it falls outside the
        // people range and becomes null below.
        var sposoby = osoby.Select(o => o.ImieNazwisko.Trim() + (o.Uprawnienia.Trim().Length > 0 ? $" (upr. {o.Uprawnienia.Trim()})" : ""))
            .Append("Bez pieczątki geodety").ToArray();
        int wybor = await new OknoWybor(tytul, "Czyja pieczątka ma stanąć na wykazie?", sposoby).Pokaz(this);
        // The option index maps straight onto osoby. For example, with two people, 0 or 1 selects
        // a person, while 2 ("no stamp") or a negative result both give null.
        return wybor >= 0 && wybor < osoby.Count ? osoby[wybor] : null;
    }

    /// <summary>Okno wykazu punktów granicznych: pieczątka geodety, zakres (zmienione działki albo punkty bloku)
    /// i poprawki pozycji przed wydrukiem. Null — anulowano.</summary>
    private async Task<(OsobaWykonawcy? Osoba, bool DlaBloku, bool Edytuj)?> WybierzOsobeIZakresWykazu(string tytul, int ilePunktowBloku)
    {
        var osoby = OsobyKierownikNaCzele();
        // Index 0 is the "no stamp" placeholder, so person k is at index k + 1.
        var osoba = new ComboBox
        {
            ItemsSource = osoby.Select(o => o.ImieNazwisko.Trim()).Prepend("(bez pieczątki geodety)").ToList(),
            SelectedIndex = osoby.Count > 0 ? 1 : 0, MinWidth = 260,
        };
        var wszystkie = new RadioButton { GroupName = "zakres", Content = "punkty działek zmienionych w tej pracy", IsChecked = true };
        // The block option is disabled when the block has no boundary points, so DlaBloku can only
        // come back true when ilePunktowBloku > 0.
        var blok = new RadioButton
        {
            GroupName = "zakres", IsEnabled = ilePunktowBloku > 0,
            Content = ilePunktowBloku > 0 ? $"punkty graniczne z bloku ({ilePunktowBloku})" : "w bloku nie ma punktów granicznych",
        };
        var edytuj = new CheckBox { Content = "Popraw pozycje wykazu przed wydrukiem" };
        var okno = new Window
        {
            Title = tytul, Width = 480, SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        okno.Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 10,
            Children =
            {
                Widzety.Formularz(("Pieczątka geodety", osoba)),
                new TextBlock { Text = "Zakres wykazu", FontWeight = Avalonia.Media.FontWeight.SemiBold },
                wszystkie, blok, edytuj,
                Widzety.OkAnuluj(okno, null, "Utwórz wykaz"),
            },
        };
        // A false dialog result means the user cancelled; the caller receives null rather than a
        // tuple.
        if (!await okno.ShowDialog<bool>(this)) return null;
        // Undoes the placeholder offset. For example, SelectedIndex 1 gives i = 0, the first
        // person, and the placeholder gives -1, which means no stamp.
        int i = osoba.SelectedIndex - 1;
        return (i >= 0 && i < osoby.Count ? osoby[i] : null, blok.IsChecked == true, edytuj.IsChecked == true);
    }

    // ---------- zapis i dołączanie wykazów ----------

    /// <summary>Zapis bajtów do pliku wskazanego w oknie zapisu; błąd — komunikat na pasku i false.</summary>
    private async Task<bool> ZapiszDoPliku(IStorageFile plik, byte[] bajty)
    {
        try
        {
            // Writes through the storage abstraction, so the picked file need not have a local
            // path.
            await using var s = await plik.OpenWriteAsync();
            // Truncates the stream first, so overwriting a longer existing file leaves no old
            // bytes after the new content.
            s.SetLength(0);
            await s.WriteAsync(bajty);
            return true;
        }
        catch (Exception ex)
        {
            // Any failure is logged, reported on the status bar with a sound and turned into
            // false; callers then skip opening the file and the success message.
            Diagnostyka.Loguj(ex, "Zapis wykazu");
            _status.Text = $"Nie udało się zapisać {plik.Name}: {ex.Message}";
            Dzwiek.Blad();
            return false;
        }
    }

    /// <summary>Otwiera zapisany wykaz w przeglądarce PDF systemu.</summary>
    private void PokazWykazPoZapisie(IStorageFile plik)
    {
        // Storage items without a local path are not opened at all.
        if (plik.TryGetLocalPath() is not { Length: > 0 } sciezka) return;
        // UseShellExecute hands the path to the system's default application for the file type;
        // failures are only logged.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sciezka) { UseShellExecute = true }); }
        catch (Exception ex) { Diagnostyka.Loguj(ex, "Otwarcie wykazu"); }
    }

    /// <summary>Pytanie, czy dołączyć wykaz do dokumentów projektu (tylko przy otwartym projekcie).</summary>
    private async Task<bool> PytajODolaczenieDoProjektu(string opis, string rola)
    {
        // Without an active project, or in read-only preview, there is no question and the answer
        // is no.
        if (!_projektAktywny || _tylkoPodglad) return false;
        // The role is looked up only to name the target section in the question; an unknown role
        // still gets a plain question.
        var sekcja = SekcjeOperatu.PoRoli(rola);
        return await new OknoPotwierdzenie("Dołączyć do projektu?",
            $"Dołączyć {opis} do dokumentów projektu" + (sekcja != null ? $" — do sekcji operatu „{sekcja.Nazwa}”?" : "?") +
            "\n\nWykaz zostanie też zapisany do wskazanego pliku.", "Dołącz", "Nie", true).Pokaz(this);
    }

    /// <summary>Dołącza wykaz do dokumentów projektu — do katalogu sekcji operatu o roli <paramref name="rola"/>, z tytułem.</summary>
    private void DolaczWykazDoProjektu(string nazwaPliku, byte[] bajty, string rola, string opis)
    {
        // The entry name is the role's section directory followed by the file name; an unknown
        // role leaves the bare file name.
        var wpis = (SekcjeOperatu.PoRoli(rola)?.Katalog ?? "") + nazwaPliku;
        DolaczDoOperatu(wpis, bajty, rola);
        // This relies on DolaczDoOperatu having just created the description under the same key;
        // the title is set afterwards because that call replaces the description.
        _opisyZalacznikow[wpis].Tytul = opis;
    }

    /// <summary>Dołącza dokument do projektu pod nazwą wpisu <paramref name="wpis"/> z rolą; zastępuje wpis o tej nazwie.
    /// Trafia do pliku projektu przy jego zapisie.</summary>
    private void DolaczDoOperatu(string wpis, byte[] bajty, string rola)
    {
        // Overwrites any earlier bytes under the same entry name.
        _przejeteZalaczniki[wpis] = bajty;
        // Clears an earlier deletion mark, so re-attaching a removed entry is not dropped when the
        // project is saved.
        _usunieteZalaczniki.Remove(wpis);
        // Builds a fresh description, so an earlier title or other metadata for this entry is
        // discarded.
        _opisyZalacznikow[wpis] = new Projekt.OpisZalacznika
        {
            Rola = rola, Rozmiar = bajty.LongLength,
            Strony = CzyPdf(bajty) ? System.Text.RegularExpressions.Regex.Matches(System.Text.Encoding.Latin1.GetString(bajty), @"/Type\s*/Page[^s]").Count : null,
        };
        // Marks the work attributes as changed so the attachment is written at the next project
        // save.
        _atrybutyPracyZmienione = true;
    }

    // ---------- wykaz punktów granicznych ----------

    /// <summary>Kontekst wykazu punktów granicznych bazy EGiB (graf wersji, sesja, numer zgłoszenia).</summary>
    private ZrodloWykazuPunktow? KontekstWykazuPunktow(string nr)
    {
        // Both the EGiB session and the loaded EGiB base are required; without either, callers
        // fall back to building a list with no context.
        var sesja = _obszar.Sesja(Baza.EGiB);
        var wb = _obszar.Wczytana(Baza.EGiB);
        // Block object ids are copied into an ordinal set, so lookups by GML id are exact and
        // case-sensitive.
        return sesja == null || wb == null ? null
            : new ZrodloWykazuPunktow { sesja = sesja, wb = wb, nr = nr, idBlokuPkt = _mapa.BlokGmlId.ToHashSet(StringComparer.Ordinal) };
    }

    /// <summary>Dopisuje punkty graniczne działki nowej albo zmienionej w tej pracy (z jej odnośników punktGranicyDzialki).</summary>
    private void DopiszPunktyZmian(ObiektGml dzialka, Dictionary<string, ObiektGml> wszystkie)
    {
        // An empty application number is enough here, because the context is used only to test the
        // parcel and collect its points, not to print.
        if (KontekstWykazuPunktow("") is not { } k || !k.JestDzialkaNowa(dzialka)) return;
        k.ZbierzPunktyGraniczne(dzialka, wszystkie);
    }

    /// <summary>Część wykazu punktów granicznych; <paramref name="czerwone"/> — wszystkie dane na czerwono (punkty nowe),
    /// inaczej na czerwono tylko dane zmienione względem poprzedniej wersji punktu.</summary>
    private WykazPunktow.Dokument ZbudujTabele(List<ObiektGml> punkty, string tytul, string nr, bool czerwone)
        => KontekstWykazuPunktow(nr)?.ZbudujDokument(punkty, tytul, czerwone)
           ?? WykazPunktow.Zbuduj(punkty, nr, czerwone);

    /// <summary>Klucz porządku podpowiedzi: wpis „brak danych” (w nawiasach ostrych) idzie na koniec.</summary>
    private static bool PodpowiedzNaKoniec(string wartosc) => wartosc.TrimStart().StartsWith('<');

    // ---------- wykaz szczegółów ----------

    /// <summary>
    /// Wykaz współrzędnych punktów szczegółów terenowych: wierzchołki obiektów nowych i zmienionych w tej pracy
    /// (wszystkie bazy), do pliku PDF albo do sekcji operatu „Wykazy współrzędnych punktów szczegółów terenowych”.
    /// </summary>
    private async Task<bool> WykazSzczegolowZDanych(bool doOperatu)
    {
        const string tytul = "Wykaz współrzędnych punktów szczegółów terenowych";
        // Rows keep their collection order: numbered points first, then other vertices, grouped by
        // base and class.
        var wiersze = new List<(string Nr, Wspolrzedna W, string Obiekt)>();
        // Seen positions as X and Y rounded to centimetres; height is ignored, so two points
        // differing only in H count as one.
        var byly = new HashSet<(long, long)>();
        foreach (var b in _obszar.WczytaneBazy)
        {
            if (_obszar.Sesja(b) is not { } sesja) continue;
            // Only objects with their own ids or with a closed predecessor in the version graph
            // are included, so unchanged data never appears on the list.
            foreach (var o in sesja.Aktywne.Where(o => MennicaWersji.Wlasny(o.Id.LokalnyId) || sesja.Graf.MaZamknietegoPoprzednika(o))
                         .OrderBy(o => o.Atrybut("idPunktu") == null && o.Atrybut("numer") == null)   // punkty z numerem przed wierzchołkami
                         .ThenBy(o => o.NazwaKlasy, StringComparer.Ordinal))
            {
                // Objects without idPunktu or numer (plain vertices) get an empty number column.
                string nr = o.Atrybut("idPunktu") ?? o.Atrybut("numer") ?? "";
                foreach (var w in ParserGeometrii.WspolrzedneZ(o.Element))
                    if (byly.Add(((long)Math.Round(w.X * 100), (long)Math.Round(w.Y * 100))))
                        wiersze.Add((nr, w, OpisKlasy(o) is { Length: > 0 } k ? k : o.NazwaKlasy));
            }
        }
        // Produces no empty PDF: the user gets the empty-list notice instead and the method
        // reports false.
        if (wiersze.Count == 0)
        {
            await PustyWykaz(tytul, "W danych nie ma obiektów nowych ani zmienionych w tej pracy — nie ma punktów do wykazu.");
            return false;
        }
        var bajty = PdfWykazuSzczegolow(tytul, wiersze);
        // The coordinates-list section is assumed to exist, hence the null-forgiving operator.
        var sekcja = SekcjeOperatu.PoRoli(SekcjeOperatu.RolaWykazuWspolrzednych)!;
        if (doOperatu)
        {
            DolaczWykazDoProjektu("wykaz-wspolrzednych-szczegolow.pdf", bajty, sekcja.Rola, tytul);
            _status.Text = $"{tytul} dołączony do operatu — punktów {wiersze.Count}. Zapisz projekt.";
            return true;
        }
        var plik = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Zapisz wykaz szczegółów", DefaultExtension = "pdf",
            SuggestedFileName = ("wykaz-szczegolow-" + _obszar.NumerPracyLubNazwa + ".pdf").Replace('/', '_'),
            FileTypeChoices = new[] { new FilePickerFileType("Dokument PDF") { Patterns = new[] { "*.pdf" } } },
        });
        // A cancelled picker and a failed write both end with false and no viewer.
        if (plik == null || !await ZapiszDoPliku(plik, bajty)) return false;
        PokazWykazPoZapisie(plik);
        _status.Text = $"Wykaz szczegółów zapisany: {plik.Name} — punktów {wiersze.Count}.";
        return true;
    }

    /// <summary>
    /// Lays out the coordinate rows on A4 pages (210 × 297 mm) with columns at fixed millimetre
    /// positions and returns the finished PDF without a logo. The first page carries the
    /// application number and the title; each page repeats the column header.
    /// </summary>
    private byte[] PdfWykazuSzczegolow(string tytul, List<(string Nr, Wspolrzedna W, string Obiekt)> wiersze)
    {
        var ic = CultureInfo.InvariantCulture;
        var strony = new List<StronaPdf>();
        // Strona(true) below assigns s before any use; the local functions share s and y as the
        // current page and the current line position.
        StronaPdf s = null!;
        double y = 0;
        void Naglowek()
        {
            s.Tekst("Lp.", 17, y, 8, true); s.Tekst("Numer", 27, y, 8, true);
            s.TekstDoPrawej("X", 92, y, 8, true); s.TekstDoPrawej("Y", 118, y, 8, true); s.TekstDoPrawej("H", 136, y, 8, true);
            s.Tekst("Obiekt", 140, y, 8, true);
            // The header takes 6.5 mm: a 2 mm drop to the rule, then 4.5 mm to the first row.
            y += 2; s.Linia(17, y, 193, y, 0.3); y += 4.5;
        }
        void Strona(bool pierwsza)
        {
            // Continuation pages start at y 18; the first page moves down to 34 below its title
            // block.
            s = new StronaPdf(210, 297); strony.Add(s); y = 18;
            if (pierwsza)
            {
                const string idP = "Identyfikator zgłoszenia pracy geodezyjnej: ";
                var nr = _obszar.NumerPracy ?? "";
                // The application number pair is right-aligned to the 193 mm margin by subtracting
                // its measured width from that edge.
                s.Para(idP, nr, 193 - StronaPdf.SzerokoscPary(idP, nr, 9), 14, 9);
                s.TekstSrodek(tytul.ToUpper(CultureInfo.CurrentCulture), 17, 193, 24, 11, pogrubiony: true);
                y = 34;
            }
            Naglowek();
        }
        Strona(true);
        int lp = 1;
        foreach (var (nr, w, obiekt) in wiersze)
        {
            // The page break is checked before each row. For example, the first page's rows start
            // at 40.5 and step by 4.4, so 53 rows fit (the last at 269.3); continuation pages
            // start at 24.5 and fit 56.
            if (y > 270) Strona(false);
            s.Tekst(lp++ + ".", 17, y, 8.5); s.Tekst(nr, 27, y, 8.5);
            s.TekstDoPrawej(w.X.ToString("0.00", ic), 92, y, 8.5); s.TekstDoPrawej(w.Y.ToString("0.00", ic), 118, y, 8.5);
            // The H column stays blank for points without a height.
            if (w.H is { } h) s.TekstDoPrawej(h.ToString("0.00", ic), 136, y, 8.5);
            s.Tekst(Skroc(obiekt, 40), 140, y, 8.5);
            y += 4.4;
        }
        // "Page i of n" is added only for multi-page lists, after all pages exist so n is known.
        if (strony.Count > 1)
            for (int i = 0; i < strony.Count; i++) strony[i].TekstDoPrawej($"Strona {i + 1} z {strony.Count}", 193, 283, 8);
        return RendererPdf.ZlozPdf(strony.Select(x => x.Tresc).ToList(), tytul: tytul, logo: null);
    }

    // ---------- wykaz zmian danych ewidencyjnych ----------

    /// <summary>
    /// Wykaz zmian danych ewidencyjnych: działki nowe, zmienione (z nazwami zmienionych danych) i wykreślone w tej pracy
    /// (<see cref="WykryjZmianyDzialek"/>), do pliku PDF albo do sekcji operatu „Wykaz zmian danych ewidencyjnych”.
    /// </summary>
    private async Task<bool> WykazZmianEwidencyjnych(bool doOperatu)
    {
        const string tytul = "Wykaz zmian danych ewidencyjnych";
        // Both the EGiB session and the loaded base are needed to detect parcel changes.
        if (_obszar.Sesja(Baza.EGiB) is not { } sesja || _obszar.Wczytana(Baza.EGiB) is not { } wb)
        { _status.Text = "Baza EGiB nie jest wczytana."; Dzwiek.Blad(); return false; }
        // A null result from change detection ends the report quietly with false; no notice is
        // shown here.
        if (WykryjZmianyDzialek(sesja, wb) is not { } zmiany) return false;
        if (zmiany.Count == 0) { await PustyWykaz(tytul, "W działkach EGiB nie zaszły zmiany w tej pracy."); return false; }
        var ic = CultureInfo.InvariantCulture;
        var strony = new List<StronaPdf>();
        StronaPdf s = null!;
        double y = 0;
        void Strona()
        {
            s = new StronaPdf(210, 297); strony.Add(s);
            // Strona adds the page before this test, so a count of 1 means the first page, which
            // gets the title block.
            if (strony.Count == 1)
            {
                const string idP = "Identyfikator zgłoszenia pracy geodezyjnej: ";
                var nr = _obszar.NumerPracy ?? "";
                s.Para(idP, nr, 193 - StronaPdf.SzerokoscPary(idP, nr, 9), 14, 9);
                s.TekstSrodek(tytul.ToUpper(CultureInfo.CurrentCulture), 17, 193, 24, 11, pogrubiony: true);
                y = 34;
            }
            else y = 18;
            s.Tekst("Lp.", 17, y, 8, true); s.Tekst("Działka", 27, y, 8, true); s.Tekst("Zmiana", 75, y, 8, true);
            s.Tekst("Pole ewid. [ha]", 100, y, 8, true); s.Tekst("Zmienione dane", 128, y, 8, true);
            y += 2; s.Linia(17, y, 193, y, 0.3); y += 4.5;
        }
        Strona();
        int lp = 1;
        // Sorts by change state, then by parcel id with ordinal comparison, so each kind of change
        // forms one block.
        foreach (var z in zmiany.OrderBy(z => z.Stan).ThenBy(z => z.Obiekt.Atrybut("idDzialki"), StringComparer.Ordinal))
        {
            // The names of the changed fields are joined and wrapped into lines for the last
            // column; each line takes 4.4 mm.
            var pola = WykazPunktow.Lam(string.Join(", ", z.Pola), 65, 8);
            // Breaks the page if the whole wrapped row would pass 270 mm, so a row's lines never
            // split across pages. For example, a 3-line row needs 13.2 mm.
            if (y + 4.4 * Math.Max(1, pola.Count) > 270) Strona();
            s.Tekst(lp++ + ".", 17, y, 8.5);
            // Falls back to the GML id when a parcel has no idDzialki.
            s.Tekst(Skroc(z.Obiekt.Atrybut("idDzialki") ?? z.Obiekt.GmlId, 30), 27, y, 8.5);
            s.Tekst(z.Stan switch { StanZmiany.Nowy => "nowa", StanZmiany.Usuniety => "wykreślona", _ => "zmieniona" }, 75, y, 8.5);
            s.Tekst(z.Obiekt.Atrybut("poleEwidencyjne") ?? "", 100, y, 8.5);
            // DefaultIfEmpty yields one blank line when no fields are listed, so y still advances
            // by a row.
            foreach (var w in pola.DefaultIfEmpty("")) { s.Tekst(w, 128, y, 8); y += 4.4; }
        }
        if (strony.Count > 1)
            for (int i = 0; i < strony.Count; i++) strony[i].TekstDoPrawej($"Strona {i + 1} z {strony.Count}", 193, 283, 8);
        var bajty = RendererPdf.ZlozPdf(strony.Select(x => x.Tresc).ToList(), tytul: tytul);
        // The summary goes to the status bar in both branches, attached or saved.
        string podsumowanie = $"nowych {zmiany.Count(z => z.Stan == StanZmiany.Nowy)}, zmienionych {zmiany.Count(z => z.Stan == StanZmiany.Zmieniony)}, " +
                              $"wykreślonych {zmiany.Count(z => z.Stan == StanZmiany.Usuniety)}";
        if (doOperatu)
        {
            DolaczWykazDoProjektu("wykaz-zmian-danych-ewidencyjnych.pdf", bajty, SekcjeOperatu.RolaWykazuZmian, tytul);
            _status.Text = $"{tytul} dołączony do operatu — {podsumowanie}. Zapisz projekt.";
            return true;
        }
        var plik = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Zapisz wykaz zmian danych ewidencyjnych", DefaultExtension = "pdf",
            SuggestedFileName = ("wykaz-zmian-ewidencyjnych-" + _obszar.NumerPracyLubNazwa + ".pdf").Replace('/', '_'),
            FileTypeChoices = new[] { new FilePickerFileType("Dokument PDF") { Patterns = new[] { "*.pdf" } } },
        });
        if (plik == null || !await ZapiszDoPliku(plik, bajty)) return false;
        PokazWykazPoZapisie(plik);
        _status.Text = $"{tytul} zapisany: {plik.Name} — {podsumowanie}.";
        return true;
    }

    /// <summary>Menu „Raporty → Wykaz zmian danych ewidencyjnych…”.</summary>
    private async void OnRaportZmianEwidencyjnych(object? sender, RoutedEventArgs e) => await WykazZmianEwidencyjnych(false);

    // ---------- wypis ----------

    /// <summary>Wypis z rejestru gruntów dla działki: jej jednostka rejestrowa z właścicielami i władającymi (PDF).</summary>
    private async void PokazWypis(ObiektGml dzialka)
    {
        const string tytul = "Wypis z rejestru gruntów";
        // Limits the owners list to this one parcel, grouped by parcels, across all active
        // objects.
        var dok = WykazWlascicieli.Zbuduj(_obszar.WszystkieAktywne, new HashSet<string> { dzialka.GmlId }, _obszar.NumerPracy ?? "",
            _schematAtr, new WykazWlascicieli.Opcje { WedlugDzialek = true });
        // Covers data without the ownership part and a parcel with no registered entry; in both
        // cases no PDF is built.
        if (!dok.SaDanePodmiotowe || dok.Pozycje.Count == 0)
        { await PustyWykaz(tytul, "Dane EGiB nie mają części podmiotowej — wypisu nie ma z czego złożyć."); return; }
        var bajty = WykazWlascicieli.Pdf(dok, LogoZKonfiguracji(), WysokoscLogo(), KonfiguracjaSystemowa.LogoGoraMm, KonfiguracjaSystemowa.LogoDolMm);
        // Uses the parcel number in the file name, with slashes replaced so it stays a single file
        // name.
        var nazwa = ("wypis-" + NumerDzialki(dzialka) + ".pdf").Replace('/', '_');
        // The extract is attached before the save dialog, so it stays in the project even if
        // saving to a file is later cancelled.
        if (await PytajODolaczenieDoProjektu("wypis z rejestru gruntów", RolaWypisuDzialki))
            DolaczWykazDoProjektu("Wypisy/" + nazwa, bajty, RolaWypisuDzialki, tytul + " — działka " + NumerDzialki(dzialka));
        var plik = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Zapisz wypis", SuggestedFileName = nazwa, DefaultExtension = "pdf",
            FileTypeChoices = new[] { new FilePickerFileType("Dokument PDF") { Patterns = new[] { "*.pdf" } } },
        });
        if (plik == null || !await ZapiszDoPliku(plik, bajty)) return;
        PokazWykazPoZapisie(plik);
        // Reports the total number of shares over all positions of the extract.
        _status.Text = $"Wypis zapisany: {plik.Name} — udziałów {dok.Pozycje.Sum(p => p.Udzialy.Count)}.";
    }

    /// <summary>Menu „Raporty → Wypis z rejestru gruntów…”: wypis dla aktywnej działki.</summary>
    private void OnWypis(object? sender, RoutedEventArgs e)
    {
        // Works only when the active object is a registry parcel; anything else gets a status
        // message and an error sound.
        if (_aktywny is { NazwaKlasy: "EGB_DzialkaEwidencyjna" } d) PokazWypis(d);
        else { _status.Text = "Wypis: wskaż najpierw działkę ewidencyjną."; Dzwiek.Blad(); }
    }

    /// <summary>Rola wypisu wśród dokumentów projektu.</summary>
    private const string RolaWypisuDzialki = "wypis-egib";

    /// <summary>Czy rola oznacza wypis z EGiB.</summary>
    private static bool RolaWypisu(string rola) => rola.StartsWith("wypis", StringComparison.Ordinal);

    // ---------- kontrola ----------

    /// <summary>
    /// Kompleksowe sprawdzenie bazy (<see cref="KontrolaKompleksowa"/>): okno usterek z wskazywaniem obiektów,
    /// edycją atrybutów (E) i uzupełnieniem odnośników działka → punkty graniczne (jeden krok cofania).
    /// <paramref name="pokaz"/> — okno także wtedy, gdy usterek nie ma.
    /// </summary>
    private void PelnaKontrola(Baza baza, bool pokaz)
    {
        // Unloaded bases are reported on the status bar instead of being checked.
        if (_obszar.Wczytana(baza) is not { } wb)
        {
            _status.Text = $"Baza {baza} nie jest wczytana."; Dzwiek.Blad(); return;
        }
        // The scale limits for descriptions and the work-area rings are passed through to the
        // check as its configuration.
        var usterki = KontrolaKompleksowa.Sprawdz(wb, _schematAtr, _katGeometrii, KonfiguracjaSystemowa.SkalowanieOpisuMin,
            KonfiguracjaSystemowa.SkalowanieOpisuMax, PierscienieZakresuPracy());
        // Defects with error weight count as errors; every other defect counts as a remark.
        int bledy = usterki.Count(u => u.Waga == WagaUsterki.Blad);
        string podsumowanie = $"Kompleksowe sprawdzenie {baza}: błędów {bledy}, uwag {usterki.Count - bledy}.";
        _status.Text = podsumowanie;
        // Without defects and without pokaz, the status summary is the only feedback.
        if (usterki.Count == 0 && !pokaz) return;
        if (usterki.Count == 0)
        {
            // Confirms a clean result by stating how many active objects were checked.
            OknoKomunikat.Pokaz(this, "Kompleksowe sprawdzenie — " + baza, $"Kontrola nie znalazła usterek w {wb.Graf.Obiekty.Count(o => o.Aktywny)} obiektach.");
            return;
        }
        // Declared before construction so the completion callback can close the window it belongs
        // to.
        OknoKontroli? okno = null;
        okno = new OknoKontroli(usterki, podsumowanie, "Kompleksowe sprawdzenie — " + baza,
            u =>
            {
                // Selects the object only if its id resolves to an active object; otherwise the
                // defect text is shown on the status bar.
                if (u.GmlId.Length > 0 && wb.Graf.Znajdz(u.GmlId) is { } o && o.Aktywny) ZaznaczIAktywnyTenObiekt(o);
                else _status.Text = u.Komunikat;
            },
            usterki.Any(u => u.DoUzupelnienia) ? () =>
            {
                // Opens an undo fragment, so the completion below becomes one Ctrl+Z step.
                var m = _obszar.ZacznijFragmenty(baza, false);
                foreach (var u in usterki.Where(u => u.DoUzupelnienia))
                    if (wb.Graf.Znajdz(u.GmlId) is { } d) m?.ZapamietajIstniejacy(d.Element);
                int n;
                try { n = KontrolaKompleksowa.Uzupelnij(wb); }
                finally { _obszar.ZakonczFragmenty(m); }
                _mapa.Odswiez(baza);
                AktualizujMenu();
                _status.Text = $"Uzupełniono odnośników: {n} (Ctrl+Z cofa).";
                okno?.Close();
                // Re-runs the check with pokaz true after closing the old window, so the list is
                // refreshed, or a no-defects message appears when nothing is left.
                PelnaKontrola(baza, true);
            } : null)
        {
            // Edits whichever object is active, which the selection callback sets when a defect is
            // chosen.
            EdytujAtrybuty = () => { if (_aktywny != null) EdytujAtrybutyObiektu(_aktywny); },
        };
        okno.Show(this);
    }

    /// <summary>Opcje ostatniej kontroli rzędnych względem NMT (okno opcji podaje je przy następnej).</summary>
    private OpcjeKontroliWysokosci _opcjeWysokosci = new();

    /// <summary>
    /// Kontrola rzędnych bazy względem NMT (<see cref="KontrolaWysokosci"/>): GESUT — okno opcji z progami głębokości,
    /// BDOT500 — rzędne terenowe z tolerancją w centymetrach; uwagi w oknie usterek z wskazywaniem obiektów.
    /// </summary>
    private async Task KontrolaRzednych(Baza baza)
    {
        if (_obszar.Wczytana(baza) is not { } wb) { _status.Text = $"Baza {baza} nie jest wczytana."; Dzwiek.Blad(); return; }
        // BDOT uses only a terrain tolerance, shown in centimetres (0.05 becomes 5) and converted
        // back to metres, and the run is limited to terrain heights. Other bases get the full
        // options window.
        var opcje = baza == Baza.BDOT
            ? await new OknoRzedneTerenowe(_opcjeWysokosci.TolerancjaTerenu * 100).Pokaz(this) is { } cm ? _opcjeWysokosci with { TolerancjaTerenu = cm / 100, TylkoRzedneTerenowe = true } : null
            : await new OknoOpcjeWysokosci(_opcjeWysokosci, baza.ToString()).Pokaz(this);
        // Cancelling either window ends the check without any status change.
        if (opcje is null) return;
        // Stored with the terrain-only flag cleared, so a later non-BDOT run does not inherit it;
        // this run still uses opcje as chosen.
        _opcjeWysokosci = opcje with { TylkoRzedneTerenowe = false };
        string tytul = (baza == Baza.BDOT ? "Kontrola rzędnych terenowych — " : "Kontrola rzędnych względem NMT — ") + baza;
        _status.Text = tytul + ": pobieranie kafli NMT…";
        WynikKontroliWysokosci wynik;
        // A failure while fetching tiles or checking is logged and shown on the status bar, and
        // the check stops.
        try { wynik = await KontrolaWysokosci.SprawdzAsync(wb, Ustawienia.UkladEPSG, opcje); }
        catch (Exception ex) { Diagnostyka.Loguj(ex, tytul); _status.Text = $"{tytul}: {ex.Message}"; Dzwiek.Blad(); return; }
        // The window text adds the terrain remarks line by line; the status bar shows only the
        // short summary.
        string podsumowanie = wynik.Podsumowanie() + (wynik.UwagiTerenu.Count > 0 ? "\n" + string.Join("\n", wynik.UwagiTerenu) : "");
        _status.Text = wynik.Podsumowanie();
        // With no defects, a message box shows the summary instead of the defect window.
        if (wynik.Usterki.Count == 0) { OknoKomunikat.Pokaz(this, tytul, podsumowanie); return; }
        new OknoKontroli(wynik.Usterki, podsumowanie, tytul,
            u => { if (u.GmlId.Length > 0 && wb.Graf.Znajdz(u.GmlId) is { } o && o.Aktywny) ZaznaczIAktywnyTenObiekt(o); else _status.Text = u.Komunikat; })
        {
            EdytujAtrybuty = () => { if (_aktywny != null) EdytujAtrybutyObiektu(_aktywny); },
        }.Show(this);
    }
}
