using System.Globalization;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Wierz = (DalviBex.Rdzen.Wspolrzedna Wsp, System.Xml.Linq.XElement El);

namespace DalviBex.Rdzen;

/// <summary>
/// Usuwa z geometrii GML krzywe — <c>gml:ArcString</c>, <c>gml:Arc</c>, <c>gml:Ring</c>
/// oraz <c>gml:Curve</c> złożoną z łuków lub z wielu segmentów — i zastępuje je ciągami
/// cięciw (<c>gml:LineString</c> / <c>gml:LinearRing</c>) przebiegającymi po obwodzie łuków.
/// </summary>
public static class LukiGeometrii
{
    private static readonly XNamespace G = Ns.Gml;
    private static readonly XName Pos = G + "pos", PosList = G + "posList";

    // największy krok kątowy zagęszczania łuku (7,5°)
    public const double KrokKatowy = Math.PI / 24;

    /// <summary>Dopuszczalne odchylenie cięciwy od łuku [m], ograniczające krok na małych promieniach.</summary>
    public const double Strzalka = 0.01;

    private static bool JestLukiem(XName n) => n == G + "ArcString" || n == G + "Arc";

    /// <summary>Czy geometria zawiera <c>Ring</c> albo <c>Curve</c> do zamiany na cięciwy (<see cref="Zamien"/>).</summary>
    public static bool WymagaZamiany(XElement el) =>
        el.DescendantsAndSelf().Any(b =>
            b.Name == G + "Ring" || (b.Name == G + "Curve" && KrzywaDoZamiany(b)));

    /// <summary>
    /// Curve wymaga zamiany, gdy ma więcej niż jeden segment albo gdy jej jedyny segment jest łukiem.
    /// </summary>
    private static bool KrzywaDoZamiany(XElement curve) =>
        curve.Element(G + "segments") is XElement segments &&
        (segments.Elements().Count() > 1 || segments.Elements().Any(o => JestLukiem(o.Name)));

    /// <summary>
    /// Zwraca geometrię bez łuków; el niezmieniony, gdy nie ma czego zamienić.
    /// Nie modyfikuje el ani jego potomków; wynik jest zapamiętywany per element
    /// w <see cref="ConditionalWeakTable{TKey,TValue}"/>.
    /// </summary>
    public static XElement BezLukow(XElement el)
    {
        if (_bezZmian.TryGetValue(el, out _))
            return el;
        if (_kopie.TryGetValue(el, out XElement? kopia))
            return kopia;
        if (!WymagaZamiany(el))
        {
            _bezZmian.AddOrUpdate(el, Znacznik);
            return el;
        }
        var robocza = new XElement(el);
        // The copy has no parent, so decimal places are taken from el, whose ancestors may hold
        // the object with idIIP.
        Zamien(robocza, MiejscaDla(el));
        _kopie.AddOrUpdate(el, robocza);
        return robocza;
    }

    /// <summary>Miejsca dziesiętne współrzędnych z najbliższego przodka będącego obiektem (z elementem idIIP); domyślnie 3.</summary>
    private static int MiejscaDla(XElement el)
    {
        for (XElement? a = el; a != null; a = a.Parent)
            if (a.Elements().Any(b => b.Name.LocalName == "idIIP"))
                return RejestrSchematow.Miejsca(a.Name.LocalName);
        return 3;
    }

