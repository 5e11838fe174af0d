/*
 * Draws the map's overlay parts and computes the helper values they use: the empty-map hint, the
 * shared boundary being edited, the continuation of a GML line, the sign-rotation preview, the
 * ghost of a just-deleted object, the print-sheet frame and the custom cursor. Each Rysuj method
 * returns at once when its state field is null or its tool is not active, so they can be called
 * every frame in any order. Coordinates go through Ekran and Swiat. BlokEtykiety and
 * OpisRedagowany return the label block or point description that a move tool is editing, placed
 * at the current cursor or label point.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Części nakładki mapy: podpowiedź pustej mapy, granica w edycji, kontynuacja obiektu, podgląd obrotu znaku,
/// duch obiektu usuniętego, ramka arkusza wydruku oraz kursor własny.
/// </summary>
public sealed partial class MapView : Panel
{
    /// <summary>Czy mapa nie ma niczego do pokazania (ani baz, ani warstw roboczych, ani zestawów).</summary>
    private bool MapaPusta => _obiekty.Count == 0 && !MaDaneWlasne && _rysRef.Count == 0;

    private void RysujPodpowiedzPusta(DrawingContext ctx)
    {
        // Queued at background priority on every call, before the emptiness check, so the start
        // places are set up after this frame whether or not the hint is drawn.
        Dispatcher.UIThread.Post(UstawMiejscaStartowe, DispatcherPriority.Background);
        if (!MapaPusta) return;
        // Anchor is the view's horizontal centre, 60 px above the vertical centre; the icon sits
        // above it and the text lines run downward.
        double sx = Bounds.Width / 2, y = Bounds.Height / 2 - 60;
        if (IkonaPustaPng is { } png)
        {
            // The PNG is scaled to a fixed 64 px height and its width follows the image's aspect
            // ratio; Math.Max(1, …) keeps a zero-height image from dividing by zero.
            double h = 64, w = h * png.Size.Width / Math.Max(1, png.Size.Height);
            ctx.DrawImage(png, new Rect(sx - w / 2, y - h, w, h));
        }
        else if (IkonaPusta is { } znak)
            RysujZnak(ctx, znak, new Point(sx, y - 32), 64 / Math.Max(znak.CellW, znak.CellH), 0, 0.05, Brushes.Gray);
        var pedzel = new SolidColorBrush(Color.FromArgb(200, 90, 90, 90));
        // Three lines in falling font sizes; each is centred in a box at least 100 px wide and
        // stacked 10 px below the previous one.
        foreach (var (tekst, rozmiar) in new[] { (PodpowiedzPusta, 15.0), (PodpowiedzProjekt, 12.0), (PodpowiedzSkroty, 11.0) })
        {
            if (string.IsNullOrWhiteSpace(tekst)) continue;
            var ft = new FormattedText(tekst, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, rozmiar, pedzel)
                { TextAlignment = TextAlignment.Center, MaxTextWidth = Math.Max(100, Bounds.Width - 40) };
            ctx.DrawText(ft, new Point(sx - ft.MaxTextWidth / 2, y + 8));
            y += ft.Height + 10;
        }
    }

    /// <summary>Granica wspólna w edycji: łańcuch punktów, punkt bieżący wyróżniony.</summary>
    private void RysujGranice(DrawingContext ctx)
    {
        if (_granica is null) return;
        // A chain being built (_lancuch) takes precedence over the stored boundary points.
        var punkty = _lancuch ?? _granica.Punkty;
        var pen = new Pen(Brushes.DarkOrange, 3);
        for (int i = 1; i < punkty.Count; i++) ctx.DrawLine(pen, Ekran(punkty[i - 1].Punkt), Ekran(punkty[i].Punkt));
        for (int i = 0; i < punkty.Count; i++)
        {
            var p = Ekran(punkty[i].Punkt);
            ctx.DrawRectangle(i == _pktGranicy ? Brushes.DarkOrange : Brushes.White, new Pen(Brushes.DarkOrange, 1.5),
                new Rect(p.X - 4, p.Y - 4, 8, 8));
        }
        // The bounds check keeps a stale point index from throwing when the chain is shorter than
        // the last selection.
        if (_narzedzie == Narzedzie.GranicaPrzesun && _pktGranicy >= 0 && _pktGranicy < punkty.Count)
            ctx.DrawLine(GumkaPen, Ekran(punkty[_pktGranicy].Punkt), _kursorEkran);
    }

    /// <summary>Kontynuacja obiektu GML: nowe wierzchołki od końca linii i gumka do kursora.</summary>
    private void RysujKontynuacje(DrawingContext ctx)
    {
        if (_kontGml is null) return;
        // Starts from the last coordinate of the existing element, so new vertices read as an
        // extension of the line's end; an element with no coordinates yields the default
        // coordinate.
        var koniec = ParserGeometrii.Wspolrzedne(_kontGml.Element).LastOrDefault();
        var p = Ekran(koniec);
        foreach (var w in _kontNowe)
        {
            var q = Ekran(w);
            ctx.DrawLine(GumkaPen, p, q);
            ctx.DrawEllipse(KaskadaBrush, null, q, 3, 3);
            p = q;
        }
        ctx.DrawLine(GumkaPen, p, _kursorEkran);
    }

    /// <summary>Podgląd obrotu znaku: znak w nowym kierunku i ramię do kursora.</summary>
    private void RysujPodgladObrotu(DrawingContext ctx)
    {
        if (_narzedzie != Narzedzie.ObrocZnak || _obrObiekt is null) return;
        var s = Ekran(_obrPunkt);
        ctx.DrawLine(GumkaPen, s, _kursorEkran);
        if (_obrZnak is { } znak)
        {
            // The sign's screen size is its cell size in metres times the scale, with a 12 px
            // floor so the preview stays visible when zoomed out.
            double px = Math.Max(_obrKomorkaM * _scale, 12);
            RysujZnak(ctx, znak, s, px / Math.Max(znak.CellW, znak.CellH), _obrKat, 0.1, AktywnyBrush);
        }
        else ctx.DrawLine(new Pen(AktywnyBrush, 2), s, new Point(s.X + 20 * Math.Cos(-_obrKat), s.Y + 20 * Math.Sin(-_obrKat)));
        var ft = new FormattedText(FormatKat(_obrKat), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, 12, AktywnyBrush);
        ctx.DrawText(ft, new Point(_kursorEkran.X + 12, _kursorEkran.Y - 20));
    }

    /// <summary>Duch obiektu właśnie usuniętego — gruba czerwona kreska pod nakładką, z opisem.</summary>
    private void RysujDuchaUsunietego(DrawingContext ctx)
    {
        if (_duchUsunietego is not { } duch) return;
        // Drawn at 35% opacity so the ghost stays under the content without hiding it.
        using (ctx.PushOpacity(0.35))
            foreach (var cz in duch)
                if (cz.Count == 1) ctx.DrawEllipse(null, DuchUsunietegoPunktPen, Ekran(cz[0]), 6, 6);
                else ctx.DrawGeometry(null, DuchUsunietegoPen, GeoZ(cz, false));
        // The caption is placed beside the first vertex of the first part; nothing is written when
        // there is no caption or no vertex.
        if (_duchUsunietegoOpis is { Length: > 0 } opis && duch.FirstOrDefault()?.FirstOrDefault() is { } w)
        {
            var ft = new FormattedText(opis, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, 12, CzerwienUsunietego);
            var p = Ekran(w);
            ctx.DrawText(ft, new Point(p.X + 8, p.Y - ft.Height - 4));
        }
    }

    /// <summary>Ramka arkusza wydruku o wymiarach terenu <paramref name="szerM"/>×<paramref name="wysM"/> wokół kursora.</summary>
    private void RysujRamke(double szerM, double wysM, IPen pen)
    {
        // Uses the overlay context stored for this frame; non-positive sizes draw nothing.
        if (_ctxNakladki is not { } ctx || szerM <= 0 || wysM <= 0) return;
        double w = szerM * _scale, h = wysM * _scale;
        ctx.DrawRectangle(null, pen, new Rect(_kursorEkran.X - w / 2, _kursorEkran.Y - h / 2, w, h));
    }

    /// <summary>Kursor własny: widoczny nad mapą, gdy tryb go używa, przesunięty do położenia myszy.</summary>
    private void OdswiezKursorWlasny()
    {
        bool widac = KursorWlasnyAktywny && _myszKrzyz is not null;
        _kursorWarstwa.IsVisible = widac;
        if (_myszKrzyz is { } m) PrzesunKursorWlasny(m);
        // The cursor layer is redrawn only when the cursor kind changes, while a full-screen
        // crosshair needs the overlay redrawn on every mouse move.
        if (RodzajKursora != _kursorNarysowany)
        {
            _kursorNarysowany = RodzajKursora;
            _kursorWarstwa.InvalidateVisual();
        }
        if (PelnyKrzyzAktywny) _nakladka.InvalidateVisual();
    }

    // ------------------------------------------------------------------ etykiety i opisy w przesuwaniu

    /// <summary>Blok tekstu przesuwanej etykiety w jej bieżącym punkcie i kącie; null, gdy nie ma tekstu.</summary>
    private BlokTekstu? BlokEtykiety()
    {
        if (_etykObiekt is not { } o) return null;
        // A label's own non-empty text wins; otherwise the current entry of the label list is used
        // when its index is in range.
        string tekst = _etykieta?.Tekst is { Length: > 0 } t ? t
            : _etykLista.Count > 0 && _etykIdx < _etykLista.Count ? _etykLista[_etykIdx].Opis : "";
        if (tekst.Length == 0) return null;
        // The cache key mixes the description generation with the angle's hash, so a new angle, a
        // new generation, new text or a moved point rebuilds the block.
        var klucz = (_pokolenieOpisow ^ _etykKat.GetHashCode(), tekst, _etykPunkt);
        if (_blokEtykCache is { } c && c.Item1 == klucz.Item1 && c.Item2 == tekst && c.Item3 == _etykPunkt) return c.Item4;
        double mm = BudowniczyOpisow.Dopasuj(_katalogMapy, o)?.Prezentacja.TekstMm ?? (_katalogMapy?.Opisy ?? _domyslneOpisy).TekstMm;
        double hM = StandardMapy.WymiarMm(mm, _skalaRedakcyjna) * StandardMapy.MmNaMetry(_skalaRedakcyjna);
        double px = Math.Max(hM * _scale, 4);
        var ft = new FormattedText(tekst, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default,
            StandardMapy.StopienPisma(px), Brushes.Black);
        // Pixel sizes are turned into metres through hM/px rather than 1/_scale, so the block
        // keeps its size on the ground even when px is held at the 4 px floor; e.g. hM = 2 m and
        // px = 8 with a 40 px wide text give a 10 m wide block.
        var blok = new BlokTekstu(_etykPunkt, ft.Width / px * hM, ft.Height / px * hM, _etykKat);
        _blokEtykCache = (klucz.Item1, tekst, _etykPunkt, blok);
        _blokNajlepszy = blok;
        return blok;
    }

    private static Wspolrzedna[] NaroznikiBloku(BlokTekstu b) => b.Narozniki();

    /// <summary>Opis punktu przesuwany narzędziem opisu figury, w położeniu przy kursorze; null — opis jednoczęściowy.</summary>
    private OpisPunktu? OpisRedagowany()
    {
        if (_opisRola is not { } rola || _opisFig is not { } f || f.Punkty.Count == 0) return null;
        var o = OpisyPunktu.Dla(f).FirstOrDefault(x => x.Rola == rola);
        if (o is null) return null;
        var k = Swiat(_kursorEkran);
        // The offset is measured from the figure's first point to the cursor in world coordinates.
        return o with { Przesuniecie = new Wspolrzedna(k.X - f.Punkty[0].X, k.Y - f.Punkty[0].Y) };
    }
}
