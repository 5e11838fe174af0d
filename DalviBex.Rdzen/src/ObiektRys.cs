namespace DalviBex.Rdzen;

/// <summary>
/// Obiekt GML przygotowany do rysowania: części geometrii, obwiednia (N, E), baza, a dla obiektów
/// z warstwy roboczej — ta warstwa; wpis katalogu mapy jest pamiętany dla ostatniego katalogu.
/// </summary>
public sealed class ObiektRys
{
    private KatalogMapy? _katalog;
    private bool _wgDokladnosci;
    private ObiektMapy? _mapa;

    public ObiektRys(ObiektGml o, Baza baza)
    {
        O = o;
        Baza = baza;
        // Empty parts are dropped, so every kept part has at least one point.
        Czesci = ZnakiProceduralne.Czesci(o.Element).Select(c => c.Punkty).Where(p => p.Count > 0).ToList();
        // With no points, Min stays at MaxValue and Max at MinValue, leaving an inverted box.
        MinN = MinE = double.MaxValue;
        MaxN = MaxE = double.MinValue;
        foreach (var w in Czesci.SelectMany(c => c))
        {
            MinN = Math.Min(MinN, w.X); MaxN = Math.Max(MaxN, w.X);
            MinE = Math.Min(MinE, w.Y); MaxE = Math.Max(MaxE, w.Y);
        }
    }

    public ObiektGml O { get; }
    public Baza Baza { get; }
    public string GmlId => O.GmlId;
    public List<List<Wspolrzedna>> Czesci { get; }
    public double MinN { get; }
    public double MaxN { get; }
    public double MinE { get; }
    public double MaxE { get; }
    public WarstwaRobocza? Warstwa { get; init; }

    /// <summary>Wpis katalogu mapy dla obiektu; null, gdy katalogu nie ma albo klasa w nim nie występuje.</summary>
    public ObiektMapy? Mapa(KatalogMapy? k)
    {
        // A null catalog returns null but leaves the cached entry in place.
        if (k is null) return null;
        // The catalog is compared by reference. The entry is rebuilt when the instance changes or
        // the global boundary-point setting flips.
        if (!ReferenceEquals(k, _katalog) || _wgDokladnosci != KatalogMapy.PunktyGraniczneWgDokladnosci)
        {
            _mapa = BudowniczyOpisow.Dopasuj(k, O);
            _katalog = k;
            _wgDokladnosci = KatalogMapy.PunktyGraniczneWgDokladnosci;
        }
        return _mapa;
    }
}
