namespace DalviBex.Rdzen;

/// <summary>
/// Typ wartości atrybutu obiektu: rodzaj, wartości słownikowe z etykietami i ograniczenia.
/// </summary>
sealed public class TypAtrybutu
{
    /// <summary>Wartości atrybutu logicznego.</summary>
    public static readonly IReadOnlyList<string> Logiczne = ["true", "false"];

    /// <summary>
    /// Rodzaj decides which fields count. DoWyboru reads Wartosci only for Slownik, and a null or
    /// empty list gives null rather than an empty list. OpisLogicznej matches exactly and is
    /// case-sensitive, so "True" yields null.
    /// </summary>
    public RodzajAtrybutu Rodzaj { get; set; }

    /// <summary>Lista wartości ze słownika.</summary>
    public List<string>? Wartosci { get; set; }

    /// <summary>Etykiety przy wartościach, gdzie słownik je niesie.</summary>
    public Dictionary<string, string>? Etykiety { get; set; }

    /// <summary>Atrybut jest opcjonalny.</summary>
    public bool Opcjonalny { get; set; }

    /// <summary>Atrybut daje się wypełnić wielokrotnie.</summary>
    public bool Wielokrotny { get; set; }

    /// <summary>Atrybutu nie wolno w obrębie klasy powtarzać.</summary>
    public bool NiePowielaj { get; set; }

    /// <summary>Lista wartości do wyboru.</summary>
    public IReadOnlyList<string>? DoWyboru() => Rodzaj switch
    {
        RodzajAtrybutu.Logiczny => Logiczne,
        RodzajAtrybutu.Slownik => Wartosci is { Count: > 0 } ? Wartosci : null,
        _ => null
    };

    /// <summary>Podpis wartości logicznej.</summary>
    public static string? OpisLogicznej(string wartosc) => wartosc switch
    {
        "true" => "tak",
        "false" => "nie",
        "1" => "tak (zapis liczbowy)",
        "0" => "nie (zapis liczbowy)",
        _ => null
    };
}
