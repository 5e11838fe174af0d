namespace DalviBex.Ui;

public sealed partial class WmsKatalog
{
    /// <summary>Katalog użytkownika w folderze ustawień; gdy istnieje, zastępuje katalog wbudowany.</summary>
    public static string PlikUzytkownika => Path.Combine(Ustawienia.Folder, "dalvibex.wms");

    /// <summary>Katalog w użyciu: katalog użytkownika (<see cref="PlikUzytkownika"/>), a bez niego wbudowany.</summary>
    public static WmsKatalog WczytajBiezacy() =>
        File.Exists(PlikUzytkownika) ? WczytajLokalny(PlikUzytkownika) : WczytajKatalog();
}
