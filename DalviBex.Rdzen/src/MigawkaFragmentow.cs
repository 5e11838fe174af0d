using System.Xml.Linq;

namespace DalviBex.Rdzen;

/// <summary>
/// Jeden krok cofania edycji GML jednej bazy: stan sprzed zmiany tylko tych fragmentów dokumentu,
/// których edycja dotknęła — elementów zmienionych (kopia treści), dodanych (do wyjęcia) i usuniętych
/// (z miejscem w rodzicu). Sesja edycji zapisuje tu swoje zmiany sama; elementy zmieniane z pominięciem
/// sesji zgłasza wołający (<see cref="ZapamietajDodany"/>, <see cref="ZapamietajIstniejacy"/>).
/// Zastosowanie migawki przywraca stan sprzed kroku i oddaje migawkę odwrotną (do ponowienia).
/// </summary>
public sealed class MigawkaFragmentow
{
    private abstract record Zmiana;
    /// <summary>Element istniejący: treść (atrybuty i węzły) sprzed zmiany.</summary>
    private sealed record Tresc(XElement Element, XElement Stan) : Zmiana;
    /// <summary>Węzeł dodany: do wyjęcia z dokumentu.</summary>
    private sealed record Dodany(XElement Element) : Zmiana;
    /// <summary>Węzeł usunięty: do włożenia z powrotem na jego miejsce.</summary>
    private sealed record Usuniety(XElement Wezel, XElement Rodzic, int Miejsce) : Zmiana;

    private readonly List<Zmiana> _zmiany = [];
    private readonly HashSet<XElement> _znane = [];

    internal MigawkaFragmentow(Baza baza) => Baza = baza;

    /// <summary>Baza, której dokument obejmuje migawka.</summary>
    public Baza Baza { get; }

    /// <summary>Stan warstw roboczych sprzed kroku (gdy krok obejmuje i je), inaczej null.</summary>
    internal string? Robocza { get; set; }

    /// <summary>Migawka zakończona — nie przyjmuje już zmian.</summary>
    internal bool Zamknieta { get; set; }

    /// <summary>Nic nie zapamiętano.</summary>
    public bool Pusta => _zmiany.Count == 0 && Robocza == null;

    /// <summary>Zapamiętuje element dodany do dokumentu — cofnięcie go wyjmie (razem z jego <c>gml:featureMember</c>).</summary>
    public void ZapamietajDodany(XElement e)
    {
        // If the element or one of its ancestors is already recorded, the earlier copy restores
        // it. Recording it again would capture a state from after the step began.
        if (Zamknieta || Objety(e)) return;
        _znane.Add(e);
        _zmiany.Add(new Dodany(e));
    }

    /// <summary>Zapamiętuje treść istniejącego elementu przed jego zmianą — cofnięcie ją przywróci.</summary>
    public void ZapamietajIstniejacy(XElement e)
    {
        if (Zamknieta || Objety(e)) return;
        _znane.Add(e);
        // The deep copy is taken before the change, so later edits to e do not reach it.
        _zmiany.Add(new Tresc(e, new XElement(e)));
    }

    /// <summary>Zapamiętuje węzeł przed jego usunięciem z rodzica — cofnięcie włoży go na to samo miejsce.</summary>
    internal void ZapamietajUsuniety(XElement wezel)
    {
        // Removals skip the Objety check and are not added to _znane. A node with no parent
        // records nothing.
        if (Zamknieta || wezel.Parent is not { } rodzic) return;
        // The position counts all nodes, text and comments included, so reinsertion lands between
        // the same neighbours.
        _zmiany.Add(new Usuniety(wezel, rodzic, rodzic.Nodes().TakeWhile(n => n != wezel).Count()));
    }

    /// <summary>Przywraca stan sprzed kroku (zmiany w odwrotnej kolejności) i oddaje migawkę, która go ponowi.</summary>
    internal MigawkaFragmentow Zastosuj()
    {
        // Odwrotne dopisywane od końca: ponowienie (też od końca listy) odtworzy zmiany w ich kolejności.
        var odwrotna = new MigawkaFragmentow(Baza) { Zamknieta = true };
        // Later changes are undone first, so each recorded position matches the document as it was
        // when that change happened.
        for (int i = _zmiany.Count - 1; i >= 0; i--)
        {
            switch (_zmiany[i])
            {
                case Tresc(var e, var stan):
                    // The current content is copied before it is overwritten, so redo can bring it
                    // back.
                    odwrotna._zmiany.Add(new Tresc(e, new XElement(e)));
                    // ReplaceAll keeps the same XElement instance, so objects holding a reference
                    // to it stay attached to the document.
                    e.ReplaceAll(stan.Attributes(), stan.Nodes());
                    break;
                case Dodany(var e):
                    var wezel = Wezel(e);
                    // A node that is already out of the document is skipped and gets no redo
                    // entry.
                    if (wezel.Parent is not { } ojciec) break;
                    odwrotna._zmiany.Add(new Usuniety(wezel, ojciec, ojciec.Nodes().TakeWhile(n => n != wezel).Count()));
                    wezel.Remove();
                    break;
                case Usuniety(var w, var rodzic, var miejsce):
                    // If the index now lies past the end, the node is appended.
                    if (rodzic.Nodes().ElementAtOrDefault(miejsce) is { } za) za.AddBeforeSelf(w);
                    else rodzic.Add(w);
                    odwrotna._zmiany.Add(new Dodany(w));
                    break;
            }
        }
        return odwrotna;
    }

    /// <summary>Czy element (albo jego przodek) jest już w migawce — jego stan zapamiętano wcześniej.</summary>
    private bool Objety(XElement e)
    {
        for (var x = e; x != null; x = x.Parent)
            if (_znane.Contains(x)) return true;
        return false;
    }

    /// <summary>Węzeł, który trzeba wyjąć razem z elementem: jego <c>gml:featureMember</c>, gdy element jest w nim sam.</summary>
    internal static XElement Wezel(XElement e) =>
        e.Parent is { } p && p.Name == Ns.Gml + "featureMember" && p.Elements().Count() == 1 ? p : e;
}

/// <summary>
/// Zakres jednej edycji obejmującej kilka obiektów naraz (np. wspólnej granicy działek): baza i migawka,
/// która cofa całą edycję jednym krokiem.
/// </summary>
public sealed record ZakresEdycji(Baza Baza, MigawkaFragmentow? Migawka);
