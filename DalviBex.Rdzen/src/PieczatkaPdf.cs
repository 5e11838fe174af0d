namespace DalviBex.Rdzen;

/// <summary>
/// Pieczątka tekstowa na stronie PDF: wiersze zwykłą Helvetiką, wyśrodkowane w szerokości
/// najdłuższego wiersza, kolorem tuszu pieczątki. Wymiary w milimetrach.
/// </summary>
public static class PieczatkaPdf
{
    /// <summary>Kolor tuszu (jak domyślny kolor pieczątki kompozycji, 0x0D26D9).</summary>
    private const string Tusz = "0.05 0.15 0.85";
    /// <summary>
    /// Widths are measured with the same regular Helvetica that is drawn, so the centring matches
    /// the printed text.
    /// </summary>
    private static readonly Pismo Kroj = new(KrojPisma.Helvetica, false, false);

    /// <summary>Odstęp kolejnych wierszy w mm.</summary>
    public static double Wiersz(double pt) => pt * 1.2 / StronaPdf.PunktyNaMm;

    /// <summary>Szerokość pieczątki w mm — najdłuższy wiersz.</summary>
    public static double Szerokosc(IReadOnlyList<string> wiersze, double pt)
        => wiersze.Select(w => StronaPdf.Szerokosc(w, pt, Kroj)).DefaultIfEmpty(0).Max() / StronaPdf.PunktyNaMm;

    /// <summary>Wysokość pieczątki w mm — wiersze z odstępem <see cref="Wiersz"/> i zejście liter ostatniego.</summary>
    public static double Wysokosc(IReadOnlyList<string> wiersze, double pt)
        => wiersze.Count == 0 ? 0 : wiersze.Count * Wiersz(pt) + 0.25 * pt / StronaPdf.PunktyNaMm;

    /// <summary>Rysuje pieczątkę od lewego górnego rogu (<paramref name="x"/>, <paramref name="y"/>) w mm.</summary>
    public static void Rysuj(StronaPdf s, IReadOnlyList<string> wiersze, double x, double y, double pt)
    {
        double szer = Szerokosc(wiersze, pt), krok = Wiersz(pt);
        foreach (var w in wiersze)
        {
            // y advances before drawing, so the first baseline lies one line step below the top. A
            // blank line still uses its step.
            y += krok;
            if (w.Trim().Length == 0) continue;
            // Each line is centred in the widest one: with a width of 40 mm and a line of 30 mm,
            // it starts 5 mm right of x.
            double x0 = x + (szer - StronaPdf.Szerokosc(w, pt, Kroj) / StronaPdf.PunktyNaMm) / 2;
            s.TekstRgb(w, x0, y, pt, false, Tusz);
        }
    }
}
