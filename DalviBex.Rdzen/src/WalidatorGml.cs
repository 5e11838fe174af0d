namespace DalviBex.Rdzen;

/// <summary>Zasady zapisu GML wspólne dla formularza atrybutów i kontroli kompleksowej.</summary>
public static class WalidatorGml
{
    /// <summary>Atrybuty wymagane, których wartością nie jest tekst, lecz zestaw elementów z własną
    /// kontrolą (klasoużytki działki — <see cref="RozliczenieKlasouzytkow"/>).</summary>
    private static readonly HashSet<(string Klasa, string Atrybut)> Zlozone = [("EGB_DzialkaEwidencyjna", "klasouzytek")];

    /// <summary>Czy atrybut może zostać pusty: opcjonalny albo złożony (sprawdzany w swoich częściach).</summary>
    public static bool PustaDopuszczalna(string klasa, string atrybut, TypAtrybutu typ) =>
        typ.Opcjonalny || Zlozone.Contains((klasa, atrybut));
}
