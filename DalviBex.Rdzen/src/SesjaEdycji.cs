using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace DalviBex.Rdzen;

/// <summary>
/// Wersjonowana edycja jednej wczytanej bazy. Obiekt dodany dostaje nowy <c>idIIP</c> z mennicy; zmiana obiektu
/// z pliku zamyka jego wersję bieżącą (<c>koniecWersjaObiekt</c>) i dopisuje za nią zmienioną kopię jako nową
/// wersję, a usunięcie zamyka obiekt (<c>koniecObiekt</c>). Obiekt nowy i wersja założona w tej sesji są
/// zmieniane w miejscu — praca oddaje jedną nową wersję obiektu. Graf odsyłaczy nadąża za każdą zmianą,
/// a otwarta migawka (krok cofania) zapamiętuje stan dotkniętych elementów.
/// </summary>
public sealed class SesjaEdycji
{
    /// <summary>
    /// The ':' in a custom format is the culture's time separator, so callers must pass
    /// `InvariantCulture`. There are no fractions or zone, so versions have one-second precision.
    /// </summary>
    private const string FormatDaty = "yyyy-MM-dd'T'HH:mm:ss";
    /// <summary>
    /// Used for `BT_Identyfikator` only when the document has no `idIIP` to copy and no "bt"
    /// prefix.
    /// </summary>
    private static readonly XNamespace Bt = "urn:gugik:specyfikacje:gmlas:modelPodstawowy:1.0";

    /// <summary>Elementy wersji założonych w tej sesji — zmieniane dalej w miejscu.</summary>
    private readonly HashSet<XElement> _noweWersje = [];

    public SesjaEdycji(WczytanaBaza wczytana) => Wczytana = wczytana;

    /// <summary>Edytowana baza.</summary>
    public WczytanaBaza Wczytana { get; }

    public Baza Baza => Wczytana.Opis.Baza;

    /// <summary>Obiekty bazy (wszystkie wersje) z odsyłaczami.</summary>
    public GrafReferencji Graf => Wczytana.Graf;

    /// <summary>Migawka otwartego kroku cofania, do której trafiają zmiany sesji.</summary>
    internal MigawkaFragmentow? Migawka { get; set; }

    /// <summary>Obszar, który zakłada krok cofania dla zmiany zrobionej poza otwartą migawką.</summary>
    internal ObszarRoboczy? Obszar { get; set; }

    /// <summary>Wersje bieżące wszystkich obiektów.</summary>
    public IEnumerable<ObiektGml> Aktywne => Graf.Obiekty.Where(o => o.Aktywny);

    /// <summary>Wersja bieżąca obiektu o podanej tożsamości albo null (obiekt usunięty lub nieznany).</summary>
    public ObiektGml? Aktywna(Tozsamosc t) => Graf.Wersje(t).LastOrDefault(o => o.Aktywny);

    /// <summary>Obiekty bieżące, które wskazują odsyłaczem którąkolwiek wersję obiektu.</summary>
    public IReadOnlyList<ObiektGml> AktywniWskazujacy(ObiektGml o) => Graf.Wersje(o.Tozsamosc).Append(o)
        .Select(w => w.GmlId).Distinct()
        .SelectMany(Graf.WskazujacyNa)
        .Select(w => w.Obiekt)
        .Where(x => x.Aktywny && !x.Tozsamosc.Equals(o.Tozsamosc))
        .Distinct().ToList();

