using System.Text.RegularExpressions;

namespace DalviBex.Rdzen;

/// <summary>
/// Obszar roboczy projektu: wczytane bazy GML z ich sesjami edycji, dane robocze (warstwy użytkownika),
/// dane pracy geodezyjnej i historia cofania.
/// <para>
/// Historia składa się z kroków dwóch rodzajów, w kolejności ich powstania: migawek fragmentów GML
/// (<see cref="ZacznijFragmenty"/> … <see cref="ZakonczFragmenty"/>; zmiana sesji poza nimi jest krokiem sama)
/// oraz stanów warstw roboczych. Dla warstw obszar pamięta stan z ostatniego punktu cofania
/// (<see cref="ZapamietajRobocza"/>); wszystko, co zmieniło się od tego punktu, tworzy kolejny krok —
/// dlatego punkt można postawić tak przed zmianą, jak i po niej.
/// </para>
/// </summary>
public sealed class ObszarRoboczy
{
    /// <summary>
    /// Odloz drops the oldest step once a list holds more than 100, so undo and redo each keep at
    /// most 100 steps.
    /// </summary>
    private const int GlebokoscHistorii = 100;

    /// <summary>
    /// A layer step holds the working-layer state to go back to. A fragment step holds one base's
    /// GML snapshot.
    /// </summary>
    private abstract record Krok;
    private sealed record KrokRoboczy(string Stan) : Krok;
    private sealed record KrokFragmentow(MigawkaFragmentow Migawka) : Krok;

    /// <summary>
    /// Sorted by the Baza key. WczytaneBazy and UkladEPSG ("first base that gives srsName") rely on
    /// that order.
    /// </summary>
    private readonly SortedDictionary<Baza, SesjaEdycji> _sesje = [];
    private readonly Dictionary<Baza, string> _identyfikatory = [];
    private readonly List<Krok> _cofnij = [], _ponow = [];
    /// <summary>Stan warstw roboczych z ostatniego punktu cofania; null przed pierwszym punktem.</summary>
    private string? _stanRoboczy;

    /// <summary>Warstwy robocze użytkownika.</summary>
    public DaneRobocze Robocza { get; } = new();

    /// <summary>Podgląd pliku bez projektu — danych nie wolno zmieniać.</summary>
    public bool TylkoOdczyt { get; set; }

    // ---- Bazy i sesje ----

    /// <summary>Dokłada wczytaną bazę z nową sesją edycji; baza tego samego rodzaju zostaje zastąpiona
    /// (razem z jej krokami w historii). Pierwsza baza nadaje nazwę zestawowi.</summary>
    public SesjaEdycji Dodaj(WczytanaBaza wczytana)
    {
        var baza = wczytana.Opis.Baza;
        if (_sesje.TryGetValue(baza, out var stara))
        {
            // The replaced session is detached, and its snapshot steps are purged from both lists,
            // because they were taken on the old session's data.
            stara.Obszar = null;
            _cofnij.RemoveAll(k => k is KrokFragmentow f && f.Migawka.Baza == baza);
            _ponow.RemoveAll(k => k is KrokFragmentow f && f.Migawka.Baza == baza);
        }
        var sesja = _sesje[baza] = new SesjaEdycji(wczytana) { Obszar = this };
        // Only fills an empty name, so a name already set (by an earlier base or by the user) is
        // kept.
        if (NazwaZestawu.Length == 0) NazwaZestawu = Path.GetFileNameWithoutExtension(wczytana.Nazwa);
        return sesja;
    }

    public bool Zawiera(Baza b) => _sesje.ContainsKey(b);

    public WczytanaBaza? Wczytana(Baza b) => _sesje.GetValueOrDefault(b)?.Wczytana;

    public SesjaEdycji? Sesja(Baza b) => _sesje.GetValueOrDefault(b);

    /// <summary>Sesja bazy, do której dokumentu należy obiekt.</summary>
    public SesjaEdycji? SesjaObiektu(ObiektGml o) =>
        Sesja(o.Baza) is { } s && o.Element.Document == s.Wczytana.Dokument ? s : null;

    /// <summary>Wczytane bazy w stałej kolejności (EGiB, GESUT, BDOT500).</summary>
    public IEnumerable<Baza> WczytaneBazy => _sesje.Keys.ToList();

    public int LiczbaBaz => _sesje.Count;

    /// <summary>Nie wczytano żadnej bazy.</summary>
    public bool Pusty => _sesje.Count == 0;

    /// <summary>Wersje bieżące obiektów wszystkich baz.</summary>
    public IEnumerable<ObiektGml> WszystkieAktywne => _sesje.Values.SelectMany(s => s.Aktywne);

    // ---- Dane pracy ----

