/*
 * Turns work-layer figures into new EGB_DzialkaEwidencyjna elements inside an edit session, either
 * by joining several parcels into one or by splitting one parcel into several. Both paths follow
 * the same order. They read the old parcels, build each new element with Dzialka, add it with
 * SesjaEdycji.Dodaj, retire the old parcels with Usun, then give referring objects a new version
 * whose hrefs point at the new parcel. Boundary points are matched by geometry, not by identifier,
 * through PunktyNaObrysie and Tolerancja. Anything the code cannot settle itself is returned as a
 * text note in Uwagi rather than thrown.
 */
using System.Globalization;
using System.Xml.Linq;

namespace DalviBex.Rdzen;

/// <summary>
/// Wstawienie wyniku połączenia działek do GML: działka łączna (figura z warstwy roboczej) staje się nową
/// EGB_DzialkaEwidencyjna — z obrysem figury, polem ewidencyjnym z jej atrybutu, klasoużytkami zsumowanymi
/// z łączonych działek i odnośnikami do punktów granicznych leżących na jej obrysie — a łączone działki
/// są wykreślane. Obiekty wskazujące łączone działki (np. budynki) dostają nową wersję ze wskazaniem działki łącznej.
/// </summary>
public static class WstawieniePolaczenia
{
    /// <summary>Wynik: działka łączna, liczba przepiętych obiektów, punktów granicznych obrysu, punktów, które
    /// leżały tylko na zniesionej granicy, i uwagi.</summary>
    public sealed record Wynik(ObiektGml Dzialka, int Przepietych, int PunktowGranicy, int PunktowNaZniesionejGranicy,
        IReadOnlyList<string> Uwagi);

    /// <summary>
    /// Distance in coordinate units within which a boundary point counts as lying on an outline or
    /// at a vertex; shared by Blisko and PodzialDzialki.NaObrysie.
    /// </summary>
    private const double Tolerancja = 0.005;

