/*
 * A composition table whose column and row sizes are stored as relative weights and turned into
 * millimetre edges across the element's rectangle, plus a list of cells that may span several grid
 * squares. Krawedzie supplies the edges for band sizes and for point hit-testing. UstawPas
 * rewrites the weights so that one band gets an exact size. Uporzadkuj normalises the cell list so
 * that each grid square belongs to exactly one cell. UstawRozmiar, Scal and Rozdziel call it after
 * changing the grid or the spans, and Scal also calls it first so the merge checks run on a tiled
 * grid.
 */
using System.Text.Json.Serialization;

namespace DalviBex.Rdzen;

/// <summary>
/// Tabelka w kompozycji (legenda, metryczka, tytuł...). Pas kolumn i wierszy to względne
/// wagi — zmiana jednej z nich przesuwa wszystkie krawędzie, więc całość zawsze wypełnia
/// prostokąt elementu.
/// </summary>
public sealed class ElementTabelki : ElementKompozycji
{
    /// <summary>
    /// The default is a two-by-two grid of equal weights. Only ratios matter to Krawedzie, so a
    /// weight is a plain number until UstawPas rewrites the list in millimetres.
    /// </summary>
    public List<double> Kolumny { get; set; } = new() { 1, 1 };
    public List<double> Wiersze { get; set; } = new() { 1, 1 };
    /// <summary>
    /// The list can be incomplete or overlapping until Uporzadkuj runs. Afterwards it tiles the
    /// grid in row-then-column order.
    /// </summary>
    public List<KomorkaTabelki> Komorki { get; set; } = new();
    public double RozmiarPt { get; set; } = 9;
    public uint KolorTekstu { get; set; } = 0xFF000000;
    public uint KolorLinii { get; set; } = 0xFF000000;
    public double GruboscLiniiMm { get; set; } = 0.25;
    public double GruboscObrysuMm { get; set; } = 0.5;
    public double MarginesMm { get; set; } = 1;
    /// <summary>Czcionka tabelki.</summary>
    public KrojPisma Kroj { get; set; }
    public string MapaId { get; set; }
    public bool Dopasuj { get; set; } = true;

    public ElementTabelki()
    {
        Nazwa = "Tabelka";
        SzerMm = 190;
        WysMm = 40;
    }

    [JsonIgnore] public int LiczbaWierszy => Wiersze.Count;
    [JsonIgnore] public int LiczbaKolumn => Kolumny.Count;

    /// <summary>Krawędzie wierszy lub kolumn w mm (0..n).</summary>
    public double[] KrawedzieX() => Krawedzie(Kolumny, XMm, SzerMm);
    public double[] KrawedzieY() => Krawedzie(Wiersze, YMm, WysMm);

    /// <summary>
    /// Each weight is floored at 0.01, so a zero or negative weight still gets a sliver. Example:
    /// weights {1, 3} with od 10 and dl 40 give edges 10, 20, 50. The last edge is set to od + dl
    /// directly, so rounding in the loop cannot leave a gap at the far side.
    /// </summary>
    private static double[] Krawedzie(List<double> wagi, double od, double dl)
    {
        double suma = wagi.Sum(w => Math.Max(w, 0.01));
        var k = new double[wagi.Count + 1];
        k[0] = od;
        for (int i = 0; i < wagi.Count; i++)
            k[i + 1] = k[i] + dl * Math.Max(wagi[i], 0.01) / suma;
        k[^1] = od + dl;
        return k;
    }

    /// <summary>
    /// Recomputes every edge on each call. An index outside 0..count−1 fails on the array access.
    /// </summary>
    public double SzerokoscKolumnyMm(int k) { var x = KrawedzieX(); return x[k + 1] - x[k]; }
    public double WysokoscWierszaMm(int w) { var y = KrawedzieY(); return y[w + 1] - y[w]; }

