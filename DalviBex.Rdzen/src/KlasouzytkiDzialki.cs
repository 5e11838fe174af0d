using System.Xml.Linq;

namespace DalviBex.Rdzen;

/// <summary>
/// Klasoużytki działki ewidencyjnej w GML: właściwości <c>klasouzytek</c> z obiektem EGB_Klasouzytek
/// (OFU, OZU, OZK, powierzchnia) oraz liczba miejsc po przecinku pól z <c>dokladnoscReprezentacjiPola</c>.
/// </summary>
public static class KlasouzytkiDzialki
{
    /// <summary>Czy klasa niesie klasoużytki (działka ewidencyjna).</summary>
    public static bool DotyczyKlasy(string klasa) => klasa == "EGB_DzialkaEwidencyjna";

    /// <summary>Klasoużytki działki w kolejności z pliku.</summary>
    public static List<Klasouzytek> Czytaj(XElement dzialka) => dzialka.Elements()
        .Where(e => e.Name.LocalName == "klasouzytek")
        .Select(e => e.Elements().FirstOrDefault(x => x.Name.LocalName == "EGB_Klasouzytek") ?? e)
        .Select(k => new Klasouzytek
        {
            OFU = RozliczenieKlasouzytkow.Pod(k, "OFU"), OZU = RozliczenieKlasouzytkow.Pod(k, "OZU"),
            OZK = RozliczenieKlasouzytkow.Pod(k, "OZK"), Powierzchnia = RozliczenieKlasouzytkow.Pod(k, "powierzchnia"),
        }).ToList();

    /// <summary>Miejsca po przecinku pól w hektarach: dokładność „2” — setne, inaczej dziesięciotysięczne.</summary>
    public static int MiejscaDlaDokladnosci(string? dokladnosc) => dokladnosc?.Trim() == "2" ? 2 : 4;

    /// <summary>
    /// Zapisuje klasoużytki działki w miejsce dotychczasowych (w tej samej postaci: z obiektem EGB_Klasouzytek
    /// albo bez niego); puste OZU/OZK są pomijane.
    /// </summary>
    public static void Zapisz(XElement dzialka, IReadOnlyList<Klasouzytek> klasouzytki)
    {
        var ns = dzialka.Name.Namespace;
        var stare = dzialka.Elements().Where(e => e.Name.LocalName == "klasouzytek").ToList();
        // The form is taken from the first existing element. A plot with none gets the form with
        // the object.
        bool zObiektem = stare.Count == 0 || stare[0].Elements().Any(x => x.Name.LocalName == "EGB_Klasouzytek");
        var nowe = klasouzytki.Select(k =>
        {
            // Every empty field is omitted, not only OZU and OZK, and all values are trimmed.
            var pola = new[] { ("OFU", k.OFU), ("OZU", k.OZU), ("OZK", k.OZK), ("powierzchnia", k.Powierzchnia) }
                .Where(p => p.Item2.Trim().Length > 0).Select(p => new XElement(ns + p.Item1, p.Item2.Trim()));
            return new XElement(ns + "klasouzytek", zObiektem ? new XElement(ns + "EGB_Klasouzytek", pola) : pola);
        }).ToList();
        // The new elements go before the first old one so they keep its place among siblings. The
        // old ones are removed only afterwards, because removing them first would lose that
        // anchor.
        if (stare.Count > 0) stare[0].AddBeforeSelf(nowe);
        else dzialka.Add(nowe);
        foreach (var e in stare) e.Remove();
    }
}
