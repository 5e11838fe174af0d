/*
 * Turns GML features into 3D layers in two passes. Dodaj builds one element per feature and files
 * it into a layer keyed by the element's Klucz or the class name. Zakoncz then trims each layer to
 * its nearest elements, fills alias, group and catalog index, and sorts the layers. Stair features
 * become stepped solids that rise toward the nearest building outline, trees go to
 * BudowniczyDrzew3D, and escarpments become surfaces with a raised top edge. Anything else falls
 * back to flat rings, lines or points at height zero. Zakoncz uses the Odl distances stored by
 * Dodaj, so it runs after all Dodaj calls on the same list.
 */
using System.Xml.Linq;

namespace DalviBex.Rdzen;

/// <summary>Buduje warstwy 3D z obiektów: dodaje elementy, kończy (sortowanie, limity, grupy).</summary>
public static class BudowniczyWarstw3D
{
    /// <summary>
    /// Can be called more than once on the same list: an existing layer with a matching key
    /// receives the new elements, so layers keep first-seen order until Zakoncz sorts them.
    /// </summary>
    public static void Dodaj(List<Warstwa3D> warstwy, IEnumerable<ObiektGml> obiekty, IReadOnlyList<ObiektGml> budynki,
        UstawieniaBryl ust, double srodekN, double srodekE)
    {
        List<(Obwiednia O, List<Punkt2> Pier)>? obrysy = null;
        // Building outlines are parsed only when the first stair feature appears, then reused for
        // the rest of the loop; without stairs the buildings are never parsed.
        List<(Obwiednia O, List<Punkt2> Pier)> ObrysyTeraz() => obrysy ??= ObrysyBudynkow(budynki);

        foreach (var o in obiekty)
        {
            if (o.NazwaKlasy == "PrezentacjaGraficzna") continue;
            var ob = o.Obwiednia;
            if (ob.Pusta) continue;

            // Pomiń obiekty poza zakresem.
            if (ust.Zakres is { } zakres && !zakres.Pusta && !BudowniczyBryl.Przecina(ob, zakres)) continue;

            ElementPlaski? zb = null;
            // A null from Schody does not drop the feature: the ??= below rebuilds it as an
            // ordinary flat element.
            if (JestSchodami(o)) zb = Schody(o, ObrysyTeraz(), ust);
            else
            {
                // Drzewo (liściaste/iglaste) w pierwszym punkcie geometrii.
                var wierz = BudowniczyDrzew3D.Rodzaj(o) is { } jestL
                    ? ParserGeometrii.CzesciGeometrii(o.Element).FirstOrDefault(c => c.Item2 is { Count: > 0 }).Item2 : null;
                // The tree stands at the first vertex of the first geometry part that has
                // vertices, passing Y before X, the same axis order used elsewhere in this class.
                if (wierz is { Count: > 0 }) zb = BudowniczyDrzew3D.Zbuduj(o, BudowniczyDrzew3D.Rodzaj(o)!.Value, wierz[0].Item1.Y, wierz[0].Item1.X, ust.WysokoscDrzewa);
            }
            zb ??= Zbuduj(o, ust);
            if (zb is null) continue;
            // Squared distance from the envelope centre to the given centre, with envelope X
            // paired with srodekN and Y with srodekE. Only its order matters, because Zakoncz
            // keeps the smallest values. Example: offsets 3 and 4 give 25.
            zb.Odl = Math.Pow((ob.MinX + ob.MaxX) / 2 - srodekN, 2) + Math.Pow((ob.MinY + ob.MaxY) / 2 - srodekE, 2);
            // An element's own Klucz overrides the class name, so stair solids (Klucz "SCHODY")
            // from different classes share one layer.
            var klucz = zb.Klucz ?? o.NazwaKlasy;
            var w = warstwy.FirstOrDefault(x => x.Klasa == klucz);
            if (w is null) { w = new Warstwa3D { Klasa = klucz, Styl = StyleWarstw3D.Dla(klucz) }; warstwy.Add(w); }
            w.Elementy.Add(zb);
        }
    }

