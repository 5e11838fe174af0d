/*
 * Draws the working-layer features that fall inside the current view onto the map's drawing
 * context, one layer at a time in the order of the workspace layer list. RysujDaneWlasne fetches
 * the features in the visible rectangle and groups them by layer. For each feature it picks pens
 * and brushes from the block colour, the feature's own style or the layer style. It then draws the
 * feature as a label-only entry, a point (catalogue sign or marker), a line, or an area with an
 * optional clipped raster. Point markers that need a background cut-out are held back as actions
 * and run after every layer, so they end up on top. The small helpers turn label anchors and
 * centroids into screen points and build multi-line text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

public sealed partial class MapView : Panel
{
    /// <summary>
    /// Reads shared view state such as _obszar, _blok, _tylkoBlok, _wybranaFig and _scale. It
    /// assumes _obszar is set whenever WarstwyCzynne is true, because it is dereferenced with the
    /// null-forgiving operator.
    /// </summary>
    private void RysujDaneWlasne(DrawingContext ctx)
    {
        if (!WarstwyCzynne) return;
        // Labels depend on this flag, so they are drawn only when no interaction is in progress.
        // Geometry is still drawn during interaction.
        var nieInter = !_interakcja;
        var (minX, minY, maxX, maxY) = WidocznyProstokat(Bounds);
        // Only features inside the screen's world rectangle come back, as (layer, feature) pairs.
        // Off-screen features never reach the loops below.
        var figury = FiguryWProstokacie(minX, minY, maxX, maxY);
        // Grouping by layer lets drawing follow the layer list order instead of query order. A
        // layer with nothing in view gets no key and is skipped by the TryGetValue check.
        var poWarstwie = new Dictionary<WarstwaRobocza, List<WorkFeature>>();
        foreach (var (w, f) in figury)
        {
            if (!poWarstwie.TryGetValue(w, out var lst)) poWarstwie[w] = lst = new List<WorkFeature>();
            lst.Add(f);
        }
        // Markery punktów z wycięciem idą NA KOŃCU — ponad liniami i powierzchniami.
        var punktyNaWierzchu = new List<Action>();
        // Later layers in Warstwy paint over earlier ones, except deferred cut-out markers, which
        // go above everything.
        foreach (var warstwa in _obszar!.Robocza.Warstwy)
        {
            if (!WarstwaCzynna(warstwa) || warstwa.Pusta || !poWarstwie.TryGetValue(warstwa, out var lista)) continue;
            var styl = warstwa.Styl;
            // Opisy warstwy: pomijane w interakcji.
            var opisy = nieInter && warstwa.Opisy;
            // Styl warstwy (Styl): symbol punktu, kolory linii i powierzchni.
            var pioroPunktu = new Pen(Pedzel(styl.Punkt.KolorArgb), MinKropkaPx);
            var pedzelPunktu = Pedzel(styl.Punkt.KolorArgb);
            var kolorOpisu = warstwa.OpisKolorArgb.HasValue ? Pedzel(warstwa.OpisKolorArgb.Value) : pedzelPunktu;
            // Wysokość opisu w pikselach ekranu; bez ustawienia warstwy — 11 px.
            var wysOpisuWarstwyPx = warstwa.OpisEkranPx > 0 ? warstwa.OpisEkranPx : 11d;
            var pioroLinii = PioroLinii(styl.Linia);
            var pioroLiniiPom = PioroLinii(styl.LiniaPomocnicza);
            var pioroObrysu = PioroLinii(styl.Powierzchnia.Obrys);
            // This holds the layer size only until the first feature. It is overwritten for each
            // feature below, so every later use sees that feature's own point size.
            var rozmiarPunktu = styl.Punkt.Rozmiar;
            // Wycięcie tła pod markerem punktu, gdy warstwa go wymaga.
            var wyciecie = warstwa.MarkerWycina ? TloBrush : null;
            // Rysuje wszystkie figury warstwy; figury podmienione w buforze lokalnym są pomijane.
            foreach (var f in lista)
            {
                // A feature with no coordinates in any of its point lists is skipped before any
                // other check.
                if (f.ListyPunktow().Sum(l => l.Count) == 0) continue;
                // Features replaced in the local buffer are drawn elsewhere, so drawing them here
                // would show them twice.
                if (_podmienioneFigury.Contains(f)) continue;
                // Widoczność figury wg ustawień warstwy.
                if (!warstwa.Widac(f)) continue;
                var blok = _blok.Contains(f);
                // When _tylkoBlok is set, only features belonging to the local-change block are
                // drawn.
                if (_tylkoBlok && !blok) continue;
                // Blok lokalnej zmiany: kolor bloku, obrys pogrubiony.
                var pioroF = blok
                    ? new Pen(Pedzel(_kolorBloku), 1.6d)
                    : f.Styl?.CosUstawione == true
                        ? new Pen(Pedzel(WygladFigury.Punkt(f, warstwa).KolorArgb), MinKropkaPx)
                        : pioroPunktu;
                // Precedence for point colour: block colour first, then the feature's own style
                // when CosUstawione is true, otherwise the layer's point colour.
                var pedzelPunktuF = blok ? Pedzel(_kolorBloku) : f.Styl?.CosUstawione == true ? Pedzel(WygladFigury.Punkt(f, warstwa).KolorArgb) : pedzelPunktu;
                var wlasne = f.Styl?.CosUstawione == true;
                // Wygląd punktu/powierzchni/opisu: własny z obiektu (osobny kolor i symbol), inaczej warstwa.
                var stylP = wlasne ? WygladFigury.Punkt(f, warstwa) : styl.Punkt;
                var stylPow = wlasne ? WygladFigury.Powierzchnia(f, warstwa) : styl.Powierzchnia;
                // Example: a layer point size of 6 and a feature with its own size of 9 give
                // markers, rings and label offsets for this feature based on 9.
                rozmiarPunktu = stylP.Rozmiar;
                // The label height scales by the feature height relative to the layer height.
                // Example: 11 px layer label, 2 mm layer height and 3 mm feature height give 11 *
                // 3 / 2 = 16.5 px. With no feature height, or a layer height of zero or less, the
                // layer pixel height is kept.
                var wysOpisuPx = f.Styl?.WysokoscOpisuMm is double woo && warstwa.OpisWysokoscMm > 0 ? wysOpisuWarstwyPx * woo / warstwa.OpisWysokoscMm : wysOpisuWarstwyPx;
                var pedzelOpisu = blok ? pedzelPunktuF : wlasne ? Pedzel(WygladFigury.KolorOpisu(f, warstwa)) : kolorOpisu;
                // The line style is always resolved through WygladFigury. It is used as given for
                // own-style features and recoloured for block features.
                var stylLinii = WygladFigury.Linia(f, warstwa);
                // For block features the line pen is at least 1.6 px wide but keeps a thicker
                // style width. Otherwise own-style features use their style, and the rest choose
                // between the auxiliary and normal layer line pens.
                var pioroLiniiF = blok
                    ? PioroLinii(stylLinii, _kolorBloku, Math.Max(1.6, stylLinii.Grubosc))
                    : wlasne
                        ? PioroLinii(stylLinii)
                        : (f.Pomocnicza ? pioroLiniiPom : pioroLinii);
                // The presentation pen from PioroPrezentacji takes precedence over both the
                // own-style outline and the layer outline, except for block features.
                var pioroObrysuF = blok
                    ? PioroLinii(styl.Powierzchnia.Obrys, _kolorBloku, Math.Max(1.6, styl.Powierzchnia.Obrys.Grubosc))
                    : PioroPrezentacji(f, warstwa) ?? (wlasne ? PioroLinii(stylPow.Obrys) : pioroObrysu);
                // Figura samej jednostki opisowej (bez geometrii): etykieta na domyślnym węźle opisu
                // wg aktualnej opcji opisów; punkt/linia/powierzchnia dalej rysują swoją geometrię.
                if (WygladFigury.TylkoOpis(f))
                {
                    // Label-only features draw nothing when labels are off, apart from the
                    // selection circle below.
                    if (opisy)
                    {
                        var et = TekstEtykiety(f);
                        if (et != null)
                        {
                            // Head-feature labels are split per segment by OpisCzolowki, and each
                            // piece is placed between its two screen endpoints.
                            if (f.Czolowka)
                            {
                                // Opis czołówki: po każdym jej odcinku.
                                foreach (var (o1, o2, tx) in OpisCzolowki.Odcinki(f))
                                    RysujEtykieteOdcinka(ctx, tx, Ekran(o1), Ekran(o2), pedzelOpisu, wysOpisuPx, true);
                            }
                            else if (f.TypLiniowy && !OpisFigury.Zredagowany(f))
                                // Opis figury liniowej: tekst wzdłuż geometrii figury.
                                RysujEtykieteWzdluz(ctx, et, f, pedzelOpisu, wysOpisuPx);
                            else if (OpisEkran(f) is Avalonia.Point pu)
                            {
                                // Opis obrócony o kąt, jeśli go ustawiono; bez obrotu — zwykły.
                                if (f.KatOpisu is double katOpisu)
                                    RysujEtykieteObroconą(ctx, et, pu, katOpisu, pedzelOpisu, wysOpisuPx);
                                else
                                    RysujEtykiete(ctx, et, pu, pedzelOpisu, true, wysOpisuPx);
                            }
                        }
                    }
                    // A label-only feature has no geometry of its own to highlight. Selection
                    // therefore shows a 6 px circle at the mean of its screen points.
                    if (ReferenceEquals(f, _wybranaFig))
                        ctx.DrawEllipse(null, AktywnaFiguraPioro(), SrodekEkranowy(f), 6, 6);
                    // This skips every geometry, mask and selection step below, which apply only
                    // to real point, line or area features.
                    continue;
                }
                // Point features use a catalogue sign when one is found. Otherwise they use the
                // group marker drawn by RysujPunktGrupy.
                if (f.TypPunktowy)
                {
                    // Figura w sprawozdaniu: podświetlenie kółkiem pod punktem.
                    if (f.WSprawozdaniu)
                        foreach (var w in f.Punkty)
                        {
                            // The report ring radius is 2.4 times the point size but never less
                            // than 11 px. For example, size 5 gives 12 px and size 3 gives 11 px.
                            var ro = Math.Max(11d, rozmiarPunktu * 2.4);
                            ctx.DrawEllipse(PedzelSprawozdania, PioroSprawozdania, Ekran(w), ro, ro);
                        }
                    var kodF = f.Kod;
                    // Znak katalogowy z biblioteki znaków wg kodu figury.
                    var znak = kodF != null && kodF.Length > 0 && warstwa.ZnakiKatalogowe ? _biblioZnaki?.Znak(kodF) : null;
                    // A sign exists only when the feature has a non-empty code, the layer enables
                    // catalogue signs, and the sign library is loaded and knows the code.
                    if (znak != null)
                    {
                        // Rozmiar znaku w milimetrach papieru, przeliczony przez skalę redakcyjną na metry terenu.
                        var lpKat = _katalogMapy?.Obiekty.FirstOrDefault(obiekt2 => obiekt2.Klasa == kodF)?.Dla(true);
                        var rozNat = lpKat?.RozmiarMm ?? _rozmiarZnakuMm;
                        // Paper millimetres are converted to terrain metres at the editorial
                        // scale, so the sign keeps its map size and grows or shrinks with zoom
                        // through _scale.
                        var wymTerenuM = StandardMapy.WymiarMm(rozNat, _skalaRedakcyjna) * StandardMapy.MmNaMetry(_skalaRedakcyjna);
                        // mmPx is screen pixels per sign cell unit: the sign's screen width
                        // divided by its cell width CellW.
                        var mmPx = wymTerenuM * _scale / znak.CellW;
                        var aktywna = ReferenceEquals(f, _wybranaFig);
                        // Math.Max keeps the divisor at 1 or more, so a zero or fractional cell
                        // width cannot blow up the ratio.
                        var mmNaKomorke = rozNat / Math.Max(1d, znak.CellW);
                        foreach (var w in f.Punkty)
                            RysujZnak(ctx, znak, Ekran(w), mmPx, 0d, mmNaKomorke);
                        if (aktywna)
                            foreach (var w in f.Punkty)
                                ctx.DrawEllipse(null, AktywnePioro(), Ekran(w), wymTerenuM * _scale * 0.7d, wymTerenuM * _scale * 0.7d);
                        // Numer obiektu przy znaku; rysowany, gdy tekst ma na ekranie co najmniej 4,5 px.
                        if (nieInter && !string.IsNullOrEmpty(f.Numer) && f.Punkty.Count > 0)
                        {
                            // Without a catalogue entry the number text defaults to 1.5 mm on
                            // paper.
                            var lpTekst = lpKat?.TekstMm ?? 1.5d;
                            var wysTekstuPx = StandardMapy.WymiarMm(lpTekst, _skalaRedakcyjna) * StandardMapy.MmNaMetry(_skalaRedakcyjna) * _scale;
                            // Numbers smaller than 4.5 px on screen would be unreadable, so they
                            // are left out when zoomed far out.
                            if (wysTekstuPx >= 4.5)
                            {
                                var n = Ekran(f.Punkty[0]);
                                var tekstNumeru = new FormattedText(f.Numer, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                                    new Typeface("Arial"), StandardMapy.StopienPisma(wysTekstuPx), Pedzel((lpKat ?? new PrezentacjaMapy()).KolorArgb(0xFF000000)));
                                // The number sits to the right of the first point, 0.8 of the sign
                                // width away, and is raised by half its baseline to centre it on
                                // the point vertically.
                                ctx.DrawText(tekstNumeru, new Point(n.X + wymTerenuM * _scale * 0.8d, n.Y - tekstNumeru.Baseline / 2));
                            }
                        }
                        // When the layer wants a marker as well as the sign, the marker is drawn
                        // on top of each point of the feature.
                        if (warstwa.MarkerMimoZnaku)
                        {
                            // The feature's own shape wins. Otherwise the layer chooses a shape
                            // for this feature.
                            var ksztalt = f.Styl?.Ksztalt ?? warstwa.KsztaltDla(f);
                            var rozmiarMarkera = rozmiarPunktu;
                            // The lambda captures the current feature, pens and size. When
                            // deferred, it still draws this feature's markers after all layers are
                            // done.
                            Action rysujMarker = () =>
                            {
                                foreach (var w in f.Punkty)
                                {
                                    var n = Ekran(w);
                                    if (wyciecie != null)
                                    {
                                        // The cut-out is a square whose half side is half the
                                        // marker size plus 1.5 px. For example, size 8 gives half
                                        // side 5.5 and an 11 px square.
                                        var prom = rozmiarMarkera / 2 + 1.5;
                                        ctx.DrawRectangle(wyciecie, null, new Rect(n.X - prom, n.Y - prom, prom * 2, prom * 2));
                                    }
                                    RysujMarkerPunktu(ctx, n, rozmiarMarkera, pioroF, pedzelPunktuF!, ksztalt);
                                }
                            };
                            // Only markers with a cut-out are deferred. Without one they are drawn
                            // in place, between lines and areas.
                            if (wyciecie != null) punktyNaWierzchu.Add(rysujMarker);
                            else rysujMarker();
                        }
                        // Sign-drawn points skip the label, mask and generic selection steps
                        // below, since they already drew their own number and selection ring.
                        continue;
                    }
                    else
                    {
                        var rozmiarMarkera = rozmiarPunktu;
                        // The same defer-or-draw rule as for sign markers applies, with
                        // RysujWyciecie clearing the background before the group marker.
                        Action rysujMarker = () => { if (wyciecie != null) RysujWyciecie(ctx, f, rozmiarMarkera, wyciecie); RysujPunktGrupy(ctx, f, rozmiarMarkera, pioroF, pedzelPunktuF!); };
                        if (wyciecie != null) punktyNaWierzchu.Add(rysujMarker);
                        else rysujMarker();
                        // Opisy punktu kolorem i wysokością opisu figury.
                        if (opisy && f.Rodzaj == RodzajFeatury.Punkt && f.Punkty.Count > 0)
                            RysujOpisyPunktu(ctx, f, pedzelOpisu, wysOpisuPx, rozmiarPunktu);
                        else if (opisy && TekstEtykiety(f) is string et && f.Punkty.Count > 0)
                        {
                            if (f.Rodzaj == RodzajFeatury.Punkt)
                            {
                                // Opis przy węźle: w punkcie opisu albo obok punktu figury; kąt obraca oś wyrównania.
                                var pr = OpisEkran(f) ?? Ekran(f.Punkty[0]);
                                if (f.KatOpisu is double kor)
                                    RysujEtykieteObroconą(ctx, et, pr, kor, pedzelOpisu, wysOpisuPx, rozmiarPunktu + 4);
                                else
                                    RysujEtykiete(ctx, et, new Point(pr.X + rozmiarPunktu + 1, pr.Y - rozmiarPunktu - wysOpisuPx - 1), pedzelOpisu, false, wysOpisuPx);
                            }
                            else if (OpisEkran(f) is Point pw)
                            {
                                // Opis w punkcie opisu figury.
                                if (f.KatOpisu is double kow)
                                    RysujEtykieteObroconą(ctx, et, pw, kow, pedzelOpisu, wysOpisuPx);
                                else
                                    RysujEtykiete(ctx, et, pw, pedzelOpisu, true, wysOpisuPx);
                            }
                        }
                    }
                }
                else if (f.TypLiniowy)
                {
                    // Pióro prezentacji figury; w bloku — pióro bloku.
                    var pen = blok ? null : PioroPrezentacji(f, warstwa);
                    // Measurement lines get a dedicated label and never use the general label text
                    // below.
                    if (opisy && f.LiniaPomiarowa)
                        RysujOpisLiniiPomiarowej(ctx, f, pedzelOpisu, wysOpisuPx);
                    else if (opisy && TekstEtykiety(f) is string et)
                    {
                        // Opis nieredagowany biegnie wzdłuż linii, redagowany — w punkcie opisu.
                        if (!OpisFigury.Zredagowany(f))
                            RysujEtykieteWzdluz(ctx, et, f, pedzelOpisu, wysOpisuPx);
                        else if (OpisEkran(f) is Point pw)
                        {
                            if (f.KatOpisu is double kol)
                                RysujEtykieteObroconą(ctx, et, pw, kol, pedzelOpisu, wysOpisuPx);
                            else
                                RysujEtykiete(ctx, et, pw, pedzelOpisu, true, wysOpisuPx);
                        }
                    }
                    // Każdy człon linii rysowany osobno.
                    foreach (var ct in f.Czlony())
                    {
                        // Each part is converted and drawn as an open polyline. A part with fewer
                        // than two points draws nothing.
                        var ekr = ct.Select(Ekran).ToList();
                        for (int i = 1; i < ekr.Count; i++) ctx.DrawLine(pen ?? pioroLiniiF, ekr[i - 1], ekr[i]);
                    }
                }
                else
                {
                    // Grouped areas take the rings of every component, and a null component list
                    // yields no rings. A single area contributes its own ring list.
                    var pierscienie = f.Grupa ? (f.Skladowe ?? new()).Select(sk => sk.Pierscienie).ToList() : new List<List<List<Wspolrzedna>>> { f.Pierscienie };
                    // The screen frame is computed only when a raster is attached.
                    var ramka = f.Raster != null ? RamkaEkranowa(f) : default;
                    // Raster przycięty do obszaru figury, z jej kryciem.
                    var obraz = f.Raster == null ? null : ObrazEkranowy(f.Raster);
                    // A raster with a zero-width frame is dropped, and the area falls back to an
                    // ordinary fill.
                    if (obraz != null && ramka.Width <= 0) obraz = null;
                    var krycie = obraz == null ? 1d : WygladFigury.KrycieRastra(f);
                    foreach (var piers in pierscienie)
                    {
                        var pierLinii = piers.Select(c => c.Select(Ekran).ToList()).ToList();
                        // A ring set with no rings, or with an outer ring of fewer than three
                        // points, cannot form a polygon and is skipped entirely, outline included.
                        if (pierLinii.Count == 0 || pierLinii[0].Count < 3) continue;
                        // When a presentation pen applies, the area gets no fill, only the outline
                        // drawn with that pen.
                        var wlasnyPen = !blok && PioroPrezentacji(f, warstwa) != null;
                        // Raster i wypełnienie z dziurami przycinane wspólną geometrią obrysu (even-odd) — dziura zostaje dziurą.
                        if (obraz != null)
                            using (ctx.PushGeometryClip(GeometriaEvenOdd(pierLinii)))
                            using (ctx.PushOpacity(krycie))
                            {
                                ctx.DrawImage(obraz, ramka);
                            }
                        else if (!wlasnyPen)
                        {
                            // With holes present, the fill is clipped by the even-odd geometry of
                            // all rings. With only the outer ring, the fill is drawn directly.
                            if (pierLinii.Count > 1)
                            {
                                var geo = GeometriaEvenOdd(pierLinii);
                                using (ctx.PushGeometryClip(geo))
                                    RysujWypelnienie(ctx, pierLinii[0], stylPow);
                            }
                            else { RysujWypelnienie(ctx, pierLinii[0], stylPow); }
                        }
                        // Obrys każdego pierścienia.
                        foreach (var l in pierLinii)
                        {
                            for (int i = 1; i < l.Count; i++) ctx.DrawLine(pioroObrysuF, l[i - 1], l[i]);
                            if (l.Count >= 3) ctx.DrawLine(pioroObrysuF, l[l.Count - 1], l[0]); // zamknięcie pierścienia
                        }
                    }
                }
                // Maska/podkład wydruku: ciemnoróżowa przerywana ramka jako narzędzie edytorskie.
                if (f.MaskaWydruku && f.TypPowierzchniowy)
                    foreach (var piersM in f.Czlony())
                        if (piersM.Count >= 3)
                        {
                            // The mask frame is closed explicitly from the last point back to the
                            // first, and only for parts with at least three points.
                            var linM = piersM.Select(Ekran).ToList();
                            for (int i = 1; i < linM.Count; i++) ctx.DrawLine(PioroMaski, linM[i - 1], linM[i]);
                            ctx.DrawLine(PioroMaski, linM[linM.Count - 1], linM[0]);
                        }
                // Opis obiektu powierzchniowego w jego punkcie opisu.
                if (opisy && f.TypPowierzchniowy)
                {
                    var tekst = TekstEtykiety(f);
                    // The label needs both text and a resolvable label point. Otherwise nothing is
                    // written for the area.
                    if (tekst != null && OpisEkran(f) is Point poz)
                    {
                        // Opis w postaci ułamka: licznik/mianownik nad i pod kreską.
                        if (OpisFigury.Ulamek(f) is (string licznik, string mianownik))
                            RysujUlamek(ctx, licznik, mianownik, poz, f.KatOpisu ?? 0, pedzelOpisu, wysOpisuPx);
                        else if (f.KatOpisu is double kop)
                            RysujEtykieteObroconą(ctx, tekst, poz, kop, pedzelOpisu, wysOpisuPx);
                        else
                            RysujEtykiete(ctx, tekst, poz, pedzelOpisu, true, wysOpisuPx);
                    }
                }
                if (ReferenceEquals(f, _wybranaFig))
                {
                    // Element wybrany: obwódka punktu albo linie członów kolorem zaznaczenia.
                    var pioroAkt = AktywnaFiguraPioro();
                    if (f.TypPunktowy)
                        foreach (var w in f.Punkty)
                        {
                            var punktEkr = Ekran(w);
                            // Selected points get a ring 3 px larger than the point size plus a
                            // small filled dot of radius 2.2 at the centre.
                            ctx.DrawEllipse(null, pioroAkt, punktEkr, rozmiarPunktu + 3, rozmiarPunktu + 3);
                            ctx.DrawEllipse(AktywnaFiguraPedzel(), null, punktEkr, 2.2, 2.2);
                        }
                    else foreach (var piersSel in f.Czlony())
                        {
                            // Lines and areas are highlighted part by part as open polylines, so
                            // the closing edge of an area ring is not redrawn.
                            var linSel = piersSel.Select(Ekran).ToList();
                            for (int i = 1; i < linSel.Count; i++) ctx.DrawLine(pioroAkt, linSel[i - 1], linSel[i]);
                        }
                }
            }
        }
        // Odłożone markery punktów rysowane na końcu, ponad całą resztą.
        foreach (var narysuj in punktyNaWierzchu) narysuj();
    }

    private static string? TekstEtykiety(WorkFeature f) => f.TekstOpisu();

    /// <summary>Punkt opisu figury w pikselach ekranu, liczony od jej domyślnego węzła opisu.</summary>
    private Point? OpisEkran(WorkFeature f)
    {
        // With no default label node the feature has no label position, and callers skip its
        // label.
        if (OpisFigury.PunktDomyslny(f) is not Wspolrzedna dom) return null;
        return Ekran(OpisFigury.PunktOpisu(f, dom));
    }

    /// <summary>
    /// Returns the plain average of all screen coordinates in every point list. Ring points and
    /// repeated points all count.
    /// </summary>
    private Point SrodekEkranowy(WorkFeature f)
    {
        double sx = 0, sy = 0; int n = 0;
        foreach (var piers in f.ListyPunktow())
            foreach (var w in piers)
            {
                var punktEkr = Ekran(w);
                sx += punktEkr.X; sy += punktEkr.Y; n++;
            }
        // A feature with no points yields (0,0) rather than dividing by zero.
        return n == 0 ? new Point() : new Point(sx / n, sy / n);
    }

    /// <summary>Etykieta jednowierszowa; opis wielowierszowy wyrównywany wg podanego wyrównania.</summary>
    private static FormattedText TekstWierszowy(string tekst, double rozmiar, IBrush pedzel, TextAlignment wyrownanie)
    {
        var linia = new FormattedText(tekst, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, rozmiar, pedzel);
        // For multi-line text, MaxTextWidth is set just above the natural width so the alignment
        // acts within the text's own box. Single-line text keeps its default layout.
        if (tekst.Contains('\n')) { linia.MaxTextWidth = linia.Width + 1; linia.TextAlignment = wyrownanie; }
        return linia;
    }
}
