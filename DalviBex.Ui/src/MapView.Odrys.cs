/*
 * Draws the map by burning the object layer into an off-screen bitmap with a margin round the
 * view, then shows that bitmap and draws tool previews on a separate overlay above it. While the
 * view pans or zooms, the burn is not redone: MacierzWarstwy gives a matrix from the anchor state
 * (_ancPanX, _ancPanY, _ancScale) to the live view, and that matrix is set as the layer's
 * RenderTransform. PelnyOdrys resets the anchor to the live view and marks the buffer stale, so
 * the next RysujZBufora burns again. The rest timer, tuned from each burn's duration, leads to
 * DomknijOdswiezenie, which re-burns only if something changed.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// A minimal map component: a plane with pan and zoom, burning the working layer
/// into a bitmap.
/// </summary>
public sealed partial class MapView : Panel
{
    // ------------------------------------------------------------------ kresowanie

    // The overlay pane: the tracking cross, rubber bands and previews are drawn here,
    // above the burned object layer, so redrawing them does not re-burn the map.
    private void RenderNakladka(DrawingContext ctx)
    {
        if (_panning) return; // nothing is drawn over the map while panning

        // The tracking cross. Snapped to the pixel centre, so a 1 px pen covers a
        // single row and column of pixels.
        if (PelnyKrzyzAktywny && _myszKrzyz is { } km)
        {
            double x = Math.Floor(km.X) + 0.5, y = Math.Floor(km.Y) + 0.5;
            ctx.DrawLine(PelnyKrzyzPen, new Point(0, y), new Point(Bounds.Width, y));
            ctx.DrawLine(PelnyKrzyzPen, new Point(x, 0), new Point(x, Bounds.Height));
        }

        // These helpers draw in this order, so anything drawn later covers what was drawn earlier
        // where the two overlap.
        RysujPodpowiedzPusta(ctx);
        RysujEtykieteNmt(ctx);
        RysujGranice(ctx);
        RysujKontynuacje(ctx);
        RysujPodgladEtykiety(ctx);
        RysujPodgladOpisuFigury(ctx);
        RysujPodgladObrotu(ctx);
        // Measurement rubber band: the picked points, then a leg to the cursor.
        if (CzyPomiar(_narzedzie) && _pktPomiar.Count >= 1)
        {
            // Points picked for a construction use the construction pen and the perpendicular
            // brush. All other measurements use the default rubber pen and the cascade brush.
            bool wk = WskazywanieDoKonstrukcji(_narzedzie);
            var pen = wk ? GumkaKonstrukcjiPen : GumkaPen;
            var brush = wk ? ProstopadlaBrush : KaskadaBrush;
            // p walks along the picked points: each pass draws the leg from the previous point to
            // the current one, and p ends on the last point, from which the leg to the cursor is
            // drawn. With one point, only its dot and the cursor leg appear.
            var p = Ekran(_pktPomiar[0].Punkt);
            ctx.DrawEllipse(brush, null, p, 3, 3);
            for (int i = 1; i < _pktPomiar.Count; i++)
            {
                var q = Ekran(_pktPomiar[i].Punkt);
                ctx.DrawLine(pen, p, q);
                ctx.DrawEllipse(brush, null, q, 3, 3);
                p = q;
            }
            ctx.DrawLine(pen, p, _kursorEkran);
        }
        // The start is kept in world coordinates and converted on every frame, so the band stays
        // on the point while the view pans or zooms.
        if (_narzedzie == Narzedzie.PrzesunPunkt && (_przesuwany is not null || _przesuwanaWsp is not null))
        {
            var o = Ekran(_przesuwanyStart);
            ctx.DrawLine(GumkaPen, o, _kursorEkran);
            ctx.DrawEllipse(KaskadaBrush, null, o, 4, 4);
        }
        if (_narzedzie == Narzedzie.PrzesunAktywnyPunkt && AktywnyPunkt is { } ap)
        {
            var o = Ekran(ap);
            ctx.DrawLine(GumkaPen, o, _kursorEkran);
            ctx.DrawEllipse(KaskadaBrush, null, o, 4, 4);
        }
        // Previews the two edges the insertion would create: from the active point to the cursor,
        // and from the cursor to the next vertex when there is one.
        if (_narzedzie == Narzedzie.WstawPunktWObiekt
            && AktywnyPunkt is { } aktywny)
        {
            ctx.DrawLine(GumkaPen, Ekran(aktywny), _kursorEkran);
            if (NastepnyWierzcholek() is { } nastepny)
                ctx.DrawLine(GumkaPen, _kursorEkran, Ekran(nastepny));
        }

        // Two passes: the underlay of every ring first, then the pen of every ring. This way one
        // ring's underlay never hides another ring's line. Vertices are drawn as markers filled
        // with the background brush.
        if (_dawnyObrys is { } old)
        {
            var duchPodklad = DuchPodklad();
            var duchPioro = DuchPioro();
            var duchPunkt = DuchPioroPunktu();
            foreach (var ring in old)
                for (int i = 0; i + 1 < ring.Count; i++)
                    ctx.DrawLine(duchPodklad, Ekran(ring[i]), Ekran(ring[i + 1]));
            foreach (var ring in old)
            {
                for (int i = 0; i + 1 < ring.Count; i++)
                    ctx.DrawLine(duchPioro, Ekran(ring[i]), Ekran(ring[i + 1]));
                foreach (var p in ring)
                    ctx.DrawEllipse(TloBrush, duchPunkt, Ekran(p), 4, 4);
            }
        }

        RysujDuchaUsunietego(ctx);

        if (_narzedzie == Narzedzie.PodzialObszaru && AktywnyPunkt is { } start)
        {
            var p = Ekran(start);
            ctx.DrawLine(GumkaPen, p, _kursorEkran);
            ctx.DrawEllipse(KaskadaBrush, null, p, 4, 4);
        }

        // Drop-on-line: perpendicular foot and offset dimension.
        if (_narzedzie == Narzedzie.PrzesunietyPrzezPunkt
            && WierzcholkiAktywnego() is { Count: >= 2 } pws)
        {
            // The figure counts as closed when any sketch entry in _rysWiel sits on the selected
            // layer. Its first vertex is then appended unless the ends already lie within 0.0005,
            // so the offset is computed round the whole ring.
            var lamana = pws.Select(x => x.Punkt).ToList();
            bool zamkn = _rysWiel.FirstOrDefault(c => c.Warstwa == _wybranaFigW) != null;
            if (zamkn && !lamana[0].Blisko(lamana[^1], 0.0005)) lamana.Add(lamana[0]);
            var kw = Swiat(_kursorEkran);
            // The offset is signed, so its side of the line is kept for Odsun; the label shows
            // only its magnitude. When the offset is practically zero, no parallel line is drawn.
            double odsun = DalviBex.Rdzen.ObiektPrzesuniety.PrzesuniecieDo(lamana, kw);
            if (Math.Abs(odsun) > 1e-6)
            {
                var rownolegla = DalviBex.Rdzen.ObiektPrzesuniety.Odsun(lamana, odsun, out _);
                for (int i = 0; i + 1 < rownolegla.Count; i++)
                    ctx.DrawLine(GumkaPen, Ekran(rownolegla[i]), Ekran(rownolegla[i + 1]));
            }
            // The foot of the perpendicular is the point on the polyline nearest to the cursor's
            // world position.
            var odn = NajblizszeNaLamanej(lamana, kw);
            var ep = Ekran(odn);
            ctx.DrawLine(ProstopadlaPen, ep, _kursorEkran);
            ctx.DrawEllipse(Brushes.White, new Pen(ProstopadlaBrush, 1.6), ep, 3.5, 3.5);
            var etykieta = new FormattedText($"{Math.Abs(odsun):0.000} m", CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, Typeface.Default, 12, ProstopadlaBrush);
            // The box sits 12 px right of the cursor and 28 px above it. The text gets 4 px of
            // padding on each side horizontally and 2 px top and bottom, which matches the offset
            // used in DrawText.
            var ram = new Rect(_kursorEkran.X + 12, _kursorEkran.Y - 28, etykieta.Width + 8, etykieta.Height + 4);
            ctx.DrawRectangle(new SolidColorBrush(Color.FromArgb(230, 255, 255, 255)),
                new Pen(ProstopadlaBrush, 1), ram, 3, 3);
            ctx.DrawText(etykieta, new Point(ram.X + 4, ram.Y + 2));
        }

        if (_narzedzie == Narzedzie.Domiary)
        {
            // Nothing is drawn until both points exist. After that, the fixed leg P1–P2 is drawn
            // and a band runs from P2 to the cursor.
            if (_domiarP1 is not null) { if (_domiarP2 is not null) {
                var p1 = Ekran(_domiarP1.Value); 
                var p2 = Ekran(_domiarP2.Value);
                ctx.DrawLine(GumkaPen, p1, p2);
                ctx.DrawEllipse(KaskadaBrush, null, p1, 3, 3);
                ctx.DrawEllipse(KaskadaBrush, null, p2, 3, 3);
                ctx.DrawLine(GumkaPen, p2, _kursorEkran); }}
        }
        if (_narzedzie == Narzedzie.PomiarBiegunowy)
        {
            if (_biegP1 is not null) { if (_biegP2 is not null) {
                var p1 = Ekran(_biegP1.Value); 
                var p2 = Ekran(_biegP2.Value);
                ctx.DrawLine(GumkaPen, p1, p2);
                ctx.DrawEllipse(KaskadaBrush, null, p1, 3, 3);
                ctx.DrawEllipse(KaskadaBrush, null, p2, 3, 3);
                ctx.DrawLine(GumkaPen, p2, _kursorEkran); }}
        }
        // Completed parts and collected rings are drawn for line and polygon sketches, but not for
        // the enclave tool.
        if (NarzedzieSzkicu is Narzedzie.RysujLinie or Narzedzie.RysujPoligon)
        {
            // Completed parts of the sketch; a polygon part also gets its closing edge.
            foreach (var inner in _rysCzesci)
                foreach (var part in inner)
                {
                    for (int i = 1; i < part.Count; i++)
                        ctx.DrawLine(GumkaPen, Ekran(part[i - 1]), Ekran(part[i]));
                    if (NarzedzieSzkicu == Narzedzie.RysujPoligon && part.Count >= 3)
                        ctx.DrawLine(GumkaPen, Ekran(part[^1]), Ekran(part[0]));
                    foreach (var p in part)
                        ctx.DrawEllipse(KaskadaBrush, null, Ekran(p), 2.5, 2.5);
                }
            // Rings collected so far, each drawn closed.
            foreach (var collected in _rysPierscienie)
            {
                for (int i = 1; i < collected.Count; i++)
                    ctx.DrawLine(GumkaPen, Ekran(collected[i - 1]), Ekran(collected[i]));
                if (collected.Count >= 3)
                    ctx.DrawLine(GumkaPen, Ekran(collected[^1]), Ekran(collected[0]));
                foreach (var p in collected)
                    ctx.DrawEllipse(KaskadaBrush, null, Ekran(p), 2.5, 2.5);
            }
        }
        // Base line of the offset measurement.
        if (_bazaDomiaru is { } baza)
        {
            var dg = Ekran(baza.P1); var dm = Ekran(baza.P2);
            ctx.DrawLine(GumkaKonstrukcjiPen, dg, dm);
            ctx.DrawEllipse(ProstopadlaBrush, null, dg, 4, 4);
            ctx.DrawEllipse(null, new Pen(ProstopadlaBrush, 1.5), dm, 4, 4);
        }
        // At least one vertex is needed. The pattern `is … or … or …` binds tighter than &&, so
        // the count check applies to all three tools.
        if (_rysWierz.Count > 0
            && NarzedzieSzkicu is Narzedzie.RysujLinie or Narzedzie.RysujPoligon or Narzedzie.RysujEnklawe)
        {
            // Sketched legs.
            for (int i = 1; i < _rysWierz.Count; i++)
                ctx.DrawLine(GumkaPen, Ekran(_rysWierz[i - 1]), Ekran(_rysWierz[i]));
            // While _wycieczka is set, no rubber band follows the cursor. Only the closing edge of
            // a polygon or enclave with three or more vertices is drawn.
            if (_wycieczka is not null)
            {
                if ((NarzedzieSzkicu == Narzedzie.RysujPoligon
                     || NarzedzieSzkicu == Narzedzie.RysujEnklawe) && _rysWierz.Count >= 3)
                    ctx.DrawLine(GumkaPen, Ekran(_rysWierz[^1]), Ekran(_rysWierz[0]));
            }
            else
            {
                var last = _rysWierz[^1];
                var rubber = Ekran(last);
                var cursorScreen = _kursorEkran;
                // Ortho hint: a guide to the snapped rubber end.
                if (_ortogonalnie && _rysWierz.Count >= 2)
                {
                    // The rubber end jumps to the point Ortogonalnie snaps the cursor to, and a
                    // thin guide joins the real cursor to that point. This needs two vertices, the
                    // last leg being the reference.
                    var snap2 = Ortogonalnie(Swiat(_kursorEkran));
                    cursorScreen = Ekran(snap2);
                    ctx.DrawLine(PomocniczyPen, _kursorEkran, cursorScreen);
                }
                ctx.DrawLine(GumkaPen, rubber, cursorScreen);
                // A polygon being drawn closes against its first corner.
                if ((_narzedzie == Narzedzie.RysujPoligon || _narzedzie == Narzedzie.RysujEnklawe)
                    && _rysWierz.Count >= 2)
                    ctx.DrawLine(GumkaPen, cursorScreen, Ekran(_rysWierz[0]));
            }
            foreach (var p in _rysWierz)
                ctx.DrawEllipse(KaskadaBrush, null, Ekran(p), 3, 3);
        }
        // Directional polyline: its legs and a rubber band to the cursor.
        if (_narzedzie == Narzedzie.RysujPolilinieKierunkowa)
        {
            // The directional polyline keeps its own vertex list, _kierWierz. With an empty list
            // only nothing is drawn.
            for (int i = 1; i < _kierWierz.Count; i++)
                ctx.DrawLine(GumkaPen, Ekran(_kierWierz[i - 1]), Ekran(_kierWierz[i]));
            if (_kierWierz.Count > 0)
                ctx.DrawLine(GumkaPen, Ekran(_kierWierz[^1]), _kursorEkran);
            foreach (var p in _kierWierz)
                ctx.DrawEllipse(KaskadaBrush, null, Ekran(p), 3, 3);
        }
        // Multipoint sketches show only their points, with no legs between them.
        if (NarzedzieSzkicu == Narzedzie.RysujMultipunkt && _rysWierz.Count > 0)
        {
            foreach (var p in _rysWierz)
                ctx.DrawEllipse(KaskadaBrush, null, Ekran(p), 3.5, 3.5);
        }

        // Editing a feature's point: a band from where the edit started to the cursor, and a
        // marker at the cursor.
        if (_narzedzie == Narzedzie.PrzesunPunkt && _edytFeat is not null)
        {
            ctx.DrawLine(GumkaPen, Ekran(_edytStart), _kursorEkran);
            ctx.DrawEllipse(AktywnyBrush, null, _kursorEkran, 4, 4);
        }

        // Rectangle rubber band from the press.
        if (_prostokat)
        {
            // The rectangle is normalised from its two corners, so a drag in any direction gives a
            // non-negative size. For example, start (100,50) and end (40,80) give position (40,50)
            // and size 60×30.
            var r = new Rect(
                new Point(Math.Min(_prostStart.X, _prostEnd.X), Math.Min(_prostStart.Y, _prostEnd.Y)),
                new Size(Math.Abs(_prostEnd.X - _prostStart.X), Math.Abs(_prostEnd.Y - _prostStart.Y)));
            ctx.DrawRectangle(null, GumkaPen, r);
        }

        // The sheet rotates about the cursor: move the cursor to the origin, rotate by _arkObrot
        // degrees, then move it back. Below 1e-9 degrees no transform is pushed. The using keeps
        // the transform for both frames, the full sheet first and then the crop.
        if (_narzedzie == Narzedzie.ArkuszWydruku && _scale > 0)
        {
            using var obrot = Math.Abs(_arkObrot) < 1e-9
                ? default
                : ctx.PushTransform(Matrix.CreateTranslation(-_kursorEkran.X, -_kursorEkran.Y)
                    * Matrix.CreateRotation(_arkObrot * Math.PI / 180.0)
                    * Matrix.CreateTranslation(_kursorEkran.X, _kursorEkran.Y));
            RysujRamke(_arkPelnySzerM, _arkPelnyWysM, ArkuszPen);
            RysujRamke(_arkKadrSzerM, _arkKadrWysM, GumkaPen);
        }

        // Ghost of the moved features: a link from the reference point to the cursor
        // and the contours shifted along with it.
        if (_narzedzie == Narzedzie.PrzesunFigure && _przesunOdniesienie is { } ref3
            && _przesuwaneFig.Count > 0)
        {
            var rs = Ekran(ref3);
            ctx.DrawLine(GumkaPen, rs, _kursorEkran);
            // The shift is measured in screen pixels, from the reference point to the cursor, and
            // added to each vertex's screen position. Pan and zoom are uniform, so the result
            // matches moving the features in the world.
            double ddx = _kursorEkran.X - rs.X, ddy = _kursorEkran.Y - rs.Y;
            foreach (var f in _przesuwaneFig)
                foreach (var c in f.Czlony())
                {
                    // A one-point member has no edge, so it is drawn as a circle. Only surface
                    // types with three or more points get their closing edge.
                    if (c.Count == 1)
                    {
                        var p = Ekran(c[0]);
                        ctx.DrawEllipse(null, GumkaPen, new Point(p.X + ddx, p.Y + ddy), 4, 4);
                        continue;
                    }
                    for (int i = 1; i < c.Count; i++)
                    {
                        var a = Ekran(c[i - 1]); var b = Ekran(c[i]);
                        ctx.DrawLine(GumkaPen, new Point(a.X + ddx, a.Y + ddy), new Point(b.X + ddx, b.Y + ddy));
                    }
                    if (f.TypPowierzchniowy && c.Count >= 3)
                    {
                        var a = Ekran(c[^1]); var b = Ekran(c[0]);
                        ctx.DrawLine(GumkaPen, new Point(a.X + ddx, a.Y + ddy), new Point(b.X + ddx, b.Y + ddy));
                    }
                }
        }

        // Rubber bands anchored at the first press.
        if (_zoomP1 is { } zp)
        {
            // _zoomP1 is already a screen point, so it is used without Ekran. What the band looks
            // like depends on the tool.
            if (_narzedzie == Narzedzie.PanWektor)
                ctx.DrawLine(GumkaPen, zp, _kursorEkran);
            else if (_narzedzie == Narzedzie.WstawRaster)
            {
                // The raster rectangle comes from ProstokatRastra. When a preview image exists, it
                // is drawn into that rectangle at 55% opacity.
                var r = ProstokatRastra(zp, _kursorEkran, false);
                ctx.DrawRectangle(null, GumkaPen, r);
                if (_rasterPodglad is { } prev)
                {
                    using var podglad = ctx.PushOpacity(0.55);
                    ctx.DrawImage(prev, r);
                }
            }
            else if (_narzedzie is Narzedzie.ObwiedzProstakt or Narzedzie.ObwiedzOkrag
                                or Narzedzie.ObwiedzElipsa or Narzedzie.BlokProstokat)
            {
                var r = new Rect(
                    new Point(Math.Min(zp.X, _kursorEkran.X), Math.Min(zp.Y, _kursorEkran.Y)),
                    new Size(Math.Abs(_kursorEkran.X - zp.X), Math.Abs(_kursorEkran.Y - zp.Y)));
                ctx.DrawRectangle(null, GumkaPen, r);
            }
        }
    }

    /// <summary>
    /// Marks the burn stale and asks the layer to repaint, without moving the anchor. The live
    /// RenderTransform therefore stays as it is.
    /// </summary>
    private void OdswiezWarstwe() { _buforAktualny = false; _warstwa.InvalidateVisual(); }

    /// <summary>
    /// The bitmap is the view plus a margin on every side, at device scale. For example, width 800,
    /// margin 80 and scaling 1.5 give ceil((800+160)·1.5) = 1440 px, with a minimum of 1. It is
    /// created at 96 dpi and drawn at −margin in view units, so one bitmap pixel maps to one device
    /// pixel.
    /// </summary>
    private void RysujZBufora(DrawingContext ctx)
    {
        if (Bounds.Width < 1 || Bounds.Height < 1) return;
        double dpi = (VisualRoot as TopLevel)?.RenderScaling ?? 1.0;
        double zapX = ZapasBuforaX, zapY = ZapasBuforaY;
        var rozmiar = new PixelSize(
            Math.Max(1, (int)Math.Ceiling((Bounds.Width + 2 * zapX) * dpi)),
            Math.Max(1, (int)Math.Ceiling((Bounds.Height + 2 * zapY) * dpi)));
        // A change in size, whether from resizing, a new scaling or a new margin fraction,
        // replaces the bitmap and forces a burn.
        if (_bufor is null || _bufor.PixelSize != rozmiar)
        {
            _bufor?.Dispose();
            _bufor = new RenderTargetBitmap(rozmiar, new Vector(96, 96));
            _buforAktualny = false;
        }
        if (!_buforAktualny)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                using var d = _bufor.CreateDrawingContext();
                // Scaling, then margin offset, then the inverse of the anchor-to-live matrix. A
                // burn made while the view is away from the anchor is thus stored in anchor
                // coordinates, the same frame PrzeksztalcWarstwe maps onto the live view.
                using (d.PushTransform(Matrix.CreateScale(dpi, dpi)))
                using (d.PushTransform(Matrix.CreateTranslation(zapX, zapY)))
                using (d.PushTransform(MacierzWarstwy().TryInvert(out var odwr) ? odwr : Matrix.Identity))
                    RenderWewnetrzny(d);
            }
            catch (Exception ex)
            {
                // Only the first failure is reported, posted to the UI thread as a status message
                // and logged. Later failures pass silently.
                if (!_zgloszonoBlad)
                {
                    _zgloszonoBlad = true;
                    var wiad = "Błąd rysowania: " + ex.Message;
                    Dispatcher.UIThread.Post(() => Status?.Invoke(wiad));
                    Diagnostyka.Loguj(ex, "MapView.Render");
                }
            }
            // The buffer counts as current even after a failure, so a failing burn is not retried
            // on every frame. It is retried after the next invalidation.
            _buforAktualny = true;
            // Each burn's time tunes the rest timer. Burns of 50 ms or more are also logged with
            // the scale and the object and label counts.
            DostrojCierpliwosc(sw.Elapsed.TotalMilliseconds);
            if (sw.ElapsedMilliseconds >= 50)
                Dziennik.Diag($"odrys mapy {sw.ElapsedMilliseconds} ms (1:{AktualnaSkala:0}, obiektów {_obiekty.Count}, opisów {_opisy.Count})");
        }
        ctx.DrawImage(_bufor, new Rect(-zapX, -zapY, Bounds.Width + 2 * zapX, Bounds.Height + 2 * zapY));
    }

    /// <summary>
    /// Sets the rest timer to one and a half times the last burn, between 160 and
    /// 1200 ms; a change of 20 ms or less is ignored.
    /// </summary>
    private void DostrojCierpliwosc(double msOdrysu)
    {
        // Examples: a 400 ms burn gives 600 ms; 50 ms gives 75, raised to 160; 1000 ms gives 1500,
        // cut to 1200. With the timer at 600, a new value of 610 leaves it unchanged.
        double wymagana = Math.Clamp(msOdrysu * 1.5, 160, 1200);
        if (Math.Abs(wymagana - _timerSpoczynku.Interval.TotalMilliseconds) > 20)
            _timerSpoczynku.Interval = TimeSpan.FromMilliseconds(wymagana);
    }

    /// <summary>
    /// Takes the current view as the new anchor and re-burns the layer.
    /// </summary>
    private void PelnyOdrys()
    {
        // A selection on a layer that is no longer active is dropped, unless a
        // sketch or an edit is in progress.
        if (_wybranaFigW is { } wf && !WarstwaCzynna(wf) && _rysWarstwa is null && _edytFeat is null)
        {
            _wybranaFig = null;
            _wybranaFigW = null;
            _aktywnyPkt = -1;
        }
        // The anchor becomes the live view, so MacierzWarstwy now returns identity and the layer's
        // transform is cleared. The overlay is repainted as well, since its previews follow the
        // view.
        _buforAktualny = false;
        _ancPanX = _panX; _ancPanY = _panY; _ancScale = _scale;
        _warstwa.RenderTransform = null;
        _warstwa.InvalidateVisual();
        _nakladka.InvalidateVisual();
        ZglosSkale();
    }

    // Margin burned around the visible map, as a fraction of the view size, so a
    // pan shows map rather than an empty edge.
    private double ZapasBuforaX =>
        // Rounded to whole pixels.
        Math.Round(Ustawienia.ZapasBuforaMapy * Bounds.Width);
    /// <summary>
    /// The same fraction is applied to the height. For example, a fraction of 0.25 and a height of
    /// 600 give 150.
    /// </summary>
    private double ZapasBuforaY => Math.Round(Ustawienia.ZapasBuforaMapy * Bounds.Height);
    /// <summary>
    /// Margin kept when cropping a burn to the window.
    /// </summary>
    private double MarginesPrzyciecia =>
        Math.Max(ZapasBuforaX, ZapasBuforaY) + MinSzerokoscKadruM;

    /// <summary>
    /// If the rest timer is not running, no refresh is pending and the pan starts at once.
    /// Otherwise the refresh is finished first, so the pan starts from an up-to-date anchor.
    /// </summary>
    private void ZacznijPrzesuwanie()
    {
        // A pending refresh is completed before the pan starts.
        if (!_timerSpoczynku.IsEnabled) return;
        DomknijOdswiezenie();
    }

    /// <summary>
    /// Ends the rest pause: re-burns only when an interaction ran, the buffer is
    /// stale or the view moved away from the anchor; then refreshes the WMS layer.
    /// </summary>
    private void DomknijOdswiezenie()
    {
        // The timer is stopped first so it cannot fire again for this pause. The pan tolerance is
        // 0.01 px, and the scale tolerance is relative (1e-9 of the anchor). The interaction flag
        // is cleared in all cases, and the WMS refresh runs even when no re-burn is needed.
        _timerSpoczynku.Stop();
        bool potrzebnyOdrys = _interakcja || !_buforAktualny
            || Math.Abs(_panX - _ancPanX) > 0.01 || Math.Abs(_panY - _ancPanY) > 0.01
            || Math.Abs(_scale - _ancScale) > _ancScale * 1e-9;
        _interakcja = false;
        if (potrzebnyOdrys)
            PelnyOdrys();
        OdswiezWms();
    }

    private void PrzesunWarstwe() { PrzeksztalcWarstwe(); }

    private void PrzeksztalcWarstwe()
    {
        // Anchor = the accepted burned state; the transform maps that state onto the
        // live view.
        var ma = MacierzWarstwy();
        // At identity no transform is set at all, so the layer is drawn as burned.
        _warstwa.RenderTransform = ma.IsIdentity ? null : new MatrixTransform(ma);
    }

    /// <summary>
    /// Map from the anchor (accepted-burn) state to the live view:
    /// screen_cur = k·screen_anchor + t with k = S/S0, t = P − k·P0.
    /// </summary>
    private Matrix MacierzWarstwy()
    {
        // An anchor or live scale that is zero or negative would give a meaningless ratio, so no
        // transform is applied.
        if (_ancScale <= 0 || _scale <= 0) return Matrix.Identity;
        double k = _scale / _ancScale;
        // Pure pan
        if (Math.Abs(k - 1.0) < 1e-9)
        {
            // With an unchanged scale the matrix is a plain translation by the pan difference. For
            // example, anchor pan (10,0) and live pan (25,−5) give (15,−5).
            double dx = _panX - _ancPanX, dy = _panY - _ancPanY;
            return Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9
                ? Matrix.Identity : Matrix.CreateTranslation(dx, dy);
        }
        // The matrix maps the anchor's centre-plus-pan point onto the live one and scales
        // distances around it by k. Example: 800×600 view, both pans 0, k = 2 gives a = n =
        // (400,300) and t = (−400,−300), so (500,300) maps to (600,300).
        double ax = Bounds.Width / 2 + _ancPanX, ay = Bounds.Height / 2 + _ancPanY;
        double nx = Bounds.Width / 2 + _panX, ny = Bounds.Height / 2 + _panY;
        double tx = nx - k * ax, ty = ny - k * ay;
        // Avalonia applies the left matrix first, so points are scaled by k and then moved by t.
        return Matrix.CreateScale(k, k) * Matrix.CreateTranslation(tx, ty);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // The drawing is a single bitmap, as large as the panel.
        _warstwa.Measure(availableSize);
        // The panel takes the whole offered size, not the layer's desired size.
        return availableSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // The layer fills the panel from its origin, matching the Bounds that the burn and the
        // matrix use.
        _warstwa.Arrange(new Rect(finalSize));
        return finalSize;
    }
}
