/*
 * Builds an owners-and-holders list from EGiB objects and renders it as a PDF. Zbuduj indexes the
 * EGiB objects by gml:id and follows href links through that index. It collects active ownership
 * shares, and holding shares when enabled, per registration unit. It then arranges the active
 * parcels either one per item or grouped by their registration unit. Subject names and addresses
 * are resolved through the same links, recursively for marriages and group subjects. Pdf lays the
 * items out on A4 pages, starting a new page whenever the next block would pass 262 mm, wraps text
 * with WykazPunktow.Lam, and assembles the pages with RendererPdf.
 */
using System.Xml.Linq;

namespace DalviBex.Rdzen;

/// <summary>
/// Wykaz właścicieli i władających działek z części podmiotowej EGiB: udziały we własności
/// (EGB_UdzialWeWlasnosci) i we władaniu (EGB_UdzialWeWladaniu) w jednostkach rejestrowych gruntów
/// (EGB_JednostkaRejestrowaGruntow, z działki przez JRG2), podmioty (EGB_OsobaFizyczna, EGB_Instytucja,
/// EGB_Malzenstwo, EGB_PodmiotGrupowy) i ich adresy. Odnośniki rozpoznaje się po klasie obiektu,
/// na który wskazują, nie po ścieżce elementów — schematy ośrodków zagnieżdżają je różnie.
/// </summary>
public static class WykazWlascicieli
{
    /// <summary>Treść wykazu: udziały we władaniu, adresy podmiotów, grupowanie według działek (zamiast jednostek rejestrowych).</summary>
    public sealed class Opcje
    {
        /// <summary>
        /// By default the list includes holding shares and addresses, and is grouped by
        /// registration unit.
        /// </summary>
        public bool ZeWladaniem { get; set; } = true;
        public bool ZAdresami { get; set; } = true;
        public bool WedlugDzialek { get; set; }
    }

    /// <summary>Udział: rodzaj (własność / władanie z rodzajem prawa), wartość ułamka, podmiot i jego adres (pusty — bez).</summary>
    public sealed record Udzial(string Rodzaj, string Wartosc, string Podmiot, string Adres);

    /// <summary>Działka pozycji: numer, obręb (identyfikator), pole ewidencyjne [ha] i numer księgi wieczystej.</summary>
    public sealed record Dzialka(string Numer, string Obreb, string PoleHa, string KW);

    /// <summary>Pozycja: jednostka rejestrowa albo działka — jej działki i udziały.</summary>
    public sealed class Pozycja
    {
        /// <summary>
        /// Set by Zbuduj: either "Działka …" with its precinct, or the registration unit's
        /// identifier, or the header for parcels without a unit.
        /// </summary>
        public string Naglowek { get; init; } = "";
        public List<Dzialka> Dzialki { get; } = new();
        public List<Udzial> Udzialy { get; } = new();
    }

    /// <summary>
    /// Result of Zbuduj. ZeWladaniem and WedlugDzialek are copied from Opcje so Pdf can choose the
    /// title and subtitle.
    /// </summary>
    public sealed class Dokument
    {
        public string IdZgloszenia { get; set; } = "";
        /// <summary>Czy dane niosą część podmiotową (udziały albo podmioty).</summary>
        public bool SaDanePodmiotowe { get; set; }
        public bool ZeWladaniem { get; set; }
        public bool WedlugDzialek { get; set; }
        public List<Pozycja> Pozycje { get; } = new();
    }

    /// <summary>
    /// Used to mark data as having subject records, to pick the subject among a share's link
    /// targets, and to find members and fallback addresses.
    /// </summary>
    private static readonly HashSet<string> KlasyPodmiotow = new(StringComparer.Ordinal)
        { "EGB_OsobaFizyczna", "EGB_Instytucja", "EGB_Malzenstwo", "EGB_PodmiotGrupowy" };

