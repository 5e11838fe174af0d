namespace DalviBex.Rdzen;

/// <summary>Element wzoru: odcinki, okręgi i łuki — współrzędne i wymiary w milimetrach.</summary>
public sealed class ElementWzoru
{
    public List<double[]> Odcinki { get; set; } = new();
    public List<double[]> Okregi { get; set; } = new();
    public List<double[]> Luki { get; set; } = new();
    /// <summary>Faza elementu, -1 = nieustalona.</summary>
    public int Faza { get; set; } = -1;
}

/// <summary>Wzór jednego kodu wypełnienia.</summary>
public sealed class WzorWypelnienia
{
    public double RozstawMm { get; set; } = 10.0;
    public double OdstepWierszaMm { get; set; } = 5.0;
    public string Zaczepienie { get; set; } = "srodekCiezkosci";
    public double? PrzesuniecieMm { get; set; }
    public double? GruboscMm { get; set; }
    public List<ElementWzoru> Elementy { get; set; } = new();
}

/// <summary>Konfiguracja wypełnień powierzchni — wzory przypisane do kodów.</summary>
public sealed class KonfiguracjaWypelnien
{
    /// <summary>Skala bazowa – wzory w milimetrach papieru w tej skali.</summary>
    public double SkalaBazowa { get; set; } = 500.0;
    /// <summary>Skala widoczności – na mniejszych wypełnienie znika.</summary>
    public double WidocznyOdSkali { get; set; } = 2000.0;
    public int MaksOdcinkow { get; set; } = 40_000;
    /// <summary>
    /// Keys differing only in letter case collide, so "ABC" and "abc" name the same pattern.
    /// </summary>
    public Dictionary<string, WzorWypelnienia> Kody { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A null or empty code, or one missing from Kody, gives null. Case is ignored only while Kody
    /// is the dictionary created here; an assigned dictionary brings its own comparer.
    /// </summary>
    public WzorWypelnienia? Wzor(string kod) =>
        kod is { Length: > 0 } k && Kody.TryGetValue(k, out var wzor) ? wzor : null;
}
