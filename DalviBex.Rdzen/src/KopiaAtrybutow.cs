using System.Xml.Linq;

namespace DalviBex.Rdzen;

/// <summary>Przeniesienie atrybutów opisowych obiektu GML na nowy obiekt tej samej klasy (tworzenie „jak aktywny”).</summary>
public static class KopiaAtrybutow
{
    /// <summary>
    /// Kopiuje do <paramref name="cel"/> atrybuty opisowe obiektu <paramref name="zrodlo"/> z przestrzeni nazw bazy:
    /// bez cyklu życia, geometrii i relacji, bez atrybutów z pomiaru (<paramref name="mierzone"/>) i niepowtarzalnych
    /// w klasie (<paramref name="nieDoPowielenia"/>); atrybutów, które cel już ma (np. z kodu obiektu), nie nadpisuje.
    /// Zwraca liczbę przeniesionych elementów.
    /// </summary>
    public static int Przenies(XElement zrodlo, XElement? cel, OpisSchematu opis, IReadOnlyCollection<string>? mierzone,
        IReadOnlySet<string> nieDoPowielenia)
    {
        // With no target nothing is copied and the count is 0.
        if (cel is null) return 0;
        var klasa = RejestrSchematow.Klasa(opis.Baza.ToString(), zrodlo.Name.LocalName);
        // If the class is not in the registry, opisowe is null. The check "opisowe?.Contains ==
        // false" then never skips, so every other filter still applies but no element is rejected
        // as non-descriptive.
        var opisowe = klasa?.Wlasciwosci.Where(w => w.Geometria == null && w.Relacja == null).Select(w => w.Nazwa).ToHashSet();
        int n = 0;
        // Elements are grouped by name so a repeated (multi-valued) attribute is copied or skipped
        // as a whole. The returned count adds each group's size.
        foreach (var grupa in zrodlo.Elements().Where(e => e.Name.Namespace == opis.PrzestrzenNazw).GroupBy(e => e.Name))
        {
            var nazwa = grupa.Key.LocalName;
            if (RejestrSchematow.Naglowek.Contains(nazwa) || nieDoPowielenia.Contains(nazwa) || mierzone?.Contains(nazwa) == true
                || opisowe?.Contains(nazwa) == false || cel.Element(grupa.Key) is not null
                || grupa.Any(e => e.Attribute(Ns.Href) is not null || e.Descendants().Any(d => d.Name.Namespace == Ns.Gml)))
                continue;
            // The XElement copy constructor makes a deep copy, so the source tree is left
            // untouched.
            foreach (var e in grupa) cel.Add(new XElement(e));
            n += grupa.Count();
        }
        return n;
    }
}
