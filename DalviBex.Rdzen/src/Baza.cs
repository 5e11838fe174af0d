using System.Xml.Linq;

namespace DalviBex.Rdzen;

/// <summary>
/// Baza danych, do której należy obiekt GML. Nazwa członu (<c>ToString()</c>) jest kluczem
/// katalogów (<see cref="KatalogGeometrii"/>, <see cref="KatalogRelacji"/>, <see cref="SchematAtrybutow"/>).
/// </summary>
public enum Baza
{
    /// <summary>
    /// Member names are catalog keys through ToString(), so renaming a member changes which catalog
    /// entries it finds.
    /// </summary>
    EGiB,
    GESUT,
    BDOT,

    /// <summary>Rodzaje powiatowych usług WMS (pakiet, mapa ewidencyjna) — nie bazy GML.</summary>
    Pakiet,
    /// <summary>
    /// Like Pakiet, this names a county WMS service kind, not a GML database. Its name still
    /// follows the same key scheme.
    /// </summary>
    EwidencyjnaMap,
}

/// <summary>Cel wskazywania punktów bazy na mapie (konstrukcje geodezyjne).</summary>
public enum CelBazy
{
    Domiar,
    Biegunowy,
    SrodekWpisanego,
    SrodekOpisanego,
    PunktyStycznosci,
    WciecieKatowe,
    WciecieLiniowe,
    WciecieWstecz,
    LukWycinka,
    LukPrzezTrzyPunkty,
    TrzeciPunkt,
    TyczenieZPunktu,
}

/// <summary>Rodzaj geometrii obiektu (domyślnie punktowa).</summary>
public enum RodzajGeom { Punktowy, Liniowy, Powierzchniowy }

/// <summary>Rodzaj wartości atrybutu w schemacie.</summary>
public enum RodzajAtrybutu { Tekst, Logiczny, Slownik }

/// <summary>Kategoria relacji między klasami w katalogu relacji.</summary>
public enum KategoriaRelacji
{
    /// <summary>Obiekt wskazuje obiekty leżące w jego zasięgu (np. działka → punkty graniczne).</summary>
    OperacjaWZasiegu,

    /// <summary>Obiekt wskazuje obiekt, z którym jest związany (np. przewód → rzędna).</summary>
    ZwiazekWzglednyZObiektem,
}

/// <summary>Przestrzenie nazw XML wspólne dla wszystkich baz.</summary>
public static class Ns
{
    /// <summary>GML 3.2.</summary>
    public static readonly XNamespace Gml = "http://www.opengis.net/gml/3.2";

    /// <summary>XLink.</summary>
    public static readonly XNamespace Xlink = "http://www.w3.org/1999/xlink";

    /// <summary>Atrybut <c>xlink:href</c> (odsyłacz do obiektu).</summary>
    public static readonly XName Href = Xlink + "href";
}
