using System.Globalization;

namespace DalviBex.Rdzen;

/// <summary>Warunek wpisu katalogu: atrybut obiektu ma jedną z podanych wartości.</summary>
public sealed record FiltrAtrybutu(string Atrybut, HashSet<string> Wartosci)
{
    /// <summary>Filtr z zapisu <c>atrybut=w1|w2</c>; null dla pustego zapisu.</summary>
    public static FiltrAtrybutu? Z(string zapis)
    {
        var i = zapis.IndexOf('=');
        // Null also covers a missing '=' and an empty attribute name. For example, "rodzaj=a|b"
        // gives attribute rodzaj with values a and b.
        if (i <= 0) return null;
        return new(zapis[..i].Trim(), new HashSet<string>(
            zapis[(i + 1)..].Split('|').Select(w => w.Trim()), StringComparer.Ordinal));
    }

    public bool Pasuje(Func<string, string?> atrybut)
        => atrybut(Atrybut)?.Trim() is { } w && Wartosci.Contains(w);
}

/// <summary>
/// Parametry rysowania obiektu mapy: kolor, grubość kreski i rozmiar znaku w mm (dla 1:500),
/// wysokość opisu w mm i sposób rysowania (np. <c>liniaPodwojna</c>, <c>kropki</c>).
/// </summary>
public sealed class PrezentacjaMapy
{
    public uint? Kolor { get; init; }
    public double? GruboscMm { get; init; }
    public string? SposobRysowania { get; init; }
    public double? RozmiarMm { get; init; }
    public double? TekstMm { get; init; }

    /// <summary>Kolor ARGB prezentacji, a gdy katalog go nie podaje — <paramref name="domyslny"/>.</summary>
    public uint KolorArgb(uint domyslny) => Kolor ?? domyslny;
}

/// <summary>
/// Wpis katalogu mapy: kod obiektu mapy, baza i klasa GML, opcjonalny filtr atrybutu, nazwa,
/// prezentacja oraz wzorzec opisu (nazwa atrybutu albo <c>@numerDzialki</c>, <c>@siec</c>, <c>@kondygnacje</c>).
/// </summary>
public sealed class ObiektMapy
{
    public required string Kod { get; init; }
    public required string Klasa { get; init; }
    public string BazaKodu { get; init; } = "";
    public FiltrAtrybutu? Filtr { get; init; }
    public string Nazwa { get; init; } = "";
    public PrezentacjaMapy Prezentacja { get; init; } = new();
    public string? Opis { get; init; }
    /// <summary>Wpis obowiązuje tylko przy kolorowaniu punktów granicznych wg dokładności.</summary>
    public bool WgDokladnosci { get; init; }

    /// <summary>Baza danych, do której należy kod; null, gdy nazwa bazy w katalogu jest nieznana.</summary>
    public Baza? Baza() => Enum.TryParse(BazaKodu, true, out Baza b) ? b : null;

    /// <summary>Prezentacja obiektu: w kolorach katalogu albo (<paramref name="wKolorze"/> = false) czarno-biała.</summary>
    public PrezentacjaMapy Dla(bool wKolorze) => wKolorze ? Prezentacja : new PrezentacjaMapy
    {
        Kolor = 0xFF000000, GruboscMm = Prezentacja.GruboscMm, SposobRysowania = Prezentacja.SposobRysowania,
        RozmiarMm = Prezentacja.RozmiarMm, TekstMm = Prezentacja.TekstMm,
    };
}

/// <summary>Znak symbolizacji powierzchni (obrys wewnętrzny albo kropkowanie) przypisany do kodu obiektu.</summary>
public sealed class ZnakObrysu
{
    /// <summary>Wzór kreski obrysu: <c>ciagla</c>, <c>kreskowa</c> albo <c>kropkowa</c>.</summary>
    public string Wzor { get; init; } = "ciagla";
    public double GruboscMm { get; init; } = 0.18;
    /// <summary>Odsunięcie obrysu do wnętrza powierzchni, mm.</summary>
    public double OdsuniecieMm { get; init; } = 0.5;
    public double KreskaMm { get; init; } = 1.5;
    public double PrzerwaMm { get; init; } = 1.0;
    /// <summary>Średnica kropki kropkowania, mm.</summary>
    public double KropkaMm { get; init; } = 0.3;
    /// <summary>Rozstaw kropek kropkowania, mm.</summary>
    public double RozstawMm { get; init; } = 2.0;
}

