using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace DalviBex.Rdzen;

/// <summary>
/// Odczyt plików GML 3.2 (EGiB, GESUT, BDOT500). Dokument jest wczytywany z numerami wierszy
/// (<see cref="IXmlLineInfo"/>) i z zachowaniem białych znaków, żeby zapis bez zmian oddał plik
/// taki, jaki był. Plik z obiektami kilku baz daje osobną <see cref="WczytanaBaza"/> na każdą bazę.
/// </summary>
public static class CzytnikGml
{
    private const LoadOptions Opcje = LoadOptions.SetLineInfo | LoadOptions.PreserveWhitespace;

    /// <summary>
    /// Registers the code-page encodings that .NET does not ship by default, so files whose XML
    /// declaration names a non-Unicode encoding can be loaded. The static constructor runs before
    /// any load in this class.
    /// </summary>
    static CzytnikGml() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>
    /// Wczytuje wszystkie bazy pliku. <paramref name="awaryjnie"/> = odczyt pobłażliwy (np. podkład
    /// referencyjny): brak lub powtórzenie gml:id i nieczytelne daty nie przerywają odczytu.
    /// </summary>
    /// <exception cref="InvalidOperationException">Plik nie zawiera obiektów żadnej znanej bazy
    /// albo (bez <paramref name="awaryjnie"/>) ma błędy: brak lub powtórzony gml:id, nieczytelna data.</exception>
    public static List<WczytanaBaza> WczytajPlikWszystkie(string sciezka, SchematAtrybutow? schemat, bool awaryjnie)
    {
        // The raw bytes are read once and kept because the loaded XDocument does not say whether
        // the file began with a byte order mark.
        var bajty = File.ReadAllBytes(sciezka);
        XDocument dok;
        using (var s = new MemoryStream(bajty))
            dok = XDocument.Load(s, Opcje);
        // EF BB BF is the UTF-8 byte order mark. The Bom flag lets a later save reproduce it.
        return Podziel(dok, schemat, Path.GetFileName(sciezka), bajty is [0xEF, 0xBB, 0xBF, ..], awaryjnie);
    }

    /// <summary>Wczytuje jedną bazę z tekstu GML (np. zapisanego w projekcie); przy kilku bazach — pierwszą.</summary>
    public static WczytanaBaza WczytajZTekstu(string gml, SchematAtrybutow? schemat, string nazwa, bool awaryjnie)
    {
        var dok = XDocument.Parse(gml, Opcje);
        // Text from a string never carries a byte order mark. Podziel either returns at least one
        // base or throws, so [0] always exists.
        return Podziel(dok, schemat, nazwa, false, awaryjnie)[0];
    }

    /// <summary>Elementy obiektów dokumentu: dzieci <c>gml:featureMember</c>/<c>gml:featureMembers</c>,
    /// a bez nich — dzieci korzenia z atrybutem gml:id.</summary>
    internal static IEnumerable<XElement> Obiekty(XDocument dok)
    {
        if (dok.Root is not { } korzen) return [];
        var czlonkowie = korzen.Elements().Where(e => e.Name == Ns.Gml + "featureMember" || e.Name == Ns.Gml + "featureMembers").ToList();
        // If any featureMember(s) wrapper exists, root children with gml:id outside the wrappers
        // are ignored.
        return czlonkowie.Count > 0
            ? czlonkowie.SelectMany(c => c.Elements())
            : korzen.Elements().Where(e => e.Attribute(Ns.Gml + "id") != null);
    }

