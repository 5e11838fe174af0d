/*
 * Builds 3D building solids by extruding 2D footprints to storey heights. Zbuduj walks each
 * reference graph once. It sorts active objects into buildings, building blocks and other objects,
 * and hands the other objects to BudowniczyWarstw3D. It attaches each block to a building in the
 * same graph, drops buildings outside the map range and keeps at most Limit candidates.
 * ZbudujBudynek then extrudes each kept building's blocks, or its own outline when no block yields
 * a solid, into Sciana3 faces through Wyciagnij, Wielokaty and DodajSciany. Finally the
 * northing/easting extents of the solids and of range-affecting layers are collected into
 * WynikBryl.
 */
namespace DalviBex.Rdzen;

using System.Globalization;
using System.Xml.Linq;

/// <summary>
/// Ściana bryły: płaski wielokąt w układzie ziemskim (ENH) — oś Z pionowa w górę.
/// </summary>
public sealed class Sciana3
{
    /// <summary>Zapamiętany środek ściany.</summary>
    private Wierzcholek3? _srodek;

    /// <summary>
    /// Selects how Trojkaty splits the face: Sciana faces are quads split directly, while Dach and
    /// Spod faces are triangulated as flat polygons.
    /// </summary>
    public required RodzajScianki Rodzaj { get; init; }

    /// <summary>Pierścienie punktów; pierwszy to zewnętrzny, pozostałe to dziury.</summary>
    public required List<Wierzcholek3[]> Pierscienie { get; init; }

    /// <summary>
    /// Unit normal of the face as set by BudowniczyBryl: outward horizontal for walls, (0,0,1) for
    /// a roof, (0,0,-1) for a bottom.
    /// </summary>
    public required double Nx { get; init; }
    public required double Ny { get; init; }
    public required double Nz { get; init; }

    /// <summary>
    /// Cached average of the outer ring; PrzesunZ clears the cache so the next read recomputes it.
    /// </summary>
    public Wierzcholek3 Srodek => _srodek ??= PoliczSrodek();

    /// <summary>
    /// Moves every vertex of every ring vertically in place, so any holder of these ring arrays
    /// sees the shifted points.
    /// </summary>
    public void PrzesunZ(double dz)
    {
        foreach (Wierzcholek3[] pierscien in Pierscienie)
        {
            for (int i = 0; i < pierscien.Length; i++)
            {
                Wierzcholek3 w = pierscien[i];
                // Writes the copy made by the with expression back into the array slot, since
                // changing the local w alone would not alter the ring.
                pierscien[i] = w with { Z = w.Z + dz };
            }
        }
        // Drops the cached centre because it was computed at the old height.
        _srodek = null;
    }

    /// <summary>
    /// Plain vertex average of the outer ring only, not an area centroid; e.g. a square
    /// (0,0),(2,0),(2,2),(0,2) gives (1,1). Rings built here carry no closing duplicate point, so
    /// no vertex is counted twice.
    /// </summary>
    private Wierzcholek3 PoliczSrodek()
    {
        Wierzcholek3[] p = Pierscienie[0];
        double e = 0, n = 0, z = 0;
        foreach (Wierzcholek3 w in p) { e += w.E; n += w.N; z += w.Z; }
        return new Wierzcholek3(e / p.Length, n / p.Length, z / p.Length);
    }

