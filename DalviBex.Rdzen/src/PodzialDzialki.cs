namespace DalviBex.Rdzen;

/// <summary>
/// Podział działki granicami równoległymi do wskazanego kierunku: na zadane pola albo
/// na zadane szerokości prostopadle do osi. Granice odcina się kolejno od tej strony działki,
/// po której leży wskazany kierunek; każda następna granica odcina narastająco
/// pole działek wyznaczonych wcześniej i nowej. Obrys to pierścień otwarty (bez powtórzenia
/// punktu startowego), X północna, Y wschodnia.
/// </summary>
public static class PodzialDzialki
{
    /// <summary>Wynik wyznaczenia granicy.</summary>
    public enum Wynik { Ok, ZerowyKierunek, PozaDzialka }

    /// <summary>Granica podziału: punkty na obrysie i pole odciętej nią działki (m², po redukcji).</summary>
    public sealed record Granica(Wspolrzedna A, Wspolrzedna B, double Pole);

    /// <summary>Pole ze wzoru Gaussa ze znakiem (dodatnie przy obiegu zgodnym z ruchem wskazówek zegara na mapie).</summary>
    public static double PoleGaussa(IReadOnlyList<Wspolrzedna> r)
    {
        if (r.Count < 3) return 0;
        // Shifting by the first vertex does not change the sum but keeps the products small for
        // large geodetic coordinates.
        double x0 = r[0].X, y0 = r[0].Y, suma = 0;
        for (var i = 0; i < r.Count; i++)
        {
            var a = r[i];
            var b = r[(i + 1) % r.Count];
            suma += (a.X - x0) * (b.Y - y0) - (b.X - x0) * (a.Y - y0);
        }
        return suma / 2;
    }

    /// <summary>Kierunek prostopadły do osi <paramref name="a"/>→<paramref name="b"/>, zaczepiony w <paramref name="a"/>.</summary>
    public static (Wspolrzedna A, Wspolrzedna B) KierunekProstopadly(Wspolrzedna a, Wspolrzedna b) =>
        (a, new Wspolrzedna(a.X + (b.Y - a.Y), a.Y - (b.X - a.X)));

    /// <summary>Rozciągłość działki wzdłuż osi <paramref name="a"/>→<paramref name="b"/> (m).</summary>
    public static double ZasiegWzdluz(IReadOnlyList<Wspolrzedna> obrys, Wspolrzedna a, Wspolrzedna b)
    {
        var (pa, pb) = KierunekProstopadly(a, b);
        // The normal of the perpendicular points along the axis, so Max − Min is the length along
        // the axis. It is 0 for a zero axis or fewer than three vertices.
        return Os(obrys, pa, pb) is { } os ? os.Max - os.Min : 0;
    }

    /// <summary>
    /// Granica równoległa do kierunku <paramref name="kierA"/>→<paramref name="kierB"/>, odcinająca
    /// <paramref name="pole"/> m² (po redukcji) poza odciętym już <paramref name="poleOdciete"/>.
    /// Punkty granicy zaokrąglane do <paramref name="miejsca"/> miejsc.
    /// </summary>
    public static (Wynik, Granica?) Wyznacz(IReadOnlyList<Wspolrzedna> obrys, Wspolrzedna kierA, Wspolrzedna kierB,
        double pole, double poleOdciete, double wRed, int miejsca)
    {
        if (Os(obrys, kierA, kierB) is not { } os) return (Wynik.ZerowyKierunek, null);
        // The target is the cumulative reduced area converted back to plan units. Example: 500 +
        // 300 with wRed 1.0002 gives about 799.84 m².
        var cel = (poleOdciete + pole) / wRed;
        // A non-positive area, or a cumulative area that reaches the whole parcel, has no boundary
        // inside the outline.
        if (pole <= 0 || cel >= Math.Abs(PoleGaussa(obrys))) return (Wynik.PozaDzialka, null);
        double lo = os.Min, hi = os.Max;
        // Bisection on the offset c works because the cut area never decreases as c grows. It
        // stops at a 1e-7 m bracket or after 100 steps.
        for (var i = 0; i < 100 && hi - lo > 1e-7; i++)
        {
            var c = (lo + hi) / 2;
            if (PoleDo(obrys, os, c) < cel) lo = c; else hi = c;
        }
        return WyznaczGranice(obrys, os, (lo + hi) / 2, poleOdciete, wRed, miejsca);
    }

