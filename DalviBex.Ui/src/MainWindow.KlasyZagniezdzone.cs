/*
 * Nested helper classes of the main window that hold state captured for click handlers, print jobs
 * and file loading, so each handler can reach the window and its data through fields. Callers fill
 * the public fields first, and the methods assume they are set. Most methods change something on
 * the working set, the reference sets or the print output, and then ask the map to redraw the
 * affected data. The print context turns the gathered print data into PDF bytes and can merge them
 * onto a template document. The menu builders create Avalonia menu items whose lambdas capture the
 * layer lists current at build time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

public partial class MainWindow : Window
{
    private sealed partial class KontekstWydruku
    {
        /// <summary>
        /// Fills RendererSvg.OpcjeWydruku from the print data in a and from fields of this print
        /// context: margins, the template flag naWzorcu, the style str, header and footer texts,
        /// stamps, crossed-out ids and backgrounds. RendererPdf then renders the projected objects
        /// into PDF bytes. When printing onto a template, the rendered drawing is merged with the
        /// template pages. If that merge fails, the bare drawing is returned instead.
        /// </summary>
        internal byte[] ZlozPdf(string nazwaPliku, ref DaneWydruku a)
        {
            var rzuty = a.obiekty;
            // With naWzorcu set, the frame, the metadata block, the header and the footer are all
            // switched off, because the template supplies them. The background is dropped only
            // when the template lies under the drawing (str.WzorzecPodSpodem).
            var opcje = new RendererSvg.OpcjeWydruku
            {
                Arkusze = a.arkusze,
                SzerokoscMm = a.dlg.SzerokoscMm,
                WysokoscMm = a.dlg.WysokoscMm,
                Skala = a.skala,
                ObrotStopni = a.dlg.ObrotStopni,
                Srodek = a.srodek,
                Nazwa = a.okno._obszar.NazwaZestawu,
                MarginesLewyMm = margL,
                MarginesPrawyMm = margP,
                MarginesGornyMm = margG,
                MarginesDolnyMm = margD,
                Obramowanie = !naWzorcu && str.Obramowanie,
                SzerokoscRamkiMm = str.SzerokoscRamkiMm,
                Metryczka = !naWzorcu,
                BezTla = naWzorcu && str.WzorzecPodSpodem,
                NapisyWzorca = napisyWzorca,
                PolaDodatkowe = polaPracy,
                SiatkaKwadratow = str.SiatkaKwadratow,
                SiatkaWyroznienie = str.SiatkaWyroznienie,
                NaglowekRozmiarMm = str.NaglowekRozmiarMm,
                StopkaRozmiarMm = str.StopkaRozmiarMm,
                Naglowek = naWzorcu ? "" : naglowekWzorzec,
                NumerPracy = a.okno._obszar.NumerPracyLubNazwa,
                Bazy = string.Join(", ", a.okno._obszar.WczytaneBazy),
                Uklad = OpisUkladu(),
                Epsg = Ustawienia.UkladEPSG,
                Georeferencja = a.dlg.Georeferencja,
                NazwaPliku = nazwaPliku,
                Znaki = a.okno._mapa.BibliotekaZnakow,
                Wiazania = a.okno._mapa.WiazaniaZnakow,
                RozmiarZnakuMm = a.okno._mapa.RozmiarZnakuMm,
                Redakcja = a.okno._mapa.RedakcjaZnakow,
                SkalaRedakcyjna = a.okno._mapa.SkalaRedakcyjna,
                Opisy = opisyWydruku,
                ParametryOpisow = a.okno._mapa.ParametryOpisow,
                Przewody = a.okno._mapa.Przewody,
                Referencyjne = a.okno._mapa.ZestawyDoWydruku(),
                Kropkowanie = a.okno._mapa.KatalogMapy?.Kropkowanie,
                Katalog = a.okno._mapa.KatalogMapy,
                Podzialka = a.dlg.Podzialka,
                StrzalkaPolnocy = a.dlg.StrzalkaPolnocy,
                Stopka = naWzorcu ? "" : stopkaWzorzec,
                PieczatkaWykonawcy = pieczatkaFirmy,
                PieczatkaGeodety = pieczatkaGeodety,
                DaneWlasne = a.dlg.WarstwyDoWydruku,
                FiguryPodmienione = wykreslone?.Id,
                Przekreslenia = przekreslenia,
                KolorPrzekreslenia = kolorPrzekreslenia,
                Obrazy = a.okno._obszar.Robocza.Obrazy,
                Podklady = podkladyPliku,
                KryciePodkladu = a.okno._mapa.KryciePodkladu,
                PodkladyWms = kafleWms,
                Maska = maskaWydruku,
            };
            // Rendering happens before the template step because WzorzecWydruku.Zloz takes the
            // finished PDF bytes as input.
            var plik = RendererPdf.Renderuj(rzuty, opcje);
            if (naWzorcu)
            {
                // On this path wzorzec and str must be non-null, since both are dereferenced with
                // the null-forgiving operator.
                var blank = WzorzecWydruku.Zloz(plik, wzorzec!.Value.Bajty,
                    str!.WzorzecStrona, str.WzorzecPodSpodem);
                // A null result from Zloz keeps the plain drawing, so the export still produces a
                // file. The warning goes to uwagaWydruku and to the log.
                if (blank != null) plik = blank;
                else
                {
                    uwagaWydruku = " Wzorca nie udało się nałożyć — zapisano sam rysunek.";
                    Dziennik.Zapisz("Wydruk: złożenie ze wzorcem nie powiodło się.");
                }
            }
            return plik;
        }
    }

    /// <summary>
    /// Tells whether a description belongs to an object in the crossed-out set.
    /// </summary>
    sealed class FiltrWykreslonych
    {
        public HashSet<string>? idWykreslonych;

        internal bool Wykreslony(OpisMapy op)
        {
            var id = op.GmlIdObiektu;
            // A null or empty GML id counts as not crossed out. For any other id, idWykreslonych
            // must already be assigned.
            return id != null && id.Length > 0 && idWykreslonych!.Contains(id);
        }
    }

    /// <summary>
    /// Bundles what one send to the printer needs: the document bytes, the copy count and the sheet
    /// size. The chosen printer is read from the linked print context.
    /// </summary>
    private sealed class ZadanieDruku
    {
        public byte[]? bajtyDoDruku;
        public int kopii;
        public double arkuszSzer, arkuszWys;
        public KontekstWydruku? wydruk;

        internal Drukarki.Wynik WyslijDoDrukarki()
        {
            // bajtyDoDruku and wydruk must be set before this call. The sheet width and height are
            // passed to Drukarki.Drukuj unchanged.
            return Drukarki.Drukuj(bajtyDoDruku!, wydruk!.wskazanaDrukarka, kopii, arkuszSzer, arkuszWys);
        }
    }

    /// <summary>
    /// State behind the context menu of a reference object: the window, the clicked set and its
    /// object. It also caches the two refresh callbacks handed to the data window.
    /// </summary>
    sealed class MenuReferencyjne
    {
        public MainWindow? okno;
        public ZestawReferencyjny? zestaw;
        public ObiektGml? obiekt;
        public Action? odswiezReferencyjne;
        public Action? odswiezEtykiety;

        internal void PokazObiekt(object? a, RoutedEventArgs b)
        {
            okno!.PokazObiektReferencyjny();
        }

        /// <summary>
        /// async void matches the click event signature, so the caller does not await the cloning.
        /// </summary>
        internal async void Klonuj(object? a, RoutedEventArgs b)
        {
            await okno!.KlonujReferencyjny(zestaw!, obiekt!);
        }

        internal void PrzelaczBlok(object? a, RoutedEventArgs b)
        {
            okno!.PrzelaczBlokZaznaczonej();
        }

        /// <summary>
        /// Hides the whole set, redraws the reference layers and names the hidden set by its alias
        /// in the status bar.
        /// </summary>
        internal void UkryjZestaw(object? a, RoutedEventArgs b)
        {
            zestaw!.Widoczny = false;
            okno!._mapa.OdswiezReferencyjne();
            okno._status.Text = $"Zestaw „{zestaw.Alias}” ukryty.";
        }

        internal async void OtworzDane(object? a, RoutedEventArgs b)
        {
            var dane = okno!._referencyjne;
            // Without loaded reference data, no window opens.
            if (dane is null) return;
            // The ??= pattern creates each refresh delegate on first use and stores it in its
            // field, so later openings pass the same delegate instances.
            var oknoDanych = new OknoDaneReferencyjne(dane,
                odswiezReferencyjne ?? (odswiezReferencyjne = () => okno!._mapa.OdswiezReferencyjne()),
                odswiezEtykiety ?? (odswiezEtykiety = () => okno!._mapa.OdswiezEtykietyReferencyjne()),
                MainWindow.KolorZestawu);
            await oknoDanych.Pokaz(okno);
        }
    }

    sealed class WczytywaniePlikuGml
    {
        public string? sciezka;
        public MainWindow? okno;

        /// <summary>
        /// Asks CzytajPoczatek for the start of the file at sciezka, with a bound of 65536.
        /// </summary>
        internal string CzytajNaglowek()
        {
            return CzytajPoczatek(sciezka!, 65536);
        }

        internal List<WczytanaBaza> WczytajBazy()
        {
            return CzytnikGml.WczytajPlikWszystkie(sciezka!, okno!._schematAtr, false);
        }
    }

    /// <summary>
    /// Carries the path and the exception of a failed load, so the background suggestion can show
    /// the exception's message. ex must be non-null when Zaproponuj runs.
    /// </summary>
    sealed class PropozycjaPodkladu
    {
        public MainWindow? okno;
        public string? sciezka;
        public InvalidOperationException? ex;

        internal async void Zaproponuj()
        {
            await okno!.ZaproponujPodklad(sciezka!, ex!.Message);
        }
    }

    sealed class WidocznoscWarstwyKosza
    {
        public WarstwaRobocza? ww;
        public MainWindow? okno;

        /// <summary>
        /// Sets the trash layer's visibility, redraws the own-data layers and then calls KolorKosz.
        /// </summary>
        internal void UstawWidocznosc(bool st)
        {
            ww!.Widoczna = st;
            okno!._mapa.OdswiezDaneWlasne();
            okno.KolorKosz();
        }
    }

    sealed class MenuOsnowyGranic
    {
        public MainWindow? okno;
        public List<WarstwaRobocza>? wszystkie;
        public MenuFlyout? menu;

        /// <summary>
        /// Shared by all handlers of this menu: it redraws the own data and then calls
        /// KolorOsnowyGranice.
        /// </summary>
        internal void Odswiez()
        {
            okno!._mapa.OdswiezDaneWlasne();
            okno.KolorOsnowyGranice();
        }

        internal void PokazWszystkie(object? s, RoutedEventArgs e)
        {
            foreach (var w in wszystkie!)
                w.Widoczna = true;
            Odswiez();
        }

        internal void UkryjWszystkie(object? s, RoutedEventArgs e)
        {
            foreach (var w in wszystkie!)
                w.Widoczna = false;
            Odswiez();
        }

        /// <summary>
        /// Adds one submenu for a register, matched case-insensitively against both the map sources
        /// and the working layers. With no matching source it returns early and adds nothing, even
        /// if layers of that register exist.
        /// </summary>
        internal void DodajZestaw(string nazwa, string rejestr)
        {
            var zrodla = okno!._katMapaZas.Zrodla.Where(z =>
                    string.Equals(z.Rejestr, rejestr, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (zrodla.Count == 0)
            {
                return;
            }

            var warstwy = okno._obszar.Robocza.Warstwy.Where(w =>
                    string.Equals(w.Rejestr, rejestr, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // The count shown in the header is the sum of features over the matching layers. For
            // example, layers with 4 and 6 features give "nazwa  (10)". With 0 features, the bare
            // name is shown.
            int featur = warstwy.Sum(w => w.Featury.Count);

            // The checkbox is ticked only when at least one layer exists and every one is visible.
            // For example, 2 of 3 visible shows unticked, and toggling sets all 3 to the new
            // state.
            var glowny = new MenuItem
            {
                Header = MainWindow.CheckboxNaglowek(
                    warstwy.Count > 0 && warstwy.All(w => w.Widoczna),
                    featur > 0 ? $"{nazwa}  ({featur})" : nazwa,
                    st =>
                    {
                        foreach (var w in warstwy)
                            w.Widoczna = st;
                        Odswiez();
                    }),
                IsEnabled = true,
            };
            // Adds one download entry per matching source. Each lambda captures its own z, because
            // the foreach variable is scoped per iteration.
            foreach (var z in zrodla)
            {
                var poz = new MenuItem { Header = MainWindow.NazwaPobrania(z) };
                poz.Click += async (_, _) => await okno!.PobierzDoMapyZasadniczej(z);
                glowny.Items.Add(poz);
            }

            // The BDSOG register gets two extra entries: one opens the monitoring site and one
            // reads this district's service status.
            if (zrodla.Any(z => string.Equals(z.Rejestr, "BDSOG", StringComparison.OrdinalIgnoreCase)))
            {
                var stan = new MenuItem { Header = "Monitoring powiatowych usług WFS osnowy…" };
                ToolTip.SetTip(stan, "Otwiera serwis pokazujący stan powiatowych usług BDSOG — stąd wiadomo, czy w danym powiecie DalviBex wczyta osnowę automatycznie.");
                stan.Click += (_, _) =>
                {
                    try
                    {
                        // UseShellExecute lets the operating system open the address with its
                        // default handler. A failure is logged and shown in the status bar rather
                        // than rethrown.
                        Process.Start(new ProcessStartInfo(StronaMonitoringOsnow) { UseShellExecute = true });
                        okno!._status.Text = $"Otwarto monitoring usług osnowy: {StronaMonitoringOsnow}";
                    }
                    catch (Exception ex)
                    {
                        Diagnostyka.Loguj(ex, "Monitoring usług osnowy");
                        okno!._status.Text = $"Nie udało się otworzyć strony monitoringu: {ex.Message}";
                    }
                };
                glowny.Items.Add(stan);

                var stanAktualny = new MenuItem { Header = "Stan usługi osnowy w tym powiecie…" };
                ToolTip.SetTip(stanAktualny, "Odczytuje z serwisu monitoringu ocenę usługi BDSOG powiatu tego projektu i to, czego jej brakuje.");
                stanAktualny.Click += async (_, _) => await okno!.PokazStanUslugiOsnowy();
                glowny.Items.Add(stanAktualny);
            }
            // Zoom, properties and removal need downloaded layers, so they appear only when at
            // least one matching layer exists at build time.
            if (warstwy.Count > 0)
            {
                glowny.Items.Add(new Separator());
                var przybliz = new MenuItem { Header = "Przybliż do pobranych" };
                przybliz.Click += (_, _) =>
                {
                    // Builds the union of layer extents, skipping layers with no extent. For
                    // example, (0,10,0,5) and (5,20,-2,3) give x 0..20 and y -2..5.
                    double mnx = double.MaxValue, mxx = double.MinValue,
                           mny = double.MaxValue, mxy = double.MinValue;
                    bool any = false;
                    foreach (var w in warstwy)
                    {
                        var e = MainWindow.ZasiegWarstwy(w);
                        if (e is null) continue;
                        any = true;
                        var (x1, x2, y1, y2) = e.Value;
                        mnx = Math.Min(mnx, x1); mxx = Math.Max(mxx, x2);
                        mny = Math.Min(mny, y1); mxy = Math.Max(mxy, y2);
                    }
                    if (!any)
                    {
                        okno!._status.Text = nazwa + ": pobrane obiekty nie mają geometrii.";
                        Dzwiek.Blad();
                        return;
                    }
                    // The current view is saved before the fit to the rectangle, and the scale
                    // display is then refreshed.
                    okno!._mapa.ZapiszWidok();
                    okno._mapa.DopasujDoProstokata(mnx, mxx, mny, mxy);
                    okno.OdswiezSkale();
                    okno._status.Text = "Kadr dopasowany do: " + nazwa + ".";
                };
                glowny.Items.Add(przybliz);
                var wlasc = new MenuItem { Header = "Właściwości…" };
                // The dialog edits only the first layer, and its apply callback copies that look
                // to the whole group. The copy repeats after the dialog closes, so the group ends
                // up matching the first layer either way.
                wlasc.Click += async (_, _) =>
                {
                    var pierwsza = warstwy[0];
                    var oknoWlasciwosci = new OknoWlasciwosciWarstwy(pierwsza,
                        () =>
                        {
                            foreach (var w in warstwy) w.PrzejmijWyglad(pierwsza);
                            okno!._mapa.OdswiezDaneWlasne();
                        },
                        grupa: true, grupaWarstw: warstwy);
                    await oknoWlasciwosci.Pokaz(okno!);
                    foreach (var w in warstwy) w.PrzejmijWyglad(pierwsza);
                    okno!._mapa.OdswiezDaneWlasne();
                };
                glowny.Items.Add(wlasc);
                var usunWfs = new MenuItem { Header = $"Usuń pobrane ({featur})" };
                // Removes the captured layers from the working set and rebuilds the menus through
                // AktualizujMenu. The count in the header was fixed when the menu was built.
                usunWfs.Click += (_, _) =>
                {
                    foreach (var w in warstwy)
                        okno!._obszar.Robocza.Warstwy.Remove(w);
                    Odswiez();
                    okno!.AktualizujMenu();
                    okno._status.Text = nazwa + ": pobrane dane usunięte.";
                };
                glowny.Items.Add(usunWfs);
            }

            menu!.Items.Add(glowny);
        }
    }

    sealed class MenuDanychWlasnych
    {
        public MainWindow? okno;
        public List<WarstwaRobocza>? warstwy;
        public Action? odswiezanie;

        internal void Odswiez()
        {
            okno!._mapa.OdswiezDaneWlasne();
            okno.KolorDaneWlasne();
        }

        /// <summary>
        /// Unlike Odswiez, this redraws the map without calling KolorDaneWlasne.
        /// </summary>
        internal void PokazWszystkie(object? s, RoutedEventArgs e)
        {
            foreach (var w in warstwy!)
                w.Widoczna = true;
            okno!._mapa.OdswiezDaneWlasne();
        }
    }

    sealed partial class WidocznoscDanychWlasnych
    {
        public WarstwaRobocza? w;
        public MainWindow.MenuDanychWlasnych? nadrzedne;

        /// <summary>
        /// Reaches the window through the parent menu object, so nadrzedne and its okno must both
        /// be set.
        /// </summary>
        internal void UstawWidocznosc(bool st)
        {
            w!.Widoczna = st;
            nadrzedne!.okno!._mapa.OdswiezDaneWlasne();
        }
    }
}
