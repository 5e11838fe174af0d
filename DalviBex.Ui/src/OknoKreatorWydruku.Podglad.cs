/*
 * Editor-window logic for a print composition: it fills the side-panel pickers from the current
 * element, writes the edited fields back into that element, and builds and shows the page. Each
 * edit goes through PrzyjmijPola, which changes the selected element and calls ZaplanujPodglad.
 * When the _zwloka timer fires, OdswiezPodglad composes the page with ZlozKartke, renders a bitmap
 * in the background and shows it. Two counters coordinate this: _wersjaPodgladu discards results
 * from stale renders, and _licznikZmian shows whether edits arrived while a render was running.
 * ZlozKartke also feeds PDF saving and attaching the page to the project's documents.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AvColor = Avalonia.Media.Color;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

public sealed partial class OknoKreatorWydruku : Window
{
    /// <summary>Sama liczba, bez jednostki — do pojedynczego pola w podglądzie projektu.</summary>
    private static string F(double v, string wzor = "0.##") => v.ToString(wzor, Ci);
    /// <summary>
    /// Builds a solid brush from a packed ARGB value, with alpha in the top byte.
    /// </summary>
    private static IBrush Pedzel(uint argb) =>
        new SolidColorBrush(AvColor.FromUInt32(argb));

    private void PokazWarstwyWykazu(ElementWykazuGruntowego e)
    {
        var lista = _warstwyProjektow().ToList();
        // An empty layer name never counts as missing. Only a named layer that no longer exists in
        // the project gets an extra entry.
        bool brak = e.Warstwa.Length > 0 && !lista.Contains(e.Warstwa);
        // Osobna wartość dla brakującej warstwy — gdyby zostawić tekst z listy, uchwyt
        // wyboru zobaczyłby duplikat wartości; przyjęcie zdejmuje sufiks i nie zmienia nic w pliku.
        var wartosci = lista.ToList();
        if (brak)
        {
            // _warstwyWykazuListy receives the bare name while the picker shows it with a suffix,
            // so accepting the selection writes back the unchanged name.
            lista.Add(e.Warstwa);
            wartosci.Add(e.Warstwa + " (brak projektu)");
        }
        // Odróżnienie „tej listy wyboru nie odświeżać" od „zaznaczenie w oknie zniknęło".
        bool bylo = _warstwaWykazu.Items.Count == wartosci.Count;
        for (int i = 0; bylo && i < wartosci.Count; i++)
            bylo = Equals(_warstwaWykazu.Items[i], wartosci[i]);
        if (!bylo)
        {
            // The selection is cleared before the items, so the picker never points at an index
            // that is being removed.
            _warstwaWykazu.SelectedIndex = -1; _warstwaWykazu.Items.Clear();
            foreach (var o in wartosci) _warstwaWykazu.Items.Add(o);
        }
        _warstwyWykazuListy.Clear(); _warstwyWykazuListy.AddRange(lista);
        // Returns -1 when the element's layer is empty and no entry matches, which leaves the
        // picker without a selection.
        _warstwaWykazu.SelectedIndex = lista.IndexOf(e.Warstwa);
    }

    private void PokazOsoby(ElementPieczatki p)
    {
        var os = _osoby().ToList();
        // The person is compared after trimming. A stored name that is not among the options is
        // kept as an extra entry so it stays selectable.
        if (p.Osoba.Trim().Length > 0 && !os.Contains(p.Osoba.Trim()))
            os.Add(p.Osoba.Trim());
        // Index 0 is the placeholder for the project's manager. All real people are shifted by
        // one, and PrzyjmijPola undoes that shift.
        var wartosci = new List<string> { "— kierownik prac projektu —" };
        wartosci.AddRange(os.Select(o => _osoby().Contains(o) ? o : o + " (brak w opcjach)"));
        bool bylo = _osoba.Items.Count == wartosci.Count;
        for (int i = 0; bylo && i < wartosci.Count; i++)
            bylo = Equals(_osoba.Items[i], wartosci[i]);
        if (!bylo)
        {
            _osoba.SelectedIndex = -1; _osoba.Items.Clear();
            foreach (var o in wartosci) _osoba.Items.Add(o);
        }
        _osobyListy.Clear(); _osobyListy.AddRange(os);
        // Blank person selects the placeholder; otherwise, e.g. the second person in os gives 1 +
        // 1 = 2.
        _osoba.SelectedIndex = p.Osoba.Trim().Length == 0 ? 0 : 1 + os.IndexOf(p.Osoba.Trim());
    }

    /// <summary>Rozwijana lista źródła wycinka: cały kadr, warstwy maski i warstwy projektu.</summary>
    private void PokazWycinek(ElementMapy m)
    {
        // Parallel lists: pozycje[i] is the value behind display text wartosci[i], and the first
        // two entries carry no layer name.
        var pozycje = new List<(ZrodloWycinka, string)>
        {
            (ZrodloWycinka.Brak, ""),
            (ZrodloWycinka.MaskaWydruku, ""),
        };
        var wartosci = new List<string>
        {
            "— cała treść kadru —",
            "figury oznaczone jako maska wydruku",
        };
        var warstwy = _warstwyWycinka();
        foreach (var w in warstwy)
        {
            pozycje.Add((ZrodloWycinka.Warstwa, w));
            wartosci.Add("warstwa: " + w);
        }
        // Warstwa z kopiowanego kadru zniknęła z projektu — osobna wartość, przyjęcie zostaje
        // bez zmian (sufiks ucina odczyt), jak przy GID.
        if (m.Wycinek == ZrodloWycinka.Warstwa && !warstwy.Contains(m.WycinekWarstwa))
        {
            pozycje.Add((ZrodloWycinka.Warstwa, m.WycinekWarstwa));
            wartosci.Add("warstwa: " + m.WycinekWarstwa + " (brak — z kopii)");
        }
        bool bylo = _wycinek.Items.Count == wartosci.Count;
        for (int i = 0; bylo && i < wartosci.Count; i++)
            bylo = Equals(_wycinek.Items[i], wartosci[i]);
        if (!bylo)
        {
            _wycinek.SelectedIndex = -1; _wycinek.Items.Clear();
            foreach (var o in wartosci) _wycinek.Items.Add(o);
        }
        _pozycjeWycinka.Clear(); _pozycjeWycinka.AddRange(pozycje);
        // The layer name is compared only for layer sources. A pair that matches nothing falls
        // back to 0, the whole frame.
        _wycinek.SelectedIndex = Math.Max(0, pozycje.FindIndex(p =>
            p.Item1 == m.Wycinek && (m.Wycinek != ZrodloWycinka.Warstwa || p.Item2 == m.WycinekWarstwa)));
    }

    // --- stałe pola okna ---

    private static NumericUpDown Pole(double min, double max, double krok, string format) =>
        new() { Minimum = (decimal)min, Maximum = (decimal)max, Increment = (decimal)krok, FormatString = format,
                HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 120 };
    /// <summary>
    /// Clamps the value into the control's range, then assigns only when the decimal differs, so an
    /// equal value is not written again.
    /// </summary>
    private static void Ustaw(NumericUpDown n, double v)
    {
        var d = (decimal)Math.Clamp(v, (double)n.Minimum, (double)n.Maximum);
        if (n.Value != d) n.Value = d;
    }
    /// <summary>
    /// Null when the field is empty, so callers leave the element's value alone instead of writing
    /// zero.
    /// </summary>
    private static double? Wartosc(NumericUpDown n) => n.Value is { } v ? (double)v : null;
    /// <summary>
    /// Accepts both "12,5" and "12.5" by turning commas into dots before parsing with the Ci
    /// culture.
    /// </summary>
    private static bool Liczba(TextBox t, out double v) =>
        double.TryParse((t.Text ?? "").Trim().Replace(',', '.'),
            System.Globalization.NumberStyles.Float, Ci, out v);

    // --- dwukierunkowe wiązanie pól ---

    private void PrzyjmijPola()
    {
        // _wStronie is set while the window itself fills controls (see PokazSekcje), so
        // programmatic changes are not read back as edits.
        if (_wStronie || Wybrany() is not { } e) return;
        // Wspólne dla wszystkich
        var nazwa = (_tNazwa.Text ?? "").Trim();
        if (nazwa.Length > 0) e.Nazwa = nazwa;                  // pusta nazwa nie kasuje starej
        if (Wartosc(_nX) is { } x) e.XMm = x;
        if (Wartosc(_nY) is { } y) e.YMm = y;
        // Widths and heights below 3 mm are ignored and the previous size stays.
        if (Wartosc(_nSzer) is { } sz && sz >= 3) e.SzerMm = sz;
        if (Wartosc(_nWys) is { } wy && wy >= 3) e.WysMm = wy;
        // Właściwe
        switch (e)
        {
            case ElementMapy m:
                if (Wartosc(_nSkala) is { } sk && sk >= 1) m.Skala = (int)Math.Round(sk);
                // Normalises any angle into 0–360: -30 gives ((-30 % 360) + 360) % 360 = 330, and
                // 370 gives 10.
                if (Wartosc(_nObrot) is { } ob) m.ObrotStopni = ((ob % 360) + 360) % 360;
                if (Liczba(_tN, out double n)) m.SrodekN = n;
                if (Liczba(_tE, out double en)) m.SrodekE = en;
                m.Ramka = _cRamka.IsChecked == true;
                m.SiatkaKwadratow = _cSiatka.IsChecked == true;
                m.StrzalkaPolnocy = _cStrzalkaMapy.IsChecked == true;
                m.Podzialka = _cPodzialka.IsChecked == true;
                m.StrzalkaPrzezKadr = _cStrzalkaPrzez.IsChecked == true;
                m.BialeTlo = _cBialeTlo.IsChecked == true;
                if (Wartosc(_nGruboscRamkiMapy) is { } gr && gr > 0) m.SzerokoscRamkiMm = gr;
                // The enum value comes from the picker position, so item order must match the
                // order of KsztaltKadru.
                if (_ksztalt.SelectedIndex >= 0) m.Ksztalt = (KsztaltKadru)_ksztalt.SelectedIndex;
                // The bounds check matters because the picker can hold an index from an older list
                // after a rebuild.
                if (_wycinek.SelectedIndex >= 0 && _wycinek.SelectedIndex < _pozycjeWycinka.Count)
                {
                    (m.Wycinek, m.WycinekWarstwa) = _pozycjeWycinka[_wycinek.SelectedIndex];
                }
                m.RamkaPoObrysie = _cPoObrysie.IsChecked == true;
                bool zam = _cZamrozona.IsChecked == true;
                // Freezing captures the on-screen layout only once. An already frozen layout is
                // kept while the box stays ticked.
                if (zam && m.Uklad == null) m.Uklad = _ukladZEkranu();
                else if (!zam) m.Uklad = null;   // wraca do bieżących warstw projektu
                break;
            case ElementRamki r:
                if (Wartosc(_nGrubosc) is { } g && g >= 0) r.GruboscMm = g;
                if (_styl.SelectedIndex >= 0) r.Styl = (StylLinii)_styl.SelectedIndex;
                // Turning the fill on keeps an existing colour and defaults to opaque white only
                // when none was set.
                if (_cTlo.IsChecked == true) r.Wypelnienie = r.Wypelnienie ?? 0xFFFFFFFF;
                else r.Wypelnienie = null;
                break;
            case ElementEtykiety ety:
                ety.Tekst = _tTekst.Text ?? "";
                // Font size must be positive and is capped at 400 pt.
                if (Wartosc(_nPismo) is { } p && p > 0) ety.RozmiarPt = Math.Min(p, 400);
                ety.Pogrubienie = _cPogrubienie.IsChecked == true;
                ety.Kursywa = _cKursywa.IsChecked == true;
                if (_kroj.SelectedIndex >= 0) ety.Kroj = (KrojPisma)_kroj.SelectedIndex;
                if (_wyrownanie.SelectedIndex >= 0) ety.Wyrownanie = (WyrownanieTekstu)_wyrownanie.SelectedIndex;
                if (_pionowo.SelectedIndex >= 0) ety.Pionowo = (WyrownaniePionowe)_pionowo.SelectedIndex;
                // Item 0 means no linked map (null), and item k maps to _idMapSkali[k - 1].
                if (_mapaSkali.SelectedIndex is var idx and >= 0)
                    ety.MapaId = idx >= 1 && idx - 1 < _idMapSkali.Count ? _idMapSkali[idx - 1] : null;
                break;
            case ElementTabelki tab:
                PrzyjmijTabelke(tab);
                break;
            case ElementWykazuGruntowego wg:
                if (_warstwaWykazu.SelectedIndex is var iw and >= 0 && iw < _warstwyWykazuListy.Count)
                    wg.Warstwa = _warstwyWykazuListy[iw];
                break;
            case ElementPieczatki pc:
                if (_czyja.SelectedIndex >= 0) pc.Czyja = (CzyjaPieczatka)_czyja.SelectedIndex;
                // Subtracts the placeholder offset. Index 0 or no selection gives an empty person,
                // meaning the manager is used.
                pc.Osoba = _osoba.SelectedIndex - 1 is var io and >= 0 && io < _osobyListy.Count
                    ? _osobyListy[io] : "";
                if (Wartosc(_nPismoPieczatki) is { } pp && pp > 0) pc.RozmiarPt = pp;
                break;
            case ElementObrazu o:
                o.ZachowajProporcje = _cProporcje.IsChecked == true;
                break;
            case ElementStrzalki st:
                st.MapaId = _mapaStrzalki.SelectedIndex - 1 is var im and >= 0 && im < _idMapStrzalki.Count
                    ? _idMapStrzalki[im] : null;
                if (Wartosc(_nObrotStrzalki) is { } ost) st.ObrotStopni = ((ost % 360) + 360) % 360;
                break;
        }
        // The follow-up order matters: PokazWlasciwosci rereads the accepted values (for example
        // rounded scale) back into the fields before the frames and the preview are refreshed.
        ZdejmijNakladke(wymus: true);
        Zmieniono();
        PokazWlasciwosci();             // przepisze pola z przyjętymi (np. przycięte) wartościami
        OdswiezRamki();
        ZaplanujPodglad();
    }

    /// <summary>
    /// Debounce: every edit restarts the timer, so a burst of edits yields one render after the
    /// last one.
    /// </summary>
    private void ZaplanujPodglad()
    {
        // OdswiezPodglad compares this counter before and after rendering to tell whether the
        // result already lags behind newer edits.
        _licznikZmian++;                    // stara zwłoka nic nie zrobi
        _zwloka.Stop();
        _zwloka.Start();
    }

    /// <summary>Wywoływane przy odświeżeniu, zanim kartka zostanie złożona od nowa.</summary>
    public Action? PrzedOdswiezeniem { get; set; }

    /// <summary>Składa kartkę od nowa z bieżących danych okna głównego (Odśwież).</summary>
    private void Odswiez()
    {
        // The overlay is forced off first, then the owner reloads its data through the callback
        // before everything is rebuilt.
        ZdejmijNakladke(wymus: true);
        PrzedOdswiezeniem?.Invoke();
        OdswiezWszystko();
        _stan.Text = "Odświeżono — kartka złożona od nowa z bieżących danych projektu.";
    }

    /// <summary>Zleca ponowne złożenie kartki i odświeżenie podglądu po zwłoce rysowania.</summary>
    public void PrzerysujPodglad() => ZaplanujPodglad();

    private byte[]? ZlozKartke()
    {
        try
        {
            // Snapshot of each map's scale and centre at composition time, read later by
            // OdswiezPodglad. A duplicate map Id makes ToDictionary throw, which ends in the catch
            // below.
            _kadryZlecone = _k.Mapy.ToDictionary(
                m => m.Id, m => (m.Skala, m.SrodekN, m.SrodekE));
            // Pieczątki — układane tu, bo pole osoby zna tylko okno.
            foreach (var p in _k.Elementy.OfType<ElementPieczatki>())
                p.Wiersze = _pieczatka(p);
            // Wykazy gruntowe — tabela z wybranej warstwy; informacja o wyniku wraca
            // do paska stanu okna kreatora.
            var uwagiWykazow = new List<string>();
            // Each ground-register table is rebuilt from its layer. The helper appends notes to
            // info, and non-empty notes become one status sentence per element.
            foreach (var wg in _k.Elementy.OfType<ElementWykazuGruntowego>())
            {
                var info = new List<string>();
                wg.Tabela = _tabela(wg.Warstwa, info);
                if (info.Count > 0) uwagiWykazow.Add(wg.Nazwa + ": " + string.Join("; ", info) + ".");
            }
            var wynik = SkladKompozycji.Zloz(_k, _mapaDla, _opcjePol, uwagiWykazow);
            // Notes overwrite the status text only when there are any, so earlier messages survive
            // a quiet composition.
            if (uwagiWykazow.Count > 0) _stan.Text = string.Join(" ", uwagiWykazow);
            return wynik;
        }
        catch (Exception ex)
        {
            // Any failure is logged and shown, and null tells every caller to stop without saving
            // or showing anything.
            Diagnostyka.Loguj(ex, "Kreator wydruku — składanie kartki");
            _stan.Text = "Nie udało się złożyć kartki: " + ex.Message;
            return null;
        }
    }

    /// <summary>Składanie, rasteryzacja (w tle) i podstawienie — do okna wraca tylko
    /// najnowszy wynik.</summary>
    private async System.Threading.Tasks.Task OdswiezPodglad()
    {
        // Each call claims a new version before its first await, so a render finishing after a
        // newer call began is discarded.
        int wersja = ++_wersjaPodgladu;     // tylko najnowszy wynik wraca do okna
        if (!CzytnikGeoPdf.Dostepny) { _podglad.Source = null; _stan.Text =
            "Podgląd treści wymaga biblioteki PDFium, której nie ma w tym wydaniu — widać same ramki. Zapis do PDF działa."; return; }
        // Read before composing. Equality after the render means no edit arrived meanwhile, so the
        // overlay may be removed.
        int zmiany = _licznikZmian;
        if (ZlozKartke() is not { } pdf) return;
        // Copied locally because a later call may replace _kadryZlecone while this render is
        // awaited.
        var kadry = _kadryZlecone;
        // Twice the sheet width for sharpness, clamped: width 595 gives 1190 px, and width 1500
        // gives the 2400 px cap.
        int szerPx = (int)Math.Clamp(_kartka.Width * 2, 200, 2400);
        var wynik = await System.Threading.Tasks.Task.Run(() => CzytnikGeoPdf.Miniatura(pdf, szerPx, 0));
        // The stale bitmap is disposed here because nothing else holds it.
        if (wersja != _wersjaPodgladu) { wynik?.Dispose(); return; }   // wyścig: nowszy podgląd wyprzedził
        // Nowe źródło podstawiane przed zwolnieniem starego; stara bitmapa, na której
        // wisi jeszcze nakładka, nie jest zwalniana.
        var staryObraz = _podglad.Source as Bitmap;
        bool staryWNakladce = ReferenceEquals(_nakladkaObraz?.Source, staryObraz);
        _podglad.Source = wynik;
        _kadryPodgladu = kadry;
        if (zmiany == _licznikZmian) ZdejmijNakladke(wymus: false);
        // The old bitmap is disposed only when the overlay is not still displaying it.
        if (!staryWNakladce) staryObraz?.Dispose();   // inaczej Avalonia rysuje zwolnioną bitmapę
    }

    private async System.Threading.Tasks.Task ZapiszPdf()
    {
        // Checked before composing, so an empty page never opens the file dialog.
        if (_k.Elementy.Count == 0)
        {
            _stan.Text = "Kartka jest pusta — dodaj element z menu „Dodaj”.";
            return;
        }
        // Composition comes before the dialog, so a failed page stops before the user picks a
        // file.
        if (ZlozKartke() is not { } pdf) return;
        // Spaces become underscores in the suggested name, e.g. "Praca 1" and "Mapa A" give
        // "Praca_1_Mapa_A.pdf".
        var plik = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Zapisz kompozycję jako PDF",
            SuggestedFileName = (_nazwaPracy + "_" + _k.Nazwa + ".pdf").Replace(' ', '_'),
            DefaultExtension = "pdf",
            FileTypeChoices = new[] { new FilePickerFileType("PDF") { Patterns = new[] { "*.pdf" } } },
        });
        // A cancelled dialog returns null and nothing is written.
        if (plik == null) return;
        try
        {
            await using var s = await plik.OpenWriteAsync();
            await s.WriteAsync(pdf);
            _stan.Text = "Zapisano: " + plik.Name;
        }
        catch (Exception ex)
        {
            Diagnostyka.Loguj(ex, "Kreator wydruku — zapis PDF");
            _stan.Text = "Nie udało się zapisać pliku: " + ex.Message;
            return;
        }
        // Otwarcie osobno — plik jest już zapisany, błąd powłoki zmienia tylko komunikat.
        var sciezka = plik.TryGetLocalPath();
        // Opening needs a local path. Storage without one just keeps the "Zapisano" message.
        if (sciezka is { Length: > 0 })
        {
            // UseShellExecute hands the path to the system's default PDF handler.
            try { Process.Start(new ProcessStartInfo(sciezka) { UseShellExecute = true }); }
            catch (Exception ex) { _stan.Text = "Zapisano: " + plik.Name + " — nie udało się go otworzyć: " + ex.Message; }
        }
    }

    /// <summary>„Wynik” w trybie kompozycji z operatem: zamiast zapytania o plik — PDF od razu
    /// trafia do dokumentów projektu w sekcji kompozycji.</summary>
    private System.Threading.Tasks.Task Wynik() =>
        FunkcjeWersji.OperatDostepny && SekcjeKompozycji.Any(x => x.Rola == _k.DoSekcji)
            ? DolaczDoOperatu() : ZapiszPdf();

    /// <summary>Składa PDF i wkłada go jako dokument projektu do sekcji,
    /// którą kompozycja dostała.</summary>
    private async System.Threading.Tasks.Task DolaczDoOperatu()
    {
        // Repeats the check Wynik makes, because this method can also be reached from the menu.
        if (!SekcjeKompozycji.Any(x => x.Rola == _k.DoSekcji))
        {
            _stan.Text = "Kompozycja nie ma ustawionej sekcji operatu — na pasku wybierz „Zapis do operatu” i sekcję.";
            return;
        }
        if (_k.Elementy.Count == 0)
        {
            _stan.Text = "Kartka jest pusta — dodaj element z menu „Dodaj”.";
            return;
        }
        if (ZlozKartke() is not { } pdf) return;    // ZlozKartke sam wpisuje, czego brakuje
        try
        {
            // The callback returns the status text itself, so success messages come from the owner
            // of the operat.
            _stan.Text = _doOperatu(_k.DoSekcji, _k.Nazwa, pdf);
        }
        catch (Exception ex)
        {
            Diagnostyka.Loguj(ex, "Kreator wydruku — dołączenie do operatu");
            _stan.Text = "Nie udało się dołączyć do operatu: " + ex.Message;
        }
        // Keeps the async Task signature shared with ZapiszPdf, which Wynik returns in either
        // branch.
        await System.Threading.Tasks.Task.CompletedTask;
    }

    private async System.Threading.Tasks.Task ZapiszProjekt()
    {
        // Accepts pending field edits first, so values typed but not yet applied are included in
        // the saved project.
        PrzyjmijPola();
        try
        {
            // The save callback reports failure as false and leaves the details to the main
            // window's status bar.
            _stan.Text = await _zapiszProjekt()
                ? "Projekt zapisany razem z kompozycjami."
                : "Projekt nie został zapisany — szczegóły na pasku stanu okna głównego.";
        }
        catch (Exception ex)
        {
            Diagnostyka.Loguj(ex, "Kreator wydruku — zapis projektu");
            _stan.Text = "Nie udało się zapisać projektu: " + ex.Message;
        }
    }

    private void PokazSekcje()
    {
        // Guard raised so PrzyjmijPola ignores the mode and section changes made below.
        _wStronie = true;
        int ktora = -1;
        // The loop does not break, so with repeated roles the last matching section is selected.
        for (int i = 0; i < SekcjeKompozycji.Count; i++)
            if (SekcjeKompozycji[i].Rola == _k.DoSekcji) ktora = i;
        // Mode 1 means saving to the operat and requires a known section. Otherwise mode 0 is
        // shown and the section picker hidden.
        _tryb.SelectedIndex = ktora >= 0 ? 1 : 0;
        _sekcja.IsVisible = ktora >= 0;
        if (ktora >= 0) _sekcja.SelectedIndex = ktora;
        _wStronie = false;
        // Znajomość sekcji zmienia cel PDF-a — równolegle przycisk i menu Kartka.
        bool doOperatu = FunkcjeWersji.OperatDostepny && ktora >= 0;
        _wynik.Content = doOperatu ? "Dołącz do operatu" : "Zapisz PDF…";
        ToolTip.SetTip(_wynik, doOperatu
            ? "PDF trafi do sekcji „" + SekcjeKompozycji[ktora].Nazwa + "” dokumentów projektu."
            : "Zapis kompozycji do pliku PDF; po zapisie plik otworzy się w domyślnym programie.");
        if (_miDoOperatu != null) _miDoOperatu.IsEnabled = doOperatu;
    }

    protected override void OnClosed(EventArgs e)
    {
        // The timer is stopped first so no preview render starts for a closed window.
        _zwloka.Stop();
        var b = _nakladkaObraz?.Source as Bitmap;
        // The overlay bitmap is disposed only when it differs from the preview's, so the shared
        // bitmap is disposed once.
        if (b != null && b != _podglad.Source) b.Dispose();
        (_podglad.Source as Bitmap)?.Dispose();
        base.OnClosed(e);
    }
}
