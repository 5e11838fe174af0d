/*
 * Reads a sectioned `klucz = wartość` text file into fresh configuration objects for slopes,
 * stairs, retaining walls, inner outlines, dotting and fill patterns, then publishes them
 * together. Outlines, dotting and fills also go to the current map catalog through Zastosuj. All
 * state is static and shared: the catalog reference, the loaded configurations and the public
 * parameter properties. UstawKatalog and Wczytaj may be called in either order, because both end
 * in Zastosuj, so whichever runs last hands the latest configuration over.
 */
using System.Globalization;

namespace DalviBex.Rdzen;

/// <summary>
/// Symbolizacja mapy z pliku <c>.sym</c>: parametry znaków skarp, schodów i ścian oporowych oraz
/// obrysy wewnętrzne, kropkowanie i wzory wypełnień wg kodów obiektów, które trafiają do katalogu mapy
/// (<see cref="UstawKatalog"/>). Plik to sekcje <c>[skarpa]</c>, <c>[schody]</c>, <c>[scianaOporowa]</c>,
/// <c>[obrysy]</c>, <c>[kropkowanie]</c>, <c>[wypelnienia]</c> z wierszami <c>klucz = wartość</c>;
/// znaki i wzory mają klucze <c>znak KOD</c>, <c>wzor KOD</c>, <c>odcinek KOD</c>, <c>okrag KOD</c>, <c>luk KOD</c>.
/// </summary>
public static class Symbolizacja
{
    /// <summary>Kreska konturu: kolor ARGB, grubość w pikselach i rodzaj linii.</summary>
    public sealed record Kontur(uint KolorArgb, double Grubosc, StylLinii Wzor);

    /// <summary>Parametry znaku skarpy wraz z wyglądem kresek i linii góry.</summary>
    public sealed class ParametrySkarpy
    {
        public double SkalaBazowa { get; set; } = 500;
        public double OdstepMm { get; set; } = 2.0;
        public double DlugoscKreskiMm { get; set; } = 2.0;
        public double WspGlebokosc { get; set; } = 0.5;
        public double WidocznyOdSkali { get; set; } = 2000;
        public bool FallbackKolorem { get; set; } = true;
        public uint KolorKresek { get; set; } = 0xFF000000;
        public double GruboscKresek { get; set; } = 1.0;
        public Kontur GoraNieumocniona { get; set; } = new(0xFF000000, 1.2, StylLinii.Kreskowana);
        public Kontur GoraUmocniona { get; set; } = new(0xFF000000, 1.2, StylLinii.Ciagla);
        public uint KolorWypelnieniaFallback { get; set; } = 0x50B9A57A;
    }

    /// <summary>
    /// Stays null until UstawKatalog is called. While it is null, Zastosuj does nothing and the
    /// loaded configuration waits here until a catalog is set.
    /// </summary>
    private static KatalogMapy? _katalog;
    private static KonfiguracjaWypelnien _wypelnienia = new();
    private static KonfigSymbolizacji _obrysy = new(), _kropkowanie = new();

    public static ParametrySkarpy Skarpa { get; private set; } = new();
    public static SymbolizatorSchodow.Konfiguracja Schody { get; private set; } = new();
    public static SymbolizatorScianyOporowej.Konfiguracja ScianaOporowa { get; private set; } = new();

    /// <summary>Czy wzory wypełnień rysować na ekranie (wyłączone — katalog dostaje pustą konfigurację wypełnień).</summary>
    public static bool WypelnieniaNaEkranie { get; set; } = true;

    /// <summary>Katalog mapy, któremu symbolizacja przekazuje obrysy, kropkowanie i wypełnienia.</summary>
    public static void UstawKatalog(KatalogMapy? katalog)
    {
        _katalog = katalog;
        Zastosuj();
    }