    /// <summary>Ściana jako trójkąty trójwymiarowe.</summary>
    public List<(Wierzcholek3 A, Wierzcholek3 B, Wierzcholek3 C)> Trojkaty()
    {
        List<(Wierzcholek3, Wierzcholek3, Wierzcholek3)> wynik = [];
        // Wall rings come from DodajSciany as four points ordered bottom p1, bottom p2, top p2,
        // top p1; a ring of any other size yields no triangles.
        if (Rodzaj == RodzajScianki.Sciana)
        {
            // Ściana pionowa — czworokąt dzielony na dwa trójkąty.
            Wierzcholek3[] p = Pierscienie[0];
            if (p.Length == 4)
            {
                // Both triangles fan from p[0] and keep the ring order, so their winding normal is
                // h·(dy,-dx,0), the same direction as the stored Nx, Ny.
                wynik.Add((p[0], p[1], p[2]));
                wynik.Add((p[0], p[2], p[3]));
            }
            return wynik;
        }

        // Dach lub spód — płaski wielokąt (z dziurami) triangulowany w rzucie 2D,
        // wszystkie wierzchołki na wysokości pierwszego punktu.
        double z = Pierscienie[0][0].Z;
        // Projects to plan view with E as X and N as Y; the Z taken from the first point is
        // restored on every triangle below.
        List<Punkt2> zew = Pierscienie[0].Select(w => new Punkt2(w.E, w.N)).ToList();
        List<IReadOnlyList<Punkt2>> dziury = [];
        for (int k = 1; k < Pierscienie.Count; k++)
            dziury.Add(Pierscienie[k].Select(w => new Punkt2(w.E, w.N)).ToList());

        // Holes are passed separately so the triangulation leaves them uncovered.
        foreach ((Punkt2 a, Punkt2 b, Punkt2 c) in Triangulacja2D.Trianguluj(zew, dziury))
        {
            // Every triangle vertex is lifted to the same height z, which assumes a horizontal
            // face.
            Wierzcholek3 wa = new(a.X, a.Y, z), wb = new(b.X, b.Y, z), wc = new(c.X, c.Y, z);
            // Spód ma odwróconą kolejność wierzchołków, by patrzył w dół.
            if (Rodzaj == RodzajScianki.Dach)
                wynik.Add((wa, wb, wc));
            else
                wynik.Add((wa, wc, wb));
        }
        return wynik;
    }
}

/// <summary>
/// Pojedynczy budynek: bryła powstaje przez wyciągnięcie obrysu budynku lub jego
/// bloków na wysokość kondygnacji — ściany pionowe, dach u góry,
/// ewentualnie spód u dołu.
/// </summary>
public sealed class BrylaBudynku
{
    /// <summary>
    /// The source building object; Opis reads its identifiers and class name.
    /// </summary>
    public required ObiektGml Budynek { get; init; }
    /// <summary>
    /// All faces of the solid: walls, roofs and bottoms of every extruded block or of the outline.
    /// </summary>
    public List<Sciana3> Sciany { get; } = [];

    /// <summary>
    /// Highest storey count reached by any extruded block, or the above-ground count used for an
    /// outline solid.
    /// </summary>
    public int Kondygnacje { get; set; }
    /// <summary>
    /// Number of blocks that produced geometry; 0 means the solid comes from the building outline.
    /// </summary>
    public int LiczbaBlokow { get; set; }
    /// <summary>
    /// True when the storey count had to be assumed because the source gave no numbers.
    /// </summary>
    public bool BrakDanych { get; set; }
    /// <summary>
    /// Height in metres of the tallest top face, measured from the unshifted base.
    /// </summary>
    public double Wysokosc { get; set; }
    /// <summary>
    /// Starts at 0 and changes only through PrzesunZ, so it records the total vertical shift
    /// applied.
    /// </summary>
    public double PodstawaZ { get; private set; }

    /// <summary>
    /// Shifts faces and base together so PodstawaZ stays in step with the vertices.
    /// </summary>
    public void PrzesunZ(double dz)
    {
        foreach (Sciana3 s in Sciany) s.PrzesunZ(dz);
        PodstawaZ += dz;
    }

    public string Opis()
    {
        // Falls back to the GML id when the local identifier is empty.
        string id = string.IsNullOrEmpty(Budynek.Id.LokalnyId)
            ? Budynek.GmlId : Budynek.Id.LokalnyId;
        string kond = BrakDanych
            ? "brak liczby kondygnacji (przyjęto 1)"
            : $"kondygnacji nadziemnych: {Kondygnacje}";
        // A positive block count is listed; zero is described as a solid built from the outline.
        string bloki = LiczbaBlokow > 0
            ? $", bloków: {LiczbaBlokow}" : ", z obrysu budynku";
        // Height is printed with one decimal and a dot separator whatever the current culture,
        // e.g. 9 gives "9.0".
        return $"{Budynek.NazwaKlasy}  {id}  —  {kond}{bloki}, wysokość ok. " +
               $"{Wysokosc.ToString("0.0", CultureInfo.InvariantCulture)} m";
    }
}

