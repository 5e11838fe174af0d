/*
 * Three window commands. Shift+T starts creating a new object that reuses the active object's code
 * and copies its attributes, or clones the active reference object when there is one. A second
 * command adds a point from typed coordinates, either as a vertex of the figure being drawn or as
 * a point feature on the active drawing layer. A third turns a map sheet designation into an
 * outline polygon on a dedicated work layer and zooms to it. All three use the shared `_mapa`,
 * `_obszar` and `_status` fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

public partial class MainWindow : Window
{
    //  Shift+T: tworzenie nowego obiektu z kodem (i atrybutami) obiektu aktywnego
    private async void PowtorzKodAktywnego()
    {
        // A creation already in progress blocks a second one.
        if (_mapa.TworzonyKod != null) return;
        var referencyjny = _mapa.AktywnyReferencyjny;
        // An active reference object takes precedence and is cloned instead of matching a code.
        if (referencyjny.HasValue)
        {
            var r = referencyjny.Value;
            await KlonujReferencyjny(r.Item1, r.Item2);
            return;
        }
        var akt = _aktywny;
        if (akt == null) { _status.Text = "Najpierw wskaż obiekt, którego kod ma zostać powtórzony."; return; }
        var katalog = _mapa.KatalogMapy;
        if (katalog == null) { _status.Text = "Brak katalogu obiektów mapy."; return; }
        // The catalogue matches on the class name plus attribute values, read through the
        // callback.
        var kod = katalog.Dopasuj(akt.NazwaKlasy, nazwa => akt.Atrybut(nazwa));
        if (kod == null) { _status.Text = $"Nie rozpoznano kodu obiektu ({akt.NazwaKlasy})."; return; }
        // The mode-change prompt comes only after a code is recognised, so failed lookups never
        // ask the user.
        if (!await WolnoZmienicTryb()) return;
        var bazaKodu = kod.Baza();
        if (!bazaKodu.HasValue) { _status.Text = $"Nie rozpoznano bazy dla kodu {kod.Kod}."; return; }
        var baza = bazaKodu.Value;
        // If the area lacks this base, an empty one must be created; a refusal or failure there
        // ends the command.
        if (!_obszar.Zawiera(baza) && !await ZalozPustaBaze(baza, kod)) return;
        if (!await UpewnijSieOIdentyfikator(baza)) return;
        if (!await UpewnijSieOKadr()) return;
        _mapa.RozpocznijTworzenieGml(kod, "");
        _schematTworzonego = kod;
        int przeniesione = 0;
        try
        {
            // Copies attributes from the active element into the new draft, using the base's
            // schema, the class's measured attributes and the list of attributes that must not be
            // duplicated.
            przeniesione = KopiaAtrybutow.Przenies(akt.Element, _mapa.SzkicTworzonego(), RejestrSchematow.DlaBazy(baza),
                _mapa.KatalogMapy?.AtrybutyMierzone(akt.NazwaKlasy), _schematAtr.NieDoPowielenia(baza.ToString(), akt.NazwaKlasy));
        }
        catch (Exception ex)
        {
            // A copy failure is only logged, so creation still goes ahead with a count of zero.
            Dziennik.Zapisz($"Kopia atrybutów przy Shift+T: {ex.Message}");
        }
        _mapa.Focus();
        PokazPasekRysowania();
        // The copied count appears in the status only when it is above zero.
        _status.Text = $"Tworzenie: {kod.Kod} — {kod.Nazwa} (kod z obiektu aktywnego" +
                       (przeniesione > 0 ? $", przeniesione atrybuty: {przeniesione}" : "") +
                       "). Shift+E = atrybuty.";
    }

    //  punkt (lub wierzchołek rysowanej figury) z ręcznie podanych współrzędnych
    private async void DodajPunktWspolrzednymi()
    {
        if (!JestGdzieRysowac()) return;
        var okno = new OknoWspolrzedne(true, null, null, null);
        // Ends the command if the dialog is cancelled or returns no coordinate.
        if (!await okno.Pokaz(this) || okno.Wynik is not { } p) return;
        // While a figure is being drawn, the coordinate and its optional height become its next
        // vertex.
        if (RysujeFigure())
        {
            var w = p;
            w.H = okno.WynikH;
            _mapa.DodajWierzcholekRys(w);
            _status.Text = okno.WynikH is double h
                ? $"Dodano wierzchołek X={p.X:0.##} Y={p.Y:0.##} H={h:0.##}."
                : $"Dodano wierzchołek X={p.X:0.##} Y={p.Y:0.##}.";
            return;
        }
        var warstwa = _mapa.AktywnaRysunkowa;
        if (warstwa == null)
        {
            _status.Text = "Najpierw wybierz rodzaj geometrii tworzonego obiektu (punkt, linia, poligon).";
            return;
        }
        // Otherwise a standalone point feature is added to the active drawing layer.
        warstwa.Featury.Add(new WorkFeature { Rodzaj = RodzajFeatury.Punkt, Punkty = new List<Wspolrzedna> { p }, H = okno.WynikH });
        _mapa.OdswiezDaneWlasne();
        KolorDaneWlasne();
        AktualizujMenu();
        string wys = okno.WynikH is double hp ? $" H={hp:0.##}" : "";
        _status.Text = $"Dodano punkt X={p.X:0.##} Y={p.Y:0.##}{wys} do „{warstwa.Nazwa}”.";
    }

    //  obrys sekcji mapy z godła (PL-2000)
    private async void PokazSekcjeMapy()
    {
        if (!_projektAktywny)
        {
            _status.Text = "Najpierw utwórz lub otwórz projekt.";
            Dzwiek.Blad();
            return;
        }
        var okno = new OknoNazwa("Sekcja mapy", "Podaj godło sekcji (np. 7.115.27 albo N-34-139-C-c-1):", "", null, null);
        if (!await okno.Pokaz(this)) return;
        string godlo = okno.Nazwa;
        // An empty designation ends the command without a message.
        if (string.IsNullOrEmpty(godlo)) return;
        // PL-2000 EPSG codes map to zones here, e.g. 2176 − 2171 = 5; any result outside 5–8 means
        // another coordinate system.
        int strefa = Ustawienia.UkladEPSG - 2171;
        if (strefa < 5 || strefa > 8)
        {
            await PustyWykaz("Sekcja mapy", "Sekcje wyznaczamy w układzie PL-2000. Ustaw układ współrzędnych w Opcjach → Ogólne.");
            return;
        }
        var sekcja = GodloSekcji.Rozpoznaj(godlo, strefa, out string blad);
        if (sekcja == null)
        {
            await PustyWykaz("Sekcja mapy", blad);
            return;
        }
        // The section layer is found by name and created only on first use.
        var warstwa = _obszar.Robocza.Warstwy.FirstOrDefault(x => x.Nazwa == WarstwaSekcji);
        if (warstwa == null)
        {
            warstwa = new WarstwaRobocza
            {
                Nazwa = WarstwaSekcji,
                Widoczna = true,
                Zrodlo = new ZrodloDanych { Rodzaj = RodzajZrodla.Wlasne, Opis = "sekcje mapy z godła" }
            };
            warstwa.Styl.Linia.KolorArgb = 0xFFE0245Eu;
            warstwa.Styl.Powierzchnia.Obrys.KolorArgb = 0xFFE0245Eu;
            // The fill keeps the outline's RGB but uses a 0x30 alpha, so it is translucent.
            warstwa.Styl.Powierzchnia.KolorWypelnienia = 0x30E0245Eu;
            warstwa.Styl.Powierzchnia.Wypelnienie = StylWypelnienia.Pelne;
            _obszar.Robocza.Warstwy.Add(warstwa);
        }
        // Features with the same designation are removed first, so showing a sheet again replaces
        // its outline.
        warstwa.Featury.RemoveAll(f => f.Numer == sekcja.Godlo);
        // The sheet ring becomes the polygon's only ring.
        var poligon = WorkFeature.Poligon(new List<List<Wspolrzedna>> { sekcja.Pierscien.ToList() });
        poligon.Kod = "sekcja mapy";
        poligon.Numer = sekcja.Godlo;
        poligon.Atrybuty = new Dictionary<string, string>
        {
            ["etykieta"] = sekcja.Godlo,
            ["opis"] = sekcja.Opis,
            ["uklad"] = sekcja.Uklad
        };
        warstwa.Featury.Add(poligon);
        // Own-data display is switched on so the new outline is visible.
        _daneWlasneWl = true;
        _mapa.UstawDaneWlasne(true);
        _mapa.OdswiezDaneWlasne();
        KolorDaneWlasne();
        AktualizujMenu();
        _mapa.ZoomDoBbox(sekcja.MinN, sekcja.MaxN, sekcja.MinE, sekcja.MaxE);
        // N values are reported as X and E values as Y; the sizes are the extents in metres.
        _status.Text = $"Sekcja {sekcja.Opis}: {sekcja.MaxN - sekcja.MinN:0} × {sekcja.MaxE - sekcja.MinE:0} m, " +
                       $"X {sekcja.MinN:0.00}–{sekcja.MaxN:0.00}, Y {sekcja.MinE:0.00}–{sekcja.MaxE:0.00}.";
    }
}
