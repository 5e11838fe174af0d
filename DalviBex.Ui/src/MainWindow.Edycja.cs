/*
 * Edits the GML data and the selection state of the main window: undo and redo, the active object,
 * the shared attribute window, the block, deletion, the clipboard and copies to working layers.
 * Each GML change made here goes through a session call (Modyfikuj, Usun or Dodaj) between
 * _obszar.ZacznijFragmenty and ZakonczFragmenty, the latter in finally. Afterwards the map
 * invalidates the changed geometry and labels, refreshes the base and rebinds _aktywny to the new
 * version, and _okno is rebuilt for it. The block is a set of gml:id values held by the map;
 * changes copy it, alter the copy and set it back. Working-layer edits call ZapamietajRobocza.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Okno główne: cofanie i ponawianie, zaznaczanie obiektu aktywnego i bloku (wg kodu, klasy, maski,
/// relacji), usuwanie obiektów GML, okno atrybutów i zapis atrybutów, relacje z obiektami bloku,
/// schowek obiektów i kopia obiektów GML do warstwy roboczej.
/// </summary>
public partial class MainWindow
{
    /// <summary>Element obiektu skopiowanego Ctrl+C (kopia niezależna od dokumentu).</summary>
    private XElement? _schowekObiektu;

    // ---------------- cofanie ----------------

    /// <summary>Ctrl+Z — cofa ostatni krok (zmiana GML albo warstw roboczych).</summary>
    private void Cofnij() => PrzeniesKrok(cofnij: true);

    /// <summary>Ctrl+Y — ponawia ostatnio cofnięty krok.</summary>
    private void Ponow() => PrzeniesKrok(cofnij: false);

    /// <summary>
    /// One path for undo and redo; only the direction, the messages and the _obszar call differ.
    /// </summary>
    private void PrzeniesKrok(bool cofnij)
    {
        // Preview mode ignores both keys.
        if (_tylkoPodglad) return;
        if (cofnij ? !_obszar.MoznaCofnac : !_obszar.MoznaPonowic)
        {
            _status.Text = cofnij ? "Nie ma czego cofnąć." : "Nie ma czego ponowić.";
            return;
        }
        // tryby edycji obiektów GML trzymają wersję sprzed cofnięcia — kończą się; rysowanie trwa dalej
        if (_mapa.EtykietaObiekt is not null) _mapa.ZakonczPrzesuwanieEtykiety(false);
        // A sign rotation in progress ends without applying its angle.
        if (_mapa.ObracanyObiekt is not null) _mapa.ZakonczObrotZnaku(false);
        // The tool is reset only when no drawing is in progress.
        if (_mapa.AktualneNarzedzie != MapView.Narzedzie.Brak && !RysowanieTrwa()) _mapa.UstawNarzedzie(MapView.Narzedzie.Brak);
        ZamknijMigawkeEtykiet();
        IReadOnlyList<Baza> bazy;
        // The call returns the bases whose GML changed; an empty list means only working layers
        // changed, which the final message reports.
        try { bazy = cofnij ? _obszar.Cofnij() : _obszar.Ponow(); }
        catch (Exception ex)
        {
            Diagnostyka.Loguj(ex, cofnij ? "Cofnij" : "Ponów");
            Dzwiek.Blad();
            _status.Text = (cofnij ? "Nie udało się cofnąć: " : "Nie udało się ponowić: ") + ex.Message;
            return;
        }
        foreach (var b in bazy)
        {
            // Presentation is read again from the restored document, because it is derived from
            // the document's content.
            if (_obszar.Wczytana(b) is { } wczytana)
                wczytana.Kartografia = KatalogPrezentacji.Wczytaj(wczytana.Dokument, wczytana.Opis);
            _mapa.UniewaznijOpisy(b);
            _mapa.Odswiez(b);
        }
        _mapa.OdswiezDaneWlasne();
        _projektZmieniony = true;   // także zmiana warstw roboczych, której podpis nie widzi
        // obiekt aktywny: wersja bieżąca po cofnięciu (albo żadna, gdy obiekt zniknął)
        if (_aktywny is { } a)
        {
            // The active object becomes the current version of the same identity; if the undone
            // step created it, the result is null, the selection clears and the attribute window
            // closes.
            var biezacy = _obszar.Sesja(a.Baza)?.Aktywna(a.Tozsamosc);
            _aktywny = biezacy;
            _mapa.UstawWybrany(biezacy?.GmlId, false);
            if (_okno is { IsVisible: true } okno)
            {
                if (biezacy is not null && _obszar.SesjaObiektu(biezacy) is { } sesja) okno.Buduj(biezacy, sesja);
                else okno.Close();
            }
        }
        KolorDaneWlasne();
        AktualizujMenu();
        AktualizujTytul();
        _status.Text = (cofnij ? "Cofnięto" : "Ponowiono") +
                       (bazy.Count > 0 ? " zmianę danych GML (" + string.Join(", ", bazy) + ")." : " zmianę warstw roboczych.");
    }

    // ---------------- obiekt aktywny ----------------

    /// <summary>Obiekt staje się aktywny (zaznaczony na mapie).</summary>
    private void ZaznaczIAktywnyTenObiekt(ObiektGml o)
    {
        // Only sets the reference and the map selection and refreshes the title and menu; the view
        // is not moved.
        _aktywny = o;
        _mapa.UstawWybrany(o.GmlId, false);
        AktualizujTytul();
        AktualizujMenu();
    }

    /// <summary>U — odznacza obiekt aktywny i figurę.</summary>
    private void OdznaczObiekt()
    {
        // With nothing selected the status text stays as it was.
        if (_aktywny is null && _mapa.WybranaFigura is null) return;
        _aktywny = null;
        _mapa.UstawWybrany(null, false);
        AktualizujTytul();
        AktualizujMenu();
        _status.Text = "Nic nie jest aktywne.";
    }

    /// <summary>Po zmianie aktywnego punktu z menu: opis punktu na pasku stanu.</summary>
    private void OdswiezPunkty()
    {
        if (_mapa.MaAktywnyPunkt) _status.Text = _mapa.OpisAktywnegoPunktu();
        _mapa.Focus();
    }

    /// <summary>Przerysowanie obiektów GML po zmianie ich prezentacji (znaki, obroty).</summary>
    private void RysujTopologie()
    {
        // With an active object only its base is redrawn; otherwise the whole map.
        if (_aktywny is { } a) _mapa.Odswiez(a.Baza);
        else _mapa.Przerysuj();
    }

    /// <summary>Po zmianie etykiet obiektu aktywnego: opisy jego bazy od nowa.</summary>
    private void OdswiezEtykiety()
    {
        if (_aktywny is not { } a) { _mapa.Przerysuj(); return; }
        _mapa.UniewaznijOpisy(a.Baza);
        _mapa.Odswiez(a.Baza);
    }

    /// <summary>Czy obiekt ma co pokazać w etykiecie (opis z katalogu mapy albo tekst z atrybutów).</summary>
    private bool MaCoPokazac(ObiektGml o) =>
        !EtykietyUkryte.Ukryta(o)
        && !string.IsNullOrWhiteSpace(BudowniczyOpisow.Tekst(o, BudowniczyOpisow.Dopasuj(_katMapy, o), _katMapy?.Opisy));

    // ---------------- okno atrybutów ----------------

    /// <summary>E — atrybuty obiektu aktywnego (albo figury); Q — jego współrzędne.</summary>
    private async void OtworzAtrybuty(int kierunek)
    {
        if (_aktywny is { } a)
        {
            // A positive direction shows coordinates (Q); zero or less opens attributes (E).
            if (kierunek > 0) PokazWspolrzedne();
            else EdytujAtrybutyObiektu(a);
            return;
        }
        if (_mapa.WybranaFigura is { } f && _mapa.WybranaFiguraWarstwa is { } w)
        {
            // For a figure the dialog must return true; the working layers are then recorded, its
            // Dodatkowe is cleared and the layers redrawn.
            if (await OknoAtrybutow.Pokaz(this, w, f) != true) return;
            _obszar.ZapamietajRobocza(false);
            f.Dodatkowe = null;
            _mapa.OdswiezDaneWlasne();
            _status.Text = f.Kod ?? f.GmlId ?? "obiekt";
            return;
        }
        _status.Text = "Najpierw wskaż obiekt.";
    }

    /// <summary>Okno atrybutów obiektu GML (jedno na okno główne, przebudowywane dla kolejnych obiektów).</summary>
    private void EdytujAtrybutyObiektu(ObiektGml o)
    {
        // Objects outside the project sessions cannot be edited here.
        if (_obszar.SesjaObiektu(o) is not { } sesja)
        {
            _status.Text = "Obiekt nie należy do danych projektu — atrybutów nie można tu zmienić.";
            return;
        }
        // Re-activates only a different object, so the same object does not refresh the title and
        // menu again.
        if (!ReferenceEquals(_aktywny, o)) ZaznaczIAktywnyTenObiekt(o);
        var okno = OknoAtrybutowGotowe(ZapiszAtrybuty);
        okno.Buduj(o, sesja);
        if (!okno.IsVisible) okno.Show(this);
        else okno.Activate();
    }

    /// <summary>Okno atrybutów gotowe do pokazania: istniejące albo nowe, spięte z oknem głównym.</summary>
    private OknoAtrybutow OknoAtrybutowGotowe(Action<ObiektGml, Dictionary<string, string>> zapisz)
    {
        // A reused window keeps its hooks from creation; only the save callback and the read-only
        // flag are refreshed.
        if (_okno is { } jest)
        {
            jest.ZapiszZmiany = zapisz;
            jest.TylkoOdczyt = _tylkoPodglad;
            return jest;
        }
        var okno = new OknoAtrybutow
        {
            TylkoOdczyt = _tylkoPodglad,
            Schemat = _schematAtr,
            ZapiszZmiany = zapisz,
            CzyWBloku = id => _mapa.WBlokuGml(id),
            MaWypis = MaWypis,
            PodpowiedziAtrybutu = PodpowiedziAtrybutu,
            UsunRelacje = UsunRelacjeObiektu,
            PrzelaczBlok = (o, wl) => UstawWBloku(o.GmlId, wl),
            PokazKsiege = PokazKsiegeWieczysta,
            UzgodnijDzialki = UzgodnijDzialkiBudynku,
            PokazWersjeZOsrodka = PokazWersjeZOsrodka,
            PrzywrocWersje = PrzywrocWersjeZOsrodka,
            DawnyObrysNaMapie = DawnyObrysNaMapie,
            PokazWypis = PokazWypis,
        };
        OknoAtrybutow.KatalogMapyStatyczny = _katMapy;
        // A relation link looks for a current version with that gml:id; a superseded version only
        // gets a status message.
        okno.WskazanoRelacje += gmlId =>
        {
            if (_obszar.WszystkieAktywne.FirstOrDefault(x => x.GmlId == gmlId) is { } cel)
            {
                ZaznaczIAktywnyTenObiekt(cel);
                if (_obszar.SesjaObiektu(cel) is { } s) okno.Buduj(cel, s);
            }
            else _status.Text = "Obiekt " + gmlId + " nie jest wersją bieżącą w danych.";
        };
        // Hover highlights briefly; an empty id is ignored.
        okno.NajechanoRelacje += gmlId => { if (gmlId.Length > 0) _mapa.PodswietlChwilowo(gmlId); };
        okno.ZaznaczBlokiem += ids =>
        {
            _mapa.UstawBlokGml(ids.ToHashSet(StringComparer.Ordinal));
            _status.Text = "Blok: " + Polszczyzna.DoMowy(ids.Count, "obiekt", "obiekty", "obiektów") + ".";
            AktualizujMenu();
        };
        // The field is cleared only if it still holds this window, so closing an old window does
        // not drop a newer one.
        okno.Closed += (_, _) => { if (ReferenceEquals(_okno, okno)) _okno = null; _mapa.Focus(); };
        _okno = okno;
        return okno;
    }

    /// <summary>
    /// Zapis zmian z okna atrybutów: nowa wersja obiektu z podanymi wartościami (pusta — atrybut usunięty,
    /// kilka wierszy — atrybut wielokrotny) oraz z klasoużytkami, gdy je zmieniono.
    /// </summary>
    private void ZapiszAtrybuty(ObiektGml o, Dictionary<string, string> zmiany)
    {
        if (_obszar.SesjaObiektu(o) is not { } sesja) { _status.Text = "Nie zapisano atrybutów: obiekt spoza danych projektu."; return; }
        // Edits apply to the current version even if the window was built from an older one.
        var biezacy = sesja.Aktywna(o.Tozsamosc) ?? o;
        // Null means the land-use classes were not changed and stay as they are.
        var klasouzytki = _okno?.KlasouzytkiZmienione;
        // Property order from the geometry catalogue, else from the relations catalogue; with
        // neither, new attributes go at the end.
        var kolejnosc = _katGeometrii.Klasa(o.Baza.ToString(), o.NazwaKlasy)?.Kolejnosc
                        ?? _katRelacji.Klasa(o.Baza.ToString(), o.NazwaKlasy)?.Kolejnosc;
        // The finally closes this bracket even when Modyfikuj throws.
        var migawka = _obszar.ZacznijFragmenty(o.Baza, false);
        ObiektGml nowy;
        try
        {
            nowy = sesja.Modyfikuj(biezacy, DateTime.Now, el =>
            {
                foreach (var (nazwa, wartosc) in zmiany) UstawAtrybut(el, nazwa, wartosc, kolejnosc);
                if (klasouzytki is not null) KlasouzytkiDzialki.Zapisz(el, klasouzytki);
            });
        }
        catch (Exception ex)
        {
            Diagnostyka.Loguj(ex, "ZapiszAtrybuty");
            Dzwiek.Blad();
            _status.Text = "Nie zapisano atrybutów: " + ex.Message;
            return;
        }
        finally { _obszar.ZakonczFragmenty(migawka); }
        if (_obszar.Wczytana(o.Baza) is { } wczytana)
            wczytana.Kartografia = KatalogPrezentacji.Wczytaj(wczytana.Dokument, wczytana.Opis);
        // Both the old and the new gml:id are invalidated: the old one is no longer current and
        // the new one is not cached yet.
        _mapa.UniewaznijGeometrie([o.GmlId, nowy.GmlId]);
        _mapa.UniewaznijOpisy(o.Baza);
        _mapa.Odswiez(o.Baza);
        // Another object that was active meanwhile stays active; otherwise the new version takes
        // over.
        if (_aktywny is null || _aktywny.Tozsamosc.Equals(o.Tozsamosc))
        {
            _aktywny = nowy;
            _mapa.UstawWybrany(nowy.GmlId, false);
        }
        // Saves made while a project is loading do not mark the work attributes as changed.
        if (!_wczytywanieProjektu) _atrybutyPracyZmienione = true;
        AktualizujMenu();
        AktualizujTytul();
        // Up to six attribute names are listed, e.g. eight changes show the first six and "…".
        _status.Text = $"Zapisano atrybuty ({string.Join(", ", zmiany.Keys.Take(6))}{(zmiany.Count > 6 ? "…" : "")}" +
                       $"{(klasouzytki is null ? "" : (zmiany.Count > 0 ? ", " : "") + "klasoużytki")}) — Ctrl+Z cofa.";
    }

    /// <summary>
    /// Ustawia atrybut opisowy elementu: usuwa dotychczasowe wartości i wstawia nowe (wiersze = wartości
    /// wielokrotne) w miejscu starych albo według kolejności właściwości klasy.
    /// </summary>
    private static void UstawAtrybut(XElement el, string nazwa, string wartosc, List<string>? kolejnosc)
    {
        // Only direct children with that name, no href and no child elements count as values;
        // references and complex properties are not touched.
        var stare = el.Elements().Where(e => e.Name.LocalName == nazwa && e.Attribute(Ns.Href) == null && !e.HasElements).ToList();
        // The insertion point is taken before removal: the node after the last old value.
        XNode? przed = stare.LastOrDefault()?.NextNode;
        XElement? rodzic = stare.Count > 0 ? el : null;
        foreach (var e in stare) e.Remove();
        // Lines are trimmed and empty ones dropped, e.g. "a\n\n b" gives two elements "a" and "b";
        // an empty value only removes the attribute.
        var nowe = wartosc.Split('\n').Select(v => v.Trim()).Where(v => v.Length > 0)
            .Select(v => new XElement(el.Name.Namespace + nazwa, v)).ToList();
        if (nowe.Count == 0) return;
        // Replaced values keep their old place, before the remembered node or at the end.
        if (rodzic is not null)
        {
            if (przed is not null) przed.AddBeforeSelf(nowe);
            else el.Add(nowe);
            return;
        }
        int miejsce = kolejnosc?.IndexOf(nazwa) ?? -1;
        // A new attribute goes before the first child that comes later in the order, e.g. with
        // order [a, b, c] and children a, c, b goes before c; children not in the order give -1
        // and are never chosen, and an unknown name appends.
        var dalszy = miejsce < 0 ? null
            : el.Elements().FirstOrDefault(e => kolejnosc!.IndexOf(e.Name.LocalName) > miejsce);
        if (dalszy is not null) dalszy.AddBeforeSelf(nowe);
        else el.Add(nowe);
    }

    /// <summary>Wersja obiektu z ośrodka (poprzednia) w osobnym oknie atrybutów tylko do odczytu.</summary>
    private void PokazWersjeZOsrodka(ObiektGml o)
    {
        if (_obszar.SesjaObiektu(o) is not { } sesja || ZmianaRzeczywista.Poprzednia(sesja.Graf, o) is not { } poprzednia)
        { _status.Text = "Obiekt nie ma wersji poprzedniej."; return; }
        // A separate read-only window, so the shared editing window stays on the current version.
        var okno = new OknoAtrybutow { TylkoOdczyt = true, Schemat = _schematAtr };
        okno.Buduj(poprzednia, sesja);
        okno.Title = "Wersja z ośrodka — " + OpisObiektu(poprzednia);
        okno.Show(this);
    }

    /// <summary>Obrys wersji z ośrodka obiektu aktywnego na mapie (<paramref name="pokaz"/>) albo schowany; oddaje, czy go widać.</summary>
    private bool DawnyObrysNaMapie(bool pokaz)
    {
        // The previous version of the current version is looked up only when showing; null hides
        // the outline, and the result says whether one is drawn.
        var poprzednia = pokaz && _aktywny is { } o && _obszar.SesjaObiektu(o) is { } sesja
            ? ZmianaRzeczywista.Poprzednia(sesja.Graf, sesja.Aktywna(o.Tozsamosc) ?? o) : null;
        _mapa.UstawDawnyObrys(poprzednia is null ? null
            : ParserGeometrii.CzesciGeometrii(poprzednia.Element).Select(c => c.Punkty.Select(p => p.Wsp).ToList()).ToList());
        return poprzednia is not null;
    }

    /// <summary>Obiekt aktywny wraca do treści wersji z ośrodka (atrybuty, geometria, wskazania) — nowa wersja bez zmian rzeczywistych.</summary>
    private void PrzywrocWersjeZOsrodka()
    {
        if (_tylkoPodglad || _aktywny is not { } o || _obszar.SesjaObiektu(o) is not { } sesja) return;
        var biezacy = sesja.Aktywna(o.Tozsamosc) ?? o;
        if (ZmianaRzeczywista.Poprzednia(sesja.Graf, biezacy) is not { } poprzednia) { _status.Text = "Obiekt nie ma wersji poprzedniej."; return; }
        // These header elements keep the identity and lifecycle of the current version; all other
        // content is replaced.
        string[] naglowek = ["idIIP", "startObiekt", "startWersjaObiekt", "koniecWersjaObiekt", "koniecObiekt"];
        var migawka = _obszar.ZacznijFragmenty(o.Baza, false);
        ObiektGml nowy;
        try
        {
            nowy = sesja.Modyfikuj(biezacy, DateTime.Now, el =>
            {
                el.Elements().Where(e => !naglowek.Contains(e.Name.LocalName)).Remove();
                foreach (var e in poprzednia.Element.Elements().Where(e => !naglowek.Contains(e.Name.LocalName)))
                {
                    // Deep copies of the previous content get fresh "geom." GUID gml:ids, so they
                    // do not repeat the ids of the version they come from.
                    var kopia = new XElement(e);
                    foreach (var g in kopia.DescendantsAndSelf().Where(g => g.Attribute(Ns.Gml + "id") != null))
                        g.SetAttributeValue(Ns.Gml + "id", "geom." + Guid.NewGuid().ToString("D"));
                    el.Add(kopia);
                }
            });
        }
        catch (Exception ex) { Diagnostyka.Loguj(ex, "PrzywrocWersje"); Dzwiek.Blad(); _status.Text = "Nie przywrócono wersji: " + ex.Message; return; }
        finally { _obszar.ZakonczFragmenty(migawka); }
        if (_obszar.Wczytana(o.Baza) is { } wczytana)
            wczytana.Kartografia = KatalogPrezentacji.Wczytaj(wczytana.Dokument, wczytana.Opis);
        _mapa.UniewaznijGeometrie([o.GmlId, nowy.GmlId]);
        _mapa.UniewaznijOpisy(o.Baza);
        _mapa.Odswiez(o.Baza);
        ZaznaczIAktywnyTenObiekt(nowy);
        _okno?.Buduj(nowy, sesja);
        _status.Text = "Przywrócono treść wersji z ośrodka (Ctrl+Z cofa).";
    }

    /// <summary>
    /// Budynek: relacje <c>dzialkaZabudowana</c> z działkami, z którymi jego obrys ma część wspólną
    /// (ponad 0,01 m²). Zwraca komunikat dla okna atrybutów — pusty, gdy się udało.
    /// </summary>
    private string UzgodnijDzialkiBudynku(ObiektGml budynek)
    {
        // Preview mode and objects outside the project are refused with a message; an empty string
        // means success.
        if (_tylkoPodglad || _obszar.SesjaObiektu(budynek) is not { } sesja) return "Obiekt spoza danych projektu.";
        var biezacy = sesja.Aktywna(budynek.Tozsamosc) ?? budynek;
        var obrys = ParserGeometrii.Pierscienie(biezacy.Element);
        if (obrys.Count == 0 || obrys[0].Count == 0) return "Budynek nie ma obrysu.";
        // Building and parcels are built relative to the same first vertex.
        double x0 = obrys[0][0].X, y0 = obrys[0][0].Y;
        var figura = PoleCzesciWspolnej.Zbuduj(obrys, y0, x0);
        if (figura is null) return "Obrys budynku jest zdegenerowany.";
        var ob = biezacy.Obwiednia;
        // Candidates are active EGiB parcels with a non-empty bounding box overlapping the
        // building's; a common area over 0.01 m² is then required, so a parcel that only shares an
        // edge is left out.
        var dzialki = (_obszar.Sesja(Baza.EGiB)?.Aktywne ?? [])
            .Where(d => d.NazwaKlasy == "EGB_DzialkaEwidencyjna" && !d.Obwiednia.Pusta
                        && d.Obwiednia.MinX <= ob.MaxX && d.Obwiednia.MaxX >= ob.MinX && d.Obwiednia.MinY <= ob.MaxY && d.Obwiednia.MaxY >= ob.MinY)
            .Where(d => PoleCzesciWspolnej.Zbuduj(ParserGeometrii.Pierscienie(d.Element), y0, x0) is { } fd && PoleCzesciWspolnej.Policz(figura, fd) > 0.01)
            .Select(d => d.GmlId).ToList();
        if (dzialki.Count == 0) return "Obrys budynku nie leży na żadnej wczytanej działce.";
        const string rola = "dzialkaZabudowana";
        var byly = biezacy.Referencje.Where(r => r.Rola == rola).Select(r => r.CelGmlId).ToHashSet(StringComparer.Ordinal);
        // When the existing references already equal the found set, no new version is made.
        if (byly.SetEquals(dzialki)) { _status.Text = $"Relacje budynku z działkami są aktualne ({dzialki.Count})."; return ""; }
        // With a catalogue class KatalogRelacji.Wstaw places each reference; without it a plain
        // element with href "#id" is appended.
        var klasa = _katRelacji.Klasa(budynek.Baza.ToString(), budynek.NazwaKlasy);
        var migawka = _obszar.ZacznijFragmenty(budynek.Baza, false);
        ObiektGml nowy;
        try
        {
            nowy = sesja.Modyfikuj(biezacy, DateTime.Now, el =>
            {
                // All old references of this role are removed first, so parcels no longer under
                // the building lose theirs.
                el.Elements().Where(e => e.Name.LocalName == rola).Remove();
                foreach (var id in dzialki)
                    if (klasa is not null) KatalogRelacji.Wstaw(el, klasa, rola, id);
                    else el.Add(new XElement(el.Name.Namespace + rola, new XAttribute(Ns.Href, "#" + id)));
            });
        }
        catch (Exception ex) { Diagnostyka.Loguj(ex, "UzgodnijDzialki"); return "Nie utworzono relacji: " + ex.Message; }
        finally { _obszar.ZakonczFragmenty(migawka); }
        _mapa.Odswiez(budynek.Baza);
        ZaznaczIAktywnyTenObiekt(nowy);
        _okno?.Buduj(nowy, sesja);
        _status.Text = $"Budynek zabudowuje {Polszczyzna.DoMowy(dzialki.Count, "działkę", "działki", "działek")}: relacje zapisane (Ctrl+Z cofa).";
        return "";
    }

    /// <summary>Usunięcie wskazania (odsyłacza) z obiektu — okno atrybutów, „✕” przy relacji.</summary>
    private string UsunRelacjeObiektu(ObiektGml o, string rola, string gmlId)
    {
        if (_obszar.SesjaObiektu(o) is not { } sesja) return "Obiekt spoza danych projektu.";
        var biezacy = sesja.Aktywna(o.Tozsamosc) ?? o;
        var migawka = _obszar.ZacznijFragmenty(o.Baza, false);
        ObiektGml nowy;
        try
        {
            // Removes all descendants, not just direct children, with the role name whose href,
            // after trimming spaces and '#', equals the id, e.g. " #abc" matches "abc".
            nowy = sesja.Modyfikuj(biezacy, DateTime.Now, el =>
                el.Descendants().Where(e => e.Name.LocalName == rola
                        && ((string?)e.Attribute(Ns.Href))?.Trim().TrimStart('#') == gmlId)
                    .ToList().ForEach(e => e.Remove()));
        }
        catch (Exception ex) { Diagnostyka.Loguj(ex, "UsunRelacje"); return "Nie usunięto wskazania: " + ex.Message; }
        finally { _obszar.ZakonczFragmenty(migawka); }
        _aktywny = nowy;
        _mapa.UstawWybrany(nowy.GmlId, false);
        _okno?.Buduj(nowy, sesja);
        AktualizujTytul();
        _status.Text = $"Usunięto wskazanie {rola} → {gmlId} (Ctrl+Z cofa).";
        return "";
    }

    // ---------------- blok ----------------

    /// <summary>Obiekty GML (wersje bieżące) zaznaczone w bloku.</summary>
    private List<ObiektGml> ObiektyBloku()
    {
        // Only current versions are returned; an empty block skips the scan.
        var ids = _mapa.BlokGmlId.ToHashSet(StringComparer.Ordinal);
        return ids.Count == 0 ? [] : _obszar.WszystkieAktywne.Where(o => ids.Contains(o.GmlId)).ToList();
    }

    /// <summary>Działki ewidencyjne w bloku.</summary>
    private List<ObiektGml> DzialkiBloku() =>
        ObiektyBloku().Where(o => o.NazwaKlasy == "EGB_DzialkaEwidencyjna").ToList();

    /// <summary>Dodaje do bloku albo z niego wyjmuje obiekty o podanych gml:id; zwraca liczność bloku.</summary>
    private int ZmienBlok(IEnumerable<string> ids, bool dodaj)
    {
        // Adding an id already in the block or removing one not in it changes nothing; the
        // returned count is the size of the gml:id set.
        var blok = _mapa.BlokGmlId.ToHashSet(StringComparer.Ordinal);
        foreach (var id in ids)
            if (dodaj) blok.Add(id); else blok.Remove(id);
        _mapa.UstawBlokGml(blok);
        AktualizujMenu();
        return blok.Count;
    }

    private void UstawWBloku(string gmlId, bool wBloku)
    {
        int n = ZmienBlok([gmlId], wBloku);
        _status.Text = (wBloku ? "Dodano do bloku" : "Wyłączono z bloku") + $" — w bloku {Polszczyzna.DoMowy(n, "obiekt", "obiekty", "obiektów")}.";
    }

    /// <summary>Obiekt aktywny do bloku albo z bloku (menu obiektu).</summary>
    private void PrzelaczWBlok()
    {
        if (_aktywny is not { } a) { _status.Text = "Najpierw wskaż obiekt."; return; }
        UstawWBloku(a.GmlId, !_mapa.WBlokuGml(a.GmlId));
    }

    /// <summary>B — obiekt aktywny albo zaznaczona figura do bloku / z bloku.</summary>
    private void PrzelaczBlokZaznaczonej()
    {
        // The active object takes precedence over a selected figure.
        if (_aktywny is not null) { PrzelaczWBlok(); return; }
        if (_mapa.WybranaFigura is { } f)
        {
            _mapa.PrzelaczBlok(f);
            _status.Text = (_mapa.WBloku(f) ? "Figura dodana do bloku" : "Figura wyłączona z bloku") +
                           $" — figur w bloku: {_mapa.LiczbaBlokuWorkData}.";
            AktualizujMenu();
            return;
        }
        _status.Text = "Najpierw wskaż obiekt albo figurę.";
    }

    /// <summary>Ctrl+G — do bloku wszystkie obiekty widocznych baz.</summary>
    private void OnBlokZaznaczWszystko(object? sender, RoutedEventArgs e)
    {
        // Adds the objects of visible bases and keeps what was in the block already.
        var ids = _obszar.WszystkieAktywne.Where(o => _mapa.Widoczna(o.Baza)).Select(o => o.GmlId);
        int n = ZmienBlok(ids, true);
        _status.Text = $"Blok: {Polszczyzna.DoMowy(n, "obiekt", "obiekty", "obiektów")} (Ctrl+H odznacza).";
    }

    /// <summary>Ctrl+H — pusty blok.</summary>
    private void OnBlokOdznacz(object? sender, RoutedEventArgs e)
    {
        _mapa.OdznaczBlok();
        AktualizujMenu();
        _status.Text = "Blok odznaczony.";
    }

    /// <summary>Blok → baza → zaznacz (true) / odznacz (false) / odwróć (null) wszystkie obiekty tej bazy.</summary>
    private void ZmienBlokBazy(Baza baza, bool? dodaj)
    {
        // Removal also takes objects of hidden bases; adding and inverting take only visible ones.
        // Inverting takes out objects that were in and puts in those that were not.
        var ids = _obszar.WszystkieAktywne.Where(o => o.Baza == baza && (dodaj == false || _mapa.Widoczna(o.Baza))).Select(o => o.GmlId).ToList();   // jak Ctrl+G: tylko widoczne
        var blok = _mapa.BlokGmlId.ToHashSet(StringComparer.Ordinal);
        if (dodaj is null) blok.SymmetricExceptWith(ids);
        else if (dodaj.Value) blok.UnionWith(ids);
        else blok.ExceptWith(ids);
        _mapa.UstawBlokGml(blok);
        AktualizujMenu();
        _status.Text = $"Blok {baza}: w bloku {Polszczyzna.DoMowy(blok.Count, "obiekt", "obiekty", "obiektów")}.";
    }

    /// <summary>Blok → Dane własne → zaznacz (true) / odznacz (false) / odwróć (null) figury widocznych warstw roboczych.</summary>
    private void ZmienBlokFigur(bool? dodaj)
    {
        // With null each figure of a visible layer is toggled according to its own state.
        foreach (var w in _obszar.Robocza.Warstwy.Where(w => w.Widoczna))
            foreach (var f in w.Featury)
                if (dodaj ?? !_mapa.WBloku(f)) _mapa.DolaczDoGrupy(w, f);
                else _mapa.WyjmijZGrupy(w, f);
        AktualizujMenu();
        _status.Text = $"Figur w bloku: {_mapa.LiczbaBlokuWorkData}.";
    }

    /// <summary>Blok → „Zaznacz według atrybutu…” (baza) / „Atrybuty według…” (wszystkie bazy) — do bloku obiekty o atrybucie pasującym do maski.</summary>
    private async void ZaznaczWgAtrybutu(Baza? baza)
    {
        if (_obszar.Pusty) return;
        var okno = new OknoNazwa("Zaznacz według atrybutu" + (baza is null ? "" : " — " + baza),
            "Atrybut i maska wartości: nazwa=wartość — * zastępuje dowolny ciąg, ? jeden znak (np. rodzajWgKST=110, idDzialki=*.12). Sama nazwa — obiekty, które mają ten atrybut.", "");
        if (!await okno.Pokaz(this) || okno.Nazwa.Length == 0) return;
        // Splits at the first '=' only: "a=b=c" gives name a and mask "b=c"; a bare name gets mask
        // "*".
        var czesci = okno.Nazwa.Split('=', 2);
        string nazwa = czesci[0].Trim(), maska = czesci.Length > 1 ? czesci[1].Trim() : "*";
        // Escaped mask with \* turned into .* and \? into ., anchored and case-insensitive, e.g.
        // "*.12" becomes ^.*\.12$.
        var wzorzec = new Regex("^" + Regex.Escape(maska).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Only objects of visible bases, limited to the given base if there is one; an empty value
        // never matches, so "*" finds objects that have the attribute filled in.
        var trafione = _obszar.WszystkieAktywne.Where(o => (baza is null || o.Baza == baza) && _mapa.Widoczna(o.Baza) && o.Atrybut(nazwa) is { Length: > 0 } w && wzorzec.IsMatch(w))
            .Select(o => o.GmlId).ToList();
        int n = ZmienBlok(trafione, true);
        _status.Text = $"Atrybut „{okno.Nazwa}”: zaznaczono {Polszczyzna.DoMowy(trafione.Count, "obiekt", "obiekty", "obiektów")} — w bloku {n}.";
    }

    /// <summary>Ctrl+O — co jest w bloku: obiekty wg baz i klas, figury robocze.</summary>
    private void OnBlokInfo(object? sender, RoutedEventArgs e)
    {
        var obiekty = ObiektyBloku();
        int figury = _mapa.LiczbaBlokuWorkData;
        if (obiekty.Count == 0 && figury == 0) { _status.Text = "Blok jest pusty — B dodaje obiekt, Ctrl+G zaznacza wszystko."; return; }
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"W bloku: {Polszczyzna.DoMowy(obiekty.Count, "obiekt GML", "obiekty GML", "obiektów GML")}" +
                      (figury > 0 ? $" i {Polszczyzna.DoMowy(figury, "figura", "figury", "figur")} z warstw roboczych" : "") + ".");
        foreach (var baza in obiekty.GroupBy(o => o.Baza).OrderBy(g => g.Key))
        {
            sb.AppendLine().AppendLine($"{baza.Key}: {baza.Count()}");
            // Classes with the most objects first, ties by name.
            foreach (var klasa in baza.GroupBy(o => o.NazwaKlasy).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal))
            {
                // The class's first object stands in for the catalogue match whose name is shown.
                var kod = _katMapy?.Dopasuj(klasa.Key, a => klasa.First().Atrybut(a));
                sb.AppendLine($"   {klasa.Count(),6}  {klasa.Key}{(kod is null ? "" : "  (" + kod.Nazwa + ")")}");
            }
        }
        // New objects are those whose local id MennicaWersji.Wlasny recognises.
        int nowe = obiekty.Count(o => MennicaWersji.Wlasny(o.Id.LokalnyId));
        if (nowe > 0) sb.AppendLine().AppendLine($"Nowych (utworzonych w tej pracy): {nowe}.");
        OknoKomunikat.Pokaz(this, "Informacja o bloku", sb.ToString().TrimEnd());
    }

    /// <summary>Ctrl+Delete — usuwa (zamyka) wszystkie obiekty GML z bloku.</summary>
    private async void OnBlokUsun(object? sender, RoutedEventArgs e)
    {
        if (_tylkoPodglad) return;
        var obiekty = ObiektyBloku();
        if (obiekty.Count == 0) { _status.Text = "W bloku nie ma obiektów GML."; return; }
        var ids = obiekty.Select(o => o.GmlId).ToHashSet(StringComparer.Ordinal);
        // Distinct objects outside the block that point at block objects; the confirmation warns
        // that their references will lose their target.
        int wskazujace = obiekty.SelectMany(o => _obszar.SesjaObiektu(o)?.AktywniWskazujacy(o) ?? [])
            .Where(w => !ids.Contains(w.GmlId)).Select(w => w.GmlId).Distinct().Count();
        if (!await new OknoPotwierdzenie("Usunięcie obiektów bloku",
                $"Usunąć {Polszczyzna.DoMowy(obiekty.Count, "obiekt", "obiekty", "obiektów")} z bloku?" +
                (wskazujace > 0 ? $"\n\nWskazuje na nie {Polszczyzna.DoMowy(wskazujace, "inny obiekt", "inne obiekty", "innych obiektów")} spoza bloku — te wskazania zostaną bez celu." : "") +
                "\n\nObiekty z pliku zostaną zamknięte (koniecObiekt), nowe znikną. Ctrl+Z cofa.", "Usuń", "Anuluj").Pokaz(this))
            return;
        int usuniete = 0;
        // One timestamp for every removal.
        var czas = DateTime.Now;
        // Each base has its own bracket; an error stops only the rest of that base, and the other
        // bases are still processed.
        foreach (var grupa in obiekty.GroupBy(o => o.Baza))
        {
            if (_obszar.Sesja(grupa.Key) is not { } sesja) continue;
            var migawka = _obszar.ZacznijFragmenty(grupa.Key, false);
            try
            {
                foreach (var o in grupa)
                    if (sesja.Aktywna(o.Tozsamosc) is { } biezacy) { sesja.Usun(biezacy, czas); usuniete++; }
            }
            catch (Exception ex) { Diagnostyka.Loguj(ex, "Usunięcie bloku"); Dzwiek.Blad(); _status.Text = "Nie usunięto wszystkich obiektów: " + ex.Message; }
            finally { _obszar.ZakonczFragmenty(migawka); }
            _mapa.UniewaznijGeometrie(grupa.Select(o => o.GmlId));
            _mapa.UniewaznijOpisy(grupa.Key);
            _mapa.Odswiez(grupa.Key);
        }
        _mapa.OdznaczBlok();
        // If the active object was in the block it is cleared and its attribute window closed.
        if (_aktywny is { } a && ids.Contains(a.GmlId)) { _aktywny = null; _mapa.UstawWybrany(null, false); _okno?.Close(); }
        Dziennik.Zapisz($"Usunięto obiekty bloku: {usuniete}");
        AktualizujMenu();
        AktualizujTytul();
        _status.Text = $"Usunięto {Polszczyzna.DoMowy(usuniete, "obiekt", "obiekty", "obiektów")} (Ctrl+Z cofa).";
    }

    /// <summary>F12 / „Tylko blok” na belce — mapa pokazuje tylko obiekty bloku.</summary>
    private void OnTylkoBlok(object? sender, RoutedEventArgs e) =>
        UstawTylkoBlok(sender is Avalonia.Controls.Primitives.ToggleButton tg ? tg.IsChecked == true : !_mapa.TylkoBlok);

    private void UstawTylkoBlok(bool tylko)
    {
        _mapa.TylkoBlok = tylko;
        // The checkbox is set only when it differs, so a call made from the checkbox itself does
        // not set it again.
        if (this.FindControl<CheckBox>("CbTylkoBlok") is { } cb && cb.IsChecked != tylko) cb.IsChecked = tylko;
        AktualizujMenu();
        _status.Text = tylko ? "Widoczny tylko blok (F12 — wszystko)." : "Widoczne wszystkie obiekty.";
    }

    /// <summary>Obiekty wersji bieżącej z tym samym kodem katalogowym (albo tą samą klasą) co obiekt aktywny.</summary>
    private List<ObiektGml>? JakAktywny(bool klasa, out string opis)
    {
        opis = "";
        if (_aktywny is not { } a) { _status.Text = "Najpierw wskaż obiekt."; return null; }
        if (klasa)
        {
            // By class: same base and class name.
            opis = a.NazwaKlasy;
            return _obszar.WszystkieAktywne.Where(o => o.Baza == a.Baza && o.NazwaKlasy == a.NazwaKlasy).ToList();
        }
        var kod = _mapa.KodKatalogowy(a);
        // Without a catalogue code the class rule is used, with the class name as the description.
        if (string.IsNullOrEmpty(kod)) return JakAktywny(true, out opis);
        opis = kod;
        // A code match also requires the same base and class.
        return _obszar.WszystkieAktywne.Where(o => o.Baza == a.Baza && o.NazwaKlasy == a.NazwaKlasy && _mapa.KodKatalogowy(o) == kod).ToList();
    }

    /// <summary>Do bloku obiekty o kodzie (albo klasie) obiektu aktywnego.</summary>
    private void ZaznaczPoKoduAktywnego(bool klasa)
    {
        if (JakAktywny(klasa, out var opis) is not { } lista) return;
        int n = ZmienBlok(lista.Select(o => o.GmlId), true);
        _status.Text = $"Zaznaczono {Polszczyzna.DoMowy(lista.Count, "obiekt", "obiekty", "obiektów")} „{opis}” — w bloku {n}.";
    }

    /// <summary>Z bloku obiekty o kodzie (albo klasie) obiektu aktywnego.</summary>
    private void OdznaczPoKoduAktywnego(bool klasa)
    {
        if (JakAktywny(klasa, out var opis) is not { } lista) return;
        int n = ZmienBlok(lista.Select(o => o.GmlId), false);
        _status.Text = $"Odznaczono obiekty „{opis}” — w bloku {n}.";
    }

    /// <summary>Ctrl+L / Ctrl+R — zaznacz / odznacz obiekty o kodzie aktywnego.</summary>
    private void ZaznaczKodemAktywnego(bool zaznacz)
    {
        if (zaznacz) ZaznaczPoKoduAktywnego(false);
        else OdznaczPoKoduAktywnego(false);
    }

    /// <summary>Ctrl+M / Ctrl+U — zaznacz / odznacz obiekty maską (klasa, kod albo identyfikator; * i ? jak w nazwach plików).</summary>
    private async void WyborMaska(bool zaznacz)
    {
        if (_obszar.Pusty) return;
        // The suggested mask is the active object's code, else its class.
        var okno = new OknoNazwa(zaznacz ? "Zaznacz maską" : "Odznacz maską",
            "Maska klasy, kodu obiektu albo identyfikatora — * zastępuje dowolny ciąg, ? jeden znak (np. EGB_Dzialka*, L_12_*, *.123/4). Kilka masek oddziel spacją.",
            _aktywny is { } a ? (_mapa.KodKatalogowy(a) ?? a.NazwaKlasy) : "");
        if (!await okno.Pokaz(this) || okno.Nazwa.Length == 0) return;
        // Masks are separated by spaces; one object matches if any mask fits its class, gml:id,
        // code, idDzialki, idPunktu, idBudynku, numer or local id; empty fields never match, and
        // only visible bases are searched.
        var wzorce = okno.Nazwa.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(m => new Regex("^" + Regex.Escape(m).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            .ToList();
        bool Pasuje(string? t) => t is { Length: > 0 } && wzorce.Any(w => w.IsMatch(t));
        var trafione = _obszar.WszystkieAktywne.Where(o => _mapa.Widoczna(o.Baza) &&
            (Pasuje(o.NazwaKlasy) || Pasuje(o.GmlId) || Pasuje(_mapa.KodKatalogowy(o))
             || Pasuje(o.Atrybut("idDzialki")) || Pasuje(o.Atrybut("idPunktu")) || Pasuje(o.Atrybut("idBudynku"))
             || Pasuje(o.Atrybut("numer")) || Pasuje(o.Id.LokalnyId))).Select(o => o.GmlId).ToList();
        int n = ZmienBlok(trafione, zaznacz);
        _status.Text = $"Maska „{okno.Nazwa}”: {(zaznacz ? "zaznaczono" : "odznaczono")} {Polszczyzna.DoMowy(trafione.Count, "obiekt", "obiekty", "obiektów")} — w bloku {n}.";
    }

    /// <summary>Do bloku obiekty wskazywane przez obiekt aktywny albo wskazujące na niego.</summary>
    private void ZaznaczRelacje(bool wskazywane)
    {
        if (_aktywny is not { } a || _obszar.SesjaObiektu(a) is not { } sesja) { _status.Text = "Najpierw wskaż obiekt."; return; }
        // Targets are looked up in the graph and mapped to the current version of their identity;
        // references that do not resolve are dropped.
        var ids = wskazywane
            ? a.Referencje.Select(r => sesja.Graf.Znajdz(r.CelGmlId)).OfType<ObiektGml>()
                .Select(o => sesja.Aktywna(o.Tozsamosc) ?? o).Select(o => o.GmlId).Distinct().ToList()
            : sesja.AktywniWskazujacy(a).Select(o => o.GmlId).ToList();
        int n = ZmienBlok(ids, true);
        _status.Text = $"Zaznaczono obiekty {(wskazywane ? "wskazywane przez obiekt" : "wskazujące na obiekt")}: {ids.Count} — w bloku {n}.";
    }

    /// <summary>Tworzy relacje dozwolone katalogiem relacji między obiektem aktywnym a obiektami bloku tej samej bazy.</summary>
    private void UtworzRelacjeZObiektamiBloku()
    {
        if (_aktywny is not { } a || _obszar.SesjaObiektu(a) is not { } sesja) { _status.Text = "Najpierw wskaż obiekt."; return; }
        string baza = a.Baza.ToString();
        var wychodzace = new List<(string Rola, string Cel)>();
        var przychodzace = new List<(ObiektGml Zrodlo, string Rola)>();
        // Only block objects of the same base with a different identity.
        foreach (var s in ObiektyBloku().Where(s => s.Baza == a.Baza && !s.Tozsamosc.Equals(a.Tozsamosc)))
        {
            // First a relation from the active object, as a relative relation and then as an
            // operation in range; only if neither exists is the reverse direction checked, as an
            // operation in range. Relations already present are skipped.
            if ((_katRelacji.Rola(baza, a.NazwaKlasy, s.NazwaKlasy, KategoriaRelacji.ZwiazekWzglednyZObiektem)
                 ?? _katRelacji.Rola(baza, a.NazwaKlasy, s.NazwaKlasy, KategoriaRelacji.OperacjaWZasiegu)) is { } rola)
            {
                if (!a.Referencje.Any(r => r.Rola == rola && r.CelGmlId == s.GmlId)) wychodzace.Add((rola, s.GmlId));
            }
            else if (_katRelacji.Rola(baza, s.NazwaKlasy, a.NazwaKlasy, KategoriaRelacji.OperacjaWZasiegu) is { } rolaS
                     && !s.Referencje.Any(r => r.Rola == rolaS && r.CelGmlId == a.GmlId))
                przychodzace.Add((s, rolaS));
        }
        if (wychodzace.Count == 0 && przychodzace.Count == 0) { _status.Text = "Wszystkie dozwolone relacje z obiektami bloku już są."; return; }
        var migawka = _obszar.ZacznijFragmenty(a.Baza, false);
        var czas = DateTime.Now;
        int utworzone = 0;
        bool blad = false;
        try
        {
            // All outgoing references go into one new version of the active object, and only if
            // its class is in the catalogue.
            if (wychodzace.Count > 0 && _katRelacji.Klasa(baza, a.NazwaKlasy) is { } klasaA)
            {
                _aktywny = sesja.Modyfikuj(sesja.Aktywna(a.Tozsamosc) ?? a, czas, el =>
                {
                    foreach (var (rola, cel) in wychodzace) KatalogRelacji.Wstaw(el, klasaA, rola, cel);
                });
                utworzone += wychodzace.Count;
            }
            // Each source object gets its own new version with the same timestamp, inside the same
            // bracket.
            foreach (var (zrodlo, rola) in przychodzace)
                if (_katRelacji.Klasa(baza, zrodlo.NazwaKlasy) is { } klasaS)
                {
                    sesja.Modyfikuj(sesja.Aktywna(zrodlo.Tozsamosc) ?? zrodlo, czas, el => KatalogRelacji.Wstaw(el, klasaS, rola, a.GmlId));
                    utworzone++;
                }
        }
        catch (Exception ex) { Diagnostyka.Loguj(ex, "UtworzRelacjeZObiektamiBloku"); Dzwiek.Blad(); _status.Text = "Nie utworzono relacji: " + ex.Message; blad = true; }
        finally { _obszar.ZakonczFragmenty(migawka); }
        // The map is refreshed even after an error, because changes made before it remain.
        _mapa.Odswiez(a.Baza);
        if (_aktywny is { } nowy)
        {
            _mapa.UstawWybrany(nowy.GmlId, false);
            if (_okno is { IsVisible: true }) _okno.Buduj(nowy, sesja);
        }
        AktualizujMenu();
        AktualizujTytul();
        if (!blad) _status.Text = $"Utworzono relacje: {utworzone} (Ctrl+Z cofa).";
    }

    // ---------------- usuwanie ----------------

    /// <summary>Delete — usuwa obiekt aktywny albo zaznaczoną figurę.</summary>
    private void UsunAktywny()
    {
        if (_aktywny is not null) { UsunWybrane(); return; }
        if (_mapa.WybranaFigura is { } f && _mapa.WybranaFiguraWarstwa is { } w)
        {
            // Working layers are recorded before the figure is removed.
            _obszar.ZapamietajRobocza(false);
            _mapa.UsunFigure(w, f);
            _mapa.OdswiezDaneWlasne();
            KolorDaneWlasne();
            AktualizujMenu();
            _status.Text = $"Usunięto figurę z warstwy „{w.Nazwa}” (Ctrl+Z cofa).";
        }
    }

    /// <summary>Usuwa obiekt aktywny z danych GML (obiekt z pliku zostaje zamknięty, nowy znika).</summary>
    private async void UsunWybrane()
    {
        if (_tylkoPodglad || _aktywny is not { } o) return;
        if (_obszar.SesjaObiektu(o) is not { } sesja) { _status.Text = "Obiekt spoza danych projektu — nie można go usunąć."; return; }
        var wskazujace = sesja.AktywniWskazujacy(o);
        // The question is asked only when warnings are on; it names the objects pointing here and,
        // for objects from the centre, that they will be closed.
        if (Ustawienia.OstrzegajUsuwanieGml &&
            !await new OknoPotwierdzenie("Usunięcie obiektu GML",
                $"Usunąć obiekt {OpisObiektu(o)}?" +
                (wskazujace.Count > 0 ? $"\n\nWskazuje na niego {Polszczyzna.DoMowy(wskazujace.Count, "obiekt", "obiekty", "obiektów")} — te wskazania zostaną bez celu." : "") +
                (MennicaWersji.Wlasny(o.Id.LokalnyId) ? "" : "\n\nObiekt z ośrodka zostanie zamknięty (koniecObiekt) i trafi do kosza."),
                "Usuń", "Anuluj").Pokaz(this))
            return;
        // The map may still cancel before anything changes.
        if (!await _mapa.PotwierdzPierwszaZmiane(o)) { _status.Text = "Operacja anulowana."; return; }
        var migawka = _obszar.ZacznijFragmenty(o.Baza, true);
        try
        {
            sesja.Usun(sesja.Aktywna(o.Tozsamosc) ?? o, DateTime.Now);
            if (_mapa.KoszWidoczny) OdswiezKosz();   // kosz w tym samym kroku cofania
        }
        catch (Exception ex)
        {
            Diagnostyka.Loguj(ex, "UsunWybrane");
            Dzwiek.Blad();
            _status.Text = "Nie usunięto obiektu: " + ex.Message;
            return;
        }
        finally { _obszar.ZakonczFragmenty(migawka); }
        Dziennik.Zapisz($"Usunięto {o.NazwaKlasy} {o.GmlId}");
        // The removed object also leaves the block.
        if (_mapa.WBlokuGml(o.GmlId)) ZmienBlok([o.GmlId], false);
        _aktywny = null;
        _mapa.UstawWybrany(null, false);
        _mapa.UniewaznijGeometrie([o.GmlId]);
        _mapa.UniewaznijOpisy(o.Baza);
        _mapa.Odswiez(o.Baza);
        _okno?.Close();
        AktualizujMenu();
        AktualizujTytul();
        _status.Text = $"Usunięto {OpisObiektu(o)} (Ctrl+Z cofa).";
    }

    // ---------------- schowek ----------------

    /// <summary>Ctrl+C — obiekt aktywny do schowka (także jako tekst GML w schowku systemowym).</summary>
    private async void KopiujObiektDoSchowka()
    {
        if (_aktywny is not { } o) { _status.Text = "Najpierw wskaż obiekt do skopiowania."; return; }
        // An independent copy stays in the program; a failure of the system clipboard is only
        // logged.
        _schowekObiektu = new XElement(o.Element);
        try { if (Clipboard is { } schowek) await schowek.SetTextAsync(o.Element.ToString()); }
        catch (Exception ex) { Dziennik.Zapisz("Schowek systemowy: " + ex.Message); }
        _status.Text = $"Skopiowano {OpisObiektu(o)} — Ctrl+V wstawi kopię jako nowy obiekt.";
    }

    /// <summary>Ctrl+V — kopia obiektu ze schowka jako nowy obiekt tej samej bazy (nowy identyfikator, te same atrybuty i geometria).</summary>
    private async void WklejObiektZeSchowka()
    {
        if (_tylkoPodglad) return;
        var wzor = _schowekObiektu;
        // The internal copy comes first; otherwise system clipboard text starting with '<' is
        // parsed, and text that does not parse is logged and treated as nothing.
        if (wzor is null && Clipboard is { } schowek)
        {
            try
            {
                var tekst = await schowek.GetTextAsync();
                if (tekst is { Length: > 0 } && tekst.TrimStart().StartsWith('<')) wzor = XElement.Parse(tekst);
            }
            catch (Exception ex) { Dziennik.Zapisz("Schowek: to nie jest obiekt GML — " + ex.Message); }
        }
        if (wzor is null) { _status.Text = "Schowek nie zawiera obiektu GML (Ctrl+C na obiekcie aktywnym)."; return; }
        // The base comes from the element's namespace through the schema registry, and it must
        // have a session and a loaded document.
        if (RejestrSchematow.DlaPrzestrzeni(wzor.Name.Namespace)?.Baza is not { } baza
            || _obszar.Sesja(baza) is not { } sesja || _obszar.Wczytana(baza) is not { } wczytana)
        { _status.Text = "Baza obiektu ze schowka nie jest wczytana."; return; }
        // A new object needs the base's dataset identifier.
        string idZbioru = _obszar.IdentyfikatorZbioru(baza);
        if (idZbioru.Length == 0)
        {
            Dzwiek.Blad();
            _status.Text = $"Nie wklejono: baza {baza} nie ma identyfikatora zbioru (menu Plik → Identyfikatory zbiorów danych…).";
            return;
        }
        // Copying keeps the source unchanged for repeated pastes; descendant gml:ids get fresh
        // GUIDs and the identifier element is removed.
        var kopia = new XElement(wzor);
        foreach (var e in kopia.Descendants().Where(e => e.Attribute(Ns.Gml + "id") != null))
            e.SetAttributeValue(Ns.Gml + "id", "geom." + Guid.NewGuid().ToString("D"));
        kopia.Elements().Where(e => e.Name.LocalName == "identifier").Remove();
        var migawka = _obszar.ZacznijFragmenty(baza, false);
        ObiektGml nowy;
        try
        {
            nowy = sesja.Dodaj(kopia, idZbioru, DateTime.Now, wczytana.Dokument.Root!,
                _katGeometrii.Klasa(baza.ToString(), kopia.Name.LocalName)?.Kolejnosc);
        }
        catch (Exception ex) { Diagnostyka.Loguj(ex, "WklejObiektZeSchowka"); Dzwiek.Blad(); _status.Text = "Nie wklejono obiektu: " + ex.Message; return; }
        finally { _obszar.ZakonczFragmenty(migawka); }
        _mapa.Odswiez(baza);
        ZaznaczIAktywnyTenObiekt(nowy);
        _status.Text = $"Wklejono kopię {OpisObiektu(nowy)} w tym samym miejscu — przesuń jej punkty (M) albo całość; Ctrl+Z cofa.";
    }

    // ---------------- kopia do warstwy roboczej ----------------

    /// <summary>Kopia jednego obiektu GML (menu obiektu) do warstwy roboczej.</summary>
    private async void ZrobKopieWarstwyRobocze(ObiektGml o) => await KopiujDoRoboczej([o]);

    /// <summary>
    /// Kopie geometrii obiektów GML jako figury warstwy roboczej (wybranej albo nowej). Figura pamięta
    /// gml:id obiektu (<c>gmlId</c>), a działka także numer, identyfikator i pole ewidencyjne.
    /// </summary>
    private async Task KopiujDoRoboczej(IEnumerable<ObiektGml> obiekty)
    {
        var lista = obiekty.ToList();
        // An empty list only shows a message, before the preview check.
        if (lista.Count == 0) { _status.Text = "Nie ma czego kopiować — wskaż obiekt albo zaznacz blok."; return; }
        if (_tylkoPodglad) return;
        var warstwy = _obszar.Robocza.Warstwy.Where(w => !w.Uslugowa).ToList();
        var sposoby = warstwy.Select(w => "Do warstwy „" + Skroc(w.Nazwa, 40) + "”").Append("Do nowej warstwy…").ToArray();
        // Without working layers the choice goes straight to the last option, a new layer; a
        // negative choice cancels.
        int wybor = warstwy.Count == 0 ? sposoby.Length - 1
            : await WybierzSposob("Kopia do warstwy roboczej",
                $"Dokąd skopiować {Polszczyzna.DoMowy(lista.Count, "obiekt", "obiekty", "obiektów")} GML?", sposoby);
        if (wybor < 0) return;
        WarstwaRobocza cel;
        if (wybor < warstwy.Count) cel = warstwy[wybor];
        else
        {
            var nazwa = new OknoNazwa("Nowa warstwa robocza", "Nazwa warstwy na kopie obiektów GML:",
                lista.Count == 1 ? OpisObiektu(lista[0]) : "Kopie obiektów GML");
            if (!await nazwa.Pokaz(this) || nazwa.Nazwa.Length == 0) return;
            // The new layer goes to the DaneWlasne group and is added before the state is
            // recorded.
            cel = new WarstwaRobocza { Nazwa = nazwa.Nazwa, Grupa = GrupaWarstwy.DaneWlasne };
            _obszar.Robocza.Warstwy.Add(cel);
        }
        _obszar.ZapamietajRobocza(false);
        int dodane = 0;
        foreach (var o in lista)
        {
            // Each figure keeps the source's gml:id and class; parcels also get their number as
            // label, their identifier and area when filled.
            var atrybuty = new Dictionary<string, string>(StringComparer.Ordinal) { ["gmlId"] = o.GmlId, ["klasa"] = o.NazwaKlasy };
            if (o.NazwaKlasy == "EGB_DzialkaEwidencyjna")
            {
                atrybuty["etykieta"] = NumerDzialki(o);
                if (o.Atrybut("idDzialki") is { Length: > 0 } id) atrybuty["idDzialki"] = id;
                if (o.Atrybut("poleEwidencyjne") is { Length: > 0 } pole) atrybuty["poleEwidencyjne"] = pole;
            }
            // A null result means the object has no geometry; it is counted in the final message.
            if (KopiaGeometrii.ZObiektu(o, _mapa.KodKatalogowy(o), atrybuty, null) is { } f)
            {
                cel.Featury.Add(f);
                dodane++;
            }
        }
        // The target layer is made visible, and the state is recorded again after the figures are
        // added.
        cel.Widoczna = true;
        _obszar.ZapamietajRobocza(false);
        _mapa.OdswiezDaneWlasne();
        KolorDaneWlasne();
        AktualizujMenu();
        _status.Text = dodane == lista.Count
            ? $"Skopiowano do warstwy „{cel.Nazwa}”: {Polszczyzna.DoMowy(dodane, "obiekt", "obiekty", "obiektów")} (Ctrl+Z cofa)."
            : $"Skopiowano do warstwy „{cel.Nazwa}”: {dodane} z {lista.Count} — pozostałe nie mają geometrii.";
    }
}
