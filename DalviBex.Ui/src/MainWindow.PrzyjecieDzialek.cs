/*
 * Accepts projected parcels drawn inside a parent parcel, and adds points by rectangular offset
 * from a measuring line or polyline or by shifting the last drawn segment sideways.
 * PrzyjmijDzialkiProjektowane gathers candidate features, validates them with
 * PrzyjecieDzialek.Sprawdz, works out areas and suggested numbers, and shows a confirmation dialog
 * before changing anything. Only after confirmation does it call _obszar.ZapamietajRobocza, insert
 * shared points into the parent's outline, rewrite the accepted features and add new boundary
 * markers. The offset commands pass a callback into the dialog, so points are inserted while it
 * stays open, and a summary is written once it closes.
 */
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;
using DalviBex.Rdzen;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using static DalviBex.Ui.Widzety;

namespace DalviBex.Ui;

public partial class MainWindow : Window
{
    /// Przyjęcie działek projektowanych leżących wewnątrz macierzystej: sprawdzenie,
    /// numery, pola, wstawienie punktów w obrys i nowe graniczniki.
    private async Task PrzyjmijDzialkiProjektowane(WorkFeature macierzysta, WarstwaRobocza w,
        List<Wspolrzedna> obrys, DaneDzialkiDzielonej dane, ParametryPodzialu par)
    {
        // Parsing and formatting use the invariant culture, so the decimal separator is a dot
        // whatever the system locale is.
        var invariant = CultureInfo.InvariantCulture;

        // Kandydaci: obiekty działek wewnątrz macierzystej, poza jej własnymi składowymi.
        var skladoweMac = macierzysta.Skladowe ?? new();
        // A candidate is either a parcel recognised by CzyDzialkaEwid or a closed contour with the
        // projected-boundary code and at least three vertices. It must also lie inside the parent
        // and not be one of the parent's own components. A null Skladowe becomes an empty list, so
        // Contains is then false.
        var kandydaci = w.Featury.Where(x =>
            (CzyDzialkaEwid(x)
             || (x.Kod == "granica wewnetrzna projektowana" && x.ConturJest && x.Punkty.Count > 2))
            && CzyWnetrze(macierzysta, x)
            && !skladoweMac.Contains(x)).ToList();
        // The rings and descriptions share their indices with kandydaci, and the indices that
        // Sprawdz returns in wyb.Wybrane point back into all three lists.
        var pierscienie = kandydaci.Select(x => (IReadOnlyList<Wspolrzedna>)ObrysDoPodzialu(x)).ToList();
        var opisy = kandydaci.Select((x, i) =>
        {
            var tekst = x.TekstOpisu();
            // Unnamed candidates get a 1-based fallback label, so the third unnamed candidate
            // reads "nr 3 (bez numeru)".
            return string.IsNullOrEmpty(tekst) ? $"nr {i + 1} (bez numeru)" : tekst;
        }).ToList();
        var gmlIdMac = macierzysta.Atrybuty?.GetValueOrDefault("gmlId");
        // The parent's copy comes from its GML first, then by its gmlId attribute when that is not
        // blank, and otherwise is null.
        var kopiaMacierzystej = MacierzystaZGml(macierzysta)
                                ?? (string.IsNullOrWhiteSpace(gmlIdMac) ? null : DzialkaGmlKopii(gmlIdMac));
        var obrysMac = kopiaMacierzystej is null
            ? null
            : ParserGeometrii.Wspolrzedne(kopiaMacierzystej.Element).ToList();
        // An empty parent outline is passed as null, the same as having no copy at all.
        var wyb = PrzyjecieDzialek.Sprawdz(obrys, pierscienie, opisy,
            obrysMac is { Count: > 0 } ? obrysMac : null);
        // Any error stops the method before the layer is touched. The dialog lists every error,
        // while the status bar shows only the first.
        if (wyb.Bledy.Count > 0)
        {
            Dzwiek.Blad();
            _ = OknoKomunikat.Pokaz(this, "Przyjęcie działek projektowanych — odmowa",
                "Działek nie przyjęto, nic nie zmieniono:\n\n• " + string.Join("\n• ", wyb.Bledy));
            _status.Text = "Przyjęcie działek projektowanych — odmowa: " + wyb.Bledy[0];
            return;
        }
        // The order of nowe follows wyb.Wybrane, and powierzchnie, numery and polaHa are later
        // indexed in step with it by i.
        var nowe = wyb.Wybrane.Select(i => kandydaci[i]).ToList();

        // Pole ewidencyjne: wpisane w oknie albo — gdy zostawione puste — wyliczone z powierzchni.
        var numerMac = dane.Numer ?? macierzysta.TekstOpisu();
        // When reduction is off the factor is 1, so the areas are the raw planar ones.
        var wRed = par.Redukcja ? MiaryGeometrii.WspolczynnikRedukcji(obrys) : 1;

        var powierzchnie = wyb.Wybrane.Select(i =>
            MiaryGeometrii.Powierzchnia(pierscienie[i]) * wRed)
            .ToList();

        // Liczba miejsc po przecinku pól — z dokładności reprezentacji pola w kopii macierzystej.
        var skrot    = kopiaMacierzystej?.Element.Descendants()
                           .FirstOrDefault(e => e.Name.LocalName == "dokladnoscReprezentacjiPola")?.Value;
        // The number of decimals sets the area format, for example 4 decimals give "0.0000".
        var miejsca  = KlasouzytkiDzialki.MiejscaDlaDokladnosci(skrot);
        var format   = "0." + new string('0', miejsca);
        // A typed area counts only if it parses as a positive number. Commas become dots, so
        // "1,2345" is read as 1.2345, and a null input parses as empty and fails. Otherwise the
        // area comes from PoleEwidencyjneMacierzystej, given the summed computed areas.
        var poleMac  = double.TryParse((dane.PoleEwidencyjneHa ?? "").Replace(',', '.'),
                           NumberStyles.Float, invariant, out var wp) && wp > 0 ? wp
                       : PoleEwidencyjneMacierzystej(kopiaMacierzystej, powierzchnie.Sum());
        // The parent's recorded area is split among the new parcels at the same number of decimals
        // that the dialog and attributes use.
        var poleEwidencyjne = RozdzielPoleEwidencyjne(powierzchnie, poleMac, miejsca);
        var domyslne = PodzialDzialki.Numery(numerMac, nowe.Count, par.Numery);
        var opisySug = nowe.Select((_, i) => domyslne[i]).ToList();

        // Okno pokazuje się przed jakąkolwiek zmianą.
        var okno = new OknoPrzyjeciaDzialek(dane, par.Redukcja, opisySug, powierzchnie,
            poleEwidencyjne, miejsca, poleMac);
        // A cancelled dialog returns here, before ZapamietajRobocza or any edit.
        if (!await okno.Pokaz(this))
        {
            _status.Text = "Przyjęcie działek projektowanych anulowane — nic nie zmieniono.";
            return;
        }

        // Numbers and areas from the dialog replace the suggestions, and both lists are indexed in
        // parallel with nowe.
        var numery = okno.Numery;
        var polaHa = okno.PolaHa;

        // This is called once, after confirmation and before the first change to the layer.
        _obszar.ZapamietajRobocza(false);

        // Punkty nowych działek leżące na obwodzie macierzystej wstawiamy w jej obrys.
        var celMac = macierzysta.Grupa
            ? macierzysta.Skladowe?.FirstOrDefault(sk => sk.TypPowierzchniowy)
            : macierzysta;
        if (celMac?.Pierscienie is { Count: > 0 })
        {
            // Only the first ring receives the new perimeter points.
            var pier = celMac.Pierscienie[0];
            // GML: LinearRing zamknięty — pierścień też trzyma powtórzony punkt startowy.
            // Wpuszczanie w taki pierścień: wyrzucam powtórzenie, wstawiam punkty i domykam.
            var domkniety = pier.Count >= 2
                && Math.Abs(pier[0].X - pier[^1].X) < 1e-9 && Math.Abs(pier[0].Y - pier[^1].Y) < 1e-9;
            // The closing duplicate is dropped before insertion and restored afterwards, so
            // A,B,C,D,A becomes A,B,C,D, gets the new points, then has A appended again.
            var obZew = domkniety ? pier.Take(pier.Count - 1).ToList() : new List<Wspolrzedna>(pier);
            foreach (var v in wyb.NaObwod)
                PrzyjecieDzialek.WstawNaObrys(obZew, v);
            if (domkniety) obZew.Add(obZew[0]);
            // The rebuilt list replaces the ring in place.
            celMac.Pierscienie[0] = obZew;
        }

        for (int i = 0; i < nowe.Count; i++)
        {
            var f = nowe[i];
            f.Kod = "działka projektowana";
            f.Numer = numery[i];
            // Attributes a feature already has are kept, and only the keys below are overwritten.
            f.Atrybuty ??= new();
            f.Atrybuty["etykieta"]      = numery[i];
            f.Atrybuty["opis"]          = $"działka projektowana z podziału {numerMac ?? "—"}";
            // The computed area always uses two decimals, while the recorded area uses the format
            // derived from miejsca.
            f.Atrybuty["poleObliczone"] = powierzchnie[i].ToString("0.00", invariant);
            f.Atrybuty["poleEwidencyjne"] = polaHa[i].ToString(format, invariant);
            // zDzialki prefers the parent's gmlId attribute, then the copy's GmlId, and is left
            // unset when neither exists.
            if (!string.IsNullOrWhiteSpace(gmlIdMac))
                f.Atrybuty["zDzialki"] = gmlIdMac!;
            else if (kopiaMacierzystej is not null)
                f.Atrybuty["zDzialki"] = kopiaMacierzystej.GmlId;
        }

        RozliczUzytkiDzialek(nowe, kopiaMacierzystej);

        // Istniejące numery graniczników projektowanych — żeby nowe dostały najbliższą
        // wolną literę.
        var istniejace = w.Featury.Where(x =>
            x.Rodzaj == RodzajFeatury.Punkt && x.Kod == "granicznik projektowany" && x.Punkty.Count > 0).ToList();
        // Markers without a number are recorded as an empty string, and matching is ordinal, so it
        // is case-sensitive.
        var zajete = new HashSet<string>(istniejace.Select(x => x.Numer ?? ""), StringComparer.Ordinal);
        int nextLit = 0, dodanoGr = 0;

        foreach (var p in wyb.NowePunkty)
        {
            // A point within 0.005 on both axes of a marker that existed before this loop is
            // skipped and gets no number.
            var duplikat = istniejace.Any(x => Math.Abs(x.Punkty[0].X - p.X) < 0.005 && Math.Abs(x.Punkty[0].Y - p.Y) < 0.005);
            if (duplikat) continue;

            string numPunktu;
            // nextLit keeps rising across points and skips taken letters, so if Litera(0) and
            // Litera(1) are taken the first new marker gets Litera(2).
            do { numPunktu = PodzialDzialki.Litera(nextLit++); } while (zajete.Contains(numPunktu));
            zajete.Add(numPunktu);

            var f = WorkFeature.Punkt(p);
            f.Numer = numPunktu;
            f.Kod = "granicznik projektowany";
            f.Atrybuty = new() { ["etykieta"] = numPunktu };
            w.Featury.Add(f);
            dodanoGr++;
        }

        // The map, colours and menu are refreshed once, after every change has been made.
        _mapa.OdswiezDaneWlasne();
        KolorDaneWlasne();
        AktualizujMenu();
        // The reported total is rounded to miejsca decimals before formatting, to match the
        // per-parcel values.
        _status.Text = $"Przyjęto {nowe.Count} działek: {string.Join(", ", numery)}. " +
                       $"Suma pól ewidencyjnych {Math.Round(polaHa.Sum(), miejsca).ToString(format, invariant)} ha; " +
                       $"wstawiono w obrys punktów: {wyb.NaObwod.Count}, nowych graniczników: {dodanoGr}.";
    }

