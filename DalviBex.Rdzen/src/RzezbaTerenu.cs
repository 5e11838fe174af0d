/*
 * Builds a regular height grid from a DEM over a scene extent enlarged by a margin. Holes are
 * filled, and heights are stored relative to the terrain at the scene centre, multiplied by an
 * exaggeration factor. SiatkaTerenu answers bilinear height queries on that grid. Zastosuj uses it
 * to place a WynikBryl on the terrain: buildings move as a whole, flat elements are shifted or
 * projected vertex by vertex, and the grid is then stored on the result so a second call does
 * nothing. Obwiednia X is treated as northing N and Y as easting E.
 */
namespace DalviBex.Rdzen;

/// <summary>
/// Siatka wysokości terenu (E, N) odczytana z NMT, o stałym kroku.
/// </summary>
public sealed class SiatkaTerenu
{
    /// <summary>
    /// Coordinates of the grid's first node, index 0.
    /// </summary>
    public required double E0 { get; init; }
    public required double N0 { get; init; }
    /// <summary>Krok w metrach, ten sam wzdłuż E i N.</summary>
    public required double Krok { get; init; }
    public required int LiczbaE { get; init; }
    public required int LiczbaN { get; init; }
    /// <summary>Wysokości względne [m] — <c>Z[(n * LiczbaE) + e]</c>, n = indeks N, e = indeks E.</summary>
    public required double[] Z { get; init; }
    public double Z0 { get; init; }
    public double MinNpm { get; init; }
    public double MaxNpm { get; init; }
    public int Uzupelnionych { get; init; }
    /// <summary>
    /// Coordinate of the last node along E.
    /// </summary>
    public double E1 => E0 + Krok * (LiczbaE - 1);
    public double N1 => N0 + Krok * (LiczbaN - 1);

    /// <summary>Dwuliniowa interpolacja wysokości wzg. pod punktem [E, N].</summary>
    public double Wysokosc(double e, double n)
    {
        // Grid-unit position, clamped so that points outside the grid take the edge heights.
        double fe = Math.Clamp((e - E0) / Krok, 0, LiczbaE - 1);
        double fn = Math.Clamp((n - N0) / Krok, 0, LiczbaN - 1);
        // The cell index is capped at count−2 so the +1 node always exists, and on the last node
        // te becomes 1. This needs at least two nodes per axis, which Zbuduj ensures. Example:
        // Krok 2, E0 0, e = 3 gives fe 1.5, e0 1, te 0.5.
        int e0 = Math.Min((int)fe, LiczbaE - 2), n0 = Math.Min((int)fn, LiczbaN - 2);
        double te = fe - e0, tn = fn - n0;
        double z00 = Z[n0 * LiczbaE + e0], z10 = Z[n0 * LiczbaE + e0 + 1];
        double z01 = Z[(n0 + 1) * LiczbaE + e0], z11 = Z[(n0 + 1) * LiczbaE + e0 + 1];
        return (z00 * (1 - te) + z10 * te) * (1 - tn) + (z01 * (1 - te) + z11 * te) * tn;
    }

    /// <summary>Współczynnik przewyższenia, przez który pomnożono wysokości względne.</summary>
    public double Przewyzszenie { get; init; } = 1;
}

public static class Teren3D
{
    /// <summary>
    /// Margines wokół sceny [m]: co najmniej 40 m albo 35% dłuższego boku zasięgu.
    /// </summary>
    public static double Margines(Obwiednia zasieg)
        => Math.Max(40.0, 0.35 * Math.Max(zasieg.MaxX - zasieg.MinX, zasieg.MaxY - zasieg.MinY));

    /// <summary>Zakres siatki [m] — zasięg sceny powiększony o <see cref="Margines"/>.</summary>
    public static Obwiednia ZakresSiatki(Obwiednia zasieg)
    {
        double m = Margines(zasieg);
        return new Obwiednia(zasieg.MinX - m, zasieg.MaxX + m, zasieg.MinY - m, zasieg.MaxY + m);
    }

