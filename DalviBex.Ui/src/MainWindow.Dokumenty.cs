/*
 * Manages the documents attached to the project (resource materials, the technical report and
 * other PDFs), their roles, the contractor profile whose options the operat uses, and image
 * insertion onto the map. Unsaved changes live in three in-memory collections: entry bytes in
 * _przejeteZalaczniki, descriptions in _opisyZalacznikow and removals in _usunieteZalaczniki.
 * These take precedence over what Projekt reads from the saved project file, and every edit only
 * asks the user to save. The section methods do not print. They set _wydrukDoSekcji and
 * _poZamknieciuDokumentow so the Wydruk step runs after the documents window closes, and the
 * finished PDF goes into that section.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Media;
using DalviBex.Rdzen;
using Avalonia.Input;
using Avalonia.Layout;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Linq;
using System.IO;

namespace DalviBex.Ui
{
    public partial class MainWindow : Window
    {
        private async System.Threading.Tasks.Task<bool> DodajMaterial()
        {
            var pdf = await WybierzPdf("Wskaż dokument materiałów zasobu (PDF)", true);
            if (pdf.Count == 0) return false;
            // With several files picked, kinds flagged PiszSam are left out, because such a role
            // may belong to only one document in the operat and could not go to the whole batch.
            var rodzaje = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Select(pdf.Count == 1 ? RodzajeMaterialow : System.Linq.Enumerable.Where(RodzajeMaterialow, r => !r.PiszSam),
                    r => (r.Rola, r.Nazwa)));
            var okno = new OknoOznaczMaterial(new List<string>(), new Dictionary<string, string>(), rodzaje,
                pdf.Count == 1 ? pdf[0].Nazwa : $"wskazanych dokumentów: {pdf.Count}");
            if (!await okno.Pokaz(this)) return false;
            // First throws if the dialog returns a role not present in RodzajeMaterialow.
            var rodzaj = System.Linq.Enumerable.First(RodzajeMaterialow, r => r.Rola == okno.Rola);
            foreach (var (nazwa, bajty) in pdf)
            {
                // Entries are keyed by the bare file name under "Materialy/", so a file with a
                // name already in use replaces that entry's bytes and description.
                var wpis = "Materialy/" + nazwa;
                _przejeteZalaczniki[wpis] = bajty;
                // Taking the entry off the removal set revives a name that was deleted earlier but
                // not yet saved, so DokumentyORolach lists it again.
                _usunieteZalaczniki.Remove(wpis);
                _opisyZalacznikow[wpis] = new Projekt.OpisZalacznika
                {
                    Rola = rodzaj.Rola,
                    Rozmiar = bajty.LongLength
                };
                // Only reachable with a single file when the kind is PiszSam, since the batch list
                // excludes those kinds; the new file keeps the role and other holders are demoted.
                if (rodzaj.PiszSam) ZdejmijRoleInnym(wpis, rodzaj.Rola);
            }
            _status.Text = pdf.Count == 1
                ? $"Dodano: {pdf[0].Nazwa} jako {rodzaj.Nazwa} — zapisz projekt."
                : $"Dodano materiałów: {pdf.Count} ({rodzaj.Nazwa}) — zapisz projekt.";
            return true;
        }

        private async System.Threading.Tasks.Task<bool> OznaczMaterial()
        {
            // Lists material documents from memory and from the saved project, each paired with
            // its current role so the dialog can show it.
            var dokumenty = System.Linq.Enumerable.ToList(DokumentyORolach(CzyRolaMaterialu));
            var skojarzone = System.Linq.Enumerable.ToDictionary(dokumenty, d => d.Nazwa, d => RolaWpisu(d.Nazwa));
            if (dokumenty.Count == 0)
            {
                await PustyWykaz(GrupaMaterialy, "W projekcie nie ma jeszcze żadnych materiałów zasobu.");
                return false;
            }
            var okno = new OknoOznaczMaterial(dokumenty.Select(d => d.Nazwa).ToList(), skojarzone,
                System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(RodzajeMaterialow, r => (r.Rola, r.Nazwa))), null);
            if (!await okno.Pokaz(this) || okno.Wybrany is not { } wybrany) return false;
            // The description is rebuilt with the new role, while size and page count are carried
            // over from the memory copy or, failing that, from the project file.
            _opisyZalacznikow[wybrany] = new Projekt.OpisZalacznika
            {
                Rola = okno.Rola,
                Rozmiar = OpisWpisu(wybrany)?.Rozmiar ?? 0,
                Strony = OpisWpisu(wybrany)?.Strony
            };
            if (System.Linq.Enumerable.FirstOrDefault(RodzajeMaterialow, r => r.Rola == okno.Rola).PiszSam)
                ZdejmijRoleInnym(wybrany, okno.Rola);
            _status.Text = System.IO.Path.GetFileName(wybrany) + " — oznaczono jako " +
                System.Linq.Enumerable.First(RodzajeMaterialow, r => r.Rola == okno.Rola).Nazwa + "; zapisz projekt.";
            return true;
        }

        /// <summary>
        /// Uses the trimmed title when it has any non-blank text; otherwise it uses the file name
        /// without its extension, so "Materialy/mapa.pdf" gives "mapa".
        /// </summary>
        private string NazwaDoSpisu(string wpis, SekcjaOperatu sekcja) =>
            OpisWpisu(wpis)?.Tytul is { } t && t.Trim().Length > 0 ? t.Trim() : Path.GetFileNameWithoutExtension(wpis);

        // Opis wpisu także tego, którego nie ma w pamięci — wtedy z pliku projektu.
        private DalviBex.Rdzen.Projekt.OpisZalacznika? OpisWpisu(string wpis)
        {
            // The memory description wins. The file lookup ignores case and runs only when a
            // project path is set, so a new unsaved project yields null for unknown entries.
            if (_opisyZalacznikow.TryGetValue(wpis, out var opis)) return opis;
            var sciezka = _sciezkaProjektu;
            if (sciezka is { Length: > 0 })
                foreach (var (nazwa, o) in DalviBex.Rdzen.Projekt.OdczytajZalaczniki(sciezka))
                    if (string.Equals(nazwa, wpis, StringComparison.OrdinalIgnoreCase)) return o;
            return null;
        }

        /// <summary>
        /// An entry with no description anywhere reports an empty role.
        /// </summary>
        private string RolaWpisu(string wpis) => OpisWpisu(wpis)?.Rola ?? "";

        // Jedna rola dokumentu w całym operacie: dokument dostaje ją, której
        // ktoś właśnie użył — reszta traci.
        private void ZdejmijRoleInnym(string zostaje, string rola)
        {
            // Example: A and B both hold role X. Calling this with zostaje = A rewrites B's
            // description to RolaMaterialZasobu, keeping B's size and pages, while A is skipped by
            // the case-insensitive comparison.
            foreach (var dokument in DokumentyORolach(r => r == rola))
            {
                var wpis = dokument.Nazwa;
                if (string.Equals(wpis, zostaje, StringComparison.OrdinalIgnoreCase)) continue;
                var opis = OpisWpisu(wpis);
                _opisyZalacznikow[wpis] = new Projekt.OpisZalacznika
                {
                    Rola = RolaMaterialZasobu,
                    Rozmiar = opis?.Rozmiar ?? 0,
                    Strony = opis?.Strony
                };
            }
        }

        private async System.Threading.Tasks.Task<bool> SzkicZSekcji(SekcjaOperatu sekcja)
        {
            // Without an active project or with no loaded GML base there is nothing to draw, so
            // the user is told and the section stays untouched.
            if (!_projektAktywny || _obszar.LiczbaBaz == 0)
            {
                await new OknoPotwierdzenie(sekcja.Nazwa, "Nie ma wczytanych danych GML — nie ma z czego złożyć szkicu.",
                    "OK", "", false).Pokaz(this);
                return false;
            }
            // Preselects the first page definition whose trimmed DolaczDoSekcji equals the section
            // role, so the print dialog opens with the matching template.
            var formatzestawu = SkladDefinicjiStron.Wczytaj()
                .FirstOrDefault(d => d.DolaczDoSekcji.Trim() == sekcja.Rola);
            if (formatzestawu != null) SkladDefinicjiStron.OstatnioWybrana = formatzestawu.Nazwa;
            _wydrukDoSekcji = sekcja;
            _status.Text = sekcja.Nazwa + ": wybierz skalę i arkusz" +
                (formatzestawu != null ? " (formatka „" + formatzestawu.Nazwa + "”)" : "") +
                " — gotowy PDF stanie w sekcji operatu.";
            // Returning true with these fields set defers the actual print until the documents
            // window closes; the section then receives the PDF on its own.
            _poZamknieciuDokumentow = Wydruk;
            _sekcjaWrociSama = true;
            return true;
        }

        private async System.Threading.Tasks.Task<bool> MapaZeZmianamiZSekcji()
        {
            if (!_projektAktywny || _obszar.LiczbaBaz == 0)
            {
                await new OknoPotwierdzenie(FormatkaPorownania, "Nie ma wczytanych danych GML — nie ma z czego złożyć mapy.",
                    "OK", "", false).Pokaz(this);
                return false;
            }
            var nowe = new HashSet<string>(StringComparer.Ordinal);
            var dowiazaneZam = new HashSet<string>(StringComparer.Ordinal);
            // Each active object in a loaded session is sorted: objects whose local id
            // MennicaWersji marks as own count as new, and other objects whose graph has a closed
            // predecessor count as linked to closed versions. Bases with no session are skipped.
            foreach (var b in _obszar.WczytaneBazy)
            {
                var z = _obszar.Sesja(b);
                if (z is null) continue;
                var wczytana = _obszar.Wczytana(b);
                foreach (var o in z.Aktywne)
                {
                    var wlasny = MennicaWersji.Wlasny(o.Id.LokalnyId);
                    if (wlasny) nowe.Add(o.GmlId);
                    else if (wczytana is not null && wczytana.Graf.MaZamknietegoPoprzednika(o)) dowiazaneZam.Add(o.GmlId);
                }
            }
            // Both groups together form the highlighted block on the map; removed objects are
            // counted separately.
            var doBloku = new HashSet<string>(nowe, StringComparer.Ordinal);
            doBloku.UnionWith(dowiazaneZam);
            var usuniete = ObiektyWykreslone(_obszar.WczytaneBazy.ToArray());
            // With no changes at all, the question's confirm button continues and produces a "no
            // changes" map, while Anuluj stops.
            if (doBloku.Count == 0 && usuniete.Count == 0
                && !await new OknoPotwierdzenie(FormatkaPorownania,
                    "W danych nie ma ani obiektów nowych lub zmienionych, ani usuniętych — nie ma czego pokazać jako zmianę." +
                    "\n\nJeżeli porównanie wypadło bez zmian, użyj przycisku „Generuj mapę bez zmian”.",
                    "Generuj mapę bez zmian", "Anuluj").Pokaz(this))
                return false;
            // The comparison date falls back to today, formatted dd.MM.yyyy with invariant
            // culture, when the workspace has none.
            var okno = new OknoMapaZeZmianami(
                _obszar.DataPorownania.Length > 0 ? _obszar.DataPorownania : DateTime.Now.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture),
                nowe.Count, dowiazaneZam.Count, usuniete.Count);
            if (!await okno.Pokaz(this)) return false;
            // The working state is stored before the block is replaced and the layer of removed
            // objects is dropped, so the map shows only the new block.
            _obszar.ZapamietajRobocza(false);
            _mapa.UstawBlokGml(doBloku);
            _obszar.Robocza.Warstwy.RemoveAll(w => string.Equals(w.Nazwa, "Porównanie z terenem — usunięte", StringComparison.OrdinalIgnoreCase));
            _mapa.OdswiezDaneWlasne();
            KolorDaneWlasne();
            // Removed objects reach the print only when the user asked for them and some exist.
            // Each gets the chosen colour only if highlighting is on, otherwise the colour map is
            // empty.
            _wykresloneNaWydruk = okno.ZUsunietymi && usuniete.Count > 0
                ? (usuniete,
                    okno.WyrozniajKolorem
                        ? usuniete.ToDictionary(o => o.GmlId, _ => okno.KolorUsunietych, StringComparer.Ordinal)
                        : new Dictionary<string, uint>(StringComparer.Ordinal),
                    new HashSet<string>(StringComparer.Ordinal), "")
                : null;
            _przekreslicNaWydruku = okno.ZUsunietymi && okno.Przekreslenie && usuniete.Count > 0
                ? (usuniete, okno.KolorPrzekreslenia) : null;
            OknoWydruku.ZaproponujUstawienia(okno.KolorNowych, false, Array.Empty<string>());
            if (System.Linq.Enumerable.Any(SkladDefinicjiStron.Wczytaj(), d => string.Equals(d.Nazwa, FormatkaPorownania, StringComparison.OrdinalIgnoreCase)))
                SkladDefinicjiStron.OstatnioWybrana = FormatkaPorownania;
            _wyjatkiKoloruBloku = null;
            _wydrukNaCzarno = okno.NaCzarno;
            // The result counts removed objects even when they are left off the print. For
            // example, 0 in the block and 2 removed gives "zmiany".
            UstawWynikPorownania(doBloku.Count + usuniete.Count > 0 ? "zmiany" : "bez zmian", okno.Data);
            var sekcja = SekcjeOperatu.PoRoli(RolaMapyPorownaniaOperat);
            // The print target changes only when a section with the comparison-map role exists.
            if (sekcja != null) _wydrukDoSekcji = sekcja;
            // Gotowy wydruk — od razu okno Drukuj: wybór skali i arkusza daje gotowy PDF sekcji.
            _status.Text = $"Mapa porównania przygotowana: do pomiaru {doBloku.Count}, " +
                $"do usunięcia {(okno.ZUsunietymi ? usuniete.Count : 0)}. " +
                "Wybierz skalę i arkusz — gotowy PDF stanie w sekcji operatu.";
            _poZamknieciuDokumentow = Wydruk;
            _sekcjaWrociSama = true;
            return true;
        }

        private void ZapiszOperatDoProfilu()
        {
            // With options taken from a foreign project, writing them would overwrite the local
            // profile file, so they stay in memory only. A failed write is logged and does not
            // interrupt the caller.
            if (_operatZProjektu) return; // profilu nie tykamy — opcje tylko pamięciowe
            try { _opcjeOperatu.Zapisz(PlikOpcjiOperatu); }
            catch (Exception ex) { Diagnostyka.Loguj(ex, "Opcje operatu — zapis"); }
        }

        /// <summary>
        /// Returns a status message, with empty meaning nothing to report. The checks run in order:
        /// no number, the current user's number, a known user that can be switched to, options
        /// embedded in the project, and finally a foreign project left as is.
        /// </summary>
        private string UstawProfilZProjektu(string sciezka)
        {
            var numer = Projekt.PoleMetadanych(sciezka, "profilNumer") ?? "";
            if (numer.Length == 0) return "";    // projekt sprzed rejestracji — profil bez zmiany
            if (string.Equals(numer, Rejestracja.Numer, StringComparison.OrdinalIgnoreCase))
            { PrzeladujProfil(); return ""; }    // to Twój projekt — inaczej wracają opcje po poprzedniej firmie
            if (Rejestracja.Uzytkownicy.Any(u => string.Equals(u.Numer, numer, StringComparison.OrdinalIgnoreCase))
                && Rejestracja.Przelacz(numer))
            { PrzeladujProfil(); return $"Wykonawca z projektu: {Rejestracja.Firma}."; }
            // This fallback does not switch the profile; it replaces the options in memory and
            // marks them so ZapiszOperatDoProfilu leaves the profile file alone.
            var opcje = Projekt.OperatZProjektu(sciezka);
            if (opcje != null)
            {
                _opcjeOperatu = opcje;           // dane tego projektu
                _operatZProjektu = true;
                return $"Dane wykonawcy ({Projekt.PoleMetadanych(sciezka, "profilNazwa") ?? numer}) pochodzą z projektu — klucza tej firmy nie ma na tym komputerze.";
            }
            return $"Projekt należy do innego wykonawcy ({numer}), którego klucza nie ma na tym komputerze.";
        }

        /// <summary>
        /// Each registered user's directory holds its own operat.json; without one, the common
        /// settings folder is used.
        /// </summary>
        private static string PlikOpcjiOperatu =>
            Rejestracja.KatalogBiezacego is { Length: > 0 } katalog
                ? Path.Combine(katalog, "operat.json")
                : Path.Combine(Ustawienia.Folder, "operat.json");

        private void PrzeladujProfil()
        {
            // The profile is applied first, because PlikOpcjiOperatu depends on the active
            // registration; clearing the flag allows saving to the profile again.
            Ustawienia.ZastosujProfil();                 // ustawienia profilu aktywnego
            _opcjeOperatu = Rdzen.OpcjeOperatu.Wczytaj(PlikOpcjiOperatu);
            _operatZProjektu = false;
        }

        // Rola z bieżącego opisu, a bez niego — ta zapisana w pliku projektu.
        private string RolaDokumentu(string wpis, string rolaZPliku) =>
            _opisyZalacznikow.TryGetValue(wpis, out var opis) ? opis.Rola : rolaZPliku;

        /// <summary>
        /// Merges documents whose role matches the predicate, keyed by exact name. In-memory
        /// entries need both a description and bytes, and project-file entries fill in the rest.
        /// The result is sorted by name in the current culture.
        /// </summary>
        private List<(string Nazwa, string Rola, byte[] Bajty)> DokumentyORolach(Func<string, bool> rola)
        {
            var wpisy = new Dictionary<string, (string Nazwa, string Rola, byte[] Bajty)>(StringComparer.Ordinal);
            foreach (var (nazwa, opis) in _opisyZalacznikow)
                if (rola(opis.Rola) && _przejeteZalaczniki.TryGetValue(nazwa, out var w))
                    wpisy[nazwa] = (nazwa, opis.Rola, w);
            string? projekt = _sciezkaProjektu;
            if (projekt is { Length: > 0 })
                foreach (var (nazwa, opis) in Projekt.OdczytajZalaczniki(projekt))
                {
                    // A file entry's role is overridden by a memory description, so a document
                    // re-roled in memory is matched by its new role.
                    string rolaDokumentu = RolaDokumentu(nazwa, opis.Rola);
                    // Removed entries, and entries whose bytes were replaced in memory, are not
                    // read back from the file. Example: with a.pdf in memory and a.pdf and b.pdf
                    // saved with role X, a comes from memory and b from the file.
                    if (rola(rolaDokumentu) && !wpisy.ContainsKey(nazwa)
                        && (_usunieteZalaczniki.Contains(nazwa) || _przejeteZalaczniki.ContainsKey(nazwa)))
                        continue;
                    if (rola(rolaDokumentu) && !wpisy.ContainsKey(nazwa))
                        if (Projekt.OdczytajZalacznik(projekt, nazwa) is { } bajty)
                            wpisy[nazwa] = (nazwa, rolaDokumentu, bajty);
                }
            return wpisy.Values.OrderBy(x => x.Nazwa, StringComparer.CurrentCulture).ToList();
        }

        private async Task<bool> DodajSprawozdaniePdf()
        {
            // Only one file is accepted; it is always stored under WpisSprawozdaniaPdf.
            var pdf = await WybierzPdf("Sprawozdanie techniczne (PDF)", false);
            if (pdf.Count == 0) return false;
            // Zastępuje poprzedni wpis bez pytania.
            DolaczDoOperatu(WpisSprawozdaniaPdf, pdf[0].Bajty, RolaSprawozdania);
            _status.Text = "Sprawozdanie techniczne z pliku: " + pdf[0].Nazwa + " — zastąpiło poprzednie; zapisz projekt.";
            return true;
        }

        private async Task<bool> DodajWiele(string tytul, string katalog, string rola)
        {
            var pdf = await WybierzPdf(tytul, true);
            // Entry names are the folder prefix plus the bare file name.
            foreach (var (nazwa, bajty) in pdf) DolaczDoOperatu(katalog + nazwa, bajty, rola);
            if (pdf.Count > 0) _status.Text = $"Dodano dokumentów: {pdf.Count} — zapisz projekt.";
            return pdf.Count > 0;
        }

        private async Task<List<(string Nazwa, byte[] Bajty)>> WybierzPdf(string tytul, bool wiele)
        {
            var wynik = new List<(string, byte[])>();
            var opcje = new FilePickerOpenOptions
            {
                Title = tytul, AllowMultiple = wiele,
                FileTypeFilter = new[] { new FilePickerFileType("Dokument PDF") { Patterns = new[] { "*.pdf" } } }
            };
            foreach (var pickniety in await StorageProvider.OpenFilePickerAsync(opcje))
            {
                // Picked items without a local path are skipped without a message.
                if (pickniety.TryGetLocalPath() is not { Length: > 0 } sciezka) continue;
                byte[] bajty = await File.ReadAllBytesAsync(sciezka);
                // Only the leading "%PDF" bytes are checked, and the file must be longer than four
                // bytes. Each rejected file overwrites the status, so only the last one stays
                // visible. Read errors are not caught here.
                if (bajty.Length <= 4 || bajty[0] != (byte)'%' || bajty[1] != (byte)'P' || bajty[2] != (byte)'D' || bajty[3] != (byte)'F')
                    _status.Text = "Pominięto plik, który nie jest PDF: " + pickniety.Name + ".";
                else wynik.Add((Path.GetFileName(sciezka), bajty));
            }
            return wynik;
        }

        private async Task WstawRasterZPliku(WarstwaRobocza w)
        {
            var opcje = new FilePickerOpenOptions
            {
                Title = "Obraz do wstawienia na mapę", AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("Obraz PNG lub JPEG") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg" } } }
            };
            var pliki = await StorageProvider.OpenFilePickerAsync(opcje);
            if (pliki.Count == 0) return;
            if (pliki[0].TryGetLocalPath() is not { Length: > 0 } sciezka) return;
            byte[] bajty;
            // Read errors are shown in the status with an error sound instead of being thrown.
            try { bajty = await File.ReadAllBytesAsync(sciezka); }
            catch (Exception ex)
            {
                _status.Text = "Nie udało się wczytać pliku: " + ex.Message;
                Dzwiek.Blad();
                return;
            }
            // The file name serves as the raster's label during insertion.
            await ZacznijWstawianieRastra(w, bajty, Path.GetFileName(sciezka));
        }

        private async Task WstawRasterZeSchowka(WarstwaRobocza w)
        {
            var schowek = Clipboard;
            if (schowek is null)
            {
                _status.Text = "Schowek jest niedostępny.";
                Dzwiek.Blad();
                return;
            }
            // A null result means no image in a format SchowekObrazu can extract, so the user is
            // pointed to saving a PNG or JPEG and inserting it from file.
            byte[]? bajty = await SchowekObrazu.Pobierz(schowek);
            if (bajty is null)
            {
                Dzwiek.Blad();
                await new OknoPotwierdzenie("Schowek bez obrazu",
                    "W schowku nie ma obrazu w formacie, który program potrafi stąd wziąć." +
                    "\n\nZapisz obraz do pliku PNG albo JPEG (choćby w Paincie) i wstaw go pozycją „Wstaw raster (obraz)…”.",
                    "OK", "", false).Pokaz(this);
                return;
            }
            await ZacznijWstawianieRastra(w, bajty, "obraz ze schowka");
        }

    }
}
