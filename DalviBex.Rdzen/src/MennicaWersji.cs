namespace DalviBex.Rdzen;

/// <summary>
/// Wydaje i rozpoznaje identyfikatory nadawane przez program: lokalne id nowych obiektów
/// (UUID ze stałym pierwszym członem <see cref="Prefiks"/>) i identyfikatory wersji (czas z dokładnością do sekundy).
/// </summary>
public static class MennicaWersji
{
    /// <summary>Pierwszy człon UUID obiektów założonych w programie.</summary>
    public const string Prefiks = "da1b1bec-";

    /// <summary>Czy lokalny id nadał program — czyli obiekt jest nowy.</summary>
    public static bool Wlasny(string lokalnyId) =>
        lokalnyId.StartsWith(Prefiks, StringComparison.OrdinalIgnoreCase);

    /// <summary>Nowy lokalny id obiektu.</summary>
    public static string NowyLokalnyId() => Prefiks + Guid.NewGuid().ToString("D")[Prefiks.Length..];

    /// <summary>Identyfikator wersji z chwili zmiany: czas ucięty do sekund, zawsze późniejszy od poprzedniej wersji.</summary>
    public static DateTime Wersja(DateTime czas, DateTime? poprzednia = null)
    {
        // The time is cut to a whole second and keeps its Kind. Example: 12:00:00.7 becomes
        // 12:00:00.
        var w = new DateTime(czas.Ticks - czas.Ticks % TimeSpan.TicksPerSecond, czas.Kind);
        // Two changes in one second get successive seconds. Example: previous 12:00:00, now
        // 12:00:00.4 gives 12:00:01.
        return poprzednia is { } p && w <= p ? p.AddSeconds(1) : w;
    }
}
