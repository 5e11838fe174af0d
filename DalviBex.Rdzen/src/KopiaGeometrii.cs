namespace DalviBex.Rdzen;

/// <summary>
/// Kopia geometrii obiektu GML jako figury warstwy roboczej: powierzchnia — wielokąt z enklawami
/// (kilka obrysów — figura wielopowierzchniowa), linia — linia (kilka — wieloliniowa), punkt — punkt
/// (kilka — wielopunkt). Łuki powierzchni są zagęszczone cięciwami, wysokości punktów przechodzą do figury.
/// </summary>
public static class KopiaGeometrii
{
    /// <summary>
    /// Figura z geometrii obiektu; null, gdy obiekt nie ma geometrii. Figura pamięta gml:id obiektu,
    /// dostaje podany kod, atrybuty i wygląd.
    /// </summary>
    public static WorkFeature? ZObiektu(ObiektGml o, string? kod, Dictionary<string, string>? atrybuty, StylFigury? styl)
    {
        // The Z of each vertex becomes its height H. Parts with no points are dropped, so a
        // geometry with only empty parts yields null.
        var czesci = ParserGeometrii.CzesciGeometrii(o.Element)
            .Select(c => (c.Wewnetrzny, Punkty: c.Punkty.Select(p => p.Wsp with { H = p.Z }).ToList()))
            .Where(c => c.Punkty.Count > 0).ToList();
        if (czesci.Count == 0) return null;
        WorkFeature f;
        switch (ParserGeometrii.Rodzaj(o.Element))
        {
            case RodzajGeom.Powierzchniowy:
                // łuki zagęszczone — ta sama liczba pierścieni, w tej samej kolejności
                var pierscienie = ParserGeometrii.Pierscienie(o.Element);
                // Densified rings replace the raw vertices only when the ring count matches the
                // part count, pairing them by index. Otherwise arcs stay as their raw vertices.
                if (pierscienie.Count == czesci.Count)
                    for (int i = 0; i < czesci.Count; i++) czesci[i] = (czesci[i].Wewnetrzny, pierscienie[i]);
                var wielokaty = new List<List<List<Wspolrzedna>>>();
                // An inner ring joins the polygon opened most recently. An inner ring seen before
                // any outer one starts its own polygon as if it were outer.
                foreach (var (wewnetrzny, punkty) in czesci)
                    if (wewnetrzny && wielokaty.Count > 0) wielokaty[^1].Add(punkty);
                    else wielokaty.Add([punkty]);
                f = wielokaty.Count == 1 ? WorkFeature.Poligon(wielokaty[0])
                    : new WorkFeature { Rodzaj = RodzajFeatury.MultiPowierzchniowy, Skladowe = wielokaty.Select(WorkFeature.Poligon).ToList() };
                break;
            case RodzajGeom.Liniowy:
                f = czesci.Count == 1 ? new WorkFeature { Rodzaj = RodzajFeatury.Linia, Punkty = czesci[0].Punkty }
                    : new WorkFeature
                    {
                        Rodzaj = RodzajFeatury.MultiLiniowy,
                        Skladowe = czesci.Select(c => new WorkFeature { Rodzaj = RodzajFeatury.Linia, Punkty = c.Punkty }).ToList(),
                    };
                break;
            default:
                // This branch also takes any geometry kind other than surface or line. All parts
                // are flattened into one point list, and a single point gives a plain Punkt.
                var wszystkie = czesci.SelectMany(c => c.Punkty).ToList();
                f = wszystkie.Count == 1 ? WorkFeature.Punkt(wszystkie[0])
                    : new WorkFeature { Rodzaj = RodzajFeatury.MultiPunkt, Punkty = wszystkie };
                break;
        }
        f.GmlId = o.GmlId;
        f.Kod = kod;
        f.Atrybuty = atrybuty;
        f.Styl = styl;
        return f;
    }
}