    public static Wynik Wykonaj(SesjaEdycji sesja, XElement root, string idZbioru, IReadOnlyList<ObiektGml> laczone,
        WorkFeature laczna, KatalogGeometrii katalog, DateTime czas)
    {
        // Both checks run before anything touches the session, so invalid input leaves the
        // document unchanged.
        if (laczone.Count < 2) throw new ArgumentException("Do połączenia potrzebne są co najmniej dwie działki.", nameof(laczone));
        if (laczna.Pierscienie.Count == 0) throw new ArgumentException("Działka łączna nie ma obrysu.", nameof(laczna));
        var uwagi = new List<string>();
        var ic = CultureInfo.InvariantCulture;
        // The first joined parcel supplies the namespace, class name, idDzialki prefix, srsName
        // and field precision of the merged parcel.
        var wzor = laczone[0];
        var klasa = katalog.Klasa(sesja.Baza.ToString(), wzor.NazwaKlasy);

        // księga wieczysta i jednostka rejestrowa przechodzą tylko, gdy są wspólne
        var kw = laczone.Select(o => o.Atrybut("numerKW") ?? "").Distinct().ToList();
        // A missing numerKW counts as "", so one parcel with a number and one without also yield
        // two distinct values and a note.
        if (kw.Count > 1) uwagi.Add("Łączone działki mają różne księgi wieczyste — numerKW działki łącznej uzupełnij ręcznie.");
        // Odnosnik returns "" when JRG2 is absent, so a single common value may be "", and then
        // Dzialka writes no JRG2.
        var jrg = laczone.Select(o => Odnosnik(o.Element, "JRG2")).Distinct().ToList();
        if (jrg.Count > 1) uwagi.Add("Łączone działki należą do różnych jednostek rejestrowych — JRG2 działki łącznej uzupełnij ręcznie.");
        // The area is copied as text, untouched; it is parsed only to drive the land-use closing
        // below.
        string pole = laczna.Atrybuty?.GetValueOrDefault("poleEwidencyjne") ?? "";
        int miejsca = KlasouzytkiDzialki.MiejscaDlaDokladnosci(wzor.Atrybut("dokladnoscReprezentacjiPola"));
        // Land uses with the same OFU/OZU/OZK triple are merged by summing their areas, with
        // unparsable areas counted as 0. For example, R IIIa 0.04 and R IIIa 0.02 give one entry
        // of 0.06.
        var uzytki = laczone.SelectMany(o => KlasouzytkiDzialki.Czytaj(o.Element))
            .GroupBy(u => (u.OFU, u.OZU, u.OZK)).Select(g => new Klasouzytek
            {
                OFU = g.Key.OFU, OZU = g.Key.OZU, OZK = g.Key.OZK,
                Powierzchnia = g.Sum(u => u.PowierzchniaLiczba ?? 0).ToString(ic),
            }).ToList();
        // Closing to the area runs only for a positive parsable area; otherwise the raw invariant
        // sums stay as written.
        if (double.TryParse(pole.Replace(',', '.'), NumberStyles.Float, ic, out var poleHa) && poleHa > 0)
        {
            // Positions are keyed by their index, so domkniete[i] is read back against uzytki[i]
            // on the next line.
            var domkniete = RozliczenieKlasouzytkow.DomknijDoPola(uzytki.Select((u, i) => new PozycjaRozliczenia(i.ToString(ic), u.PowierzchniaLiczba ?? 0)), poleHa, miejsca);
            for (int i = 0; i < uzytki.Count; i++) uzytki[i].Powierzchnia = RozliczenieKlasouzytkow.Ha(domkniete[i].PoleHa, miejsca);
        }

        // punkty graniczne: aktywne punkty leżące na obrysie działki łącznej
        var punkty = PunktyNaObrysie(sesja, laczna);
        // kw and jrg pass through only when all joined parcels agree on one value.
        var el = Dzialka(wzor, laczna, pole, uzytki, kw.Count == 1 ? kw[0] : "", jrg.Count == 1 ? jrg[0] : "", punkty, klasa);
        var wierzcholki = laczna.Pierscienie.SelectMany(p => p).ToList();
        bool NaObrysie(Wspolrzedna w) => laczna.Pierscienie.Any(p => PodzialDzialki.NaObrysie(p, w, Tolerancja));
        // Counts outline vertices that have no active boundary point within Tolerancja; duplicated
        // vertices such as a closing point are counted each time.
        int brak = wierzcholki.Count(v => !punkty.Any(p => ParserGeometrii.PunktWspolrzedna(p.Element) is { } w && w.Blisko(v, Tolerancja)));
        if (brak > 0) uwagi.Add($"{brak} wierzchołk(ów) obrysu działki łącznej nie ma punktu granicznego w GML.");

        // punkty starych granic, których nie ma na obrysie łącznej
        var stare = laczone.SelectMany(o => o.Element.Elements().Where(e => e.Name.LocalName == "punktGranicyDzialki"))
            .Select(e => e.Attributes().FirstOrDefault(a => a.Name.LocalName == "href")?.Value.TrimStart('#') ?? "")
            .Distinct().Select(id => sesja.Graf.Znajdz(id)).OfType<ObiektGml>().ToList();
        // Old boundary points whose coordinates fall on no ring of the merged outline are points
        // left only on the removed inner boundary; points without readable coordinates are not
        // counted.
        int naZniesionej = stare.Count(p => ParserGeometrii.PunktWspolrzedna(p.Element) is { } w && !NaObrysie(w));

        // Joined parcels that refer to each other are excluded, because they are retired rather
        // than re-pointed.
        var wskazujacy = laczone.SelectMany(sesja.AktywniWskazujacy)
            .Where(o => !laczone.Any(l => l.Tozsamosc.Equals(o.Tozsamosc))).Distinct().ToList();
        // Hrefs may name any earlier version of a joined parcel, so every version's gml:id is
        // collected for rewriting.
        var idLaczonych = laczone.SelectMany(o => sesja.Graf.Wersje(o.Tozsamosc).Append(o)).Select(o => o.GmlId).ToHashSet(StringComparer.Ordinal);

        // Referrers and ids are gathered above, before the document is changed by adding the new
        // parcel and retiring the old ones.
        var nowa = sesja.Dodaj(el, idZbioru, czas, root, klasa?.Kolejnosc);
        // Retiring the joined parcels happens after Dodaj, so the new parcel already exists when
        // the referrers are rewritten.
        foreach (var o in laczone) sesja.Usun(o, czas);
        foreach (var o in wskazujacy)
            sesja.Modyfikuj(o, czas, e =>
            {
                // ToList fixes the matched attributes before their values are changed in the loop
                // below.
                var hrefy = e.Descendants().Attributes().Where(a => a.Name.LocalName == "href"
                                                                    && idLaczonych.Contains(a.Value.Trim().TrimStart('#'))).ToList();
                foreach (var a in hrefy) a.Value = "#" + nowa.GmlId;
                // dwie łączone działki wskazane przez jeden obiekt dają dwa jednakowe wskazania — zostaje jedno
                foreach (var g in hrefy.GroupBy(a => (a.Parent!.Name, a.Value)).Where(g => g.Count() > 1))
                    foreach (var a in g.Skip(1)) a.Parent!.Remove();
            });
        // PunktowGranicy is the number of boundary points linked into the new parcel, not the
        // number of outline vertices.
        return new Wynik(nowa, wskazujacy.Count, punkty.Count, naZniesionej, uwagi);
    }