public sealed class UstawieniaBryl
{
    /// <summary>Wysokość jednej kondygnacji w metrach.</summary>
    public double WysokoscKondygnacji { get; set; } = 3.0;
    /// <summary>
    /// Maximum number of buildings kept by Zbuduj; extra ones are dropped by distance from the
    /// range centre.
    /// </summary>
    public int Limit { get; set; } = 3000;
    /// <summary>
    /// When false, objects other than buildings and blocks are not collected, so no 3D layers are
    /// built from them.
    /// </summary>
    public bool Warstwy { get; set; } = true;
    /// <summary>
    /// This and the following values, up to LimitDrzew, are read by BudowniczyWarstw3D, which
    /// receives the whole settings object; the solids code here does not use them.
    /// </summary>
    public int LimitElementow { get; set; } = 5000;

    public double WysokoscSkarpy { get; set; } = 1.0;
    public double WysokoscStopnia { get; set; } = 0.175;
    public double GlebokoscStopnia { get; set; } = 0.30;
    public double WysokoscDrzewa { get; set; } = 8.0;
    public int LimitDrzew { get; set; } = 2000;

    /// <summary>Zakres mapy (obwiednia) — budynki spoza niego pominięte.</summary>
    public Obwiednia? Zakres { get; set; }
    /// <summary>
    /// Handed on with the settings to the layer builder; not read in this class.
    /// </summary>
    public KatalogWarstw? Katalog { get; set; }

    /// <summary>Kod EPSG układu źródłowego.</summary>
    public int UkladEPSG { get; set; }
}

/// <summary>
/// Result of BudowniczyBryl.Zbuduj: solids, 3D layers, extents and counts of skipped buildings.
/// </summary>
public sealed class WynikBryl
{
    public List<BrylaBudynku> Bryly { get; } = [];
    /// <summary>
    /// Default has min above max on both axes and stays so when nothing was built; Zbuduj passes
    /// northing bounds first, then easting.
    /// </summary>
    public Obwiednia Zasieg { get; set; } = new Obwiednia(1, 0, 1, 0);
    /// <summary>
    /// Counts solids whose storey count was assumed.
    /// </summary>
    public int BezDanych { get; set; }
    /// <summary>
    /// Buildings skipped as underground only.
    /// </summary>
    public int Podziemnych { get; set; }
    /// <summary>
    /// Buildings skipped because neither blocks nor outline gave a polygon.
    /// </summary>
    public int BezGeometrii { get; set; }
    /// <summary>
    /// Candidates dropped by the Limit cut.
    /// </summary>
    public int Uciete { get; set; }

    /// <summary>Warstwy topograficzne 3D.</summary>
    public List<Warstwa3D> Warstwy { get; } = [];
    /// <summary>Zasięg całej sceny — bryły budynków plus warstwy wpływające na zasięg.</summary>
    public Obwiednia ZasiegSceny { get; set; } = new Obwiednia(1, 0, 1, 0);

    /// <summary>Model terenu.</summary>
    public SiatkaTerenu? Teren { get; set; }
}

/// <summary>
/// Wyciąga z każdego budynku (i jego bloków) bryłę 3D przez wyciągnięcie obrysów
/// na wysokość kondygnacji.
/// </summary>
public static class BudowniczyBryl
{
    /// <summary>
    /// Class names are matched exactly and case-sensitively.
    /// </summary>
    static readonly HashSet<string> KlasyBudynkow = new(StringComparer.Ordinal)
        { "EGB_Budynek", "OT_BudynekNiewykazanyWEGIB" };
    static readonly HashSet<string> KlasyBlokow = new(StringComparer.Ordinal)
        { "EGB_BlokBudynku", "OT_BlokBudynku" };

