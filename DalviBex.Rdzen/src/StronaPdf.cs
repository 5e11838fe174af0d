using System.Globalization;
using System.Text;

namespace DalviBex.Rdzen;

/// <summary>
/// Strona PDF składana z tekstu, linii i obrazu; położenia w milimetrach od lewego górnego rogu
/// kartki, tekst na linii bazowej <c>y</c>. <see cref="Tresc"/> to strumień treści strony dla
/// <see cref="RendererPdf.ZlozPdf"/>. Pisma to wbudowane kroje PDF (<see cref="Pismo.Zasob"/>) w kodowaniu
/// Windows-1252 z dodanymi ł, Ł, ogonkiem i kropką; pozostałe polskie litery składa się z litery i znaku
/// diakrytycznego (przeglądarki bez pełnych krojów też je pokażą), z tekstem zastępczym /ActualText.
/// Znaki greckie i kilka matematycznych idą krojem Symbol (zasób F3).
/// </summary>
public sealed class StronaPdf
{
    /// <summary>Punktów PDF w milimetrze.</summary>
    public const double PunktyNaMm = 72.0 / 25.4;
    /// <summary>Nazwa zasobu logo (obraz przekazany do <see cref="RendererPdf.ZlozPdf"/> jako <c>logo</c>).</summary>
    internal const string ZasobLogo = "Logo";
    /// <summary>Zasób kroju Symbol.</summary>
    internal const string ZasobSymbol = "F3";
    private const string Czarny = "0 0 0", Szary = "0.45 0.45 0.45";
    private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;
    private static readonly Pismo Zwykle = new(KrojPisma.Helvetica, false, false);

    private readonly StringBuilder _t = new();
    private readonly double _wysMm;

    public StronaPdf(double szerMm, double wysMm)
    {
        SzerokoscMm = szerMm;
        _wysMm = wysMm;
    }

    public double SzerokoscMm { get; }
    public double WysokoscMm => _wysMm;

    /// <summary>Strumień treści strony (operatory PDF).</summary>
    public string Tresc => _t.ToString();

    /// <summary>
    /// InvariantCulture keeps a dot as the decimal separator, which PDF requires. Up to three
    /// decimals are kept and trailing zeros dropped: 2.5 → "2.5", 1.0 → "1".
    /// </summary>
    internal static string L(double v) => v.ToString("0.###", Ci);
    private double X(double mm) => mm * PunktyNaMm;
    /// <summary>
    /// PDF's origin is bottom-left with y up, while callers measure from the top. On a 297 mm page,
    /// y = 10 mm gives 287 × 2.835 ≈ 813.5 pt.
    /// </summary>
    private double Y(double mm) => (_wysMm - mm) * PunktyNaMm;

    /// <summary>Tekst od <paramref name="x"/> na linii bazowej <paramref name="y"/> (mm); <paramref name="druk"/> = false —
    /// napis formularza (objaśnienie, linia kropek) szarym kolorem.</summary>
    public void Tekst(string t, double x, double y, double pt = 9, bool pogrubiony = false, bool druk = true)
        => Kawalkami(_t, t, X(x), Y(y), pt, Pismo(pogrubiony, false), druk ? Czarny : Szary);

    /// <summary>Tekst w kolorze <paramref name="rgbPdf"/> („r g b”, składowe 0–1).</summary>
    public void TekstRgb(string t, double x, double y, double pt, bool pogrubiony, string rgbPdf)
        => Kawalkami(_t, t, X(x), Y(y), pt, Pismo(pogrubiony, false), rgbPdf);

    /// <summary>Tekst kończący się na <paramref name="xPrawy"/> (mm).</summary>
    public void TekstDoPrawej(string t, double xPrawy, double y, double pt, bool pogrubiony = false)
    {
        var p = Pismo(pogrubiony, false);
        Kawalkami(_t, t, X(xPrawy) - Szerokosc(t, pt, p), Y(y), pt, p, Czarny);
    }