/// <summary>Konfiguracja jednego symbolizatora powierzchni: znaki wg kodów i skala widoczności.</summary>
public sealed class KonfigSymbolizacji
{
    /// <summary>Skala bazowa — wymiary znaków w mm papieru w tej skali.</summary>
    public double SkalaBazowa { get; set; } = 500;
    /// <summary>Na mapie w skali mniejszej (mianownik większy) symbolizacja znika; 0 — zawsze widoczna.</summary>
    public double WidocznyOdSkali { get; set; } = 2000;
    public Dictionary<string, ZnakObrysu> Kody { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public ZnakObrysu? Znak(string kod) => Kody.TryGetValue(kod, out var z) ? z : null;
}

/// <summary>Parametry opisów mapy: klasy opisywane w swoim punkcie, obrót opisów wzdłuż przewodów, miejsca po przecinku rzędnych.</summary>
public sealed class ParametryOpisow
{
    public HashSet<string> Nosniki { get; set; } = new(StringComparer.Ordinal) { "GES_Rzedna", "OT_Rzedna", "EGB_PunktGraniczny" };
    public bool ObrotWzdluzPrzewodu { get; set; } = true;
    public int MiejscaDziesietne { get; set; } = 2;
    /// <summary>Wysokość opisu w mm (1:500), gdy katalog jej nie podaje.</summary>
    public double TekstMm { get; set; } = 1.8;

    /// <summary>Czy opis obiektu tej klasy stoi w jego punkcie (np. rzędna, punkt graniczny).</summary>
    public bool Nosnik(string klasa) => Nosniki.Contains(klasa);
}

/// <summary>
/// Katalog obiektów mapy: kody i prezentacje klas GML, symbolizacja powierzchni i parametry opisów.
/// Plik katalogu to tekst w sekcjach: <c>[obiekty]</c> (wiersze
/// <c>kod;baza;klasa;filtr;nazwa;kolor;grubosc;sposob;rozmiar;tekst;opis[;dokladnosc]</c>),
/// <c>[mierzone]</c> (<c>klasa;atrybut;…</c>) i <c>[opisy]</c> (<c>klucz=wartość</c>); <c>#</c> zaczyna komentarz.
/// </summary>
public sealed class KatalogMapy
{
    /// <summary>Punkty graniczne kolorowane wg dokładności (wpisy katalogu oznaczone <c>dokladnosc</c>).</summary>
    public static bool PunktyGraniczneWgDokladnosci { get; set; }

    private readonly Dictionary<string, List<string>> _mierzone = new(StringComparer.Ordinal);

    public List<ObiektMapy> Obiekty { get; } = [];
    public KonfiguracjaWypelnien Wypelnienia { get; set; } = new();
    public KonfigSymbolizacji Obrysy { get; set; } = new();
    public KonfigSymbolizacji Kropkowanie { get; set; } = new();
    public ParametryOpisow Opisy { get; set; } = new();

    /// <summary>Katalog dostarczany z programem (<c>Konfiguracja/KatalogMapy.txt</c>).</summary>
    public static KatalogMapy Wbudowany()
        => Wczytaj(Path.Combine(KatalogiAplikacji.KonfiguracjaWbudowana, "KatalogMapy.txt"));

    /// <summary>
    /// Wpis dla obiektu klasy <paramref name="klasa"/>: pierwszy, którego filtr pasuje do atrybutów,
    /// a gdy żaden — pierwszy bez filtra; null, gdy klasy nie ma w katalogu.
    /// </summary>
    public ObiektMapy? Dopasuj(string klasa, Func<string, string?> atrybut)
    {
        ObiektMapy? ogolny = null;
        foreach (var o in Obiekty)
        {
            // && binds tighter than ||. Entries of other classes are skipped, and accuracy entries
            // are skipped too while PunktyGraniczneWgDokladnosci is off.
            if (o.Klasa != klasa || o.WgDokladnosci && !PunktyGraniczneWgDokladnosci) continue;
            // A matching filtered entry wins at once, even over an unfiltered entry earlier in the
            // file. Among unfiltered entries, the first one is kept.
            if (o.Filtr is null) ogolny ??= o;
            else if (o.Filtr.Pasuje(atrybut)) return o;
        }
        return ogolny;
    }

