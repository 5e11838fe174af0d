namespace DalviBex.Rdzen;

/// <summary>Zasięgi figur warstw roboczych do szukania i kadrowania w ich okolicy.</summary>
public static class SzukanieLokalne
{
    /// <summary>Obwiednia wszystkich punktów figury (także jej fragmentów); pusta, gdy figura nie ma punktów.</summary>
    public static Obwiednia Zasieg(WorkFeature f)
    {
        var punkty = f.ListyPunktow().SelectMany(l => l).ToList();
        // (1, 0, 1, 0) has min greater than max, which marks an empty box.
        return punkty.Count == 0 ? new Obwiednia(1, 0, 1, 0)
            : new Obwiednia(punkty.Min(p => p.X), punkty.Max(p => p.X), punkty.Min(p => p.Y), punkty.Max(p => p.Y));
    }
}