    /// <summary>
    /// Granica prostopadła do osi <paramref name="osA"/>→<paramref name="osB"/> w odległości
    /// <paramref name="szerokosc"/> (narastająco) od początku działki wzdłuż osi.
    /// </summary>
    public static (Wynik, Granica?) WyznaczNaSzerokosc(IReadOnlyList<Wspolrzedna> obrys, Wspolrzedna osA, Wspolrzedna osB,
        double szerokosc, double poleOdciete, double wRed, int miejsca)
    {
        // The cutting lines are perpendicular to the axis, so the width is measured along the axis
        // from the near edge.
        var (ka, kb) = KierunekProstopadly(osA, osB);
        if (Os(obrys, ka, kb) is not { } os) return (Wynik.ZerowyKierunek, null);
        var c = os.Min + szerokosc;
        if (szerokosc <= 0 || c >= os.Max) return (Wynik.PozaDzialka, null);
        return WyznaczGranice(obrys, os, c, poleOdciete, wRed, miejsca);
    }

    /// <summary>Działki (pierścienie otwarte) wydzielone kolejnymi granicami; ostatnia to reszta.</summary>
    public static List<List<Wspolrzedna>> Dzialki(IReadOnlyList<Wspolrzedna> obrys, Wspolrzedna kierA, Wspolrzedna kierB,
        IReadOnlyList<Granica> granice)
    {
        var wynik = new List<List<Wspolrzedna>>();
        if (Os(obrys, kierA, kierB) is not { } os) return wynik;
        var reszta = obrys.ToList();
        foreach (var g in granice)
        {
            // Each boundary cuts the current remainder, so boundaries must come in cumulative
            // order.
            wynik.Add(Przytnij(reszta, g, os, true));
            reszta = Przytnij(reszta, g, os, false);
        }
        wynik.Add(reszta);
        return wynik;
    }

    /// <summary>Czy punkt leży na obrysie (nie dalej niż <paramref name="tol"/> od boku).</summary>
    public static bool NaObrysie(IReadOnlyList<Wspolrzedna> obrys, Wspolrzedna p, double tol) =>
        PrzyjecieDzialek.OdlegloscOdObrysu(obrys, p) <= tol;

    /// <summary>Wstawia punkt na najbliższy bok obrysu. False, gdy jest już wierzchołkiem albo leży dalej niż tolerancja.</summary>
    public static bool WstawNaObrys(List<Wspolrzedna> obrys, Wspolrzedna p, double tol)
    {
        // A point within tol of an existing vertex is not inserted again.
        if (obrys.Any(q => q.Blisko(p, tol))) return false;
        var (indeks, naj) = (-1, double.MaxValue);
        for (var i = 0; i < obrys.Count; i++)
        {
            var d = PrzyjecieDzialek.OdlegloscOdObrysu(new[] { obrys[i], obrys[(i + 1) % obrys.Count] }, p);
            if (d < naj) (indeks, naj) = (i, d);
        }
        if (indeks < 0 || naj > tol) return false;
        // The point goes after the side's start. For the last side it is appended, which places it
        // between the last and the first vertex.
        obrys.Insert(indeks + 1, p);
        return true;
    }

