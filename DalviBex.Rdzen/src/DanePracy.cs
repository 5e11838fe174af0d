namespace DalviBex.Rdzen;

/// <summary>Dane pracy geodezyjnej wyprowadzane z identyfikatorów ewidencyjnych.</summary>
public static class DanePracy
{
    /// <summary>
    /// Nazwa gminy jednostki ewidencyjnej o identyfikatorze TERYT (np. „321606_2”, także bez
    /// podkreślnika „3216062”); pusta, gdy jednostki nie ma w słowniku.
    /// </summary>
    public static string NazwaGminy(string jednostkaTeryt7)
    {
        var id = jednostkaTeryt7.Trim();
        // Seven characters without an underscore, e.g. "3216062", become "321606_2". Other lengths
        // are looked up as given.
        if (id.Length == 7 && !id.Contains('_')) id = id[..6] + "_" + id[6];
        return SlownikTeryt.Gminy.TryGetValue(id, out var nazwa) ? nazwa : "";
    }
}
