/*
 * Nested helper classes of MainWindow that keep the state for drawing-menu commands,
 * point-construction dialogs and the figure context menu, and send each user action on to the
 * window or its map. The construction contexts share one pattern: a core routine computes the
 * point, a point within 0.001 of the last drawn vertex is refused, otherwise the point is added as
 * a drawing vertex, the counter goes up and a Polish status message is returned. The menu contexts
 * hold the layer, feature and position captured when the menu opened. Most figure handlers give
 * keyboard focus back to the map after they act.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

public partial class MainWindow
{
    private sealed partial class PozycjeMenuRysowania
    {
        /// <summary>
        /// Being async void lets these be used as parameterless menu actions; the awaited window
        /// method goes on after the handler has returned to its caller.
        /// </summary>
        async void UruchomPrzesuniecieOdcinka()
        {
            await glowneOkno.PrzesunOstatniOdcinek();
        }

        async void UruchomSzkicTyczenia()
        {
            await glowneOkno.SzkicTyczeniaOdLinii();
        }

        async void UruchomRasterZPliku()
        {
            // The raster goes into the active drawing layer; with no such layer the command does
            // nothing and shows no message.
            WarstwaRobocza? rys = glowneOkno._mapa.AktywnaRysunkowa;
            if (rys == null) return;
            await glowneOkno.WstawRasterZPliku(rys);
        }

        async void UruchomRasterZeSchowka()
        {
            // Same guard as the file variant: no active drawing layer means no clipboard insert.
            WarstwaRobocza? rys = glowneOkno._mapa.AktywnaRysunkowa;
            if (rys == null) return;
            await glowneOkno.WstawRasterZeSchowka(rys);
        }

        async void UruchomOkrag()
        {
            await glowneOkno.WstawOkrag();
        }

        async void UruchomElipse()
        {
            await glowneOkno.WstawElipse();
        }

        async void UruchomLukWycinka()
        {
            await glowneOkno.ZacznijLukWycinka();
        }

        async void UruchomLukZPrzeciecia()
        {
            await glowneOkno.WstawLukZPrzeciecia();
        }

        async void UruchomPunktZDomiaru()
        {
            await glowneOkno.PunktZDomiaruProstokatnego();
        }
    }

    /// <summary>
    /// Kept for the whole dialog session so repeated entries use the same polyline; dodane counts
    /// only the points that were actually added.
    /// </summary>
    private sealed class KontekstDomiaruOdLamanej
    {
        /// <summary>
        /// Layer, feature and vertex list of the base polyline; only the vertex list is used here.
        /// </summary>
        public (WarstwaRobocza, WorkFeature, IReadOnlyList<Wspolrzedna>) lam;
        public MainWindow glowneOkno;
        public int dodane;

        internal string DodajPunkt(double miara, double domiar, double dlOkna)
        {
            // The core routine returns null when no point can be found; otherwise a tuple of
            // coordinate, side number and a flag telling whether the point lies on the side's
            // extension.
            if (DalviBex.Rdzen.DomiarOdLamanej.Punkt(lam.Item3, miara, domiar, dlOkna) is not { } punkt)
                return "Nie da się wyznaczyć punktu.";
            // Entering the same measures twice gives the same point, which is refused here, so
            // neither the vertex list nor dodane changes.
            if (glowneOkno._mapa.OstatniWierzcholekRys is { } ost && ost.Blisko(punkt.Item1, 0.001))
                return "Ten punkt już jest — zmień miary.";
            glowneOkno._mapa.DodajWierzcholekRys(punkt.Item1);
            dodane++;
            // With the extension flag set, e.g. side 3, the message reads "przedłużenie boku 3"
            // instead of "bok 3".
            string kraw = punkt.Item3 ? $"przedłużenie boku {punkt.Item2}" : $"bok {punkt.Item2}";
            return $"Dodano punkt X={punkt.Item1.X:0.000} Y={punkt.Item1.Y:0.000} ({kraw}, mb {miara:0.00}, domiar {domiar:0.00}).";
        }
    }

    private sealed class KontekstMenuWidok
    {
        public MenuItem miWidok;
        public MainWindow glowneOkno;

        /// <summary>
        /// Routed events from nested menu items also reach this handler; the Source check limits
        /// the refresh to events raised by miWidok itself.
        /// </summary>
        internal void OdswiezMenuWidoku(object? sender, RoutedEventArgs zd)
        {
            if (!ReferenceEquals(zd.Source, miWidok)) return;
            glowneOkno.OdswiezMenuWidocznosciBaz();
            glowneOkno.OdswiezMenuWidocznosciObiektow();
            glowneOkno.OdswiezMenuWidocznosciEtykiet();
            // Each group submenu is found by its item name and refreshed against its layer group.
            glowneOkno.OdswiezMenuWidocznosciGrupy("MiWidDaneWlasne", GrupaWarstwy.DaneWlasne);
            glowneOkno.OdswiezMenuWidocznosciGrupy("MiWidDanePomiarowe", GrupaWarstwy.DanePomiarowe);
            glowneOkno.OdswiezMenuWidocznosciGrupy("MiWidProjekty", GrupaWarstwy.Projekty);
        }
    }

    private sealed class KontekstDomiaruProstokatnego
    {
        /// <summary>
        /// Layer, feature, and start and end points of the base line; the measure runs along it and
        /// the offset is taken square to it.
        /// </summary>
        public (WarstwaRobocza, WorkFeature, Wspolrzedna, Wspolrzedna) lin;
        public MainWindow glowneOkno;
        public int dodane;
        public OknoPunktZDomiaru okno;

        internal string DodajPunkt(double miara, double domiar, double dlOkna)
        {
            if (DalviBex.Rdzen.DomiarProstokatny.Punkt(lin.Item3, lin.Item4, miara, domiar, dlOkna)
                is not { } punkt)
                return "Nie da się wyznaczyć punktu.";
            if (glowneOkno._mapa.OstatniWierzcholekRys is { } ost && ost.Blisko(punkt, 0.001))
                return "Ten punkt już jest — zmień miary.";
            glowneOkno._mapa.DodajWierzcholekRys(punkt);
            dodane++;
            // okno may be null, and then no sketch is made; because of && SzkicDomiaru runs only
            // when the dialog's Szkic option is on, and its result only changes the message
            // ending.
            bool szkic = okno?.Szkic == true
                && glowneOkno.SzkicDomiaru(lin.Item1, lin.Item2, lin.Item3, lin.Item4,
                    miara, domiar, dlOkna, punkt);
            return $"Dodano punkt X={punkt.X:0.000} Y={punkt.Y:0.000} (mb {miara:0.00}, domiar {domiar:0.00})"
                + (szkic ? " + szkic." : ".");
        }
    }

    /// <summary>
    /// Polar construction: an angle and a distance measured from the base pair punktA–punktB.
    /// </summary>
    private sealed class KontekstMiaryBiegunowej
    {
        public Wspolrzedna punktA;
        public Wspolrzedna punktB;
        public MainWindow glowneOkno;
        public int dodane;

        internal string DodajPunkt(double kat, double odleglosc)
        {
            if (DalviBex.Rdzen.MiaraBiegunowa.Punkt(punktA, punktB, kat, odleglosc) is not { } punkt)
                return "Nie da się wyznaczyć punktu.";
            if (glowneOkno._mapa.OstatniWierzcholekRys is { } ost && ost.Blisko(punkt, 0.001))
                return "Ten punkt już jest — zmień miary.";
            glowneOkno._mapa.DodajWierzcholekRys(punkt);
            dodane++;
            // The angle is shown after normalisation, in gons to four decimals, so an entry
            // outside the usual range is shown as the value actually used.
            return $"Dodano punkt X={punkt.X:0.000} Y={punkt.Y:0.000} "
                + $"(kąt {DalviBex.Rdzen.MiaraBiegunowa.Normalizuj(kat):0.0000}g, "
                + $"odległość {odleglosc:0.00} m).";
        }
    }

    /// <summary>
    /// Linear intersection from two distances, odA from punktA and odB from punktB.
    /// </summary>
    private sealed class KontekstWcieciaLiniowego
    {
        public Wspolrzedna punktA;
        public Wspolrzedna punktB;
        public MainWindow glowneOkno;
        public int dodane;

        internal string DodajPunkt(double odA, double odB)
        {
            // Null from the core routine is reported as an unsolvable task, unlike the offset
            // contexts' message.
            if (DalviBex.Rdzen.WciecieLiniowe.Punkt(punktA, punktB, odA, odB) is not { } punkt)
                return "Zadanie niewyznaczalne.";
            if (glowneOkno._mapa.OstatniWierzcholekRys is { } ost && ost.Blisko(punkt, 0.001))
                return "Ten punkt już jest — zmień miary.";
            glowneOkno._mapa.DodajWierzcholekRys(punkt);
            dodane++;
            return $"Dodano punkt X={punkt.X:0.000} Y={punkt.Y:0.000} "
                + $"(od początku {odA:0.00} m, od końca {odB:0.00} m).";
        }
    }

    /// <summary>
    /// Angular intersection: przyA and przyB are the angles at punktA and punktB, in gons as the
    /// message shows.
    /// </summary>
    private sealed class KontekstWcieciaKatowego
    {
        public Wspolrzedna punktA;
        public Wspolrzedna punktB;
        public MainWindow glowneOkno;
        public int dodane;

        internal string DodajPunkt(double przyA, double przyB)
        {
            if (DalviBex.Rdzen.WciecieKatowe.Punkt(punktA, punktB, przyA, przyB) is not { } punkt)
                return "Zadanie niewyznaczalne.";
            if (glowneOkno._mapa.OstatniWierzcholekRys is { } ost && ost.Blisko(punkt, 0.001))
                return "Ten punkt już jest — zmień miary.";
            glowneOkno._mapa.DodajWierzcholekRys(punkt);
            dodane++;
            return $"Dodano punkt X={punkt.X:0.000} Y={punkt.Y:0.000} "
                + $"(kąty {przyA:0.0000}g i {przyB:0.0000}g).";
        }
    }

    /// <summary>
    /// Resection from three known points and two measured angles k1 and k2.
    /// </summary>
    private sealed class KontekstWcieciaWstecz
    {
        public Wspolrzedna lewy;
        public Wspolrzedna srodkowy;
        public Wspolrzedna prawy;
        public MainWindow glowneOkno;
        public int dodane;

        internal string DodajPunkt(double k1, double k2)
        {
            if (DalviBex.Rdzen.WciecieWstecz.Punkt(lewy, srodkowy, prawy, k1, k2) is not { } punkt)
                return "Zadanie niewyznaczalne.";
            if (glowneOkno._mapa.OstatniWierzcholekRys is { } ost && ost.Blisko(punkt, 0.001))
                return "Ten punkt już jest — zmień miary.";
            glowneOkno._mapa.DodajWierzcholekRys(punkt);
            dodane++;
            return $"Dodano punkt X={punkt.X:0.000} Y={punkt.Y:0.000} "
                + $"(kąty {k1:0.0000}g i {k2:0.0000}g).";
        }
    }

    private sealed partial class KontekstMenuFigury
    {
        public MainWindow glowneOkno;
        public WarstwaRobocza w;
        public WorkFeature f;
        /// <summary>
        /// When true, the edit and move handlers work on the whole block selection instead of f
        /// alone.
        /// </summary>
        public bool naBloku;
        /// <summary>
        /// Identifier passed on when a struck-out object is restored.
        /// </summary>
        public string gidWykr;
        /// <summary>
        /// Position where the menu was opened; used for the intersection command.
        /// </summary>
        public Avalonia.Point poz;
        public string opisF;
        public MenuFlyout menu;

        internal void OtworzOknoFigury(object? sender, RoutedEventArgs e)
        {
            glowneOkno.PokazOknoFigura(w, f);
        }

        internal void PrzelaczCzolowke(object? sender, RoutedEventArgs e)
        {
            glowneOkno._obszar.ZapamietajRobocza(false);
            f.Czolowka = !f.Czolowka;
            // Setting the Czołówka flag clears Pomocnicza; clearing Czołówka leaves Pomocnicza as
            // it is.
            if (f.Czolowka) f.Pomocnicza = false;
            // Data and menu are refreshed after the flags change so both show the new state.
            glowneOkno._mapa.OdswiezDaneWlasne();
            glowneOkno.AktualizujMenu();
            // TekstOpisu can return null, and then the status says the feature lacks two distinct
            // points.
            glowneOkno._status.Text = f.Czolowka
                ? "Czołówka: " + (f.TekstOpisu() ?? "brak dwóch różnych punktów")
                    + " (wzorzec w oknie atrybutów)."
                : "Zdjęto znacznik czołówki — obiekt znów rysuje się jako linia.";
        }

        internal void OtworzOknoWygladu(object? sender, RoutedEventArgs e)
        {
            // The block is copied with ToList, so the window gets a list that is separate from
            // BlokWorkData itself.
            glowneOkno.PokazOknoWygladu(w, naBloku
                ? glowneOkno._mapa.BlokWorkData.ToList() : new List<WorkFeature> { f });
        }

        internal void PrzywrocWykreslony(object? sender, RoutedEventArgs e)
        {
            glowneOkno.PrzywrocWykreslonyObiekt(gidWykr, w, f);
        }

        /// <summary>
        /// Each item gets its own AkcjaMenuFigury holding the action, so a click runs the action
        /// given here; the item is added to zakres.wyborF and the gesture is shown beside the
        /// header.
        /// </summary>
        internal void DodajPozycje(string naglowek, Key klawisz, KeyModifiers mod, Action akcja, ref PozycjaWyboruPunktu zakres)
        {
            var zamkniecie = new AkcjaMenuFigury { kontekst = this, akcja = akcja };
            MenuItem c = new() { Header = naglowek, InputGesture = new KeyGesture(klawisz, mod) };
            c.Click += zamkniecie.Klik;
            zakres.wyborF.Items.Add(c);
        }

        internal void IdzDoNastepnegoPunktu()
        {
            // false moves forward, true moves back.
            glowneOkno._mapa.NastepnyPunkt(false);
        }

        internal void IdzDoPoprzedniegoPunktu()
        {
            glowneOkno._mapa.NastepnyPunkt(true);
        }

        internal void SkokDoPierwszegoPunktu()
        {
            // true jumps to the first point, false to the last.
            glowneOkno._mapa.SkokDoPunktu(true);
        }

        internal void SkokDoOstatniegoPunktu()
        {
            glowneOkno._mapa.SkokDoPunktu(false);
        }

        internal void UsunPunkt(object? sender, RoutedEventArgs e)
        {
            // Focus goes back to the map so the next keystrokes act there after the menu closes.
            glowneOkno._mapa.UsunAktywnyPunkt(); glowneOkno._mapa.Focus();
        }

        internal void PrzesunPunkt(object? sender, RoutedEventArgs e)
        {
            // Only starts the move; the new position is taken later through the map.
            glowneOkno._mapa.RozpocznijPrzesuniecieAktywnegoPunktu(); glowneOkno._mapa.Focus();
        }

        internal void WstawPunkt(object? sender, RoutedEventArgs e)
        {
            glowneOkno._mapa.RozpocznijWstawieniePunktu(); glowneOkno._mapa.Focus();
        }

        internal void UstawWysokosc(object? sender, RoutedEventArgs e)
        {
            glowneOkno._mapa.UstawWysokoscAktywnegoPunktu();
        }

        internal void PodzielFigure(object? sender, RoutedEventArgs e)
        {
            glowneOkno._mapa.PodzielFigureWPunkcie(); glowneOkno._mapa.Focus();
        }

        internal void PrzeciecieWPunkcie(object? sender, RoutedEventArgs e)
        {
            // Uses the click position stored when the menu opened, not the current pointer.
            glowneOkno._mapa.PrzeciecieWAktywny(poz); glowneOkno._mapa.Focus();
        }

        internal void UstawWysokoscPunktu(object? sender, RoutedEventArgs e)
        {
            glowneOkno._mapa.UstawWysokoscAktywnegoPunktu();
        }

        internal void PrzesunFigure(object? sender, RoutedEventArgs e)
        {
            // Same choice of features as the appearance window: the block or f alone.
            glowneOkno._mapa.PrzesunFigureStart(w, naBloku
                ? glowneOkno._mapa.BlokWorkData.ToList() : new List<WorkFeature> { f });
        }

        internal void ZmienWielkoscRastra(object? sender, RoutedEventArgs e)
        {
            glowneOkno._mapa.ZmienWielkoscRastraStart(w, f);
        }

        internal void ZaznaczFigure(object? sender, RoutedEventArgs e)
        {
            // The figure is selected first, then the window goes on with the selected object.
            glowneOkno._mapa.ZaznaczFigureZewn(w, f); glowneOkno.KontynuujZaznaczony();
        }
    }
}
