/*
 * Builds a 3D triangle mesh for one tree and returns it as an ElementPlaski. Rodzaj picks
 * deciduous or coniferous from a land-use object's rodzajObiektu attribute, and Zbuduj emits the
 * trunk and crown triangles. A hash of the tree's position seeds one shared generator, so size,
 * shade, rotation and crown jitter come out the same for the same position. Each Los call advances
 * that seed, so reordering the draws changes how every tree looks.
 */
namespace DalviBex.Rdzen;
/// Bryły drzew 3D: pień w kształcie ściętego ostrosłupa. Korona liściasta jest elipsoidą
/// z trzech pierścieni, a iglasta składa się z trzech stożków.
/// Wielkość, odcień i obrót zależą od położenia drzewa.
public static class BudowniczyDrzew3D
{
    public const string Lisciaste = "DRZEWO_L", Iglaste = "DRZEWO_G";
    const uint KolorPnia = 0xFF6B4A2B;
    const uint KolorLisci = 0xFF64A63F;
    const uint KolorIgiel = 0xFF2F7041;
    /// <summary>
    /// Number of sides in every crown ring and cone base; the deciduous crown gets 6 triangles per
    /// side and each cone gets 1.
    /// </summary>
    const int Boki = 9;
    /// true = liściaste (l), false = iglaste (g); null dla pozostałych obiektów.
    public static bool? Rodzaj(ObiektGml o) =>
        o.NazwaKlasy != "OT_ZagospodarowanieTerenu" ? null : BudowniczyWarstw3D.Atrybut(o, "rodzajObiektu") switch
        { "l" => true, "g" => false, _ => null };

    /// <summary>
    /// FNV-1a over the 8 bytes of each coordinate rounded to centimetres, followed by a
    /// murmur-style final mix. Positions that differ by less than about 0.5 cm give the same seed.
    /// </summary>
    static uint Hash(double e, double n)
    {
        uint h = 2166136261;
        foreach (long x in new[] { (long)Math.Round(e * 100), (long)Math.Round(n * 100) })
            for (int i = 0; i < 8; i++) { h = (h ^ (uint)((x >> (8 * i)) & 0xFF)) * 16777619u; }
        h ^= h >> 16; h *= 0x85EBCA6B; h ^= h >> 13; h *= 0xC2B2AE35; h ^= h >> 16;
        return h;
    }
    /// <summary>
    /// Linear congruential step. The top 24 bits are divided by 2^24, so the result is in [0, 1);
    /// the largest value is 16777215/16777216.
    /// </summary>
    static double Los(ref uint y) { y = y * 1664525 + 1013904223; return (y >> 8) / 16777216.0; }
    static uint Jasnosc(uint kolor, double f)     // f>1 jaśniej, f<1 ciemniej, wynik zawsze nieprzezroczysty
    {
        // Scales one channel and clamps it to 0..255. For example, 0x64 (100) × 1.1 gives 110.
        uint K(uint c, double a) => (uint)Math.Clamp(c * a, 0, 255);
        return 0xFF00_0000 | K((kolor >> 16) & 0xff, f) << 16 | K((kolor >> 8) & 0xff, f) << 8 | K(kolor & 0xff, f);
    }

