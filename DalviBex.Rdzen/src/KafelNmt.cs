namespace DalviBex.Rdzen;

/// <summary>Kafelek NMT o boku <see cref="Rozmiar"/>.</summary>
public sealed class KafelNmt
{
    public int Z { get; init; }
    public int X { get; init; }
    public int Y { get; init; }
    /// <summary>
    /// Side length in samples, and the row stride used to index H.
    /// </summary>
    public int Rozmiar { get; init; }
    /// <summary>Wysokości [m] — <c>H[(y * Rozmiar) + x]</c>.</summary>
    public float[] H { get; init; } = System.Array.Empty<float>();
}