    /// <param name="obiekty">Obiekty projektu (wszystkie bazy; liczą się obiekty EGiB).</param>
    /// <param name="dzialkiBloku">gml:id działek, dla których składa się wykaz; null — wszystkie działki.</param>
    /// <param name="schemat">Schemat atrybutów — etykiety wartości rodzaju prawa i władania, gdy je zna.</param>
    public static Dokument Zbuduj(IEnumerable<ObiektGml> obiekty, IReadOnlySet<string>? dzialkiBloku,
        string idZgloszenia, SchematAtrybutow schemat, Opcje opcje)
    {
        // Inactive objects stay in the index, so links to them still resolve. The Aktywny filter
        // applies only to shares and parcels.
        var lista = obiekty.Where(o => o.Baza == Baza.EGiB).ToList();
        var poId = new Dictionary<string, ObiektGml>(StringComparer.Ordinal);
        // For a duplicated gml:id the first object wins and later ones are ignored.
        foreach (var o in lista) poId.TryAdd(o.GmlId, o);
        var d = new Dokument
        {
            IdZgloszenia = idZgloszenia, ZeWladaniem = opcje.ZeWladaniem, WedlugDzialek = opcje.WedlugDzialek,
            SaDanePodmiotowe = lista.Any(o => o.NazwaKlasy is "EGB_UdzialWeWlasnosci" or "EGB_UdzialWeWladaniu" || KlasyPodmiotow.Contains(o.NazwaKlasy)),
        };

        // udziały według gml:id jednostki rejestrowej
        var udzialyJrg = new Dictionary<string, List<Udzial>>(StringComparer.Ordinal);
        foreach (var u in lista)
        {
            bool wlasnosc = u.NazwaKlasy == "EGB_UdzialWeWlasnosci";
            // Skips inactive shares. Holding shares are skipped unless ZeWladaniem is set, and
            // shares of any other class are always skipped.
            if (!u.Aktywny || (!wlasnosc && !(opcje.ZeWladaniem && u.NazwaKlasy == "EGB_UdzialWeWladaniu"))) continue;
            var cele = Odnosniki(u.Element, poId).ToList();
            var jrg = cele.FirstOrDefault(c => c.NazwaKlasy == "EGB_JednostkaRejestrowaGruntow");
            // A share that links to no registration unit cannot be placed in any item, so it is
            // dropped.
            if (jrg == null) continue;
            var podmiot = cele.FirstOrDefault(c => KlasyPodmiotow.Contains(c.NazwaKlasy));
            string pole = wlasnosc ? "rodzajPrawa" : "rodzajWladania";
            string kod = u.Atrybut(pole) ?? "";
            // An empty code gives no label. Otherwise the schema label is used, or the raw code
            // when the schema has none; for example, a code with label L becomes "własność (L)".
            string etykieta = kod.Length == 0 ? "" : schemat.Typ(Baza.EGiB.ToString(), u.NazwaKlasy, pole)?.Etykiety?.GetValueOrDefault(kod) ?? kod;
            string rodzaj = (wlasnosc ? "własność" : "władanie") + (etykieta.Length > 0 ? $" ({etykieta})" : "");
            string licznik = u.Atrybut("licznikUlamkaOkreslajacegoWartoscUdzialu") ?? "";
            string mianownik = u.Atrybut("mianownikUlamkaOkreslajacegoWartoscUdzialu") ?? "";
            // Both parts are required: "1" and "2" give "1/2", while a missing part leaves the
            // value empty.
            string wartosc = licznik.Length > 0 && mianownik.Length > 0 ? licznik + "/" + mianownik : "";
            var udzial = new Udzial(rodzaj, wartosc, podmiot == null ? "(podmiot nieznany)" : Nazwa(podmiot, poId),
                podmiot != null && opcje.ZAdresami ? Adres(podmiot, poId) : "");
            if (!udzialyJrg.TryGetValue(jrg.GmlId, out var l)) udzialyJrg[jrg.GmlId] = l = new();
            l.Add(udzial);
        }

        // Only active parcels that belong to the block (all of them when dzialkiBloku is null),
        // sorted by the padded key of idDzialki or of gml:id.
        var dzialki = lista.Where(o => o.NazwaKlasy == "EGB_DzialkaEwidencyjna" && o.Aktywny
                                       && (dzialkiBloku == null || dzialkiBloku.Contains(o.GmlId)))
            .OrderBy(o => Klucz(o.Atrybut("idDzialki") ?? o.GmlId), StringComparer.Ordinal).ToList();
        // Ownership comes before holding because false sorts before true; ties are ordered by
        // subject name in the current culture.
        static List<Udzial> Uporzadkuj(IEnumerable<Udzial> u) =>
            u.OrderBy(x => x.Rodzaj.StartsWith("władanie", StringComparison.Ordinal)).ThenBy(x => x.Podmiot, StringComparer.CurrentCulture).ToList();
        if (opcje.WedlugDzialek)
        {
            foreach (var dz in dzialki)
            {
                var opis = OpisDzialki(dz);
                var p = new Pozycja { Naglowek = $"Działka {opis.Numer}" + (opis.Obreb.Length > 0 ? $", obręb {opis.Obreb}" : "") };
                p.Dzialki.Add(opis);
                // A parcel without a unit, or whose unit has no shares, keeps an empty share list,
                // and the PDF then prints "Brak udziałów w danych.".
                if (Jrg(dz, poId) is { } jrg && udzialyJrg.TryGetValue(jrg.GmlId, out var u)) p.Udzialy.AddRange(Uporzadkuj(u));
                d.Pozycje.Add(p);
            }
            return d;
        }
        // The key is the unit's gml:id, or "" for parcels without a unit. Parcels are added in
        // their sorted order, so each group stays sorted.
        var grupy = new Dictionary<string, (ObiektGml? Jrg, List<ObiektGml> Dzialki)>(StringComparer.Ordinal);
        foreach (var dz in dzialki)
        {
            var jrg = Jrg(dz, poId);
            string klucz = jrg?.GmlId ?? "";
            if (!grupy.TryGetValue(klucz, out var g)) grupy[klucz] = g = (jrg, new());
            g.Dzialki.Add(dz);
        }
        // The group with the empty key goes last. Units are ordered by the padded
        // idJednostkiRejestrowej, or by gml:id when it is missing.
        foreach (var (klucz, g) in grupy.OrderBy(p => p.Key.Length == 0)
                     .ThenBy(p => Klucz(p.Value.Jrg?.Atrybut("idJednostkiRejestrowej") ?? p.Key), StringComparer.Ordinal))
        {
            var p = new Pozycja
            {
                Naglowek = g.Jrg == null ? "Działki bez jednostki rejestrowej"
                    : "Jednostka rejestrowa " + (g.Jrg.Atrybut("idJednostkiRejestrowej") is { Length: > 0 } id ? id : g.Jrg.GmlId),
            };
            p.Dzialki.AddRange(g.Dzialki.Select(OpisDzialki));
            if (udzialyJrg.TryGetValue(klucz, out var u)) p.Udzialy.AddRange(Uporzadkuj(u));
            d.Pozycje.Add(p);
        }
        return d;
    }

