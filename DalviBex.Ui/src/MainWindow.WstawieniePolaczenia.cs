/*
 * Main-window handlers that collect values in modal dialogs and pass them to the map or the GML
 * document, reporting the outcome in the status bar. The figure handlers share one sequence: check
 * the precondition, beep and show the reason on failure, open a dialog, stop on cancel, run the
 * map operation, then return focus to the map. Inserting merged parcels rebuilds the merge, checks
 * its area against the drawn outline, asks for confirmation and runs the GML change between
 * ZacznijFragmenty and ZakonczFragmenty.
 */
using Avalonia.Controls;
using DalviBex.Rdzen;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DalviBex.Ui;

public partial class MainWindow : Window
{
    private async Task PunktZWcieciaKatowego(Wspolrzedna lewy, Wspolrzedna srodkowy, Wspolrzedna prawy,
        string skad, string strona)
    {
        // Counts calls of the dialog's Odloz callback, each of which adds working points to the
        // map, so zero after the dialog closes means nothing was added.
        int dodane = 0;
        await new OknoDwieMiary("Punkt z wcięcia kątowego wstecz", skad, strona,
            "Kąt lewy–środkowy [g]:", "np. 48.9002", "Kąt środkowy–prawy [g]:", "np. 62.2454")
        { Odloz = (a1, a2) =>
          {
              var info = _mapa.DodajRoboczePunkty(new[] { lewy, srodkowy, prawy }, a1, a2);
              dodane++;
              return info;
          } }.
            Pokaz(this);
        // The count picks the message: zero gives the "no points added" text, otherwise the number
        // is worded by Polszczyzna.DoMowy.
        _status.Text = dodane == 0 ? "Wcięcie wstecz — nie dodano punktów."
                                   : $"Wcięcie wstecz: dodano {Polszczyzna.DoMowy(dodane, "punkt", "punkty", "punktów", Rodzaj.MeskoRzeczowy, false)}.";
        _mapa.Focus();
    }

    private async Task ElipsaZeSrodka()
    {
        if (!_mapa.FiguraZeSrodkaMozliwa)
        {
            // Called with zeros only to obtain the map's reason text for why the figure cannot be
            // placed; the success flag is discarded.
            var (_, powod) = _mapa.WstawElipse(0, 0, 0, 0);
            Dzwiek.Blad();
            _status.Text = powod;
            return;
        }
        var wynik = await new OknoElipsa(_mapa.JednostkaKata).Pokaz(this);
        // A null result means the dialog was cancelled, so the status and focus are left
        // unchanged.
        if (wynik == null) return;
        var (ok, info) = _mapa.WstawElipse(wynik.PolosA, wynik.PolosB, wynik.Azymut, wynik.Gestosc);
        if (!ok) Dzwiek.Blad();
        _status.Text = info;
        _mapa.Focus();
    }

    private async Task LukZPrzeciecia()
    {
        var (mozna, powod, dane) = _mapa.LukZPrzecieciaInfo();
        if (!mozna)
        {
            Dzwiek.Blad();
            _status.Text = powod;
            return;
        }
        // Any non-double result, such as a cancelled dialog, ends the handler without inserting.
        if (await new OknoLukZPrzeciecia(dane).Pokaz(this) is not double wartosc) return;
        var (ok, info) = _mapa.WstawLukZPrzeciecia(wartosc);
        if (!ok) Dzwiek.Blad();
        _status.Text = info;
        _mapa.Focus();
    }

    private async Task OkragZeSrodka()
    {
        if (!_mapa.FiguraZeSrodkaMozliwa)
        {
            // As for the ellipse, zeros are passed only to get the refusal reason.
            var (_, powod) = _mapa.WstawOkrag(0, 0);
            Dzwiek.Blad();
            _status.Text = powod;
            return;
        }
        var wynik = await new OknoOkrag().Pokaz(this);
        if (wynik == null) return;
        var (ok, info) = _mapa.WstawOkrag(wynik.Promien, wynik.Gestosc);
        if (!ok) Dzwiek.Blad();
        _status.Text = info;
        _mapa.Focus();
    }

