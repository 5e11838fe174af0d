/*
 * Groups every passed version by identity, gives each identity a single change state and can count
 * those states. Policz builds the groups and calls Stan once per group; Zestawienie calls Policz
 * and tallies the results. Stan checks, in order, for an object end on any version, then whether
 * MennicaWersji.Wlasny accepts the local id, then for a version end on any version.
 */
namespace DalviBex.Rdzen;

/// <summary>Klasyfikuje każdą tożsamość wg <see cref="StanZmiany"/> — czysta logika nad Modelem PRG.</summary>
public static class KlasyfikacjaZmian
{
    /// <summary>Klasyfikuje wszystkie przekazane wersje; wynik indeksowany po <see cref="Tozsamosc"/>.</summary>
    public static Dictionary<Tozsamosc, StanZmiany> Policz(IEnumerable<ObiektGml> wszystkieWersje)
    {
        var grupy = new Dictionary<Tozsamosc, List<ObiektGml>>();
        foreach (var wersja in wszystkieWersje)
        {
            // Each identity gets one list, and versions keep their input order within it.
            if (!grupy.TryGetValue(wersja.Tozsamosc, out var lista))
            {
                grupy[wersja.Tozsamosc] = lista = new List<ObiektGml>();
            }

            lista.Add(wersja);
        }

        var wynik = new Dictionary<Tozsamosc, StanZmiany>(grupy.Count);
        foreach (var (toz, lista) in grupy)
        {
            wynik[toz] = Stan(toz, lista);
        }

        return wynik;
    }

    /// <summary>Klasyfikuje tożsamość. Priorytet: Usunięty > Nowy > Zmieniony > Nietknięty.</summary>
    public static StanZmiany Stan(Tozsamosc toz, IReadOnlyList<ObiektGml> wersje)
    {
        // An object end on any version wins, even when the local id would also make the identity
        // Nowy.
        foreach (var v in wersje)
        {
            if (v.Cykl.KoniecObiekt is not null)
            {
                return StanZmiany.Usuniety;
            }
        }

        // This comes before the version-end check, so an identity accepted here is Nowy even if
        // some of its versions have a version end.
        if (MennicaWersji.Wlasny(toz.LokalnyId))
        {
            return StanZmiany.Nowy;
        }

        foreach (var v in wersje)
        {
            if (v.Cykl.KoniecWersjaObiekt is not null)
            {
                return StanZmiany.Zmieniony;
            }
        }

        return StanZmiany.Nietkniety;
    }

    /// <summary>Zestawienie liczbowe (nowe, zmienione, usunięte).</summary>
    public static (int Nowe, int Zmienione, int Usuniete) Zestawienie(IEnumerable<ObiektGml> wszystkieWersje)
    {
        var (nowe, zmienione, usuniete) = (0, 0, 0);
        foreach (var stan in Policz(wszystkieWersje).Values)
        {
            // Nietkniety has no case and is not counted; for example, the states Nowy, Nietkniety
            // and Usuniety give (1, 0, 1).
            switch (stan)
            {
                case StanZmiany.Nowy:
                    nowe++;
                    break;
                case StanZmiany.Zmieniony:
                    zmienione++;
                    break;
                case StanZmiany.Usuniety:
                    usuniete++;
                    break;
            }
        }

        return (nowe, zmienione, usuniete);
    }
}