    /// <summary>Obiekty, na które wskazują odnośniki (xlink:href) w elemencie i jego potomkach.</summary>
    private static IEnumerable<ObiektGml> Odnosniki(XElement e, IReadOnlyDictionary<string, ObiektGml> poId)
    {
        // Scans only the element's descendants, matching href in any namespace. "#ID" and " ID "
        // both become "ID". Targets outside the index are skipped, and repeated links yield the
        // same object again.
        foreach (var a in e.Descendants().Attributes().Where(a => a.Name.LocalName == "href"))
        {
            var id = a.Value.Trim().TrimStart('#');
            if (poId.TryGetValue(id, out var o)) yield return o;
        }
    }

    /// <summary>
    /// The first linked registration unit, or null when there is none.
    /// </summary>
    private static ObiektGml? Jrg(ObiektGml dzialka, IReadOnlyDictionary<string, ObiektGml> poId)
        => Odnosniki(dzialka.Element, poId).FirstOrDefault(o => o.NazwaKlasy == "EGB_JednostkaRejestrowaGruntow");

    private static Dzialka OpisDzialki(ObiektGml dz)
    {
        var id = dz.Atrybut("idDzialki") ?? "";
        int k = id.LastIndexOf('.');
        // Non-empty numerKW values of the direct children are joined with ", ".
        string kw = string.Join(", ", dz.Element.Elements().Where(x => x.Name.LocalName == "numerKW")
            .Select(x => x.Value.Trim()).Where(x => x.Length > 0));
        // An id of "A.B.12" gives number "12" and precinct "A.B". With no dot, or a dot at the
        // start, the whole id is the number, or the gml:id if the id is empty, and the precinct is
        // empty.
        return new Dzialka(k > 0 ? id[(k + 1)..] : id.Length > 0 ? id : dz.GmlId, k > 0 ? id[..k] : "",
            dz.Atrybut("poleEwidencyjne") ?? "", kw);
    }