    /// <summary>Tekst wyśrodkowany między <paramref name="x0"/> a <paramref name="x1"/> (mm).</summary>
    public void TekstSrodek(string t, double x0, double x1, double y, double rozmiar,
        bool pogrubiony = false, bool kursywa = false, bool druk = true)
    {
        var p = Pismo(pogrubiony, kursywa);
        // Centring: the left edge is (x0 + x1 − width) / 2 in points.
        Kawalkami(_t, t, (X(x0) + X(x1) - Szerokosc(t, rozmiar, p)) / 2, Y(y), rozmiar, p, druk ? Czarny : Szary);
    }

    /// <summary>Para „etykieta wartość”: etykieta zwykłym pismem, zaraz za nią wartość pogrubiona.</summary>
    public void Para(string etykieta, string wartosc, double x, double y, double pt)
    {
        Kawalkami(_t, etykieta, X(x), Y(y), pt, Zwykle, Czarny);
        // The value starts exactly at the label's width, so any gap must be part of the label.
        Kawalkami(_t, wartosc, X(x) + Szerokosc(etykieta, pt, Zwykle), Y(y), pt, Pismo(true, false), Czarny);
    }

    /// <summary>Szerokość pary z <see cref="Para"/> — w milimetrach.</summary>
    public static double SzerokoscPary(string etykieta, string wartosc, double pt)
        => (Szerokosc(etykieta, pt, Zwykle) + Szerokosc(wartosc, pt, new Pismo(KrojPisma.Helvetica, true, false))) / PunktyNaMm;

    /// <summary>Odcinek (mm) o grubości <paramref name="gruboscMm"/>.</summary>
    public void Linia(double x1, double y1, double x2, double y2, double gruboscMm)
        => _t.Append($"q 0 0 0 RG {L(gruboscMm * PunktyNaMm)} w 0 J {L(X(x1))} {L(Y(y1))} m {L(X(x2))} {L(Y(y2))} l S Q\n");

    /// <summary>Logo: lewy górny róg w (<paramref name="x"/>, <paramref name="y"/>), wysokość <paramref name="wysokoscMm"/>,
    /// szerokość z proporcji obrazu. Obraz trafia do pliku przez parametr <c>logo</c> <see cref="RendererPdf.ZlozPdf"/>.</summary>
    public void Obraz(ObrazPdf o, double x, double y, double wysokoscMm)
    {
        // The width below divides by the height; a non-positive height draws nothing.
        if (o.Wysokosc <= 0) return;
        // Width keeps the image proportions: a 400×100 image at 10 mm high is 40 mm wide.
        double w = wysokoscMm * o.Szerokosc / o.Wysokosc;
        // An image is drawn in the unit square, so cm scales it to w × h points. It then places
        // the lower-left corner, which lies wysokoscMm below the given top edge.
        _t.Append($"q {L(X(w) - X(0))} 0 0 {L(wysokoscMm * PunktyNaMm)} {L(X(x))} {L(Y(y + wysokoscMm))} cm /{ZasobLogo} Do Q\n");
    }

    private static Pismo Pismo(bool pogrubiony, bool kursywa) => new(KrojPisma.Helvetica, pogrubiony, kursywa);

    /// <summary>Szerokość tekstu zwykłą Helvetiką — w punktach.</summary>
    public static double Szerokosc(string tekst, double pt, bool druk = true) => Szerokosc(tekst, pt, Zwykle);

    /// <summary>Szerokość tekstu pismem <paramref name="pismo"/> — w punktach.</summary>
    public static double Szerokosc(string tekst, double pt, Pismo pismo)
    {
        double suma = 0;
        foreach (char c in tekst)
            suma += Kod(c, out byte k) ? SzerokoscZnaku(pismo, k)
                : Zlozone.TryGetValue(c, out var z) ? SzerokoscZnaku(pismo, (byte)z.Litera)
                : Symbol(c, out _, out int ws) ? ws : SzerokoscZnaku(pismo, (byte)'?');
        // Metrics are in 1/1000 em: Helvetica 'A' (667) at 9 pt is 6.003 pt.
        return suma * pt / 1000;
    }

