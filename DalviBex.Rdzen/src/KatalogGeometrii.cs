namespace DalviBex.Rdzen;

/// <summary>Geometria klasy w schemacie: właściwość, typ XSD i postać.</summary>
public sealed record GeometriaKlasy(string Wlasciwosc, string TypXsd, RodzajGeom? Postac);

/// <summary>Klasa w katalogu geometrii: kolejność właściwości i geometria.</summary>
public sealed class KlasaGeometrii
{
    public required string Nazwa { get; init; }

    /// <summary>Nazwy właściwości w kolejności schematu (do wstawiania elementów we właściwe miejsce).</summary>
    public required List<string> Kolejnosc { get; init; }

    /// <summary>Geometria klasy albo null, gdy klasa jej nie ma.</summary>
    public GeometriaKlasy? Geometria { get; init; }
}

/// <summary>Katalog geometrii klas EGiB, GESUT i BDOT500 (z danych <see cref="RejestrSchematow"/>).</summary>
public sealed class KatalogGeometrii
{
    /// <summary>Klasa podanej bazy (<c>Baza.ToString()</c>) albo null.</summary>
    public KlasaGeometrii? Klasa(string baza, string klasa)
    {
        if (RejestrSchematow.Klasa(baza, klasa) is not { } k) return null;
        // Only the first geometry property of the class is used.
        var g = k.Wlasciwosci.FirstOrDefault(w => w.Geometria != null);
        return new KlasaGeometrii
        {
            Nazwa = klasa,
            Kolejnosc = k.Kolejnosc,
            Geometria = g == null ? null : new GeometriaKlasy(g.Nazwa, g.Geometria!, Postac(g.Geometria!)),
        };
    }

    /// <summary>Opis postaci geometrii dla użytkownika.</summary>
    public static string Opisz(RodzajGeom? postac) => postac switch
    {
        RodzajGeom.Punktowy => "punkt",
        RodzajGeom.Liniowy => "linia",
        RodzajGeom.Powierzchniowy => "powierzchnia",
        _ => "punkt, linia lub powierzchnia",
    };

    /// <summary>
    /// These are case-sensitive substring tests in this order: Surface or Polygon, then Curve or
    /// LineString, then Point. A type matching none gives null, which Opisz describes as any of the
    /// three.
    /// </summary>
    private static RodzajGeom? Postac(string typXsd) =>
        typXsd.Contains("Surface") || typXsd.Contains("Polygon") ? RodzajGeom.Powierzchniowy
        : typXsd.Contains("Curve") || typXsd.Contains("LineString") ? RodzajGeom.Liniowy
        : typXsd.Contains("Point") ? RodzajGeom.Punktowy : null;
}