    /// <summary>
    /// Wynik wstawienia podziału: nowe działki, liczba przepiętych obiektów, wierzchołków bez punktu granicznego
    /// w GML i uwagi.
    /// </summary>
    public sealed record WynikPodzialu(IReadOnlyList<ObiektGml> Dzialki, int Przepietych, int WierzcholkowBezPunktu,
        IReadOnlyList<string> Uwagi);

    /// <summary>
    /// Ta sama droga dla podziału: działki projektowane (figury z atrybutami <c>poleEwidencyjne</c> i <c>klasouzytki</c>,
    /// np. „RIIIa 0.0400; B 0.0100”) stają się nowymi działkami z księgą wieczystą i jednostką rejestrową działki
    /// macierzystej, macierzysta jest wykreślana, a obiekty wskazujące ją (budynki) wskazują działkę, w której leżą.
    /// </summary>
    public static WynikPodzialu WykonajPodzial(SesjaEdycji sesja, XElement root, string idZbioru, ObiektGml macierzysta,
        IReadOnlyList<WorkFeature> dzialki, KatalogGeometrii katalog, DateTime czas)
    {
        // Unlike the join, a split does not require an outline here; a figure with no rings later
        // fails at Pierscienie[0] when a referrer is placed.
        if (dzialki.Count < 2) throw new ArgumentException("Podział daje co najmniej dwie działki.", nameof(dzialki));
        var uwagi = new List<string>();
        var klasa = katalog.Klasa(sesja.Baza.ToString(), macierzysta.NazwaKlasy);
        // Each new parcel inherits the parent's numerKW and JRG2 unchanged.
        string kw = macierzysta.Atrybut("numerKW") ?? "", jrg = Odnosnik(macierzysta.Element, "JRG2");
        // Referrers are read while the parent is still active, before Usun below.
        var wskazujacy = sesja.AktywniWskazujacy(macierzysta);
        var idMac = sesja.Graf.Wersje(macierzysta.Tozsamosc).Append(macierzysta).Select(o => o.GmlId).ToHashSet(StringComparer.Ordinal);
        int bezPunktu = 0;
        var nowe = new List<(ObiektGml O, WorkFeature F)>();
        foreach (var f in dzialki)
        {
            // Land uses come only from the figure's text attribute; an unparsable or empty
            // description gives an empty list and a note, but the parcel is still created.
            var uzytki = ZOpisu(f.Atrybuty?.GetValueOrDefault("klasouzytki") ?? "");
            if (uzytki.Count == 0) uwagi.Add($"Działka {f.TekstOpisu()} nie ma rozliczonych użytków — uzupełnij klasoużytki.");
            var punkty = PunktyNaObrysie(sesja, f);
            // Vertex counts are summed over all projected parcels into one total.
            bezPunktu += f.Pierscienie.SelectMany(p => p).Count(v => !punkty.Any(p => ParserGeometrii.PunktWspolrzedna(p.Element) is { } w && w.Blisko(v, Tolerancja)));
            var el = Dzialka(macierzysta, f, f.Atrybuty?.GetValueOrDefault("poleEwidencyjne") ?? "", uzytki, kw, jrg, punkty, klasa);
            // Each element is paired with its figure so that referrers can later be placed by
            // geometry.
            nowe.Add((sesja.Dodaj(el, idZbioru, czas, root, klasa?.Kolejnosc), f));
        }
        if (bezPunktu > 0) uwagi.Add($"{bezPunktu} wierzchołk(ów) działek projektowanych nie ma punktu granicznego w GML — dodaj punkty i ich odnośniki.");
        sesja.Usun(macierzysta, czas);
        int przepiete = 0;
        foreach (var o in wskazujacy)
        {
            var w = ParserGeometrii.Wspolrzedne(o.Element);
            // The referrer's position is the plain mean of all its coordinates. The first new
            // parcel whose outer ring contains that point wins, and holes are ignored.
            var cel = w.Count == 0 ? null : nowe.FirstOrDefault(n => Wewnatrz(n.F.Pierscienie[0], new Wspolrzedna(w.Average(p => p.X), w.Average(p => p.Y)))).O;
            // Referrers without coordinates or outside every new parcel keep their old href and
            // are reported, not modified.
            if (cel == null) { uwagi.Add($"{o.NazwaKlasy} {o.GmlId} wskazuje działkę dzieloną — wskaż ręcznie nową działkę."); continue; }
            sesja.Modyfikuj(o, czas, e =>
            {
                // No duplicate removal is needed here, since all matched hrefs point to the single
                // parent.
                foreach (var a in e.Descendants().Attributes().Where(a => a.Name.LocalName == "href" && idMac.Contains(a.Value.Trim().TrimStart('#'))))
                    a.Value = "#" + cel.GmlId;
            });
            przepiete++;
        }
        return new WynikPodzialu(nowe.Select(n => n.O).ToList(), przepiete, bezPunktu, uwagi);
    }

