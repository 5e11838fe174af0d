namespace DalviBex.Rdzen;

/// <summary>Kontrola jednej wartości atrybutu względem jego typu w schemacie.</summary>
public static class WalidatorAtrybutu
{
    /// <summary>Wartość logiczna musi być <c>true</c>/<c>false</c> (albo <c>1</c>/<c>0</c>), słownikowa — z listy;
    /// pusta przechodzi (wymagalność ocenia <see cref="WalidatorGml.PustaDopuszczalna"/>).</summary>
    public static (bool Ok, string Komunikat) Sprawdz(TypAtrybutu typ, string wartosc)
    {
        // Input that is only whitespace counts as empty and passes.
        var v = wartosc.Trim();
        if (v.Length == 0) return (true, "");
        // Dictionary values are compared ordinally and case-sensitively after trimming. A Slownik
        // without values accepts anything, as do all other kinds.
        return typ.Rodzaj switch
        {
            RodzajAtrybutu.Logiczny when TypAtrybutu.OpisLogicznej(v) == null => (false, "wartość logiczna to true albo false"),
            RodzajAtrybutu.Slownik when typ.Wartosci is { Count: > 0 } w && !w.Contains(v) =>
                (false, $"wartość „{v}” spoza listy ({string.Join(", ", w)})"),
            _ => (true, ""),
        };
    }
}
