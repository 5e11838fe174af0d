/*
 * Builds the properties side panel of the print-sheet window. It creates one stacked section per
 * element kind: element name, map, frame and background, label text, north arrow, stamp,
 * land-change register, table and image. Each section is made of Siatka label grids, Sekcja
 * headings, tooltips and buttons, and is added to _wlasciwosci in that fixed order, with the
 * position and centre groups appended last. Each button first checks that Wybrany() is the
 * matching element type, then edits it and calls Zmieniono, PokazWlasciwosci and the refresh
 * helpers. At the end every input control is wired to PrzyjmijPola, which carries field edits back
 * to the selected element.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using DalviBex.Rdzen;
using System;
using System.Linq;

namespace DalviBex.Ui;

/// <summary>Arkusz wydruku: jedna kartka, do niej na żywo układa się mapa, strzałka, ramka i tekst.</summary>
public sealed partial class OknoKreatorWydruku : Window
{
    /// <summary>
    /// Adds children and attaches event handlers without checking for earlier ones, so calling it a
    /// second time would duplicate every section and make each field commit twice per change.
    /// </summary>
    private void BudujWlasciwosci()
    {
        // ---- element ----
        _wlasciwosci.Children.Add(_naglowek);
        // Siatka takes (label, control, tooltip) tuples. Casting the first entry to Control and to
        // a null string fixes the inferred array type as (string, Control, string), so later
        // entries with other control types or a null tooltip still fit.
        _wlasciwosci.Children.Add(Siatka(new[] { ("Nazwa", (Control)_tNazwa, (string)null) }));
        // The position grid only fills the group's content here. The group itself is appended to
        // _wlasciwosci near the end, so it sits below whichever element section is shown.
        _ePolozenie.Content = Siatka(new[]
        {
            ("X (od lewej)", (Control)_nX, "Od lewej krawędzi kartki"),
            ("Y (od góry)", _nY, "Od górnej krawędzi kartki"),
            ("Szerokość", _nSzer, null),
            ("Wysokość", _nWys, null),
        });

        // ---- mapa ----
        _sMapa.Children.Add(Sekcja("Kadr w terenie"));
        // The scale field holds only the denominator: a value of 500 means 1:500.
        _sMapa.Children.Add(Siatka(new[]
        {
            ("Skala 1:", (Control)_nSkala, "Mianownik skali. Zakres terenu wynika z rozmiaru ramki i skali.\nKółko myszy nad mapą na kartce zmienia skalę płynnie."),
            ("Obrót [°]", _nObrot, "Kąt dodatni obraca treść mapy przeciwnie do ruchu wskazówek zegara."),
        }));
        // The N field is labelled X and the E field Y, the same pairing the button below uses when
        // it writes srodek.X into SrodekN.
        _eSrodek.Content = Siatka(new[] { ("X (N)", (Control)_tN, (string)null), ("Y (E)", _tE, null) });
        var przejmij = new Button
        {
            Content = "Środek z widoku mapy",
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        ToolTip.SetTip(przejmij, "Przesuń mapę główną tam, gdzie ma patrzeć ta mapa, i kliknij.");
        przejmij.Click += (_, _) =>
        {
            // Does nothing unless the selected element is a map, so the same button is harmless
            // while any other element is selected.
            if (!(Wybrany() is ElementMapy i))
                return;
            // The centre is read from the current main map view at click time, not when the panel
            // was built.
            var srodek = _srodekWidoku();
            i.SrodekN = srodek.X;
            i.SrodekE = srodek.Y;
            // The new centre is written before the refresh calls, so PokazWlasciwosci shows the
            // new coordinates in _tN and _tE and the preview is planned from them.
            ZdejmijNakladke(wymus: true);
            Zmieniono();
            PokazWlasciwosci();
            ZaplanujPodglad();
        };
        _sMapa.Children.Add(przejmij);

        _sMapa.Children.Add(Sekcja("Oprawa"));
        // co z mapy wyjdzie na papier
        var co = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        co.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        co.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        // Each tuple is (checkbox, row, column) in a 2×2 grid: frame at 0,0, grid at 0,1, map
        // arrow at 1,0 and scale bar at 1,1.
        foreach (var (pole, w, k) in new[]
        {
            (_cRamka, 0, 0), (_cSiatka, 0, 1), (_cStrzalkaMapy, 1, 0), (_cPodzialka, 1, 1),
        })
        {
            Grid.SetRow(pole, w);
            Grid.SetColumn(pole, k);
            co.Children.Add(pole);
        }
        ToolTip.SetTip(_cStrzalkaMapy, "W lewym górnym rogu mapy; obraca się razem z jej treścią.");
        ToolTip.SetTip(_cPodzialka, "W lewym dolnym rogu mapy.");
        _sMapa.Children.Add(co);
        // szkic orientacyjny wg wzoru projektu podziału: pionowa linia północy przecina kadr.
        ToolTip.SetTip(_cStrzalkaPrzez,
            "Jak na szkicu orientacyjnym projektu podziału: linia północy przechodzi przez\n" +
            "środek kadru — grot nad kadrem, litera N pod nim, w środku nic nie zasłania treści.\n" +
            "Obraca się z mapą. Leży poza kadrem, więc zostaw wokół mapy ok. 2 cm miejsca.");
        _sMapa.Children.Add(_cStrzalkaPrzez);
        // MinWidth is cleared so the fixed width of 110 can take effect; a larger minimum would
        // override Width during layout.
        _nGruboscRamkiMapy.MinWidth = 0;
        _nGruboscRamkiMapy.Width = 110;
        _ramkaMapy.Children.Add(new TextBlock { Text = "Ramka:", VerticalAlignment = VerticalAlignment.Center });
        _ramkaMapy.Children.Add(_pKolorRamkiMapy);
        _ramkaMapy.Children.Add(_nGruboscRamkiMapy);
        _ramkaMapy.Children.Add(new TextBlock { Text = "mm", VerticalAlignment = VerticalAlignment.Center });
        _pKolorRamkiMapy.VerticalAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(_nGruboscRamkiMapy,
            "Grubość ramki mapy [mm]. Kreska leży na zewnątrz kadru — nie zasłania treści.");
        _sMapa.Children.Add(_ramkaMapy);

        // kształt kadru i wycinek treści
        _ksztalt.Items.Add("prostokąt");
        _ksztalt.Items.Add("koło / elipsa w ramce");
        _sMapa.Children.Add(Sekcja("Wycinanie"));
        _sMapa.Children.Add(Siatka(new[]
        {
            ("Kształt kadru", (Control)_ksztalt,
             "Przyklejony do kartki: treść przesuwa się i skaluje pod nim.\n" +
             "Koło/elipsa — np. szkic orientacyjny; koło wychodzi przy kwadratowej ramce."),
            ("Wycinek treści", _wycinek,
             "Przyklejony do terenu: poza figurami nie wychodzi nic z treści mapy.\n" +
             "Na żywo — poprawiona figura od razu zmienia wycinek."),
        }));
        ToolTip.SetTip(_cPoObrysie,
            "Zamiast prostokąta ramka idzie po elipsie i/lub obrysie wycinka.\n" +
            "Uwaga: ramka wzdłuż wycinka wygląda jak granica, której w terenie nie ma.");
        _sMapa.Children.Add(_cPoObrysie);
        ToolTip.SetTip(_cBialeTlo,
            "Mapa bez tła jest przezroczysta — prześwitują przez nią elementy leżące niżej\n" +
            "(np. druga strzałka). Z tłem zasłania je w kształcie kadru, także koła.\n" +
            "Kolejność elementów: menu Element → Na wierzch / Na spód.");
        _sMapa.Children.Add(_cBialeTlo);

        // zamrożenie tego, co na mapie widać
        _sMapa.Children.Add(Sekcja("Warstwy"));
        ToolTip.SetTip(_cZamrozona,
            "Mapa pamięta bazy, warstwy, warstwy robocze, podkład i WMS z chwili zamrożenia —\n" +
            "przełączanie widoczności na ekranie jej nie zmienia. Bez zaznaczenia: jak na ekranie.");
        ToolTip.SetTip(_ukladZEkranuPrzycisk, "Zamraża od nowa: bierze to, co jest teraz włączone na ekranie.");
        // Replaces the map's whole stored layer set (Uklad) with a fresh snapshot from the
        // _ukladZEkranu delegate, and does so even when the freeze checkbox is off.
        _ukladZEkranuPrzycisk.Click += (_, _) =>
        {
            if (!(Wybrany() is ElementMapy i))
                return;
            i.Uklad = _ukladZEkranu();
            Zmieniono();
            PokazWlasciwosci();
            ZaplanujPodglad();
        };
        _sMapa.Children.Add(_cZamrozona);
        _sMapa.Children.Add(_opisUkladu);
        _sMapa.Children.Add(_ukladZEkranuPrzycisk);
        // PodepnijKolor binds a picker with a getter that yields null when the selected element is
        // of another type, and a setter that checks the type again. ORing with 0xFF000000 forces
        // the top byte to FF, so 0x80FF0000 is stored as 0xFFFF0000.
        PodepnijKolor(_pKolorRamkiMapy, e => (e as ElementMapy)?.KolorRamki,
            (e, k) => { if (e is ElementMapy m) m.KolorRamki = k | 0xFF000000; });
        _wlasciwosci.Children.Add(_sMapa);

        // ---- ramka i tło ----
        foreach (var s in new[] { "ciągła", "kreskowana", "kropkowana", "kreska-kropka" })
            _styl.Items.Add(s);
        // The collection initializer on Children places the background checkbox and its colour
        // picker on one row.
        var warstwaTla = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children = { _cTlo, _pTlo },
        };
        _cTlo.VerticalAlignment = VerticalAlignment.Center;
        _pTlo.VerticalAlignment = VerticalAlignment.Center;
        _sRamka.Children.Add(Sekcja("Kreska"));
        // The tuple array type is spelled out here because no entry carries the casts that let the
        // compiler infer it.
        _sRamka.Children.Add(Siatka(new (string, Control, string?)[]
        {
            ("Kolor", _pKolorLinii, null),
            ("Grubość [mm]", _nGrubosc, "Zero — bez kreski, samo tło."),
            ("Styl", _styl, null),
        }));
        _sRamka.Children.Add(Sekcja("Otoczenie"));
        _sRamka.Children.Add(warstwaTla);
        _sRamka.Children.Add(new TextBlock
        {
            Text = "Ramkę bez tła chwyta się na kartce za brzeg — środek zostaje dla elementów pod nią.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Foreground = Brushes.Gray,
        });
        _wlasciwosci.Children.Add(_sRamka);
        PodepnijKolor(_pKolorLinii, e => (e as ElementRamki)?.KolorLinii,
            (e, k) => { if (e is ElementRamki r) r.KolorLinii = k | 0xFF000000; });
        // Unlike the line colour, the fill setter stores the picked value unchanged and passes
        // zKryciem: true, so a frame background may keep partial transparency.
        PodepnijKolor(_pTlo, e => (e as ElementRamki)?.Wypelnienie,
            (e, k) => { if (e is ElementRamki r) r.Wypelnienie = k; }, zKryciem: true);

        // ---- tekst ----
        foreach (var s in new[] { "do lewej", "do środka", "do prawej" })
            _wyrownanie.Items.Add(s);
        foreach (var s in new[] { "do góry", "do środka", "do dołu" })
            _pionowo.Items.Add(s);
        // Static help text listing the placeholder fields accepted in the label text, shown under
        // the text box.
        var opisPol = new TextBlock
        {
            Text = "Pola: {data}, {numer-pracy}, {nazwa}, {skala}, {wykonawca}, {geodeta}, {obreb}, " +
                   "{gmina}… — te same co w nagłówku wydruku. " +
                   "{skala} — skala mapy wybranej niżej; {skala:Mapa 2} — skala mapy o tej nazwie " +
                   "(kilka map w jednym napisie).",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Foreground = Brushes.Gray,
        };
        // Order within the section is heading, text box, field help, then the map-for-{skala}
        // chooser.
        _sEtykieta.Children.Add(Sekcja("Tekst"));
        _sEtykieta.Children.Add(_tTekst);
        _sEtykieta.Children.Add(opisPol);
        _sEtykieta.Children.Add(Siatka(new[]
        {
            ("Skala z mapy", (Control)_mapaSkali,
             "Której mapy skalę wpisuje pole {skala} — np. „SZKIC ORIENTACYJNY skala 1:{skala}”\n" +
             "pod kołem szkicu. Zmienia się sama przy kręceniu kółkiem nad mapą."),
        }));
        _sEtykieta.Children.Add(Sekcja("Pismo"));
        // Three typeface options, added in a fixed order: sans-serif, serif and monospace.
        _kroj.Items.Add("bezszeryfowe (Helvetica)");
        _kroj.Items.Add("szeryfowe (Times)");
        _kroj.Items.Add("stałej szerokości (Courier)");
        _sEtykieta.Children.Add(Siatka(new[]
        {
            ("Krój", (Control)_kroj,
             "Pisma standardowe PDF — każdy czytnik je ma; na ekranie zwykle\n" +
             "zastępuje je Arial, Times New Roman i Courier New."),
            ("Wielkość [pt]", _nPismo, null),
            ("Kolor", _pKolorTekstu, null),
            ("Poziomo", _wyrownanie, null),
            ("Pionowo", _pionowo, null),
        }));
        // Bold and italic checkboxes share one horizontal row.
        _sEtykieta.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 20,
            Children = { _cPogrubienie, _cKursywa },
        });
        _wlasciwosci.Children.Add(_sEtykieta);
        // The label colour is forced opaque in the same way as the map frame colour.
        PodepnijKolor(_pKolorTekstu, e => (e as ElementEtykiety)?.Kolor,
            (e, k) => { if (e is ElementEtykiety t) t.Kolor = k | 0xFF000000; });

        // ---- strzałka północy ----
        _sStrzalka.Children.Add(Sekcja("Kierunek północy"));
        // Two ways to set the arrow direction: follow a chosen map's rotation, or use its own
        // angle.
        _sStrzalka.Children.Add(Siatka(new[]
        {
            ("Według mapy", (Control)_mapaStrzalki, "Strzałka obraca się razem z treścią tej mapy."),
            ("Kąt własny [°]", _nObrotStrzalki,
             "Gdy strzałka nie idzie za mapą. Dodatni — przeciwnie do ruchu wskazówek zegara."),
        }));
        _sStrzalka.Children.Add(new TextBlock
        {
            Text = "Wielkość znaku to krótszy bok prostokąta elementu.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Foreground = Brushes.Gray,
        });
        _wlasciwosci.Children.Add(_sStrzalka);

        // ---- pieczątka: imię, nazwisko i uprawnienia bierze z opcji operatu ----
        _czyja.Items.Add("wykonawcy");
        _czyja.Items.Add("geodety uprawnionego");
        // Unlike the other grids, this row is kept in a field, so other members of the class can
        // reach the person chooser row after it is built.
        _wierszOsoby = Siatka(new[]
        {
            ("Geodeta", (Control)_osoba, "Osoby z opcji operatu. Bez wyboru — kierownik prac projektu."),
        });
        _sPieczatka.Children.Add(Sekcja("Pieczątka"));
        _sPieczatka.Children.Add(Siatka(new[] { ("Czyja", (Control)_czyja, (string)null) }));
        _sPieczatka.Children.Add(_wierszOsoby);
        _sPieczatka.Children.Add(Siatka(new (string, Control, string?)[]
        {
            ("Wielkość [pt]", _nPismoPieczatki, null),
            ("Kolor", _pKolorPieczatki, null),
        }));
        var dopasujPieczatke = new Button
        {
            Content = "Dopasuj prostokąt do pieczątki",
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        dopasujPieczatke.Click += (_, _) =>
        {
            // Both fit buttons also call OdswiezRamki after the resize, because they change the
            // element's rectangle on the sheet. The map-centre button leaves the rectangle as it
            // is and skips that call.
            if (!(Wybrany() is ElementPieczatki p))
                return;
            DopasujPieczatke(p);
            Zmieniono();
            PokazWlasciwosci();
            OdswiezRamki();
            ZaplanujPodglad();
        };
        _sPieczatka.Children.Add(dopasujPieczatke);
        _sPieczatka.Children.Add(new TextBlock
        {
            Text = "Treść z opcji operatu — zmiana tam zmienia pieczątkę na każdej kartce.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Foreground = Brushes.Gray,
        });
        _wlasciwosci.Children.Add(_sPieczatka);
        // The stamp colour is forced opaque with the same top-byte OR.
        PodepnijKolor(_pKolorPieczatki, e => (e as ElementPieczatki)?.Kolor,
            (e, k) => { if (e is ElementPieczatki p) p.Kolor = k | 0xFF000000; });

        // ---- wykaz zmian gruntowych (bez daty, sporządzającego i podpisów — to robi
        // arkusz i pieczątki; mapę podpisuje się na kartce) ----
        _sWykaz.Children.Add(Sekcja("Wykaz zmian gruntowych"));
        // The chooser selects the working layer whose division project the register tabulates.
        _sWykaz.Children.Add(Siatka(new[]
        {
            ("Wariant", (Control)_warstwaWykazu, "Warstwa robocza z projektem podziału."),
        }));
        var dopasujWykaz = new Button
        {
            Content = "Dopasuj prostokąt do tabeli",
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // Same guard-and-refresh sequence as the stamp button, but for the register element and
        // DopasujWykaz.
        dopasujWykaz.Click += (_, _) =>
        {
            if (!(Wybrany() is ElementWykazuGruntowego w))
                return;
            DopasujWykaz(w);
            Zmieniono();
            PokazWlasciwosci();
            OdswiezRamki();
            ZaplanujPodglad();
        };
        _sWykaz.Children.Add(dopasujWykaz);
        _sWykaz.Children.Add(new TextBlock
        {
            Text = "Tabela liczona na żywo z warstwy — tym samym rachunkiem co dokument. " +
                   "Bez daty, sporządzającego i podpisów: mapę podpisują pieczątki na kartce.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Foreground = Brushes.Gray,
        });
        _wlasciwosci.Children.Add(_sWykaz);

        // ---- tabelka: komórki, wyrównanie, scalanie ----
        foreach (var s in new[] { "do lewej", "do środka", "do prawej" })
            _wyrKom.Items.Add(s);
        foreach (var s in new[] { "do góry", "do środka", "do dołu" })
            _pionKom.Items.Add(s);
        _sTabelka.Children.Add(Sekcja("Siatka"));
        _sTabelka.Children.Add(Siatka(new (string, Control, string?)[]
        {
            ("Wierszy", _nWierszy, null),
            ("Kolumn", _nKolumn, null),
        }));
        // równe odstępy bez przeciągania przegródek myszą
        var rowne = new Button { Content = "Równe kolumny", HorizontalAlignment = HorizontalAlignment.Stretch };
        var rowneW = new Button { Content = "Równe wiersze", HorizontalAlignment = HorizontalAlignment.Stretch };
        // Wyrownaj with kolumny: true evens out the columns and false evens out the rows.
        // PoZmianieTabelki then handles the refresh after each table edit.
        rowne.Click += (_, _) =>
        {
            if (Wybrany() is ElementTabelki tab)
            {
                tab.Wyrownaj(kolumny: true);
                PoZmianieTabelki();
            }
        };
        rowneW.Click += (_, _) =>
        {
            if (Wybrany() is ElementTabelki tab)
            {
                tab.Wyrownaj(kolumny: false);
                PoZmianieTabelki();
            }
        };
        // The "*,6,*" layout gives two equal star columns with a 6-pixel gap. The first button
        // stays in column 0 by default, and only the second is moved to column 2.
        var rowna = new Grid { ColumnDefinitions = new ColumnDefinitions("*,6,*") };
        Grid.SetColumn(rowneW, 2);
        rowna.Children.Add(rowne);
        rowna.Children.Add(rowneW);
        _sTabelka.Children.Add(rowna);
        _sTabelka.Children.Add(Siatka(new[]
        {
            ("Pismo [pt]", (Control)_nPismoTab, "Wielkość pisma komórek, które nie mają własnej."),
            ("Linie [mm]", _nLiniaTab, "Grubość linii między komórkami; 0 — bez linii."),
            ("Obrys [mm]", _nObrysTab, "Grubość obrysu całej tabelki; 0 — bez obrysu."),
            ("Margines [mm]", _nMarginesTab, "Odstęp tekstu od linii komórki."),
            ("Skala z mapy", (Control)_mapaSkaliTab, "Której mapy skalę wpisuje pole {skala}."),
        }));
        // The auto-fit checkbox sits between the table-wide settings and the per-cell section.
        _sTabelka.Children.Add(_cDopasujTab);
        _sTabelka.Children.Add(Sekcja("Komórka"));
        // lista przełącza komórki; wybiera je też klik na kartce
        ToolTip.SetTip(_komorkiTab, "Komórkę wybiera też kliknięcie w nią na kartce.");
        _sTabelka.Children.Add(_komorkiTab);
        _sTabelka.Children.Add(_tKomorka);
        _sTabelka.Children.Add(new TextBlock
        {
            Text = "Pola jak w etykiecie: {wojewodztwo}, {powiat}, {jednostka}, {obreb}, {dzialki}, " +
                   "{kw}, {skala}, {skala:Nazwa mapy}, {numer-pracy}, {wykonawca}, {geodeta}, " +
                   "{uprawnienia}, {data}… " +
                   "Tab między etykietą a wartością („obręb⇥{obreb-id}”) wyrównuje wartości w jednej pionie.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Foreground = Brushes.Gray,
        });
        // Both merge buttons go through Scal with a direction flag, while splitting is handled
        // inline below.
        var scalPrawo = new Button { Content = "Scal w prawo", HorizontalAlignment = HorizontalAlignment.Stretch };
        var scalDol = new Button { Content = "Scal w dół", HorizontalAlignment = HorizontalAlignment.Stretch };
        var rozdziel = new Button { Content = "Rozdziel", HorizontalAlignment = HorizontalAlignment.Stretch };
        scalPrawo.Click += (_, _) => Scal(wPrawo: true);
        scalDol.Click += (_, _) => Scal(wPrawo: false);
        rozdziel.Click += (_, _) =>
        {
            // Splitting needs both a selected table and a selected cell. The property pattern { }
            // k rejects a null cell, and then nothing happens.
            if (Wybrany() is ElementTabelki t && WybranaKomorka() is { } k)
            {
                t.Rozdziel(k);
                PoZmianieTabelki();
            }
        };
        // Five columns, with the 6-pixel gaps in columns 1 and 3. The merge-right button stays in
        // column 0, and the others go to 2 and 4.
        var scalenie = new Grid { ColumnDefinitions = new ColumnDefinitions("*,6,*,6,*") };
        Grid.SetColumn(scalDol, 2);
        Grid.SetColumn(rozdziel, 4);
        scalenie.Children.Add(scalPrawo);
        scalenie.Children.Add(scalDol);
        scalenie.Children.Add(rozdziel);
        _sTabelka.Children.Add(scalenie);
        // The picker is centred vertically so it lines up with the checkboxes beside it.
        _pTloKom.VerticalAlignment = VerticalAlignment.Center;
        _sTabelka.Children.Add(Siatka(new[]
        {
            ("Pismo [pt]", (Control)_nPismoKom, "0 — jak w całej tabelce."),
            ("Poziomo", _wyrKom, null),
            ("Pionowo", _pionKom, null),
            ("Szer. kolumny [mm]", _nSzerKol,
             "Pierwszej kolumny komórki. Pozostałe kolumny dzielą resztę szerokości tabelki."),
            ("Wys. wiersza [mm]", _nWysWier,
             "Pierwszego wiersza komórki. Pozostałe wiersze dzielą resztę wysokości."),
        }));
        _sTabelka.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            Children = { _cPogrKom, _cKursKom, _cTloKom, _pTloKom },
        });
        ToolTip.SetTip(_cLiniaDolKom, "Bez kreski — np. tytuł, tryb i skala w jednej kolumnie, jak na mapie z projektem podziału.");
        _sTabelka.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            Children = { _cLiniaDolKom, _cLiniaPrawaKom },
        });
        _wlasciwosci.Children.Add(_sTabelka);
        // This binding works on the selected cell, not the element: the setter ignores its element
        // argument and writes to WybranaKomorka(). With no cell selected, the getter shows
        // 0xFFEEEEEE and the setter does nothing. The stored value is forced opaque even though
        // zKryciem is false.
        PodepnijKolor(_pTloKom,
            _ => WybranaKomorka()?.Tlo ?? 0xFFEEEEEE,
            (_, k) => { if (WybranaKomorka() is { } kom) kom.Tlo = k | 0xFF000000; }, zKryciem: false);

        // wybór komórki lista-i-kartka trzymają wspólny: każda zmiana wraca do drugiej.
        // Zapis w _komW/_komK przed przebudową panelu — ta pyta o WybranaKomorka().
        _komorkiTab.SelectionChanged += (_, _) =>
        {
            // Returns early while _wStronie is set, and whenever the selected element is not a
            // table.
            if (_wStronie || !(Wybrany() is ElementTabelki t))
                return;
            // SelectedIndex is −1 when the list has no selection. Together with the upper bound
            // check, this keeps the lookup inside t.Komorki.
            int i = _komorkiTab.SelectedIndex;
            if (i < 0 || i >= t.Komorki.Count)
                return;
            // Example: selecting list item 2 copies row and column from t.Komorki[2], and the
            // panel and sheet frames are then redrawn around that cell.
            _komW = t.Komorki[i].Wiersz;
            _komK = t.Komorki[i].Kolumna;
            PokazWlasciwosci();
            OdswiezRamki();
        };

        // ---- obraz: logotyp, herb, ręcznie dodany plik graficzny ----
        _sObraz.Children.Add(Sekcja("Obraz"));
        _sObraz.Children.Add(_opisObrazu);
        _sObraz.Children.Add(_cProporcje);
        ToolTip.SetTip(_cProporcje,
            "Obraz wpisany w prostokąt i wyśrodkowany. Bez zaznaczenia — rozciągnięty na cały prostokąt.");
        var ksztaltObrazu = new Button
        {
            Content = "Dopasuj prostokąt do obrazu",
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        ToolTip.SetTip(ksztaltObrazu, "Wysokość prostokąta z jego szerokości i proporcji obrazu.");
        ksztaltObrazu.Click += (_, _) =>
        {
            // A proportion of zero or less would make the division below infinite or give a
            // negative height, so the button does nothing in that case.
            if (!(Wybrany() is ElementObrazu o) || o.Obraz.Proporcja <= 0)
                return;
            // Height is width divided by the proportion, rounded to 0.1 mm. For a 50 mm wide
            // rectangle and a proportion of 1.5, 33.33… gives 33.3 mm. The width is left
            // unchanged.
            o.WysMm = Math.Round(o.SzerMm / o.Obraz.Proporcja, 1);
            Zmieniono();
            PokazWlasciwosci();
            OdswiezRamki();
            ZaplanujPodglad();
        };
        var podmienPlik = new Button { Content = "Podmień z pliku…", HorizontalAlignment = HorizontalAlignment.Stretch };
        // Both replace buttons go through PodmienObraz, and the flag picks file or clipboard as
        // the source.
        podmienPlik.Click += async (_, _) => await PodmienObraz(zeSchowka: false);
        var podmienSchowek = new Button { Content = "Podmień ze schowka", HorizontalAlignment = HorizontalAlignment.Stretch };
        podmienSchowek.Click += async (_, _) => await PodmienObraz(zeSchowka: true);
        _sObraz.Children.Add(ksztaltObrazu);
        _sObraz.Children.Add(podmienPlik);
        _sObraz.Children.Add(podmienSchowek);
        _wlasciwosci.Children.Add(_sObraz);

        // The position and centre groups are added after all element sections, so they always
        // close the panel.
        _wlasciwosci.Children.Add(_ePolozenie);
        _wlasciwosci.Children.Add(_eSrodek);

        // ---- zdarzenia pól ----
        foreach (var pole in new[] { _nX, _nY, _nSzer, _nWys, _nSkala, _nObrot, _nGrubosc, _nPismo,
            _nObrotStrzalki, _nGruboscRamkiMapy, _nPismoPieczatki,
            _nWierszy, _nKolumn, _nPismoTab, _nLiniaTab, _nObrysTab, _nMarginesTab,
            _nPismoKom, _nSzerKol, _nWysWier })
            pole.ValueChanged += (_, _) => PrzyjmijPola();
        // Name and coordinate text boxes commit only when focus leaves them or Enter is pressed,
        // so partly typed coordinates are not applied keystroke by keystroke. The numeric fields
        // above commit on every ValueChanged.
        foreach (var pole in new[] { _tNazwa, _tN, _tE })
        {
            pole.LostFocus += (_, _) => PrzyjmijPola();
            pole.KeyDown += (_, e) => { if (e.Key == Key.Enter) PrzyjmijPola(); };
        }
        // Label and cell text commit on every keystroke, so the sheet follows the text while it is
        // typed.
        _tTekst.TextChanged += (_, _) => PrzyjmijPola();
        _tKomorka.TextChanged += (_, _) => PrzyjmijPola();
        // Every checkbox in the panel, including the per-cell ones, commits through the same
        // PrzyjmijPola call when toggled.
        foreach (var pole in new Avalonia.Controls.Primitives.ToggleButton[] { _cRamka, _cSiatka,
            _cStrzalkaMapy, _cPodzialka, _cStrzalkaPrzez, _cBialeTlo, _cTlo, _cPogrubienie, _cKursywa,
            _cProporcje, _cPoObrysie, _cZamrozona, _cDopasujTab, _cPogrKom, _cKursKom, _cTloKom,
            _cLiniaDolKom, _cLiniaPrawaKom })
            pole.IsCheckedChanged += (_, _) => PrzyjmijPola();
        // Every combo box commits through PrzyjmijPola too, so PrzyjmijPola is the single path
        // from the panel's inputs back to the selected element.
        foreach (var pole in new ComboBox[] { _styl, _wyrownanie, _pionowo, _mapaStrzalki,
            _mapaSkali, _ksztalt, _wycinek, _kroj, _czyja, _osoba, _warstwaWykazu, _mapaSkaliTab,
            _wyrKom, _pionKom })
            pole.SelectionChanged += (_, _) => PrzyjmijPola();
    }
}
