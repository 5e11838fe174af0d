using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Dane mapy: obiekty wczytanych baz przygotowane do rysowania (drzewa wielokątów, linii i punktów),
/// stany zmian, prezentacje graficzne, opisy baz, zestawy referencyjne i indeks figur warstw roboczych.
/// </summary>
public sealed partial class MapView : Panel
{
    DaneReferencyjne? _daneRef;
    readonly Dictionary<Tozsamosc, StanZmiany> _stanyZmian = [];
    /// <summary>Prezentacje graficzne obiektów (etykiety, obrót znaku) wg gml:id obiektu przedstawianego.</summary>
    readonly Dictionary<string, ObiektKartograficzny> _prezentacje = new(StringComparer.Ordinal);
    /// <summary>
    /// Position of each figure within its own layer's list, used to put spatial-index hits back
    /// into layer order. It is rebuilt together with the index.
    /// </summary>
    readonly Dictionary<WorkFeature, int> _kolejnoscFigur = [];
    /// <summary>Rodzaj geometrii i stan zmiany obiektów przygotowanych do rysowania (liczone raz przy budowie).</summary>
    readonly Dictionary<ObiektRys, (RodzajGeom Rodzaj, StanZmiany Stan)> _infoRys = [];
    /// <summary>
    /// Set again by UstawObszar. It stays true until a rebuild actually fits the view, so a fit
    /// deferred for lack of layout is retried on the next rebuild.
    /// </summary>
    bool _pierwszeDane = true;

    /// <summary>Obszar roboczy, którego bazy i warstwy robocze mapa rysuje.</summary>
    public void UstawObszar(ObszarRoboczy obszar)
    {
        _obszar = obszar;
        _pierwszeDane = true;
        Odswiez();
    }

    /// <summary>Dane referencyjne (zestawy rysowane pod treścią).</summary>
    public void UstawReferencyjne(DaneReferencyjne dane)
    {
        _daneRef = dane;
        OdswiezReferencyjne();
    }

    /// <summary>Przebudowuje rysunek wszystkich wczytanych baz.</summary>
    public void Odswiez() => PrzebudujObiekty(null);

    /// <summary>Przebudowuje rysunek bazy <paramref name="b"/> (po jej zmianie); pozostałe bazy biorą obiekty z pamięci.</summary>
    public void Odswiez(Baza b) => PrzebudujObiekty(b);

