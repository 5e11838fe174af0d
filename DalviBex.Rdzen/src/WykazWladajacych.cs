/*
 * Groups GESUT objects by the trimmed value of their "wladajacy" child element and renders the
 * result as an A4 PDF table. For each owner it counts objects, sums line length and tallies
 * network kinds and object classes. Zbuduj builds a Dokument with sorted Pozycje, and Pdf lays its
 * rows out top to bottom using a running y in millimetres. Pdf starts a new page whenever the 269
 * mm content limit would be passed. Page numbers are written last, because the total page count is
 * only known then.
 */
using System.Globalization;
using System.Xml.Linq;

namespace DalviBex.Rdzen;

/// <summary>
/// Zbiorczy wykaz podmiotów władających.
/// Zestawia atrybuty „wladajacy” obiektów z bazy GESUT,
/// liczy obiekty, długość przewodów liniowych i rodzaje sieci.
/// </summary>
public static class WykazWladajacych
{
    /// <summary>
    /// Sieci holds the full network names joined with commas. Rodzaje lists class counts, largest
    /// first.
    /// </summary>
    public sealed record Pozycja(string Wladajacy, int Obiektow, string Sieci, double DlugoscM,
        IReadOnlyList<(string Rodzaj, int Ile)> Rodzaje);
    public sealed class Dokument
    {
        public string IdZgloszenia { get; set; } = "";
        public int ObiektowGesut { get; set; }
        public int ObiektowZWpisem { get; set; }
        public List<Pozycja> Pozycje { get; } = new();
    }

