/*
 * Adds new map content from the main window. It can add a GES_Rzedna point at the active vertex of
 * the selected object and link it to that object. It can also split a segment into points, run a
 * geometric construction on picked base points, or start drawing an object picked from the map
 * code catalogue. Each command is an async void handler that reports its outcome in _status and
 * returns early when a precondition fails. DodajRzedna makes its document edits between
 * ZacznijFragmenty and ZakonczFragmenty and closes the snapshot on both success and failure.
 */
using System.Globalization;
using System.Xml.Linq;
using Avalonia.Controls;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

public partial class MainWindow : Window
{
    /// <summary>
    /// Needs an active object, an active point on the map, a loaded session for that object's base,
    /// a relation class for the object's class and a non-empty dataset identifier. When any of
    /// these is missing, the method sets a status message and returns before anything is changed.
    /// </summary>
    private async void DodajRzedna()
    {
        ObiektGml? przewod = _aktywny;
        if (przewod is null)
        {
            _status.Text = "Najpierw wskaż obiekt.";
            return;
        }
        if (_mapa.AktywnyPunkt is not Wspolrzedna punkt)
        {
            _status.Text = "Najpierw wskaż punkt obiektu (Tab).";
            return;
        }
        Baza baza = przewod.Baza;
        SesjaEdycji? sesja = _obszar.Sesja(baza);
        WczytanaBaza? wczytana = sesja is null ? null : _obszar.Wczytana(baza);
        if (sesja is null || wczytana is null)
        {
            _status.Text = "Baza GESUT nie jest wczytana.";
            return;
        }
        var klasaRel = _katRelacji.Klasa(baza.ToString(), przewod.NazwaKlasy);
        if (klasaRel is null)
        {
            _status.Text = "Klasa " + przewod.NazwaKlasy + " nie przewiduje rzędnych.";
            return;
        }
        string idZbioru = _obszar.IdentyfikatorZbioru(baza);
        if (idZbioru.Length == 0)
        {
            Dzwiek.Blad();
            _status.Text = "Nie zapisano rzędnej: baza GESUT nie ma identyfikatora zbioru (menu Plik → Identyfikatory zbiorów danych…).";
            return;
        }
        // The point's own H takes precedence. Otherwise the map's height for the active point is
        // used and written back into punkt, so the new point geometry carries it too.
        double? wysokosc = punkt.H ?? _mapa.AktywnyPunktH;
        if (wysokosc is double h && !punkt.H.HasValue)
            punkt.H = h;

        // Asked before any edit, so cancelling leaves the document as it was.
        if (!await _mapa.PotwierdzPierwszaZmiane(przewod))
        {
            _status.Text = "Operacja anulowana.";
            return;
        }

        // One timestamp is shared by the added point and by the modification of przewod.
        DateTime teraz = DateTime.Now;
        // migawka is closed by ZakonczFragmenty on the success path and in the catch block alike.
        MigawkaFragmentow? migawka = _obszar.ZacznijFragmenty(baza, false);
        try
        {
            XElement root = wczytana.Dokument.Root ?? throw new InvalidOperationException("Pusty dokument GML.");
            OpisSchematu opis = RejestrSchematow.DlaBazy(baza);
            string srsName = ParserGeometrii.WykryjSrsName(wczytana.Dokument) ?? $"urn:ogc:def:crs:EPSG::{Ustawienia.UkladEPSG}";
            // Classes starting with GES_Przewod get the value in a rzedna child, all others in
            // rzednaGory. The value is formatted to two decimals with invariant culture, so
            // 123.456 is written as 123.46.
            bool przewodLiniowy = przewod.NazwaKlasy.StartsWith("GES_Przewod", StringComparison.Ordinal);

            XElement element = new(opis.PrzestrzenNazw + "GES_Rzedna");
            if (wysokosc is double wartosc)
                element.Add(new XElement(opis.PrzestrzenNazw + (przewodLiniowy ? "rzedna" : "rzednaGory"),
                    wartosc.ToString("F2", CultureInfo.InvariantCulture)));

            List<BudowniczyGeometrii.Czesc> czesci = [new BudowniczyGeometrii.Czesc(new List<Wspolrzedna> { punkt })];
            StylGeometrii styl = new(srsName, "EPSG::9651");
            element = BudowniczyGeometrii.Wstaw(element, czesci, RodzajGeom.Punktowy,
                _katGeometrii.Klasa(baza.ToString(), "GES_Rzedna"), styl);
            // kolejnosc is null when the geometry catalogue has no GES_Rzedna class for this base.
            List<string>? kolejnosc = _katGeometrii.Klasa(baza.ToString(), "GES_Rzedna")?.Kolejnosc;
            ObiektGml rzedna = sesja.Dodaj(element, idZbioru, teraz, root, kolejnosc);

            // A presentation element is built only when the map reports an angle at the active
            // point. It is recorded in migawka only when migawka is not null.
            if (_mapa.KatWAktywnymPunkcie() is double kat)
            {
                XElement? prezentacja = BudowniczyPrezentacji.Utworz(root, opis, rzedna, punkt, kat, 4, styl.SrsName,
                    RejestrSchematow.Miejsca(rzedna.NazwaKlasy));
                if (prezentacja != null)
                    migawka?.ZapamietajDodany(prezentacja);
            }

            // The session's current version of przewod is preferred over _aktywny before the
            // relation to the new point is appended.
            ObiektGml zmieniany = sesja.Aktywna(przewod.Tozsamosc) ?? przewod;
            sesja.Modyfikuj(zmieniany, teraz, el => klasaRel.DopiszRelacje(el, rzedna));
            // Cartography is reloaded from the changed document before the map descriptions are
            // invalidated and the map is redrawn.
            wczytana.Kartografia = KatalogPrezentacji.Wczytaj(wczytana.Dokument, wczytana.Opis);
            _obszar.ZakonczFragmenty(migawka);
            _mapa.UniewaznijOpisy(baza);
            _mapa.Odswiez(baza);
            _aktywny = rzedna;
            _mapa.UstawWybrany(rzedna.GmlId, false);
            AktualizujMenu();
            AktualizujTytul();

            // The new point is now the active, selected object, and its attribute window lets the
            // user type a height that was missing.
            OknoAtrybutow okno = OknoAtrybutowGotowe(ZapiszAtrybuty);
            okno.Buduj(rzedna, sesja);
            okno.Show(this);

            _status.Text = wysokosc is double v
                ? $"Dodano rzędną {v:0.00} — wzięta z wysokości punktu przewodu."
                : "Dodano rzędną — ten punkt nie ma wysokości w geometrii, wpisz ją w oknie atrybutów.";
        }
        catch (Exception ex)
        {
            // Closes the snapshot opened above even when a step failed partway.
            _obszar.ZakonczFragmenty(migawka);
            Diagnostyka.Loguj(ex, "DodajRzedna");
            Dzwiek.Blad();
            _status.Text = "Nie udało się dodać rzędnej: " + ex.Message;
        }
    }

