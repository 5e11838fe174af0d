/*
 * Handles work-layer figures from the main window. It covers a non-modal figure window (at most
 * one open), the appearance of one figure or a block, and restoring a GML object ended in this
 * work from the bin. It also covers reordering a figure's points and saving a range figure as a
 * GML polygon for a survey notification. Work-layer changes start with _obszar.ZapamietajRobocza,
 * and GML changes run between ZacznijFragmenty and ZakonczFragmenty. Afterwards the map is
 * refreshed and the menus are updated.
 */
using System.Globalization;
using System.Xml.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Figury warstw roboczych: okno figury, wygląd figury i bloku figur, przywracanie obiektów GML z kosza,
/// kolejność punktów, zakres pracy z figury i jego zapis do zgłoszenia pracy geodezyjnej.
/// </summary>
public partial class MainWindow
{
    /// <summary>Pozycja menu „Wybór punktu” (podmenu, do którego <see cref="KontekstMenuFigury.DodajPozycje"/> dokłada pozycje).</summary>
    private struct PozycjaWyboruPunktu
    {
        public MenuItem wyborF;
    }

    /// <summary>Pozycja menu figury: akcja, po której mapa wraca do fokusu.</summary>
    private sealed class AkcjaMenuFigury
    {
        /// <summary>
        /// Both fields must be set before Klik runs; null! only suppresses the nullable warning.
        /// </summary>
        public KontekstMenuFigury kontekst = null!;
        public Action akcja = null!;

        /// <summary>
        /// Runs the action, then returns keyboard focus to the main window's map through
        /// kontekst.glowneOkno.
        /// </summary>
        internal void Klik(object? sender, RoutedEventArgs e)
        {
            akcja();
            kontekst.glowneOkno._mapa.Focus();
        }
    }

    /// <summary>Niemodalne okno figury (atrybuty, wysokość, wykaz wierzchołków z podświetleniem punktu aktywnego).</summary>
    private void PokazOknoFigura(WarstwaRobocza w, WorkFeature f)
    {
        // Closes any previous figure window, so only one is open at a time.
        _oknoFig?.Close();
        // The callback given to the window takes a work-layer snapshot, clears the figure's
        // Dodatkowe and PrzesuniecieOpisu, then redraws and updates the menu.
        var okno = new OknoFigura(w, f, () =>
        {
            _obszar.ZapamietajRobocza(false);
            f.Dodatkowe = null;
            f.PrzesuniecieOpisu = null;
            _mapa.OdswiezDaneWlasne();
            AktualizujMenu();
        });
        // The field is cleared only if it still points at this window, so a late Closed event
        // never drops a newer window.
        okno.Closed += (_, _) => { if (ReferenceEquals(_oknoFig, okno)) _oknoFig = null; };
        _oknoFig = okno;
        okno.Show(this);
        // Called after Show so the open window highlights the map's current active point.
        okno.PodswietlPunkt(_mapa.AktywnyPunkt);
    }

    /// <summary>Wygląd graficzny figury albo (przy kilku) bloku figur warstwy.</summary>
    private async void PokazOknoWygladu(WarstwaRobocza w, List<WorkFeature> figury)
    {
        // An empty list does nothing; the first figure seeds the dialog.
        if (figury.Count == 0) return;
        var f = figury[0];
        // The last argument is true only when a single figure is edited.
        var wyglad = await OknoWygladu.Pokaz(this, w, f, figury.Count == 1);
        if (wyglad is null) return;
        _obszar.ZapamietajRobocza(false);
        // Several figures get the style as a block through the map. A single figure keeps it as
        // its own manual style, Reczny.
        if (figury.Count > 1) _mapa.UstawWygladBloku(w, f, wyglad);
        else f.Reczny = wyglad;
        _mapa.OdswiezDaneWlasne();
        AktualizujMenu();
        _status.Text = figury.Count > 1 ? $"Wygląd bloku: {Polszczyzna.DoMowy(figury.Count, "obiekt", "obiekty", "obiektów")}." : "Wygląd obiektu zmieniony.";
    }

    /// <summary>Przywrócenie obiektu GML usuniętego w tej pracy (figura kosza z jego <c>gml:id</c>).</summary>
    private void PrzywrocObiektGml(WarstwaRobocza w, WorkFeature f, string gidWykr) => PrzywrocWykreslonyObiekt(gidWykr, w, f);

