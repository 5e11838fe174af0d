/*
 * Holds the map panel's state for drawing, selection, editing, measuring and stored views, plus a
 * few helpers used while painting. Faza and WypiszStatystyke form a diagnostic pair: Faza adds up
 * time per named phase while _statystyka is set, and WypiszStatystyke writes phase times, draw
 * counts and the extents of the query and the data to the diagnostic log. OdsiejDrobne thins a
 * drawable list in place before painting, so objects too small to see at the current scale are not
 * drawn. KluczKomorki and Komorka split the plane into square label cells of KomorkaOpisowM
 * metres. Many fields cache pens and brushes keyed by colour or style, so they are reused across
 * repaints.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

public sealed partial class MapView : Panel
{
    bool _zakresWydany;
    WorkFeature? _wybranaFig;
    WarstwaRobocza? _wybranaFigW;
    /// <summary>
    /// Read-only access to the current selection; WybranoFigure reports the layer and feature
    /// together.
    /// </summary>
    public WorkFeature? WybranaFigura => _wybranaFig;
    public WarstwaRobocza? WybranaFiguraWarstwa => _wybranaFigW;
    public event Action<WarstwaRobocza, WorkFeature>? WybranoFigure;
    /// <summary>
    /// The block selection is held two ways: as features here and as GML ids in _blokGml, which
    /// OdsiejDrobne checks so blocked objects are never dropped for being small.
    /// </summary>
    readonly HashSet<WorkFeature> _blok = [];
    readonly HashSet<string> _blokGml = [];
    uint _kolorBloku;
    /// <summary>
    /// Static, so one catalogue is shared by every MapView instance.
    /// </summary>
    static KatalogMapy? _katalogMapy;
    int _skalaRedakcyjna;
    List<OpisMapy> _opisy = [];
    Dictionary<string, (double a, double k)> _znakPG = [];
    const double KomorkaOpisowM = 50.0;
    /// <summary>
    /// Keyed by KluczKomorki of the cell indices that Komorka returns, each cell being
    /// KomorkaOpisowM (50 m) square.
    /// </summary>
    Dictionary<long, List<int>> _siatkaOpisow = [];

    /// <summary>
    /// Packs the northing cell into the high 32 bits and the easting cell into the low 32 bits.
    /// Casting e to uint stops a negative easting from sign-extending over n: n = 1, e = -1 gives
    /// 0x1_FFFFFFFF, not -1.
    /// </summary>
    static long KluczKomorki(int n, int e) => ((long)n << 32) | (uint)e;
    /// <summary>
    /// Floor rather than truncation, so negative coordinates fall into the lower cell: v = -10
    /// gives -1 and v = 120 gives 2, while truncation would put -10 into cell 0 with the positives.
    /// </summary>
    static int Komorka(double v) => (int)Math.Floor(v / KomorkaOpisowM);
    /// <summary>
    /// Coarser 12 px cells above the 1:2000 threshold and finer 3 px cells at larger scales, the
    /// same switch that OdsiewZnakow uses.
    /// </summary>
    double KomorkaZnakuPx => AktualnaSkala > ProgUproszczeniaPior ? 12.0 : 3.0;
    const double ProgZnakuPx = 20.0;
    const double ProgUproszczeniaPior = 2000.0;
    bool OdsiewZnakow => AktualnaSkala > ProgUproszczeniaPior;
    readonly HashSet<long> _zajeteZnaki = [];
    const double ProgZnakowSkala = 2500.0;
    static bool _pioraUproszczone;

    // Pomiar czasu odmalowania całego kadru.
    readonly Dictionary<string, int> _stat = [];
    /// <summary>
    /// Gates Faza; when false no stopwatch is created and no phase time is recorded.
    /// </summary>
    bool _statystyka;
    readonly Dictionary<string, double> _fazy = [];
    /// <summary>
    /// Null until the first Faza call with statistics on. That call only starts timing, so time
    /// spent before each later call is credited to the name that call passes.
    /// </summary>
    System.Diagnostics.Stopwatch? _zegarFazy;

    /// <summary>
    /// Each call after the first adds the milliseconds since the previous call to that name and
    /// restarts the clock, so a name used more than once accumulates. Totals are cleared only when
    /// the stopwatch is still null.
    /// </summary>
    void Faza(string nazwa)
    {
        if (!_statystyka) return;
        if (_zegarFazy is null) { _zegarFazy = System.Diagnostics.Stopwatch.StartNew(); _fazy.Clear(); return; }
        _fazy[nazwa] = _fazy.GetValueOrDefault(nazwa) + _zegarFazy.Elapsed.TotalMilliseconds;
        _zegarFazy.Restart();
    }

    void WypiszStatystyke()
    {
        // Summing all per-name counts gives the number of objects actually drawn, in contrast to
        // the count of objects found in the frame.
        int razem = 0; foreach (int v in _stat.Values) razem += v;
        Dziennik.Diag(
            $"— rysowanie 1:{AktualnaSkala:0}, obiektów w kadrze {_qWiel.Count + _qLin.Count + _qPkt.Count}, " +
            $"narysowanych {razem}, opisów {_ukladyOpisow.Count} —");
        // The visible rectangle is logged as an N range w..s and an E range e0..e1, so it can be
        // compared with the data extent below.
        var (w, s, e0, e1) = WidocznyProstokat(Bounds);
        Dziennik.Diag($"    w pamięci: obiektów {_obiekty.Count}, w drzewach " +
            $"wielokątów {_rysWiel.Count}, linii {_rysLin.Count}, punktów {_rysPkt.Count}");
        Dziennik.Diag($"    zapytanie: N {w:0.0}..{s:0.0}  E {e0:0.0}..{e1:0.0}");
        // Skipped when all three drawing lists are empty; otherwise the MaxValue/MinValue seeds
        // would be printed as the extent.
        if (_rysWiel.Count + _rysLin.Count + _rysPkt.Count > 0)
        {
            // a and b track the smallest and largest N, c and d the smallest and largest E. The
            // extreme seeds mean the first object sets all four.
            double a = double.MaxValue, b = double.MinValue, c = double.MaxValue, d = double.MinValue;
            foreach (var r in _rysWiel.Concat(_rysLin).Concat(_rysPkt))
            {
                if (r.MinN < a) a = r.MinN; if (r.MaxN > b) b = r.MaxN;
                if (r.MinE < c) c = r.MinE; if (r.MaxE > d) d = r.MaxE;
            }
            Dziennik.Diag($"    dane:      N {a:0.0}..{b:0.0}  E {c:0.0}..{d:0.0}");
        }
        else
        {
            // With nothing in the drawing lists, this branch shows whether loaded objects lack
            // envelopes, and samples the first five objects. Envelope X is printed as N and Y as
            // E, matching the lines above.
            int pu = 0, nie = 0;
            foreach (var obiekt in _obiekty) { var o = obiekt.Obwiednia; if (o.Pusta) pu++; else nie++; }
            Dziennik.Diag($"    obwiednie: pustych {pu}, niepustych {nie}");
            foreach (var obiekt in _obiekty.Take(5))
            {
                string o = obiekt.Obwiednia.Pusta ? "PUSTA" : $"N {obiekt.Obwiednia.MinX:0.0}..{obiekt.Obwiednia.MaxX:0.0} E {obiekt.Obwiednia.MinY:0.0}..{obiekt.Obwiednia.MaxY:0.0}";
                Dziennik.Diag($"      {obiekt.NazwaKlasy} {obiekt.GmlId}: obwiednia {o}, rodzaj {ParserGeometrii.Rodzaj(obiekt.Element)}");
            }
        }
        // Phases are listed slowest first, then at most the 40 most frequent draw names.
        foreach (var (faza, czas) in _fazy.OrderByDescending(x => x.Value))
            Dziennik.Diag($"    faza {czas,7:0.0} ms  {faza}");
        foreach (var (nazwa, n) in _stat.OrderByDescending(x => x.Value).Take(40))
            Dziennik.Diag($"    {n,7}  {nazwa}");
    }

    bool _zgloszonoBlad;
    double _zgloszonaSkala;
    /// <summary>
    /// Compacts the list in place using a write index n, keeping the original order and allocating
    /// nothing. RemoveRange then cuts the leftover tail; an empty list just calls RemoveRange(0,
    /// 0).
    /// </summary>
    void OdsiejDrobne(List<ObiektRys> lista, double progPx)
    {
        int n = 0;
        for (int i = 0; i < lista.Count; i++)
        {
            var o = lista[i];
            // An object is dropped only when both its E and N extents, converted to pixels by
            // _scale, fall below progPx. At 0.5 px/m and progPx 3, a 4 m by 2 m object (2 px by 1
            // px) is dropped, while an 8 m long thin line (4 px) stays. The selected object, block
            // members and highlighted ids are always kept.
            if ((o.MaxE - o.MinE) * _scale < progPx && (o.MaxN - o.MinN) * _scale < progPx
                && o.GmlId != _wybranyGmlId && !_blokGml.Contains(o.GmlId) && !_podswietl.Contains(o.GmlId))
                continue;
            lista[n++] = o;
        }
        lista.RemoveRange(n, lista.Count - n);
    }

    /// <summary>
    /// A static readonly field with no initialiser, so only a static constructor can give it a
    /// value.
    /// </summary>
    static readonly ParametryOpisow _domyslneOpisy;
    readonly Dictionary<Baza, List<OpisMapy>> _opisyBazy = [];
    readonly Dictionary<Baza, Dictionary<string, (double a, double k)>> _znakPGBazy = [];
    readonly HashSet<ObiektRys> _blokRef = [];
    HashSet<string> _ukryteEtykietyGid = [];
    bool _pokazUkryteEtykiety;
    WorkFeature? _kontOryginal;
    WarstwaRobocza? _kontWarstwa;
    WorkFeature? _enklawaCel;
    ObiektGml? _etykObiekt;
    EtykietaKartograficzna? _etykieta;
    Wspolrzedna _etykPunkt;
    double _etykKat;
    Wspolrzedna _etykPunkt0;
    double _etykKat0;
    /// <summary>
    /// Callbacks supplied by the host for label handling; any of them may be null if it was never
    /// set.
    /// </summary>
    public Func<ObiektGml, EtykietaKartograficzna>? ZapewnijEtykiete;
    public Func<ObiektGml, EtykietaKartograficzna, Wspolrzedna, EtykietaKartograficzna>? KlonujEtykiete;
    public Func<ObiektGml, EtykietaKartograficzna, bool>? UsunEtykiete;
    public Action<Wspolrzedna>? ZadanoMenuEtykiety;
    readonly List<KandydatEtykiety> _etykLista = [];
    int _etykIdx;
    ObiektGml? _obrObiekt;
    ObiektKartograficzny? _obrPrez;
    Wspolrzedna _obrPunkt;
    ZnakUmowny? _obrZnak;
    double _obrKomorkaM;
    double _obrKat, _obrKat0;
    public Action<XElement>? PrzedZmianaObrotu;
    public Action<XElement>? PrzedZmianaEtykiety;

    WorkFeature? _edytFeat;
    int _edytIdx, _edytPart;
    Wspolrzedna _edytStart;
    WarstwaRobocza? _rysWarstwa;
    readonly List<Wspolrzedna> _rysWierz = [];
    Narzedzie _narzedzie = Narzedzie.Pomiar;
    readonly List<(Wspolrzedna Punkt, double? h)> _pktPomiar = [];
    List<WysokoscWskazana> _wysokosciPomiaru = [];
    ObiektGml? _przesuwany;
    Wspolrzedna? _przesuwanaWsp;
    Wspolrzedna _przesuwanyStart; // miejsce na starcie przeciągnięcia, do przemalowania
    Point _kursorEkran;
    Point _myszEkran;     // bieżące położenie myszy, niezależne od przeciągnięć edycyjnych
    Wspolrzedna? _domiarP1, _domiarP2;
    double _domiarOffset;
    /// Ostatni zestaw biegunowy: punkt odcięcia, punkt pomiaru i wysokość tego punktu.
    Wspolrzedna? _biegP1, _biegP2;
    double? _biegP2H;
    ObszarRoboczy? _obszar;
    List<ObiektGml> _obiekty = [];
    /// <summary>
    /// One list per geometry kind: polygons, lines and points, in the order the statistics
    /// concatenate them.
    /// </summary>
    readonly List<ObiektRys> _rysWiel = [], _rysLin = [], _rysPkt = [];
    readonly IndeksFigur _indeksFigur = new();
    readonly List<(WarstwaRobocza w, WorkFeature f)> _qFig = [];
    bool _indeksFigurAktualny;
    /// <summary>
    /// One spatial tree per geometry kind. The matching _q lists hold query results, and their
    /// combined count is logged as objects in the frame.
    /// </summary>
    readonly RDrzewo _drzewoWiel = new(), _drzewoLin = new(), _drzewoPkt = new();
    readonly List<ObiektRys> _qWiel = [], _qLin = [], _qPkt = [];

    /// <summary>
    /// _scale is in pixels per metre, as OdsiejDrobne's extent * _scale comparison with pixel
    /// thresholds shows; it starts at 1 with no pan.
    /// </summary>
    double _scale = 1, _panX, _panY;
    double _cE, _cN;
    double _e0, _e1, _n0, _n1;
    Point _pressPos, _ostatniPtr;
    bool _panning, _pan, _panLewy, _prostokat, _panSrodkowy;
    Point _prostStart, _prostEnd;
    /// <summary>
    /// Stored view states, restored last-in first-out.
    /// </summary>
    readonly Stack<(double scale, double panX, double panY, double cE, double cN)> _historiaWidoku = new();
    Point? _zoomP1;
    List<KafelWms> _kafleWms = [];
    List<WmsUsluga> _wmsUslugi = [];
    int _wmsGeneracja;
    readonly List<KafelRastra> _rastry = [];

    /// <summary>
    /// Every content group starts visible except control points and boundaries, which start hidden.
    /// </summary>
    bool _daneWlasneWidoczne = true, _danePomiaroweWidoczne = true, _projektyWidoczne = true,
         _koszWidoczny = true, _osnowyIGraniceWidoczne;
    static readonly IPen PioroMaski = new Pen(Brushes.MediumVioletRed, 1.5, new DashStyle([6, 4], 0));
    static readonly IPen PioroSprawozdania = new Pen(new SolidColorBrush(Colors.Gold), 10);
    static readonly IBrush PedzelSprawozdania = new SolidColorBrush(Colors.Gold, 0.30);

    readonly HashSet<WorkFeature> _podmienioneFigury = [];

    /// <summary>
    /// Nine optional stored views, each a centre, scale and frame size; a null entry is an empty
    /// slot.
    /// </summary>
    readonly (double cN, double cE, double skala, double szer, double wys)?[] _sloty = new (double, double, double, double, double)?[9];


    /// <summary>
    /// GML ids of highlighted objects; OdsiejDrobne never drops these.
    /// </summary>
    readonly HashSet<string> _podswietl = [];

    List<List<Wspolrzedna>>? _chwilowaGeom;
    static readonly IPen PioroChwilowe =
        new Pen(Brushes.Magenta, 3, new DashStyle([4, 3], 0));

    readonly HashSet<Baza> _ukryte = [];

    KatalogWarstw _katWarstw = new();
    readonly HashSet<string> _ukryteWarstwy = [];
    KatalogGeometrii _katGeometrii = new();
    bool _tylkoBlok;
    FiltrTresci _filtr = new();
    BibliotekaZnakow _biblioZnaki = BibliotekaZnakow.Wbudowana;
    KatalogZnakow _katZnakow = new();
    double _rozmiarZnakuMm, _skalaBazowaZnakow;
    bool _markeryPunktow;
    string? _wybranyGmlId;
    bool _zoomPrzeciagniete;
    /// <summary>
    /// Static and not readonly, so assigning it changes the background for every MapView instance.
    /// </summary>
    static IBrush TloBrush = Brushes.White;

    const uint KolorKaskady = 0xFFE21111;
    /// <summary>
    /// The pen and the brush use the same ARGB constant; the brush applies it at 0.85 opacity.
    /// </summary>
    static readonly IPen KaskadaPen = new Pen(new SolidColorBrush(KolorKaskady), 2, new DashStyle([3, 5], 0));
    static readonly IBrush KaskadaBrush = new SolidColorBrush(Color.FromUInt32(KolorKaskady), 0.85);
    const double MinKropkaPx = 1.2;
    uint _kolorAktywnego = Kolory.Aktywny, _kolorNowego = Kolory.Nowy, _kolorZmienionego = Kolory.Zmieniony;
    /// <summary>
    /// The null-forgiving initialisers leave these fields null until they are assigned, so they
    /// must be set before any drawing reads them.
    /// </summary>
    IPen _pioroNowy = null!, _pioroZmieniony = null!;
    /// <summary>
    /// Highlight pens are built once for each colour and dash-style pair, then reused.
    /// </summary>
    readonly Dictionary<(uint kolor, IDashStyle styl), IPen> _pioraWyroznien = [];
    IPen _pioroAktywne = null!;
    uint _pioroAktywneKolor;
    uint _kolorAktywnejFigury;
    IPen _pioroAktywnejFigury = null!;
    uint _pioroAktywnejFiguryKolor;
    IBrush _pedzelAktywnejFigury = null!;
    static readonly IBrush AktywnyBrush = new SolidColorBrush(Colors.Black, 0.75);

    static readonly IPen GumkaPen = new Pen(new SolidColorBrush(Colors.DeepPink, 0.8), 1.2);

    static readonly IBrush ProstopadlaBrush = new SolidColorBrush(Colors.Red, 0.8);
    static readonly IPen ProstopadlaPen = new Pen(new SolidColorBrush(Colors.Red, 0.8), 4);
    static readonly IPen GumkaKonstrukcjiPen = new Pen(new SolidColorBrush(Colors.Red), 3);
    IPen _pioroDuchPodklad = null!, _pioroDuch = null!, _pioroDuchPunkt = null!;
    IBrush _pioroDuchTlo = null!;
    uint _pioroDuchKolor, _pioroDuchPunktKolor;
    uint _kolorDucha = Kolory.ZmienionyGeometria;

    List<List<Wspolrzedna>>? _dawnyObrys;
    List<List<Wspolrzedna>>? _duchUsunietego;
    string? _duchUsunietegoOpis;
    static readonly IBrush CzerwienUsunietego = new SolidColorBrush(Colors.Red);
    static readonly IPen DuchUsunietegoPen = new Pen(CzerwienUsunietego, 9);
    static readonly IPen DuchUsunietegoPunktPen = new Pen(CzerwienUsunietego, 18);
    static readonly IPen PomocniczyPen = new Pen(Brushes.Black, 0.5);
    static readonly IPen ArkuszPen = new Pen(Brushes.Black, 3);

    readonly Dictionary<Styl, StylWiz> _wizCache = [];
    readonly Dictionary<string, IPen> _pioraFigur = [];
    /// <summary>
    /// Static and keyed by pen instance, so this cache is shared across all map views.
    /// </summary>
    static readonly Dictionary<IPen, IPen> _pioraBudynkow = [];
    IPen? _pioroBloku;
    uint _pioroBlokuKolor;
    /// <summary>
    /// Brushes cached by packed ARGB value and shared across all instances.
    /// </summary>
    static readonly Dictionary<uint, IBrush> _brushCache = [];

    IPen? _scianaPen;
    SymbolizatorScianyOporowej.Konfiguracja? _scianaCfg;
    int _scianaStamp;
    IPen? _schodyPen;
    SymbolizatorSchodow.Konfiguracja? _schodyCfg;
    int _schodyStamp;

    IPen? _skarpaKreskaPen, _skarpaGoraKPen, _skarpaGoraUPen;
    IBrush? _skarpaFallbackFill;
    SymbolizatorSkarpy.Konfiguracja? _skarpaCfg;
    int _skarpaStamp;
    public const double WysokoscPrzyciskowWRzedzie = 56.0;

    Wspolrzedna? _nmtPunkt;
    string? _nmtTekst;

    (int, string, Wspolrzedna, BlokTekstu?)? _blokEtykCache;
    BlokTekstu? _blokNajlepszy;
    /// <summary>
    /// Readonly with no initialiser, so these layers and the cursor transform can be assigned only
    /// in a constructor.
    /// </summary>
    readonly WarstwaRys _warstwa;
    readonly WarstwaRys _nakladka;
    const double PolKursora = 22.0;
    readonly WarstwaRys _kursorWarstwa;
    readonly TranslateTransform _kursorPrzesun;
    int _kursorNarysowany;
    RenderTargetBitmap? _bufor;
    bool _buforAktualny;
    double _ancPanX, _ancPanY, _ancScale;
    int _aktywnyPkt;
    uint _kolorAktywnegoPunktu;
    IPen? _pioroPunktu;
    bool _pokazZalamania;
    IPen? _pioroZalaman;
    const int MaxMarkowanychPunktow = 20000;
    bool _markowanieOgolne;
    Pen? _pioroMarkowania;
    uint _kolorMarkowania;
    readonly List<Wspolrzedna> _kierWierz = [];
    string? _kierObiekt;
    IReadOnlyList<string>? _kierKolejnosc;
    double _arkKadrSzerM, _arkKadrWysM, _arkPelnySzerM, _arkPelnyWysM;
    double _arkObrot;
    ObiektMapy? _tworzonyKod;
    XElement? _tworzonyElement;
    double? _hWskazanego;
    List<WysokoscWskazana>? _wysokosciWskazane;
    string? _ostatniaRodzina;
    ObiektRys? _wybranyRef;
    ZestawReferencyjny? _wybranyRefZestaw;
    static int _stylGen;
    readonly HashSet<long> _zajetePkt = [];
    bool _interakcja;
    readonly HashSet<Baza> _bezEtykiet = [];
    bool _rysujPunkty, _rysujLinie;
    /// <summary>
    /// Readonly, so the idle timer is created once, in a constructor, and never replaced.
    /// </summary>
    readonly DispatcherTimer _timerSpoczynku;
    Point? _myszKrzyz;
    /// <summary>
    /// Static readonly pens and cursors with no initialiser can be set only by a static
    /// constructor.
    /// </summary>
    static readonly IPen PelnyKrzyzPen;
    static readonly IPen ObwodkaCienka;
    static readonly IPen ObwodkaGruba;
    static readonly IPen LiniaCienka;
    static readonly IPen LiniaGruba;
    static readonly Cursor KursorStrzalka;
    static readonly Cursor KursorSchowany;
    bool? _kursorSchowany;
    Wycieczka? _wycieczka;
    CelBazy _celBazy;
    bool _wracamyZWycieczki;
    (Wspolrzedna P1, Wspolrzedna P2)? _bazaDomiaru;
    readonly Dictionary<string, ObiektRys> _rysCache = [];

    /// <summary>
    /// Ordinal comparison, so class codes must match exactly, including case.
    /// </summary>
    static readonly HashSet<string> KlasyEGiB = new([
        "S_12", "L_12_2", "L_12_3", "L_12_4", "L_12_5", "L_12_7",
        "L_12_8", "L_12_9", "L_12_11", "L_12_12", "L_12_13",
    ], StringComparer.Ordinal);

    const double MinSzerokoscKadruM = 40;
    const double MinKrokSiatkiPx = 6;
    

    Pen? _pioroSiatki;
    uint _kolorSiatkiPiora;
    bool _dociagDoSiatki, _siatkaStale, _dociagDoLinii, _rzutNaLinie, _ortogonalnie, _ctrlSam;
    bool _menuAktywnego, _menuKonstrukcji;
    /// <summary>
    /// Radii are in screen pixels, so their size on the ground depends on zoom: at _scale 0.5 px/m,
    /// 20 px covers 40 m, and at 4 px/m only 5 m.
    /// </summary>
    const double PromienDociaganiaPx = 20;
    const double PromienSkrzyzowaniaPx = 20;

    ZestawReferencyjny? _przebieg;

    readonly Dictionary<(IPen pen, uint kolor), IPen> _pioraRef = [];
    readonly Dictionary<ZestawReferencyjny, RysunekZestawu> _rysRef = [];
    readonly List<ObiektRys> _rysUsuniete = [];
    List<OpisMapy>? _opisyUsunietych;
    readonly List<ZestawReferencyjny> _przebiegUsunietych = [];
    string _kluczUsunietych = "";
    readonly List<UkladOpisu> _ukladyRef = [];
    readonly Dictionary<string, List<BlokTekstu>> _przerwyRef = [];
    readonly List<UkladOpisu> _ukladyOpisow = [];
    int _pokolenieOpisow;
    readonly Dictionary<string, List<BlokTekstu>> _przerwy = [];
    const double ProgCzytelnosciOpisuPx = 3.0;
    IPen? pioroSerii;
    StreamGeometry? geoSerii;
    StreamGeometryContext? kontekstSerii;
    List<WysokoscWskazana>? _wysokosciSnapu;



    const double ProgRoznicyWysokosci = 0.001;
    const double ProgTegoSamegoPunktu = 0.001;

    string? _cyklGmlId;
    WorkFeature? _cyklFigura;
    ObiektRys? _cyklRef;
    List<Trafienie>? _cyklKandydaci;
    const double PromienPrzecieciaPx = 15;

    string? _rasterKlucz;
    double _rasterProporcja;
    Bitmap? _rasterPodglad;
    bool _rasterNaPunkty;
    readonly Dictionary<string, Bitmap> _obrazyPamiec = [];

    WorkFeature? _rasterZmieniana;

    readonly List<WorkFeature> _przesuwaneFig = [];
    WarstwaRobocza? _przesuwaneFigW;
    Wspolrzedna? _przesunOdniesienie;

    WorkFeature? _opisFig;
    WarstwaRobocza? _opisFigW;
    Wspolrzedna? _opisPrzes0;   // przesunięcie w chwili rozpoczęcia przebiegu
    double? _opisKat0;
    bool _opisZapamietany;
    RolaOpisu? _opisRola;

    const double KrokPrzesuniecia = 0.5;
    const double MinKadrM = 20;
    ObiektGml? _ostatniWskazany;

    readonly List<List<List<Wspolrzedna>>> _rysCzesci = [];
    readonly List<List<Wspolrzedna>> _rysPierscienie = [];

    GranicaWspolna? _granica;
    List<GranicaWspolna.PunktGranicy>? _lancuch;
    BuforGeometrii? _buforA, _buforB;
    int _pktGranicy;
    string? _gmlPrzedGranica;
    ZakresEdycji? _zakresEdycji;
    List<bool>? _bialy;
    /// <summary>
    /// GML ids of objects currently taking part in a shared-boundary edit.
    /// </summary>
    readonly HashSet<string> _wEdycjiGranicy = [];
    bool _markowanieSprzedGranicy;
    ObiektGml? _kontGml;
    readonly List<Wspolrzedna> _kontNowe = [];

    public event Action<string>? Status;
    public event Action<ObiektGml, Point>? Wybrano;
    public event Action<ObiektGml, Point>? ZadanoMenu;
    public event Action<Point>? ZadanoMenuMapy;
    public event Action<Wspolrzedna, double, double?>? Kursor;
    public event Action<double>? SkalaZmieniona;
    public event Action<WynikPomiaru>? PomiarGotowy;
    public event Action<double, double, double>? DomiarGotowy;
    public event Action<string, double, double?>? BiegunowyGotowy;
    public event Action<double, double, double, double>? ProstokatWydrukuGotowy;
    public event Action<double, double, double, double>? ProstokatBlokuGotowy;
    public event Action<Wspolrzedna, double>? ArkuszWydrukuGotowy;
    public event Action<double>? ArkuszObrotZmieniony;
    public event Action<Wspolrzedna, Wspolrzedna>? KierunekPodzialuGotowy;
    public event Action<Wspolrzedna, Wspolrzedna>? OdcinekDoPodzialu;
    // Wskazania jednorazowe dla zaczerpnięcia współrzędnych z obiektów.
    public event Action<CelBazy, IReadOnlyList<Wspolrzedna>>? PunktyBazyWskazane;
    public event Action? TrybEtykietyZakonczony;
    public event Action<double, double, double, double>? ZakresOpracowaniaGotowy;
    public event Action? ZakresOpracowaniaPorzucony;


    /// <summary>
    /// Raised for a context menu on a work feature, carrying its layer and the pointer position.
    /// </summary>
    public event Action<WarstwaRobocza, WorkFeature, Point>? ZadanoMenuFigura;
}
