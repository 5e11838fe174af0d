using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Stan mapy widziany z okna głównego: narzędzie i wycieczka, zdarzenia zmian, wygląd (kolory, znaki, podkład),
/// filtry treści i dane do wydruku.
/// </summary>
public sealed partial class MapView : Panel
{
    /// <summary>Zmienił się punkt aktywny (albo obiekt aktywny).</summary>
    public event Action? PunktZmieniony;
    /// <summary>Zmieniły się figury warstw roboczych (dodane, usunięte, zmienione na mapie).</summary>
    public event Action? RysunekZmieniony;
    /// <summary>Zmieniła się widoczność baz albo treści mapy.</summary>
    public event Action? WidocznoscZmieniona;
    /// <summary>Zmieniło się narzędzie mapy.</summary>
    public event Action? NarzedzieZmienione;
    /// <summary>Zaczęło się albo skończyło rysowanie (szkic, tworzenie obiektu GML, warstwa rysunkowa).</summary>
    public event Action? RysowanieZmienione;
    /// <summary>Pokazać (true) albo schować przyciski zatwierdzenia kontynuacji obiektu.</summary>
    public event Action<bool>? KontynuacjaWidoczna;
    /// <summary>Pokazać (true) albo schować przyciski zatwierdzenia edycji granicy.</summary>
    public event Action<bool>? GranicaWidoczna;
    /// <summary>Etykieta obiektu została przesunięta albo obrócona.</summary>
    public event Action<ObiektGml>? EtykietaPrzesunieta;
    /// <summary>Wskazano obiekt zestawu referencyjnego.</summary>
    public event Action<ZestawReferencyjny, ObiektGml, Point>? ReferencyjnyWybrany;

    // ------------------------------------------------------------------ narzędzie

    /// <summary>
    /// Narzędzie mapy; przy tworzeniu obiektu GML — rodzaj tworzonej geometrii
    /// (<see cref="Narzedzie.Figura"/>, <see cref="Narzedzie.Otwor"/>, <see cref="Narzedzie.Liniowy"/>, <see cref="Narzedzie.OtworLiniowy"/>).
    /// </summary>
    public Narzedzie AktualneNarzedzie => _tworzonyKod is not null && _wycieczka is null
        ? _narzedzie switch
        {
            Narzedzie.RysujPoligon => _rysPierscienie.Count > 0 ? Narzedzie.Otwor : Narzedzie.Figura,
            Narzedzie.RysujLinia => _rysCzesci.Count > 0 ? Narzedzie.OtworLiniowy : Narzedzie.Liniowy,
            _ => _narzedzie,
        }
        : _narzedzie;

