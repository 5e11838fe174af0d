/*
 * Builds a stake-out sketch from the selected measurement line, which is either a segment or a
 * polyline. It collects the vertices of the block's objects and of its other work features, and
 * takes the line length, possibly from the line's description. After the dialog is confirmed, it
 * computes the sketch points in the Rdzen calculation type and draws them on the line's layer.
 * Every outcome is reported through _status.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

public partial class MainWindow
{
    /// Pokazuje okno szkicu tyczenia i — jeśli je zatwierdzono i są punkty do
    /// wyrysowania — dodaje elementy szkicu na warstwie linii pomiarowej.
    private async Task SzkicTyczenia()
    {
        (WarstwaRobocza, WorkFeature, Wspolrzedna, Wspolrzedna)? odc = LiniaPomiarowa();
        (WarstwaRobocza, WorkFeature, IReadOnlyList<Wspolrzedna>)? lam = LamanaPomiarowa();
        if (odc is null && lam is null)
        {
            _status.Text = "Najpierw wskaż linię pomiarową (Ctrl + lewy klik) — odcinek albo łamaną.";
            return;
        }

        // If odc is null, the check above guarantees lam is set. When both exist, the segment's
        // layer and feature win.
        WarstwaRobocza warstwaPomiaru = odc?.Item1 ?? lam!.Value.Item1;
        WorkFeature liniaWF = odc?.Item2 ?? lam!.Value.Item2;

        // Punkty bieżące: wierzchołki obiektów bloku oraz pozostałych obiektów
        // roboczych bloku (bez samej linii pomiarowej).
        List<Wspolrzedna> bieżąca = new();
        foreach (ObiektGml ob in ObiektyBloku())
            bieżąca.AddRange(KopiaPunktow.Wierzcholki(ob));
        // The measurement line itself is skipped by reference, so its own vertices never become
        // points to stake out.
        foreach (WorkFeature wf in _mapa.BlokWorkData)
            if (!ReferenceEquals(wf, liniaWF)) bieżąca.AddRange(wf.Punkty);
        if (bieżąca.Count == 0)
        {
            _status.Text = "Blok jest pusty — nie ma czego tyczyć.";
            return;
        }

        // Długość do rachunku — dla odcinka albo dla łamanej, z uwzględnieniem
        // opisu linii.
        double długość;
        bool zPomiaru;
        string naglowek;
        if (odc is { } o)
        {
            (długość, zPomiaru) = DomiarProstokatny.DlugoscDoRachunku(o.Item3, o.Item4, liniaWF.TekstOpisu());
            naglowek = "Linia pomiarowa";
        }
        else
        {
            (długość, zPomiaru) = DomiarOdLamanej.DlugoscDoRachunku(lam!.Value.Item3, liniaWF.TekstOpisu());
            // The number of sides is the vertex count minus one, so four vertices give three
            // sides.
            naglowek = $"Łamana pomiarowa ({lam!.Value.Item3.Count - 1} boków)";
        }
        // A zero or negative length stops here, before the dialog is shown.
        if (długość <= 0)
        {
            _status.Text = "Linia pomiarowa ma zerową długość.";
            Dzwiek.Blad();
            return;
        }

        string jakim = $"{naglowek} z warstwy „{warstwaPomiaru.Nazwa}”, długość {długość:0.00} m";

        OknoSzkicTyczenia okno = new(jakim + (zPomiaru ? " (z pomiaru)." : "."), bieżąca.Count);
        bool ok = await okno.Pokaz(this);
        // If the dialog is cancelled, focus returns to the map and nothing is changed.
        if (!ok) { _mapa.Focus(); return; }

        // The global:: prefix is needed because inside this class the bare name SzkicTyczenia in
        // an expression binds to this method, not to the Rdzen type.
        SzkicTyczenia.Wynik szkic = odc is { } odc2
            ? global::DalviBex.Rdzen.SzkicTyczenia.Policz(odc2.Item3, odc2.Item4, długość, bieżąca, okno.MaxDomiar, okno.Przedluzenie)
            : global::DalviBex.Rdzen.SzkicTyczenia.PoliczOdLamanej(lam!.Value.Item3, długość, bieżąca, okno.MaxDomiar, okno.Przedluzenie);
        // The status line reports why no point qualified, using the rejection counters.
        if (szkic.Punkty.Count == 0)
        {
            _status.Text = "Szkic tyczenia: żaden wierzchołek nie spełnia warunków — " +
                           $"{szkic.ZaDaleko} za daleko od linii, {szkic.PozaLinia} poza nią i poza przedłużeniem.";
            Dzwiek.Blad();
            return;
        }

        // Elementy szkicu trafiają na warstwę linii pomiarowej.
        try
        {
            _obszar.ZapamietajRobocza(false);
            liniaWF.LiniaPomiarowa = true;
            if (odc is { } odcSzkic)        // przedłużenie linii skąd-dokąd —
                PrzedluzenieDoSzkicu(warstwaPomiaru, odcSzkic.Item3, odcSzkic.Item4, długość, szkic);
            else                            // a przy łamanej wzdłuż wszystkich boków
                PrzedluzenieLamanejDoSzkicu(warstwaPomiaru, lam!.Value.Item3, długość, szkic);
            // Each sketch point adds its own elements, using its side ends, foot, domiar and
            // current point.
            foreach (SzkicTyczenia.Punkt p in szkic.Punkty)
                ElementySzkicu(warstwaPomiaru, p.BokA, p.BokB, p.Spodek, p.P, p.Biezaca, p.Domiar);
            _mapa.OdswiezDaneWlasne();
            KolorDaneWlasne();
            AktualizujMenu();
        }
        catch (Exception ex)
        {
            Diagnostyka.Loguj(ex, "SzkicTyczenia");
            _status.Text = "Nie udało się utworzyć szkicu.";
            return;
        }

        _mapa.Focus();
        // For example, 2 points too far away and 1 outside the line give 3, which enables the
        // "pominięto" clause.
        int odrzucone = szkic.ZaDaleko + szkic.PozaLinia;
        _status.Text = $"Szkic tyczenia: {Polszczyzna.DoMowy(szkic.Punkty.Count, "punkt", "punkty", "punktów")} " +
                       $"na warstwie „{warstwaPomiaru.Nazwa}”" +
                       (odrzucone > 0 ? $"; pominięto {szkic.ZaDaleko} za daleko od linii i {szkic.PozaLinia} poza jej zasięgiem" : "") +
                       (szkic.Powtorzone > 0 ? $"; {szkic.Powtorzone} powtórzonych" : "") + ".";
    }
}
