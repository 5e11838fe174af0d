using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Wysokość terenu z numerycznego modelu terenu (kafle Terrain-RGB, <see cref="TerenNmt"/>).
/// Szablon adresu kafli z <c>Konfiguracja/Uslugi/nmt.txt</c> (np. <c>http://127.0.0.1:5080/nmt/{z}/{x}/{y}.png</c>),
/// a bez niego <see cref="TerenNmt.SzablonAdresu"/>.
/// </summary>
public static class UslugaNmt
{
    /// <summary>Szablon adresu kafli NMT z polami {z}, {x}, {y}.</summary>
    public static string Szablon => AdresUslugi.Z("nmt.txt", TerenNmt.SzablonAdresu);

    /// <summary>Wysokość [m n.p.m.] punktu w układzie <paramref name="epsg"/>; null, gdy kafla brak albo nie ma w nim danych.</summary>
    public static async Task<double?> Wysokosc(Wspolrzedna punkt, int epsg)
    {
        try
        {
            // Tiles are fetched only for this one point.
            var teren = await TerenNmt.PobierzDlaPunktow([(punkt.X, punkt.Y)], epsg, 4, Szablon);
            var h = teren.Wysokosc(punkt.X, punkt.Y);
            // A missing height is logged with the first note from the terrain result. An exception
            // is logged too, and both cases return null.
            if (h is null) Dziennik.Zapisz("NMT: brak wysokości dla punktu " + punkt + (teren.Uwagi.Count > 0 ? " — " + teren.Uwagi[0] : ""));
            return h;
        }
        catch (Exception ex)
        {
            Diagnostyka.Loguj(ex, "Wysokość z NMT");
            return null;
        }
    }
}
