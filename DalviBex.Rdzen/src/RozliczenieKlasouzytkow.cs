using System.Xml.Linq;
namespace DalviBex.Rdzen;
/// <summary>Rozliczenie powierzchni klasoużytków działki.
/// Działka jest przecinana parami (kontur klasyfikacyjny × kontur użytku), a z każdej części
/// powstaje oznaczenie OFU·OZU·OZK, którego pola są sumowane.
/// Wynik: pozycje oznaczenie—pole [ha], domknięte do pola odniesienia, gdy różnica
/// mieści się w odchyłce dopuszczalnej.</summary>
public static class RozliczenieKlasouzytkow
{
    /// <summary>
    /// Parts with area up to 0.005 m² are dropped. This also discards negative remainders left
    /// after subtracting overlaps.
    /// </summary>
    private const double Szum = 0.005;    // m² — mniejsze pola są pomijane
    public sealed record WarstwaTnaca(XElement Element, string Ofu, string Ozu, string Ozk);

    /// <summary>Warstwa tnąca z konturu klasyfikacyjnego (EGB_KonturKlasyfikacyjny) — OZU i OZK.</summary>
    public static WarstwaTnaca? ZKonturuKlasyfikacyjnego(ObiektGml o)
    {
        // Only classification contours qualify. Any other class gives null, so callers can filter
        // by the result. OFU stays empty because the use contour supplies it.
        if (!string.Equals(o.NazwaKlasy, "EGB_KonturKlasyfikacyjny", StringComparison.Ordinal))
            return null;
        return new WarstwaTnaca(o.Element, "", Pod(o.Element, "OZU"), Pod(o.Element, "OZK"));
    }

    /// <summary>Warstwa tnąca z konturu użytku — OFU; oznaczenie reszty powstanie z klas działki.</summary>
    public static WarstwaTnaca? ZKonturuUzytku(ObiektGml o)
    {
        // Only land-use contours qualify. OZU and OZK stay empty, and the classification layer
        // fills them in when the two are paired.
        if (!string.Equals(o.NazwaKlasy, "EGB_KonturUzytkuGruntowego", StringComparison.Ordinal))
            return null;
        return new WarstwaTnaca(o.Element, Pod(o.Element, "OFU"), "", "");
    }

    /// <summary>
    /// Matches on local name only, so the namespace prefix does not matter. Takes the first
    /// matching child, trimmed, and gives "" when it is missing.
    /// </summary>
    internal static string Pod(XElement el, string n)
        => el.Elements().FirstOrDefault(e => e.Name.LocalName == n)?.Value?.Trim() ?? "";

    public static Wynik Policz(ObiektGml dzialka,
        IReadOnlyList<WarstwaTnaca> klasyfikacyjne, IReadOnlyList<WarstwaTnaca> uzytki, int miejsca,
        string? poleEwidencyjne = null)
    {
        double poleGeometriiM2 = MiaryGeometrii.Pole(dzialka.Element);
        double odniesienieM2;
        // Odniesieniem jest pole ewidencyjne [ha]; gdy go brak — pole zredukowane,
        // a w ostateczności pole geometryczne działki.
        odniesienieM2 = double.TryParse((poleEwidencyjne ?? "").Trim().Replace(',', '.'),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
            out double poleHa) && poleHa > 0
            ? poleHa * 10000.0
            : MiaryGeometrii.PoleZredukowane(dzialka.Element) ?? poleGeometriiM2;
        return Policz(ParserGeometrii.Pierscienie(dzialka.Element), klasyfikacyjne, uzytki, miejsca,
                      poleGeometriiM2, odniesienieM2);
    }