    /// <summary>
    /// Ustawia narzędzie. Narzędzie widoku albo pomiaru wzięte w trakcie rysowania zaczyna wycieczkę —
    /// szkic czeka, aż narzędzie skończy (<see cref="WrocZWycieczki"/>).
    /// </summary>
    public void UstawNarzedzie(Narzedzie n)
    {
        if (n == Narzedzie.RysujLinie) n = Narzedzie.RysujLinia;
        bool zakres(Narzedzie x) => x is Narzedzie.ObwiedzProstakt or Narzedzie.ObwiedzOkrag or Narzedzie.ObwiedzElipsa;
        // This is checked against the outgoing tool before it is replaced. Leaving a range tool
        // for another tool before a range was issued reports the abandonment, but reselecting the
        // same tool does not.
        if (zakres(_narzedzie) && n != _narzedzie && !_zakresWydany) ZakresOpracowaniaPorzucony?.Invoke();
        // Each entry into a range tool rearms the abandonment report.
        if (zakres(n)) _zakresWydany = false;
        // && binds tighter than ||. A GML object in creation always counts as a sketch, while a
        // drawing layer counts only when a drawing tool is active or vertices exist.
        bool szkic = _tworzonyKod is not null || _rysWarstwa is not null && (NarzedzieRysujace(_narzedzie) || _rysWierz.Count > 0);
        // An excursion starts only from a non-excursion tool, so hopping between view or measuring
        // tools keeps the drawing tool that was recorded first. Choosing any other tool drops the
        // excursion without restoring that tool.
        if (NarzedzieWycieczki(n) && szkic && _wycieczka is null && !NarzedzieWycieczki(_narzedzie))
            _wycieczka = new Wycieczka(_narzedzie);
        else if (!NarzedzieWycieczki(n) && _wycieczka is not null)
            _wycieczka = null;
        // The pattern "or" binds before &&, so this reads (Brak or Pomiar) and no excursion. While
        // an excursion is pending, the edits and the sketch survive.
        if (n is Narzedzie.Brak or Narzedzie.Pomiar && _wycieczka is null)
        {
            ZakonczNarzedziaEdycji();
            // This reads the outgoing tool, because _narzedzie is replaced only below. A GML
            // object being drawn with a drawing tool keeps its sketch.
            if (!NarzedzieRysujace(_narzedzie) || _tworzonyKod is null) WyczyscSzkic();
        }
        _narzedzie = n;
        // Partial picks are reset on every call, even when the tool does not change.
        _pktPomiar.Clear();
        _wysokosciPomiaru.Clear();
        _domiarP1 = _domiarP2 = null;
        _biegP1 = _biegP2 = null;
        _zoomP1 = null;
        _prostokat = false;
        // The offset base survives only while the tool stays on BazaDomiaru, so reselecting that
        // tool keeps the base already picked.
        if (n != Narzedzie.BazaDomiaru) _bazaDomiaru = null;
        UstawKursorTrybu();
        PrzemalujNakladke();
        Status?.Invoke(OpisNarzedzia(n));
        // This starts after _narzedzie, the cursor and the status are set, so the continuation
        // begins under the new tool.
        if (n == Narzedzie.KontynuacjaGml) ZacznijKontynuacjeGml();
        // This runs only when no border edit is open, so reselecting the tool does not restart one
        // in progress.
        if (n == Narzedzie.EdycjaGranicy && _granica is null) ZacznijEdycjeGranicy();
        NarzedzieZmienione?.Invoke();
    }

    /// <summary>Kończy wycieczkę: wraca narzędzie szkicu; false, gdy wycieczki nie było.</summary>
    public bool WrocZWycieczki()
    {
        if (_wycieczka is not { } w) return false;
        // This is cleared first, so handlers see that no excursion is pending.
        _wycieczka = null;
        // The flag stays set while the handlers below run, and finally clears it even when a
        // handler throws.
        _wracamyZWycieczki = true;
        try
        {
            // The tool is assigned directly rather than through UstawNarzedzie, so the sketch is
            // not cleared and no status or continuation start is triggered.
            _narzedzie = w.Narzedzie;
            _pktPomiar.Clear();
            _domiarP1 = _domiarP2 = null;
            _biegP1 = _biegP2 = null;
            _zoomP1 = null;
            _bazaDomiaru = null;
            UstawKursorTrybu();
            PelnyOdrys();
            NarzedzieZmienione?.Invoke();
            // Drawing resumes, so listeners to the drawing state are told as well.
            RysowanieZmienione?.Invoke();
        }
        finally { _wracamyZWycieczki = false; }
        return true;
    }

    /// <summary>Narzędzia wskazujące punkty konstrukcji (baza domiaru, kierunek i odcinek podziału).</summary>
    private static bool WskazywanieDoKonstrukcji(Narzedzie n)
        => n is Narzedzie.BazaDomiaru or Narzedzie.KierunekPodzialu or Narzedzie.PodzialOdcinka;

