namespace DalviBex.Rdzen;

/// <summary>
/// Ukryte etykiety obiektów w stanie NIEZALEŻNYM od przeglądarki.
/// Na wzór <see cref="BlokProjektu"/> ukrycie trzymamy w pamięci jako zbiór
/// tożsamości obiektów, a o każdej zmianie informuje zdarzenie <see cref="Zmieniono"/>.
/// </summary>
public static class EtykietyUkryte
{
    private static readonly HashSet<Tozsamosc> _ukryte = new();

    /// <summary>Dzieje się, gdy zestaw ukrytych etykiet się zmieni.</summary>
    public static event Action? Zmieniono;

    /// <summary>Czy nie ma żadnej wyłączonej etykiety.</summary>
    public static bool Puste => _ukryte.Count == 0;

    /// <summary>Ile obiektów ma teraz wyłączony podpis.</summary>
    public static int Liczba => _ukryte.Count;

    public static bool Ukryta(ObiektGml o) => _ukryte.Contains(o.Tozsamosc);
    public static bool Ukryta(Tozsamosc t) => _ukryte.Contains(t);

    public static void Ustaw(ObiektGml o, bool ukryta)
    {
        // Add and Remove return false when nothing changes, so the event fires only on a real
        // change.
        if (ukryta ? _ukryte.Add(o.Tozsamosc) : _ukryte.Remove(o.Tozsamosc)) Zmieniono?.Invoke();
    }

    /// <summary>Ukrywa / odkrywa etykiety wszystkim wskazanym obiektom jednym ruchem.</summary>
    public static int Ustaw(IEnumerable<ObiektGml> obiekty, bool ukryta)
    {
        int zmienione = 0;
        foreach (var o in obiekty)
            if (ukryta ? _ukryte.Add(o.Tozsamosc) : _ukryte.Remove(o.Tozsamosc)) zmienione++;
        // A batch raises at most one event and counts only identities that actually changed;
        // hiding three objects, one already hidden, returns 2.
        if (zmienione > 0) Zmieniono?.Invoke();
        return zmienione;
    }

    // ---------- zapis w projekcie ----------

    /// <summary>Lista `przestrzenNazw|id` w porządku alfabetycznym (deterministycznie).</summary>
    public static string[] DoZapisu() => RedakcjaWlasna.Klucze(_ukryte);

    /// <summary>Odtwarza zestaw z zapisu. Wczytanie = stan z niego, zamiast sumowania.</summary>
    public static void Wczytaj(IEnumerable<string> zapis)
    {
        _ukryte.Clear();
        foreach (var t in RedakcjaWlasna.ZKluczy(zapis)) _ukryte.Add(t);
        // Raised even when the loaded set equals the previous one.
        Zmieniono?.Invoke();
    }

    public static void Wyczysc()
    {
        // An already empty set means no change, so no event.
        if (_ukryte.Count == 0) return;
        _ukryte.Clear();
        Zmieniono?.Invoke();
    }
}
