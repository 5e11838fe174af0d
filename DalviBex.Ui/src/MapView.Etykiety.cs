/*
 * Draws map captions (point descriptions, fractions, rotated and segment-aligned labels), area
 * fills and point symbols onto an Avalonia DrawingContext, converting world coordinates with
 * Ekran. UlozOpisPunktu returns both the screen-space footprint of a point caption and a deferred
 * drawing closure, so a caller can check placement before drawing. RysujOpisyPunktu skips that
 * check and draws each caption at once. OdswiezWms splits the view into tiles and requests them
 * from every WMS service that supports the current EPSG code; the shared _wmsGeneracja counter
 * discards responses overtaken by a newer refresh. PodswietlChwilowo stores temporary highlight
 * geometry in _chwilowaGeom and reports whether any of its vertices is on screen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using DalviBex.Rdzen;

namespace DalviBex.Ui
{
    /// <summary>Widok mapy z obiektami bazy i podkładem WMS.</summary>
    public sealed partial class MapView : Panel
    {
        /// <summary>
        /// When not centred, the text is lifted so that its last line, not its first, starts at
        /// poz; centred text is centred on poz in both axes.
        /// </summary>
        private static void RysujEtykiete(DrawingContext ctx, string tekst, Point poz, IBrush pedzel, bool wysrodkuj = false, double rozmiar = 11)
        {
            var fmt = TekstWierszowy(tekst, rozmiar, pedzel, wysrodkuj ? TextAlignment.Center : TextAlignment.Left);
            double wiersze = tekst.Count(c => c == '\n') + 1, korekta = wysrodkuj ? 0 : fmt.Height * (wiersze - 1) / wiersze;
            ctx.DrawText(fmt, wysrodkuj ? new Point(poz.X - fmt.Width / 2, poz.Y - fmt.Height / 2) : new Point(poz.X, poz.Y - korekta));
        }

        /// <summary>Rysuje wszystkie opisy figury punktowej zadanym pędzlem.</summary>
        private void RysujOpisyPunktu(DrawingContext ctx, WorkFeature f, IBrush brush, double px, double rP)
            { foreach (var o in OpisyPunktu.Dla(f)) { var (_, rys) = UlozOpisPunktu(f, o, px, rP); rys(ctx, brush); } }

        /// <summary>Odwzorowuje opis figury punktowej na ekran: 4 ekranowe narożniki obrysu opisu i funkcja rysująca go zadanym pędzlem.</summary>
        private (Point[] narozniki, Action<DrawingContext, IBrush> rysuj) UlozOpisPunktu(WorkFeature f, OpisPunktu o, double px, double rP)
        {
            // Screen position of the caption anchor; dol is a vertical offset expressed in units
            // of the font size px.
            var c = Ekran(OpisyPunktu.Punkt(f, o));
            double dol = OpisyPunktu.Dol(o) * px;
            var kult = System.Globalization.CultureInfo.CurrentCulture;
            // ułamek: licznik nad kreską, mianownik pod nią, obrócone wg kierunku opisu; bez skierowania — obok punktu
            if (o.Ulamek)
            {
                var lic = new FormattedText(o.Tekst, kult, FlowDirection.LeftToRight, Typeface.Default, px, Brushes.Black);
                var mia = new FormattedText(o.Mianownik, kult, FlowDirection.LeftToRight, Typeface.Default, px, Brushes.Black);
                // Half-width of the fraction bar is half the wider of the two texts plus 0.15·px,
                // and the gap between bar and text is 0.11·px; e.g. px=10, widths 20 and 30 give
                // pol=16.5 and odd=1.1.
                double pol = Math.Max(lic.Width, mia.Width) / 2 + 0.15 * px, odd = 0.22 * px * 0.5;   // kreska ułamka wystaje poza cyfry
                // With an angle, the bar is centred on the anchor; without one, its left end
                // starts rP+1 to the right of the symbol and it is raised by rP+1, then lowered by
                // dol and odd.
                Point sr = o.Kat is { } kat ? c : new Point(c.X + rP + 1 + pol, c.Y - rP - 1 + dol + odd);
                double kat0 = o.Kat ?? 0;
                // Only the rotation is used; the flip flag from KierunekOpisu does not move a
                // fraction to the other side.
                double poziom = OpisFigury.KierunekOpisu(kat0).stopnie;
                // Corners are built in a frame centred on the bar, rotated first and then moved to
                // sr.
                var obr = Matrix.CreateRotation(poziom * Math.PI / 180) * Matrix.CreateTranslation(sr.X, sr.Y);
                // licznik nad kreską, mianownik pod nią — w obróconym układzie
                var narozniki = new Point[] { new(-pol, -lic.Height - odd), new(pol, -lic.Height - odd), new(pol, mia.Height + odd), new(-pol, mia.Height + odd) }
                    .Select(r => r.Transform(obr)).ToArray();
                // RysujUlamek recomputes the same pol, odd and rotation with the real brush, so
                // its constants must stay in step with the ones above or the footprint will not
                // match what is drawn.
                return (narozniki, (ctx, b) => RysujUlamek(ctx, o.Tekst, o.Mianownik, sr, kat0, b, px));
            }
            // Measured with a black brush only for size; the brush does not affect width or
            // height.
            var lab = new FormattedText(o.Tekst, kult, FlowDirection.LeftToRight, Typeface.Default, px, Brushes.Black);
            Matrix mt;
            Action<DrawingContext, IBrush> rys;
            if (o.Kat is { } katO)
            {
                // skierowany punkt: tekst obrócony wg kierunku opisu, odsunięty od figury
                var (stopnie, odbite) = OpisFigury.KierunekOpisu(katO);
                // The same rP+4 is passed as odsuniecie to RysujEtykieteObroconą below, which
                // keeps the footprint aligned with the drawn text.
                double odsMaly = rP + 4;  // odstęp od figury
                double od = odbite ? -(lab.Width + odsMaly) : odsMaly;   // odbity podpis leży po drugiej stronie figury
                // Local text frame: shifted sideways by the gap and up by half the height, so the
                // text is vertically centred on the direction line, then rotated and moved to the
                // anchor.
                mt = Matrix.CreateTranslation(od, -lab.Height / 2)
                   * Matrix.CreateRotation(stopnie * Math.PI / 180) * Matrix.CreateTranslation(c.X, c.Y);
                rys = (ctx, b) => RysujEtykieteObroconą(ctx, o.Tekst, c, katO, b, px, rP + 4);
            }
            else
            {
                // Top-left of the text: one font size plus rP+1 above the anchor and rP+1 to its
                // right, then lowered by dol.
                var lg = new Point(c.X + rP + 1, c.Y - rP - px - 1 + dol);     // podstawa wiersza: „dol" pod krawędzią punktu
                mt = Matrix.CreateTranslation(lg.X, lg.Y);
                rys = (ctx, b) => RysujEtykiete(ctx, o.Tekst, lg, b, false, px);
            }
            // Footprint is the text box padded by 1 px on every side, mapped through the same
            // matrix as the drawing.
            var naroznikiZwykle = new Point[] { new(-1, -1), new(lab.Width + 1, -1), new(lab.Width + 1, lab.Height + 1), new(-1, lab.Height + 1) }
                .Select(r => r.Transform(mt)).ToArray();
            return (naroznikiZwykle, rys);
        }

        /// <summary>Opis w postaci ułamka: licznik nad kreską, mianownik pod nią, całość obrócona wg kierunku opisu.</summary>
        private static void RysujUlamek(DrawingContext ctx, string licznik, string mianownik, Point poz, double katStopnie, IBrush pedzel, double rozmiar)
        {
            var lic = new FormattedText(licznik, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, rozmiar, pedzel);
            var mia = new FormattedText(mianownik, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, rozmiar, pedzel);
            // Only the rotation is taken; a fraction is never mirrored to the other side of the
            // point.
            double poziom = OpisFigury.KierunekOpisu(katStopnie).stopnie;
            double pol = Math.Max(lic.Width, mia.Width) / 2 + 0.15 * rozmiar, odd = 0.22 * rozmiar * 0.5;   // kreska ułamka wystaje poza cyfry
            var obr = Matrix.CreateRotation(poziom * Math.PI / 180) * Matrix.CreateTranslation(poz.X, poz.Y);
            // Disposing the pushed state at the end of the method restores the caller's transform.
            using var st = ctx.PushTransform(obr);
            // Bar width is 7% of the font size, but never thinner than 1 px.
            ctx.DrawLine(new Pen(pedzel, Math.Max(1, 0.07 * rozmiar)), new Point(-pol, 0), new Point(pol, 0));   // cienka kreska przez środek
            // Numerator bottom sits odd above the bar, denominator top odd below it, both centred
            // horizontally on the bar.
            ctx.DrawText(lic, new Point(-lic.Width / 2, -lic.Height - odd));
            ctx.DrawText(mia, new Point(-mia.Width / 2, odd));
        }

        /// <summary>Tekst obrócony wg kierunku opisu, tak by nie był do góry nogami.</summary>
        private static void RysujEtykieteObroconą(DrawingContext ctx, string tekst, Point poz, double katStopnie, IBrush pedzel, double rozmiar = 11, double odsuniecie = 3)
        {
            // odbite wyrównane do prawej, by tekst nie wchodził na figurę
            bool odbite = OpisFigury.KierunekOpisu(katStopnie).odbite;
            // Flipped text is right-aligned so multi-line text stays flush against the side
            // nearest the point.
            var fmt = TekstWierszowy(tekst, rozmiar, pedzel, odbite ? TextAlignment.Right : TextAlignment.Left);
            var (stopnie, odw) = OpisFigury.KierunekOpisu(katStopnie);
            // odw: tekst leży po drugiej stronie punktu
            var mt = Matrix.CreateTranslation(odw ? -(fmt.Width + odsuniecie) : odsuniecie, -fmt.Height / 2)
                   * Matrix.CreateRotation(stopnie * Math.PI / 180) * Matrix.CreateTranslation(poz.X, poz.Y);
            // The text is drawn at the local origin; all placement comes from mt.
            using var st = ctx.PushTransform(mt);
            ctx.DrawText(fmt, new Point(0, 0));
        }

        /// <summary>Opisy linii pomiarowej: napisy obrócone wg kierunku opisu, opcjonalnie z podkreśleniem.</summary>
        private void RysujOpisLiniiPomiarowej(DrawingContext ctx, WorkFeature f, IBrush pedzel, double rozmiar)
        {
            // Each descriptor carries its own world point and a screen angle, so one feature can
            // produce several rotated texts.
            foreach (var n in OpisLiniiPomiarowej.Dla(f))
            {
                var fmt = new FormattedText(n.Tekst, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    Typeface.Default, rozmiar, pedzel);
                // KatEkran is already a screen angle, so no world-to-screen angle conversion is
                // done here.
                var (stopnie, odbite) = OpisFigury.KierunekOpisu(n.KatEkran);
                // Gap between the line and the text is 0.8 of the font size; flipped text is moved
                // back by its width plus that gap so it ends the same distance from the point.
                double przes = rozmiar * 0.8;   // odstęp od linii
                var mt = Matrix.CreateTranslation(odbite ? -(fmt.Width + przes) : przes, -fmt.Height / 2)
                       * Matrix.CreateRotation(stopnie * Math.PI / 180) * Matrix.CreateTranslation(Ekran(n.Punkt).X, Ekran(n.Punkt).Y);
                // Declared inside the loop, so each transform is popped at the end of its
                // iteration and does not accumulate across descriptors.
                using var st = ctx.PushTransform(mt);
                ctx.DrawText(fmt, new Point(0, 0));
                if (n.Podkreslenie)   // dwie kreski pod tekstem
                {
                    // Underline strokes reach 0.12·rozmiar beyond each end of the text.
                    double pol = rozmiar * 0.12;   // kreski wystają lekko poza tekst
                    var pioro = new Pen(pedzel, Math.Max(1, rozmiar * 0.06));
                    // Two strokes at 10% and 26% of the font size below the baseline; for size 10
                    // they lie 1 px and 2.6 px under it.
                    foreach (double u in new[] { 0.10, 0.26 })
                    {
                        double y = fmt.Baseline + rozmiar * u;
                        ctx.DrawLine(pioro, new Point(-pol, y), new Point(fmt.Width + pol, y));
                    }
                }
            }
        }

        /// <summary>Tekst wzdłuż najdłuższego odcinka obiektu.</summary>
        private void RysujEtykieteWzdluz(DrawingContext ctx, string tekst, WorkFeature f, IBrush pedzel, double rozmiar = 11)
        {
            Point najA = default, najB = default;
            double najL = 0;
            // Parts with fewer than two points contribute no segment.
            foreach (var cz in f.ListyPunktow())
                for (int i = 1; i < cz.Count; i++)
                {
                    var p = Ekran(cz[i - 1]); var q = Ekran(cz[i]);
                    double l = (q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y);   // do porównania wystarczy kwadrat
                    // Strict comparison keeps the first of several equally long segments.
                    if (l > najL) { najL = l; najA = p; najB = q; }
                }
            // Also reached when every segment has zero length on screen.
            if (najL <= 0) return;   // brak odcinka — nic do rysowania
            RysujEtykieteOdcinka(ctx, tekst, najA, najB, pedzel, rozmiar);
        }

        /// <summary>Etykieta tekstowa nad środkiem podanego odcinka, równolegle do niego; pomijana, gdy odcinek jest za krótki.</summary>
        private static void RysujEtykieteOdcinka(DrawingContext ctx, string tekst, Point a, Point b, IBrush pedzel, double rozmiar, bool poLewej = false)
        {
            double l2 = (b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y);
            if (l2 <= 0) return;
            var fmt = TekstWierszowy(tekst, rozmiar, pedzel, TextAlignment.Center);
            // Requires the segment to be at least 80% of the text width; e.g. text 100 px wide
            // needs a segment of at least 80 px.
            if (Math.Sqrt(l2) < fmt.Width * 0.8) return;   // odcinek za krótki na tekst
            bool odw = false;
            // With poLewej the a→b direction is kept and the text goes to the left of travel: for
            // a=(10,0), b=(0,0) the angle is 180, the rotation becomes 360, and the local offset 2
            // puts the text below the segment on screen.
            if (poLewej)
            {
                // odcinek skierowany w lewo: tekst obracany o 180° i kładziony po drugiej stronie
                double kat = Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI;
                odw = kat > 90 || kat < -90;
            }
            else if (b.X < a.X) (a, b) = (b, a);                        // zawsze od lewej do prawej
            double kat2 = Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI;
            if (odw) kat2 += 180;
            var srodek = new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            // Centred on the midpoint along the segment, offset perpendicular to it before
            // rotation.
            var mt = Matrix.CreateTranslation(-fmt.Width / 2, odw ? 2 : -fmt.Height - 2)
               * Matrix.CreateRotation(kat2 * Math.PI / 180) * Matrix.CreateTranslation(srodek.X, srodek.Y);
            using var st = ctx.PushTransform(mt);
            ctx.DrawText(fmt, new Point(0, 0));
        }

        /// <summary>Geometria pierścieni z regułą EvenOdd — otwory wewnętrzne zostają puste.</summary>
        private static StreamGeometry GeometriaEvenOdd(List<List<Point>> pierscienie)
        {
            // Each ring becomes its own closed figure; under EvenOdd a ring inside another is left
            // unfilled regardless of its winding direction.
            var geom = new StreamGeometry();
            using (var gc = geom.Open())
            {
                gc.SetFillRule(FillRule.EvenOdd);
                foreach (var pier in pierscienie)
                {
                    // Rings with fewer than two points are skipped and do not affect hole parity.
                    if (pier.Count < 2) continue;
                    gc.BeginFigure(pier[0], true);
                    for (int i = 1; i < pier.Count; i++) gc.LineTo(pier[i]);
                    gc.EndFigure(true);
                }
            }
            return geom;
        }

        /// <summary>Wypełnienie pola wg stylu powierzchni: kolor z uwzględnieniem przezroczystości, pełne albo kreskowanie co 6 px przycięte do kształtu.</summary>
        private static void RysujWypelnienie(DrawingContext ctx, List<Point> pts, StylPowierzchni s)
        {
            if (s.Wypelnienie == StylWypelnienia.Brak) return;
            // Effective alpha is the colour's own alpha scaled by 1 − transparency, clamped to
            // 0..1; e.g. alpha 255 with transparency 0.25 gives 191.
            uint alfa = (byte)Math.Round(Math.Clamp(1 - s.Przezroczystosc, 0, 1) * ((s.KolorWypelnienia >> 24) & 0xFF));
            var pedzel = Pedzel(alfa << 24 | (s.KolorWypelnienia & 0xFFFFFF));
            var geom = new StreamGeometry();
            using (var gc = geom.Open())
            {
                // pts must hold at least one point; the outline is closed back to pts[0].
                gc.BeginFigure(pts[0], true);
                for (int i = 1; i < pts.Count; i++) gc.LineTo(pts[i]);
                gc.EndFigure(true);
            }
            if (s.Wypelnienie == StylWypelnienia.Pelne) { ctx.DrawGeometry(pedzel, null, geom); return; }
            // Hatching is laid over the whole bounding box and relies on the clip below to trim it
            // to the shape.
            double minX = pts.Min(p => p.X), maxX = pts.Max(p => p.X), minY = pts.Min(p => p.Y), maxY = pts.Max(p => p.Y);
            var pioro = new Pen(pedzel, 1);
            // Clip is removed when the method returns, after all hatch lines are drawn.
            using var clip = ctx.PushGeometryClip(geom);
            if (s.Wypelnienie is StylWypelnienia.Krata or StylWypelnienia.Poziome)
                for (double y = minY; y <= maxY; y += 6) ctx.DrawLine(pioro, new Point(minX, y), new Point(maxX, y));
            if (s.Wypelnienie is StylWypelnienia.Krata or StylWypelnienia.Pionowe)
                for (double x = minX; x <= maxX; x += 6) ctx.DrawLine(pioro, new Point(x, minY), new Point(x, maxY));
            if (s.Wypelnienie == StylWypelnienia.Skosne)
            {
                double wys = maxY - minY;
                // 45° lines, started wys to the left of the box so its lower-left corner is
                // covered too; for a box 0..20 by 0..10, x runs −10, −4, 2, … up to 20.
                for (double x = minX - wys; x <= maxX; x += 6) ctx.DrawLine(pioro, new Point(x, minY), new Point(x + wys, maxY));
            }
        }

        /// <summary>Symbol punktu o zadanym kształcie i promieniu; figury zamknięte wypełniane tłem (może być przezroczyste).</summary>
        private static void RysujSymbol(DrawingContext ctx, Point p, double r, KsztaltSymbolu k,
            IPen pen, IBrush brush, IBrush tlo)
        {
            // Crosses use only the pen; open circle and square are filled with tlo, the filled
            // circle with brush and no outline; any other value draws nothing.
            switch (k)
            {
                case KsztaltSymbolu.Krzyz:
                    ctx.DrawLine(pen, new Point(p.X - r, p.Y), new Point(p.X + r, p.Y));
                    ctx.DrawLine(pen, new Point(p.X, p.Y - r), new Point(p.X, p.Y + r));
                    break;
                case KsztaltSymbolu.Krzyz45:
                    ctx.DrawLine(pen, new Point(p.X - r, p.Y - r), new Point(p.X + r, p.Y + r));
                    ctx.DrawLine(pen, new Point(p.X - r, p.Y + r), new Point(p.X + r, p.Y - r));
                    break;
                case KsztaltSymbolu.Kolo:
                    ctx.DrawEllipse(tlo, pen, p, r, r);   // tło (może być przezroczyste)
                    break;
                case KsztaltSymbolu.Kwadrat:
                    ctx.DrawRectangle(tlo, pen, new Rect(p.X - r, p.Y - r, 2 * r, 2 * r));
                    break;
                case KsztaltSymbolu.KoloWypelnione:
                    ctx.DrawEllipse(brush, null, p, r, r);
                    break;
                case KsztaltSymbolu.Trojkat:
                    var trojkat = new StreamGeometry();
                    using (var tc = trojkat.Open())
                    {
                        // The figure is marked filled only when tlo is not null.
                        tc.BeginFigure(new Point(p.X, p.Y - r), tlo is not null);
                        tc.LineTo(new Point(p.X + r, p.Y + r)); tc.LineTo(new Point(p.X - r, p.Y + r));
                        tc.EndFigure(true);
                    }
                    ctx.DrawGeometry(tlo, pen, trojkat);
                    break;
                case KsztaltSymbolu.TrojkatOdwr:
                    var trojOdwr = new StreamGeometry();
                    using (var to = trojOdwr.Open())
                    {
                        // Same triangle mirrored: apex at the bottom, base along the top edge.
                        to.BeginFigure(new Point(p.X, p.Y + r), tlo is not null);
                        to.LineTo(new Point(p.X + r, p.Y - r)); to.LineTo(new Point(p.X - r, p.Y - r));
                        to.EndFigure(true);
                    }
                    ctx.DrawGeometry(tlo, pen, trojOdwr);
                    break;
            }
        }

        /// <summary>Ponowne pobranie kafli WMS dla widocznego obszaru, z pominięciem spóźnionych odpowiedzi (numer generacji).</summary>
        private async void OdswiezWms()
        {
            // With no services or a degenerate view, old tiles are dropped so a stale image does
            // not stay on screen.
            if (_wmsUslugi.Count == 0 || _scale <= 0 || Bounds.Width < 2 || Bounds.Height < 2)
            // brak usług lub mapa niewidoczna: kafle czyszczone, żeby stary obraz nie zostawał
            { if (_kafleWms.Count > 0) { _kafleWms = []; OdswiezWarstwe(); } return; }
            // Each call takes a new generation number; only the call holding the latest number may
            // publish its tiles.
            int gen = ++_wmsGeneracja;
            int k = Ustawienia.UkladEPSG;
            int szer = (int)Bounds.Width, wys = (int)Bounds.Height;
            // kafle po co najwyżej 1024 px; liczba kafli na oś wynika z rozmiaru widoku
            int kol = Math.Max(1, (int)Math.Ceiling(szer / 1024.0)), wier = Math.Max(1, (int)Math.Ceiling(wys / 1024.0));
            int krok = (int)Math.Ceiling((double)szer / kol), wysok = (int)Math.Ceiling((double)wys / wier);
            // Swiat returns X as northing and Y as easting, which the tile boxes below follow.
            var lewyGorny = Swiat(new Point(0, 0));
            // World units per pixel taken from one horizontal pixel step and assumed equal
            // vertically.
            double skala = Math.Abs(Swiat(new Point(1, 0)).Y - lewyGorny.Y);   // jednostka świata na piksel ekranu
            if (skala <= 0) return;
            // każdy kafel odpytuje każdą usługę obsługującą układ
            var zadania = new List<(string url, double minN, double maxN, double minE, double maxE)>();
            for (int rz = 0; rz < wier; rz++)
                for (int kl = 0; kl < kol; kl++)
                {
                    int x0 = kl * krok, y0 = rz * wysok, w = krok, h = wysok;
                    double minE = lewyGorny.Y + x0 * skala, maxE = minE + w * skala;   // oś E rośnie w prawo ekranu
                    double maxN = lewyGorny.X - y0 * skala, minN = maxN - h * skala;   // oś N maleje w dół ekranu
                    foreach (var u in _wmsUslugi)
                        if (u.WspieraCRS(k))
                        {
                            // Services that return no URL for a tile are skipped for it.
                            var url = u.BudujGetMap(k, minE, minN, maxE, maxN, w, h);
                            if (url != null) { zadania.Add((url, minN, maxN, minE, maxE)); Dziennik.Diag($"WMS kafel [{kl},{rz}] {w}×{h} px, usługa „{u.Nazwa}”: {url}"); }
                        }
                }
            if (zadania.Count == 0) { _kafleWms = []; OdswiezWarstwe(); return; }
            // All requests run at once; results come back in the order of zadania, so index i
            // matches request i.
            var bajty = await Task.WhenAll(zadania.Select(z => WmsKlient.PobierzBajty(z.url)));
            // A newer refresh started while waiting, so these results are discarded.
            if (gen != _wmsGeneracja) return;
            var kafle = new List<KafelWms>();
            for (int i = 0; i < zadania.Count; i++)
            {
                var bajt = bajty[i];
                if (bajt == null || bajt.Length == 0) continue;
                try
                {
                    // Undecodable responses throw here and are skipped by the empty catch, so one
                    // bad tile does not lose the others.
                    var bmp = new Bitmap(new MemoryStream(bajt));
                    Dziennik.Diag($"WMS odpowiedź {i}: obraz {bmp.PixelSize.Width}×{bmp.PixelSize.Height} px, bbox E {zadania[i].minE:0.##}..{zadania[i].maxE:0.##} N {zadania[i].minN:0.##}..{zadania[i].maxN:0.##} (rozdzielczość {(zadania[i].maxE - zadania[i].minE) / Math.Max(1, bmp.PixelSize.Width):0.####} m/px)");
                    kafle.Add(new KafelWms { Obraz = bmp, MinN = zadania[i].minN, MaxN = zadania[i].maxN, MinE = zadania[i].minE, MaxE = zadania[i].maxE });
                }
                catch { }
            }
            // The tile list is replaced as a whole, never merged with earlier tiles.
            _kafleWms = kafle;
            OdswiezWarstwe();
            Status?.Invoke(kafle.Count > 0 ? $"WMS: wczytano {kafle.Count} kafli." : "WMS: brak obrazu (usługa nie zwróciła danych dla tego układu/zasięgu).");
        }

        /// <summary>Chwilowe podświetlenie obiektu o podanym identyfikatorze; false, gdy jego geometria leży całkiem poza widokiem.</summary>
        public bool PodswietlChwilowo(string gmlId)
        {
            // Any earlier highlight is cleared first, so an unknown id also removes it.
            _chwilowaGeom = null;
            if (!string.IsNullOrEmpty(gmlId) && _obszar is not null)
            {
                // The first loaded base containing the id ends the search, even if that object has
                // no coordinates.
                foreach (var baza in _obszar.WczytaneBazy)
                {
                    var obiekt = _obszar.Wczytana(baza)?.Graf.Znajdz(gmlId);
                    if (obiekt is null) continue;
                    // Keeps the first element of each coordinate entry and drops empty parts.
                    var czesci = ParserGeometrii.CzesciWspolrzednych(obiekt.Element)
                        .Select(cz => cz.Item2.Select(p => p.Item1).ToList())
                        .Where(cz => cz.Count > 0).ToList();
                    if (czesci.Count > 0) _chwilowaGeom = czesci;
                    break;
                }
            }
            // Redraws in every case, so clearing the highlight also becomes visible.
            PelnyOdrys();
            // Nothing to show counts as success.
            if (_chwilowaGeom == null) return true;
            var obszar = Bounds;
            foreach (var cz in _chwilowaGeom)
                foreach (var w in cz)
                {
                    var e = Ekran(w);
                    // Bounds are inclusive; a shape that crosses the view with no vertex inside
                    // still yields false.
                    if (e.X >= 0 && e.Y >= 0 && e.X <= obszar.Width && e.Y <= obszar.Height) return true;
                }
            return false;
        }

        /// <summary>
        /// Layer catalogue changes affect rendering, so a full redraw follows.
        /// </summary>
        public void UstawKatalogWarstw(KatalogWarstw k)
        {
            _katWarstw = k;
            PelnyOdrys();
        }

        /// <summary>
        /// Only stored here; no redraw is triggered.
        /// </summary>
        public void UstawKatalogGeometrii(KatalogGeometrii k)
        {
            _katGeometrii = k;
        }
    }
}
