using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>Typy zagnieżdżone mapy: narzędzia, filtr treści, warstwy rysunku i wycieczka narzędzia.</summary>
public sealed partial class MapView : Panel
{
    /// <summary>Narzędzie (tryb) mapy — co robi kliknięcie i przeciągnięcie myszą.</summary>
    public enum Narzedzie
    {
        /// <summary>Bez narzędzia: kliknięcie wskazuje obiekt, przeciągnięcie przesuwa widok.</summary>
        Brak,
        /// <summary>Zwykły tryb przeglądania (jak <see cref="Brak"/>), domyślny po uruchomieniu.</summary>
        Pomiar,
        PomiarWsp,
        PomiarOdl,
        PomiarPrzyrosty,
        PomiarKat,
        PomiarBiegunowy,
        Domiary,
        BazaDomiaru,
        KierunekPodzialu,
        PodzialOdcinka,
        PodzialObszaru,
        PanWektor,
        ZoomProstokat,
        CentrujPunkt,
        ProstokatWydruku,
        ArkuszWydruku,
        BlokProstokat,
        ObwiedzProstakt,
        ObwiedzOkrag,
        ObwiedzElipsa,
        RysujTzwPunkt,
        RysujLinia,
        /// <summary>To samo co <see cref="RysujLinia"/> (druga nazwa używana przez okno główne).</summary>
        RysujLinie = RysujLinia,
        /// <summary>
        /// Counting resumes after the alias, so this value is RysujLinia + 1 and no value repeats.
        /// A switch cannot tell RysujLinie from RysujLinia.
        /// </summary>
        RysujPoligon,
        RysujLamana,
        Plyta,
        RysujMultipunkt,
        RysujProstokat,
        RysujOkrag,
        RysujEnklawe,
        RysujPolilinieKierunkowa,
        KontynuacjaGml,
        /// <summary>Tworzenie obiektu GML powierzchniowego.</summary>
        Figura,
        /// <summary>Dorysowanie otworu (enklawy) w tworzonym obiekcie GML.</summary>
        Otwor,
        /// <summary>Tworzenie obiektu GML liniowego.</summary>
        Liniowy,
        /// <summary>Kolejna część tworzonego obiektu GML liniowego.</summary>
        OtworLiniowy,
        PrzesunPunkt,
        PrzesunAktywnyPunkt,
        WstawPunktWObiekt,
        PrzesunEtykiete,
        ObrocZnak,
        EdycjaGranicy,
        GranicaPrzesun,
        GranicaWstaw,
        PrzesunietyPrzezPunkt,
        PrzesunFigure,
        PrzesunOpisFigury,
        WstawRaster,
    }

    /// <summary>Filtr treści mapy: wszystko albo tylko obiekty nowe / zmienione w tej pracy.</summary>
    public enum FiltrTresci
    {
        Wszystko,
        Nowe,
        Zmienione,
        NoweIZmienione,
    }

    /// <summary>Warstwa rysunku mapy: kontrolka bez obsługi myszy, rysowana podanym delegatem.</summary>
    private sealed class WarstwaRys : Control
    {
        private readonly Action<DrawingContext> _rysuj;

        public WarstwaRys(Action<DrawingContext> rysuj)
        {
            _rysuj = rysuj;
            // Mouse input passes through to the panel beneath.
            IsHitTestVisible = false;
            // Scale and offset transforms act from the top-left corner, matching the map's screen
            // coordinates.
            RenderTransformOrigin = RelativePoint.TopLeft;
        }

        public override void Render(DrawingContext context) => _rysuj(context);
    }

    /// <summary>
    /// Wycieczka: chwilowe narzędzie widoku albo pomiaru wzięte w trakcie rysowania;
    /// pamięta narzędzie szkicu, do którego mapa wraca.
    /// </summary>
    private sealed class Wycieczka(Narzedzie narzedzie)
    {
        public Narzedzie Narzedzie { get; } = narzedzie;
    }
}