    /// <summary>
    /// With null every base gets new drawings. Otherwise only the changed base does, and other
    /// bases reuse cached drawings whose object is the very same instance.
    /// </summary>
    private void PrzebudujObiekty(Baza? zmieniona)
    {
        // Taken before the lists are cleared, so a map that was empty and now gets content is also
        // fitted to the view.
        bool bylyPuste = _rysWiel.Count + _rysLin.Count + _rysPkt.Count == 0;
        // The cache is copied before clearing because reuse below looks up the previous drawings.
        var stary = new Dictionary<string, ObiektRys>(_rysCache);
        _rysCache.Clear();
        _obiekty = [];
        _rysWiel.Clear(); _rysLin.Clear(); _rysPkt.Clear(); _rysUsuniete.Clear();
        _stanyZmian.Clear();
        _infoRys.Clear();
        _prezentacje.Clear();
        _znakPG.Clear();
        if (_obszar is not null)
            foreach (var b in _obszar.WczytaneBazy.ToList())
            {
                if (_obszar.Wczytana(b) is not { } wb) continue;
                // States are classified over every object of the graph, inactive versions
                // included, before the active filter.
                foreach (var (t, s) in KlasyfikacjaZmian.Policz(wb.Graf.Obiekty)) _stanyZmian[t] = s;
                bool zPamieci = zmieniona is not null && zmieniona != b;
                var aktywneTozsamosci = new HashSet<Tozsamosc>();
                foreach (var o in wb.Graf.Obiekty)
                {
                    if (!o.Aktywny) continue;
                    aktywneTozsamosci.Add(o.Tozsamosc);
                    _obiekty.Add(o);
                    // Presentation objects are not drawn themselves. They feed labels and sign
                    // angles keyed by the presented object's gml:id, and a later base overwrites
                    // an earlier one with the same id.
                    if (o.NazwaKlasy == "PrezentacjaGraficzna")
                    {
                        var pk = ObiektKartograficzny.Z(o.Element);
                        if (pk.ObiektPrzedstawiany is { Length: > 0 } id)
                        {
                            _prezentacje[id] = pk;
                            // An angle within 1e-12 of zero is not recorded, so an unrotated sign
                            // keeps the default angle.
                            if (Math.Abs(pk.KatRad) > 1e-12) _znakPG[id] = (pk.KatRad, 1);
                        }
                        continue;
                    }
                    // The key joins base and gml:id, so equal gml:ids in two bases do not collide.
                    var klucz = b + "|" + o.GmlId;
                    // Reuse needs reference identity: a modified object arrives as a new instance
                    // and so gets a new drawing.
                    var r = zPamieci && stary.TryGetValue(klucz, out var s) && ReferenceEquals(s.O, o) ? s : new ObiektRys(o, b);
                    _rysCache[klucz] = r;
                    // An object without drawable parts is still cached but never listed for
                    // drawing.
                    if (r.Czesci.Count == 0) continue;
                    DoListy(r).Add(r);
                }
                // usunięte w tej pracy (bez wersji bieżącej) — do pokazania w koszu
                foreach (var o in wb.Graf.Obiekty)
                    if (o.Cykl.KoniecObiekt is not null && !aktywneTozsamosci.Contains(o.Tozsamosc)
                        && o.NazwaKlasy != "PrezentacjaGraficzna")
                    {
                        // Deleted objects are always built anew and are not cached.
                        var r = new ObiektRys(o, b);
                        if (r.Czesci.Count > 0) _rysUsuniete.Add(r);
                    }
            }
        // OrderBy is stable, so objects of the same catalog layer keep their graph order within
        // each draw list.
        foreach (var lista in new[] { _rysWiel, _rysLin, _rysPkt })
        {
            var posort = lista.OrderBy(r => _katWarstw.Indeks(r.O.NazwaKlasy)).ToList();
            lista.Clear();
            lista.AddRange(posort);
        }
        PrzebudujDrzewa();
        // The keys are copied because entries are removed while iterating.
        foreach (var b in _opisyBazy.Keys.ToList())
            if (zmieniona is null || b == zmieniona) _opisyBazy.Remove(b);
        _pokolenieOpisow++;
        // Matching is by gml:id alone, so a selection survives if any base still holds that id.
        if (_wybranyGmlId is not null && !_rysCache.Keys.Any(k => k.EndsWith("|" + _wybranyGmlId, StringComparison.Ordinal)))
            _wybranyGmlId = null;
        // pierwsze dane na pustej mapie — cała treść w widoku
        if ((_pierwszeDane || bylyPuste) && _rysWiel.Count + _rysLin.Count + _rysPkt.Count > 0 && Bounds.Width > 0)
        {
            _pierwszeDane = false;
            DopasujDoWidoku();
        }
        PelnyOdrys();
        WidocznoscZmieniona?.Invoke();
    }

    private List<ObiektRys> DoListy(ObiektRys r) => Info(r).Rodzaj switch
    {
        RodzajGeom.Powierzchniowy => _rysWiel,
        RodzajGeom.Liniowy => _rysLin,
        _ => _rysPkt,
    };

    private void PrzebudujDrzewa()
    {
        _drzewoWiel.Czysc(); _drzewoLin.Czysc(); _drzewoPkt.Czysc();
        foreach (var r in _rysWiel) _drzewoWiel.Dodaj(r);
        foreach (var r in _rysLin) _drzewoLin.Dodaj(r);
        foreach (var r in _rysPkt) _drzewoPkt.Dodaj(r);
    }

    /// <summary>Geometria obiektów o podanych gml:id zmieniła się w miejscu — ich rysunek powstaje na nowo.</summary>
    public void UniewaznijGeometrie(IEnumerable<string> gmlIds)
    {
        // An empty id set returns without any redraw.
        var ids = gmlIds.ToHashSet(StringComparer.Ordinal);
        if (ids.Count == 0) return;
        foreach (var lista in new[] { _rysWiel, _rysLin, _rysPkt })
            for (int i = 0; i < lista.Count; i++)
                if (ids.Contains(lista[i].GmlId))
                {
                    // The drawing is replaced in place, so the object keeps its position and layer
                    // order in the list.
                    var r = new ObiektRys(lista[i].O, lista[i].Baza);
                    // The cache is updated so a later partial rebuild reuses this drawing, not the
                    // stale one.
                    _rysCache[r.Baza + "|" + r.GmlId] = r;
                    lista[i] = r;
                }
        PrzebudujDrzewa();
        // Labels of every base are dropped, since the ids are not tied to one base.
        foreach (var b in _opisyBazy.Keys.ToList()) _opisyBazy.Remove(b);
        _pokolenieOpisow++;
        PelnyOdrys();
    }