    public static void Zakoncz(List<Warstwa3D> warstwy, UstawieniaBryl ust)
    {
        foreach (var w in warstwy)
        {
            // Tree layers use their own limit; every other layer uses the general element limit.
            var limit = w.Klasa == "DRZEWO_L" || w.Klasa == "DRZEWO_G" ? ust.LimitDrzew : ust.LimitElementow;
            if (w.Elementy.Count > limit)
            {
                // Keeps the limit elements with the smallest Odl and records how many were
                // dropped. Example: 130 elements with limit 100 leave the nearest 100 and Ucieto
                // 30. OrderBy is stable, so ties keep insertion order.
                w.Ucieto = w.Elementy.Count - limit;
                var najblizsze = w.Elementy.OrderBy(e => e.Odl).Take(limit).ToList();
                w.Elementy.Clear();
                w.Elementy.AddRange(najblizsze);
            }
            var bezKlasy = w.Klasa == "DRZEWO_L" || w.Klasa == "DRZEWO_G";
            // Stairs and trees get no catalog lookup; a missing catalog gives null, and the out
            // value is discarded.
            var wpis = w.Klasa == "SCHODY" || bezKlasy ? null : ust.Katalog?.Znajdz(w.Klasa, out _);
            if (w.Klasa == "SCHODY")
            {
                w.Alias = "Schody (stopnie)";
                w.Grupa = "Obiekty przy budynkach";
            }
            else if (bezKlasy)
            {
                w.Alias = w.Klasa == "DRZEWO_L" ? "Drzewa liściaste" : "Drzewa iglaste";
                w.Grupa = "Zagospodarowanie terenu";
                // Tree layers sort at the catalog position of land-development objects, or at
                // int.MaxValue when there is no catalog.
                w.Indeks = ust.Katalog?.Indeks("OT_ZagospodarowanieTerenu") ?? int.MaxValue;
            }
            else if (wpis is not null)
            {
                w.Alias = wpis.Alias; w.Grupa = wpis.Grupa; w.Indeks = ust.Katalog!.Indeks(w.Klasa);
            }
            else
            {
                // Without a catalog entry the alias is the text after the first underscore, e.g.
                // "OT_Skarpa" gives "Skarpa". Indeks is left unchanged.
                var us = w.Klasa.IndexOf('_'); w.Alias = us >= 0 ? w.Klasa[(us + 1)..] : w.Klasa;
            }
            // Catches an empty catalog alias or a class name ending in an underscore.
            if (string.IsNullOrWhiteSpace(w.Alias)) w.Alias = w.Klasa;
        }

        // Warstwy w kolejności: ranga stylu, pozycja w katalogu, w remisie klucz (ordinal).
        var posortowane = warstwy.OrderBy(w => w.Styl.Ranga).ThenBy(w => w.Indeks)
            .ThenBy(w => w.Klasa, StringComparer.Ordinal).ToList();
        // The list is refilled in place, so callers holding this list see the sorted order.
        warstwy.Clear(); warstwy.AddRange(posortowane);
    }