    /// <summary>Nazwa podmiotu: osoba „Nazwisko Imiona (imiona rodziców)”, instytucja i podmiot grupowy — nazwa pełna,
    /// małżeństwo — obie osoby.</summary>
    private static string Nazwa(ObiektGml p, IReadOnlyDictionary<string, ObiektGml> poId)
    {
        switch (p.NazwaKlasy)
        {
            case "EGB_OsobaFizyczna":
                // Surname parts are joined with a hyphen and first names with a space; parts that
                // are null or empty are left out.
                string nazwisko = string.Join("-", new[] { p.Atrybut("pierwszyCzlonNazwiska"), p.Atrybut("drugiCzlonNazwiska") }.Where(t => !string.IsNullOrEmpty(t)));
                string imiona = string.Join(" ", new[] { p.Atrybut("pierwszeImie"), p.Atrybut("drugieImie") }.Where(t => !string.IsNullOrEmpty(t)));
                string rodzice = string.Join(", ", new[] { p.Atrybut("imieOjca"), p.Atrybut("imieMatki") }.Where(t => !string.IsNullOrEmpty(t)));
                // The parents' names are added in parentheses only when at least one is known.
                return $"{nazwisko} {imiona}".Trim() + (rodzice.Length > 0 ? $" (imiona rodziców: {rodzice})" : "");
            case "EGB_Malzenstwo":
                // Each linked natural person is named recursively. Without any, the marriage falls
                // back to its gml:id.
                var osoby = Odnosniki(p.Element, poId).Where(o => o.NazwaKlasy == "EGB_OsobaFizyczna").Select(o => Nazwa(o, poId)).ToList();
                return "małżeństwo: " + (osoby.Count > 0 ? string.Join(" i ", osoby) : p.GmlId);
            default:
                // Covers institutions, group subjects and any other class. nazwaPelna is used
                // first, then nazwaSkrocona, then the linked subjects other than this one, and
                // finally gml:id.
                var nazwa = p.Atrybut("nazwaPelna") is { Length: > 0 } n ? n : p.Atrybut("nazwaSkrocona") ?? "";
                if (nazwa.Length > 0) return nazwa;
                var czlonkowie = Odnosniki(p.Element, poId).Where(o => KlasyPodmiotow.Contains(o.NazwaKlasy) && o != p).Select(o => Nazwa(o, poId)).ToList();
                return czlonkowie.Count > 0 ? string.Join("; ", czlonkowie) : p.GmlId;
        }
    }

