using System.Xml.Linq;
using static DalviBex.Rdzen.ZnakiProceduralne;

namespace DalviBex.Rdzen;

/// <summary>
/// Znak schodów: krawędzie stopni poprzecznie do kierunku wejścia (z atrybutu <c>poliliniaKierunkowa</c>,
/// a bez niego — wzdłuż pierwszego boku obrysu) oraz strzałka kierunku wzdłuż polilinii kierunkowej.
/// </summary>
public static class SymbolizatorSchodow
{
    public sealed class Konfiguracja
    {
        public double SkalaBazowa { get; set; } = 500;
        /// <summary>Odstęp krawędzi stopni, mm.</summary>
        public double OdstepMm { get; set; } = 0.8;
        public double WidocznyOdSkali { get; set; } = 2000;
    }

    public sealed class Render
    {
        public bool Widoczna { get; init; }
        public List<(Wspolrzedna, Wspolrzedna)> Kreski { get; } = [];
    }

    /// <summary>Geometria znaku schodów w skali mapy; null, gdy obiekt nie jest powierzchnią.</summary>
    public static Render? DlaRenderu(XElement el, double skala, Konfiguracja cfg)
    {
        var pier = Pierscienie(el);
        if (pier.Count == 0) return null;
        // A scale denominator above WidocznyOdSkali hides the sign, e.g. 5000 > 2000, and zero or
        // less removes the limit. A hidden sign still returns a Render, whereas a non-surface
        // returns null and is checked first.
        if (cfg.WidocznyOdSkali > 0 && skala > cfg.WidocznyOdSkali) return new Render { Widoczna = false };
        var kier = el.Elements().FirstOrDefault(x => x.Name.LocalName == "poliliniaKierunkowa") is { } k
            ? ParserGeometrii.Wspolrzedne(k).ToList() : [];
        var (a, b) = kier.Count >= 2 ? (kier[0], kier[^1]) : (pier[0][0], pier[0][1]);
        var r = new Render { Widoczna = true };
        // m turns millimetres from the configuration into map lengths at this scale.
        double m = MetryNaMm(skala, cfg.SkalaBazowa);
        // Angle from the Y axis toward X, where X pairs with N and Y with E as in the arrowhead
        // below. Adding π/2 runs the step edges across the walking direction.
        double kat = Math.Atan2(b.X - a.X, b.Y - a.Y);
        r.Kreski.AddRange(LinieWWielokacie([.. pier], kat + Math.PI / 2, cfg.OdstepMm * m, a)
            .Select(x => (x.A, x.B)));
        // Only an explicit direction polyline is drawn and gets an arrow. The fallback first edge
        // yields step edges alone.
        if (kier.Count >= 2)
        {
            for (int i = 1; i < kier.Count; i++) r.Kreski.Add((kier[i - 1], kier[i]));
            var kierGrotu = Kierunek(kier[^2], kier[^1]);
            // The arrowhead is 1.5 mm long, and its base lies that far back from the end along the
            // last segment. Its barbs sit half that to each side, since a negative offset turns
            // WLewo to the right.
            double grot = 1.5 * m;
            var nasada = new Wspolrzedna(b.X - kierGrotu.N * grot, b.Y - kierGrotu.E * grot);
            r.Kreski.Add((b, WLewo(nasada, kierGrotu, grot / 2)));
            r.Kreski.Add((b, WLewo(nasada, kierGrotu, -grot / 2)));
        }
        return r;
    }
}

/// <summary>
/// Znak ściany oporowej: dla obrysu — kreski w poprzek ściany (prostopadle do jej najdłuższego boku),
/// dla linii — krótkie kreski po lewej stronie, od strony lica.
/// </summary>
public static class SymbolizatorScianyOporowej
{
    public sealed class Konfiguracja
    {
        public double SkalaBazowa { get; set; } = 500;
        public double OdstepMm { get; set; } = 1.5;
        /// <summary>Długość kreski przy ścianie liniowej, mm.</summary>
        public double DlugoscKreskiMm { get; set; } = 1.0;
        public double WidocznyOdSkali { get; set; } = 2000;
    }

    public sealed class Render
    {
        public bool Widoczna { get; init; }
        public List<(Wspolrzedna, Wspolrzedna)> Kreski { get; } = [];
    }

    /// <summary>Geometria znaku ściany oporowej w skali mapy; null, gdy obiekt nie ma geometrii liniowej ani powierzchniowej.</summary>
    public static Render? DlaRenderu(XElement el, double skala, Konfiguracja cfg)
    {
        // Parts with fewer than two points are dropped, and with none left the result is null.
        var czesci = Czesci(el).Where(c => c.Punkty.Count >= 2).ToList();
        if (czesci.Count == 0) return null;
        if (cfg.WidocznyOdSkali > 0 && skala > cfg.WidocznyOdSkali) return new Render { Widoczna = false };
        var r = new Render { Widoczna = true };
        double m = MetryNaMm(skala, cfg.SkalaBazowa);
        var pier = Pierscienie(el);
        // Areal drawing needs both an areal type and a ring. Otherwise each part gets ticks on the
        // left of its direction, so reversing a part moves them to the other side.
        bool powierzchnia = ParserGeometrii.Rodzaj(el) == RodzajGeom.Powierzchniowy && pier.Count > 0;
        if (powierzchnia)
        {
            var p = pier[0];
            // Squared lengths rank edges the same as lengths. The modulo includes the closing edge
            // from the last vertex back to the first.
            int najd = Enumerable.Range(0, p.Count).MaxBy(i => Math.Pow(p[(i + 1) % p.Count].X - p[i].X, 2)
                                                             + Math.Pow(p[(i + 1) % p.Count].Y - p[i].Y, 2));
            var (a, b) = (p[najd], p[(najd + 1) % p.Count]);
            double kat = Math.Atan2(b.X - a.X, b.Y - a.Y);
            r.Kreski.AddRange(LinieWWielokacie([.. pier], kat + Math.PI / 2, cfg.OdstepMm * m, a).Select(x => (x.A, x.B)));
        }
        else
            foreach (var (_, p) in czesci)
                foreach (var (s, kier) in Stacje(p, cfg.OdstepMm * m, cfg.OdstepMm * m / 2))
                    r.Kreski.Add((s, WLewo(s, kier, cfg.DlugoscKreskiMm * m)));
        return r;
    }
}
