/*
 * Small holder objects keep the state that menu clicks, the plot-division workflow, plot merging
 * and list queries need, so each handler or predicate is a method on an object with that state
 * already filled in. Menu handlers in KontekstMenuFigury and PolaczenieDzialek forward to
 * MainWindow methods and often refresh the menu or status line. A division runs from
 * KierunekPodzialu, which waits for the map to report two direction points and checks them, into
 * PetlaPodzialu. PrzebiegPodzialu then holds the steps, summary and undo, and PodgladWykazu builds
 * a read-only preview. KierunekPodzialu shares the fields _handlerKierunku and _wznowPodzial with
 * the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

public partial class MainWindow : Window
{
    private sealed partial class KontekstMenuFigury
    {
        /// <summary>
        /// The await makes the handler wait until the layer choice finishes; because it is async
        /// void, an exception there is not returned to the menu.
        /// </summary>
        internal async void WybierzWarstweKlik(object? sender, RoutedEventArgs e)
            => await glowneOkno.WybierzWarstweDoTworzenia(w);

        /// <summary>
        /// Passing null instead of parameters starts the division without earlier settings;
        /// PowrotDoParametrow calls the same method with its stored par.
        /// </summary>
        internal void PodzielKlik(object? sender, RoutedEventArgs e)
            => glowneOkno.RozpocznijPodzial(w, f, null);

        internal void WstawPodzialKlik(object? sender, RoutedEventArgs e)
            => glowneOkno.WstawPodzialDoGml(f);

        internal void WykazZmianPolaczeniaKlik(object? sender, RoutedEventArgs e)
            => glowneOkno.WykazZmianPolaczenia(w, f);

        internal void UstawZakresKlik(object? sender, RoutedEventArgs e)
            => glowneOkno.UstawFigureJakoZakres(w, f);

        internal async void ZglosPraceKlik(object? sender, RoutedEventArgs e)
            => await glowneOkno.ZglosPraceGeodezyjna(f);

        internal void PrzesunOpisKlik(object? sender, RoutedEventArgs e)
        {
            // The figure is selected before the move starts. If PrzesunOpisFiguryStart returns
            // false, only a status message follows, and the menu is refreshed in both cases.
            glowneOkno._mapa.ZaznaczFigureZewn(w, f, null);
            if (!glowneOkno._mapa.PrzesunOpisFiguryStart(f, w))
            {
                glowneOkno._status.Text = "Ta figura nie ma opisu do przesunięcia.";
            }
            glowneOkno.AktualizujMenu();
        }

        internal void PrzywrocOpisKlik(object? sender, RoutedEventArgs e)
        {
            glowneOkno._mapa.PrzywrocDomyslnyOpis(f);
            glowneOkno.AktualizujMenu();
        }

        internal void MaskaWydrukuKlik(object? sender, RoutedEventArgs e)
            => glowneOkno.PrzelaczMaskeWydruku(w, f);

        internal void OdwrocKolejnoscKlik(object? sender, RoutedEventArgs e)
            => glowneOkno._mapa.OdwrocKolejnoscFigury(w, f);

        internal void WSprawozdaniuKlik(object? sender, RoutedEventArgs e)
            => glowneOkno.PrzelaczWSprawozdaniu(w, f);

        internal void BlokKlik(object? sender, RoutedEventArgs e)
        {
            // Membership is read before toggling so the message can say which way it went; the
            // count is read after the toggle, so it already includes the change.
            var wBloku = glowneOkno._mapa.WBloku(f);
            glowneOkno._mapa.PrzelaczBlok(f);
            glowneOkno._status.Text = (wBloku ? "Wyłączono z bloku" : "Dodano do bloku")
                + $" — obiektów w bloku: {glowneOkno._mapa.LiczbaBloku}.";
        }

        internal void UsunKlik(object? sender, RoutedEventArgs e)
        {
            glowneOkno._mapa.UsunFigure(w, f);
            glowneOkno.AktualizujMenu();
            // The status uses opisF and the layer name. Both are still readable here because
            // removal does not clear them.
            glowneOkno._status.Text = $"Usunięto {opisF} z „{w.Nazwa}”.";
        }

        internal void PokazMenu()
            => menu.ShowAt(glowneOkno._mapa, true);
    }

    /// <summary>
    /// Wraps an Action so a menu item's Click runs it and then gives keyboard focus back to the
    /// map.
    /// </summary>
    private sealed class PozycjaMenuFigury
    {
        public Action akcja = null!;
        public KontekstMenuFigury kontekst = null!;

        internal void Klik(object? sender, RoutedEventArgs e)
        {
            akcja();
            kontekst.glowneOkno._mapa.Focus();
        }
    }

    private sealed class PolaczenieDzialek
    {
        public string? gidF;
        public WorkFeature kopiaMac = null!;
        public List<ObiektGml> laczoneAkt = null!;
        public KontekstMenuFigury kontekst = null!;

        /// <summary>
        /// Only area features whose "zDzialki" attribute equals gidF match. With no Atrybuty the
        /// lookup yields null, so such features match only when gidF is also null.
        /// </summary>
        internal bool NalezyDoDzialki(WorkFeature x)
            => x.TypPowierzchniowy && x.Atrybuty?.GetValueOrDefault("zDzialki") == gidF;

        internal void WykazZmianGruntowychKlik(object? sender, RoutedEventArgs e)
            => kontekst.glowneOkno.WykazZmianGruntowych(kontekst.w, kopiaMac);

        internal void WstawPolaczenieKlik(object? sender, RoutedEventArgs e)
            => kontekst.glowneOkno.WstawPolaczenieDoGml(laczoneAkt, kontekst.f);
    }

    /// <summary>
    /// Holds everything PetlaPodzialu needs, so it can be passed on once the user has given a valid
    /// direction.
    /// </summary>
    private sealed class KierunekPodzialu
    {
        public MainWindow okno = null!;
        /// <summary>
        /// When true, both direction points must lie on the outline, within 0.01.
        /// </summary>
        public bool naSzer;
        public List<Wspolrzedna> obrys = null!;
        public WarstwaRobocza w = null!;
        public WorkFeature f = null!;
        public ParametryPodzialu par = null!;
        public DaneDzialkiDzielonej dane = null!;

        internal void CzekajNaKierunek()
        {
            // Any earlier handler is removed first, so the map event never calls two handlers. The
            // stored reference lets KierunekWskazany and PowrotDoParametrow remove it later.
            if (okno._handlerKierunku != null)
            {
                okno._mapa.KierunekPodzialuGotowy -= okno._handlerKierunku;
            }
            okno._handlerKierunku = KierunekWskazany;
            okno._mapa.KierunekPodzialuGotowy += okno._handlerKierunku;
            okno._mapa.UstawNarzedzie(MapView.Narzedzie.KierunekPodzialu);
        }

        internal async void KierunekWskazany(Wspolrzedna a, Wspolrzedna b)
        {
            // The handler removes itself at once. A rejected input subscribes again through
            // CzekajNaKierunek, so each accepted direction starts exactly one run.
            okno._mapa.KierunekPodzialuGotowy -= okno._handlerKierunku;
            okno._handlerKierunku = null;
            // Points closer than 0.01 are rejected; for example a=(0,0), b=(0.006,0.006) gives
            // about 0.0085, so the user must point again.
            if (Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y)) < 0.01)
            {
                Dzwiek.Blad();
                CzekajNaKierunek();
                okno._status.Text = "Oba punkty wypadły w tym samym miejscu — wskaż dwa różne punkty (Esc — powrót do parametrów).";
                return;
            }
            if (naSzer && (!PodzialDzialki.NaObrysie(obrys, a, 0.01) || !PodzialDzialki.NaObrysie(obrys, b, 0.01)))
            {
                Dzwiek.Blad();
                CzekajNaKierunek();
                okno._status.Text = "Punkty P1 i P2 muszą leżeć na granicy działki dzielonej — wskaż je ponownie (Esc — powrót do parametrów).";
                return;
            }
            okno._wznowPodzial = null;
            okno._mapa.UstawNarzedzie(MapView.Narzedzie.Brak);   // kierunek przyjęty — kliknięcia mapy znów wskazują obiekty
            // The map tool is reset before awaiting the loop, so clicks during the loop select
            // objects rather than give directions.
            await okno.PetlaPodzialu(w, f, obrys, a, b, par, dane);
        }

        /// <summary>
        /// Undoes the wait for a direction and reopens the division with the stored par, so
        /// settings entered earlier are kept.
        /// </summary>
        internal void PowrotDoParametrow()
        {
            if (okno._handlerKierunku != null)
            {
                okno._mapa.KierunekPodzialuGotowy -= okno._handlerKierunku;
                okno._handlerKierunku = null;
            }
            okno._wznowPodzial = null;
            okno.RozpocznijPodzial(w, f, par);
        }
    }

    private sealed class PrzebiegPodzialu
    {
        public MainWindow okno = null!;
        /// <summary>
        /// Each entry's first item lists the features added in one step; WycofajPodzial removes
        /// these from the layer.
        /// </summary>
        public Stack<(List<WorkFeature>, List<Wspolrzedna>, List<Wspolrzedna>, int)> kroki = null!;
        public WarstwaRobocza w = null!;
        public WorkFeature? celMac;
        public List<Wspolrzedna>? pierscienPoczatkowy;
        public List<PodzialDzialki.Granica> granice = null!;
        public ObiektGml gml = null!;
        public int miejscaPola;
        public List<string> numery = null!;
        public WorkFeature macierzysta = null!;
        public List<Wspolrzedna> obrys = null!;
        public Wspolrzedna kierA;
        public Wspolrzedna kierB;
        public string numerMac = null!;
        public DaneDzialkiDzielonej dane = null!;
        public ParametryPodzialu par = null!;
        public bool wyrownanie;
        public double wRed;

        internal void OdswiezWidok()
        {
            okno._mapa.OdswiezDaneWlasne();
            okno.KolorDaneWlasne();
            okno.AktualizujMenu();
        }

        internal void WycofajPodzial()
        {
            // Steps are read without popping so every feature of every step is removed before the
            // stack is cleared at once.
            foreach (var krok in kroki)
            {
                foreach (var figura in krok.Item1)
                {
                    w.Featury.Remove(figura);
                }
            }
            kroki.Clear();
            // The first ring of the divided plot is restored only when both the target and its
            // saved ring exist.
            if (celMac is not null && pierscienPoczatkowy != null)
            {
                celMac.Pierscienie[0] = pierscienPoczatkowy;
            }
            // Discards the last snapshot of _obszar and refreshes the view, returning to the state
            // before the division.
            okno._obszar.PorzucOstatniaMigawke();
            OdswiezWidok();
        }

        /// <summary>
        /// Returns true when approved, null when withdrawn (the layer is rolled back), and false
        /// for any other decision. The wyrownanie choice is kept for later calls.
        /// </summary>
        internal async Task<bool?> Podsumowanie(string numerReszty, double polePozostale)
        {
            var podglad = new PodgladWykazu { podzial = this, numerReszty = numerReszty };
            // The remaining area is appended last, so two boundaries give three areas, and the
            // final row is the remainder.
            var pola = granice.Select(gr => gr.Pole).Append(polePozostale).ToList();
            // The registry areas are split from the parent plot's registry area, looked up from
            // gml and the sum of all computed areas, using miejscaPola.
            var ewidencyjne = RozdzielPoleEwidencyjne(pola, PoleEwidencyjneMacierzystej(gml, pola.Sum()), miejscaPola);
            var wiersze = new List<WierszProjektu>();
            // numery must hold at least as many entries as granice, because row i reads numery[i].
            for (var i = 0; i < granice.Count; i++)
            {
                wiersze.Add(new WierszProjektu(numery[i], pola[i], ewidencyjne[i], false));
            }
            wiersze.Add(new WierszProjektu(podglad.numerReszty, pola[pola.Count - 1], ewidencyjne[ewidencyjne.Count - 1], true));
            Func<Window, Task>? pokazPodglad = null;
            var gmlId = macierzysta.Atrybuty?.GetValueOrDefault("gmlId");
            // The preview button is offered only when the parent has a non-empty gmlId and
            // DzialkaGmlKopii finds a copy.
            if (!string.IsNullOrEmpty(gmlId))
            {
                podglad.macP = okno.DzialkaGmlKopii(gmlId);
                if (podglad.macP is not null)
                {
                    pokazPodglad = podglad.Pokaz;
                }
            }
            var oknoPodsumowania = new OknoPodsumowaniaPodzialu(dane, par.Redukcja, wiersze, wyrownanie, miejscaPola, pokazPodglad);
            await oknoPodsumowania.Pokaz(okno);
            wyrownanie = oknoPodsumowania.PokazWyrownanie;
            switch (oknoPodsumowania.Decyzja)
            {
                case DecyzjaPodsumowania.Zatwierdz:
                    // Adding the remainder number changes the shared list in place; that same list
                    // becomes _numeryPodzialu before the plots are created.
                    numery.Add(podglad.numerReszty);
                    okno._numeryPodzialu = numery;
                    okno.UtworzDzialki(w, macierzysta, obrys, kierA, kierB, granice, wRed);
                    return true;
                case DecyzjaPodsumowania.Wycofaj:
                    WycofajPodzial();
                    okno._status.Text = "Podział działki wycofany — warstwa i działka dzielona wróciły do stanu sprzed podziału.";
                    return null;
                default:
                    return false;
            }
        }

        /// <summary>
        /// ktora counts from 1. Past the user-given numbers, a number is made from numerMac: with
        /// two given numbers and ktora=3, index 2 is out of range, so Numery(numerMac, 3)[2] is
        /// used.
        /// </summary>
        internal string NumerDzialki(int ktora)
        {
            if (ktora - 1 >= par.Numery.Count)
            {
                return PodzialDzialki.Numery(numerMac, ktora)[ktora - 1];
            }
            return par.Numery[ktora - 1];
        }
    }

    private sealed class PodgladWykazu
    {
        public string numerReszty = null!;
        public ObiektGml? macP;
        public PrzebiegPodzialu podzial = null!;

        internal async Task Pokaz(Window wl)
        {
            // Plots are recomputed from the outline, direction and boundaries rather than from the
            // layer, so the preview follows the current project.
            var dzialki = PodzialDzialki.Dzialki(podzial.obrys, podzial.kierA, podzial.kierB, podzial.granice);
            var nrs = PodzialDzialki.Numery(podzial.numerMac, dzialki.Count, podzial.numery.Append(numerReszty).ToList());
            var projekt = dzialki
                .Select((p, i) => (nrs[i], new List<List<Wspolrzedna>> { p.Append(p[0]).ToList() }))
                .ToList();
            var uwagi = new List<string>();
            WykazZmian.Dokument dokument;
            try
            {
                dokument = podzial.okno.DokumentProjektuPodzialu(macP, projekt, uwagi);
            }
            catch (Exception ex)
            {
                Diagnostyka.Loguj(ex, "Podgląd wykazu zmian gruntowych");
                OknoKomunikat.Pokaz(wl, "Wykaz zmian gruntowych", "Nie udało się policzyć wykazu: " + ex.Message, null);
                return;
            }
            // Any notes are shown before the preview window opens.
            if (uwagi.Count > 0)
            {
                OknoKomunikat.Pokaz(wl, "Wykaz zmian gruntowych — uwagi", string.Join("\n\n", uwagi), null);
            }
            await new OknoWykazZmian(dokument, podzial.okno.LogoZKonfiguracji(), WysokoscLogo(),
                KonfiguracjaSystemowa.LogoGoraMm, KonfiguracjaSystemowa.LogoDolMm, null, null, null, null)
            {
                Title = $"Podgląd wykazu zmian gruntowych — podział działki {podzial.dane.Numer} ({podzial.w.Nazwa})",
                TylkoPodglad = true,
            }.Pokaz(wl);
        }
    }

    private sealed class NumeracjaDzialek
    {
        public List<string> nrs = null!;

        /// <summary>
        /// Same pairing as in PodgladWykazu.Pokaz, written to serve as a Select selector; nrs needs
        /// an entry for every index i.
        /// </summary>
        internal (string, List<List<Wspolrzedna>>) Pozycja(List<Wspolrzedna> p, int i)
            => (nrs[i], new List<List<Wspolrzedna>> { p.Append(p[0]).ToList() });
    }

    private sealed class KandydaciPolaczenia
    {
        public WorkFeature macierzysta = null!;
        public List<WorkFeature> skladoweMac = null!;
        public List<WorkFeature> kandydaci = null!;
        public List<IReadOnlyList<Wspolrzedna>> pierscienie = null!;
        public double wRed;
        public string numerMac = null!;
        public List<string> domyslne = null!;

        /// <summary>
        /// Leaves out the parent itself by reference, its components, groups, non-area features and
        /// anything for which ObrysDoPodzialu returns null.
        /// </summary>
        internal bool JestKandydatem(WorkFeature x)
            => !ReferenceEquals(x, macierzysta) && !skladoweMac.Contains(x) && !x.Grupa && x.TypPowierzchniowy
               && ObrysDoPodzialu(x) != null;

        internal WorkFeature Kandydat(int i) => kandydaci[i];

        /// <summary>
        /// Index i refers to kandydaci, pierscienie and domyslne alike. The absolute value makes
        /// the area independent of ring direction before the wRed factor is applied.
        /// </summary>
        internal double Pole(int i) => Math.Abs(PodzialDzialki.PoleGaussa(pierscienie[i])) * wRed;

        internal string Numer(WorkFeature d, int i)
        {
            var opis = d.TekstOpisu();
            // An empty label, or one equal to the parent number, falls back to the default number
            // for that position.
            if (string.IsNullOrEmpty(opis) || opis == numerMac)
            {
                return domyslne[i];
            }
            return opis;
        }
    }

    private sealed class PunktWMiejscu
    {
        public Wspolrzedna p;

        /// <summary>
        /// Compares only the first point, with 0.005 on each axis separately, so the matching area
        /// is a square; Punkty must not be empty.
        /// </summary>
        internal bool Trafia(WorkFeature x)
            => Math.Abs(x.Punkty[0].X - p.X) < 0.005 && Math.Abs(x.Punkty[0].Y - p.Y) < 0.005;
    }

    private sealed class PoleZRedukcja
    {
        public double wRed;

        /// <summary>
        /// There is no Math.Abs here, so the sign of the result follows the ring direction.
        /// </summary>
        internal double Pole(List<Wspolrzedna> p) => PodzialDzialki.PoleGaussa(p) * wRed;
    }

    private sealed partial class ZrodloWykazuPunktow
    {
        public HashSet<string> idBlokuPkt = null!;
        public WczytanaBaza wb = null!;
        public SesjaEdycji sesja = null!;
        public string nr = null!;

        /// <summary>
        /// The set lookup runs first, and only objects in it are passed to ToPunktGraniczny.
        /// </summary>
        internal bool JestPunktemGranicznymBloku(ObiektGml o)
            => idBlokuPkt.Contains(o.GmlId) && WykazPunktow.ToPunktGraniczny(o);
    }
}