    /// <summary>Adres podmiotu z obiektu EGB_Adres* (małżeństwo i podmiot grupowy — adres pierwszej osoby).</summary>
    private static string Adres(ObiektGml p, IReadOnlyDictionary<string, ObiektGml> poId)
    {
        var cele = Odnosniki(p.Element, poId).ToList();
        // The first linked object whose class starts with EGB_Adres.
        if (cele.FirstOrDefault(o => o.NazwaKlasy.StartsWith("EGB_Adres", StringComparison.Ordinal)) is { } a)
        {
            string ulica = string.Join(" ", new[] { a.Atrybut("ulica"), a.Atrybut("numerPorzadkowy") }.Where(t => !string.IsNullOrEmpty(t)));
            // The unit number follows a slash, for example street "S", number "5" and unit "3"
            // give "S 5/3".
            if (a.Atrybut("numerLokalu") is { Length: > 0 } lok) ulica += "/" + lok;
            string miejscowosc = string.Join(" ", new[] { a.Atrybut("kodPocztowy"), a.Atrybut("miejscowosc") }.Where(t => !string.IsNullOrEmpty(t)));
            // The country is shown only when it is not "Polska" (case-insensitive).
            string kraj = a.Atrybut("kraj") is { Length: > 0 } k && !k.Equals("Polska", StringComparison.OrdinalIgnoreCase) ? k : "";
            // Empty parts are dropped, and "ul. " is added only when there is a street or a
            // number.
            return string.Join(", ", new[] { ulica.Length > 0 ? "ul. " + ulica : "", miejscowosc, kraj }.Where(t => t.Length > 0));
        }
        // Without an own address, the address of the first other linked subject is used,
        // recursively; otherwise the address is empty.
        return cele.FirstOrDefault(o => KlasyPodmiotow.Contains(o.NazwaKlasy) && o != p) is { } c ? Adres(c, poId) : "";
    }

    /// <summary>
    /// Digit runs are padded to 12 places, so "9" becomes "000000000009" and sorts before "10".
    /// </summary>
    private static string Klucz(string id)
        => System.Text.RegularExpressions.Regex.Replace(id, @"\d+", m => m.Value.PadLeft(12, '0'));