    /// <summary>
    /// Obiekt GML zamknięty w tej pracy wraca jako wersja bieżąca (bez dat końca); jego figura znika z kosza.
    /// Całość cofa jedno „Cofnij”.
    /// </summary>
    private void PrzywrocWykreslonyObiekt(string gidWykr, WarstwaRobocza w, WorkFeature f)
    {
        ObiektGml? o = null;
        SesjaEdycji? sesja = null;
        // Searches the loaded bases in order and stops at the first session whose graph has this
        // gml:id.
        foreach (var b in _obszar.WczytaneBazy)
            if (_obszar.Sesja(b) is { } s && s.Graf.Znajdz(gidWykr) is { } x) { o = x; sesja = s; break; }
        if (o is null || sesja is null)
        {
            _status.Text = $"Obiektu {gidWykr} nie ma już w danych — przywrócić go może tylko „Cofnij”.";
            Dzwiek.Blad();
            return;
        }
        // If the object, or another version of the same identity, is current, there is nothing to
        // restore. Only the bin figure is removed, after a work-layer snapshot.
        if (o.Aktywny || sesja.Aktywna(o.Tozsamosc) is not null)
        {
            _obszar.ZapamietajRobocza(false);
            w.Featury.Remove(f);
            _mapa.OdswiezDaneWlasne();
            KolorKosz();
            _status.Text = $"Obiekt {o.NazwaKlasy} ma wersję bieżącą — nie ma czego przywracać; zdjęto go z kosza.";
            return;
        }
        // The snapshot records the element before its end dates are removed. ZakonczFragmenty in
        // finally closes it even if the edit throws, so one undo covers both the element change
        // and the bin removal.
        var migawka = _obszar.ZacznijFragmenty(o.Baza, true);
        try
        {
            migawka?.ZapamietajIstniejacy(o.Element);
            // Removing the koniecWersjaObiekt and koniecObiekt children is what makes the element
            // the current version again.
            o.Element.Elements().Where(e => e.Name.LocalName is "koniecWersjaObiekt" or "koniecObiekt").Remove();
            w.Featury.Remove(f);
        }
        finally { _obszar.ZakonczFragmenty(migawka); }
        _mapa.Odswiez(o.Baza);
        _mapa.OdswiezDaneWlasne();
        KolorKosz();
        // The restored object becomes active and selected on the map.
        _aktywny = o;
        _mapa.UstawWybrany(o.GmlId, false);
        AktualizujMenu();
        AktualizujTytul();
        _status.Text = $"Przywrócono {o.NazwaKlasy} ({o.Baza}) — znów jest wersją bieżącą (Ctrl+Z cofa).";
    }

    /// <summary>
    /// „Zmiana kolejności punktów” figury zaznaczonej: odwrócenie kierunku albo początek w aktywnym wierzchołku
    /// (obrys zamknięty zostaje zamknięty).
    /// </summary>
    private async void UstawRecznie()
    {
        if (_mapa.WybranaFigura is not { } f || _mapa.WybranaFiguraWarstwa is not { } w) return;
        // Starting from the active vertex is offered only for an areal or contour figure, with an
        // active index above 0 and below the point count. Index 0 is already the start.
        bool odAktywnego = _mapa.AktywnyWierzcholek is int a && a > 0 && a < f.Punkty.Count && (f.TypPowierzchniowy || f.ConturJest);
        var sposoby = odAktywnego ? new[] { "Odwróć kierunek", "Zacznij od aktywnego punktu" } : new[] { "Odwróć kierunek" };
        int wybor = await new OknoWybor("Zmiana kolejności punktów",
            $"Obiekt: {Polszczyzna.DoMowy(f.LiczbaWierzcholkow(), "punkt", "punkty", "punktów")}, warstwa „{w.Nazwa}”.", sposoby).Pokaz(this);
        // A negative choice means the dialog was dismissed.
        if (wybor < 0) return;
        if (wybor == 0)
        {
            _mapa.OdwrocKolejnoscFigury(w, f);
            _status.Text = "Odwrócono kolejność punktów obiektu.";
        }
        else
        {
            _obszar.ZapamietajRobocza(false);
            var p = f.Punkty;
            // A closed outline (more than two points, last within 1e-6 of first) loses its closing
            // point before rotating and gets it back afterwards.
            bool zamkniety = p.Count > 2 && p[0].Blisko(p[^1], 1e-6);
            if (zamkniety) p.RemoveAt(p.Count - 1);
            // The modulo covers the case where the active index was the removed closing point.
            // Example: A,B,C,D,A with active 2 gives C,D,A,B,C; with active 4 it gives 4 % 4 = 0,
            // the unchanged A,B,C,D,A.
            int k = _mapa.AktywnyWierzcholek!.Value % p.Count;
            var nowa = p.Skip(k).Concat(p.Take(k)).ToList();
            if (zamkniety) nowa.Add(nowa[0]);
            f.Punkty = nowa;
            // After rotation the new first point is the active one.
            _mapa.UstawAktywny(f, 0);
            _mapa.OdswiezDaneWlasne();
            _status.Text = "Obiekt zaczyna się teraz w punkcie aktywnym.";
        }
        AktualizujStatusAktywnego();
        AktualizujMenu();
    }

