using System.Globalization;

namespace DalviBex.Rdzen;

/// <summary>
/// Parcels are merged by cancelling edges that appear once in each direction, so shared vertices
/// must match exactly.
/// </summary>
public static class LaczenieDzialek
{
    /// <summary>
    /// Wspólna granica pisana „z obu stron” niekoniecznie daje bit-w-bit te
    /// same współrzędne. Punkty dwóch działek bliższe sobie niż ta odległość,
    /// a nie tożsame, uznaje się za zapisane niezgodnie.
    /// </summary>
    public const double ProgRoznegoZapisu = 0.01;

    /// <summary>punkt bliższy bokowi cudzej działki niż ta odległość leży na jej granicy</summary>
    public const double ProgNaBoku = 0.005;

    private const int UsterekWKomunikacie = 6;

    /// <summary>
    /// Łączy działki ewidencyjne w jedną.
    ///
    /// Wejście: wielokąty działek, a wielokąt to lista obrysów (pierścieni).
    /// Wynik to też lista pierścieni: pierwszy to zewnętrzny obrys, kolejne
    /// to enklawy. Współrzędne bierze się prosto z obrysów działek, bez zmian.
    ///
    /// Wspólna granica musi być zapisana w obu działkach tymi samymi
    /// wierzchołkami; punkty prawie równe albo leżące na cudzym boku, ale
    /// niebędące jego wierzchołkiem, są zgłaszane jako błąd.
    /// </summary>
    public static Wynik Polacz(
        IReadOnlyList<IReadOnlyList<IReadOnlyList<Wspolrzedna>>> wielokaty,
        IReadOnlyList<string>? nazwy = null)
    {
        // A failed result has no rings and zero areas; only the message is set.
        Wynik Blad(string komunikat) => new([], 0, 0, komunikat);

        string Nazwa(int i) =>
            nazwy != null && i < nazwy.Count && nazwy[i].Length > 0 ? nazwy[i] : $"nr {i + 1}";

        // Fewer than two parcels is refused before any geometry is touched.
        if (wielokaty.Count < 2)
            return Blad("Do połączenia potrzebne są co najmniej dwie działki.");

        // pierścienie bez powtórzonych kolejnych punktów i bez punktu domykającego
        var pier = wielokaty
            .Select(w => w
                .Select(r =>
                {
                    // Exact duplicates in a row and the closing point are removed. Rings left with
                    // under 3 points are dropped.
                    var l = new List<Wspolrzedna>();
                    foreach (var p in r)
                        if (l.Count == 0 || !Rowne(l[^1], p))
                            l.Add(p);
                    if (l.Count > 1 && Rowne(l[0], l[^1]))
                        l.RemoveAt(l.Count - 1);
                    return l;
                })
                .Where(l => l.Count >= 3)
            .ToList())
            .ToList();

        // 1) ta sama granica musi być zapisana w obu działkach identycznie:
        // punkty prawie równe albo leżące na cudzym boku to niezgodność.
        var uwagi = new List<string>();
        // Every ordered pair is checked. A near-equal point is reported once (a < b), but a point
        // on a foreign side is reported from whichever parcel owns it.
        for (var a = 0; a < pier.Count; a++)
        for (var b = 0; b < pier.Count; b++)
        {
            if (a == b)
                continue;
            var weA = pier[a].SelectMany(r => r).ToList();
            var weB = pier[b].SelectMany(r => r).ToHashSet(new PorownanieDokladne());

            foreach (var p in weA.Distinct(new PorownanieDokladne()))
            {
                if (weB.Contains(p))
                    continue;
                // Points closer than 1 cm but not identical are a mismatch. Example: 0.004 m apart
                // gives "różnica 4 mm".
                var prawieRowne = weB.Where(q => Odl(p, q) < ProgRoznegoZapisu).ToList();
                if (prawieRowne.Count > 0)
                {
                    var q = prawieRowne[0];
                    if (a < b)
                        uwagi.Add($"punkt wspólnej granicy działek {Nazwa(a)} i {Nazwa(b)} jest zapisany "
                            + $"różnie: {Wsp(p)} w działce {Nazwa(a)} i {Wsp(q)} w działce {Nazwa(b)} "
                            + $"(różnica {(Odl(p, q) * 1000).ToString("0.#", CultureInfo.InvariantCulture)} mm)");
                }
                else
                {
                    // punkt leżący na boku cudzej działki, ale nie w jej wierzchołku
                    foreach (var r in pier[b])
                    {
                        var naBoku = false;
                        // The modulo includes the closing edge. Strict 0 < t < 1 excludes the
                        // side's own vertices, and distance must be under 5 mm.
                        for (var i = 0; i < r.Count && !naBoku; i++)
                        {
                            var z = r[i];
                            var k = r[(i + 1) % r.Count];
                            var (polozenie, odleglosc) = Rzut(z, k, p);
                            naBoku = polozenie > 0 && polozenie < 1 && odleglosc < ProgNaBoku;
                        }

                        if (naBoku)
                        {
                            uwagi.Add($"punkt {Wsp(p)} działki {Nazwa(a)} leży na granicy działki {Nazwa(b)}, "
                                + $"ale nie jest jej wierzchołkiem");
                            // A point is reported at most once per foreign parcel.
                            break;
                        }
                    }
                }
            }
        }

        // At most 6 issues are listed and the rest counted. Example: 9 issues gives 6 bullets plus
        // "… i 3 więcej".
        if (uwagi.Count > 0)
            return Blad("Granica wspólna łączonych działek jest zapisana niezgodnie "
                + "— punkt leżący na granicy musi mieć w obu działkach te same współrzędne "
                + "i być wierzchołkiem po obu stronach:\n\n"
                + string.Join("\n", uwagi.Take(UsterekWKomunikacie).Select(u => "• " + u))
                + (uwagi.Count > UsterekWKomunikacie ? $"\n• … i {uwagi.Count - UsterekWKomunikacie} więcej" : "")
                + "\n\nPopraw dane i połącz działki ponownie.");

        // 2) krawędzie wszystkich pierścieni: zewnętrzne z dodatnim polem,
        //    wewnętrzne z ujemnym
        var punkty = new List<Wspolrzedna>();
        // Vertices are keyed by exact (X, Y), so identical points from different parcels share one
        // number. Edge cancellation relies on this, and step 1 has already rejected near-equal
        // points.
        var indeks = new Dictionary<(double, double), int>();
        int NrPunktu(Wspolrzedna p)
        {
            if (indeks.TryGetValue((p.X, p.Y), out var i))
                return i;
            punkty.Add(p);
            indeks[(p.X, p.Y)] = punkty.Count - 1;
            return punkty.Count - 1;
        }

        var pary = new List<(int Od, int Do)>();
        var sumaPol = 0.0;
        foreach (var w in pier)
        for (var r = 0; r < w.Count; r++)
        {
            var obrys = w[r].Select(NrPunktu).ToList();
            var poleObrysu = PoleZnak(obrys, punkty);
            // Outer rings are made positive and inner rings negative, whatever order the input
            // used.
            if (r == 0 ? poleObrysu < 0 : poleObrysu > 0)
            {
                obrys.Reverse();
                poleObrysu = -poleObrysu;
            }

            // Enclaves add negative area, so sumaPol is the net area of all parcels.
            sumaPol += poleObrysu;
            for (var i = 0; i < obrys.Count; i++)
                pary.Add((obrys[i], obrys[(i + 1) % obrys.Count]));
        }

        if (pary.Count == 0)
            return Blad("Działki nie mają obrysów, z których dałoby się złożyć wynik.");

        // wspólna granica występuje raz w jedną i raz w drugą stronę — takie pary się znoszą
        var ilePar = new Dictionary<(int, int), int>();
        // Edge (a,b) cancels one stored (b,a). A directed edge left with a count above 1 belongs
        // to two parcels in the same direction.
        foreach (var (a, b) in pary)
            if (ilePar.TryGetValue((b, a), out var ile) && ile > 0)
            {
                if (ile == 1)
                    ilePar.Remove((b, a));
                else
                    ilePar[(b, a)] = ile - 1;
            }
            else
            {
                ilePar[(a, b)] = ilePar.GetValueOrDefault((a, b)) + 1;
            }

        if (ilePar.Values.Any(n => n > 1))
            return Blad("Działki nakładają się na siebie — ten sam odcinek granicy należy do "
                + "dwóch z nich w tym samym kierunku.");

        var doDalej = new Dictionary<int, List<int>>();
        foreach (var (a, b) in ilePar.Keys)
        {
            if (!doDalej.TryGetValue(a, out var l))
                doDalej[a] = l = new List<int>();
            l.Add(b);
        }

        // After cancellation each vertex must have one successor. Two successors mean parcels
        // touch only at that vertex.
        if (doDalej.Values.Any(l => l.Count > 1))
            return Blad("Działki stykają się tylko w punkcie — po połączeniu nie byłyby jednym "
                + "wielokątem.");

        var pierscienie = new List<List<int>>();
        var odwiedzone = new HashSet<int>();
        // Each walk follows single successors. It must come back to its start; stopping at a
        // vertex with no successor, or looping elsewhere, means an open outline. Rings under 3
        // vertices are dropped.
        foreach (var start in doDalej.Keys)
        {
            if (odwiedzone.Contains(start))
                continue;
            var obrys = new List<int>();
            var v = start;
            while (odwiedzone.Add(v))
            {
                obrys.Add(v);
                if (!doDalej.TryGetValue(v, out var dal))
                    return Blad("Obrys działki łącznej się nie domyka.");
                v = dal[0];
            }

            if (v != start)
                return Blad("Obrys działki łącznej się nie domyka.");
            if (obrys.Count >= 3)
                pierscienie.Add(obrys);
        }

        // Orientation separates the result: positive rings are outer, negative are enclaves, and
        // exactly one outer is required.
        var zewnetrzne = pierscienie.Where(l => PoleZnak(l, punkty) > 0).ToList();
        var enklawy = pierscienie.Where(l => PoleZnak(l, punkty) < 0).ToList();
        if (zewnetrzne.Count == 0)
            return Blad("Z działek nie powstał żaden obrys.");
        if (zewnetrzne.Count > 1)
            return Blad($"Działki nie przylegają do siebie — po połączeniu rozpadłyby się na "
                + $"{zewnetrzne.Count} części. "
                + "Łączymy tylko działki tworzące razem jeden wielokąt.");

        // pole połączenia musi się równać sumie pól działek
        var pole = pierscienie.Sum(r => PoleZnak(r, punkty));
        // The tolerance is the larger of 0.01 m² and 1e-7 of the sum. Example: 500 000 m² allows
        // 0.05 m².
        if (Math.Abs(pole - sumaPol) > Math.Max(ProgRoznegoZapisu, sumaPol * 1e-7))
            return Blad($"Działki nakładają się na siebie: pole połączenia {pole:0.00} m², "
                + $"a suma pól działek {sumaPol:0.00} m².");

        // Output rings are closed by repeating the first point.
        var wynik = new List<List<Wspolrzedna>> { Domknij(zewnetrzne[0], punkty) };
        foreach (var r in enklawy)
            wynik.Add(Domknij(r, punkty));

        return new Wynik(wynik, pole, sumaPol, null);
    }

    private static bool Rowne(Wspolrzedna a, Wspolrzedna b) => a.X == b.X && a.Y == b.Y;

    private static string Wsp(Wspolrzedna p) =>
        "X=" + p.X.ToString("0.00#", CultureInfo.InvariantCulture)
        + " Y=" + p.Y.ToString("0.00#", CultureInfo.InvariantCulture);

    private sealed class PorownanieDokladne : IEqualityComparer<Wspolrzedna>
    {
        public bool Equals(Wspolrzedna a, Wspolrzedna b) => Rowne(a, b);
        public int GetHashCode(Wspolrzedna p) => HashCode.Combine(p.X, p.Y);
    }

    private static List<Wspolrzedna> Domknij(List<int> r, List<Wspolrzedna> p)
    {
        var pierscien = r.Select(i => p[i]).ToList();
        pierscien.Add(pierscien[0]);
        return pierscien;
    }

    /// <summary>dodatnie = zgodnie z ruchem wskazówek zegara w układzie geodezyjnym</summary>
    private static double PoleZnak(List<int> r, List<Wspolrzedna> p)
    {
        // Coordinates are taken relative to the first vertex to limit rounding with large values.
        // Example: (0,0),(1,0),(1,1),(0,1) gives +1.
        double suma = 0;
        var x0 = p[r[0]].X;
        var y0 = p[r[0]].Y;
        for (var i = 0; i < r.Count; i++)
        {
            var a = p[r[i]];
            var b = p[r[(i + 1) % r.Count]];
            suma += (a.X - x0) * (b.Y - y0) - (b.X - x0) * (a.Y - y0);
        }

        return suma / 2;
    }

    private static double Odl(Wspolrzedna a, Wspolrzedna b) =>
        Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>(położenie rzutu wzdłuż AB, 0–1 między końcami; odległość od prostej AB)</summary>
    private static (double Polozenie, double Odleglosc) Rzut(Wspolrzedna a, Wspolrzedna b, Wspolrzedna v)
    {
        var wx = b.X - a.X;
        var wy = b.Y - a.Y;
        var dl2 = wx * wx + wy * wy;
        // A side shorter than 1e-6 m returns position -1, so it never counts as "on side".
        if (dl2 < 1e-12)
            return (-1, double.MaxValue);
        // Example: a=(0,0), b=(10,0), v=(4,0.003) gives t=0.4 and distance 0.003, so v lies on the
        // side.
        var t = ((v.X - a.X) * wx + (v.Y - a.Y) * wy) / dl2;
        var odl = Math.Abs((v.X - a.X) * wy - (v.Y - a.Y) * wx) / Math.Sqrt(dl2);
        return (t, odl);
    }

    /// <param name="Pierscienie">pierwszy to obrys zewnętrzny, kolejne — enklawy</param>
    /// <param name="SumaPolM2">suma pól łączonych działek</param>
    public sealed record Wynik(
        List<List<Wspolrzedna>> Pierscienie,
        double PoleM2,
        double SumaPolM2,
        string? Blad)
    {
        public bool Udane => Blad == null;
        /// <summary>liczba enklaw — pierścieni poza pierwszym</summary>
        public int Enklawy => Math.Max(0, Pierscienie.Count - 1);
    }
}
