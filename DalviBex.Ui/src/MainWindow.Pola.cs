/*
 * Declares the fields the main window shares across its partial files: layout controls, the
 * current project's state, open sub-windows, map-tool state and print options. The project code
 * reads and writes these fields together. _projektAktywny and _tylkoPodglad choose between no
 * project, a read-only preview and an editable project. _sciezkaProjektu stays null until the
 * project has a file. The three attachment collections hold attachment changes that are not yet
 * written to that file.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using DalviBex.Rdzen;
using static DalviBex.Rdzen.RendererSvg;

namespace DalviBex.Ui;

/// <summary>Pola okna głównego: kontrolki układu (<see cref="MainWindow"/>.Uklad) i stan projektu.</summary>
public partial class MainWindow
{
    // ---------- kontrolki układu ----------

    private readonly MapView _mapa;
    private readonly TextBlock _status;
    private readonly MenuItem _miDodaj, _miZapisz, _miZapiszJako, _miCofnij, _miPonow, _miExpAll;
    private readonly Button _btnCofnij, _btnPonow, _btnWms, _btnDaneWlasne;
    private readonly Control _sepCofnij;
    private readonly Button? _btnGml;
    /// <summary>„Zrób z tego projekt” — widoczny tylko przy podglądzie.</summary>
    private readonly Button? _btnZrobProjekt;
    private readonly ToggleButton _tgEGiB, _tgGESUT, _tgBDOT;

    // ---------- projekt i katalogi ----------

    private ObszarRoboczy _obszar = new();
    private ObiektGml? _aktywny;
    /// <summary>
    /// True only for a read-only GML preview; while it is set, saving, recovery copies and discard
    /// prompts are all skipped.
    /// </summary>
    private bool _tylkoPodglad;
    private bool _projektAktywny;
    /// <summary>
    /// Null for a project without a file and during a preview; the open marker always follows this
    /// path.
    /// </summary>
    private string? _sciezkaProjektu;
    private readonly KatalogGeometrii _katGeometrii = new();
    private KatalogMapy? _katMapy;
    private readonly KatalogRelacji _katRelacji = new();
    private KatalogWarstw? _katWarstw;
    /// <summary>Źródła WFS mapy zasadniczej (osnowy, granice) — menu „Osnowy i granice”.</summary>
    private readonly KatalogMapyZasadniczej _katMapaZas = new();
    private readonly DaneReferencyjne _referencyjne = new();
    private readonly SchematAtrybutow _schematAtr = SchematAtrybutow.Wbudowany;
    /// <summary>Kod obiektu GML, który właśnie powstaje.</summary>
    private ObiektMapy? _schematTworzonego;
    private string? _plikSymbologii;
    private string? _plikWarstw;
    /// <summary>
    /// Must be assigned before first use; when _operatZProjektu is false, saving stamps the
    /// registered number and company into it.
    /// </summary>
    private OpcjeOperatu _opcjeOperatu = null!;
    private bool _operatZProjektu;
    /// <summary>
    /// Keys are attachment entry names, compared without regard to case; each description carries
    /// the role and size.
    /// </summary>
    private readonly Dictionary<string, Projekt.OpisZalacznika> _opisyZalacznikow = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Attachment bytes held in memory until the next save writes them; cleared after a successful
    /// save and when the project is closed.
    /// </summary>
    private readonly Dictionary<string, byte[]> _przejeteZalaczniki = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names to leave out of the project file at the next save; a name is only recorded when the
    /// project already has a file.
    /// </summary>
    private readonly HashSet<string> _usunieteZalaczniki = new(StringComparer.OrdinalIgnoreCase);
    private bool _zakresUzgodniony;
    /// <summary>
    /// Set while a project is being read; the recovery-copy timer does nothing while it is set.
    /// </summary>
    private bool _wczytywanieProjektu;
    private bool _atrybutyPracyZmienione;
    /// <summary>Pierścienie granicy powiatu projektu; null — zakres przyjmowany bez tej kontroli.</summary>
    private IReadOnlyList<IReadOnlyList<Wspolrzedna>>? _granicaPowiatu;
    private bool _jestNowszeWydanie;

    // ---------- okna i tryby pracy ----------

    private OknoAtrybutow? _okno;
    private OknoFigura? _oknoFig;
    private OknoKreatorWydruku? _oknoKreatora;
    /// <summary>Migawka etykiet do cofania przesunięcia/obrotu.</summary>
    private MigawkaFragmentow? _migEtyk;
    private Action<Wspolrzedna, double>? _handlerArkusza;
    private Action<double>? _handlerObrotuArkusza;
    private Action<Wspolrzedna, Wspolrzedna>? _handlerKierunku;
    private Action? _wznowPodzial;
    private List<string>? _numeryPodzialu;
    private (double W, double H, double X, double Y)? _ostatniZwykly;
    private (double W, double H, double X, double Y)? _przedMaksymalizacja;
    private double _ostatniBokProstokata;
    private double _ostatniePrzedluzenie;
    private double _ostatnieOdsuniecie;
    private readonly Dictionary<string, List<ArkuszPodkladu>> _wmsKreatora = new(StringComparer.Ordinal);
    private readonly HashSet<string> _wmsKreatoraWToku = new(StringComparer.Ordinal);
    private bool _wmsWlaczone;
    private bool _daneWlasneWl = true;
    private bool _belkaZWyborem;
    private bool _sekcjaWrociSama;

    // ---------- wydruk ----------

    private Action? _poZamknieciuDokumentow;
    private SekcjaOperatu? _wydrukDoSekcji;
    private bool _wydrukNaCzarno;
    private Dictionary<string, uint>? _wyjatkiKoloruBloku;
    private Dictionary<WorkFeature, uint>? _koloryFigurNaWydruk;
    private (List<ObiektGml> Usuniete, Dictionary<string, uint> Kolor, HashSet<string> Id, string Warstwa)? _wykresloneNaWydruk;
    private (List<ObiektGml>, uint)? _przekreslicNaWydruku;
    private string? _katalogWydruku;
}
