/*
 * Handles the working-layer menu actions: showing properties, zooming or fitting the map to a
 * layer's extent, renaming, toggling visibility, removing layers, and filling a layer from a data
 * source. Each fill method hands a source label and a loader delegate to the shared ZasilWarstwe.
 * Both removal paths first drop the active drawing layer if it is being removed, call
 * ZapamietajRobocza, then refresh map data, colours, menu and title.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

public partial class MainWindow : Window
{
    #region menu warstw

    async Task PokazWlasciwosciWarstwy(WarstwaRobocza w, Action poZmianie)
    {
        var okno = new OknoWlasciwosciWarstwy(w, poZmianie, true, null);
        await okno.Pokaz(this);
    }

    void PrzyblizDoWarstwy(WarstwaRobocza w)
    {
        // ZasiegWarstwy yields no tuple for a layer without geometry, and then this method does
        // nothing and reports nothing, unlike DopasujKadrDoWarstwy.
        if (ZasiegWarstwy(w) is { } z)
        {
            // The current view is saved before the zoom replaces it.
            _mapa.ZapiszWidok();
            _mapa.ZoomDoBbox(z.Item1, z.Item2, z.Item3, z.Item4);
            OdswiezSkale();
        }
    }

    static bool NalezyDoGrupy(WarstwaRobocza w, GrupaWarstwy grupa) => w.Grupa == grupa;

    /// <summary>
    /// The exact negation of NalezyDoGrupy, using the same equality test.
    /// </summary>
    static bool PozaGrupa(WarstwaRobocza w, GrupaWarstwy grupa) => !(w.Grupa == grupa);

    void UsunWarstwyGrupy(GrupaWarstwy grupa, List<WarstwaRobocza> warstwy)
    {
        var aktywna = _mapa.AktywnaRysunkowa;
        // The active layer is cleared only when it is in the removal list, so the drawing bar is
        // not reset for unrelated deletions.
        if (aktywna != null && warstwy.Contains(aktywna))
        {
            _mapa.UstawAktywnaRysunkowa(null);
            PokazPasekRysowania();
        }
        // Called before any removal, so the stored state still contains the layers about to go.
        _obszar.ZapamietajRobocza(false);
        foreach (var w in warstwy)
            _obszar.Robocza.Warstwy.Remove(w);
        _mapa.OdswiezDaneWlasne();
        KolorDaneWlasne();
        AktualizujMenu();
        AktualizujTytul();
        // For example, three removed layers give the lower-cased group header followed by ": 3".
        _status.Text = $"Usunięto {NaglowekGrupy(grupa).ToLowerInvariant()}: {warstwy.Count}.";
    }

    Task ZasilPunktamiXyh(WarstwaRobocza cel, GrupaWarstwy grupa) =>
        ZasilWarstwe(cel, "Punkty XYH", () => ImportujPunkty(cel == null), grupa);

    Task ZasilZPliku(WarstwaRobocza cel, GrupaWarstwy grupa) =>
        ZasilWarstwe(cel, "Plik warstwy", () => WczytajWarstweZPliku(), grupa);

    Task ZasilSekcja(WarstwaRobocza cel, GrupaWarstwy grupa) =>
        ZasilWarstwe(cel, WarstwaSekcji, () => UtworzSekcjeWObszarze(cel), grupa);

    Task ZasilZakresemPracy(WarstwaRobocza cel) =>
        ZasilWarstwe(cel, "Zakres pracy", () =>
        {
            WarstwaZakresuPracy(false);
            return Task.CompletedTask;
        }, default);

    Task ZasilZWtyczki(WarstwaRobocza cel, GrupaWarstwy grupa, IWtyczkaImportu wtyczka) =>
        ZasilWarstwe(cel, wtyczka.Manifest.Nazwa, () => ImportujWtyczka(wtyczka), grupa);

    Task ZasilZWfs(WarstwaRobocza cel, GrupaWarstwy grupa, ZrodloWfs zrodlo) =>
        ZasilWarstwe(cel, zrodlo.Nazwa, () => PobierzZWfs(zrodlo), grupa);

    void UstawWidocznoscWarstwy(WarstwaRobocza w, bool widoczna)
    {
        w.Widoczna = widoczna;
        _mapa.OdswiezDaneWlasne();
    }

    void DopasujKadrDoWarstwy(WarstwaRobocza w)
    {
        if (ZasiegWarstwy(w) is not { } z)
        {
            _status.Text = "Warstwa „" + w.Nazwa + "” nie ma geometrii.";
            Dzwiek.Blad();
            return;
        }
        _mapa.ZapiszWidok();
        _mapa.DopasujDoProstokata(z.Item1, z.Item2, z.Item3, z.Item4);
        OdswiezSkale();
        _status.Text = "Kadr dopasowany do warstwy „" + w.Nazwa + "”.";
    }

    async Task ZmienNazweWarstwy(WarstwaRobocza w)
    {
        var okno = new OknoNazwa("Zmień nazwę warstwy", "Nazwa warstwy:", w.Nazwa, null, null);
        // A cancelled dialog or an empty name leaves the layer name unchanged.
        if (await okno.Pokaz(this) && okno.Nazwa.Length > 0)
        {
            w.Nazwa = okno.Nazwa;
            _status.Text = "Zmieniono nazwę warstwy na „" + w.Nazwa + "”.";
        }
    }

    void UsunWarstwe(WarstwaRobocza w)
    {
        if (_mapa.AktywnaRysunkowa == w)
        {
            _mapa.UstawAktywnaRysunkowa(null);
            PokazPasekRysowania();
        }
        // As in group removal, the working set is recorded before the layer is removed.
        _obszar.ZapamietajRobocza(false);
        _obszar.Robocza.Usun(w);
        _mapa.OdswiezDaneWlasne();
        KolorDaneWlasne();
        AktualizujMenu();
        AktualizujTytul();
        _status.Text = "Usunięto warstwę „" + w.Nazwa + "”.";
    }

    void OdswiezWarstwyWlasne()
    {
        _mapa.OdswiezDaneWlasne();
        KolorDaneWlasne();
    }

    #endregion
}
