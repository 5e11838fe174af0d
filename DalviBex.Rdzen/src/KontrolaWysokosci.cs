namespace DalviBex.Rdzen;

/// <summary>Pojedynczy próg głębokości obudowy, w zakresie min..max m.</summary>
public sealed record ProgGlebokosci(string Klucz, string Nazwa, double Min, double Max);

/// <summary>Opcje kontroli — tolerancje wskazane przez operatora.</summary>
public sealed record OpcjeKontroliWysokosci(
    double TolerancjaTerenu = 0.25,
    bool WierzchUrzadzen = true,
    bool Minimalne = true,
    bool Maksymalne = false,
    IReadOnlyList<ProgGlebokosci>? Progi = null,
    bool TylkoRzedneTerenowe = false)
{
    /// <summary>Górna granica wysokości przewodu naziemnego nad terenem (m).</summary>
    public const double MaxNadTerenemPrzewodNaziemny = 3.0;

    /// <summary>Domyślne progi dla uzbrojenia typowego (m pod terenem), jawne i edytowalne
    /// w <see cref="Progi"/>.</summary>
    public static readonly IReadOnlyList<ProgGlebokosci> Domyslne =
    [
        new("wodociag", "Wodociągowa", 1.40, 2.50),
        new("kanalizacja", "Kanalizacyjna", 1.20, 4.00),
        new("gaz", "Gazowa", 0.60, 1.50),
        new("el_nn", "Elektroenergetyczna do 1 kV (n)", 0.50, 1.50),
        new("el_sn", "Elektroenergetyczna 1–20 kV (s)", 0.80, 1.50),
        new("el_wn", "Elektroenergetyczna powyżej 30 kV (w, ww)", 1.00, 2.00),
        new("telekom", "Telekomunikacyjna", 0.60, 1.50),
        new("cieplo", "Ciepłownicza", 0.60, 1.50),
        new("inny", "Pozostałe przewody", 0.00, 1.50),
        new("urzadzenia", "Urządzenia — dno (ogólnie)", 0.00, 1.50),
    ];

    /// <summary>Klucze progów (nazwy przewodów i urządzeń).</summary>
    public const string KluczWodociag = "wodociag";
    public const string KluczKanalizacja = "kanalizacja";
    public const string KluczGaz = "gaz";
    public const string KluczElNn = "el_nn";
    public const string KluczElSn = "el_sn";
    public const string KluczElWn = "el_wn";
    public const string KluczTelekom = "telekom";
    public const string KluczCieplo = "cieplo";
    public const string KluczInny = "inny";
    public const string KluczUrzadzenia = "urzadzenia";

    /// <summary>
    /// A null Progi means the defaults are used. An empty list is not null, so ListaProgow is then
    /// empty, but Prog still falls back per key.
    /// </summary>
    public IReadOnlyList<ProgGlebokosci> ListaProgow => Progi ?? Domyslne;

    /// <summary>
    /// The operator list is searched first and the defaults second. With duplicate keys the first
    /// match wins. A key found in neither list makes First throw InvalidOperationException, so the
    /// Klucz* constants must match the keys in Domyslne.
    /// </summary>
    public ProgGlebokosci Prog(string klucz) =>
        ListaProgow.FirstOrDefault(p => p.Klucz == klucz)
        ?? Domyslne.First(p => p.Klucz == klucz);
}

/// <summary>Wynik kontroli wysokości — uwagi dla operatora plus suche liczby (do raportu
/// i do testów).</summary>
public sealed class WynikKontroliWysokosci
{
    /// <summary>Pozycje kontrolne, rzędnych łącznie (przewody + urządzenia).</summary>
    public int Sprawdzono { get; set; }

    /// <summary>Pozycji, dla których nie istnieje numeryczny model terenu — pominięto
    /// (zasada: nie zgadujemy wysokości).</summary>
    public int BezNmt { get; set; }

    /// <summary>Rzędnych pominiętych — nie udało się ich powiązać z żadnym obiektem
    /// macierzystym, więc nie dało się sprawdzić względem terenu.</summary>
    public int BezMacierzystego { get; set; }

    /// <summary>Krótkie opisy użytych NMT.</summary>
    public string? Teren { get; set; }

    /// <summary>Uwagi dla operatora, każda z sygnaturą odcinka/urządzenia i wskazaniem miejsca.</summary>
    public List<Usterka> Usterki { get; } = [];

    /// <summary>Uwagi ogólne (bez miejsca — np. powód braku NMT).</summary>
    public List<string> UwagiTerenu { get; } = [];

    /// <summary>Jednowierszowe podsumowanie do raportu/logu.</summary>
    public string Podsumowanie()
    {
        // The NMT and no-parent counts appear only when positive, and Teren follows after two
        // spaces. Example: "Sprawdzono rzędnych: 12, uwag: 3, bez danych NMT: 2."
        var s = $"Sprawdzono rzędnych: {Sprawdzono}, uwag: {Usterki.Count}";
        if (BezNmt > 0) s += $", bez danych NMT: {BezNmt}";
        if (BezMacierzystego > 0) s += $", rzędnych bez obiektu macierzystego (pominięto): {BezMacierzystego}";
        s += ".";
        if (Teren is not null) s += "  " + Teren;
        return s;
    }
}
