/*
 * Prepares a map printout from the dialog's settings and delivers it in one of three ways:
 * attached to the survey record as a PDF, sent to a printer, or saved to a user-chosen file.
 * One-shot window fields queued for this print are read and cleared first, so they affect only
 * this run. An SVG is always rendered first, and a failure there stops everything. PDF bytes come
 * from a local function that can be called more than once, and notes it adds flow into the final
 * status text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using DalviBex.Rdzen;
using static DalviBex.Rdzen.RendererSvg;


namespace DalviBex.Ui
{
    public partial class MainWindow
    {
        private async System.Threading.Tasks.Task WydrukujAsync(List<ObiektGml> obiekty,
            IReadOnlyList<Wspolrzedna> arkusze, OknoWydruku dlg, int skala, Wspolrzedna srodek)
        {
            // Wyjątki kolorów bloków: filtry obkreślenia to byłoby za wiele
            // — pokrywamy je jawnie, na czas wydruku (→ BlokNaWydruku).
            var wyjatkiKolorowWydruku = _wyjatkiKoloruBloku;
            // Each pending field is copied to a local and reset to null right away, so a later
            // print starts without these overrides even if this one fails.
            _wyjatkiKoloruBloku = null;

            var kolorFigur = _koloryFigurNaWydruk;
            _koloryFigurNaWydruk = null;

            var wykreslone = _wykresloneNaWydruk;
            _wykresloneNaWydruk = null;
            // Strike-through marks are built only when at least one object was queued; otherwise
            // the value stays null and nothing is crossed out.
            var przekreslenia = _przekreslicNaWydruku is { Item1.Count: > 0 } przekr
                ? ZnakPrzekreslenia.Dla(przekr.Item1, skala, 2)
                : null;
            // The strike colour falls back to a fixed default when none was queued.
            var kolorPrzekreslenia = _przekreslicNaWydruku?.Item2 ?? 0xFFD32F2F;
            _przekreslicNaWydruku = null;
            IReadOnlyCollection<string> idWydruku = _mapa.BlokGmlId;
            var koloryWydruku = wyjatkiKolorowWydruku;
            uint? kolorWydruku = dlg.KolorBloku;
            // Objects removed in this job are printed as extra blocks. Their ids are merged into
            // the block id set. Each gets its own colour from the job, or the removed-object
            // colour from settings.
            if (wykreslone is { } wArg && wArg.Usuniete.Count > 0)
            {
                var idBlokow = new HashSet<string>(_mapa.BlokGmlId,
                    StringComparer.Ordinal);
                // The colour map is copied, not changed in place, so the field read above stays as
                // it was.
                var kolory = koloryWydruku is null
                    ? new Dictionary<string, uint>(StringComparer.Ordinal)
                    : new Dictionary<string, uint>(koloryWydruku, StringComparer.Ordinal);
                foreach (var o in wArg.Usuniete)
                {
                    idBlokow.Add(o.GmlId);
                    kolory[o.GmlId] = wArg.Kolor.TryGetValue(o.GmlId, out var kc)
                        ? kc
                        : Ustawienia.KolorUsunietych;
                }
                idWydruku = idBlokow;
                koloryWydruku = kolory;
                // The dialog's block colour wins. Only when it is null does the first removal
                // colour apply. If the job holds no colours, the settings default is used.
                // Example: dialog null, Kolor empty, so KolorUsunietych.
                kolorWydruku ??= wArg.Kolor.Values.FirstOrDefault(Ustawienia.KolorUsunietych);
            }
            // The using declaration keeps the print-time block colouring active until the method
            // returns, across every await below, and ends it on any exit path.
            using var blok = BlokNaWydruku.NaCzasWydruku(kolorWydruku, idWydruku,
                _mapa.BlokWorkData, koloryWydruku, kolorFigur);

            BlokNaWydruku.ResztaNaCzarno = _wydrukNaCzarno;
            _wydrukNaCzarno = false;
            var wydrukDoSekcji = _wydrukDoSekcji;
            _wydrukDoSekcji = null;

            var strona = dlg.Strona;
            // When the page names cadastral sketch bases, only their descriptions are printed;
            // otherwise the descriptions currently visible on the map are used.
            var opisyWydruku = BazySzkicuEgib(strona) is { } szkicEgib
                ? _mapa.OpisyBaz(szkicEgib)
                : _mapa.OpisyWidoczne();
            if (wykreslone is { Usuniete.Count: > 0 } wd)
            {
                var bazyWykreslonych = wd.Usuniete
                    .Select(o => o.Baza)
                    .Distinct()
                    .ToArray();
                // Ordinal comparison matches the id sets built above. Only descriptions whose
                // object id is non-empty and in this set are added.
                var idWykreslonych = new HashSet<string>(
                    wd.Usuniete.Select(o => o.GmlId),
                    StringComparer.Ordinal);
                // Opisy odczytane z figur — żywe na mapie, ale wykreślone
                // w tej pracy — nie giną: idą w wydruk jako opis zwykły.
                opisyWydruku = opisyWydruku
                    .Concat(_mapa.OpisyWykreslonych(bazyWykreslonych, wd.Warstwa)
                        .Where(op => op.GmlIdObiektu is { Length: > 0 } id
                            && idWykreslonych.Contains(id)))
                    .ToList();
            }
            // An inactive header or footer gives an empty pattern. An active one uses the page's
            // own text, or the settings text when the page's is empty.
            var naglowekWzorzec = !strona.NaglowekAktywny ? ""
                : strona.Naglowek is { Length: > 0 }
                    ? strona.Naglowek : Ustawienia.NaglowekWydruku;
            var stopkaWzorzec = !strona.StopkaAktywna ? ""
                : strona.Stopka is { Length: > 0 }
                    ? strona.Stopka : Ustawienia.StopkaWydruku;
            var wzorzec = WzorzecDoWydruku(strona);
            var naWzorcu = wzorzec != null;
            var margL = strona.MarginesLewyMm;
            var margP = strona.MarginesPrawyMm;
            var margG = strona.MarginesGornyMm;
            var margD = strona.MarginesDolnyMm;
            // With a loaded template that defines a map window, margins are derived from the
            // window rectangle. Example: sheet 297 mm wide, window X 20 and width 250, so left 20
            // and right 27. Negatives are clamped to 0.
            if (naWzorcu && strona.MaOknoMapy)
            {
                margL = Math.Max(0, strona.OknoXMm);
                margG = Math.Max(0, strona.OknoYMm);
                margP = Math.Max(0, dlg.SzerokoscMm - strona.OknoXMm - strona.OknoSzerMm);
                margD = Math.Max(0, dlg.WysokoscMm - strona.OknoYMm - strona.OknoWysMm);
            }

            // The stamp texts are built from an empty set of extra values.
            var (pieczatkaFirmy, pieczatkaGeodety) = Pieczatka(new Dictionary<string, string>());
            var napisyWzorca = naWzorcu
                ? wzorzec!.Value.opisy.Klamry.Select(k =>
                    new NapisWzorca(k.Tekst, k.XMm, k.YMm, k.RozmiarPt, k.Kolor)).ToList()
                : null;
            var polaPracy = PolaDanychPracy();
            var kafleWms = new List<ArkuszPodkladu>();
            var uwagaWydruku = "";

            // The printable area is the sheet minus margins, kept at least 1 mm so later scaling
            // never sees zero or a negative size.
            double szer = Math.Max(dlg.SzerokoscMm - margL - margP, 1);
            double wys = Math.Max(dlg.WysokoscMm - margG - margD, 1);
            const int kropkowanieWydruku = 300;
            // Angles below 1e-9 degrees count as no rotation.
            bool obrot = Math.Abs(dlg.ObrotStopni) > 1e-9;
            // Backgrounds are prepared for every sheet centre, or for the single map centre when
            // no sheets were given.
            IReadOnlyList<Wspolrzedna> srodkiPodkladu = arkusze is { Count: > 0 }
                ? arkusze : [srodek];
            var podkladyPliku = _mapa.PodkladyDoWydruku(srodkiPodkladu, szer, wys,
                skala, obrot, kropkowanieWydruku);
            // A WMS failure is only logged. Printing goes on without the layer, and an empty tile
            // list, from an exception or an empty reply, adds a note to the status.
            if (dlg.PodkladWms && _mapa.WmsCzynny)
            {
                _status.Text = "Pobieram podkład WMS w rozdzielczości wydruku…";
                try
                {
                    kafleWms = await _mapa.PobierzWmsDoWydruku(srodkiPodkladu,
                        szer, wys, skala, obrot, kropkowanieWydruku);
                }
                catch (Exception ex) { Diagnostyka.Loguj(ex, "WMS do wydruku"); }
                if (kafleWms.Count == 0)
                    uwagaWydruku = " Podkładu WMS nie udało się pobrać — wydruk wyszedł bez niego.";
            }
            // A template that was requested but not loaded, or a template underneath combined with
            // georeferencing, adds a note but does not stop the print.
            if (strona.MaWzorzec && !naWzorcu)
                uwagaWydruku += $" Wzorca „{strona.Wzorzec}” nie udało się wczytać — wydruk wyszedł bez niego.";
            else if (naWzorcu && strona.WzorzecPodSpodem && dlg.Georeferencja)
                uwagaWydruku += " Przy wzorcu pod spodem georeferencji nie ma gdzie zapisać — PDF wyszedł bez niej.";
            var maskaWydruku = dlg.Maskuj ? ObrysMaskiWydruku() : null;
            // Each call builds a fresh context from the values gathered above. The finally block
            // copies back any note the PDF composer added, even when it throws.
            byte[] RenderujPdf(string nazwaPliku)
            {
                var k = new KontekstWydruku { margL = margL, margP = margP, margG = margG, margD = margD, naWzorcu = naWzorcu, str = strona,
                    napisyWzorca = napisyWzorca, polaPracy = polaPracy, naglowekWzorzec = naglowekWzorzec, stopkaWzorzec = stopkaWzorzec,
                    opisyWydruku = opisyWydruku, pieczatkaFirmy = pieczatkaFirmy, pieczatkaGeodety = pieczatkaGeodety, wykreslone = wykreslone,
                    przekreslenia = przekreslenia, kolorPrzekreslenia = kolorPrzekreslenia, podkladyPliku = podkladyPliku, kafleWms = kafleWms,
                    maskaWydruku = maskaWydruku, wzorzec = wzorzec, uwagaWydruku = uwagaWydruku, wskazanaDrukarka = dlg.Drukarka ?? "" };
                var a = new DaneWydruku { obiekty = obiekty, arkusze = arkusze, dlg = dlg, skala = skala, srodek = srodek, okno = this };
                try { return k.ZlozPdf(nazwaPliku, ref a); } finally { uwagaWydruku = k.uwagaWydruku; }
            }
            // The SVG renderer gets the same margins, descriptions, strikes, backgrounds and mask
            // as the PDF path, so both outputs show the same content.
            string RenderujWydruk()
            {
                var opcje = new OpcjeWydruku
                {
                    SzerokoscMm = dlg.SzerokoscMm, WysokoscMm = dlg.WysokoscMm,
                    Skala = skala, ObrotStopni = dlg.ObrotStopni, Srodek = srodek,
                    Nazwa = _obszar.NazwaZestawu,
                    MarginesLewyMm = margL, MarginesPrawyMm = margP,
                    MarginesGornyMm = margG, MarginesDolnyMm = margD,
                    Obramowanie = strona.Obramowanie,
                    SzerokoscRamkiMm = strona.SzerokoscRamkiMm,
                    SiatkaKwadratow = strona.SiatkaKwadratow,
                    SiatkaWyroznienie = strona.SiatkaWyroznienie,
                    NaglowekRozmiarMm = strona.NaglowekRozmiarMm,
                    StopkaRozmiarMm = strona.StopkaRozmiarMm,
                    Naglowek = naglowekWzorzec,
                    NumerPracy = _obszar.NumerPracyLubNazwa,
                    Bazy = string.Join(", ", _obszar.WczytaneBazy),
                    Uklad = OpisUkladu(),
                    Znaki = _mapa.BibliotekaZnakow,
                    Wiazania = _mapa.WiazaniaZnakow,
                    RozmiarZnakuMm = _mapa.RozmiarZnakuMm,
                    Redakcja = _mapa.RedakcjaZnakow,
                    SkalaRedakcyjna = _mapa.SkalaRedakcyjna,
                    Opisy = opisyWydruku,
                    ParametryOpisow = _mapa.ParametryOpisow,
                    Przewody = _mapa.Przewody,
                    Referencyjne = _mapa.ZestawyDoWydruku(),
                    Kropkowanie = _mapa.KatalogMapy?.Kropkowanie,
                    Katalog = _mapa.KatalogMapy,
                    Podzialka = dlg.Podzialka,
                    StrzalkaPolnocy = dlg.StrzalkaPolnocy,
                    Stopka = stopkaWzorzec,
                    PieczatkaWykonawcy = pieczatkaFirmy,
                    PieczatkaGeodety = pieczatkaGeodety,
                    PolaDodatkowe = polaPracy,
                    // Wyłączone warstwy danych użytkownika (węzeł-wypożyczalnia)
                    // nie idą na wydruk.
                    DaneWlasne = dlg.WarstwyDoWydruku,
                    FiguryPodmienione = wykreslone?.Id,
                    Przekreslenia = przekreslenia,
                    KolorPrzekreslenia = kolorPrzekreslenia,
                    Obrazy = _obszar.Robocza.Obrazy,
                    Podklady = podkladyPliku,
                    KryciePodkladu = _mapa.KryciePodkladu,
                    PodkladyWms = kafleWms,
                    Maska = maskaWydruku
                };
                return RendererSvg.RenderujWydruk(obiekty, opcje);
            }
            string svgWydruku;
            // Rendering the SVG first acts as a check: an error here is shown in the status and
            // nothing is saved, printed or attached.
            try { svgWydruku = RenderujWydruk(); }
            catch (Exception ex)
            {
                _status.Text = "Nie udało się przygotować wydruku: " + ex.Message;
                return;
            }
            // The HTML version sizes the CSS page exactly to the sheet with zero margin, so a
            // browser print at 100% keeps the scale.
            var html = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Wydruk 1:" + skala
                + "</title><style>@page{size:" + F(dlg.SzerokoscMm) + "mm " + F(dlg.WysokoscMm)
                + "mm;margin:0}html,body{margin:0;padding:0}svg{display:block}</style></head><body>"
                + svgWydruku + "</body></html>";

            // A section queued by the caller takes precedence. Otherwise one is chosen by role
            // only when the page is set to go into the record.
            var sekcjaWydruku = wydrukDoSekcji
                ?? (strona.DoOperatu ? SekcjeOperatu.PoRoli(strona.DolaczDoSekcji) : null);
            // Without printer output, a target section means the PDF goes into the record under a
            // free name and the method ends. No file dialog is shown.
            if (!dlg.NaDrukarke && sekcjaWydruku != null)
            {
                try
                {
                    var nazwa = WolnaNazwaSzkicu(sekcjaWydruku);
                    DolaczDoOperatu(sekcjaWydruku.Katalog + nazwa, RenderujPdf(nazwa), sekcjaWydruku.Rola);
                    _status.Text = $"Wydruk 1:{skala} dołączony do operatu — „{sekcjaWydruku.Nazwa}”: {nazwa}. Zapisz projekt."
                        + uwagaWydruku;
                    await PokazSekcjeOperatu(sekcjaWydruku);
                }
                catch (Exception ex)
                {
                    Diagnostyka.Loguj(ex, "Wydruk do operatu");
                    _status.Text = "Nie udało się dołączyć wydruku do operatu: " + ex.Message;
                }
                return;
            }

            // The try block is the body of this if. With printer output chosen but no printer
            // named, control falls through to the file save below.
            if (dlg.NaDrukarke && dlg.Drukarka is { Length: > 0 } wskazanaDrukarka)
            try
            {
                var bajtyDoDruku = RenderujPdf(NazwaWydruku(skala, "pdf"));

                if (dlg.PodgladPrzedWydrukiem)
                {
                    var opisPodgladu = $"Skala 1:{skala} · arkusz {dlg.SzerokoscMm:0} × {dlg.WysokoscMm:0} mm "
                        + $"· {wskazanaDrukarka}";
                    // Closing the preview without confirming cancels the job before anything
                    // reaches the printer.
                    if (!await new OknoPodgladWydruku(bajtyDoDruku, opisPodgladu).Pokaz(this))
                    {
                        _status.Text = "Wydruk odwołany z podglądu.";
                        return;
                    }
                }

                _status.Text = $"Wysyłanie wydruku 1:{skala} na drukarkę „{wskazanaDrukarka}”…";
                // Copies and sheet size are read into locals so the background task works on plain
                // values rather than the dialog.
                int kopii = dlg.Kopie;
                double arkuszSzer = dlg.SzerokoscMm, arkuszWys = dlg.WysokoscMm;
                var wynik = await System.Threading.Tasks.Task.Run(() =>
                    Drukarki.Drukuj(wskazanaDrukarka, bajtyDoDruku, kopii, arkuszSzer, arkuszWys));
                // A failed print returns before any copy is added to the record.
                if (!wynik.Ok)
                {
                    _status.Text = "Nie udało się wydrukować: " + wynik.Powod;
                    return;
                }

                string dopiskaOperatu = "";
                // The same PDF bytes that were printed are stored. The earlier attach path
                // returns, so a section here only comes from the printer branch.
                if (sekcjaWydruku is { } wKopie)
                {
                    try
                    {
                        // Kopia nie nadpisuje ostatniego arkusza szkicu
                        // — wejścia i wydruki rozchodzą się po numerach.
                        var nazwa = WolnaNazwaSzkicu(wKopie);
                        DolaczDoOperatu(wKopie.Katalog + nazwa, bajtyDoDruku, wKopie.Rola);
                        dopiskaOperatu = $" Kopia trafiła do operatu — „{wKopie.Nazwa}”: {nazwa}. Zapisz projekt.";
                    }
                    catch (Exception ex)
                    {
                        Diagnostyka.Loguj(ex, "Kopia wydruku do operatu");
                        dopiskaOperatu = " Kopii nie udało się dołączyć do operatu: " + ex.Message;
                    }
                }

                // On success the printer's message, if any, follows the copy count, then the
                // record and WMS or template notes.
                _status.Text = $"Wydruk 1:{skala} wysłany na drukarkę „{wskazanaDrukarka}”"
                    + (kopii > 1 ? $", kopii: {kopii}" : "") + "."
                    + (wynik.Powod is { Length: > 0 } p ? " " + p : "")
                    + dopiskaOperatu
                    + uwagaWydruku;
                return;
            }
            catch (Exception ex)
            {
                Diagnostyka.Loguj(ex, "Wydruk na drukarce");
                _status.Text = "Nie udało się wydrukować: " + ex.Message;
                return;
            }
            // Without a storage provider, for example when the window is not attached to a top
            // level, the method ends silently.
            var sp = TopLevel.GetTopLevel(this)?.StorageProvider;
            if (sp == null) return;

            // Filtry zapisu ruszają za wybranym formatem — PDF-a nie da się
            // zapisać jako „.tiff” ani w oknie dialogowym, ani w nazwie.
            var wybor = new FilePickerSaveOptions
            {
                Title = "Zapis wydruku",
                SuggestedFileName = NazwaWydruku(skala, dlg.FormatPliku),
                SuggestedStartLocation = _katalogWydruku is { Length: > 0 } dirW
                    ? await sp.TryGetFolderFromPathAsync(dirW) : null,
                DefaultExtension = dlg.FormatPliku,
                FileTypeChoices = TypyPlikowWydruku(dlg.FormatPliku),
            };
            // A null result means the user cancelled, which needs no status change.
            var file = await sp.SaveFilePickerAsync(wybor);
            if (file == null) return; // anulowano — cichutko, bez rozmowy
            try
            {
                // The format follows the extension of the chosen name: .pdf gives PDF bytes, .svg
                // the raw SVG, and any other name the HTML wrapper.
                if (file.Name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    var bajty = RenderujPdf(file.Name);
                    await using (var s = await file.OpenWriteAsync())
                        await s.WriteAsync(bajty);
                }
                else
                {
                    // The template is used only in PDF output, so in this branch the note is set
                    // to say the template was left out.
                    if (strona.MaWzorzec) uwagaWydruku = " Wzorzec PDF działa wyłącznie przy zapisie do PDF.";
                    await using var s = await file.OpenWriteAsync();
                    // UTF-8 is written without a byte order mark, matching the charset declared in
                    // the HTML head.
                    using var w = new StreamWriter(s, new System.Text.UTF8Encoding(false));
                    await w.WriteAsync(file.Name.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) ? svgWydruku : html);
                }
                // The folder is remembered only after a successful write and becomes the suggested
                // location next time.
                _katalogWydruku = Path.GetDirectoryName(file.Path.LocalPath);
                _status.Text = $"Zapisano wydruk 1:{skala} → {file.Name}."
                    + (file.Name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                        ? " Drukuj w rozmiarze rzeczywistym (100%)."
                        : " W oknie druku 100%, marginesy „brak”.")
                    + uwagaWydruku;
                // Opening the saved file through the shell is a convenience: failures are logged
                // and the save still counts as done.
                if (dlg.OtworzPoZapisie)
                {
                    try { System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(file.Path.LocalPath) { UseShellExecute = true }); }
                    catch (Exception ex) { Diagnostyka.Loguj(ex, "Otwarcie wydruku"); }
                }
            }
            catch (Exception ex) { Diagnostyka.Loguj(ex, "Wydruk"); _status.Text = "Błąd zapisu wydruku: " + ex.Message; }
        }
    }
}