    /// <summary>Atrybuty, od których zależy kod obiektu klasy (atrybuty filtrów katalogu).</summary>
    public IReadOnlyCollection<string> AtrybutyRozrozniajace(string klasa)
        => Obiekty.Where(o => o.Klasa == klasa && o.Filtr is not null).Select(o => o.Filtr!.Atrybut).Distinct().ToList();

    /// <summary>Atrybuty klasy wyznaczane z pomiaru geometrii (nie są kopiowane między obiektami).</summary>
    public IReadOnlyCollection<string> AtrybutyMierzone(string klasa)
        => _mierzone.TryGetValue(klasa, out var l) ? l : [];

    public static KatalogMapy Wczytaj(string sciezka)
    {
        var k = new KatalogMapy();
        string sekcja = "";
        int nr = 0;
        foreach (var surowy in File.ReadLines(sciezka))
        {
            nr++;
            // '#' starts a comment anywhere in the line, so no field can contain it; colours are
            // therefore written without it.
            var w = surowy.Split('#')[0].Trim();
            if (w.Length == 0) continue;
            // Lines before the first section, or inside an unknown section, are ignored.
            if (w.StartsWith('[') && w.EndsWith(']')) { sekcja = w[1..^1].Trim(); continue; }
            var p = w.Split(';').Select(x => x.Trim()).ToArray();
            switch (sekcja)
            {
                case "obiekty":
                    // The twelfth field is optional. Fewer than eleven fields throws, with the
                    // file path and line number in the message.
                    if (p.Length < 11) throw new FormatException($"{sciezka}:{nr}: za mało pól wpisu");
                    k.Obiekty.Add(new ObiektMapy
                    {
                        Kod = p[0], BazaKodu = p[1], Klasa = p[2], Filtr = FiltrAtrybutu.Z(p[3]), Nazwa = p[4],
                        Prezentacja = new PrezentacjaMapy
                        {
                            Kolor = p[5].Length > 0 ? uint.Parse(p[5], NumberStyles.HexNumber, CultureInfo.InvariantCulture) : null,
                            GruboscMm = Liczba(p[6]), SposobRysowania = p[7].Length > 0 ? p[7] : null,
                            RozmiarMm = Liczba(p[8]), TekstMm = Liczba(p[9]),
                        },
                        Opis = p[10].Length > 0 ? p[10] : null,
                        WgDokladnosci = p.Length > 11 && p[11] == "dokladnosc",
                    });
                    break;
                case "mierzone":
                    // A later line for the same class replaces the earlier list; empty names are
                    // skipped.
                    k._mierzone[p[0]] = [.. p.Skip(1).Where(x => x.Length > 0)];
                    break;
                case "opisy":
                    // The line is split on the first '=' only, so a value may itself contain '='.
                    // Unknown keys are ignored.
                    var kv = w.Split('=', 2);
                    var wart = kv.Length > 1 ? kv[1].Trim() : "";
                    switch (kv[0].Trim())
                    {
                        // This replaces the default carrier classes entirely instead of adding to
                        // them.
                        case "nosniki": k.Opisy.Nosniki = new(wart.Split(',').Select(x => x.Trim()), StringComparer.Ordinal); break;
                        // Any value other than tak turns the rotation off.
                        case "obrotWzdluzPrzewodu": k.Opisy.ObrotWzdluzPrzewodu = wart == "tak"; break;
                        // A non-integer value here throws, unlike tekstMm, which keeps its
                        // previous value.
                        case "miejsca": k.Opisy.MiejscaDziesietne = int.Parse(wart, CultureInfo.InvariantCulture); break;
                        case "tekstMm": k.Opisy.TekstMm = Liczba(wart) ?? k.Opisy.TekstMm; break;
                    }
                    break;
            }
        }
        return k;
    }

    /// <summary>
    /// The invariant culture makes a dot the decimal sign. The method returns null instead of
    /// throwing.
    /// </summary>
    internal static double? Liczba(string s)
        => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
}