    /// <summary>
    /// The split points go either onto a chosen working layer that is not a service layer or back
    /// to the shape being drawn. When neither target exists, the dialog is not shown.
    /// </summary>
    private async void PodzielOdcinek(Wspolrzedna poczatek, Wspolrzedna koniec)
    {
        bool wielopunktowy = _mapa.RysujeWielopunktowy;
        // _obszar may be null here, which gives an empty list.
        List<WarstwaRobocza> warstwy = _obszar?.Robocza.Warstwy.Where(w => !w.Uslugowa).ToList() ?? [];
        if (!wielopunktowy && warstwy.Count == 0)
        {
            _status.Text = "Nie ma gdzie umieścić punktów z podziału — zacznij tworzyć obiekt albo załóż warstwę własną.";
            // Every exit calls ZakonczPodzialOdcinka. Only the final one passes the points with
            // true, handing them to the multi-point drawing.
            _mapa.ZakonczPodzialOdcinka(Array.Empty<Wspolrzedna>(), false);
            return;
        }

        OknoPodzialOdcinka.Wynik? wynik = await new OknoPodzialOdcinka(poczatek, koniec, wielopunktowy, warstwy).Pokaz(this);
        if (wynik is null)
        {
            _mapa.ZakonczPodzialOdcinka(Array.Empty<Wspolrzedna>(), false);
            return;
        }
        // A layer picked in the dialog takes precedence over the drawing in progress.
        if (wynik.Warstwa is WarstwaRobocza warstwa)
        {
            _mapa.DodajPunktyNaWarstwe(warstwa, wynik.Punkty);
            _mapa.ZakonczPodzialOdcinka(Array.Empty<Wspolrzedna>(), false);
            _status.Text = $"Na warstwę „{warstwa.Nazwa}” trafiło punktów z podziału: {wynik.Punkty.Count}.";
            return;
        }
        _mapa.ZakonczPodzialOdcinka(wynik.Punkty, true);
    }

