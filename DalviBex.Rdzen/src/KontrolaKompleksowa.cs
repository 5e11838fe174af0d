/*
 * Checks a loaded GML database and returns a list of faults, each tied to an object, a file line
 * and, where possible, a map position. Sprawdz runs the checks in a fixed order: gml:id uniqueness
 * over the whole document, then attributes, geometry and references of current objects, then
 * per-class uniqueness, parcel-to-boundary-point links, label scaling and the work-area limit. The
 * parcel-to-point comparison lives in PunktyDzialek and is shared by Sprawdz, which reports it,
 * and Uzupelnij, which edits the XML to match it. BlokiPonadObrys is a separate helper that finds
 * building blocks lying outside a building's outline.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace DalviBex.Rdzen;

/// <summary>
/// Kompleksowa kontrola bazy przed raportami i zapisem do ośrodka:
///  • gml:id — obecny i niepowtarzalny w dokumencie;
///  • atrybuty wg schematu — wymagane wypełnione, wartości zgodne z typem, niepowtarzalne w klasie,
///    zależności i precyzja (<see cref="WalidatorGml"/>, <see cref="WalidatorAtrybutu"/>, <see cref="WalidatorObiektu"/>);
///  • geometria — obecna i właściwej postaci, pierścienie domknięte, bez samoprzecięć, enklawy w obrysie,
///    linie niezerowe, pole ewidencyjne działki zgodne z geometrią w granicach odchyłki;
///  • odwołania — cel w pliku, w wersji bieżącej i klasy ze schematu;
///  • działka → punkty graniczne — wskazane dokładnie te punkty, które leżą w jej wierzchołkach
///    (to program poprawia sam: <see cref="Uzupelnij"/>);
///  • skalowanie opisów (<c>skala</c> prezentacji graficznej i jej etykiet) w dozwolonym zakresie;
///  • obiekty nowe i zmienione w obrębie zakresu pracy.
/// </summary>
public static class KontrolaKompleksowa
{
    /// <summary>Rola odwołania działki do punktu granicznego.</summary>
    private const string RolaPunktu = "punktGranicyDzialki";

    private const string Dzialka = "EGB_DzialkaEwidencyjna", PunktGraniczny = "EGB_PunktGraniczny";

    /// <summary>
    /// Gives 0 when the document was loaded without line information, so such faults all sort to
    /// the top within their weight.
    /// </summary>
    private static int Linia(XElement el) => el is IXmlLineInfo li && li.HasLineInfo() ? li.LineNumber : 0;

    /// <summary>
    /// At most two decimals and a dot separator: 1.234 becomes "1.23", 2.0 becomes "2".
    /// </summary>
    private static string Liczba(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Default position of a fault is the object's first coordinate; null when it has no geometry.
    /// </summary>
    private static Wspolrzedna? Miejsce(ObiektGml o) =>
        ParserGeometrii.Wspolrzedne(o.Element) is { Count: > 0 } w ? w[0] : null;

    /// <summary>Klucz położenia punktu: zgodność do 0,5 mm.</summary>
    private static (double, double) Klucz(Wspolrzedna p) => (Math.Round(p.X, 3), Math.Round(p.Y, 3));

    /// <summary>Sprawdza bazę; usterki od błędów, w kolejności wierszy pliku.</summary>
    /// <param name="zakresPracy">Pierścienie zakresu pracy; null — bez kontroli zakresu.</param>
    public static List<Usterka> Sprawdz(WczytanaBaza wb, SchematAtrybutow schemat, KatalogGeometrii katalog,
        double skalowanieMin, double skalowanieMax, IEnumerable<IReadOnlyList<Wspolrzedna>>? zakresPracy = null)
    {
        var wynik = new List<Usterka>();
        // Faults marked with uzupelnij are the ones Uzupelnij can correct; without an explicit
        // position the object's first coordinate is used.
        void Dodaj(ObiektGml o, WagaUsterki waga, string komunikat, Wspolrzedna? miejsce = null, bool uzupelnij = false) =>
            wynik.Add(new Usterka
            {
                Waga = waga, Linia = Linia(o.Element), Klasa = o.NazwaKlasy, GmlId = o.GmlId,
                Komunikat = komunikat, Miejsce = miejsce ?? Miejsce(o), DoUzupelnienia = uzupelnij,
            });

        var graf = wb.Graf;
        // gml:id checks cover every object, archival ones included; all later checks use only
        // current objects.
        Identyfikatory(wb, wynik);
        var aktywne = graf.Obiekty.Where(o => o.Aktywny).ToList();
        foreach (var o in aktywne)
        {
            Atrybuty(o, schemat, Dodaj);
            Geometria(o, katalog, Dodaj);
            foreach (var r in o.Referencje)
            {
                // A target missing from the file is only a warning; boundary-point links are left
                // to PunktyDzialek; otherwise an archival target, or a target class differing from
                // the schema relation for that role, is an error.
                var cel = graf.Znajdz(r.CelGmlId);
                if (cel == null)
                    Dodaj(o, WagaUsterki.Uwaga, $"„{r.Rola}” wskazuje obiekt spoza pliku ({r.CelGmlId})");
                else if (r.Rola == RolaPunktu && cel.NazwaKlasy == PunktGraniczny)
                    continue;   // ocenia PunktyDzialek
                else if (!cel.Aktywny)
                    Dodaj(o, WagaUsterki.Blad, $"„{r.Rola}” wskazuje wersję archiwalną {cel.NazwaKlasy} {cel.GmlId}");
                else if (RejestrSchematow.Klasa(o.Baza.ToString(), o.NazwaKlasy)?.Wlasciwosci
                             .FirstOrDefault(w => w.Nazwa == r.Rola)?.Relacja is { } klasaCelu && cel.NazwaKlasy != klasaCelu)
                    Dodaj(o, WagaUsterki.Blad, $"„{r.Rola}” wskazuje {cel.NazwaKlasy} zamiast {klasaCelu}");
            }
        }

        // For attributes whose type forbids repetition, objects of one base and class are grouped
        // by non-empty value; the first in file order is kept and each later one is reported, e.g.
        // three parcels sharing a value give two errors.
        foreach (var grupa in aktywne.GroupBy(o => (o.Baza, o.NazwaKlasy)))
            foreach (var (nazwa, _) in schemat.Atrybuty(grupa.Key.Baza.ToString(), grupa.Key.NazwaKlasy).Where(a => a.Typ.NiePowielaj))
                foreach (var takie in grupa.Where(o => o.Atrybut(nazwa) is { Length: > 0 }).GroupBy(o => o.Atrybut(nazwa)).Where(g => g.Count() > 1))
                    foreach (var o in takie.Skip(1))
                        Dodaj(o, WagaUsterki.Blad, $"{nazwa} „{takie.Key}” powtarza się w klasie (także {takie.First().GmlId})");

        // A missing point is placed at the point's own coordinate; a redundant link has no
        // coordinate of its own and falls back to the parcel's first coordinate.
        foreach (var (dzialka, brak, zbedne) in PunktyDzialek(graf))
        {
            foreach (var p in brak)
                Dodaj(dzialka, WagaUsterki.Blad, $"działka nie wskazuje punktu granicznego {p.Atrybut("idPunktu") ?? p.GmlId} leżącego w jej wierzchołku",
                    ParserGeometrii.PunktWspolrzedna(p.Element), true);
            foreach (var e in zbedne)
                Dodaj(dzialka, WagaUsterki.Blad, $"działka wskazuje punkt graniczny {((string?)e.Attribute(Ns.Href))?.TrimStart('#')}, który nie leży w jej wierzchołku albo jest wskazany powtórnie",
                    null, true);
        }

        foreach (var o in aktywne.Where(o => o.NazwaKlasy == "PrezentacjaGraficzna"))
        {
            var karto = ObiektKartograficzny.Z(o.Element);
            // The presentation element comes first so DistinctBy keeps it with the object's point;
            // labels without their own element fall back to that same element and are skipped as
            // duplicates.
            foreach (var (el, punkt) in karto.Etykiety.Select(e => (e.Element ?? o.Element, (Wspolrzedna?)e.Punkt)).Prepend((o.Element, karto.Punkt)).DistinctBy(x => x.Item1))
                if (el.Elements().FirstOrDefault(x => x.Name.LocalName == "skala")?.Value.Trim() is { } t
                    && double.TryParse(t.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var s)
                    && (s < skalowanieMin || s > skalowanieMax))
                    Dodaj(o, WagaUsterki.Uwaga, $"skalowanie opisu {Liczba(s)} poza zakresem {Liczba(skalowanieMin)}–{Liczba(skalowanieMax)}", punkt);
        }

        // Rings with fewer than three points are dropped; if none remain, the work-area check is
        // skipped.
        var zakres = zakresPracy?.Where(r => r.Count >= 3).ToList();
        if (zakres is { Count: > 0 })
        {
            // Identities that have some version with an end set count as changed, so their current
            // version is checked too.
            var zmienione = graf.Obiekty.Where(w => w.Cykl.KoniecWersjaObiekt != null).Select(w => w.Tozsamosc).ToHashSet();
            foreach (var o in aktywne.Where(o => MennicaWersji.Wlasny(o.Id.LokalnyId) || zmienione.Contains(o.Tozsamosc)))
                foreach (var p in ParserGeometrii.Wspolrzedne(o.Element))
                    if (!zakres.Any(r => KontrolaPierscieni.PunktWewnatrz(p, r) || PrzyjecieDzialek.OdlegloscOdObrysu(r, p) <= PrzyjecieDzialek.Tolerancja))
                    {
                        // One warning per object: the first vertex that is neither inside nor
                        // within tolerance of some work-area ring stops the scan.
                        Dodaj(o, WagaUsterki.Uwaga, "obiekt nowy lub zmieniony wychodzi poza zakres pracy", p);
                        break;
                    }
        }

        // Sorted by weight value, then by line; OrderBy is stable, so faults on the same line keep
        // the order they were added.
        return wynik.OrderBy(u => u.Waga).ThenBy(u => u.Linia).ToList();
    }

    /// <summary>Doprowadza odwołania działek do punktów granicznych do zgodności z geometrią: dopisuje brakujące
    /// (w miejscu ze schematu), usuwa zbędne. Zwraca liczbę poprawionych działek.</summary>
    public static int Uzupelnij(WczytanaBaza wb)
    {
        // All mismatches are computed from the unedited document before any element is removed or
        // added.
        var zmiany = PunktyDzialek(wb.Graf).ToList();
        foreach (var (d, brak, zbedne) in zmiany)
        {
            // Redundant links are removed even when nothing is missing, and such a parcel still
            // counts in the result.
            foreach (var e in zbedne) e.Remove();
            if (brak.Count == 0) continue;
            var kolejnosc = RejestrSchematow.Klasa(d.Baza.ToString(), d.NazwaKlasy)?.Kolejnosc ?? [];
            var miejsce = kolejnosc.IndexOf(RolaPunktu);
            var nowe = brak.Select(p => new XElement(d.Element.Name.Namespace + RolaPunktu, new XAttribute(Ns.Href, "#" + p.GmlId))).ToList();
            // New links go after the last child whose schema position is at or before the link
            // role, i.e. after existing links or the property preceding them; if the role is
            // absent from the order, miejsce is -1, no child qualifies and they are appended at
            // the end.
            var po = d.Element.Elements().LastOrDefault(e => kolejnosc.IndexOf(e.Name.LocalName) is var i && i >= 0 && i <= miejsce);
            if (po != null) po.AddAfterSelf(nowe);
            else d.Element.Add(nowe);
        }
        return zmiany.Count;
    }

    /// <summary>Pierścienie bloków budynku (wskazujących go albo przez niego wskazanych), które leżą poza jego
    /// obrysem — ich pole wchodzi do pola zabudowy; null, gdy budynek nie ma obrysu.</summary>
    public static IEnumerable<IReadOnlyList<Wspolrzedna>>? BlokiPonadObrys(GrafReferencji graf, ObiektGml budynek)
    {
        var obrys = ParserGeometrii.Pierscienie(budynek.Element);
        if (obrys.FirstOrDefault(r => r.Count > 0) is not { } pierwszy) return null;
        // The first vertex of the first non-empty ring is the shared origin for building and block
        // figures; note Zbuduj takes y before x.
        var (x0, y0) = (pierwszy[0].X, pierwszy[0].Y);
        if (PoleCzesciWspolnej.Zbuduj(obrys, y0, x0) is not { } figura) return null;
        // Blocks are gathered from both directions of the reference graph, limited to current
        // objects whose class name ends with BlokBudynku, and deduplicated.
        var bloki = graf.WskazujacyNa(budynek.GmlId).Select(w => w.Obiekt)
            .Concat(budynek.Referencje.Select(r => graf.Znajdz(r.CelGmlId)).OfType<ObiektGml>())
            .Where(o => o.Aktywny && o.NazwaKlasy.EndsWith("BlokBudynku", StringComparison.Ordinal)).Distinct();
        var wynik = new List<IReadOnlyList<Wspolrzedna>>();
        foreach (var b in bloki)
        {
            var pierscienie = ParserGeometrii.Pierscienie(b.Element);
            // A block whose figure cannot be built is skipped; one whose overlap with the building
            // is below PoleZnikome contributes all its rings.
            if (PoleCzesciWspolnej.Zbuduj(pierscienie, y0, x0) is { } f && PoleCzesciWspolnej.Policz(f, figura) < PrzyjecieDzialek.PoleZnikome)
                wynik.AddRange(pierscienie);
        }
        return wynik;
    }

    // -----------------------------------------------------------------------------------------------

    /// <summary>Każdy element z gml:id w dokumencie ma inny; obiekt bez gml:id to błąd.</summary>
    private static void Identyfikatory(WczytanaBaza wb, List<Usterka> wynik)
    {
        var obiekty = wb.Graf.Obiekty.ToDictionary(o => o.Element);
        // Maps any element, nested ones included, to the nearest enclosing object by walking its
        // ancestors.
        ObiektGml? Obiekt(XElement el) => el.AncestorsAndSelf().Select(a => obiekty.GetValueOrDefault(a)).FirstOrDefault(o => o != null);
        Usterka Blad(XElement el, string gmlId, string komunikat) => new()
        {
            Waga = WagaUsterki.Blad, Linia = Linia(el), Klasa = Obiekt(el)?.NazwaKlasy ?? el.Name.LocalName, GmlId = gmlId, Komunikat = komunikat,
        };

        foreach (var o in wb.Graf.Obiekty.Where(o => o.GmlId.Length == 0))
            wynik.Add(Blad(o.Element, "", "obiekt bez gml:id"));
        var pierwsze = new Dictionary<string, XElement>(StringComparer.Ordinal);
        // Every element with gml:id is checked, geometry parts included; the trimmed value is
        // compared exactly and each repeat cites the line of the first occurrence.
        foreach (var el in wb.Dokument.Descendants())
            if (((string?)el.Attribute(Ns.Gml + "id"))?.Trim() is { Length: > 0 } id && !pierwsze.TryAdd(id, el))
                wynik.Add(Blad(el, Obiekt(el)?.GmlId ?? "", $"gml:id „{id}” powtórzony (pierwszy raz w wierszu {Linia(pierwsze[id])})"));
    }

    private static void Atrybuty(ObiektGml o, SchematAtrybutow schemat, Action<ObiektGml, WagaUsterki, string, Wspolrzedna?, bool> dodaj)
    {
        var baza = o.Baza.ToString();
        var wartosci = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (nazwa, typ) in schemat.Atrybuty(baza, o.NazwaKlasy))
        {
            // Child elements are matched by local name only, and blank values count as absent.
            var teksty = o.Element.Elements().Where(e => e.Name.LocalName == nazwa).Select(e => e.Value.Trim()).Where(v => v.Length > 0).ToList();
            if (teksty.Count == 0)
            {
                if (!WalidatorGml.PustaDopuszczalna(o.NazwaKlasy, nazwa, typ))
                    dodaj(o, WagaUsterki.Blad, $"brak wymaganego atrybutu „{nazwa}”", null, false);
                continue;
            }
            // Only the first value feeds the dependency and precision checks, while every value is
            // type-checked.
            wartosci[nazwa] = teksty[0];
            foreach (var v in teksty)
                if (WalidatorAtrybutu.Sprawdz(typ, v) is (false, var komunikat))
                {
                    dodaj(o, WagaUsterki.Blad, $"{nazwa}: {komunikat}", null, false);
                    // At most one type error is reported per attribute.
                    break;
                }
        }
        foreach (var (atrybut, komunikat) in WalidatorObiektu.SprawdzZaleznosci(baza, o.NazwaKlasy, wartosci))
            dodaj(o, WagaUsterki.Blad, $"{atrybut}: {komunikat}", null, false);
        if (WalidatorObiektu.SprawdzPrecyzje(o.NazwaKlasy, wartosci) is var (a, k))
            dodaj(o, WagaUsterki.Blad, $"{a}: {k}", null, false);
    }

    private static void Geometria(ObiektGml o, KatalogGeometrii katalog, Action<ObiektGml, WagaUsterki, string, Wspolrzedna?, bool> dodaj)
    {
        void Blad(string komunikat, Wspolrzedna? miejsce = null) => dodaj(o, WagaUsterki.Blad, komunikat, miejsce, false);

        // When the class is missing from the catalog, postac is null and an object without
        // geometry is accepted.
        var postac = katalog.Klasa(o.Baza.ToString(), o.NazwaKlasy)?.Geometria;
        if (ParserGeometrii.Wspolrzedne(o.Element).Count == 0)
        {
            if (postac != null) Blad("brak geometrii");
            return;
        }
        var rodzaj = ParserGeometrii.Rodzaj(o.Element);
        if (postac?.Postac is { } p && p != rodzaj)
            Blad($"geometria: {KatalogGeometrii.Opisz(rodzaj)}, a schemat klasy wymaga: {KatalogGeometrii.Opisz(p)}");

        List<Wspolrzedna>? zewn = null;
        var dziury = new List<IReadOnlyList<Wspolrzedna>>();
        // Arcs are replaced before splitting into rings, and consecutive points closer than 1e-6
        // are merged, so repeated vertices do not create zero-length edges.
        foreach (var (wewnetrzny, punkty) in ParserGeometrii.CzesciGeometrii(LukiGeometrii.BezLukow(o.Element)))
        {
            var r = new List<Wspolrzedna>();
            foreach (var (w, _) in punkty)
                if (r.Count == 0 || !r[^1].Blisko(w, 1e-6)) r.Add(w);
            if (rodzaj == RodzajGeom.Liniowy && r.Count < 2)
                Blad("linia o zerowej długości");
            if (rodzaj != RodzajGeom.Powierzchniowy) continue;
            if (!wewnetrzny)
            {
                // An outer ring starts a new polygon, so enclaves are compared only with their own
                // outline and earlier enclaves; an outer ring that then fails its checks leaves
                // zewn null and its enclaves skip the outline check.
                zewn = null;
                dziury.Clear();
            }
            // A closed triangle needs four points because the first is repeated at the end.
            if (r.Count < 4 || !r[0].Blisko(r[^1], 1e-6))
                Blad("pierścień niedomknięty albo o mniej niż trzech wierzchołkach", r.Count > 0 ? r[0] : null);
            else if (Samoprzeciecie(r) is { } x)
                Blad(wewnetrzny ? "obrys enklawy przecina sam siebie" : "obrys przecina sam siebie", x);
            else if (MiaryGeometrii.Powierzchnia(r) < 1e-4)
                Blad("pierścień o zerowym polu", r[0]);
            else if (!wewnetrzny)
                zewn = r;
            else if (zewn != null && KontrolaPierscieni.SprawdzEnklawe(zewn, dziury, r) is { } powod)
                Blad(powod, r[0]);
            else dziury.Add(r);
        }

        if (o.NazwaKlasy == Dzialka && o.Atrybut("poleEwidencyjne") is { Length: > 0 } t
            && double.TryParse(t.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var ha))
        {
            // The reduced area is preferred and plain area used when it is null; e.g.
            // poleEwidencyjne 0.1234 gives 1234 m², and with 1240 from geometry the difference of
            // -6 is reported only if 6 exceeds the allowed deviation.
            var zGeometrii = MiaryGeometrii.PoleZredukowane(o.Element) ?? MiaryGeometrii.Pole(o.Element);
            var dopuszczalna = MiaryGeometrii.OdchylkaDopuszczalnaPola(ParserGeometrii.Pierscienie(o.Element));
            if (zGeometrii > 0 && Math.Abs(ha * 10000 - zGeometrii) > dopuszczalna)
            {
                // With area precision "2" the mismatch may come from rounding to ares, so the
                // reason text is appended.
                var r = new RozbieznoscPola(ha, zGeometrii, ha * 10000 - zGeometrii, dopuszczalna, o.Atrybut("dokladnoscReprezentacjiPola") == "2");
                dodaj(o, WagaUsterki.Uwaga, r.Opis + (r.DoAra ? " — " + RozbieznoscPola.PrzyczynaAr : ""), null, false);
            }
        }
    }

    /// <summary>Punkt styku albo przecięcia niesąsiednich boków pierścienia; null, gdy pierścień jest prosty.</summary>
    private static Wspolrzedna? Samoprzeciecie(IReadOnlyList<Wspolrzedna> r)
    {
        // n is the edge count of a closed ring; j starts at i+2 to skip neighbouring edges, and
        // the pair of the first and last edge is skipped because they share the closing vertex,
        // e.g. a square has n=4 and tests only edges (0,2) and (1,3).
        var n = r.Count - 1;
        for (var i = 0; i < n; i++)
            for (var j = i + 2; j < n; j++)
                if ((i > 0 || j < n - 1) && PrzecieciaOdcinkow.Punkt(r[i], r[i + 1], r[j], r[j + 1]) is { } x)
                    return x;
        return null;
    }

    /// <summary>Działki bieżące, których odwołania do punktów granicznych nie zgadzają się z geometrią:
    /// punkty leżące w wierzchołkach działki, a niewskazane, i odwołania zbędne (punkt poza wierzchołkami,
    /// wersja archiwalna, powtórzenie).</summary>
    private static IEnumerable<(ObiektGml Dzialka, List<ObiektGml> Brak, List<XElement> Zbedne)> PunktyDzialek(GrafReferencji graf)
    {
        // Current boundary points are indexed by rounded position; a point with no point
        // coordinate is left out, so links to it count as redundant.
        var punkty = graf.Obiekty.Where(o => o.Aktywny && o.NazwaKlasy == PunktGraniczny)
            .Select(o => (o, p: ParserGeometrii.PunktWspolrzedna(o.Element)))
            .Where(x => x.p != null).ToLookup(x => Klucz(x.p!.Value), x => x.o);
        foreach (var d in graf.Obiekty.Where(o => o.Aktywny && o.NazwaKlasy == Dzialka).ToList())
        {
            var naGranicy = new Dictionary<string, ObiektGml>(StringComparer.Ordinal);
            // All vertices of every ring, enclaves included, are matched; TryAdd keeps each point
            // once even when it occurs at several vertices.
            foreach (var w in ParserGeometrii.Wspolrzedne(d.Element))
                foreach (var p in punkty[Klucz(w)])
                    naGranicy.TryAdd(p.GmlId, p);
            var wskazane = new HashSet<string>(StringComparer.Ordinal);
            var zbedne = new List<XElement>();
            foreach (var e in d.Element.Elements().Where(e => e.Name.LocalName == RolaPunktu))
            {
                var id = ((string?)e.Attribute(Ns.Href))?.Trim().TrimStart('#') ?? "";
                // A link is redundant when it targets a boundary point not on this parcel's
                // vertices, including archival ones, or repeats an earlier id; links to unknown
                // objects or other classes are left alone here.
                if ((graf.Znajdz(id)?.NazwaKlasy == PunktGraniczny && !naGranicy.ContainsKey(id)) || !wskazane.Add(id))
                    zbedne.Add(e);
            }
            var brak = naGranicy.Values.Where(p => !wskazane.Contains(p.GmlId)).ToList();
            // Only parcels with something to add or remove are returned.
            if (brak.Count > 0 || zbedne.Count > 0) yield return (d, brak, zbedne);
        }
    }
}