    private async void WstawPolaczenieDoGml(List<ObiektGml> laczone, WorkFeature f)
    {
        const string tytul = "Wstaw wynik połączenia do GML";
        // The list must be non-empty; the first object's base is used for all merged parcels.
        var baza = laczone[0].Baza;
        var sesja = _obszar.Sesja(baza);
        var wczytana = sesja == null ? null : _obszar.Wczytana(baza);
        if (sesja == null || wczytana == null)
        {
            _status.Text = "Baza EGiB nie jest wczytana.";
            Dzwiek.Blad();
            return;
        }
        var idZbioru = _obszar.IdentyfikatorZbioru(baza);
        if (idZbioru.Length == 0)
        {
            await PustyWykaz(tytul,
                $"Baza {baza} nie ma identyfikatora zbioru (menu Plik → Identyfikatory zbiorów danych…).");
            return;
        }
        // A null attribute map or a missing key both count as blank here, so the later indexer
        // lookup cannot miss.
        if (string.IsNullOrWhiteSpace(f.Atrybuty?.GetValueOrDefault("poleEwidencyjne")))
        {
            await PustyWykaz(tytul, "Działka łączna nie ma pola ewidencyjnego — uzupełnij je w oknie figury.");
            return;
        }

        // Łączone działki liczone od nowa — obrys działki łącznej musi wciąż im odpowiadać.
        var obrysy = laczone.Select<ObiektGml, IReadOnlyList<IReadOnlyList<Wspolrzedna>>>(o =>
            KopiaGeometrii.ZObiektu(o, null, null, null)?.Pierscienie ?? new List<List<Wspolrzedna>>()).ToList();
        // Objects without geometry contribute an empty ring list instead of stopping the merge.
        var polaczenie = LaczenieDzialek.Polacz(obrysy, laczone.Select(NumerDzialki).ToList());
        // Outer ring area minus the hole areas: an outer ring of 1000 m² with holes of 50 and 30
        // m² gives 920 m².
        double pole = f.Pierscienie.Count == 0 ? 0
            : PodzialDzialki.PoleGaussa(f.Pierscienie[0]) - f.Pierscienie.Skip(1).Sum(r => PodzialDzialki.PoleGaussa(r));
        // The tolerance is 1 m²: 920.4 against 921.2 passes, while 922.5 against 920.4 is rejected
        // as a changed parcel.
        if (!polaczenie.Udane || Math.Abs(Math.Abs(pole) - polaczenie.PoleM2) > 1)
        {
            await PustyWykaz(tytul, polaczenie.Udane
                ? $"Obrys działki łącznej ({Math.Abs(pole):0.00} m²) nie odpowiada już łączonym działkom " +
                  $"({polaczenie.PoleM2:0.00} m²) — działki zmieniły się od połączenia. Połącz je od nowa."
                : "Łączonych działek nie da się już połączyć: " + polaczenie.Blad);
            return;
        }

        var wykreslone = string.Join(", ", laczone.Select(NumerDzialki));
        // Buildings pointing at several merged parcels are counted once, because duplicates are
        // removed by Tozsamosc.
        int budynki = laczone.SelectMany(o => sesja.AktywniWskazujacy(o))
            .Where(o => o.NazwaKlasy == "EGB_Budynek")
            .Select(o => o.Tozsamosc)
            .Distinct()
            .Count();
        var numer = NumerProjektu(f);
        var zgoda = await new OknoPotwierdzenie(tytul,
            $"W GML-u powstanie działka {numer} ({f.Atrybuty["poleEwidencyjne"]} ha).\n\n" +
            $"Działki {wykreslone} zostaną wykreślone." +
            (budynki > 0 ? $"\n\nBudynki wskazujące łączone działki ({budynki}) zostaną przepięte na działkę łączną." : "") +
            "\n\nCałość cofa jedno „Cofnij”.",
            "Wstaw", "Anuluj", false).Pokaz(this);
        if (!zgoda) return;

        // Opened before the try so that the finally block always closes it, refreshes the map and
        // updates the menu, even when the insertion throws.
        var migawka = _obszar.ZacznijFragmenty(baza, false);
        try
        {
            var wynik = WstawieniePolaczenia.Wykonaj(sesja, wczytana.Dokument.Root, idZbioru, laczone, f,
                _katGeometrii, DateTime.Now);
            var info = "Wstawiono do GML działkę " + numer + "; wykreślone: " + wykreslone +
                       (wynik.Przepietych > 0 ? $"; przepięte wskazania w {wynik.Przepietych} obiektach" : "") +
                       $"; punktów granicznych obrysu: {wynik.PunktowGranicy}.";
            _status.Text = info;
            var uwagi = new List<string>(wynik.Uwagi);
            // Boundary points lying only on the removed boundary stay in the document and are
            // added to the notes.
            if (wynik.PunktowNaZniesionejGranicy > 0)
                uwagi.Add($"{wynik.PunktowNaZniesionejGranicy} punkt(ów) granicznych leżało tylko na zniesionej granicy — " +
                          "zostają w GML-u; usuń je, jeśli ośrodek tego wymaga.");
            // The message window appears only when there are notes; otherwise the status bar alone
            // reports the result.
            if (uwagi.Count > 0)
                OknoKomunikat.Pokaz(this, tytul, info + "\n\n" + string.Join("\n", uwagi.Select(u => "• " + u)), null);
        }
        catch (Exception ex)
        {
            // The exception is logged and its message shown, and the finally block still runs.
            Diagnostyka.Loguj(ex, "Wstawienie połączenia działek");
            _status.Text = "Wstawienie połączenia nie powiodło się: " + ex.Message;
            Dzwiek.Blad();
        }
        finally
        {
            _obszar.ZakonczFragmenty(migawka);
            _mapa.Odswiez(baza);
            AktualizujMenu();
        }
    }

    private async Task WybierzWarstweRysunkowa(WarstwaRobocza w)
    {
        // Switching to another layer is left entirely to PrzelaczAktywnaRysunkowa; the rest runs
        // only when the layer is already active.
        if (_mapa.AktywnaRysunkowa != w)
        {
            await PrzelaczAktywnaRysunkowa(w);
            return;
        }
        // NarzedzieDlaWarstwy is called for the layer only when GeometriaNarzedzia gives no value
        // for the current tool.
        if (!GeometriaNarzedzia(_mapa.AktualneNarzedzie).HasValue) NarzedzieDlaWarstwy(w);
        PokazPasekRysowania();
        AktualizujMenu();
        _mapa.Focus();
    }
}