    /// <summary>Wczytuje plik symbolizacji i przekazuje go bieżącemu katalogowi mapy.</summary>
    public static void Wczytaj(string sciezka)
    {
        // Everything is built into new local objects, so a file that throws partway leaves the
        // previously loaded settings and properties unchanged.
        var sk = new ParametrySkarpy();
        var schody = new SymbolizatorSchodow.Konfiguracja();
        var sciana = new SymbolizatorScianyOporowej.Konfiguracja();
        var wyp = new KonfiguracjaWypelnien();
        KonfigSymbolizacji obrysy = new(), kropki = new();
        string sekcja = "";
        int nr = 0;
        foreach (var surowy in File.ReadLines(sciezka))
        {
            nr++;
            // Everything after the first '#' is dropped, including inside a value, so values
            // cannot contain '#'.
            var w = surowy.Split('#')[0].Trim();
            if (w.Length == 0) continue;
            // Lines before the first header have an empty section name. Like lines in an
            // unrecognised section, they are ignored, but they must still contain '='.
            if (w.StartsWith('[') && w.EndsWith(']')) { sekcja = w[1..^1].Trim(); continue; }
            var kv = w.Split('=', 2);
            if (kv.Length < 2) throw new FormatException($"{sciezka}:{nr}: brak „=” w „{w}”");
            string klucz = kv[0].Trim(), wart = kv[1].Trim();
            // Splits the key into at most two words, e.g. "wzor PAS" gives ["wzor", "PAS"], which
            // the pattern matches below use.
            string[] kl = klucz.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (sekcja)
                {
                    case "skarpa":
                        // Unrecognised keys in the skarpa, schody and scianaOporowa sections are
                        // ignored silently.
                        switch (klucz)
                        {
                            case "skalaBazowa": sk.SkalaBazowa = L(wart); break;
                            case "odstepMm": sk.OdstepMm = L(wart); break;
                            case "dlugoscKreskiMm": sk.DlugoscKreskiMm = L(wart); break;
                            case "wspGlebokosc": sk.WspGlebokosc = L(wart); break;
                            case "widocznyOdSkali": sk.WidocznyOdSkali = L(wart); break;
                            // Only the exact text "tak" gives true; any other value, including
                            // "Tak", gives false.
                            case "fallbackKolorem": sk.FallbackKolorem = wart == "tak"; break;
                            case "kolorKresek": sk.KolorKresek = Kolor(wart); break;
                            case "gruboscKresek": sk.GruboscKresek = L(wart); break;
                            case "goraNieumocniona": sk.GoraNieumocniona = KonturZ(wart); break;
                            case "goraUmocniona": sk.GoraUmocniona = KonturZ(wart); break;
                            case "kolorWypelnienia": sk.KolorWypelnieniaFallback = Kolor(wart); break;
                        }
                        break;
                    case "schody":
                        switch (klucz)
                        {
                            case "skalaBazowa": schody.SkalaBazowa = L(wart); break;
                            case "odstepMm": schody.OdstepMm = L(wart); break;
                            case "widocznyOdSkali": schody.WidocznyOdSkali = L(wart); break;
                        }
                        break;
                    case "scianaOporowa":
                        switch (klucz)
                        {
                            case "skalaBazowa": sciana.SkalaBazowa = L(wart); break;
                            case "odstepMm": sciana.OdstepMm = L(wart); break;
                            case "dlugoscKreskiMm": sciana.DlugoscKreskiMm = L(wart); break;
                            case "widocznyOdSkali": sciana.WidocznyOdSkali = L(wart); break;
                        }
                        break;
                    case "obrysy" or "kropkowanie":
                        // cfg refers to one of the local objects, so the assignments below fill
                        // that object directly.
                        var cfg = sekcja == "obrysy" ? obrysy : kropki;
                        if (klucz == "skalaBazowa") cfg.SkalaBazowa = L(wart);
                        else if (klucz == "widocznyOdSkali") cfg.WidocznyOdSkali = L(wart);
                        else if (kl is ["znak", var kod]) cfg.Kody[kod] = Znak(Pola(wart));
                        break;
                    case "wypelnienia":
                        if (klucz == "skalaBazowa") wyp.SkalaBazowa = L(wart);
                        else if (klucz == "widocznyOdSkali") wyp.WidocznyOdSkali = L(wart);
                        else if (klucz == "maksOdcinkow") wyp.MaksOdcinkow = (int)L(wart);
                        else if (kl is ["wzor", var kodW]) wyp.Kody[kodW] = Wzor(Pola(wart));
                        else if (kl is [var rodzaj, var kodE] && wyp.Wzor(kodE) is { } wz) DodajElement(wz, rodzaj, wart);
                        else throw new FormatException($"nieznany klucz „{klucz}”");
                        break;
                }
            }
            catch (Exception ex) when (ex is FormatException or OverflowException)
            {
                throw new FormatException($"{sciezka}:{nr}: {ex.Message}", ex);
            }
        }
        (Skarpa, Schody, ScianaOporowa, _wypelnienia, _obrysy, _kropkowanie) = (sk, schody, sciana, wyp, obrysy, kropki);
        Zastosuj();
    }

    private static void Zastosuj()
    {
        if (_katalog is null) return;
        _katalog.Obrysy = _obrysy;
        _katalog.Kropkowanie = _kropkowanie;
        // With screen fills switched off, the catalog gets an empty configuration, while the
        // loaded one is kept for a later Zastosuj. The flag is read only here, so a change takes
        // effect on the next UstawKatalog or Wczytaj.
        _katalog.Wypelnienia = WypelnieniaNaEkranie ? _wypelnienia : new KonfiguracjaWypelnien();
    }

    /// <summary>
    /// Missing fields take the defaults shown. For example, "wzor=kreskowa grubosc=0.25" gives
    /// offset 0.5, dash 1.5 and gap 1.0.
    /// </summary>
    private static ZnakObrysu Znak(Dictionary<string, string> p) => new()
    {
        Wzor = p.GetValueOrDefault("wzor", "ciagla"),
        GruboscMm = p.TryGetValue("grubosc", out var g) ? L(g) : 0.18,
        OdsuniecieMm = p.TryGetValue("odsuniecie", out var o) ? L(o) : 0.5,
        KreskaMm = p.TryGetValue("kreska", out var k) ? L(k) : 1.5,
        PrzerwaMm = p.TryGetValue("przerwa", out var pr) ? L(pr) : 1.0,
        KropkaMm = p.TryGetValue("kropka", out var kr) ? L(kr) : 0.3,
        RozstawMm = p.TryGetValue("rozstaw", out var r) ? L(r) : 2.0,
    };

    /// <summary>
    /// Offset and thickness stay null when the fields are absent, unlike spacing and row height,
    /// which default to 10 and 5.
    /// </summary>
    private static WzorWypelnienia Wzor(Dictionary<string, string> p) => new()
    {
        RozstawMm = p.TryGetValue("rozstaw", out var r) ? L(r) : 10,
        OdstepWierszaMm = p.TryGetValue("wiersz", out var w) ? L(w) : 5,
        Zaczepienie = p.GetValueOrDefault("zaczepienie", "srodekCiezkosci"),
        PrzesuniecieMm = p.TryGetValue("przesuniecie", out var s) ? L(s) : null,
        GruboscMm = p.TryGetValue("grubosc", out var g) ? L(g) : null,
    };

    /// <summary>Dodaje do wzoru odcinek, okrąg albo łuk (liczby w mm), w elemencie o fazie podanej jako <c>faza=n</c>.</summary>
    private static void DodajElement(WzorWypelnienia wzor, string rodzaj, string wart)
    {
        var slowa = wart.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Takes the number after the first "faza=" word. Without one, the phase is -1, so every
        // element line without a phase goes into the same element.
        int faza = slowa.FirstOrDefault(s => s.StartsWith("faza=", StringComparison.Ordinal)) is { } f ? int.Parse(f[5..], CultureInfo.InvariantCulture) : -1;
        // The remaining words must be numbers. For "0 0 5 0 faza=1" this gives [0, 0, 5, 0] with
        // phase 1.
        double[] liczby = [.. slowa.Where(s => !s.StartsWith("faza=", StringComparison.Ordinal)).Select(L)];
        // Lines with the same phase add to one shared element. A new element is created only for a
        // phase not yet present in the pattern.
        var el = wzor.Elementy.FirstOrDefault(e => e.Faza == faza);
        if (el is null) wzor.Elementy.Add(el = new ElementWzoru { Faza = faza });
        (rodzaj switch
        {
            "odcinek" when liczby.Length == 4 => el.Odcinki,
            "okrag" when liczby.Length == 3 => el.Okregi,
            "luk" when liczby.Length == 5 => el.Luki,
            _ => throw new FormatException($"niepoprawny element wzoru „{rodzaj} {wart}”"),
        }).Add(liczby);
    }

    /// <summary>
    /// Turns "grubosc=0.25 wzor" into {grubosc: "0.25", wzor: ""}. A repeated field name makes
    /// ToDictionary throw ArgumentException, which the loader does not wrap.
    /// </summary>
    private static Dictionary<string, string> Pola(string wart)
        => wart.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Split('=', 2))
            .ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");

    /// <summary>Kontur z zapisu <c>KOLOR grubość rodzaj</c>, np. <c>FF000000 1.2 Kreskowana</c>.</summary>
    private static Kontur KonturZ(string wart)
    {
        var p = wart.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The style name is matched case-insensitively, and Enum.TryParse also accepts a number,
        // so "1" gives Kreskowana.
        if (p.Length != 3 || !Enum.TryParse(p[2], true, out StylLinii styl))
            throw new FormatException($"niepoprawny kontur „{wart}”");
        return new Kontur(Kolor(p[0]), L(p[1]), styl);
    }

    /// <summary>
    /// Plain hex digits without a "0x" prefix, e.g. "FF000000". The first two digits are the alpha
    /// byte.
    /// </summary>
    private static uint Kolor(string s) => uint.Parse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    /// <summary>
    /// The invariant culture needs a '.' decimal point. Thousands separators are not allowed, so
    /// "1,2" throws FormatException.
    /// </summary>
    private static double L(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
}
