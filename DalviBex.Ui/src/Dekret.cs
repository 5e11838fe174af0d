using System.Numerics;

namespace DalviBex.Ui;

public sealed record WierszProjektu(
    string Numer,
    double PoleM2,
    double? PoleEwidHa,
    bool Reszta)
{
    /// <summary>Pole ewidencyjne działki różni się od pola z geometrii.</summary>
    public bool Rozniace { get; init; }
}

public sealed class ParametryPodzialu
{
    public SposobPodzialu Sposob { get; set; }
    /// <summary>
    /// Reduction is on by default, so the design area uses the reduced geometry area.
    /// </summary>
    public bool Redukcja { get; set; } = true;
    public List<string> Numery { get; set; } = [];
}

/// <summary>
/// With reduction, geometry of 1000 m² and a factor of 0.998 give 998 m². Without it, 1000 m².
/// </summary>
public sealed record DaneDzialkiDzielonej(
    string Numer,
    string PoleEwidencyjneHa,
    double PoleGeometriiM2,
    double WspolczynnikRedukcji)
{
    /// <summary>
    /// Pole projektowania: pole geometrii pomnożone przez współczynnik redukcji, gdy
    /// <paramref name="redukcja"/>; inaczej sama geometria.
    /// </summary>
    public double PoleM2(bool redukcja) =>
        PoleGeometriiM2 * (redukcja ? WspolczynnikRedukcji : 1d);
}