    /// Domiar prostokątny od wskazanej linii pomiarowej.
    private async Task DodajZeWspolrzednych()
    {
        var lin = LiniaPomiarowa();
        // With no measuring line, base picking starts only while a multi-point object is being
        // drawn. Otherwise the user just gets a message, and either way the method ends.
        if (lin is null)
        {
            if (_mapa.RysujeWielopunktowy)
                _mapa.ZacznijWskazywanieBazy(CelBazy.Domiar);
            else
                _status.Text = "Domiar „z ręki” działa w trakcie tworzenia obiektu — punkt ma dokąd trafić.";
            return;
        }
        lin = LiniaPomiarowa();
        if (lin is null) return;
        if (!JestGdzieRysowac()) return;
        // The length used for computing may come from the line's description (zOpisu), while
        // surowa is the coordinate length, for example p1 (0,0) and p2 (3,4) give 5.
        var (dlugosc, zOpisu) = DomiarProstokatny.DlugoscDoRachunku(lin.Value.p1, lin.Value.p2, lin.Value.obiekt.TekstOpisu());
        var surowa = Math.Sqrt((lin.Value.p2.X - lin.Value.p1.X) * (lin.Value.p2.X - lin.Value.p1.X)
                             + (lin.Value.p2.Y - lin.Value.p1.Y) * (lin.Value.p2.Y - lin.Value.p1.Y));
        // A zero or negative length stops the command before the dialog opens.
        if (dlugosc <= 0) { _status.Text = "Linia pomiarowa ma zerową długość."; Dzwiek.Blad(); return; }
        int dodane = 0;
        var okno = new OknoPunktZDomiaru($"Linia pomiarowa z warstwy „{lin.Value.warstwa.Nazwa}”.",
            dlugosc, surowa, zOpisu, true, true)
        {
            Odloz = (odleglosc, offset, naOs) =>
            {
                var p = DomiarProstokatny.Punkt(lin.Value.p1.X, lin.Value.p1.Y, lin.Value.p2.X, lin.Value.p2.Y, odleglosc, offset);
                // A non-negative offset is described as "w prawo", a negative one as "w lewo".
                WstawPunktOdDomiaru(p, $"od linii pomiarowej (warstwa „{lin.Value.warstwa.Nazwa}”): o {odleglosc:0.###} m od początku, odsunięty o {offset:0.###} m {(offset >= 0 ? "w prawo" : "w lewo")}");
                dodane++;
                return $"odłożono punkt: X={Formatowanie.Wsp(p.X)}, Y={Formatowanie.Wsp(p.Y)}";
            },
        };
        await okno.Pokaz(this);
        // The summary is written only after the dialog closes and counts every point inserted
        // through the callback.
        _status.Text = dodane == 0 ? "Domiar prostokątny — nie dodano punktów."
                                   : $"Domiar prostokątny: dodano {Polszczyzna.DoMowy(dodane, "punkt", "punkty", "punktów", Rodzaj.Nijaki)}.";
        _mapa.Focus();
    }

