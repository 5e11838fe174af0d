namespace DalviBex.Rdzen;

/// <summary>
/// Atrybuty opisowe klas (bez geometrii i relacji) w kolejności schematu, z typem wartości —
/// z danych <see cref="RejestrSchematow"/>. Bazę podaje się nazwą (<c>Baza.ToString()</c>).
/// </summary>
public sealed class SchematAtrybutow
{
    /// <summary>Schemat z danych wbudowanych.</summary>
    public static SchematAtrybutow Wbudowany { get; } = new();

    /// <summary>
    /// The key is the base name as a string plus a class name. Every alias of one class points to
    /// the same list instance.
    /// </summary>
    private readonly Dictionary<(string Baza, string Klasa), List<(string Nazwa, TypAtrybutu Typ)>> _klasy = [];

    /// <summary>
    /// Built once, for `Wbudowany`, from `RejestrSchematow.Dane`.
    /// </summary>
    private SchematAtrybutow()
    {
        foreach (var b in RejestrSchematow.Dane)
            foreach (var k in b.Klasy)
            {
                // Geometry and relation properties are left out. The rest keep the order of
                // `Wlasciwosci`, which is the order that `Atrybuty` returns.
                var atrybuty = k.Wlasciwosci.Where(w => w.Geometria == null && w.Relacja == null)
                    .Select(w => (w.Nazwa, new TypAtrybutu
                    {
                        Rodzaj = w.Rodzaj, Wartosci = w.Wartosci, Opcjonalny = w.Opcjonalny,
                        Wielokrotny = w.Wielokrotny, NiePowielaj = w.NiePowielaj,
                    })).ToList();
                // If the same (base, name) pair occurs twice, the later class overwrites the
                // earlier one.
                foreach (var n in k.Nazwy) _klasy[(b.Baza.ToString(), n)] = atrybuty;
            }
    }

    /// <summary>Atrybuty klasy w kolejności schematu (pusto dla klasy nieznanej).</summary>
    public IReadOnlyList<(string Nazwa, TypAtrybutu Typ)> Atrybuty(string baza, string klasa) =>
        _klasy.TryGetValue((baza, klasa), out var a) ? a : [];

    /// <summary>Typ atrybutu albo null, gdy schemat go nie zna.</summary>
    public TypAtrybutu? Typ(string baza, string klasa, string atrybut) =>
        Atrybuty(baza, klasa).FirstOrDefault(a => a.Nazwa == atrybut).Typ;

    /// <summary>Atrybuty, których nie przenosi się na nowy obiekt (identyfikatory niepowtarzalne w klasie).</summary>
    public IReadOnlySet<string> NieDoPowielenia(string baza, string klasa) =>
        Atrybuty(baza, klasa).Where(a => a.Typ.NiePowielaj).Select(a => a.Nazwa).ToHashSet(StringComparer.Ordinal);

    /// <summary>Baza, do której schemat zalicza klasę (po prefiksie nazwy), albo null.</summary>
    public Baza? BazaKlasy(string klasa) => RejestrSchematow.BazaKlasy(klasa)?.Baza;
}
