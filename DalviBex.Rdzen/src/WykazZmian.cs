using System.Globalization;

namespace DalviBex.Rdzen.WykazZmian;

/// <summary>Użytek działki w wykazie: oznaczenie (OFU·OZU·OZK) i pole [ha].</summary>
public sealed record Uzytek(string Oznaczenie, double PoleHa);

/// <summary>Działka w wykazie: numer, pole [ha], księga wieczysta, jednostka rejestrowa i użytki.</summary>
public sealed class Pozycja
{
    public string Numer { get; init; } = "";
    public double PoleHa { get; init; }
    public string KW { get; init; } = "";
    public string Jrg { get; init; } = "";
    public List<Uzytek> Uzytki { get; } = new();
}

/// <summary>
/// Wykaz zmian gruntowych projektu podziału albo połączenia działek: stan dotychczasowy (działki z GML)
/// obok stanu projektowanego (działki z warstwy roboczej), z użytkami i polami w hektarach.
/// Do PDF (<see cref="Pdf"/>) i jako tabela do kompozycji wydruku (<see cref="Tabela"/>).
/// </summary>
public sealed class Dokument
{
    public string Tytul { get; set; } = "WYKAZ ZMIAN GRUNTOWYCH";
    /// <summary>Opis projektu pod tytułem (np. „projekt podziału działki 12/3”).</summary>
    public string Opis { get; set; } = "";
    public string IdZgloszenia { get; set; } = "";
    /// <summary>Identyfikator obrębu (TERYT) działek — do nagłówka.</summary>
    public string Obreb { get; set; } = "";
    /// <summary>Miejsca po przecinku pól w hektarach.</summary>
    public int Miejsca { get; set; } = 4;
    public List<Pozycja> Przed { get; } = new();
    public List<Pozycja> Po { get; } = new();

    private static readonly CultureInfo Ic = CultureInfo.InvariantCulture;

    /// <summary>
    /// Projekt podziału: po lewej działka macierzysta z jej klasoużytkami, po prawej działki projektowane. Pola
    /// ewidencyjne to pole macierzystej rozdzielone proporcjonalnie do pól geometrycznych; użytki — z cięcia
    /// konturów klasyfikacyjnych i użytków (<see cref="RozliczenieKlasouzytkow"/>), domknięte do pola działki.
    /// Co nie pozwoliło policzyć wykazu wprost, trafia do <paramref name="uwagi"/>.
    /// </summary>
    public static Dokument Podzialu(ObiektGml macierzysta,
        IReadOnlyList<(string Numer, List<List<Wspolrzedna>> Pierscienie)> projekt,
        IEnumerable<ObiektGml> kontury, string idZgloszenia, List<string> uwagi)
    {
        var mac = ZGml(macierzysta);
        var d = new Dokument
        {
            Opis = "projekt podziału działki " + mac.Numer, IdZgloszenia = idZgloszenia,
            Obreb = ObrebDzialki(macierzysta), Miejsca = MiejscaPol(macierzysta),
        };
        d.Przed.Add(mac);
        // A reduction coefficient is applied only when the first ring of the parent parcel has
        // more than two points. Otherwise the geometric areas stay unscaled (factor 1).
        double wRed = ParserGeometrii.Pierscienie(macierzysta.Element).FirstOrDefault() is { Count: > 2 } obrys
            ? MiaryGeometrii.WspolczynnikRedukcji(obrys) : 1;
        var pola = projekt.Select(p => PolePierscieni(p.Pierscienie) * wRed).ToList();
        // With no recorded area for the parent, the parent area becomes the sum of the projected
        // areas in m², converted to ha and rounded. Rozdziel then only rounds and closes that sum.
        double poleMac = mac.PoleHa > 0 ? mac.PoleHa : Math.Round(pola.Sum() / 10000, d.Miejsca);
        if (mac.PoleHa <= 0) uwagi.Add($"Działka {mac.Numer} nie ma pola ewidencyjnego — przyjęto sumę pól działek projektowanych.");
        // The parts returned by Rozdziel sum exactly to poleMac. Each projected parcel's area is
        // therefore a share of the recorded parent area, not its own geometric area.
        var ewid = Rozdziel(pola, poleMac, d.Miejsca);
        for (int i = 0; i < projekt.Count; i++)
        {
            // Projected parcels take the parent's registration unit. KW is left empty.
            var p = new Pozycja { Numer = projekt[i].Numer, PoleHa = ewid[i], Jrg = mac.Jrg };
            // pola[i] is in m² and ewid[i] is in ha. UzytkiDzialki needs both units.
            p.Uzytki.AddRange(UzytkiDzialki(projekt[i].Pierscienie, pola[i], ewid[i], kontury, mac, d.Miejsca, uwagi));
            d.Po.Add(p);
        }
        return d;
    }

