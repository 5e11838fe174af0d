/*
 * Builds the relations section of the object attribute window, and validates and saves the edited
 * attributes when the window closes. BudujRelacje lists the object's outgoing references and the
 * active objects pointing at it as buttons. Those buttons raise the navigation and highlight
 * events, and outgoing rows also get delete buttons. Wartosc and Identyfikator build the short
 * text that describes each related object. Odblokuj sets the unlock flag that ZapiszLubBlad
 * checks, and ZapiszLubBlad runs WalidujWszystko before passing changed values on. All errors and
 * messages go through PokazBledy into one error box.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// Okienko atrybutów obiektu GML.
public sealed partial class OknoAtrybutow : Avalonia.Controls.Window
{
    /// <summary>Kliknięcie relacji — przejście do obiektu.</summary>
    public event Action<string>? WskazanoRelacje;
    /// <summary>Najechanie i zjazd — tylko podświetlenie na mapie, bez zmiany zaznaczenia.</summary>
    public event Action<string>? NajechanoRelacje;
    public event Action<IReadOnlyList<string>>? ZaznaczBlokiem;

    /// <summary>
    /// Each row holds the display text, the target id, whether it can be clicked, and a role. The
    /// role is set only for outgoing references. When there are no rows and the object is not a
    /// handled building, nothing is added at all.
    /// </summary>
    private void BudujRelacje(ObiektGml o, SesjaEdycji sesja)
    {
        var wiersze = new List<(string tekst, string gmlId, bool link, string rola)>();
        // Shows at most 500 references. For example, 620 references give 500 rows plus one inert
        // note row saying 120 more.
        foreach (var r in o.Referencje.Take(500))
        {
            var cel = sesja.Graf.Znajdz(r.CelGmlId);
            // A target missing from the graph shows "poza plikiem" and gets link false, so its
            // button is disabled.
            wiersze.Add(($"-->  {r.Rola} : {cel?.NazwaKlasy ?? "poza plikiem"}{Wartosc(cel)}", r.CelGmlId, cel != null, r.Rola));
        }
        if (o.Referencje.Count > 500)
            wiersze.Add(($"     … i jeszcze {o.Referencje.Count - 500} wskazań — pokazano pierwsze {500}", "", false, ""));
        // Incoming rows have an empty role, so they never get a delete button.
        var wskazujacy = sesja.AktywniWskazujacy(o).ToList();
        foreach (var w in wskazujacy.Take(500))
            wiersze.Add(($"<--  {w.NazwaKlasy}{Wartosc(w)}", w.GmlId, true, ""));
        if (wskazujacy.Count > 500)
            wiersze.Add(($"     … i jeszcze {wskazujacy.Count - 500} wskazań na ten obiekt — pokazano pierwsze {500}", "", false, ""));

        // The parcel button appears only when the UzgodnijDzialki delegate is set. In that case a
        // building with no relations still gets the header and the button.
        var czyBudynek = UzgodnijDzialki != null && o.NazwaKlasy == "EGB_Budynek";
        if (wiersze.Count == 0 && !czyBudynek) return;

        // obiekty do zaznaczenia blokiem — każdy id jeden raz (relacja bywa wielokrotna)
        var cele = o.Referencje.Select(r => r.CelGmlId).Where(sesja.Graf.Zawiera).Distinct().ToList();
        // Outgoing ids are kept only if the graph contains them, but incoming ids are only
        // deduplicated.
        var wskazujace = sesja.AktywniWskazujacy(o).Select(w => w.GmlId).Distinct().ToList();

        var naglowekRelacji = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 10, 0, 3) };
        naglowekRelacji.Children.Add(new SelectableTextBlock { Text = "Relacje do innych obiektów", FontWeight = FontWeight.SemiBold, Foreground = NaglowekKolor, VerticalAlignment = VerticalAlignment.Center });
        naglowekRelacji.Children.Add(ZrobBlokiBtn("-->", cele, "Zaznacz jako blok obiekty WSKAZYWANE przez ten obiekt"));
        naglowekRelacji.Children.Add(ZrobBlokiBtn("<--", wskazujace, "Zaznacz jako blok obiekty WSKAZUJĄCE na ten obiekt"));

        // EGB_Budynek: ustal z geometrii, które działki zabudowuje (dzialkaZabudowana)
        if (czyBudynek)
        {
            // The label depends on whether a dzialkaZabudowana reference already exists.
            var czyJest = o.Referencje.Any(r => r.Rola == "dzialkaZabudowana");
            var btnDzialki = new Button { Content = czyJest ? "Zaktualizuj relacje" : "Utwórz relacje", HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(8, 1), FontSize = 12, Cursor = new Cursor(StandardCursorType.Hand) };
            ToolTip.SetTip(btnDzialki, "Ustal z geometrii, które działki budynek zabudowuje");
            btnDzialki.Click += (_, _) =>
            {
                // The delegate is checked again at click time. An empty returned string hides the
                // error box.
                if (UzgodnijDzialki != null) PokazKomunikat(UzgodnijDzialki(o));
            };
            // The Auto column holds the header, and the star column pushes the button to the
            // right.
            var ramka = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            Grid.SetColumn(naglowekRelacji, 0);
            Grid.SetColumn(btnDzialki, 1);
            btnDzialki.VerticalAlignment = VerticalAlignment.Center;
            btnDzialki.Margin = new Thickness(8, 10, 0, 3);
            ramka.Children.Add(naglowekRelacji);
            ramka.Children.Add(btnDzialki);
            _relacje.Children.Add(ramka);
        }
        else _relacje.Children.Add(naglowekRelacji);

        var lista = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        // Horizontal scrolling is disabled, so long rows are trimmed with an ellipsis instead of
        // widening the list.
        _przewijanieRelacji = new ScrollViewer { Content = lista, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var ramka2 = new Border { BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Color.FromRgb(210, 210, 210)), Margin = new Thickness(0, 0, 18, 0), Child = _przewijanieRelacji };
        var tekstFontFamily = new FontFamily("Consolas, Menlo, DejaVu Sans Mono, monospace");
        foreach (var (tekst, gmlId, link, rola) in wiersze)
        {
            // Note rows and out-of-file targets are disabled, so they raise no events.
            var przycisk = new Button
            {
                Content = tekst,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(6, 3),
                FontFamily = tekstFontFamily,
                FontSize = 13,
                IsEnabled = link,
                Cursor = link ? new Cursor(StandardCursorType.Hand) : Cursor.Default
            };
            // Content jako sam string zwija '…' do środka na pierwszej spacji — jako TextBlock idzie na koniec
            if (tekst is string s) przycisk.Content = new TextBlock { Text = s, TextTrimming = TextTrimming.CharacterEllipsis, FontFamily = tekstFontFamily, FontSize = 13 };
            if (link)
            {
                ToolTip.SetTip(przycisk, "Najedź — obwódka na mapie; kliknij — przejdź do obiektu");
                ToolTip.SetShowDelay(przycisk, 3000);
                przycisk.Click += (_, _) => WskazanoRelacje?.Invoke(gmlId);
                przycisk.PointerEntered += (_, _) => NajechanoRelacje?.Invoke(gmlId);
                // Leaving the row sends an empty id, so the highlight on the map can be cleared.
                przycisk.PointerExited += (_, _) => NajechanoRelacje?.Invoke("");
            }
            // rola niepusta — wskazanie wychodzące z tego obiektu.
            // Usuwa tylko wskazanie, sam obiekt zostaje.
            if (rola.Length > 0 && UsunRelacje != null)
            {
                var usun = new Button
                {
                    Content = "✕",
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(8, 3),
                    FontSize = 13,
                    Foreground = new SolidColorBrush(Color.FromRgb(150, 60, 60)),
                    Cursor = new Cursor(StandardCursorType.Hand),
                    VerticalAlignment = VerticalAlignment.Center
                };
                ToolTip.SetTip(usun, "Usuń to wskazanie");
                // The lambda captures this row's role and target id, and shows the delegate's
                // result as a message.
                usun.Click += (_, _) => PokazKomunikat(UsunRelacje(o, rola, gmlId));
                // The delete button sits in the Auto column, to the left of the stretching row
                // button.
                var wiersz = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
                Grid.SetColumn(usun, 0);
                Grid.SetColumn(przycisk, 1);
                wiersz.Children.Add(usun);
                wiersz.Children.Add(przycisk);
                lista.Children.Add(wiersz);
            }
            else lista.Children.Add(przycisk);
        }
        _relacje.Children.Add(ramka2);
    }

    /// <summary>
    /// Returns "" for null. Otherwise it joins the identifier, the catalog name in parentheses and
    /// the elevation lines, separated by two spaces, with three spaces in front. For example, id
    /// "12" and name "A" give "   12  (A)".
    /// </summary>
    private static string Wartosc(ObiektGml? o)
    {
        if (o == null) return "";
        var wartosci = new List<string>();
        var opis = Identyfikator(o);
        if (opis.Length > 0) wartosci.Add(opis);
        // nazwa obiektu z katalogu mapy
        var info = KatalogMapyStatyczny?.Dopasuj(o.NazwaKlasy, a => o.Element.Elements().FirstOrDefault(x => x.Name.LocalName == a)?.Value);
        if (info?.Nazwa is { Length: > 0 }) wartosci.Add("(" + info.Nazwa + ")");
        // The number of decimal places comes from the catalog and defaults to 2 when there is no
        // catalog.
        var miejsca = KatalogMapyStatyczny?.Opisy.MiejscaDziesietne ?? 2;
        var (wierszeRzednej, _) = OpisyMapy.WierszeRzednej(o.Element, miejsca);
        var opisRzednej = string.Join(" / ", wierszeRzednej.Where(w => !string.IsNullOrEmpty(w)));
        if (opisRzednej.Length > 0) wartosci.Add(opisRzednej);
        return wartosci.Count > 0 ? "   " + string.Join("  ", wartosci) : "";
    }

    /// <summary>
    /// Returns the first non-blank, trimmed value in list order, so idPunktu wins over
    /// numerPorzadkowy when both are present. Only direct children are read, and "" is returned if
    /// none match.
    /// </summary>
    private static string Identyfikator(ObiektGml o)
    {
        string[] kolejka = ["idPunktu", "idDzialki", "idBudynku", "idLokalu", "idJednostkiRejestrowej", "idObrebu",
                           "idJednostkiEwidencyjnej", "idKonturu", "idKlasouzytku", "oznWMaterialeZrodlowym", "numerPorzadkowy"];
        foreach (var nazwa in kolejka)
            if (o.Element.Elements().FirstOrDefault(e => e.Name.LocalName == nazwa)?.Value?.Trim() is { Length: > 0 } wartosc)
                return wartosc;
        return "";
    }
    /// <summary>
    /// True as soon as any active object pointing at the elevation has a class starting with
    /// GES_Przewod.
    /// </summary>
    private static bool PrzyPrzewodzie(ObiektGml rzedna, SesjaEdycji sesja)
    {
        foreach (var wskazujacy in sesja.AktywniWskazujacy(rzedna))
            if (wskazujacy.NazwaKlasy.StartsWith("GES_Przewod", StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// True only when at least one object points at the elevation and none of them is a
    /// GES_Przewod. With no pointers, both this method and PrzyPrzewodzie return false.
    /// </summary>
    private static bool PrzyUrzadzeniu(ObiektGml rzedna, SesjaEdycji sesja)
    {
        var ma = false;
        foreach (var wskazujacy in sesja.AktywniWskazujacy(rzedna))
        {
            if (wskazujacy.NazwaKlasy.StartsWith("GES_Przewod", StringComparison.Ordinal)) return false;
            ma = true;
        }
        return ma;
    }
    /// <summary>
    /// Returns null when no direct child has that local name.
    /// </summary>
    private static string? PierwszaWartosc(ObiektGml o, string nazwa) =>
        o.Element.Elements().FirstOrDefault(e => e.Name.LocalName == nazwa)?.Value;

    /// <summary>Odryglowanie — wszystkie pola stają się edytowalne, wolno walidować na wyjściu.</summary>
    private void Odblokuj()
    {
        // ZapiszLubBlad checks this flag. The unlock button is disabled, so unlocking happens
        // once.
        _odblokowane = true;
        _odblokuj.IsEnabled = false;
        foreach (var p in _pola) p.Blokuj(true);
        _klasouzytki?.Blokuj(true);
        // Focus goes to the first field only if there is one.
        if (_pola.Count > 0) _pola[0].Ctrl.Focus();
    }

    /// <summary>
    /// Derived values are refreshed first, so the values read afterwards are current. The returned
    /// list includes land-use errors with a prefix, and an empty list means valid.
    /// </summary>
    private List<string> WalidujWszystko()
    {
        _klasouzytki?.PoleZmienione();
        OdswiezPoleZGeometrii();
        OdswiezKsiege();
        var wartości = new Dictionary<string, string>();
        // Values are keyed by field name, so a later field with the same name overwrites an
        // earlier one.
        foreach (var p in _pola) wartości[p.Nazwa] = p.Czytaj();
        var bledy = new List<string>();
        var kolorki = new HashSet<string>();
        foreach (var p in _pola)
        {
            // Fields without a type are skipped entirely, including the required check.
            if (p.Typ == null) continue;
            // An empty required field is reported unless the validator allows an empty value for
            // this class and attribute. The continue skips the format check for that field.
            if (!p.Typ.Opcjonalny && string.IsNullOrWhiteSpace(wartości[p.Nazwa])
                && !WalidatorGml.PustaDopuszczalna(_obiekt?.NazwaKlasy ?? "", p.Nazwa, p.Typ))
            { kolorki.Add(p.Nazwa); bledy.Add(p.Nazwa + ": atrybut wymagany"); continue; }
            // Multi-valued input is split, and checking stops at the first bad value, so each
            // field gets one error. For multi-valued fields the bad value is quoted in the
            // message.
            foreach (var v in Rozbij(p, wartości[p.Nazwa]))
            {
                var (ok, komunikat) = WalidatorAtrybutu.Sprawdz(p.Typ, v);
                if (!ok) { kolorki.Add(p.Nazwa); bledy.Add(p.Nazwa + ": " + komunikat + (p.Wielokrotne ? " („" + v + "”)" : "")); break; }
            }
        }
        // zależności między atrybutami obiektu
        var obiekt = _obiekt;
        if (obiekt != null)
        {
            foreach (var (atrybut, komunikat) in WalidatorObiektu.SprawdzZaleznosci(_baza, obiekt.NazwaKlasy, wartości))
            { kolorki.Add(atrybut); bledy.Add(atrybut + ": " + komunikat); }
            // The precision check yields at most one attribute/message pair.
            if (WalidatorObiektu.SprawdzPrecyzje(obiekt.NazwaKlasy, wartości) is (var k, var m))
            { kolorki.Add(k); bledy.Add(k + ": " + m); }
        }
        var klasouzytkiBledy = _klasouzytki?.Bledy() ?? new List<string>();
        foreach (var p in _pola) p.Blad(kolorki.Contains(p.Nazwa));
        // If only land-use errors exist, they are shown under their own title without a prefix.
        // Otherwise all errors are shown together, with land-use ones prefixed.
        if (bledy.Count == 0 && klasouzytkiBledy.Count > 0)
            PokazBledy(klasouzytkiBledy, "Błędy w klasoużytkach z GML");
        else
            PokazBledy(bledy.Concat(klasouzytkiBledy.Select(b => "klasoużytki — " + b)).ToList());
        bledy.AddRange(klasouzytkiBledy.Select(b => "klasoużytki — " + b));
        return bledy;
    }

    /// <summary>
    /// Empty text gives an empty list, which hides the error box.
    /// </summary>
    private void PokazKomunikat(string tekst) => PokazBledy(tekst.Length > 0 ? [tekst] : [], "Błędy");

    /// <summary>
    /// Previous rows are cleared every time, and the box is visible only when there are errors.
    /// </summary>
    private void PokazBledy(IReadOnlyList<string> bledy, string tytul = "Błędy")
    {
        TextBlock Wiersz(string t) => new TextBlock { Text = t, Foreground = Brushes.Firebrick, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Padding = new Thickness(0, 0, 0, 2) };
        _bledyLista.Children.Clear();
        _tytulBledow.Text = tytul;
        _pudelkoBledow.IsVisible = bledy.Count > 0;
        if (bledy.Count == 0) return;
        foreach (var b in bledy) _bledyLista.Children.Add(Wiersz("• " + b));
    }

    /// <summary>Walidacja przy zamykaniu — false wstrzymuje zamknięcie.</summary>
    private bool ZapiszLubBlad()
    {
        // When the window is still locked or has no object, messages are cleared and it closes
        // without saving.
        if (!_odblokowane || _obiekt == null) { PokazKomunikat(""); return true; }
        // Any validation error keeps the window open.
        if (WalidujWszystko().Count > 0) return false;
        var zmiany = new Dictionary<string, string>();
        foreach (var p in _pola)
        {
            var w = p.Czytaj();
            // Only values that differ from the field's original value are saved.
            if (w != p.Oryginal) zmiany[p.Nazwa] = w;
        }
        // The rzedna entry is emptied only when other changes exist too. The flag alone adds
        // nothing.
        if (_rzednaDoUsuniecia && zmiany.Count > 0) zmiany["rzedna"] = "";
        PamiecAtrybutow.Zapamietaj(_baza, _obiekt.NazwaKlasy, zmiany);
        // The save is also invoked with an empty dictionary when KlasouzytkiZmienione is set.
        if (zmiany.Count > 0 || KlasouzytkiZmienione != null) ZapiszZmiany?.Invoke(_obiekt, zmiany);
        return true;
    }

    /// <summary>Nazwa kodu z katalogu mapy dla wartości atrybutu obiektu; null, gdy katalogu brak lub nic nie pasuje.</summary>
    private static string? NazwaKoduDla(string nazwaKlasy, string nazwaAtrybutu, string wartosc)
    {
        // The lookup is given a value only for the asked attribute. The result counts only if the
        // match's filter is on that same attribute and lists this value; otherwise null is
        // returned.
        if (string.IsNullOrEmpty(nazwaKlasy) || wartosc.Length == 0) return null;
        var info = KatalogMapyStatyczny?.Dopasuj(nazwaKlasy, a => a == nazwaAtrybutu ? wartosc : null);
        var filtr = info?.Filtr;
        if (filtr == null || filtr.Atrybut != nazwaAtrybutu || !filtr.Wartosci.Contains(wartosc)) return null;
        return info!.Nazwa is { Length: > 0 } n ? n : null;
    }
}
