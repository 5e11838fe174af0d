namespace DalviBex.Rdzen;

/// <summary>
/// Blokada obiektów WCZYTANEJ BAZY — zbiór tożsamości zablokowanych obiektów,
/// trzymany w pamięci jak <see cref="EtykietyUkryte"/> i zapisywany w projekcie.
/// </summary>
public static class BlokProjektu
{
    private static readonly HashSet<Tozsamosc> _blok = new();

    /// <summary>Zablokowane obiekty.</summary>
    public static IReadOnlyCollection<Tozsamosc> Tozsamosci => _blok;

    public static bool Pusty => _blok.Count == 0;

    /// <summary>Zastępuje listę zablokowanych obiektów nową (w całości), nie doklejając starej.</summary>
    public static void Ustaw(IEnumerable<Tozsamosc> tozsamosci)
    {
        // Clearing first makes this a replacement, not a merge; the hash set drops duplicate
        // identities from the input.
        _blok.Clear();
        foreach (var t in tozsamosci) _blok.Add(t);
    }

    // ---------- zapis w projekcie ----------

    /// <summary>Lista `przestrzenNazw|id` w porządku alfabetycznym (deterministycznie).</summary>
    public static string[] DoZapisu() => RedakcjaWlasna.Klucze(_blok);

    /// <summary>Odtwarza listę z zapisu. Wczytanie = stan z niego, zamiast sumowania.</summary>
    public static void Wczytaj(IEnumerable<string> zapis)
    {
        // Same replace-not-merge rule as Ustaw; a null list leaves the block empty, and no event
        // is raised.
        _blok.Clear();
        foreach (var t in RedakcjaWlasna.ZKluczy(zapis)) _blok.Add(t);
    }

    public static void Wyczysc() => _blok.Clear();
}