    /// <summary>
    /// Projekt połączenia: po lewej łączone działki z GML, po prawej działka łączna o numerze <paramref name="numer"/>
    /// i polu <paramref name="poleHa"/>; jej użytki to suma użytków łączonych działek.
    /// </summary>
    public static Dokument Polaczenia(IReadOnlyList<ObiektGml> dzialki, string numer, double poleHa,
        string idZgloszenia, List<string> uwagi)
    {
        var d = new Dokument
        {
            Opis = "projekt połączenia działek " + string.Join(", ", dzialki.Select(o => ZGml(o).Numer)),
            IdZgloszenia = idZgloszenia, Obreb = dzialki.Count > 0 ? ObrebDzialki(dzialki[0]) : "",
            Miejsca = dzialki.Count > 0 ? dzialki.Max(MiejscaPol) : 4,
        };
        d.Przed.AddRange(dzialki.Select(ZGml));
        var jrg = d.Przed.Select(p => p.Jrg).Where(j => j.Length > 0).Distinct().ToList();
        if (jrg.Count > 1) uwagi.Add("Łączone działki należą do różnych jednostek rejestrowych — połączenie wymaga ich uzgodnienia.");
        double suma = Math.Round(d.Przed.Sum(p => p.PoleHa), d.Miejsca);
        // The check runs only if every merged parcel has a positive recorded area. The tolerance
        // is half a unit in the last place, e.g. 4 places gives 0.00005 ha.
        if (d.Przed.All(p => p.PoleHa > 0) && Math.Abs(suma - Math.Round(poleHa, d.Miejsca)) > 0.5 * Math.Pow(10, -d.Miejsca))
            uwagi.Add($"Pole działki łącznej ({Ha(poleHa, d.Miejsca)} ha) różni się od sumy pól łączonych działek ({Ha(suma, d.Miejsca)} ha).");
        // The registration unit is kept only when exactly one distinct non-empty value exists.
        // Otherwise it is empty.
        var p = new Pozycja { Numer = numer, PoleHa = Math.Round(poleHa, d.Miejsca), Jrg = jrg.Count == 1 ? jrg[0] : "" };
        // Uses with the same designation across the merged parcels are summed into one entry
        // before closing to the joint area.
        var uzytki = d.Przed.SelectMany(x => x.Uzytki).GroupBy(u => u.Oznaczenie)
            .Select(g => new PozycjaRozliczenia(g.Key, g.Sum(u => u.PoleHa))).ToList();
        p.Uzytki.AddRange(RozliczenieKlasouzytkow.DomknijDoPola(uzytki, p.PoleHa, d.Miejsca).Select(u => new Uzytek(u.Oznaczenie, u.PoleHa)));
        d.Po.Add(p);
        return d;
    }

    /// <summary>Pole ewidencyjne <paramref name="poleHa"/> rozdzielone proporcjonalnie do pól <paramref name="polaM2"/>,
    /// z dokładnością <paramref name="miejsca"/> miejsc — suma części równa jest polu.</summary>
    public static List<double> Rozdziel(IReadOnlyList<double> polaM2, double poleHa, int miejsca)
    {
        // Negative areas count as 0. The index is the key, so results stay in the order of polaM2.
        var pozycje = polaM2.Select((p, i) => new PozycjaRozliczenia(i.ToString(Ic), Math.Max(0, p) / 10000)).ToList();
        // With no total to distribute, values are only rounded. Their sum need not equal poleHa.
        if (pozycje.Sum(p => p.PoleHa) <= 0 || poleHa <= 0) return pozycje.Select(p => Math.Round(p.PoleHa, miejsca)).ToList();
        return RozliczenieKlasouzytkow.DomknijDoPola(pozycje, poleHa, miejsca).Select(p => p.PoleHa).ToList();
    }