    /// <summary>Obliczenie na dowolnych pierścieniach działki.</summary>
    public static Wynik Policz(IEnumerable<IReadOnlyList<Wspolrzedna>> pierscienieDzialki,
        IReadOnlyList<WarstwaTnaca> klasyfikacyjne, IReadOnlyList<WarstwaTnaca> uzytki, int miejsca,
        double poleGeometriiM2, double odniesienieM2)
    {
        var dzialka = pierscienieDzialki.ToList();
        double roznicaM2 = 0.0;
        double odchylkaM2 = 0.0;
        bool dopuszczalna = true;
        // All figures share this origin, the centre of the parcel's bounding box. The parcel and
        // both layers must be built with the same y0, x0 or their intersections do not line up.
        // With no vertices the origin stays at 0, 0.
        double y0 = 0, x0 = 0;
        var wsp1 = dzialka.SelectMany(r => r).ToList();
        if (wsp1.Count > 0)
        {
            y0 = (wsp1.Min(w => w.Y) + wsp1.Max(w => w.Y)) / 2.0;
            x0 = (wsp1.Min(w => w.X) + wsp1.Max(w => w.X)) / 2.0;
        }
        var figura = PoleCzesciWspolnej.Zbuduj(dzialka, y0, x0);

        // Suma oznaczeń
        var wg = new Dictionary<string, double>(StringComparer.Ordinal);
        var niedozwolone = new HashSet<string>(StringComparer.Ordinal);
        double objete = 0.0;
        void Dodaj(string ofu, string ozu, string ozk, double poleM2)
        {
            // Disallowed combinations are still summed and counted as covered; they are only
            // flagged.
            if (poleM2 <= Szum) return;
            string klucz = Oznaczenie(ofu, ozu, ozk);
            if (!RegulyKlasouzytkow.Dozwolone(ofu, ozu, ozk)) niedozwolone.Add(klucz);
            wg[klucz] = wg.TryGetValue(klucz, out var kv) ? kv + poleM2 : poleM2;
            objete += poleM2;
        }

        if (figura != null)
        {
            var kl = Przygotuj(klasyfikacyjne, figura, y0, x0);
            var uz = Przygotuj(uzytki, figura, y0, x0);
            // m[i, j] keeps each pairwise area so the two remainder loops can subtract it without
            // cutting the geometry again.
            double[,] m = new double[kl.Count, uz.Count];
            for (int i = 0; i < kl.Count; i++)
            for (int j = 0; j < uz.Count; j++)
            {
                // Three-way intersection: parcel ∩ classification contour ∩ use contour.
                double p = PoleCzesciWspolnej.Policz(new[] { figura, kl[i].Figura, uz[j].Figura });
                m[i, j] = p;
                Dodaj(uz[j].Dane.Ofu, kl[i].Dane.Ozu, kl[i].Dane.Ozk, p);
            }
            // Część konturu klasyfikacyjnego bez konturu użytku — OFU przyjmowany z OZU.
            for (int i = 0; i < kl.Count; i++)
            {
                // Area of the contour inside the parcel minus every part already paired with a use
                // contour. What is left has no use contour, so OZU also stands in for OFU.
                double bezUzytku = kl[i].PoleWDzialce;
                for (int j = 0; j < uz.Count; j++) bezUzytku -= m[i, j];
                Dodaj(kl[i].Dane.Ozu, kl[i].Dane.Ozu, kl[i].Dane.Ozk, bezUzytku);
            }
            // Reszta OFU bez klasyfikacji
            for (int j = 0; j < uz.Count; j++)
            {
                // Use-contour area with no classification gets an empty OZU and OZK.
                double p = uz[j].PoleWDzialce;
                for (int i = 0; i < kl.Count; i++) p -= m[i, j];
                Dodaj(uz[j].Dane.Ofu, "", "", p);
            }
        }
        // Pozycje wychodzą z cięcia w m², są zaokrąglane do hektarów, a zerowe odpadają.
        var pozycje = wg.OrderByDescending(kv => kv.Value)
                        .Select(kv => new PozycjaRozliczenia(kv.Key, kv.Value / 10000.0,
                                                             !niedozwolone.Contains(kv.Key)))
                        .ToList();
        double cel = odniesienieM2 / 10000.0;
        // Rounded away from zero. A position that rounds to 0, e.g. 0.00004 ha at 4 places, is
        // dropped and its area is not in the sum.
        var ujeta = pozycje.Select(p => p with { PoleHa = Math.Round(p.PoleHa, miejsca, MidpointRounding.AwayFromZero) })
                           .Where(p => p.PoleHa > 0.0).ToList();
        if (ujeta.Count > 0)
        {
            // Example at 4 places: target 0.5123 ha, sum 0.5120 ha. The gap is 0.0003 ha, so
            // RoznicaM2 is 3 m², compared with the admissible deviation.
            double su = Math.Round(ujeta.Sum(p => p.PoleHa), miejsca);
            double cr = Math.Round(cel, miejsca);
            double gap = Math.Round(cr - su, miejsca);
            roznicaM2 = gap * 10000.0;
            odchylkaM2 = MiaryGeometrii.OdchylkaDopuszczalnaPola(dzialka);
            dopuszczalna = Math.Abs(roznicaM2) <= odchylkaM2;
            // Domknięcie do pola odniesienia tylko, gdy różnica mieści się w odchyłce dopuszczalnej.
            if (Math.Abs(gap) > 0.0 && dopuszczalna)
                DomknijProporcjonalnie(ujeta, cr, miejsca);
        }
        var wynik = new Wynik
        {
            PoleOdniesieniaHa = Math.Round(cel, miejsca),
            NiepokryteHa = Math.Round(Math.Max(0.0, poleGeometriiM2 - objete) / 10000.0, miejsca),
            RoznicaM2 = roznicaM2,
            OdchylkaDopuszczalnaM2 = odchylkaM2,
            RoznicaDopuszczalna = dopuszczalna
        };
        wynik.Pozycje.AddRange(ujeta);

        return wynik;
    }

    /// <summary>Domyka pozycje do pola docelowego z dokładnością do <c>miejsca</c> miejsc po przecinku.</summary>
    public static List<PozycjaRozliczenia> DomknijDoPola(IEnumerable<PozycjaRozliczenia> pozycje,
        double celHa, int miejsca)
    {
        // Unlike Policz, this closes the positions without checking any admissible deviation.
        var ujeta = pozycje.ToList();
        if (ujeta.Count > 0)
            DomknijProporcjonalnie(ujeta, Math.Round(celHa, miejsca), miejsca);
        return ujeta;
    }