    /// <summary>
    /// Tools without a hint give an empty status.
    /// </summary>
    private string OpisNarzedzia(Narzedzie n) => n switch
    {
        Narzedzie.PomiarWsp => "Pomiar współrzędnych: wskaż punkt.",
        Narzedzie.PomiarOdl => "Pomiar odległości: wskaż dwa punkty.",
        Narzedzie.PomiarPrzyrosty => "Przyrosty współrzędnych: wskaż dwa punkty.",
        Narzedzie.PomiarKat => "Pomiar kąta: wskaż punkt na pierwszym ramieniu, wierzchołek i punkt na drugim ramieniu.",
        Narzedzie.PomiarBiegunowy => "Pomiar biegunowy: wskaż stanowisko i mierzony punkt.",
        Narzedzie.Domiary => "Domiary prostokątne: wskaż początek i koniec linii pomiarowej, potem mierzone punkty.",
        Narzedzie.BazaDomiaru => TrzyPunkty(_celBazy) ? "Wskaż trzy punkty bazy." : "Wskaż dwa punkty bazy.",
        Narzedzie.KierunekPodzialu => "Wskaż dwa punkty kierunku podziału.",
        Narzedzie.PodzialOdcinka => "Wskaż początek i koniec dzielonego odcinka.",
        Narzedzie.PanWektor => "Przesunięcie o wektor: wskaż punkt początkowy i końcowy.",
        Narzedzie.ZoomProstokat => "Przybliżenie: zaznacz prostokąt.",
        Narzedzie.CentrujPunkt => "Wskaż nowy środek widoku.",
        Narzedzie.ProstokatWydruku => "Zaznacz prostokąt wydruku.",
        Narzedzie.BlokProstokat => "Zaznacz prostokąt — obiekty w nim trafią do bloku.",
        Narzedzie.ObwiedzProstakt or Narzedzie.ObwiedzOkrag or Narzedzie.ObwiedzElipsa => "Zaznacz prostokąt zakresu.",
        Narzedzie.ArkuszWydruku => "Wskaż położenie arkusza; Tab obraca arkusz.",
        Narzedzie.RysujTzwPunkt => "Rysowanie punktów: klikaj w miejscach punktów.",
        Narzedzie.RysujLinia or Narzedzie.RysujLamana => "Rysowanie linii: klikaj wierzchołki, Enter kończy, Backspace cofa.",
        Narzedzie.RysujPoligon or Narzedzie.Plyta => "Rysowanie poligonu: klikaj wierzchołki, Enter zamyka, Backspace cofa.",
        Narzedzie.RysujMultipunkt => "Rysowanie punktów figury: klikaj punkty, Enter kończy.",
        Narzedzie.RysujProstokat => "Prostokąt: wskaż dwa przeciwległe narożniki.",
        Narzedzie.RysujOkrag => "Okrąg: wskaż środek i punkt na okręgu.",
        Narzedzie.RysujEnklawe => "Enklawa: klikaj wierzchołki otworu, Enter kończy.",
        Narzedzie.RysujPolilinieKierunkowa => "Polilinia kierunkowa: klikaj wierzchołki od wejścia, Enter kończy.",
        Narzedzie.PrzesunPunkt => "Przesuwanie punktu: przeciągnij wierzchołek.",
        Narzedzie.EdycjaGranicy => "Edycja granicy: przeciągnij punkt granicy; Enter zatwierdza, Esc porzuca.",
        _ => "",
    };

    private void WyczyscSzkic()
    {
        // This also drops the enclave target and the continuation's original geometry and layer.
        _rysWierz.Clear();
        _rysCzesci.Clear();
        _rysPierscienie.Clear();
        _kierWierz.Clear();
        _enklawaCel = null;
        _kontOryginal = null;
        _kontWarstwa = null;
    }