    /// <summary>
    /// Zmienia jeden pas, a wszystkie pozostałe zajmują resztę dotychczasowymi proporcjami.
    /// </summary>
    public void UstawSzerokoscKolumny(int k, double mm) => UstawPas(Kolumny, k, mm, SzerMm);
    public void UstawWysokoscWiersza(int w, double mm) => UstawPas(Wiersze, w, mm, WysMm);

    /// <summary>
    /// Example: weights {1, 1, 2}, calosc 100, i = 0, mm = 40. reszta is 3, the others become
    /// 1/3·60 = 20 and 2/3·60 = 40, and the result {40, 20, 40} sums to 100, so afterwards the
    /// weights equal millimetres. A bad index or a single band leaves the list unchanged.
    /// </summary>
    private static void UstawPas(List<double> wagi, int i, double mm, double calosc)
    {
        if (i < 0 || i >= wagi.Count || wagi.Count < 2) return;
        // The clamp keeps the chosen band at 1 mm or more, and leaves at least n−1 mm in total for
        // the other bands.
        mm = Math.Clamp(mm, 1, Math.Max(1, calosc - (wagi.Count - 1)));
        double reszta = wagi.Sum(w => Math.Max(w, 0.01)) - Math.Max(wagi[i], 0.01);
        for (int j = 0; j < wagi.Count; j++)
            if (j != i) wagi[j] = Math.Max(wagi[j], 0.01) / reszta * (calosc - mm);
        wagi[i] = mm;
    }

    /// <summary>
    /// Resets the chosen axis to equal weights of 1, which discards millimetre weights written by
    /// UstawPas.
    /// </summary>
    public void Wyrownaj(bool kolumny)
    {
        var wagi = kolumny ? Kolumny : Wiersze;
        for (int i = 0; i < wagi.Count; i++) wagi[i] = 1;
    }

    /// <summary>Komórka, której zakres obejmuje daną kratkę (wiersz, kolumna).</summary>
    public KomorkaTabelki Komorka(int w, int k)
        => Komorki.FirstOrDefault(c => w >= c.Wiersz && w < c.Wiersz + c.Wierszy
                                    && k >= c.Kolumna && k < c.Kolumna + c.Kolumn);

    /// <summary>
    /// Komórka, pod którą wskazano punkt w milimetrach — z uwzględnieniem scaleń.
    /// </summary>
    public KomorkaTabelki KomorkaW(double xMm, double yMm)
    {
        var kx = KrawedzieX();
        var ky = KrawedzieY();
        // The search starts at index 1 and finds the first edge strictly greater than the point,
        // so the band index is one less. With edges {10, 20, 50}, x = 25 finds index 2, giving
        // column 1. A point at or past the last edge finds nothing (−1) and becomes −2.
        int kolumna = Array.FindIndex(kx, 1, x => xMm < x) - 1;
        int wiersz = Array.FindIndex(ky, 1, y => yMm < y) - 1;
        // A point left of or above the first edge would otherwise match index 1 and land in band
        // 0, hence the explicit comparison with kx[0].
        if (xMm < kx[0] || yMm < ky[0] || kolumna < 0 || wiersz < 0) return null;
        return Komorka(wiersz, kolumna);
    }