    /// <summary>
    /// Each graph is processed independently: blocks can only attach to buildings found in the same
    /// graph.
    /// </summary>
    public static WynikBryl Zbuduj(IEnumerable<GrafReferencji> grafy, UstawieniaBryl ust)
    {
        WynikBryl wynik = new();
        // Buildings that passed the range test, with their blocks and squared distance from the
        // range centre.
        List<(ObiektGml Budynek, List<ObiektGml> Bloki, double Dystans)> kandydaci = [];
        // Reused across graphs and cleared after each hand-off, so every graph's other objects are
        // passed to the layer builder exactly once.
        List<ObiektGml> resztaWarstw = [];

        // Without a non-empty range the centre stays (0,0), so the Limit cut ranks buildings by
        // distance from the origin.
        double cx = 0, cy = 0;
        if (ust.Zakres is { } zakr0 && !zakr0.Pusta)
        {
            cx = (zakr0.MinX + zakr0.MaxX) / 2.0;
            cy = (zakr0.MinY + zakr0.MaxY) / 2.0;
        }

        foreach (GrafReferencji graf in grafy)
        {
            List<ObiektGml> budynki = [];
            Dictionary<string, List<ObiektGml>> doBudynku = new(StringComparer.Ordinal);
            List<ObiektGml> bloki = [];
            foreach (ObiektGml o in graf.Obiekty)
            {
                // Inactive objects are ignored entirely, including for layers.
                if (!o.Aktywny) continue;
                if (KlasyBudynkow.Contains(o.NazwaKlasy)) budynki.Add(o);
                else if (KlasyBlokow.Contains(o.NazwaKlasy)) bloki.Add(o);
                else if (ust.Warstwy) resztaWarstw.Add(o);
            }

            if (resztaWarstw.Count > 0)
            {
                // The graph's buildings are passed along with the other objects.
                BudowniczyWarstw3D.Dodaj(wynik.Warstwy, resztaWarstw, budynki, ust, cx, cy);
                resztaWarstw.Clear();
            }

            // Ids of this graph's buildings, used to resolve block references.
            HashSet<string> idBudynkow = new(budynki.Select(b => b.GmlId), StringComparer.Ordinal);
            // A block whose references name no building in this graph is dropped.
            foreach (ObiektGml blok in bloki)
                foreach (Referencja r in blok.Referencje)
                    if (idBudynkow.Contains(r.CelGmlId))
                    {
                        // Blok trafia do pierwszego wskazanego budynku.
                        if (!doBudynku.TryGetValue(r.CelGmlId, out List<ObiektGml>? lista))
                            doBudynku[r.CelGmlId] = lista = [];
                        lista.Add(blok);
                        // Stops at the first matching reference so a block joins only one
                        // building.
                        break;
                    }

            foreach (ObiektGml b in budynki)
            {
                // Budynek poza zakresem pomijany, chyba że któryś z jego bloków w nim leży.
                doBudynku.TryGetValue(b.GmlId, out List<ObiektGml>? blokiDoBudynku);
                // Buildings without blocks get an empty list so later code needs no null checks.
                blokiDoBudynku ??= [];
                // Applies only when a non-empty range is set; the building stays when its own
                // envelope or any of its blocks' envelopes touches it.
                if (ust.Zakres is { } zakr && !zakr.Pusta
                    && !Przecina(b.Obwiednia, zakr)
                    && !blokiDoBudynku.Any(bl => Przecina(bl.Obwiednia, zakr)))
                    continue;
                // An empty building envelope falls back to the first block's envelope for the
                // distance.
                Obwiednia ob = b.Obwiednia;
                if (ob.Pusta && blokiDoBudynku.Count > 0)
                    ob = blokiDoBudynku[0].Obwiednia;
                // Squared distance of the envelope centre; e.g. centre (13,24) against (10,20)
                // gives 9+16=25. An empty envelope gets 0 and sorts first.
                double dystans = ob.Pusta ? 0 :
                    Math.Pow((ob.MinX + ob.MaxX) / 2.0 - cx, 2)
                  + Math.Pow((ob.MinY + ob.MaxY) / 2.0 - cy, 2);
                kandydaci.Add((b, blokiDoBudynku, dystans));
            }
        }

        // Zbyt wiele (np. duży powiat) — weź najbliżej środka mapy, żeby zostały ogarnialne.
        if (kandydaci.Count > ust.Limit)
        {
            // E.g. 3500 candidates with Limit 3000 records 500 cut.
            wynik.Uciete = kandydaci.Count - ust.Limit;
            // The sort is stable, so equal distances keep graph order.
            kandydaci = kandydaci.OrderBy(k => k.Dystans).Take(ust.Limit).ToList();
        }

        // Inverted sentinels: after the loops minN <= maxN holds only if at least one vertex was
        // seen.
        double minN = double.MaxValue, maxN = double.MinValue;
        double minE = double.MaxValue, maxE = double.MinValue;
        foreach ((ObiektGml budynek, List<ObiektGml> bloki, _) in kandydaci)
        {
            // Outline fallback and skip reasons are decided there; a null result leaves a reason
            // in powod.
            BrylaBudynku? bryla = ZbudujBudynek(
                budynek, bloki, ust.WysokoscKondygnacji, out BudowniczyBryl.PowodPominiecia powod);
            if (bryla == null)
            {
                if (powod == BudowniczyBryl.PowodPominiecia.Podziemny) wynik.Podziemnych++;
                else wynik.BezGeometrii++;
                continue;
            }
            if (bryla.BrakDanych) wynik.BezDanych++;
            wynik.Bryly.Add(bryla);
            // Only the first ring of each face is scanned; hole walls are separate faces, so their
            // points are still covered.
            foreach (Sciana3 sc in bryla.Sciany)
                foreach (Wierzcholek3 w in sc.Pierscienie[0])
                {
                    if (w.N < minN) minN = w.N;
                    if (w.N > maxN) maxN = w.N;
                    if (w.E < minE) minE = w.E;
                    if (w.E > maxE) maxE = w.E;
                }
        }
        // Only with solids is the building extent replaced; otherwise the branch below may set it.
        if (wynik.Bryly.Count > 0)
            wynik.Zasieg = new Obwiednia(minN, maxN, minE, maxE);

        // Must run after every graph has added its objects and before layer elements are read for
        // extents.
        BudowniczyWarstw3D.Zakoncz(wynik.Warstwy, ust);

        // Warstwy wpływające na zasięg poszerzają zasięg sceny.
        foreach (Warstwa3D w in wynik.Warstwy)
        {
            // Only layers whose style asks for it enlarge the scene extent.
            if (!w.Styl.WplywaNaZasieg) continue;
            foreach (ElementPlaski el in w.Elementy)
                foreach (Wierzcholek3 z in el.Wszystkie())
                {
                    if (z.N < minN) minN = z.N;
                    if (z.N > maxN) maxN = z.N;
                    if (z.E < minE) minE = z.E;
                    if (z.E > maxE) maxE = z.E;
                }
        }
        // Scene extent grows from the building extent, so it always contains it when solids exist.
        if (wynik.Bryly.Count > 0 || minN <= maxN)
            wynik.ZasiegSceny = new Obwiednia(minN, maxN, minE, maxE);

        // Brak brył — zasięgiem są działki ewidencyjne, a gdy ich nie ma, cała scena.
        if (wynik.Bryly.Count == 0 && minN <= maxN)
        {
            // First parcel layer that has elements; other layers are not considered.
            Warstwa3D? dzialki = wynik.Warstwy.FirstOrDefault(
                w => w.Klasa == "EGB_DzialkaEwidencyjna" && w.Elementy.Count > 0);
            if (dzialki == null)
                wynik.Zasieg = wynik.ZasiegSceny;
            else
            {
                // Separate sentinels so the parcel extent ignores other layers; the layer has
                // elements, so these get set unless its elements have no vertices.
                double dnN = double.MaxValue, gnN = double.MinValue;
                double dnE = double.MaxValue, gnE = double.MinValue;
                foreach (ElementPlaski el in dzialki.Elementy)
                    foreach (Wierzcholek3 z in el.Wszystkie())
                    {
                        if (z.N < dnN) dnN = z.N;
                        if (z.N > gnN) gnN = z.N;
                        if (z.E < dnE) dnE = z.E;
                        if (z.E > gnE) gnE = z.E;
                    }
                wynik.Zasieg = new Obwiednia(dnN, gnN, dnE, gnE);
            }
        }

        return wynik;
    }