    /// <summary>
    /// Numery działek z podziału działki <paramref name="numer"/>: podane, a brakujące kolejno
    /// <c>numer/1</c>, <c>numer/2</c>…; dla numeru łamanego <c>a/b</c> — kolejne liczniki po <c>b</c>.
    /// </summary>
    public static List<string> Numery(string? numer, int ile, IReadOnlyList<string>? podane = null)
    {
        numer = (numer ?? "").Trim();
        var ukosnik = numer.LastIndexOf('/');
        var licznik = 0;
        // A slash at position 0 does not count as a fraction. "12/3" gives 12/4, 12/5…; "12" gives
        // 12/1, 12/2…; "12/a" gives 12/a/1…
        var lamany = ukosnik > 0 && int.TryParse(numer[(ukosnik + 1)..], out licznik);
        var wynik = new List<string>(ile);
        for (var i = 0; i < ile; i++)
        {
            // Blank entries in podane are generated, and generated numbers follow the index: for
            // "7" with ["X", ""], the result is X and 7/2.
            if (podane != null && i < podane.Count && !string.IsNullOrWhiteSpace(podane[i]))
                wynik.Add(podane[i].Trim());
            else
                wynik.Add(lamany ? $"{numer[..ukosnik]}/{licznik + i + 1}" : $"{numer}/{i + 1}");
        }
        return wynik;
    }

    /// <summary>Oznaczenie literowe punktu: A…Z, potem AA, AB…</summary>
    public static string Litera(int i)
    {
        var s = "";
        // Bijective base 26: 0 → A, 25 → Z, 26 → AA, 27 → AB.
        for (i++; i > 0; i = (i - 1) / 26)
            s = (char)('A' + (i - 1) % 26) + s;
        return s;
    }

    /// <summary>
    /// Rodzina prostych równoległych do kierunku: początek, jednostkowa normalna zwrócona tak,
    /// by odcinanie zaczynało się od strony bliższej kierunkowi, i zakres odległości obrysu.
    /// </summary>
    private sealed record Osie(Wspolrzedna P, double Nx, double Ny, double Min, double Max, double Dx, double Dy)
    {
        /// <summary>
        /// S is the signed distance from the line through P along the unit normal.
        /// </summary>
        public double S(Wspolrzedna w) => (w.X - P.X) * Nx + (w.Y - P.Y) * Ny;
    }

    private static Osie? Os(IReadOnlyList<Wspolrzedna> obrys, Wspolrzedna a, Wspolrzedna b)
    {
        var d = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
        if (d < 1e-9 || obrys.Count < 3) return null;
        var os = new Osie(a, -(b.Y - a.Y) / d, (b.X - a.X) / d, 0, 0, (b.X - a.X) / d, (b.Y - a.Y) / d);
        double min = obrys.Min(os.S), max = obrys.Max(os.S);
        // The sign is chosen so that the extreme nearer the direction line becomes Min. A range of
        // −10..2 is flipped to −2..10, so cutting starts on the side where the direction lies.
        return Math.Abs(min) <= Math.Abs(max)
            ? os with { Min = min, Max = max }
            : os with { Nx = -os.Nx, Ny = -os.Ny, Min = -max, Max = -min };
    }

    /// <summary>Pole części obrysu po stronie początku od prostej w odległości <paramref name="c"/>.</summary>
    private static double PoleDo(IReadOnlyList<Wspolrzedna> obrys, Osie os, double c) =>
        Math.Abs(PoleGaussa(Polplaszczyzna(obrys, w => c - os.S(w))));

