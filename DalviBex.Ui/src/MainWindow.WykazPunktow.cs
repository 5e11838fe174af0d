/*
 * Builds the PDF listings behind the report menu: boundary-point coordinates grouped by change
 * status, parcel owners, and parties that own network objects. It also holds helpers that detect
 * parcel changes, find a boundary point by coordinate, suggest values for an attribute, and name a
 * GESUT class. Each report handler follows the same path: it collects active objects from _obszar,
 * stops with a message when there is nothing to list, asks for scope or a signing person, renders
 * the PDF bytes, offers a save picker, and writes counts to _status. The boundary-point and
 * parcel-change paths first run the comprehensive check on EGiB and stop while it reports errors,
 * because parcel-to-point relations are reconciled only on save. The boundary-point listing can
 * also be attached to the project.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DalviBex.Rdzen;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace DalviBex.Ui;

public partial class MainWindow
{
    /// <summary>
    /// Returns the first active EGB_PunktGraniczny that has any geometry vertex within the
    /// tolerance passed to Blisko of w, or null when none matches; when several points qualify,
    /// enumeration order decides.
    /// </summary>
    private ObiektGml? PunktGranicznyWe(Wspolrzedna w) => _obszar.WszystkieAktywne.FirstOrDefault(o => o.NazwaKlasy == "EGB_PunktGraniczny" && ParserGeometrii.Wspolrzedne(o.Element).Any(p => p.Blisko(w, 0.0005)));

    /// <summary>
    /// Returns null when the comprehensive check finds any error-weight defect; otherwise it
    /// returns the change list that ZmianyEwidencyjne.Wykryj derives from active and removed
    /// parcels.
    /// </summary>
    private System.Collections.Generic.List<ZmianyEwidencyjne.Zmiana>? WykryjZmianyDzialek(SesjaEdycji sesja, WczytanaBaza wb)
    {
        // Only defects of weight Blad block the report; lower-weight defects still let it run.
        int bledy = KontrolaKompleksowa.Sprawdz(wb, _schematAtr, _katGeometrii, KonfiguracjaSystemowa.SkalowanieOpisuMin, KonfiguracjaSystemowa.SkalowanieOpisuMax, PierscienieZakresuPracy()).Count(u => u.Waga == WagaUsterki.Blad);
        if (bledy > 0)
        {
            new OknoPotwierdzenie("Raport — plik wymaga poprawy", $"Kontrola znalazła {Polszczyzna.DoMowy(bledy, "błąd", "błędy", "błędów")} w EGiB. Raport opisywałby stan, który nie przeszedłby do ośrodka — między innymi relacje działka → punkty graniczne uzgadniane są dopiero przy zapisie.\n\nUruchom Kontrole → Kompleksowe sprawdzenie plików albo zapisz plik GML, a potem powtórz.", "Rozumiem", "", false).Pokaz(this);
            // Triggers the full EGiB check and returns null, so the caller builds no report from a
            // state that would not pass.
            PelnaKontrola(Baza.EGiB, true); return null;
        }
        var dzialki = sesja.Aktywne.Where(o => o.NazwaKlasy == "EGB_DzialkaEwidencyjna").ToList();
        // A parcel counts as removed when the graph marks the whole object as ended and no active
        // parcel shares its identity; a parcel whose identity is still active is treated as
        // changed, not removed.
        var usuniete = wb.Graf.Obiekty.Where(o => o.NazwaKlasy == "EGB_DzialkaEwidencyjna" && o.Cykl.KoniecObiekt != null && !dzialki.Any(a => a.Tozsamosc.Equals(o.Tozsamosc))).ToList();
        // The first callback finds a parcel's previous version, and the second decides whether its
        // local id was issued by MennicaWersji.
        return ZmianyEwidencyjne.Wykryj(dzialki, usuniete,
            o =>
            {
                ObiektGml? stara = null;
                foreach (var w in wb.Graf.Wersje(o.Tozsamosc))
                {
                    // Skips the object itself and any version without a version end, so only
                    // closed versions compete.
                    if (ReferenceEquals(w, o) || w.Cykl.KoniecWersjaObiekt == null) continue;
                    // Keeps the closed version with the latest WersjaId, with a null id ranking as
                    // DateTime.MinValue. Because the comparison is strict, the first version seen
                    // wins a tie; for example, two versions both with null ids keep the earlier
                    // one.
                    if (stara is null || (w.Id.WersjaId ?? DateTime.MinValue) > (stara.Id.WersjaId ?? DateTime.MinValue)) stara = w;
                }
                return stara;
            },
            o => MennicaWersji.Wlasny(o.Id.LokalnyId));
    }

    /// <summary>
    /// Menu entry point: builds the listing for saving, not for the operat, and discards the
    /// result.
    /// </summary>
    public async void OnRaportZmianPunkty(object s, RoutedEventArgs e) => await WykazPunktowGranicznychZDanych(false);

    /// <summary>
    /// Returns true when the listing ends up in the project or operat, and false on missing data,
    /// check errors, an empty scope or any cancelled dialog. A failed or cancelled file save still
    /// returns true if the PDF was already attached.
    /// </summary>
    private async Task<bool> WykazPunktowGranicznychZDanych(bool doOperatu)
    {
        var sesja = _obszar.Sesja(Baza.EGiB); var wb = sesja == null ? null : _obszar.Wczytana(Baza.EGiB);
        if (sesja == null || wb == null) { _status.Text = "Baza EGiB nie jest wczytana."; Dzwiek.Blad(); return false; }
        // Uses ordinal comparison, so GmlId matching is exact and case-sensitive.
        var pkBloku = _mapa.BlokGmlId.ToHashSet(StringComparer.Ordinal);
        var punktyBloku = _obszar.WszystkieAktywne.Where(o => o.NazwaKlasy == "EGB_PunktGraniczny" && pkBloku.Contains(o.GmlId)).ToList();
        // Returns null on cancel; otherwise Item1 is the chosen person (possibly null), Item2
        // selects the block scope, and Item3 asks for the edit window.
        var dlg = await WybierzOsobeIZakresWykazu("Wykaz współrzędnych punktów granicznych", punktyBloku.Count);
        if (dlg is null) return false;
        bool dlaBloku = dlg.Value.Item2;
        var pieczec = dlg.Value.Item1;
        // Keyed by GmlId, so a boundary point shared by several parcels appears once in the
        // listing.
        var wszystkie = new System.Collections.Generic.Dictionary<string, ObiektGml>(StringComparer.Ordinal);
        if (dlaBloku)
        {
            // The block scope skips the defect check and the parcel lookup; it lists exactly the
            // selected points.
            foreach (var p in punktyBloku) wszystkie[p.GmlId] = p;
        }
        else
        {
            // Same blocking rule as WykryjZmianyDzialek, but the dialog is awaited and the method
            // returns false.
            int bledy = KontrolaKompleksowa.Sprawdz(wb, _schematAtr, _katGeometrii, KonfiguracjaSystemowa.SkalowanieOpisuMin, KonfiguracjaSystemowa.SkalowanieOpisuMax, PierscienieZakresuPracy()).Count(u => u.Waga == WagaUsterki.Blad);
            if (bledy > 0)
            { await new OknoPotwierdzenie("Raport — plik wymaga poprawy", $"Kontrola znalazła {Polszczyzna.DoMowy(bledy, "błąd", "błędy", "błędów")} w EGiB. Relacje działka → punkty graniczne uzgadniane są dopiero przy zapisie, więc wykaz opisywałby stan, którego w pliku jeszcze nie ma.\n\nUruchom Kontrole → Kompleksowe sprawdzenie plików albo zapisz plik GML, a potem powtórz.", "Rozumiem", "", false).Pokaz(this); PelnaKontrola(Baza.EGiB, true); return false; }
            var dzialki = sesja.Aktywne.Where(o => o.NazwaKlasy == "EGB_DzialkaEwidencyjna").ToList();
            var usuniete = wb.Graf.Obiekty.Where(o => o.NazwaKlasy == "EGB_DzialkaEwidencyjna" && o.Cykl.KoniecObiekt != null && !dzialki.Any(a => a.Tozsamosc.Equals(o.Tozsamosc))).ToList();
            // Removed parcels serve only this emptiness test: with removed parcels but no active
            // ones, the listing continues with no points.
            if (dzialki.Count == 0 && usuniete.Count == 0) { await PustyWykaz("Wykaz współrzędnych punktów granicznych", "W danych nie zaszły zmiany umożliwiające wygenerowanie wykazu zmian."); return false; }
            foreach (var d in dzialki) DopiszPunktyZmian(d, wszystkie);
        }
        var projektowane = new System.Collections.Generic.List<ObiektGml>();
        var zmodyfikowane = new System.Collections.Generic.List<ObiektGml>();
        var bezZmian = new System.Collections.Generic.List<ObiektGml>();
        foreach (var o in wszystkie.Values)
        {
            // Classification order matters: a locally issued id means projected even if a closed
            // predecessor exists, and only the remaining points are checked for a closed
            // predecessor (modified) before defaulting to unchanged.
            if (MennicaWersji.Wlasny(o.Id.LokalnyId)) projektowane.Add(o);
            else if (wb.Graf.MaZamknietegoPoprzednika(o))
                zmodyfikowane.Add(o);
            else bezZmian.Add(o);
        }
        string nr = _obszar.NumerPracy ?? "";
        // Three parts in a fixed order (projected, modified, unchanged); only the projected table
        // is built with the true flag.
        var czesci = new System.Collections.Generic.List<WykazPunktow.Dokument>
        {
            ZbudujTabele(projektowane, "", nr, true),
            ZbudujTabele(zmodyfikowane, "", nr, false),
            ZbudujTabele(bezZmian, "", nr, false),
        };
        bool zmieniono = false;
        if (dlg.Value.Item3)
        {
            // Cancelling the edit window aborts without producing a PDF; Zmieniono is passed on to
            // WykazPunktow.Pdf.
            var oknoE = new OknoEdycjiWykazu(czesci); if (!await oknoE.Pokaz(this)) return false; zmieniono = oknoE.Zmieniono;
        }
        byte[] bajty = WykazPunktow.Pdf(czesci, LogoZKonfiguracji(), WysokoscLogo(),
            KonfiguracjaSystemowa.LogoGoraMm, KonfiguracjaSystemowa.LogoDolMm,
            pieczec == null ? null : PieczatkaOsoby(pieczec).Item2, zmieniono);
        // When doOperatu is true the question is never asked, because of short-circuit evaluation.
        bool doProjektuPkt = doOperatu || await PytajODolaczenieDoProjektu("wykaz współrzędnych punktów granicznych", "wykaz-wspolrzednych-granicznych");
        if (doProjektuPkt) DolaczWykazDoProjektu("wykaz-wspolrzednych-punktow-granicznych.pdf", bajty, "wykaz-wspolrzednych-granicznych", "Wykaz współrzędnych punktów granicznych");
        // The operat path stops here without a save dialog and tells the user to save the project.
        if (doOperatu) { _status.Text = $"Wykaz współrzędnych punktów granicznych{(dlaBloku ? " (dla bloku)" : "")} dołączony do operatu — " + $"projektowanych {projektowane.Count}, zmodyfikowanych {zmodyfikowane.Count}, " + $"niezmienionych {bezZmian.Count}. Zapisz projekt."; return true; }
        // Slashes in the work number are replaced because '/' cannot appear in a file name.
        var plik = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        { Title = "Zapisz wykaz zmian w punktach granicznych", SuggestedFileName = ("wykaz-punktow-zmiany-" + _obszar.NumerPracyLubNazwa + ".pdf").Replace('/', '_'), DefaultExtension = "pdf", FileTypeChoices = new[] { new FilePickerFileType("Dokument PDF") { Patterns = new[] { "*.pdf" } } } });
        if (plik == null) return doProjektuPkt;
        // A failed write returns before the preview and the status update, so _status keeps its
        // earlier text.
        if (!await ZapiszDoPliku(plik, bajty)) return doProjektuPkt;
        PokazWykazPoZapisie(plik);
        _status.Text = (doProjektuPkt ? "Dołączono do projektu (WZDE) — zapisz projekt. " : "") + (dlaBloku ? "Wykaz dla bloku. " : "") +
            $"Wykaz zapisany: {plik.Name} — projektowanych {projektowane.Count}, " +
            $"zmodyfikowanych {zmodyfikowane.Count}, niezmienionych {bezZmian.Count}.";
        return doProjektuPkt;
    }

    public async void OnRaportSzczegoly(object s, RoutedEventArgs e) => await WykazSzczegolowZDanych(false);

    /// <summary>
    /// Lists owners of all parcels, or only those selected on the map, and refuses when the data
    /// has no ownership section.
    /// </summary>
    public async void OnRaportWlasciciele(object s, RoutedEventArgs e)
    {
        var dzialki = _obszar.WszystkieAktywne.Where(o => o.NazwaKlasy == "EGB_DzialkaEwidencyjna").ToList();
        if (dzialki.Count == 0) { await PustyWykaz("Wykaz właścicieli", "W projekcie nie ma działek ewidencyjnych — nie ma dla kogo szukać właścicieli."); return; }
        var wBloku = _mapa.BlokGmlId.ToHashSet(StringComparer.Ordinal);
        // Gives the dialog the block count, so it can offer a block scope alongside the total.
        int wZakresie = dzialki.Count(o => wBloku.Contains(o.GmlId));
        var dlg = new OknoWykazWlascicieli(dzialki.Count, wZakresie, false);
        if (!await dlg.Pokaz(this)) return;
        // A null set tells WykazWlascicieli.Zbuduj to take every parcel, while a non-null set
        // limits it to parcels selected on the map.
        System.Collections.Generic.IReadOnlySet<string>? blok = dlg.WszystkieDzialki ? null : dzialki.Where(o => wBloku.Contains(o.GmlId)).Select(o => o.GmlId).ToHashSet(StringComparer.Ordinal);
        var dok = WykazWlascicieli.Zbuduj(_obszar.WszystkieAktywne, blok, _obszar.NumerPracy ?? "", _schematAtr, dlg.Opcje);
        // Checked after building, because only the built document shows whether shares or subjects
        // were present.
        if (!dok.SaDanePodmiotowe) { await PustyWykaz("Wykaz właścicieli", "Dane z PZGiK nie zawierają części podmiotowej — nie ma w nich ani udziałów we własności, ani podmiotów. Wykaz właścicieli da się złożyć wyłącznie z danych, które niosą tę część; ośrodki często wydają do zgłoszenia samą część przedmiotową."); return; }
        var pieczec = await WybierzGeodete("Wykaz właścicieli");
        byte[] bajty = WykazWlascicieli.Pdf(dok, LogoZKonfiguracji(), WysokoscLogo(),
            KonfiguracjaSystemowa.LogoGoraMm, KonfiguracjaSystemowa.LogoDolMm, pieczec == null ? null : PieczatkaOsoby(pieczec).Item2);
        var plik = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        { Title = "Zapisz wykaz właścicieli", SuggestedFileName = ("wykaz-wlascicieli-" + _obszar.NumerPracyLubNazwa + ".pdf").Replace('/', '_'), DefaultExtension = "pdf", FileTypeChoices = new[] { new FilePickerFileType("Dokument PDF") { Patterns = new[] { "*.pdf" } } } });
        if (plik == null) return;
        if (!await ZapiszDoPliku(plik, bajty)) return;
        PokazWykazPoZapisie(plik);
        _status.Text = $"Wykaz właścicieli zapisany: {plik.Name} — pozycji {dok.Pozycje.Count}.";
    }

    public async void OnRaportWladajacy(object s, RoutedEventArgs e)
    {
        // OpisKlasy is passed in so that each GESUT object's class can be turned into a readable
        // name.
        var dok = WykazWladajacych.Zbuduj(_obszar.WszystkieAktywne, _obszar.NumerPracy ?? "", OpisKlasy);
        // The two empty cases are told apart: no GESUT objects at all, versus objects with none
        // having a filled owner attribute.
        if (dok.ObiektowGesut == 0) { await PustyWykaz("Wykaz podmiotów władających sieciami", "W projekcie nie ma obiektów GESUT — nie ma z czego złożyć wykazu."); return; }
        if (dok.Pozycje.Count == 0) { await PustyWykaz("Wykaz podmiotów władających sieciami", "Żaden obiekt GESUT nie ma wypełnionego atrybutu „wladajacy”. Ośrodki wypełniają go nierówno — bywa, że cała paczka przychodzi bez tej informacji."); return; }
        var pieczec = await WybierzGeodete("Wykaz podmiotów władających sieciami");
        byte[] bajty = WykazWladajacych.Pdf(dok, LogoZKonfiguracji(), WysokoscLogo(),
            KonfiguracjaSystemowa.LogoGoraMm, KonfiguracjaSystemowa.LogoDolMm, pieczec == null ? null : PieczatkaOsoby(pieczec).Item2);
        var plik = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        { Title = "Zapisz wykaz podmiotów władających sieciami", SuggestedFileName = ("wykaz-wladajacych-" + _obszar.NumerPracyLubNazwa + ".pdf").Replace('/', '_'), DefaultExtension = "pdf", FileTypeChoices = new[] { new FilePickerFileType("Dokument PDF") { Patterns = new[] { "*.pdf" } } } });
        if (plik == null) return;
        if (!await ZapiszDoPliku(plik, bajty)) return;
        PokazWykazPoZapisie(plik);
        // Reports distinct owners and how many GESUT objects carried an entry out of all GESUT
        // objects.
        _status.Text = $"{"Wykaz podmiotów władających sieciami"} zapisany: {plik.Name} — władających {dok.Pozycje.Count}, " +
            $"obiektów {dok.ObiektowZWpisem} z {dok.ObiektowGesut}.";
    }

    /// <summary>
    /// Suggests values only for the wladajacy attribute, drawn from values already used in active
    /// GESUT objects; any other name gets an empty list.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<string> PodpowiedziAtrybutu(string nazwa)
    {
        if (nazwa != "wladajacy") return System.Array.Empty<string>();
        var zliczenia = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var o in _obszar.WszystkieAktywne)
        {
            if (o.Baza != Baza.GESUT) continue;
            // Looks only at direct child elements, matched by local name regardless of namespace,
            // and takes the first match; the value is trimmed, and blank values are ignored.
            string wart = o.Element.Elements().FirstOrDefault(x => x.Name.LocalName == "wladajacy")?.Value.Trim() ?? "";
            if (wart.Length > 0) zliczenia[wart] = zliczenia.GetValueOrDefault(wart) + 1;
        }
        // Values for which PodpowiedzNaKoniec returns true sort after the rest. Within each group,
        // more frequent values come first, and ties are ordered alphabetically by the current
        // culture: for example, values used 5, 3 and 3 times come out as the 5-use value, then the
        // two 3-use values in alphabetical order.
        return zliczenia.OrderBy(p => PodpowiedzNaKoniec(p.Key)).ThenByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.CurrentCulture)
                        .Select(p => p.Key).ToList();
    }

    /// <summary>
    /// Matches the class in the map catalog, resolving any property name the catalog asks for to
    /// the value of that direct child element, and returns an empty string when nothing matches.
    /// </summary>
    private string OpisKlasy(ObiektGml o)
        => _katMapy.Dopasuj(o.NazwaKlasy, l => o.Element.Elements().FirstOrDefault(x => x.Name.LocalName == l)?.Value)?.Nazwa ?? "";
}