/// <summary>Wynik pomiaru na mapie: wskazane punkty (z wysokościami), miary i opis dla paska stanu.</summary>
public sealed class WynikPomiaru
{
    public MapView.Narzedzie Narzedzie { get; init; }
    public IReadOnlyList<Wspolrzedna> Punkty { get; init; } = [];
    /// <summary>Wysokości wskazanych punktów (null — punkt bez wysokości).</summary>
    public IReadOnlyList<double?> Wysokosci { get; init; } = [];
    /// <summary>Długość łamanej przez wskazane punkty [m].</summary>
    public double? Odleglosc { get; init; }
    /// <summary>Przyrosty współrzędnych od pierwszego do ostatniego punktu [m].</summary>
    public double? DX { get; init; }
    public double? DY { get; init; }
    /// <summary>Różnica wysokości ostatniego i pierwszego punktu [m].</summary>
    public double? DH { get; init; }
    /// <summary>Kąt w środkowym punkcie pomiaru kąta [rad], mierzony od ramienia do pierwszego punktu w prawo.</summary>
    public double? Kat { get; init; }
    /// <summary>Azymut od pierwszego do drugiego punktu [rad].</summary>
    public double? Azymut { get; init; }
    public string Opis { get; init; } = "";
}

/// <summary>Wysokość wskazana w punkcie mapy: z obiektu (rzędna, punkt z H) albo z figury warstwy roboczej.</summary>
internal sealed record WysokoscWskazana(Wspolrzedna Punkt, double H, string Zrodlo);

/// <summary>Kafel podkładu WMS: obraz i jego zasięg w terenie.</summary>
internal sealed class KafelWms
{
    public required Bitmap Obraz { get; init; }
    public double MinN { get; init; }
    public double MaxN { get; init; }
    public double MinE { get; init; }
    public double MaxE { get; init; }
}

/// <summary>Raster figury warstwy roboczej wczytany z pliku: obraz, bajty pliku i zasięg w terenie.</summary>
internal sealed class KafelRastra
{
    public required string Sciezka { get; init; }
    public required byte[] Bajty { get; init; }
    public required Bitmap Obraz { get; init; }
    public Obwiednia Zakres { get; init; }
}

/// <summary>Rysunek zestawu referencyjnego: obiekty gotowe do rysowania, ich drzewo i pióro zestawu.</summary>
internal sealed class RysunekZestawu
{
    public required ZestawReferencyjny Zestaw { get; init; }
    public List<ObiektRys> Obiekty { get; } = [];
    public RDrzewo Drzewo { get; } = new();
    public List<OpisMapy> Opisy { get; set; } = [];
    /// <summary>Kolor zestawu, z którym zbudowano pióra.</summary>
    public uint Kolor { get; set; }
}

/// <summary>Opis mapy ułożony w terenie: blok tekstu, kolor i wysokość pisma w metrach terenu.</summary>
internal sealed class UkladOpisu
{
    public required OpisMapy Opis { get; init; }
    public required BlokTekstu Blok { get; init; }
    public Baza? Baza { get; init; }
    public uint Kolor { get; init; } = 0xFF000000;
    public double WysokoscM { get; init; }
}

/// <summary>Prostokąt tekstu w terenie (X północna, Y wschodnia), obrócony o kąt od osi E ku N.</summary>
internal sealed class BlokTekstu(Wspolrzedna srodek, double szerM, double wysM, double katRad)
{
    public Wspolrzedna Srodek { get; } = srodek;
    public double SzerM { get; } = szerM;
    public double WysM { get; } = wysM;
    public double KatRad { get; } = katRad;

    /// <summary>Narożniki w kolejności: lewy dolny, prawy dolny, prawy górny, lewy górny (w osiach tekstu).</summary>
    public Wspolrzedna[] Narozniki()
    {
        // X is northing and Y is easting. With KatRad at 0 the text runs east, so P(-u, -v) lies
        // west and south of the centre.
        double c = Math.Cos(KatRad), s = Math.Sin(KatRad), u = SzerM / 2, v = WysM / 2;
        // oś tekstu: (dE, dN) = (c, s); prostopadła: (-s, c)
        Wspolrzedna P(double a, double b) => new(Srodek.X + a * s + b * c, Srodek.Y + a * c - b * s);
        return [P(-u, -v), P(u, -v), P(u, v), P(-u, v)];
    }

    /// <summary>Punkt w osiach tekstu: (wzdłuż tekstu, w górę tekstu).</summary>
    private (double U, double V) Lokalnie(Wspolrzedna p)
    {
        double c = Math.Cos(KatRad), s = Math.Sin(KatRad), dn = p.X - Srodek.X, de = p.Y - Srodek.Y;
        // This is the inverse of P in Narozniki: it projects the offset onto the text axis and
        // onto its perpendicular.
        return (de * c + dn * s, -de * s + dn * c);
    }