    /// <param name="nazwaKlasy">Klucz grupowania (np. klasa edycji); gdy brak lub puste — NazwaKlasy obiektu z GML.</param>
    public static Dokument Zbuduj(IEnumerable<ObiektGml> obiekty, string idZgloszenia,
        Func<ObiektGml, string?>? nazwaKlasy = null)
    {
        var d = new Dokument { IdZgloszenia = idZgloszenia };
        var grupy = new Dictionary<string, List<ObiektGml>>(StringComparer.Ordinal);
        foreach (var o in obiekty)
        {
            // Non-GESUT objects are ignored entirely. A GESUT object with a missing or blank owner
            // still counts in ObiektowGesut, but it joins no group.
            if (o.Baza != Baza.GESUT) continue;
            d.ObiektowGesut++;
            var w = Pod(o.Element, "wladajacy");
            if (w.Length == 0) continue;
            d.ObiektowZWpisem++;
            // Grouping is ordinal, so owner values that differ only in case or spacing inside the
            // text become separate positions.
            if (!grupy.TryGetValue(w, out var l)) grupy[w] = l = new();
            l.Add(o);
        }
        foreach (var (klucz, grupa) in grupy)
        {
            var sieci = new SortedSet<string>(StringComparer.Ordinal);
            var dlugosc = 0.0;
            var rodzaje = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var o in grupa)
            {
                // An object may carry several rodzajSieci elements. The SortedSet drops duplicates
                // and orders the codes ordinally.
                foreach (var r in o.Element.Elements().Where(x => x.Name.LocalName == "rodzajSieci"))
                {
                    var v = r.Value.Trim();
                    if (v.Length > 0) sieci.Add(v);
                }
                dlugosc += MiaryGeometrii.Dlugosc(o.Element);
                var klasaWEdytorze = nazwaKlasy?.Invoke(o);
                // An empty or null result from nazwaKlasy falls back to the object's own
                // NazwaKlasy.
                var kat = klasaWEdytorze is { Length: > 0 } ? klasaWEdytorze : o.NazwaKlasy;
                rodzaje[kat] = rodzaje.GetValueOrDefault(kat) + 1;
            }
            // Codes are mapped through the Sieci table, and unknown codes appear as they are.
            // Example: codes {"w","g"} sort to g, w and print as "gazowa, wodociągowa".
            var sk = string.Join(", ", sieci.Select(k => Sieci.GetValueOrDefault(k, k)));
            // Ties in count are ordered by class name using the current culture.
            var rodz = rodzaje.OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.CurrentCulture)
                .Select(p => (p.Key, p.Value)).ToList();
            d.Pozycje.Add(new Pozycja(klucz, grupa.Count, sk, dlugosc, rodz));
        }
        d.Pozycje.Sort((a, b) =>
        {
            // The placeholder owner always goes last. Other positions sort by object count,
            // descending, then by name in the current culture.
            var aBrak = a.Wladajacy == BrakDanych; var bBrak = b.Wladajacy == BrakDanych;
            if (aBrak != bBrak) return aBrak ? 1 : -1;
            var c = b.Obiektow.CompareTo(a.Obiektow);
            return c != 0 ? c : string.Compare(a.Wladajacy, b.Wladajacy, StringComparison.CurrentCulture);
        });
        return d;
    }

    private static readonly Dictionary<string, string> Sieci = new(StringComparer.Ordinal)
    { ["w"] = "wodociągowa", ["k"] = "kanalizacyjna", ["g"] = "gazowa", ["e"] = "elektroenergetyczna",
      ["c"] = "ciepłownicza", ["t"] = "telekomunikacyjna", ["s"] = "specjalna", ["x"] = "niezidentyfikowana" };
    private const string BrakDanych = "<<tymczasowy brak danych>>";

    /// <summary>
    /// Wykaz w PDF. <paramref name="pieczatkaGeodety"/> — linie pieczątki wpisywane
    /// na dole ostatniej strony.
    /// <paramref name="logo"/> — według szablonu operatu; logoWysokoscMm jak wysokość logo w szablonie.
    /// </summary>
    public static byte[] Pdf(Dokument d, ObrazPdf? logo = null, double logoWysokoscMm = 22,
                             double logoGoraMm = 8, double logoDolMm = 0,
                             IReadOnlyList<string>? pieczatkaGeodety = null)
    {
        var strony = new List<StronaPdf>();
        StronaPdf s = null!;
        var y = 0.0;

        // Only the first page gets the logo, the identifier line and the title. Continuation pages
        // start content at y = 18 mm.
        void NowaStrona(bool zNaglowkiem)
        {
            s = new StronaPdf(210, 297);
            strony.Add(s);
            if (!zNaglowkiem) { y = 18; return; }
            if (logo is { })
                s.Obraz(logo, 17, logoGoraMm, logoWysokoscMm);
            var idP = "Identyfikator zgłoszenia pracy geodezyjnej: ";
            s.Para(idP, d.IdZgloszenia, 193 - StronaPdf.SzerokoscPary(idP, d.IdZgloszenia, 9), 14, 9);
            // Left edge of the centred title: the logo's drawn width plus a 6 mm gap. Example: a
            // 200×100 image at 22 mm height is 44 mm wide, so the edge is 17 + 44 + 6 = 67 mm.
            var poLogo = logo is { Wysokosc: > 0 } ? 17 + logoWysokoscMm * logo.Szerokosc / logo.Wysokosc + 6 : 17.0;
            // With a logo, the title sits below the logo height plus its top and bottom margins.
            // Without one, it sits at 22 mm.
            var tytulGora = logo is { } ? logoGoraMm + logoWysokoscMm + logoDolMm : 22.0;
            s.TekstSrodek("WYKAZ PODMIOTÓW WŁADAJĄCYCH SIECIAMI UZBROJENIA TERENU",
                poLogo, 193, tytulGora, 12, pogrubiony: true);
            s.TekstSrodek("na podstawie atrybutu „wladajacy” obiektów GESUT",
                poLogo, 193, tytulGora + 5.5, 8.5);
            y = tytulGora + 14;
        }

        void NaglowekTabeli()
        {
            // Miejsce may call NaglowekTabeli again on a fresh page. That call starts at y = 18,
            // so 18 + 12 fits and the recursion stops.
            Miejsce(12);
            // nagłówek: władający | obiektów | przewody (m) | rodzaj sieci
            s.Tekst("Władający", 27, y, 8.5, pogrubiony: true);
            s.TekstDoPrawej("obiektów", 136, y, 8.5, pogrubiony: true);
            s.TekstDoPrawej("przewody [m]", 158, y, 8.5, pogrubiony: true);
            s.Tekst("rodzaj sieci", 164, y, 8.5, pogrubiony: true);
            y += 2.6;
            s.Linia(17, y, 193, y, 0.30);
            y += 4.8;
        }

        void Numeruj()
        {
            // numer strony w prawym dolnym rogu, „Strona N z M”.
            if (strony.Count < 2) return;
            for (var i = 0; i < strony.Count; i++)
                strony[i].TekstDoPrawej($"Strona {i + 1} z {strony.Count}", 193, 283, 8, pogrubiony: false);
        }

        void Miejsce(double ileMm)
        {
            // Pages break when content would pass 269 mm, which keeps the stamp and number area
            // free.
            if (y + ileMm <= 269) return;
            NowaStrona(false);
            NaglowekTabeli();
        }

        NowaStrona(true);
        // The message tells apart "no GESUT objects at all" from "none has an owner entered".
        if (d.Pozycje.Count == 0)
        {
            s.Tekst(d.ObiektowGesut == 0
                    ? "W projekcie nie ma obiektów GESUT — nie ma z czego złożyć wykazu."
                    : "Żaden obiekt GESUT nie ma wypełnionego atrybutu „wladajacy”.",
                17, y + 8);
            Numeruj();
            return RendererPdf.ZlozPdf(strony.Select(st => st.Tresc).ToList(), logo: logo);
        }

        NaglowekTabeli();
        var lp = 1;
        foreach (var p in d.Pozycje)
        {
            // Owner and network text are wrapped separately. The row takes as many lines as the
            // longer of the two.
            var wladLam = Lam(p.Wladajacy, 96, 96, 9.5);
            var sieciLam = Lam(p.Sieci, 29, 29, 8.5);
            var ileWierszy = Math.Max(wladLam.Count, sieciLam.Count);
            // The whole main row is reserved at once so it is never split across pages. The class
            // lines below are checked one by one and may continue on the next page.
            Miejsce(ileWierszy * 4.6 + 2.5);

            var y0 = y;
            s.Tekst(lp + ".", 17, y0, 9.5);
            s.TekstDoPrawej(p.Obiektow.ToString(CultureInfo.InvariantCulture), 136, y0, 9.5);
            // Lengths of 0.5 m or less are left blank. The format has no decimal part, so the
            // length is shown in whole metres.
            if (p.DlugoscM > 0.5)
                s.TekstDoPrawej(p.DlugoscM.ToString("# ##0", CultureInfo.InvariantCulture), 158, y0, 9.5);
            for (var i = 0; i < ileWierszy; i++)
            {
                if (i < wladLam.Count) s.Tekst(wladLam[i], 27, y, 9.5, pogrubiony: i == 0);
                if (i < sieciLam.Count) s.Tekst(sieciLam[i], 164, y, 8.5);
                y += 4.6;
            }
            // wiersz rodzajów pod pozycją
            foreach (var w in Lam(string.Join(",  ", p.Rodzaje.Select(r => $"{r.Rodzaj}: {r.Ile}")), 166, 166, 8))
            {
                Miejsce(3.8);
                s.Tekst(w, 27, y, 8);
                y += 3.8;
            }
            // The separator is drawn 2 mm above the current y, that is, under the last text line.
            s.Linia(17, y - 2, 193, y - 2, 0.15);
            y += 2.6;
            lp++;
        }

        // Reserves room for the summary line, so it is not left at the very bottom.
        Miejsce(14);
        y += 4;
        s.Tekst($"Władających: {d.Pozycje.Count}.   " +
                $"Obiektów z wpisanym władającym: {d.ObiektowZWpisem} z {d.ObiektowGesut} obiektów GESUT.",
            17, y, 9, pogrubiony: true);
        // pieczątka geodety na dole ostatniej strony
        if (pieczatkaGeodety is { Count: > 0 } geo)
        {
            // The stamp starts at 273 mm, below the content limit, and is drawn in blue. Blank
            // lines are not drawn but still advance the position.
            var y2 = 273.0;
            foreach (var lin in geo)
            {
                if (lin.Trim().Length > 0) s.TekstRgb(lin, 133, y2, 8, false, "0.05 0.15 0.85");
                y2 += 4.0;
            }
        }

        // Runs only after all content, because Numeruj needs the final page count.
        Numeruj();

        return RendererPdf.ZlozPdf(strony.Select(st => st.Tresc).ToList(), logo: logo);
    }

    // łamanie: dzieli tresc na wiersze mieszczace sie w szerPierwszegoMm (pierwszy wiersz)
    // i szerDalszychMm (kolejne) — bez ucinania, bez elipsy
    private static List<string> Lam(string tekst, double szerPierwszegoMm, double szerDalszychMm, double pt)
    {
        // Measures in points and converts to millimetres.
        double Szer(string t) => StronaPdf.Szerokosc(t, pt, false) / StronaPdf.PunktyNaMm;
        var wynik = new List<string>();
        if (tekst.Length == 0) return wynik;
        // Text that fits on one line is returned unchanged, without splitting.
        if (Szer(tekst) <= szerPierwszegoMm) { wynik.Add(tekst); return wynik; }
        var biezacy = "";
        foreach (var slowo in tekst.Split(' '))
        {
            var limit = wynik.Count == 0 ? szerPierwszegoMm : szerDalszychMm;
            var propozycja = biezacy.Length == 0 ? slowo : biezacy + " " + slowo;
            // A word is always accepted on an empty line, even when it alone exceeds the limit. An
            // overlong word therefore gets its own line instead of being cut.
            if (Szer(propozycja) <= limit || biezacy.Length == 0) biezacy = propozycja;
            else { wynik.Add(biezacy); biezacy = slowo; }
        }
        if (biezacy.Length > 0) wynik.Add(biezacy);
        return wynik;
    }

    /// <summary>
    /// Returns the first child with that local name, ignoring its namespace, trimmed. Returns an
    /// empty string when there is none.
    /// </summary>
    private static string Pod(XElement e, string nazwa) =>
        e.Elements().FirstOrDefault(x => x.Name.LocalName == nazwa)?.Value.Trim() ?? "";
}