    /// <summary>
    /// Wykaz w PDF (A4 w pionie): nagłówek z logo i identyfikatorem zgłoszenia, pozycje z działkami i udziałami,
    /// podsumowanie i pieczątka geodety na dole ostatniej strony.
    /// </summary>
    public static byte[] Pdf(Dokument d, ObrazPdf? logo = null, double logoWysokoscMm = 22,
        double logoGoraMm = 8, double logoDolMm = 0, IReadOnlyList<string>? pieczatkaGeodety = null)
    {
        // y is the current baseline in millimetres from the top of the page; content must stay
        // above 262 mm.
        var strony = new List<StronaPdf>();
        StronaPdf s = null!;
        double y = 0;

        void NowaStrona(bool zNaglowkiem)
        {
            s = new StronaPdf(210, 297);
            strony.Add(s);
            // Continuation pages have no header and start at 18 mm.
            if (!zNaglowkiem) { y = 18; return; }
            if (logo is { }) s.Obraz(logo, 17, logoGoraMm, logoWysokoscMm);
            const string idP = "Identyfikator zgłoszenia pracy geodezyjnej: ";
            s.Para(idP, d.IdZgloszenia, 193 - StronaPdf.SzerokoscPary(idP, d.IdZgloszenia, 9), 14, 9);
            // The title is centred between the logo's right edge plus 6 mm and 193 mm. For a 22 mm
            // tall logo twice as wide as it is high: 17 + 44 + 6 = 67 mm.
            var poLogo = logo is { Wysokosc: > 0 } ? 17 + logoWysokoscMm * logo.Szerokosc / logo.Wysokosc + 6 : 17.0;
            // Below the logo plus its bottom margin, or at 22 mm without a logo.
            var tytulGora = logo is { } ? logoGoraMm + logoWysokoscMm + logoDolMm : 22.0;
            s.TekstSrodek(d.ZeWladaniem ? "WYKAZ WŁAŚCICIELI I WŁADAJĄCYCH" : "WYKAZ WŁAŚCICIELI", poLogo, 193, tytulGora, 12, pogrubiony: true);
            s.TekstSrodek(d.WedlugDzialek ? "według działek ewidencyjnych" : "według jednostek rejestrowych gruntów",
                poLogo, 193, tytulGora + 5.5, 8.5);
            y = tytulGora + 14;
        }

        void Miejsce(double ileMm)
        {
            // Unlike the point list, a new page here repeats no header.
            if (y + ileMm <= 262) return;
            NowaStrona(false);
        }

        NowaStrona(true);
        int lp = 1, udzialow = 0;
        foreach (var p in d.Pozycje)
        {
            // Each parcel is shown as its number, then "(area ha, KW …)", "(KW …)" or nothing,
            // wrapped to 166 mm.
            var dzialki = WykazPunktow.Lam("Działki: " + string.Join(", ", p.Dzialki.Select(x =>
                x.Numer +
                (x.PoleHa.Length > 0 ? $" ({x.PoleHa} ha{(x.KW.Length > 0 ? ", KW " + x.KW : "")})" : x.KW.Length > 0 ? $" (KW {x.KW})" : ""))), 166, 8.5);
            // Reserves room for the header, every parcel line and about one share, so an item
            // header never ends a page alone.
            Miejsce(6 + 4.2 * dzialki.Count + 9);
            s.Tekst(lp++ + ".", 17, y, 9.5, pogrubiony: true);
            s.Tekst(p.Naglowek, 27, y, 9.5, pogrubiony: true);
            y += 5;
            foreach (var w in dzialki) { s.Tekst(w, 27, y, 8.5); y += 4.2; }
            if (p.Udzialy.Count == 0) { s.Tekst("Brak udziałów w danych.", 27, y, 8.5, druk: false); y += 4.6; }
            foreach (var u in p.Udzialy)
            {
                udzialow++;
                var podmiot = WykazPunktow.Lam(u.Podmiot, 123, 9);
                var adres = WykazPunktow.Lam(u.Adres, 123, 8);
                // Each share is placed whole on one page.
                Miejsce(4.6 * podmiot.Count + 3.8 * adres.Count + 1);
                // The share fraction is right-aligned to 45 mm, the kind starts at 48 mm, and the
                // subject and address start at 70 mm.
                s.TekstDoPrawej(u.Wartosc, 45, y, 9);
                s.Tekst(u.Rodzaj, 48, y, 8);
                foreach (var w in podmiot) { s.Tekst(w, 70, y, 9); y += 4.6; }
                foreach (var w in adres) { s.Tekst(w, 70, y, 8, druk: false); y += 3.8; }
            }
            // The separator is drawn 1.5 mm above y, under the last line of the item.
            s.Linia(17, y - 1.5, 193, y - 1.5, 0.15);
            y += 3;
        }
        Miejsce(12);
        y += 3;
        // The share count is the number of shares printed; parcels are summed over all items.
        s.Tekst($"Pozycji: {d.Pozycje.Count}.   Działek: {d.Pozycje.Sum(p => p.Dzialki.Count)}.   Udziałów: {udzialow}.", 17, y, 9, pogrubiony: true);
        // The stamp goes at a fixed 273 mm on the last page, in blue. Blank lines are not drawn
        // but still advance 4 mm.
        if (pieczatkaGeodety is { Count: > 0 } geo)
        {
            var y2 = 273.0;
            foreach (var lin in geo)
            {
                if (lin.Trim().Length > 0) s.TekstRgb(lin, 133, y2, 8, false, "0.05 0.15 0.85");
                y2 += 4.0;
            }
        }
        // Page numbers are added only when there is more than one page.
        if (strony.Count > 1)
            for (var i = 0; i < strony.Count; i++)
                strony[i].TekstDoPrawej($"Strona {i + 1} z {strony.Count}", 193, 283, 8);
        return RendererPdf.ZlozPdf(strony.Select(st => st.Tresc).ToList(), logo: logo);
    }
}
