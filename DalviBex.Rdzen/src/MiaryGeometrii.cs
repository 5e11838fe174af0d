using System.Globalization;
using System.Xml.Linq;

namespace DalviBex.Rdzen;

/// <summary>
/// Miary geometrii obiektów: pole (enklawy odjęte), długość, pole zredukowane na elipsoidę GRS80
/// i odchyłka dopuszczalna pola. Pole zredukowane = pole w układzie płaskim / m², gdzie m to skala
/// długości odwzorowania PL-2000/PL-1992 w środku obiektu.
/// </summary>
public static class MiaryGeometrii
{
    /// <summary>Pole powierzchni geometrii obiektu (m²); 0 dla punktów i linii.</summary>
    public static double Pole(XElement el) => Pole(ParserGeometrii.Pierscienie(el));

    /// <summary>Długość geometrii: suma boków wszystkich części (dla powierzchni — obwód).</summary>
    public static double Dlugosc(XElement el) =>
        ParserGeometrii.CzesciGeometrii(el).Sum(c => Dlugosc(c.Punkty.Select(p => p.Wsp).ToList()));

    /// <summary>Pole zredukowane na elipsoidę (m²); null, gdy obiekt nie ma pola albo układu nie rozpoznano.</summary>
    public static double? PoleZredukowane(XElement el)
    {
        var pierscienie = ParserGeometrii.Pierscienie(el);
        var pole = Pole(pierscienie);
        // The scale is read at the centre of the bounding box of every ring point, enclaves
        // included. Zero area or an unrecognised system gives null, so the caller can fall back.
        if (pole <= 0 || Skala(pierscienie.SelectMany(r => r).ToList()) is not { } m) return null;
        // The area shrinks by the square of the length scale. For m = 1.0004 it is divided by
        // about 1.0008.
        return pole / (m * m);
    }

    /// <summary>Mnożnik pola płaskiego dający pole na elipsoidzie (1/m²); 1, gdy układu nie rozpoznano.</summary>
    public static double WspolczynnikRedukcji(IReadOnlyList<Wspolrzedna> obrys) =>
        Skala(obrys) is { } m ? 1 / (m * m) : 1;

    /// <summary>Pole jednego pierścienia (m², bez znaku).</summary>
    public static double Powierzchnia(IReadOnlyList<Wspolrzedna> pierscien) => Math.Abs(PodzialDzialki.PoleGaussa(pierscien));

    /// <summary>Odchyłka dopuszczalna pola działki: 0,0004·P + 0,2·√P (P i wynik w m²).</summary>
    public static double OdchylkaDopuszczalnaPola(IReadOnlyList<IReadOnlyList<Wspolrzedna>> pierscienie)
    {
        var p = Pole(pierscienie);
        // Example: P = 10000 m² gives 4 + 20 = 24 m².
        return 0.0004 * p + 0.2 * Math.Sqrt(p);
    }

    /// <summary>
    /// Wartość atrybutu wyliczona z geometrii, gdy ją da się wyliczyć: pole zabudowy budynku
    /// (m², z blokami wystającymi poza obrys) i pole ewidencyjne działki (ha, po redukcji,
    /// z dokładnością z <c>dokladnoscReprezentacjiPola</c>: 2 — setne, inaczej dziesięciotysięczne).
    /// </summary>
    public static string? PodpowiedzZGeometrii(string klasa, string atrybut, XElement el,
        IEnumerable<IReadOnlyList<Wspolrzedna>>? blokiPonadObrys)
    {
        var ic = CultureInfo.InvariantCulture;
        if (klasa == "EGB_Budynek" && atrybut == "powZabudowy")
        {
            // Blocks beyond the outline are added as plain unsigned ring areas and do not go
            // through the even-odd rule.
            var pole = Pole(el) + (blokiPonadObrys?.Sum(Powierzchnia) ?? 0);
            return pole > 0 ? Math.Round(pole, MidpointRounding.AwayFromZero).ToString(ic) : null;
        }
        if (klasa == "EGB_DzialkaEwidencyjna" && atrybut == "poleEwidencyjne")
        {
            // Without a reduction the plane area is used as it stands.
            var pole = PoleZredukowane(el) ?? Pole(el);
            var dokladnosc = el.Elements().FirstOrDefault(e => e.Name.LocalName == "dokladnoscReprezentacjiPola")?.Value.Trim();
            // Any other value, including a missing element, gives 4 places.
            var miejsca = dokladnosc == "2" ? 2 : 4;
            // Example: 12345.6 m² is 1.23456 ha, which gives "1.2346" with 4 places or "1.23" with
            // 2. The F format keeps trailing zeros.
            return pole > 0 ? Math.Round(pole / 10000, miejsca, MidpointRounding.AwayFromZero).ToString("F" + miejsca, ic) : null;
        }
        return null;
    }

    /// <summary>Pole obszaru pierścieni wg reguły parzystości (części sumują się, enklawy odejmują).</summary>
    private static double Pole(IReadOnlyList<IReadOnlyList<Wspolrzedna>> pierscienie)
    {
        var pierwszy = pierscienie.FirstOrDefault(r => r.Count > 0);
        if (pierwszy == null) return 0;
        // The first vertex of the first non-empty ring is passed with Y before X.
        var f = PoleCzesciWspolnej.Zbuduj(pierscienie, pierwszy[0].Y, pierwszy[0].X);
        return f == null ? 0 : PoleCzesciWspolnej.Policz(f);
    }

    private static double Dlugosc(IReadOnlyList<Wspolrzedna> punkty)
    {
        var suma = 0.0;
        // Starting at 1 means an empty list or a single point has length 0. A closed ring's
        // repeated last point adds the closing side.
        for (var i = 1; i < punkty.Count; i++)
            suma += Math.Sqrt(Math.Pow(punkty[i].X - punkty[i - 1].X, 2) + Math.Pow(punkty[i].Y - punkty[i - 1].Y, 2));
        return suma;
    }

    /// <summary>Skala odwzorowania w środku obwiedni punktów; null, gdy ich brak albo układu nie rozpoznano.</summary>
    private static double? Skala(IReadOnlyList<Wspolrzedna> punkty) =>
        punkty.Count == 0 ? null
        : TransformacjaPL.Skala(new((punkty.Min(p => p.X) + punkty.Max(p => p.X)) / 2, (punkty.Min(p => p.Y) + punkty.Max(p => p.Y)) / 2));
}
