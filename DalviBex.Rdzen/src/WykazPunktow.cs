using System.Globalization;

namespace DalviBex.Rdzen;

/// <summary>
/// Wykaz współrzędnych punktów granicznych (EGB_PunktGraniczny): identyfikator, numer roboczy,
/// współrzędne X, Y, atrybuty SPD, ISD, STB i numer operatu. Dane nowe albo zmienione względem
/// poprzedniej wersji punktu drukuje się na czerwono. Wykaz składa się z części (np. punkty
/// projektowane, zmodyfikowane, niezmienione), każda z własną tabelą.
/// </summary>
public static class WykazPunktow
{
    /// <summary>Wiersz wykazu; pola są tekstami do poprawienia przed wydrukiem (okno edycji wykazu).</summary>
    public sealed class Pozycja
    {
        public string IdPunktu { get; set; } = "";
        public string NumerRoboczy { get; set; } = "";
        public string X { get; set; } = "";
        public string Y { get; set; } = "";
        public string Spd { get; set; } = "";
        public string Isd { get; set; } = "";
        public string Stb { get; set; } = "";
        public string NumerOperatu { get; set; } = "";
        /// <summary>Pola (nazwy właściwości tej klasy) drukowane na czerwono — nowe albo zmienione.</summary>
        public HashSet<string> Czerwone { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>Część wykazu: tytuł (pusty — tytuł domyślny części) i jej pozycje.</summary>
    public sealed class Dokument
    {
        public string Tytul { get; set; } = "";
        public string IdZgloszenia { get; set; } = "";
        /// <summary>Identyfikator obrębu (TERYT) z identyfikatorów punktów — do nagłówka.</summary>
        public string Obreb { get; set; } = "";
        public List<Pozycja> Pozycje { get; } = new();
    }

    /// <summary>Tytuły części, gdy <see cref="Dokument.Tytul"/> jest pusty (kolejność części wykazu zmian).</summary>
    private static readonly string[] TytulyDomyslne =
        { "Punkty projektowane", "Punkty zmodyfikowane", "Punkty niezmienione" };

    /// <summary>Czy obiekt jest punktem granicznym EGiB z geometrią punktu.</summary>
    public static bool ToPunktGraniczny(ObiektGml o)
        => o.NazwaKlasy == "EGB_PunktGraniczny" && ParserGeometrii.PunktWspolrzedna(o.Element) != null;

    /// <param name="punkty">Punkty graniczne (inne obiekty są pomijane).</param>
    /// <param name="idZgloszenia">Identyfikator zgłoszenia pracy do nagłówka.</param>
    /// <param name="wszystkoCzerwone">Wszystkie dane na czerwono (punkty nowe).</param>
    /// <param name="poprzednia">Poprzednia wersja punktu; pola różne od niej idą na czerwono.</param>
    public static Dokument Zbuduj(IEnumerable<ObiektGml> punkty, string idZgloszenia, bool wszystkoCzerwone,
        Func<ObiektGml, ObiektGml?>? poprzednia = null)
    {
        var d = new Dokument { IdZgloszenia = idZgloszenia };
        // Sorting on the natural key and then on gml:id gives a stable order even when idPunktu is
        // missing or repeated.
        foreach (var o in punkty.Where(ToPunktGraniczny)
                     .OrderBy(o => Klucz(o.Atrybut("idPunktu") ?? ""), StringComparer.Ordinal).ThenBy(o => o.GmlId, StringComparer.Ordinal))
        {
            var p = Wiersz(o);
            // The header takes the precinct of the first point in sorted order that yields one.
            // Points from other precincts do not change it.
            if (d.Obreb.Length == 0) d.Obreb = ObrebZId(p.IdPunktu);
            if (wszystkoCzerwone)
                foreach (var n in Pola) p.Czerwone.Add(n);
            else if (poprzednia?.Invoke(o) is { } stara)
            {
                // Both rows are compared as formatted text, so coordinates are compared after
                // rounding to 0.01. For example, 100.004 and 100.001 both become "100.00" and are
                // not marked red.
                var s = Wiersz(stara);
                foreach (var n in Pola)
                    if (Wartosc(p, n) != Wartosc(s, n)) p.Czerwone.Add(n);
            }
            d.Pozycje.Add(p);
        }
        return d;
    }

    /// <summary>
    /// These must be the property names of Pozycja, because Czerwone stores nameof values and
    /// Wartosc switches on them.
    /// </summary>
    private static readonly string[] Pola =
        { nameof(Pozycja.IdPunktu), nameof(Pozycja.NumerRoboczy), nameof(Pozycja.X), nameof(Pozycja.Y),
          nameof(Pozycja.Spd), nameof(Pozycja.Isd), nameof(Pozycja.Stb), nameof(Pozycja.NumerOperatu) };

    /// <summary>
    /// Any name not listed falls through to NumerOperatu, so a new field needs its own arm here.
    /// </summary>
    private static string Wartosc(Pozycja p, string pole) => pole switch
    {
        nameof(Pozycja.IdPunktu) => p.IdPunktu, nameof(Pozycja.NumerRoboczy) => p.NumerRoboczy,
        nameof(Pozycja.X) => p.X, nameof(Pozycja.Y) => p.Y, nameof(Pozycja.Spd) => p.Spd,
        nameof(Pozycja.Isd) => p.Isd, nameof(Pozycja.Stb) => p.Stb, _ => p.NumerOperatu,
    };

    private static Pozycja Wiersz(ObiektGml o)
    {
        var w = ParserGeometrii.PunktWspolrzedna(o.Element);
        return new Pozycja
        {
            IdPunktu = o.Atrybut("idPunktu") ?? "",
            NumerRoboczy = o.Atrybut("oznWMaterialeZrodlowym") ?? "",
            X = w is { } a ? a.X.ToString("0.00", CultureInfo.InvariantCulture) : "",
            Y = w is { } b ? b.Y.ToString("0.00", CultureInfo.InvariantCulture) : "",
            Spd = o.Atrybut("sposobPozyskania") ?? "",
            Isd = o.Atrybut("spelnienieWarunkowDokl") ?? "",
            Stb = o.Atrybut("rodzajStabilizacji") ?? "",
            NumerOperatu = o.Atrybut("numerOperatuTechnicznego") ?? "",
        };
    }

    /// <summary>Klucz sortowania: numery w identyfikatorze dopełnione zerami (367 przed 1024).</summary>
    private static string Klucz(string id)
        => System.Text.RegularExpressions.Regex.Replace(id, @"\d+", m => m.Value.PadLeft(12, '0'));

    /// <summary>„221208_2.0026.367” → „221208_2.0026” (jednostka.obręb), inaczej pusto.</summary>
    private static string ObrebZId(string id)
    {
        // An id with fewer than three dot-separated parts, such as "221208_2.0026", gives an empty
        // precinct.
        var cz = id.Split('.');
        return cz.Length >= 3 ? cz[0] + "." + cz[1] : "";
    }

    private const string Czerwony = "0.85 0 0";

    /// <summary>
    /// Wykaz w PDF (A4 w pionie): nagłówek z logo, identyfikatorem zgłoszenia i obrębem, tabela każdej części,
    /// objaśnienie kolorów i część podpisowa (<see cref="PodpisyWykazu"/>) z pieczątką geodety.
    /// <paramref name="poprawionoRecznie"/> — pozycje poprawiono przed wydrukiem; wykaz mówi o tym pod tabelami.
    /// </summary>
    public static byte[] Pdf(IReadOnlyList<Dokument> czesci, ObrazPdf? logo = null, double logoWysokoscMm = 22,
        double logoGoraMm = 8, double logoDolMm = 0, IReadOnlyList<string>? pieczatkaGeodety = null,
        bool poprawionoRecznie = false)
    {
        var strony = new List<StronaPdf>();
        StronaPdf s = null!;
        double y = 0;
        // kolumny: lp, id punktu, numer roboczy, X i Y (prawe krawędzie), SPD, ISD, STB, nr operatu
        double[] kol = { 17, 25, 70, 110, 133, 137, 146, 155, 164 };
        // Every page header shows the first non-empty id and precinct found across all parts.
        string idZgl = czesci.Select(c => c.IdZgloszenia).FirstOrDefault(t => t.Length > 0) ?? "";
        string obreb = czesci.Select(c => c.Obreb).FirstOrDefault(t => t.Length > 0) ?? "";

        void NowaStrona(bool zNaglowkiem)
        {
            s = new StronaPdf(210, 297);
            strony.Add(s);
            // Continuation pages start at 18 mm with no document header. Miejsce then adds the
            // table header.
            if (!zNaglowkiem) { y = 18; return; }
            if (logo is { }) s.Obraz(logo, 17, logoGoraMm, logoWysokoscMm);
            const string idP = "Identyfikator zgłoszenia pracy geodezyjnej: ";
            s.Para(idP, idZgl, 193 - StronaPdf.SzerokoscPary(idP, idZgl, 9), 14, 9);
            // The title is centred between 6 mm past the logo's right edge and 193 mm. For
            // example, a 2:1 logo drawn 22 mm high is 44 mm wide, giving 17 + 44 + 6 = 67 mm. The
            // Wysokosc check avoids dividing by zero.
            var poLogo = logo is { Wysokosc: > 0 } ? 17 + logoWysokoscMm * logo.Szerokosc / logo.Wysokosc + 6 : 17.0;
            // The title sits below the logo plus the space after it. With no logo it sits at 22
            // mm.
            var tytulGora = logo is { } ? logoGoraMm + logoWysokoscMm + logoDolMm : 22.0;
            s.TekstSrodek("WYKAZ WSPÓŁRZĘDNYCH PUNKTÓW GRANICZNYCH", poLogo, 193, tytulGora, 12, pogrubiony: true);
            y = tytulGora + 6;
            if (obreb.Length > 0)
            {
                var (gmina, jednostka, obr) = NaglowekWykazu.Zbuduj(obreb, null);
                s.TekstSrodek($"Gmina: {gmina}   Jednostka ewidencyjna: {jednostka}   Obręb: {obr}", poLogo, 193, y, 8.5);
            }
            s.TekstSrodek("Układ współrzędnych PL-2000", poLogo, 193, y + 4.5, 8.5);
            y += 12;
        }

        void NaglowekTabeli()
        {
            Miejsce(10);
            string[] n = { "Lp.", "Identyfikator punktu", "Nr roboczy", "X", "Y", "SPD", "ISD", "STB", "Nr operatu" };
            for (int i = 0; i < n.Length; i++)
                if (i is 3 or 4) s.TekstDoPrawej(n[i], kol[i], y, 8, pogrubiony: true);
                else s.Tekst(n[i], kol[i], y, 8, pogrubiony: true);
            y += 2;
            s.Linia(17, y, 193, y, 0.3);
            y += 4.5;
        }

        void Miejsce(double ileMm)
        {
            // 262 mm is the lowest line used for content, which keeps it clear of the page number
            // at 283 mm.
            if (y + ileMm <= 262) return;
            // A break made through Miejsce always repeats the table header. Places outside a table
            // call NowaStrona directly instead.
            NowaStrona(false);
            NaglowekTabeli();
        }

        NowaStrona(true);
        bool czerwone = false;
        for (int c = 0; c < czesci.Count; c++)
        {
            var cz = czesci[c];
            // Default titles are used only when there are several parts, and only for the first
            // three. A single untitled part gets no title.
            var tytul = cz.Tytul.Length > 0 ? cz.Tytul : czesci.Count > 1 && c < TytulyDomyslne.Length ? TytulyDomyslne[c] : "";
            // About 22 mm covers the title, the table header and one row, so a part title is never
            // left alone at the bottom of a page.
            if (y + 22 > 262) NowaStrona(false);
            if (tytul.Length > 0) { s.Tekst(czesci.Count > 1 ? $"{c + 1}. {tytul}" : tytul, 17, y, 9.5, pogrubiony: true); y += 6; }
            if (cz.Pozycje.Count == 0) { s.Tekst("Nie występują.", 22, y, 9); y += 8; continue; }
            NaglowekTabeli();
            int lp = 1;
            foreach (var p in cz.Pozycje)
            {
                // The operat column starts at kol[8] = 164 mm and wraps at 193 − 164 = 29 mm.
                var operat = Lam(p.NumerOperatu, 193 - kol[8], 8.5);
                // Space for the whole row, including every wrapped operat line, is reserved first
                // so that a row is never split across pages.
                Miejsce(4.4 * operat.Count + 1);
                s.Tekst(lp++ + ".", kol[0], y, 8.5);
                void Pole(string pole, string t, double x, bool doPrawej = false)
                {
                    bool naCzerwono = p.Czerwone.Contains(pole);
                    // The red legend is printed only if some red field actually has text. An empty
                    // field marked red does not count.
                    czerwone |= naCzerwono && t.Length > 0;
                    // For right alignment, the text width is converted from points to millimetres
                    // and subtracted from the right edge.
                    if (doPrawej) x -= StronaPdf.Szerokosc(t, 8.5) / StronaPdf.PunktyNaMm;
                    if (naCzerwono) s.TekstRgb(t, x, y, 8.5, false, Czerwony); else s.Tekst(t, x, y, 8.5);
                }
                Pole(nameof(Pozycja.IdPunktu), p.IdPunktu, kol[1]);
                Pole(nameof(Pozycja.NumerRoboczy), p.NumerRoboczy, kol[2]);
                Pole(nameof(Pozycja.X), p.X, kol[3], true);
                Pole(nameof(Pozycja.Y), p.Y, kol[4], true);
                Pole(nameof(Pozycja.Spd), p.Spd, kol[5]);
                Pole(nameof(Pozycja.Isd), p.Isd, kol[6]);
                Pole(nameof(Pozycja.Stb), p.Stb, kol[7]);
                for (int i = 0; i < operat.Count; i++)
                {
                    if (p.Czerwone.Contains(nameof(Pozycja.NumerOperatu))) s.TekstRgb(operat[i], kol[8], y, 8.5, false, Czerwony);
                    else s.Tekst(operat[i], kol[8], y, 8.5);
                    y += 4.4;
                }
                // A row with an empty operat still advances by one line.
                if (operat.Count == 0) y += 4.4;
            }
            y += 4;
        }

        // About 40 mm is needed for the legend and the signatures. A new page here gets no table
        // header.
        if (y + 40 > 262) NowaStrona(false);
        if (czerwone) { s.TekstRgb("Kolorem czerwonym oznaczono dane nowe lub zmienione.", 17, y, 8, false, Czerwony); y += 4.5; }
        s.Tekst("SPD — sposób pozyskania, ISD — spełnienie warunków dokładności, STB — rodzaj stabilizacji.", 17, y, 8, druk: false);
        y += 4.5;
        if (poprawionoRecznie) { s.Tekst("Pozycje wykazu poprawiono przed wydrukiem — dane GML pozostały bez zmian.", 17, y, 8, druk: false); y += 4.5; }
        PodpisyWykazu.Rysuj(s, y, 17, 193, 70, null, null, pieczatkaGeodety, null);

        // Page numbers are added only once all pages exist, because the total is known only then.
        // A single page gets no number.
        if (strony.Count > 1)
            for (var i = 0; i < strony.Count; i++)
                strony[i].TekstDoPrawej($"Strona {i + 1} z {strony.Count}", 193, 283, 8);
        return RendererPdf.ZlozPdf(strony.Select(st => st.Tresc).ToList(), logo: logo);
    }

    /// <summary>Łamanie tekstu na wiersze o szerokości <paramref name="szerMm"/> — po spacjach, kropkach i ukośnikach.</summary>
    public static List<string> Lam(string tekst, double szerMm, double pt)
    {
        var wynik = new List<string>();
        if (tekst.Length == 0) return wynik;
        var biezacy = "";
        // The lookbehind keeps each separator at the end of its piece, so lines break after a
        // space, dot or slash and no characters are lost.
        foreach (var kawalek in System.Text.RegularExpressions.Regex.Split(tekst, @"(?<=[ ./])"))
        {
            var propozycja = biezacy + kawalek;
            // The first piece of a line is always taken, even if it is wider than the limit. An
            // unbreakable piece overflows rather than being dropped.
            if (biezacy.Length == 0 || StronaPdf.Szerokosc(propozycja.TrimEnd(), pt) / StronaPdf.PunktyNaMm <= szerMm) biezacy = propozycja;
            else { wynik.Add(biezacy.TrimEnd()); biezacy = kawalek; }
        }
        // A remainder made only of whitespace is not added as a line.
        if (biezacy.Trim().Length > 0) wynik.Add(biezacy.TrimEnd());
        return wynik;
    }
}
