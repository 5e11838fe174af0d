/*
 * Keeps an ordered list of reference sets and raises Zmieniono after each add, remove or clear so
 * listeners can refresh. On add, an alias that collides with another set's alias, ignoring case,
 * gets a numeric suffix. The combined bounding box is built from visible sets only.
 */
namespace DalviBex.Rdzen;

/// <summary>
/// Uporządkowana lista wczytanych zestawów referencyjnych.
/// </summary>
public sealed class DaneReferencyjne
{
    private readonly List<ZestawReferencyjny> _zestawy = [];

    public IReadOnlyList<ZestawReferencyjny> Zestawy => _zestawy;

    public bool Pusty => _zestawy.Count == 0;

    public int LiczbaObiektow => _zestawy.Sum(z => z.Liczba);

    /// <summary>Opcja „pokaż wyłącznie zmiany".</summary>
    public bool TylkoZmiany { get; set; }

    /// <summary>Lista zestawów się zmieniła (dodanie albo usunięcie).</summary>
    public event EventHandler? Zmieniono;

    public IEnumerable<ZestawReferencyjny> BezZmian => _zestawy.Where(z => !z.MaZmiany);

    /// <summary>
    /// Dodaje zestaw na koniec listy. Alias jest unikalizowany, gdy koliduje
    /// z aliasem innego zestawu.
    /// </summary>
    public ZestawReferencyjny Dodaj(ZestawReferencyjny zestaw)
    {
        zestaw.Alias = WolnyAlias(zestaw.Alias);
        _zestawy.Add(zestaw);
        Zmieniono?.Invoke(this, EventArgs.Empty);
        return zestaw;
    }

    public bool Usun(ZestawReferencyjny zestaw)
    {
        // No event is raised when the set was not in the list.
        if (!_zestawy.Remove(zestaw)) return false;
        Zmieniono?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public void UsunWszystkie() { _zestawy.Clear(); Zmieniono?.Invoke(this, EventArgs.Empty); }

    /// <summary>
    /// Recomputed on every read; no visible objects yields the empty box.
    /// </summary>
    public Obwiednia Obwiednia => ZestawReferencyjny.ObwiedniaObiektow(
        _zestawy.Where(z => z.Widoczny).SelectMany(z => z.Obiekty));

    private string WolnyAlias(string propozycja)
    {
        if (_zestawy.All(z => !string.Equals(z.Alias, propozycja, StringComparison.OrdinalIgnoreCase)))
            return propozycja;
        // Suffixes start at 2: with "Plan" and "plan 2" taken, "Plan" becomes "Plan 3".
        for (var i = 2; ; i++)
        {
            var wariant = $"{propozycja} {i}";
            if (_zestawy.All(z => !string.Equals(z.Alias, wariant, StringComparison.OrdinalIgnoreCase)))
                return wariant;
        }
    }
}
