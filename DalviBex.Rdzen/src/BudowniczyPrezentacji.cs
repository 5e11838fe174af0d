using System.Globalization;
using System.Xml.Linq;

namespace DalviBex.Rdzen;

/// <summary>Zapis prezentacji graficznej (obiektu <c>PrezentacjaGraficzna</c> z etykietą) nowego obiektu bazy.</summary>
public static class BudowniczyPrezentacji
{
    /// <summary>
    /// Dopisuje do dokumentu (<paramref name="root"/>) prezentację graficzną obiektu <paramref name="obiekt"/>:
    /// etykietę z jego rzędną w punkcie <paramref name="punkt"/>, obróconą o <paramref name="katRad"/> (radiany od osi E
    /// ku N), z justyfikacją <paramref name="justyfikacja"/> (1–9, jak klawiatura numeryczna od lewego górnego rogu) i
    /// współrzędnymi z <paramref name="miejsca"/> miejscami. Identyfikator — w zbiorze i wersji obiektu.
    /// Zwraca dodany element albo null, gdy obiekt nie ma czego opisać. Podany <paramref name="napis"/> zastępuje rzędną;
    /// pusty daje prezentację bez etykiety (sam znak z obrotem).
    /// </summary>
    public static XElement? Utworz(XElement root, OpisSchematu opis, ObiektGml obiekt, Wspolrzedna punkt, double katRad,
        int justyfikacja, string srsName, int miejsca, string? napis = null)
    {
        var tekst = napis ?? string.Join("/", OpisyMapy.WierszeRzednej(obiekt.Element, 2).Wiersze);
        // Only derived empty text gives null. An explicit empty napis continues to a label-less
        // presentation.
        if (tekst.Length == 0 && napis is null) return null;
        var ns = opis.PrzestrzenNazw;
        var ci = CultureInfo.InvariantCulture;
        var lokalnyId = MennicaWersji.NowyLokalnyId();
        var stary = obiekt.Id.LokalnyId;
        // Swapping the local id inside the object's own gml:id keeps the same prefix and suffix.
        // For example, "X_old" with LokalnyId "old" becomes "X_new". Without a match, the leading
        // "_" keeps the id from starting with a digit.
        var gmlId = stary.Length > 0 && obiekt.GmlId.Contains(stary) ? obiekt.GmlId.Replace(stary, lokalnyId) : "_" + lokalnyId;
        var el = new XElement(ns + "PrezentacjaGraficzna", new XAttribute(Ns.Gml + "id", gmlId));
        if (obiekt.Element.Elements(ns + "idIIP").FirstOrDefault() is { } idIIP)
        {
            // A copy, so the object's own idIIP keeps its lokalnyId.
            var kopia = new XElement(idIIP);
            if (kopia.Descendants().FirstOrDefault(e => e.Name.LocalName == "lokalnyId") is { } lid) lid.Value = lokalnyId;
            el.Add(kopia);
        }
        foreach (var nazwa in new[] { "startObiekt", "startWersjaObiekt" })
            if (obiekt.Element.Element(ns + nazwa) is { } e) el.Add(new XElement(e));
        el.Add(new XElement(ns + "obiektPrzedstawiany", new XAttribute(Ns.Href, "#" + obiekt.GmlId)),
            tekst.Length == 0 ? null : new XElement(ns + "etykieta", new XElement(ns + "Etykieta",
                new XElement(ns + "tekst", tekst),
                new XElement(ns + "geometria", new XElement(Ns.Gml + "Point", new XAttribute(Ns.Gml + "id", gmlId + "_p"),
                    new XAttribute("srsName", srsName),
                    new XElement(Ns.Gml + "pos", punkt.X.ToString("F" + miejsca, ci) + " " + punkt.Y.ToString("F" + miejsca, ci)))),
                new XElement(ns + "katObrotu", katRad.ToString("0.######", ci)),
                new XElement(ns + "justyfikacja", justyfikacja))));
        // Wrap the element in gml:featureMember when the document already uses them or has no
        // top-level element with a gml:id, for example when it is empty. Otherwise append it bare
        // like its siblings.
        bool czlonkowie = root.Elements(Ns.Gml + "featureMember").Any() || !root.Elements().Any(e => e.Attribute(Ns.Gml + "id") != null);
        root.Add(czlonkowie ? new XElement(Ns.Gml + "featureMember", el) : el);
        return el;
    }
}
