using System.Globalization;
using System.Text.RegularExpressions;

namespace DalviBex.Rdzen;

/// <summary>
/// Pola wydruku w napisach (<c>{data}</c>, <c>{skala}</c>, <c>{numer-pracy}</c>…): wartości z opcji wydruku
/// i z <see cref="RendererSvg.OpcjeWydruku.PolaDodatkowe"/>. Nieznane pole zostaje w tekście bez zmian.
/// </summary>
public static class PolaWydruku
{
    /// <summary>
    /// Matches only braces with no brace inside, so in "{a{b}}" only "{b}" is a field; the captured
    /// name is trimmed before lookup.
    /// </summary>
    private static readonly Regex Pole = new(@"\{([^{}]+)\}", RegexOptions.Compiled);

    /// <summary>Podstawia pola w wierszu; <paramref name="strona"/> liczona od 0.</summary>
    public static string Podstaw(string wiersz, RendererSvg.OpcjeWydruku o, int strona, int liczbaStron)
        => Pole.Replace(wiersz, m => Wartosc(m.Groups[1].Value.Trim(), o, strona, liczbaStron) ?? m.Value);

    private static string? Wartosc(string pole, RendererSvg.OpcjeWydruku o, int strona, int liczbaStron)
    {
        // Extra fields are checked first and case-insensitively, so an entry named "data" or
        // "Skala" overrides the built-in value.
        if (o.PolaDodatkowe != null)
            foreach (var (k, v) in o.PolaDodatkowe)
                if (string.Equals(k, pole, StringComparison.OrdinalIgnoreCase)) return v;
        // Null means an unknown field, and Podstaw then puts the whole "{...}" text back
        // unchanged.
        return pole.ToLowerInvariant() switch
        {
            "data" => DateTime.Now.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
            "skala" => o.Skala.ToString(CultureInfo.InvariantCulture),
            "nazwa" => o.Nazwa,
            "numer-pracy" => o.NumerPracy,
            "bazy" => o.Bazy,
            "uklad" => o.Uklad,
            "epsg" => o.Epsg > 0 ? o.Epsg.ToString(CultureInfo.InvariantCulture) : "",
            "plik" => o.NazwaPliku,
            "strona" => (strona + 1).ToString(CultureInfo.InvariantCulture),
            "stron" => liczbaStron.ToString(CultureInfo.InvariantCulture),
            _ => null,
        };
    }
}