    /// <summary>Doprowadza pas komórek do prostokąta: zasięgi w siatce, bez nakładania się.</summary>
    public void Uporzadkuj()
    {
        // Keeps at least one band per axis, so the occupancy array and the fill loop below have a
        // non-zero size.
        if (Kolumny.Count == 0) Kolumny.Add(1);
        if (Wiersze.Count == 0) Wiersze.Add(1);
        var zajete = new bool[Wiersze.Count, Kolumny.Count];
        var nowe = new List<KomorkaTabelki>();
        // Cells are taken in row-major order, so when two overlap, the earlier one keeps its span.
        foreach (var c in Komorki.OrderBy(c => c.Wiersz).ThenBy(c => c.Kolumna))
        {
            // A cell anchored outside the grid is dropped along with its text.
            if (c.Wiersz < 0 || c.Kolumna < 0 || c.Wiersz >= Wiersze.Count ||
                c.Kolumna >= Kolumny.Count) continue;
            // Spans are cut so the cell ends at the last row or column.
            c.Wierszy = Math.Clamp(c.Wierszy, 1, Wiersze.Count - c.Wiersz);
            c.Kolumn = Math.Clamp(c.Kolumn, 1, Kolumny.Count - c.Kolumna);
            bool wolne = true;
            for (int i = c.Wiersz; i < c.Wiersz + c.Wierszy && wolne; i++)
                for (int j = c.Kolumna; j < c.Kolumna + c.Kolumn; j++)
                    if (zajete[i, j]) { wolne = false; break; }
            // A span that collides with occupied squares shrinks to one square. If even that
            // square is taken, the cell is dropped.
            if (!wolne) { c.Wierszy = 1; c.Kolumn = 1; if (zajete[c.Wiersz, c.Kolumna]) continue; }
            for (int i = c.Wiersz; i < c.Wiersz + c.Wierszy; i++)
                for (int j = c.Kolumna; j < c.Kolumna + c.Kolumn; j++) zajete[i, j] = true;
            nowe.Add(c);
        }
        // Every square still free gets a new empty one-by-one cell, so the grid ends fully
        // covered.
        for (int i = 0; i < Wiersze.Count; i++)
            for (int j = 0; j < Kolumny.Count; j++)
                if (!zajete[i, j]) nowe.Add(new KomorkaTabelki { Wiersz = i, Kolumna = j });
        Komorki = nowe.OrderBy(c => c.Wiersz).ThenBy(c => c.Kolumna).ToList();
    }

    public void UstawRozmiar(int wierszy, int kolumn)
    {
        void Zmien(List<double> l, int n)
        {
            // Counts are kept in 1..60. New bands get the mean of the current weights, so they
            // come out at a typical size, and trimming removes bands from the end.
            n = Math.Clamp(n, 1, 60);
            double srednia = l.Count > 0 ? l.Average() : 1;
            while (l.Count < n) l.Add(srednia);
            if (l.Count > n) l.RemoveRange(n, l.Count - n);
        }
        Zmien(Wiersze, wierszy);
        Zmien(Kolumny, kolumn);
        // Uporzadkuj drops cells anchored in removed bands, cuts spans that now overrun, and fills
        // the added squares.
        Uporzadkuj();
    }

    /// <summary>
    /// Scala komórkę z sąsiednią w prawo lub w dół. Dotychczasowy tekst obu łączy się,
    /// więc nic się nie gubi.
    /// </summary>
    public bool Scal(KomorkaTabelki c, bool wPrawo)
    {
        Uporzadkuj();
        if (wPrawo)
        {
            // k is the first column to the right of c's span. Past the last column there is
            // nothing to merge.
            int k = c.Kolumna + c.Kolumn;
            if (k >= Kolumny.Count) return false;
            // Collects every cell that crosses column k within c's rows.
            var sasiedzi = Komorki.Where(x => x.Kolumna <= k && x.Kolumna + x.Kolumn > k &&
                                              x.Wiersz < c.Wiersz + c.Wierszy &&
                                              x.Wiersz + x.Wierszy > c.Wiersz).ToList();
            // All neighbours must start exactly at k and stay within c's rows, otherwise the
            // merged cell would not be a rectangle. Example: c covers rows 0–1 in column 0, and
            // the neighbours (0,1) and (1,1) are each one column wide, so dod = 1 and c then spans
            // 2 columns.
            if (sasiedzi.Count == 0 || sasiedzi.Any(x => x.Kolumna != k ||
                x.Wiersz < c.Wiersz || x.Wiersz + x.Wierszy > c.Wiersz + c.Wierszy)) return false;
            int dod = sasiedzi[0].Kolumn;
            // Neighbours of different widths would leave a ragged right edge, so the merge is
            // refused.
            if (sasiedzi.Any(x => x.Kolumn != dod)) return false;
            Polacz(c, sasiedzi);
            c.Kolumn += dod;
        }
        else
        {
            // Mirrors the rightward case using rows: w is the first row below c, and the
            // neighbours must lie within c's columns and share one height.
            int w = c.Wiersz + c.Wierszy;
            if (w >= Wiersze.Count) return false;
            var sasiedzi = Komorki.Where(x => x.Wiersz <= w && x.Wiersz + x.Wierszy > w &&
                                              x.Kolumna < c.Kolumna + c.Kolumn &&
                                              x.Kolumna + x.Kolumn > c.Kolumna).ToList();
            if (sasiedzi.Count == 0 || sasiedzi.Any(x => x.Wiersz != w ||
                x.Kolumna < c.Kolumna || x.Kolumna + x.Kolumn > c.Kolumna + c.Kolumn)) return false;
            int dod = sasiedzi[0].Wierszy;
            if (sasiedzi.Any(x => x.Wierszy != dod)) return false;
            Polacz(c, sasiedzi);
            c.Wierszy += dod;
        }
        Uporzadkuj();
        return true;
    }

