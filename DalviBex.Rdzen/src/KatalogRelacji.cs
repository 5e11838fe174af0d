using System.Xml.Linq;

namespace DalviBex.Rdzen;

/// <summary>Relacja klasy: właściwość z odsyłaczem, klasa celu i kategoria.</summary>
public sealed record RelacjaKlasy(string Rola, string KlasaCelu, KategoriaRelacji Kategoria, bool Wielokrotna);

/// <summary>Klasa w katalogu relacji: jej relacje i kolejność właściwości.</summary>
public sealed class KlasaRelacji
{
    public required string Nazwa { get; init; }
    public required IReadOnlyList<RelacjaKlasy> Relacje { get; init; }
    public required List<string> Kolejnosc { get; init; }

    /// <summary>Dopisuje do elementu obiektu odsyłacz do <paramref name="cel"/> właściwością relacji z klasą celu;
    /// false, gdy klasa nie ma relacji z klasą celu.</summary>
    public bool DopiszRelacje(XElement element, ObiektGml cel)
    {
        // Only the first relation to the target class is used; its category is not checked, so a
        // class with several relations to the same class always gets the one listed first.
        var r = Relacje.FirstOrDefault(x => x.KlasaCelu == cel.NazwaKlasy);
        if (r == null) return false;
        KatalogRelacji.Wstaw(element, this, r.Rola, cel.GmlId);
        return true;
    }
}

/// <summary>Katalog relacji (odsyłaczy <c>xlink:href</c>) między klasami, z danych <see cref="RejestrSchematow"/>.</summary>
public sealed class KatalogRelacji
{
    /// <summary>Klasa podanej bazy (<c>Baza.ToString()</c>) z relacjami albo null, gdy klasa żadnych nie przewiduje.</summary>
    public KlasaRelacji? Klasa(string baza, string klasa)
    {
        if (RejestrSchematow.Klasa(baza, klasa) is not { } k) return null;
        var relacje = k.Wlasciwosci.Where(w => w.Relacja != null)
            .Select(w => new RelacjaKlasy(w.Nazwa, w.Relacja!, w.Kategoria, w.Wielokrotny)).ToList();
        // Null for a class with no relations lets callers skip it with a single null check.
        return relacje.Count == 0 ? null : new KlasaRelacji { Nazwa = klasa, Relacje = relacje, Kolejnosc = k.Kolejnosc };
    }

    /// <summary>Właściwość, którą klasa źródła wskazuje klasę celu w danej kategorii, albo null.</summary>
    public string? Rola(string baza, string klasaZrodla, string klasaCelu, KategoriaRelacji kategoria) =>
        Klasa(baza, klasaZrodla)?.Relacje.FirstOrDefault(r => r.KlasaCelu == klasaCelu && r.Kategoria == kategoria)?.Rola;

    /// <summary>
    /// Wstawia właściwość <paramref name="rola"/> z odsyłaczem <c>#gmlId</c> w miejscu wynikającym z kolejności
    /// schematu (przed pierwszą właściwością, która ma być za nią). Odsyłacz już obecny nie jest powtarzany;
    /// w relacji pojedynczej istniejący odsyłacz zostaje przestawiony na nowy cel.
    /// </summary>
    public static void Wstaw(XElement element, KlasaRelacji klasa, string rola, string gmlId)
    {
        var href = "#" + gmlId;
        var obecne = element.Elements().Where(e => e.Name.LocalName == rola).ToList();
        // The href match is an exact string comparison, so adding the same target twice leaves one
        // link.
        if (obecne.Any(e => (string?)e.Attribute(Ns.Href) == href)) return;
        // A single-valued relation that already has a link gets that link repointed, since adding
        // a second would break its cardinality. A role missing from Relacje falls through to
        // insertion.
        if (klasa.Relacje.FirstOrDefault(r => r.Rola == rola) is { Wielokrotna: false } && obecne.Count > 0)
        {
            obecne[0].SetAttributeValue(Ns.Href, href);
            return;
        }
        // The new property takes the namespace of the owning element.
        var nowy = new XElement(element.Name.Namespace + rola, new XAttribute(Ns.Href, href));
        // A role absent from Kolejnosc gets index -1 and is appended at the end.
        int miejsce = klasa.Kolejnosc.IndexOf(rola);
        // Siblings missing from Kolejnosc return -1 and never count as later. Example: order
        // [a,b,c], role b, children a,c: the new b goes before c.
        var dalszy = miejsce < 0 ? null : element.Elements().FirstOrDefault(e => klasa.Kolejnosc.IndexOf(e.Name.LocalName) > miejsce);
        if (dalszy != null) dalszy.AddBeforeSelf(nowy);
        else element.Add(nowy);
    }
}