    /// <summary>
    /// Tekst od punktu (<paramref name="xPt"/>, <paramref name="yPt"/>) w układzie PDF (punkty, oś y w górę), kolorem
    /// <paramref name="kolorRgb"/> („r g b”), kawałkami: ciągi znaków kodowania kroju, litery złożone z litery i znaku
    /// diakrytycznego, ciągi znaków kroju Symbol; znaki, których nie ma w żadnym, zastępuje „?”.
    /// </summary>
    public static void Kawalkami(StringBuilder t, string tekst, double xPt, double yPt, double pt, Pismo pismo, string kolorRgb)
    {
        if (tekst.Length == 0) return;
        // Each call is one BT…ET block. Td sets the start and each Tj advances the pen from there.
        t.Append($"BT {kolorRgb} rg {L(xPt)} {L(yPt)} Td");
        string? biezacy = null;
        var kawalek = new List<byte>();
        void Zamknij()
        {
            if (kawalek.Count == 0) return;
            t.Append(' ').Append(Literal(kawalek)).Append(" Tj");
            kawalek.Clear();
        }
        void Pismo(string zasob)
        {
            // A Tj always uses the font set last, so the run is closed before each Tf. Tf is
            // skipped when the font is unchanged.
            if (zasob == biezacy) return;
            Zamknij();
            t.Append($" /{zasob} {L(pt)} Tf");
            biezacy = zasob;
        }
        foreach (char c in tekst)
        {
            if (Kod(c, out byte kod)) Pismo(pismo.Zasob);
            else if (Zlozone.TryGetValue(c, out var z))
            {
                // Compositions use the text font and write their own operators, so the pending run
                // is flushed first. The continue keeps kod out of the run.
                Pismo(pismo.Zasob);
                Zamknij();
                Zloz(t, c, z, pismo, pt);
                continue;
            }
            else if (Symbol(c, out kod, out _)) Pismo(ZasobSymbol);
            else { Pismo(pismo.Zasob); kod = (byte)'?'; }
            kawalek.Add(kod);
        }
        Zamknij();
        t.Append(" ET\n");
    }

    /// <summary>Litera złożona: litera, cofnięcie, znak diakrytyczny (podniesiony nad wielką literą) i dosunięcie
    /// do szerokości litery — w sekwencji z tekstem zastępczym.</summary>
    private static void Zloz(StringBuilder t, char c, (char Litera, byte Znak, bool Ogonek) z, Pismo pismo, double pt)
    {
        double wl = SzerokoscZnaku(pismo, (byte)z.Litera), wz = SzerokoscZnaku(pismo, z.Znak);
        // podniesienie is in 1/1000 em; pochylenie is the italic slant in degrees.
        var (podniesienie, pochylenie) = (pismo.Kroj, pismo.Pogrubienie, pismo.Kursywa) switch
        {
            (KrojPisma.Helvetica, false, var k) => (195, k ? 12 : 0),
            (KrojPisma.Helvetica, true, var k) => (186, k ? 12 : 0),
            (KrojPisma.Times, false, false) => (212, 0),
            (KrojPisma.Times, true, false) => (215, 0),
            (KrojPisma.Times, false, true) => (212, 15.5),
            (KrojPisma.Times, true, true) => (207, 15),
            (_, _, var k) => (136, k ? 12 : 0),
        };
        // Ogonki and lowercase letters take the mark at its own height. On an uppercase letter an
        // acute or dot is raised by podniesienie (1/1000 em) to clear the cap.
        int wznies = z.Ogonek || char.IsLower(c) ? 0 : podniesienie;
        // The letter's advance is wl, so TJ [wl - dx] steps back to dx and the mark starts there.
        // For a Helvetica 'ą' (a 556, ogonek 333), dx = 223 and the mark ends at 556. For 'ć' (c
        // 500, acute 333), dx = 83.5 and the mark ends at 416.5. Italic slant shifts a raised mark
        // right by wznies·tan(angle).
        double dx = z.Ogonek ? wl - wz : (wl - wz) / 2 + wznies * Math.Tan(pochylenie * Math.PI / 180);
        // ActualText holds the real character as UTF-16BE hex behind the FEFF byte-order mark, so
        // copying and searching yield 'ą' and not "a˛". A char is one UTF-16 unit, so four hex
        // digits suffice.
        t.Append($" /Span << /ActualText <FEFF{(int)c:X4}> >> BDC [{Literal([(byte)z.Litera])} {L(wl - dx)}] TJ");
        // Ts takes text-space units, so the rise is wznies·pt/1000 points. It must be reset to 0
        // after the mark, or the text that follows stays raised.
        if (wznies > 0) t.Append($" {L(wznies * pt / 1000)} Ts");
        t.Append(' ').Append(Literal([z.Znak])).Append(" Tj");
        if (wznies > 0) t.Append(" 0 Ts");
        // This moves the pen from the mark's end to the letter's end, so the next glyph starts
        // where a plain letter would. For 'ć' this is [-83.5], a move right by 83.5. It is skipped
        // when the mark already ends at wl, as the ogonek does.
        if (Math.Abs(dx + wz - wl) > 1e-9) t.Append($" [{L(dx + wz - wl)}] TJ");
        t.Append(" EMC");
    }

