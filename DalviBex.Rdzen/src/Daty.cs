using System.Globalization;

namespace DalviBex.Rdzen;

/// <summary>Zapis dat w dokumentach.</summary>
public static class Daty
{
    /// <summary>Data z dopiskiem roku, jak w pismach: <c>05.03.2024 r.</c></summary>
    public static string ZRokiem(DateTime d) => d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) + " r.";
}
