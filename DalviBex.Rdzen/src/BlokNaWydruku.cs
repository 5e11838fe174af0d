namespace DalviBex.Rdzen;

/// <summary>
/// Wyróżnienie bloku na wydruku mapy: obiekty GML bloku w kolorze bloku (albo we własnym kolorze wyjątku), figury
/// bloku w kolorze bloku albo w kolorach figur, a przy <see cref="ResztaNaCzarno"/> cała pozostała treść na czarno.
/// Stan obowiązuje od <see cref="NaCzasWydruku"/> do zwolnienia zwróconego obiektu; czyta go <see cref="RendererSvg"/>.
/// </summary>
public static class BlokNaWydruku
{
    /// <summary>
    /// Opaque black in ARGB, used for the rest of the content when ResztaNaCzarno is on.
    /// </summary>
    private const uint Czarny = 0xFF000000;
    private static uint? _kolor;
    private static IReadOnlySet<string> _id = new HashSet<string>();
    private static IReadOnlySet<WorkFeature> _figury = new HashSet<WorkFeature>();
    private static IReadOnlyDictionary<string, uint>? _wyjatki;
    private static IReadOnlyDictionary<WorkFeature, uint>? _koloryFigur;

    /// <summary>Treść spoza bloku na czarno (do następnego zwolnienia stanu wydruku).</summary>
    public static bool ResztaNaCzarno { get; set; }

    /// <param name="kolor">Kolor bloku; null — blok bez wyróżnienia (zostają wyjątki).</param>
    /// <param name="idObiektow">gml:id obiektów bloku.</param>
    /// <param name="figury">Figury warstw roboczych w bloku.</param>
    /// <param name="wyjatki">Kolory poszczególnych obiektów (gml:id → ARGB) przed kolorem bloku.</param>
    /// <param name="koloryFigur">Kolory poszczególnych figur przed kolorem bloku.</param>
    public static IDisposable NaCzasWydruku(uint? kolor, IReadOnlyCollection<string> idObiektow, IEnumerable<WorkFeature> figury,
        IReadOnlyDictionary<string, uint>? wyjatki, IReadOnlyDictionary<WorkFeature, uint>? koloryFigur)
    {
        // The state is static and shared. A second call overwrites the first, and disposing any
        // returned object resets everything. Lookup order: per-item exception colour, then the
        // block colour for members, then black for the rest when ResztaNaCzarno is set.
        _kolor = kolor;
        // Copied into new sets, so later changes to the caller's collections do not affect the
        // print. Ids compare ordinally.
        _id = idObiektow.ToHashSet(StringComparer.Ordinal);
        _figury = figury.ToHashSet();
        _wyjatki = wyjatki;
        _koloryFigur = koloryFigur;
        return new Zwolnienie();
    }

    /// <summary>Kolor wymuszony obiektu GML na wydruku albo null (kolor z katalogu mapy).</summary>
    public static uint? KolorObiektu(ObiektGml o) =>
        _wyjatki != null && _wyjatki.TryGetValue(o.GmlId, out var k) ? k
        : _kolor is { } b && _id.Contains(o.GmlId) ? b
        : ResztaNaCzarno ? Czarny : null;

    /// <summary>Kolor wymuszony figury warstwy roboczej na wydruku albo null (kolor ze stylu warstwy).</summary>
    public static uint? KolorFigury(WorkFeature f) =>
        _koloryFigur != null && _koloryFigur.TryGetValue(f, out var k) ? k
        : _kolor is { } b && _figury.Contains(f) ? b
        : ResztaNaCzarno ? Czarny : null;

    private sealed class Zwolnienie : IDisposable
    {
        public void Dispose()
        {
            // Also clears ResztaNaCzarno, which the caller sets through the property rather than
            // through NaCzasWydruku.
            _kolor = null;
            _id = new HashSet<string>();
            _figury = new HashSet<WorkFeature>();
            _wyjatki = null;
            _koloryFigur = null;
            ResztaNaCzarno = false;
        }
    }
}