    /// <summary>
    /// Builds a flat element at height zero according to the geometry kind, computes its centre and
    /// sets label and fill for a few classes. Returns null when no geometry survives. With ust null
    /// an escarpment uses height 1.
    /// </summary>
    public static ElementPlaski? Zbuduj(ObiektGml o, UstawieniaBryl? ust = null)
    {
        // Skarpa jako bryła — jeśli się nie uda, wraca jako zwykły element płaski.
        if (o.NazwaKlasy == "OT_Skarpa") if (Skarpa(o, ust?.WysokoscSkarpy ?? 1) is { } sk) return sk;

        var el = new ElementPlaski { Obiekt = o };
        var czesci = ParserGeometrii.CzesciGeometrii(o.Element);
        switch (ParserGeometrii.Rodzaj(o.Element))
        {
            case RodzajGeom.Powierzchniowy:
                // Each polygon adds its exterior ring followed by its holes, all flattened into
                // the same ring list at z 0.
                foreach (var (ext, inner) in BudowniczyBryl.Wielokaty(czesci))
                {
                    el.Pierscienie.Add(BudowniczyBryl.Na3D(ext, 0));
                    foreach (var k in inner) el.Pierscienie.Add(BudowniczyBryl.Na3D(k, 0));
                }
                break;
            case RodzajGeom.Liniowy:
                foreach (var (_, w) in czesci)
                {
                    var wezly = w.Select(p => new Wierzcholek3(p.Item1.Y, p.Item1.X, 0)).ToArray();
                    // Parts with fewer than two vertices cannot form a line and are skipped.
                    if (wezly.Length >= 2) el.Linie.Add(wezly);
                }
                break;
            default:
                // Point geometry keeps only the first vertex of each part.
                foreach (var (_, w) in czesci) if (w.Count > 0) el.Punkty.Add(new Wierzcholek3(w[0].Item1.Y, w[0].Item1.X, 0));
                break;
        }
        if (el.Pierscienie.Count == 0 && el.Linie.Count == 0 && el.Punkty.Count == 0) return null;

        double wE1 = double.MaxValue, wE2 = double.MinValue, wN1 = double.MaxValue, wN2 = double.MinValue;
        // The centre is the bounding-box middle of the first ring when rings exist. Otherwise it
        // comes from all lines, and otherwise from all points wrapped as one sequence.
        foreach (var wierz in el.Pierscienie.Count > 0 ? el.Pierscienie.Take(1) : el.Linie.Count > 0 ? el.Linie : [el.Punkty.ToArray()])
            foreach (var w in wierz)
            {
                if (w.E < wE1) wE1 = w.E; if (w.E > wE2) wE2 = w.E;
                if (w.N < wN1) wN1 = w.N; if (w.N > wN2) wN2 = w.N;
            }
        el.SrodekE = (wE1 + wE2) / 2; el.SrodekN = (wN1 + wN2) / 2;

        if (o.NazwaKlasy.StartsWith("GES_Przewod", StringComparison.Ordinal)) el.Podpis = OpisPrzewodu(o);
        switch (o.NazwaKlasy)
        {
            case "EGB_DzialkaEwidencyjna":
            {
                var id = Tekst(o.Element, "idDzialki");
                var i2 = id.LastIndexOf('.');
                // The label is the identifier's text after its last dot, e.g. "A.B.12/3" gives
                // "12/3"; without a dot the whole identifier is used.
                el.Podpis = i2 >= 0 ? id[(i2 + 1)..] : id; break;
            }
            case "EGB_KonturUzytkuGruntowego":
            {
                // A missing OFU gives an empty label, because Tekst returns "" rather than null.
                var ofu = Tekst(o.Element, "OFU"); el.Podpis = ofu; el.Wypelnienie = StyleWarstw3D.KolorUzytku(ofu); break;
            }
            case "EGB_KonturKlasyfikacyjny":
            {
                var ozu = Tekst(o.Element, "OZU");
                el.Podpis = ozu + Tekst(o.Element, "OZK");
                // Keeps the lower 24 colour bits of the land-use colour and replaces the top byte
                // with 0xB4.
                el.Wypelnienie = (StyleWarstw3D.KolorUzytku(ozu) & 0xFFFFFFu) | 0xB4000000; break;
            }
        }
        return el;
    }

    /// <summary>
    /// Looks only at direct children, matching the local name regardless of namespace. Returns null
    /// when absent, unlike Tekst, which searches all descendants and returns "".
    /// </summary>
    internal static string? Atrybut(ObiektGml o, string nazwa) => o.Element.Elements()
        .FirstOrDefault(e => e.Name.LocalName == nazwa)?.Value.Trim();

    /// <summary>Rozpoznaje obiekt jako schody po atrybucie rodzaju obiektu.</summary>
    public static bool JestSchodami(ObiektGml o) => o.NazwaKlasy switch
    {
        "EGB_ObiektTrwaleZwiazanyZBudynkiem" => Atrybut(o, "rodzajObiektuZwiazanegoZBudynkiem") == "s",
        "OT_ObiektTrwaleZwiazanyZBudynkami" or "OT_Komunikacja" => Atrybut(o, "rodzajObiektu") == "s",
        _ => false,
    };

    /// <summary>Zewnętrzne pierścienie wielokątów budynków — do oparcia schodów o budowlę.</summary>
    private static List<(Obwiednia O, List<Punkt2> Pier)> ObrysyBudynkow(IReadOnlyList<ObiektGml> budynki)
    {
        // Each exterior ring is paired with its building's whole envelope, which OdlDoBudynkow
        // uses as a prefilter; holes are ignored.
        var ret = new List<(Obwiednia, List<Punkt2>)>();
        foreach (var o in budynki)
        {
            var ob = o.Obwiednia;
            if (ob.Pusta) continue;
            foreach (var (ext, _) in BudowniczyBryl.Wielokaty(ParserGeometrii.CzesciGeometrii(o.Element))) ret.Add((ob, ext));
        }
        return ret;
    }

