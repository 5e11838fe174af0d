namespace DalviBex.Rdzen;

/// <summary>Kontrola zakresu projektu względem granicy powiatu: zakres musi choć częściowo leżeć w powiecie.</summary>
public static class ZakresWPowiecie
{
    /// <summary>
    /// Czy prostokąt zakresu (X od–do, Y od–do, jak <see cref="Obwiednia"/>) ma część wspólną z obszarem powiatu
    /// (pierścienie granicy; otwory — pierścienie wewnątrz innych). <paramref name="tolerancja"/> — dopuszczalny
    /// odstęp od granicy.
    /// </summary>
    public static bool WolnoPrzyjac(IReadOnlyList<IReadOnlyList<Wspolrzedna>> granica,
        double minX, double maxX, double minY, double maxY, double tolerancja)
    {
        // With no county boundary loaded, every range is accepted.
        if (granica.Count == 0) return true;
        var rogi = new[] { new Wspolrzedna(minX, minY), new Wspolrzedna(maxX, minY), new Wspolrzedna(maxX, maxY), new Wspolrzedna(minX, maxY) };
        // Even-odd count over all rings, so a corner inside a hole (contained by two rings) counts
        // as outside.
        bool WPowiecie(Wspolrzedna p) => granica.Count(r => KontrolaPierscieni.PunktWewnatrz(p, r)) % 2 == 1;
        if (rogi.Any(WPowiecie)) return true;
        foreach (var r in granica)
        {
            // Any boundary vertex in the rectangle widened by the tolerance means overlap; this
            // also covers a county lying wholly inside the rectangle.
            if (r.Any(p => p.X >= minX - tolerancja && p.X <= maxX + tolerancja && p.Y >= minY - tolerancja && p.Y <= maxY + tolerancja))
                return true;
            // Catches overlaps where no corner and no vertex lies inside the other shape, e.g. two
            // crossing strips.
            for (int i = 0; i < r.Count; i++)
                for (int j = 0; j < 4; j++)
                    if (Przecina(r[i], r[(i + 1) % r.Count], rogi[j], rogi[(j + 1) % 4])) return true;
        }
        return false;
    }

    private static bool Przecina(Wspolrzedna a, Wspolrzedna b, Wspolrzedna c, Wspolrzedna d)
    {
        static double Il(Wspolrzedna p, Wspolrzedna q, Wspolrzedna r) => (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
        // Strict signs only: touching or collinear edges do not count here and are left to the
        // tolerance test above.
        return Il(a, b, c) * Il(a, b, d) < 0 && Il(c, d, a) * Il(c, d, b) < 0;
    }
}
