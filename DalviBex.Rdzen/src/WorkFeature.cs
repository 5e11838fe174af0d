namespace DalviBex.Rdzen;

/// <summary>
/// Rodzaj figury na warstwie roboczej. Jedna nazwa na jedno znaczenie: punkt, linia, wielokąt
/// (obrys z otworami) i ich odmiany wieloczęściowe.
/// </summary>
public enum RodzajFeatury
{
    /// <summary>
    /// Punkt is the first member, so a new WorkFeature without Rodzaj set is a point.
    /// </summary>
    Punkt,
    Linia,
    Wielokat,
    MultiPunkt,
    MultiLiniowy,
    MultiPowierzchniowy,
}

/// <summary>
/// Figura na warstwie roboczej (dane własne użytkownika): geometria w pierścieniach (X północna,
/// Y wschodnia), numer, kod, atrybuty oraz ustawienia opisu i wyglądu.
/// </summary>
public sealed class WorkFeature
{
    /// <summary>
    /// The Typ* properties depend only on this value, not on how many vertices or rings are
    /// present.
    /// </summary>
    public RodzajFeatury Rodzaj { get; set; }

    /// <summary>Listy wierzchołków: pierwsza to obrys (albo sama linia / punkty), kolejne to otwory wielokąta.</summary>
    public List<List<Wspolrzedna>> Pierscienie { get; set; } = [];

    /// <summary>Wierzchołki pierwszej listy <see cref="Pierscienie"/>; przypisanie zastępuje całą geometrię.</summary>
    public List<Wspolrzedna> Punkty
    {
        get
        {
            // Reading Punkty on an empty figure adds an empty ring, so even a getter can change
            // Pierscienie.
            if (Pierscienie.Count == 0) Pierscienie.Add([]);
            return Pierscienie[0];
        }
        // Assignment drops every hole. The given list itself becomes the first ring, so later
        // changes to it show through.
        set => Pierscienie = [value];
    }

    /// <summary>Części figury złożonej (grupy); null dla figury prostej.</summary>
    public List<WorkFeature>? Skladowe { get; set; }

    public string? Numer { get; set; }
    /// <summary>Wysokość obiektu (dla punktu — jego rzędna).</summary>
    public double? H { get; set; }
    public string? Kod { get; set; }
    public Dictionary<string, string>? Atrybuty { get; set; }

    /// <summary>Identyfikator gml:id obiektu, z którego figura pochodzi.</summary>
    public string? GmlId { get; set; }

    /// <summary>Obrys figury wyznacza maskę wydruku.</summary>
    public bool MaskaWydruku { get; set; }
    /// <summary>Linia opisywana długościami odcinków zamiast kreski.</summary>
    public bool Czolowka { get; set; }
    public bool LiniaPomiarowa { get; set; }
    /// <summary>Linia rysowana piórem linii pomocniczych warstwy.</summary>
    public bool Pomocnicza { get; set; }
    /// <summary>Punkt dołączony do sprawozdania technicznego.</summary>
    public bool WSprawozdaniu { get; set; }

    /// <summary>Wzorzec opisu czołówki ze znacznikiem {dl} lub {dl:N}.</summary>
    public string? WzorzecOpisu { get; set; }
    /// <summary>Przesunięcie opisu głównego od jego punktu domyślnego [m].</summary>
    public Wspolrzedna? PrzesuniecieOpisu { get; set; }
    /// <summary>Kąt opisu głównego [stopnie].</summary>
    public double? KatOpisu { get; set; }
    /// <summary>Położenia pozostałych opisów punktu, według klucza roli (<see cref="OpisyPunktu.Klucz"/>).</summary>
    public Dictionary<string, PolozenieOpisu>? OpisyDodatkowe { get; set; }
    /// <summary>Liczba miejsc po przecinku wysokości w opisie; null — domyślna.</summary>
    public int? MiejscaWysokosci { get; set; }

    /// <summary>Własny wygląd figury, niezależny od stylu warstwy.</summary>
    public StylFigury? Styl { get; set; }
    /// <summary>To samo co <see cref="Styl"/>: wygląd ustawiony ręcznie.</summary>
    public StylFigury? Reczny { get => Styl; set => Styl = value; }

