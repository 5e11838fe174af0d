using System.Globalization;
using System.Xml.Linq;

namespace DalviBex.Rdzen;

/// <summary>Tożsamość obiektu niezależna od wersji (klucz słowników i zbiorów).</summary>
public sealed record Tozsamosc(string LokalnyId, string PrzestrzenNazw);

/// <summary>Identyfikator IIP wersji obiektu (blok <c>idIIP</c>).</summary>
public sealed record IdIIP(string PrzestrzenNazw, string LokalnyId, DateTime? WersjaId);

/// <summary>
/// Daty cyklu życia obiektu. Brak daty początku daje <see cref="DateTime.MinValue"/>;
/// <see cref="KoniecObiekt"/> oznacza obiekt usunięty, <see cref="KoniecWersjaObiekt"/> wersję zastąpioną.
/// </summary>
public sealed record CyklZycia(DateTime StartObiekt, DateTime StartWersjaObiekt,
    DateTime? KoniecWersjaObiekt, DateTime? KoniecObiekt);

/// <summary>Odsyłacz <c>xlink:href</c>: nazwa właściwości i gml:id obiektu wskazanego.</summary>
public sealed record Referencja(string Rola, string CelGmlId);

/// <summary>Obiekt wskazujący inny obiekt i odsyłacz, którym go wskazuje.</summary>
public sealed record Wskazanie(ObiektGml Obiekt, Referencja Referencja)
{
    /// <summary>Nazwa właściwości odsyłacza.</summary>
    public string Rola => Referencja.Rola;
}

/// <summary>
/// Jeden obiekt (jedna wersja) pliku GML — widok na element XML dokumentu. Dane czyta
/// wprost z elementu, więc każda zmiana XML jest od razu widoczna; obwiednia jest
/// pamiętana do najbliższej zmiany elementu.
/// </summary>
public sealed class ObiektGml
{
    private Obwiednia? _obwiednia;

    public ObiektGml(XElement element, Baza baza)
    {
        Element = element;
        Baza = baza;
        // Changed also fires for edits in descendants, so any edit inside the element drops the
        // cached envelope. The handler ties this object's lifetime to the element.
        element.Changed += (_, _) => _obwiednia = null;
    }

    /// <summary>Element obiektu w dokumencie.</summary>
    public XElement Element { get; }

    /// <summary>Baza, do której należy obiekt.</summary>
    public Baza Baza { get; }

    /// <summary>Nazwa klasy — lokalna nazwa elementu, np. <c>EGB_DzialkaEwidencyjna</c>.</summary>
    public string NazwaKlasy => Element.Name.LocalName;

    /// <summary>Atrybut <c>gml:id</c>.</summary>
    public string GmlId => (string?)Element.Attribute(Ns.Gml + "id") ?? "";

    /// <summary>Identyfikator IIP; bez bloku <c>idIIP</c> lokalnym id jest gml:id.</summary>
    public IdIIP Id
    {
        get
        {
            var blok = Pole(Element, "idIIP");
            // Without idIIP the namespace is empty, gml:id serves as the local id, and there is no
            // version.
            if (blok == null) return new IdIIP("", GmlId, null);
            // This takes the first element with that local name at any depth in the block,
            // ignoring namespace.
            string Tekst(string n) => blok.Descendants().FirstOrDefault(e => e.Name.LocalName == n)?.Value.Trim() ?? "";
            return new IdIIP(Tekst("przestrzenNazw"), Tekst("lokalnyId"), Data(Tekst("wersjaId")));
        }
    }

    /// <summary>Tożsamość (lokalnyId + przestrzeń nazw) — ta sama dla wszystkich wersji obiektu.</summary>
    public Tozsamosc Tozsamosc
    {
        // WersjaId is left out so that every version of an object maps to the same key.
        get { var id = Id; return new Tozsamosc(id.LokalnyId, id.PrzestrzenNazw); }
    }

    /// <summary>Daty cyklu życia wersji.</summary>
    public CyklZycia Cykl => new(
        Data(Atrybut("startObiekt")) ?? DateTime.MinValue,
        Data(Atrybut("startWersjaObiekt")) ?? DateTime.MinValue,
        Data(Atrybut("koniecWersjaObiekt")),
        Data(Atrybut("koniecObiekt")));

    /// <summary>Wersja bieżąca: ani zastąpiona, ani usunięta.</summary>
    public bool Aktywny
    {
        // Any end date makes the version inactive, even one in the future.
        get { var c = Cykl; return c.KoniecWersjaObiekt == null && c.KoniecObiekt == null; }
    }

    /// <summary>Odsyłacze <c>xlink:href</c> obiektu; cel bez znaku <c>#</c>.</summary>
    public IReadOnlyList<Referencja> Referencje => Element.Descendants()
        .Select(e => (e, href: (string?)e.Attribute(Ns.Href)))
        .Where(x => !string.IsNullOrWhiteSpace(x.href))
        .Select(x => new Referencja(x.e.Name.LocalName, x.href!.Trim().TrimStart('#')))
        .ToList();

    /// <summary>Obwiednia geometrii (X północna, Y wschodnia); pusta bez geometrii.</summary>
    public Obwiednia Obwiednia => _obwiednia ??= Obwiednie(ParserGeometrii.Wspolrzedne(Element));

    /// <summary>Tekst właściwości obiektu o podanej nazwie lokalnej albo null.</summary>
    public string? Atrybut(string nazwa) => Pole(Element, nazwa)?.Value.Trim();

    public override string ToString() => NazwaKlasy + " " + GmlId;

    private static XElement? Pole(XElement e, string nazwa) =>
        e.Elements().FirstOrDefault(x => x.Name.LocalName == nazwa);

    /// <summary>Data xs:dateTime albo xs:date; null, gdy pusta lub nieczytelna.</summary>
    internal static DateTime? Data(string? s) =>
        !string.IsNullOrWhiteSpace(s) && DateTime.TryParse(s.Trim(), CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var d) ? d : null;

    private static Obwiednia Obwiednie(IEnumerable<Wspolrzedna> punkty)
    {
        double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
        foreach (var p in punkty)
        {
            minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
            minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
        }
        // No points leaves min above max. Obwiednia(1, 0, 1, 0) is the inverted empty envelope.
        return minX > maxX ? new Obwiednia(1, 0, 1, 0) : new Obwiednia(minX, maxX, minY, maxY);
    }
}