    /// <summary>Odległość od punktu do najbliższej krawędzi któregoś budynku; 0 wewnątrz.</summary>
    private static double OdlDoBudynkow(Punkt2 p, List<(Obwiednia O, List<Punkt2> Pier)> budynki)
    {
        // Stays positive infinity when no building envelope is within 25 units; Schody treats that
        // as no building nearby.
        double najbl = double.PositiveInfinity;
        foreach (var (ob, pier) in budynki)
        {
            // The point's Y is compared with the envelope's X range and its X with the Y range,
            // matching the swapped axes, with a 25-unit margin.
            if (p.Y < ob.MinX - 25 || p.Y > ob.MaxX + 25 || p.X < ob.MinY - 25 || p.X > ob.MaxY + 25) continue;
            bool wewn = false;
            for (int i = 0, j = pier.Count - 1; i < pier.Count; j = i++)
            {
                var a = pier[i]; var b = pier[j];
                // Even-odd ray cast: each edge that straddles the point's Y and lies to its right
                // toggles the inside flag.
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) wewn = !wewn;
                var dx = b.X - a.X; var dy = b.Y - a.Y;
                double dl = dx * dx + dy * dy;
                // The projection parameter is clamped to the segment; a zero-length edge measures
                // to its endpoint.
                double u = dl < 1e-12 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / dl, 0, 1);
                double x = a.X + u * dx - p.X; var y = a.Y + u * dy - p.Y;
                var dist = Math.Sqrt(x * x + y * y);
                if (dist < najbl) najbl = dist;
            }
            // Being inside any building returns 0 at once; otherwise the minimum carries over to
            // later buildings.
            if (wewn) return 0;
        }
        return najbl;
    }

    /// <summary>Schody jako bryła: poziome stopnie z pionowymi czołami.</summary>
    private static ElementPlaski? Schody(ObiektGml o, List<(Obwiednia O, List<Punkt2> Pier)> budynki, UstawieniaBryl ust)
    {
        var czesci = ParserGeometrii.CzesciGeometrii(o.Element);
        // Uses the first geometry part whose flag is false; if Oczysc rejects the ring, no solid
        // is made.
        var sl = czesci.FirstOrDefault(c => !c.Item1);
        if (sl.Item2 is null) return null;
        var pier = BudowniczyBryl.Oczysc(sl.Item2); if (pier is null) return null;

        var kier = o.Element.Elements().FirstOrDefault(e => e.Name.LocalName == "poliliniaKierunkowa");
        var kp = kier is null ? [] : ParserGeometrii.Wspolrzedne(kier).ToList();
        Punkt2 u;
        // The run direction is the direction polyline's first-to-last vector in swapped axis
        // order. Without that polyline it is the first ring edge, skipping vertices within 1e-6
        // (Manhattan) of the first vertex.
        if (kp.Count >= 2) u = new(kp[^1].Y - kp[0].Y, kp[^1].X - kp[0].X);
        else
        {
            var a0 = sl.Item2![0].Item1;
            var b0 = sl.Item2.Select(x => x.Item1).FirstOrDefault(x => Math.Abs(x.X - a0.X) + Math.Abs(x.Y - a0.Y) > 1e-6);
            u = new(b0.Y - a0.Y, b0.X - a0.X);
        }
        double dlU = Math.Sqrt(u.X * u.X + u.Y * u.Y);
        // A degenerate direction cannot be normalised, so the caller falls back to a flat element.
        if (dlU < 1e-9) return null;
        u = new(u.X / dlU, u.Y / dlU);

        var o0 = pier[0];
        // Extents along and across the run, measured from the first ring vertex o0. sredKier is
        // the middle of the cross extent and serves as the sampling line.
        double wzdluzMin = pier.Min(q => Rzut(q, u)), wzdluzMax = pier.Max(q => Rzut(q, u));
        double sredKier = (pier.Min(q => Boczny(q, u)) + pier.Max(q => Boczny(q, u))) / 2;

        // Odległość obu końców od budynków decyduje o zwrocie schodów.
        var v0 = new Punkt2(-u.Y, u.X);
        double wzM = wzdluzMax - wzdluzMin;
        if (wzM < 0.05) return null;
        // Samples 10% in from each end on the centre line. Example: a run from 0 to 4 is sampled
        // at 0.4 and 3.6.
        var dPocz = OdlDoBudynkow(Q0(wzdluzMin + 0.1 * wzM, sredKier), budynki);
        var dKon = OdlDoBudynkow(Q0(wzdluzMax - 0.1 * wzM, sredKier), budynki);
        // stopnie wznoszą się ku budynkowi: gdy początek jest bliżej, kierunek się odwraca
        if ((double.IsFinite(dPocz) || double.IsFinite(dKon)) && !(Math.Abs(dPocz - dKon) < 0.05) && dPocz < dKon) u = new(-u.X, -u.Y);
        // prostopadła do ostatecznego kierunku
        var v = new Punkt2(-u.Y, u.X);

        var proj = new List<(double U, double V)>();
        foreach (var q in pier) proj.Add((Rzut(q, u), Boczny(q, u)));
        // Recomputed because a flip negates every projection and swaps which end is the minimum.
        wzdluzMin = proj.Min(x => x.U); wzdluzMax = proj.Max(x => x.U);
        double wzdluzM = wzdluzMax - wzdluzMin;

        // Run length divided by the step depth (at least 0.1), rounded and clamped to 1..80.
        // Example: 3.0 at depth 0.28 gives round(10.7) = 11 steps.
        int ile = (int)Math.Clamp(Math.Round(wzdluzM / Math.Max(0.1, ust.GlebokoscStopnia)), 1, 80);
        double h = ust.WysokoscStopnia;
        var el = new ElementPlaski { Obiekt = o, Klucz = "SCHODY", WysokoscPrzyjeta = true, Wypelnienie = 0xFFCFC8BC };
        el.Pierscienie.Add(BudowniczyBryl.Na3D(pier, 0));
        for (int i = 0; i < ile; i++)
        {
            // Step i covers an equal slice [u1,u2] of the run; its tread sits at (i+1)·h and its
            // riser rises from i·h.
            var u1 = wzdluzMin + i * wzdluzM / ile; var u2 = wzdluzMin + (i + 1) * wzdluzM / ile;
            var z1 = (i + 1) * h; var z0 = i * h;
            // Clips the ring to U ≥ u1 and then to U ≤ u2, giving the tread polygon in (U,V); Q
            // maps it back to plane coordinates.
            var gora = WycinekWzdluz(WycinekWzdluz(proj, u1, true), u2, false);
            if (gora.Count >= 3)
            {
                var ob = gora.Select(x => Q(x.Item1, x.Item2)).ToList();
                if (Math.Abs(Triangulacja2D.Pole(ob)) > 1e-6)
                    foreach (var (a, b, c) in Triangulacja2D.Trianguluj(ob, []))
                        el.Trojkaty.Add((new Wierzcholek3(a.X, a.Y, z1), new Wierzcholek3(b.X, b.Y, z1), new Wierzcholek3(c.X, c.Y, z1)));
            }
            // The riser is cut just past u1, so the scan line does not pass exactly through ring
            // vertices lying at u1.
            double s = u1 + 0.0001;
            var przec = new List<double>();
            for (int k = 0; k < proj.Count; k++)
            {
                var a = proj[k]; var b = proj[(k + 1) % proj.Count];
                // Half-open test: an edge counts only when exactly one end is at or below s. Each
                // crossing is counted once, and edges parallel to the scan line never reach the
                // division.
                if ((a.U <= s) != (b.U <= s))
                    przec.Add(a.V + (b.V - a.V) * (s - a.U) / (b.U - a.U));
            }
            przec.Sort();
            // Sorted crossings pair into inside intervals by the even-odd rule; each non-empty
            // interval becomes a vertical quad at u1, split into two triangles.
            for (int k = 0; k + 1 < przec.Count; k += 2)
            {
                if (przec[k + 1] - przec[k] < 1e-6) continue;
                var x1 = Q(u1, przec[k]); var x2 = Q(u1, przec[k + 1]);
                var c = new Wierzcholek3[] { new(x1.X, x1.Y, z0), new(x2.X, x2.Y, z0), new(x2.X, x2.Y, z1), new(x1.X, x1.Y, z1) };
                el.Trojkaty.Add((c[0], c[2], c[1]));
                el.Trojkaty.Add((c[0], c[3], c[2]));
            }
        }
        // With no tread or riser the caller falls back to Zbuduj.
        if (el.Trojkaty.Count == 0) return null;
        var c1 = pier.Min(q => q.X); var c2 = pier.Max(q => q.X);
        var d1 = pier.Min(q => q.Y); var d2 = pier.Max(q => q.Y);
        el.SrodekE = (c1 + c2) / 2; el.SrodekN = (d1 + d2) / 2;
        return el;

        double Rzut(Punkt2 p, Punkt2 kierunek) => (p.X - o0.X) * kierunek.X + (p.Y - o0.Y) * kierunek.Y;
        // Coordinate along the direction's left perpendicular (-Y, X), relative to o0.
        double Boczny(Punkt2 p, Punkt2 kierunek) => -(p.X - o0.X) * kierunek.Y + (p.Y - o0.Y) * kierunek.X;
        // Uses v0, the perpendicular of the unflipped direction, and is called before any flip.
        Punkt2 Q0(double t, double sv) => new(o0.X + u.X * t + v0.X * sv, o0.Y + u.Y * t + v0.Y * sv);
        Punkt2 Q(double t, double sv) => new(o0.X + u.X * t + v.X * sv, o0.Y + u.Y * t + v.Y * sv);
    }

    /// <summary>Skarpa jako bryła: górna krawędź (od początku do końca góry skarpy) uniesiona — o różnicę
    /// wysokości z danych, a bez nich o wysokość domyślną; wnętrze triangulowane.</summary>
    private static ElementPlaski? Skarpa(ObiektGml o, double wysokosc)
    {
        // Both ends of the top edge must be present; otherwise the caller builds a flat element.
        var poczatek = Punkt(o.Element, "poczatekGorySkarpy"); var koniec = Punkt(o.Element, "koniecGorySkarpy");
        if (poczatek is null || koniec is null) return null;
        var czesci = ParserGeometrii.CzesciGeometrii(o.Element);
        var sl = czesci.FirstOrDefault(c => !c.Item1);
        if (sl.Item2 is null) return null;
        var pkt = new List<(Punkt2 P, double? Z)>();
        foreach (var (wsp, wz) in sl.Item2)
        {
            var p = new Punkt2(wsp.Y, wsp.X);
            // Consecutive duplicate vertices are dropped and a repeated closing vertex is removed,
            // so the ring must keep at least three distinct vertices.
            if (pkt.Count == 0 || pkt[^1].P != p) pkt.Add((p, wz));
        }
        if (pkt.Count > 1 && pkt[0].P == pkt[^1].P) pkt.RemoveAt(pkt.Count - 1);
        if (pkt.Count < 3) return null;

        // Index of the ring vertex nearest to w, comparing ring X with w's Y and the reverse; ties
        // keep the lowest index.
        int NajblizszyW(Wspolrzedna w)
        {
            int ret = 0; double najblD = double.MaxValue;
            for (int i = 0; i < pkt.Count; i++)
            {
                var dd = (pkt[i].P.X - w.Y) * (pkt[i].P.X - w.Y) + (pkt[i].P.Y - w.X) * (pkt[i].P.Y - w.X);
                if (dd < najblD) { najblD = dd; ret = i; }
            }
            return ret;
        }
        int iG = NajblizszyW(poczatek.Value), iD = NajblizszyW(koniec.Value);
        int n = pkt.Count;
        var gora = new bool[n];
        // Walks forward from start to end with wraparound. Example: 6 vertices, start 4 and end 1
        // mark 4, 5, 0 and 1. Equal indices mark one vertex.
        for (int i = iG; ; i = (i + 1) % n) { gora[i] = true; if (i == iD) break; }
        double? doln = null;
        // Lowest stored elevation among the non-top vertices, used as the reference for measured
        // heights.
        for (int i = 0; i < n; i++) if (!gora[i] && pkt[i].Z is { } dz) doln = doln is { } m ? Math.Min(m, dz) : dz;
        bool zDanych = doln is not null && Enumerable.Range(0, n).Any(i => pkt[i].Z is not null);
        var z = new double[n];
        for (int i = 0; i < n; i++)
            z[i] = zDanych && pkt[i].Z is { } dz ? Math.Max(0, dz - doln!.Value) : gora[i] ? wysokosc : 0;

        var el = new ElementPlaski { Obiekt = o, WysokoscPrzyjeta = !zDanych };
        el.Pierscienie.Add(Enumerable.Range(0, n).Select(i => new Wierzcholek3(pkt[i].P.X, pkt[i].P.Y, z[i])).ToArray());
        var poly = pkt.Select(x => x.P).ToList();
        // A near-zero-area outline gives no solid.
        if (Math.Abs(Triangulacja2D.Pole(poly)) < 1e-6) return null;
        // Triangle vertices take the height of the nearest ring vertex, because triangulation
        // works in 2D only.
        double Zw(Punkt2 q)
        {
            int i = 0; double najbl = double.MaxValue;
            for (int k = 0; k < n; k++)
            {
                var dd = (pkt[k].P.X - q.X) * (pkt[k].P.X - q.X) + (pkt[k].P.Y - q.Y) * (pkt[k].P.Y - q.Y);
                if (dd < najbl) { najbl = dd; i = k; }
            }
            return z[i];
        }
        foreach (var (a, b, c) in Triangulacja2D.Trianguluj(poly, []))
            el.Trojkaty.Add((new Wierzcholek3(a.X, a.Y, Zw(a)), new Wierzcholek3(b.X, b.Y, Zw(b)), new Wierzcholek3(c.X, c.Y, Zw(c))));
        if (el.Trojkaty.Count == 0) return null;
        var c1 = pkt.Min(x => x.P.X); var c2 = pkt.Max(x => x.P.X);
        var d1 = pkt.Min(x => x.P.Y); var d2 = pkt.Max(x => x.P.Y);
        el.SrodekE = (c1 + c2) / 2; el.SrodekN = (d1 + d2) / 2;
        el.Wypelnienie = 0xFFB9A57A;
        return el;
    }

    /// <summary>
    /// Direct child with the role name, parsed as a point; null when absent.
    /// </summary>
    private static Wspolrzedna? Punkt(XElement feature, string rola)
    {
        var e = feature.Elements().FirstOrDefault(x => x.Name.LocalName == rola);
        return e is null ? null : ParserGeometrii.PunktWspolrzedna(e);
    }

    private static string OpisPrzewodu(ObiektGml o)
    {
        // A non-empty network description wins; otherwise the class gives a one-letter code.
        if (OpisyMapy.OpisSieci(o.Element, null) is { Length: > 0 } opisSieci) return opisSieci;
        var kablowy = o.NazwaKlasy is "GES_PrzewodTelekomunikacyjny" or "GES_PrzewodElektroenergetyczny";
        var przebieg = o.Element.Elements().FirstOrDefault(e => e.Name.LocalName == "przebieg")?.Value.Trim();
        // Telecom and power lines with przebieg "n" get no label.
        if (kablowy && przebieg == "n") return "";
        return o.NazwaKlasy switch
        {
            "GES_PrzewodWodociagowy" => "w", "GES_PrzewodKanalizacyjny" => "k", "GES_PrzewodCieplowniczy" => "c",
            "GES_PrzewodGazowy" => "g", "GES_PrzewodTelekomunikacyjny" => "t", "GES_PrzewodElektroenergetyczny" => "e",
            "GES_PrzewodSpecjalny" => "s", _ => ""
        };
    }

    /// <summary>
    /// Returns the first leaf descendant with the name, so nested values are found; "" when
    /// missing.
    /// </summary>
    private static string Tekst(XElement e, string nazwa) =>
        e.Descendants().FirstOrDefault(x => x.Name.LocalName == nazwa && !x.HasElements)?.Value.Trim() ?? "";

    /// <summary>
    /// Clips a closed (U,V) polygon to U ≥ granica (wyzej) or U ≤ granica. Inside vertices are kept
    /// and each crossing edge adds its point at U = granica; points on the boundary count as
    /// inside. Example: a square with U from 0 to 2, clipped at 1 with wyzej, keeps its two U = 2
    /// corners plus two points at U = 1.
    /// </summary>
    internal static List<(double, double)> WycinekWzdluz(List<(double U, double V)> w, double granica, bool wyzej)
    {
        var ret = new List<(double, double)>();
        for (int i = 0; i < w.Count; i++)
        {
            var a = w[i]; var b = w[(i + 1) % w.Count];
            bool aIn = wyzej ? a.U >= granica : a.U <= granica;
            bool bIn = wyzej ? b.U >= granica : b.U <= granica;
            if (aIn) ret.Add(a);
            if (aIn != bIn)
            {
                // Reached only when exactly one end is inside, so a.U and b.U differ and the
                // division is defined.
                var t = (granica - a.U) / (b.U - a.U);
                ret.Add((granica, a.V + (b.V - a.V) * t));
            }
        }
        return ret;
    }
}
