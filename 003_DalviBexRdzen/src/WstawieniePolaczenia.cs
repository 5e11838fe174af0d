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

    private const double Tolerancja = 0.005;

    public static Wynik Wykonaj(SesjaEdycji sesja, XElement root, string idZbioru, IReadOnlyList<ObiektGml> laczone,
        WorkFeature laczna, KatalogGeometrii katalog, DateTime czas)
    {
        if (laczone.Count < 2) throw new ArgumentException("Do połączenia potrzebne są co najmniej dwie działki.", nameof(laczone));
        if (laczna.Pierscienie.Count == 0) throw new ArgumentException("Działka łączna nie ma obrysu.", nameof(laczna));
        var uwagi = new List<string>();
        var ic = CultureInfo.InvariantCulture;
        var wzor = laczone[0];
        var ns = wzor.Element.Name.Namespace;
        var klasa = katalog.Klasa(sesja.Baza.ToString(), wzor.NazwaKlasy);
        var el = new XElement(ns + wzor.NazwaKlasy);

        // identyfikator: obręb łączonych działek i numer działki łącznej
        string numer = laczna.TekstOpisu() ?? "";
        string idWzoru = wzor.Atrybut("idDzialki") ?? "";
        int k = idWzoru.LastIndexOf('.');
        el.Add(new XElement(ns + "idDzialki", (k > 0 ? idWzoru[..(k + 1)] : "") + numer));
        var srs = wzor.Element.Descendants().Select(e => (string?)e.Attribute("srsName")).FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? "";
        BudowniczyGeometrii.Wstaw(el, laczna.Pierscienie.Select(p => new BudowniczyGeometrii.Czesc(p)).ToList(),
            RodzajGeom.Powierzchniowy, klasa, new StylGeometrii(srs, ""));

        // księga wieczysta i jednostka rejestrowa przechodzą tylko, gdy są wspólne
        var kw = laczone.Select(o => o.Atrybut("numerKW") ?? "").Distinct().ToList();
        if (kw.Count == 1 && kw[0].Length > 0) el.Add(new XElement(ns + "numerKW", kw[0]));
        else if (kw.Count > 1) uwagi.Add("Łączone działki mają różne księgi wieczyste — numerKW działki łącznej uzupełnij ręcznie.");
        string pole = laczna.Atrybuty?.GetValueOrDefault("poleEwidencyjne") ?? "";
        el.Add(new XElement(ns + "poleEwidencyjne", pole));
        if (wzor.Atrybut("dokladnoscReprezentacjiPola") is { Length: > 0 } dokl)
            el.Add(new XElement(ns + "dokladnoscReprezentacjiPola", dokl));
        int miejsca = KlasouzytkiDzialki.MiejscaDlaDokladnosci(wzor.Atrybut("dokladnoscReprezentacjiPola"));
        var uzytki = laczone.SelectMany(o => KlasouzytkiDzialki.Czytaj(o.Element))
            .GroupBy(u => (u.OFU, u.OZU, u.OZK)).Select(g => (g.Key, Pole: g.Sum(u => u.PowierzchniaLiczba ?? 0))).ToList();
        var domkniete = double.TryParse(pole.Replace(',', '.'), NumberStyles.Float, ic, out var poleHa) && poleHa > 0
            ? RozliczenieKlasouzytkow.DomknijDoPola(uzytki.Select((u, i) => new PozycjaRozliczenia(i.ToString(ic), u.Pole)), poleHa, miejsca)
                .Select(p => p.PoleHa).ToList()
            : uzytki.Select(u => u.Pole).ToList();
        var kEGB = ns + "EGB_Klasouzytek";
        for (int i = 0; i < uzytki.Count; i++)
        {
            var (ofu, ozu, ozk) = uzytki[i].Key;
            var ku = new XElement(kEGB, new XElement(ns + "OFU", ofu));
            if (ozu.Length > 0) ku.Add(new XElement(ns + "OZU", ozu));
            if (ozk.Length > 0) ku.Add(new XElement(ns + "OZK", ozk));
            ku.Add(new XElement(ns + "powierzchnia", RozliczenieKlasouzytkow.Ha(domkniete[i], miejsca)));
            el.Add(new XElement(ns + "klasouzytek", ku));
        }
        var jrg = laczone.Select(o => Odnosnik(o.Element, "JRG2")).Distinct().ToList();
        if (jrg.Count == 1 && jrg[0].Length > 0) el.Add(new XElement(ns + "JRG2", new XAttribute(Ns.Href, "#" + jrg[0])));
        else if (jrg.Count > 1) uwagi.Add("Łączone działki należą do różnych jednostek rejestrowych — JRG2 działki łącznej uzupełnij ręcznie.");

        // punkty graniczne: aktywne punkty leżące na obrysie działki łącznej
        var wierzcholki = laczna.Pierscienie.SelectMany(p => p).ToList();
        bool NaObrysie(Wspolrzedna w) => laczna.Pierscienie.Any(p => PodzialDzialki.NaObrysie(p, w, Tolerancja));
        var punkty = sesja.Aktywne.Where(o => o.NazwaKlasy == "EGB_PunktGraniczny")
            .Where(o => ParserGeometrii.PunktWspolrzedna(o.Element) is { } w && NaObrysie(w)).ToList();
        foreach (var p in punkty)
            el.Add(new XElement(ns + "punktGranicyDzialki", new XAttribute(Ns.Href, "#" + p.GmlId)));
        int brak = wierzcholki.Count(v => !punkty.Any(p => ParserGeometrii.PunktWspolrzedna(p.Element) is { } w && w.Blisko(v, Tolerancja)));
        if (brak > 0) uwagi.Add($"{brak} wierzchołk(ów) obrysu działki łącznej nie ma punktu granicznego w GML.");

        // punkty starych granic, których nie ma na obrysie łącznej
        var stare = laczone.SelectMany(o => o.Element.Elements().Where(e => e.Name.LocalName == "punktGranicyDzialki"))
            .Select(e => e.Attributes().FirstOrDefault(a => a.Name.LocalName == "href")?.Value.TrimStart('#') ?? "")
            .Distinct().Select(id => sesja.Graf.Znajdz(id)).OfType<ObiektGml>().ToList();
        int naZniesionej = stare.Count(p => ParserGeometrii.PunktWspolrzedna(p.Element) is { } w && !NaObrysie(w));

        var wskazujacy = laczone.SelectMany(sesja.AktywniWskazujacy)
            .Where(o => !laczone.Any(l => l.Tozsamosc.Equals(o.Tozsamosc))).Distinct().ToList();
        var idLaczonych = laczone.SelectMany(o => sesja.Graf.Wersje(o.Tozsamosc).Append(o)).Select(o => o.GmlId).ToHashSet(StringComparer.Ordinal);

        var nowa = sesja.Dodaj(el, idZbioru, czas, root, klasa?.Kolejnosc);
        foreach (var o in laczone) sesja.Usun(o, czas);
        foreach (var o in wskazujacy)
            sesja.Modyfikuj(o, czas, e =>
            {
                var hrefy = e.Descendants().Attributes().Where(a => a.Name.LocalName == "href"
                                                                    && idLaczonych.Contains(a.Value.Trim().TrimStart('#'))).ToList();
                foreach (var a in hrefy) a.Value = "#" + nowa.GmlId;
                // dwie łączone działki wskazane przez jeden obiekt dają dwa jednakowe wskazania — zostaje jedno
                foreach (var g in hrefy.GroupBy(a => (a.Parent!.Name, a.Value)).Where(g => g.Count() > 1))
                    foreach (var a in g.Skip(1)) a.Parent!.Remove();
            });
        return new Wynik(nowa, wskazujacy.Count, punkty.Count, naZniesionej, uwagi);
    }

    private static string Odnosnik(XElement e, string nazwa) =>
        e.Elements().FirstOrDefault(x => x.Name.LocalName == nazwa)?.Attributes().FirstOrDefault(a => a.Name.LocalName == "href")?.Value.Trim().TrimStart('#') ?? "";
}
