using System.Text.RegularExpressions;

namespace DalviBex.Rdzen;

/// <summary>
/// Zakres pracy geodezyjnej: warstwa robocza „Zakres pracy” z obrysem obszaru pracy (ustawionym z figury
/// albo złożonym z działek pracy) oraz identyfikator pracy w nazwach plików.
/// </summary>
public static partial class ZakresPracy
{
    public const string NazwaWarstwy = "Zakres pracy";

    /// <summary>Warstwa jest warstwą zakresu pracy.</summary>
    public static bool JestZakresem(WarstwaRobocza w) =>
        string.Equals(w.Nazwa, NazwaWarstwy, StringComparison.OrdinalIgnoreCase);

    /// <summary>Wygląd warstwy zakresu: obrys w kolorze i grubości z ustawień, bez wypełnienia.</summary>
    public static void Ostyluj(WarstwaRobocza w, uint kolor, double szerokosc)
    {
        w.Styl.Linia.KolorArgb = kolor;
        w.Styl.Linia.Grubosc = szerokosc;
        w.Styl.Powierzchnia.Obrys.KolorArgb = kolor;
        w.Styl.Powierzchnia.Obrys.Grubosc = szerokosc;
        w.Styl.Powierzchnia.Wypelnienie = StylWypelnienia.Brak;
        // Only the alpha byte is cleared, so the fill keeps the outline's RGB but is fully
        // transparent even if fill is switched on later; e.g. 0xFFFF0000 gives 0x00FF0000.
        w.Styl.Powierzchnia.KolorWypelnienia = kolor & 0x00FFFFFF;
    }

    /// <summary>Pierścienie zakresu pracy (figury powierzchniowe warstwy zakresu); puste, gdy nie ustawiono.</summary>
    public static List<List<Wspolrzedna>> Pierscienie(IEnumerable<WarstwaRobocza> warstwy) =>
        warstwy.Where(JestZakresem).SelectMany(w => w.Featury).Where(f => f.TypPowierzchniowy)
            .SelectMany(f => f.ListyPunktow()).Where(p => p.Count >= 3).ToList();

    /// <summary>
    /// Identyfikator zgłoszenia pracy geodezyjnej (np. <c>P.1465.2024.123</c>) z nazwy pliku lub zestawu;
    /// pusty, gdy nazwa go nie zawiera.
    /// </summary>
    public static string IdZNazwy(string nazwa) => IdPracy().Match(nazwa ?? "").Value;

    /// <summary>
    /// The lookbehind rejects a match glued to a preceding letter or digit, and the lookahead
    /// rejects one followed by more digits. The first number has 4–6 digits, the second exactly 4,
    /// then one or two further numbers.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9])P\.\d{4,6}\.\d{4}\.\d+(\.\d+)?(?![0-9])")]
    private static partial Regex IdPracy();
}