    /// <summary>Obraz rastra wpisanego w figurę (ścieżka lub dane).</summary>
    public string? Raster { get; set; }
    /// <summary>Obraz maski przeliczony z opisów (pamięć podręczna rysowania).</summary>
    public object? MaskaDane { get; set; }
    public int MaskaBadx { get; set; }
    /// <summary>Interpretacja figury przez rozpoznawacz (pamięć podręczna); null — do ponownego rozpoznania.</summary>
    public object? Dodatkowe { get; set; }

    public bool TypPunktowy => Rodzaj is RodzajFeatury.Punkt or RodzajFeatury.MultiPunkt;
    public bool TypLiniowy => Rodzaj is RodzajFeatury.Linia or RodzajFeatury.MultiLiniowy;
    public bool TypPowierzchniowy => Rodzaj is RodzajFeatury.Wielokat or RodzajFeatury.MultiPowierzchniowy;

    /// <summary>Figura złożona z części (<see cref="Skladowe"/>).</summary>
    public bool Grupa => Skladowe is not null;

    /// <summary>Linia zamknięta w kontur: ma co najmniej trzy wierzchołki, a ostatni wraca do pierwszego.</summary>
    public bool ConturJest => Punkty.Count > 2 && Punkty[0].Blisko(Punkty[^1], 1e-6);

    /// <summary>Listy wierzchołków figury; dla grupy — listy wszystkich jej części.</summary>
    public List<List<Wspolrzedna>> ListyPunktow()
        => Skladowe is { } s ? s.SelectMany(x => x.ListyPunktow()).ToList() : Pierscienie;

    /// <summary>Człony figury rysowane osobno — te same listy co <see cref="ListyPunktow"/>.</summary>
    public List<List<Wspolrzedna>> Czlony() => ListyPunktow();

    /// <summary>
    /// Each stored vertex counts, including a repeated closing vertex. For a group only the parts
    /// count, not the group's own rings.
    /// </summary>
    public int LiczbaWierzcholkow() => ListyPunktow().Sum(l => l.Count);

    /// <summary>
    /// Tekst opisu figury: dla czołówki długość pierwszego odcinka, w pozostałych — etykieta
    /// z atrybutów, a bez niej numer.
    /// </summary>
    public string? TekstOpisu()
    {
        // Czolowka takes precedence over the label and the number.
        if (Czolowka) return OpisCzolowki.Tekst(this);
        // A whitespace-only label counts as missing. A label is trimmed, but the number is
        // returned as stored.
        if (Atrybuty?.GetValueOrDefault("etykieta") is { } e && !string.IsNullOrWhiteSpace(e)) return e.Trim();
        return string.IsNullOrWhiteSpace(Numer) ? null : Numer;
    }

    /// <summary>Figura punktowa w jednym wierzchołku; jego rzędna staje się wysokością figury.</summary>
    public static WorkFeature Punkt(Wspolrzedna w) => new() { Rodzaj = RodzajFeatury.Punkt, Punkty = [w], H = w.H };

    /// <summary>Wielokąt z obrysu i otworów.</summary>
    public static WorkFeature Poligon(List<List<Wspolrzedna>> pierscienie)
        => new() { Rodzaj = RodzajFeatury.Wielokat, Pierscienie = pierscienie };
}

/// <summary>Położenie jednego opisu: przesunięcie od punktu i kąt; oba puste — opis na miejscu domyślnym.</summary>
public sealed class PolozenieOpisu
{
    public Wspolrzedna? Przesuniecie { get; set; }
    public double? Kat { get; set; }
    /// <summary>
    /// Only when both are null is the description placed at its default position.
    /// </summary>
    public bool Puste => Przesuniecie is null && Kat is null;
}

/// <summary>Własny wygląd figury, nadpisujący styl warstwy w tym, co ustawiono.</summary>
public sealed class StylFigury
{
    /// <summary>Wysokość opisu [mm papieru]; null — jak warstwa.</summary>
    public double? WysokoscOpisuMm { get; set; }

    /// <summary>Kształt markera punktu; null — jak warstwa.</summary>
    public KsztaltSymbolu? Ksztalt { get; set; }

    /// <summary>Czy cokolwiek w wyglądzie ustawiono.</summary>
    public bool CosUstawione => WysokoscOpisuMm is not null || Ksztalt is not null;
}