    public static ElementPlaski Zbuduj(ObiektGml o, bool lisciaste, double e, double n,
                                       double wysokosc)
    {
        uint los = Hash(e, n);
        // Height varies by ±20 %: for wysokosc 10, r falls in [8, 12).
        double r = wysokosc * (0.8 + 0.4 * Los(ref los));
        double odcien = 0.9 + 0.2 * Los(ref los);     // odcień na drzewo
        uint kol = Jasnosc(lisciaste ? KolorLisci : KolorIgiel, odcien);
        var el = new ElementPlaski
        {
            Obiekt = o, Klucz = lisciaste ? Lisciaste : Iglaste, WysokoscPrzyjeta = true,
            Wypelnienie = kol,
            SrodekE = e, SrodekN = n, Wysokosc = r
        };
        // Trójkąt z normalną skierowaną na zewnątrz względem punktu wnętrza (E, N, Z).
        void Trojkat(Wierzcholek3 a, Wierzcholek3 b, Wierzcholek3 c, uint kol, double E, double N, double Z)
        {
            // The cross product of edges ab and ac gives the face normal nx, ny, nz.
            double bx = b.E - a.E, by = b.N - a.N, bz = b.Z - a.Z, cx = c.E - a.E, cy = c.N - a.N, cz = c.Z - a.Z;
            double nx = by * cz - bz * cy, ny = bz * cx - bx * cz, nz = bx * cy - by * cx;
            // If the normal points toward the interior point, meaning a negative dot product with
            // the vector from the interior point to the centroid, swapping b and c reverses the
            // winding.
            if (nx * ((a.E + b.E + c.E) / 3 - E) + ny * ((a.N + b.N + c.N) / 3 - N)
                + nz * ((a.Z + b.Z + c.Z) / 3 - Z) < 0) { (b, c) = (c, b); }
            el.Trojkaty.Add((a, b, c)); el.KoloryTrojkatow.Add(kol);
        }
        // pień: 4 boki ściętego ostrosłupa od ziemi do wysokości hp
        void Pien(double hp, double r0, double r1)
        {
            for (int i = 0; i < 4; i++)
            {
                // Corners sit at 45°, 135°, 225° and 315°, so the square section is rotated
                // relative to the axes. The sides are left open at the bottom and top.
                double k0 = Math.PI / 4 + i * Math.PI / 2, k1 = k0 + Math.PI / 2;
                var A = new Wierzcholek3(e + r0 * Math.Cos(k0), n + r0 * Math.Sin(k0), 0);
                var B = new Wierzcholek3(e + r0 * Math.Cos(k1), n + r0 * Math.Sin(k1), 0);
                var C = new Wierzcholek3(e + r1 * Math.Cos(k0), n + r1 * Math.Sin(k0), hp);
                var D = new Wierzcholek3(e + r1 * Math.Cos(k1), n + r1 * Math.Sin(k1), hp);
                double zc = hp / 2; // wnętrze pnia w połowie wysokości
                Trojkat(A, B, D, KolorPnia, e, n, zc); Trojkat(A, D, C, KolorPnia, e, n, zc);
            }
        }

        double rot = Los(ref los) * 2 * Math.PI;    // obrót sylwetki korony
        if (lisciaste)
        {
            // Crown bottom is zc − rv = 0.32r and the trunk top is 0.5r, so the trunk reaches into
            // the crown.
            Pien(0.5 * r, 0.022 * r, 0.014 * r);
            // korona: elipsoida z trzech pierścieni, środkowy przesunięty o pół kroku
            double zc = 0.66 * r, rh = 0.3 * r, rv = 0.34 * r;
            Wierzcholek3 Pkt(double kat, double lat)
            {
                // Each vertex takes its own draw, scaling the horizontal radius by 0.92 to 1.08.
                // That makes 27 draws per deciduous tree.
                double h = rh * Math.Cos(lat) * (0.92 + 0.16 * Los(ref los));
                return new Wierzcholek3(e + h * Math.Cos(kat), n + h * Math.Sin(kat), zc + rv * Math.Sin(lat));
            }
            double[] lat = { -0.85, 0, 0.85 };
            var pierscienie = new Wierzcholek3[3][];
            for (int p = 0; p < 3; p++)
            {
                pierscienie[p] = new Wierzcholek3[Boki];
                for (int i = 0; i < Boki; i++)
                { pierscienie[p][i] = Pkt(rot + (i + (p == 1 ? 0.5 : 0)) * 2 * Math.PI / Boki, lat[p]); }
            }
            var spod = new Wierzcholek3(e, n, zc - rv);
            var szc = new Wierzcholek3(e, n, zc + rv);
            var dolny = pierscienie[0]; var srodkowy = pierscienie[1]; var gorny = pierscienie[2];
            for (int i = 0; i < Boki; i++)
            {
                // Wraps the last sector back to the first: for i = 8, j = 0.
                int j = (i + 1) % Boki;
                void Tr(Wierzcholek3 a, Wierzcholek3 b, Wierzcholek3 c, uint kol) => Trojkat(a, b, c, kol, e, n, zc);
                Tr(spod, dolny[i], dolny[j], kol); Tr(dolny[i], dolny[j], srodkowy[i], kol); Tr(dolny[j], srodkowy[j], srodkowy[i], kol);
                Tr(gorny[i], srodkowy[i], gorny[j], kol); Tr(srodkowy[i], srodkowy[j], gorny[j], kol); Tr(gorny[i], gorny[j], szc, kol);
            }
        }
        else
        {
            Pien(0.2 * r, 0.02 * r, 0.014 * r);
            // trzy stożki o podstawie z Boki boków: wysokość podstawy, promień, wysokość wierzchołka
            double[][] stozki = { new[] { 0.10, 0.20, 0.5 }, new[] { 0.30, 0.155, 0.74 }, new[] { 0.52, 0.105, 1.0 } };
            for (int p = 0; p < 3; p++)
            {
                double zp = stozki[p][0] * r, rp = stozki[p][1] * r, zg = stozki[p][2] * r;
                var szc = new Wierzcholek3(e, n, zg);
                for (int i = 0; i < Boki; i++)
                {
                    // Cones have no base triangles; each one is just 9 side faces around the
                    // shared apex szc.
                    double k0 = rot + i * 2 * Math.PI / Boki, k1 = rot + (i + 1) * 2 * Math.PI / Boki;
                    Trojkat(new Wierzcholek3(e + rp * Math.Cos(k0), n + rp * Math.Sin(k0), zp),
                            new Wierzcholek3(e + rp * Math.Cos(k1), n + rp * Math.Sin(k1), zp), szc,
                            kol, e, n, (zp + zg) / 2); // wnętrze w połowie wysokości stożka
                }
            }
        }
        return el;
    }
}