    /// <summary>Łańcuch PDF „(…)” z bajtami spoza ASCII jako ósemkowe \ooo — strumień zostaje czystym ASCII.</summary>
    internal static string Literal(IEnumerable<byte> bajty)
    {
        var sb = new StringBuilder("(");
        foreach (byte b in bajty)
        {
            // Parentheses and backslash are escaped so the string stays balanced. Other bytes
            // outside 32–126 become three octal digits, e.g. 143 → \217.
            if (b is (byte)'(' or (byte)')' or (byte)'\\') sb.Append('\\').Append((char)b);
            else if (b < 32 || b > 126) sb.Append('\\').Append(Convert.ToString(b, 8).PadLeft(3, '0'));
            else sb.Append((char)b);
        }
        return sb.Append(')').ToString();
    }

    // ---- kodowanie i metryka wbudowanych krojów ----

    /// <summary>Znaki kodów 128–255: Windows-1252 z ł i Ł na wolnych kodach 143 i 144 („\0” — brak).</summary>
    private const string Gorne =
        "€\0‚ƒ„…†‡ˆ‰Š‹Œ\0ŽŁł‘’“”•–—˜™š›œ\0žŸ\u00a0¡¢£¤¥¦§¨©ª«¬\u00ad®¯°±²³´µ¶·¸¹º»¼½¾¿" +
        "ÀÁÂÃÄÅÆÇÈÉÊËÌÍÎÏÐÑÒÓÔÕÖ×ØÙÚÛÜÝÞßàáâãäåæçèéêëìíîïðñòóôõö÷øùúûüýþÿ";

    /// <summary>Różnice względem /WinAnsiEncoding na wolnych kodach: znaki diakrytyczne i ł.</summary>
    internal const string Roznice = "[129 /ogonek 141 /dotaccent 143 /Lslash 144 /lslash]";

    /// <summary>
    /// Ogonek and Kropka must match the codes in Roznice; 180 is the acute already in WinAnsi.
    /// </summary>
    private const byte Ogonek = 129, Kropka = 141, Akcent = 180;

    /// <summary>Polskie litery składane z litery i znaku diakrytycznego (ogonek po prawej, akcent i kropka środkiem).</summary>
    private static readonly Dictionary<char, (char Litera, byte Znak, bool Ogonek)> Zlozone = new()
    {
        ['ą'] = ('a', Ogonek, true), ['ę'] = ('e', Ogonek, true), ['Ą'] = ('A', Ogonek, true), ['Ę'] = ('E', Ogonek, true),
        ['ć'] = ('c', Akcent, false), ['ń'] = ('n', Akcent, false), ['ś'] = ('s', Akcent, false), ['ź'] = ('z', Akcent, false),
        ['Ć'] = ('C', Akcent, false), ['Ń'] = ('N', Akcent, false), ['Ś'] = ('S', Akcent, false), ['Ź'] = ('Z', Akcent, false),
        ['ż'] = ('z', Kropka, false), ['Ż'] = ('Z', Kropka, false),
    };

