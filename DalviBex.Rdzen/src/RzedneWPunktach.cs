/*
 * Builds a grid-bucketed index of elevation points from the active "GES_Rzedna" objects of a
 * loaded base, and answers nearest-point lookups within a fixed tolerance. Zbuduj takes each
 * object's first geometry vertex and finds the parent object that refers to it through the
 * "rzednaObiektu" role. From that parent and the object's attributes it derives the level, the
 * network letter and the device name, then Dodaj files the record into a grid cell. Znajdz
 * searches that grid. With a null base, Zbuduj returns an empty index.
 */
using System.Globalization;
using System.Xml.Linq;

namespace DalviBex.Rdzen;

sealed public class RzedneWPunktach
{
    /// <summary>
    /// Serves both as the grid cell side and as the search radius; the 0.0004 bound in Znajdz is
    /// its square (0.02 × 0.02), so the two values must change together.
    /// </summary>
    public const double Tolerancja = 0.02;

    /// <summary>
    /// Keyed by floored X and Y divided by Tolerancja; one cell can hold several records, and
    /// records at identical points are all kept.
    /// </summary>
    private readonly Dictionary<(long, long), List<Rzedna>> _siatka = new();

    public int Liczba { get; private set; }

    public static RzedneWPunktach Zbuduj(WczytanaBaza? wb, KatalogMapy katalog)
    {
        var indeks = new RzedneWPunktach();
        if (wb is null)
            return indeks;

        foreach (var obiekt in wb.Graf.Obiekty)
        {
            if (!obiekt.Aktywny || obiekt.NazwaKlasy != "GES_Rzedna")
                continue;

            // rzędna siedzi w punkcie albo na obiekcie lub w
            // wierzchołku jego linii — bierzemy pierwszy wierzchołek geometrii
            Wspolrzedna? punkt = null;
            foreach (var (_, wierzcholki) in ParserGeometrii.CzesciGeometrii(obiekt.Element))
            {
                if (wierzcholki.Count > 0)
                {
                    punkt = wierzcholki[0].Wsp;
                    break;
                }
            }
            if (punkt is null)
                continue;

            // Takes the first referrer with that role, compared case-insensitively; with none, the
            // network and device stay null.
            var rodzic = wb.Graf.WskazujacyNa(obiekt.GmlId)
                .Where(x => x.Rola.Equals("rzednaObiektu", StringComparison.OrdinalIgnoreCase))
                .Select(x => x.Obiekt)
                .FirstOrDefault();

            var gora = Dbl(Atr(obiekt, "rzednaGory"));
            var dol = Dbl(Atr(obiekt, "rzednaDolu"));
            var wysokosc = Dbl(Atr(obiekt, "rzedna"));

            bool przewod = rodzic?.NazwaKlasy.StartsWith("GES_Przewod", StringComparison.Ordinal) == true;
            // przy przewodzie pierwszeństwo ma atrybut rzedna, przy innych obiektach rzednaDolu
            var poziom = przewod ? wysokosc ?? dol : dol ?? wysokosc;

            var siec = rodzic is null ? null : SiecObiektu(rodzic);
            string? urzadzenie = null;
            if (rodzic is not null && !przewod)
            {
                var nazwa = katalog?.Dopasuj(rodzic.NazwaKlasy, a => Atr(rodzic, a))?.Nazwa;
                // An empty catalogue name counts as no device.
                urzadzenie = nazwa?.Length > 0 ? nazwa : null;
            }

            indeks.Dodaj(new Rzedna(punkt.Value, gora, poziom, siec, urzadzenie));
        }
        return indeks;
    }

    private void Dodaj(Rzedna z)
    {
        var klucz = Klucz(z.W);
        if (!_siatka.TryGetValue(klucz, out var lista))
            _siatka[klucz] = lista = new List<Rzedna>(1);
        lista.Add(z);
        Liczba++;
    }

    /// Najbliższa rzędna w odległości nie większej niż tolerancja od danego punktu.
    public Rzedna? Znajdz(Wspolrzedna p)
    {
        var (cx, cy) = Klucz(p);
        Rzedna? najlepiej = null;
        // Starts at the squared tolerance, so farther points are never returned; because the test
        // is <=, the last record seen among equally distant ones wins.
        var najlepsze = 0.0004;
        // The cell side equals the radius, so any match lies at most one cell away. For example, a
        // query at X 0.039 is in cell 1, and a record at 0.019, 0.02 away, is in cell 0.
        for (var dx = -1; dx <= 1; dx++)
            for (var dy = -1; dy <= 1; dy++)
            {
                if (!_siatka.TryGetValue((cx + dx, cy + dy), out var zebrane))
                    continue;
                foreach (var z in zebrane)
                {
                    var diX = z.W.X - p.X;
                    var diY = z.W.Y - p.Y;
                    var d2 = diX * diX + diY * diY;
                    if (d2 <= najlepsze)
                    {
                        najlepsze = d2;
                        najlepiej = z;
                    }
                }
            }
        return najlepiej;
    }

    /// <summary>
    /// Floor rather than a cast, so -0.01 / 0.02 = -0.5 maps to cell -1 and does not merge with
    /// cell 0.
    /// </summary>
    private static (long, long) Klucz(Wspolrzedna w)
        => ((long)Math.Floor(w.X / Tolerancja), (long)Math.Floor(w.Y / Tolerancja));

    /// Rodzaj sieci obiektu, rozpoznany z nazwy jego klasy.
    public static string? SiecObiektu(ObiektGml o)
    {
        var nazwa = o.NazwaKlasy;
        // Case-sensitive substring checks in this order; the first match decides.
        if (nazwa.Contains("Wodociag")) return "w";
        if (nazwa.Contains("Kanalizac")) return "k";
        if (nazwa.Contains("Elektroenerget")) return "e";
        if (nazwa.Contains("Gazow")) return "g";
        if (nazwa.Contains("Cieplown")) return "c";
        if (nazwa.Contains("Telekomunik")) return "t";
        if (nazwa.Contains("Specjaln")) return "s";
        if (nazwa.Contains("Niezidentyfik")) return "x";

        // pozostałe klasy: rodzaj sieci z atrybutu
        var rodzaj = Atr(o, "rodzajSieci");
        return rodzaj is { Length: > 0 } ? rodzaj : null;
    }

    private static string? Atr(ObiektGml o, string nazwa)
        => o.Element.Elements().FirstOrDefault(x => x.Name.LocalName == nazwa)?.Value?.Trim();

    private static double? Dbl(string? s)
        => double.TryParse(s?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    /// Rzędna w punkcie: góra, dół, sieć i nazwa urządzenia.
    public readonly record struct Rzedna(Wspolrzedna W, double? Gora, double? Dol, string? Siec, string? Urzadzenie);
}
