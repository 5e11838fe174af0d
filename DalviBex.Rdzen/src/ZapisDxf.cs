using System.Globalization;
using System.Text;

namespace DalviBex.Rdzen;

/// <summary>
/// Zapis rysunku do pliku DXF (ASCII, AutoCAD R12, strona kodowa ANSI_1250): tablica warstw, punkty, polilinie
/// i teksty. Oś X rysunku to współrzędna wschodnia (<see cref="Wspolrzedna.Y"/>), oś Y — północna.
/// </summary>
public static class ZapisDxf
{
    private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

    /// <summary>
    /// Code page 1250 is not built into .NET Core; the static constructor registers it before first
    /// use.
    /// </summary>
    static ZapisDxf() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>Element rysunku: punkt (jeden wierzchołek), polilinia albo tekst (<paramref name="Tekst"/> w pierwszym punkcie).</summary>
    /// <param name="Kolor">Kolor ACI (1–255); 256 — kolor warstwy.</param>
    /// <param name="Wysrodkowany">Tekst środkiem w punkcie (jak opisy na mapie), inaczej lewym dolnym rogiem.</param>
    public sealed record Element(string Warstwa, IReadOnlyList<Wspolrzedna> Punkty, bool Zamkniety = false,
        string? Tekst = null, double WysokoscTekstu = 1.0, double KatStopni = 0, int Kolor = 256, bool Wysrodkowany = false);

    /// <summary>Zapisuje rysunek do pliku (kodowanie Windows-1250, jak deklaruje nagłówek).</summary>
    public static void Zapisz(string sciezka, IEnumerable<Element> elementy, IReadOnlyDictionary<string, int>? koloryWarstw = null)
    {
        using var w = new StreamWriter(sciezka, false, Encoding.GetEncoding(1250));
        Zapisz(w, elementy, koloryWarstw);
    }

