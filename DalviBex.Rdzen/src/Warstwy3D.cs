/*
 * Holds the geometry collected for each category of map objects and decides how each category is
 * drawn in the 3D view. A layer (Warstwa3D) groups the flat elements of one class and carries a
 * style record that StyleWarstw3D.Dla picks from the class name. Known EGB, OT and GES names get
 * fixed entries, and GES conduit and device classes are coloured by network through substrings.
 * Any other name gets a muted colour derived from a hash of the name. Colours are packed as
 * 0xAARRGGBB in a uint, with alpha in the top byte, and KolorUzytku separately maps an EGiB
 * land-use designation to a fill colour by ordered prefix tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalviBex.Rdzen;

/// <summary>
/// Wygląd jednej warstwy trybu 3D — kolory A R G B (0-255) i grubość linii.
/// Wypełnienie null oznacza, że warstwa jest szkieletowa.
/// </summary>
public sealed record StylWarstwy3D(
    uint? Wypelnienie, uint Obrys, double Grubosc, int Ranga, bool DomyslnieWlaczona,
    bool WplywaNaZasieg = true,
    bool WypelnienieWarunkowe = false,
    bool Opisy = false);

/// <summary>Geometria jednego obiektu GML.</summary>
public sealed class ElementPlaski
{
    public required ObiektGml Obiekt { get; init; }

    public string Klucz { get; set; }
    /// <summary>
    /// Each ring is one closed outline stored as its own vertex array; open lines and loose points
    /// go into the separate lists below.
    /// </summary>
    public List<Wierzcholek3[]> Pierscienie { get; } = [];
    public List<Wierzcholek3[]> Linie { get; } = [];
    public List<Wierzcholek3> Punkty { get; } = [];

    /// <summary>
    /// Trójkąty powierzchni. KoloryTrojkatow idzie równolegle do Trojkaty.
    /// </summary>
    public List<(Wierzcholek3, Wierzcholek3, Wierzcholek3)> Trojkaty { get; } = [];
    public List<uint> KoloryTrojkatow { get; } = [];
    /// <summary>
    /// The layer's ZWysokosciaPrzyjeta counts the elements that have this flag set.
    /// </summary>
    public bool WysokoscPrzyjeta { get; set; }
    public double Wysokosc { get; set; }
    public uint? Wypelnienie { get; set; }
    public string Podpis { get; set; } = "";
    public double SrodekE { get; set; }
    public double SrodekN { get; set; }
    public double SrodekZ { get; set; }
    public double Odl { get; set; }

    /// <summary>Wszystkie wierzchołki elementu.</summary>
    public IEnumerable<Wierzcholek3> Wszystkie()
    {
        // Yields lazily in a fixed order: all ring vertices, then line vertices, then loose
        // points. Triangle corners from Trojkaty are not included.
        foreach (Wierzcholek3[] p in Pierscienie)
        {
            foreach (Wierzcholek3 v in p)
            {
                yield return v;
            }
        }

        foreach (Wierzcholek3[] l in Linie)
        {
            foreach (Wierzcholek3 v in l)
            {
                yield return v;
            }
        }

        foreach (Wierzcholek3 v in Punkty)
        {
            yield return v;
        }
    }
}

public sealed class Warstwa3D
{
    /// <summary>
    /// Holds int.MaxValue until it is assigned, so a layer that was never indexed compares greater
    /// than any assigned index.
    /// </summary>
    public int Indeks { get; set; } = int.MaxValue;

    /// <summary>Kategoria sterująca kolorem (np. SCHODY, OT_Budowle).</summary>
    public required string Klasa { get; init; }

    public string Grupa { get; set; }
    public required StylWarstwy3D Styl { get; init; }
    public List<ElementPlaski> Elementy { get; } = [];

    /// <summary>Ile obiektów ucięto.</summary>
    public int Ucieto { get; set; }

    public string Alias { get; set; } = "";

    /// <summary>
    /// Both values are recomputed by scanning Elementy on every read rather than cached.
    /// </summary>
    public int ZWysokosciaPrzyjeta => Elementy.Count(e => e.WysokoscPrzyjeta);
    public bool MaWielokaty => Elementy.Any(e => e.Pierscienie.Count > 0);
}

public static class StyleWarstw3D
{
    public const string Schody = "SCHODY";

    /// <summary>
    /// Exact class names are matched first, and only unlisted names reach the last arm. There,
    /// GES_Przewod… gets a 2.4-wide labelled line and GES_Urzadzen… or GES_Inne… a 1.0 line, both
    /// coloured by KolorSieci, while any other name goes to WgNazwy. A null class also reaches that
    /// arm, where StartsWith throws NullReferenceException.
    /// </summary>
    public static StylWarstwy3D Dla(string klasa) => klasa switch
    {
        Schody => new StylWarstwy3D(
            null, 0xFF6E6A60, 0.8, Ranga: 4, DomyslnieWlaczona: true),

        "DRZEWO_L" => new StylWarstwy3D(
            0xFF64A63F, 0xFF3C7A2D, 0.8, Ranga: 4, DomyslnieWlaczona: true, WplywaNaZasieg: false),
        "DRZEWO_G" => new StylWarstwy3D(
            0xFF2F7041, 0xFF1F5030, 0.8, Ranga: 4, DomyslnieWlaczona: true, WplywaNaZasieg: false),

        "EGB_DzialkaEwidencyjna" => new StylWarstwy3D(
            0xFFF6F1D6, 0xFFA07D37, 1.0, Ranga: 3, DomyslnieWlaczona: true,
            WypelnienieWarunkowe: true, Opisy: true),

        "EGB_KonturUzytkuGruntowego" => new StylWarstwy3D(
            null, 0xFF8C8C78, 0.6, Ranga: 1, DomyslnieWlaczona: false, Opisy: true),
        "EGB_KonturKlasyfikacyjny" => new StylWarstwy3D(
            null, 0xFF78785A, 0.6, Ranga: 2, DomyslnieWlaczona: false, Opisy: true),

        "EGB_JednostkaEwidencyjna" => new StylWarstwy3D(
            null, 0xFFB4283C, 2.2, Ranga: 5, DomyslnieWlaczona: false, WplywaNaZasieg: false),
        "EGB_ObrebEwidencyjny" => new StylWarstwy3D(
            null, 0xFF8C3CB4, 1.6, Ranga: 5, DomyslnieWlaczona: false, WplywaNaZasieg: false),

        "EGB_ObiektTrwaleZwiazanyZBudynkiem" or "OT_ObiektTrwaleZwiazanyZBudynkami" => new StylWarstwy3D(
            0xFFBDBDB0, 0xFF707060, 0.8, Ranga: 4, DomyslnieWlaczona: false),

        "EGB_PunktGraniczny" => new StylWarstwy3D(
            null, 0xFFB00000, 1.0, Ranga: 7, DomyslnieWlaczona: false),

        // OT — kategorie topograficzne.
        "OT_Komunikacja" => new StylWarstwy3D(
            0xFFC9C9C9, 0xFF909090, 0.8, Ranga: 1, DomyslnieWlaczona: false),
        "OT_Wody" => new StylWarstwy3D(
            0xFFA8CCEE, 0xFF4682B4, 0.8, Ranga: 1, DomyslnieWlaczona: false),
        "OT_ZagospodarowanieTerenu" => new StylWarstwy3D(
            0xFFC8E0B4, 0xFF78A064, 0.8, Ranga: 1, DomyslnieWlaczona: false),
        "OT_SportIRekreacja" => new StylWarstwy3D(
            0xFFB4DCA0, 0xFF64A050, 0.8, Ranga: 1, DomyslnieWlaczona: false),
        "OT_Budowle" => new StylWarstwy3D(
            0xFFC8BEB4, 0xFF786E64, 0.8, Ranga: 4, DomyslnieWlaczona: false),
        "OT_Ogrodzenia" => new StylWarstwy3D(
            null, 0xFF50463C, 1.2, Ranga: 6, DomyslnieWlaczona: false),
        "OT_Skarpa" => new StylWarstwy3D(
            null, 0xFF6E5A32, 0.9, Ranga: 4, DomyslnieWlaczona: true),
        "GES_Rzedna" or "OT_Rzedna" => new StylWarstwy3D(
            null, 0xFF606060, 1.0, Ranga: 7, DomyslnieWlaczona: false),

        _ => klasa.StartsWith("GES_Przewod", StringComparison.Ordinal)
            ? new StylWarstwy3D(null, KolorSieci(klasa), 2.4, Ranga: 6, DomyslnieWlaczona: false, Opisy: true)
            : klasa.StartsWith("GES_Urzadzen", StringComparison.Ordinal) ||
              klasa.StartsWith("GES_Inne", StringComparison.Ordinal)
            ? new StylWarstwy3D(null, KolorSieci(klasa), 1.0, Ranga: 7, DomyslnieWlaczona: false)
            : WgNazwy(klasa),
    };

    /// <summary>
    /// Nieznana kategoria dostaje stabilny, przygaszony kolor wyliczony z
    /// jej nazwy — nie biel, nie czerń, zawsze ten sam dla tej samej klasy.
    /// </summary>
    private static StylWarstwy3D WgNazwy(string klasa)
    {
        // FNV-1a over the name's UTF-16 chars: each char is XORed in and the result multiplied by
        // the prime, with uint wrap-around. The value depends only on the characters, so it is the
        // same on every run, unlike string.GetHashCode.
        uint skrot = 2166136261u;
        foreach (char c in klasa)
        {
            skrot = (skrot ^ c) * 16777619u;
        }

        // Each channel takes a different byte range of the hash modulo 0x78 plus 0x5A, so it lies
        // in 90–209 and avoids near-black and near-white. For example, a remainder of 0 gives 90
        // and a remainder of 119 gives 209.
        byte r = (byte)(0x5A + (skrot % 0x78));
        byte g = (byte)(0x5A + ((skrot >> 8) % 0x78));
        byte b = (byte)(0x5A + ((skrot >> 16) % 0x78));
        // The fill has alpha 0x90, so it is partly transparent. The outline is opaque with each
        // channel halved, for example r = 200 gives 100, making the edge a darker shade of the
        // fill; the division binds before the shift.
        return new StylWarstwy3D(
            Wypelnienie: 0x90000000u | (uint)(r << 16 | g << 8 | b),
            Obrys: 0xFF000000u | (uint)(r / 2 << 16 | g / 2 << 8 | b / 2),
            Grubosc: 1.0, Ranga: 4, DomyslnieWlaczona: false, WplywaNaZasieg: true);
    }

    /// <summary>
    /// The first matching substring wins, tested in this order with case-sensitive Contains. A name
    /// that matches none gets opaque grey 0xFF808080.
    /// </summary>
    private static uint KolorSieci(string klasa)
    {
        if (klasa.Contains("Wodoci")) { return 0xFF1E6EC8; }
        if (klasa.Contains("Kanaliz")) { return 0xFF8C5A28; }
        if (klasa.Contains("Cieplo")) { return 0xFFD22828; }
        if (klasa.Contains("Gaz")) { return 0xFFD2AA00; }
        if (klasa.Contains("Telekom")) { return 0xFF1E9650; }
        if (klasa.Contains("Elektro")) { return 0xFFB4143C; }
        if (klasa.Contains("Specjaln")) { return 0xFF7850A0; }
        return 0xFF808080;
    }

    /// <summary>
    /// Kolor użytku EGiB wg jego oznaczenia. Szukanie prefiksem od
    /// najdłuższego, w ustalonej kolejności (Lzr przed Ls przed Lz itd.).
    /// </summary>
    public static uint KolorUzytku(string oznaczenie)
    {
        // A null designation becomes empty, matches no prefix and falls through to the default
        // 0xFFD2D2C8.
        string o = oznaczenie ?? "";
        // These tests must stay above the bare "L" check; otherwise "LsV" would get 0xFFBEDE96
        // instead of 0xFF78AF6E.
        if (o.StartsWith("Lzr") || o.StartsWith("Ls") || o.StartsWith("Lz")) { return 0xFF78AF6E; }
        if (o.StartsWith("Ps")) { return 0xFFAAD28C; }
        if (o.StartsWith("Ł") || o.StartsWith("L")) { return 0xFFBEDE96; }
        if (o.StartsWith("R")) { return 0xFFE8D6A0; }
        // "Wsr" is checked before "W" so that "Wsr2" returns 0xFFA0C8D2 rather than 0xFF96C3EB.
        if (o.StartsWith("Wsr")) { return 0xFFA0C8D2; }
        if (o.StartsWith("W")) { return 0xFF96C3EB; }
        if (o.StartsWith("S")) { return 0xFFC8B482; }
        // The two-letter B prefixes come before the bare "B" check for the same reason: "Bi" gives
        // 0xFFD2A096, not 0xFFE1AA96.
        if (o.StartsWith("Bi") || o.StartsWith("Ba") || o.StartsWith("Bp") || o.StartsWith("Bz"))
        {
            return 0xFFD2A096;
        }

        if (o.StartsWith("B")) { return 0xFFE1AA96; }
        // "dr" is lowercase and the comparison is case-sensitive, so "Dr" does not match here. The
        // later "Tr" overlaps none of these T pairs, so its position does not change any result.
        if (o.StartsWith("dr") || o.StartsWith("Tk") || o.StartsWith("Ti") || o.StartsWith("Tp"))
        {
            return 0xFFBEBEBE;
        }

        if (o.StartsWith("K")) { return 0xFFAA9682; }
        if (o.StartsWith("N")) { return 0xFFD7C8AA; }
        if (o.StartsWith("Tr")) { return 0xFFC8C8B4; }
        // Anything not matched above, including the empty string, gets this light grey.
        return 0xFFD2D2C8;
    }
}
