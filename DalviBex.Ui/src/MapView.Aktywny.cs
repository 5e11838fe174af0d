using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Obiekt aktywny (GML, figura albo obiekt referencyjny), jego punkt aktywny i nawigacja po wierzchołkach,
/// blok (zaznaczenie wielu obiektów) oraz cechy obiektu aktywnego, o które pyta okno główne.
/// </summary>
public sealed partial class MapView : Panel
{
    /// <summary>
    /// Identities of file-loaded objects whose first change the user has already approved, so the
    /// dialog is not shown for them again.
    /// </summary>
    readonly HashSet<Tozsamosc> _potwierdzoneZmiany = [];

    // ------------------------------------------------------------------ wierzchołki obiektu aktywnego

    /// <summary>Wierzchołki obiektu aktywnego (GML albo figury) po kolei, bez zamykającego powtórzenia pierścienia.</summary>
    private List<(Wspolrzedna Punkt, int Czesc, int Indeks)> WierzcholkiAktywnego()
    {
        var wynik = new List<(Wspolrzedna, int, int)>();
        // A selected figure takes precedence over a selected GML object.
        List<List<Wspolrzedna>>? czesci = _wybranaFig is { } f ? f.ListyPunktow()
            : _wybranyGmlId is { } id && RysObiektu(id) is { } r ? r.Czesci : null;
        if (czesci is null) return wynik;
        for (int c = 0; c < czesci.Count; c++)
        {
            var l = czesci[c];
            // The closing repeat is dropped only when there are more than 2 points and the first
            // and last lie within 1e-9. A ring of 5 points with last equal to first gives 4
            // vertices, while a 2-point line with equal ends keeps both.
            int n = l.Count > 2 && l[0].Blisko(l[^1], 1e-9) ? l.Count - 1 : l.Count;
            // Indices run across all parts in one flat list, and _aktywnyPkt indexes this list.
            for (int i = 0; i < n; i++) wynik.Add((l[i], c, i));
        }
        return wynik;
    }

    /// <summary>Punkt aktywny obiektu aktywnego; null, gdy go nie ma.</summary>
    public Wspolrzedna? AktywnyPunkt
    {
        get
        {
            var w = WierzcholkiAktywnego();
            // A stale index, for example after the geometry lost vertices, yields null instead of
            // throwing.
            return _aktywnyPkt >= 0 && _aktywnyPkt < w.Count ? w[_aktywnyPkt].Punkt : null;
        }
    }

    /// <summary>Wysokość w punkcie aktywnym: jego własna albo wskazana przez obiekt z wysokością w tym miejscu.</summary>
    public double? AktywnyPunktH => AktywnyPunkt is { } p ? p.H ?? WysokoscW(p) : null;

    public int AktywnyPunktNr => AktywnyPunkt is null ? -1 : _aktywnyPkt;

    public bool MaAktywnyPunkt => AktywnyPunkt is not null;

    /// <summary>Numer aktywnego wierzchołka figury aktywnej; null, gdy figury albo punktu nie ma.</summary>
    public int? AktywnyWierzcholek => _wybranaFig is not null && AktywnyPunkt is not null ? _aktywnyPkt : null;

    /// <summary>Wierzchołek następny po aktywnym (w obrębie tej samej części); null na końcu części.</summary>
    private Wspolrzedna? NastepnyWierzcholek()
    {
        var w = WierzcholkiAktywnego();
        if (_aktywnyPkt < 0 || _aktywnyPkt + 1 >= w.Count) return null;
        // Returns null when the next entry belongs to another part, so nothing steps across part
        // boundaries.
        return w[_aktywnyPkt + 1].Czesc == w[_aktywnyPkt].Czesc ? w[_aktywnyPkt + 1].Punkt : null;
    }