    /// <summary>
    /// Prefers blocks; the building outline is used only when no block yields geometry. Returns
    /// null with a reason when nothing can be built.
    /// </summary>
    public static BrylaBudynku? ZbudujBudynek(ObiektGml budynek, IReadOnlyList<ObiektGml> bloki,
        double wysokoscKondygnacji, out PowodPominiecia powod)
    {
        powod = PowodPominiecia.Brak;
        BrylaBudynku bryla = new() { Budynek = budynek };

        // Both counts are null when the child is missing or not an integer.
        int? nadz = Liczba(budynek.Element, "liczbaKondygnacjiNadziemnych");
        int? podz = Liczba(budynek.Element, "liczbaKondygnacjiPodziemnych");

        // Budynek wyłącznie podziemny nie ma bryły nad terenem.
        bool podziemne = podz is not null and not 0 && nadz is null or 0;
        if (podziemne) { powod = PowodPominiecia.Podziemny; return null; }

        double maxWys = 0;
        int maxLiczbaKondygnacji = 0;

        foreach (ObiektGml blok in bloki)
        {
            // A missing child gives an empty string, which never matches.
            string rodzaj = Tekst(blok.Element, "rodzajBloku").ToLowerInvariant();
            // Blocks whose kind is p or z, in any letter case, are not extruded.
            bool konstrukcyjne = rodzaj is "p" or "z";
            if (konstrukcyjne) continue;

            int? wysoki = Liczba(blok.Element, "numerNajwyzszejKondygnacji");
            int? niski = Liczba(blok.Element, "numerNajnizszejKondygnacji");
            // Blok tylko podziemny pomijany.
            if (wysoki is { } nz && nz <= 0) continue;
            // Both numbers missing means the extent is assumed, which marks the solid as lacking
            // data.
            bool obliczony = wysoki is null && niski is null;
            // Missing top falls back to the bottom, then to 1, and is raised to at least 1.
            int wys = wysoki ?? niski ?? 1;
            if (wys < 1) wys = 1;
            // Bottom defaults to 1, is raised to 1 and never exceeds the top; e.g. bottom 2, top 4
            // at 3 m gives zDol 3 and zGora 12, while bottom -1, top 3 starts at 0.
            int doln = niski ?? 1;
            if (doln < 1) doln = 1;
            if (doln > wys) doln = wys;
            List<(bool Wewnetrzny, List<(Wspolrzedna Wspolrzedna, double? Z)> Punkty)> czesci
                = ParserGeometrii.CzesciGeometrii(blok.Element);
            double zDol = (doln - 1) * wysokoscKondygnacji;
            double zGora = wys * wysokoscKondygnacji;
            // Only a block that produced polygons counts toward the block number and the maximum
            // height.
            if (Wyciagnij(bryla, czesci, zDol, zGora))
            {
                bryla.LiczbaBlokow++;
                if (obliczony) bryla.BrakDanych = true;
                if (wys > maxLiczbaKondygnacji) maxLiczbaKondygnacji = wys;
                if (zGora > maxWys) maxWys = zGora;
            }
        }

        // Bez bloków — bryła z obrysu budynku na liczbę kondygnacji nadziemnych
        // (brak liczby: 1 kondygnacja i oznaczenie braku danych).
        bool bezBlokow = bryla.Sciany.Count == 0;
        // Also reached when every block was skipped or had no usable polygon.
        if (bezBlokow)
        {
            // A missing, zero or negative above-ground count means one storey is assumed.
            bool brakLiczby = nadz is null or <= 0;
            int wysZ = brakLiczby ? 1 : nadz!.Value;
            List<(bool Wewnetrzny, List<(Wspolrzedna Wspolrzedna, double? Z)> Punkty)> czesci
                = ParserGeometrii.CzesciGeometrii(budynek.Element);
            // Outline starts at ground level, so no bottom face is added.
            if (!Wyciagnij(bryla, czesci, 0, wysZ * wysokoscKondygnacji))
            {
                powod = PowodPominiecia.BezGeometrii;
                return null;
            }
            bryla.LiczbaBlokow = 0;   // bryła z obrysu budynku, nie z bloków
            bryla.BrakDanych = brakLiczby;
            // Overwrites any value from blocks, which cannot exist here since no block added
            // faces.
            maxWys = wysZ * wysokoscKondygnacji;
            maxLiczbaKondygnacji = wysZ;
        }

        // Values left at 0 never reach a returned solid, since either a block or the outline
        // succeeded.
        bryla.Kondygnacje = maxLiczbaKondygnacji;
        bryla.Wysokosc = maxWys;
        return bryla;
    }

