namespace DalviBex.Rdzen;

/// <summary>
/// Współrzędna płaska w układzie geodezyjnym: X to północna (northing), Y to wschodnia (easting),
/// H to opcjonalna rzędna.
/// </summary>
public record struct Wspolrzedna(double X, double Y, double? H = null)
{
    /// <summary>Czy punkt leży nie dalej niż <paramref name="tol"/> od innego (odległość w płaszczyźnie).</summary>
    public bool Blisko(Wspolrzedna inna, double tol)
    {
        // H plays no part; only the plane distance is compared.
        var dx = X - inna.X;
        var dy = Y - inna.Y;
        // Squared distances avoid a square root, and the limit is inclusive. With dx = 3, dy = 4
        // and tol = 5, 25 ≤ 25 gives true.
        return dx * dx + dy * dy <= tol * tol;
    }
}

/// <summary>Punkt płaski w osiach rysunku: X to wschodnia (easting), Y to północna (northing).</summary>
public readonly record struct Punkt2(double X, double Y);

/// <summary>Wierzchołek bryły 3D: E wschodnia, N północna, Z wysokość (zmienna — kod poprawia kopie).</summary>
public record struct Wierzcholek3(double E, double N, double Z);

/// <summary>
/// Prostokąt otaczający w osiach geodezyjnych (X północna, Y wschodnia).
/// Pusta, gdy minimum jest większe od maksimum, np. <c>new Obwiednia(1, 0, 1, 0)</c>.
/// </summary>
public readonly record struct Obwiednia(double MinX, double MaxX, double MinY, double MaxY)
{
    /// <summary>Czy obwiednia nie obejmuje żadnego punktu.</summary>
    public bool Pusta => MinX > MaxX || MinY > MaxY;
}
