/*
 * Divides a land parcel interactively and runs the map tools for rectangles, segment extension and
 * wizard WMS backgrounds. PodzielDzialke loops around a dialog. Each confirmed boundary records an
 * undo step, adds its features to the working layer, inserts its endpoints into the outline and
 * the parent figure, and adds its area to the total cut off. Undo, cancel and errors roll this
 * state back. The WMS fetch guards each key against concurrent requests and keeps a small cache.
 * The two drawing commands ask for a length and pass it to the map.
 */
using Avalonia.Controls;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using DalviBex.Rdzen;
using static DalviBex.Rdzen.RendererSvg;

namespace DalviBex.Ui;

public partial class MainWindow : Window
{
    private async Task PodzielDzialke(WarstwaRobocza w, WorkFeature macierzysta, List<Wspolrzedna> obrys,
        Wspolrzedna kierA, Wspolrzedna kierB, DaneDzialkiDzielonej dane, ParametryPodzialu par)
    {
        CultureInfo ic = CultureInfo.InvariantCulture;
        // With reduction off the factor is 1, so the area is the plain Gauss area of the outline.
        double wRed = par.Redukcja ? MiaryGeometrii.WspolczynnikRedukcji(obrys) : 1d;
        double poleCalkowite = Math.Abs(PodzialDzialki.PoleGaussa(obrys)) * wRed;
        string numerMac = macierzysta.TekstOpisu();
        bool naSzerokosc = par.Sposob == SposobPodzialu.NaSzerokoscProstopadle;
        Wspolrzedna osA = kierA;
        Wspolrzedna osB = kierB;
        // In width mode the original direction becomes the measuring axis and kierA/kierB become
        // its perpendicular, so boundaries run across the axis.
        if (naSzerokosc)
            (kierA, kierB) = PodzialDzialki.KierunekProstopadly(osA, osB);
        double zasieg = naSzerokosc ? PodzialDzialki.ZasiegWzdluz(obrys, osA, osB) : 0d;
        List<double> szerokosci = new();
        ObiektGml? gml = MacierzystaZGml(macierzysta);
        var miejscaPola = KlasouzytkiDzialki.MiejscaDlaDokladnosci(
            gml?.Element.Descendants().FirstOrDefault(e => e.Name.LocalName == "dokladnoscReprezentacjiPola")?.Value);
        // For a group the first surface component is the one whose outer ring is edited and
        // restored.
        WorkFeature? celMac = !macierzysta.Grupa
            ? macierzysta
            : macierzysta.Skladowe?.FirstOrDefault(s => s.TypPowierzchniowy);
        // Copy of the outer ring as it was before any boundary, kept with the other state in
        // _podzial.
        List<Wspolrzedna>? pierscienPoczatkowy = celMac?.Pierscienie is { Count: > 0 } p0
            ? new List<Wspolrzedna>(p0[0])
            : null;
        Stack<(List<WorkFeature> dodane, List<Wspolrzedna> obrys, List<Wspolrzedna>? pierscien, int licznik)> kroki = new();
        // Saves the working layer before any boundary is added, so PrzywrocStanPodzialu can return
        // to it.
        _obszar.ZapamietajRobocza(false);
        List<PodzialDzialki.Granica> granice = new();
        List<string> numery = new();
        double poleOdciete = 0d;
        int licznik = 0;
        string? blad = null;
        string? poleWpisane = null;
        bool wyrownanie = false;
        _podzial = new PrzebiegPodzialu { okno = this, kroki = kroki, w = w, celMac = celMac, pierscienPoczatkowy = pierscienPoczatkowy, granice = granice, gml = gml!, miejscaPola = miejscaPola,
            numery = numery, macierzysta = macierzysta, obrys = obrys, kierA = kierA, kierB = kierB, numerMac = numerMac, dane = dane, par = par, wRed = wRed };
        try
        {
            while (true)
            {
                int nr = granice.Count + 1;
                double pozostale = poleCalkowite - poleOdciete;
                // The remainder is clamped at zero, so rounding past the total never shows a
                // negative area.
                List<double> pola = granice.Select(gr => gr.Pole).Append(Math.Max(0d, pozostale)).ToList();
                // The parent's register area is split across all parts, the remainder included,
                // using the decimal places taken from the GML precision element.
                List<double> ewidencyjne = RozdzielPoleEwidencyjne(pola, PoleEwidencyjneMacierzystej(gml, pola.Sum()), miejscaPola);
                List<WierszProjektu> wiersze = new();
                for (int i = 0; i < granice.Count; i++)
                    wiersze.Add(new WierszProjektu(numery[i], pola[i], ewidencyjne[i], false));
                // The last row is the part still being defined, which gets the next default
                // number.
                wiersze.Add(new WierszProjektu(NumerCzesci(nr), pola[^1], ewidencyjne[^1], true));
                double? pozostalaSzerokosc = naSzerokosc ? Math.Max(0d, zasieg - szerokosci.Sum()) : null;
                OknoPodzialu okno = new OknoPodzialu(dane, par.Redukcja, nr, par.Numery.Count, NumerCzesci(nr), pozostale,
                    wiersze, wyrownanie, blad, poleWpisane, pozostalaSzerokosc);
                await okno.Pokaz(this);
                // The alignment toggle carries over between dialogs. The error and entered value
                // are shown once and then cleared.
                wyrownanie = okno.PokazWyrownanie;
                blad = null;
                poleWpisane = null;
                // An empty number in the dialog falls back to the default number for this
                // position.
                string numer = okno.Numer.Length > 0 ? okno.Numer : NumerCzesci(nr);
                switch (okno.Decyzja)
                {
                    case DecyzjaPodzialu.Anuluj:
                        PrzywrocStanPodzialu();
                        _status.Text = "Podział działki przerwany — warstwa i działka dzielona wróciły do stanu sprzed podziału.";
                        return;
                    case DecyzjaPodzialu.CofnijGranice:
                        // With nothing to undo the dialog simply reopens.
                        if (kroki.Count <= 0)
                            continue;
                        // Undo reverses one boundary. It removes the features it added, restores
                        // the outline, ring and counter saved before it, and drops its area, width
                        // and number.
                        var krok = kroki.Pop();
                        foreach (WorkFeature f in krok.dodane)
                            w.Featury.Remove(f);
                        obrys.Clear();
                        obrys.AddRange(krok.obrys);
                        if (celMac is not null && krok.pierscien is not null)
                            celMac.Pierscienie[0] = krok.pierscien;
                        licznik = krok.licznik;
                        poleOdciete -= granice[^1].Pole;
                        granice.RemoveAt(granice.Count - 1);
                        if (naSzerokosc && szerokosci.Count > 0)
                            szerokosci.RemoveAt(szerokosci.Count - 1);
                        numery.RemoveAt(numery.Count - 1);
                        OdswiezPodzial();
                        continue;
                    case DecyzjaPodzialu.ResztaOstatnia:
                        // A false result from DomknijReszte reopens the dialog; any other result
                        // ends the division.
                        if (await DomknijReszte(numer, pozostale) == false)
                            continue;
                        return;
                    case DecyzjaPodzialu.WyznaczGranice:
                        break;
                    default:
                        continue;
                }

                double wartosc = okno.Pole;
                // Kept so the entered value reappears if this attempt ends in an error.
                poleWpisane = wartosc.ToString("0.00", ic);
                PodzialDzialki.Wynik wynik;
                PodzialDzialki.Granica? granica;
                if (naSzerokosc)
                {
                    // Widths are cumulative. With a reach of 40 m and widths [10, 12], 18 m
                    // remain, and entering 5 asks for a cut at 27 m along the axis.
                    double pozostalo = zasieg - szerokosci.Sum();
                    // The 0.005 tolerance absorbs two-decimal rounding. With 18 m left, 18.004
                    // closes the remainder and 18.01 is rejected.
                    if (wartosc > pozostalo + 0.005)
                    {
                        blad = $"Szerokość {wartosc.ToString("0.00", ic)} m jest większa niż pozostała {pozostalo.ToString("0.00", ic)} m.";
                        continue;
                    }

                    if (wartosc >= pozostalo - 0.005)
                    {
                        // A value equal to the whole width would produce no boundary, so it is
                        // refused for the first part.
                        if (granice.Count == 0)
                        {
                            blad = "To cała szerokość działki — podział potrzebuje co najmniej jednej granicy.";
                            continue;
                        }

                        // The remainder is closed as the last part instead of cutting a sliver.
                        poleWpisane = null;
                        if (await DomknijReszte(numer, pozostale) == false)
                            continue;
                        return;
                    }

                    (wynik, granica) = PodzialDzialki.WyznaczNaSzerokosc(obrys, osA, osB, szerokosci.Sum() + wartosc,
                        poleOdciete, wRed, 2);
                }
                else
                {
                    // Same rule as for widths. With 1000 m² total and 300 m² cut, 700.004 closes
                    // the remainder and 700.01 is rejected.
                    if (wartosc > pozostale + 0.005)
                    {
                        blad = $"Pole {wartosc.ToString("0.00", ic)} m² jest większe niż pozostałe {pozostale.ToString("0.00", ic)} m².";
                        continue;
                    }

                    if (wartosc >= pozostale - 0.005)
                    {
                        if (granice.Count == 0)
                        {
                            blad = "To całe pole działki — podział potrzebuje co najmniej jednej granicy.";
                            continue;
                        }

                        poleWpisane = null;
                        if (await DomknijReszte(numer, pozostale) == false)
                            continue;
                        return;
                    }

                    (wynik, granica) = PodzialDzialki.Wyznacz(obrys, kierA, kierB, wartosc, poleOdciete, wRed, 2);
                }

                // A failed cut leaves all state unchanged and reopens the dialog with a message.
                if (wynik != PodzialDzialki.Wynik.Ok || granica is null)
                {
                    blad = wynik switch
                    {
                        PodzialDzialki.Wynik.ZerowyKierunek =>
                            "Kierunek ma zerową długość — przerwij podział i wskaż kierunek ponownie.",
                        PodzialDzialki.Wynik.PozaDzialka => naSzerokosc
                            ? "Ta szerokość wychodzi poza działkę."
                            : "Tego pola nie da się odciąć w tym kierunku.",
                        _ => "Nie udało się wyznaczyć granicy."
                    };
                    continue;
                }

                // The snapshot is taken before DodajGranice but shares the dodane list. That list
                // is filled by the call, so undo knows which features to remove.
                List<WorkFeature> dodane = new();
                (List<WorkFeature> dodane, List<Wspolrzedna> obrys, List<Wspolrzedna>? pierscien, int licznik) krokPrzed =
                    (dodane, new List<Wspolrzedna>(obrys),
                        celMac?.Pierscienie is { Count: > 0 } pierscienie ? new List<Wspolrzedna>(pierscienie[0]) : null,
                        licznik);
                // DodajGranice returns the updated feature counter, which undo resets to the saved
                // value.
                licznik = DodajGranice(w, granica, licznik, dodane);
                kroki.Push(krokPrzed);
                granice.Add(granica);
                numery.Add(numer);
                if (naSzerokosc)
                    szerokosci.Add(wartosc);
                // Both endpoints go into the outline with a 0.002 tolerance, so the next cut works
                // on the reduced shape.
                PodzialDzialki.WstawNaObrys(obrys, granica.A, 0.002);
                PodzialDzialki.WstawNaObrys(obrys, granica.B, 0.002);
                // The endpoints are also inserted into the parent feature's geometry.
                WstawDoFigury(macierzysta, granica.A);
                WstawDoFigury(macierzysta, granica.B);
                poleOdciete += granica.Pole;
                poleWpisane = null;
                OdswiezPodzial();
            }
        }
        catch (Exception ex)
        {
            // Any exception is logged and the layer is restored before reporting.
            Diagnostyka.Loguj(ex, "Podział działki");
            PrzywrocStanPodzialu();
            _status.Text = "Podział działki przerwany przez błąd — nic nie zostało zmienione. " + ex.Message;
        }
    }