    /// <summary>Porzuca narzędzia edycji w toku (przesuwanie etykiety, obrót znaku, opis figury, przesuwanie figur).</summary>
    private void ZakonczNarzedziaEdycji()
    {
        // Pending edits are ended before their state fields are cleared below, and all but the
        // figure description end with false.
        if (_etykObiekt is not null) ZakonczPrzesuwanieEtykiety(false);
        if (_obrObiekt is not null) ZakonczObrotZnaku(false);
        if (_opisFig is not null) ZakonczOpisFigury(true);     // przesunięty opis zostaje (Ctrl+Z cofa)
        if (_kontGml is not null) ZakonczKontynuacje(false);
        if (_granica is not null) ZakonczEdycjeGranicy(false);
        _przesuwaneFig.Clear();
        _przesunOdniesienie = null;
        _edytFeat = null;
        _przesuwany = null;
        _przesuwanaWsp = null;
        _rasterZmieniana = null;
        _dawnyObrys = null;
    }

    /// <summary>Filtr treści mapy.</summary>
    public FiltrTresci Filtr => _filtr;

    /// <summary>Czy mapa coś ukrywa: filtr treści, tryb „tylko blok” albo wyłączone warstwy.</summary>
    public bool FiltrowanieCzynne => _filtr != FiltrTresci.Wszystko || _tylkoBlok || MaUkryteWarstwy;

    public void UstawFiltrTresci(FiltrTresci f)
    {
        _filtr = f;
        PelnyOdrys();
        WidocznoscZmieniona?.Invoke();
    }

    public bool MaUkryteWarstwy => _ukryteWarstwy.Count > 0;

    /// <summary>Tryb „tylko blok”: mapa pokazuje wyłącznie obiekty bloku.</summary>
    public bool TylkoBlok
    {
        get => _tylkoBlok;
        // Every assignment redraws and notifies, even when the value is unchanged.
        set { _tylkoBlok = value; PelnyOdrys(); WidocznoscZmieniona?.Invoke(); }
    }

    public bool KoszWidoczny => _koszWidoczny;

    /// <summary>Pokazuje albo chowa obiekty usunięte w tej pracy (kosz).</summary>
    public void UstawKosz(bool widoczny)
    {
        _koszWidoczny = widoczny;
        PelnyOdrys();
        WidocznoscZmieniona?.Invoke();
    }

    /// <summary>Czy warstwy robocze mają jakiekolwiek figury.</summary>
    public bool MaDaneWlasne => _obszar is not null && _obszar.Robocza.Warstwy.Any(w => w.Obecna);

    /// <summary>Pokazuje albo chowa dane własne (warstwy robocze).</summary>
    public void UstawDaneWlasne(bool widoczne)
    {
        _daneWlasneWidoczne = widoczne;
        PelnyOdrys();
        WidocznoscZmieniona?.Invoke();
    }

    public bool PokazZalamania
    {
        get => _pokazZalamania;
        set => UstawPokazZalamania(value);
    }

    public void UstawPokazZalamania(bool v)
    {
        _pokazZalamania = v;
        PelnyOdrys();
    }

    public bool PokazUkryteEtykiety
    {
        get => _pokazUkryteEtykiety;
        set { _pokazUkryteEtykiety = value; PelnyOdrys(); }
    }

    /// <summary>Etykiety ukryte przez użytkownika (rejestr <see cref="EtykietyUkryte"/>) wg gml:id obiektów.</summary>
    public void OdswiezUkryteEtykiety()
    {
        // The set is rebuilt from the current objects, so call this again after the hidden-label
        // register changes. Ids compare ordinally.
        _ukryteEtykietyGid = _obiekty.Where(EtykietyUkryte.Ukryta).Select(o => o.GmlId).ToHashSet(StringComparer.Ordinal);
        PelnyOdrys();
    }

    /// <summary>Zakres opracowania projektu (X od–do, Y od–do, jak <see cref="Obwiednia"/>); null — brak.</summary>
    public (double MinX, double MaxX, double MinY, double MaxY)? ZakresOpracowania
    {
        get => _zakresOpracowania;
        set { _zakresOpracowania = value; PelnyOdrys(); }
    }
    (double MinX, double MaxX, double MinY, double MaxY)? _zakresOpracowania;

