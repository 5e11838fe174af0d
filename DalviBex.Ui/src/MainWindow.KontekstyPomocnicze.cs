/*
 * Small helper classes nested in the main window, each holding in its fields the state that one
 * callback, predicate or menu handler needs. The owner fills the fields first and then hands a
 * method on as a delegate. The point list source classifies parcels as new or closed and finds
 * boundary points and previous versions. The filter menu classes keep a group of check boxes in
 * step with the map filter. The WFS classes build request URLs for one query rectangle and
 * download them. When no form of the bounding box yields data, they download without it and trim
 * locally. The remaining classes wrap project opening and saving, parcel description for merging,
 * and menu click actions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

public partial class MainWindow
{
    private sealed partial class ZrodloWykazuPunktow
    {
        /// <summary>
        /// A parcel counts as new when its class is EGB_DzialkaEwidencyjna and either
        /// MennicaWersji.Wlasny accepts its local id or the graph reports a closed predecessor for
        /// it.
        /// </summary>
        internal bool JestDzialkaNowa(ObiektGml o) => o.NazwaKlasy == "EGB_DzialkaEwidencyjna"
            && (MennicaWersji.Wlasny(o.Id.LokalnyId) || wb.Graf.MaZamknietegoPoprzednika(o));

        /// <summary>
        /// Closed means an object end is set and no active object in the session shares its
        /// identity, so a parcel closed in one version but still active in another is not reported.
        /// </summary>
        internal bool JestDzialkaZamknieta(ObiektGml o) => o.NazwaKlasy == "EGB_DzialkaEwidencyjna"
            && o.Cykl.KoniecObiekt != null
            && !sesja.Aktywne.Any(a => a.Tozsamosc.Equals(o.Tozsamosc));

        /// <summary>
        /// Follows each direct punktGranicyDzialki child's href into the graph and stores the
        /// target under its id. Unresolved targets, and objects that WykazPunktow.ToPunktGraniczny
        /// rejects, are skipped. Repeated references overwrite the same key, so each point is
        /// stored once.
        /// </summary>
        internal void ZbierzPunktyGraniczne(ObiektGml dzialka, Dictionary<string, ObiektGml> gdzie)
        {
            foreach (var m in dzialka.Element.Elements().Where(x => x.Name.LocalName == "punktGranicyDzialki"))
            {
                // The attribute is matched by local name, so any namespace prefix on href works; a
                // missing, empty or whitespace-only href is skipped by the next line.
                string? cel = m.Attributes().FirstOrDefault(a => a.Name.LocalName == "href")?.Value?.Trim();
                if (string.IsNullOrEmpty(cel)) continue;
                // A local reference such as "#abc" becomes "abc"; a value without '#' is looked up
                // as is.
                string gid = cel.StartsWith('#') ? cel.Substring(1) : cel;
                var o = wb.Graf.Znajdz(gid);
                if (o != null && WykazPunktow.ToPunktGraniczny(o)) gdzie[gid] = o;
            }
        }

        /// <summary>
        /// Among the other versions of the same identity, only those with a version end are
        /// candidates, and the one with the latest WersjaId wins. A missing WersjaId ranks as
        /// DateTime.MinValue, a tie keeps the earlier one found, and no candidate gives null.
        /// </summary>
        internal ObiektGml? PoprzedniaWersja(ObiektGml o)
        {
            ObiektGml? najnowszy = null;
            foreach (var w in wb.Graf.Wersje(o.Tozsamosc))
            {
                // Compared by reference, so only this exact instance is excluded, not an equal
                // copy.
                if (ReferenceEquals(w, o)) continue;
                if (w.Cykl.KoniecWersjaObiekt == null) continue;
                if (najnowszy == null || (w.Id.WersjaId ?? DateTime.MinValue) > (najnowszy.Id.WersjaId ?? DateTime.MinValue))
                    najnowszy = w;
            }
            return najnowszy;
        }

        internal WykazPunktow.Dokument ZbudujDokument(List<ObiektGml> lista, string tytul, bool wszystkoCzerwone)
        {
            // When everything is to be drawn red, no previous-version lookup is passed, so
            // WykazPunktow.Zbuduj gets null instead of PoprzedniaWersja.
            var d = WykazPunktow.Zbuduj(lista, nr, wszystkoCzerwone,
                wszystkoCzerwone ? null : new Func<ObiektGml, ObiektGml?>(PoprzedniaWersja));
            d.Tytul = tytul;
            return d;
        }
    }

    private sealed class MenuFiltrow
    {
        public MainWindow okno;
        /// <summary>
        /// Set while Przelacz rewrites the check boxes; Przelacz returns at once while it is true,
        /// so the IsChecked changes it makes do not start another filter change.
        /// </summary>
        public bool przestawiam;
        /// <summary>
        /// Only items whose header yielded a check box are listed here; Przelacz updates exactly
        /// these.
        /// </summary>
        public List<(MapView.FiltrTresci Filtr, CheckBox Pole)> pola;
        public MenuItem poz;

        /// <summary>
        /// Each item gets F11 with the given modifiers and starts checked only if its filter equals
        /// the map's current filter.
        /// </summary>
        internal void DodajPozycje(string tekst, MapView.FiltrTresci filtr, KeyModifiers modyfikatory)
        {
            var pozycja = new PozycjaFiltra { menu = this, filtr = filtr };
            MenuItem element = PozycjaZPtaszkiem(tekst, okno._mapa.Filtr == pozycja.filtr, pozycja.Przelacz, true,
                new KeyGesture(Key.F11, modyfikatory));
            CheckBox? pole = PolePtaszka(element.Header);
            if (pole != null)
                pola.Add((pozycja.filtr, pole));
            poz.Items.Add(element);
        }
    }

    private sealed class PozycjaFiltra
    {
        public MapView.FiltrTresci filtr;
        public MenuFiltrow menu;

        internal void Przelacz(bool st)
        {
            if (menu.przestawiam) return;
            // Unchecking an item clears the filter to the default value rather than restoring a
            // previous one.
            MapView.FiltrTresci nowy = st ? filtr : default(MapView.FiltrTresci);
            menu.okno.UstawFiltr(nowy);
            menu.przestawiam = true;
            // After the change, a box is checked exactly when its filter equals the new one;
            // clearing therefore checks any item whose filter is the default value.
            foreach (var (f, pole) in menu.pola)
                pole.IsChecked = f == nowy;
            menu.przestawiam = false;
        }
    }

    private sealed class WyborKierownika
    {
        public OsobaWykonawcy kier;

        /// <summary>
        /// Reference comparison: an equal but distinct OsobaWykonawcy does not match.
        /// </summary>
        internal bool JestKierownikiem(OsobaWykonawcy o) => ReferenceEquals(o, kier);
    }

    private sealed class OpisDzialek
    {
        public MainWindow okno;
        public CultureInfo ci;

        /// <summary>
        /// Splits idDzialki at its last dot. For "A.B.12", numer is "12" and the returned Skladnica
        /// is "A.B". Without a dot after the first character, numer is the whole id, or GmlId when
        /// the id is empty, and Skladnica is "".
        /// </summary>
        internal (ObiektGml Dzialka, DzialkaDoLaczenia Opis, string Skladnica) Opisz(ObiektGml o)
        {
            string tozsamosc = WartoscElementu(o, "idDzialki");
            int kropka = tozsamosc.LastIndexOf('.');
            string numer = kropka > 0 ? tozsamosc.Substring(kropka + 1) : (tozsamosc.Length > 0 ? tozsamosc : o.GmlId);
            // Commas are turned into dots before parsing with ci; text that still does not parse
            // gives a null area.
            double? pole = double.TryParse(WartoscElementu(o, "poleEwidencyjne").Replace(',', '.'),
                                           NumberStyles.Float, ci, out var ph) ? ph : null;
            // Every numerKW at any depth is trimmed, blanks are dropped and duplicates are removed
            // before joining with ", ".
            string kw = string.Join(", ", o.Element.Descendants()
                .Where(x => x.Name.LocalName == "numerKW").Select(x => x.Value.Trim())
                .Where(x => x.Length > 0).Distinct());
            // Only the first JRG2 descendant is read; without one or without an href the value is
            // "".
            string jrg = o.Element.Descendants().FirstOrDefault(x => x.Name.LocalName == "JRG2")
                ?.Attributes().FirstOrDefault(a => a.Name.LocalName == "href")?.Value.Trim() ?? "";
            return (o, new DzialkaDoLaczenia(numer, tozsamosc, pole, kw, jrg),
                    kropka > 0 ? tozsamosc.Substring(0, kropka) : "");
        }
    }

    private sealed class PodgladPolaczenia
    {
        public List<(ObiektGml Dzialka, DzialkaDoLaczenia Opis, string Skladnica)> opisy;
        public LaczenieDzialek.Wynik wynik;
        public OpisDzialek opis;

        /// <summary>
        /// Builds the change list for the merged parcels. If that throws, the error is logged and
        /// shown, and no preview opens. Remarks gathered while building are shown first, separated
        /// by blank lines. The preview is then opened read-only and awaited.
        /// </summary>
        internal async Task Pokaz(Window wl, string nr, double poleHa)
        {
            var uwagi = new List<string>();
            WykazZmian.Dokument dokument;
            try
            {
                dokument = opis.okno.DokumentProjektuPolaczenia(opisy.Select(x => x.Dzialka).ToList(), nr,
                    wynik.Pierscienie, poleHa, uwagi);
            }
            catch (Exception e)
            {
                Diagnostyka.Loguj(e, "Podgląd wykazu zmian gruntowych (połączenie)");
                OknoKomunikat.Pokaz(wl, "Wykaz zmian gruntowych", "Nie udało się policzyć wykazu: " + e.Message, null);
                return;
            }
            if (uwagi.Count > 0)
                OknoKomunikat.Pokaz(wl, "Wykaz zmian gruntowych — uwagi", string.Join("\n\n", uwagi), null);
            await new OknoWykazZmian(dokument, opis.okno.LogoZKonfiguracji(), WysokoscLogo(),
                KonfiguracjaSystemowa.LogoGoraMm, KonfiguracjaSystemowa.LogoDolMm, null, null, null, null)
            {
                Title = "Podgląd wykazu zmian gruntowych — połączenie w działkę " + nr,
                TylkoPodglad = true
            }.Pokaz(wl);
        }
    }

    private sealed class GrupaWarstwMenu
    {
        public GrupaWarstwy grupa;
        public MainWindow okno;

        /// <summary>
        /// Service layers never belong to a group, even when their Grupa matches.
        /// </summary>
        internal bool NalezyDoGrupy(WarstwaRobocza wr) => !wr.Uslugowa && wr.Grupa == grupa;

        internal void Przelacz(bool st) => okno.UstawGrupeWarstw(grupa, st);
    }

    private sealed class WarstwaMenu
    {
        public WarstwaRobocza warstwa;
        public GrupaWarstwMenu grupa;

        internal void Przelacz(bool st)
        {
            // Visibility is changed first so that the refresh of the map's own data sees the new
            // state.
            warstwa.Widoczna = st;
            grupa.okno._mapa.OdswiezDaneWlasne();
        }
    }

    private sealed class SzukanieSekcji
    {
        public GodloSekcji.Sekcja sekcja;

        /// <summary>
        /// A work feature matches when its number equals the section's godlo exactly.
        /// </summary>
        internal bool PasujeDoSekcji(WorkFeature f) => f.Numer == sekcja.Godlo;
    }

    private sealed class ZapytanieWfs
    {
        public ZrodloWfs zrodlo;
        public MainWindow okno;
        public string url;
        /// <summary>
        /// The query rectangle: qN0…qN1 is the N range and qE0…qE1 the E range, in the order
        /// BudujUrl and Przytnij receive them.
        /// </summary>
        public double qN0;
        public double qE0;
        public double qN1;
        public double qE1;
        public int epsgPyt;
        public OknoWfs oknoWfs;

        internal string UrlZZasiegiem(string tn) =>
            ImportWfs.BudujUrl(zrodlo, new[] { tn }, qN0, qE0, qN1, qE1, default(ImportWfs.PostacBbox), null);

        internal string UrlWfs110(string tn) =>
            ImportWfs.BudujUrl110(zrodlo, tn, qN0, qE0, qN1, qE1, null);

        /// <summary>
        /// The alternative forms pass the type name through NazwaTypuZPrefiksemMs and otherwise use
        /// the same rectangle.
        /// </summary>
        internal string UrlWfs110Alternatywny(string tn) =>
            ImportWfs.BudujUrl110(zrodlo, NazwaTypuZPrefiksemMs(tn), qN0, qE0, qN1, qE1, null);

        internal string UrlAlternatywny(string tn) =>
            ImportWfs.BudujUrl(zrodlo, new[] { NazwaTypuZPrefiksemMs(tn) }, qN0, qE0, qN1, qE1, default(ImportWfs.PostacBbox), null);

        /// <summary>
        /// Uses the configured label of the layer with this typename, else the typename without
        /// "ms:", so "ms:dzialki" shows as "dzialki".
        /// </summary>
        internal string Etykieta(string tn) =>
            zrodlo.Warstwy.FirstOrDefault(x => x.Typename == tn)?.Etykieta ?? tn.Replace("ms:", "");

        /// <summary>
        /// Null registers compare as "", and letter case is ignored.
        /// </summary>
        internal bool TenSamRejestr(WarstwaRobocza x) =>
            string.Equals(x.Rejestr ?? "", zrodlo.Rejestr ?? "", StringComparison.OrdinalIgnoreCase);
    }

    private sealed class PobieranieWfs
    {
        public string znak;
        public Dictionary<string, string> znakiTypow;
        public string gml;
        public double n92;
        public double e92;
        public double n92b;
        public double e92b;
        public ZapytanieWfs zapytanie;

        /// <summary>
        /// Downloads the addresses in order. Any failed download sets the status and returns null,
        /// dropping parts already merged. Each response is parsed off the UI thread. Later parts
        /// are merged into the first without repeats. An empty list returns null.
        /// </summary>
        internal async Task<WarstwaRobocza?> Pobierz(IReadOnlyList<string> adresy)
        {
            WarstwaRobocza? razem = null;
            foreach (string adres in adresy)
            {
                byte[]? bajty = await WmsKlient.PobierzBajty(adres, zapytanie.zrodlo.TimeoutSek);
                if (bajty == null)
                {
                    zapytanie.okno._status.Text = "WFS: " + (WmsKlient.OstatniOpisBledu ?? "brak odpowiedzi") + " — log: " + Dziennik.SciezkaPliku;
                    return null;
                }
                string tresc = Encoding.UTF8.GetString(bajty);
                WarstwaRobocza czesc = await Task.Run(() => ImportWfs.Parsuj(tresc, zapytanie.zrodlo.Nazwa, znak,
                    zapytanie.zrodlo.ZnakAtrybut, zapytanie.zrodlo.Znaki, zapytanie.zrodlo.Rejestr, znakiTypow, null));
                // gml and url follow the first response and every later one that has features, so
                // they end on the last non-empty response, or the first if all are empty.
                if (razem == null || czesc.Featury.Count > 0)
                {
                    gml = tresc;
                    zapytanie.url = adres;
                }
                if (razem == null)
                    razem = czesc;
                else
                    ImportWfs.DopiszBezPowtorek(razem, czesc.Featury);
            }
            return razem;
        }

        /// <summary>
        /// These variants force EPSG 2180 and use the n92/e92 rectangle in place of the query
        /// rectangle.
        /// </summary>
        internal string Url110W2180(string tn) =>
            ImportWfs.BudujUrl110(zapytanie.zrodlo, tn, n92, e92, n92b, e92b, 2180);

        internal string UrlW2180(string tn) =>
            ImportWfs.BudujUrl(zapytanie.zrodlo, new[] { tn }, n92, e92, n92b, e92b, default(ImportWfs.PostacBbox), 2180);

        /// <summary>
        /// Last resort after every bounding-box form failed. A COUNT=1 probe first tells whether
        /// the layer returns anything at all. Only then is the full layer fetched up to the
        /// source's Count and trimmed to the rectangle locally.
        /// </summary>
        internal async Task<WarstwaRobocza?> PobierzBezZasiegu(string tn, string etykieta)
        {
            Dziennik.Zapisz($"WFS „{etykieta}”: żaden sposób z zasięgiem nic nie dał — pytam bez " +
                            "zasięgu (COUNT=1), czy warstwa ma jakiekolwiek dane");
            var proba = await Pobierz(new[] { ImportWfs.BudujUrlBezZasiegu(zapytanie.zrodlo, new[] { tn }, 1, null) });
            if (proba == null) return null;
            if (proba.Featury.Count == 0)
            {
                Dziennik.Zapisz("WFS „" + etykieta + "” próba bez zasięgu: również 0 obiektów — usługa nie wydaje danych z tej warstwy w ogóle. To nie jest sprawa zasięgu, układu ani BBOX-u.");
                return null;
            }
            var punkt = proba.Featury[0].Punkty.FirstOrDefault();
            // X is tested against the N range and Y against the E range. The result only goes into
            // the log and does not change the flow.
            bool wSrodku = punkt.X >= zapytanie.qN0 && punkt.X <= zapytanie.qN1 && punkt.Y >= zapytanie.qE0 && punkt.Y <= zapytanie.qE1;
            Dziennik.Zapisz($"WFS „{etykieta}” próba bez zasięgu: usługa MA dane, pierwszy punkt " +
                            $"N={punkt.X:0.00} E={punkt.Y:0.00} — {(wSrodku ? "LEŻY" : "nie leży")} w pytanym prostokącie " +
                            $"N {zapytanie.qN0:0}…{zapytanie.qN1:0}, E {zapytanie.qE0:0}…{zapytanie.qE1:0} (EPSG:{zapytanie.epsgPyt}). Usługa nie przyjmuje żadnej " +
                            "znanej postaci zasięgu — pobieram bez niego i przycinam prostokątem u siebie.");
            zapytanie.okno._status.Text = "WFS (" + etykieta + "): usługa nie przyjmuje zasięgu — pobieram całość…";
            var calosc = await Pobierz(new[] { ImportWfs.BudujUrlBezZasiegu(zapytanie.zrodlo, new[] { tn }, zapytanie.zrodlo.Count, null) });
            if (calosc == null || calosc.Featury == null || calosc.Featury.Count == 0)
                return null;
            int przyszlo = calosc.Featury.Count;
            // Przytnij reports how many figures fell inside and outside the rectangle; calosc is
            // returned as Przytnij leaves it.
            var (wProstokacie, poza) = ImportWfs.Przytnij(calosc, zapytanie.qN0, zapytanie.qE0, zapytanie.qN1, zapytanie.qE1);
            Dziennik.Zapisz($"WFS „{etykieta}” bez zasięgu: przyszło {przyszlo} figur, w prostokącie {wProstokacie}, " +
                            $"poza nim {poza}" +
                            (przyszlo >= zapytanie.zrodlo.Count
                                ? $" — UWAGA: usługa oddała dokładnie tyle, ile wynosi granica COUNT ({zapytanie.zrodlo.Count}), " +
                                  "więc część danych mogła zostać obcięta po jej stronie"
                                : ""));
            // Reaching the limit suggests the service cut the result. With Count 1000, exactly
            // 1000 figures trigger the warning and 999 do not.
            if (przyszlo >= zapytanie.zrodlo.Count)
                zapytanie.okno._status.Text = $"WFS ({etykieta}): usługa nie przyjmuje zasięgu; pobrano {przyszlo} figur " +
                                              "(granica usługi) — sprawdź, czy osnowa jest kompletna.";
            return calosc;
        }
    }

    private sealed class WarstwaWfsWybrana
    {
        public string tn;

        internal bool Pasuje(WarstwaWfs x) => x.Typename == tn;
    }

    private sealed class UrlWPostaci
    {
        public ImportWfs.PostacBbox p;
        public PobieranieWfs pobieranie;

        /// <summary>
        /// Same rectangle as the query, but with the explicit bounding-box form p and no forced
        /// EPSG code.
        /// </summary>
        internal string Url(string tn) =>
            ImportWfs.BudujUrl(pobieranie.zapytanie.zrodlo, new[] { tn }, pobieranie.zapytanie.qN0, pobieranie.zapytanie.qE0,
                pobieranie.zapytanie.qN1, pobieranie.zapytanie.qE1, p, null);
    }

    private sealed class WarstwaWfsPoNazwie
    {
        public string tn;

        internal bool Pasuje(WarstwaWfs x) => x.Typename == tn;
    }

    private sealed class UrlPoNumerze
    {
        public bool niepelne;
        public PobieranieWfs pobieranie;

        /// <summary>
        /// Asks by the number entered in the WFS window instead of by area; niepelne is passed
        /// through unchanged.
        /// </summary>
        internal string Url(string tn) =>
            ImportWfs.BudujUrlPoNumerze(pobieranie.zapytanie.zrodlo, tn, pobieranie.zapytanie.oknoWfs.Numer, niepelne);
    }

    private sealed class OdczytAtrybutu
    {
        public ObiektGml obiekt;

        /// <summary>
        /// Looks only at direct children and returns the first match by local name, or null when
        /// there is none.
        /// </summary>
        internal string? Wartosc(string n) =>
            obiekt.Element.Elements().FirstOrDefault(x => x.Name.LocalName == n)?.Value;
    }

    private sealed class OtwieranieProjektu
    {
        public MainWindow okno;
        public string sciezka;

        internal void ZdejmijZnacznik(ref StanZnacznikaOtwarcia stan)
        {
            // The marker is removed only when it was not ours before opening and the path differs,
            // ignoring case, from the project already open.
            if (!stan.bylNasz && !string.Equals(okno._sciezkaProjektu, sciezka, StringComparison.OrdinalIgnoreCase))
                ZnacznikOtwarcia.Zdejmij(sciezka);
        }

        internal (string, List<(string, string)>) Odczytaj() => Projekt.Odczytaj(sciezka);

        internal void ZakonczWczytywanie()
        {
            // Both flags are cleared together once loading ends, so edits made while loading do
            // not count as changes to the work attributes.
            okno._wczytywanieProjektu = false;
            okno._atrybutyPracyZmienione = false;
        }
    }

    private sealed class WczytywanieGml
    {
        public string gml;
        public string nz;
        public OtwieranieProjektu otwieranie;

        internal WczytanaBaza Wczytaj() =>
            CzytnikGml.WczytajZTekstu(gml, otwieranie.okno._schematAtr, nz, false);

        /// <summary>
        /// Differs from Wczytaj only in passing true as the last argument of WczytajZTekstu.
        /// </summary>
        internal WczytanaBaza WczytajAwaryjnie() =>
            CzytnikGml.WczytajZTekstu(gml, otwieranie.okno._schematAtr, nz, true);
    }

    private sealed class ZapisProjektu
    {
        public MainWindow okno;
        public string sciezka;
        public string zrodlo;
        public Projekt.Zakres? zakres;
        public Projekt.UkladWarstw uklad;

        internal void Zapisz()
        {
            // Saves the window's current area, attachments, WMS state, agreed range and operat
            // options with this path, range, source and layer layout.
            Projekt.Zapisz(okno._obszar, sciezka, zakres, zrodlo, okno._przejeteZalaczniki, okno._opisyZalacznikow,
                okno.StanWms(), okno._zakresUzgodniony, okno._usunieteZalaczniki, okno._opcjeOperatu, uklad);
        }
    }

    private sealed class OtwarcieZListy
    {
        public string sciezka;
        public MainWindow okno;

        internal void Kliknieto(object? sender, RoutedEventArgs e)
        {
            // Posting defers the open until the click handler has returned, instead of opening
            // inside the event.
            Dispatcher.UIThread.Post(Otworz);
        }

        internal async void Otworz()
        {
            await okno.OtworzZListy(sciezka);
        }
    }

    private sealed class WstawienieRzednej
    {
        public KlasaRelacji klasaRel;
        public ObiektGml rzedna;

        internal void Wstaw(System.Xml.Linq.XElement element)
        {
            // Adds a rzednaObiektu relation of the given class to the element, pointing at the
            // GmlId of rzedna.
            KatalogRelacji.Wstaw(element, klasaRel, "rzednaObiektu", rzedna.GmlId);
        }
    }

    private sealed class InfoWms
    {
        public List<(string, string)> zapytania;
        public MainWindow okno;

        internal void Pokaz(object? sender, RoutedEventArgs e)
        {
            // The dialog is not awaited, so the handler returns as soon as the window is shown.
            new OknoInfoWms(zapytania).ShowDialog(okno);
        }
    }

    private sealed partial class MenuObiektuGml
    {
        public MainWindow okno;
        public ObiektGml obiekt;
        public ObiektGml obiektDoKopii;
        public MenuItem wybor;
        public Point pozycja;
        public MenuFlyout menu;

        internal void PokazAtrybuty(object? sender, RoutedEventArgs e)
        {
            okno.OtworzAtrybuty(-1);
        }
    }
}
