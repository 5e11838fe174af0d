namespace DalviBex.Rdzen;

/// <summary>
/// Biblioteka znaków umownych: pliki <c>*.znk</c> jednego katalogu, kodem znaku jest nazwa pliku.
/// Znaki z błędną definicją zostają w <see cref="Znaki"/> (z opisem błędu), a opis trafia do <see cref="Bledy"/>.
/// </summary>
public sealed class BibliotekaZnakow
{
    private static BibliotekaZnakow? _wbudowana;

    public Dictionary<string, ZnakUmowny> Znaki { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Bledy { get; } = [];

    /// <summary>Biblioteka dostarczana z programem (<c>Konfiguracja/Symbologia/ZnakiUmowne</c>).</summary>
    public static BibliotekaZnakow Wbudowana => _wbudowana ??=
        WczytajZKatalogu(Path.Combine(KatalogiAplikacji.KonfiguracjaWbudowana, "Symbologia", "ZnakiUmowne"));

    /// <summary>Wczytuje wszystkie znaki katalogu; brak katalogu daje pustą bibliotekę.</summary>
    public static BibliotekaZnakow WczytajZKatalogu(string katalog)
    {
        var b = new BibliotekaZnakow();
        if (!Directory.Exists(katalog)) return b;
        // Ordinal sorting fixes the order of Bledy. Keys ignore case, so of two files whose names
        // differ only in case, the later one in ordinal order wins.
        foreach (var plik in Directory.EnumerateFiles(katalog, "*.znk").OrderBy(x => x, StringComparer.Ordinal))
        {
            var kod = Path.GetFileNameWithoutExtension(plik);
            var znak = ZnakUmowny.Wczytaj(kod, File.ReadAllText(plik));
            b.Znaki[kod] = znak;
            // Broken signs stay in Znaki, but Znak() returns null for them just as for missing
            // codes.
            if (znak.Blad is not null) b.Bledy.Add($"{kod}: {znak.Blad}");
        }
        return b;
    }

    /// <summary>Znak o podanym kodzie, gdy jest i da się go narysować.</summary>
    public ZnakUmowny? Znak(string kod)
        => Znaki.TryGetValue(kod, out var z) && z.Blad is null ? z : null;
}

/// <summary>Strzałka północy kompozycji wydruku — znak z biblioteki wbudowanej.</summary>
public static class StrzalkaPolnocy
{
    /// <summary>
    /// Must match the file name (without .znk) in the built-in library. Otherwise Znak is null.
    /// </summary>
    public const string Kod = "StrzalkaPolnocy";

    /// <summary>Znak strzałki; null, gdy biblioteka go nie ma.</summary>
    public static ZnakUmowny? Znak => BibliotekaZnakow.Wbudowana.Znak(Kod);
}