    private static List<WczytanaBaza> Podziel(XDocument dok, SchematAtrybutow? schemat, string nazwa, bool bom, bool awaryjnie)
    {
        if (dok.Root == null) throw new InvalidOperationException($"{nazwa}: pusty dokument.");
        var obiekty = Obiekty(dok).ToList();
        // Opis is null for objects of no known base. They are kept so they can be moved into the
        // first base below.
        var bazy = obiekty.Select(e => (El: e, Opis: Rozpoznaj(e, schemat))).ToList();
        if (!awaryjnie) Sprawdz(bazy, nazwa);

        // DistinctBy keeps the first occurrence, so the first known base is the one that also
        // receives unrecognised objects.
        var znane = bazy.Where(b => b.Opis != null).Select(b => b.Opis!).DistinctBy(o => o.Baza).ToList();
        if (znane.Count == 0)
        {
            // Plik bez obiektów: baza z przestrzeni nazw zadeklarowanych w korzeniu.
            var zDeklaracji = dok.Root.Attributes().Where(a => a.IsNamespaceDeclaration)
                .Select(a => RejestrSchematow.DlaPrzestrzeni(a.Value)).FirstOrDefault(o => o != null);
            // The namespace fallback applies only to a file with no objects at all. A file whose
            // objects are all unrecognised fails even if its declarations name a base.
            if (zDeklaracji == null || obiekty.Count > 0)
                throw new InvalidOperationException($"{nazwa}: plik nie zawiera obiektów EGiB, GESUT ani BDOT500.");
            znane.Add(zDeklaracji);
        }
        if (znane.Count == 1)
            return [new WczytanaBaza(dok, znane[0], nazwa) { Bom = bom }];

        // Kilka baz w jednym pliku: dokument na każdą bazę, z kopią korzenia i jego deklaracjami;
        // obiekty spoza znanych przestrzeni nazw (np. prezentacji) trafiają do pierwszej bazy.
        var wynik = new List<WczytanaBaza>();
        foreach (var opis in znane)
        {
            // Only the root's name and attributes (including namespace declarations) are copied.
            // Root children other than objects do not reach the split documents.
            var korzen = new XElement(dok.Root.Name, dok.Root.Attributes());
            foreach (var (el, o) in bazy)
                if ((o ?? znane[0]).Baza == opis.Baza)
                {
                    // Removing detaches the element from dok, so dok is consumed by the split.
                    // Each object lands in exactly one base, wrapped in its own featureMember even
                    // if it came from featureMembers.
                    el.Remove(); // przeniesienie, nie kopia: element zachowuje numer wiersza
                    korzen.Add(new XElement(Ns.Gml + "featureMember", el));
                }
            wynik.Add(new WczytanaBaza(new XDocument(dok.Declaration, korzen), opis, nazwa) { Bom = bom });
        }
        return wynik;
    }

    /// <summary>Baza obiektu: z przestrzeni nazw elementu, a gdy nieznana — z nazwy klasy.</summary>
    private static OpisSchematu? Rozpoznaj(XElement el, SchematAtrybutow? schemat) =>
        RejestrSchematow.DlaPrzestrzeni(el.Name.Namespace)
        ?? ((schemat ?? SchematAtrybutow.Wbudowany).BazaKlasy(el.Name.LocalName) is { } b ? RejestrSchematow.DlaBazy(b) : null);

    /// <summary>Odczyt ścisły: każdy obiekt ma niepowtarzalny gml:id i czytelne daty cyklu życia.</summary>
    private static void Sprawdz(List<(XElement El, OpisSchematu? Opis)> bazy, string nazwa)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (el, _) in bazy)
        {
            // A local function, so the line lookup runs only when an error is reported.
            string Miejsce() => $"{nazwa}, wiersz {((IXmlLineInfo)el).LineNumber}: {el.Name.LocalName}";
            var id = (string?)el.Attribute(Ns.Gml + "id");
            // Ordinal comparison, so ids that differ only in letter case count as different. Add
            // returns false on a repeat.
            if (string.IsNullOrEmpty(id) || !ids.Add(id))
                throw new InvalidOperationException($"{Miejsce()} — brak lub powtórzony gml:id „{id}”.");
            // Only leaf elements are checked, and an empty or whitespace-only date is accepted.
            foreach (var d in el.Descendants().Where(e => !e.HasElements && DataCyklu(e.Name.LocalName)))
                if (d.Value.Trim().Length > 0 && ObiektGml.Data(d.Value) == null)
                    throw new InvalidOperationException($"{Miejsce()} — nieczytelna data {d.Name.LocalName} „{d.Value}”.");
        }
    }

    private static bool DataCyklu(string n) =>
        n is "startObiekt" or "startWersjaObiekt" or "koniecWersjaObiekt" or "koniecObiekt" or "wersjaId";
}