    /// <summary>Domykanie proporcjonalne: cel w jednostkach ostatniego miejsca jest dzielony
    /// proporcjonalnie do pól pozycji, brakujące jednostki dostają pozycje o największych resztach,
    /// a pozycja, która spadłaby do zera, dostaje jednostkę od największej.</summary>
    private static void DomknijProporcjonalnie(List<PozycjaRozliczenia> pozycje, double celHa, int miejsca)
    {
        // Works in whole units of the last decimal place. At 4 places, 1.0000 ha is 10000 units.
        double mul = Math.Pow(10, miejsca);
        long cel = (long)Math.Round(celHa * mul, MidpointRounding.AwayFromZero);
        double suma = pozycje.Sum(p => p.PoleHa);
        // Leaves the positions unchanged when the target or the sum is not positive.
        if (cel <= 0L || suma <= 0.0 || pozycje.Count == 0) return;

        var n = new long[pozycje.Count];
        var reszty = new double[pozycje.Count];
        long akum = 0L;
        for (int i = 0; i < pozycje.Count; i++)
        {
            // Example: three positions of 0.3333 ha with a target of 10000 units. Each gets
            // 3333.33 units and is floored to 3333, giving 9999. The one missing unit goes to the
            // largest remainder, then the larger area, then the earlier index. Result: 0.3334,
            // 0.3333, 0.3333.
            double wyliczone = cel * (pozycje[i].PoleHa / suma);
            n[i] = (long)Math.Floor(wyliczone);
            reszty[i] = wyliczone - n[i];
            akum += n[i];
        }
        // 1) do celu: brakujące jednostki dostają pozycje od największych reszt
        foreach (int i in Enumerable.Range(0, pozycje.Count).OrderByDescending(i => reszty[i]).ThenByDescending(i => pozycje[i].PoleHa))
        {
            if (akum >= cel) break;
            n[i]++; akum++;
        }
        // 2) żadna pozycja poniżej jednej jednostki
        for (int i = 0; i < pozycje.Count; i++)
        {
            // A position floored to 0 takes one unit from the current largest, but only if the
            // largest has more than one unit. The total stays equal to the target.
            if (n[i] > 0L) continue;
            int naj = 0;
            for (int k = 1; k < pozycje.Count; k++) if (n[k] > n[naj]) naj = k;
            if (naj != i && n[naj] > 1L) { n[naj]--; n[i]++; }
        }
        for (int i = 0; i < pozycje.Count; i++)
            pozycje[i] = pozycje[i] with { PoleHa = n[i] / mul };
    }

    private sealed record Ciety(WarstwaTnaca Dane, PoleCzesciWspolnej.Figura Figura, double PoleWDzialce);

    private static List<Ciety> Przygotuj(IReadOnlyList<WarstwaTnaca> warstwy,
        PoleCzesciWspolnej.Figura fd, double y0, double x0)
    {
        var wyjscie = new List<Ciety>();
        foreach (var w in warstwy)
        {
            // Layers without buildable geometry, or touching the parcel by no more than the noise
            // area, are left out. Because of that they do not appear in the matrix either.
            var f = PoleCzesciWspolnej.Zbuduj(ParserGeometrii.Pierscienie(w.Element), y0, x0);
            if (f == null) continue;
            double pole = PoleCzesciWspolnej.Policz(fd, f);
            if (pole > Szum) wyjscie.Add(new Ciety(w, f, pole));
        }
        return wyjscie;
    }

    private static string Oznaczenie(string ofu, string ozu, string ozk)
    {
        return new Klasouzytek { OFU = ofu, OZU = ozu, OZK = ozk }.Oznaczenie;
    }

    public static string Ha(double v, int miejsca) => v.ToString("0." + new string('0', miejsca),
                                                        System.Globalization.CultureInfo.InvariantCulture);

    public sealed class Wynik
    {
        public List<PozycjaRozliczenia> Pozycje { get; } = new();
        public double PoleOdniesieniaHa { get; init; }
        public double NiepokryteHa { get; init; }
        public double RoznicaM2 { get; init; }
        public double OdchylkaDopuszczalnaM2 { get; init; }
        /// <summary>
        /// Computed from Pozycje, so it reflects the closed values, not the raw cut.
        /// </summary>
        public double SumaHa => Pozycje.Sum(p => p.PoleHa);
        public bool RoznicaDopuszczalna { get; init; } = true;
    }
}

/// <summary>Pozycja rozliczenia: <c>Oznaczenie</c> powstaje z <c>Klasouzytek.Oznaczenie</c>
/// (OFU·OZU·OZK), <c>PoleHa</c> to pole z cięcia geometrii.</summary>
public sealed record PozycjaRozliczenia(string Oznaczenie, double PoleHa, bool Dozwolone = true);
