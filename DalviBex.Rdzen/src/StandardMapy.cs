namespace DalviBex.Rdzen;

/// <summary>
/// Przeliczenia wymiarów znaków mapy zasadniczej: wymiary katalogu podane są w milimetrach papieru
/// dla skali 1:500; w skalach mniejszych znaki i pismo są mniejsze, jak w tabelach wymiarów instrukcji.
/// </summary>
public static class StandardMapy
{
    /// <summary>Pikseli ekranu na milimetr (96 dpi).</summary>
    public const double PikseleNaMm = 96.0 / 25.4;

    /// <summary>Ile metrów terenu przypada na milimetr mapy w skali 1:<paramref name="skala"/>.</summary>
    public static double MmNaMetry(int skala) => skala / 1000.0;

    /// <summary>
    /// Wymiar (mm) znaku w skali 1:<paramref name="skala"/> z wymiaru dla 1:500:
    /// do 1:500 bez zmian, do 1:2000 — 0,8 wymiaru, w skalach mniejszych — 0,7.
    /// </summary>
    public static double WymiarMm(double mm500, int skala)
        => mm500 * (skala <= 500 ? 1.0 : skala <= 2000 ? 0.8 : 0.7);

    /// <summary>Grubość kreski w pikselach ekranu (co najmniej pół piksela).</summary>
    public static double GruboscPx(double gruboscMm500, int skala)
        => Math.Max(0.5, WymiarMm(gruboscMm500, skala) * PikseleNaMm);

    /// <summary>Stopień pisma (em) dający cyfry o wysokości <paramref name="wysokoscPx"/> (wysokość wersalika ≈ 0,716 em).</summary>
    public static double StopienPisma(double wysokoscPx) => Math.Max(1.0, wysokoscPx / 0.716);
}
