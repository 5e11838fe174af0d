/*
 * Downloads features from WFS services into working layers, shows the survey-control service state
 * for the project's county, opens a 3D view and handles reference data sets read from GML files.
 * PobierzWarstweWfs asks for feature types and a range, converts the range into the service's
 * coordinate system, tries a chain of GetFeature URLs per type through PobierzTypWfs and merges
 * the parts without repeats. PobierzZWfs then adds the result as a plain layer, while
 * PobierzDoMapyZasadniczej keeps one service layer per source that grows with each download. A
 * reference object can be copied into the project inside one undoable group of fragments.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Usługi sieciowe i dane referencyjne: pobieranie z WFS (zasilanie warstwy, osnowy i granice mapy zasadniczej),
/// stan usług osnowy, zestawy referencyjne (wczytanie, menu obiektu, podgląd, klon do projektu).
/// </summary>
public partial class MainWindow
{
    /// <summary>Serwis monitoringu powiatowych usług WFS osnowy; adres z <c>Konfiguracja/Uslugi/monitoring-osnow.txt</c>.</summary>
    private static string StronaMonitoringOsnow => AdresUslugi.Z("monitoring-osnow.txt", "https://monitoring-osnow.example/");

    /// <summary>Pozycja menu „Osnowy i granice” pobierająca dane źródła.</summary>
    internal static string NazwaPobrania(ZrodloWfs z) => "Pobierz: " + z.Nazwa + "…";

    /// <summary>Domyślny kolor zestawu referencyjnego według jego baz.</summary>
    internal static uint KolorZestawu(IReadOnlyList<Baza> bazy) => bazy.FirstOrDefault() switch
    {
        _ when bazy.Count == 0 => 0xFF7F7F7Fu,
        Baza.EGiB => 0xFFC00000u,
        Baza.GESUT => 0xFF9000B0u,
        Baza.BDOT => 0xFF007A33u,
        _ => 0xFF7F7F7Fu,
    };

    // ------------------------------------------------------------------ WFS

    /// <summary>Pobranie z usługi WFS jako nowa warstwa obszaru (zasilanie warstwy: <see cref="ZasilWarstwe"/> przenosi ją dalej).</summary>
    private async Task PobierzZWfs(ZrodloWfs zrodlo)
    {
        // Only a non-null layer is added; on cancel or an empty result nothing changes, and the
        // status text stays as PobierzWarstweWfs left it.
        if (await PobierzWarstweWfs(zrodlo) is { } w) _obszar.Robocza.Warstwy.Add(w);
    }

    /// <summary>
    /// Osnowy i granice: dane źródła do warstwy usługowej z jego rejestrem; ponowne pobranie dopisuje do niej
    /// obiekty, których jeszcze nie ma.
    /// </summary>
    private async Task PobierzDoMapyZasadniczej(ZrodloWfs z)
    {
        // Cancel or no objects ends here without touching layers, keeping the status message
        // written by PobierzWarstweWfs.
        if (await PobierzWarstweWfs(z) is not { } w) return;
        var zapytanie = new ZapytanieWfs { zrodlo = z, okno = this };
        // Called before any layer is changed, as ZasilWarstwe also does before feeding.
        _obszar.ZapamietajRobocza(false);
        // A layer is reused only when TenSamRejestr accepts it and its name equals the source
        // name, which PobierzWarstweWfs gives the result, so repeated downloads from one source
        // end up in one layer.
        var istniejaca = _obszar.Robocza.Warstwy.FirstOrDefault(x => zapytanie.TenSamRejestr(x) && x.Nazwa == w.Nazwa);
        int dodane;
        if (istniejaca is not null)
        {
            // Only objects not yet present are appended; the returned count drives the message,
            // e.g. downloading the same range again gives 0 and "nothing new". The layer is also
            // made visible in case it was hidden.
            dodane = ImportWfs.DopiszBezPowtorek(istniejaca, w.Featury);
            istniejaca.Widoczna = true;
        }
        else
        {
            // A new layer is marked as a service layer with the source register; ZasilWarstwe then
            // leaves it out of regrouping and ZakresProjektuWfs leaves it out of the project
            // range.
            w.Uslugowa = true;
            w.Rejestr = z.Rejestr;
            _obszar.Robocza.Warstwy.Add(w);
            dodane = w.Featury.Count;
        }
        // Own data is switched on so the downloaded layer shows even if own data was hidden
        // before.
        _daneWlasneWl = true;
        _mapa.UstawDaneWlasne(true);
        _mapa.OdswiezDaneWlasne();
        KolorOsnowyGranice();
        AktualizujMenu();
        _status.Text = $"{z.Nazwa}: " + (dodane == 0 ? "nic nowego — te obiekty już są pobrane."
            : $"pobrano {Polszczyzna.DoMowy(dodane, "obiekt", "obiekty", "obiektów")} (menu „Osnowy i granice”).");
    }

    /// <summary>
    /// Wybór warstw usługi i zakresu (<see cref="OknoWfs"/>), potem pytania GetFeature: zasięg w kolejnych postaciach,
    /// WFS 1.1.0, nazwa typu z przedrostkiem, układ 2180, a na końcu pytanie bez zasięgu z przycięciem u siebie.
    /// Wynik w układzie projektu, w kolorze źródła; null — nic nie pobrano (powód na pasku stanu).
    /// </summary>
    private async Task<WarstwaRobocza?> PobierzWarstweWfs(ZrodloWfs zrodlo)
    {
        // The offered ranges depend on state: the project range only when ZakresProjektuWfs finds
        // one, the active object only when an object or figure is selected; view, 500 m and point
        // number are always offered.
        var zakresy = new List<OknoWfs.ZakresWfs>();
        if (ZakresProjektuWfs() is not null) zakresy.Add(OknoWfs.ZakresWfs.ZakresProjektu);
        zakresy.Add(OknoWfs.ZakresWfs.Widok);
        if (_aktywny is not null || _mapa.WybranaFigura is not null) zakresy.Add(OknoWfs.ZakresWfs.AktywnyObiekt);
        zakresy.Add(OknoWfs.ZakresWfs.Promien500m);
        zakresy.Add(OknoWfs.ZakresWfs.NumerPunktu);
        var oknoWfs = new OknoWfs(zrodlo.Nazwa + " — pobieranie z usługi WFS",
            zrodlo.Warstwy.Select(x => (x.Typename, x.Etykieta.Length > 0 ? x.Etykieta : x.Typename)).ToList(), zakresy);
        // Cancel or an empty choice of types returns null without writing a status.
        if (!await oknoWfs.Pokaz(this) || oknoWfs.Wybrane.Count == 0) return null;

        int epsgProjektu = Ustawienia.UkladEPSG;
        // View and 500 m need a non-empty visible range. For 500 m a 1000 m square is built around
        // the view centre, e.g. X 1000..3000 has centre 2000 and gives 1500..2500. Point number
        // falls to the default arm, so it gets a non-null box and passes the null check below.
        Obwiednia? zakres = oknoWfs.Zakres switch
        {
            OknoWfs.ZakresWfs.ZakresProjektu => ZakresProjektuWfs(),
            OknoWfs.ZakresWfs.Widok => _mapa.WidocznyZakres() is { Pusta: false } wz ? wz : null,
            OknoWfs.ZakresWfs.AktywnyObiekt => ZakresAktywnegoWfs(),
            OknoWfs.ZakresWfs.Promien500m => _mapa.WidocznyZakres() is { Pusta: false } w5
                ? new Obwiednia((w5.MinX + w5.MaxX) / 2 - 500, (w5.MinX + w5.MaxX) / 2 + 500, (w5.MinY + w5.MaxY) / 2 - 500, (w5.MinY + w5.MaxY) / 2 + 500)
                : null,
            _ => new Obwiednia(0, 0, 0, 0),
        };
        // Null here means the chosen range could not be formed: empty view, nothing selected or no
        // project extent.
        if (zakres is null)
        {
            _status.Text = "WFS: nie ma zakresu pobrania — mapa jest pusta albo nic nie wskazano.";
            Dzwiek.Blad();
            return null;
        }
        // Zasięg w układzie usługi, gdy ma ona własny; inaczej w układzie projektu (i bez układu w zapytaniu).
        int epsgPytania = zrodlo.Epsg > 0 ? zrodlo.Epsg : epsgProjektu;
        // The range is kept twice: in the query system for ZapytanieWfs and in EPSG 2180 for the
        // 2180 URL forms of PobieranieWfs; Przelicz returns the box unchanged when the systems
        // match or are unknown.
        var q = Przelicz(zakres.Value, epsgProjektu, epsgPytania);
        var q92 = Przelicz(zakres.Value, epsgProjektu, 2180);
        var zapytanie = new ZapytanieWfs
        {
            zrodlo = zrodlo, okno = this, oknoWfs = oknoWfs, url = "", epsgPyt = epsgPytania,
            qN0 = q.MinX, qN1 = q.MaxX, qE0 = q.MinY, qE1 = q.MaxY,
        };
        // znakiTypow holds signs only for layers of the source that define one; the shared
        // pobieranie object also keeps the GML text that the reprojection check below reads.
        var pobieranie = new PobieranieWfs
        {
            zapytanie = zapytanie, znak = zrodlo.Znak ?? "", gml = "",
            znakiTypow = zrodlo.Warstwy.Where(x => x.Znak != null).ToDictionary(x => x.Typename, x => x.Znak!),
            n92 = q92.MinX, n92b = q92.MaxX, e92 = q92.MinY, e92b = q92.MaxY,
        };

        // Collects the objects of all chosen types; stays null until some type gives at least one
        // object.
        WarstwaRobocza? razem = null;
        PostepStart();
        try
        {
            foreach (var tn in oknoWfs.Wybrane)
            {
                string etykieta = zapytanie.Etykieta(tn);
                _status.Text = $"WFS ({etykieta}): pobieranie…";
                WarstwaRobocza? czesc;
                // Point-number ranges skip the extent-based chain: one URL with niepelne false,
                // and only if that answers with zero objects (not null) a second with niepelne
                // true.
                if (oknoWfs.Zakres == OknoWfs.ZakresWfs.NumerPunktu)
                {
                    czesc = await pobieranie.Pobierz([new UrlPoNumerze { pobieranie = pobieranie, niepelne = false }.Url(tn)]);
                    if (czesc is { Featury.Count: 0 })
                        czesc = await pobieranie.Pobierz([new UrlPoNumerze { pobieranie = pobieranie, niepelne = true }.Url(tn)]);
                }
                else czesc = await PobierzTypWfs(pobieranie, tn, etykieta);
                // A null part together with an error description from WmsKlient aborts the whole
                // download, dropping parts already fetched; the finally block still stops the
                // progress indicator.
                if (czesc is null && WmsKlient.OstatniOpisBledu is not null) return null;   // usługa nie odpowiada — opis na pasku
                // A null without an error description, or an empty part, just moves on to the next
                // type.
                if (czesc is null || czesc.Featury.Count == 0) continue;
                // Coordinates are converted only when the GML names an EPSG other than the
                // project's and TransformacjaPL knows both systems (non-zero L0); otherwise they
                // stay as delivered.
                if (ImportWfs.EpsgDanych(pobieranie.gml) is int epsgDanych && epsgDanych != epsgProjektu
                    && TransformacjaPL.L0DlaEpsg(epsgDanych) != 0 && TransformacjaPL.L0DlaEpsg(epsgProjektu) != 0)
                    ImportWfs.Przelicz(czesc, epsgDanych, epsgProjektu);
                // The first non-empty part becomes the result layer; later parts are appended to
                // it without repeats.
                if (razem is null) razem = czesc;
                else ImportWfs.DopiszBezPowtorek(razem, czesc.Featury);
            }
        }
        finally { PostepStop(); }

        // The log path is given because PobierzTypWfs writes every URL it tried, with its object
        // count, to Dziennik.
        if (razem is null || razem.Featury.Count == 0)
        {
            _status.Text = $"WFS ({zrodlo.Nazwa}): w wybranym zakresie nie ma obiektów — szczegóły w dzienniku ({Dziennik.SciezkaPliku}).";
            return null;
        }
        // Name, register and the point, line and outline colours come from the source, whichever
        // part became the result; PobierzDoMapyZasadniczej matches layers by this name.
        razem.Nazwa = zrodlo.Nazwa;
        razem.Rejestr = zrodlo.Rejestr;
        razem.Styl.Punkt.KolorArgb = zrodlo.Kolor;
        razem.Styl.Linia.KolorArgb = zrodlo.Kolor;
        razem.Styl.Powierzchnia.Obrys.KolorArgb = zrodlo.Kolor;
        _status.Text = $"WFS ({zrodlo.Nazwa}): pobrano {Polszczyzna.DoMowy(razem.Featury.Count, "obiekt", "obiekty", "obiektów")}.";
        return razem;
    }

    /// <summary>Jeden typ obiektów: kolejne postacie zapytania, aż któraś da obiekty; na końcu pytanie bez zasięgu.</summary>
    private static async Task<WarstwaRobocza?> PobierzTypWfs(PobieranieWfs pobieranie, string tn, string etykieta)
    {
        var z = pobieranie.zapytanie;
        // Fallback order: URL with extent, three bbox forms (short EPSG, no system, filter), WFS
        // 1.1.0, alternative type name and its 1.1.0 form, then two EPSG 2180 forms only when the
        // query system is not already 2180.
        var sposoby = new List<Func<string, string>> { z.UrlZZasiegiem };
        foreach (var p in new[] { ImportWfs.PostacBbox.KrotkiEpsg, ImportWfs.PostacBbox.BezUkladu, ImportWfs.PostacBbox.Filtr })
            sposoby.Add(new UrlWPostaci { p = p, pobieranie = pobieranie }.Url);
        sposoby.AddRange([z.UrlWfs110, z.UrlAlternatywny, z.UrlWfs110Alternatywny]);
        if (z.epsgPyt != 2180) sposoby.AddRange([pobieranie.UrlW2180, pobieranie.Url110W2180]);
        // Different builders can give the same text, so each exact URL is asked once.
        var pytane = new HashSet<string>(StringComparer.Ordinal);
        foreach (var sposob in sposoby)
        {
            var url = sposob(tn);
            if (!pytane.Add(url)) continue;
            var w = await pobieranie.Pobierz([url]);
            // Null means the service failed; it is returned at once so the caller can stop, with
            // no further forms and no query without extent.
            if (w is null) return null;
            if (w.Featury.Count > 0)
            {
                Dziennik.Zapisz($"WFS „{etykieta}”: {w.Featury.Count} obiektów — {url}");
                return w;
            }
            // Empty answers go only to the diagnostic log; a found count goes to the main log.
            Dziennik.Diag($"WFS „{etykieta}”: 0 obiektów — {url}");
        }
        // Reached only when every form answered with zero objects.
        return await pobieranie.PobierzBezZasiegu(tn, etykieta);
    }

    /// <summary>Zakres projektu: zakres opracowania, a bez niego obwiednia obiektów baz i warstw roboczych.</summary>
    private Obwiednia? ZakresProjektuWfs()
    {
        // The elaboration range on the map takes priority over any computed extent.
        if (_mapa.ZakresOpracowania is { } zo) return new Obwiednia(zo.MinX, zo.MaxX, zo.MinY, zo.MaxY);
        // Otherwise the union of non-empty active bases and non-service working layers, e.g. a
        // base at X 0..100 and a layer at 50..300 give 0..300; service layers stay out so earlier
        // downloads do not widen the next request. Null when nothing has an extent.
        var obwiednie = _obszar.WszystkieAktywne.Select(o => o.Obwiednia).Where(o => !o.Pusta).ToList();
        foreach (var w in _obszar.Robocza.Warstwy.Where(w => !w.Uslugowa))
            if (ZasiegWarstwy(w) is { } zw) obwiednie.Add(new Obwiednia(zw.Item1, zw.Item2, zw.Item3, zw.Item4));
        return obwiednie.Count == 0 ? null
            : new Obwiednia(obwiednie.Min(o => o.MinX), obwiednie.Max(o => o.MaxX), obwiednie.Min(o => o.MinY), obwiednie.Max(o => o.MaxY));
    }

    /// <summary>Obwiednia obiektu aktywnego albo zaznaczonej figury, powiększona o 10 m.</summary>
    private Obwiednia? ZakresAktywnegoWfs()
    {
        // The active object wins over the selected figure; the 10 m margin turns points at X
        // 100..120 into 90..130.
        var punkty = _aktywny is { } a ? ParserGeometrii.Wspolrzedne(a.Element)
            : _mapa.WybranaFigura?.ListyPunktow().SelectMany(l => l).ToList() ?? [];
        if (punkty.Count == 0) return null;
        return new Obwiednia(punkty.Min(p => p.X) - 10, punkty.Max(p => p.X) + 10, punkty.Min(p => p.Y) - 10, punkty.Max(p => p.Y) + 10);
    }

    /// <summary>Prostokąt przeliczony między układami EPSG 2176–2180 (obwiednia czterech przeliczonych narożników).</summary>
    private static Obwiednia Przelicz(Obwiednia o, int zEpsg, int doEpsg)
    {
        // The box is returned unchanged when both systems are the same or TransformacjaPL does not
        // know one of them (L0 of 0).
        if (zEpsg == doEpsg || TransformacjaPL.L0DlaEpsg(zEpsg) == 0 || TransformacjaPL.L0DlaEpsg(doEpsg) == 0) return o;
        // Each corner goes through WGS84 into the target system; a rectangle is not axis-aligned
        // in another zone, so the min and max of all four transformed corners are taken.
        var rogi = new[] { new Wspolrzedna(o.MinX, o.MinY), new Wspolrzedna(o.MinX, o.MaxY), new Wspolrzedna(o.MaxX, o.MinY), new Wspolrzedna(o.MaxX, o.MaxY) }
            .Select(p => { var (lat, lon) = TransformacjaPL.DoWgs84Epsg(p, zEpsg); return TransformacjaPL.DoPlaskichEpsg(lat, lon, doEpsg); }).ToList();
        return new Obwiednia(rogi.Min(p => p.X), rogi.Max(p => p.X), rogi.Min(p => p.Y), rogi.Max(p => p.Y));
    }

    /// <summary>
    /// Stan usługi osnowy (BDSOG) powiatu projektu odczytany z serwisu monitoringu: tekst strony dla powiatu
    /// (TERYT z działek EGiB albo z ustawień).
    /// </summary>
    private async Task PokazStanUslugiOsnowy()
    {
        const string tytul = "Stan usługi osnowy";
        // The county code from EGiB parcels comes first; the setting is used only when it has
        // exactly four characters.
        var teryt = _obszar.TerytPowiatu ?? (Ustawienia.TerytPowiatu is { Length: 4 } t ? t : null);
        if (teryt is null)
        {
            await PustyWykaz(tytul, "Nie wiadomo, w którym powiecie leży projekt: działki EGiB nie mają identyfikatorów, " +
                                    "a w ustawieniach nie ma powiatu (Plik → Identyfikatory zbiorów danych…).");
            return;
        }
        // The county name comes from SlownikTeryt when the code is listed there, else the bare
        // code is shown.
        var powiat = SlownikTeryt.Powiaty.TryGetValue(teryt, out var p) ? $"{p.Nazwa} ({teryt})" : teryt;
        // The code is appended with & when the configured address already has a query string, else
        // with ?.
        var url = StronaMonitoringOsnow + (StronaMonitoringOsnow.Contains('?') ? "&" : "?") + "teryt=" + teryt;
        _status.Text = $"Odczyt stanu usługi osnowy — powiat {powiat}…";
        var bajty = await WmsKlient.PobierzBajty(url, 30);
        if (bajty is null)
        {
            _status.Text = "Serwis monitoringu osnowy nie odpowiedział.";
            await PustyWykaz(tytul, $"Serwis monitoringu nie odpowiedział ({WmsKlient.OstatniOpisBledu}).\n\nAdres: {url}");
            return;
        }
        // Order matters: scripts and styles go with their content first, then br and closing block
        // tags become newlines before other tags are stripped, or the line structure would be
        // lost; entities are decoded after stripping so a decoded angle bracket is not read as a
        // tag.
        var tekst = Encoding.UTF8.GetString(bajty);
        tekst = Regex.Replace(tekst, "<(script|style)[^>]*>.*?</\\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        tekst = Regex.Replace(tekst, "<br\\s*/?>|</(p|div|tr|li|h\\d)>", "\n", RegexOptions.IgnoreCase);
        tekst = WebUtility.HtmlDecode(Regex.Replace(tekst, "<[^>]+>", " "));
        // Whitespace runs collapse to one space and empty lines are dropped; if none remain, a
        // fixed message is shown instead of the page text.
        var wiersze = tekst.Split('\n').Select(w => Regex.Replace(w, "\\s+", " ").Trim()).Where(w => w.Length > 0).ToList();
        _status.Text = $"Stan usługi osnowy — powiat {powiat}.";
        await OknoTekstu.Pokaz(this, $"{tytul} — powiat {powiat}",
            wiersze.Count == 0 ? "Serwis nie podał stanu usługi tego powiatu." : string.Join("\n", wiersze) + $"\n\nŹródło: {url}");
    }

    /// <summary>Okno widoku 3D wczytanych baz (bryły budynków, warstwy płaskie, teren NMT) w zakresie widoku mapy.</summary>
    private OknoWidok3D? PokazWidok3D()
    {
        // The null-forgiving operator relies on Wczytana returning a value for every base listed
        // in WczytaneBazy.
        var grafy = _obszar.WczytaneBazy.Select(b => _obszar.Wczytana(b)!.Graf).ToList();
        if (grafy.Count == 0) { _status.Text = "Widok 3D — najpierw wczytaj bazę GML."; return null; }
        var okno = new OknoWidok3D(grafy, new UstawieniaBryl
        {
            Zakres = _mapa.WidocznyZakres(), Katalog = _katWarstw, UkladEPSG = Ustawienia.UkladEPSG,
        });
        // Shown non-modally with this window as owner; the window is returned to the caller.
        okno.Show(this);
        return okno;
    }

    // ------------------------------------------------------------------ dane referencyjne

    /// <summary>
    /// Prawy klik na mapie poza obiektem bazy i figurą: przy wskazanym obiekcie referencyjnym — jego menu,
    /// w innym razie — dane referencyjne i usługi WMS.
    /// </summary>
    private void PokazMenuMapy(Point pozycja)
    {
        // A pointed reference object takes precedence over the general map menu.
        if (_mapa.AktywnyReferencyjny is { } r)
        {
            PokazMenuReferencyjne(r.Item1, r.Item2);
            return;
        }
        var menu = new MenuFlyout();
        var wczytaj = new MenuItem { Header = "Wczytaj dane referencyjne…" };
        wczytaj.Click += async (_, _) => await WczytajDaneReferencyjne();
        menu.Items.Add(wczytaj);
        // The header shows the number of sets; the item is disabled while no set is loaded.
        var dane = new MenuItem { Header = $"Dane referencyjne ({_referencyjne.Zestawy.Count})…", IsEnabled = !_referencyjne.Pusty };
        dane.Click += new MenuReferencyjne { okno = this }.OtworzDane;
        menu.Items.Add(dane);
        menu.Items.Add(new Separator());
        var wms = new MenuItem { Header = "Usługi WMS…" };
        wms.Click += OnWms;
        menu.Items.Add(wms);
        // Focus goes back to the map once the menu closes.
        menu.Closed += OnFokusMapy;
        menu.ShowAt(_mapa, true);
    }

    /// <summary>Menu obiektu referencyjnego: podgląd, klon do projektu, blok, ukrycie zestawu, okno danych referencyjnych.</summary>
    private void PokazMenuReferencyjne(ZestawReferencyjny zestaw, ObiektGml obiekt)
    {
        var kontekst = new MenuReferencyjne { okno = this, zestaw = zestaw, obiekt = obiekt };
        var menu = new MenuFlyout();
        // Disabled header acting as a title; underscores are doubled because Avalonia reads a
        // single underscore in a menu header as an access-key marker.
        menu.Items.Add(new MenuItem { Header = $"{obiekt.NazwaKlasy.Replace("_", "__")} — zestaw „{zestaw.Alias}”", IsEnabled = false });
        menu.Items.Add(new Separator());
        void Poz(string naglowek, EventHandler<RoutedEventArgs> klik, bool wolno = true)
        {
            var mi = new MenuItem { Header = naglowek, IsEnabled = wolno };
            mi.Click += klik;
            menu.Items.Add(mi);
        }
        Poz("Pokaż obiekt…", kontekst.PokazObiekt);
        // Copying is offered only in an active project outside file preview; KlonujReferencyjny
        // checks the same condition itself.
        Poz("Utwórz w projekcie kopię obiektu (Shift+T)", kontekst.Klonuj, !_tylkoPodglad && _projektAktywny);
        // Block toggling works only for sets with selection; the label says so when it is off.
        Poz(zestaw.Selekcja ? "Dodaj do bloku / wyłącz z bloku" : "Dodaj do bloku (zestaw bez selekcji)", kontekst.PrzelaczBlok, zestaw.Selekcja);
        menu.Items.Add(new Separator());
        Poz($"Ukryj zestaw „{zestaw.Alias}”", kontekst.UkryjZestaw);
        Poz("Dane referencyjne…", kontekst.OtworzDane);
        menu.Closed += OnFokusMapy;
        menu.ShowAt(_mapa, true);
    }

    /// <summary>Pliki GML jako zestawy referencyjne (tylko do oglądania, nie trafiają do plików wychodzących).</summary>
    private async Task WczytajDaneReferencyjne()
    {
        var pliki = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Dane referencyjne",
            AllowMultiple = true,
            FileTypeFilter = [new FilePickerFileType("GML") { Patterns = ["*.gml", "*.xml"] }],
        });
        if (pliki.Count == 0) return;
        PostepStart();
        var bledy = new List<string>();
        int wczytane = 0;
        try
        {
            foreach (var plik in pliki)
            {
                // Files without a local path are skipped without a message.
                if (plik.TryGetLocalPath() is not { Length: > 0 } sciezka) continue;
                try
                {
                    // Parsing runs on the thread pool; each file becomes one reference set.
                    var z = await Task.Run(() => ZestawReferencyjny.WczytajPlik(sciezka, _schematAtr));
                    // The base-derived colour applies only when the file itself gave none.
                    z.Kolor ??= KolorZestawu(z.Bazy);
                    _referencyjne.Dodaj(z);
                    wczytane++;
                }
                catch (Exception ex) when (ex is IOException or InvalidOperationException or System.Xml.XmlException or UnauthorizedAccessException)
                {
                    bledy.Add(Path.GetFileName(sciezka) + ": " + ex.Message);
                }
            }
        }
        finally { PostepStop(); }
        // The status is written even when some files failed; the object total covers all loaded
        // sets, not only this batch.
        _status.Text = $"Dane referencyjne: wczytano {Polszczyzna.DoMowy(wczytane, "zestaw", "zestawy", "zestawów")}, " +
                       $"obiektów razem {_referencyjne.LiczbaObiektow}.";
        if (bledy.Count > 0)
        {
            Dzwiek.Blad();
            OknoKomunikat.Pokaz(this, "Dane referencyjne — błędy", string.Join("\n", bledy));
        }
    }

    /// <summary>Okno podglądu wskazanego obiektu referencyjnego (kod z katalogu mapy, atrybuty, współrzędne).</summary>
    private void PokazObiektReferencyjny()
    {
        if (_mapa.AktywnyReferencyjny is not { } r)
        {
            _status.Text = "Najpierw wskaż obiekt danych referencyjnych.";
            return;
        }
        var (zestaw, obiekt) = r;
        // The map catalogue is matched by class name and an attribute reader over the object; no
        // catalogue or no match leaves code and name empty.
        var wpis = _mapa.KatalogMapy?.Dopasuj(obiekt.NazwaKlasy, new OdczytAtrybutu { obiekt = obiekt }.Wartosc);
        // The window's task is discarded, so this method returns without waiting for it to close.
        _ = new OknoObiektReferencyjny(zestaw, obiekt, wpis?.Kod ?? "", wpis?.Nazwa ?? "").Pokaz(this);
    }

    /// <summary>
    /// Kopia obiektu referencyjnego jako nowy obiekt GML projektu (nowe identyfikatory i daty; bez odsyłaczy
    /// do obiektów zestawu, których w projekcie nie ma). Całość cofa jedno „Cofnij”.
    /// </summary>
    private async Task KlonujReferencyjny(ZestawReferencyjny zestaw, ObiektGml obiekt)
    {
        if (_tylkoPodglad || !_projektAktywny)
        {
            _status.Text = "Obiekt referencyjny kopiuje się do projektu — najpierw utwórz lub otwórz projekt.";
            return;
        }
        var baza = obiekt.Baza;
        // Without the object's base in the project, an empty base can be created only when the
        // catalogue matches the class; otherwise copying stops with a message.
        if (!_obszar.Zawiera(baza))
        {
            if (_mapa.KatalogMapy?.Dopasuj(obiekt.NazwaKlasy, new OdczytAtrybutu { obiekt = obiekt }.Wartosc) is not { } kod)
            {
                _status.Text = $"Projekt nie ma bazy {baza} — wczytaj ją albo utwórz obiekt tej bazy.";
                return;
            }
            if (!await ZalozPustaBaze(baza, kod)) return;
        }
        // Cancelling the data-set identifier prompt stops the copy before anything changes.
        if (!await UpewnijSieOIdentyfikator(baza)) return;
        // Both the editing session and the loaded document of the base are needed.
        if (_obszar.Sesja(baza) is not { } sesja || _obszar.Wczytana(baza) is not { } wczytana) return;

        // Deep copy of the element, so the reference set keeps its own object unchanged.
        var element = new XElement(obiekt.Element);
        // Drops direct children that carry an Ns.Href attribute or whose children do, removing
        // links to set objects the project does not hold.
        element.Elements().Where(e => e.Attribute(Ns.Href) != null || e.Elements().Any(x => x.Attribute(Ns.Href) != null)).Remove();
        // Suffix of "_k" and the first eight hex digits of a new GUID.
        var przyrostek = "_k" + Guid.NewGuid().ToString("N")[..8];
        // Appended to each gml:id on the copy's descendants, keeping them distinct from the source
        // set and earlier copies; ToList fixes the list before values change.
        foreach (var a in element.Descendants().Attributes(Ns.Gml + "id").ToList()) a.Value += przyrostek;

        // The fragment group opens before insertion and is closed on both paths, so one undo
        // removes the whole copy.
        var migawka = _obszar.ZacznijFragmenty(baza, false);
        try
        {
            // The order from the geometry catalogue is null when the class is not known there.
            var nowy = sesja.Dodaj(element, _obszar.IdentyfikatorZbioru(baza), DateTime.Now, wczytana.Dokument.Root!,
                _katGeometrii.Klasa(baza.ToString(), obiekt.NazwaKlasy)?.Kolejnosc);
            _obszar.ZakonczFragmenty(migawka);
            _mapa.Odswiez(baza);
            // The copy becomes the active and selected object.
            _aktywny = nowy;
            _mapa.UstawWybrany(nowy.GmlId, false);
            AktualizujMenu();
            AktualizujTytul();
            _status.Text = $"Skopiowano do projektu: {obiekt.NazwaKlasy} z zestawu „{zestaw.Alias}” — nowy obiekt {baza}.";
        }
        catch (Exception ex)
        {
            // The fragment group is closed on failure too, then the error is logged and shown on
            // the status bar.
            _obszar.ZakonczFragmenty(migawka);
            Diagnostyka.Loguj(ex, "Kopia obiektu referencyjnego");
            Dzwiek.Blad();
            _status.Text = "Nie udało się skopiować obiektu: " + ex.Message;
        }
    }
}