    /// <summary>
    /// Each non-blank neighbour text is appended to c's text on a new line, in list order, and each
    /// neighbour is removed from Komorki. Iterating the separate sasiedzi list keeps the removals
    /// from disturbing the loop.
    /// </summary>
    private void Polacz(KomorkaTabelki c, List<KomorkaTabelki> sasiedzi)
    {
        foreach (var s in sasiedzi)
        {
            if (!string.IsNullOrWhiteSpace(s.Tekst))
                c.Tekst = string.IsNullOrWhiteSpace(c.Tekst) ? s.Tekst : c.Tekst + "\n" + s.Tekst;
            Komorki.Remove(s);
        }
    }

    /// <summary>Jedna komórka znów zajmuje jeden kwadrat.</summary>
    public void Rozdziel(KomorkaTabelki c)
    {
        // Uporzadkuj then gives each freed square a new empty cell, while the text stays in c.
        c.Wierszy = 1;
        c.Kolumn = 1;
        Uporzadkuj();
    }

    /// <summary>Wstępny szablon tabelki mapy do celów prawnych, dostosowywalny w panelu.</summary>
    public static ElementTabelki MapyDoCelowPrawnych()
    {
        // The column weights 52.5 + 74 + 24.5 + 39 sum to the 190 mm width, so they are
        // millimetres. The row weights sum to 100 against a 42 mm height, so the first row is
        // 42·12/100 = 5.04 mm tall.
        var t = new ElementTabelki
        {
            Nazwa = "Tabelka mapy",
            SzerMm = 190,
            WysMm = 42,
            RozmiarPt = 8,
            MarginesMm = 0.8,
            Kolumny = new() { 52.5, 74, 24.5, 39 },
            Wiersze = new() { 12, 33, 13, 4, 10, 8, 20 }
        };
        var wyr = WyrownanieTekstu.Srodek;
        // Each entry is NowaKomorka(row, column, row count, text, …) spanning one column. Together
        // they cover all 7 rows in each of the 4 columns.
        t.Komorki = new()
        {
            NowaKomorka(0, 0, 4, "wojew.\t{wojewodztwo}\npowiat\t{powiat}\ngmina\t{jednostka-id} {jednostka}", pt: 9, wyr: WyrownanieTekstu.Lewo, pion: WyrownaniePionowe.Srodek),
            NowaKomorka(4, 0, 3, "obręb\t{obreb-id} {obreb-nazwa}\ndziałka nr\t{dzialki}\nKsięga wieczysta nr {kw}", pt: 9, wyr: WyrownanieTekstu.Lewo, pion: WyrownaniePionowe.Srodek),
            NowaKomorka(0, 1, 2, "MAPA Z PROJEKTEM PODZIAŁU\nNIERUCHOMOŚCI", pt: 13, gruba: true, wyr: wyr, pion: WyrownaniePionowe.Dol, liniaDol: false),
            NowaKomorka(2, 1, 1, "opracowanym w trybie ustawy o gospodarce nieruchomościami", pt: 8, wyr: wyr, pion: WyrownaniePionowe.Srodek, liniaDol: false),
            NowaKomorka(3, 1, 2, "( Dz.U. z 2026 r. poz. 399 )", pt: 8, wyr: wyr, pion: WyrownaniePionowe.Srodek, liniaDol: false),
            NowaKomorka(5, 1, 2, "SKALA  1:{skala}", pt: 11, gruba: true, wyr: wyr, pion: WyrownaniePionowe.Srodek),
            NowaKomorka(0, 2, 6, "Wykazane na mapie granice nieruchomości podlegającej podziałowi są zgodne z danymi ewidencyjnymi.", pt: 7, gruba: false, wyr: WyrownanieTekstu.Lewo, pion: WyrownaniePionowe.Gora, liniaDol: false),
            NowaKomorka(6, 2, 1, "Zgł. nr {numer-pracy}", pt: 6.5, gruba: true, wyr: wyr, pion: WyrownaniePionowe.Dol),
            NowaKomorka(0, 3, 1, "Mapę wyk.  dnia {data}", pt: 7, gruba: false, wyr: wyr, pion: WyrownaniePionowe.Gora, liniaDol: false),
            NowaKomorka(1, 3, 2, "{wykonawca}", pt: 7, gruba: false, wyr: wyr, pion: WyrownaniePionowe.Srodek, liniaDol: false),
            NowaKomorka(3, 3, 4, "Geodeta Uprawniony\n{geodeta}\nuprawnienia nr {uprawnienia}", pt: 7, gruba: false, wyr: wyr, pion: WyrownaniePionowe.Srodek)
        };
        t.Uporzadkuj();
        return t;
    }