    // ------------------------------------------------------------------ wygląd

    /// <summary>Katalog mapy rysowania obiektów baz.</summary>
    public KatalogMapy? KatalogMapy => _katalogMapy;

    /// <summary>Ustawia katalog mapy (kody, prezentacje, symbolizacja, opisy).</summary>
    public void UstawKatalogMapy(KatalogMapy? k)
    {
        // Cached descriptions and figure pens depend on the catalog, so they are dropped before
        // the redraw.
        _katalogMapy = k;
        _opisyBazy.Clear();
        _pioraFigur.Clear();
        // Reference labels are rebuilt from the new catalog before the redraw.
        OdswiezEtykietyReferencyjne();
        Przerysuj();
    }

    public BibliotekaZnakow BibliotekaZnakow => _biblioZnaki;

    public void UstawBiblioteke(BibliotekaZnakow znaki)
    {
        _biblioZnaki = znaki;
        Przerysuj();
    }

    /// <summary>Wiązania znaków umownych z klasami baz.</summary>
    public KatalogZnakow WiazaniaZnakow => _katZnakow;

    public void UstawKatalogZnakow(KatalogZnakow k)
    {
        _katZnakow = k;
        Przerysuj();
    }

    /// <summary>Obroty znaków nadane w prezentacjach graficznych: gml:id → kąt [rad].</summary>
    public IReadOnlyDictionary<string, double> RedakcjaZnakow => _znakPG.ToDictionary(x => x.Key, x => x.Value.a, StringComparer.Ordinal);

    /// <summary>Rozmiar znaku punktu bez rozmiaru w katalogu [mm papieru, 1:500].</summary>
    public double RozmiarZnakuMm => _rozmiarZnakuMm;

    /// <summary>
    /// Default description parameters are used when no catalog is set or the catalog has none.
    /// </summary>
    public ParametryOpisow ParametryOpisow => _katalogMapy?.Opisy ?? _domyslneOpisy;

    /// <summary>Czy przewody GESUT są na mapie (baza GESUT widoczna).</summary>
    public bool Przewody => Widoczna(Baza.GESUT);

    /// <summary>Znaki katalogu zmienione: kolory i znaki rysowane od nowa.</summary>
    public void OdswiezKolorowanieZnakow()
    {
        // Cached renderings keep the old colours, so the cache is emptied before refreshing.
        _rysCache.Clear();
        Odswiez();
    }

    public void OdswiezMarkowaniePunktow()
    {
        // Dropping the cached pen makes the next draw stop reusing the old one.
        _pioroMarkowania = null;
        PelnyOdrys();
    }

    public void UstawMarkeryPunktow(bool v)
    {
        _markeryPunktow = v;
        PelnyOdrys();
    }

    /// <summary>
    /// The colour is opaque ARGB, and setting it neither redraws nor notifies.
    /// </summary>
    public uint KolorUsunietych { get; set; } = 0xFFD32F2F;

    public void UstawKoloryZmian(uint nowy, uint zmieniony)
    {
        _kolorNowego = nowy;
        _kolorZmienionego = zmieniony;
        // Both pens share the 2.2 width, and only their colours change.
        _pioroNowy = new Pen(Pedzel(nowy), 2.2);
        _pioroZmieniony = new Pen(Pedzel(zmieniony), 2.2);
        PelnyOdrys();
    }

    public void UstawWyroznianieZmian(bool nowe, bool zmienione)
    {
        _wyroznijNowe = nowe;
        _wyroznijZmienione = zmienione;
        PelnyOdrys();
    }

    public double KryciePodkladu => _kryciePodkladu;

    public void UstawKryciePodkladu(double krycie)
    {
        // An out-of-range opacity is clamped, so 1.5 becomes 1 and −0.2 becomes 0.
        _kryciePodkladu = Math.Clamp(krycie, 0, 1);
        PelnyOdrys();
    }