    /// <summary>
    /// Dodaje nowy obiekt: nadaje mu <c>idIIP</c> (lokalny id z mennicy, przestrzeń nazw <paramref name="idZbioru"/>),
    /// daty początku, gml:id, porządkuje właściwości wg <paramref name="kolejnosc"/> i dopisuje go pod <paramref name="root"/>.
    /// </summary>
    public ObiektGml Dodaj(XElement element, string idZbioru, DateTime czas, XElement root, List<string>? kolejnosc) => Krok(() =>
    {
        // One version date serves as `wersjaId`, `startObiekt` and `startWersjaObiekt`. A local id
        // from the mint is later recognised by `MennicaWersji.Wlasny`.
        var wersja = MennicaWersji.Wersja(czas);
        var lokalnyId = MennicaWersji.NowyLokalnyId();
        var ns = element.Name.Namespace;
        // Header elements already in the element are dropped so the `AddFirst` below does not
        // duplicate them.
        element.Elements().Where(e => RejestrSchematow.Naglowek.Contains(e.Name.LocalName)).Remove();
        // The identifier element's name is copied from the first `idIIP` already in the document,
        // so a new object uses the file's namespace.
        var id = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "idIIP")?.Elements().FirstOrDefault()?.Name
                 ?? (root.GetNamespaceOfPrefix("bt") ?? Bt) + "BT_Identyfikator";
        element.AddFirst(
            new XElement(ns + "idIIP", new XElement(id,
                new XElement(id.Namespace + "lokalnyId", lokalnyId),
                new XElement(id.Namespace + "przestrzenNazw", idZbioru),
                new XElement(id.Namespace + "wersjaId", Tekst(wersja)))),
            new XElement(ns + "startObiekt", Tekst(wersja)),
            new XElement(ns + "startWersjaObiekt", Tekst(wersja)));
        // Names missing from `kolejnosc` sort to the end. `OrderBy` is stable, so they keep their
        // relative order. Example: with [idIIP, startObiekt] and children [x, startObiekt, idIIP],
        // the result is [idIIP, startObiekt, x].
        if (kolejnosc != null)
        {
            var wgSchematu = element.Elements().OrderBy(e => kolejnosc.IndexOf(e.Name.LocalName) is var i and >= 0 ? i : int.MaxValue).ToList();
            // `ReplaceNodes` replaces only child nodes; attributes stay.
            element.ReplaceNodes(wgSchematu);
        }
        element.SetAttributeValue(Ns.Gml + "id", NoweGmlId(idZbioru, lokalnyId, wersja));

        // The object is wrapped in `featureMember` when the file already uses it, or when no
        // direct child carries `gml:id` (for example an empty root).
        bool czlonkowie = root.Elements(Ns.Gml + "featureMember").Any() || !root.Elements().Any(e => e.Attribute(Ns.Gml + "id") != null);
        root.Add(czlonkowie ? new XElement(Ns.Gml + "featureMember", element) : element);
        Migawka?.ZapamietajDodany(element);
        var nowy = new ObiektGml(element, Baza);
        Graf.Dodaj(nowy);
        return nowy;
    });

    /// <summary>Zmienia obiekt: bieżąca wersja z pliku zostaje zamknięta, a zmiana trafia do nowej wersji; obiekt
    /// nowy albo wersja tej sesji zmienia się w miejscu. Oddaje wersję bieżącą po zmianie.</summary>
    /// <exception cref="InvalidOperationException">Obiekt nie jest wersją bieżącą.</exception>
    public ObiektGml Modyfikuj(ObiektGml o, DateTime czas, Action<XElement> zmiana) =>
        Zmien(o, czas, el => { zmiana(el); return true; })!;

    /// <summary>Usuwa obiekt: obiekt z pliku zamyka (<c>koniecWersjaObiekt</c> i <c>koniecObiekt</c>), obiekt nowy
    /// znika z dokumentu.</summary>
    public void Usun(ObiektGml o, DateTime czas) => Krok(() =>
    {
        // Only the current version can be deleted or changed.
        if (!o.Aktywny) throw new InvalidOperationException($"{o} nie jest wersją bieżącą.");
        // An object minted in this session has no history to keep, so its node (with any wrapper)
        // is removed entirely. The snapshot is taken first so undo can put it back.
        if (MennicaWersji.Wlasny(o.Id.LokalnyId))
        {
            var wezel = MigawkaFragmentow.Wezel(o.Element);
            Migawka?.ZapamietajUsuniety(wezel);
            wezel.Remove();
            Graf.Usun(o);
            return;
        }
        // `Poczatek` is passed as the lower bound for the closing date.
        var koniec = Tekst(MennicaWersji.Wersja(czas, Poczatek(o)));
        Migawka?.ZapamietajIstniejacy(o.Element);
        // Both end dates get the same value. The object stays in the graph as a closed one.
        UstawWlasciwosc(o.Element, "koniecWersjaObiekt", koniec);
        UstawWlasciwosc(o.Element, "koniecObiekt", koniec);
    });

    /// <summary>Wstawia enklawy do obiektu (nowa wersja tylko wtedy, gdy wstawiono choć jedną).</summary>
    public (IReadOnlyDictionary<ObiektGml, ObiektGml> Zmienione, WstawianieEnklaw.Wynik Wynik) WstawEnklawy(
        ObiektGml o, IReadOnlyList<WstawianieEnklaw.Kandydat> kandydaci, StylGeometrii styl, DateTime czas)
    {
        // This initial value only satisfies definite assignment; the lambda overwrites it.
        WstawianieEnklaw.Wynik wynik = new(0, []);
        // When nothing was inserted, `Zmien` returns null and the dictionary is empty.
        var nowa = Zmien(o, czas, el => (wynik = WstawianieEnklaw.Wstaw(el, kandydaci, styl)).Wstawione > 0);
        return (Zmienione(o, nowa), wynik);
    }

    /// <summary>Usuwa enklawę, na której leży punkt <paramref name="w"/>; błąd, gdy nie ma jednej takiej enklawy.</summary>
    public (IReadOnlyDictionary<ObiektGml, ObiektGml> Zmienione, string? Blad) UsunEnklawe(ObiektGml o, Wspolrzedna w, DateTime czas)
    {
        string? blad = null;
        // A null error means the enclave was removed. 0.001 is the matching tolerance in
        // coordinate units.
        var nowa = Zmien(o, czas, el => (blad = WstawianieEnklaw.UsunEnklawe(el, w, 0.001)) == null);
        return (Zmienione(o, nowa), blad);
    }

    /// <summary>Zgadza graf z dokumentem po cofnięciu lub ponowieniu kroku: obiekty wyjęte odpadają, włożone dochodzą.</summary>
    internal void Uzgodnij()
    {
        var elementy = CzytnikGml.Obiekty(Wczytana.Dokument).ToList();
        var wDokumencie = elementy.ToHashSet();
        // Objects are matched to elements by reference. Removal runs before `wGrafie` is built, so
        // the add pass sees the pruned graph.
        foreach (var o in Graf.Obiekty.Where(o => !wDokumencie.Contains(o.Element)).ToList())
            Graf.Usun(o);
        var wGrafie = Graf.Obiekty.Select(o => o.Element).ToHashSet();
        foreach (var e in elementy.Where(e => !wGrafie.Contains(e)))
            Graf.Dodaj(new ObiektGml(e, Baza));
    }

    /// <summary>Wspólna droga zmian: <paramref name="zmiana"/> działa na kopii elementu i mówi, czy coś zmieniła;
    /// bez zmiany nic nie powstaje (null).</summary>
    private ObiektGml? Zmien(ObiektGml o, DateTime czas, Func<XElement, bool> zmiana) => Krok(() =>
    {
        if (!o.Aktywny) throw new InvalidOperationException($"{o} nie jest wersją bieżącą.");
        // `zmiana` works on a deep copy, so a false result leaves the document and snapshot
        // untouched.
        var kopia = new XElement(o.Element);
        if (!zmiana(kopia)) return null;
        // A minted object, or a version created in this session, is overwritten in place. The
        // element keeps its identity, so the same `ObiektGml` is returned.
        if (MennicaWersji.Wlasny(o.Id.LokalnyId) || _noweWersje.Contains(o.Element))
        {
            Migawka?.ZapamietajIstniejacy(o.Element);
            o.Element.ReplaceAll(kopia.Attributes(), kopia.Nodes());
            return o;
        }
        var wersja = MennicaWersji.Wersja(czas, Poczatek(o));
        var id = o.Id;
        Migawka?.ZapamietajIstniejacy(o.Element);
        // Only `koniecWersjaObiekt` is set here; the object itself continues in the new version.
        UstawWlasciwosc(o.Element, "koniecWersjaObiekt", Tekst(wersja));

        // The copy must not inherit the end dates of the version just closed.
        kopia.Elements().Where(e => e.Name.LocalName is "koniecWersjaObiekt" or "koniecObiekt").Remove();
        UstawWlasciwosc(kopia, "startWersjaObiekt", Tekst(wersja));
        if (kopia.Elements().FirstOrDefault(e => e.Name.LocalName == "idIIP")?.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "wersjaId") is { } wersjaId)
            wersjaId.Value = Tekst(wersja);
        // Nested `gml:id`s are copied from the old version and would repeat in the document.
        // `Descendants` skips the copy itself, whose id is set below.
        foreach (var e in kopia.Descendants().Where(e => e.Attribute(Ns.Gml + "id") != null))
            e.SetAttributeValue(Ns.Gml + "id", "geom." + Guid.NewGuid().ToString("D"));
        if (kopia.Element(Ns.Gml + "identifier") is { } identyfikator)
            identyfikator.Value = $"urn:pzgik:id:{id.PrzestrzenNazw}:{id.LokalnyId}:{Tekst(wersja)}";
        kopia.SetAttributeValue(Ns.Gml + "id", NoweGmlId(id.PrzestrzenNazw, id.LokalnyId, wersja));

        // The new version goes right after the old one. If the old one is wrapped, the copy gets a
        // wrapper with the same name.
        var wezel = MigawkaFragmentow.Wezel(o.Element);
        wezel.AddAfterSelf(wezel == o.Element ? kopia : new XElement(wezel.Name, kopia));
        Migawka?.ZapamietajDodany(kopia);
        // Further edits to this version in the session change it in place.
        _noweWersje.Add(kopia);
        var nowa = new ObiektGml(kopia, Baza);
        Graf.Dodaj(nowa);
        return nowa;
    });

    private static IReadOnlyDictionary<ObiektGml, ObiektGml> Zmienione(ObiektGml o, ObiektGml? nowa) =>
        nowa == null ? new Dictionary<ObiektGml, ObiektGml>() : new Dictionary<ObiektGml, ObiektGml> { [o] = nowa };

    /// <summary>Zmiana poza otwartą migawką jest osobnym krokiem cofania obszaru (o ile sesja do niego należy).</summary>
    private T Krok<T>(Func<T> dzialanie)
    {
        // Inside an open snapshot, or with no area, the action runs directly. Otherwise it becomes
        // its own undo step, and the step is closed even if the action throws.
        if (Migawka != null || Obszar == null) return dzialanie();
        var m = Obszar.ZacznijFragmenty(Baza, false);
        try { return dzialanie(); }
        finally { Obszar.ZakonczFragmenty(m); }
    }

    private void Krok(Action dzialanie) => Krok(() => { dzialanie(); return 0; });

    /// <summary>Najpóźniejsza data wersji bieżącej — nowa wersja musi być od niej późniejsza.</summary>
    private static DateTime Poczatek(ObiektGml o) =>
        o.Id.WersjaId is { } w && w > o.Cykl.StartWersjaObiekt ? w : o.Cykl.StartWersjaObiekt;

    private static string Tekst(DateTime d) => d.ToString(FormatDaty, CultureInfo.InvariantCulture);

    /// <summary>gml:id wersji jak w plikach ośrodków: <c>przestrzeńNazw_lokalnyId_data</c> (data bez dwukropków).</summary>
    private string NoweGmlId(string przestrzen, string lokalnyId, DateTime wersja)
    {
        // Without a namespace the id starts at the local id.
        var sb = new StringBuilder(przestrzen.Length > 0 ? przestrzen + "_" + lokalnyId : lokalnyId);
        // Hyphens replace colons in the time part.
        sb.Append('_').Append(wersja.ToString("yyyy-MM-dd'T'HH-mm-ss", CultureInfo.InvariantCulture));
        // Anything other than a letter, digit, '.', '-' or '_' becomes '_'. Example: namespace "a
        // b", id "7" gives "a_b_7_…".
        for (int i = 0; i < sb.Length; i++)
            if (!(char.IsLetterOrDigit(sb[i]) || sb[i] is '.' or '-' or '_')) sb[i] = '_';
        // An XML id must not start with a digit or punctuation. A leading '_' is added, so "2_…"
        // becomes "_2_…".
        if (!char.IsLetter(sb[0])) sb.Insert(0, '_');
        var id = sb.ToString();
        // `sb` is not changed, so suffixes replace each other: if "x" is taken, try "x_2", then
        // "x_3", and so on.
        for (int n = 2; Graf.Zawiera(id); n++) id = sb + "_" + n;
        return id;
    }

    /// <summary>Ustawia właściwość cyklu życia, a brakującą wstawia w kolejności nagłówka schematu.</summary>
    private static void UstawWlasciwosc(XElement el, string nazwa, string wartosc)
    {
        if (el.Elements().FirstOrDefault(e => e.Name.LocalName == nazwa) is { } jest) { jest.Value = wartosc; return; }
        var nowy = new XElement(el.Name.Namespace + nazwa, wartosc);
        // A name outside `Naglowek` gives -1, so nothing precedes it and it goes first.
        int miejsce = Array.IndexOf(RejestrSchematow.Naglowek, nazwa);
        // The new element goes after the last header element that comes earlier in the schema
        // order. With none, it is inserted first.
        var przed = el.Elements().LastOrDefault(e => Array.IndexOf(RejestrSchematow.Naglowek, e.Name.LocalName) is var i && i >= 0 && i < miejsce);
        if (przed != null) przed.AddAfterSelf(nowy);
        else el.AddFirst(nowy);
    }
}