    /// Domiar od wskazanej łamanej pomiarowej.
    private async Task DodajPunktZLamanejPomiarowej()
    {
        var lam = LamanaPomiarowa();
        if (lam is null)
        {
            _status.Text = "Najpierw wskaż łamaną pomiarową (Ctrl + lewy klik) — linię o więcej niż dwóch punktach.";
            return;
        }
        if (!JestGdzieRysowac()) return;
        // As for a straight line, the length can come from the description, while surowa is the
        // polyline's length measured from its coordinates.
        var (dlugosc, zOpisu) = DomiarOdLamanej.DlugoscDoRachunku(lam.Value.pkty, lam.Value.obiekt.TekstOpisu());
        var surowa = DomiarOdLamanej.DlugoscZeWspolrzednych(lam.Value.pkty);
        if (dlugosc <= 0) { _status.Text = "Łamana pomiarowa ma zerową długość."; Dzwiek.Blad(); return; }
        int dodane = 0;
        var okno = new OknoPunktZDomiaru(
            $"Łamana pomiarowa z warstwy „{lam.Value.warstwa.Nazwa}” — {lam.Value.pkty.Count - 1} boków.",
            dlugosc, surowa, zOpisu, true, true)
        {
            Odloz = (odleglosc, offset, _) =>
            {
                // Punkt returns the zero-based side the point falls on, which is reported 1-based.
                var (p, bok) = DomiarOdLamanej.Punkt(lam.Value.pkty, odleglosc, offset);
                WstawPunktOdDomiaru(p, $"od łamanej pomiarowej (warstwa „{lam.Value.warstwa.Nazwa}”): {bok + 1}. bok, o {odleglosc:0.###} m od jej początku, odsunięty o {offset:0.###} m {(offset >= 0 ? "w prawo" : "w lewo")}");
                dodane++;
                return $"odłożono punkt: X={Formatowanie.Wsp(p.X)}, Y={Formatowanie.Wsp(p.Y)}";
            },
        };
        await okno.Pokaz(this);
        _status.Text = dodane == 0 ? "Domiar od łamanej — nie dodano punktów."
                                   : $"Domiar od łamanej: dodano {Polszczyzna.DoMowy(dodane, "punkt", "punkty", "punktów", Rodzaj.Nijaki)}.";
        _mapa.Focus();
    }