    public void UstawKolorBloku(uint argb) { _kolorBloku = argb; PelnyOdrys(); }

    /// <summary>
    /// The ghost is drawn on the overlay, so repainting only the overlay is enough.
    /// </summary>
    public void UstawKolorDucha(uint argb) { _kolorDucha = argb; PrzemalujNakladke(); }

    /// <summary>Dawny obrys obiektu (wersja z ośrodka) pokazany duchem na mapie; null chowa go.</summary>
    public void UstawDawnyObrys(List<List<Wspolrzedna>>? czesci) { _dawnyObrys = czesci; PrzemalujNakladke(); }

    public void UstawKolorAktywnego(uint argb) { _kolorAktywnego = argb; PelnyOdrys(); }

    public void UstawKolorAktywnejFigury(uint argb) { _kolorAktywnejFigury = argb; PelnyOdrys(); }

    public void UstawKolorAktywnegoPunktu(uint argb) { _kolorAktywnegoPunktu = argb; PelnyOdrys(); }

    public void UstawKolorTla(uint argb)
    {
        TloBrush = Pedzel(argb);
        PelnyOdrys();
    }

    /// <summary>Co mapa daje oknom podglądu figur: znaki, katalog mapy, skalę redakcyjną i tło.</summary>
    public MozliwosciMapy Mozliwosci => new(_biblioZnaki, _katZnakow, _katalogMapy, _skalaRedakcyjna, _rozmiarZnakuMm, TloBrush);

    // ------------------------------------------------------------------ WMS i wydruk

    /// <summary>Czy podkład WMS jest włączony (są wybrane usługi).</summary>
    public bool WmsCzynny => _wmsUslugi.Count > 0;

    /// <summary>Włącza podkład z podanych usług WMS (pusta lista — bez podkładu).</summary>
    public void UstawWms(IEnumerable<WmsUsluga> uslugi)
    {
        // The services are copied, so later changes to the caller's sequence do not reach the map.
        // An empty list turns the backdrop off.
        _wmsUslugi = uslugi.ToList();
        // The generation changes on every call, even with the same services.
        _wmsGeneracja++;
        OdswiezWms();
    }

    /// <summary>Zestawy referencyjne widoczne na mapie — do wydruku.</summary>
    public IReadOnlyList<ZestawReferencyjny> ZestawyDoWydruku()
        => _rysRef.Keys.Where(z => z.Widoczny).ToList();

    /// <summary>Opisy baz widocznych z włączonymi opisami — do wydruku.</summary>
    public List<OpisMapy> OpisyWidoczne()
        => _obszar is null ? [] : OpisyBaz(_obszar.WczytaneBazy.Where(b => Widoczna(b) && Etykiety(b)));

    /// <summary>Opisy podanych baz (do szkicu) — z katalogu i prezentacji graficznych, bez ukrytych etykiet.</summary>
    public List<OpisMapy> OpisyBaz(IEnumerable<Baza> bazy)
        => bazy.SelectMany(OpisyBazy).Where(o => o.GmlIdObiektu is not { } id || !_ukryteEtykietyGid.Contains(id)).ToList();

    /// <summary>
    /// Opisy obiektów wykreślonych (usuniętych w tej pracy) z baz <paramref name="bazy"/>: zbudowane jak opisy żywych obiektów,
    /// a także opisy figur warstwy <paramref name="warstwa"/>, które przechowują gml:id wykreślonego obiektu.
    /// </summary>
    public IEnumerable<OpisMapy> OpisyWykreslonych(Baza[] bazy, string warstwa)
    {
        // Deleted objects are filtered to the given bases, and with no work area only these are
        // returned.
        var wynik = BudowniczyOpisow.Zbuduj(_rysUsuniete.Where(r => bazy.Contains(r.Baza)).Select(r => r.O), _katalogMapy);
        var p = ParametryOpisow;
        foreach (var f in _obszar?.Robocza.Warstwy.Where(w => w.Nazwa == warstwa).SelectMany(w => w.Featury) ?? [])
            if (f.Atrybuty?.GetValueOrDefault("gml:id") is { Length: > 0 } id && f.TekstOpisu() is { } tekst
                && OpisFigury.PunktDomyslny(f) is { } dom)
                wynik.Add(new OpisMapy { GmlIdObiektu = id, Tekst = tekst, Punkt = OpisFigury.PunktOpisu(f, dom), WysokoscMm = p.TekstMm });
        return wynik;
    }