    private static readonly Dictionary<char, byte> Kody = ZbudujKody();

    private static Dictionary<char, byte> ZbudujKody()
    {
        var d = new Dictionary<char, byte>();
        for (int i = 0; i < Gorne.Length; i++)
            if (Gorne[i] != '\0') d[Gorne[i]] = (byte)(128 + i);
        return d;
    }

    /// <summary>Kod znaku w kodowaniu krojów tekstowych.</summary>
    internal static bool Kod(char c, out byte kod)
    {
        // Printable ASCII maps to itself; a tab is drawn as a space.
        if (c is >= ' ' and <= '~') { kod = (byte)c; return true; }
        if (c == '\t') { kod = (byte)' '; return true; }
        return Kody.TryGetValue(c, out kod);
    }

    // Symbol: znak, kod w kroju Symbol, szerokość (1/1000 em).
    private const string ZnakiSymbolu = "ΑΒΓΔΕΖΗΘΙΚΛΜΝΞΟΠΡΣΤΥΦΧΨΩαβγδεζηθικλμνξοπρστυφχψως∆≤≥≠≈∞√";
    /// <summary>
    /// KodySymbolu and SzerokosciSymbolu are indexed in step with ZnakiSymbolu, so all three must
    /// stay the same length and order.
    /// </summary>
    private const string KodySymbolu = "ABGDEZHQIKLMNXOPRSTUFCYWabgdezhqiklmnxoprstufcywVD\u00a3\u00b3\u00b9\u00bb\u00a5\u00d6";
    private static readonly short[] SzerokosciSymbolu =
    {
        722, 667, 603, 612, 611, 611, 722, 741, 333, 722, 686, 889, 722, 645, 722, 768, 556, 592, 611, 690, 763, 722, 795, 768,
        631, 549, 411, 494, 439, 494, 603, 521, 329, 549, 549, 576, 521, 493, 549, 549, 549, 603, 439, 576, 521, 549, 686, 686, 439,
        612, 549, 549, 549, 549, 713, 549,
    };

    private static bool Symbol(char c, out byte kod, out int szer)
    {
        int i = ZnakiSymbolu.IndexOf(c);
        kod = i < 0 ? (byte)0 : (byte)KodySymbolu[i];
        szer = i < 0 ? 0 : SzerokosciSymbolu[i];
        return i >= 0;
    }