    private static Pozycja ZGml(ObiektGml o)
    {
        var id = o.Atrybut("idDzialki") ?? "";
        // The number is the part after the last dot, e.g. "a.b.12/3" gives "12/3". With no dot, or
        // a dot only at the start, the whole id is used, and GmlId is used when the id is empty.
        int k = id.LastIndexOf('.');
        var p = new Pozycja
        {
            Numer = k > 0 ? id[(k + 1)..] : id.Length > 0 ? id : o.GmlId,
            PoleHa = double.TryParse((o.Atrybut("poleEwidencyjne") ?? "").Replace(',', '.'), NumberStyles.Float, Ic, out var ha) ? ha : 0,
            KW = string.Join(", ", o.Element.Elements().Where(x => x.Name.LocalName == "numerKW").Select(x => x.Value.Trim()).Where(x => x.Length > 0)),
            Jrg = (o.Element.Elements().FirstOrDefault(x => x.Name.LocalName == "JRG2")?.Attributes().FirstOrDefault(a => a.Name.LocalName == "href")?.Value ?? "").TrimStart('#'),
        };
        p.Uzytki.AddRange(KlasouzytkiDzialki.Czytaj(o.Element).Select(u => new Uzytek(u.Oznaczenie, u.PowierzchniaLiczba ?? 0)));
        return p;
    }

    private static string ObrebDzialki(ObiektGml o)
    {
        // Needs at least three dot-separated parts; "a.b.c" gives "a.b".
        var cz = (o.Atrybut("idDzialki") ?? "").Split('.');
        return cz.Length >= 3 ? cz[0] + "." + cz[1] : "";
    }

    private static int MiejscaPol(ObiektGml o) => KlasouzytkiDzialki.MiejscaDlaDokladnosci(o.Atrybut("dokladnoscReprezentacjiPola"));

    private static double PolePierscieni(IReadOnlyList<IReadOnlyList<Wspolrzedna>> r)
        => r.Count == 0 ? 0 : Math.Abs(Math.Abs(PodzialDzialki.PoleGaussa(r[0])) - r.Skip(1).Sum(x => Math.Abs(PodzialDzialki.PoleGaussa(x))));

    private static (List<RozliczenieKlasouzytkow.WarstwaTnaca>, List<RozliczenieKlasouzytkow.WarstwaTnaca>) Tnace(IEnumerable<ObiektGml> kontury)
    {
        var lista = kontury.ToList();
        // Contours that convert to neither layer are dropped by OfType.
        return (lista.Select(RozliczenieKlasouzytkow.ZKonturuKlasyfikacyjnego).OfType<RozliczenieKlasouzytkow.WarstwaTnaca>().ToList(),
                lista.Select(RozliczenieKlasouzytkow.ZKonturuUzytku).OfType<RozliczenieKlasouzytkow.WarstwaTnaca>().ToList());
    }

    /// <summary>
    /// Użytki działki projektowanej o pierścieniach <paramref name="pierscienie"/>: z cięcia konturów klasyfikacyjnych
    /// i użytków, domknięte do pola <paramref name="poleHa"/>; bez konturów — jedyny użytek działki macierzystej.
    /// </summary>
    public static List<Uzytek> UzytkiDzialki(List<List<Wspolrzedna>> pierscienie, double poleM2, double poleHa,
        IEnumerable<ObiektGml> kontury, Pozycja mac, int miejsca, List<string> uwagi)
    {
        // kontury is enumerated on every call. Podzialu therefore enumerates it once per projected
        // parcel.
        var (klas, uz) = Tnace(kontury);
        if (klas.Count + uz.Count > 0)
        {
            var w = RozliczenieKlasouzytkow.Policz(pierscienie, klas, uz, miejsca, poleM2, poleHa * 10000);
            // An empty result falls back to the parent's uses below, just as when there are no
            // contours.
            if (w.Pozycje.Count > 0)
            {
                if (w.NiepokryteHa > 0) uwagi.Add($"Część działki projektowanej ({RozliczenieKlasouzytkow.Ha(w.NiepokryteHa, miejsca)} ha) nie leży w konturach.");
                return RozliczenieKlasouzytkow.DomknijDoPola(w.Pozycje, poleHa, miejsca).Select(p => new Uzytek(p.Oznaczenie, p.PoleHa)).ToList();
            }
        }
        // One distinct designation, even if listed several times, gets the whole area. A parent
        // with no uses falls through to an empty list without a note.
        if (mac.Uzytki.Select(u => u.Oznaczenie).Distinct().Count() == 1)
            return [new Uzytek(mac.Uzytki[0].Oznaczenie, poleHa)];
        if (mac.Uzytki.Count > 0)
            uwagi.Add("Brak konturów klasyfikacyjnych i użytków w danych — użytki działek projektowanych nie są ustalone.");
        return [];
    }

    /// <summary>Opis działki z GML do wykazu (numer, pole, KW, jednostka rejestrowa, użytki).</summary>
    public static Pozycja ZDzialki(ObiektGml o) => ZGml(o);

