namespace DalviBex.Rdzen;

/// <summary>
/// Indeks obiektów według współrzędnych ich geometrii. Współrzędne są zaokrąglane
/// do kubełków o boku tol, więc obiekty o tym samym (zaokrąglonym) punkcie
/// trafiają do wspólnego kubełka.
/// </summary>
public sealed class IndeksWspolrzednych
{
    private readonly double _tol;
    private readonly Dictionary<(long Ix, long Iy), List<ObiektGml>> _mapa = new();
    /// <summary>
    /// Entries are keyed by reference, so two objects that compare equal still keep separate bucket
    /// lists.
    /// </summary>
    private readonly Dictionary<ObiektGml, (long, long)[]> _kubelki = new(ReferenceEqualityComparer.Instance);

    public IndeksWspolrzednych(double tol) => _tol = tol;

    /// <summary>
    /// With tol 0.01, X 100.004 falls in bucket 10000 and X 100.006 in bucket 10001. Points closer
    /// than tol can still land in neighbouring buckets.
    /// </summary>
    private (long, long) Klucz(Wspolrzedna w) => ((long)Math.Round(w.X / _tol), (long)Math.Round(w.Y / _tol));

    public void Dodaj(ObiektGml o)
    {
        // Adding an object again first removes its old buckets, so it is never indexed under stale
        // coordinates.
        if (_kubelki.ContainsKey(o)) Usun(o);

        var kubelki = new HashSet<(long, long)>();
        foreach (var w in ParserGeometrii.Wspolrzedne(o.Element))
        {
            var kub = Klucz(w);
            // Each object appears once per bucket, however many of its vertices fall there.
            if (!kubelki.Add(kub)) continue;
            if (!_mapa.TryGetValue(kub, out var lista)) _mapa[kub] = lista = [];
            lista.Add(o);
        }

        _kubelki[o] = kubelki.Count == 0 ? [] : [.. kubelki];
    }

    /// <summary>Obiekty z kubełka, do którego trafia podana współrzędna.</summary>
    public IEnumerable<ObiektGml> Obiekty(Wspolrzedna w) =>
        _mapa.TryGetValue(Klucz(w), out var lista) ? lista : [];

    public void Usun(ObiektGml o)
    {
        if (!_kubelki.Remove(o, out var kubelkiObiektu)) return;
        foreach (var kub in kubelkiObiektu)
            if (_mapa.TryGetValue(kub, out var lista))
            {
                lista.Remove(o);
                if (lista.Count == 0) _mapa.Remove(kub);
            }
    }

    public static IndeksWspolrzednych Zbuduj(IEnumerable<ObiektGml> obiekty, double tol)
    {
        var idx = new IndeksWspolrzednych(tol);
        foreach (var o in obiekty) idx.Dodaj(o);
        return idx;
    }
}