    /// <summary>Szerokości kodów 32–255 (1/1000 em) według metryk AFM krojów Helvetica i Times
    /// (kursywa Helvetiki ma szerokości prostej).</summary>
    private static readonly Dictionary<string, short[]> Metryki = new()
    {
        ["H"] = Tablica("278 278 355 556 556 889 667 191 333 333 389 584 278 333 278 278 556 556 556 556 556 556 556 556 556 556 278 278 584 584 584 556 1015 667 667 722 722 667 611 778 722 278 500 667 556 833 722 778 667 778 722 667 611 722 667 944 667 667 611 278 278 278 469 556 333 556 556 500 556 556 278 556 556 222 222 500 222 833 556 556 556 556 333 500 278 556 500 722 500 500 500 334 260 334 584 0 556 333 222 556 333 1000 556 556 333 1000 667 333 1000 333 611 556 222 222 222 333 333 350 556 1000 333 1000 500 333 944 0 500 667 278 333 556 556 556 556 260 556 333 737 370 556 584 333 737 333 400 584 333 333 333 578 537 278 333 333 365 556 834 834 834 611 667 667 667 667 667 667 1000 722 667 667 667 667 278 278 278 278 722 722 778 778 778 778 778 584 778 722 722 722 722 667 667 611 556 556 556 556 556 556 889 500 556 556 556 556 278 278 278 278 556 556 556 556 556 556 556 584 611 556 556 556 556 500 556 500"),
        ["HB"] = Tablica("278 333 474 556 556 889 722 238 333 333 389 584 278 333 278 278 556 556 556 556 556 556 556 556 556 556 333 333 584 584 584 611 975 722 722 722 722 667 611 778 722 278 556 722 611 833 722 778 667 778 722 667 611 722 667 944 667 667 611 333 278 333 584 556 333 556 611 556 611 556 333 611 611 278 278 556 278 889 611 611 611 611 389 556 333 611 556 778 556 556 500 389 280 389 584 0 556 333 278 556 500 1000 556 556 333 1000 667 333 1000 333 611 611 278 278 278 500 500 350 556 1000 333 1000 556 333 944 0 500 667 278 333 556 556 556 556 280 556 333 737 370 556 584 333 737 333 400 584 333 333 333 611 556 278 333 333 365 556 834 834 834 611 722 722 722 722 722 722 1000 722 667 667 667 667 278 278 278 278 722 722 778 778 778 778 778 584 778 722 722 722 722 667 667 611 556 556 556 556 556 556 889 556 556 556 556 556 278 278 278 278 611 611 611 611 611 611 611 584 611 611 611 611 611 556 611 556"),
        ["T"] = Tablica("250 333 408 500 500 833 778 180 333 333 500 564 250 333 250 278 500 500 500 500 500 500 500 500 500 500 278 278 564 564 564 444 921 722 667 667 722 611 556 722 722 333 389 722 611 889 722 722 556 722 667 556 611 722 722 944 722 722 611 333 278 333 469 500 333 444 500 444 500 444 333 500 500 278 278 500 278 778 500 500 500 500 333 389 278 500 500 722 500 500 444 480 200 480 541 0 500 333 333 500 444 1000 500 500 333 1000 556 333 889 333 611 611 278 333 333 444 444 350 500 1000 333 980 389 333 722 0 444 722 250 333 500 500 500 500 200 500 333 760 276 500 564 333 760 333 400 564 300 300 333 510 453 250 333 300 310 500 750 750 750 444 722 722 722 722 722 722 889 667 611 611 611 611 333 333 333 333 722 722 722 722 722 722 722 564 722 722 722 722 722 722 556 500 444 444 444 444 444 444 667 444 444 444 444 444 278 278 278 278 500 500 500 500 500 500 500 564 500 500 500 500 500 500 500 500"),
        ["TB"] = Tablica("250 333 555 500 500 1000 833 278 333 333 500 570 250 333 250 278 500 500 500 500 500 500 500 500 500 500 333 333 570 570 570 500 930 722 667 722 722 667 611 778 778 389 500 778 667 944 722 778 611 778 722 556 667 722 722 1000 722 722 667 333 278 333 581 500 333 500 556 444 556 444 333 500 556 278 333 556 278 833 556 500 556 556 444 389 333 556 500 722 500 500 444 394 220 394 520 0 500 333 333 500 500 1000 500 500 333 1000 556 333 1000 333 667 667 278 333 333 500 500 350 500 1000 333 1000 389 333 722 0 444 722 250 333 500 500 500 500 220 500 333 747 300 500 570 333 747 333 400 570 300 300 333 601 540 250 333 300 330 500 750 750 750 500 722 722 722 722 722 722 1000 722 667 667 667 667 389 389 389 389 722 722 778 778 778 778 778 570 778 722 722 722 722 722 611 556 500 500 500 500 500 500 722 444 444 444 444 444 278 278 278 278 500 556 500 500 500 500 500 570 500 556 556 556 556 500 556 500"),
        ["TI"] = Tablica("250 333 420 500 500 833 778 214 333 333 500 675 250 333 250 278 500 500 500 500 500 500 500 500 500 500 333 333 675 675 675 500 920 611 611 667 722 611 611 722 722 333 444 667 556 833 667 722 611 722 611 500 556 722 611 833 611 556 556 389 278 389 422 500 333 500 500 444 500 444 278 500 500 278 278 444 278 722 500 500 500 500 389 389 278 500 444 667 444 444 389 400 275 400 541 0 500 333 333 500 556 889 500 500 333 1000 500 333 944 333 556 556 278 333 333 556 556 350 500 889 333 980 389 333 667 0 389 556 250 389 500 500 500 500 275 500 333 760 276 500 675 333 760 333 400 675 300 300 333 514 523 250 333 300 310 500 750 750 750 500 611 611 611 611 611 611 889 667 611 611 611 611 333 333 333 333 722 667 722 722 722 722 722 675 722 722 722 722 722 556 611 500 500 500 500 500 500 500 667 444 444 444 444 444 278 278 278 278 500 500 500 500 500 500 500 675 500 500 500 500 500 444 500 444"),
        ["TBI"] = Tablica("250 389 555 500 500 833 778 278 333 333 500 570 250 333 250 278 500 500 500 500 500 500 500 500 500 500 333 333 570 570 570 500 832 667 667 667 722 667 667 722 778 389 500 667 611 889 722 722 611 722 667 556 611 722 667 889 667 611 611 333 278 333 570 500 333 500 500 444 500 444 333 500 556 278 278 500 278 778 556 500 500 500 389 389 278 556 444 667 500 444 389 348 220 348 570 0 500 333 333 500 500 1000 500 500 333 1000 556 333 944 333 611 611 278 333 333 500 500 350 500 1000 333 1000 389 333 722 0 389 611 250 389 500 500 500 500 220 500 333 747 266 500 606 333 747 333 400 570 300 300 333 532 500 250 333 300 300 500 750 750 750 500 667 667 667 667 667 667 944 667 667 667 667 667 389 389 389 389 722 722 722 722 722 722 722 570 722 722 722 722 722 611 611 500 500 500 500 500 500 500 722 444 444 444 444 444 278 278 278 278 500 556 500 500 500 500 500 570 500 556 556 556 556 444 500 444"),
    };