    public bool Zawiera(Wspolrzedna p)
    {
        var (u, v) = Lokalnie(p);
        // Points on the edge count as inside.
        return Math.Abs(u) <= SzerM / 2 && Math.Abs(v) <= WysM / 2;
    }

    /// <summary>Czy bloki nachodzą na siebie (twierdzenie o osi rozdzielającej).</summary>
    public bool Koliduje(BlokTekstu inny)
    {
        var a = Narozniki();
        var b = inny.Narozniki();
        foreach (var blok in new[] { a, b })
            for (int i = 0; i < 2; i++)
            {
                double ox = blok[i + 1].X - blok[i].X, oy = blok[i + 1].Y - blok[i].Y;
                double amin = double.MaxValue, amax = double.MinValue, bmin = double.MaxValue, bmax = double.MinValue;
                foreach (var p in a) { double d = p.X * ox + p.Y * oy; amin = Math.Min(amin, d); amax = Math.Max(amax, d); }
                foreach (var p in b) { double d = p.X * ox + p.Y * oy; bmin = Math.Min(bmin, d); bmax = Math.Max(bmax, d); }
                // The comparison is strict, so blocks that only touch still collide.
                if (amax < bmin || bmax < amin) return false;
            }
        return true;
    }

    /// <summary>
    /// Części odcinka <paramref name="a"/>–<paramref name="b"/> leżące poza blokiem (do dwóch) wpisane do
    /// <paramref name="wynik"/>; zwraca ich liczbę.
    /// </summary>
    public int Poza(Wspolrzedna a, Wspolrzedna b, (Wspolrzedna, Wspolrzedna)[] wynik)
    {
        var (ua, va) = Lokalnie(a);
        var (ub, vb) = Lokalnie(b);
        // This is Liang–Barsky clipping in text axes, where [t0, t1] ends up as the part of the
        // segment inside the block.
        double t0 = 0, t1 = 1, du = ub - ua, dv = vb - va;
        bool Przytnij(double p, double q)
        {
            // The segment is parallel to this edge, so it is inside only if it lies on the inner
            // side.
            if (Math.Abs(p) < 1e-15) return q >= 0;
            double r = q / p;
            if (p < 0) { if (r > t1) return false; if (r > t0) t0 = r; }
            else { if (r < t0) return false; if (r < t1) t1 = r; }
            return true;
        }
        bool wnetrze = Przytnij(-du, ua + SzerM / 2) && Przytnij(du, SzerM / 2 - ua)
                       && Przytnij(-dv, va + WysM / 2) && Przytnij(dv, WysM / 2 - va);
        Wspolrzedna Na(double t) => new(a.X + t * (b.X - a.X), a.Y + t * (b.Y - a.Y));
        int n = 0;
        // A segment that misses the block is returned whole, and an empty wynik receives nothing.
        if (!wnetrze) { if (wynik.Length > 0) wynik[n++] = (a, b); return n; }
        // Pieces shorter than 1e-9 of the segment are dropped, so a segment lying fully inside
        // yields 0.
        if (t0 > 1e-9 && n < wynik.Length) wynik[n++] = (a, Na(t0));
        if (t1 < 1 - 1e-9 && n < wynik.Length) wynik[n++] = (Na(t1), b);
        return n;
    }
}

/// <summary>Kandydat wskazania myszą: obiekt bazy, figura warstwy roboczej albo obiekt zestawu referencyjnego.</summary>
internal sealed record Trafienie(double OdlegloscPx, ObiektRys? Rys = null, WarstwaRobocza? Warstwa = null,
    WorkFeature? Figura = null, ZestawReferencyjny? Zestaw = null);

/// <summary>
/// Drzewo prostokątów (R-drzewo budowane metodą STR przy pierwszym zapytaniu po zmianie):
/// elementy z obwiedniami N/E i wyszukiwanie tych, które przecinają prostokąt zapytania.
/// </summary>
internal class DrzewoProstokatow<T>
{
    private const int Pojemnosc = 16;