    /// <summary>Opisy bazy <paramref name="b"/> powstaną na nowo przy następnym odrysie.</summary>
    public void UniewaznijOpisy(Baza b)
    {
        _opisyBazy.Remove(b);
        _pokolenieOpisow++;
        PelnyOdrys();
    }

    /// <summary>Warstwy robocze zmieniły się: indeks figur powstaje na nowo, mapa się odrysowuje.</summary>
    public void OdswiezDaneWlasne()
    {
        _indeksFigurAktualny = false;
        if (_wybranaFig is { } f && _wybranaFigW is { } w && !w.Featury.Contains(f))
        {
            _wybranaFig = null; _wybranaFigW = null; _aktywnyPkt = -1;
        }
        // Blocked figures no longer in any working layer are dropped; with no area loaded, all of
        // them are.
        _blok.RemoveWhere(x => _obszar is null || !_obszar.Robocza.Warstwy.Any(w2 => w2.Featury.Contains(x)));
        PelnyOdrys();
    }

    /// <summary>Zestawy referencyjne (widoczność, kolor, krycie, lista) zmieniły się.</summary>
    public void OdswiezReferencyjne()
    {
        var zestawy = _daneRef?.Zestawy ?? [];
        // Removal works on a copy of the keys.
        foreach (var z in _rysRef.Keys.Where(z => !zestawy.Contains(z)).ToList()) _rysRef.Remove(z);
        foreach (var z in zestawy)
        {
            // A set that is already drawn is kept as is; only sets new to the list are built.
            if (_rysRef.ContainsKey(z)) continue;
            var rz = new RysunekZestawu { Zestaw = z };
            foreach (var o in z.Obiekty)
            {
                if (o.NazwaKlasy == "PrezentacjaGraficzna") continue;
                var r = new ObiektRys(o, o.Baza) { Warstwa = null };
                if (r.Czesci.Count == 0) continue;
                rz.Obiekty.Add(r);
                rz.Drzewo.Dodaj(r);
            }
            _rysRef[z] = rz;
        }
        if (_wybranyRefZestaw is { } wz && !zestawy.Contains(wz)) OdznaczReferencyjny();
        OdswiezEtykietyReferencyjne();
    }

    /// <summary>Opisy zestawów referencyjnych powstają na nowo (po zmianie ich widoczności albo katalogu).</summary>
    public void OdswiezEtykietyReferencyjne()
    {
        foreach (var rz in _rysRef.Values)
            rz.Opisy = rz.Zestaw.Etykiety ? BudowniczyOpisow.Zbuduj(rz.Obiekty.Select(r => r.O), _katalogMapy) : [];
        _pokolenieOpisow++;
        PelnyOdrys();
    }

    /// <summary>
    /// Opisy bazy: zbudowane z katalogu mapy, a dla obiektów z prezentacją graficzną — jej etykiety
    /// (tekst, punkt i kąt zapisane w danych).
    /// </summary>
    private List<OpisMapy> OpisyBazy(Baza b)
    {
        // Results are cached per base until a rebuild or an invalidation removes them.
        if (_opisyBazy.TryGetValue(b, out var gotowe)) return gotowe;
        var obiekty = _rysWiel.Concat(_rysLin).Concat(_rysPkt).Where(r => r.Baza == b).Select(r => r.O).ToList();
        var p = _katalogMapy?.Opisy ?? _domyslneOpisy;
        var wynik = new List<OpisMapy>();
        // An object with stored labels gets only those, never catalog labels too. If every stored
        // text is empty, it gets no label at all.
        var zPrezentacja = new HashSet<string>(StringComparer.Ordinal);
        foreach (var o in obiekty)
        {
            if (!_prezentacje.TryGetValue(o.GmlId, out var pk) || pk.Etykiety.Count == 0) continue;
            zPrezentacja.Add(o.GmlId);
            var def = BudowniczyOpisow.Dopasuj(_katalogMapy, o);
            foreach (var e in pk.Etykiety)
                if (e.Tekst.Length > 0)
                    wynik.Add(new OpisMapy
                    {
                        GmlIdObiektu = o.GmlId, Klasa = o.NazwaKlasy, Tekst = e.Tekst, Punkt = e.Punkt, KatRad = e.KatRad,
                        WysokoscMm = def?.Prezentacja.TekstMm ?? p.TekstMm,
                    });
        }
        wynik.AddRange(BudowniczyOpisow.Zbuduj(obiekty.Where(o => !zPrezentacja.Contains(o.GmlId)), _katalogMapy));
        _opisyBazy[b] = wynik;
        return wynik;
    }