    private async Task PrzesunOdsuniety()
    {
        // A null value means there is no last segment, meaning fewer than two points have been
        // placed.
        var dl = _mapa.OstatniOdcinekRys;
        if (dl is null)
        {
            _status.Text = "Przesunięcie potrzebuje ostatniego odcinka — postaw najpierw co najmniej dwa punkty.";
            return;
        }
        // The dialog is pre-filled with the previous offset, and its result is null when
        // cancelled.
        var wynik = await new OknoDlugosc("Przesuń odcinek", "O ile odsunąć [m]:",
            $"Ostatni odcinek ({dl.Value:0.000} m) odsunie się równolegle, a jego końce połączą się " +
            "z nowym przebiegiem dwiema prostopadłymi wstawkami. Dodatnia wartość odsuwa w prawo " +
            "od kierunku, w którym prowadzisz obiekt, ujemna w lewo.",
            _ostatnieOdsuniecie).Pokaz(this);
        if (wynik is not { } odsuniecie) return;
        // The chosen offset is remembered before the shift, even if the shift then fails.
        _ostatnieOdsuniecie = odsuniecie;
        var (ok, msg) = _mapa.PrzesunOstatniOdcinek(odsuniecie);
        // On failure the map's message still replaces the status, and a sound signals the error.
        if (!ok) Dzwiek.Blad();
        _status.Text = msg;
        _mapa.Focus();
    }
}