    /// <summary>
    /// Siatka pokrywająca <paramref name="zasiegSceny"/> z marginesem, odczytana z NMT.
    /// </summary>
    public static SiatkaTerenu Zbuduj(TerenNmt nmt, Obwiednia zasiegSceny,
        double przewyzszenie = 1, int maxBokow = 80)
    {
        if (zasiegSceny.Pusta) return null;
        var zakres = ZakresSiatki(zasiegSceny);
        double szer = zakres.MaxY - zakres.MinY;   // E
        double dlug = zakres.MaxX - zakres.MinX;   // N
        // The longer side is split into maxBokow sections (at least 8), with a step of no less
        // than 1 m. A 500 m side with 80 sections gives 6.25 m.
        double krok = Math.Max(1.0, Math.Max(szer, dlug) / Math.Max(8, maxBokow));
        // Ceiling plus one node puts the last node on or beyond the far edge of the range.
        int liczbaE = (int)Math.Ceiling(szer / krok) + 1;
        int liczbaN = (int)Math.Ceiling(dlug / krok) + 1;
        liczbaE = Math.Max(liczbaE, 2);
        liczbaN = Math.Max(liczbaN, 2);

        var surowe = new double[liczbaE * liczbaN];
        int wczytane = 0;
        double min = double.MaxValue, max = double.MinValue, suma = 0;
        for (int n = 0; n < liczbaN; n++)
            for (int e = 0; e < liczbaE; e++)
            {
                // n runs along X and e along Y. Nodes the DEM does not cover are marked NaN and
                // left out of min, max and sum.
                double? w = nmt.Wysokosc(zakres.MinX + n * krok, zakres.MinY + e * krok);
                if (w is { } wart)
                {
                    surowe[n * liczbaE + e] = wart;
                    wczytane++;
                    suma += wart;
                    if (wart < min) min = wart;
                    if (wart > max) max = wart;
                }
                else
                    surowe[n * liczbaE + e] = double.NaN;
            }
        if (wczytane == 0) return null;
        // Counts every node that was not read, whether a neighbour or the overall mean fills it
        // later.
        int uzupelnionych = surowe.Length - wczytane;
        // Brakujące komórki wypełnia średnia znanych sąsiadów (4-sąsiedztwo), przebieg po przebiegu;
        // co zostanie, dostaje średnią wszystkich odczytanych wysokości.
        for (int przebieg = 0; przebieg < liczbaE + liczbaN && uzupelnionych > 0; przebieg++)
        {
            // Fills are computed from the previous pass and applied together, so each pass grows
            // the known area by one ring and the result does not depend on scan order.
            var wypelnienia = new List<(int i, double z)>();
            for (int n = 0; n < liczbaN; n++)
                for (int e = 0; e < liczbaE; e++)
                {
                    if (!double.IsNaN(surowe[n * liczbaE + e])) continue;
                    double s = 0; int ile = 0;
                    if (e > 0 && !double.IsNaN(surowe[n * liczbaE + e - 1])) { s += surowe[n * liczbaE + e - 1]; ile++; }
                    if (e < liczbaE - 1 && !double.IsNaN(surowe[n * liczbaE + e + 1])) { s += surowe[n * liczbaE + e + 1]; ile++; }
                    if (n > 0 && !double.IsNaN(surowe[(n - 1) * liczbaE + e])) { s += surowe[(n - 1) * liczbaE + e]; ile++; }
                    if (n < liczbaN - 1 && !double.IsNaN(surowe[(n + 1) * liczbaE + e])) { s += surowe[(n + 1) * liczbaE + e]; ile++; }
                    if (ile > 0) wypelnienia.Add((n * liczbaE + e, s / ile));
                }
            if (wypelnienia.Count == 0) break;
            foreach (var (i, zw) in wypelnienia) surowe[i] = zw;
        }
        // The mean covers read heights only, so filled values do not bias it.
        double srednia = suma / wczytane;
        for (int i = 0; i < surowe.Length; i++) if (double.IsNaN(surowe[i])) surowe[i] = srednia;
        double srodekN = (zasiegSceny.MinX + zasiegSceny.MaxX) / 2.0;
        double srodekE = (zasiegSceny.MinY + zasiegSceny.MaxY) / 2.0;
        // The reference height is taken at the centre of the scene extent, not of the enlarged
        // grid, with the mean as fallback where the DEM has no value. MinNpm and MaxNpm stay
        // absolute.
        double z0 = nmt.Wysokosc(srodekN, srodekE) ?? srednia;
        // The factor is clamped to 0.1–50. A node at 212 m with z0 200 and factor 2 stores 24.
        double a = Math.Clamp(przewyzszenie, 0.1, 50.0);
        var z = new double[surowe.Length];
        for (int i = 0; i < surowe.Length; i++)
            z[i] = (surowe[i] - z0) * a;
        return new SiatkaTerenu
        {
            E0 = zakres.MinY, N0 = zakres.MinX, Krok = krok,
            LiczbaE = liczbaE, LiczbaN = liczbaN, Z = z, Z0 = z0, Przewyzszenie = a,
            MinNpm = min, MaxNpm = max, Uzupelnionych = uzupelnionych
        };
    }