    private async Task PobierzWmsKreatora(string klucz, ElementMapy m, IReadOnlyList<WmsUsluga> uslugi)
    {
        // If a fetch for this key is already running, the call returns at once.
        if (!_wmsKreatoraWToku.Add(klucz))
            return;
        try
        {
            try
            {
                List<ArkuszPodkladu> arkusze = await _mapa.PobierzWmsDoWydruku(new[] { m.Srodek }, m.SzerMm, m.WysMm,
                    m.Skala, Math.Abs(m.ObrotStopni) > 1e-9, 250, uslugi);
                // The cache is emptied once it holds more than 24 entries, which bounds its
                // memory.
                if (_wmsKreatora.Count > 24)
                    _wmsKreatora.Clear();
                _wmsKreatora[klucz] = arkusze;
                // The wizard preview is redrawn only if the window is still open.
                _oknoKreatora?.PrzerysujPodglad();
            }
            catch (Exception ex)
            {
                // Fetch errors are logged and swallowed, leaving no cache entry for the key.
                Diagnostyka.Loguj(ex, "Kreator — WMS");
            }
        }
        finally
        {
            // The key is released even after a failure, so a later call can try again.
            _wmsKreatoraWToku.Remove(klucz);
        }
    }

    private async Task ProstokatNaOstatnimOdcinku()
    {
        // Both commands need the last drawn segment, which exists only after two points.
        if (_mapa.OstatniOdcinekRys is not { } ostatni)
        {
            _status.Text = "Prostokąt potrzebuje ostatniego odcinka — postaw najpierw co najmniej dwa punkty.";
            return;
        }

        OknoDlugosc okno = new OknoDlugosc("Prostokąt", "Długość boku [m]:",
            $"Drugi bok weźmie się z ostatniego odcinka ({ostatni:0.000} m). Bok odkłada się w prawo " +
            "od kierunku, w którym prowadzisz obiekt; wartość ujemna odkłada w lewo.",
            _ostatniBokProstokata);
        // Cancelling the dialog leaves the remembered side length unchanged.
        if (await okno.Pokaz(this) is not { } bok)
            return;
        _ostatniBokProstokata = bok;
        (bool udane, string komunikat) = _mapa.ProstokatOdOstatniego(bok);
        // The map returns success and a message. Failure only beeps, and the message is shown
        // either way.
        if (!udane)
            Dzwiek.Blad();
        _status.Text = komunikat;
        // Focus goes back to the map so drawing can continue from the keyboard.
        _mapa.Focus();
    }

    private async Task PrzedluzOstatniOdcinek()
    {
        if (_mapa.OstatniOdcinekRys is not { } ostatni)
        {
            _status.Text = "Przedłużenie potrzebuje ostatniego odcinka — postaw najpierw co najmniej dwa punkty.";
            return;
        }

        OknoDlugosc okno = new OknoDlugosc("Przedłuż", "O ile przedłużyć [m]:",
            $"Odcinek dochodzi w kierunku ostatniego ({ostatni:0.000} m), a ostatni punkt zostaje " +
            "na swoim miejscu. Wartość ujemna odkłada wstecz.",
            _ostatniePrzedluzenie);
        // The entered length is remembered as the default for the next extension.
        if (await okno.Pokaz(this) is not { } dlugosc)
            return;
        _ostatniePrzedluzenie = dlugosc;
        (bool udane, string komunikat) = _mapa.PrzedluzOstatni(dlugosc);
        if (!udane)
            Dzwiek.Blad();
        _status.Text = komunikat;
        _mapa.Focus();
    }
}
