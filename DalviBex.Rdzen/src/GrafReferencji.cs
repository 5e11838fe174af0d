namespace DalviBex.Rdzen;

/// <summary>
/// Wszystkie obiekty (wszystkie wersje) jednej bazy z indeksem gml:id i odsyłaczy
/// <c>xlink:href</c>. Indeksy budują się przy pierwszym pytaniu i są zapominane po każdej
/// zmianie zbioru obiektów albo dokumentu.
/// </summary>
public sealed class GrafReferencji
{
    private readonly List<ObiektGml> _obiekty;
    private Dictionary<string, ObiektGml>? _poId;
    private Dictionary<string, List<Wskazanie>>? _wskazujacy;

    /// <summary>
    /// The objects are copied into an own list, so later changes to the source sequence do not
    /// reach the graph.
    /// </summary>
    public GrafReferencji(IEnumerable<ObiektGml> obiekty) => _obiekty = obiekty.ToList();

    /// <summary>Obiekty w kolejności dokumentu (wszystkie wersje).</summary>
    public IReadOnlyList<ObiektGml> Obiekty => _obiekty;

    /// <summary>Obiekt o podanym gml:id albo null.</summary>
    public ObiektGml? Znajdz(string gmlId) => PoId().GetValueOrDefault(gmlId.TrimStart('#'));

    /// <summary>
    /// A leading '#' is cut off, so href values can be passed as they are.
    /// </summary>
    public bool Zawiera(string gmlId) => PoId().ContainsKey(gmlId.TrimStart('#'));

    /// <summary>Wersje obiektu o podanej tożsamości, od najstarszej.</summary>
    public IEnumerable<ObiektGml> Wersje(Tozsamosc t) => _obiekty
        .Where(o => o.Tozsamosc.Equals(t))
        .OrderBy(o => o.Id.WersjaId ?? DateTime.MinValue);

    /// <summary>Obiekty, które odsyłaczem wskazują obiekt o podanym gml:id.</summary>
    public IReadOnlyList<Wskazanie> WskazujacyNa(string gmlId)
    {
        if (_wskazujacy == null)
        {
            var mapa = new Dictionary<string, List<Wskazanie>>(StringComparer.Ordinal);
            foreach (var o in _obiekty)
                foreach (var r in o.Referencje)
                {
                    if (!mapa.TryGetValue(r.CelGmlId, out var lista)) mapa[r.CelGmlId] = lista = [];
                    lista.Add(new Wskazanie(o, r));
                }
            _wskazujacy = mapa;
        }
        return _wskazujacy.TryGetValue(gmlId.TrimStart('#'), out var w) ? w : [];
    }

    /// <summary>Czy obiekt ma inną, zamkniętą (zastąpioną) wersję — czyli był już zmieniany.</summary>
    public bool MaZamknietegoPoprzednika(ObiektGml o)
    {
        var t = o.Tozsamosc;
        // Reference comparison excludes the object itself even when another version compares equal
        // to it.
        return _obiekty.Any(w => !ReferenceEquals(w, o) && w.Tozsamosc.Equals(t) && w.Cykl.KoniecWersjaObiekt != null);
    }

    /// <summary>Dołącza obiekt (np. nową wersję dopisaną do dokumentu).</summary>
    public void Dodaj(ObiektGml o)
    {
        _obiekty.Add(o);
        // Both indexes are dropped on every change and rebuilt on the next query.
        Uniewaznij();
    }

    /// <summary>Odłącza obiekt; false, gdy go nie było.</summary>
    public bool Usun(ObiektGml o)
    {
        var usunieto = _obiekty.Remove(o);
        Uniewaznij();
        return usunieto;
    }

    /// <summary>Zapomina indeksy (po zmianie dokumentu).</summary>
    internal void Uniewaznij()
    {
        _poId = null;
        _wskazujacy = null;
    }

    private Dictionary<string, ObiektGml> PoId()
    {
        if (_poId != null) return _poId;
        var mapa = new Dictionary<string, ObiektGml>(StringComparer.Ordinal);
        foreach (var o in _obiekty)
            mapa.TryAdd(o.GmlId, o);
        return _poId = mapa;
    }
}
