/*
 * Turns a plugin result into WarstwaRobocza layers, one per plugin layer and one WorkFeature per
 * plugin feature, and passes Numer, H, Kod and Atrybuty through as given. Vertices are reprojected
 * through WGS84 only when the plugin declared a non-zero EPSG that differs from the project's.
 * Otherwise coordinates are copied unchanged.
 */
namespace DalviBex.Rdzen;

/// <summary>
/// Zamiana wyniku wtyczki na warstwy robocze — punkty, linie i wielokąty razem.
/// </summary>
public static class WynikWtyczkiNaWarstwy
{
    public static List<WarstwaRobocza> Zamien(WynikWtyczki wynik, int epsgProjektu, string opisZrodla)
    {
        // Przeliczamy tylko, gdy wtyczka zadeklarowała układ inny niż układ projektu
        var przeliczaj = wynik.Epsg != 0 && wynik.Epsg != epsgProjektu;
        // This is computed once per call even when nothing is reprojected; Punkt reads it only on
        // the reprojection path.
        var l0Wej = TransformacjaPL.L0DlaEpsg(wynik.Epsg);

        var warstwy = new List<WarstwaRobocza>(wynik.Warstwy.Count);
        foreach (var wwej in wynik.Warstwy)
        {
            // Each layer gets its own source record, stamped with the current local time in the
            // sortable "s" format. An empty layer name becomes "Import".
            var warstwa = new WarstwaRobocza
            {
                Nazwa = wwej.Nazwa.Length > 0 ? wwej.Nazwa : "Import",
                Zrodlo = new ZrodloDanych { Rodzaj = RodzajZrodla.ImportPunktow, Opis = opisZrodla, Data = DateTime.Now.ToString("s") },
            };
            foreach (var fe in wwej.Featury)
            {
                // After trimming and lower-casing, any kind other than linia or poligon becomes a
                // point. Unknown kind names are reported by KontrolaWynikuWtyczki.Sprawdz, not
                // here.
                var rodzaj = fe.Rodzaj.Trim().ToLowerInvariant() switch
                {
                    "linia" => RodzajFeatury.Linia,
                    "poligon" => RodzajFeatury.Wielokat,
                    _ => RodzajFeatury.Punkt,
                };
                var p = new List<List<Wspolrzedna>>(fe.Pierscienie.Count);
                foreach (var pier in fe.Pierscienie)
                {
                    var punkty = new List<Wspolrzedna>(pier.Count);
                    foreach (var v in pier)
                        punkty.Add(Punkt(v, przeliczaj, l0Wej, epsgProjektu));
                    p.Add(punkty);
                }
                warstwa.Featury.Add(new WorkFeature
                {
                    Rodzaj = rodzaj,
                    Pierscienie = p,
                    Numer = fe.Numer,
                    H = fe.H,
                    Kod = fe.Kod,
                    Atrybuty = fe.Atrybuty,
                });
            }
            warstwy.Add(warstwa);
        }
        return warstwy;
    }

    /// <summary>
    /// Wierzchołek wyniku, przeliczony przez WGS84 na EPSG projektu, gdy wtyczka zadeklarowała
    /// inny układ. Skończona wysokość przechodzi bez zmian.
    /// </summary>
    private static Wspolrzedna Punkt(double[] v, bool przeliczaj, int l0Zrodla, int epsgDocelowy)
    {
        // A third value that is NaN or infinite is dropped as a missing height rather than
        // rejected. v must hold at least two values, since v[0] and v[1] are read directly.
        double? h = v.Length >= 3 && double.IsFinite(v[2]) ? v[2] : null;
        if (!przeliczaj)
            return new Wspolrzedna(v[0], v[1], h);
        var (lat, lon) = TransformacjaPL.DoWgs84(v[0], v[1], l0Zrodla);
        var p = TransformacjaPL.DoPlaskichEpsg(lat, lon, epsgDocelowy);
        // After reprojection, a kept source height replaces the H of the result. Without a source
        // height, the result of DoPlaskichEpsg is returned as it is.
        return h is { } z ? p with { H = z } : p;
    }
}