    private static string Ha(double v, int miejsca) => RozliczenieKlasouzytkow.Ha(v, miejsca);

    // ---- rysowanie ----

    /// <summary>Wiersz tabeli: po każdej stronie numer, pole, oznaczenie użytku i jego pole (puste — brak).</summary>
    private sealed record Wiersz(string[] Lewa, string[] Prawa, bool Pogrubiony, bool Kreska);

    private List<Wiersz> Wiersze()
    {
        static List<(string[] K, bool Kreska)> Strona(List<Pozycja> dzialki, int m)
        {
            var l = new List<(string[], bool)>();
            foreach (var p in dzialki)
            {
                // Every parcel takes at least one row. Number and area appear only in its first
                // row.
                int n = Math.Max(1, p.Uzytki.Count);
                for (int i = 0; i < n; i++)
                {
                    var u = i < p.Uzytki.Count ? p.Uzytki[i] : null;
                    l.Add((new[] { i == 0 ? p.Numer : "", i == 0 ? Ha(p.PoleHa, m) : "", u?.Oznaczenie ?? "", u == null ? "" : Ha(u.PoleHa, m) }, false));
                }
                if (p.KW.Length > 0) l.Add((new[] { "KW " + p.KW, "", "", "" }, false));
                l[^1] = (l[^1].Item1, true);
            }
            return l;
        }
        var lewa = Strona(Przed, Miejsca);
        var prawa = Strona(Po, Miejsca);
        var w = new List<Wiersz>();
        // Sides are paired by row index, not by parcel. The shorter side is padded with arrays of
        // nulls, which RysujWiersz skips. Only the last paired row gets a rule above the totals.
        for (int i = 0; i < Math.Max(lewa.Count, prawa.Count); i++)
            w.Add(new Wiersz(i < lewa.Count ? lewa[i].K : new string[4], i < prawa.Count ? prawa[i].K : new string[4],
                false, i == Math.Max(lewa.Count, prawa.Count) - 1));
        // Totals are sums of the stored values, formatted afterwards.
        w.Add(new Wiersz(new[] { "Razem", Ha(Przed.Sum(p => p.PoleHa), Miejsca), "", "" },
            new[] { "Razem", Ha(Po.Sum(p => p.PoleHa), Miejsca), "", "" }, true, false));
        return w;
    }

    private const double Krok = 4.6, Szer = 176;
    // kolumny względem lewej krawędzi tabeli: numer, pole (prawa krawędź), użytek, pole użytku (prawa krawędź) — dla każdej strony
    private static readonly double[] Lewa = { 2, 38, 41, 84 }, Prawa = { 90, 126, 129, 172 };

    private static void NaglowekTabeli(StronaPdf s, double x, ref double y)
    {
        s.TekstSrodek("Stan dotychczasowy", x, x + 88, y, 9, pogrubiony: true);
        s.TekstSrodek("Stan projektowany", x + 88, x + Szer, y, 9, pogrubiony: true);
        y += 4.5;
        foreach (var k in new[] { Lewa, Prawa })
        {
            s.Tekst("Nr działki", x + k[0], y, 8, pogrubiony: true);
            s.TekstDoPrawej("Pole [ha]", x + k[1], y, 8, pogrubiony: true);
            s.Tekst("Użytek", x + k[2], y, 8, pogrubiony: true);
            s.TekstDoPrawej("Pole [ha]", x + k[3], y, 8, pogrubiony: true);
        }
        y += 2;
        s.Linia(x, y, x + Szer, y, 0.3);
        y += 4.2;
    }

    private static void RysujWiersz(StronaPdf s, double x, ref double y, Wiersz w)
    {
        foreach (var (k, t) in new[] { (Lewa, w.Lewa), (Prawa, w.Prawa) })
        {
            // The number is bold only in a parcel's first row, where the area column is filled.
            // The KW row stays regular.
            if (!string.IsNullOrEmpty(t[0])) s.Tekst(t[0], x + k[0], y, 8.5, w.Pogrubiony || t[1]?.Length > 0);
            if (!string.IsNullOrEmpty(t[1])) s.TekstDoPrawej(t[1], x + k[1], y, 8.5, w.Pogrubiony);
            if (!string.IsNullOrEmpty(t[2])) s.Tekst(t[2], x + k[2], y, 8.5);
            if (!string.IsNullOrEmpty(t[3])) s.TekstDoPrawej(t[3], x + k[3], y, 8.5);
        }
        if (w.Kreska) s.Linia(x, y + 1.6, x + Szer, y + 1.6, 0.15);
        y += Krok;
    }

