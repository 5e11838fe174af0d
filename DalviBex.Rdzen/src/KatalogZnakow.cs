namespace DalviBex.Rdzen;

/// <summary>Wiązanie znaku umownego z klasą bazy (opcjonalnie tylko dla wartości atrybutu).</summary>
public sealed record WiazanieZnaku(Baza Baza, string Klasa, FiltrAtrybutu? Filtr, string Znak);

/// <summary>
/// Katalog znaków: które znaki umowne rysuje się dla obiektów punktowych klas baz.
/// Plik (<c>*.znaki</c>) to wiersze <c>baza;klasa;filtr;znak</c>, filtr w postaci <c>atrybut=w1|w2</c>
/// albo pusty; <c>#</c> zaczyna komentarz.
/// </summary>
public sealed class KatalogZnakow
{
    public List<WiazanieZnaku> Wiazania { get; } = [];

    public static KatalogZnakow WczytajZPliku(string sciezka)
    {
        var k = new KatalogZnakow();
        // A missing file gives an empty catalog instead of an error.
        if (!File.Exists(sciezka)) return k;
        int nr = 0;
        foreach (var surowy in File.ReadLines(sciezka))
        {
            nr++;
            var w = surowy.Split('#')[0].Trim();
            if (w.Length == 0) continue;
            // Exactly four fields are required, so neither a filter nor a symbol code can contain
            // ';'.
            var p = w.Split(';').Select(x => x.Trim()).ToArray();
            // Parsing ignores case, and Enum.TryParse also accepts numeric strings.
            if (p.Length != 4 || !Enum.TryParse(p[0], true, out Baza baza) || p[1].Length == 0 || p[3].Length == 0)
                throw new FormatException($"{sciezka}:{nr}: niepoprawne wiązanie „{w}”");
            k.Wiazania.Add(new WiazanieZnaku(baza, p[1], FiltrAtrybutu.Z(p[2]), p[3]));
        }
        return k;
    }

    /// <summary>
    /// Kod znaku dla obiektu: pierwsze wiązanie klasy, którego filtr spełnia obiekt
    /// (<paramref name="spelnia"/>), a gdy takiego nie ma — wiązanie bez filtra; null, gdy brak.
    /// </summary>
    public string? ZnakDla(Baza baza, string klasa, Func<FiltrAtrybutu, bool> spelnia)
    {
        string? ogolny = null;
        foreach (var w in Wiazania)
        {
            if (w.Baza != baza || w.Klasa != klasa) continue;
            // The first unfiltered binding is kept as a fallback. A matching filtered binding wins
            // wherever it appears in the file, even after the unfiltered one.
            if (w.Filtr is null) ogolny ??= w.Znak;
            else if (spelnia(w.Filtr)) return w.Znak;
        }
        return ogolny;
    }
}
