/*
 * Renders a 3D view of building solids, flat map layers and terrain as an Avalonia control, with
 * an orbit camera driven by mouse, wheel and keyboard. Ustaw loads a WynikBryl, caches each
 * solid's centre and E/N bounding box, and indexes solids in a 40 m grid. Render builds one Kamera
 * snapshot per frame, then paints back to front: terrain or flat ground, enabled layers, solids
 * via Zwiedz with small items woven between their faces, and finally the compass. Hit testing runs
 * the same Zwiedz pass, so picking follows painting order. Projection writes into shared scratch
 * lists (_cam, _cam2, _pkt, _pkt2), so each caller must use the projected points before the next
 * projection into the same list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using DalviBex.Rdzen;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalviBex.Ui;

/// <summary>
/// Podgląd trójwymiarowy w rzucie perspektywicznym (kamera: azymut + nachylenie + centrum orbity) lub
/// rzucie równoległym (to samo sterowanie kamerą). Rysowanie malarskie: podłoże albo siatka terenu,
/// warstwy płaskie z obrysami i podpisami, bryły budynków od najdalszej po najbliższą, a elementy małe
/// (schody, drzewa) wplatane między bryły według głębi i sąsiedztwa budynku; na wierzchu kompas.
/// </summary>
internal sealed class Widok3DPlotno : Control
{
    private const double Fov = Math.PI / 4;                 // 45° w pionie
    /// <summary>
    /// tan(22.5°) ≈ 0.414. It sets both the perspective focal length and the parallel-projection
    /// scale, so the two modes agree at the orbit distance.
    /// </summary>
    private static readonly double TgPolFov = Math.Tan(Fov / 2);
    /// <summary>
    /// Only perspective mode clips at this depth; parallel projection ignores depth entirely.
    /// </summary>
    private const double Blisko = 0.3;                      // m; płaszczyzna przycinania bliskiego
    /// <summary>
    /// Tilt stays below 90° because ZbudujKamere divides by the horizontal length of the view
    /// direction, which is cos(tilt) and would be zero when looking straight down.
    /// </summary>
    private const double MaxNachylenie = 89.5 * Math.PI / 180;
    /// <summary>
    /// A positive minimum tilt keeps the eye above the orbit point.
    /// </summary>
    private const double MinNachylenie = 4 * Math.PI / 180;

    /// <summary>
    /// Shared static brushes and pens, created once and used by every instance.
    /// </summary>
    private static readonly IBrush TloBrush = new SolidColorBrush(Color.FromRgb(214, 224, 234));
    private static readonly IBrush PodlozeBrush = new SolidColorBrush(Color.FromRgb(238, 238, 232));
    private static readonly IPen Pioro = new Pen(new SolidColorBrush(Color.FromArgb(120, 50, 50, 55)), 0.7);
    private static readonly IPen PioroWybrana = new Pen(Brushes.DarkBlue, 1.8);
    private static readonly IBrush Szary = new SolidColorBrush(Color.FromRgb(90, 90, 90));
    private static readonly IBrush NumerDzialki = new SolidColorBrush(Color.FromRgb(120, 85, 20));
    private static readonly IBrush OpisInny = new SolidColorBrush(Color.FromRgb(50, 50, 50));

    // Kolory brył: 0 ściana, 1 dach, 2 ściana bez danych, 3 dach bez danych,
    // 4 ściana zaznaczona, 5 dach zaznaczony, 6 spód.
    private static readonly (byte, byte, byte)[] Kolory =
    {
        (226, 218, 204), (196, 112, 98), (196, 198, 204), (150, 154, 164), (150, 196, 245), (70, 140, 230), (120, 110, 100),
    };
    /// <summary>
    /// Unit vector toward the light: mostly upward, tilted west (negative E) and north. Its dot
    /// product with a unit normal gives a lighting term between -1 and 1.
    /// </summary>
    private static readonly (double, double, double) Swiatlo = Normalizuj(-0.5, 0.45, 0.74);

    /// <summary>
    /// Starts empty, so Render shows the "no objects" message until Ustaw is called.
    /// </summary>
    private WynikBryl _wynik = new();
    /// <summary>
    /// Per-solid caches indexed like _wynik.Bryly and rebuilt by Ustaw: the bounding-box centre and
    /// the min/max E and N over the outer rings of all faces.
    /// </summary>
    private double[] _srodekE = Array.Empty<double>();
    private double[] _srodekN = Array.Empty<double>();
    private double[] _bMinE = Array.Empty<double>();
    private double[] _bMaxE = Array.Empty<double>();
    private double[] _bMinN = Array.Empty<double>();
    private double[] _bMaxN = Array.Empty<double>();

    /// <summary>Budynki wg komórki siatki (40 m) – do wyszukania budynków w pobliżu elementu małego.</summary>
    private readonly Dictionary<(int, int), List<int>> _siatkaBudynkow = new();
    /// <summary>
    /// Grid cell size in metres. Resetuj also uses it as the minimum camera distance.
    /// </summary>
    private const double KomorkaBudynkow = 40;
    /// <summary>
    /// Each building is registered in every cell touched by its box grown by this margin, so
    /// looking up the single cell of a point finds every building whose box is within 30 m of it.
    /// </summary>
    private const double ZasiegSasiedztwa = 30;

    /// <summary>
    /// Compared by reference in Render, so it must be one of the objects in the current
    /// _wynik.Bryly.
    /// </summary>
    private BrylaBudynku? _wybrana;                        // bryła podświetlana na ekranie
    private double _celE, _celN, _celZ;                    // punkt, wokół którego obraca się kamera
    /// <summary>
    /// Azimuth π puts the eye south of the target, because the eye's north offset is cos(azimuth) ×
    /// distance = -distance.
    /// </summary>
    private double _azymut = Math.PI, _nachylenie = 35 * Math.PI / 180, _odleglosc = 200;
    private bool _perspektywa = true;
    /// <summary>
    /// Scratch buffers reused by every projection to avoid allocating per face. _cam holds
    /// camera-space points and _cam2 holds them after near-plane clipping.
    /// </summary>
    private readonly List<(double X, double Y, double Z)> _cam = new();
    private readonly List<(double X, double Y, double Z)> _cam2 = new();
    /// <summary>
    /// _pkt receives outer rings and single polygons; _pkt2 receives holes, so the outer ring in
    /// _pkt survives while holes are projected.
    /// </summary>
    private readonly List<Point> _pkt = new();
    private readonly List<Point> _pkt2 = new();
    /// <summary>
    /// Visible faces of the solid currently being drawn, keyed by depth. Cleared for each solid in
    /// Zwiedz.
    /// </summary>
    private readonly List<(double Srodek, Sciana3 Sc)> _widoczne = new();

    /// <summary>
    /// Drag state: _start is where the button went down, _ostatni is the previous pointer position,
    /// and _przeciagnieto records that the 4 px drag threshold was passed.
    /// </summary>
    private Tryb _tryb = Tryb.Brak;
    private Point _start, _ostatni;
    private bool _przeciagnieto;

    /// <summary>
    /// Caches keyed by ARGB, by (ARGB, thickness) and by palette index × 100 + brightness level.
    /// Entries are added on first use and kept for later frames.
    /// </summary>
    private readonly Dictionary<uint, IBrush> _pedzleArgb = new();
    private readonly Dictionary<(uint, double), IPen> _pioraArgb = new();
    private readonly Dictionary<int, IBrush> _pedzle = new();
    private bool _pokazBudynki = true;
    private bool _pokazOpisy = true;
    private bool _wypelnienieDzialek = true;

    /// <summary>
    /// Reused for every terrain cell so the inner loop of RysujTeren does not allocate vertex
    /// arrays.
    /// </summary>
    private readonly Wierzcholek3[] _naroznik = new Wierzcholek3[4];   // bufor roboczy: 4 wierzchołki oczka siatki terenu
    /// <summary>
    /// Eight entries; RysujTeren picks one by where the cell's mean height falls between the grid
    /// minimum and maximum.
    /// </summary>
    private static readonly (int, int, int)[] BarwyTerenu =            // paleta terenu od najniższego do najwyższego punktu siatki
    {
        (214, 228, 200), (218, 230, 200), (222, 230, 200), (226, 230, 198), (230, 229, 196), (233, 226, 194), (235, 223, 192), (236, 219, 190),
    };
    /// <summary>
    /// Compared ordinally. UstawWlaczone replaces this reference, so later UstawWarstwe calls
    /// modify the set the caller passed in.
    /// </summary>
    private HashSet<string> _wlaczone = new(StringComparer.Ordinal);   // klasy warstw rysowanych w trójwymiarze
    private double _wysokoscLiterM = 0.3;                              // wysokość wielkich liter opisów na obrysach, w metrach terenu
    /// <summary>
    /// Keyed by label text; filled by SzerokoscEm.
    /// </summary>
    private readonly Dictionary<string, double> _szerokoscEm = new();  // szerokość podpisu przy czcionce o wysokości 1 (bufor)
    /// <summary>
    /// Raised by UstawWybrana on every selection change, including a click on empty space, where
    /// the argument is null.
    /// </summary>
    public event Action<BrylaBudynku>? Wskazano;

    /// <summary>Wysokość wielkich liter opisów na obrysach warstw trójwymiarowych, w metrach terenu.</summary>
    public double WysokoscLiter
    {
        get => _wysokoscLiterM;
        set
        {
            // Clamped to 0.05–5 m, so for example 10 becomes 5. The view redraws because both
            // label layout and the minimum legible size depend on it.
            _wysokoscLiterM = Math.Clamp(value, 0.05, 5.0);
            InvalidateVisual();
        }
    }

    /// <summary>Wielkość czcionki odpowiadająca wysokości liter – wielka litera zajmuje 0,72 wielkości czcionki.</summary>
    private double EmM => _wysokoscLiterM / 0.72;

    /// <summary>Wypełnienie działek – wyłączone zostawia same obrysy.</summary>
    public bool WypelnienieDzialek
    {
        get => _wypelnienieDzialek;
        // The conditional fill of polygon layers is dropped when this is off (see RysujWarstwy).
        set { _wypelnienieDzialek = value; InvalidateVisual(); }
    }

    /// <summary>Widoczność budynków w podglądzie trójwymiarowym.</summary>
    public bool PokazBudynki
    {
        get => _pokazBudynki;
        // When off, Render skips Zwiedz entirely and Wskaz returns null.
        set { _pokazBudynki = value; InvalidateVisual(); }
    }

    /// <summary>Widoczność podpisów tekstowych na podglądzie.</summary>
    public bool PokazOpisy
    {
        get => _pokazOpisy;
        // Gates both the polygon-centre labels and the labels laid along lines.
        set { _pokazOpisy = value; InvalidateVisual(); }
    }

    /// <summary>Zestaw klas rysowanych w trójwymiarze.</summary>
    public void UstawWlaczone(HashSet<string> klasy)
    {
        // Keeps the caller's set by reference rather than copying it.
        _wlaczone = klasy;
        InvalidateVisual();
    }

    /// <summary>Włącza albo wyłącza rysowanie pojedynczej warstwy.</summary>
    public void UstawWarstwe(string klasa, bool wlaczona)
    {
        // Changes the current set in place; a class that is absent is simply not drawn.
        if (wlaczona) _wlaczone.Add(klasa); else _wlaczone.Remove(klasa);
        InvalidateVisual();
    }

    /// <summary>Rzut perspektywiczny (true) albo równoległy – w równoległym skala na ekranie jest stała na
    /// całym kadrze i odpowiada skali w punkcie orbity kamery.</summary>
    public bool Perspektywa
    {
        // Switching mode changes only the projection in Rzutuj and Ekran; azimuth, tilt and
        // distance stay the same.
        get => _perspektywa;
        set { _perspektywa = value; InvalidateVisual(); }
    }

    private static (double, double, double) Normalizuj(double e, double n, double z)
    {
        // A zero vector would give NaN. It is called only with the constant light direction.
        var dl = Math.Sqrt(e * e + n * n + z * z);
        return (e / dl, n / dl, z / dl);
    }

    /// <summary>
    /// Unpacks ARGB with alpha in the top byte; for example 0x80FF0000 gives alpha 128 and red 255.
    /// </summary>
    private static Color Kolor(uint argb) => Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    /// <summary>
    /// Returns a cached brush per ARGB value and creates one only the first time a colour is seen.
    /// </summary>
    private IBrush PedzelArgb(uint argb) => _pedzleArgb.TryGetValue(argb, out var p) ? p : _pedzleArgb[argb] = new SolidColorBrush(Kolor(argb));
    /// <summary>
    /// Pens are keyed by colour and thickness together, so the same colour at 0.6 px and 2 px are
    /// separate entries.
    /// </summary>
    private IPen PioroArgb(uint argb, double grubosc) => _pioraArgb.TryGetValue((argb, grubosc), out var p) ? p : _pioraArgb[(argb, grubosc)] =
        new Pen(new SolidColorBrush(Kolor(argb)), grubosc);

    public Widok3DPlotno()
    {
        // Clipping keeps projected geometry that falls outside the control from painting over
        // neighbours. Focusable lets OnKeyDown receive keys after a click.
        ClipToBounds = true;
        Focusable = true;
        // Kamera reads Bounds, so a resize must trigger a redraw with a new focal length and
        // centre.
        SizeChanged += (_, _) => InvalidateVisual();
    }

    /// <summary>Wczytuje wynik brył i buduje siatkę budynków; przy <paramref name="resetujKamere"/> ustawia kamerę
    /// na cały zasięg, w przeciwnym razie tylko dopasowuje wysokość punktu orbity do terenu.</summary>
    public void Ustaw(WynikBryl wynik, bool resetujKamere)
    {
        // Selection is cleared because it would refer to a solid from the previous result.
        _wynik = wynik;
        _wybrana = null;
        int n = wynik.Bryly.Count;
        _srodekE = new double[n]; _srodekN = new double[n];
        // All six arrays are sized to the new solid count, so indices match _wynik.Bryly.
        _bMinE = new double[n]; _bMaxE = new double[n]; _bMinN = new double[n]; _bMaxN = new double[n];
        _siatkaBudynkow.Clear();
        for (int i = 0; i < n; i++)
        {
            // Extremes start inverted. A solid with no outer-ring vertices keeps minE > maxE and
            // is skipped below; its centre becomes (MaxValue + MinValue) / 2 = 0.
            var minE = double.MaxValue; var maxE = double.MinValue; var minN = double.MaxValue; var maxN = double.MinValue;
            foreach (var sc in wynik.Bryly[i].Sciany)
                foreach (var w in sc.Pierscienie[0])
                {
                    if (w.E < minE) minE = w.E;
                    if (w.E > maxE) maxE = w.E;
                    if (w.N < minN) minN = w.N;
                    if (w.N > maxN) maxN = w.N;
                }
            _srodekE[i] = (minE + maxE) / 2; _srodekN[i] = (minN + maxN) / 2;
            _bMinE[i] = minE; _bMaxE[i] = maxE; _bMinN[i] = minN; _bMaxN[i] = maxN;
            if (minE > maxE) continue;
            // Cell range of the box grown by ZasiegSasiedztwa. Example: minE 95 and maxE 130 give
            // e0 = floor(65/40) = 1 and e1 = floor(160/40) = 4, so cells 1 to 4 along E.
            var e0 = (int)Math.Floor((minE - ZasiegSasiedztwa) / KomorkaBudynkow);
            var e1 = (int)Math.Floor((maxE + ZasiegSasiedztwa) / KomorkaBudynkow);
            var n0 = (int)Math.Floor((minN - ZasiegSasiedztwa) / KomorkaBudynkow);
            var n1 = (int)Math.Floor((maxN + ZasiegSasiedztwa) / KomorkaBudynkow);
            for (int e = e0; e <= e1; e++) for (int k = n0; k <= n1; k++)
            {
                // Creates the cell list on first use; a building is added once per cell.
                if (!_siatkaBudynkow.TryGetValue((e, k), out var lista)) _siatkaBudynkow[(e, k)] = lista = new();
                lista.Add(i);
            }
        }
        // Without a reset the camera keeps its E/N target, azimuth, tilt and distance, and only
        // the target height is moved onto the new terrain.
        if (resetujKamere) Resetuj();
        else if (wynik.Teren is not null) _celZ = ZTerenu(_celE, _celN);
        InvalidateVisual();
    }

    /// <summary>
    /// Height 0 when there is no terrain grid, which matches the flat ground plane drawn at Z = 0.
    /// </summary>
    private double ZTerenu(double e, double n) => _wynik.Teren?.Wysokosc(e, n) ?? 0;

    /// <summary>Ustawia kamerę domyślnie: od południa, nachylenie 35°, odległość mieszcząca cały zasięg brył.</summary>
    public void Resetuj()
    {
        // Same defaults as the field initialisers: from the south at 35°.
        _azymut = Math.PI; _nachylenie = 35 * Math.PI / 180;
        var o = _wynik.Zasieg;
        // With no extent the orbit point goes to the origin at 100 m.
        if (o.Pusta) { _celE = _celN = _celZ = 0; _odleglosc = 100; }
        else
        {
            // The extent stores northing in X and easting in Y, so E comes from the Y bounds and N
            // from the X bounds, as in RysujPodloze.
            _celE = (o.MinY + o.MaxY) / 2; _celN = (o.MinX + o.MaxX) / 2; _celZ = ZTerenu(_celE, _celN);
            // Distance at which half the larger side fills half the vertical view, plus 25% and a
            // 30 m margin. Example: a 200 m extent gives 100 / 0.414 × 1.25 + 30 ≈ 332 m; small
            // scenes are held at 40 m or more.
            var pol = Math.Max(o.MaxX - o.MinX, o.MaxY - o.MinY) / 2;
            _odleglosc = Math.Max(KomorkaBudynkow, pol / TgPolFov * 1.25 + ZasiegSasiedztwa);
        }
        InvalidateVisual();
    }

    public void ZGory()
    {
        // Looks down at the maximum tilt with north up; the distance and target stay unchanged.
        _azymut = Math.PI; _nachylenie = MaxNachylenie;
        InvalidateVisual();
    }

    /// <summary>
    /// Builds a fresh snapshot from the current fields and Bounds; nothing is cached between frames
    /// or events.
    /// </summary>
    private Kamera ZbudujKamere()
    {
        var k = new Kamera { Persp = _perspektywa, Szer = Bounds.Width, Wys = Bounds.Height };
        var cos = Math.Cos(_nachylenie); var sin = Math.Sin(_nachylenie);
        // D is the unit vector from the target toward the eye, with azimuth measured from north
        // toward east. At azimuth π and tilt 35°, D = (0, -0.819, 0.574), so the eye is south of
        // the target and above it.
        k.DE = cos * Math.Sin(_azymut); k.DN = cos * Math.Cos(_azymut); k.DZ = sin;
        k.EyeE = _celE + k.DE * _odleglosc; k.EyeN = _celN + k.DN * _odleglosc; k.EyeZ = _celZ + k.DZ * _odleglosc;
        // F is the viewing direction, from the eye toward the target.
        k.FE = -k.DE; k.FN = -k.DN; k.FZ = -k.DZ;
        var rOd = Math.Sqrt(k.FN * k.FN + k.FE * k.FE);     // prawa = poziomy kierunek prostopadły do osi widoku
        // The right vector is horizontal: F rotated a quarter turn clockwise in plan. Looking
        // north, F's horizontal part is (0, 1), giving R = (1, 0), i.e. east.
        k.RE = k.FN / rOd; k.RN = -k.FE / rOd;
        // U = R × F, worked out with R's vertical part equal to 0. It is perpendicular to both and
        // its Z component stays positive while the view points downward.
        k.UE = k.RN * k.FZ; k.UN = -k.RE * k.FZ; k.UZ = k.RE * k.FN - k.RN * k.FE;
        k.Cx = Bounds.Width / 2; k.Cy = Bounds.Height / 2;
        // Focal length in pixels for the vertical FOV. For a 600 px tall control: 300 / 0.414 ≈
        // 724 px.
        k.Ogniskowa = (Bounds.Height / 2) / TgPolFov;       // px
        // Example: distance 200 m and height 600 px give 300 / (200 × 0.414) ≈ 3.62 px per metre.
        k.Skala = (Bounds.Height / 2) / (_odleglosc * TgPolFov);   // px/m rzutu równoległego – jak w perspektywie w odległości punktu orbity
        return k;
    }

    /// <summary>Przycina wielokąt do płaszczyzny głębi Blisko w przestrzeni kamery i rzutuje wierzchołki na
    /// ekran; false, gdy wielokąt leży w całości za płaszczyzną.</summary>
    private bool Rzutuj(Wierzcholek3[] p, Kamera k, List<Point> wynik)
    {
        // Overwrites the shared _cam. Any earlier result left in the passed list is also lost.
        wynik.Clear(); _cam.Clear();
        bool pokazane = false, schowane = false;
        foreach (var w in p)
        {
            var ue = w.E - k.EyeE; var un = w.N - k.EyeN; var uz = w.Z - k.EyeZ;
            // Camera-space coordinates: x along R (right), y along U (up), z along F (depth in
            // front of the eye).
            var cx = ue * k.RE + un * k.RN; var cy = ue * k.UE + un * k.UN + uz * k.UZ; var cz = ue * k.FE + un * k.FN + uz * k.FZ;
            _cam.Add((cx, cy, cz));
            // Records whether some vertices lie in front of the near plane and some behind it, so
            // clipping runs only for mixed polygons.
            if (cz < Blisko) schowane = true; else pokazane = true;
        }
        var pkt = _cam;
        if (k.Persp)
        {
            // Only perspective needs depth handling; in parallel mode points behind the eye are
            // projected like any other.
            if (!pokazane) return false;    // figura cała za płaszczyzną
            if (schowane)
            {
                // Przycinanie Sutherland–Hodgman do płaszczyzny Blisko.
                _cam2.Clear();
                var m = _cam.Count;
                for (int i = 0; i < m; i++)
                {
                    var a = _cam[i]; var b = _cam[(i + 1) % m];
                    var naprzodA = a.Z >= Blisko; var naprzodB = b.Z >= Blisko;
                    if (naprzodA) _cam2.Add(a);
                    if (naprzodA != naprzodB)
                    {
                        var tBlisko = (Blisko - a.Z) / (b.Z - a.Z);
                        _cam2.Add((a.X + (b.X - a.X) * tBlisko, a.Y + (b.Y - a.Y) * tBlisko, Blisko));
                    }
                }
                // A triangle with two vertices behind the plane becomes a smaller triangle; fewer
                // than three points means nothing is left to fill.
                if (_cam2.Count < 3) return false;
                pkt = _cam2;
            }
        }
        foreach (var (x, y, z) in pkt)
        {
            if (k.Persp)
            {
                // After clipping every z is at least Blisko, so the division is bounded.
                var skala = k.Ogniskowa / z;
                // Screen Y grows downward, hence the minus on the up coordinate.
                wynik.Add(new Point(k.Cx + x * skala, k.Cy - y * skala));
            }
            else wynik.Add(new Point(k.Cx + x * k.Skala, k.Cy - y * k.Skala));
        }
        return true;
    }

    /// <summary>Wspólny przebieg rysowania i wskazywania budynków: bryły od najdalszej po najbliższą, a elementy
    /// małe przy budynku wplatane między jego ścianki; elementy bez budynku w pobliżu sortowane wraz z bryłami
    /// według własnej głębi. Wywołuje akcję dla każdej ścianki zwróconej do kamery.</summary>
    private void Zwiedz(Kamera k, Action<BrylaBudynku, Sciana3, List<Point>> akcja, List<MalyElement>? dodatkowe = null)
    {
        // Solids are ordered by the depth of their box centre at mid-height, one key per solid, so
        // faces of two overlapping solids are never interleaved.
        int n = _wynik.Bryly.Count;
        var kolejnosc = new List<(double D, int I)>(n + (dodatkowe?.Count ?? 0));
        for (int i = 0; i < n; i++)
        {
            var z = _wynik.Bryly[i].PodstawaZ + _wynik.Bryly[i].Wysokosc / 2;
            var d = (_srodekE[i] - k.EyeE) * k.FE + (_srodekN[i] - k.EyeN) * k.FN + (z - k.EyeZ) * k.FZ;
            kolejnosc.Add((d, i));
        }
        // Elementy małe przypisane do sąsiedniego budynku o podobnej głębi; pozostałe idą do wspólnej kolejności.
        Dictionary<int, List<MalyElement>> przyBudynku = null!;
        if (dodatkowe is not null)
        {
            for (int i = 0; i < dodatkowe.Count; i++)
            {
                int b = BudynekPrzyElemencie(dodatkowe[i], k);
                // An item with no building nearby goes into the shared order under a negative
                // index: item i becomes -(i + 1), so item 0 is -1 and never collides with solid 0.
                if (b < 0) { kolejnosc.Add((dodatkowe[i].D, -(i + 1))); continue; }
                przyBudynku ??= new();
                if (!przyBudynku.TryGetValue(b, out var lista)) przyBudynku[b] = lista = new();
                lista.Add(dodatkowe[i]);
            }
        }
        // Descending depth gives farthest first, the painter's order.
        kolejnosc.Sort((a, b) => b.D.CompareTo(a.D));
        foreach (var ob in kolejnosc)
        {
            var idx = ob.I;
            // Decodes the negative index back to the item and draws it with its own captured
            // context.
            if (idx < 0) { dodatkowe![-(idx + 1)].Rysuj(); continue; }
            var br = _wynik.Bryly[idx];
            _widoczne.Clear();
            foreach (var sc in br.Sciany)
            {
                var s = sc.Srodek;
                var ue = k.EyeE - s.E; var un = k.EyeN - s.N; var uz = k.EyeZ - s.Z;
                // w perspektywie wektor do oka · normalna; w rzucie równoległym kierunek kamery · normalna
                var przod = k.Persp ? ue * sc.Nx + un * sc.Ny + uz * sc.Nz : k.DE * sc.Nx + k.DN * sc.Ny + k.DZ * sc.Nz;
                if (przod <= 1e-9) continue;                        // odwrócona albo styczna – nie widać
                // ue/un/uz point from the face to the eye, so the sign is flipped to get depth
                // along F.
                var z = -(ue * k.FE + un * k.FN + uz * k.FZ);       // głębia wzdłuż osi kamery
                _widoczne.Add((z, sc));
            }
            // Ścianki bryły od najdalszej po najbliższą kamerze.
            _widoczne.Sort((a, b) => b.Srodek.CompareTo(a.Srodek));
            List<MalyElement>? mal = null;
            var pozycja = Array.Empty<int>();
            // Positions say before which face each item is drawn. The items are then ordered by
            // position, and farther first within equal positions.
            if (przyBudynku is not null && przyBudynku.TryGetValue(idx, out mal))
            {
                // Każdy element mały dostaje miejsce między ściankami, przed którym ma być narysowany.
                pozycja = new int[mal.Count];
                for (int m = 0; m < mal.Count; m++) pozycja[m] = PozycjaMalego(mal[m], _widoczne);
                // Sorting indices keeps mal and pozycja paired when both are rebuilt on the next
                // line.
                var kol = Enumerable.Range(0, mal.Count).OrderBy(m => pozycja[m]).ThenByDescending(m => mal[m].D).ToArray();
                mal = kol.Select(m => mal[m]).ToList(); pozycja = kol.Select(m => pozycja[m]).ToArray();
            }
            int nr = 0;
            // Runs one step past the last face so items whose position equals the face count are
            // drawn after the whole solid.
            for (int wid = 0; wid <= _widoczne.Count; wid++)
            {
                while (mal is not null && nr < mal.Count && pozycja[nr] <= wid) mal[nr++].Rysuj();
                if (wid == _widoczne.Count) break;
                var sc = _widoczne[wid].Sc;
                // Only the outer ring decides visibility and culling; holes are projected by the
                // action itself.
                var widac = Rzutuj(sc.Pierscienie[0], k, _pkt);
                if (!widac || PozaEkranem(_pkt, k)) continue;
                // akcja receives the shared _pkt and must use it before projecting anything else
                // into that list.
                akcja(br, sc, _pkt);
            }
        }
    }

    /// <summary>Indeks najbliższego budynku w zasięgu <c>ZasiegSasiedztwa</c> m od elementu, którego przedział głębi
    /// (z zapasem 2 m) obejmuje głębię elementu, albo -1.</summary>
    private int BudynekPrzyElemencie(MalyElement m, Kamera k)
    {
        // A single cell lookup is enough because Ustaw registered each building in all cells
        // within 30 m of its box.
        if (!_siatkaBudynkow.TryGetValue(((int)Math.Floor(m.E / KomorkaBudynkow), (int)Math.Floor(m.N / KomorkaBudynkow)), out var lista)) return -1;
        int najlepszy = -1; var najblizszy = double.MaxValue;
        foreach (var b in lista)
        {
            // Per-axis distance from the point to the box, zero inside. Example: box E 100–120 and
            // point E 125 give dx = 5.
            var dx = Math.Max(0, Math.Max(_bMinE[b] - m.E, m.E - _bMaxE[b]));
            var dy = Math.Max(0, Math.Max(_bMinN[b] - m.N, m.N - _bMaxN[b]));
            // Both axes must be within 30 m; among those, the nearest is chosen by squared
            // distance.
            if (dx > ZasiegSasiedztwa || dy > ZasiegSasiedztwa) continue;
            var br = _wynik.Bryly[b];
            var gMin = double.MaxValue; var gMax = double.MinValue;
            // The bits of r pick min or max for E, N and Z, giving all 8 box corners and so the
            // box's depth range along F.
            for (int r = 0; r < 8; r++)
            {
                var pe = (r & 1) == 0 ? _bMinE[b] : _bMaxE[b];
                var pn = (r & 2) == 0 ? _bMinN[b] : _bMaxN[b];
                var pz = (r & 4) == 0 ? br.PodstawaZ : br.PodstawaZ + br.Wysokosc;
                var gl = (pe - k.EyeE) * k.FE + (pn - k.EyeN) * k.FN + (pz - k.EyeZ) * k.FZ;
                if (gl < gMin) gMin = gl; if (gl > gMax) gMax = gl;
            }
            // The item must fall inside the building's depth range with 2 m of slack; otherwise
            // the building is not its neighbour for ordering.
            if (m.D < gMin - 2 || m.D > gMax + 2) continue;
            var d2 = dx * dx + dy * dy;
            if (d2 < najblizszy) { najblizszy = d2; najlepszy = b; }
        }
        return najlepszy;
    }

    /// <summary>Miejsce elementu małego w kolejności ścianek bryły: według głębi, ograniczone ściankami pionowymi,
    /// przed którymi (na zewnątrz) albo za którymi element leży.</summary>
    private static int PozycjaMalego(MalyElement m, List<(double D, Sciana3 Sc)> sciany)
    {
        int stoi = 0;
        while (stoi < sciany.Count && sciany[stoi].D > m.D) stoi++;
        int gora = -1; int dol = sciany.Count;
        for (int i = 0; i < sciany.Count; i++)
        {
            var sc = sciany[i].Sc;
            // Only vertical walls constrain the order; roofs and undersides are ordered by depth
            // alone.
            if (sc.Rodzaj != RodzajScianki.Sciana) continue;
            var s = sc.Srodek;
            // Signed horizontal distance of the item from the wall's plane along the wall normal;
            // positive means on the outer side.
            var f = (m.E - s.E) * sc.Nx + (m.N - s.N) * sc.Ny;
            if (f > 0.05) gora = Math.Max(gora, i);        // element przed ścianką – rysowany po niej
            else if (f < -0.05) dol = Math.Min(dol, i);    // element za ścianką – rysowany przed nią
        }
        if (gora >= dol) return stoi;                      // ograniczenia sprzeczne – decyduje głębia
        // Keeps the depth position inside the allowed window. Example: stoi = 0 with gora = 1 and
        // dol = 3 gives 2, drawing the item after the wall it stands in front of.
        return Math.Clamp(stoi, gora + 1, dol);
    }

    /// <summary>Czy rzut wielokąta leży całkowicie poza oknem.</summary>
    private static bool PozaEkranem(List<Point> p, Kamera k)
    {
        double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
        foreach (var pt in p)
        {
            if (pt.X < minX) minX = pt.X; if (pt.X > maxX) maxX = pt.X;
            if (pt.Y < minY) minY = pt.Y; if (pt.Y > maxY) maxY = pt.Y;
        }
        // Only a bounding-box test: a polygon whose box overlaps the window is kept even if its
        // shape misses it.
        return maxX < 0 || minX > k.Szer || maxY < 0 || minY > k.Wys;
    }

    public override void Render(DrawingContext ctx)
    {
        base.Render(ctx);
        var rozmiar = Bounds.Size;
        // The background is painted before the size check, so even a tiny control is cleared.
        ctx.DrawRectangle(TloBrush, null, new Rect(rozmiar));
        if (rozmiar.Width < 10 || rozmiar.Height < 10) return;
        // The message is shown only when there are no solids and no layers; terrain alone does not
        // count.
        if (_wynik.Bryly.Count == 0 && _wynik.Warstwy.Count == 0)
        {
            Tekst(ctx, "Brak budynków i innych obiektów w widocznym obszarze mapy (wczytaj bazę EGiB, GESUT lub BDOT500 i ustaw kadr).", new Point(20, 20), 14, Szary);
            return;
        }
        // One camera serves the whole frame, so every part is projected the same way.
        var k = ZbudujKamere();
        RysujPodloze(ctx, k);
        // Warstwy płaskie przed bryłami; elementy małe (schody, drzewa) zbierane do wplecenia między bryły.
        var maleElementy = new List<MalyElement>();
        RysujWarstwy(ctx, k, maleElementy);
        // With buildings hidden, small items are simply sorted by their own depth, farthest first,
        // and drawn without solids to interleave with.
        if (!_pokazBudynki)
        {
            maleElementy.Sort((a, b) => b.D.CompareTo(a.D));
            foreach (var m in maleElementy) m.Rysuj();
            RysujKompas(ctx, k);
            return;
        }
        Zwiedz(k, (br, s, pkt) =>
        {
            bool wybrana = br == _wybrana;
            var geom = new StreamGeometry();
            using (var g = geom.Open())
            {
                // Even-odd filling turns the inner rings into holes whatever their winding.
                g.SetFillRule(FillRule.EvenOdd);                // pierścienie wewnętrzne są otworami
                DopiszPierscien(g, pkt);
                for (int i = 1; i < s.Pierscienie.Count; i++)
                    if (Rzutuj(s.Pierscienie[i], k, _pkt2)) DopiszPierscien(g, _pkt2);
            }
            // The selected solid gets a highlight palette entry and a thicker dark-blue outline.
            ctx.DrawGeometry(PedzelDla(br, s, wybrana), wybrana ? PioroWybrana : Pioro, geom);
        }, dodatkowe: maleElementy);
        RysujKompas(ctx, k);
    }

    private static void DopiszPierscien(StreamGeometryContext g, List<Point> p)
    {
        // Rings that lost all but one or two points after clipping are skipped, so no degenerate
        // figure is emitted.
        if (p.Count < 3) return;
        // The figure is filled and closed back to its first point.
        g.BeginFigure(p[0], true);
        for (int i = 1; i < p.Count; i++) g.LineTo(p[i]);
        g.EndFigure(true);
    }

    /// <summary>Siatka terenu, a bez niej płaskie podłoże obejmujące scenę z zapasem.</summary>
    private void RysujPodloze(DrawingContext ctx, Kamera k)
    {
        var teren = _wynik.Teren;
        // A terrain grid replaces the flat ground entirely.
        if (teren is not null)
        {
            RysujTeren(ctx, k, teren);
            return;
        }
        // Uses the scene extent, and the solids' extent when the scene extent is empty. X is
        // northing and Y is easting, as in Resetuj.
        var o = _wynik.ZasiegSceny.Pusta ? _wynik.Zasieg : _wynik.ZasiegSceny;
        if (o.Pusta) return;
        // Margin of 35% of the larger side, at least 40 m. Example: a 300 m side gives 105 m on
        // every edge.
        var zapas = Math.Max(40, 0.35 * Math.Max(o.MaxX - o.MinX, o.MaxY - o.MinY));
        var e0 = o.MinY - zapas; var e1 = o.MaxY + zapas;
        var n0 = o.MinX - zapas; var n1 = o.MaxX + zapas;
        // The ground is a single quad at Z = 0, matching ZTerenu without terrain.
        var rogi = new[] { new Wierzcholek3(e0, n0, 0), new Wierzcholek3(e1, n0, 0), new Wierzcholek3(e1, n1, 0), new Wierzcholek3(e0, n1, 0) };
        if (!Rzutuj(rogi, k, _pkt)) return;
        var geom = new StreamGeometry();
        using (var g = geom.Open()) DopiszPierscien(g, _pkt);
        ctx.DrawGeometry(PodlozeBrush, null, geom);
    }

    /// <summary>Oczka siatki terenu od najdalszych od kamery, cieniowane nachyleniem i barwione wysokością.</summary>
    private void RysujTeren(DrawingContext ctx, Kamera k, SiatkaTerenu s)
    {
        int nE = s.LiczbaE;
        int nN = s.LiczbaN;
        // Eye position in cell units, shifted by half a cell so distances are measured to cell
        // centres. Example: E0 = 0, Krok = 10 and eye E = 55 give ci = 5.
        var ci = (k.EyeE - s.E0) / s.Krok - 0.5;
        var cj = (k.EyeN - s.N0) / s.Krok - 0.5;
        // Columns and rows are each ordered farthest from the eye first, and rows form the outer
        // loop, so distant cells are painted before nearer ones.
        var kolumny = Enumerable.Range(0, nE - 1).OrderByDescending(x => Math.Abs(x - ci)).ToArray();
        var wiersze = Enumerable.Range(0, nN - 1).OrderByDescending(x => Math.Abs(x - cj)).ToArray();
        double zMin = double.MaxValue, zMax = double.MinValue;
        foreach (var z in s.Z)
        {
            if (z < zMin) zMin = z;
            if (z > zMax) zMax = z;
        }
        // The 1e-6 floor prevents division by zero when the terrain is perfectly flat.
        var zakres = Math.Max(1e-6, zMax - zMin);
        foreach (var j in wiersze)
        {
            foreach (var i in kolumny)
            {
                // Heights are stored row by row: index j × nE + i is row j (N) and column i (E).
                var z00 = s.Z[j * nE + i];
                var z10 = s.Z[j * nE + i + 1];
                var z01 = s.Z[(j + 1) * nE + i];
                var z11 = s.Z[(j + 1) * nE + i + 1];
                var e0 = s.E0 + i * s.Krok;
                var n0 = s.N0 + j * s.Krok;
                var e1 = e0 + s.Krok;
                var n1 = n0 + s.Krok;
                // Corners go around the cell in order (e0,n0), (e1,n0), (e1,n1), (e0,n1), so the
                // ring is a simple quad.
                _naroznik[0] = new Wierzcholek3(e0, n0, z00);
                _naroznik[1] = new Wierzcholek3(e1, n0, z10);
                _naroznik[2] = new Wierzcholek3(e1, n1, z11);
                _naroznik[3] = new Wierzcholek3(e0, n1, z01);
                if (!Rzutuj(_naroznik, k, _pkt) || PozaEkranem(_pkt, k)) continue;
                // Mean slopes from the cell's two opposite edges in each direction. The
                // unnormalised normal is (-dz/dE, -dz/dN, 1), which points upward.
                var dzdE = (z10 + z11 - (z00 + z01)) / (2 * s.Krok);
                var dzdN = (z01 + z11 - (z00 + z10)) / (2 * s.Krok);
                var dl = Math.Sqrt(dzdE * dzdE + dzdN * dzdN + 1);
                var nx = -dzdE / dl; var ny = -dzdN / dl; var nz = 1 / dl;
                // Lighting maps the light term to 0.64–1, so even cells facing away from the light
                // stay fairly bright.
                var jasnosc = Math.Clamp(0.64 + 0.36 * Math.Max(0, nx * Swiatlo.Item1 + ny * Swiatlo.Item2 + nz * Swiatlo.Item3), 0.3, 1);
                // Rounds to steps of 1/40. Example: 0.8137 × 40 = 32.55, which rounds to 33,
                // giving 0.825.
                jasnosc = Math.Round(jasnosc * 40) / 40;     // mniej odcieni – mniej pędzli w buforze
                // The 7.999 factor keeps the highest cell at index 7. Example: a mean height
                // halfway up gives 3.9995, i.e. index 3.
                var nrBarwy = Math.Clamp((int)(((z00 + z10 + z01 + z11) / 4 - zMin) / zakres * 7.999), 0, 7);
                var (r, g, b) = BarwyTerenu[nrBarwy];
                // Scales each channel by brightness, caps it at 255 and forces full alpha.
                var argb = 0xFF000000u | (uint)Math.Min(255, r * jasnosc) << 16 | (uint)Math.Min(255, g * jasnosc) << 8 | (uint)Math.Min(255, b * jasnosc);
                var geom = new StreamGeometry();
                using (var gctx = geom.Open()) DopiszPierscien(gctx, _pkt);
                // The outline uses the fill colour, so cell edges are not drawn in a contrasting
                // colour.
                ctx.DrawGeometry(PedzelArgb(argb), PioroArgb(argb, 0.6), geom);
            }
        }
    }

    /// <summary>Rysuje włączone warstwy płaskie: elementy z trójkątami (schody i drzewa odkładane do
    /// <paramref name="schodyDoZbioru"/>, by wpleść je między bryły), wielokąty z wypełnieniem i podpisem w środku,
    /// linie (z podpisami wzdłuż najdłuższych odcinków) oraz punkty; na końcu podpisy wielokątów.</summary>
    private void RysujWarstwy(DrawingContext ctx, Kamera k, List<MalyElement> schodyDoZbioru)
    {
        // Gdy widoczna jest warstwa wielokątów rangi 1 lub 2, warunkowe wypełnienia są pomijane.
        var budynki = false;
        // Computed once before drawing, so the answer does not depend on layer order.
        foreach (var w in _wynik.Warstwy)
        {
            var ranga = w.Styl.Ranga;
            if (ranga is 1 or 2 && _wlaczone.Contains(w.Klasa) && w.MaWielokaty) { budynki = true; break; }
        }
        // Polygon labels are collected and drawn after all layers, so later fills cannot cover
        // them.
        var opisy = new List<(string Tekst, Point Srodek, bool Dzialka)>();
        foreach (var w in _wynik.Warstwy)
        {
            if (!_wlaczone.Contains(w.Klasa)) continue;
            var st = w.Styl;
            var obrys = PioroArgb(st.Obrys, st.Grubosc);
            // Labels of this class use the brown NumerDzialki brush instead of dark grey.
            var jestDzialka = w.Klasa == "EGB_DzialkaEwidencyjna";
            foreach (var el in w.Elementy)
            {
                if (el.Trojkaty.Count > 0)
                {
                    // schody i drzewa rysowane razem z bryłami, pozostałe od razu
                    if (w.Klasa is "SCHODY" or "DRZEWO_L" or "DRZEWO_G")
                    {
                        // Depth of the item at mid-height, or 0.5 m above its centre when it has
                        // no height. This is the key Zwiedz and Render use to order it.
                        var dElem = (el.SrodekE - k.EyeE) * k.FE + (el.SrodekN - k.EyeN) * k.FN
                                  + (el.SrodekZ + (el.Wysokosc > 0 ? el.Wysokosc / 2 : 0.5) - k.EyeZ) * k.FZ;
                        // The closure captures ctx, k, el and st and runs later, inside Zwiedz or
                        // Render's fallback loop, within the same frame.
                        schodyDoZbioru.Add(new MalyElement(dElem, () => RysujPowierzchnie(ctx, k, el, st), el.SrodekE, el.SrodekN));
                    }
                    else RysujPowierzchnie(ctx, k, el, st);
                    // Triangle elements never also draw their polygon, line or point parts here.
                    continue;
                }
                if (el.Pierscienie.Count > 0)
                {
                    // An outer ring fully behind the near plane or off screen skips the fill and
                    // the label; lines and points below still run.
                    if (!Rzutuj(el.Pierscienie[0], k, _pkt) || PozaEkranem(_pkt, k)) continue;
                    // wielokąty mniejsze niż piksel pomija się
                    double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
                    foreach (var p in _pkt) { if (p.X < minX) minX = p.X; if (p.X > maxX) maxX = p.X; if (p.Y < minY) minY = p.Y; if (p.Y > maxY) maxY = p.Y; }
                    // Skipped only when both screen extents are under 1 px.
                    if (maxX - minX < 1 && maxY - minY < 1) continue;
                    uint? wyp = el.Wypelnienie ?? st.Wypelnienie;
                    // The element fill takes precedence over the style fill, but a conditional
                    // fill is removed when a rank 1 or 2 polygon layer is on, or when parcel fill
                    // is off.
                    if (st.WypelnienieWarunkowe && (budynki || !_wypelnienieDzialek)) wyp = null;
                    var geom = new StreamGeometry();
                    using (var g = geom.Open())
                    {
                        g.SetFillRule(FillRule.EvenOdd);
                        DopiszPierscien(g, _pkt);
                        for (int i = 1; i < el.Pierscienie.Count; i++)
                            if (Rzutuj(el.Pierscienie[i], k, _pkt2)) DopiszPierscien(g, _pkt2);
                    }
                    ctx.DrawGeometry(wyp is null ? null : PedzelArgb(wyp.Value), obrys, geom);
                    // Label must fit roughly: width over 8 px plus 6.5 px per character, and
                    // height over 14 px. Example: a 4-character label needs more than 34 px.
                    if (_pokazOpisy && el.Podpis.Length > 0 && st.Opisy && maxX - minX > 8 + 6.5 * el.Podpis.Length && maxY - minY > 14)
                    {
                        var oko = DoKamery(new Wierzcholek3(el.SrodekE, el.SrodekN, el.SrodekZ), k);
                        // The label anchor is the element's centre point, not the polygon's screen
                        // centre; in perspective it is dropped when that point is behind the near
                        // plane.
                        if (!k.Persp || oko.Z >= Blisko) opisy.Add((el.Podpis, Ekran(oko, k), jestDzialka));
                    }
                }
                // Label places are chosen once per element, before its segments are drawn.
                var miejsca = _pokazOpisy && st.Opisy && el.Podpis.Length > 0 && el.Linie.Count > 0 ? WybierzMiejscaOpisow(el) : null;
                for (int i = 0; i < el.Linie.Count; i++)
                {
                    var l = el.Linie[i];
                    for (int j = 0; j + 1 < l.Length; j++)
                    {
                        MiejsceOpisu? miejsce = null;
                        if (miejsca is not null) foreach (var mm in miejsca) if (mm.Linia == i && mm.Odc == j) { miejsce = mm; break; }
                        // When the label cannot be laid (too small or too close), the segment
                        // falls through to a plain line.
                        if (miejsce is { } mObj && RysujOdcinekZOpisem(ctx, k, l[j], l[j + 1], mObj, obrys, el.Podpis, st.Obrys)) continue;
                        if (RzutujOdcinek(l[j], l[j + 1], k, out var a, out var b)) ctx.DrawLine(obrys, a, b);
                    }
                }
                foreach (var p in el.Punkty)
                {
                    var oko = DoKamery(p, k);
                    // Points behind the near plane would project through a zero or negative depth,
                    // so they are skipped.
                    if (k.Persp && oko.Z < Blisko) continue;
                    // Points are fixed 3 px dots in the outline colour, whatever their distance.
                    ctx.DrawEllipse(PedzelArgb(st.Obrys), null, Ekran(oko, k), 3, 3);
                }
            }
        }
        foreach (var (tekst, srodek, dzialka) in opisy)
        {
            // Fixed 11 px text centred on the anchor, in screen space rather than lying on the
            // terrain.
            var lt = new FormattedText(tekst, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                Typeface.Default, 11, dzialka ? NumerDzialki : OpisInny);
            ctx.DrawText(lt, new Point(srodek.X - lt.Width / 2, srodek.Y - lt.Height / 2));
        }
    }

    /// <summary>Rysuje element z trójkątami: elementy z wysokością, które na ekranie są bardzo małe, jako kropkę
    /// (albo wcale), w przeciwnym razie trójkąty od najdalszego, z odrzuceniem odwróconych i cieniowaniem
    /// światłem; na końcu obrys pierścieni.</summary>
    private void RysujPowierzchnie(DrawingContext ctx, Kamera k, ElementPlaski el, StylWarstwy3D st)
    {
        // Falls back to a fixed default colour when the element has no fill.
        var kolorElementu = el.Wypelnienie ?? 0xFFB9A57Au;
        if (el.Wysokosc > 0)
        {
            // Elements with height are treated as a sphere at mid-height with radius 0.4 × height,
            // for culling and level of detail.
            var srod = DoKamery(new Wierzcholek3(el.SrodekE, el.SrodekN, el.SrodekZ + el.Wysokosc / 2), k);
            var promien = el.Wysokosc * 0.4;
            // Drawn nothing only when even the sphere's near edge is behind the eye.
            if (k.Persp && srod.Z < -promien) return;
            var ekran = Ekran(srod, k);
            // Example: height 10 m (radius 4 m) at depth 500 m with focal 724 px gives r ≈ 5.8 px,
            // so the full triangles are drawn. Max with Blisko keeps the divisor positive.
            var r = k.Persp ? promien * k.Ogniskowa / Math.Max(srod.Z, Blisko) : promien * k.Skala;
            if (ekran.X < -r || ekran.X > k.Szer + r || ekran.Y < -r || ekran.Y > k.Wys + r) return;
            // Under 1 px the element is not drawn; under 5 px it becomes a dot.
            if (r < 1) return;
            if (r < 5) { ctx.DrawEllipse(PedzelArgb(kolorElementu), null, ekran, Math.Max(1, r * 0.9), Math.Max(1, r * 0.9)); return; }
        }
        var trojkaty = new List<(double D, int I)>(el.Trojkaty.Count);
        for (int i = 0; i < el.Trojkaty.Count; i++)
        {
            var (a, b, c) = el.Trojkaty[i];
            var srod = ((a.E + b.E + c.E) / 3, (a.N + b.N + c.N) / 3, (a.Z + b.Z + c.Z) / 3);
            // Triangles are sorted by centroid depth along F, independently of the Zwiedz order.
            trojkaty.Add(((srod.Item1 - k.EyeE) * k.FE + (srod.Item2 - k.EyeN) * k.FN + (srod.Item3 - k.EyeZ) * k.FZ, i));
        }
        trojkaty.Sort((x, y) => y.D.CompareTo(x.D));
        var pioro = PioroArgb(st.Obrys, st.Grubosc);
        foreach (var (_, i) in trojkaty)
        {
            var (a, b, c) = el.Trojkaty[i];
            // Per-triangle colours are used only when there is exactly one per triangle; otherwise
            // every triangle gets the element colour.
            var kolor = el.KoloryTrojkatow.Count == el.Trojkaty.Count ? el.KoloryTrojkatow[i] : kolorElementu;
            var ux = b.E - a.E; var uy = b.N - a.N; var uz = b.Z - a.Z;
            var vx = c.E - a.E; var vy = c.N - a.N; var vz = c.Z - a.Z;
            // The cross product of the two edges gives the normal, so its side follows the vertex
            // order: counter-clockwise seen from outside faces outward.
            var cx = uy * vz - uz * vy; var cy = uz * vx - ux * vz; var cz = ux * vy - uy * vx;
            var dl = Math.Sqrt(cx * cx + cy * cy + cz * cz);
            if (dl < 1e-12) continue;                       // trójkąt zdegenerowany
            cx /= dl; cy /= dl; cz /= dl;
            // kierunek do oka: w perspektywie od środka trójkąta, w rzucie równoległym przeciwny do osi kamery
            var okoE = k.Persp ? k.EyeE - (a.E + b.E + c.E) / 3 : k.DE;
            var okoN = k.Persp ? k.EyeN - (a.N + b.N + c.N) / 3 : k.DN;
            var okoZ = k.Persp ? k.EyeZ - (a.Z + b.Z + c.Z) / 3 : k.DZ;
            // Back-face culling as in Zwiedz.
            if (cx * okoE + cy * okoN + cz * okoZ <= 1e-9) continue;   // odwrócony albo styczny – nie widać
            // Lighting 0.55–1; the colour's alpha is replaced by full opacity below.
            var oswietl = 0.55 + 0.45 * Math.Max(0, cx * Swiatlo.Item1 + cy * Swiatlo.Item2 + cz * Swiatlo.Item3);
            var r = (byte)Math.Min(255, ((kolor >> 16) & 0xFF) * oswietl);
            var g = (byte)Math.Min(255, ((kolor >> 8) & 0xFF) * oswietl);
            var bl = (byte)Math.Min(255, (kolor & 0xFF) * oswietl);
            var kolorTr = 0xFF000000u | (uint)r << 16 | (uint)g << 8 | bl;
            // A new three-vertex array is built per triangle because Rzutuj takes an array; the
            // projection lands in _pkt.
            if (!Rzutuj(new[] { a, b, c }, k, _pkt) || PozaEkranem(_pkt, k)) continue;
            var geom = new StreamGeometry();
            using (var gctx = geom.Open()) DopiszPierscien(gctx, _pkt);
            ctx.DrawGeometry(PedzelArgb(kolorTr), PioroArgb(kolorTr, 0.6), geom);
        }
        for (int w = 0; w < el.Pierscienie.Count; w++)      // obrys pierścieni
        {
            var p = el.Pierscienie[w];
            for (int i = 0; i < p.Length; i++)
                if (RzutujOdcinek(p[i], p[(i + 1) % p.Length], k, out var a, out var b)) ctx.DrawLine(pioro, a, b);
        }
    }

    /// <summary>Przelicza punkt 3D do przestrzeni kamery (bez przycinania).</summary>
    private static (double X, double Y, double Z) DoKamery(Wierzcholek3 w, Kamera k)
    {
        // Same camera transform as Rzutuj, without clipping or touching shared buffers.
        var ue = w.E - k.EyeE; var un = w.N - k.EyeN; var uz = w.Z - k.EyeZ;
        return (ue * k.RE + un * k.RN, ue * k.UE + un * k.UN + uz * k.UZ, ue * k.FE + un * k.FN + uz * k.FZ);
    }

    /// <summary>
    /// No clipping. In perspective, callers must make sure c.Z is at least Blisko before calling.
    /// </summary>
    private static Point Ekran((double X, double Y, double Z) c, Kamera k) => k.Persp
        ? new Point(k.Cx + c.X * k.Ogniskowa / c.Z, k.Cy - c.Y * k.Ogniskowa / c.Z)
        : new Point(k.Cx + c.X * k.Skala, k.Cy - c.Y * k.Skala);

    /// <summary>Rzutuje odcinek, w perspektywie przycinając go do płaszczyzny głębi Blisko; zwraca false, gdy
    /// cały odcinek leży za płaszczyzną.</summary>
    private static bool RzutujOdcinek(Wierzcholek3 a, Wierzcholek3 b, Kamera k, out Point pa, out Point pb)
    {
        // Outputs are defaulted so the method can return false without assigning them.
        pb = pa = default;
        var A = DoKamery(a, k);
        var B = DoKamery(b, k);
        if (k.Persp)
        {
            bool przedA = A.Z >= Blisko;
            bool przedB = B.Z >= Blisko;
            // In perspective, a segment fully behind the plane is dropped.
            if (!przedA && !przedB) return false;
            if (!przedA)
            {
                // Moves only the endpoint behind the plane onto it. Example: A.Z = 0.1 and B.Z =
                // 2.1 give t = 0.1.
                var t = (Blisko - A.Z) / (B.Z - A.Z);
                A = (A.X + (B.X - A.X) * t, A.Y + (B.Y - A.Y) * t, Blisko);
            }
            else if (!przedB)
            {
                var t = (Blisko - B.Z) / (A.Z - B.Z);
                B = (B.X + (A.X - B.X) * t, B.Y + (A.Y - B.Y) * t, Blisko);
            }
        }
        pa = Ekran(A, k); pb = Ekran(B, k);
        return true;
    }

    /// <summary>Szerokość podpisu przy czcionce o wielkości 1, mierzona raz i buforowana.</summary>
    private double SzerokoscEm(string tekst)
    {
        if (!_szerokoscEm.TryGetValue(tekst, out var szer))
        {
            // Measured at size 100 and divided by 100, giving the width per unit of font size.
            var ft = new FormattedText(tekst, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                Typeface.Default, 100, Brushes.Black);
            _szerokoscEm[tekst] = szer = ft.Width / 100;
        }
        return szer;
    }

    /// <summary>Do trzech najdłuższych odcinków linii, na których mieści się podpis z zapasem; gdy żaden
    /// nie spełnia warunku, najdłuższy, jeśli podpis mieści się na nim choć z małym zapasem.</summary>
    private List<MiejsceOpisu> WybierzMiejscaOpisow(ElementPlaski el)
    {
        // The gap in metres is the label width at the current letter size plus half an em of
        // margin. Example: letter height 0.3 m gives EmM ≈ 0.417, and a 3-em label needs about
        // 1.25 + 0.21 ≈ 1.46 m.
        var przerwa = SzerokoscEm(el.Podpis) * EmM + 0.5 * EmM;
        var odcinki = new List<(int Linia, int Odc, double Dl)>();
        for (int i = 0; i < el.Linie.Count; i++)
        {
            var l = el.Linie[i];
            for (int j = 0; j + 1 < l.Length; j++)
            {
                var de = l[j + 1].E - l[j].E;
                var dn = l[j + 1].N - l[j].N;
                // Lengths are horizontal only; height differences are ignored.
                odcinki.Add((i, j, Math.Sqrt(de * de + dn * dn)));
            }
        }
        // Longest first, so the loop below can stop at the first segment that is too short.
        odcinki.Sort((a, b) => b.Dl.CompareTo(a.Dl));
        var wynik = new List<MiejsceOpisu>();
        foreach (var o in odcinki)
        {
            if (wynik.Count >= 3) break;
            // A segment must be at least 1.6 × the gap, e.g. 2.33 m for a 1.46 m gap.
            if (o.Dl < przerwa * 1.6) break;
            wynik.Add(new MiejsceOpisu(o.Linia, o.Odc, przerwa));
        }
        // Fallback to the longest segment when it is at least 1.1 × the gap.
        if (wynik.Count == 0 && odcinki.Count > 0 && odcinki[0].Dl >= przerwa * 1.1)
            wynik.Add(new MiejsceOpisu(odcinki[0].Linia, odcinki[0].Odc, przerwa));
        return wynik;
    }

    /// <summary>Macierz kładąca tekst na płaszczyźnie poziomej w punkcie (e, n, z), z osią tekstu wzdłuż
    /// (exE, exN); false, gdy punkt jest za blisko kamery albo litery byłyby za małe.</summary>
    private bool UkladTekstuNaTerenie(Kamera k, double e, double n, double z, double exE, double exN, out Matrix m, out double rozmiarPx)
    {
        m = default;
        rozmiarPx = 0;
        // Projects the anchor and two points 0.5 m away: one along the text direction, one along
        // its left perpendicular (the text direction turned a quarter turn counter-clockwise).
        var o = DoKamery(new Wierzcholek3(e, n, z), k);
        var ox = DoKamery(new Wierzcholek3(e + exE * 0.5, n + exN * 0.5, z), k);
        var oy = DoKamery(new Wierzcholek3(e - exN * 0.5, n + exE * 0.5, z), k);
        // All three points must be in front of the near plane, or the screen axes would be
        // meaningless.
        if (k.Persp && (o.Z < Blisko || ox.Z < Blisko || oy.Z < Blisko)) return false;
        var p0 = Ekran(o, k);
        var px = Ekran(ox, k);
        var py = Ekran(oy, k);
        // Screen pixels per metre along the text axis and along the perpendicular axis.
        var xx = (px.X - p0.X) / 0.5; var xy = (px.Y - p0.Y) / 0.5;
        var yx = (py.X - p0.X) / 0.5; var yy = (py.Y - p0.Y) / 0.5;
        var skalaX = Math.Sqrt(xx * xx + xy * xy);
        var skalaY = Math.Sqrt(yx * yx + yy * yy);
        // Skips labels whose letters would be under 3.5 px. Example: 10 px/m × 0.3 m = 3 px gives
        // false.
        if (Math.Min(skalaX, skalaY) * _wysokoscLiterM < 3.5) return false;
        // The font is rasterised at an average pixel size clamped to 6–160 px, which keeps text
        // shaping readable.
        var rozmiar = Math.Clamp((skalaX + skalaY) / 2 * EmM, 6, 160);
        // s maps one font-size pixel back to metres; combined with the axes it maps text space
        // onto the terrain plane.
        var s = EmM / rozmiar;
        // Text Y grows downward, while the perpendicular axis points to the text's top, so the
        // second row is negated.
        m = new Matrix(xx * s, xy * s, -yx * s, -yy * s, p0.X, p0.Y);
        rozmiarPx = rozmiar;
        return true;
    }

    /// <summary>Rysuje odcinek z przerwą w środku i podpisem w przerwie; false, gdy podpisu nie da się
    /// położyć (wtedy odcinek rysuje wywołujący).</summary>
    private bool RysujOdcinekZOpisem(DrawingContext ctx, Kamera k, Wierzcholek3 a, Wierzcholek3 b, MiejsceOpisu m, IPen pioro, string tekst, uint kolor)
    {
        var de = b.E - a.E;
        var dn = b.N - a.N;
        var dl = Math.Sqrt(de * de + dn * dn);
        if (dl < 1e-6) return false;
        var kE = de / dl;
        var kN = dn / dl;
        // Turns the direction so it always has a positive E component, or points north when the
        // segment runs due north–south.
        if (kE < -1e-9 || (Math.Abs(kE) <= 1e-9 && kN < 0)) { kE = -kE; kN = -kN; }   // tekst nie do góry nogami
        var dz = b.Z - a.Z;
        var sE = a.E + de / 2;
        var sN = a.N + dn / 2;
        var sZ = a.Z + dz / 2;
        if (!UkladTekstuNaTerenie(k, sE, sN, sZ, kE, kN, out var macierz, out var rozmiarPx)) return false;
        // The gap is centred on the segment. Example: length 10 m and gap 2 m give t0 = 0.4 and t1
        // = 0.6.
        var t0 = (dl - m.Gap) / (2 * dl);
        var t1 = (dl + m.Gap) / (2 * dl);
        var p0 = new Wierzcholek3(a.E + de * t0, a.N + dn * t0, a.Z + dz * t0);
        var p1 = new Wierzcholek3(a.E + de * t1, a.N + dn * t1, a.Z + dz * t1);
        if (RzutujOdcinek(a, p0, k, out var x0, out var x1)) ctx.DrawLine(pioro, x0, x1);
        if (RzutujOdcinek(p1, b, k, out x0, out x1)) ctx.DrawLine(pioro, x0, x1);
        // Darkens each channel of the layer colour to 3/4 and forces full alpha.
        var ciemniejszy = 0xFF000000u | (((kolor >> 16) & 0xFFu) * 3u / 4u) << 16 | (((kolor >> 8) & 0xFFu) * 3u / 4u) << 8 | ((kolor & 0xFFu) * 3u / 4u);
        var ft = new FormattedText(tekst, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            Typeface.Default, rozmiarPx, PedzelArgb(ciemniejszy));
        // The transform is popped when the using block ends, so later drawing is unaffected.
        using (ctx.PushTransform(macierz))
        {
            // Centred on the segment's midpoint, which the matrix maps to the origin.
            ctx.DrawText(ft, new Point(-ft.Width / 2, -ft.Height / 2));
        }
        return true;
    }

    private void RysujKompas(DrawingContext ctx, Kamera k)
    {
        // Placed 40 px from the top-right corner.
        var srodek = new Point(k.Szer - 40, 40);
        ctx.DrawEllipse(new SolidColorBrush(Color.FromArgb(170, 255, 255, 255)), new Pen(Szary, 1), srodek, 24, 24);
        // Screen direction of north: its right component is RN, and its screen-down component is
        // minus its up component UN.
        var x = k.RN;
        var y = -k.UN;
        var dl = Math.Sqrt(x * x + y * y);
        // When north's projection is shorter than 0.05, the needle falls back to pointing straight
        // up.
        if (dl < 0.05) { x = 0; y = -1; dl = 1; }
        x /= dl;
        y /= dl;
        var koniec = new Point(srodek.X + x * 17, srodek.Y + y * 17);
        ctx.DrawLine(new Pen(Brushes.Firebrick, 2.2), srodek, koniec);
        // The N label goes beyond the needle tip, shifted above or below depending on whether the
        // needle points up or down.
        Tekst(ctx, "N", new Point(srodek.X + x * 17 - 4, srodek.Y + y * 17 - 8 + (y < 0 ? -6 : 6)), 11, Brushes.Firebrick);
    }

    private static void Tekst(DrawingContext ctx, string tekst, Point p, double rozmiar, IBrush pedzel)
    {
        var ft = new FormattedText(tekst, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            Typeface.Default, rozmiar, pedzel);
        ctx.DrawText(ft, p);
    }

    private IBrush PedzelDla(BrylaBudynku br, Sciana3 s, bool wybrana)
    {
        int nr;
        double jasnosc;
        if (s.Rodzaj == RodzajScianki.Dach)
        {
            // Roofs use one brightness from the light's vertical component: 0.6 + 0.4 × 0.74 ≈
            // 0.90.
            nr = wybrana ? 5 : br.BrakDanych ? 3 : 1;
            jasnosc = 0.6 + 0.4 * Swiatlo.Item3;
        }
        else if (s.Rodzaj == RodzajScianki.Spod)
        {
            nr = 6;
            jasnosc = 0.55;
        }
        else
        {
            nr = wybrana ? 4 : br.BrakDanych ? 2 : 0;
            // Walls are lit from the horizontal components only; walls facing away get the 0.6
            // floor.
            jasnosc = 0.6 + 0.4 * Math.Max(0, s.Nx * Swiatlo.Item1 + s.Ny * Swiatlo.Item2);
        }
        // Brightness is quantised to 32 levels, so the brush cache stays small.
        var stopien = Math.Clamp((int)Math.Round(jasnosc * 31), 0, 31);
        // Unique because the level is at most 31, e.g. selected roof at level 28 gives key 528.
        var klucz = nr * 100 + stopien;
        if (!_pedzle.TryGetValue(klucz, out var pedzel))
        {
            var (r, g, b) = Kolory[nr];
            var f = stopien / 31.0;
            // Scales the palette colour; the brush is fully opaque.
            pedzel = new SolidColorBrush(Color.FromRgb((byte)Math.Min(255, r * f), (byte)Math.Min(255, g * f), (byte)Math.Min(255, b * f)));
            _pedzle[klucz] = pedzel;
        }
        return pedzel;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Takes keyboard focus so OnKeyDown receives the camera keys.
        Focus();
        var punkt = e.GetCurrentPoint(this);
        _start = _ostatni = punkt.Position;
        _przeciagnieto = false;
        bool lewy = punkt.Properties.IsLeftButtonPressed;
        // Left rotates, Shift+left pans, right or middle pans; any other button returns without
        // capturing the pointer.
        if (lewy) _tryb = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? Tryb.Przesuwanie : Tryb.Obrot;
        else if (punkt.Properties.IsRightButtonPressed || punkt.Properties.IsMiddleButtonPressed) _tryb = Tryb.Przesuwanie;
        else return;
        e.Pointer.Capture(this);
        // The first press of a double-click has already set up rotation and capture; the second
        // press cancels both here.
        if (lewy && e.ClickCount >= 2)
        {
            // dwuklik: orbita wokół wskazanego budynku
            var br = Wskaz(punkt.Position);
            if (br is not null)
            {
                int i = _wynik.Bryly.IndexOf(br);
                // The orbit moves to the building's box centre at mid-height. Distance and angles
                // are kept, so the view jumps to it.
                _celE = _srodekE[i];
                _celN = _srodekN[i];
                _celZ = br.PodstawaZ + br.Wysokosc / 2;
                UstawWybrana(br);
            }
            _tryb = Tryb.Brak;
            e.Pointer.Capture(null);
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_tryb == Tryb.Brak) return;
        var p = e.GetPosition(this);
        var dx = p.X - _ostatni.X;
        var dy = p.Y - _ostatni.Y;
        _ostatni = p;
        // The camera does not move until the pointer has travelled more than 4 px (horizontal plus
        // vertical) from the press point; after that the flag stays set until the next press.
        if (Math.Abs(p.X - _start.X) + Math.Abs(p.Y - _start.Y) > 4) _przeciagnieto = true;
        if (!_przeciagnieto) return;
        if (_tryb == Tryb.Obrot)
        {
            // 0.008 rad per pixel: a 100 px drag turns about 46°. Azimuth is not wrapped.
            _azymut += dx * 0.008;
            // Tilt is clamped to 4–89.5°.
            _nachylenie = Math.Clamp(_nachylenie + dy * 0.006, MinNachylenie, MaxNachylenie);
        }
        else
        {
            var k = ZbudujKamere();
            // Metres per pixel at the orbit distance. Example: distance 200 m and height 600 px
            // give 2 × 200 × 0.414 / 600 ≈ 0.28 m.
            var mNaPx = 2 * _odleglosc * TgPolFov / Math.Max(1, Bounds.Height);
            var poz = Math.Sqrt(k.FE * k.FE + k.FN * k.FN);
            // Panning stays in the horizontal plane along the forward direction, with a north
            // fallback when the horizontal forward vector is too short to normalise.
            var przodE = poz > 1e-6 ? k.FE / poz : 0;
            var przodN = poz > 1e-6 ? k.FN / poz : 1;
            // Dragging right moves the target left, so the scene follows the cursor; dragging down
            // moves the target forward.
            _celE += -dx * mNaPx * k.RE + dy * mNaPx * przodE;
            _celN += -dx * mNaPx * k.RN + dy * mNaPx * przodN;
            // With terrain, the target height follows the ground under the new E/N.
            if (_wynik.Teren is not null) _celZ = ZTerenu(_celE, _celN);
        }
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        bool obrot = _tryb == Tryb.Obrot;
        if (_tryb != Tryb.Brak)
        {
            e.Pointer.Capture(null);
            _tryb = Tryb.Brak;
        }
        // A left click that never passed the drag threshold selects what it hit, or clears the
        // selection when it hit nothing.
        if (obrot && !_przeciagnieto && e.InitialPressMouseButton == MouseButton.Left)
            UstawWybrana(Wskaz(e.GetPosition(this)));
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // Wheel up zooms in by dividing the distance by 1.15; wheel down multiplies it by 1.15.
        var mnoznik = e.Delta.Y > 0 ? 1 / 1.15 : 1.15;
        // The distance is kept within 5–50 000 m.
        _odleglosc = Math.Clamp(_odleglosc * mnoznik, 5, 50000);
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        switch (e.Key)
        {
            case Key.Home:
                Resetuj();
                e.Handled = true;
                return;
            case Key.T:
                ZGory();
                e.Handled = true;
                return;
            case Key.P:
                Perspektywa = !Perspektywa;
                e.Handled = true;
                return;
            case Key.Add:
            case Key.OemPlus:
                // The same limits as the wheel, applied one-sided for each direction.
                _odleglosc = Math.Max(5, _odleglosc / 1.15);
                InvalidateVisual();
                e.Handled = true;
                return;
            case Key.Subtract:
            case Key.OemMinus:
                _odleglosc = Math.Min(50000, _odleglosc * 1.15);
                InvalidateVisual();
                e.Handled = true;
                return;
        }
    }

    /// <summary>Bryła, której widoczna ścianka zawiera punkt ekranu (najbliższa kamerze), albo null.</summary>
    private BrylaBudynku? Wskaz(Point p)
    {
        // Hidden buildings cannot be picked.
        if (!_pokazBudynki || _wynik.Bryly.Count == 0 || Bounds.Width < 10) return null;
        var k = ZbudujKamere();
        BrylaBudynku? trafiony = null;
        // Uses the same far-to-near traversal as painting, so the last containing face is the
        // frontmost drawn one. Small items are not passed, so they never block picking.
        Zwiedz(k, (br, s, pkt) =>
        {
            if (WielokatZawiera(pkt, p)) trafiony = br;
        });
        return trafiony;
    }

    private static bool WielokatZawiera(List<Point> w, Point p)
    {
        bool wewnatrz = false;
        // Even-odd ray casting: each edge crossing the horizontal line through p to the right of
        // it toggles the result.
        for (int i = 0, j = w.Count - 1; i < w.Count; j = i++)
        {
            // The division only happens when the endpoints lie on opposite sides of p.Y, so its
            // denominator is nonzero.
            if ((w[i].Y > p.Y) != (w[j].Y > p.Y)
                && p.X < (w[j].X - w[i].X) * (p.Y - w[i].Y) / (w[j].Y - w[i].Y) + w[i].X)
                wewnatrz = !wewnatrz;
        }
        return wewnatrz;
    }

    private void UstawWybrana(BrylaBudynku? b)
    {
        // Redraws to move the highlight before notifying listeners.
        _wybrana = b;
        InvalidateVisual();
        Wskazano?.Invoke(b!);
    }

    /// <summary>
    /// D is the depth used for ordering, Rysuj is the deferred draw call, and E/N locate the item
    /// for the neighbour lookup.
    /// </summary>
    private readonly record struct MalyElement(double D, Action Rysuj, double E, double N);

    /// <summary>
    /// Camera snapshot: eye position, D (toward the eye), F (forward), R (horizontal right), U
    /// (up), the screen centre, and the perspective focal length or parallel scale, all filled by
    /// ZbudujKamere.
    /// </summary>
    private sealed class Kamera
    {
        public double EyeE, EyeN, EyeZ;
        public double DE, DN, DZ;
        public double FE, FN, FZ;
        public double RE, RN;
        public double UE, UN, UZ;
        public double Ogniskowa;
        public double Skala;
        public double Cx, Cy;
        public bool Persp;
        public double Szer, Wys;
    }

    /// <summary>
    /// Gap is the label's gap length in metres, from WybierzMiejscaOpisow.
    /// </summary>
    private readonly record struct MiejsceOpisu(int Linia, int Odc, double Gap);

    /// <summary>
    /// Brak means no drag; the other two select rotation or panning in OnPointerMoved.
    /// </summary>
    private enum Tryb { Brak, Obrot, Przesuwanie }
}
