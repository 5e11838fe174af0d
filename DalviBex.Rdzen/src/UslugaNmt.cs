namespace DalviBex.Rdzen;

/// <summary>Wysokość pojedynczego punktu z numerycznego modelu terenu (kafle z <see cref="TerenNmt.Adres"/>).</summary>
public static class UslugaNmt
{
    /// <summary>Wysokość n.p.m. (m) punktu w układzie <paramref name="epsg"/>; null, gdy NMT jej nie daje
    /// (powód trafia do dziennika).</summary>
    public static async Task<double?> Wysokosc(Wspolrzedna p, int epsg)
    {
        // Every failure, network errors included, becomes null plus a log line. Callers cannot
        // tell it apart from missing terrain.
        try
        {
            // Tiles are fetched for this single point only.
            var teren = await TerenNmt.PobierzDlaPunktow([(p.X, p.Y)], epsg, 4);
            var h = teren.Wysokosc(p.X, p.Y);
            if (h == null) Dziennik.Zapisz($"NMT: brak wysokości w punkcie {p.X:0.00} {p.Y:0.00} (EPSG {epsg}) {string.Join("; ", teren.Uwagi)}");
            return h;
        }
        catch (Exception ex)
        {
            Dziennik.Zapisz("NMT: " + ex.Message);
            return null;
        }
    }
}