    /// <summary>
    /// Osadza bryły i elementy warstw na terenie: budynek przesuwa się o najniższą
    /// wysokość terenu pod wierzchołkami swojej podstawy.
    /// </summary>
    public static void Zastosuj(WynikBryl wynik, SiatkaTerenu siatka)
    {
        if (wynik.Teren is not null) return; // już osadzone

        foreach (var br in wynik.Bryly)
            Bryla(br, siatka);

        foreach (var warstwa in wynik.Warstwy)
            foreach (var el in warstwa.Elementy)
                Element(el, siatka);

        wynik.Teren = siatka;
    }

    private static void Bryla(BrylaBudynku br, SiatkaTerenu s)
    {
        // The anchor is the lowest terrain height under vertices at Z ≈ 0, which are treated as
        // the base. If there are none, the terrain at the vertex centroid is used, and the whole
        // building is passed to PrzesunZ with that value.
        double dz = double.MaxValue;
        double sumaE = 0, sumaN = 0;
        int liczbaWierzcholkow = 0;
        foreach (var sciana in br.Sciany)
            foreach (var pierscien in sciana.Pierscienie)
                foreach (var w in pierscien)
                {
                    sumaE += w.E;
                    sumaN += w.N;
                    liczbaWierzcholkow++;
                    if (w.Z <= 1e-6)
                        dz = Math.Min(dz, s.Wysokosc(w.E, w.N));
                }
        if (liczbaWierzcholkow == 0) return;
        if (dz == double.MaxValue)
            dz = s.Wysokosc(sumaE / liczbaWierzcholkow, sumaN / liczbaWierzcholkow);
        br.PrzesunZ(dz);
    }

    private static Wierzcholek3 NaTerenie(Wierzcholek3 w, SiatkaTerenu s)
    {
        var n = w;
        n.Z = s.Wysokosc(w.E, w.N);
        return n;
    }

    private static void Element(ElementPlaski el, SiatkaTerenu s)
    {
        // Terrain height at the element centre, used as the fallback and recorded as SrodekZ.
        double pod = s.Wysokosc(el.SrodekE, el.SrodekN);

        // Stairs and elements with their own height are moved rigidly, keeping their relative Z on
        // top of the base. For SCHODY the base is the lowest terrain under the first ring.
        bool schody = el.Wysokosc > 0 || el.Klucz == "SCHODY";
        bool skarpa = !schody && el.Trojkaty.Count > 0 && el.Obiekt.NazwaKlasy == "OT_Skarpa";
        if (schody)
        {
            double baza = pod;
            if (el.Klucz == "SCHODY" && el.Pierscienie.Count > 0)
                baza = el.Pierscienie[0].Min(w => s.Wysokosc(w.E, w.N));
            Przesun(el, baza);
            el.SrodekZ = baza;
        }
        else if (skarpa)
        {
            // Podstawa skarpy leży na terenie, górna krawędź co najmniej na bazie plus własna wysokość.
            double baza = double.MaxValue;
            if (el.Pierscienie.Count > 0)
                foreach (var w in el.Pierscienie[0])
                    if (w.Z <= 1e-9) baza = Math.Min(baza, s.Wysokosc(w.E, w.N));
            if (baza == double.MaxValue) baza = pod;
            Zamien(el, w =>
            {
                double p = s.Wysokosc(w.E, w.N);
                var n = w;
                // Example: baza 100 and a vertex with Z 2 ends at 102 where the terrain is 101,
                // and at 103 where the terrain is 103, so it never sinks below ground.
                n.Z = w.Z <= 1e-9 ? p : Math.Max(p, baza + w.Z);
                return n;
            });
            el.SrodekZ = pod;
        }
        else
        {
            // Every other element is flattened onto the terrain vertex by vertex, and its own Z is
            // discarded.
            Zamien(el, w => NaTerenie(w, s));
            el.SrodekZ = pod;
        }
    }

    private static void Przesun(ElementPlaski el, double dz)
    {
        Zamien(el, w => { var n = w; n.Z = w.Z + dz; return n; });
    }

    /// <summary>
    /// Writes the results back in place into the rings, lines, points and triangle corners, so each
    /// vertex kind is moved the same way.
    /// </summary>
    private static void Zamien(ElementPlaski el, Func<Wierzcholek3, Wierzcholek3> f)
    {
        foreach (var w in el.Pierscienie)
            for (int i = 0; i < w.Length; i++) w[i] = f(w[i]);
        foreach (var w in el.Linie)
            for (int i = 0; i < w.Length; i++) w[i] = f(w[i]);
        for (int i = 0; i < el.Punkty.Count; i++) el.Punkty[i] = f(el.Punkty[i]);
        for (int i = 0; i < el.Trojkaty.Count; i++)
        {
            var (a, b, c) = el.Trojkaty[i];
            el.Trojkaty[i] = (f(a), f(b), f(c));
        }
    }
}
