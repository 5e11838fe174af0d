using System.Globalization;
using System.Xml.Linq;

namespace DalviBex.Rdzen;

/// <summary>Etykieta obiektu zapisana w danych (obiekt PrezentacjaGraficzna): tekst, punkt i kąt w radianach od osi E ku N.</summary>
public sealed class EtykietaKartograficzna
{
    /// <summary>Element etykiety w pliku GML, gdy etykieta z niego pochodzi.</summary>
    public XElement? Element { get; init; }
    public string Tekst { get; set; } = "";
    public Wspolrzedna Punkt { get; set; }
    public double KatRad { get; set; }
}

/// <summary>
/// Obiekt kartograficzny (PrezentacjaGraficzna): kod obiektu mapy, przedstawiany obiekt (gml:id),
/// punkt i obrót znaku oraz etykiety.
/// </summary>
public sealed class ObiektKartograficzny
{
    public required XElement Element { get; init; }
    public string? Kod { get; init; }
    public string? ObiektPrzedstawiany { get; init; }
    public Wspolrzedna? Punkt { get; set; }
    public double KatRad { get; set; }
    public List<EtykietaKartograficzna> Etykiety { get; } = [];

    /// <summary>
    /// Odczyt z elementu PrezentacjaGraficzna: <c>kodKarto</c>/<c>kodObiektu</c>, <c>obiektPrzedstawiany</c> (xlink:href),
    /// <c>geometria</c>, <c>katObrotu</c> (radiany) i etykiety <c>etykieta/Etykieta</c> z tekstem, geometrią i obrotem;
    /// tekst wprost w obiekcie tworzy etykietę w jego punkcie.
    /// </summary>
    public static ObiektKartograficzny Z(XElement el)
    {
        XNamespace xlink = "http://www.w3.org/1999/xlink";
        var o = new ObiektKartograficzny
        {
            Element = el,
            Kod = Tekst(el, "kodKarto") ?? Tekst(el, "kodObiektu"),
            ObiektPrzedstawiany = Dziecko(el, "obiektPrzedstawiany")?.Attribute(xlink + "href")?.Value.TrimStart('#'),
            Punkt = Dziecko(el, "geometria") is { } g ? ParserGeometrii.PunktWspolrzedna(g) : null,
            KatRad = Kat(el),
        };
        // Each child of an "etykieta" element is one label. A label without a readable point from
        // its geometry is skipped.
        foreach (var e in el.Elements().Where(x => x.Name.LocalName == "etykieta").SelectMany(x => x.Elements()))
            if (Dziecko(e, "geometria") is { } ge && ParserGeometrii.PunktWspolrzedna(ge) is { } p)
                o.Etykiety.Add(new EtykietaKartograficzna { Element = e, Tekst = Tekst(e, "tekst") ?? "", Punkt = p, KatRad = Kat(e) });
        // Text placed directly in the object becomes a label only when no nested labels were found
        // and the object has its own point.
        if (o.Etykiety.Count == 0 && Tekst(el, "tekst") is { } t && o.Punkt is { } pk)
            o.Etykiety.Add(new EtykietaKartograficzna { Element = el, Tekst = t, Punkt = pk, KatRad = o.KatRad });
        return o;
    }

    /// <summary>
    /// Matching uses the local name only, so any namespace or prefix of the child element is
    /// accepted.
    /// </summary>
    private static XElement? Dziecko(XElement el, string nazwa) => el.Elements().FirstOrDefault(x => x.Name.LocalName == nazwa);

    /// <summary>
    /// Whitespace-only text counts as missing, so callers fall back with "??", for example from
    /// kodKarto to kodObiektu.
    /// </summary>
    private static string? Tekst(XElement el, string nazwa) => Dziecko(el, nazwa)?.Value.Trim() is { Length: > 0 } t ? t : null;

    private static double Kat(XElement el)
        => double.TryParse(Tekst(el, "katObrotu"), NumberStyles.Float, CultureInfo.InvariantCulture, out var k) ? k : 0;
}

/// <summary>Kandydat etykiety do przesunięcia: obiekt, opis na liście, etykieta zapisana (null — położenie domyślne), punkt i kąt.</summary>
public sealed record KandydatEtykiety(ObiektGml Obiekt, string Opis, EtykietaKartograficzna? Etykieta, Wspolrzedna Punkt, double KatRad);

/// <summary>Kartografia bazy: obiekty PrezentacjaGraficzna pogrupowane wg gml:id przedstawianego obiektu.</summary>
public sealed class KartografiaBazy
{
    public Dictionary<string, List<ObiektKartograficzny>> PoObiekcie { get; } = new(StringComparer.Ordinal);

    /// <summary>Etykiety zapisane dla obiektu (wszystkich jego prezentacji).</summary>
    public IReadOnlyList<EtykietaKartograficzna> Etykiety(string gmlId)
        => PoObiekcie.TryGetValue(gmlId, out var l) ? l.SelectMany(o => o.Etykiety).ToList() : [];
}

/// <summary>Odczyt prezentacji graficznych (etykiet i znaków zapisanych w danych) z dokumentu bazy.</summary>
public static class KatalogPrezentacji
{
    /// <summary>Prezentacje graficzne przestrzeni nazw bazy; null, gdy dokument ich nie ma.</summary>
    public static KartografiaBazy? Wczytaj(XDocument dokument, OpisSchematu opis)
    {
        KartografiaBazy? k = null;
        foreach (var el in dokument.Descendants(opis.PrzestrzenNazw + "PrezentacjaGraficzna"))
        {
            var o = ObiektKartograficzny.Z(el);
            // Presentations without a target id are skipped. The result is created lazily, so null
            // also comes back when every presentation lacks an id.
            if (o.ObiektPrzedstawiany is not { Length: > 0 } id) continue;
            k ??= new KartografiaBazy();
            if (!k.PoObiekcie.TryGetValue(id, out var lista)) k.PoObiekcie[id] = lista = [];
            lista.Add(o);
        }
        return k;
    }
}
