namespace DalviBex.Rdzen;

/// <summary>
/// Nagłówek operatu wykazu EGiB: gmina, jednostka ewidencyjna, obręb — ze służbowych identyfikatorów
/// obiektu oraz opcjonalnie z nazw własnych z ewidencji.
/// </summary>
public static class NaglowekWykazu
{
    /// <summary>
    /// identyfikator = &lt;TERYT 7&gt; na jednostkach / &lt;TERYT 7&gt;.&lt;TERYT 4&gt; na obrębach.
    /// poKlasie zwraca obiekty danej klasy GML.
    /// </summary>
    public static (string Gmina, string? Jednostka, string? Obreb) Zbuduj(
        string identyfikator,
        Func<string, IEnumerable<ObiektGml>>? poKlasie)
    {
        var czesci = identyfikator.Split('.');
        var jednostka = czesci.Length > 0 ? czesci[0] : "";
        // Only the first two dot-separated parts count, so "A.B.C" gives obreb "A.B". Without a
        // dot, obreb stays empty and is returned as "", not null.
        var obreb = czesci.Length > 1 ? czesci[0] + "." + czesci[1] : "";
        var gmina = DanePracy.NazwaGminy(jednostka);

        if (poKlasie is not null)
        {
            jednostka = ZNazwa(jednostka, poKlasie("EGB_JednostkaEwidencyjna"), "idJednostkiEwid");
            obreb = ZNazwa(obreb, poKlasie("EGB_ObrebEwidencyjny"), "idObrebu");
        }
        return (gmina, jednostka, obreb);
    }

    private static string ZNazwa(string identyfikator, IEnumerable<ObiektGml> kandydaci, string poleId)
    {
        if (identyfikator.Length == 0) return identyfikator;
        foreach (var o in kandydaci)
            if (string.Equals(ZmianyEwidencyjne.Pod(o, poleId), identyfikator, StringComparison.OrdinalIgnoreCase))
            {
                var nazwa = ZmianyEwidencyjne.Pod(o, "nazwaWlasna");
                return nazwa.Length > 0 ? nazwa + " (" + identyfikator + ")" : identyfikator;
            }
        return identyfikator;
    }
}
