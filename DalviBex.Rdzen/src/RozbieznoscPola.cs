using System.Globalization;

namespace DalviBex.Rdzen;

/// <summary>
/// Rozbieżność pola ewidencyjnego z polem obliczonym z geometrii działki.
/// Opisuje różnicę i dopuszczalne odchylenie; opis zawiera
/// wyłącznie wartości wstawione w klasie.
/// </summary>
public sealed record RozbieznoscPola(
    double PoleHa,
    double ZGeometriiM2,
    double RoznicaM2,
    double DopuszczalnaM2,
    bool DoAra = false)
{
    /// <summary>Stały wpis przyczyny dla reprezentacji pola do ara.</summary>
    public const string PrzyczynaAr = "reprezentacja pola do ara — różnica może być uzasadniona";

    /// <summary>Opis wynikowy z wartościami wstawionymi przez rdzeń.</summary>
    public string Opis => string.Create(
        CultureInfo.InvariantCulture,
        $"pole ewidencyjne {PoleHa:0.0000} ha " +
        $"≠ pole z geometrii {ZGeometriiM2 / 10000d:0.0000} ha " +
        $"(różnica {RoznicaM2:0} m², dopuszczalna {DopuszczalnaM2:0} m²)");
}