    /// <summary>Nowy element działki: identyfikator z obrębu wzoru i numeru figury, geometria figury, księga wieczysta,
    /// pole, dokładność pola wzoru, klasoużytki, jednostka rejestrowa i odnośniki do punktów granicznych.</summary>
    private static XElement Dzialka(ObiektGml wzor, WorkFeature f, string pole, IEnumerable<Klasouzytek> uzytki,
        string kw, string jrg, IEnumerable<ObiektGml> punkty, KlasaGeometrii? klasa)
    {
        var ns = wzor.Element.Name.Namespace;
        // The new element takes the template's namespace and class name, not a fixed EGB name.
        var el = new XElement(ns + wzor.NazwaKlasy);
        string idWzoru = wzor.Atrybut("idDzialki") ?? "";
        // The prefix runs up to and including the last dot of the template id. For example,
        // "A.B.12" with label "12/3" gives "A.B.12/3". With no dot, or a dot at index 0, only the
        // label is used.
        int k = idWzoru.LastIndexOf('.');
        el.Add(new XElement(ns + "idDzialki", (k > 0 ? idWzoru[..(k + 1)] : "") + (f.TekstOpisu() ?? "")));
        // The srsName of the first descendant that carries one is reused for the new geometry;
        // otherwise it is left empty.
        var srs = wzor.Element.Descendants().Select(e => (string?)e.Attribute("srsName")).FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? "";
        BudowniczyGeometrii.Wstaw(el, f.Pierscienie.Select(p => new BudowniczyGeometrii.Czesc(p)).ToList(),
            RodzajGeom.Powierzchniowy, klasa, new StylGeometrii(srs, ""));
        if (kw.Length > 0) el.Add(new XElement(ns + "numerKW", kw));
        // poleEwidencyjne is always written, even when the figure has no area attribute.
        el.Add(new XElement(ns + "poleEwidencyjne", pole));
        if (wzor.Atrybut("dokladnoscReprezentacjiPola") is { Length: > 0 } dokl)
            el.Add(new XElement(ns + "dokladnoscReprezentacjiPola", dokl));
        foreach (var u in uzytki)
        {
            // OFU is always written, and OZU and OZK only when non-empty.
            var ku = new XElement(ns + "EGB_Klasouzytek", new XElement(ns + "OFU", u.OFU));
            if (u.OZU.Length > 0) ku.Add(new XElement(ns + "OZU", u.OZU));
            if (u.OZK.Length > 0) ku.Add(new XElement(ns + "OZK", u.OZK));
            ku.Add(new XElement(ns + "powierzchnia", u.Powierzchnia));
            el.Add(new XElement(ns + "klasouzytek", ku));
        }
        // Hrefs are written as local references with a leading "#", matching what Odnosnik and the
        // rewriting code strip.
        if (jrg.Length > 0) el.Add(new XElement(ns + "JRG2", new XAttribute(Ns.Href, "#" + jrg)));
        foreach (var p in punkty)
            el.Add(new XElement(ns + "punktGranicyDzialki", new XAttribute(Ns.Href, "#" + p.GmlId)));
        return el;
    }