    /// <summary>
    /// Space-separated integers, 224 of them for codes 32–255.
    /// </summary>
    private static short[] Tablica(string s) => s.Split(' ').Select(short.Parse).ToArray();

    /// <summary>Tablica szerokości kodów 32–255 dla kroju; null — Courier (stałe 600).</summary>
    private static short[]? TablicaPisma(Pismo p) => p.Kroj switch
    {
        KrojPisma.Helvetica => Metryki[p.Pogrubienie ? "HB" : "H"],
        KrojPisma.Times => Metryki[(p.Pogrubienie, p.Kursywa) switch
            { (false, false) => "T", (true, false) => "TB", (false, true) => "TI", _ => "TBI" }],
        _ => null,
    };

    /// <summary>
    /// Indexing starts at code 32, so kod must be at least 32. Kroje without a table use a fixed
    /// 600.
    /// </summary>
    private static int SzerokoscZnaku(Pismo p, byte kod) => TablicaPisma(p) is { } t ? t[kod - 32] : 600;

    /// <summary>Słownik kroju tekstowego o nazwie bazowej <paramref name="nazwa"/> dla <paramref name="pismo"/> —
    /// z kodowaniem polskich liter i szerokościami, którymi liczy <see cref="Szerokosc(string, double, Pismo)"/>.</summary>
    internal static string SlownikPisma(string nazwa, Pismo pismo)
    {
        var sb = new StringBuilder($"<< /Type /Font /Subtype /Type1 /BaseFont /{nazwa} ");
        // The Differences entries place the ogonek, dot and ł glyphs on codes that are unused in
        // WinAnsi.
        sb.Append($"/Encoding << /Type /Encoding /BaseEncoding /WinAnsiEncoding /Differences {Roznice} >> ");
        sb.Append("/FirstChar 32 /LastChar 255 /Widths [");
        // These widths must come from the same table as Szerokosc, or the viewer's advances differ
        // from the computed layout.
        for (int k = 32; k <= 255; k++) sb.Append(k > 32 ? " " : "").Append(SzerokoscZnaku(pismo, (byte)k));
        return sb.Append("] >>").ToString();
    }
}
