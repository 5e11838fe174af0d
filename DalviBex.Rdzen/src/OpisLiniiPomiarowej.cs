namespace DalviBex.Rdzen;

/// <summary>
/// Opis linii pomiarowej jak na szkicu polowym: przy każdym wierzchołku miara bieżąca od początku linii,
/// pisana prostopadle do linii; miara końcowa (długość całej linii) podkreślona podwójnie.
/// </summary>
public static class OpisLiniiPomiarowej
{
    /// <summary>Napis miary: tekst, punkt w terenie, kąt napisu na ekranie [stopnie, zgodnie z ruchem wskazówek] i podkreślenie.</summary>
    public sealed record Napis(string Tekst, Wspolrzedna Punkt, double KatEkran, bool Podkreslenie);

    /// <summary>Napisy miar bieżących każdego członu linii figury; człon krótszy niż dwa punkty nie ma miar.</summary>
    public static List<Napis> Dla(WorkFeature f)
    {
        var wynik = new List<Napis>();
        foreach (var l in f.ListyPunktow())
        {
            // A part with fewer than two points gets no labels.
            if (l.Count < 2) continue;
            double biezaca = 0;
            for (int i = 0; i < l.Count; i++)
            {
                if (i > 0) biezaca += Math.Sqrt(Math.Pow(l[i].X - l[i - 1].X, 2) + Math.Pow(l[i].Y - l[i - 1].Y, 2));
                // The first vertex takes the direction of the first segment; every other vertex
                // takes its incoming segment.
                var (a, b) = i == 0 ? (l[0], l[1]) : (l[i - 1], l[i]);
                // kierunek odcinka na ekranie (oś E w prawo, N w górę), napis prostopadle — na lewo od linii
                double kat = Math.Atan2(-(b.X - a.X), b.Y - a.Y) * 180 / Math.PI - 90;
                // Invariant culture, two decimals, dot separator. Only the last vertex, whose
                // value is the whole length, is underlined; e.g. (0,0),(3,4) gives "0.00" and
                // "5.00".
                wynik.Add(new Napis(biezaca.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                    l[i], kat, i == l.Count - 1));
            }
        }
        return wynik;
    }
}