    /// <summary>Figura staje się zakresem pracy geodezyjnej.</summary>
    private void UstawFigureJakoZakres(WarstwaRobocza w, WorkFeature f) => UstawZakresPracy(f);

    /// <summary>„Zgłoś pracę geodezyjną…” na figurze zakresu pracy.</summary>
    private async void OtworzSprawozdanie(WorkFeature f) => await ZglosPraceGeodezyjna(f);

    /// <summary>
    /// Zgłoszenie pracy geodezyjnej: granica obszaru pracy z figury zakresu zapisana do pliku GML (obrys i otwory,
    /// w układzie projektu) — do dołączenia do zgłoszenia.
    /// </summary>
    private async Task ZglosPraceGeodezyjna(WorkFeature f)
    {
        // Rings with fewer than three points cannot form a polygon and are dropped.
        var pierscienie = f.Pierscienie.Where(r => r.Count >= 3).ToList();
        if (!f.TypPowierzchniowy || pierscienie.Count == 0)
        {
            await PustyWykaz("Zgłoszenie pracy geodezyjnej", "Zakres pracy musi być obiektem powierzchniowym.");
            return;
        }
        // The suggested name adds the work number, passed through NazwaBezZnakow, when one is set.
        var plik = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Zakres pracy do zgłoszenia",
            SuggestedFileName = "zakres-pracy" + (_obszar.NumerPracy is { Length: > 0 } nr ? "-" + NazwaBezZnakow(nr) : "") + ".gml",
            DefaultExtension = "gml",
            FileTypeChoices = [new FilePickerFileType("GML") { Patterns = ["*.gml"] }],
        });
        if (plik is null) return;
        XNamespace gml = Ns.Gml;
        // srsName takes the URN form with the project EPSG code from settings, formatted in
        // invariant culture.
        var srs = "urn:ogc:def:crs:EPSG::" + Ustawienia.UkladEPSG.ToString(CultureInfo.InvariantCulture);
        XElement Pierscien(List<Wspolrzedna> r, string rola)
        {
            // A ring is closed by repeating its first point unless its last point already lies
            // within 1e-6 of it. Coordinates are written as X Y with two decimals in invariant
            // culture.
            var punkty = (r[0].Blisko(r[^1], 1e-6) ? r : r.Append(r[0]))
                .Select(p => p.X.ToString("0.00", CultureInfo.InvariantCulture) + " " + p.Y.ToString("0.00", CultureInfo.InvariantCulture));
            return new XElement(gml + rola, new XElement(gml + "LinearRing", new XElement(gml + "posList", string.Join(" ", punkty))));
        }
        // The first kept ring is the exterior and every later ring an interior. The collection and
        // polygon get fixed gml:id values.
        var dok = new XDocument(new XDeclaration("1.0", "UTF-8", null),
            new XElement(gml + "FeatureCollection", new XAttribute(XNamespace.Xmlns + "gml", gml.NamespaceName), new XAttribute(gml + "id", "ZakresPracy"),
                new XElement(gml + "featureMember",
                    new XElement(gml + "Polygon", new XAttribute(gml + "id", "ZakresPracy.1"), new XAttribute("srsName", srs),
                        pierscienie.Select((r, i) => Pierscien(r, i == 0 ? "exterior" : "interior"))))));
        try
        {
            await using var s = await plik.OpenWriteAsync();
            // Truncates an existing file so a shorter document leaves no old bytes behind it.
            s.SetLength(0);
            dok.Save(s);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Dzwiek.Blad();
            _status.Text = "Nie udało się zapisać zakresu pracy: " + ex.Message;
            return;
        }
        // The reported area is the absolute shoelace area of the outer ring only; holes are not
        // subtracted here.
        _status.Text = $"Zakres pracy zapisany do zgłoszenia: {plik.Name} (EPSG:{Ustawienia.UkladEPSG}, pole {Math.Abs(PodzialDzialki.PoleGaussa(pierscienie[0])).ToString("0.00", CultureInfo.InvariantCulture)} m²).";
    }
}