    /// <summary>Zastępuje <c>gml:Ring</c> i krzywe ciągiem wierzchołków cięciw (miejsca = liczba miejsc dziesiętnych nowych wierzchołków).</summary>
    public static bool Zamien(XElement el, int? miejsca = null)
    {
        int m = miejsca ?? MiejscaDla(el);
        bool zmieniono = false;
        // Rings are replaced first, taking their curves with them; the curve list is built
        // afterwards, so those curves are not processed again. ToList snapshots the list before
        // the tree changes.
        foreach (XElement pierscien in el.DescendantsAndSelf(G + "Ring").ToList())
        {
            List<Wierz> pkt = Ciag(pierscien, m);
            if (pkt.Count == 0)
                continue;
            if (!pkt[0].Wsp.Blisko(pkt[^1].Wsp, 1e-6)) // domknięcie pierścienia
                pkt.Add((pkt[0].Wsp, new XElement(pkt[0].El)));

            var linia = new XElement(G + "LinearRing", pkt.Select(p => p.El));
            // ReplaceWith needs a parent, and rewriting el in place keeps the caller's reference
            // valid. Its whole content has just been consumed, so nothing is left to process.
            if (pierscien == el) // sam pierścień jest zamienianym elementem
            {
                ZastapSiebie(el, linia);
                return true;
            }
            pierscien.ReplaceWith(linia);
            zmieniono = true;
        }
        foreach (XElement krzywa in el.DescendantsAndSelf(G + "Curve").Where(KrzywaDoZamiany).ToList())
        {
            List<Wierz> pkt = Ciag(krzywa, m);
            if (pkt.Count == 0)
                continue;
            var linia = new XElement(G + "LineString", krzywa.Attributes(), pkt.Select(p => p.El));
            if (krzywa == el)
            {
                ZastapSiebie(el, linia);
                return true;
            }
            krzywa.ReplaceWith(linia);
            zmieniono = true;
        }
        if (zmieniono) // zapamiętane wyniki dla el przestają być ważne
        {
            _kopie.Remove(el);
            _bezZmian.Remove(el);
        }
        return zmieniono;
    }

    private static void ZastapSiebie(XElement el, XElement nowy)
    {
        el.RemoveAll();
        el.Name = nowy.Name;
        el.Add(nowy.Attributes(), nowy.Nodes());
        _kopie.Remove(el);
        _bezZmian.Remove(el);
    }

    /// <summary>Zapamiętane kopie bez łuków zwracane przez <see cref="BezLukow"/>.</summary>
    private static readonly ConditionalWeakTable<XElement, XElement> _kopie = [];

    /// <summary>Elementy, których geometria nie wymaga zamiany (<see cref="BezLukow"/>).</summary>
    private static readonly ConditionalWeakTable<XElement, object> _bezZmian = [];

    private static readonly object Znacznik = new();

    /// <summary>Punkty (wsp, xml) wszystkich nośników współrzędnych pod korzeniem, z zagęszczonymi łukami i bez powtórzonych sąsiednich punktów.</summary>
    private static List<Wierz> Ciag(XElement korzen, int miejsca)
    {
        var wynik = new List<Wierz>();
        foreach (XElement nos in korzen.Descendants().Where(e => e.Elements(Pos).Any() || e.Elements(PosList).Any()))
            foreach (Wierz w in JestLukiem(nos.Name) ? Zageszcz(PunktyNosnika(nos, miejsca), miejsca) : PunktyNosnika(nos, miejsca))
                if (wynik.Count == 0 || !wynik[^1].Wsp.Blisko(w.Wsp, 1e-6))
                    wynik.Add(w);
        return wynik;
    }

    private static List<Wierz> PunktyNosnika(XElement nos, int miejsca)
    {
        var pkt = new List<Wierz>();
        foreach (XElement el in nos.Elements())
            if (el.Name == Pos)
            {
                string[] s = el.Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (s.Length >= 2)
                    pkt.Add((new Wspolrzedna(
                        double.Parse(s[0], CultureInfo.InvariantCulture),
                        double.Parse(s[1], CultureInfo.InvariantCulture),
                        s.Length >= 3 && double.TryParse(s[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double z) ? z : null), new XElement(el)));
            }
            else if (el.Name == PosList)
            {
                // posList is read as X Y pairs and a trailing odd value is ignored. Each point is
                // rewritten with miejsca decimals, unlike pos, which is copied as is.
                string[] s = el.Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i + 1 < s.Length; i += 2)
                {
                    var w = new Wspolrzedna(
                    double.Parse(s[i], CultureInfo.InvariantCulture),
                    double.Parse(s[i + 1], CultureInfo.InvariantCulture), null);
                    pkt.Add((w, NowyPos(w, miejsca)));
                }
            }
        return pkt;
    }

    private static XElement NowyPos(Wspolrzedna w, int miejsca)
    {
        string fmt = "F" + miejsca.ToString(CultureInfo.InvariantCulture);
        return new XElement(Pos, w.X.ToString(fmt, CultureInfo.InvariantCulture) + " " + w.Y.ToString(fmt, CultureInfo.InvariantCulture));
    }

