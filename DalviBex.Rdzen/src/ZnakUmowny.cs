using System.Globalization;

namespace DalviBex.Rdzen;

/// <summary>Rodzaj elementu znaku umownego.</summary>
public enum RodzajElementuZnaku { Linia, Wielokat, Kolo }

/// <summary>
/// Element znaku: łamana, wielokąt albo okrąg. Współrzędne w komórkach siatki znaku
/// (x w prawo, y w dół), grubość kreski w milimetrach papieru.
/// </summary>
public sealed class ElementZnaku
{
    public RodzajElementuZnaku Rodzaj { get; init; }
    /// <summary>Pary x, y kolejnych wierzchołków; dla okręgu — środek.</summary>
    public double[] Punkty { get; init; } = [];
    /// <summary>Promień okręgu w komórkach.</summary>
    public double Promien { get; init; }
    public bool Wypelniony { get; init; }
    public double GruboscMm { get; init; } = 0.18;
}

/// <summary>
/// Znak umowny mapy zdefiniowany na siatce komórek <see cref="CellW"/> × <see cref="CellH"/>;
/// punkt wstawienia to środek siatki. Plik znaku (*.znk) to wiersze:
/// <c>siatka W H</c>, <c>linia x1 y1 x2 y2 …</c>, <c>wielokat x1 y1 …</c>, <c>kolo x y r</c>,
/// z dopiskami <c>wypelnione</c> i <c>grubosc=mm</c>; <c>#</c> zaczyna komentarz.
/// </summary>
public sealed class ZnakUmowny
{
    public string Kod { get; init; } = "";
    public double CellW { get; private set; } = 10;
    public double CellH { get; private set; } = 10;
    public List<ElementZnaku> Elementy { get; } = [];
    /// <summary>Opis błędu definicji; znak z błędem nie jest rysowany.</summary>
    public string? Blad { get; private set; }

    /// <summary>Czyta definicję znaku z tekstu pliku; błąd składni zapisuje w <see cref="Blad"/>.</summary>
    public static ZnakUmowny Wczytaj(string kod, string tekst)
    {
        var z = new ZnakUmowny { Kod = kod };
        int nr = 0;
        foreach (var surowy in tekst.Split('\n'))
        {
            nr++;
            // Everything after the first # is dropped, whatever the position in the line.
            var wiersz = surowy.Split('#')[0].Trim();
            if (wiersz.Length == 0) continue;
            // A null separator splits on any whitespace, so tabs and repeated spaces separate
            // words as well.
            var slowa = wiersz.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            var liczby = new List<double>();
            bool wypelniony = false;
            double grubosc = 0.18;
            // Flags may stand anywhere after the keyword, among the numbers. The numbers keep
            // their order.
            foreach (var s in slowa.Skip(1))
            {
                // "grubosc=" is 8 characters. If the value after it does not parse, the word falls
                // through to Liczba and ends in an error.
                if (s == "wypelnione") wypelniony = true;
                else if (s.StartsWith("grubosc=", StringComparison.Ordinal) && Liczba(s[8..]) is { } g) grubosc = g;
                else if (Liczba(s) is { } v) liczby.Add(v);
                else return z.ZBledem($"wiersz {nr}: nieznane „{s}”");
            }
            // When a case guard fails, the line falls to default. For example "linia 0 0 1" (three
            // numbers) makes the whole sign an error.
            switch (slowa[0])
            {
                // The last "siatka" line wins and applies to all elements, wherever it stands.
                // Flags on this line are ignored.
                case "siatka" when liczby.Count == 2 && liczby[0] > 0 && liczby[1] > 0:
                    z.CellW = liczby[0]; z.CellH = liczby[1];
                    break;
                // A line needs at least two points and a polygon at least three, always as whole x
                // y pairs.
                case "linia" when liczby.Count >= 4 && liczby.Count % 2 == 0:
                case "wielokat" when liczby.Count >= 6 && liczby.Count % 2 == 0:
                    z.Elementy.Add(new ElementZnaku
                    {
                        Rodzaj = slowa[0] == "linia" ? RodzajElementuZnaku.Linia : RodzajElementuZnaku.Wielokat,
                        Punkty = [.. liczby], Wypelniony = wypelniony, GruboscMm = grubosc,
                    });
                    break;
                // A circle needs exactly x y r, with r > 0.
                case "kolo" when liczby.Count == 3 && liczby[2] > 0:
                    z.Elementy.Add(new ElementZnaku
                    {
                        Rodzaj = RodzajElementuZnaku.Kolo, Punkty = [liczby[0], liczby[1]], Promien = liczby[2],
                        Wypelniony = wypelniony, GruboscMm = grubosc,
                    });
                    break;
                default:
                    return z.ZBledem($"wiersz {nr}: niepoprawne „{wiersz}”");
            }
        }
        // A file with only "siatka" lines or comments is an error too.
        return z.Elementy.Count == 0 ? z.ZBledem("znak bez elementów") : z;
    }

    /// <summary>
    /// Elements are cleared, so a sign with an error draws nothing, even the elements read before
    /// the bad line.
    /// </summary>
    private ZnakUmowny ZBledem(string opis)
    {
        Blad = opis;
        Elementy.Clear();
        return this;
    }

    /// <summary>
    /// Invariant culture: only a decimal point is accepted, and "0,5" is an error.
    /// </summary>
    private static double? Liczba(string s)
        => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
}
