/*
 * Splits and merges cadastral parcels on working layers and carries the result into the EGiB GML
 * and into land-change schedules. A split starts in PokazKreatorPodzialu and goes to
 * RozpocznijPodzial, which shows the parameter dialog. From there it either accepts designed
 * parcels directly or waits for a direction picked on the map and runs PodzielDzialke.
 * DodajGranice places the boundary lines and markers, and UtworzDzialki with RozliczUzytkiDzialek
 * builds the parcels with their areas and land uses. WstawPodzialDoGml and OnBlokPolaczDzialki
 * write or prepare results, and CiagWykazu turns them into a PDF schedule. State is shared through
 * _podzial, _numeryPodzialu, _wznowPodzial, _obszar and _mapa.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Podział i łączenie działek na warstwach roboczych: kreator podziału (parametry, kierunek, pętla granic,
/// podsumowanie), działki projektowane z polami i użytkami, połączenie działek bloku, wstawienie wyniku do GML
/// i wykazy zmian gruntowych projektu.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Features are told apart only by exact equality with these Kod strings, in DzialkiZPodzialu,
    /// DodajGranice, DzialkiProjektuWarstwy and the schedule code, so changing a value detaches
    /// features that already carry the old one.
    /// </summary>
    private const string KodDzialkiProjektowanej = "działka projektowana";
    private const string KodGranicznika = "granicznik projektowany";
    private const string KodGranicy = "granica projektowana";

    /// <summary>Trwający podział działki (stan pętli podziału); null — podziału nie ma.</summary>
    private PrzebiegPodzialu? _podzial;

    // ---------- działka dzielona i jej odpowiednik w GML ----------

    /// <summary>Obrys figury powierzchniowej (albo pierwszej części powierzchniowej grupy) bez punktu domykającego;
    /// null, gdy figura nie ma obrysu.</summary>
    private static List<Wspolrzedna>? ObrysDoPodzialu(WorkFeature x)
    {
        // For a group the first surface component is taken and any further surface components are
        // ignored; a group with null Skladowe gives null here.
        var f = x.Grupa ? x.Skladowe?.FirstOrDefault(s => s.TypPowierzchniowy) : x;
        // Only ring 0, the outer ring, is used; holes play no part in the division outline.
        if (f is not { TypPowierzchniowy: true } || f.Pierscienie.Count == 0) return null;
        // The ring is copied first, so removing the closing point below does not alter the
        // feature's own ring.
        var r = new List<Wspolrzedna>(f.Pierscienie[0]);
        // A closing point within 1e-9 of the first is dropped, e.g. A,B,C,A becomes A,B,C.
        if (r.Count > 1 && r[0].Blisko(r[^1], 1e-9)) r.RemoveAt(r.Count - 1);
        // Fewer than three remaining vertices counts as having no outline.
        return r.Count >= 3 ? r : null;
    }

    /// <summary>Czy figura to działka (projektowana albo kopia działki ewidencyjnej).</summary>
    private static bool CzyDzialkaEwid(WorkFeature x) => x.TypPowierzchniowy
        && (x.Kod == KodDzialkiProjektowanej || x.Atrybuty?.GetValueOrDefault("klasa") == "EGB_DzialkaEwidencyjna"
            || x.Kod?.Contains("działka", StringComparison.OrdinalIgnoreCase) == true);

    /// <summary>Czy figura <paramref name="x"/> leży wewnątrz działki dzielonej (wierzchołki w obrysie albo na nim).</summary>
    private static bool CzyWnetrze(WorkFeature macierzysta, WorkFeature x)
    {
        // The parent itself, or either figure without a usable outline, is never treated as
        // interior.
        if (ReferenceEquals(x, macierzysta) || ObrysDoPodzialu(macierzysta) is not { } m || ObrysDoPodzialu(x) is not { } r) return false;
        // Each vertex of x passes if it lies within PrzyjecieDzialek.Tolerancja of the parent
        // outline or strictly inside it; only vertices are tested, not the edges between them.
        return r.All(p => PrzyjecieDzialek.OdlegloscOdObrysu(m, p) <= PrzyjecieDzialek.Tolerancja || Wewnatrz(m, p));
        static bool Wewnatrz(List<Wspolrzedna> o, Wspolrzedna p)
        {
            // Even-odd ray test toward +X: every outline edge crossed to the right of p toggles w.
            bool w = false;
            for (int i = 0, j = o.Count - 1; i < o.Count; j = i++)
                if ((o[i].Y > p.Y) != (o[j].Y > p.Y) && p.X < (o[j].X - o[i].X) * (p.Y - o[i].Y) / (o[j].Y - o[i].Y) + o[i].X) w = !w;
            return w;
        }
    }

    /// <summary>Bieżąca działka GML, której kopią jest figura (atrybut gmlId albo gml:id figury); null — figura nie pochodzi z GML.</summary>
    private ObiektGml? MacierzystaZGml(WorkFeature f)
    {
        // A non-empty gmlId attribute wins over the feature's own GmlId.
        var id = f.Atrybuty?.GetValueOrDefault("gmlId") is { Length: > 0 } a ? a : f.GmlId;
        // No id, or no EGiB session loaded, means the figure is not tied to GML.
        if (string.IsNullOrWhiteSpace(id) || _obszar.Sesja(Baza.EGiB) is not { } sesja) return null;
        var o = sesja.Graf.Znajdz(id);
        // Only EGB_DzialkaEwidencyjna objects qualify; any other class found under the id gives
        // null.
        if (o is not { NazwaKlasy: "EGB_DzialkaEwidencyjna" }) return null;
        // If the found version is no longer active, the active version with the same identity is
        // returned instead, which may be null.
        return o.Aktywny ? o : sesja.Aktywna(o.Tozsamosc);
    }

    /// <summary>Działka GML o danym gml:id — także wersja zamknięta (np. po wstawieniu podziału).</summary>
    private ObiektGml? DzialkaGmlKopii(string gmlId)
        => _obszar.Sesja(Baza.EGiB)?.Graf.Znajdz(gmlId) is { NazwaKlasy: "EGB_DzialkaEwidencyjna" } o ? o : null;

    /// <summary>Działki projektowane (ze wszystkich warstw) powstałe z działki o danym gml:id.</summary>
    private List<WorkFeature> DzialkiZPodzialu(string gmlIdMacierzystej) => _obszar.Robocza.Warstwy
        .SelectMany(w => w.Featury)
        .Where(x => x.Kod == KodDzialkiProjektowanej && x.Atrybuty?.GetValueOrDefault("zDzialki") == gmlIdMacierzystej)
        .ToList();

    private bool MaDzialkiZPodzialu(string gmlIdMacierzystej) => DzialkiZPodzialu(gmlIdMacierzystej).Count > 0;

    /// <summary>Pole ewidencyjne [ha] działki macierzystej; bez niego — suma pól [m²] w hektarach.</summary>
    private static double PoleEwidencyjneMacierzystej(ObiektGml? macierzysta, double sumaPol)
    {
        // A decimal comma is turned into a dot before the invariant parse, so "0,1234" reads as
        // 0.1234; zero, negative or missing values fall through to the computed area.
        if (double.TryParse((macierzysta?.Atrybut("poleEwidencyjne") ?? "").Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var ha) && ha > 0) return ha;
        // The fallback is rounded to the places implied by dokladnoscReprezentacjiPola, e.g.
        // 12345.6 m² with 4 places gives 1.23456, rounded away from zero to 1.2346 ha.
        int miejsca = KlasouzytkiDzialki.MiejscaDlaDokladnosci(macierzysta?.Atrybut("dokladnoscReprezentacjiPola"));
        return Math.Round(sumaPol / 10000, miejsca, MidpointRounding.AwayFromZero);
    }

    /// <summary>Pole ewidencyjne rozdzielone proporcjonalnie do pól [m²], domknięte do sumy.</summary>
    private static List<double> RozdzielPoleEwidencyjne(List<double> pola, double poleEwidencyjne, int miejsca)
        => WykazZmian.Dokument.Rozdziel(pola, poleEwidencyjne, miejsca);

    // ---------- kreator podziału ----------

    private void PokazKreatorPodzialu(WarstwaRobocza w, WorkFeature f)
    {
        // In preview mode the request ends before the map tool is touched.
        if (_tylkoPodglad) { _status.Text = "Podgląd pliku — bez edycji."; return; }
        // The map tool is cleared so that clicks during direction picking do not reach another
        // tool.
        _mapa.UstawNarzedzie(MapView.Narzedzie.Brak);
        // Null parameters let the start dialog open with fresh defaults.
        RozpocznijPodzial(w, f, null);
    }

    /// <summary>Parametry podziału (okno startowe), potem wskazanie kierunku na mapie albo przyjęcie działek projektowanych.</summary>
    private async void RozpocznijPodzial(WarstwaRobocza w, WorkFeature f, ParametryPodzialu? par)
    {
        // A figure without an outline ends the request with an error sound and no dialog.
        if (ObrysDoPodzialu(f) is not { } obrys)
        { _status.Text = "Podział działki: figura nie ma obrysu."; Dzwiek.Blad(); return; }
        var gml = MacierzystaZGml(f);
        // The number comes from the figure's description text first, then from the GML parcel,
        // otherwise it is empty.
        var numer = f.TekstOpisu() ?? (gml != null ? NumerDzialki(gml) : "");
        // The official area is taken as text, GML first, then the figure's attribute; it is not
        // parsed here.
        var poleEwid = gml?.Atrybut("poleEwidencyjne") ?? f.Atrybuty?.GetValueOrDefault("poleEwidencyjne") ?? "";
        // The dialog data also carries the outline's computed area and its reduction coefficient.
        var dane = new DaneDzialkiDzielonej(numer, poleEwid, MiaryGeometrii.Powierzchnia(obrys), MiaryGeometrii.WspolczynnikRedukcji(obrys));
        // When par is given it presets the dialog; otherwise a new ParametryPodzialu is used. Null
        // from the dialog means it was cancelled.
        var p = await new OknoPodzialuStart(dane, par ?? new ParametryPodzialu()).Pokaz(this);
        if (p is null) { _status.Text = "Podział działki anulowany."; return; }
        // Accepting designed parcels needs no direction, so the map-picking step is skipped.
        if (p.Sposob == SposobPodzialu.PrzyjecieDzialekProjektowanych)
        {
            await PrzyjmijDzialkiProjektowane(f, w, obrys, dane, p);
            return;
        }
        // KierunekPodzialu holds everything the map step needs; naSzer marks widths measured
        // perpendicular from a boundary line.
        var kierunek = new KierunekPodzialu
        {
            okno = this, naSzer = p.Sposob == SposobPodzialu.NaSzerokoscProstopadle, obrys = obrys, w = w, f = f, par = p, dane = dane,
        };
        // The direction step's way back to the parameter dialog is kept in _wznowPodzial.
        _wznowPodzial = kierunek.PowrotDoParametrow;
        kierunek.CzekajNaKierunek();
        // The prompt depends on the mode: two points on the parcel boundary for widths, or two
        // points of the direction the new boundaries must run parallel to.
        _status.Text = kierunek.naSzer
            ? $"Podział działki {numer}: wskaż na jej granicy dwa punkty linii, od której odmierza się szerokości (Esc — powrót do parametrów)."
            : $"Podział działki {numer}: wskaż dwa punkty kierunku, z którym granice projektowane mają być równoległe (Esc — powrót do parametrów).";
    }

    /// <summary>Pętla projektowania granic po wskazaniu kierunku.</summary>
    private Task PetlaPodzialu(WarstwaRobocza w, WorkFeature f, List<Wspolrzedna> obrys, Wspolrzedna a, Wspolrzedna b,
        ParametryPodzialu par, DaneDzialkiDzielonej dane)
        => PodzielDzialke(w, f, obrys, a, b, dane, par);

    /// <summary>Numer kolejnej części: z numerów podanych w parametrach, a bez nich — kolejny od numeru działki dzielonej.</summary>
    private string NumerCzesci(int nr) => _podzial?.NumerDzialki(nr) ?? nr.ToString(CultureInfo.InvariantCulture);

    /// <summary>Cofa cały podział: granice i graniczniki znikają, obrys działki wraca do stanu sprzed podziału.</summary>
    private void PrzywrocStanPodzialu()
    {
        // The object withdraws its own features first; clearing the field then makes NumerCzesci,
        // OdswiezPodzial and DomknijReszte fall back to their no-division results.
        _podzial?.WycofajPodzial();
        _podzial = null;
    }

    private void OdswiezPodzial() => _podzial?.OdswiezWidok();

    /// <summary>
    /// Granica projektowana na warstwie: odcinek A–B i graniczniki projektowane w jego końcach (kolejne litery od
    /// <paramref name="licznik"/>, bez powtórzenia istniejącego punktu). Oddaje licznik po granicy.
    /// </summary>
    private int DodajGranice(WarstwaRobocza w, PodzialDzialki.Granica granica, int licznik, List<WorkFeature> dodane)
    {
        // Every feature created is also put in dodane, so the caller holds the full list of what
        // this boundary added.
        var linia = new WorkFeature { Rodzaj = RodzajFeatury.Linia, Punkty = [granica.A, granica.B], Kod = KodGranicy };
        w.Featury.Add(linia);
        dodane.Add(linia);
        // Numbers already used by boundary markers on this layer; a null number counts as "".
        var zajete = w.Featury.Where(x => x.Kod == KodGranicznika).Select(x => x.Numer ?? "").ToHashSet(StringComparer.Ordinal);
        foreach (var p in new[] { granica.A, granica.B })
        {
            // An end that hits an existing point feature gets no new marker and uses up no letter.
            if (w.Featury.Where(x => x.Rodzaj == RodzajFeatury.Punkt).Any(new PunktWMiejscu { p = p }.Trafia)) continue;
            string nr;
            // The counter advances on every try, taken or not; if the letters for licznik and
            // licznik+1 are both in use, the third one is given and licznik ends three higher.
            do nr = PodzialDzialki.Litera(licznik++); while (!zajete.Add(nr));
            var pkt = WorkFeature.Punkt(p);
            pkt.Numer = nr;
            pkt.Kod = KodGranicznika;
            // The label attribute repeats the marker's number.
            pkt.Atrybuty = new() { ["etykieta"] = nr };
            w.Featury.Add(pkt);
            dodane.Add(pkt);
        }
        // The returned counter lets the next boundary carry on the lettering.
        return licznik;
    }

    /// <summary>Wstawia punkt w obrys działki dzielonej (figura albo jej część powierzchniowa), gdy leży na jej boku.</summary>
    private static void WstawDoFigury(WorkFeature macierzysta, Wspolrzedna punkt)
    {
        // Uses the same component choice as ObrysDoPodzialu, so the point lands in the ring that
        // was divided.
        var cel = macierzysta.Grupa ? macierzysta.Skladowe?.FirstOrDefault(s => s.TypPowierzchniowy) : macierzysta;
        if (cel?.Pierscienie is not { Count: > 0 } pier) return;
        var r = pier[0];
        // The ring counts as closed only with more than two points and matching ends.
        bool domkniety = r.Count > 2 && r[0].Blisko(r[^1], 1e-9);
        // The closing point is removed so that WstawNaObrys works on an open ring.
        var otwarty = domkniety ? r.Take(r.Count - 1).ToList() : new List<Wspolrzedna>(r);
        // A point farther than 0.002 from every side leaves the ring unchanged.
        if (!PodzialDzialki.WstawNaObrys(otwarty, punkt, 0.002)) return;
        // The closing point is put back so the ring keeps the closed form it had before.
        if (domkniety) otwarty.Add(otwarty[0]);
        // Ring 0 of the component is replaced in place, so the figure itself changes.
        pier[0] = otwarty;
    }

    /// <summary>Reszta działki dostaje numer <paramref name="numer"/> i podział przechodzi do podsumowania.
    /// true — działki utworzone, false — powrót do pętli, null — podział wycofany.</summary>
    private async Task<bool?> DomknijReszte(string numer, double pozostale)
    {
        // With no division in progress the result is null, the same as a withdrawn division.
        if (_podzial is not { } p) return null;
        // A negative remainder is passed on as 0.
        var wynik = await p.Podsumowanie(numer, Math.Max(0, pozostale));
        // Both true (parcels created) and null (withdrawn) end the division; false keeps _podzial
        // for the loop.
        if (wynik != false) _podzial = null;
        return wynik;
    }

    /// <summary>
    /// Działki projektowane z podziału: części obrysu między granicami, z numerami (<see cref="_numeryPodzialu"/>),
    /// polem obliczonym i ewidencyjnym (rozdzielonym z pola działki macierzystej) i rozliczonymi użytkami.
    /// </summary>
    private void UtworzDzialki(WarstwaRobocza w, WorkFeature macierzysta, List<Wspolrzedna> obrys, Wspolrzedna kierA,
        Wspolrzedna kierB, List<PodzialDzialki.Granica> granice, double wRed)
    {
        var ic = CultureInfo.InvariantCulture;
        // The parts are cut from the outline by the boundaries, ordered along the kierA–kierB
        // direction.
        var czesci = PodzialDzialki.Dzialki(obrys, kierA, kierB, granice);
        var gml = MacierzystaZGml(macierzysta);
        var numerMac = macierzysta.TekstOpisu() ?? "";
        // User numbers from _numeryPodzialu take part in numbering; the field is cleared further
        // on so the next division does not reuse them.
        var numery = PodzialDzialki.Numery(numerMac, czesci.Count, _numeryPodzialu);
        // Each part's area is computed with the reduction coefficient wRed, and its absolute value
        // is taken so ring orientation does not matter.
        var pola = czesci.Select(c => new PoleZRedukcja { wRed = wRed }.Pole(c)).Select(Math.Abs).ToList();
        int miejsca = KlasouzytkiDzialki.MiejscaDlaDokladnosci(gml?.Atrybut("dokladnoscReprezentacjiPola"));
        // The parent's official area, or the rounded sum of part areas, is split in proportion to
        // the part areas and closed to that total.
        var ewid = RozdzielPoleEwidencyjne(pola, PoleEwidencyjneMacierzystej(gml, pola.Sum()), miejsca);
        // The link to the parent prefers the gmlId attribute, then the GML object's id, then the
        // figure's GmlId.
        string zDzialki = macierzysta.Atrybuty?.GetValueOrDefault("gmlId") ?? gml?.GmlId ?? macierzysta.GmlId ?? "";
        var nowe = new List<WorkFeature>();
        for (int i = 0; i < czesci.Count; i++)
        {
            // Only the first ring of the position result for part i becomes the parcel's polygon.
            var f = WorkFeature.Poligon([new NumeracjaDzialek { nrs = numery }.Pozycja(czesci[i], i).Item2[0]]);
            f.Kod = KodDzialkiProjektowanej;
            f.Numer = numery[i];
            // poleObliczone is written with two decimals and a dot, which RozliczUzytkiDzialek
            // parses back without comma handling.
            f.Atrybuty = new()
            {
                ["etykieta"] = numery[i], ["opis"] = $"działka projektowana z podziału {numerMac}",
                ["poleObliczone"] = pola[i].ToString("0.00", ic), ["poleEwidencyjne"] = RozliczenieKlasouzytkow.Ha(ewid[i], miejsca),
            };
            // With an empty link no zDzialki is written, so DzialkiZPodzialu and the GML insertion
            // will not find these parcels.
            if (zDzialki.Length > 0) f.Atrybuty["zDzialki"] = zDzialki;
            w.Featury.Add(f);
            nowe.Add(f);
        }
        // Land uses are settled only after every part has been added.
        RozliczUzytkiDzialek(nowe, gml);
        _numeryPodzialu = null;
        // The working data is stored after the new features are added; the status line then points
        // the user to Ctrl+Z.
        _obszar.ZapamietajRobocza(false);
        _mapa.OdswiezDaneWlasne();
        KolorDaneWlasne();
        AktualizujMenu();
        _status.Text = $"Podział działki {numerMac}: {string.Join(", ", numery)} — suma pól ewidencyjnych " +
                       $"{RozliczenieKlasouzytkow.Ha(ewid.Sum(), miejsca)} ha (Ctrl+Z cofa).";
    }

    /// <summary>Użytki działek projektowanych z konturów EGiB (atrybut „klasouzytki”: „oznaczenie pole; …”), domknięte do ich pól ewidencyjnych.</summary>
    private void RozliczUzytkiDzialek(List<WorkFeature> nowe, ObiektGml? macierzysta)
    {
        var ic = CultureInfo.InvariantCulture;
        // Both classification and land-use contours count; without an EGiB session the list is
        // empty.
        var kontury = _obszar.Sesja(Baza.EGiB)?.Aktywne
            .Where(o => o.NazwaKlasy is "EGB_KonturKlasyfikacyjny" or "EGB_KonturUzytkuGruntowego").ToList() ?? [];
        // Without a GML parent an empty entry stands for the parent in the land-use calculation.
        var mac = macierzysta == null ? new WykazZmian.Pozycja() : WykazZmian.Dokument.ZDzialki(macierzysta);
        int miejsca = KlasouzytkiDzialki.MiejscaDlaDokladnosci(macierzysta?.Atrybut("dokladnoscReprezentacjiPola"));
        var uwagi = new List<string>();
        foreach (var f in nowe)
        {
            if (ObrysDoPodzialu(f) is not { } r) continue;
            // If poleObliczone is missing or cannot be parsed, the geometric area of the outline
            // is used.
            double poleM2 = double.TryParse(f.Atrybuty?.GetValueOrDefault("poleObliczone"), NumberStyles.Float, ic, out var pm) ? pm : MiaryGeometrii.Powierzchnia(r);
            // The official area falls back to m²/10000, e.g. 2500 m² gives 0.25 ha.
            double poleHa = double.TryParse((f.Atrybuty?.GetValueOrDefault("poleEwidencyjne") ?? "").Replace(',', '.'), NumberStyles.Float, ic, out var ph) ? ph : poleM2 / 10000;
            // The ring is closed again by appending its first point, since ObrysDoPodzialu dropped
            // the closing point.
            var uzytki = WykazZmian.Dokument.UzytkiDzialki([[.. r, r[0]]], poleM2, poleHa, kontury, mac, miejsca, uwagi);
            f.Atrybuty ??= new();
            // The attribute is written as "marking area; …"; with no land uses it is removed so no
            // stale value stays behind.
            if (uzytki.Count > 0) f.Atrybuty["klasouzytki"] = string.Join("; ", uzytki.Select(u => u.Oznaczenie + " " + RozliczenieKlasouzytkow.Ha(u.PoleHa, miejsca)));
            else f.Atrybuty.Remove("klasouzytki");
        }
        // Notes from all parcels are de-duplicated and shown once, after every parcel is done.
        if (uwagi.Count > 0)
            OknoKomunikat.Pokaz(this, "Rozliczenie użytków działek projektowanych", string.Join("\n", uwagi.Distinct().Select(u => "• " + u)));
    }

    // ---------- wstawienie podziału do GML ----------

    private void PokazWstawPodzialu(WarstwaRobocza w, WorkFeature f) => WstawPodzialDoGml(f);

    /// <summary>Działki projektowane z podziału działki (kopii <paramref name="f"/>) stają się działkami EGiB, a działka
    /// macierzysta jest wykreślana — jeden krok cofania.</summary>
    private async void WstawPodzialDoGml(WorkFeature f)
    {
        const string tytul = "Wstaw wynik podziału działki do GML";
        // A parent in GML, an EGiB session and a loaded EGiB document are all needed before
        // anything is checked.
        if (MacierzystaZGml(f) is not { } mac || _obszar.Sesja(Baza.EGiB) is not { } sesja || _obszar.Wczytana(Baza.EGiB) is not { } wb)
        { await PustyWykaz(tytul, "Figura nie jest kopią działki z wczytanego GML-a EGiB."); return; }
        var dzialki = DzialkiZPodzialu(mac.GmlId);
        // If the figure's gmlId differs from the current parent version's id, parcels linked to
        // the older id are added too; Distinct then removes any double entries.
        if (f.Atrybuty?.GetValueOrDefault("gmlId") is { Length: > 0 } gid && gid != mac.GmlId) dzialki.AddRange(DzialkiZPodzialu(gid));
        dzialki = dzialki.Distinct().ToList();
        var idZbioru = _obszar.IdentyfikatorZbioru(Baza.EGiB);
        // The checks run in order: at least two parcels, a dataset identifier, and an official
        // area on every parcel; the first failure is reported.
        string? blad = dzialki.Count < 2 ? "Podział działki daje co najmniej dwie działki projektowane — na warstwach jest ich " + dzialki.Count + "."
            : idZbioru.Length == 0 ? "Baza EGiB nie ma identyfikatora zbioru (menu Plik → Identyfikatory zbiorów danych…)."
            : dzialki.FirstOrDefault(d => string.IsNullOrWhiteSpace(d.Atrybuty?.GetValueOrDefault("poleEwidencyjne"))) is { } bez
                ? $"Działka {bez.TekstOpisu()} nie ma pola ewidencyjnego — uzupełnij je w oknie figury." : null;
        // Geometric coverage check: the tolerance is max(1 m², 0.1 % of the parent), e.g. 5 m² for
        // a 5000 m² parent and 1 m² for a 500 m² parent.
        double suma = dzialki.Sum(d => ObrysDoPodzialu(d) is { } r ? MiaryGeometrii.Powierzchnia(r) : 0);
        double poleMac = MiaryGeometrii.Pole(mac.Element);
        if (blad == null && Math.Abs(suma - poleMac) > Math.Max(1, 0.001 * poleMac))
            blad = $"Działki projektowane ({suma:0.00} m²) nie pokrywają działki {NumerDzialki(mac)} ({poleMac:0.00} m²) — sprawdź podział.";
        if (blad != null) { await PustyWykaz(tytul, blad); return; }
        var numery = string.Join(", ", dzialki.Select(d => d.TekstOpisu()));
        // If the user cancels, nothing in GML has been touched yet.
        if (!await new OknoPotwierdzenie(tytul,
                $"W GML-u powstaną działki {numery}, a działka {NumerDzialki(mac)} zostanie wykreślona.\n\n" +
                "Budynki wskazujące działkę dzieloną zostaną przepięte na działkę, w której leżą.\n\nCałość cofa jedno „Cofnij”.",
                "Wstaw", "Anuluj", false).Pokaz(this)) return;
        // The fragment snapshot opens before the change and closes in finally, so a failed
        // insertion still ends the undo step and refreshes the view.
        var migawka = _obszar.ZacznijFragmenty(Baza.EGiB, false);
        try
        {
            // The current local time is passed as the change time.
            var wynik = WstawieniePolaczenia.WykonajPodzial(sesja, wb.Dokument.Root!, idZbioru, mac, dzialki, _katGeometrii, DateTime.Now);
            var info = $"Wstawiono do GML działki {numery}; wykreślona: {NumerDzialki(mac)}" +
                       (wynik.Przepietych > 0 ? $"; przepięte wskazania w {wynik.Przepietych} obiektach." : ".");
            _status.Text = info;
            if (wynik.Uwagi.Count > 0)
                OknoKomunikat.Pokaz(this, tytul, info + "\n\n" + string.Join("\n", wynik.Uwagi.Select(u => "• " + u)));
        }
        catch (Exception ex)
        {
            // A failure is logged and shown in the status line; any changes made before it remain
            // inside the closed snapshot.
            Diagnostyka.Loguj(ex, "Wstawienie podziału działki");
            _status.Text = "Wstawienie podziału nie powiodło się: " + ex.Message;
            Dzwiek.Blad();
        }
        finally
        {
            _obszar.ZakonczFragmenty(migawka);
            _mapa.Odswiez(Baza.EGiB);
            AktualizujMenu();
        }
    }

    // ---------- połączenie działek ----------

    /// <summary>Blok → „Połącz działki do warstwy roboczej…”: działki bloku łączone w jedną figurę działki łącznej.</summary>
    private async void OnBlokPolaczDzialki(object? sender, RoutedEventArgs e)
    {
        const string tytul = "Połączenie działek";
        var dzialki = DzialkiBloku();
        // At least two parcels must be selected in the block.
        if (dzialki.Count < 2) { await PustyWykaz(tytul, "Zaznacz w bloku co najmniej dwie działki ewidencyjne."); return; }
        var opis = new OpisDzialek { okno = this, ci = CultureInfo.InvariantCulture };
        // The descriptions give the numbers passed to LaczenieDzialek.Polacz and shown in the
        // dialog.
        var opisy = dzialki.Select(opis.Opisz).ToList();
        // Each parcel's rings are read from its GML element and passed as read-only lists.
        var wynik = LaczenieDzialek.Polacz(
            dzialki.Select(o => (IReadOnlyList<IReadOnlyList<Wspolrzedna>>)ParserGeometrii.Pierscienie(o.Element).Cast<IReadOnlyList<Wspolrzedna>>().ToList()).ToList(),
            opisy.Select(x => x.Opis.Numer).ToList());
        if (!wynik.Udane) { await PustyWykaz(tytul, "Działek nie da się połączyć: " + wynik.Blad); return; }
        // Only non-service layers are offered as targets; when there are none, a new projects
        // layer is created and removed again if the dialog is cancelled.
        var warstwy = _obszar.Robocza.Warstwy.Where(w => !w.Uslugowa).ToList();
        WarstwaRobocza? nowa = null;
        if (warstwy.Count == 0)
        {
            nowa = new WarstwaRobocza { Nazwa = "Połączenie działek", Grupa = GrupaWarstwy.Projekty };
            _obszar.Robocza.Warstwy.Add(nowa);
            warstwy.Add(nowa);
        }
        var podglad = new PodgladPolaczenia { opisy = opisy, wynik = wynik, opis = opis };
        var okno = new OknoLaczeniaDzialek(opisy.Select(x => x.Opis).ToList(), warstwy, opisy[0].Opis.Numer, podglad.Pokaz);
        if (!await okno.Pokaz(this))
        {
            if (nowa != null) _obszar.Robocza.Warstwy.Remove(nowa);
            return;
        }
        // The working data is stored both before and after the merged feature is added.
        _obszar.ZapamietajRobocza(false);
        // The most precise area format among the merged parcels decides the decimal places.
        int miejsca = dzialki.Max(o => KlasouzytkiDzialki.MiejscaDlaDokladnosci(o.Atrybut("dokladnoscReprezentacjiPola")));
        // The change document computes the merged parcel's land uses; its notes list is discarded
        // here, and only the first "after" entry is used.
        var dok = WykazZmian.Dokument.Polaczenia(dzialki, okno.Numer, okno.PoleEwidencyjneHa, _obszar.NumerPracy ?? "", new List<string>());
        // Open rings are closed by appending their first point.
        var f = WorkFeature.Poligon(wynik.Pierscienie.Select(r => r.Count > 0 && !r[0].Blisko(r[^1], 1e-9) ? [.. r, r[0]] : r).ToList());
        f.Kod = KodDzialkiProjektowanej;
        f.Numer = okno.Numer;
        f.Atrybuty = new()
        {
            ["etykieta"] = okno.Numer, ["opis"] = "działka łączna z działek " + string.Join(", ", opisy.Select(x => x.Opis.Numer)),
            ["poleObliczone"] = wynik.PoleM2.ToString("0.00", CultureInfo.InvariantCulture),
            ["poleEwidencyjne"] = RozliczenieKlasouzytkow.Ha(okno.PoleEwidencyjneHa, miejsca),
            ["zDzialek"] = string.Join(",", dzialki.Select(o => o.GmlId)),
            ["klasouzytki"] = string.Join("; ", dok.Po[0].Uzytki.Select(u => u.Oznaczenie + " " + RozliczenieKlasouzytkow.Ha(u.PoleHa, miejsca))),
        };
        okno.Warstwa.Featury.Add(f);
        // The target layer is made visible so the new parcel shows on the map.
        okno.Warstwa.Widoczna = true;
        _obszar.ZapamietajRobocza(false);
        _mapa.OdswiezDaneWlasne();
        KolorDaneWlasne();
        AktualizujMenu();
        _status.Text = $"Działka łączna {okno.Numer} ({RozliczenieKlasouzytkow.Ha(okno.PoleEwidencyjneHa, miejsca)} ha) na warstwie „{okno.Warstwa.Nazwa}” (Ctrl+Z cofa).";
    }

    /// <summary>Łączone działki figury działki łącznej (atrybut zDzialek), wszystkie jeszcze bieżące w GML; inaczej null.</summary>
    private List<ObiektGml>? DzialkiPolaczeniaAktywne(WorkFeature f)
    {
        // The figure must carry zDzialek and an EGiB session must be loaded.
        if (f.Atrybuty?.GetValueOrDefault("zDzialek") is not { Length: > 0 } ids || _obszar.Sesja(Baza.EGiB) is not { } sesja) return null;
        var lista = new List<ObiektGml>();
        foreach (var id in ids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // One id that is missing or no longer active rejects the whole list, so a merge
            // already inserted, or one whose parcels have changed, is not inserted again.
            if (sesja.Graf.Znajdz(id) is not { Aktywny: true } o) return null;
            lista.Add(o);
        }
        // Fewer than two ids is not treated as a merge.
        return lista.Count >= 2 ? lista : null;
    }

    private void PokazWstawPolaczenia(WarstwaRobocza w, WorkFeature f)
    {
        if (DzialkiPolaczeniaAktywne(f) is { } laczone) WstawPolaczenieDoGml(laczone, f);
        else _status.Text = "Łączonych działek nie ma już w GML-u jako bieżących — połączenie wstawiono albo działki się zmieniły.";
    }

    // ---------- wykazy zmian gruntowych ----------

    /// <summary>Warstwa z kopią działki macierzystej, gdy figura jest kopią działki ewidencyjnej z GML; inaczej null.</summary>
    private WarstwaRobocza? KopiaMacierzystejWarstwy(WarstwaRobocza w, WorkFeature f)
        => f.Kod != KodDzialkiProjektowanej && f.Atrybuty?.GetValueOrDefault("gmlId") is { Length: > 0 } && CzyDzialkaEwid(f) ? w : null;

    /// <summary>Działki projektowane na warstwie <paramref name="w"/> z działek, których kopie leżą na warstwie <paramref name="kopiaMac"/>.</summary>
    private List<WorkFeature> DzialkiProjektuWarstwy(WarstwaRobocza w, WarstwaRobocza kopiaMac)
    {
        // Parent ids are gathered from the copies on kopiaMac; designed parcels on w are kept when
        // their zDzialki is one of them.
        var macierzyste = kopiaMac.Featury.Where(x => x.Kod != KodDzialkiProjektowanej)
            .Select(x => x.Atrybuty?.GetValueOrDefault("gmlId")).OfType<string>().ToHashSet(StringComparer.Ordinal);
        return w.Featury.Where(x => x.Kod == KodDzialkiProjektowanej && x.Atrybuty?.GetValueOrDefault("zDzialki") is { } z && macierzyste.Contains(z)).ToList();
    }

    /// <summary>Wykaz zmian gruntowych projektu podziału działki <paramref name="macP"/> (podgląd w trakcie podziału).</summary>
    private WykazZmian.Dokument DokumentProjektuPodzialu(ObiektGml? macP, List<(string, List<List<Wspolrzedna>>)> projekt, List<string> uwagi)
        => WykazZmian.Dokument.Podzialu(macP ?? throw new InvalidOperationException("Działka dzielona nie pochodzi z GML."),
            projekt, KonturyEgib(), _obszar.NumerPracy ?? "", uwagi);

    /// <summary>Wykaz zmian gruntowych projektu połączenia działek w działkę <paramref name="nr"/>.</summary>
    private WykazZmian.Dokument DokumentProjektuPolaczenia(List<ObiektGml> dzialki, string nr, List<List<Wspolrzedna>> pierscienie,
        double poleHa, List<string> uwagi)
    {
        var d = WykazZmian.Dokument.Polaczenia(dzialki, nr, poleHa, _obszar.NumerPracy ?? "", uwagi);
        // The geometric area is the outer ring minus the holes, e.g. 10000 − 1000 = 9000 m², i.e.
        // 0.9 ha.
        double geom = pierscienie.Count == 0 ? 0 : MiaryGeometrii.Powierzchnia(pierscienie[0]) - pierscienie.Skip(1).Sum(MiaryGeometrii.Powierzchnia);
        // A note is added when the gap exceeds half the geometric area: with 0.9 ha, 1.4 ha
        // differs by 0.5 > 0.45 and is noted, while 1.3 ha is not.
        if (geom > 0 && Math.Abs(geom / 10000 - poleHa) > 0.5 * geom / 10000)
            uwagi.Add($"Pole ewidencyjne działki łącznej ({poleHa:0.0000} ha) wyraźnie różni się od pola jej obrysu ({geom / 10000:0.0000} ha).");
        return d;
    }

    private List<ObiektGml> KonturyEgib() => _obszar.Sesja(Baza.EGiB)?.Aktywne
        .Where(o => o.NazwaKlasy is "EGB_KonturKlasyfikacyjny" or "EGB_KonturUzytkuGruntowego").ToList() ?? [];

    /// <summary>
    /// Wykaz zmian gruntowych dla wybranych działek projektowanych (podział) albo działki łącznej (połączenie):
    /// dokument z pieczątkami do sekcji operatu „Kopie map do celów prawnych” i do pliku PDF. Działki projektowane
    /// z tej samej działki macierzystej leżące na warstwach strony wykazu dochodzą do wykazu.
    /// </summary>
    private async Task CiagWykazu(StronaWykazu gotowa, WarstwaRobocza kopiaMac, IEnumerable<WorkFeature> wybrane)
    {
        const string tytul = "Wykaz zmian gruntowych";
        var lista = wybrane.ToList();
        var uwagi = new List<string>();
        WykazZmian.Dokument dok;
        try
        {
            // If any selected figure carries zDzialek, the first such figure decides and a merge
            // schedule is made.
            if (lista.FirstOrDefault(x => x.Atrybuty?.ContainsKey("zDzialek") == true) is { } laczna)
            {
                // Ids are resolved with DzialkaGmlKopii so that parcels closed by an insertion are
                // still found; unknown ids are dropped.
                var laczone = laczna.Atrybuty!["zDzialek"].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(DzialkaGmlKopii).OfType<ObiektGml>().ToList();
                // An official area that cannot be parsed counts as 0.
                double ha = double.TryParse((laczna.Atrybuty.GetValueOrDefault("poleEwidencyjne") ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
                dok = DokumentProjektuPolaczenia(laczone, laczna.TekstOpisu() ?? "", laczna.Pierscienie, ha, uwagi);
            }
            else
            {
                // The first non-empty zDzialki among the selected parcels names the parent.
                var zDzialki = lista.Select(x => x.Atrybuty?.GetValueOrDefault("zDzialki")).FirstOrDefault(x => x is { Length: > 0 });
                if (zDzialki is null || DzialkaGmlKopii(zDzialki) is not { } mac)
                { await PustyWykaz(tytul, $"Działki projektowane z warstwy „{kopiaMac.Nazwa}” nie wskazują działki macierzystej z GML."); return; }
                // Further parcels from the same parent on the layers in gotowa.IdWarstw join
                // unless already selected; WykazZmianPolaczenia and WykazZmianGruntowych pass an
                // empty set, so for them nothing is added.
                var dodatkowe = _obszar.Robocza.Warstwy.Where(w => gotowa.IdWarstw.Contains(w.Id)).SelectMany(w => w.Featury)
                    .Where(x => x.Kod == KodDzialkiProjektowanej && x.Atrybuty?.GetValueOrDefault("zDzialki") == zDzialki && !lista.Contains(x));
                var projekt = lista.Concat(dodatkowe).Select(x => (x.TekstOpisu() ?? "", x.Pierscienie)).ToList();
                dok = DokumentProjektuPodzialu(mac, projekt, uwagi);
            }
        }
        catch (Exception ex)
        {
            Diagnostyka.Loguj(ex, "Wykaz zmian gruntowych");
            await PustyWykaz(tytul, "Nie udało się policzyć wykazu: " + ex.Message);
            return;
        }
        // Calculation notes are shown before the stamp is chosen.
        if (uwagi.Count > 0) OknoKomunikat.Pokaz(this, tytul + " — uwagi", string.Join("\n\n", uwagi));
        var osoba = await WybierzGeodete(tytul);
        // Without a chosen surveyor the stamp is built from an empty dictionary and no surveyor
        // name is printed.
        var (firma, geodeta) = osoba != null ? PieczatkaOsoby(osoba) : Pieczatka(new Dictionary<string, string>());
        var bajty = dok.Pdf(LogoZKonfiguracji(), WysokoscLogo(), KonfiguracjaSystemowa.LogoGoraMm, KonfiguracjaSystemowa.LogoDolMm,
            firma, osoba != null ? geodeta : null, osoba?.ImieNazwisko);
        // Slashes in the parcel number are replaced so the number cannot act as a path separator
        // in the file name.
        var nazwa = ("wykaz-zmian-gruntowych-" + dok.Po.FirstOrDefault()?.Numer + ".pdf").Replace('/', '_');
        // The project attachment is handled before the save dialog, so it stays even if saving is
        // cancelled.
        bool doProjektu = await PytajODolaczenieDoProjektu("wykaz zmian gruntowych", SekcjeOperatu.RolaMapDoCelowPrawnych);
        if (doProjektu) DolaczWykazDoProjektu(nazwa, bajty, SekcjeOperatu.RolaMapDoCelowPrawnych, tytul + " — " + dok.Opis);
        var plik = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Zapisz wykaz zmian gruntowych", SuggestedFileName = nazwa, DefaultExtension = "pdf",
            FileTypeChoices = new[] { new FilePickerFileType("Dokument PDF") { Patterns = new[] { "*.pdf" } } },
        });
        // On a cancelled or failed save, the status only mentions the project attachment, if there
        // was one.
        if (plik == null || !await ZapiszDoPliku(plik, bajty))
        {
            if (doProjektu) _status.Text = "Wykaz zmian gruntowych dołączony do projektu — zapisz projekt.";
            return;
        }
        PokazWykazPoZapisie(plik);
        _status.Text = (doProjektu ? "Dołączono do projektu — zapisz projekt. " : "") + $"Wykaz zmian gruntowych zapisany: {plik.Name}.";
    }

    /// <summary>Menu figury działki łącznej: wykaz zmian gruntowych projektu połączenia.</summary>
    private async void WykazZmianPolaczenia(WarstwaRobocza w, WorkFeature f)
        => await CiagWykazu(new StronaWykazu(_obszar.Robocza.Ladowanie.Plik, new HashSet<string>()), w, [f]);

    /// <summary>Menu kopii działki: wykaz zmian gruntowych projektu podziału (działki projektowane z tej działki).</summary>
    private async void WykazZmianGruntowych(WarstwaRobocza w, WorkFeature kopiaMac)
    {
        // The parent id comes from the gmlId attribute, else the figure's GmlId.
        var gid = kopiaMac.Atrybuty?.GetValueOrDefault("gmlId") ?? kopiaMac.GmlId ?? "";
        // Parcels on the same layer are matched first; only when none match are all layers
        // searched by the zDzialki link.
        var dzialki = w.Featury.Where(new PolaczenieDzialek { gidF = gid, kopiaMac = kopiaMac }.NalezyDoDzialki).ToList();
        if (dzialki.Count == 0) dzialki = DzialkiZPodzialu(gid);
        if (dzialki.Count == 0) { await PustyWykaz("Wykaz zmian gruntowych", "Z tej działki nie zaprojektowano jeszcze działek."); return; }
        await CiagWykazu(new StronaWykazu(_obszar.Robocza.Ladowanie.Plik, new HashSet<string>()), w, dzialki);
    }
}
