/*
 * Handles the map's tool modes and the sketch being drawn. A set of static predicates sorts each
 * Narzedzie into creation, editing, measurement, viewing or excursion groups, and these drive
 * which custom cursor is drawn and how many points a measurement needs. The geometry helpers
 * append to or rewrite the shared vertex list _rysWierz: rectangle, circle, ellipse, intersection
 * vertex and intersection arc. Each stored vertex is kept as is while _tworzonyKod is set and is
 * passed through Milimetr otherwise. Methods that change state end with PelnyOdrys, so the view
 * and overlay always redraw after a change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Ekran mapy — rysuje materiał roboczy wraz z warstwami i odpowiada na operator
/// myszy.
/// </summary>
public sealed partial class MapView : Panel
{
    /// <summary>
    /// Selecting another object clears the active point index, both selected figures and the
    /// reference mark. Point 0 becomes active only when pierwszyPunkt is set and the object has
    /// vertices. PunktZmieniony listeners are notified before the full redraw.
    /// </summary>
    public void UstawWybrany(string? gmlId, bool pierwszyPunkt = false)
    {
        _wybranyGmlId = gmlId;
        _aktywnyPkt = -1;
        _wybranaFig = null;
        _wybranaFigW = null;
        OdznaczReferencyjny();
        if (pierwszyPunkt && gmlId is not null && WierzcholkiAktywnego().Count > 0)
            _aktywnyPkt = 0;
        PunktZmieniony?.Invoke();
        PelnyOdrys();
    }

    public void Przerysuj()
    {
        // Advancing the style generation and emptying _wizCache means nothing cached under the
        // previous generation survives into the redraw.
        _stylGen++;
        _wizCache.Clear();
        PelnyOdrys();
    }

    /// <summary>
    /// Packs the cell row into the upper 32 bits and the column into the lower 32. Masking kx stops
    /// its sign bits from overwriting the row. Math.Floor keeps negative coordinates in their own
    /// cells. Example: p=(25,-5), krok=10 gives kx=2, ky=-1, so the key is 0xFFFFFFFF00000002.
    /// </summary>
    private static long KluczKomorkiEkranu(Point p, double krok)
    {
        var kx = (long)Math.Floor(p.X / krok);
        var ky = (long)Math.Floor(p.Y / krok);
        return (ky << 32) ^ (kx & 0xFFFFFFFFL);
    }

    /// <summary>
    /// Labels are tracked by exclusion: a base is in _bezEtykiet only while its labels are switched
    /// off.
    /// </summary>
    public void UstawEtykiety(Baza b, bool wl)
    {
        if (wl) _bezEtykiet.Remove(b);
        else _bezEtykiet.Add(b);
        PelnyOdrys();
    }

    public bool Etykiety(Baza b) => !_bezEtykiet.Contains(b);

    public void UstawRysujPunkty(bool v)
    {
        _rysujPunkty = v;
        PelnyOdrys();
    }

    public void UstawRysujLinie(bool v)
    {
        _rysujLinie = v;
        PelnyOdrys();
    }

    private void PrzemalujNakladke() => _nakladka.InvalidateVisual();

    /// <summary>
    /// Creation covers the plain drawing tools plus the directed polyline and the continuation of
    /// an existing object.
    /// </summary>
    private static bool CzyTworzenie(Narzedzie n) =>
        NarzedzieRysujace(n) || n is Narzedzie.RysujPolilinieKierunkowa or Narzedzie.KontynuacjaGml;

    private static bool CzyEdycja(Narzedzie n) => n is Narzedzie.PrzesunPunkt or Narzedzie.PrzesunAktywnyPunkt
        or Narzedzie.WstawPunktWObiekt or Narzedzie.PrzesunEtykiete or Narzedzie.ObrocZnak
        or Narzedzie.EdycjaGranicy or Narzedzie.GranicaPrzesun or Narzedzie.GranicaWstaw
        or Narzedzie.PrzesunietyPrzezPunkt or Narzedzie.PodzialObszaru or Narzedzie.PrzesunFigure;

    /// <summary>
    /// Rodzaj kursora w tym trybie.
    /// </summary>
    private int RodzajKursora => CzyTworzenie(_narzedzie) ? Ustawienia.KursorTworzenia
        : CzyPomiar(_narzedzie) ? Ustawienia.KursorPomiaru
        : CzyEdycja(_narzedzie) ? Ustawienia.KursorEdycji
        : 0;

    /// <summary>
    /// A kind of 0 means no custom cursor, so the system arrow stays in use.
    /// </summary>
    private bool KursorWlasnyAktywny => RodzajKursora != 0;

    /// <summary>
    /// A full crosshair requires a custom cursor, and the setting is read for whichever group the
    /// tool falls into first, checked in the order creation, measurement, editing.
    /// </summary>
    private bool PelnyKrzyzAktywny => KursorWlasnyAktywny
        && (CzyTworzenie(_narzedzie) ? Ustawienia.KursorPelnyKrzyz
            : CzyPomiar(_narzedzie) ? Ustawienia.KursorPelnyKrzyzPomiaru
            : CzyEdycja(_narzedzie) && Ustawienia.KursorPelnyKrzyzEdycji);

    /// <summary>
    /// _kursorSchowany remembers the last state, so Cursor is assigned only when hiding or showing
    /// actually changes.
    /// </summary>
    private void UstawKursorTrybu()
    {
        OdswiezKursorWlasny();
        var ukryty = KursorWlasnyAktywny;
        if (ukryty == _kursorSchowany) return;
        _kursorSchowany = ukryty;
        Cursor = ukryty ? KursorSchowany : KursorStrzalka;
    }

    /// <summary>
    /// Subtracting PolKursora makes the drawn cursor's centre fall on the pointer. Rounding snaps
    /// it to whole pixels so thin lines stay sharp.
    /// </summary>
    private void PrzesunKursorWlasny(Point pos)
    {
        _kursorPrzesun.X = Math.Round(pos.X) - PolKursora;
        _kursorPrzesun.Y = Math.Round(pos.Y) - PolKursora;
    }

    /// <summary>
    /// Kinds 1 and 2 draw a cross with a 3-pixel gap at the centre. Kind 3 draws a circle of radius
    /// 6, and any other non-zero kind a circle of radius 12. Only kinds 3 and 4 add a
    /// white-and-black centre dot. Kind 2 is centred at PolKursora with thick pens, and the rest at
    /// 22.5 with thin pens.
    /// </summary>
    private void RysujKursorWlasny(DrawingContext ctx)
    {
        var rodzaj = RodzajKursora;
        if (rodzaj == 0) return;
        var pelny = rodzaj == 2;
        var x = pelny ? PolKursora : 22.5;
        var y = x;
        void Ksztalt(IPen pen)
        {
            if (rodzaj is 1 or 2)
            {
                ctx.DrawLine(pen, new Point(x, y - 16), new Point(x, y - 3));
                ctx.DrawLine(pen, new Point(x, y + 3), new Point(x, y + 16));
                ctx.DrawLine(pen, new Point(x - 16, y), new Point(x - 3, y));
                ctx.DrawLine(pen, new Point(x + 3, y), new Point(x + 16, y));
            }
            else
            {
                var r = rodzaj == 3 ? 6.0 : 12;
                ctx.DrawEllipse(null, pen, new Point(x, y), r, r);
            }
        }
        var obwodka = pelny ? ObwodkaGruba : ObwodkaCienka;
        var linia = pelny ? LiniaGruba : LiniaCienka;
        // The outline pen is drawn first so the line pen lies on top of it, which keeps the cursor
        // visible on both light and dark map areas.
        Ksztalt(obwodka);
        Ksztalt(linia);
        if (rodzaj is 3 or 4)
        {
            ctx.DrawEllipse(Brushes.White, null, new Point(x, y), 2, 2);
            ctx.DrawEllipse(Brushes.Black, null, new Point(x, y), 1, 1);
        }
    }

    /// <summary>
    /// Leaving the control drops the crosshair position. When it is already null, the early return
    /// skips a needless cursor refresh and overlay repaint.
    /// </summary>
    protected override void OnPointerExited(Avalonia.Input.PointerEventArgs e)
    {
        base.OnPointerExited(e);
        if (_myszKrzyz is null) return;
        _myszKrzyz = null;
        OdswiezKursorWlasny();
        PrzemalujNakladke();
    }

    /// <summary>
    /// Visibility is kept as a set of hidden bases. WidocznoscZmieniona fires after the redraw, so
    /// listeners see the updated view.
    /// </summary>
    public void UstawWidocznosc(Baza b, bool widoczna)
    {
        if (widoczna) _ukryte.Remove(b);
        else _ukryte.Add(b);
        PelnyOdrys();
        WidocznoscZmieniona?.Invoke();
    }

    public bool Widoczna(Baza b) => !_ukryte.Contains(b);

    private static bool CzyPomiar(Narzedzie n) => n is Narzedzie.PomiarWsp or Narzedzie.PomiarOdl
        or Narzedzie.PomiarPrzyrosty or Narzedzie.PomiarKat or Narzedzie.PomiarBiegunowy
        or Narzedzie.Domiary or Narzedzie.KierunekPodzialu or Narzedzie.PodzialOdcinka
        or Narzedzie.BazaDomiaru;

    /// <summary>
    /// Gives the number of points a measurement tool waits for. For BazaDomiaru it depends on the
    /// chosen target: 3 for the three-point targets listed in TrzyPunkty, otherwise 2. Tools
    /// without a fixed count return 0.
    /// </summary>
    private int PotrzebaPkt(Narzedzie n) => n switch
    {
        Narzedzie.PomiarWsp => 1,
        Narzedzie.PomiarOdl or Narzedzie.PomiarPrzyrosty => 2,
        Narzedzie.PomiarKat => 3,
        Narzedzie.KierunekPodzialu or Narzedzie.PodzialOdcinka => 2,
        Narzedzie.BazaDomiaru => TrzyPunkty(_celBazy) ? 3 : 2,
        _ => 0,
    };

    /// <summary>
    /// With no work area loaded this is false.
    /// </summary>
    public bool TylkoOdczyt => _obszar?.TylkoOdczyt == true;

    private static bool NarzedzieDoOgladania(Narzedzie n) => n is Narzedzie.Brak or Narzedzie.PomiarWsp or Narzedzie.PomiarOdl
        or Narzedzie.PomiarPrzyrosty or Narzedzie.PomiarKat or Narzedzie.PomiarBiegunowy
        or Narzedzie.PanWektor or Narzedzie.ZoomProstokat
        or Narzedzie.ProstokatWydruku or Narzedzie.ArkuszWydruku
        or Narzedzie.CentrujPunkt;

    private static bool TrzyPunkty(CelBazy cel) => cel is CelBazy.TyczenieZPunktu or CelBazy.TrzeciPunkt
        or CelBazy.LukPrzezTrzyPunkty or CelBazy.LukWycinka or CelBazy.WciecieWstecz or CelBazy.SrodekWpisanego or CelBazy.SrodekOpisanego;

    /// <summary>
    /// The target is stored before the tool switch, so _celBazy is already in place when
    /// PotrzebaPkt decides between 2 and 3 points.
    /// </summary>
    public void ZacznijWskazywanieBazy(CelBazy cel)
    {
        _celBazy = cel;
        UstawNarzedzie(Narzedzie.BazaDomiaru);
    }

    /// <summary>
    /// Czy wycieczka jest włączona.
    /// </summary>
    public bool NaWycieczce => _wycieczka is not null;

    /// <summary>
    /// Czy w szkicu jest figura łamana.
    /// </summary>
    public bool RysujeWielopunktowy => (_tworzonyKod is not null || _rysWarstwa is not null)
        && NarzedzieSzkicu is Narzedzie.RysujLinia or Narzedzie.RysujPoligon or Narzedzie.RysujLamana or Narzedzie.Plyta;

    public bool RysujePoligon => (_tworzonyKod is not null || _rysWarstwa is not null)
        && NarzedzieSzkicu == Narzedzie.RysujPoligon;

    private static bool NarzedzieWidoku(Narzedzie n) =>
        n is Narzedzie.PanWektor or Narzedzie.ZoomProstokat or Narzedzie.CentrujPunkt;

    private static bool NarzedzieWycieczki(Narzedzie n) =>
        NarzedzieWidoku(n) || n is Narzedzie.PomiarWsp or Narzedzie.PomiarOdl
            or Narzedzie.PomiarPrzyrosty or Narzedzie.PomiarKat or Narzedzie.PomiarBiegunowy
            or Narzedzie.Domiary or Narzedzie.KierunekPodzialu or Narzedzie.PodzialOdcinka or Narzedzie.BazaDomiaru;

    private static bool NarzedzieRysujace(Narzedzie n)
        => n is Narzedzie.RysujTzwPunkt or Narzedzie.RysujLinia or Narzedzie.RysujPoligon
            or Narzedzie.RysujLamana or Narzedzie.Plyta;

    /// <summary>
    /// During an excursion the sketch belongs to the tool saved in _wycieczka, not to the
    /// temporarily active one.
    /// </summary>
    private Narzedzie NarzedzieSzkicu => _wycieczka?.Narzedzie ?? _narzedzie;

   
    /// <summary>
    /// Division points are added only when requested and when the excursion began from a line,
    /// polygon, polyline or plate tool. If WrocZWycieczki fails, the tool falls back to Brak and no
    /// status is reported. The status message appears only when points were actually added.
    /// </summary>
    public void ZakonczPodzialOdcinka(IReadOnlyList<Wspolrzedna> punkty, bool doTworzonego)
    {
        var ile = 0;
        if (doTworzonego && punkty.Count > 0 && _wycieczka is { Narzedzie: Narzedzie.RysujLinia or Narzedzie.RysujPoligon
            or Narzedzie.RysujLamana or Narzedzie.Plyta })
        {
            foreach (var w in punkty) _rysWierz.Add(_tworzonyKod is not null ? w : Milimetr(w));
            ile = punkty.Count;
        }
        if (!WrocZWycieczki()) { UstawNarzedzie(Narzedzie.Brak); return; }
        if (ile > 0)
            Status?.Invoke($"Dopisano {ile} {Punktow(ile)} z podziału — " +
                $"wierzchołków: {_rysWierz.Count}. Tworzenie trwa.");
    }

    /// <summary>
    /// Picks the Polish plural. Example: 1 gives "punkt", 3 and 22 give "punkty", and 0, 5, 13 and
    /// 25 give "punktów", because endings 12 to 14 take the genitive.
    /// </summary>
    private static string Punktow(int n)
        => n == 1 ? "punkt"
        : (n % 10 is >= 2 and <= 4) && n % 100 is < 12 or > 14 ? "punkty" : "punktów";

    /// <summary>
    /// An empty list returns before ZapamietajRobocza runs, so nothing is recorded for a no-op.
    /// Otherwise it is called before any feature is added, and the figure index is flagged out of
    /// date.
    /// </summary>
    public void DodajPunktyNaWarstwe(WarstwaRobocza warstwa, IReadOnlyList<Wspolrzedna> punkty)
    {
        if (punkty.Count == 0) return;
        _obszar?.ZapamietajRobocza(false);
        foreach (var p in punkty) warstwa.Featury.Add(WorkFeature.Punkt(Milimetr(p)));
        _indeksFigurAktualny = false;
        RysunekZmieniony?.Invoke();
        PelnyOdrys();
    }

    /// <summary>
    /// Kończy domiar bez bazy z mapy.
    /// </summary>
    public void ZakonczDomiarAdHoc()
    {
        _bazaDomiaru = null;
        // A redraw is issued here directly only when WrocZWycieczki returns false.
        if (!WrocZWycieczki()) PelnyOdrys();
    }

    /// <summary>
    /// Uses the last segment a→b and offsets it along its unit normal (-dy, dx) scaled by bok, so
    /// the sign of bok picks the side. Example: a=(0,0), b=(10,0), bok=5 give normal (0,5),
    /// c=(10,5) and d=(0,5). The rectangle closes back towards a.
    /// </summary>
    public (bool Ok, string Komunikat) ProstokatOdOstatniego(double bok)
    {
        if (_rysWarstwa is null && _tworzonyKod is null)
            return (false, "Prostokąt dokłada się do tworzonego obiektu — najpierw zacznij go tworzyć.");
        if (_rysWierz.Count < 2)
            return (false, "Prostokąt potrzebuje ostatniego odcinka — postaw najpierw co najmniej dwa punkty.");
        var a = _rysWierz[^2];
        var b = _rysWierz[^1];
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var dlug = Math.Sqrt(dx * dx + dy * dy);
        if (dlug < 0.001)
            return (false, "Ostatni odcinek ma zerową długość — nie ma od czego odkładać.");
        if (Math.Abs(bok) < 0.001) return (false, "Długość boku musi być różna od zera.");
        var nx = -dy / dlug * bok;
        var ny = dx / dlug * bok;
        var c = new Wspolrzedna(b.X + nx, b.Y + ny);
        var d = new Wspolrzedna(c.X - dx, c.Y - dy);
        _rysWierz.Add(_tworzonyKod is not null ? c : Milimetr(c));
        _rysWierz.Add(_tworzonyKod is not null ? d : Milimetr(d));
        PelnyOdrys();
        return (true, $"Prostokąt: bok {Math.Abs(bok):0.000} m {(bok > 0 ? "w prawo" : "w lewo")}, " +
            $"drugi bok {dlug:0.000} m z ostatniego odcinka — wierzchołków: {_rysWierz.Count}.");
    }

    /// <summary>Ile punktów postawiono w szkicu.
    /// </summary>
    public int LiczbaWierzcholkowRys => _rysWierz.Count;

    /// <summary>
    /// True only while exactly one vertex, the future centre, stands in a line or polygon sketch.
    /// </summary>
    public bool FiguraZeSrodkaMozliwa =>
        (_rysWarstwa is not null || _tworzonyKod is not null) && _rysWierz.Count == 1
        && NarzedzieSzkicu is Narzedzie.RysujLinia or Narzedzie.RysujPoligon;

    public (bool Ok, string Komunikat) WstawOkrag(double promien, double gestosc)
    {
        var blad = SprawdzSrodek("Okrąg");
        if (blad is not null) return (false, blad);
        if (promien <= 0.001) return (false, "Promień okręgu musi być większy od zera.");
        if (gestosc <= 0.001) return (false, "Gęstość punktów musi być większa od zera.");
        var srodek = _rysWierz[0];
        var obwod = 2.0 * Math.PI * promien;
        // The point count is the circumference divided by the density, with at least 3. Example:
        // r=10, gestosc=5 give a circumference of 62.832, 13 points and a step of about 27.7°. The
        // first point lies at angle 0, at srodek.X + r.
        var ile = Math.Max(3, (int)Math.Round(obwod / gestosc));
        var kat = 2.0 * Math.PI / ile;
        var pkty = new List<Wspolrzedna>(ile);
        for (var i = 0; i < ile; i++)
        {
            var a = i * kat;
            pkty.Add(new Wspolrzedna(
                srodek.X + promien * Math.Cos(a),
                srodek.Y + promien * Math.Sin(a)));
        }
        var razem = ZastapSrodekFigura(pkty);
        return (true, $"Okrąg: promień {promien:0.000} m, obwód {obwod:0.000} m, " +
            $"punktów {ile} co {obwod / ile:0.000} m — wierzchołków: {razem}.");
    }

    /// <summary>
    /// Arc length along the ellipse parameter u is built up as a cumulative table with the
    /// trapezoid rule. The speed at u is sqrt(a²sin²u + b²cos²u), and es starts at polB, the speed
    /// at u=0. The table's last entry is taken as the perimeter. Points are then placed at equal
    /// arc-length spacing rather than equal parameter steps, so they stay evenly spread on flat
    /// ellipses.
    /// </summary>
    public (bool Ok, string Komunikat) WstawElipse(double polA, double polB, double azymut, double gestosc)
    {
        var blad = SprawdzSrodek("Elipsa");
        if (blad is not null) return (false, blad);
        if (polA <= 0.001 || polB <= 0.001)
            return (false, "Obie półosie muszą być większe od zera.");
        if (gestosc <= 0.001) return (false, "Gęstość punktów musi być większa od zera.");
        var srodek = _rysWierz[0];
        var cosA = Math.Cos(azymut);
        var sinA = Math.Sin(azymut);
        // Rotates the axis-aligned point by azymut with the standard rotation matrix, then shifts
        // it to the centre.
        Wspolrzedna NaElipsie(double u)
        {
            var a = polA * Math.Cos(u);
            var b = polB * Math.Sin(u);
            return new Wspolrzedna(srodek.X + a * cosA - b * sinA,
                srodek.Y + a * sinA + b * cosA);
        }
        const double dU = Math.PI / 10000;
        var sumaLuku = new double[MaxMarkowanychPunktow + 1];
        var es = polB;
        for (var i = 1; i <= MaxMarkowanychPunktow; i++)
        {
            var u = i * dU;
            var s = Math.Sin(u);
            var c = Math.Cos(u);
            var er = Math.Sqrt(polA * polA * s * s + polB * polB * c * c);
            sumaLuku[i] = sumaLuku[i - 1] + (es + er) / 2.0 * dU;
            es = er;
        }
        var obwod = sumaLuku[MaxMarkowanychPunktow];
        var ile = Math.Max(3, (int)Math.Round(obwod / gestosc));
        var dlugosc = obwod / ile;
        var pkty = new List<Wspolrzedna>(ile) { NaElipsie(0) };
        var j = 0;
        // Targets rise with i, so j only moves forward and the whole walk is linear. Within one
        // step the parameter is interpolated linearly. A zero-length step uses frac 0, which
        // avoids dividing by zero.
        for (var i = 1; i < ile; i++)
        {
            var cel = i * dlugosc;
            while (j < MaxMarkowanychPunktow && sumaLuku[j + 1] < cel)
                j++;
            var a = sumaLuku[j + 1] - sumaLuku[j];
            var frac = a > 1e-12 ? (cel - sumaLuku[j]) / a : 0;
            pkty.Add(NaElipsie((j + frac) * dU));
        }
        var razem = ZastapSrodekFigura(pkty);
        return (true, $"Elipsa: półosie {polA:0.000} i {polB:0.000} m, azymut {FormatKat(azymut)}, " +
            $"obwód {obwod:0.000} m, punktów {ile} co {dlugosc:0.000} m — wierzchołków: {razem}.");
    }

    /// <summary>
    /// Returns null when the sketch is ready, otherwise the reason. A figure needs an active line
    /// or polygon sketch with exactly one vertex.
    /// </summary>
    private string? SprawdzSrodek(string co)
    {
        if (_rysWarstwa is null && _tworzonyKod is null)
            return $"{co} dokłada się do tworzonego obiektu — najpierw zacznij go tworzyć.";
        if (NarzedzieSzkicu is not (Narzedzie.RysujLinia or Narzedzie.RysujPoligon))
            return $"{co} powstaje w trakcie tworzenia linii albo poligonu.";
        if (_rysWierz.Count == 0) return $"{co} potrzebuje środka — postaw najpierw jeden punkt.";
        if (_rysWierz.Count > 1)
            return $"{co} powstaje z samego środka — w szkicu stoi już " +
                $"{Polszczyzna.DoMowy(_rysWierz.Count, "wierzchołek", "wierzchołki", "wierzchołków")}. " +
                "Cofnij nadmiarowe albo zacznij figurę jako osobny obiekt.";
        return null;
    }

    /// <summary>
    /// The single centre vertex is replaced by the figure's points. For a line the first point is
    /// appended again so the outline closes.
    /// </summary>
    private int ZastapSrodekFigura(List<Wspolrzedna> punkty)
    {
        Wspolrzedna Gotowa(Wspolrzedna w) => _tworzonyKod is not null ? w : Milimetr(w);
        _rysWierz.Clear();
        foreach (var w in punkty) _rysWierz.Add(Gotowa(w));
        if (NarzedzieSzkicu == Narzedzie.RysujLinia) _rysWierz.Add(_rysWierz[0]);
        PelnyOdrys();
        return _rysWierz.Count;
    }

    /// <summary>
    /// Intersects the line through a→b with the line through c→d, using the parameters t along the
    /// first and u along the second. The new point must lie beyond b (t&gt;1) and before c
    /// (u&lt;0). The parallel test compares the sine of the angle between them with 0.0005.
    /// </summary>
    public (bool Ok, string Komunikat) WierzcholekZPrzeciecia()
    {
        if (_rysWarstwa is null && _tworzonyKod is null)
            return (false, "Wierzchołek z przecięcia dokłada się do tworzonego obiektu — najpierw zacznij go tworzyć.");
        if (_rysWierz.Count < 4)
            return (false, "Wierzchołek z przecięcia potrzebuje trzech ostatnich odcinków — postaw co najmniej cztery punkty.");
        var a = _rysWierz[^4];
        var b = _rysWierz[^3];
        var c = _rysWierz[^2];
        var d = _rysWierz[^1];
        var dx1 = b.X - a.X;
        var dy1 = b.Y - a.Y;
        var dx2 = d.X - c.X;
        var dy2 = d.Y - c.Y;
        var l1 = Math.Sqrt(dx1 * dx1 + dy1 * dy1);
        var l2 = Math.Sqrt(dx2 * dx2 + dy2 * dy2);
        if (l1 < 0.001 || l2 < 0.001)
            return (false, "Jeden z odcinków ma zerową długość — nie ma czego przecinać.");
        var wyz = dx1 * dy2 - dy1 * dx2;
        if (Math.Abs(wyz) / (l1 * l2) < 0.0005)
            return (false, "Te dwa odcinki są równoległe — przecięcia nie ma.");
        // Example: a=(0,0), b=(1,0), c=(2,1), d=(2,2) give wyz=1, t=2 and u=-1, so the point (2,0)
        // is inserted.
        var t = ((c.X - a.X) * dy2 - (c.Y - a.Y) * dx2) / wyz;
        if (t <= 1)
            return (false, "Przecięcie nie wypada na przedłużeniu pierwszego z trzech odcinków — " +
                "leży na nim albo przed nim. Punkt musi być wcięciem w przód.");
        var u = ((c.X - a.X) * dy1 - (c.Y - a.Y) * dx1) / wyz;
        if (u >= 0)
            return (false, "Przecięcie wypada po stronie ostatniego odcinka, a nie przed nim — kształt zawróciłby sam na siebie.");
        var punkt = new Wspolrzedna(a.X + t * dx1, a.Y + t * dy1);
        if (_tworzonyKod is null) punkt = Milimetr(punkt);
        // Inserting before the last two vertices puts the point between b and c, giving a, b,
        // point, c, d.
        _rysWierz.Insert(_rysWierz.Count - 2, punkt);
        PelnyOdrys();
        var odl = Math.Sqrt((punkt.X - b.X) * (punkt.X - b.X) + (punkt.Y - b.Y) * (punkt.Y - b.Y));
        return (true, $"Wierzchołek z przecięcia: X={punkt.X:0.000} Y={punkt.Y:0.000}, " +
            $"{odl:0.000} m za poprzednim punktem — " +
            $"wierzchołków: {_rysWierz.Count}.");
    }

    /// <summary>
    /// The last four vertices go to LukZPrzeciecia.Policz. On failure its error text and result are
    /// both returned.
    /// </summary>
    public (bool Ok, string Komunikat, LukZPrzeciecia.Wynik? Wynik) LukZPrzecieciaInfo()
    {
        if (_rysWarstwa is null && _tworzonyKod is null)
            return (false, "Łuk dokłada się do tworzonego obiektu — najpierw zacznij go tworzyć.", null);
        if (_rysWierz.Count < 4)
            return (false, "Łuk z przecięcia potrzebuje trzech ostatnich odcinków — postaw co najmniej cztery punkty.", null);
        var a = _rysWierz[^4];
        var b = _rysWierz[^3];
        var c = _rysWierz[^2];
        var d = _rysWierz[^1];
        var wynik = LukZPrzeciecia.Policz(a, b, c, d);
        if (!wynik.Ok) return (false, wynik.Blad!, wynik);
        return (true, "", wynik);
    }

    /// <summary>
    /// The arc's start and end overwrite b and c, and the intermediate points are inserted between
    /// them in order. If no intermediate point would appear at this density, the sketch is left
    /// untouched. The end shift is reported only when the larger of the two exceeds 0.001.
    /// </summary>
    public (bool Ok, string Komunikat) WstawLukZPrzeciecia(double gestosc)
    {
        Wspolrzedna Gotowa(Wspolrzedna w) => _tworzonyKod is not null ? w : Milimetr(w);
        var (ok, blad, wynik) = LukZPrzecieciaInfo();
        if (!ok) return (false, blad!);
        if (gestosc <= 0) return (false, "Gęstość punktów musi być większa od zera.");
        var srodki = LukZPrzeciecia.Punkty(wynik!, gestosc);
        if (srodki.Count == 0)
            return (false, $"Przy gęstości {gestosc:0.000} m na łuku o długości {wynik!.DlugoscLuku:0.000} m " +
                "nie powstałby ani jeden punkt pośredni.");
        _rysWierz[^3] = Gotowa(wynik!.Poczatek);
        _rysWierz[^2] = Gotowa(wynik.Koniec);
        var wstaw = _rysWierz.Count - 2;
        foreach (var p in srodki) _rysWierz.Insert(wstaw++, Gotowa(p));
        PelnyOdrys();
        var przesuniecie = Math.Max(wynik.PrzesuniecieP2, wynik.PrzesuniecieP3);
        return (true, $"Łuk z przecięcia: promień {wynik.Promien:0.000} m, długość {wynik.DlugoscLuku:0.000} m, " +
            $"punktów pośrednich {srodki.Count}" +
            (przesuniecie > 1e-3 ? $", koniec łuku przesunięty o {przesuniecie:0.000} m" : "") +
            $" — wierzchołków: {_rysWierz.Count}.");
    }
}
