using System.Globalization;

namespace DalviBex.Rdzen;

/// <summary>
/// Klasoużytek działki (EGB_Klasouzytek): forma użytkowania (OFU), użytek w konturze
/// klasyfikacyjnym (OZU), klasa gleboznawcza (OZK) i powierzchnia w hektarach.
/// </summary>
public sealed class Klasouzytek
{
    public string OFU { get; set; } = "";
    public string OZU { get; set; } = "";
    public string OZK { get; set; } = "";

    /// <summary>Powierzchnia [ha] w zapisie z pliku.</summary>
    public string Powierzchnia { get; set; } = "";

    /// <summary>Powierzchnia [ha] jako liczba; null, gdy zapis nie jest liczbą.</summary>
    public double? PowierzchniaLiczba =>
        double.TryParse(Powierzchnia.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? v : null;

    /// <summary>
    /// Oznaczenie ewidencyjne: „B” (bez klasyfikacji), „RIIIa” (OFU równy OZU),
    /// „S-RIVb” (forma użytkowania na użytku klasyfikacyjnym).
    /// </summary>
    public string Oznaczenie =>
        OZU.Length == 0 ? OFU
        : OFU.Length == 0 || OFU == OZU ? OZU + OZK
        : OFU + "-" + OZU + OZK;
}
