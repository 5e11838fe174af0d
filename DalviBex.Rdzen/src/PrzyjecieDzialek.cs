using System;
using System.Collections.Generic;
using System.Linq;

namespace DalviBex.Rdzen;

/// <summary>
/// Sprawdza, czy wybrane działki dają się przyjąć jako podział działki dzielonej:
/// każdy z ich obrysów musi mieścić się w obrysie działki dzielonej (wierzchołki na nim albo w środku),
/// działki nie mogą na siebie zachodzić, a łącznie — wypełnić ją z dokładnością do <see cref="TolerancjaPola"/>.
/// </summary>
public static class PrzyjecieDzialek
{
    /// <summary>Dopuszczalna odległość punktu od obrysu (m).</summary>
    public const double Tolerancja = 0.00707;

    /// <summary>Powierzchnia poniżej tej wartości jest pomijana (znikome przecięcia punktów).</summary>
    public const double PoleZnikome = 0.01;

    /// <summary>
    /// Dopuszczalna niezgodność sum pól: pas szerokości <see cref="Tolerancja"/> wzdłuż połowy
    /// łącznego obwodu działek, nie mniej niż <see cref="PoleZnikome"/>.
    /// </summary>
    public static double TolerancjaPola(IEnumerable<IReadOnlyList<Wspolrzedna>> dzialki) =>
        Math.Max(PoleZnikome, Tolerancja * dzialki.Sum(Obwod) / 2);

    /// <summary>
    /// The outline is closed implicitly: the last vertex connects back to the first. An empty list
    /// gives 0.
    /// </summary>
    private static double Obwod(IReadOnlyList<Wspolrzedna> r)
    {
        var suma = 0.0;
        for (var i = 0; i < r.Count; i++)
        {
            var a = r[i];
            var b = r[(i + 1) % r.Count];
            suma += Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
        }
        return suma;
    }

    /// <param name="obrys">Obrys działki dzielonej, obiegnięty w jedną stronę.</param>
    /// <param name="kandydaci">Obrysy wybranych działek.</param>
    /// <param name="nazwy">Nazwy działek, w kolejności obrysów.</param>
    /// <param name="punktyPierwotne">
    /// Punkty obrysu wyjściowego, zanim dostawiono do niego punkty; domyślnie sam obrys.
    /// </param>
    /// <returns>
    /// Indeksy działek leżących na działce dzielonej, błędy, punkty do dostawienia na obwód
    /// działki dzielonej, punkty nowe względem obrysu wyjściowego, sumę pól działek
    /// oraz pole działki dzielonej.
    /// </returns>
    public static Wynik Sprawdz(
        IReadOnlyList<Wspolrzedna> obrys,
        IReadOnlyList<IReadOnlyList<Wspolrzedna>> kandydaci,
        IReadOnlyList<string> nazwy,
        IReadOnlyList<Wspolrzedna>? punktyPierwotne = null)
    {
        var pierwotne = punktyPierwotne ?? obrys;
        var bledy = new List<string>();
        var wybrane = new List<int>();

        if (obrys.Count < 3)
        {
            return new Wynik(wybrane, new List<string> { "Działka dzielona nie ma obrysu." },
                new List<Wspolrzedna>(), new List<Wspolrzedna>(), 0, 0);
        }

        // Początek układu lokalnego w pierwszym wierzchołku obrysu.
        var y0 = obrys[0].Y; var x0 = obrys[0].X;
        // obrys has at least three points here.
        var a = PoleCzesciWspolnej.Zbuduj(new[] { obrys }, y0, x0)!;
        var poleDzielonej = Math.Abs(PodzialDzialki.PoleGaussa(obrys));

        var figura = new Dictionary<int, PoleCzesciWspolnej.Figura>();
        for (var i = 0; i < kandydaci.Count; i++)
        {
            if (kandydaci[i].Count < 3) continue;
            var b = PoleCzesciWspolnej.Zbuduj(new[] { kandydaci[i] }, y0, x0);
            if (b is null) continue;
            // A candidate that only touches the parcel along an edge or at a point has near-zero
            // common area and is not selected.
            if (PoleCzesciWspolnej.Policz(a, b) <= PoleZnikome) continue;
            wybrane.Add(i);
            figura[i] = b;
        }

        // The error is recorded but checking continues, so one pass reports every problem it
        // finds.
        if (wybrane.Count < 2)
        {
            bledy.Add(wybrane.Count == 0
                ? "Na warstwie nie ma obiektów powierzchniowych leżących na działce dzielonej."
                : "Na działce dzielonej leży tylko jeden obiekt powierzchniowy — podział potrzebuje co najmniej dwóch działek.");
        }

        // Każdy wierzchołek wybranej działki na obrysie albo w środku.
        foreach (var i in wybrane)
        {
            foreach (var w in kandydaci[i])
            {
                // The parity test gives no fixed answer for a point lying exactly on a side, so
                // the distance check is what accepts vertices on the boundary.
                if (Wewnatrz(obrys, w) || OdlegloscOdObrysu(obrys, w) <= Tolerancja) continue;
                bledy.Add($"Działka {nazwy[i]}: wierzchołek {w.X:0.00} {w.Y:0.00} leży poza działką dzieloną " +
                          $"({OdlegloscOdObrysu(obrys, w) * 100:0.0} cm od jej granicy).");
                // Only the first vertex outside the parcel is reported for each parcel.
                break;
            }
        }

        // Działki nie zachodzą na siebie.
        for (var i = 0; i < wybrane.Count; i++)
            for (var j = i + 1; j < wybrane.Count; j++)
            {
                var przeciecie = PoleCzesciWspolnej.Policz(figura[wybrane[i]], figura[wybrane[j]]);
                if (przeciecie > PoleZnikome)
                    bledy.Add($"Działki {nazwy[wybrane[i]]} i {nazwy[wybrane[j]]} zachodzą na siebie ({przeciecie:0.00} m²).");
            }

        var suma = wybrane.Sum(i => Math.Abs(PodzialDzialki.PoleGaussa(kandydaci[i])));
        // The area check runs only when there are at least two parcels. Its tolerance comes from
        // the selected parcels' perimeters only.
        if (wybrane.Count >= 2 && Math.Abs(suma - poleDzielonej) > TolerancjaPola(wybrane.Select(i => kandydaci[i])))
        {
            bledy.Add($"Działki nie wypełniają działki dzielonej: suma ich pól {suma:0.00} m², " +
                      $"pole działki dzielonej {poleDzielonej:0.00} m² " +
                      $"(różnica {suma - poleDzielonej:+0.00;-0.00} m²).");
        }

        // Wierzchołki działek spoza obrysu wyjściowego oraz wierzchołki leżące na boku
        // obrysu, które trzeba na nim dostawić.
        var naObwod = new List<Wspolrzedna>();
        var nowePunkty = new List<Wspolrzedna>();
        foreach (var i in wybrane)
        {
            foreach (var w in kandydaci[i])
            {
                // A point is new only if it is not within the 5 mm box of an original point or of
                // a point already collected, so shared vertices are listed once.
                if (!pierwotne.Any(p => Blisko(p, w)) && !nowePunkty.Any(p => Blisko(p, w)))
                    nowePunkty.Add(w);

                // Only vertices on a side of the current outline that do not already coincide with
                // one of its vertices need inserting.
                if (!obrys.Any(p => Blisko(p, w)) && OdlegloscOdObrysu(obrys, w) <= Tolerancja
                    && !naObwod.Any(p => Blisko(p, w)))
                    naObwod.Add(w);
            }
        }

        return new Wynik(wybrane, bledy, naObwod, nowePunkty, suma, poleDzielonej);
    }

