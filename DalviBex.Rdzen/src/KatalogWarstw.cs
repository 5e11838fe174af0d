namespace DalviBex.Rdzen;

/// <summary>Warstwa katalogu: klasa GML, nazwa warstwy (alias) i grupa, do której należy.</summary>
public sealed class WpisWarstwy
{
    public required string Klasa { get; init; }
    public string Alias { get; set; } = "";
    public string Grupa { get; set; } = "";
}

/// <summary>
/// Katalog warstw mapy z pliku <c>.lay</c>: kolejność warstw (indeks), ich nazwy i grupy.
/// Plik to tekst: wiersz <c>[Nazwa grupy]</c> otwiera grupę, wiersz <c>klasa = alias</c> dodaje warstwę;
/// <c>#</c> zaczyna komentarz.
/// </summary>
public sealed class KatalogWarstw
{
    private readonly List<WpisWarstwy> _wpisy = [];
    /// <summary>
    /// Ordinal comparison, so class names are case-sensitive.
    /// </summary>
    private readonly Dictionary<string, int> _indeks = new(StringComparer.Ordinal);

    public IReadOnlyList<WpisWarstwy> Wpisy => _wpisy;

    /// <summary>Katalog dostarczany z programem (<c>Konfiguracja/Warstwy/DalviBex.lay</c>).</summary>
    public static KatalogWarstw Wbudowany()
        => WczytajZPliku(Path.Combine(KatalogiAplikacji.KonfiguracjaWbudowana, "Warstwy", "DalviBex.lay"));

    public static KatalogWarstw WczytajZPliku(string sciezka)
    {
        var k = new KatalogWarstw();
        string grupa = "";
        int nr = 0;
        foreach (var surowy in File.ReadLines(sciezka))
        {
            nr++;
            // A '#' anywhere cuts the line, so an alias cannot contain '#'.
            var w = surowy.Split('#')[0].Trim();
            if (w.Length == 0) continue;
            // A header sets the group for every following line until the next header. Lines before
            // the first header get an empty group.
            if (w.StartsWith('[') && w.EndsWith(']')) { grupa = w[1..^1].Trim(); continue; }
            // The split is limited to two parts so an alias may contain '='. A line without '='
            // uses the class name as its alias.
            var p = w.Split('=', 2);
            var klasa = p[0].Trim();
            // Duplicates are rejected so each class maps to one index. nr is 1-based and counts
            // blank and comment lines too.
            if (klasa.Length == 0 || k._indeks.ContainsKey(klasa))
                throw new FormatException($"{sciezka}:{nr}: pusta lub powtórzona klasa „{klasa}”");
            k._indeks[klasa] = k._wpisy.Count;
            k._wpisy.Add(new WpisWarstwy { Klasa = klasa, Alias = p.Length > 1 ? p[1].Trim() : klasa, Grupa = grupa });
        }
        return k;
    }

    /// <summary>Warstwa klasy i jej pozycja w katalogu; null (i indeks -1), gdy klasy nie ma.</summary>
    public WpisWarstwy? Znajdz(string klasa, out int indeks)
    {
        if (_indeks.TryGetValue(klasa, out indeks)) return _wpisy[indeks];
        indeks = -1;
        return null;
    }

    /// <summary>Pozycja warstwy klasy w katalogu; klasy spoza katalogu idą na koniec.</summary>
    public int Indeks(string klasa) => _indeks.TryGetValue(klasa, out var i) ? i : int.MaxValue;
}
