using System.Globalization;

namespace DalviBex.Rdzen;

/// <summary>Kontrola zależności między atrybutami jednego obiektu (wartości: nazwa atrybutu → tekst).</summary>
public static class WalidatorObiektu
{
    /// <summary>
    /// Accepts a decimal comma or dot regardless of culture: "12,5" and "12.5" both give 12.5. A
    /// missing or unparsable value gives null, which silently skips every rule using it.
    /// </summary>
    private static double? Liczba(IReadOnlyDictionary<string, string> w, string nazwa) =>
        w.TryGetValue(nazwa, out var t) && double.TryParse(t.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>Rzędna dołu urządzenia GESUT nie wyżej niż rzędna góry; najniższa kondygnacja bloku budynku
    /// nie wyżej niż najwyższa.</summary>
    public static IEnumerable<(string Atrybut, string Komunikat)> SprawdzZaleznosci(string baza, string klasa, IReadOnlyDictionary<string, string> wartosci)
    {
        // Equal values pass; only dol strictly above gora is reported.
        if (baza == nameof(Baza.GESUT) && klasa == "GES_Rzedna"
            && Liczba(wartosci, "rzednaDolu") is { } dol && Liczba(wartosci, "rzednaGory") is { } gora && dol > gora)
            yield return ("rzednaDolu", $"rzędna dołu {dol.ToString(CultureInfo.InvariantCulture)} leży wyżej niż rzędna góry {gora.ToString(CultureInfo.InvariantCulture)}");
        // The ordinal suffix match applies this rule to every class name ending in BlokBudynku,
        // whatever the base.
        if (klasa.EndsWith("BlokBudynku", StringComparison.Ordinal)
            && Liczba(wartosci, "numerNajnizszejKondygnacji") is { } min && Liczba(wartosci, "numerNajwyzszejKondygnacji") is { } max && min > max)
            yield return ("numerNajnizszejKondygnacji", "najniższa kondygnacja bloku ma numer wyższy niż najwyższa");
    }

    /// <summary>Pole ewidencyjne działki (ha) zapisane z liczbą miejsc po przecinku wynikającą
    /// z <c>dokladnoscReprezentacjiPola</c>: 2 — dwa miejsca, inaczej cztery; null, gdy zgodne.</summary>
    public static (string Atrybut, string Komunikat)? SprawdzPrecyzje(string klasa, IReadOnlyDictionary<string, string> wartosci)
    {
        // A missing or blank area is not reported by this check.
        if (klasa != "EGB_DzialkaEwidencyjna" || !wartosci.TryGetValue("poleEwidencyjne", out var pole) || pole.Trim().Length == 0) return null;
        if (Liczba(wartosci, "poleEwidencyjne") == null) return ("poleEwidencyjne", "pole ewidencyjne nie jest liczbą");
        // Any value but "2", including absence, means four places.
        var miejsca = wartosci.GetValueOrDefault("dokladnoscReprezentacjiPola")?.Trim() == "2" ? 2 : 4;
        var t = pole.Trim().Replace(',', '.');
        // Counts characters after the first dot, trailing zeros included: "0.1230" → 4, "12" → 0,
        // "1.5" → 1.
        var zapisane = t.Contains('.') ? t.Length - t.IndexOf('.') - 1 : 0;
        return zapisane == miejsca ? null
            : ("poleEwidencyjne", $"pole ewidencyjne zapisuje się w hektarach z {miejsca} miejscami po przecinku (zapisano {zapisane})");
    }
}