    /// <summary>Numer (identyfikator zgłoszenia) pracy geodezyjnej.</summary>
    public string? NumerPracy { get; set; }
    public string? CelPracy { get; set; }
    public string? UzupelnienieCelu { get; set; }
    public string? DataPomiaru { get; set; }
    /// <summary>Działki objęte pracą (tekst jak w zgłoszeniu).</summary>
    public string? Dzialki { get; set; }

    /// <summary>Nazwa zestawu danych — domyślnie nazwa pliku pierwszej wczytanej bazy.</summary>
    public string NazwaZestawu { get; set; } = "";

    /// <summary>Numer pracy, a bez niego nazwa zestawu (np. w nazwach plików).</summary>
    public string NumerPracyLubNazwa => string.IsNullOrWhiteSpace(NumerPracy) ? NazwaZestawu : NumerPracy.Trim();

    /// <summary>Data porównania z terenem — data pomiaru; pusta, gdy jej nie podano.</summary>
    public string DataPorownania => DataPomiaru?.Trim() ?? "";

    /// <summary>
    /// Identyfikator zbioru danych bazy (przestrzeń nazw <c>idIIP</c> nowych obiektów): ustawiony
    /// (<see cref="UstawIdentyfikatorZbioru"/>), a bez tego najczęstsza przestrzeń nazw obiektów bazy; pusty, gdy brak.
    /// </summary>
    public string IdentyfikatorZbioru(Baza b)
    {
        // An explicitly set identifier wins even when it trimmed to an empty string.
        if (_identyfikatory.TryGetValue(b, out var id)) return id;
        // Most frequent non-empty namespace. Groups keep first-seen order and the sort is stable,
        // so a tie goes to the namespace met first; e.g. A, B, A, B gives A.
        return Sesja(b)?.Graf.Obiekty.Select(o => o.Id.PrzestrzenNazw).Where(p => p.Length > 0)
            .GroupBy(p => p).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault() ?? "";
    }

    public void UstawIdentyfikatorZbioru(Baza b, string id) => _identyfikatory[b] = id.Trim();

    /// <summary>TERYT powiatu (4 cyfry) z identyfikatorów działek, obrębów lub jednostek EGiB; null bez nich.</summary>
    public string? TerytPowiatu => Sesja(Baza.EGiB)?.Aktywne
        .Select(o => o.Atrybut("idDzialki") ?? o.Atrybut("idObrebu") ?? o.Atrybut("idJednostkiEwid"))
        .FirstOrDefault(id => id is { Length: >= 4 } && id[..4].All(char.IsAsciiDigit))?[..4];

