namespace DalviBex.Rdzen;

/// <summary>Porównanie obiektu z jego wersją poprzednią (z ośrodka) — podstawa oceny, co naprawdę się zmieniło.</summary>
public static class ZmianaRzeczywista
{
    /// <summary>
    /// Wersja poprzednia obiektu: najpóźniejsza zamknięta wersja tej samej tożsamości, starsza od obiektu;
    /// null, gdy obiekt nie ma poprzednika (obiekt nowy albo wersja z pliku bez historii).
    /// </summary>
    public static ObiektGml? Poprzednia(GrafReferencji graf, ObiektGml o)
    {
        // The version time is WersjaId if present, otherwise the cycle start.
        static DateTime Wersja(ObiektGml x) => x.Id.WersjaId ?? x.Cykl.StartWersjaObiekt;
        // Skips the object itself and open versions. Equal times qualify because of <=, and the
        // sort is stable, so the last such version in graph order wins.
        return graf.Wersje(o.Tozsamosc)
            .Where(w => !ReferenceEquals(w, o) && w.Cykl.KoniecWersjaObiekt != null && Wersja(w) <= Wersja(o))
            .OrderBy(Wersja).LastOrDefault();
    }
}