    /// <summary>
    /// Rastry figur warstw roboczych (obrazy z plików) leżące w arkuszach wydruku o środkach <paramref name="srodki"/>.
    /// </summary>
    public IReadOnlyList<RendererSvg.ArkuszPodkladu> PodkladyDoWydruku(IReadOnlyList<Wspolrzedna> srodki, double szerMm, double wysMm,
        int skala, bool obrot, int dpi)
    {
        var wynik = new List<RendererSvg.ArkuszPodkladu>();
        if (_obszar is null) return wynik;
        // This is half the sheet's larger side in terrain metres. Rotated sheets use 0.75, because
        // half the diagonal never exceeds about 0.707 of the larger side. For example, 297 mm at
        // 1:500 gives 148.5 m, so the half-side is 74.25 m, or 111.4 m when rotated.
        double pol = Math.Max(szerMm, wysMm) * skala / 1000.0 * (obrot ? 0.75 : 0.5);
        foreach (var w in _obszar.Robocza.Warstwy.Where(WarstwaCzynna))
            foreach (var f in w.Featury)
            {
                if (f.Raster is not { Length: > 0 } plik || !File.Exists(plik)) continue;
                var pkt = f.ListyPunktow().SelectMany(l => l).ToList();
                if (pkt.Count == 0) continue;
                var z = new Obwiednia(pkt.Min(p => p.X), pkt.Max(p => p.X), pkt.Min(p => p.Y), pkt.Max(p => p.Y));
                // This is a square search window around each sheet centre; a raster overlapping
                // the window of any centre is included.
                if (!srodki.Any(s => z.MinX <= s.X + pol && z.MaxX >= s.X - pol && z.MinY <= s.Y + pol && z.MaxY >= s.Y - pol)) continue;
                // Tiles are cached by exact path and also reused by the map. A reused tile keeps
                // its stored extent, while the sheet gets the current one.
                var kafel = _rastry.FirstOrDefault(k => k.Sciezka == plik);
                if (kafel is null)
                {
                    // The raw file bytes are kept in the tile for the SVG output, alongside the
                    // decoded bitmap.
                    var bajty = File.ReadAllBytes(plik);
                    using var ms = new MemoryStream(bajty);
                    kafel = new KafelRastra { Sciezka = plik, Bajty = bajty, Obraz = new Bitmap(ms), Zakres = z };
                    _rastry.Add(kafel);
                }
                wynik.Add(new RendererSvg.ArkuszPodkladu(kafel.Bajty, z));
            }
        return wynik;
    }

