namespace DalviBex.Rdzen;

/// <summary>
/// Jeden zestaw danych referencyjnych (podkład). Każdy obiekt jest oznaczony stanem
/// zmiany wyliczonym z baz danych, z których zestaw powstał.
/// </summary>
public sealed class ZestawReferencyjny
{
    public const double DomyslneKrycie = 0.6;

    /// <summary>Krycie geometrii zestawu.</summary>
    public double Krycie { get; set; } = ZestawReferencyjny.DomyslneKrycie;

    /// <summary>Pokazywanie zestawu na arkuszu.</summary>
    public bool Widoczny { get; set; } = true;

    /// <summary>Wyświetlanie etykiet tekstowych.</summary>
    public bool Etykiety { get; set; } = true;

    /// <summary>Alias widoczny na arkuszu — zastępuje nazwę pliku.</summary>
    public required string Alias { get; set; }

    /// <summary>Ścieżka pliku .gml, z którego wczytano zestaw.</summary>
    public required string Plik { get; init; }

    /// <summary>Kolor zestawu (brak = domyślny).</summary>
    public uint? Kolor { get; set; }

    /// <summary>Czy obiekty z tego pliku uczestniczą w aktywowaniu.</summary>
    public bool Aktywowanie { get; set; }

    /// <summary>Czy obiekty z tego pliku uczestniczą w selekcji.</summary>
    public bool Selekcja { get; set; }

    /// <summary>Baza(y) danych, które weszły w skład zestawu.</summary>
    public IReadOnlyList<Baza> Bazy { get; private init; } = [];

    private readonly List<ObiektGml> _obiekty = [];
    /// <summary>
    /// States are keyed by identity, so all versions of one object share one entry.
    /// </summary>
    private readonly Dictionary<Tozsamosc, StanZmiany> _stany = [];

    /// <summary>Obiekty aktywne.</summary>
    public IReadOnlyList<ObiektGml> Obiekty => _obiekty;

    /// <summary>
    /// Zestaw ma co najmniej jeden obiekt oznaczony jako nowy, zmieniony albo usunięty.
    /// </summary>
    public bool MaZmiany { get; private set; }

    /// <summary>
    /// An object with no recorded state counts as untouched.
    /// </summary>
    public StanZmiany Stan(ObiektGml o) =>
        _stany.TryGetValue(o.Tozsamosc, out var s) ? s : StanZmiany.Nietkniety;

    /// <summary>
    /// Obiekty do pokazania. Gdy włączony jest „wyłącznie zmiany", zostają
    /// obiekty dodane i zmienione oraz usunięte.
    /// </summary>
    public IEnumerable<ObiektGml> DoPokazania(bool tylkoZmiany)
    {
        // Returns the live internal list, not a copy.
        if (!tylkoZmiany)
            return _obiekty;

        var lista = new List<ObiektGml>();
        // Deleted objects come first, then new and changed active ones.
        lista.AddRange(_usuniete);
        foreach (var o in _obiekty)
        {
            var s = Stan(o);
            if (s is StanZmiany.Nowy or StanZmiany.Zmieniony)
                lista.Add(o);
        }
        return lista;
    }

    public IReadOnlyList<WczytanaBaza> Wczytane => _wczytane;
    private readonly List<ObiektGml> _usuniete = [];
    private readonly List<WczytanaBaza> _wczytane = [];

    // Cache obwiedni zestawu.
    private Obwiednia? _obwiednia;

    /// <summary>
    /// Computed on first read. _obiekty is filled only in WczytajPlik before the set is returned,
    /// so the cached value cannot go stale.
    /// </summary>
    public Obwiednia Obwiednia
        => _obwiednia ??= ObwiedniaObiektow(_obiekty);

    public int Liczba => _obiekty.Count;

    /// <summary>Rozkład obiektów wg klasy.</summary>
    public IEnumerable<(string Klasa, int Liczba)> RozkladKlas() => _obiekty
        .GroupBy(o => o.NazwaKlasy)
        .Select(g => (Klasa: g.Key, Liczba: g.Count()))
        .OrderByDescending(x => x.Liczba)
        .ThenBy(x => x.Klasa, StringComparer.Ordinal);

    /// <summary>Wczytuje plik GML jako zestaw referencyjny.</summary>
    /// <param name="zakres">
    /// Zakres wczytania: obiekty niedotykające prostokąta są pomijane (null = całość).
    /// </param>
    public static ZestawReferencyjny WczytajPlik(
        string sciezka,
        SchematAtrybutow? schemat = null,
        Obwiednia? zakres = null)
    {
        var wczytane = CzytnikGml.WczytajPlikWszystkie(sciezka, schemat, true);

        var z = new ZestawReferencyjny
        {
            Alias = Path.GetFileNameWithoutExtension(sciezka),
            Plik = sciezka,
            Bazy = wczytane.Select(b => b.Opis.Baza).Distinct().ToArray(),
        };
        z._wczytane.AddRange(wczytane);

        foreach (var badany in wczytane)
        {
            // States come from the whole graph before the range filter, so they also cover objects
            // left out below. A later base overwrites an earlier state for the same identity.
            foreach (var (t, stan) in KlasyfikacjaZmian.Policz(badany.Graf.Obiekty))
                z._stany[t] = stan;

            foreach (var o in badany.Graf.Obiekty)
            {
                // The range filter applies to active and deleted objects alike.
                if (zakres is { } w && !MajaCzescWspolna(o.Obwiednia, w))
                    continue;
                if (o.Aktywny)
                    z._obiekty.Add(o);
                else if (o.Cykl.KoniecObiekt != null)
                    z._usuniete.Add(o);
            }
        }

        // Looks at every state, including those of objects outside the range.
        foreach (var s in z._stany.Values)
            if (s != StanZmiany.Nietkniety) { z.MaZmiany = true; break; }

        return z;
    }


    /// <summary>
    /// Obwiednia obiektów z niepustą obwiednią. Gdy takich nie ma, zwraca obwiednię pustą.
    /// </summary>
    internal static Obwiednia ObwiedniaObiektow(IEnumerable<ObiektGml> obiekty)
    {
        var minX = double.MaxValue; var maxX = double.MinValue;
        var minY = double.MaxValue; var maxY = double.MinValue;
        var any = false;
        foreach (var o in obiekty)
        {
            var ob = o.Obwiednia;
            if (ob.Pusta)
                continue;
            any = true;
            if (ob.MinX < minX) minX = ob.MinX;
            if (ob.MaxX > maxX) maxX = ob.MaxX;
            if (ob.MinY < minY) minY = ob.MinY;
            if (ob.MaxY > maxY) maxY = ob.MaxY;
        }
        // With no non-empty box, returns the inverted box (min 1 > max 0).
        return any ? new Obwiednia(minX, maxX, minY, maxY) : new Obwiednia(1, 0, 1, 0);
    }

    /// <summary>Czy prostokąty się nachodzą. Obwiednia pusta nie nachodzi na nic.</summary>
    internal static bool MajaCzescWspolna(Obwiednia a, Obwiednia b)
        => !a.Pusta && !b.Pusta
            && a.MinX <= b.MaxX && a.MaxX >= b.MinX
            && a.MinY <= b.MaxY && a.MaxY >= b.MinY;
}