    // ---------------- Wielokąty ----------------

    /// <summary>
    /// Wyciąga wielokąty z części geometrii na wysokość od <paramref name="zDol"/>
    /// do <paramref name="zGora"/>: ściany boczne, dach i — gdy bryła nie stoi na
    /// ziemi — spód. Zwraca false, gdy nie ma żadnego wielokąta.
    /// </summary>
    private static bool Wyciagnij(BrylaBudynku bryla,
        List<(bool Wewnetrzny, List<(Wspolrzedna Wspolrzedna, double? Z)> Punkty)> czesci,
        double zDol, double zGora)
    {
        // Outer rings come counterclockwise and holes clockwise, which gives the wall normals
        // their outward direction.
        List<(List<Punkt2> Obrys, List<List<Punkt2>> Wyspy)> wielokaty = Wielokaty(czesci);
        if (wielokaty.Count == 0) return false;
        foreach ((List<Punkt2> obrys, List<List<Punkt2>> wyspy) in wielokaty)
        {
            // Hole rings get walls too; with clockwise order their normals point into the hole,
            // away from the solid.
            DodajSciany(bryla, obrys, zDol, zGora);
            foreach (List<Punkt2> wyspa in wyspy)
                DodajSciany(bryla, wyspa, zDol, zGora);

            // Roof keeps the outer ring first, as Sciana3 expects, followed by its holes.
            List<Wierzcholek3[]> dach = [Na3D(obrys, zGora)];
            foreach (List<Punkt2> wyspa in wyspy)
                dach.Add(Na3D(wyspa, zGora));
            bryla.Sciany.Add(new Sciana3
                { Rodzaj = RodzajScianki.Dach, Pierscienie = dach, Nx = 0, Ny = 0, Nz = 1 });

            // A bottom face is added only when the block starts above ground; the 1 mm threshold
            // absorbs rounding.
            if (zDol > 0.001)
            {
                List<Wierzcholek3[]> spod = [Na3D(obrys, zDol)];
                foreach (List<Punkt2> wyspa in wyspy)
                    spod.Add(Na3D(wyspa, zDol));
                bryla.Sciany.Add(new Sciana3
                    { Rodzaj = RodzajScianki.Spod, Pierscienie = spod, Nx = 0, Ny = 0, Nz = -1 });
            }
        }
        return true;
    }