    /// <summary>
    /// Pobiera podkład WMS dla arkuszy wydruku w rozdzielczości wydruku: jeden obraz na arkusz i usługę
    /// (gdy obrót — z zapasem na obrócenie). Usługi: podane albo te z mapy.
    /// </summary>
    public async Task<List<RendererSvg.ArkuszPodkladu>> PobierzWmsDoWydruku(IReadOnlyList<Wspolrzedna> srodki, double szerMm,
        double wysMm, int skala, bool obrot, int dpi, IReadOnlyList<WmsUsluga>? uslugi = null)
    {
        var wynik = new List<RendererSvg.ArkuszPodkladu>();
        // When no services are given, the map's own WMS list is used.
        uslugi ??= _wmsUslugi;
        int epsg = Ustawienia.UkladEPSG;
        // This is terrain metres per paper millimetre, which is 0.5 at 1:500.
        double m = skala / 1000.0;
        double szerM = szerMm * m, wysM = wysMm * m;
        // For a rotated sheet the request is a square whose side is the diagonal, so any rotation
        // stays covered. For example, 210 × 297 m gives a side of about 363.7 m.
        if (obrot) szerM = wysM = Math.Sqrt(szerM * szerM + wysM * wysM);
        // This converts terrain metres back to paper mm, then to inches, then to pixels, clamped
        // to 16–4096. For example, 210 m at 1:1000 and 300 dpi gives 2480 px.
        int px(double metry) => Math.Clamp((int)Math.Round(metry / m / 25.4 * dpi), 16, 4096);
        foreach (var s in srodki)
            foreach (var u in uslugi)
            {
                if (!u.WspieraCRS(epsg)) continue;
                // X is northing and Y is easting. The GetMap box is passed as E, N pairs, while
                // the sheet extent below stays in N, E order.
                double minN = s.X - wysM / 2, maxN = s.X + wysM / 2, minE = s.Y - szerM / 2, maxE = s.Y + szerM / 2;
                var url = u.BudujGetMap(epsg, minE, minN, maxE, maxN, px(szerM), px(wysM));
                if (url is null) continue;
                // Sheets and services are fetched one after another, and a failed or empty
                // download drops only that image.
                var bajty = await WmsKlient.PobierzBajty(url, 60);
                if (bajty is { Length: > 0 }) wynik.Add(new RendererSvg.ArkuszPodkladu(bajty, new Obwiednia(minN, maxN, minE, maxE)));
            }
        return wynik;
    }

    // ------------------------------------------------------------------ arkusz wydruku

    /// <summary>Czy mapa czeka na wskazanie arkusza wydruku.</summary>
    public bool TrybArkuszaWydruku => _narzedzie == Narzedzie.ArkuszWydruku;

    /// <summary>
    /// Zaczyna wskazywanie arkusza wydruku: ramka kadru i pełnej kartki (metry terenu) wędruje za kursorem,
    /// kliknięcie zgłasza <see cref="ArkuszWydrukuGotowy"/>.
    /// </summary>
    public void RozpocznijArkuszWydruku(double kadrSzerM, double kadrWysM, double pelnySzerM, double pelnyWysM, double obrotStopni)
    {
        // These are stored before switching tool, because the tool change repaints the overlay
        // that draws this frame.
        _arkKadrSzerM = kadrSzerM; _arkKadrWysM = kadrWysM;
        _arkPelnySzerM = pelnySzerM; _arkPelnyWysM = pelnyWysM;
        _arkObrot = obrotStopni;
        UstawNarzedzie(Narzedzie.ArkuszWydruku);
    }

    /// <summary>Obraca arkusz o 90° (Tab) albo −90° (Shift+Tab).</summary>
    public void ObrocArkusz(int kierunek)
    {
        if (!TrybArkuszaWydruku) return;
        // Only the sign of kierunek counts, and the double remainder is brought back into [0,
        // 360). For example, 0 − 90 gives −90, which becomes 270. A kierunek of zero still raises
        // the event.
        _arkObrot = ((_arkObrot + 90 * Math.Sign(kierunek)) % 360 + 360) % 360;
        PrzemalujNakladke();
        ArkuszObrotZmieniony?.Invoke(_arkObrot);
    }
}

/// <summary>Co mapa daje oknom z podglądem figur: znaki umowne, katalog mapy, skalę redakcyjną i tło.</summary>
public sealed record MozliwosciMapy(BibliotekaZnakow Znaki, KatalogZnakow Wiazania, KatalogMapy? Katalog,
    int SkalaRedakcyjna, double RozmiarZnakuMm, IBrush Tlo);
