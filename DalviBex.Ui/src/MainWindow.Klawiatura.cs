/*
 * Maps key presses in the main window to map, drawing, selection and project actions, and counts
 * the block objects that could form a relation with the active object. NaKlawisz tests key and
 * modifier combinations in a fixed order and stops at the first match, so an earlier check wins
 * over a later one for the same key. Escape is resolved first, against whichever temporary mode
 * the map reports: excursion, object being created, label move, sign rotation, then any tool or
 * print-sheet choice. Read-only preview then swallows editing keys. The later groups depend on map
 * state: label moving, drawing tools, and finally keys that need an active object or a selected
 * figure.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Data;
using DalviBex.Rdzen;
namespace DalviBex.Ui;
public partial class MainWindow : Window
{
    /// <summary>
    /// Each matching branch sets Handled and returns, so one key press triggers at most one action.
    /// A key that matches nothing is left unhandled.
    /// </summary>
    private void NaKlawisz(object? sender, KeyEventArgs e)
    {
        // Esc kończy trwające narzędzie u jego źródła
        if (e.Key == Key.Escape && _mapa.WrocZWycieczki())
        {
            PokazPasekRysowania();
            e.Handled = true;
            return;
        }
        // The Escape checks are stacked, and the && makes each map query run only for Escape. If
        // WrocZWycieczki returns false, the next mode is tried.
        if (e.Key == Key.Escape && _mapa.TworzonyKod is not null)
        {
            _mapa.PrzerwijTworzenieGml();
            PokazPasekRysowania();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape && _mapa.EtykietaObiekt is not null)
        {
            _mapa.ZakonczPrzesuwanieEtykiety(false);
            ZamknijMigawkeEtykiet();
            PokazPasekRysowania();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape && _mapa.ObracanyObiekt is not null)
        {
            _mapa.ZakonczObrotZnaku(false);
            ZamknijMigawkeEtykiet();
            PokazPasekRysowania();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape)
        {
            // Both values are read before UstawNarzedzie(Brak) runs, so the branches below react
            // to the mode that Esc has just ended, not to the state after the reset.
            bool wArkuszu = _mapa.TrybArkuszaWydruku;
            bool wKierunkuPodzialu = _mapa.AktualneNarzedzie == MapView.Narzedzie.KierunekPodzialu;
            _mapa.UstawNarzedzie(MapView.Narzedzie.Brak);       // Esc domyka trwający tryb
            if (wKierunkuPodzialu && _wznowPodzial is not null)
            {
                // Post queues _wznowPodzial on the UI thread to run after this handler returns,
                // not inside it.
                Avalonia.Threading.Dispatcher.UIThread.Post(_wznowPodzial);  // wróć do podziału
                e.Handled = true;
                return;
            }
            if (wArkuszu)                         // Esc odwołuje wybór arkusza wydruku
            {
                // Both handlers are detached and nulled, so a cancelled sheet choice leaves no
                // listener on ArkuszWydrukuGotowy or ArkuszObrotZmieniony.
                if (_handlerArkusza is not null)
                {   // zdejmij wiszące słuchacze
                    _mapa.ArkuszWydrukuGotowy -= _handlerArkusza;
                    _handlerArkusza = null;
                }
                if (_handlerObrotuArkusza is not null)
                {
                    _mapa.ArkuszObrotZmieniony -= _handlerObrotuArkusza;
                    _handlerObrotuArkusza = null;
                }
                PokazPasekRysowania();
                _status.Text = "Wydruk odwołany.";
            }
            // Escape is marked handled here even when no mode was active.
            e.Handled = true;
            return;
        }
        // In file preview, every key for which KlawiszEdycji returns true is stopped here with a
        // status hint, before any shortcut below can run.
        if (_tylkoPodglad && KlawiszEdycji(e))
        {
            _status.Text = "Podgląd pliku — bez edycji. Aby edytować, naciśnij „Zrób z tego projekt” na belce.";
            e.Handled = true;
            return;
        }
        // Alt+0 — poprzedni widok
        if (e.KeyModifiers == KeyModifiers.Alt && e.Key is Key.D0 or Key.NumPad0)
        {
            // The `is D0 or NumPad0` pattern accepts either zero key, but only with Alt alone.
            _mapa.PoprzedniWidok();
            e.Handled = true;
            return;
        }
        // Ctrl+C/V — kopiowanie i wklejanie obiektu
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.C)
        {
            KopiujObiektDoSchowka();
            e.Handled = true;
            return;
        }
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.V)
        {
            WklejObiektZeSchowka();
            e.Handled = true;
            return;
        }
        // D1..D9 are consecutive enum values, so nr runs from 1 to 9; for D4, (D4 − D1) + 1 = 4.
        // Digits with other modifiers, such as Shift, fall through to later checks.
        if (e.Key >= Key.D1 && e.Key <= Key.D9)            // skrytka widoków: Alt+cyfra = skocz, cyfra = zapamiętaj
        {
            int nr = (int)e.Key - (int)Key.D1 + 1;
            // Ctrl+1/Ctrl+2 are taken only for an active escarpment object; otherwise Ctrl+digit
            // matches neither slot branch below and falls through.
            if (e.KeyModifiers == KeyModifiers.Control && _mapa.AktywnaJestSkarpa && _aktywny is { } ska
                && e.Key is Key.D1 or Key.D2)                       // Ctrl+1/Ctrl+2 = początek / koniec góry skarpy
            {
                // The point name is chosen by the key, and the order comes from the geometry
                // catalog class. If the class is not found, ?. passes null.
                _mapa.UstawPunktGorySkarpy(e.Key == Key.D1 ? "poczatekGorySkarpy" : "koniecGorySkarpy",
                    _katGeometrii.Klasa(ska.Baza.ToString(), ska.NazwaKlasy)?.Kolejnosc);
                e.Handled = true;
                return;
            }
            if (e.KeyModifiers == KeyModifiers.Alt)   { _mapa.OdtworzSlot(nr);  e.Handled = true; return; }
            if (e.KeyModifiers == KeyModifiers.None)  { _mapa.ZapamietajSlot(nr); _status.Text = $"Zapamiętano miejsce {nr} — Alt+{nr} albo kwadracik [{nr}] na pasku Zoom."; e.Handled = true; return; }
        }
        // strzałki przesuwają ekran, plus/minus przybliżają środek
        if (e.KeyModifiers == KeyModifiers.None)
        {
            // With no modifiers, arrows step the view with the sign opposite to the arrow on each
            // axis.
            switch (e.Key)
            {
                case Key.Left:  _mapa.PrzesunKrok(+1, 0); e.Handled = true; return;
                case Key.Right: _mapa.PrzesunKrok(-1, 0); e.Handled = true; return;
                case Key.Up:    _mapa.PrzesunKrok(0, +1); e.Handled = true; return;
                case Key.Down:  _mapa.PrzesunKrok(0, -1); e.Handled = true; return;
                // The zoom factors are reciprocals: 1.25 × 0.80 = 1.0, so one plus followed by one
                // minus returns to the same scale. The scale display is refreshed after each step.
                case Key.Add:      _mapa.ZoomWokolSrodka(1.25); OdswiezSkale(); e.Handled = true; return;
                case Key.Subtract: _mapa.ZoomWokolSrodka(0.80); OdswiezSkale(); e.Handled = true; return;
            }
        }
        if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.U) { OdznaczObiekt(); e.Handled = true; return; }
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.N) { NowyProjekt(); e.Handled = true; return; }
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.Z) { Cofnij(); e.Handled = true; return; }
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.Y) { Ponow(); e.Handled = true; return; }
        // Printing needs an active project with at least one loaded base; otherwise Ctrl+P falls
        // through.
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.P && _projektAktywny && _obszar.LiczbaBaz > 0) { OnWydruk(sender, new RoutedEventArgs()); e.Handled = true; return; }
        if (e.Key == Key.F3 && e.KeyModifiers == KeyModifiers.None) { OnOtworzProjekt(sender, new RoutedEventArgs()); e.Handled = true; return; }
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.G) { OnBlokZaznaczWszystko(sender, new RoutedEventArgs()); e.Handled = true; return; }
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.H) { OnBlokOdznacz(sender, new RoutedEventArgs()); e.Handled = true; return; }
        // The block shortcuts Ctrl+O, Ctrl+Delete, Ctrl+M and Ctrl+U need a non-empty area. Ctrl+W
        // is also allowed when the map has its own data.
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.O && !_obszar.Pusty) { OnBlokInfo(sender, new RoutedEventArgs()); e.Handled = true; return; }
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.Delete && !_obszar.Pusty) { OnBlokUsun(sender, new RoutedEventArgs()); e.Handled = true; return; }
        // Ctrl+L and Ctrl+R differ only in the flag passed to ZaznaczKodemAktywnego, and both need
        // an active object.
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.L && _aktywny is not null) { ZaznaczKodemAktywnego(true); e.Handled = true; return; }
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.R && _aktywny is not null) { ZaznaczKodemAktywnego(false); e.Handled = true; return; }
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.M && !_obszar.Pusty) { WyborMaska(true); e.Handled = true; return; }
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.W && (!_obszar.Pusty || _mapa.MaDaneWlasne)) { PokazWszystkieWarstwy(); e.Handled = true; return; }
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.U && !_obszar.Pusty) { WyborMaska(false); e.Handled = true; return; }
        // Divide and OemQuestion both act as the split key. An active object with an active point
        // is split here first; the figure branch below runs only when there is no active object.
        if (e.Key is Key.Divide or Key.OemQuestion && e.KeyModifiers == KeyModifiers.None && _aktywny is not null && _mapa.AktywnyPunktNr >= 0) { PodzielAktywnyWPunkcie(); e.Handled = true; return; }
        // figura: ten sam klawisz dzieli ją w aktywnym punkcie
        if (e.Key is Key.Divide or Key.OemQuestion && e.KeyModifiers == KeyModifiers.None && _mapa.WybranaFigura is not null
            && _mapa.AktywnyPunktNr >= 0)
        { _mapa.PodzielFigureWPunkcie(); e.Handled = true; return; }
        // F12, F1, F2, F6 and the plain F5 check ignore modifiers. For that reason Ctrl+F5 is
        // tested before F5; with the order reversed, Ctrl+F5 would fit the view instead.
        if (e.Key == Key.F12) { OnTylkoBlok(sender, new RoutedEventArgs()); e.Handled = true; return; }
        // filtr treści: F11 wszystko / Shift+F11 nowe / Alt+F11 zmienione / Alt+Shift+F11 nowe i zmienione
        if (e.Key == Key.F11 && e.KeyModifiers == KeyModifiers.None)                 { UstawFiltr(MapView.FiltrTresci.Wszystko); e.Handled = true; return; }
        if (e.Key == Key.F11 && e.KeyModifiers == KeyModifiers.Shift)                { UstawFiltr(MapView.FiltrTresci.Nowe); e.Handled = true; return; }
        if (e.Key == Key.F11 && e.KeyModifiers == KeyModifiers.Alt)                  { UstawFiltr(MapView.FiltrTresci.Zmienione); e.Handled = true; return; }
        if (e.Key == Key.F11 && e.KeyModifiers == (KeyModifiers.Shift | KeyModifiers.Alt))    { UstawFiltr(MapView.FiltrTresci.NoweIZmienione); e.Handled = true; return; }
        if (e.Key == Key.F1) { OnPomoc(sender, new RoutedEventArgs()); e.Handled = true; return; }
        if (e.Key == Key.F2) { OnZapiszProjekt(sender, new RoutedEventArgs()); e.Handled = true; return; }
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.S) { OnZapiszProjektJako(sender, new RoutedEventArgs()); e.Handled = true; return; }
        if (e.Key == Key.F5 && e.KeyModifiers == KeyModifiers.Control) { OnWlasciwosci(sender, new RoutedEventArgs()); e.Handled = true; return; }   // Ctrl+F5 — właściwości
        if (e.Key == Key.F5) { _mapa.DopasujDoWidoku(); OdswiezSkale(); e.Handled = true; return; }   // całość w widoku
        if (e.Key == Key.F6)    { _mapa.Przerysuj(); e.Handled = true; return; }       // przerysuj, gdy coś poszło nie tak

        // While a label is being moved, Enter ends the move, and Tab or Shift+Tab steps between
        // labels. The S and R shortcuts in the else branch are unavailable during the move.
        if (_mapa.EtykietaObiekt is not null)      // przesuwanie etykiety
        {
            if (e.Key is Key.Enter or Key.Escape) { _mapa.ZakonczPrzesuwanieEtykiety(false); ZamknijMigawkeEtykiet(); PokazPasekRysowania(); e.Handled = true; return; }   // Enter albo Esc = gotowe
            if (e.Key == Key.Tab)   { _mapa.NastepnaEtykieta(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : +1); e.Handled = true; return; }   // Shift+Tab = poprzednia etykieta
        }
        else
        {
        // S on an active object takes priority over S on a selected figure.
        if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.S && _aktywny is not null) { PrzesunEtykiete(); e.Handled = true; return; }
        if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.S && _mapa.WybranaFigura is { } figura)
        {
            // When the figure has no description to move, only a status hint appears.
            // AktualizujMenu runs in both cases.
            if (!_mapa.PrzesunOpisFiguryStart(figura, _mapa.WybranaFiguraWarstwa))
                _status.Text = "Ta figura nie ma opisu do przesunięcia — wpisz etykietę w atrybutach figury.";
            AktualizujMenu();
            e.Handled = true;
            return;
        }
        // R starts a rotation only when none is already in progress.
        if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.R && _aktywny is not null && _mapa.ObracanyObiekt is null) { ObrocZnak(); e.Handled = true; return; }   // R = chwyć znak i obracaj kursorem
        }
        if (e.KeyModifiers == KeyModifiers.Shift && e.Key == Key.X && _mapa.AktywnaRysunkowa is not null)
        { OnRysWspolrzedne(null, new RoutedEventArgs()); e.Handled = true; return; }
        // For the four drawing tools, Z or Enter finish the figure. Backspace and Escape count as
        // handled only when the map call returns true; otherwise the key goes on to later checks.
        if (_mapa.AktualneNarzedzie is MapView.Narzedzie.RysujLinie or MapView.Narzedzie.RysujPoligon
            or MapView.Narzedzie.RysujProstokat or MapView.Narzedzie.RysujOkrag)
        {
            if (e.KeyModifiers == KeyModifiers.None && (e.Key is Key.Z or Key.Enter)) { _mapa.ZakonczFigure(); e.Handled = true; return; }
            if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Back && _mapa.CofnijWierzcholek()) { e.Handled = true; return; }
            if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Escape && _mapa.AnulujRysowanie()) { e.Handled = true; return; }
        }
        // For line and polygon drawing, Shift+S and Shift+F pass false and true to DoPoczatkuRys,
        // and Shift+C starts a new part.
        if (_mapa.AktualneNarzedzie is MapView.Narzedzie.RysujLinie or MapView.Narzedzie.RysujPoligon)
        {
            if (e.KeyModifiers == KeyModifiers.Shift && e.Key == Key.S)              { _mapa.DoPoczatkuRys(false); e.Handled = true; return; }
            if (e.KeyModifiers == KeyModifiers.Shift && e.Key == Key.F)              { _mapa.DoPoczatkuRys(true); e.Handled = true; return; }
            if (e.KeyModifiers == KeyModifiers.Shift && e.Key == Key.C)              { _mapa.NowaCzescRys(); e.Handled = true; return; }
        }
        // These Shift shortcuts are not gated by tool or selection here; every match is marked
        // handled.
        if (e.KeyModifiers == KeyModifiers.Shift && e.Key == Key.K) { WstawLukZPrzeciecia(); e.Handled = true; return; }
        if (e.KeyModifiers == KeyModifiers.Shift && e.Key == Key.O) { WstawOkrag(); e.Handled = true; return; }
        if (e.KeyModifiers == KeyModifiers.Shift && e.Key == Key.U) { ZacznijLukWycinka(); e.Handled = true; return; }
        if (e.KeyModifiers == KeyModifiers.Shift && e.Key == Key.B) { PunktZPomiaruBiegunowego(); e.Handled = true; return; }
        if (e.KeyModifiers == KeyModifiers.Shift && e.Key == Key.L) { WstawElipse(); e.Handled = true; return; }
        if (e.KeyModifiers == KeyModifiers.Shift && e.Key == Key.V) { WierzcholekZPrzeciecia(); e.Handled = true; return; }
        if (e.KeyModifiers == KeyModifiers.Shift && e.Key == Key.M) { PrzesunOstatniOdcinek(); e.Handled = true; return; }
        if (e.KeyModifiers == KeyModifiers.Shift && e.Key == Key.W) { PrzedluzOstatni(); e.Handled = true; return; }
        if (e.KeyModifiers == KeyModifiers.Shift && e.Key == Key.R) { ProstokatZOstatniego(); e.Handled = true; return; }
        if (e.KeyModifiers == KeyModifiers.Shift && e.Key == Key.D) { PunktZDomiaruProstokatnego(); e.Handled = true; return; }
        if (e.KeyModifiers == KeyModifiers.Shift && e.Key == Key.P) { OnPodzialOdcinka(null, new RoutedEventArgs()); e.Handled = true; return; }
        if (e.KeyModifiers == KeyModifiers.Shift && e.Key == Key.I && _mapa.RysujePoligon) { _mapa.DodajEnklaweRysowana(); _mapa.Focus(); e.Handled = true; return; }
        // V adds an ordinate only for an active GESUT object with an active point. Otherwise it
        // falls through unhandled.
        if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.V && _aktywny?.Baza == Baza.GESUT) { if (_mapa.AktywnyPunkt is not null) { DodajRzedna(); e.Handled = true; return; } }   // V = rzędna w aktywnym punkcie
        // HasFlag also accepts Shift combined with other modifiers. With nothing under creation,
        // the key falls through to the plain E check below.
        if (e.Key == Key.E && e.KeyModifiers.HasFlag(KeyModifiers.Shift))     // Shift+E — atrybuty tworzonego obiektu, jeszcze w trakcie rysowania
            if (_mapa.TworzonyKod is { } tworzony)
            { AtrybutySzkicu(tworzony, _mapa.SzkicTworzonego()); e.Handled = true; return; }
        // Every check below needs an active object or a selected figure. Without either, the
        // handler returns without marking the key handled.
        if (_aktywny is null && _mapa.WybranaFigura is null) { return; }
        // K, B, E, P, Q and Delete below compare only the key, so they also fire with modifiers
        // held.
        if (e.Key == Key.K) { KontynuujZaznaczony(); e.Handled = true; return; }
        // X intersects only when no tool is active.
        if (e.Key == Key.X && (_aktywny is not null || _mapa.WybranaFigura is not null)
            && _mapa.AktualneNarzedzie == MapView.Narzedzie.Brak)
        {
            _mapa.PrzeciecieWAktywny(null); e.Handled = true; return;
        }
        if (e.Key == Key.B) { PrzelaczBlokZaznaczonej(); e.Handled = true; return; }
        if (e.Key == Key.E) { OtworzAtrybuty(-1); e.Handled = true; return; }
        if (e.Key == Key.P) { _mapa.OdwrocKolejnoscPunktow(); e.Handled = true; return; }
        // For an escarpment, G sets the top start point. If no object is active, it falls to the
        // next check, which also needs one.
        if (e.Key == Key.G && _mapa.AktywnaJestSkarpa) { if (_aktywny is { } ska) { _mapa.UstawPunktGorySkarpy("poczatekGorySkarpy", _katGeometrii.Klasa(ska.Baza.ToString(), ska.NazwaKlasy)?.Kolejnosc); e.Handled = true; return; } }
        if (e.Key == Key.G && _aktywny is not null) { ObiektPrzesunietyZAktywnego(); e.Handled = true; return; }
        if (e.Key == Key.H && e.KeyModifiers == KeyModifiers.None) { EdytujWysokoscPunktu(); e.Handled = true; return; }   // H = wysokość aktywnego punktu
        if (e.KeyModifiers == KeyModifiers.None && _mapa.MaAktywnyPunkt && _mapa.AktualneNarzedzie is MapView.Narzedzie.Brak or MapView.Narzedzie.Pomiar)
        {   // Backspace usuwa aktywny punkt, M go przesuwa, I wstawia punkt za nim
            if (e.Key == Key.Back) { UsunAktywnyPunkt(); e.Handled = true; return; }
            if (e.Key == Key.M) { RozpocznijPrzesuwaniePunktu(); e.Handled = true; return; }
            if (e.Key == Key.I) { RozpocznijDodawaniePunktu(); e.Handled = true; return; }
        }
        // For stairs, L starts a directional polyline, using the order from the geometry catalog,
        // and returns focus to the map.
        if (e.Key == Key.L && _mapa.AktywneSaSchody && _aktywny is { } schody)
        {
            _mapa.RozpocznijPolilinieKierunkowa(_katGeometrii.Klasa(schody.Baza.ToString(), schody.NazwaKlasy)?.Kolejnosc);
            _mapa.Focus();
            e.Handled = true; return;
        }
        // Q and E open attributes with +1 and −1. Delete is the last check, so it needs no return.
        if (e.Key == Key.Q) { OtworzAtrybuty(+1); e.Handled = true; return; }
        if (e.Key == Key.Delete) { UsunAktywny(); e.Handled = true; }
    }
    /// <summary>Ile obiektów z bloku tej samej bazy może wejść w relację z aktywnym obiektem
    /// według katalogu relacji.</summary>
    private int IleMozliwychRelacji()
    {
        // Without an active object there is nothing to relate to.
        if (_aktywny is not { } a) { return 0; }
        // The block ids go into an ordinal set, so lookups are exact and case-sensitive, and
        // repeated ids collapse into one.
        var ids = _mapa.BlokGmlId.ToHashSet(StringComparer.Ordinal);
        if (ids.Count == 0) { return 0; }   // pusty blok — brak kandydatów
        string baza = a.Baza.ToString();
        int n = 0;
        // An object counts when its id is in the block, its base matches, and it is not the active
        // object itself. It also needs one of three catalog roles: with itself as source of an
        // in-range operation, or with the active object as source of a relative relation or an
        // in-range operation. The || stops at the first match, so each object adds at most 1.
        // Example: a block of three ids holding the active object, one object of another base and
        // one related object gives 1.
        foreach (var s in _obszar.WszystkieAktywne)
            if (ids.Contains(s.GmlId) && s.Baza == a.Baza && !s.Tozsamosc.Equals(a.Tozsamosc))
                if (_katRelacji.Rola(baza, s.NazwaKlasy, a.NazwaKlasy, KategoriaRelacji.OperacjaWZasiegu) is not null
                    || _katRelacji.Rola(baza, a.NazwaKlasy, s.NazwaKlasy, KategoriaRelacji.ZwiazekWzglednyZObiektem) is not null
                    || _katRelacji.Rola(baza, a.NazwaKlasy, s.NazwaKlasy, KategoriaRelacji.OperacjaWZasiegu) is not null)
                    n++;
        // For an active object and a non-empty block, 0 means no object in the block has a
        // catalogued relation.
        return n;
    }
}