    private sealed class Wezel
    {
        /// <summary>
        /// The bounds start inverted, so the first Obejmij sets them.
        /// </summary>
        public double MinN = double.MaxValue, MaxN = double.MinValue, MinE = double.MaxValue, MaxE = double.MinValue;
        public List<Wezel>? Dzieci;
        public List<int>? Elementy;

        public void Obejmij(double a, double b, double c, double d)
        {
            if (a < MinN) MinN = a; if (b > MaxN) MaxN = b;
            if (c < MinE) MinE = c; if (d > MaxE) MaxE = d;
        }
    }

    private readonly List<(T Element, double MinN, double MaxN, double MinE, double MaxE)> _wpisy = [];
    private Wezel? _korzen;

    public int Count => _wpisy.Count;

    public IEnumerable<T> Wszystkie => _wpisy.Select(w => w.Element);

    public void Dodaj(T element, double minN, double maxN, double minE, double maxE)
    {
        _wpisy.Add((element, minN, maxN, minE, maxE));
        // Any change discards the tree, and the next search rebuilds it.
        _korzen = null;
    }

    public int Usun(Func<T, bool> warunek)
    {
        int n = _wpisy.RemoveAll(w => warunek(w.Element));
        // The tree is kept when nothing matched.
        if (n > 0) _korzen = null;
        return n;
    }

    public void Czysc()
    {
        _wpisy.Clear();
        _korzen = null;
    }

    /// <summary>Dopisuje do <paramref name="wynik"/> elementy, których obwiednia przecina prostokąt.</summary>
    public void Szukaj(double minN, double maxN, double minE, double maxE, List<T> wynik)
    {
        // An empty index would yield no level, and poziom[0] would then throw, so the tree is not
        // built.
        if (_wpisy.Count == 0) return;
        _korzen ??= Zbuduj();
        // The search uses an explicit stack instead of recursion.
        var stos = new Stack<Wezel>();
        stos.Push(_korzen);
        while (stos.Count > 0)
        {
            var w = stos.Pop();
            // A whole subtree is skipped when its box misses the query; touching edges count as a
            // hit.
            if (w.MaxN < minN || w.MinN > maxN || w.MaxE < minE || w.MinE > maxE) continue;
            if (w.Dzieci is { } dzieci) { foreach (var d in dzieci) stos.Push(d); continue; }
            foreach (var i in w.Elementy!)
            {
                var e = _wpisy[i];
                // A leaf box is the union of its entries, so each entry is tested on its own.
                if (e.MaxN < minN || e.MinN > maxN || e.MaxE < minE || e.MinE > maxE) continue;
                wynik.Add(e.Element);
            }
        }
    }

    private Wezel Zbuduj()
    {
        // liście: pasy wg E, w pasie porządek wg N
        var idx = Enumerable.Range(0, _wpisy.Count).ToList();
        var poziom = Pakuj(idx, i => (_wpisy[i].MinE + _wpisy[i].MaxE) / 2, i => (_wpisy[i].MinN + _wpisy[i].MaxN) / 2)
            .Select(grupa =>
            {
                var w = new Wezel { Elementy = grupa };
                foreach (var i in grupa) w.Obejmij(_wpisy[i].MinN, _wpisy[i].MaxN, _wpisy[i].MinE, _wpisy[i].MaxE);
                return w;
            }).ToList();
        // Each pass packs the nodes of the level below into groups of 16 until one root remains.
        // For example, 1000 entries give 63 leaves, then 4 nodes, then the root.
        while (poziom.Count > 1)
            poziom = Pakuj(poziom, w => (w.MinE + w.MaxE) / 2, w => (w.MinN + w.MaxN) / 2)
                .Select(grupa =>
                {
                    var w = new Wezel { Dzieci = grupa };
                    foreach (var d in grupa) w.Obejmij(d.MinN, d.MaxN, d.MinE, d.MaxE);
                    return w;
                }).ToList();
        return poziom[0];
    }