    /// <summary>Sama tabela (nagłówek kolumn, wiersze, sumy) na kartce dopasowanej do niej — do kompozycji wydruku.</summary>
    public TabelaWykazu Tabela()
    {
        var wiersze = Wiersze();
        const double x = 2, gora = 2;
        // Header allowance plus one Krok per row and 1 mm, e.g. 10 rows gives 6.5 + 6.2 + 46 + 1 =
        // 59.7 mm.
        double wys = 6.5 + 6.2 + wiersze.Count * Krok + 1;
        var s = new StronaPdf(Szer + 2 * x, wys + 2 * gora);
        double y = gora + 4;
        NaglowekTabeli(s, x, ref y);
        foreach (var w in wiersze) RysujWiersz(s, x, ref y, w);
        s.Linia(x + 88, gora, x + 88, gora + wys, 0.2);
        return new TabelaWykazu { Tresc = s.Tresc, XMm = x, YMm = gora, SzerMm = Szer, WysMm = wys, WysStronyMm = s.WysokoscMm };
    }

    /// <summary>
    /// Wykaz w PDF (A4 w pionie): nagłówek z logo, identyfikatorem zgłoszenia i obrębem, tabela stanu dotychczasowego
    /// i projektowanego oraz część podpisowa (<see cref="PodpisyWykazu"/>).
    /// </summary>
    public byte[] Pdf(ObrazPdf? logo = null, double logoWysokoscMm = 22, double logoGoraMm = 8, double logoDolMm = 0,
        IReadOnlyList<string>? pieczatkaFirmy = null, IReadOnlyList<string>? pieczatkaGeodety = null, string? sporzadzil = null)
    {
        var strony = new List<StronaPdf>();
        StronaPdf s = null!;
        double y = 0;
        const double x0 = 17;
        void NowaStrona(bool zNaglowkiem)
        {
            s = new StronaPdf(210, 297);
            strony.Add(s);
            // Continuation pages repeat only the column header, starting 18 mm from the top.
            if (!zNaglowkiem) { y = 18; NaglowekTabeli(s, x0, ref y); return; }
            if (logo is { }) s.Obraz(logo, 17, logoGoraMm, logoWysokoscMm);
            const string idP = "Identyfikator zgłoszenia pracy geodezyjnej: ";
            s.Para(idP, IdZgloszenia, 193 - StronaPdf.SzerokoscPary(idP, IdZgloszenia, 9), 14, 9);
            // The title is centred right of the logo, with the logo width derived from its aspect
            // ratio. A 200×100 logo at 22 mm is 44 mm wide, giving 17 + 44 + 6 = 67 mm.
            var poLogo = logo is { Wysokosc: > 0 } ? 17 + logoWysokoscMm * logo.Szerokosc / logo.Wysokosc + 6 : 17.0;
            var tytulGora = logo is { } ? logoGoraMm + logoWysokoscMm + logoDolMm : 22.0;
            s.TekstSrodek(Tytul, poLogo, 193, tytulGora, 12, pogrubiony: true);
            y = tytulGora + 5.5;
            if (Opis.Length > 0) { s.TekstSrodek(Opis, poLogo, 193, y, 9); y += 4.5; }
            if (Obreb.Length > 0)
            {
                var (gmina, jednostka, obr) = NaglowekWykazu.Zbuduj(Obreb, null);
                s.TekstSrodek($"Gmina: {gmina}   Jednostka ewidencyjna: {jednostka}   Obręb: {obr}", poLogo, 193, y, 8.5);
            }
            // The gap is added even when there is no district line.
            y += 9;
            NaglowekTabeli(s, x0, ref y);
        }
        NowaStrona(true);
        foreach (var w in Wiersze())
        {
            // A row that would pass 262 mm moves to a new page.
            if (y + Krok > 262) NowaStrona(false);
            RysujWiersz(s, x0, ref y, w);
        }
        // The signature block needs 40 mm above 275 mm.
        if (y + 40 > 275) NowaStrona(false);
        PodpisyWykazu.Rysuj(s, y + 2, 17, 193, 80, null, pieczatkaFirmy, pieczatkaGeodety, sporzadzil);
        // Page numbers are added only after all pages exist, because the total is needed. A single
        // page gets none.
        if (strony.Count > 1)
            for (var i = 0; i < strony.Count; i++)
                strony[i].TekstDoPrawej($"Strona {i + 1} z {strony.Count}", 193, 283, 8);
        return RendererPdf.ZlozPdf(strony.Select(st => st.Tresc).ToList(), tytul: Tytul, logo: logo);
    }
}
