namespace DalviBex.Rdzen;

/// <summary>
/// Punkty osnowy w sprawozdaniu technicznym (punkt 10: osnowa, na której wykonano pomiar kontrolny) —
/// rozpoznanie punktu osnowy po kodzie figury: znak umowny punktu osnowy albo kod mówiący o osnowie
/// (np. typ warstwy pobranej z usługi BDSOG: „osnowa_pozioma”, „osnowa_wysokosciowa”).
/// </summary>
public static class OsnowaSprawozdania
{
    /// <summary>Kody punktów osnowy poza tymi, które zawierają słowo „osnow”.</summary>
    private static readonly HashSet<string> Kody = new(StringComparer.OrdinalIgnoreCase) { "PunktOsnowy", "reper", "osn" };

    /// <summary>Czy figura o kodzie <paramref name="kod"/> jest punktem osnowy.</summary>
    public static bool Osnowa(string? kod) =>
        !string.IsNullOrWhiteSpace(kod) && (Kody.Contains(kod.Trim()) || kod.Contains("osnow", StringComparison.OrdinalIgnoreCase));
}