    /// <summary>
    /// Składa części geometrii w wielokąty: część zewnętrzna zaczyna nowy wielokąt
    /// (przeciwnie do zegara), wewnętrzna staje się dziurą ostatniego (zgodnie z zegarem).
    /// Części zdegenerowane są pomijane.
    /// </summary>
    internal static List<(List<Punkt2> Obrys, List<List<Punkt2>> Wyspy)> Wielokaty(
        List<(bool Wewnetrzny, List<(Wspolrzedna Wspolrzedna, double? Z)> Punkty)> czesci)
    {
        // Order of parts matters: each hole belongs to the most recent outer ring.
        List<(List<Punkt2> Obrys, List<List<Punkt2>> Wyspy)> wynik = [];
        foreach ((bool wewnetrzny, List<(Wspolrzedna Wspolrzedna, double? Z)> pct) in czesci)
        {
            List<Punkt2>? p = Oczysc(pct);
            // Degenerate parts are skipped without affecting ring assignment.
            if (p is null) continue;
            // A hole with no preceding outer ring is treated as an outer ring.
            if (!wewnetrzny || wynik.Count == 0)
            {
                Orientuj(p, true);
                wynik.Add((p, []));
            }
            else
            {
                Orientuj(p, false);
                wynik[^1].Wyspy.Add(p);
            }
        }
        return wynik;
    }

    /// <summary>
    /// Lifts a plan ring to height z without adding a closing point.
    /// </summary>
    internal static Wierzcholek3[] Na3D(List<Punkt2> p, double z)
        => p.Select(x => new Wierzcholek3(x.X, x.Y, z)).ToArray();

    // ---------------- Ściany bryły: boki, dach, podstawa ----------------