    /// <summary>Zapisuje rysunek; <paramref name="koloryWarstw"/> — kolory ACI warstw (bez wpisu — 7).</summary>
    public static void Zapisz(TextWriter w, IEnumerable<Element> elementy, IReadOnlyDictionary<string, int>? koloryWarstw = null)
    {
        // Elements without points are dropped. Layer names are sanitised once, so the layer table
        // and the entities use the same names.
        var lista = elementy.Where(e => e.Punkty.Count > 0).Select(e => e with { Warstwa = NazwaWarstwy(e.Warstwa) }).ToList();
        // The group code is right-aligned to 3 characters, and lines always end with CRLF whatever
        // the platform.
        void K(int kod, string wartosc) { w.Write(kod.ToString(Ci).PadLeft(3)); w.Write("\r\n"); w.Write(wartosc); w.Write("\r\n"); }
        // At least one decimal, at most four, with a dot; e.g. 5 gives "5.0" and 1.23456 gives
        // "1.2346".
        void L(int kod, double v) => K(kod, v.ToString("0.0###", Ci));
        // Group 10 gets east (Wspolrzedna.Y), 20 north and 30 height or 0; base 11 writes
        // 11/21/31.
        void Xy(Wspolrzedna p, int baza = 10) { L(baza, p.Y); L(baza + 10, p.X); L(baza + 20, p.H ?? 0); }

        K(0, "SECTION"); K(2, "HEADER");
        K(9, "$ACADVER"); K(1, "AC1009");
        K(9, "$DWGCODEPAGE"); K(3, "ANSI_1250");
        if (lista.Count > 0)
        {
            var punkty = lista.SelectMany(e => e.Punkty).ToList();
            // Minima are built in Wspolrzedna order, so Xy swaps them into DXF order like every
            // other point.
            K(9, "$EXTMIN"); Xy(new Wspolrzedna(punkty.Min(p => p.X), punkty.Min(p => p.Y), 0));
            K(9, "$EXTMAX"); Xy(new Wspolrzedna(punkty.Max(p => p.X), punkty.Max(p => p.Y), 0));
        }
        K(0, "ENDSEC");

        // Layer "0" always comes first; case-insensitive dedupe keeps the first spelling.
        var warstwy = lista.Select(e => e.Warstwa).Prepend("0").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        K(0, "SECTION"); K(2, "TABLES");
        K(0, "TABLE"); K(2, "LAYER"); K(70, warstwy.Count.ToString(Ci));
        foreach (var n in warstwy)
        {
            K(0, "LAYER"); K(2, n); K(70, "0");
            // The lookup uses the sanitised name, with 7 when there is no entry.
            K(62, (koloryWarstw is not null && koloryWarstw.TryGetValue(n, out var c) ? c : 7).ToString(Ci));
            K(6, "CONTINUOUS");
        }
        K(0, "ENDTAB"); K(0, "ENDSEC");

        K(0, "SECTION"); K(2, "ENTITIES");
        foreach (var e in lista)
        {
            string kolor = e.Kolor.ToString(Ci);
            if (e.Tekst is { } t)
            {
                K(0, "TEXT"); K(8, e.Warstwa); K(62, kolor); Xy(e.Punkty[0]);
                // A line break would split the value and break the code/value pairing.
                L(40, e.WysokoscTekstu); K(1, t.Replace('\n', ' ').Replace('\r', ' ')); L(50, e.KatStopni);
                // 72=1 centres horizontally and 73=2 vertically; these need the alignment point in
                // 11/21/31.
                if (e.Wysrodkowany) { K(72, "1"); Xy(e.Punkty[0], 11); K(73, "2"); }   // środek poziomo i pionowo w punkcie wyrównania
            }
            else if (e.Punkty.Count == 1)
            {
                K(0, "POINT"); K(8, e.Warstwa); K(62, kolor); Xy(e.Punkty[0]);
            }
            else
            {
                bool trojwymiarowa = e.Punkty.Any(p => p.H is not null);
                K(0, "POLYLINE"); K(8, e.Warstwa); K(62, kolor); K(66, "1");
                // The POLYLINE header needs a location, which is written as 0,0,0; 66=1 says
                // vertices follow.
                Xy(new Wspolrzedna(0, 0, 0));
                // Flag 1 means closed and 8 means 3D; e.g. a closed 3D polyline gives 9.
                K(70, ((e.Zamkniety ? 1 : 0) | (trojwymiarowa ? 8 : 0)).ToString(Ci));
                foreach (var p in e.Punkty)
                {
                    K(0, "VERTEX"); K(8, e.Warstwa); Xy(p);
                    // 32 marks a vertex of a 3D polyline.
                    if (trojwymiarowa) K(70, "32");
                }
                K(0, "SEQEND"); K(8, e.Warstwa);
            }
        }
        K(0, "ENDSEC");
        K(0, "EOF");
    }

    /// <summary>Najbliższy kolor ACI (z podstawowych 1–9) dla koloru ARGB.</summary>
    public static int KolorAci(uint argb)
    {
        // Alpha is ignored.
        int r = (int)(argb >> 16 & 0xFF), g = (int)(argb >> 8 & 0xFF), b = (int)(argb & 0xFF);
        (int Aci, int R, int G, int B)[] paleta =
            [(1, 255, 0, 0), (2, 255, 255, 0), (3, 0, 255, 0), (4, 0, 255, 255), (5, 0, 0, 255), (6, 255, 0, 255),
             (7, 0, 0, 0), (8, 128, 128, 128), (9, 192, 192, 192)];
        // Smallest squared RGB distance; on a tie the earlier palette entry wins. E.g. 0xFF808080
        // gives 8.
        return paleta.MinBy(p => (p.R - r) * (p.R - r) + (p.G - g) * (p.G - g) + (p.B - b) * (p.B - b)).Aci;
    }

    /// <summary>Nazwa warstwy bez znaków, których DXF nie przyjmuje.</summary>
    private static string NazwaWarstwy(string nazwa)
    {
        var sb = new StringBuilder();
        // Forbidden characters become '_'; a blank name becomes layer "0".
        foreach (char c in nazwa.Trim()) sb.Append("<>/\\\":;?*|=`,".Contains(c) ? '_' : c);
        return sb.Length > 0 ? sb.ToString() : "0";
    }
}