    /// <summary>
    /// pkt must hold two points, or three for WciecieWstecz, SrodekWpisanego, SrodekOpisanego and
    /// LukWycinka. The order of picking sets left and right, as the help texts explain. Any cel not
    /// listed goes to DomiarOdWskazanejBazy.
    /// </summary>
    private async void WyznaczZWskazanejBazy(CelBazy cel, IReadOnlyList<Wspolrzedna> pkt)
    {
        switch (cel)
        {
            case CelBazy.WciecieKatowe:
                await WcieciemKatowym(pkt[0], pkt[1], OpisWskazanejBazy(pkt[0], pkt[1]),
                    "Kąty trójkąta: między bazą a kierunkiem na punkt, przy każdym jej końcu. Punkt lewy i prawy brane są tak, jak zostały wskazane — patrząc ku punktowi wyznaczanemu. Druga strona: wskaż je w odwrotnej kolejności.");
                break;
            case CelBazy.WciecieWstecz:
                await WcieciemWstecz(pkt[0], pkt[1], pkt[2],
                    "Punkty dane wskazane na mapie: lewy, środkowy i prawy — w kolejności wskazania.",
                    "Kąty pomierzone na punkcie wyznaczanym, patrząc na punkty dane od lewego ku prawemu. Zamiana lewego z prawym daje rozwiązanie z drugiej strony.");
                break;
            case CelBazy.SrodekWpisanego:
                SrodekOkreguTrojkata(OkregTrojkata.Wpisany(pkt[0], pkt[1], pkt[2]), "Środek okręgu wpisanego");
                break;
            case CelBazy.SrodekOpisanego:
                SrodekOkreguTrojkata(OkregTrojkata.Opisany(pkt[0], pkt[1], pkt[2]), "Środek okręgu opisanego");
                break;
            case CelBazy.Biegunowy:
                await BiegunowoOd(pkt[0], pkt[1],
                    OpisWskazanejBazy(pkt[0], pkt[1]) + " Kąt i odległość liczą się od pierwszego wskazanego punktu.");
                break;
            case CelBazy.PunktyStycznosci:
                await PunktyStycznosciDoOkregow(pkt[0], pkt[1]);
                break;
            case CelBazy.LukWycinka:
                await LukNaWycinku(pkt[0], pkt[1], pkt[2]);
                break;
            case CelBazy.WciecieLiniowe:
                await WcieciemLiniowym(pkt[0], pkt[1], OpisWskazanejBazy(pkt[0], pkt[1]),
                    "Punkt lewy i punkt prawy brane są tak, jak zostały wskazane — patrząc ku punktowi wyznaczanemu. Druga strona: wskaż je w odwrotnej kolejności.");
                break;
            default:
                await DomiarOdWskazanejBazy(pkt[0], pkt[1]);
                break;
        }
        // Runs after whichever construction was chosen, ending the ad hoc picking mode and
        // returning focus to the map.
        _mapa.ZakonczDomiarAdHoc();
        _mapa.Focus();
    }

    /// <summary>
    /// Each check may prompt the user, and any refusal or failure ends the command before drawing
    /// starts. An empty base is created only when the workspace does not already contain it.
    /// </summary>
    private async void UtworzObiektZKodu()
    {
        KatalogMapy? katalog = _mapa.KatalogMapy;
        if (katalog is null)
        {
            _status.Text = "Brak katalogu obiektów mapy.";
            return;
        }
        if (!await WolnoZmienicTryb())
            return;

        OknoWyborKodu okno = new(katalog);
        if (!await okno.Pokaz(this) || okno.Wybrany is not ObiektMapy wybrany)
            return;

        if (wybrany.Baza() is not Baza baza)
        {
            _status.Text = "Nie rozpoznano bazy dla kodu " + wybrany.Kod + ".";
            return;
        }
        if (!_obszar.Zawiera(baza) && !await ZalozPustaBaze(baza, wybrany))
            return;
        if (!await UpewnijSieOIdentyfikator(baza))
            return;
        if (!await UpewnijSieOKadr())
            return;

        // Drawing starts with an empty second argument, and _schematTworzonego remembers the
        // chosen catalogue entry for the object being drawn.
        _mapa.RozpocznijTworzenieGml(wybrany, "");
        _schematTworzonego = wybrany;
        _mapa.Focus();
        PokazPasekRysowania();
    }
}
