/*
 * Checks database heights against terrain heights from an NMT height model and reports the points
 * that break the rules. The private Zbierz method turns active objects into height points:
 * OT_Rzedna elevations, GES_Rzedna elevations moved onto the object that references them, and
 * vertices of GES_Przewod lines that have a Z. The private Ocen method then reads the terrain
 * height under each point and judges it by its Rodzaj. For each object and Rodzaj it keeps the
 * violation farthest from the terrain. Sprawdz uses terrain that is already loaded, while
 * SprawdzAsync first fetches terrain for the collected points, and both pass one result object
 * from Zbierz to Ocen, which collects counters, warnings and the terrain summary.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace DalviBex.Rdzen;

/// <summary>
/// Kontrola wysokościowa: porównuje rzędne zapisane w bazie z terenem z NMT.
///  • rzędne terenowe (OT_Rzedna) i wierzch urządzeń — mają leżeć na terenie w granicach tolerancji;
///  • dno urządzeń i przewody podziemne — pod terenem, w granicach progów głębokości dla rodzaju sieci;
///  • przewody naziemne — nie pod terenem i najwyżej 3 m nad nim;
///  • przewody nadziemne — nie pod terenem.
/// GES_Rzedna odnosi się do obiektu, który wskazuje ją referencją o roli „rzednaObiektu”.
/// Z jednego obiektu zgłaszane jest najdalsze od terenu naruszenie danego rodzaju.
/// </summary>
public static class KontrolaWysokosci
{
    /// <summary>
    /// Selects which branch of Ocen judges a point; together with the GML id it also forms the key
    /// used to keep one violation per object.
    /// </summary>
    private enum Rodzaj { Naziemna, WierzchUrzadzenia, DnoUrzadzenia, PrzewodPodziemny, PrzewodNaziemny, PrzewodNadziemny }

    /// <summary>
    /// Obiekt is the object the warning is reported against, which for GES_Rzedna is the
    /// referencing object and not the elevation itself; Prog is set only for underground pipes and
    /// device bottoms.
    /// </summary>
    private sealed record Punkt(ObiektGml Obiekt, Wspolrzedna Miejsce, double H, Rodzaj Rodzaj, string Co, ProgGlebokosci? Prog);

    /// <summary>
    /// Returns 0 when the element carries no line info; the value is used both as the reported line
    /// and as the tie-break when sorting.
    /// </summary>
    private static int Linia(XElement? el) => el is IXmlLineInfo li && li.HasLineInfo() ? li.LineNumber : 0;
    private static string Liczba(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Matches the first child element by local name only, so any namespace prefix is ignored;
    /// returns null if there is no such child.
    /// </summary>
    private static string? Atr(XElement e, string nazwa) =>
        e.Elements().FirstOrDefault(x => x.Name.LocalName == nazwa)?.Value.Trim();

    /// <summary>
    /// Accepts a decimal comma: "12,5" becomes "12.5" and parses to 12.5; text that is null or
    /// cannot be parsed gives null.
    /// </summary>
    private static double? Dbl(string? t) =>
        t is not null && double.TryParse(t.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    // -----------------------------------------------------------------------------------------------

    private static List<Punkt> Zbierz(WczytanaBaza wb, OpcjeKontroliWysokosci opcje, WynikKontroliWysokosci wynik)
    {
        var punkty = new List<Punkt>();
        foreach (var o in wb.Graf.Obiekty)
        {
            if (!o.Aktywny) continue;
            var klasa = o.NazwaKlasy;
            var el = o.Element;
            // With this option only OT_Rzedna objects pass, so GES_Rzedna elevations and pipe
            // vertices are skipped too.
            if (opcje.TylkoRzedneTerenowe && klasa != "OT_Rzedna") continue;

            if (klasa == "OT_Rzedna")
            {
                var r = Dbl(Atr(el, "rzedna"));
                if (r is null) continue;
                var m = Miejsce(el);
                if (m is null) continue;
                var t = Atr(el, "rodzajRzednej");
                // Only the code "s" marks an artificial elevation; any other or missing value is
                // reported as natural.
                punkty.Add(new Punkt(o, m.Value, r.Value, Rodzaj.Naziemna, t == "s" ? "rzędna sztuczna" : "rzędna naturalna", null));
                continue;
            }

            if (klasa == "GES_Rzedna")
            {
                var m = Miejsce(el);
                if (m is null) continue;

                ObiektGml? mac = null;
                // The first object that points here with the role rzednaObiektu (case-insensitive)
                // becomes the parent; any later ones are ignored.
                foreach (var (zrodlo, referencja) in wb.Graf.WskazujacyNa(o.GmlId))
                    if (referencja.Rola.Equals("rzednaObiektu", StringComparison.OrdinalIgnoreCase)) { mac = zrodlo; break; }
                // An elevation with no parent is only counted, because no rule can be chosen
                // without the parent's class.
                if (mac is null) { wynik.BezMacierzystego++; continue; }

                // For a pipe, the single rzedna value is judged like a pipe vertex, using the
                // pipe's przebieg and its class threshold.
                if (mac.NazwaKlasy.StartsWith("GES_Przewod", StringComparison.Ordinal))
                {
                    var r = Dbl(Atr(el, "rzedna")); // tu rzędna właściwa przewodu
                    if (r is not null) punkty.Add(PunktPrzewodu(mac, m.Value, r.Value, mac, opcje, "rzędna przewodu"));
                }
                else
                {
                    // urządzenie — rzednaDolu to rzędna dna, rzednaGory rzędna wierzchu;
                    // gdy urządzenie należy też do kanalizacji, próg głębokości bierze większe z maksimów.
                    var rodzaje = mac.Element.Elements().Where(x => x.Name.LocalName == "rodzajSieci")
                                             .Select(x => x.Value.Trim()).ToList();
                    var prog = opcje.Prog("urzadzenia");
                    // Example: if the urzadzenia Max is 3 m and the kanalizacja Max is 8 m, a
                    // device with network code "k" gets Max 8 m; Min stays the device value.
                    if (rodzaje.Contains("k")) prog = prog with { Max = Math.Max(prog.Max, opcje.Prog("kanalizacja").Max) };

                    var dol = Dbl(Atr(el, "rzednaDolu"));
                    if (dol is not null) punkty.Add(new Punkt(mac, m.Value, dol.Value, Rodzaj.DnoUrzadzenia, "rzędna dna urządzenia (rzednaDolu)", prog));

                    // The device top has no depth threshold and is judged with the same ±
                    // tolerance as a terrain elevation.
                    if (opcje.WierzchUrzadzen)
                    {
                        var gora = Dbl(Atr(el, "rzednaGory"));
                        if (gora is not null) punkty.Add(new Punkt(mac, m.Value, gora.Value, Rodzaj.WierzchUrzadzenia, "rzędna wierzchu urządzenia (rzednaGory)", null));
                    }
                }
                continue;
            }

            if (klasa.StartsWith("GES_Przewod", StringComparison.Ordinal))
            {
                foreach (var (_, czesc) in ParserGeometrii.CzesciGeometrii(el))
                    foreach (var (xy, z) in czesc)
                    {
                        // Vertices without a Z value are skipped, so a 2D pipe adds no points.
                        if (z is not { } h) continue;
                        punkty.Add(PunktPrzewodu(o, xy, h, o, opcje, "wysokość wierzchołka przewodu"));
                    }
            }
        }
        return punkty;
    }

    private static Punkt PunktPrzewodu(ObiektGml o, Wspolrzedna m, double h, ObiektGml przewod, OpcjeKontroliWysokosci opcje, string co)
    {
        // The przebieg code "n" means overhead and "z" means on the ground; a missing, empty or
        // other value counts as underground.
        var przebieg = Atr(przewod.Element, "przebieg");
        var kod = przebieg is { Length: > 0 } ? przebieg : "p";
        var rodzaj = kod == "n" ? Rodzaj.PrzewodNadziemny : kod == "z" ? Rodzaj.PrzewodNaziemny : Rodzaj.PrzewodPodziemny;
        // This key chooses the threshold from opcje.Prog; an electrical pipe is split by
        // typPrzewodu into "el_sn", "el_wn" or the default "el_nn".
        var typ = przewod.NazwaKlasy switch
        {
            "GES_PrzewodWodociagowy" => "wodociag",
            "GES_PrzewodKanalizacyjny" => "kanalizacja",
            "GES_PrzewodGazowy" => "gaz",
            "GES_PrzewodTelekomunikacyjny" => "telekom",
            "GES_PrzewodCieplowniczy" => "cieplo",
            "GES_PrzewodElektroenergetyczny" => Atr(przewod.Element, "typPrzewodu") switch
            {
                "s" => "el_sn",
                "w" or "ww" => "el_wn",
                _ => "el_nn",
            },
            _ => "inny",
        };
        var opis = co + (rodzaj == Rodzaj.PrzewodNadziemny ? " (nadziemnego)"
                        : rodzaj == Rodzaj.PrzewodNaziemny ? " (naziemnego)" : " (podziemnego)");
        return new Punkt(o, m, h, rodzaj, opis, opcje.Prog(typ));
    }

    /// <summary>Punkt do namierzenia usterki — pierwszy wierzchołek pierwszej niepustej części geometrii.</summary>
    private static Wspolrzedna? Miejsce(XElement el)
    {
        // Parts with no vertices are passed over; null means the object has nowhere to be located,
        // and callers then drop it.
        foreach (var (_, czesc) in ParserGeometrii.CzesciGeometrii(el))
            if (czesc.Count > 0) return czesc[0].Item1;
        return null;
    }

    // -----------------------------------------------------------------------------------------------

    private static string? Ocen(Punkt p, double teren, OpcjeKontroliWysokosci opcje)
    {
        // Example: H 98.40 over terrain 100.00 gives −1.60, meaning 1.60 m below the terrain.
        var roznica = p.H - teren;            // + = nad terenem
        var tol = opcje.TolerancjaTerenu;

        switch (p.Rodzaj)
        {
            case Rodzaj.Naziemna:
            case Rodzaj.WierzchUrzadzenia:
                // Example with tolerance 0.25: H 101.10 over terrain 100.80 gives 0.30, which is
                // more than 0.25, so it is reported as 0.30 m higher.
                if (Math.Abs(roznica) <= tol) return null;
                return $"{p.Co} {Liczba(p.H)} m leży {Liczba(Math.Abs(roznica))} m {(roznica >= 0 ? "wyżej" : "niżej")} niż teren z NMT ({Liczba(teren)} m); " +
                       $"dopuszczalnie ±{Liczba(tol)} m";

            case Rodzaj.PrzewodNaziemny:
                if (roznica < -tol) return $"{p.Co} {Liczba(p.H)} m leży {Liczba(-roznica)} m pod terenem z NMT ({Liczba(teren)} m), a przewód jest naziemny";
                // The upper limit is a fixed constant, and the tolerance does not widen it.
                if (roznica > OpcjeKontroliWysokosci.MaxNadTerenemPrzewodNaziemny) return $"{p.Co} {Liczba(p.H)} m leży {Liczba(roznica)} m nad terenem z NMT ({Liczba(teren)} m); " +
                                          $"naziemny przewód nie powinien wisieć wyżej niż {Liczba(OpcjeKontroliWysokosci.MaxNadTerenemPrzewodNaziemny)} m";
                return null;

            case Rodzaj.PrzewodNadziemny:
                if (roznica < -tol) return $"{p.Co} {Liczba(p.H)} m leży {Liczba(-roznica)} m pod terenem z NMT ({Liczba(teren)} m), a przewód jest nadziemny";
                return null;                 // nad terenem może wisieć dowolnie wysoko

            default: // podziemny
                var glebokosc = -roznica;    // + = pod terenem
                // An underground point is reported only if it lies above the terrain by more than
                // the tolerance.
                if (glebokosc < -tol) return $"{p.Co} {Liczba(p.H)} m leży {Liczba(-glebokosc)} m NAD terenem z NMT ({Liczba(teren)} m), a obiekt jest podziemny";
                if (p.Prog is { } prog)
                {
                    // A threshold of 0 turns its check off. Max is checked first and without
                    // tolerance, so a point yields at most one message.
                    if (opcje.Maksymalne && prog.Max > 0 && glebokosc > prog.Max)
                        return $"{p.Co} {Liczba(p.H)} m leży {Liczba(glebokosc)} m pod terenem z NMT ({Liczba(teren)} m) — głębiej niż {Liczba(prog.Max)} m ({prog.Nazwa})";
                    // Example: Min 1.00 and tolerance 0.25 give a limit of 0.75, so a depth of
                    // 0.70 is reported as too shallow.
                    if (opcje.Minimalne && prog.Min > 0 && glebokosc < prog.Min - tol)
                        return $"{p.Co} {Liczba(p.H)} m leży tylko {Liczba(glebokosc)} m pod terenem z NMT ({Liczba(teren)} m) — płycej niż minimalne przykrycie {Liczba(prog.Min)} m ({prog.Nazwa})";
                }
                return null;
        }
    }

    /// <summary>Kontrola z terenem wczytanym już wcześniej.</summary>
    public static WynikKontroliWysokosci Sprawdz(WczytanaBaza wb, TerenNmt teren, int epsg, OpcjeKontroliWysokosci? opcje = null)
    {
        // These are the same default options that SprawdzAsync uses when no options are given.
        opcje ??= new OpcjeKontroliWysokosci(0.25, true, true, false, null, false);
        var wynik = new WynikKontroliWysokosci();
        return Ocen(Zbierz(wb, opcje, wynik), teren, opcje, wynik);
    }

    /// <param name="epsg">Układ współrzędnych bazy (kod EPSG).</param>
    public static async Task<WynikKontroliWysokosci> SprawdzAsync(WczytanaBaza wb, int epsg, OpcjeKontroliWysokosci? opcje = null,
        Func<string, int, int, int, Task<byte[]?>>? pobieracz = null, string? katalogPamieci = null, CancellationToken ct = default)
    {
        opcje ??= new OpcjeKontroliWysokosci(0.25, true, true, false, null, false);
        var wynik = new WynikKontroliWysokosci();

        var punkty = Zbierz(wb, opcje, wynik);
        // With no points, no terrain is fetched and the result holds only this note and the
        // counters from Zbierz.
        if (punkty.Count == 0)
        {
            wynik.Teren = "W bazie nie ma rzędnych do porównania z terenem.";
            return wynik;
        }

        // Only the point coordinates are passed, so the terrain fetch is limited to the area the
        // points cover.
        var zakres = punkty.Select(p => (p.Miejsce.X, p.Miejsce.Y)).ToList();
        var t = await TerenNmt.PobierzDlaPunktow(zakres, epsg, 60, TerenNmt.Adres, katalogPamieci, pobieracz, ct);
        return Ocen(punkty, t, opcje, wynik);
    }

    /// <summary>
    /// Fills the given result further, so the counters set earlier by Zbierz are kept.
    /// </summary>
    private static WynikKontroliWysokosci Ocen(List<Punkt> punkty, TerenNmt teren, OpcjeKontroliWysokosci opcje, WynikKontroliWysokosci wynik)
    {
        // jeden obiekt może dać kilka naruszeń — podajemy to najdalsze od terenu
        var najgorse = new Dictionary<(string Gml, Rodzaj R), (Punkt P, double Z, string Komunikat, double Odl)>();

        foreach (var p in punkty)
        {
            var z = teren.Wysokosc(p.Miejsce.X, p.Miejsce.Y);
            // A null height means the point lies outside the loaded terrain, so it adds to BezNmt
            // and not to Sprawdzono.
            if (z is null)
            {
                // punkt poza terenem z NMT — tylko liczony
                wynik.BezNmt++;
                continue;
            }
            wynik.Sprawdzono++;

            // Points that pass add nothing beyond the Sprawdzono count.
            if (Ocen(p, z.Value, opcje) is not { } komunikat) continue;
            var klucz = (p.Obiekt.GmlId, p.Rodzaj);
            var odl = Math.Abs(p.H - z.Value);
            // The comparison is strict, so when two distances are equal the first point met is
            // kept.
            if (!najgorse.TryGetValue(klucz, out var dotad) || odl > dotad.Odl) najgorse[klucz] = (p, z.Value, komunikat, odl);
        }

        // The largest distance comes first, and equal distances are ordered by source line; each
        // warning has the Uwaga weight.
        foreach (var (p, _, komunikat, _) in najgorse.Values.OrderByDescending(v => v.Odl).ThenBy(v => Linia(v.P.Obiekt.Element)))
            wynik.Usterki.Add(new Usterka
            {
                Waga = WagaUsterki.Uwaga,
                Linia = Linia(p.Obiekt.Element), Klasa = p.Obiekt.NazwaKlasy, GmlId = p.Obiekt.GmlId,
                Komunikat = komunikat, Miejsce = p.Miejsce,
            });

        // Shows only the host when the tile address is an absolute URI, and the raw text
        // otherwise, followed by the zoom and the loaded/requested tile counts.
        wynik.Teren = $"Teren: NMT z kafli {(Uri.TryCreate(TerenNmt.Adres, UriKind.Absolute, out var u) ? u.Host : TerenNmt.Adres)}, zoom {teren.Zoom}, kafli {teren.KafliWczytanych}/{teren.KafliZadanych}.";
        wynik.UwagiTerenu.AddRange(teren.Uwagi);
        return wynik;
    }
}