    private static List<List<TE>> Pakuj<TE>(List<TE> lista, Func<TE, double> e, Func<TE, double> n)
    {
        // This is sort-tile-recursive packing: ceil(n/16) groups laid out in about √groups strips
        // along E, each strip sorted by N and cut into groups of 16. For example, 1000 entries
        // give 63 groups and 8 strips of 128, with the last strip holding 104 entries in 7 groups.
        int liczbaGrup = (int)Math.Ceiling(lista.Count / (double)Pojemnosc);
        int pasow = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(liczbaGrup)));
        int naPas = pasow * Pojemnosc;
        var wynik = new List<List<TE>>();
        var poE = lista.OrderBy(e).ToList();
        for (int p = 0; p < poE.Count; p += naPas)
        {
            var pas = poE.Skip(p).Take(naPas).OrderBy(n).ToList();
            // The last group of a strip may hold fewer than 16 entries.
            for (int g = 0; g < pas.Count; g += Pojemnosc) wynik.Add(pas.Skip(g).Take(Pojemnosc).ToList());
        }
        return wynik;
    }
}

/// <summary>Drzewo obiektów bazy przygotowanych do rysowania (obwiednie z <see cref="ObiektRys"/>).</summary>
internal sealed class RDrzewo : DrzewoProstokatow<ObiektRys>
{
    public void Dodaj(ObiektRys r)
    {
        if (r.MinN > r.MaxN) return;   // obiekt bez geometrii
        Dodaj(r, r.MinN, r.MaxN, r.MinE, r.MaxE);
    }
}

/// <summary>Indeks figur warstw roboczych wg obwiedni ich wierzchołków.</summary>
internal sealed class IndeksFigur : DrzewoProstokatow<(WarstwaRobocza w, WorkFeature f)>
{
    public void Dodaj(WarstwaRobocza w, WorkFeature f)
    {
        // A figure without points keeps inverted bounds and is left out of the index.
        double minN = double.MaxValue, maxN = double.MinValue, minE = double.MaxValue, maxE = double.MinValue;
        foreach (var l in f.ListyPunktow())
            foreach (var p in l)
            {
                minN = Math.Min(minN, p.X); maxN = Math.Max(maxN, p.X);
                minE = Math.Min(minE, p.Y); maxE = Math.Max(maxE, p.Y);
            }
        if (minN > maxN) return;
        Dodaj((w, f), minN, maxN, minE, maxE);
    }
}

/// <summary>
/// Wspólna granica dwóch powierzchni GML: łańcuch wierzchołków obrysu pierwszej, które leżą (w tolerancji)
/// także w obrysie drugiej, z ich numerami w obu obrysach.
/// </summary>
internal sealed class GranicaWspolna
{
    /// <summary>Punkt granicy: współrzędne i indeksy wierzchołka w obrysach obu obiektów.</summary>
    public sealed record PunktGranicy(Wspolrzedna Punkt, int IndeksA, int IndeksB);

    public required ObiektGml A { get; init; }
    public required ObiektGml B { get; init; }
    public List<PunktGranicy> Punkty { get; } = [];

    /// <summary>Granica obiektów <paramref name="a"/> i <paramref name="b"/>; null, gdy nie mają co najmniej dwóch wspólnych wierzchołków.</summary>
    public static GranicaWspolna? Znajdz(ObiektGml a, ObiektGml b, double tolerancja = 0.005)
    {
        // Only the first ring of each object is compared, and other rings are ignored.
        var pa = ParserGeometrii.Pierscienie(a.Element).FirstOrDefault();
        var pb = ParserGeometrii.Pierscienie(b.Element).FirstOrDefault();
        if (pa is null || pb is null) return null;
        var g = new GranicaWspolna { A = a, B = b };
        // A closing vertex that repeats the first is left out, so it is not matched twice.
        int n = pa.Count > 1 && pa[0].Blisko(pa[^1], 1e-9) ? pa.Count - 1 : pa.Count;
        for (int i = 0; i < n; i++)
        {
            // The first vertex of B within tolerance is taken, so a closed ring of B maps its
            // start to index 0.
            int j = pb.FindIndex(q => q.Blisko(pa[i], tolerancja));
            if (j >= 0) g.Punkty.Add(new PunktGranicy(pa[i], i, j));
        }
        // A single shared vertex is not a border.
        return g.Punkty.Count >= 2 ? g : null;
    }
}

/// <summary>Kopia geometrii obiektu sprzed edycji — do przywrócenia przy porzuceniu zmian.</summary>
internal sealed class BuforGeometrii(ObiektGml obiekt)
{
    public ObiektGml Obiekt { get; } = obiekt;
    /// <summary>
    /// The XElement constructor makes a deep copy at construction, so later edits to the object's
    /// element do not reach it.
    /// </summary>
    public XElement Kopia { get; } = new(obiekt.Element);
}