    private static void DodajSciany(BrylaBudynku bryla, List<Punkt2> pierscien, double zDol, double zGora)
    {
        // Rings are unclosed, so n edges include the wrap from the last point to the first.
        int n = pierscien.Count;
        for (int i = 0; i < n; i++)
        {
            // The modulo gives the closing edge; for the last point, p2 is pierscien[0].
            Punkt2 p1 = pierscien[i], p2 = pierscien[(i + 1) % n];
            double dx = p2.X - p1.X, dy = p2.Y - p1.Y;
            double d = Math.Sqrt(dx * dx + dy * dy);
            // Near-zero edges are skipped to avoid dividing by d.
            if (d < 1e-6) continue;
            // Normal is (dy,-dx)/d; e.g. edge (0,0)→(4,0) gives (0,-1), pointing away from a
            // counterclockwise interior.
            bryla.Sciany.Add(new Sciana3
            {
                Rodzaj = RodzajScianki.Sciana,
                Pierscienie =
                [
                    [new Wierzcholek3(p1.X, p1.Y, zDol), new Wierzcholek3(p2.X, p2.Y, zDol),
                     new Wierzcholek3(p2.X, p2.Y, zGora), new Wierzcholek3(p1.X, p1.Y, zGora)],
                ],
                Nx = dy / d,
                Ny = -dx / d,
                Nz = 0,
            });
        }
    }

    // ---------------- Czyszczenie i pomocnicze ----------------

    /// <summary>
    /// Punkty pierścienia jako <see cref="Punkt2"/> (E, N), bez powtórzonych kolejnych
    /// punktów i bez domknięcia; null, gdy pierścień ma mniej niż trzy punkty lub zerowe pole.
    /// </summary>
    internal static List<Punkt2>? Oczysc(IReadOnlyList<(Wspolrzedna Wspolrzedna, double? Z)> punkty)
    {
        // Returns points with E as X and N as Y; the per-point Z is discarded.
        List<Punkt2> p = [];
        foreach ((Wspolrzedna wspolrzedna, _) in punkty)
        {
            // Source X becomes Punkt2.Y and source Y becomes Punkt2.X, giving the (E, N) order.
            Punkt2 punkt = new(wspolrzedna.Y, wspolrzedna.X);
            // Squared threshold 1e-10 drops consecutive points closer than 1e-5 units.
            if (p.Count == 0 || Odl2(p[^1], punkt) > 1e-10) p.Add(punkt);
        }
        while (p.Count > 1 && Odl2(p[0], p[^1]) <= 1e-10) p.RemoveAt(p.Count - 1);
        // Rejects fewer than three points or an absolute area below 1e-6.
        return p.Count < 3 || Math.Abs(Triangulacja2D.Pole(p)) < 1e-6 ? null : p;
    }

    /// <summary>Odwraca pierścień, gdy jego orientacja jest inna niż żądana.</summary>
    internal static void Orientuj(List<Punkt2> p, bool przeciwnieDoZegara)
    {
        // Positive Pole is taken as counterclockwise; a mismatch with the requested direction
        // reverses the list in place.
        if (Triangulacja2D.Pole(p) > 0 != przeciwnieDoZegara) p.Reverse();
    }

    /// <summary>
    /// Squared distance, so thresholds compared against it are squared too.
    /// </summary>
    private static double Odl2(Punkt2 a, Punkt2 b)
    { double dx = a.X - b.X, dy = a.Y - b.Y; return dx * dx + dy * dy; }

    /// <summary>
    /// Inclusive test: envelopes that only touch count as intersecting, and an empty envelope never
    /// intersects.
    /// </summary>
    internal static bool Przecina(Obwiednia a, Obwiednia b)
        => !a.Pusta && !b.Pusta && a.MaxX >= b.MinX && a.MinX <= b.MaxX
           && a.MaxY >= b.MinY && a.MinY <= b.MaxY;

    /// <summary>
    /// Matches the first direct child by local name regardless of namespace, trims its text and
    /// returns "" when absent.
    /// </summary>
    internal static string Tekst(XElement e, string nazwa)
        => e.Elements().FirstOrDefault(x => x.Name.LocalName == nazwa)?.Value.Trim() ?? "";

    /// <summary>
    /// Parses with invariant culture, allowing a sign and surrounding whitespace; anything else
    /// gives null.
    /// </summary>
    private static int? Liczba(XElement e, string nazwa)
        => int.TryParse(Tekst(e, nazwa), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int v) ? v : null;

    /// <summary>
    /// Brak means a solid was returned; the other two values are set only alongside a null result.
    /// </summary>
    public enum PowodPominiecia { Brak, Podziemny, BezGeometrii, }
}