    /// <summary>Kod EPSG układu danych (z <c>srsName</c> pierwszej bazy, która go podaje); 0, gdy nieznany.</summary>
    public int UkladEPSG => _sesje.Values
        .Select(s => Regex.Match(ParserGeometrii.WykryjSrsName(s.Wczytana.Dokument) ?? "", @"EPSG:+(\d+)"))
        .Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).FirstOrDefault();

    // ---- Historia ----

    public bool MoznaCofnac => _cofnij.Count > 0 || _stanRoboczy != null && Robocza.Stan() != _stanRoboczy;

    /// <summary>Jest co ponowić, a od cofnięcia nie zmieniono warstw roboczych.</summary>
    public bool MoznaPonowic => _ponow.Count > 0 && (_stanRoboczy == null || Robocza.Stan() == _stanRoboczy);

    /// <summary>Cofa ostatni krok; oddaje bazy, których GML się zmienił (pusto, gdy krok dotyczył tylko warstw roboczych).</summary>
    public IReadOnlyList<Baza> Cofnij() => Przenies(_cofnij, _ponow);

    /// <summary>Ponawia ostatnio cofnięty krok; oddaje bazy, których GML się zmienił.</summary>
    public IReadOnlyList<Baza> Ponow() => Przenies(_ponow, _cofnij);

    /// <summary>
    /// Punkt cofania warstw roboczych: zmiany od poprzedniego punktu stają się krokiem historii.
    /// <paramref name="dolaczDoPoprzedniego"/> — dołącza je do poprzedniego kroku warstw zamiast tworzyć nowy.
    /// </summary>
    public void ZapamietajRobocza(bool dolaczDoPoprzedniego) => Zatwierdz(dolaczDoPoprzedniego);

    /// <summary>
    /// Zaczyna krok cofania zmian GML bazy; <paramref name="zRobocza"/> — krok obejmuje też warstwy robocze.
    /// Null, gdy bazy nie ma albo krok tej bazy już trwa (zmiany trafią do niego).
    /// </summary>
    public MigawkaFragmentow? ZacznijFragmenty(Baza b, bool zRobocza)
    {
        // Null both when the base is not loaded and when its snapshot is still open. Later edits
        // then go into the open one.
        if (Sesja(b) is not { Migawka: null } sesja) return null;
        // Layer edits made so far are committed as their own step first, so the snapshot's Robocza
        // is the state at the start of this step.
        Zatwierdz(false);
        // Robocza is the pre-step layer state only when zRobocza; otherwise undoing this step
        // leaves the layers alone.
        return sesja.Migawka = new MigawkaFragmentow(b) { Robocza = zRobocza ? _stanRoboczy : null };
    }

    /// <summary>Kończy krok: niepusty trafia do historii. Null i krok już zakończony nic nie robią.</summary>
    public void ZakonczFragmenty(MigawkaFragmentow? m)
    {
        // Zamknieta makes closing idempotent, so Przenies can close every open snapshot without
        // double-recording.
        if (m == null || m.Zamknieta) return;
        m.Zamknieta = true;
        // Clears the session's slot only if it still points at this snapshot.
        if (Sesja(m.Baza) is { } sesja && sesja.Migawka == m) sesja.Migawka = null;
        // If the layers did not change, the layer part is dropped so undo won't touch them.
        // Otherwise the new state becomes the reference point, so the same change is not recorded
        // again as a separate layer step.
        if (m.Robocza != null)
        {
            var stan = Robocza.Stan();
            if (stan == m.Robocza) m.Robocza = null;
            else _stanRoboczy = stan;
        }
        // An empty snapshot is neither recorded nor allowed to clear redo.
        if (m.Pusta) return;
        Odloz(_cofnij, new KrokFragmentow(m));
        _ponow.Clear();
    }

    /// <summary>Porzuca punkt cofania warstw roboczych: obecny ich stan przyjmuje się bez kroku w historii
    /// (np. po ręcznym wycofaniu zmian od ostatniego punktu).</summary>
    public void PorzucOstatniaMigawke() => _stanRoboczy = Robocza.Stan();

    /// <summary>
    /// With no reference yet (null), only records the state. On a change, the previous state is
    /// pushed. With dolacz and a layer step on top, nothing is pushed, so that step keeps the older
    /// state and one undo reverts both changes.
    /// </summary>
    private void Zatwierdz(bool dolacz)
    {
        var stan = Robocza.Stan();
        if (_stanRoboczy != null && stan != _stanRoboczy)
        {
            if (!(dolacz && _cofnij.Count > 0 && _cofnij[^1] is KrokRoboczy)) Odloz(_cofnij, new KrokRoboczy(_stanRoboczy));
            _ponow.Clear();
        }
        _stanRoboczy = stan;
    }

    private IReadOnlyList<Baza> Przenies(List<Krok> skad, List<Krok> dokad)
    {
        // Open snapshots are closed and pending layer edits committed first, so the step moved
        // below is truly the latest.
        foreach (var s in _sesje.Values.Where(s => s.Migawka != null).ToList())
            ZakonczFragmenty(s.Migawka);
        Zatwierdz(false);
        // Checked after committing, because Zatwierdz may just have added a step.
        if (skad.Count == 0) return [];
        var krok = skad[^1];
        skad.RemoveAt(skad.Count - 1);
        IReadOnlyList<Baza> bazy = [];
        switch (krok)
        {
            case KrokRoboczy r:
                // Zatwierdz above always sets _stanRoboczy. The current state goes to the opposite
                // list before restoring, so that list can return to it.
                Odloz(dokad, new KrokRoboczy(_stanRoboczy!));
                Przywroc(r.Stan);
                break;
            case KrokFragmentow f:
                // Zastosuj yields the inverse snapshot, which becomes the opposite step. The
                // session is then reconciled with the changed document.
                var odwrotna = f.Migawka.Zastosuj();
                Sesja(f.Migawka.Baza)?.Uzgodnij();
                if (f.Migawka.Robocza is { } stan)
                {
                    // The inverse remembers the current layers, so redo restores them along with
                    // the GML.
                    odwrotna.Robocza = _stanRoboczy;
                    Przywroc(stan);
                }
                Odloz(dokad, new KrokFragmentow(odwrotna));
                bazy = [f.Migawka.Baza];
                break;
        }
        return bazy;
    }

    private void Przywroc(string stan)
    {
        Robocza.Przywroc(stan);
        // Re-read rather than taken from the argument, so the reference point equals what Stan()
        // reports in later comparisons.
        _stanRoboczy = Robocza.Stan();
    }

    private static void Odloz(List<Krok> lista, Krok k)
    {
        lista.Add(k);
        if (lista.Count > GlebokoscHistorii) lista.RemoveAt(0);
    }
}