    /// <summary>
    /// Every cell made here is italic and one column wide. pt = 0 means the table's font size, as
    /// noted on KomorkaTabelki.RozmiarPt.
    /// </summary>
    internal static KomorkaTabelki NowaKomorka(int w, int k, int wierszy, string tekst, double pt = 0,
        bool gruba = true, WyrownanieTekstu wyr = WyrownanieTekstu.Lewo,
        WyrownaniePionowe pion = WyrownaniePionowe.Srodek, bool liniaDol = true)
        => new() { Wiersz = w, Kolumna = k, Wierszy = wierszy, Tekst = tekst, RozmiarPt = pt,
                   Pogrubienie = gruba, Kursywa = true, Wyrownanie = wyr, Pionowo = pion, LiniaDol = liniaDol };
}

/// <summary>
/// A cell anchored at its top-left square (Wiersz, Kolumna) that covers Wierszy rows and Kolumn
/// columns. ElementTabelki.Komorka finds it by range tests on these four values.
/// </summary>
public sealed class KomorkaTabelki
{
    public int Wiersz { get; set; }
    public int Kolumna { get; set; }
    /// <summary>Ile pasów komórka zajmuje — scalone zastępują komplet swoich komórek.</summary>
    public int Wierszy { get; set; } = 1;
    public int Kolumn { get; set; } = 1;
    public string Tekst { get; set; } = "";
    /// <summary>0 — czcionka tabelki.</summary>
    public double RozmiarPt { get; set; }
    public bool Pogrubienie { get; set; }
    public bool Kursywa { get; set; }
    public WyrownanieTekstu Wyrownanie { get; set; }
    public WyrownaniePionowe Pionowo { get; set; }
    public bool LiniaDol { get; set; } = true;
    public bool LiniaPrawa { get; set; } = true;
    /// <summary>Tło komórki; puste — przezroczyste.</summary>
    public uint? Tlo { get; set; }

    /// <summary>
    /// Labels are 1-based, and the span is shown as columns × rows. A cell at row 0, column 2 that
    /// spans 2 rows reads "w1 k3 (×1×2)".
    /// </summary>
    [JsonIgnore] public string Opis => $"w{Wiersz + 1} k{Kolumna + 1}" +
        (Wierszy > 1 || Kolumn > 1 ? $" (×{Kolumn}×{Wierszy})" : "");
}
