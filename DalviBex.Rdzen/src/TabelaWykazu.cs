namespace DalviBex.Rdzen.WykazZmian;

/// <summary>
/// Tabela wykazu zmian gruntowych gotowa do osadzenia w kompozycji: <see cref="Tresc"/> to strumień
/// treści strony PDF (pisma F1–F13 jak w <see cref="StronaPdf"/>), a tabela zajmuje na tej stronie
/// prostokąt <see cref="XMm"/>, <see cref="YMm"/> (od lewego górnego rogu), <see cref="SzerMm"/> ×
/// <see cref="WysMm"/>; strona ma wysokość <see cref="WysStronyMm"/>.
/// </summary>
public sealed class TabelaWykazu
{
    /// <summary>
    /// YMm counts from the top, while PDF page space starts at the bottom. WysStronyMm converts
    /// between the two.
    /// </summary>
    public string Tresc { get; init; } = "";
    public double XMm { get; init; }
    public double YMm { get; init; }
    public double SzerMm { get; init; }
    public double WysMm { get; init; }
    public double WysStronyMm { get; init; }
}
