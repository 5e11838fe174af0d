/*
 * Builds candidate rings from a marked block and asks the active object's session to insert them
 * as enklawy, or removes one at the active point. It also routes keyboard shortcuts for object
 * creation, Tab navigation, the print sheet and drawing tools. Both edit methods follow the same
 * order: confirm the first change, run the session call between ZacznijFragmenty and
 * ZakonczFragmenty, then invalidate the changed geometry, refresh the map and re-select the
 * object. Several key handlers return early when a TextBox, AutoCompleteBox or ComboBox has focus,
 * so typing in those controls is not taken as a shortcut.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System.Linq;
using System.Collections.Generic;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

public partial class MainWindow
{
    /// <summary>Powierzchnie bloku kandydujące na wyspę — kandydat per obiekt powierzchniowy i per figura
    /// z warstw roboczych.</summary>
    private List<WstawianieEnklaw.Kandydat> KandydaciEnklaw(ObiektGml? aktywny)
    {
        // Returns an empty list when nothing is active, so the caller reports "no surface objects
        // in block" rather than failing.
        var lista = new List<WstawianieEnklaw.Kandydat>();
        if (aktywny == null) return lista;
        // Block ids are matched by exact ordinal comparison of GmlId strings.
        var idBloku = new HashSet<string>(_mapa.BlokGmlId, StringComparer.Ordinal);
        // Obiekty powierzchniowe z bazy (pierścień zewnętrzny).
        foreach (var obiekt in _obszar.WszystkieAktywne)
        {
            // Skips objects outside the block and the active object itself; the active one is
            // recognised by Tozsamosc, not by GmlId.
            if (!idBloku.Contains(obiekt.GmlId) || obiekt.Tozsamosc.Equals(aktywny.Tozsamosc)) continue;
            // Counts only exteriors that pass the ring check. A second valid exterior is labelled
            // " (część 2)", and a single one gets no suffix.
            var czesc = 0;
            foreach (var czEx in obiekt.Element.Descendants(Ns.Gml + "exterior"))
            {
                // Only the first ring parsed from each exterior element is used, and rings with
                // fewer than 3 points are dropped. The label ends with the last six characters of
                // LokalnyId, or the whole id when it is shorter: "ABCDEFGH" gives "…CDEFGH", and
                // "AB" gives "…AB".
                var piercien = ParserGeometrii.Pierscienie(czEx).FirstOrDefault();
                if (piercien == null || piercien.Count < 3) continue;
                czesc++;
                lista.Add(new WstawianieEnklaw.Kandydat(
                    obiekt.NazwaKlasy + " …" + obiekt.Id.LokalnyId[^Math.Min(6, obiekt.Id.LokalnyId.Length)..] +
                    (czesc > 1 ? $" (część {czesc})" : ""), piercien));
            }
        }
        // Figury powierzchniowe z warstw roboczych w bloku.
        foreach (var wf in _mapa.BlokWorkData)
        {
            // A polygon contributes itself and a multi-surface contributes its components, or none
            // when Skladowe is null. Any other kind contributes nothing.
            IEnumerable<WorkFeature> skladowe = wf.Rodzaj == RodzajFeatury.Wielokat ? new[] { wf }
                : wf.Rodzaj == RodzajFeatury.MultiPowierzchniowy ? wf.Skladowe ?? new List<WorkFeature>()
                : System.Array.Empty<WorkFeature>();
            foreach (var skl in skladowe)
            {
                // Only the first ring of each figure is passed on. The label prefers Numer, then
                // Kod, then a generic text.
                if (skl.Pierscienie.Count == 0 || skl.Pierscienie[0].Count < 3) continue;
                lista.Add(new WstawianieEnklaw.Kandydat(
                    "figura " + (!string.IsNullOrEmpty(wf.Numer) ? $"„{wf.Numer}”" :
                        !string.IsNullOrEmpty(wf.Kod) ? $"„{wf.Kod}”" : "z warstwy roboczej"), skl.Pierscienie[0]));
            }
        }
        return lista;
    }

    private async System.Threading.Tasks.Task WstawEnklawyZBloku()
    {
        var obj = _aktywny;
        // The active object must have an edit session, because the insertion and the later
        // re-lookup both go through it.
        if (obj == null || _obszar.SesjaObiektu(obj) is not { } sesja)
        { _status.Text = "Najpierw wskaż obiekt powierzchniowy."; return; }
        var kandydaci = KandydaciEnklaw(obj);
        if (kandydaci.Count == 0)
        { _status.Text = "W bloku nie ma obiektów powierzchniowych — zaznacz je jako blok."; return; }
        // When the user declines the confirmation, the method stops here, before any fragments are
        // opened.
        if (!await _mapa.PotwierdzPierwszaZmiane(obj)) { _status.Text = "Operacja anulowana."; return; }
        try
        {
            var baza = _obszar.Wczytana(obj.Baza);
            // Uses the srsName found in the loaded base document, or falls back to an EPSG URN
            // built from Ustawienia.UkladEPSG.
            var srs = ParserGeometrii.WykryjSrsName(baza?.Dokument) ?? $"urn:ogc:def:crs:EPSG::{Ustawienia.UkladEPSG}";
            var styl = new StylGeometrii(srs, "EPSG::9651");
            var fragmenty = _obszar.ZacznijFragmenty(obj.Baza, false);
            IReadOnlyDictionary<ObiektGml, ObiektGml> zmienione;
            WstawianieEnklaw.Wynik wynik;
            // The finally block closes the fragments even when WstawEnklawy throws; the exception
            // then reaches the outer catch.
            try
            {
                (zmienione, wynik) = sesja.WstawEnklawy(obj, kandydaci, styl, DateTime.Now);
            }
            finally
            {
                _obszar.ZakonczFragmenty(fragmenty);
            }
            // Logged even when nothing was inserted, so skipped reasons end up in the log too.
            Dziennik.Zapisz($"Enklawy z bloku → {obj.NazwaKlasy} {obj.GmlId}: wstawiono {wynik.Wstawione} z {kandydaci.Count}" +
                            (wynik.Pominiete.Count > 0 ? $"; pominięte: {string.Join("; ", wynik.Pominiete)}" : ""));
            if (wynik.Wstawione > 0)
            {
                // Invalidates every object the session returned as changed, plus the active
                // object's own GmlId.
                _mapa.UniewaznijGeometrie(zmienione.Values.Select(v => v.GmlId).Append(obj.GmlId));
                _mapa.UniewaznijOpisy(obj.Baza);
                _mapa.Odswiez(obj.Baza);
                _mapa.OdznaczBlok();
                // The session may replace the object during the edit, so _aktywny is swapped for
                // the current version looked up by Tozsamosc. The side panel is rebuilt only if it
                // is visible.
                if (sesja.Aktywna(obj.Tozsamosc) is { } o2)
                {
                    _aktywny = o2;
                    _mapa.UstawWybrany(o2.GmlId, false);
                    if (_okno is { IsVisible: true })
                        _okno.Buduj(o2, sesja);
                }
                AktualizujMenu();
                AktualizujTytul();
            }
            _status.Text = wynik.Wstawione > 0
                ? $"Wstawiono enklaw: {wynik.Wstawione}"
                  + (wynik.Pominiete.Count > 0 ? $", pominięto: {wynik.Pominiete.Count} — szczegóły w oknie." : ".")
                : "Nie wstawiono żadnej enklawy — szczegóły w oknie.";
            // Skipped candidates trigger the error sound and a dialog listing each reason, whether
            // or not anything was inserted.
            if (wynik.Pominiete.Count > 0)
            {
                Dzwiek.Blad();
                OknoKomunikat.Pokaz(this, "Wstawianie enklaw",
                    (wynik.Wstawione > 0 ? $"Wstawiono enklaw: {wynik.Wstawione}. Pominięto: {wynik.Pominiete.Count}." : "Nie wstawiono żadnej enklawy — obiekt pozostał bez zmian.") + "\n\n" + string.Join("\n", wynik.Pominiete.Select(p => "• " + p)));
            }
        }
        catch (Exception ex)
        {
            // Errors from either the refresh steps or the session call are logged and shown in the
            // status bar.
            Diagnostyka.Loguj(ex, "WstawEnklawyZBloku");
            Dzwiek.Blad();
            _status.Text = "Nie udało się wstawić enklaw: " + ex.Message;
        }
    }

    private async System.Threading.Tasks.Task UsunEnklaweZAktywnymPunktem()
    {
        var obj = _aktywny;
        // Requires an active point as well as a session; the point identifies which enklawa to
        // remove.
        if (obj == null || _obszar.SesjaObiektu(obj) is not { } sesja || (_mapa.AktywnyPunkt is not { } pkt))
        { _status.Text = "Ustaw aktywny punkt na wierzchołku enklawy."; return; }
        if (!await _mapa.PotwierdzPierwszaZmiane(obj)) { _status.Text = "Operacja anulowana."; return; }
        try
        {
            string? blad;
            IReadOnlyDictionary<ObiektGml, ObiektGml> zmienione;
            var fragmenty = _obszar.ZacznijFragmenty(obj.Baza, false);
            try
            {
                (zmienione, blad) = sesja.UsunEnklawe(obj, pkt, DateTime.Now);
            }
            finally
            {
                _obszar.ZakonczFragmenty(fragmenty);
            }
            // A non-null error from the session ends the method without invalidating or refreshing
            // anything.
            if (blad != null)
            { Dzwiek.Blad(); _status.Text = "Nie usunięto enklawy: " + blad + "."; return; }
            Dziennik.Zapisz($"Usunięto enklawę z {obj.NazwaKlasy} {obj.GmlId} (punkt {pkt.X:F2} {pkt.Y:F2})");
            _mapa.UniewaznijGeometrie(zmienione.Values.Select(v => v.GmlId).Append(obj.GmlId));
            _mapa.UniewaznijOpisy(obj.Baza);
            _mapa.Odswiez(obj.Baza);
            if (sesja.Aktywna(obj.Tozsamosc) is { } o2)
            {
                _aktywny = o2;
                _mapa.UstawWybrany(o2.GmlId, false);
                if (_okno is { IsVisible: true })
                    _okno.Buduj(o2, sesja);
            }
            AktualizujMenu();
            AktualizujTytul();
            // Undo is offered through Ctrl+Z, which KlawiszEdycji treats as an edit shortcut.
            _status.Text = "Usunięto enklawę (Ctrl+Z cofa).";
        }
        catch (Exception ex)
        {
            Diagnostyka.Loguj(ex, "UsunEnklawe");
            Dzwiek.Blad();
            _status.Text = "Nie udało się usunąć enklawy: " + ex.Message;
        }
    }

    // ---------------- klawiatura -----------------

    /// <summary>Czy klawisz jest skrótem edycji: Ctrl+S/Y/Z (bez Alt), Insert, Delete, F2
    /// oraz D, G, H, K, P, T bez Ctrl i Alt.</summary>
    private static bool KlawiszEdycji(KeyEventArgs e)
    {
        // "ctrl" means Control held without Alt, so Ctrl+Alt chords match neither the Ctrl group
        // nor the letter group.
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control)
                    && !e.KeyModifiers.HasFlag(KeyModifiers.Alt);
        if (ctrl && e.Key is Key.S or Key.Y or Key.Z) return true;
        // Insert, Delete and F2 count as edit keys with any modifiers.
        if (e.Key is Key.Insert or Key.Delete or Key.F2) return true;
        if (!ctrl && !e.KeyModifiers.HasFlag(KeyModifiers.Alt)
            && e.Key is Key.D or Key.G or Key.H or Key.K or Key.P or Key.T)
            return true;
        return false;
    }

    /// <summary>
    /// T starts a new object and Shift+T starts one modelled on the active object. Other modifiers,
    /// read-only view and a creation already in progress are ignored.
    /// </summary>
    private void NaKlawiszTworzenie(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.T) return;
        if (_tylkoPodglad) return;
        if (e.KeyModifiers != KeyModifiers.None && e.KeyModifiers != KeyModifiers.Shift) return;
        if (_mapa.TworzonyKod != null) return;   // już w trakcie tworzenia
        if (FocusManager?.GetFocusedElement() is TextBox or AutoCompleteBox or ComboBox) return;
        if (e.KeyModifiers == KeyModifiers.Shift)
            OnNowyObiektGmlJakAktywny(sender, new RoutedEventArgs());
        else
            OnNowyObiektGml(sender, new RoutedEventArgs());
        e.Handled = true;
    }

    private void NaKlawiszPunktu(object? sender, KeyEventArgs e)
    {
        // Apps or Shift+F10 opens the active object's menu from the keyboard, and beeps when there
        // is no active object.
        if (e.Key == Key.Apps || (e.Key == Key.F10 && e.KeyModifiers == KeyModifiers.Shift))
        {
            if (FocusManager?.GetFocusedElement() is TextBox or AutoCompleteBox or ComboBox) return;
            if (_mapa.MenuObiektuAktywnegoZKlawiatury()) { e.Handled = true; return; }
            Dzwiek.Blad();
            _status.Text = "Brak obiektu aktywnego — nie ma czego pokazać w menu.";
            return;
        }
        // Tab is checked in a fixed order of precedence. In print sheet mode it is left unhandled
        // for NaKlawiszArkusza, then label cycling wins, then figure descriptions, then
        // active-point stepping.
        if (e.Key != Key.Tab) return;
        if (e.KeyModifiers != KeyModifiers.None && e.KeyModifiers != KeyModifiers.Shift) return;
        if (_mapa.TrybArkuszaWydruku) return;                                // tam Tab = obrót arkusza
        if (_mapa.EtykietaObiekt != null)
        {
            if (FocusManager?.GetFocusedElement() is TextBox or AutoCompleteBox or ComboBox) return;
            _mapa.NastepnaEtykieta(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : +1);   // Shift+Tab = poprzednia etykieta
            e.Handled = true;
            return;
        }
        if (_mapa.TrybOpisuFigury)
        {
            if (FocusManager?.GetFocusedElement() is TextBox or AutoCompleteBox or ComboBox) return;
            _mapa.NastepnyOpis(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1);
            e.Handled = true;
            return;
        }
        if (!_mapa.MaAktywnyPunkt) return;
        if (FocusManager?.GetFocusedElement() is TextBox or AutoCompleteBox or ComboBox) return;
        // The status text changes only when NastepnyPunkt reports a move, but Tab is consumed
        // either way.
        if (_mapa.NastepnyPunkt(e.KeyModifiers.HasFlag(KeyModifiers.Shift)))
            _status.Text = _mapa.OpisAktywnegoPunktu();
        e.Handled = true;
    }

    private void NaKlawiszArkusza(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Tab) return;
        if (!_mapa.TrybArkuszaWydruku) return;
        if (FocusManager?.GetFocusedElement() is TextBox or AutoCompleteBox) return;
        // Tab rotates forward and Shift+Tab backward; other modifier combinations leave the event
        // unhandled.
        if (e.KeyModifiers == KeyModifiers.None) _mapa.ObrocArkusz(+1);
        else if (e.KeyModifiers == KeyModifiers.Shift) _mapa.ObrocArkusz(-1);
        else return;
        e.Handled = true;
    }

    private void NaKlawiszRysowanie(object? sender, KeyEventArgs e)
    {
        // In debug mode, the drawing keys are logged with the current tool, creation code and
        // focused control before any filtering.
        if (Dziennik.Debug && e.Key is Key.Back or Key.Enter or Key.Escape or Key.Z)
            Dziennik.Diag($"klawisz {e.Key} mod={e.KeyModifiers} narzędzie={_mapa.AktualneNarzedzie} " +
                $"tworzony={_mapa.TworzonyKod?.Kod ?? "-"} focus={FocusManager?.GetFocusedElement()?.GetType().Name ?? "-"}");
        // Control and Meta chords are left to other handlers, so Ctrl+Z never closes a figure
        // here.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta)) return;
        // Acts only while one of the four drawing tools is active.
        if (_mapa.AktualneNarzedzie is not (MapView.Narzedzie.Figura or MapView.Narzedzie.Otwor
            or MapView.Narzedzie.Liniowy or MapView.Narzedzie.OtworLiniowy)) return;
        if (FocusManager?.GetFocusedElement() is TextBox or AutoCompleteBox or ComboBox) return;
        switch (e.Key)
        {
            case Key.Back:           // cofnij ostatni wierzchołek
                if (_mapa.CofnijWierzcholek()) e.Handled = true;
                break;
            // This guarded case must stay above plain Escape. With an empty drawing during object
            // creation it aborts the creation and refreshes the drawing bar and menu instead of
            // only cancelling the drawing.
            case Key.Escape when _mapa.TworzonyKod != null && _mapa.RysunekPusty:
                // Esc przy pustym rysunku przerywa tworzenie obiektu.
                _mapa.PrzerwijTworzenieGml();
                PokazPasekRysowania();
                AktualizujMenu();
                e.Handled = true;
                break;
            case Key.Escape:         // Esc anuluje rysowanie
                if (_mapa.AnulujRysowanie()) e.Handled = true;
                break;
            // Enter and Z both finish the figure and are always marked handled, even if
            // ZakonczFigure does nothing.
            case Key.Enter:          // Enter / Z = zamknij figurę
            case Key.Z:
                _mapa.ZakonczFigure();
                e.Handled = true;
                break;
        }
    }
}
