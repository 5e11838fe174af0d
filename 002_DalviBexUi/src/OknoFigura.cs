namespace DalviBex.Ui;

/// <summary>Wspólne wartości okien figury warstwy roboczej: lista precyzji wysokości punktu.</summary>
public static class OknoFigura
{
    /// <summary>Pozycje listy precyzji wysokości; pierwsza (domyślna) — precyzja warstwy.</summary>
    public static IReadOnlyList<string> PrecyzjeWysokosci { get; } =
        ["jak w warstwie", "1 m", "0,1 m", "0,01 m", "0,001 m"];

    /// <summary>Liczba miejsc po przecinku dla pozycji listy <see cref="PrecyzjeWysokosci"/>; null — precyzja warstwy.</summary>
    public static int? PrecyzjaZIndeksu(int indeks) =>
        indeks >= 1 && indeks < PrecyzjeWysokosci.Count ? indeks - 1 : null;
}
