/*
 * Handles events for the main window: most handlers refresh the status line, menus, title and map.
 * Several handlers queue their work on the UI dispatcher instead of running it at once, so it runs
 * after the current event finishes. Window-state handling records the last normal size and
 * position and restores it after leaving maximized state. Dropped files are routed in a fixed
 * order: a project file, then a ZIP archive, then GML or XML files. The static helpers name and
 * group document roles, escape attribute text, check PDF bytes and read attribute values from GML
 * elements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DalviBex.Rdzen;
using static DalviBex.Ui.MapView;

namespace DalviBex.Ui;

public partial class MainWindow : Window
{
    private static readonly (string Rola, string Nazwa, bool PiszSam)[] RodzajeMaterialow =
    [
        (RolaZgloszenie,     "zgłoszenie pracy geodezyjnej",    true),
        (RolaWykazMaterialow,"wykaz materiałów zasobu",         true),
        (RolaWydrukMapy,     "mapa porównania z terenem",       true),
        (RolaMaterialZasobu, "inny materiał zasobu",            false), // ścieżka bez wyboru elementu
    ];

    private static readonly Baza[] BazyPowiatoweWms = [Baza.Pakiet, Baza.EwidencyjnaMap, Baza.GESUT];

    /// <summary>
    /// Maps a building class name to the class names treated as attached to it. Keys are compared
    /// ordinally, so lookups are case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, string[]> KlasyZwiazaneZBudynkiem = new(StringComparer.Ordinal)
    {
        ["EGB_Budynek"] = ["EGB_ObiektTrwaleZwiazanyZBudynkiem", "EGB_BlokBudynku"],
        ["OT_BudynekNiewykazanyWEGIB"] = ["OT_ObiektTrwaleZwiazanyZBudynkami", "OT_BlokBudynku"],
    };

    private void OnMenuDokumentyProjektu(object? a, RoutedEventArgs b) => OnDokumentyProjektu(this, new RoutedEventArgs());

    private void OnMenuOperatu(object? a, RoutedEventArgs b) => ZbudujMenuOperatu();

    /// <summary>
    /// Shows the item only when the map reports at least two block entries and DzialkiBloku returns
    /// at least two parcels. Both conditions are rechecked each time the menu opens.
    /// </summary>
    private void OnMenuBlokuOtwarte(object? a, RoutedEventArgs b)
    {
        var pozycja = this.FindControl<MenuItem>("MiBlokPolaczDzialki");
        if (pozycja != null)
            pozycja.IsVisible = _mapa.LiczbaBlokuGml >= 2 && DzialkiBloku().Count >= 2;
    }

    private void PlanujPrzyciskStartowy() => Dispatcher.UIThread.Post(UstawPrzyciskStartowy);

    private void PlanujOtwarcieZListy(string sciezka) =>
        Dispatcher.UIThread.Post(async () => await OtworzZListy(sciezka));

    private void OnUkryteEtykietyZmienione()
    {
        bool zmiana = !_wczytywanieProjektu;   // wczytywanie mogło się skończyć, zanim kolejka dojdzie do zadania
        // The flag is captured before posting and checked when the posted action runs. An
        // exception from the label refresh is swallowed, so the change flag is still set.
        Dispatcher.UIThread.Post(() =>
        {
            try { _mapa.OdswiezUkryteEtykiety(); } catch { }
            if (zmiana) _atrybutyPracyZmienione = true;
        });
    }

    private void PlanujKafelki() => Dispatcher.UIThread.Post(UstawKafelki);

    private void OnRozmiarKafelkow(object? a, SizeChangedEventArgs b) => OdswiezKafelki();

    private void OnBelkaPrawyPrzycisk(object? a, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Only a right-click while _belkaZWyborem is set is consumed. Other presses stay unhandled
        // and continue to other handlers.
        if (!_belkaZWyborem || !e.GetCurrentPoint(null).Properties.IsRightButtonPressed) return;
        e.Handled = true;
        WykazWarstwNaBelce();
    }

    private void OnZestawyReferencyjneZmienione(object? a, EventArgs b) => OdswiezMenuReferencyjne();

    private void OnStatusMapy(string s) => _status.Text = s;

    private void OnObiektReferencyjnyWybrany(ZestawReferencyjny z, ObiektGml o, Avalonia.Point a)
    {
        // Clearing the active object before the menu and title updates keeps them from offering
        // edits of the earlier object.
        _aktywny = null;
        AktualizujMenu();
        AktualizujTytul();
        _status.Text = $"Obiekt referencyjny: {o.NazwaKlasy} — zestaw „{z.Alias}”. " +
                       "Danych referencyjnych nie można zmieniać.";
    }

    private void OnEtykietaPrzesunieta(ObiektGml a)
    {
        _status.Text = "Etykieta przesunięta (prezentacja graficzna). Enter albo Esc kończy tryb.";
        AktualizujTytul();
    }

    private void OnAktywnyPunktZmieniony()
    {
        if (_okno is { IsVisible: true }) _okno.PodswietlPunkt(_mapa.AktywnyPunkt);
        if (_oknoFig is { IsVisible: true } f) f.PodswietlPunkt(_mapa.AktywnyPunkt);
    }

    private void OnSkalaZmieniona(double a) => OdswiezSkale();

    private void OnTrybMapyZmieniony()
    {
        if (_mapa.EtykietaObiekt is null && _mapa.ObracanyObiekt is null) ZamknijMigawkeEtykiet();   // tryb etykiet i obrotu trwa — migawka też
        PokazPasekRysowania();
    }

    private void OnDaneWlasneZmienione()
    {
        _mapa.OdswiezDaneWlasne();
        KolorDaneWlasne();
    }

    private void OnKontynuacjaWidoczna(bool wl)
    {
        this.FindControl<Button>("BtnKontOk")!.IsVisible = wl;
        this.FindControl<Button>("BtnKontAnuluj")!.IsVisible = wl;
    }

    private void OnGranicaWidoczna(bool wl)
    {
        this.FindControl<Button>("BtnGranicaOk")!.IsVisible = wl;
        this.FindControl<Button>("BtnGranicaAnuluj")!.IsVisible = wl;
        PokazPasekRysowania();
        AktualizujTytul();
    }

    // ---------- modal ----------

    private async Task<bool> PotwierdzZmianeObiektu(string tresc) =>
        await new OknoPotwierdzenie("Zmiana obiektu GML", tresc, "Zmień", "Anuluj").Pokaz(this);

    private async Task<int> WybierzSposob(string tytul, string tresc, string[] sposoby) =>
        await new OknoWybor(tytul, tresc, sposoby).Pokaz(this);

    private void OnMenuTworzOtwarte(object? a, RoutedEventArgs b) => OdswiezTworzNaWarstwie();

    private void OnFeaturaZaznaczona(WarstwaRobocza w, WorkFeature f)
    {
        // The active GML object is cleared because a work-layer feature is now selected. The
        // status hints depend on the feature: K appears only when MoznaKontynuowac allows it, and
        // point features get the H hint instead of the vertex keys. Any kind other than point or
        // line is shown as a polygon.
        _aktywny = null;
        AktualizujTytul();
        var rodz = f.Rodzaj switch { RodzajFeatury.Punkt => "punkt", RodzajFeatury.Linia => "linia", _ => "poligon" };
        _status.Text = $"Zaznaczono obiekt ({rodz}) w „{w.Nazwa}”. Edycja: „E”" +
            (MapView.MoznaKontynuowac(f) ? ", kontynuacja: „K”" : "") +
            (f.TypPunktowy ? ", wysokość: „H”" : ", punkty: Tab, M, I, H, Backspace") + ".";
        AktualizujMenu();
    }

    private void OnWlasciwoscOknaZmieniona(object? a, AvaloniaPropertyChangedEventArgs zm)
    {
        // pozycja/rozmiar okna na każdą zmianę — śledzenie przejścia do/z maksymalizacji
        if (zm.Property == TopLevel.ClientSizeProperty && WindowState == WindowState.Normal && !PelnyEkran(ClientSize.Width, ClientSize.Height))
            _ostatniZwykly = (ClientSize.Width, ClientSize.Height, Position.X, Position.Y);

        if (zm.Property != WindowStateProperty) return;

        // If the old value is not a WindowState, it is treated as Normal.
        var stary = zm.OldValue is WindowState s ? s : WindowState.Normal;
        var nowy  = WindowState;
        Dziennik.Diag($"Okno — stan {stary} → {nowy}, rozmiar {ClientSize.Width:0}×{ClientSize.Height:0}");

        // A size is stored only on a direct Normal to Maximized change. Maximizing from Minimized
        // keeps the earlier stored value.
        if (nowy == WindowState.Maximized && stary == WindowState.Normal)
        {
            _przedMaksymalizacja = _ostatniZwykly ?? (ClientSize.Width, ClientSize.Height, Position.X, Position.Y);
            Dziennik.Diag($"Okno — zapamiętano przed maksymalizacją: {_przedMaksymalizacja.Value.W:0}×{_przedMaksymalizacja.Value.H:0} " +
                          $"(źródło: {(_ostatniZwykly is null ? "ClientSize" : "śledzony rozmiar zwykły")})");
            return;
        }
        // Minimized, full-screen and other non-Normal states end here without restoring anything.
        if (nowy != WindowState.Normal) return;

        // powrót do stanu Normal — przywrócenie rozmiaru i pozycji sprzed maksymalizacji
        Dispatcher.UIThread.Post(() =>
        {
            // A difference over 2 px in either dimension triggers the restore. For example, stored
            // 1200×800 against a current 1201×800 is within tolerance, so the size is only saved.
            if (_przedMaksymalizacja is { } p &&
                (Math.Abs(ClientSize.Width - p.W) > 2 || Math.Abs(ClientSize.Height - p.H) > 2))
            {
                Width = p.W; Height = p.H;
                Position = new PixelPoint((int)p.X, (int)p.Y);
                Dziennik.Diag($"Okno — przywrócono {p.W:0}×{p.H:0} @ {p.X},{p.Y}");
                // After the explicit restore, a second posted step sets Width and Height back to
                // NaN so they stop pinning the window size. It then saves the new normal size.
                Dispatcher.UIThread.Post(() =>
                {
                    Width = double.NaN; Height = double.NaN;
                    ZapiszRozmiarZwykly();
                }, DispatcherPriority.Background);
            }
            else ZapiszRozmiarZwykly();
        }, DispatcherPriority.Background);
    }

    private void OnRysowanieZmienione()
    {
        PokazPasekRysowania();
        AktualizujMenu();
    }

    private void PlanujPrzerysowanie()
    {
        Dispatcher.UIThread.Post(() => { try { _mapa.Przerysuj(); } catch { /* zamkniecie */ } });
    }

    /// <summary>
    /// The steps run in order: the screens are logged, then the start file is loaded. The recovery
    /// check runs only when no project is active or the area is empty afterwards, and the backup
    /// timer starts last.
    /// </summary>
    private async void OnOknoOtwarte(object? a, EventArgs b)
    {
        ZapiszEkranyDoDziennika();
        await WczytajPlikStartowy();
        if (!_projektAktywny || _obszar.Pusty) await SprawdzKopieOdzyskiwania();
        UstawZegarKopii();
    }

    private void ZapamietajEtykiete(System.Xml.Linq.XElement el) => _migEtyk?.ZapamietajIstniejacy(el);

    /// <summary>Zbiera wszystkie kandydaty etykiet obiektu.</summary>
    private void ZbierzKandydatowEtykiet(ObiektGml obiekt, string opis, IReadOnlyList<EtykietaKartograficzna> zapisane,
                                         List<KandydatEtykiety> lista, ObiektGml? rodzic = null)
    {
        // najpierw etykiety zapamiętane (wiele na obiekt)
        if (zapisane.Count > 0)
        {
            // With several saved labels, each description gets a position suffix. For three
            // labels, "opis" becomes "opis (1/3)", "opis (2/3)" and "opis (3/3)". A single saved
            // label keeps the plain description, and no default candidate is added.
            for (int i = 0; i < zapisane.Count; i++)
            {
                var e = zapisane[i];
                var opisu = zapisane.Count > 1 ? $"{opis} ({i + 1}/{zapisane.Count})" : opis;
                lista.Add(new KandydatEtykiety(obiekt, opisu, e, e.Punkt, e.KatRad));
            }
            return;
        }
        if (!MaCoPokazac(obiekt)) return;
        var opisy = _katMapy?.Opisy ?? new ParametryOpisow();
        var def = BudowniczyOpisow.Dopasuj(_katMapy, obiekt);
        var (punkt, kat, _) = BudowniczyOpisow.PolozenieDomyslne(obiekt, def, opisy);
        // For classes that opisy.Nosnik accepts, the element's own coordinate replaces the default
        // position when one is found.
        if (opisy.Nosnik(obiekt.NazwaKlasy))
        {
            var srodek = ParserGeometrii.PunktWspolrzedna(obiekt.Element);
            if (srodek != null) punkt = srodek;
        }
        // Without a position, the object gets no candidate.
        if (punkt == null) return;
        // Rotation follows the parent's axis only when the option is on and the parent class name
        // contains "Przewod". Otherwise the default angle stays.
        if (rodzic != null && opisy.ObrotWzdluzPrzewodu &&
            rodzic.NazwaKlasy.Contains("Przewod", StringComparison.Ordinal))
        {
            var osiowy = OpisyMapy.KierunekOsi(rodzic.Element, punkt.Value);
            if (osiowy != null) kat = osiowy.Value;
        }
        lista.Add(new KandydatEtykiety(obiekt, opis, null, punkt.Value, kat));
    }

    /// <summary>
    /// Returns 0 when the element is null. IXmlLineInfo also reports 0 when the XML was loaded
    /// without line info.
    /// </summary>
    internal static int Linia(System.Xml.Linq.XElement? el) =>
        el == null ? 0 : ((System.Xml.IXmlLineInfo)el).LineNumber;

    private async void OnZarzadzajSkladnikami(object? a, RoutedEventArgs b) => await ZarzadzajSkladnikami();
    /// <summary>
    /// Składa punkty figury ze wszystkich jej fragmentów.
    /// </summary>
    private static void ZbierzPunktyFigury(WorkFeature f, List<WorkFeature> punkty)
    {
        // A composite feature adds points only through its components, recursing to any depth. Its
        // own point flag is not checked, and non-point leaves are skipped.
        if (f.Skladowe is { } sk) { foreach (var s in sk) ZbierzPunktyFigury(s, punkty); return; }
        if (f.TypPunktowy) punkty.Add(f);
    }
    internal static OknoDokumentyProjektu.PrzyciskDodania PrzyciskDodania(string etykieta, Func<Task<bool>> akcja) =>
        new(etykieta, akcja);

    /// <summary>
    /// The ampersand is replaced first so the entities added by the later replacements are not
    /// escaped a second time.
    /// </summary>
    internal static string KodujAtrybutXml(string s) =>
        s.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;");

    internal static bool CzyPdf(byte[] b) =>
        b is
        {
            // The length test guards the four index reads that follow.
            Length: > 4
        }
        && b[0] == 0x25 && b[1] == 0x50 && b[2] == 0x44 && b[3] == 0x46; // %PDF
    /// <summary>
    /// Known roles get fixed names. Other roles fall through this chain: the section document name
    /// in lower case, then the EGiB extract name, then the role text itself. An empty role falls
    /// back to the entry's extension in upper case without the dot, and finally to "dokument". For
    /// example, an empty role with entry "scan.tif" gives "TIF".
    /// </summary>
    internal static string OpisRoli(string rola, string wpis) => rola switch
    {
        "raster" => CzyWpisRastra(wpis, rola) ? "podkład rastrowy" : "georeferencja podkładu",
        RolaZgloszenie => "zgłoszenie pracy geodezyjnej",
        RolaWykazMaterialow => "wykaz materiałów zasobu",
        RolaWydrukMapy => "mapa porównania z terenem",
        RolaMaterialZasobu => "materiał zasobu",
        RolaOperatuGotowego => "złożony operat techniczny",
        _ => SekcjeOperatu.PoRoli(rola) is { } sek ? sek.NazwaDokumentu.ToLowerInvariant()
            : (RolaWypisu(rola) ? "wypis z EGiB"
            : (rola is { Length: > 0 } ? rola : Path.GetExtension(wpis).TrimStart('.').ToUpperInvariant() is { Length: > 0 } roz ? roz : "dokument")),
    };
    internal static bool CzyRolaOperatowa(string rola) =>
        rola == "raster" || rola == RolaOperatuGotowego || SekcjeOperatu.PoRoli(rola) is not null;

    /// <summary>
    /// The section lookup arm comes first, so a role known to SekcjeOperatu takes its section group
    /// and number even if it also equals one of the constants below. The numbers run 1 to 4 for
    /// materials, 10 for extracts, 20 or 21 for rasters, 60 for the finished survey record and 90
    /// for the rest.
    /// </summary>
    internal static (string Grupa, int Numer) GrupaRoli(string rola, string wpis) => rola switch
    {
        _ when SekcjeOperatu.PoRoli(rola) is { } sekcja => (sekcja.Nazwa, SekcjeOperatu.NumerGrupy(sekcja)),
        RolaZgloszenie => (GrupaMaterialy, 1),
        RolaWykazMaterialow => (GrupaMaterialy, 2),
        RolaWydrukMapy => (GrupaMaterialy, 3),
        RolaMaterialZasobu => (GrupaMaterialy, 4),
        _ when RolaWypisu(rola) => ("Wypisy z EGiB", 10),
        "raster" => ("Podkłady rastrowe", CzyWpisRastra(wpis, rola) ? 20 : 21),
        RolaOperatuGotowego => (GrupaOperatu, 60),
        _ => ("Pozostałe dokumenty", 90),
    };

    // ---------- atrybuty obiektu dla prezentacji graficznej ----------

    /// <summary>Wartość wskazanego elementu atrybutu bez oglądania XML w etykiecie.</summary>
    internal static string WartoscElementu(ObiektGml o, string nazwa) =>
        o.Element.Descendants().FirstOrDefault(e => e.Name.LocalName == nazwa)?.Value.Trim() ?? "";

    /// <summary>Numer fragmentu od prefiksu pola: „0000000005.9001” → „9001”.</summary>
    internal static string NumerDzialki(ObiektGml o)
    {
        // Only direct child elements are searched. When there is no idDzialki child, the GML id is
        // used.
        var id = o.Element.Elements().FirstOrDefault(e => e.Name.LocalName == "idDzialki")?.Value.Trim() ?? o.GmlId;
        // For "0000000005.9001" the last dot is at index 10, so the slice starts at 11 and gives
        // "9001". Without a dot, LastIndexOf returns -1 and the whole id is kept.
        return id[(id.LastIndexOf('.') + 1)..];
    }

    // ============================================================
    // ================ WRZUCANIE PLIKÓW (DnD) ===================
    // ============================================================

    private async void OnUpuszczenie(object? a, DragEventArgs e)
    {
        e.Handled = true;
        // Entries without a local path, such as non-file storage items, are dropped before any
        // routing.
        var sciezki = e.Data.GetFiles()?.Select(f => f.TryGetLocalPath())
                                        .Where(x => !string.IsNullOrEmpty(x))
                                        .Select(x => x!).ToList();
        if (sciezki is null || sciezki.Count == 0) return;

        // Only the first project file is opened. Any other dropped files are ignored in that case.
        var proj = sciezki.FirstOrDefault(x => x.EndsWith(".sgp", StringComparison.OrdinalIgnoreCase));
        if (proj != null)
        {
            if (await MoznaPorzucicProjekt("Bieżący projekt zostanie zamknięty.")) await WczytajProjekt(proj);
            return;
        }
        // archiwum ZIP z ośrodka — otwórz jako projekt
        var zip = sciezki.FirstOrDefault(x => x.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));
        if (zip != null)
        {
            if (await MoznaPorzucicProjekt("Bieżący projekt zostanie zamknięty.")) await OtworzZZipJakoProjekt(zip);
            return;
        }

        // tryb podglądu: samo otwarcie pliku — bez projektu, bez pytania o zapis
        if (_tylkoPodglad)
        {
            var pliki = sciezki.Where(x => x.EndsWith(".gml", StringComparison.OrdinalIgnoreCase)
                                        || x.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)).ToList();
            if (pliki.Count > 0) await OtworzPodglad(pliki);
            return;
        }

        if (!_projektAktywny)
        {
            _status.Text = "Najpierw utwórz lub otwórz projekt (Plik → Nowy / Otwórz projekt).";
            return;
        }

        var gmlePliki = sciezki.Where(x => x.EndsWith(".gml", StringComparison.OrdinalIgnoreCase)
                                        || x.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)).ToList();
        if (gmlePliki.Count == 0)
        {
            _status.Text = "Przeciągnij pliki GML, projekt .sgp albo archiwum ZIP z ośrodka.";
            return;
        }

        // With an empty area, an empty work layer and no saved project path, the files open in
        // preview mode instead of being loaded into a project. This happens only when none of them
        // passes CzyPzgik, which is checked off the UI thread.
        bool oszczedz = _obszar.Pusty && _obszar.Robocza.Puste && _sciezkaProjektu == null;
        if (oszczedz) oszczedz = !await Task.Run(() => gmlePliki.Any(CzyPzgik));
        if (oszczedz) { await OtworzPodglad(gmlePliki); return; }

        PostepStart();
        int dodane = 0;
        // Files load one after another, and the counter counts only successful loads for the
        // status message.
        foreach (var p in gmlePliki)
        {
            if (await WczytajPlikAsync(p)) dodane++;
        }
        PostepStop();
        _status.Text = $"Wczytano baz: {dodane}. Baz w obszarze: {_obszar.LiczbaBaz}.";
        AktualizujMenu();
    }

    /// <summary>Sprawdza czy usługa publikuje przynajmniej jedną z nazw warstw.</summary>
    internal static bool UslugaMaWarstwe(WmsUsluga u, params string[] nazwy) =>
        u.Warstwy.Any(l => nazwy.Any(n => l.Nazwa.Equals(n, StringComparison.OrdinalIgnoreCase)));

    private void OnPokazKosz(object? a, RoutedEventArgs b)
    {
        OdswiezKosz();
        // The trash view is switched on only if hidden, so repeated use never toggles it off.
        if (!_mapa.KoszWidoczny) _mapa.UstawKosz(true);
        KolorKosz();
    }

    private async void OnKolorKosza(object? a, RoutedEventArgs b)
    {
        var okno = new OknoKolor(Ustawienia.KolorUsunietych, false, false);
        // Cancelling the dialog leaves the setting, the map and the layer styles unchanged.
        if (!await okno.Pokaz(this)) return;
        Ustawienia.UstawKolorUsunietych(okno.Kolor);
        _mapa.KolorUsunietych = Ustawienia.KolorUsunietych;
        // The chosen colour is written to the point, line, outline and fill of every trash layer.
        // The map is then refreshed once.
        foreach (var w in WarstwyKosza())
        {
            w.Styl.Punkt.KolorArgb = okno.Kolor;
            w.Styl.Linia.KolorArgb = okno.Kolor;
            w.Styl.Powierzchnia.Obrys.KolorArgb = okno.Kolor;
            w.Styl.Powierzchnia.KolorWypelnienia = okno.Kolor;
        }
        _mapa.OdswiezDaneWlasne();
    }

    private async void OnNowaWarstwaRysunkowa(object? a, RoutedEventArgs e)
    {
        e.Handled = true;
        // The main menu is closed before awaiting the layer dialog.
        this.FindControl<Avalonia.Controls.Menu>("MenuGlowne")?.Close();
        await NowaWarstwaRysunkowa(true);
    }

    private void OnFokusMapy(object? a, EventArgs b) => _mapa.Focus();

    /// <summary>
    /// Every character of the BezOgonkow result that is not a letter or digit becomes '-', and
    /// leading and trailing dashes are trimmed. If BezOgonkow returns "a b!", the result is "a-b".
    /// </summary>
    internal static string NazwaBezZnakow(string t) =>
        new string(BezOgonkow(t).Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');

    /// <summary>
    /// The prefix test is ordinal, so it matches the exact characters only.
    /// </summary>
    internal static bool CzyZastepczy(string w) => w.StartsWith("<<", StringComparison.Ordinal);
}