    /// <summary>Aktywne punkty graniczne leżące na obrysie figury.</summary>
    private static List<ObiektGml> PunktyNaObrysie(SesjaEdycji sesja, WorkFeature f) =>
        sesja.Aktywne.Where(o => o.NazwaKlasy == "EGB_PunktGraniczny"
                                 && ParserGeometrii.PunktWspolrzedna(o.Element) is { } w
                                 && f.Pierscienie.Any(p => PodzialDzialki.NaObrysie(p, w, Tolerancja))).ToList();

    /// <summary>Klasoużytki z opisu „oznaczenie pole; …” (oznaczenie jak <see cref="Klasouzytek.Oznaczenie"/>).</summary>
    public static List<Klasouzytek> ZOpisu(string opis)
    {
        var wynik = new List<Klasouzytek>();
        // Parts are trimmed and empty parts dropped, so "R 1; ;B 2" yields two parts.
        foreach (var czesc in opis.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // OZU is matched lazily, so the trailing Roman class goes to OZK. For example, "RIIIa
            // 0.0400" gives OZU "R" and OZK "IIIa", while "B 0.0100" gives OZU "B" with no OZK.
            var m = System.Text.RegularExpressions.Regex.Match(czesc,
                @"^(?:(?<ofu>[^-\s]+)-)?(?<ozu>[^\s]*?)(?<ozk>(?:VI|IV|V|III|II|I)[ab]?z?)?\s+(?<pole>[\d.,]+)$");
            // Parts that do not match are dropped without any note.
            if (!m.Success) continue;
            string ofu = m.Groups["ofu"].Value, ozu = m.Groups["ozu"].Value, ozk = m.Groups["ozk"].Value;
            // Without OFU and OZK, the single symbol is a land-use type on its own and becomes
            // OFU. Otherwise a missing OFU is taken from OZU.
            wynik.Add(ozk.Length == 0 && ofu.Length == 0
                ? new Klasouzytek { OFU = ozu, Powierzchnia = m.Groups["pole"].Value }
                : new Klasouzytek { OFU = ofu.Length > 0 ? ofu : ozu, OZU = ozu, OZK = ozk, Powierzchnia = m.Groups["pole"].Value });
        }
        return wynik;
    }

    /// <summary>Czy punkt leży wewnątrz pierścienia (parzystość przecięć).</summary>
    private static bool Wewnatrz(IReadOnlyList<Wspolrzedna> r, Wspolrzedna p)
    {
        bool w = false;
        // This is ray casting along X. The Y test guarantees r[j].Y differs from r[i].Y, so the
        // division never divides by zero.
        for (int i = 0, j = r.Count - 1; i < r.Count; j = i++)
            if ((r[i].Y > p.Y) != (r[j].Y > p.Y) && p.X < (r[j].X - r[i].X) * (p.Y - r[i].Y) / (r[j].Y - r[i].Y) + r[i].X) w = !w;
        return w;
    }

    /// <summary>
    /// Returns the first matching child's href, trimmed and without "#", or "" when the child or
    /// its href is absent.
    /// </summary>
    private static string Odnosnik(XElement e, string nazwa) =>
        e.Elements().FirstOrDefault(x => x.Name.LocalName == nazwa)?.Attributes().FirstOrDefault(a => a.Name.LocalName == "href")?.Value.Trim().TrimStart('#') ?? "";
}