    /// <summary>Dla kolejnych trójek punktów łuku wstawia punkty pośrednie; punkty po ostatniej pełnej trójce zostają bez zmian.</summary>
    private static List<Wierz> Zageszcz(List<Wierz> pkt, int miejsca)
    {
        if (pkt.Count < 3)
            return pkt; // za mało punktów na łuk: bez dodatkowych punktów

        // Punkty pośrednie są zapisywane z dokładnością do miejsc dziesiętnych geometrii obiektu.
        var wynik = new List<Wierz> { pkt[0] };
        int i = 0;
        // Consecutive arcs share endpoints, so the window moves by 2. Five points give arcs 0‑1‑2
        // and 2‑3‑4.
        for (; i + 2 < pkt.Count; i += 2) // kolejne łuki: początek, punkt pośredni, koniec
        {
            (List<Wspolrzedna> pkt1, List<Wspolrzedna> pkt2) = PunktyLuku(pkt[i].Wsp, pkt[i + 1].Wsp, pkt[i + 2].Wsp);
            foreach (Wspolrzedna w in pkt1)
                wynik.Add((w, NowyPos(RejestrSchematow.Zaokraglij(w, miejsca), miejsca)));
            wynik.Add(pkt[i + 1]);
            foreach (Wspolrzedna w in pkt2)
                wynik.Add((w, NowyPos(RejestrSchematow.Zaokraglij(w, miejsca), miejsca)));
            wynik.Add(pkt[i + 2]);
        }
        // i now indexes the last arc end, which is already added, so only leftovers follow. With
        // four points, only point 3 is appended.
        i++;
        for (; i < pkt.Count; i++)
            wynik.Add(pkt[i]);
        return wynik;
    }

    /// <summary>Punkty pośrednie łuku p1→p2→p3: osobno między p1 a p2 oraz między p2 a p3.</summary>
    public static (List<Wspolrzedna> pkt1, List<Wspolrzedna> pkt2) PunktyLuku(Wspolrzedna p1, Wspolrzedna p2, Wspolrzedna p3)
    {
        (List<Wspolrzedna> pkt1, List<Wspolrzedna> pkt2) wynik = ([], []);
        double wp = p2.X - p1.X, wq = p2.Y - p1.Y, wc = p3.X - p1.X, wd = p3.Y - p1.Y;
        double d = 2 * (wp * wd - wq * wc);
        double dl = Math.Sqrt(wc * wc + wd * wd);
        // Collinearity is tested relative to dl², so it does not depend on coordinate scale; p1
        // coinciding with p3 is rejected first.
        if (dl < 1e-9 || Math.Abs(d) < 1e-9 * dl * dl)
            return wynik; // współliniowe

        double pp = wp * wp + wq * wq, pc = wc * wc + wd * wd;
        double ux = (wd * pp - wq * pc) / d;
        double uy = (wp * pc - wc * pp) / d;
        double r = Math.Sqrt(ux * ux + uy * uy);
        double s = Math.Atan2(-uy, -ux), a = Math.Atan2(wq - uy, wp - ux), b = Math.Atan2(wd - uy, wc - ux);
        bool dodatnio = d > 0; // kierunek obiegu łuku od s przez a do b
        double krok = KrokKatowy;

        List<Wspolrzedna> Polowka(double od, double dokad)
        {
            // The sweep is signed in the direction of travel and stays within one turn, so each
            // half goes from od to dokad without wrapping past a full circle.
            double lam = dodatnio ? Normuj(dokad - od) : -Normuj(od - dokad);
            // The segment count rounds up, and the small offset avoids an extra segment on an
            // exact multiple. For example, π/2 at π/24 gives n = 12 and 11 interior points, with
            // the ends excluded.
            int n = (int)Math.Ceiling(Math.Abs(lam) / krok - 1e-9);
            var l = new List<Wspolrzedna>();
            for (int k = 1; k < n; k++)
            {
                double f = od + lam * k / n;
                l.Add(new Wspolrzedna(p1.X + ux + r * Math.Cos(f), p1.Y + uy + r * Math.Sin(f), null));
            }
            return l;
        }
        // Polowka reads krok when called, so this cap must be set before the calls below; r >
        // Strzalka keeps the acos argument positive.
        if (r > Strzalka)
            krok = Math.Min(krok, 2 * Math.Acos(1 - Strzalka / r)); // strzałka ≤ 1 cm
        return (Polowka(s, a), Polowka(a, b));
    }

    private static double Normuj(double x) => (x %= 2 * Math.PI) < 0 ? x + 2 * Math.PI : x;
}
