/*
 * Fills the attribute window for one GML object within an edit session. It first resets the
 * per-object state. It then lists descriptive attributes in schema order followed by extra leaf
 * elements, and fills each empty field with a suggestion from geometry, settings or memory. For
 * land-use classes it adds a land-use panel, then builds a fixed-width coordinate listing
 * annotated with boundary-point features, identity and lifecycle rows, and the relations tab.
 * Fields such as _pola, _poleZatwierdzone and _obiekt are written here and read later by the panel
 * callbacks and the _przebudujGml closure, so these must be reset before anything is built.
 */
using System.Globalization;
using System.Xml.Linq;
using DalviBex.Rdzen;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DalviBex.Ui;

namespace DalviBex.Ui;

public sealed partial class OknoAtrybutow : Window
{
    // ═══ 1. Buduj — okno atrybutów: treść skanu, pola opisowe, przycisk obliczeń ═══
    public void Buduj(ObiektGml o, SesjaEdycji sesja)
    {
        // _obiekt is set first because the geometry rows below read it, and the relations rebuild
        // closure later replaces it with the fresh version.
        _obiekt = o;
        // When CzyWBloku is not set, the block state is shown as false.
        PokazStanBloku(CzyWBloku?.Invoke(o.GmlId) ?? false);
        // Wypis tylko dla działki z numerem i tylko wtedy, gdy jest skąd go wziąć.
        var idDzialkiTu = o.Element.Elements().FirstOrDefault(x => x.Name.LocalName == "idDzialki")?.Value?.Trim();
        // A null MaWypis gives null, which is not equal to true, so the extract button stays
        // hidden unless every condition holds.
        _wypis.IsVisible = string.Equals(o.NazwaKlasy, "EGB_DzialkaEwidencyjna", StringComparison.Ordinal)
                           && idDzialkiTu is { Length: > 0 } && PokazWypis != null && MaWypis?.Invoke() == true;
        // Hidden on every rebuild so that a previous object's land-register state does not carry
        // over; OdswiezKsiege runs at the very end, after the relations are built.
        _ksiega.IsVisible = false; // aż dowiemy się, czy ta działka ją ma (BudujRelacje)
        // The catalog matcher gets a lookup that returns the first direct child value with the
        // given local name, or null.
        var wpisKataloguTu = KatalogMapyStatyczny?.Dopasuj(o.NazwaKlasy, a => o.Element.Elements().FirstOrDefault(x => x.Name.LocalName == a)?.Value);
        // With a catalog entry the title reads "Kod  —  Nazwa   (class name)"; without one it is
        // just the class name.
        _tytul.Text = wpisKataloguTu == null ? o.NazwaKlasy : $"{wpisKataloguTu.Kod}  —  {wpisKataloguTu.Nazwa}   ({o.NazwaKlasy})";
        UstawWyliczalne(o);
        _opisowe.Children.Clear();
        _gml.Children.Clear();
        _poleGeomBox = null;
        _poleRoznica = null;
        _poleGeomM2 = null;
        // Reset to empty, because the land-use panel's PoleEwidencyjne and Przelicz callbacks read
        // this field when they run, not when they are created.
        _poleZatwierdzone = "";
        UkladOkna();
        _relacje.Children.Clear();                       // Buduj = nowy obiekt: nowe relacje
        // Rebuilt from scratch below; the final lock loop and the land-use accuracy callback read
        // whatever it holds.
        _pola.Clear();
        _klasouzytki = null;                             // nowa zawartość okna — nowe pola klasouzytków
        // Edytować wolno tylko w wersjach, które tworzy ta instancja; w reszcie jest przycisk „Odblokuj”.
        _odblokowane = !TylkoOdczyt && (MennicaWersji.Wlasny(o.Id.LokalnyId) || sesja.Graf.MaZamknietegoPoprzednika(o));
        // The unlock button is enabled only in a writable window for an object that is not already
        // editable.
        _odblokuj.IsEnabled = !TylkoOdczyt && !_odblokowane;
        // Shown only when a previous version exists to compare against and the version is not
        // archival.
        _wersjaZrodlowa.IsVisible = !_archiwalna && PokazWersjeZOsrodka != null
                                    && ZmianaRzeczywista.Poprzednia(sesja.Graf, o) != null;  // porównanie tylko tam, gdzie ma z kim
        PokazKomunikat("");
        _kolorPanel.IsVisible = !_archiwalna && UstawWypelnienie != null
                                && PodzialObszaru.Powierzchniowy(o.Element);                    // kolor w wersji wyjściowej
        if (_kolorPanel.IsVisible) PokazKolor(WypelnieniaWlasne.Kolor(o));
        _etykietaPanel.IsVisible = !_archiwalna;                                                // etykieta solo
        // The flag is true only while IsChecked is assigned from code, so the assignment is
        // bracketed and can be told apart from a user click.
        _wStronieEtykiety = true;
        _cbUkryjEtykiete.IsChecked = EtykietyUkryte.Ukryta(o);
        _wStronieEtykiety = false;
        // An unregistered namespace leaves _baza empty, and every schema lookup below is then
        // skipped.
        _baza = RejestrSchematow.DlaPrzestrzeni(o.Element.Name.Namespace)?.Baza.ToString() ?? "";
        // Identity, lifecycle and geometry elements are left out here; lifecycle values appear in
        // the _gml section instead.
        var pomijaj = new HashSet<string>(StringComparer.Ordinal) { "idIIP", "startObiekt", "startWersjaObiekt",
                                                                     "koniecWersjaObiekt", "koniecObiekt", "geometria" };
        var wSchemacie = Schemat != null && _baza.Length > 0
            ? Schemat.Atrybuty(_baza, o.NazwaKlasy).Select(x => x.Nazwa).ToList() : new List<string>();
        // Extras are leaf elements without an xlink href, so references are excluded; Distinct
        // keeps a repeated element to one entry.
        var dodatkowe = o.Element.Elements()
                          .Where(e => !pomijaj.Contains(e.Name.LocalName) && !e.HasElements
                                      && e.Attribute(Ns.Href) == null)
                          .Select(e => e.Name.LocalName).Distinct().ToList();
        // Kolejność bez renumeracji: kolejność schematu, na końcu pozycje spoza schematu.
        var nazwy = wSchemacie.Concat(dodatkowe.Where(n => !wSchemacie.Contains(n))).ToList();
        // Rzędna (EGZIB, §EGZIB-AE.3.3) — widok zależy od tego, do czego należy:
        //   · przy przewodzie `rzednaGory` i `rzednaDolu` pokazują się tylko wtedy, gdy mają wartość;
        //   · przy urządzeniu atrybut `rzedna` znika z listy.
        _rzednaDoUsuniecia = false;
        // Stays null except for a rzedna that belongs to a device.
        string? rzednaTuScina = null;             // wartość „rzedna” do przeniesienia w kafel „rzednaGory”
        if (string.Equals(o.NazwaKlasy, "GES_Rzedna", StringComparison.Ordinal))
        {
            // At a conduit, rzednaGory and rzednaDolu are removed only when they have no value.
            if (PrzyPrzewodzie(o, sesja))
                nazwy = nazwy.Where(n => (n != "rzednaGory" && n != "rzednaDolu") || !string.IsNullOrEmpty(PierwszaWartosc(o, n))).ToList();
            else if (PrzyUrzadzeniu(o, sesja))
            {
                // Przy urządzeniu wartość `rzedna` przechodzi do podpowiedzi „rzednaGory”, a sam atrybut jest do usunięcia.
                rzednaTuScina = PierwszaWartosc(o, "rzedna")?.Trim();
                nazwy = nazwy.Where(n => n != "rzedna").ToList();
                // Removal is flagged only when there was a non-empty value to carry over.
                _rzednaDoUsuniecia = rzednaTuScina is { Length: > 0 };
            }
        }
        // Działka: `dokladnoscReprezentacjiPola` stoi tuż przed `poleEwidencyjne`.
        if (o.NazwaKlasy.Equals("EGB_DzialkaEwidencyjna", StringComparison.Ordinal))
        {
            // Example: [a, poleEwidencyjne, b, dokladnoscReprezentacjiPola] gives iPole=1 and
            // iDokl=3, and after the move the list is [a, dokladnoscReprezentacjiPola,
            // poleEwidencyjne, b]. If it already comes first, nothing changes.
            int iPole = nazwy.IndexOf("poleEwidencyjne"), iDokl = nazwy.IndexOf("dokladnoscReprezentacjiPola");
            if (iPole >= 0 && iDokl > iPole)
            {
                nazwy = nazwy.ToList();
                nazwy.RemoveAt(iDokl);
                nazwy.Insert(iPole, "dokladnoscReprezentacjiPola");
            }
        }
        // Placeholder, shown only when neither the schema nor the element supplies any name.
        if (nazwy.Count == 0)
            _opisowe.Children.Add(new TextBlock { Text = "— brak atrybutów opisowych —", Foreground = SzaryKolor });
        foreach (var nazwa in nazwy)
        {
            var typ = Schemat != null && _baza.Length > 0 ? Schemat.Typ(_baza, o.NazwaKlasy, nazwa) : null;
            // Values are trimmed and blanks dropped. A multi-valued type joins them with newlines;
            // otherwise only the first is used.
            var wartosci = o.Element.Elements().Where(e => e.Name.LocalName == nazwa)
                            .Select(e => e.Value.Trim()).Where(v => v.Length > 0).ToList();
            var wartosc = typ?.Wielokrotny == true ? string.Join("\n", wartosci) : wartosci.FirstOrDefault() ?? "";
            bool wPamieci = false;
            // Podpowiedź z geometrii — pole zabudowy budynku i pole ewidencyjne działki mają własne włączniki w ustawieniach.
            bool zabudowa = nazwa.Equals("powZabudowy", StringComparison.Ordinal)
                            && o.NazwaKlasy.Equals("EGB_Budynek", StringComparison.Ordinal);
            bool poleDzialki = nazwa.Equals("poleEwidencyjne", StringComparison.Ordinal)
                               && o.NazwaKlasy.Equals("EGB_DzialkaEwidencyjna", StringComparison.Ordinal);
            // Suggestions are tried in a fixed order: geometry, parcel prefix, default accuracy,
            // settings default, memory. Each step runs only while the value is still empty, and
            // wPamieci marks the value as suggested rather than read.
            if (wartosc.Length == 0 && (!zabudowa || Ustawienia.AutoPoleZabudowy)
                && (!poleDzialki || Ustawienia.AutoPoleEwidencyjne))
            {
                // Only for a building's footprint area are the blocks above the outline passed in;
                // other cases pass null.
                var sugestia = MiaryGeometrii.PodpowiedzZGeometrii(o.NazwaKlasy, nazwa, o.Element,
                    zabudowa ? KontrolaKompleksowa.BlokiPonadObrys(sesja.Graf, o) : null);
                // A hit both fills the value and marks it as suggested.
                if (sugestia is { Length: > 0 }) { wartosc = sugestia; wPamieci = true; }
            }
            // Przedrostek numeru działki z obrębu.
            if (wartosc.Length == 0 && nazwa.Equals("idDzialki", StringComparison.Ordinal)
                && o.NazwaKlasy.Equals("EGB_DzialkaEwidencyjna", StringComparison.Ordinal)
                && PrzedrostekZObrebu(o, sesja) is { Length: > 0 } przedr)
            { wartosc = przedr + "."; wPamieci = true; }
            // Domyślna dokładność reprezentacji pola z ustawień.
            if (wartosc.Length == 0 && nazwa.Equals("dokladnoscReprezentacjiPola", StringComparison.Ordinal)
                && o.NazwaKlasy.Equals("EGB_DzialkaEwidencyjna", StringComparison.Ordinal)
                && Ustawienia.DomyslnaDokladnoscPola is 1 or 2)
            { wartosc = Ustawienia.DomyslnaDokladnoscPola.ToString(); wPamieci = true; }
            if (wartosc.Length == 0)
            {
                // A settings default is accepted only if the type lists no allowed values or
                // includes it. Otherwise memory is tried, and only for own versions.
                var domyslna = Ustawienia.DomyslnaWartosc(nazwa);
                if (domyslna is { Length: > 0 } && (typ?.Wartosci == null || typ.Wartosci.Count == 0
                                                    || typ.Wartosci.Contains(domyslna)))
                { wartosc = domyslna; wPamieci = true; }
                else if (MennicaWersji.Wlasny(o.Id.LokalnyId))
                {
                    // Podpowiedzi z pamięci tylko na wersjach własnych — archiwalna pokazuje stan zastany, nie uzupełnienie operatora.
                    if (PamiecAtrybutow.Podpowiedz(_baza, o.NazwaKlasy, nazwa) is { Length: > 0 } p)
                    { wartosc = p; wPamieci = true; }
                }
            }
            string? powodPola = null;
            var km = KatalogMapyStatyczny;
            // A missing catalog gives null, and "is true" turns that into false.
            bool rozrozniajacy = km?.AtrybutyRozrozniajace(o.NazwaKlasy).Contains(nazwa) is true;
            // Rzędna przy urządzeniu: jeśli „rzednaGory” jest puste, podpowiada się wartością ze skasowanego `rzedna`.
            if (nazwa == "rzednaGory" && rzednaTuScina is { Length: > 0 } && wartosc.Length == 0)
            {
                wartosc = rzednaTuScina;
                powodPola = "wartość z atrybutu „rzedna”, którego przy urządzeniu się nie stosuje";
            }
            _pola.Add(BudujPole(nazwa, wartosc, typ, wPamieci,
                                rozrozniajacy,
                                rozrozniajacy ? o.NazwaKlasy : null,
                                powodPola));
            // The geometry comparison and approval wiring come directly after the poleEwidencyjne
            // field.
            if (nazwa.Equals("poleEwidencyjne", StringComparison.Ordinal)
                && o.NazwaKlasy.Equals("EGB_DzialkaEwidencyjna", StringComparison.Ordinal))
            {
                DolozPoleZGeometrii(o);                                  // dopasowanie do geometrii (§CEODEWID 9.3.8)
                PodepnijZatwierdzaniePola();
            }
        }
        // Klasoużytki — tylko dla klas, których dotyczą.
        if (KlasouzytkiDzialki.DotyczyKlasy(o.NazwaKlasy))
        {
            // The panel is given the field types of OFU, OZU and OZK; its callbacks read
            // _poleZatwierdzone and the accuracy field live.
            var klasouzytki = new PanelKlasouzytkow(TypPola("OFU"), TypPola("OZU"), TypPola("OZK"))
            {
                PoleEwidencyjne = () => _poleZatwierdzone,
                Dokladnosc = () => _pola.FirstOrDefault(x => x.Nazwa == "dokladnoscReprezentacjiPola")?.Czytaj() ?? ""
            };
            // Any change in the panel revalidates the whole window.
            klasouzytki.Zmieniono = () => WalidujWszystko();
            klasouzytki.Przelicz = () =>
            {
                // Przelicz reads the graph's active objects at the moment it is called, so it sees
                // edits made after Buduj.
                var obiekty = sesja.Graf.Obiekty.Where(x => x.Aktywny).ToList();
                // Contours that don't convert return null and are dropped before calculation.
                var tnace = obiekty.Select(RozliczenieKlasouzytkow.ZKonturuKlasyfikacyjnego).Where(x => x != null)
                                   .Select(x => x!).ToList();
                var uzytki = obiekty.Select(RozliczenieKlasouzytkow.ZKonturuUzytku).Where(x => x != null)
                                    .Select(x => x!).ToList();
                // The decimal places come from the current accuracy field text, not from its value
                // at build time.
                int miejsca = KlasouzytkiDzialki.MiejscaDlaDokladnosci(
                    _pola.FirstOrDefault(x => x.Nazwa == "dokladnoscReprezentacjiPola")?.Czytaj());
                return RozliczenieKlasouzytkow.Policz(o, tnace, uzytki, miejsca, _poleZatwierdzone);
            };
            var wiersze = KlasouzytkiDzialki.Czytaj(o.Element);
            // Kanon do porównania = działka w poprzedniej wersji; dla wersji archiwalnej — ona sama.
            List<Klasouzytek>? kanon;
            // Three comparison bases: an archival version compares with itself, an own unsaved
            // object has none (alarms only), and any other object compares with its previous
            // version, or with itself if none exists.
            if (_archiwalna) kanon = wiersze;
            else if (OperacjeEdycji.NaszObiekt(o)) kanon = null;     // własny, jeszcze nie zapisany — same alarmy
            else kanon = ZmianaRzeczywista.Poprzednia(sesja.Graf, o) is { } bazowy ? KlasouzytkiDzialki.Czytaj(bazowy.Element).ToList() : wiersze;
            klasouzytki.Wczytaj(wiersze, kanon);
            klasouzytki.Blokuj(_odblokowane);
            if (_archiwalna) klasouzytki.TylkoPodglad();
            _klasouzytki = klasouzytki;
            _opisowe.Children.Add(klasouzytki);
        }
        // The error box goes after all fields and the land-use panel.
        _opisowe.Children.Add(_pudelkoBledow);
        // współrzędne w tabeli o stałej szerokości kolumn.
        var formatPolozenia = "0." + new string('0', RejestrSchematow.Miejsca(o.NazwaKlasy));
        var formatPomiaru = "0." + new string('0', 3);                                        // pomiar: milimetry
        // Przy punktach granicznych i działce każdy wiersz dostaje cechy granicznika leżącego w tym punkcie.
        var roleGranic = new[] { "punktGranicyDzialki", "punktGranicyObrebu", "punktGranicyJednEwid" };
        // Boundary annotations apply to objects with a boundary-point role element and to every
        // parcel.
        bool pgranic = o.Element.Elements().Any(e => roleGranic.Contains(e.Name.LocalName))
                       || string.Equals(o.NazwaKlasy, "EGB_DzialkaEwidencyjna", StringComparison.Ordinal);
        // Keys are exact double pairs, so a point matches only on bit-equal coordinates, and a
        // later marker at the same point overwrites an earlier one.
        var granicznikDlaWspolrzednej = new Dictionary<(double X, double Y), (string GmlId, string IdBt, string Cechy)>();
        var graniczniki = new HashSet<string>(StringComparer.Ordinal);   // referencje punktów granicznych tego obiektu
        if (pgranic)
        {
            foreach (var kand in sesja.Aktywne)
                if (string.Equals(kand.NazwaKlasy, "EGB_PunktGraniczny", StringComparison.Ordinal)
                    && ParserGeometrii.PunktWspolrzedna(kand.Element) is { } wg)
                {
                    // A missing or blank feature shows as "—".
                    string Cecha(string n) => kand.Element.Elements().FirstOrDefault(e => e.Name.LocalName == n)?.Value?.Trim() is { Length: > 0 } v ? v : "—";
                    var idb = kand.Element.Elements().FirstOrDefault(e => e.Name.LocalName == "idPunktu")?.Value?.Trim() ?? "";
                    var cechy = $"SPD={Cecha("sposobPozyskania")}  ISD={Cecha("spelnienieWarunkowDokl")}  " +
                                $"STB={Cecha("rodzajStabilizacji")}";
                    // The displayed id falls back to the local id when idPunktu is empty.
                    granicznikDlaWspolrzednej[(wg.X, wg.Y)] = (kand.GmlId, idb.Length > 0 ? idb : kand.Id.LokalnyId, cechy);
                }
            // Holds the gml ids this object references in boundary roles, used to flag markers
            // without a relation.
            foreach (var r in o.Referencje)
                if (roleGranic.Contains(r.Rola)) graniczniki.Add(r.CelGmlId);
        }
        var txt = new System.Text.StringBuilder();
        _wiersze.Clear();
        int lp = 1;
        // Each part carries an enclave flag and its points, each with an optional measurement.
        var czesci = ParserGeometrii.CzesciWspolrzednych(o.Element);
        for (int q = 0; q < czesci.Count; q++)
        {
            var (enklawa, puenty) = czesci[q];
            // Przy kilku częściach każda dostaje nagłówek.
            if (czesci.Count > 1)
            {
                if (q > 0) txt.Append('\n');
                // Example: a second part with 5 points gets "  część 2  (5 pkt)"; with one point
                // it ends " punkt)".
                txt.Append("  " + (enklawa ? "enklawa" : "część " + (q + 1)) + "  (" + puenty.Count
                           + (puenty.Count == 1 ? " punkt)" : " pkt)")).Append('\n');
            }
            foreach (var (w, od) in puenty)
            {
                // The row's start offset is kept, and _wiersze records start, length without the
                // newline, and the point, so a text range can be mapped back to its coordinate.
                int r = txt.Length;
                txt.Append(lp.ToString().PadLeft(4)).Append("   ")
                   .Append(w.X.ToString(formatPolozenia, CultureInfo.InvariantCulture)).Append("   ")
                   .Append(w.Y.ToString(formatPolozenia, CultureInfo.InvariantCulture));
                // The measurement column appears only for points that have one, so column counts
                // can differ between rows.
                if (od != null) txt.Append("   ").Append(((double)od).ToString(formatPomiaru, CultureInfo.InvariantCulture));
                if (pgranic)
                {
                    // A marker found at the point but not referenced by this object gets "← bez
                    // relacji"; no marker at all gives "— brak granicznika —".
                    if (granicznikDlaWspolrzednej.TryGetValue((w.X, w.Y), out var pg))
                        txt.Append("   ").Append(pg.Cechy).Append("   ").Append(pg.IdBt)
                           .Append(graniczniki.Contains(pg.GmlId) ? "" : "   ← bez relacji");
                    else txt.Append("   — brak granicznika —");
                }
                _wiersze.Add((r, txt.Length - r, w));
                txt.Append('\n');
                lp++;
            }
        }
        // lp still being 1 means no point was written.
        _wspol.Text = lp == 1 ? "— brak współrzędnych —" : txt.ToString();
        WierszPole(_gml, "gml:id", o.GmlId);
        WierszPole(_gml, "lokalnyId", o.Id.LokalnyId);
        WierszPole(_gml, "przestrzenNazw", o.Id.PrzestrzenNazw);
        // A missing version id shows as "—".
        WierszPole(_gml, "wersjaId", o.Id.WersjaId?.ToString("yyyy-MM-dd HH:mm:ss") ?? "—");
        Naglowek(_gml, "Istnienie obiektu");
        WierszPole(_gml, "startObiekt", Data(o.Cykl.StartObiekt));
        WierszPole(_gml, "startWersjaObiekt", Data(o.Cykl.StartWersjaObiekt));
        WierszPole(_gml, "koniecWersjaObiekt", o.Cykl.KoniecWersjaObiekt is { } a ? Data(a) : "—");
        WierszPole(_gml, "koniecObiekt", o.Cykl.KoniecObiekt is { } b ? Data(b) : "—");
        WierszPole(_gml, "stan", o.Aktywny ? "aktywny" : "archiwalny");
        Naglowek(_gml, "Geometria");
        var postacTxt = OpisGeometrii.Opisz(_obiekt.Element);
        WierszPole(_gml, "zapis w pliku", postacTxt.Length > 0 ? postacTxt : "— brak geometrii —");
        // The schema's geometry requirement is shown only when the geometry catalog knows the
        // class.
        var geomKlasy = KatalogGeometriiStatyczny?.Klasa(_baza, o.NazwaKlasy)?.Geometria;
        if (geomKlasy != null)
            WierszPole(_gml, "wymaga schemat", geomKlasy.TypXsd + "  (" + KatalogGeometrii.Opisz(geomKlasy.Postac) + ")");
        WierszPole(_gml, "znak umowny", OpisZnaku(o));

        // Zawartość karty relacji przebudowuje się po każdej zmianie grafu:
        // panel pozostaje na miejscu, treść bierze świeży stan obiektu.
        _przebudujGml = () =>
        {
            // The closure uses the active version of the same identity, falling back to the
            // captured object if there is none.
            var swiezy = sesja.Aktywna(o.Tozsamosc) ?? o;
            _obiekt = swiezy;
            _relacje.Children.Clear();
            BudujRelacje(swiezy, sesja);
            PokazZakladkeRelacji();
        };
        // Added only once, so repeated Buduj calls don't duplicate the relations panel.
        if (!_relacjeZawartosc.Children.Contains(_relacje)) _relacjeZawartosc.Children.Add(_relacje);
        BudujRelacje(o, sesja);
        PokazZakladkeRelacji();
        // This runs after every field and the land-use panel exist, so it reaches all of them.
        if (_odblokowane) { foreach (var p in _pola) p.Blokuj(true); _klasouzytki?.Blokuj(true); }
        // Runs last, because the land-register button depends on what BudujRelacje found.
        OdswiezKsiege();
    }
}