    /// <summary>Wysokość zapisana w obiekcie aktywnym (jego wierzchołek) albo w obiekcie lub figurze stojącej w punkcie (rzędna, punkt z H).</summary>
    private double? WysokoscW(Wspolrzedna p)
    {
        // Search window of ±0.005 in map units, i.e. a square 0.01 on a side around the point.
        const double tol = 0.005;
        if (WarstwyCzynne)
            foreach (var (_, f) in FiguryWProstokacie(p.X - tol, p.X + tol, p.Y - tol, p.Y + tol).ToList())
                foreach (var q in f.ListyPunktow().SelectMany(l => l))
                    if (q.Blisko(p, tol) && (q.H ?? (f.TypPunktowy ? f.H : null)) is double h) return h;
        var lista = new List<ObiektRys>();
        // The active object's own GML is checked first, so its vertex height wins over nearby
        // point objects.
        if (_wybranyGmlId is { } id && RysObiektu(id) is { } akt) lista.Add(akt);   // najpierw własny GML obiektu aktywnego
        _drzewoPkt.Szukaj(p.X - tol, p.X + tol, p.Y - tol, p.Y + tol, lista);
        foreach (var r in lista)
            foreach (var (wsp, z) in ParserGeometrii.CzesciWspolrzednych(r.O.Element).SelectMany(c => c.Punkty))
                if (wsp.Blisko(p, tol))
                {
                    // A z coordinate takes priority over attributes. The attributes are tried in
                    // this order, and a decimal comma is accepted: "123,45" gives 123.45.
                    if (z is double hz) return hz;
                    foreach (var nazwa in new[] { "rzednaGory", "rzedna", "wysokosc", "rzednaTerenu" })
                        if (double.TryParse(r.O.Atrybut(nazwa)?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                            return v;
                }
        // For lines and areas only the vertex's own z counts. Their attributes are not read.
        var linie = new List<ObiektRys>();        // wierzchołek innej linii albo obszaru: tylko jego własna wysokość
        _drzewoLin.Szukaj(p.X - tol, p.X + tol, p.Y - tol, p.Y + tol, linie);
        _drzewoWiel.Szukaj(p.X - tol, p.X + tol, p.Y - tol, p.Y + tol, linie);
        foreach (var r in linie)
            foreach (var (wsp, z) in ParserGeometrii.CzesciWspolrzednych(r.O.Element).SelectMany(c => c.Punkty))
                if (z is double hz && wsp.Blisko(p, tol)) return hz;
        return null;
    }

    /// <summary>Przechodzi do następnego (albo poprzedniego) wierzchołka obiektu aktywnego; false, gdy obiekt nie ma wierzchołków.</summary>
    public bool NastepnyPunkt(bool wstecz)
    {
        var w = WierzcholkiAktywnego();
        if (w.Count == 0) return false;
        // From no point (-1) this starts at the first or the last vertex. Otherwise it wraps
        // around: with 4 vertices, going back from 0 gives ((0-1)%4+4)%4 = 3.
        _aktywnyPkt = _aktywnyPkt < 0 ? (wstecz ? w.Count - 1 : 0) : ((_aktywnyPkt + (wstecz ? -1 : 1)) % w.Count + w.Count) % w.Count;
        PoZmianiePunktu();
        return true;
    }

    /// <summary>Skok do pierwszego albo ostatniego wierzchołka obiektu aktywnego.</summary>
    public void SkokDoPunktu(bool pierwszy)
    {
        var w = WierzcholkiAktywnego();
        if (w.Count == 0) return;
        _aktywnyPkt = pierwszy ? 0 : w.Count - 1;
        PoZmianiePunktu();
    }

    private void PoZmianiePunktu()
    {
        PelnyOdrys();
        PunktZmieniony?.Invoke();
        // The status line is updated only when an active point still exists after the change.
        if (AktywnyPunkt is { } p) Status?.Invoke(OpisAktywnegoPunktu());
    }

    /// <summary>Opis punktu aktywnego dla paska stanu: numer, współrzędne i wysokość.</summary>
    public string OpisAktywnegoPunktu()
    {
        var w = WierzcholkiAktywnego();
        if (AktywnyPunkt is not { } p) return "Brak punktu aktywnego.";
        var h = AktywnyPunktH;
        // The shown number is 1-based, for example "Punkt 1/4".
        return string.Create(CultureInfo.InvariantCulture, $"Punkt {_aktywnyPkt + 1}/{w.Count}: X = {p.X:0.000}  Y = {p.Y:0.000}") +
               (h is double hh ? string.Create(CultureInfo.InvariantCulture, $"  H = {hh:0.00}") : "");
    }

    /// <summary>Kierunek linii obiektu aktywnego w punkcie aktywnym [rad od osi E ku N]; null bez punktu albo linii.</summary>
    public double? KatWAktywnymPunkcie()
    {
        if (AktywnyPunkt is not { } p) return null;
        // For a GML object the direction comes from its axis. Figures use the next vertex in the
        // same part, or the previous vertex at the end of a part.
        if (AktywnyObiekt is { } o) return OpisyMapy.KierunekOsi(o.Element, p);
        var w = WierzcholkiAktywnego();
        var nast = NastepnyWierzcholek() ?? (_aktywnyPkt > 0 ? w[_aktywnyPkt - 1].Punkt : (Wspolrzedna?)null);
        if (nast is not { } q) return null;
        // Atan2 of (ΔX, ΔY) measures the angle from the Y (east) axis toward X (north).
        double k = Math.Atan2(q.X - p.X, q.Y - p.Y);
        while (k > Math.PI / 2) k -= Math.PI;
        while (k <= -Math.PI / 2) k += Math.PI;
        return k;
    }

    // ------------------------------------------------------------------ obiekt aktywny

    /// <summary>Rodzaj geometrii aktywnego obiektu GML; null, gdy aktywny jest inny obiekt albo żaden.</summary>
    public RodzajGeom? AktywnyRodzaj => AktywnyObiekt is { } o ? ParserGeometrii.Rodzaj(o.Element) : null;

    public bool AktywnaJestSkarpa => AktywnyObiekt is { } o && GoraSkarpy.MaZnakSkarpy(RysObiektu(o.GmlId)?.Mapa(_katalogMapy)?.Kod, o.NazwaKlasy);

    /// <summary>
    /// Only these three catalog codes count as stairs.
    /// </summary>
    public bool AktywneSaSchody => AktywnyObiekt is { } o && RysObiektu(o.GmlId)?.Mapa(_katalogMapy)?.Kod is "EGBS" or "OTBS" or "OTKS";

    /// <summary>Czy aktywne schody mają polilinię kierunkową.</summary>
    public bool AktywnyMaPolilinie => AktywnyObiekt is { } o && o.Element.Elements().Any(e => e.Name.LocalName == "poliliniaKierunkowa");

    public bool AktywnyJestReferencyjny => _wybranyRef is not null;

    public (ZestawReferencyjny, ObiektGml)? AktywnyReferencyjny
        => _wybranyRef is { } r && _wybranyRefZestaw is { } z ? (z, r.O) : null;

    private void OdznaczReferencyjny()
    {
        _wybranyRef = null;
        _wybranyRefZestaw = null;
    }

    /// <summary>Kod obiektu mapy (katalog) dla obiektu GML.</summary>
    public string? KodKatalogowy(ObiektGml o) => BudowniczyOpisow.Dopasuj(_katalogMapy, o)?.Kod;

    /// <summary>Czy znak obiektu da się obracać: obiekt punktowy ze znakiem umownym albo z prezentacją graficzną.</summary>
    public bool ZnakObracalny(ObiektGml o)
        => ParserGeometrii.Rodzaj(o.Element) == RodzajGeom.Punktowy
           && (_prezentacje.ContainsKey(o.GmlId) || RysObiektu(o.GmlId) is { } r && ZnakObiektu(r) is not null);

    /// <summary>Menu obiektu aktywnego wywołane z klawiatury (Apps, Shift+F10); false, gdy nie ma obiektu aktywnego.</summary>
    public bool MenuObiektuAktywnegoZKlawiatury()
    {
        Point Miejsce(IEnumerable<Wspolrzedna> pkt)
        {
            var l = pkt.ToList();
            // The menu is placed at the active point, otherwise at the mean of the vertices, and
            // for an empty list at the centre of the view.
            return AktywnyPunkt is { } ap ? Ekran(ap) : l.Count == 0 ? new Point(Bounds.Width / 2, Bounds.Height / 2)
                : Ekran(new Wspolrzedna(l.Average(p => p.X), l.Average(p => p.Y)));
        }
        if (_wybranaFig is { } f && _wybranaFigW is { } w)
        {
            var p = Miejsce(f.ListyPunktow().SelectMany(x => x));
            _pozaOstatnia = p;
            ZadanoMenuFigura?.Invoke(w, f, p);
            return true;
        }
        if (AktywnyObiekt is { } o)
        {
            // Assumes the active GML object always has a drawing, because of the null-forgiving
            // operator.
            var p = Miejsce(RysObiektu(o.GmlId)!.Czesci.SelectMany(x => x));
            _pozaOstatnia = p;
            ZadanoMenu?.Invoke(o, p);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Pyta o zgodę przy pierwszej zmianie obiektu wczytanego z pliku (obiekt nowy albo już zmieniony w tej pracy — bez pytania).
    /// </summary>
    public async Task<bool> PotwierdzPierwszaZmiane(ObiektGml o)
    {
        // In read-only mode every change is refused without asking.
        if (TylkoOdczyt) return false;
        // New objects, objects already changed in this work, objects with own ids and objects
        // already approved pass through without a dialog.
        if (StanObiektu(o) != StanZmiany.Nietkniety || MennicaWersji.Wlasny(o.Id.LokalnyId) || _potwierdzoneZmiany.Contains(o.Tozsamosc))
            return true;
        // Without an owning window there is nothing to show the dialog over, so the change is
        // allowed.
        if (TopLevel.GetTopLevel(this) is not Window okno) return true;
        // Stays false when the dialog is closed by Cancel, by Esc (IsCancel) or by the window's
        // close button.
        bool tak = false;
        var dlg = new Window
        {
            Title = "Zmiana obiektu GML", SizeToContent = SizeToContent.WidthAndHeight, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var btTak = new Button { Content = "Zmień", IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
        var btNie = new Button { Content = "Anuluj", IsCancel = true };
        btTak.Click += (_, _) => { tak = true; dlg.Close(); };
        btNie.Click += (_, _) => dlg.Close();
        dlg.Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 12,
            Children =
            {
                new TextBlock { Text = $"Obiekt {o.NazwaKlasy} pochodzi z pliku. Zmiana utworzy jego nową wersję.\nZmienić obiekt?", MaxWidth = 420, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { btTak, btNie } },
            },
        };
        await dlg.ShowDialog(okno);
        if (tak) _potwierdzoneZmiany.Add(o.Tozsamosc);
        return tak;
    }

    // ------------------------------------------------------------------ blok

    public IReadOnlyCollection<string> BlokGmlId => _blokGml;

    public IEnumerable<WorkFeature> BlokWorkData => _blok;

    /// <summary>
    /// The total across figures, GML ids and reference objects.
    /// </summary>
    public int LiczbaBloku => _blok.Count + _blokGml.Count + _blokRef.Count;

    public int LiczbaBlokuGml => _blokGml.Count;

    public int LiczbaBlokuWorkData => _blok.Count;

    public bool WBloku(WorkFeature f) => _blok.Contains(f);

    public bool WBlokuGml(string gmlId) => _blokGml.Contains(gmlId);

    /// <summary>Figura wchodzi do bloku albo z niego wychodzi.</summary>
    public void PrzelaczBlok(WorkFeature f)
    {
        // Remove returns false when the figure is absent, which makes this a toggle.
        if (!_blok.Remove(f)) _blok.Add(f);
        PelnyOdrys();
        WidocznoscZmieniona?.Invoke();
    }

    /// <summary>Blok obiektów GML o podanych gml:id (zastępuje dotychczasowy blok obiektów GML).</summary>
    public void UstawBlokGml(IEnumerable<string> doBloku)
    {
        _blokGml.Clear();
        _blokGml.UnionWith(doBloku);
        PelnyOdrys();
        WidocznoscZmieniona?.Invoke();
    }

    /// <summary>Opróżnia blok (obiekty GML, figury i obiekty referencyjne).</summary>
    public void OdznaczBlok()
    {
        _blok.Clear();
        _blokGml.Clear();
        _blokRef.Clear();
        // An empty block cannot stay in block-only view, so that mode is switched off.
        if (_tylkoBlok) _tylkoBlok = false;
        PelnyOdrys();
        WidocznoscZmieniona?.Invoke();
    }

    /// <summary>Figura dołączona do bloku; null, gdy nie ma jej na warstwie.</summary>
    public (WarstwaRobocza ww, WorkFeature wf)? DolaczDoGrupy(WarstwaRobocza w, WorkFeature f)
    {
        if (!w.Featury.Contains(f)) return null;
        _blok.Add(f);
        PelnyOdrys();
        return (w, f);
    }

    /// <summary>Figura wyjęta z bloku; null, gdy nie ma jej na warstwie albo w bloku.</summary>
    public (WarstwaRobocza ww, WorkFeature wf)? WyjmijZGrupy(WarstwaRobocza w, WorkFeature f)
    {
        if (!w.Featury.Contains(f) || !_blok.Remove(f)) return null;
        PelnyOdrys();
        return (w, f);
    }

    /// <summary>Wspólny wygląd figur bloku (wygląd figury wskazanej, gdy figury się różnią).</summary>
    public StylFigury? WygladBloku(WarstwaRobocza w, WorkFeature f) => f.Styl;

    /// <summary>Nadaje wszystkim figurom bloku (i wskazanej) ten sam własny wygląd.</summary>
    public void UstawWygladBloku(WarstwaRobocza w, WorkFeature f, StylFigury wyglad)
    {
        // Distinct keeps the indicated figure from being styled twice if it is already in the
        // block. Each figure gets its own StylFigury instance, and only the description height and
        // shape are copied.
        foreach (var x in _blok.Append(f).Distinct())
            x.Styl = new StylFigury { WysokoscOpisuMm = wyglad.WysokoscOpisuMm, Ksztalt = wyglad.Ksztalt };
        // The cached pens are cleared so the figures are redrawn with the new styles.
        _pioraFigur.Clear();
        RysunekZmieniony?.Invoke();
        PelnyOdrys();
    }

    // ------------------------------------------------------------------ zaznaczanie z zewnątrz

    /// <summary>Zaznacza figurę z zewnątrz (lista, menu); <paramref name="poz"/> — miejsce menu.</summary>
    public void ZaznaczFigureZewn(WarstwaRobocza w, WorkFeature f, Point? poz = null)
    {
        OdznaczReferencyjny();
        _wybranyGmlId = null;
        _wybranaFig = f;
        _wybranaFigW = w;
        // Selecting a figure always starts with no active point.
        _aktywnyPkt = -1;
        if (poz is { } p) _pozaOstatnia = p;
        PelnyOdrys();
        PunktZmieniony?.Invoke();
    }

    /// <summary>Zaznacza figurę z punktem aktywnym o numerze <paramref name="nrWierzcholka"/>.</summary>
    public void ZaznaczPunktZewn(WarstwaRobocza w, WorkFeature f, int nrWierzcholka)
    {
        ZaznaczFigureZewn(w, f);
        _aktywnyPkt = nrWierzcholka;
        PoZmianiePunktu();
    }

    /// <summary>Ustawia punkt aktywny figury (po usunięciu wierzchołka — na jego miejscu albo ostatni).</summary>
    public void UstawAktywny(WorkFeature f, int wierzcholek)
    {
        if (!ReferenceEquals(f, _wybranaFig)) return;
        int n = WierzcholkiAktywnego().Count;
        // Has no effect unless f is the selected figure. The index is clamped to the vertex range:
        // with 5 vertices, 5 becomes 4, and with none it becomes -1.
        _aktywnyPkt = n == 0 ? -1 : Math.Clamp(wierzcholek, 0, n - 1);
    }

    /// <summary>Początek nowej trasy po wierzchołkach: mapa i okna pokazują punkt aktywny od nowa.</summary>
    public void PoczatekTrasy()
    {
        // Only an index past the end is pulled back to the last vertex. A negative index is kept.
        if (_aktywnyPkt >= WierzcholkiAktywnego().Count) _aktywnyPkt = WierzcholkiAktywnego().Count - 1;
        PoZmianiePunktu();
    }

    public void WybierzNastepny() => NastepnyPunkt(false);

    public void WybierzPoprzedni() => NastepnyPunkt(true);

    public void WybierzPierwszy() => SkokDoPunktu(true);

    public void WybierzOstatni() => SkokDoPunktu(false);

    public (WarstwaRobocza, WorkFeature, int)? WybierzNastepny((WorkFeature f, int w)? biezacy) => Wierzcholek(biezacy, +1);

    public (WarstwaRobocza, WorkFeature, int)? WybierzPoprzedni((WorkFeature f, int w)? biezacy) => Wierzcholek(biezacy, -1);

    public (WarstwaRobocza, WorkFeature, int)? WybierzPierwszy((WorkFeature f, int w)? biezacy) => Wierzcholek(biezacy, 0, 0);

    /// <summary>
    /// int.MaxValue is reduced to n - 1 below, giving the last vertex.
    /// </summary>
    public (WarstwaRobocza, WorkFeature, int)? WybierzOstatni((WorkFeature f, int w)? biezacy) => Wierzcholek(biezacy, 0, int.MaxValue);

    /// <summary>Sąsiedni (albo skrajny) wierzchołek figury bieżącego punktu; null, gdy figury nie ma na żadnej warstwie.</summary>
    private (WarstwaRobocza, WorkFeature, int)? Wierzcholek((WorkFeature f, int w)? biezacy, int krok, int? skrajny = null)
    {
        var f = biezacy?.f ?? _wybranaFig;
        if (f is null || _obszar?.Robocza.Warstwy.FirstOrDefault(x => x.Featury.Contains(f)) is not { } warstwa) return null;
        // Counts vertices with the same closing-repeat rule as WierzcholkiAktywnego, summed over
        // all parts.
        int n = f.ListyPunktow().Sum(l => l.Count > 2 && l[0].Blisko(l[^1], 1e-9) ? l.Count - 1 : l.Count);
        if (n == 0) return null;
        // An extreme position wins over the step. A step wraps modulo n, and without a current
        // point the result is vertex 0.
        int i = skrajny is int s ? Math.Min(s, n - 1) : biezacy is { } b ? ((b.w + krok) % n + n) % n : 0;
        return (warstwa, f, i);
    }

    /// <summary>Czy figurę da się kontynuować: prosta, otwarta linia o co najmniej dwóch wierzchołkach.</summary>
    public static bool MoznaKontynuowac(WorkFeature f)
        => f.TypLiniowy && !f.Grupa && f.Pierscienie.Count == 1 && f.Punkty.Count >= 2 && !f.ConturJest;

    /// <summary>Czy figura ma opis (etykietę, numer albo opisy punktu).</summary>
    public static bool MaOpis(WorkFeature f) => f.TekstOpisu() is not null || OpisyPunktu.Dla(f).Count > 0;
}