    private static (Wynik, Granica?) WyznaczGranice(IReadOnlyList<Wspolrzedna> obrys, Osie os, double c,
        double poleOdciete, double wRed, int miejsca)
    {
        // Punkty granicy: skrajne przecięcia prostej z bokami obrysu.
        var punkty = new List<Wspolrzedna>();
        for (var i = 0; i < obrys.Count; i++)
        {
            var p = obrys[i];
            var q = obrys[(i + 1) % obrys.Count];
            // A vertex lying on the line is added once, as p; the end q is handled as p of the
            // next side. A crossing counts only on a strict sign change.
            double sp = os.S(p) - c, sq = os.S(q) - c;
            if (sp == 0) punkty.Add(p);
            else if (sp * sq < 0)
            {
                var t = sp / (sp - sq);
                punkty.Add(new Wspolrzedna(p.X + t * (q.X - p.X), p.Y + t * (q.Y - p.Y)));
            }
        }
        // Fewer than two points means the line misses the outline.
        if (punkty.Count < 2) return (Wynik.PozaDzialka, null);
        // A po stronie początku kierunku, B po stronie jego końca
        double Wzdluz(Wspolrzedna w) => (w.X - os.P.X) * os.Dx + (w.Y - os.P.Y) * os.Dy;
        // On a concave outline, intermediate crossings are ignored, and A and B are the outermost
        // ones along the direction.
        var a = Zaokraglij(punkty.MinBy(Wzdluz), miejsca);
        var b = Zaokraglij(punkty.MaxBy(Wzdluz), miejsca);
        if (a.Blisko(b, 1e-6)) return (Wynik.PozaDzialka, null);
        // The area is computed from the rounded A and B, so Pole reflects the stored points, not
        // the bisection target.
        var odcieta = Math.Abs(PoleGaussa(Przytnij(obrys.ToList(), new Granica(a, b, 0), os, true)));
        return (Wynik.Ok, new Granica(a, b, odcieta * wRed - poleOdciete));
    }

    /// <summary>
    /// AwayFromZero rounds 2.5 to 3 rather than to 2. The height is kept.
    /// </summary>
    private static Wspolrzedna Zaokraglij(Wspolrzedna w, int miejsca) =>
        new(Math.Round(w.X, miejsca, MidpointRounding.AwayFromZero), Math.Round(w.Y, miejsca, MidpointRounding.AwayFromZero), w.H);

    /// <summary>Część obrysu po stronie początku (<paramref name="odcieta"/>) albo po drugiej stronie granicy.</summary>
    private static List<Wspolrzedna> Przytnij(List<Wspolrzedna> obrys, Granica g, Osie os, bool odcieta)
    {
        // Strona początku prostej AB: ta, po której leży najmniejsza odległość rodziny.
        double nx = -(g.B.Y - g.A.Y), ny = g.B.X - g.A.X;
        // The normal of AB is turned against the family normal, so f ≥ 0 on the start side, where
        // S is smallest. The remainder uses the opposite side.
        if (nx * os.Nx + ny * os.Ny > 0) (nx, ny) = (-nx, -ny);
        if (!odcieta) (nx, ny) = (-nx, -ny);
        var wynik = Polplaszczyzna(obrys, w => (w.X - g.A.X) * nx + (w.Y - g.A.Y) * ny);
        // Punkty cięcia dokładnie w punktach granicy.
        for (var i = 0; i < wynik.Count; i++)
            if (wynik[i].Blisko(g.A, 1e-6)) wynik[i] = g.A;
            else if (wynik[i].Blisko(g.B, 1e-6)) wynik[i] = g.B;
        return wynik;
    }

    /// <summary>Obcięcie wielokąta do półpłaszczyzny <c>f(w) ≥ 0</c> (Sutherland–Hodgman).</summary>
    private static List<Wspolrzedna> Polplaszczyzna(IReadOnlyList<Wspolrzedna> obrys, Func<Wspolrzedna, double> f)
    {
        var wynik = new List<Wspolrzedna>();
        for (var i = 0; i < obrys.Count; i++)
        {
            var p = obrys[i];
            var q = obrys[(i + 1) % obrys.Count];
            double fp = f(p), fq = f(q);
            // Vertices on the line (f = 0) are kept, and t lies strictly between 0 and 1.
            if (fp >= 0) wynik.Add(p);
            if (fp * fq < 0)
            {
                var t = fp / (fp - fq);
                wynik.Add(new Wspolrzedna(p.X + t * (q.X - p.X), p.Y + t * (q.Y - p.Y)));
            }
        }
        return wynik;
    }
}
