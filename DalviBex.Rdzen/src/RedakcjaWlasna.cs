namespace DalviBex.Rdzen;

/// <summary>
/// Wspólny kod zapisu zbiorów tożsamości w projekcie (etykiety schowane, blokada
/// bazy) — jeden format i jedna kolejność kluczy dla wszystkich zbiorów.
///
/// Kolejność kluczy <b>musi</b> być porządkiem alfabetycznym, nie kolejnością
/// insercji z hashsetu, żeby dwa zapisy tego samego stanu dawały te same bajty.
/// </summary>
internal static class RedakcjaWlasna
{
    /// <summary>
    /// Ordinal comparison keeps the order independent of the current culture.
    /// </summary>
    internal static string[] Klucze(IEnumerable<Tozsamosc> zbior)
        => zbior.Select(t => t.PrzestrzenNazw + "|" + t.LokalnyId)
                .OrderBy(s => s, StringComparer.Ordinal).ToArray();

    /// <summary>Z pola z formatu pomija <b>wyłącznie</b> wpisy same śmieciowe (puste, bez separatora
    /// <c>|</c>, z pustą przestrzenią nazw lub lokalnym id) — zostawia całą resztę, <b>niezależnie od
    /// jej kolejności</b>.</summary>
    internal static IEnumerable<Tozsamosc> ZKluczy(IEnumerable<string>? zapis)
    {
        if (zapis == null) yield break;
        foreach (var klucz in zapis)
        {
            if (string.IsNullOrEmpty(klucz)) continue;
            var i = klucz.IndexOf('|');
            // Rejects a missing separator (i = -1), an empty namespace (i = 0) and an empty id
            // ("ns|"). Splitting at the first '|' lets the id contain '|': "ns|a|b" gives id
            // "a|b". Duplicates are passed through.
            if (i <= 0 || i == klucz.Length - 1) continue;
            yield return new Tozsamosc(klucz[(i + 1)..], klucz[..i]);
        }
    }
}