    /// <summary>Wstawia punkt na najbliższy bok obrysu. False, gdy za daleko od niego albo już tam jest.</summary>
    public static bool WstawNaObrys(List<Wspolrzedna> obrys, Wspolrzedna p)
    {
        if (obrys.Any(q => Blisko(q, p))) return false;

        var indeks = -1;
        var naj = double.MaxValue;
        for (var i = 0; i < obrys.Count; i++)
        {
            var d = OdlegloscOdOdcinka(obrys[i], obrys[(i + 1) % obrys.Count], p);
            if (d < naj) { naj = d; indeks = i; }
        }

        // Inserting after indeks places p between indeks and indeks+1. For the last side, Insert
        // at Count appends, which puts p between the last vertex and the first. An empty outline
        // leaves indeks at -1.
        if (indeks < 0 || naj > Tolerancja) return false;
        obrys.Insert(indeks + 1, p);
        return true;
    }

    /// <summary>
    /// Per-axis box test, not a true distance: both coordinates must differ by under 5 mm.
    /// Tolerancja 0.00707 equals the diagonal of this box (0.005·√2).
    /// </summary>
    private static bool Blisko(Wspolrzedna a, Wspolrzedna b) => Math.Abs(a.X - b.X) < 0.005 && Math.Abs(a.Y - b.Y) < 0.005;

    /// <summary>Odległość punktu od najbliższego boku obrysu.</summary>
    public static double OdlegloscOdObrysu(IReadOnlyList<Wspolrzedna> obrys, Wspolrzedna p)
    {
        // An empty outline yields double.MaxValue, so every tolerance check fails.
        var naj = double.MaxValue;
        for (var i = 0; i < obrys.Count; i++)
            naj = Math.Min(naj, OdlegloscOdOdcinka(obrys[i], obrys[(i + 1) % obrys.Count], p));
        return naj;
    }

    private static double OdlegloscOdOdcinka(Wspolrzedna a, Wspolrzedna b, Wspolrzedna p)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var do2 = dx * dx + dy * dy;
        // A side with coincident ends would divide by zero, so the distance is taken to the point
        // a instead.
        if (do2 < 1e-12) return Math.Sqrt((p.X - a.X) * (p.X - a.X) + (p.Y - a.Y) * (p.Y - a.Y));

        // t is clamped to [0, 1], which measures to the segment rather than the whole line.
        // Example: a=(0,0), b=(10,0), p=(12,3) gives t=1.2→1 and a distance of √13 ≈ 3.61.
        var t = Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / do2, 0, 1);
        var rzx = a.X + t * dx - p.X;
        var rzy = a.Y + t * dy - p.Y;
        return Math.Sqrt(rzx * rzx + rzy * rzy);
    }

    /// <summary>Test punktu w wielokącie (parzystość przecięć).</summary>
    internal static bool Wewnatrz(IReadOnlyList<Wspolrzedna> obrys, Wspolrzedna p)
    {
        var wewnatrz = false;
        for (int i = 0, j = obrys.Count - 1; i < obrys.Count; j = i++)
        {
            var yi = obrys[i].Y; var yj = obrys[j].Y;
            // The half-open comparison counts a vertex shared by two sides only once and skips
            // horizontal sides, so the division below never has yi == yj.
            if (yi > p.Y != yj > p.Y &&
                p.X < (obrys[j].X - obrys[i].X) * (p.Y - yi) / (yj - yi) + obrys[i].X)
            {
                wewnatrz = !wewnatrz;
            }
        }
        return wewnatrz;
    }

    public sealed record Wynik(
        List<int> Wybrane,
        List<string> Bledy,
        List<Wspolrzedna> NaObwod,
        List<Wspolrzedna> NowePunkty,
        double SumaPol,
        double PoleDzielonej);
}
