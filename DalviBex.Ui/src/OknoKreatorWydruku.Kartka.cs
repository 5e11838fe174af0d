using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Input;
using Avalonia.Layout;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Składa kartę wydruku: na wirtualnej kartce ustawia się mapę, ramkę, etykietę,
/// obraz i strzałkę północy (jak w QGIS Print Layout).
/// </summary>
public sealed partial class OknoKreatorWydruku : Window
{
    // Trafienie w element; ramka bez wypełnienia łapie się tylko za brzeg (przez jej środek sięga się elementów pod spodem)
    private bool Trafia(ElementKompozycji e, Avalonia.Point p)
    {
        // A filled frame, and every other element, is hit anywhere inside, edges included.
        return e is ElementRamki r && r.Wypelnienie == null ? NaBrzegu(e, p) : WSrodku(e, p);
    }

    /// <summary>Kartkę i wszystkie ramki dobudowuje od nowa.</summary>
    private void OdswiezRamki()
    {
        // Kartka: najpierw tło (indeks 0 — jak w konstruktorze), potem ramki
        while (_kartka.Children.Count > 1) _kartka.Children.RemoveAt(1);
        // Nakładka interaktywnej treści mapy trafia prosto za tło kartki i przed ramki
        if (_nakladka != null) _kartka.Children.Add(_nakladka);
        // Labels are rebuilt with the children, so the indices in _podpisy always match the
        // current list.
        _podpisy.Clear();
        // Later elements are added later and so drawn on top; the end of the list is the front.
        for (int i = 0; i < _k.Elementy.Count; i++)
        {
            var e = _k.Elementy[i];
            bool wybrany = i == _wybrany;
            var prostokat = new Rectangle
            {
                Width = Math.Max(1, e.SzerMm * _pxNaMm),
                Height = Math.Max(1, e.WysMm * _pxNaMm),
                Stroke = wybrany ? KolorWybranej : KolorRamki,
                StrokeThickness = wybrany ? 2 : 1,
                StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 4, 3 },
                Fill = Brushes.Transparent,
                IsHitTestVisible = false,
                Opacity = wybrany || e is ElementMapy ? 1.0 : 0.45,
            };
            Canvas.SetLeft(prostokat, e.XMm * _pxNaMm);
            Canvas.SetTop(prostokat, e.YMm * _pxNaMm);
            _kartka.Children.Add(prostokat);
            // Podpis z nazwą elementu (mapa — także ze skalą); tylko dla map i elementu zaznaczonego
            if (e is ElementMapy || wybrany)
            {
                var podpis = new TextBlock
                {
                    Text = e is ElementMapy mapa ? $"{e.Nazwa} · 1:{mapa.Skala}" : e.Nazwa,
                    FontSize = 11, IsHitTestVisible = false,
                    Foreground = wybrany ? KolorWybranej : KolorRamki, Background = TloPodpisu,
                    Padding = new Avalonia.Thickness(3, 0),
                };
                // Podpis mapy leży wewnątrz jej ramki; pozostałe elementy mają podpis nad sobą, a gdy brak miejsca — pod sobą
                double yPodpisu = e is ElementMapy ? e.YMm * _pxNaMm + 2 :
                    e.YMm * _pxNaMm >= 16 ? e.YMm * _pxNaMm - 16 : (e.YMm + e.WysMm) * _pxNaMm + 2;
                Canvas.SetLeft(podpis, e.XMm * _pxNaMm + 2);
                Canvas.SetTop(podpis, yPodpisu);
                _kartka.Children.Add(podpis);
                // Only map labels are recorded; NaPodpisie checks them against the latest drawing.
                if (e is ElementMapy) _podpisy.Add((i, podpis));
            }
            // Uchwyt zmiany rozmiarów w prawym dolnym narożniku zaznaczonego elementu
            if (wybrany)
            {
                var chwyt = new Rectangle { Width = 9, Height = 9, Fill = KolorWybranej, IsHitTestVisible = false,  };
                // -4.5 centres the 9 px handle on the corner.
                Canvas.SetLeft(chwyt, (e.XMm + e.SzerMm) * _pxNaMm - 4.5);
                Canvas.SetTop(chwyt, (e.YMm + e.WysMm) * _pxNaMm - 4.5);
                _kartka.Children.Add(chwyt);
            }
        }
        // Zaznaczona komórka tabeli — przerywana ramka wokół niej
        if (Wybrany() is ElementTabelki tabela && WybranaKomorka() is { } komorka)
        {
            // The edges are placed straight on the sheet, so they are sheet millimetres; a cell
            // spanning Kolumn columns ends at edge Kolumna + Kolumn.
            var gx = tabela.KrawedzieX(); var gy = tabela.KrawedzieY();
            var ramka = new Rectangle
            {
                Width = Math.Max(2, (gx[komorka.Kolumna + komorka.Kolumn] - gx[komorka.Kolumna]) * _pxNaMm - 2),
                Height = Math.Max(2, (gy[komorka.Wiersz + komorka.Wierszy] - gy[komorka.Wiersz]) * _pxNaMm - 2),
                Stroke = KolorWybranej, StrokeThickness = 1.5,
                StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 3, 2 }, IsHitTestVisible = false,
            };
            // odrobina od krawędzi — zostają widoczne linie siatki tabeli
            Canvas.SetLeft(ramka, gx[komorka.Kolumna] * _pxNaMm + 1);
            // Inset by 1 px on each side, hence the width minus 2.
            Canvas.SetTop(ramka, gy[komorka.Wiersz] * _pxNaMm + 1);
            _kartka.Children.Add(ramka);
        }
        // Prowadnice dociągania na czas przesuwania pod kursorem (jak w QGIS)
        foreach (var (pion, mm) in _prowadnice)
        {
            var linia = new Avalonia.Controls.Shapes.Line
            {
                StartPoint = pion ? new Avalonia.Point(mm * _pxNaMm, 0) : new Avalonia.Point(0, mm * _pxNaMm),
                EndPoint = pion
                    ? new Avalonia.Point(mm * _pxNaMm, _k.WysokoscMm * _pxNaMm)
                    : new Avalonia.Point(_k.SzerokoscMm * _pxNaMm, mm * _pxNaMm),
                Stroke = Brushes.DeepPink, StrokeThickness = 1, IsHitTestVisible = false,
            };
            _kartka.Children.Add(linia);
        }
        OdswiezWykaz();   // wykaz u góry listy pokazuje element na samym przodzie
        foreach (var p in _pozycjeElementu) p.IsEnabled = Wybrany() != null;
        _stan.Text = _k.Elementy.Count == 0
            ? "Pusta kartka — menu „Dodaj” kładzie mapę, ramkę, etykietę, obraz, pieczątkę, wykaz zmian gruntowych albo strzałkę północy."
            : "Elementy można przesuwać chwytając za brzeg lub podpis. Narożnikiem można zmieniać rozmiar. " +
              "Przeciąganie wewnątrz zaznaczonej mapy przesuwa jej treść. Kółko zmienia skalę mapy. Ramkę bez tła chwyta się za brzeg. " +
              "Delete usuwa element. Krawędzie dociągają się do innych elementów (Alt — bez dociągania). " +
              "Strzałki przesuwają wybrany element o 0,1 mm, z Shiftem o 1 mm.";
    }

    /// <summary>Pisze wykaz elementów (od przodu kartki) i ustawia w nim zaznaczenie; nic nie robi, gdy nic się nie zmieniło.
    /// Zmiana listy (lub zmiana w trakcie obsługi wykazu) bez <paramref name="teraz"/> idzie postem przez dyspozytor.</summary>
    private void OdswiezWykaz(bool teraz = false)
    {
        var opisy = new List<string>();
        for (int i = _k.Elementy.Count - 1; i >= 0; i--)
        {
            var e = _k.Elementy[i];
            // The kind is appended only when the name does not already start with its first word,
            // e.g. "Mapa 2" of kind "Mapa" stays as is and "Plan" of kind "Mapa" becomes "Plan
            // (mapa)".
            opisy.Add(e.Nazwa == e.Rodzaj || e.Nazwa.StartsWith(e.Rodzaj.Split(' ')[0])
                ? e.Nazwa : $"{e.Nazwa} ({e.Rodzaj.ToLowerInvariant()})");
        }
        // Rows run from the front, so element i shows at row Count-1-i; with 5 elements, _wybrany
        // 1 is row 3. No selection or a stale index gives -1.
        int zaznaczony = _wybrany < 0 || _wybrany >= _k.Elementy.Count ? -1 : _k.Elementy.Count - 1 - _wybrany;
        bool bezZmian = _wykaz.Items.Count == opisy.Count;
        for (int i = 0; bezZmian && i < opisy.Count; i++) bezZmian = Equals(_wykaz.Items[i], opisy[i]);
        if (bezZmian && _wykaz.SelectedIndex == zaznaczony) return;
        // A changed list, or a call made while the list's own event is being handled, is posted to
        // the dispatcher instead of applied now. _wykazZaplanowany folds repeated requests into
        // one post, and the posted call passes teraz = true so it applies itself using the state
        // at that time.
        if (!teraz && (!bezZmian || _wObsludzeWykazu)) { if (_wykazZaplanowany) return; _wykazZaplanowany = true; Avalonia.Threading.Dispatcher.UIThread.Post(() => { _wykazZaplanowany = false; OdswiezWykaz(true); }); return; }
        // While this flag is up, selection changes made here can be told apart from the user's;
        // finally lowers it even if filling throws.
        _wykazUstawiany = true;
        try
        {
            if (!bezZmian)
            {
                // Selection is dropped before the rows are cleared, so it never points at a
                // removed row.
                _wykaz.SelectedIndex = -1;
                _wykaz.Items.Clear();
                foreach (var o in opisy) _wykaz.Items.Add(o);
            }
            _wykaz.SelectedIndex = zaznaczony;
        }
        finally { _wykazUstawiany = false; }
    }

    private Avalonia.Point WMm(PointerEventArgs e) =>
        e.GetPosition(_kartka) is var p ? new Avalonia.Point(p.X / _pxNaMm, p.Y / _pxNaMm) : new Avalonia.Point(0, 0);

    private void KartkaPressed(object sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(_kartka).Properties.IsLeftButtonPressed) return;
        // Focus leaves any edit field, so the arrow keys reach PrzesunStrzalka.
        _kartka.Focus();
        var p = WMm(e);
        _chwyt = Chwyt.Brak;
        // Elementy leżące nad zaznaczonym mają pierwszeństwo
        for (int i = _k.Elementy.Count - 1; i > _wybrany && _wybrany >= 0; i--)
            if (Trafia(_k.Elementy[i], p)) { _wybrany = i; _chwyt = Chwyt.Przesun; break; }
        // For the selected element the resize corner is tested first, then the map interior, then
        // an ordinary hit.
        if (_chwyt == Chwyt.Brak && Wybrany() is { } ten)
        {
            // The corner grab zone is 9 px each way in mm, e.g. 4.5 mm at 2 px/mm, wider than the
            // drawn handle.
            double uchwyt = 9 / _pxNaMm;
            if (Math.Abs(p.X - (ten.XMm + ten.SzerMm)) <= uchwyt && Math.Abs(p.Y - (ten.YMm + ten.WysMm)) <= uchwyt)
                _chwyt = Chwyt.Rozciagnij;
            // Wewnątrz mapy przeciąganie przesuwa jej treść; brzeg i podpis przesuwają samą mapę
            else if (ten is ElementMapy mapa && WSrodku(ten, p))
                _chwyt = NaBrzegu(ten, p) || NaPodpisie(e, _wybrany) ? Chwyt.Przesun : Chwyt.Tresc;
            else if (Trafia(ten, p)) _chwyt = Chwyt.Przesun;
        }
        // Nothing grabbed: the topmost element hit becomes selected, or the selection is cleared.
        if (_chwyt == Chwyt.Brak)
        {
            _wybrany = -1;
            for (int i = _k.Elementy.Count - 1; i >= 0; i--) // najwyższy element ze stosu dostaje się pierwszy
                if (Trafia(_k.Elementy[i], p)) { _wybrany = i; _chwyt = Chwyt.Przesun; break; }
        }
        // Grabbing a table to move it also selects the cell under the cursor.
        if (Wybrany() is ElementTabelki tab && _chwyt == Chwyt.Przesun && tab.KomorkaW(p.X, p.Y) is { } kom)
        {
            // nowe zaznaczenie zaczyna od komórki, którą kursor trafił
            _komW = kom.Wiersz; _komK = kom.Kolumna;
        }
        if (Wybrany() is { })
        {
            _startMm = p;
            // Moves are counted from this rectangle and point, not from the previous event.
            _startProst = (_k.Elementy[_wybrany].XMm, _k.Elementy[_wybrany].YMm, _k.Elementy[_wybrany].SzerMm, _k.Elementy[_wybrany].WysMm);
            if (Wybrany() is ElementMapy m) _startSrodek = (m.SrodekN, m.SrodekE);
            // Capture keeps move events coming when the cursor leaves the sheet.
            e.Pointer.Capture(_kartka);
            if (_chwyt == Chwyt.Tresc && Wybrany() is ElementMapy mapaTresc) ZalozNakladke(mapaTresc);
            else ZdejmijNakladke(true);
        }
        OdswiezRamki();
        PokazWlasciwosci();
    }

    /// <summary>Czy kursor znajduje się nad podpisem mapy o danym indeksie</summary>
    private bool NaPodpisie(PointerEventArgs e, int indeks)
    {
        foreach (var (id, etykieta) in _podpisy)
        {
            if (id != indeks) continue;
            var p = e.GetPosition(etykieta);
            return p.X >= 0 && p.Y >= 0 && p.X <= etykieta.Bounds.Width && p.Y <= etykieta.Bounds.Height;
        }
        return false;
    }

    /// <summary>Kładzie nad mapą gotowy obraz podglądu, przesuwany razem z myszą; bez podglądu
    /// tej mapy nie powstaje nic</summary>
    private void ZalozNakladke(ElementMapy m)
    {
        // The same map already overlaid only needs repositioning, not a new image.
        if (_nakladka != null && _nakladkaMapa == m) { UstawNakladke(); return; }
        ZdejmijNakladke(true);
        // Without a preview bitmap and the frame it was drawn for this map, there is nothing to
        // show and no overlay is made.
        if (_podglad.Source is not Bitmap bmp || !_kadryPodgladu.TryGetValue(m.Id, out var kadr)) return;
        _nakladkaObraz = new Image { Source = bmp, Stretch = Avalonia.Media.Stretch.Fill };
        _nakladkaMapa = m;
        _nakladkaKadr = kadr;
        // Przycięcie do obrysu mapy — nakładka nie wystaje poza nią
        _nakladka = new Avalonia.Controls.Border
        {
            Width = m.SzerMm * _pxNaMm, Height = m.WysMm * _pxNaMm, ClipToBounds = true,
            Background = Brushes.White, IsHitTestVisible = false,
            Child = new Canvas { Children = { _nakladkaObraz! } },
        };
        Canvas.SetLeft(_nakladka, m.XMm * _pxNaMm);
        Canvas.SetTop(_nakladka, m.YMm * _pxNaMm);
        UstawNakladke();
        OdswiezRamki();
    }

    /// <summary>Ustawia obraz nakładki według bieżącego środka i skali mapy względem kadru,
    /// w którym podgląd był narysowany</summary>
    private void UstawNakladke()
    {
        if (_nakladkaObraz == null || _nakladkaMapa == null) return;
        var (skala, srodN, srodE) = _nakladkaKadr;
        // Metres of terrain per millimetre of paper, e.g. 1:500 gives 0.5.
        double mNaMm = skala / 1000d;
        double theta = (_nakladkaMapa.ObrotStopni) * Math.PI / 180;
        double cos = Math.Cos(theta), sin = Math.Sin(theta);
        // przesunięcie środka mapy od kadru podglądu, w milimetrach kartki i z uwzględnieniem obrotu mapy
        double mapDx = -(_nakladkaMapa.SrodekE - srodE) / mNaMm, mapDy = (_nakladkaMapa.SrodekN - srodN) / mNaMm;
        double obrDx = cos * mapDx + sin * mapDy, obrDy = -sin * mapDx + cos * mapDy;
        // powiększenie obrazu względem skali, w której podgląd był narysowany, wokół środka mapy
        double rozmiarProc = (double)skala / Math.Max(1, _nakladkaMapa.Skala);
        double cx = _nakladkaMapa.SzerMm * _pxNaMm / 2, cy = _nakladkaMapa.WysMm * _pxNaMm / 2;
        // The preview bitmap covers the whole sheet, which is why its size follows the sheet size
        // and not the map's.
        _nakladkaObraz.Width = _kartka.Width * rozmiarProc;
        _nakladkaObraz.Height = _kartka.Height * rozmiarProc;
        // The whole-sheet preview is shifted so the map's corner sits at the overlay origin, moved
        // by the rotated centre offset, then scaled about the map centre cx, cy. With factor 1 and
        // no offset, left is -XMm·px.
        Canvas.SetLeft(_nakladkaObraz, cx + rozmiarProc * ((-_nakladkaMapa.XMm + obrDx) * _pxNaMm - cx));
        Canvas.SetTop(_nakladkaObraz, cy + rozmiarProc * ((-_nakladkaMapa.YMm + obrDy) * _pxNaMm - cy));
    }

    /// <summary>Zdejmuje nakładkę; w trakcie przeciągania treści mapy tylko wtedy, gdy <paramref name="wymus"/></summary>
    private void ZdejmijNakladke(bool wymus = false)
    {
        // During a content drag only a forced call removes the overlay; ordinary refreshes leave
        // it in place.
        if (_nakladka == null || (!wymus && _chwyt == Chwyt.Tresc)) return;
        var wlasny = _nakladkaObraz?.Source as Bitmap;   // obraz pokazywany w podglądzie zostaje
        // The overlay normally shares the preview's bitmap, so it is disposed only once the
        // preview shows a different one.
        if (wlasny != null && !ReferenceEquals(wlasny, _podglad.Source)) wlasny.Dispose();
        _nakladka = null; _nakladkaObraz = null; _nakladkaMapa = null;
        OdswiezRamki();
    }

    // Kółko zmienia skalę mapy pod kursorem (najpierw zaznaczonej); punkt pod kursorem zostaje na miejscu
    private void KartkaKolko(object sender, PointerWheelEventArgs e)
    {
        // No zooming in the middle of a drag or on a zero delta.
        if (_chwyt != Chwyt.Brak || Math.Abs(e.Delta.Y) < 1e-6) return;
        var p = WMm(e);
        // The selected map wins if the cursor is over it; otherwise the topmost map under the
        // cursor is taken and becomes selected.
        ElementMapy? m = Wybrany() is ElementMapy zaznaczona && WSrodku(zaznaczona, p) ? zaznaczona : null;
        if (m == null)
            for (int i = _k.Elementy.Count - 1; i >= 0 && m == null; i--)
                if (_k.Elementy[i] is ElementMapy inna && WSrodku(inna, p)) { m = inna; _wybrany = i; }
        if (m == null) return;
        e.Handled = true;
        int stara = Math.Max(1, m.Skala);
        // Krok 15% na ząbek kółka; co najmniej jedna jednostka skali, żeby zmiana zawsze nastąpiła
        int nowa = (int)Math.Round(stara * Math.Pow(1.15, -e.Delta.Y));
        // At small scales rounding can leave the value unchanged, e.g. 3·1.15 = 3.45 rounds to 3,
        // so it is pushed one unit, to 4.
        if (nowa == stara) nowa += e.Delta.Y > 0 ? -1 : 1;
        nowa = Math.Clamp(nowa, 1, 10000000);
        // At the 1 or 10 000 000 limit the clamp can undo the step, and then nothing changes.
        if (nowa == stara) return;
        // punkt pod kursorem zostaje pod kursorem; odległość od środka mapy przeliczona na kierunki świata (z obrotem mapy)
        double dxEkr = p.X - (m.XMm + m.SzerMm / 2), dyEkr = p.Y - (m.YMm + m.WysMm / 2);
        double theta = (m.ObrotStopni) * Math.PI / 180, cos = Math.Cos(theta), sin = Math.Sin(theta);
        double dE = cos * dxEkr - sin * dyEkr, dN = sin * dxEkr + cos * dyEkr;
        // E.g. 1000 to 870 gives 0.13 m per mm; a cursor 10 mm right of centre moves the centre
        // 1.3 m toward it, keeping that point fixed.
        double ile = (stara - nowa) / 1000d;   // różnica metrów świata na 1 mm mapy między starą a nową skalą
        m.SrodekE = Math.Round(m.SrodekE + dE * ile, 2);
        m.SrodekN = Math.Round(m.SrodekN - dN * ile, 2);
        m.Skala = nowa;
        ZalozNakladke(m);   // dotychczasowy podgląd od razu w nowej skali
        Zmieniono(); OdswiezRamki(); PokazWlasciwosci(); ZaplanujPodglad();
    }

    private void KartkaMoved(object sender, PointerEventArgs e)
    {
        if (_chwyt == Chwyt.Brak || Wybrany() is not { } ten) return;
        var p = WMm(e);
        if (_chwyt == Chwyt.Tresc)
            { if (ten is ElementMapy mt) PrzesunTresc(mt, p.X - _startMm.X, p.Y - _startMm.Y); return; }
        // Offsets are whole millimetres counted from the press, so moves and resizes go in 1 mm
        // steps without accumulating rounding; snapping may add a fractional jump.
        var d0 = Math.Round(p.X - _startMm.X);
        var d1 = Math.Round(p.Y - _startMm.Y);
        List<double> celX, celY;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Alt))
            { celX = new List<double>(); celY = new List<double>(); }
        else (celX, celY) = CeleDociagania(ten);
        // E.g. at 2 px/mm the snap range is 4 mm.
        double zasieg = 8.0 / _pxNaMm;   // 8 px ekranu
        _prowadnice.Clear();
        if (_chwyt == Chwyt.Przesun)
        {
            // At least 5 mm of the element stays on the sheet: a 50 mm wide element on a 210 mm
            // sheet keeps x within -45 to 205.
            double x = Math.Clamp(_startProst.x + d0, -_startProst.szer + 5, _k.SzerokoscMm - 5);
            double yy = Math.Clamp(_startProst.y + d1, -_startProst.wys + 5, _k.WysokoscMm - 5);
            // Left edge, centre and right edge are all tried; the smallest jump wins and its
            // target is drawn as a guide.
            if (Dociagnij(new[] { x, x + _startProst.szer / 2, x + _startProst.szer }, celX, zasieg) is { } dociagX)
                { x += dociagX.skok; _prowadnice.Add((true, dociagX.cel)); }
            if (Dociagnij(new[] { yy, yy + _startProst.wys / 2, yy + _startProst.wys }, celY, zasieg) is { } dociagY)
                { yy += dociagY.skok; _prowadnice.Add((false, dociagY.cel)); }
            ten.XMm = x; ten.YMm = yy;
        }
        else
        {
            double minRozmiar = ten is ElementMapy ? 10 : 3;   // najmniejszy rozmiar: mapa 10 mm, pozostałe 3 mm
            // Size is counted from the size at the press, never below the minimum.
            double szer = Math.Max(minRozmiar, _startProst.szer + d0), wys = Math.Max(minRozmiar, _startProst.wys + d1);
            // Dociąganie prawej i dolnej krawędzi, o ile nie zmniejsza elementu poniżej minimum
            if (Dociagnij(new[] { ten.XMm + szer }, celX, zasieg) is { } dociagX && szer + dociagX.skok >= minRozmiar)
                { szer += dociagX.skok; _prowadnice.Add((true, dociagX.cel)); }
            if (Dociagnij(new[] { ten.YMm + wys }, celY, zasieg) is { } dociagY && wys + dociagY.skok >= minRozmiar)
                { wys += dociagY.skok; _prowadnice.Add((false, dociagY.cel)); }
            ten.SzerMm = szer; ten.WysMm = wys;
        }
        OdswiezRamki(); PokazWlasciwosci();
    }

    /// <summary>
    /// Cele dociągania (mm): krawędzie i środek kartki oraz krawędzie i linie środkowe pozostałych elementów</summary>
    private (List<double> x, List<double> y) CeleDociagania(ElementKompozycji ten)
    {
        var xs = new List<double> { 0, _k.SzerokoscMm / 2, _k.SzerokoscMm };
        var ys = new List<double> { 0, _k.WysokoscMm / 2, _k.WysokoscMm };
        foreach (var e in _k.Elementy)
            if (!ReferenceEquals(e, ten))
            {
                xs.Add(e.XMm); xs.Add(e.XMm + e.SzerMm / 2); xs.Add(e.XMm + e.SzerMm);
                ys.Add(e.YMm); ys.Add(e.YMm + e.WysMm / 2); ys.Add(e.YMm + e.WysMm);
            }
        return (xs, ys);
    }

    /// <summary>Najmniejszy skok z pozycji (boki i środek elementu) do najbliższego celu; null — żaden cel nie jest w zasięgu</summary>
    private static (double skok, double cel)? Dociagnij(double[] pozycje, List<double> cele, double zasieg)
    {
        (double skok, double cel)? najlepszy = null;
        foreach (var poz in pozycje)
            foreach (var cel in cele)
            {
                // Strict comparison: on equal jumps the first position and target found are kept.
                double skok = cel - poz;   // > 0 — w prawo lub w dół
                if (Math.Abs(skok) > zasieg) continue;
                if (najlepszy == null || Math.Abs(skok) < Math.Abs(najlepszy.Value.skok))
                    najlepszy = (skok, cel);
            }
        return najlepszy;
    }

    /// <summary>Strzałki przesuwają zaznaczony element po 0,1 mm, z Shiftem po 1 mm</summary>
    private bool PrzesunStrzalka(Key k, KeyModifiers mod)
    {
        if (Wybrany() is not { } ten) return false;
        if (k is not (Key.Left or Key.Right or Key.Up or Key.Down)) return false;
        // Combinations with Ctrl or Alt are left to other handlers.
        if (mod is not (KeyModifiers.None or KeyModifiers.Shift)) return false;
        if (FocusManager?.GetFocusedElement() is TextBox or NumericUpDown or ComboBox or ComboBoxItem
                or ListBox or ListBoxItem or Slider or Menu or MenuItem)
            return false;   // strzałki należą do pola edycji, listy albo menu z fokusem
        double krok = mod == KeyModifiers.Shift ? 1.0 : 0.1;
        switch (k)
        {
            // Rounded to 0.01 mm so repeated 0.1 steps do not pile up binary error.
            case Key.Left: ten.XMm = Math.Round(ten.XMm - krok, 2); break;
            case Key.Right: ten.XMm = Math.Round(ten.XMm + krok, 2); break;
            case Key.Up: ten.YMm = Math.Round(ten.YMm - krok, 2); break;
            case Key.Down: ten.YMm = Math.Round(ten.YMm + krok, 2); break;
        }
        Zmieniono(); OdswiezRamki(); PokazWlasciwosci(); ZaplanujPodglad();
        return true;
    }

    /// <summary>Przesuwa treść mapy za kursorem: środek mapy liczony od środka z chwili naciśnięcia</summary>
    private void PrzesunTresc(ElementMapy ten, double dxMm, double dyMm)
    {
        // ruch kursora przeliczony na kierunki świata z uwzględnieniem obrotu mapy
        double kat = ten.ObrotStopni;
        double theta = kat * Math.PI / 180, cos = Math.Cos(theta), sin = Math.Sin(theta);
        // Screen y grows downward, hence the opposite signs for E and N.
        double dE = cos * dxMm - sin * dyMm, dN = sin * dxMm + cos * dyMm;
        double ile = ten.Skala / 1000d;
        // Content follows the cursor, so the centre moves the other way; at 1:500 a 10 mm drag to
        // the right lowers E by 5 m. It is counted from the centre at the press, so it does not
        // drift.
        ten.SrodekE = Math.Round(_startSrodek.srodE - dE * ile, 2);
        ten.SrodekN = Math.Round(_startSrodek.srodN + dN * ile, 2);
        UstawNakladke();
        PokazWlasciwosci();
    }
}