    /// <summary>Figury czynnych warstw roboczych, których obwiednia przecina prostokąt N od–do, E od–do (w kolejności warstwy).</summary>
    private List<(WarstwaRobocza w, WorkFeature f)> FiguryWProstokacie(double minN, double maxN, double minE, double maxE)
    {
        if (!_indeksFigurAktualny)
        {
            _indeksFigur.Czysc();
            _kolejnoscFigur.Clear();
            if (_obszar is not null)
                foreach (var w in _obszar.Robocza.Warstwy)
                    for (int i = 0; i < w.Featury.Count; i++)
                    {
                        _indeksFigur.Dodaj(w, w.Featury[i]);
                        _kolejnoscFigur[w.Featury[i]] = i;
                    }
            _indeksFigurAktualny = true;
        }
        _qFig.Clear();
        _indeksFigur.Szukaj(minN, maxN, minE, maxE, _qFig);
        // Unknown figures sort as index 0. The returned list is a shared field refilled on each
        // call, so callers must not keep it.
        _qFig.Sort((a, b) => _kolejnoscFigur.GetValueOrDefault(a.f).CompareTo(_kolejnoscFigur.GetValueOrDefault(b.f)));
        return _qFig;
    }

    /// <summary>Czy warstwy robocze są w ogóle rysowane.</summary>
    private bool WarstwyCzynne => _obszar is not null && _obszar.Robocza.Warstwy.Count > 0;

    /// <summary>Czy warstwa robocza jest widoczna: ona sama i przycisk jej grupy.</summary>
    private bool WarstwaCzynna(WarstwaRobocza w) => w.Widoczna && w.Grupa switch
    {
        GrupaWarstwy.DaneWlasne => _daneWlasneWidoczne,
        GrupaWarstwy.DanePomiarowe => _danePomiaroweWidoczne,
        GrupaWarstwy.Projekty => _projektyWidoczne,
        _ => _daneWlasneWidoczne,
    };

    /// <summary>Stan zmiany obiektu w tej pracy.</summary>
    private StanZmiany StanObiektu(ObiektGml o) => _stanyZmian.GetValueOrDefault(o.Tozsamosc);

    /// <summary>Rodzaj geometrii i stan zmiany obiektu do rysowania (z pamięci).</summary>
    private (RodzajGeom Rodzaj, StanZmiany Stan) Info(ObiektRys r)
    {
        // Computed once per drawing instance. A drawing rebuilt in place gets fresh values, and a
        // full rebuild clears them all.
        if (!_infoRys.TryGetValue(r, out var i))
            _infoRys[r] = i = (ParserGeometrii.Rodzaj(r.O.Element), StanObiektu(r.O));
        return i;
    }

    /// <summary>Czy obiekt bazy jest ukryty: wyłączona warstwa katalogu, rodzaj geometrii, filtr treści albo tryb „tylko blok”.</summary>
    private bool ObiektUkryty(ObiektRys r)
    {
        if (_ukryteWarstwy.Contains(r.O.NazwaKlasy)) return true;
        if (!_rysujPunkty && ReferenceEquals(DoListy(r), _rysPkt)) return true;
        if (!_rysujLinie && ReferenceEquals(DoListy(r), _rysLin)) return true;
        if (_tylkoBlok && !_blokGml.Contains(r.GmlId)) return true;
        // The change filter is applied last; the default branch keeps only new or changed objects.
        if (_filtr == FiltrTresci.Wszystko) return false;
        var s = Info(r).Stan;
        return _filtr switch
        {
            FiltrTresci.Nowe => s != StanZmiany.Nowy,
            FiltrTresci.Zmienione => s != StanZmiany.Zmieniony,
            _ => s is not (StanZmiany.Nowy or StanZmiany.Zmieniony),
        };
    }

    /// <summary>Obiekt bazy o podanym gml:id (aktywna wersja).</summary>
    private ObiektRys? RysObiektu(string gmlId)
        => _rysWiel.Concat(_rysLin).Concat(_rysPkt).FirstOrDefault(r => r.GmlId == gmlId);

    /// <summary>Aktywny obiekt GML (wskazany na mapie); null, gdy nic nie wskazano albo wskazano figurę.</summary>
    private ObiektGml? AktywnyObiekt => _wybranyGmlId is { } id ? RysObiektu(id)?.O : null;
}
