using System.Xml.Linq;

namespace DalviBex.Rdzen;

/// <summary>
/// Zmiany ewidencyjne obiektów (działek): nowe, zmienione względem poprzedniej wersji — z listą
/// zmienionych właściwości — i usunięte. Obiekty bez zmian nie trafiają do wyniku.
/// </summary>
public static class ZmianyEwidencyjne
{
    /// <summary>Zmiana obiektu; <c>Pola</c> to nazwy zmienionych właściwości (dla zmienionych).</summary>
    public sealed record Zmiana(StanZmiany Stan, ObiektGml Obiekt, ObiektGml? Poprzednia, IReadOnlyList<string> Pola);

    /// <summary>Właściwości cyklu życia zmieniają się z każdą wersją — nie są zmianą treści.</summary>
    private static readonly HashSet<string> Cykl = new(StringComparer.Ordinal)
        { "idIIP", "startObiekt", "startWersjaObiekt", "koniecWersjaObiekt", "koniecObiekt" };

    /// <summary>Tekst właściwości obiektu (pierwszego elementu o tej nazwie); pusty, gdy jej nie ma.</summary>
    public static string Pod(ObiektGml o, string nazwaPola) => RozliczenieKlasouzytkow.Pod(o.Element, nazwaPola);

    /// <param name="aktywne">Obiekty w bieżącym stanie.</param>
    /// <param name="usuniete">Obiekty zamknięte (koniecObiekt) w tej pracy.</param>
    /// <param name="poprzednia">Poprzednia (zamknięta) wersja obiektu albo null.</param>
    /// <param name="nowy">Czy obiekt powstał w tej pracy.</param>
    public static List<Zmiana> Wykryj(IEnumerable<ObiektGml> aktywne, IEnumerable<ObiektGml> usuniete,
        Func<ObiektGml, ObiektGml?> poprzednia, Func<ObiektGml, bool> nowy)
    {
        var wynik = new List<Zmiana>();
        foreach (var o in aktywne)
        {
            // An object reported as new is never compared with a previous version, even when it
            // has one.
            if (nowy(o))
                wynik.Add(new Zmiana(StanZmiany.Nowy, o, null, []));
            else if (poprzednia(o) is { } p && Roznice(p.Element, o.Element) is { Count: > 0 } pola)
                wynik.Add(new Zmiana(StanZmiany.Zmieniony, o, p, pola));
        }
        // Deleted objects go after all active ones, with no previous version and an empty field
        // list.
        wynik.AddRange(usuniete.Select(u => new Zmiana(StanZmiany.Usuniety, u, null, [])));
        return wynik;
    }

    /// <summary>Nazwy właściwości, których treść różni się między wersjami, w kolejności pierwszego wystąpienia.</summary>
    private static List<string> Roznice(XElement stara, XElement nowa)
    {
        // Names come from both versions, so a property present in only one of them counts as
        // changed. Distinct keeps first-occurrence order, old version first. Lifecycle properties
        // are skipped.
        var nazwy = stara.Elements().Concat(nowa.Elements()).Select(e => e.Name.LocalName)
            .Where(n => !Cykl.Contains(n)).Distinct();
        // Repeated properties compare as ordered sequences, so the same values in another order
        // count as a change. Geometry compares coordinates formatted to three decimals: 10.0004
        // and 10.0001 both give "10.000".
        return nazwy.Where(n => !Tresc(stara, n).SequenceEqual(Tresc(nowa, n))).ToList();
    }

    /// <summary>Treść właściwości: współrzędne geometrii (do mm), odnośnik albo tekst.</summary>
    private static IEnumerable<string> Tresc(XElement el, string nazwa) =>
        el.Elements().Where(e => e.Name.LocalName == nazwa).Select(e =>
            e.Descendants().Any(d => d.Name.Namespace == Ns.Gml)
                ? string.Join(";", ParserGeometrii.Wspolrzedne(e).Select(w => $"{w.X:F3},{w.Y:F3}"))
                : string.Join("|", e.Attributes().Where(a => a.Name.LocalName == "href").Select(a => a.Value)) + "|"
                  + string.Concat(e.DescendantNodes().OfType<XText>().Select(t => t.Value.Trim())));
}
