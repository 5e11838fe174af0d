/*
 * Manages the window's list of print compositions and the elements placed on the current sheet. It
 * loads compositions from a file, letting the user pick a subset when there are several. It also
 * removes and renames compositions, sets the paper format and orientation, scales millimetres to
 * screen pixels, adds, reorders, duplicates and deletes elements, and hit-tests element edges.
 * Shared state is `_lista` (all compositions), `_k` (the current one), `_wybrany` (the selected
 * element index, or -1 for none) and `_pxNaMm`. Every mutation goes through `Zmieniono`, which
 * pushes the whole list out, and is then followed by the relevant refresh calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DalviBex.Rdzen;
using DalviBex.Rdzen.WykazZmian;

namespace DalviBex.Ui;

/// <summary>Kreator arkuszy wydruku. Montuje kompozycję — kartka papieru z elementami.</summary>
public sealed partial class OknoKreatorWydruku : Window
{
    // Miara bieżącego ekranu (nie utrwalana — to miara monitora, nie projektu).
    private double _pxNaMm;

    /// <summary>Wczytuje kompozycje z pliku — szablonu kompozycji albo zwykłego projektu.</summary>
    private async Task WczytajSzablon()
    {
        // A single file is picked, filtered to the two extensions together or to either one.
        var otwarcie = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Szablon kompozycji albo projekt",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("Szablon kompozycji lub projekt DalviBex") { Patterns = ["*.sgkomp", "*.sgp"] },
                new FilePickerFileType("Szablon kompozycji") { Patterns = ["*.sgkomp"] },
                new FilePickerFileType("Projekt DalviBex") { Patterns = ["*.sgp"] },
            ],
        });
        // A cancelled picker, or a file without a local path, ends the load silently with nothing
        // changed.
        if (otwarcie.Count == 0) return;
        var sciezka = otwarcie[0].TryGetLocalPath();
        if (string.IsNullOrEmpty(sciezka)) return;

        List<KompozycjaWydruku> wczytane;
        try
        {
            // Any read or parse failure leaves the current compositions untouched and only reports
            // the message in the status line.
            wczytane = SzablonyKompozycji.Wczytaj(sciezka);
        }
        catch (Exception ex)
        {
            _stan.Text = "Nie udało się wczytać: " + ex.Message;
            return;
        }

        if (wczytane.Count == 0)
        {
            _stan.Text = "W pliku " + Path.GetFileName(sciezka) + " nie ma żadnej kompozycji.";
            return;
        }

        // Nie zawsze wszystko — projekt może mieć kompozycji więcej niż jedną i człowiek
        // chce wziąć jedną. Dokument wydruku z kilkoma arkuszami jest całkiem poważny.
        var wybrane = wczytane.Count == 1 ? wczytane : await WybierzKompozycje(wczytane, Path.GetFileName(sciezka));
        // An empty selection, from Cancel or from unticking every box, also changes nothing.
        if (wybrane.Count == 0) return;

        // Jedyna, pusta kompozycja ustępuje wczytanym; w pozostałych przypadkach wczytane są dopisywane.
        if (_lista.Count == 1 && _k.Elementy.Count == 0) _lista.Clear();
        // Each loaded composition is adjusted against the current view centre and the names
        // already in `_lista`, which includes those added in earlier iterations of this loop.
        var srodek = _srodekWidoku();
        KompozycjaWydruku? pierwsza = null;
        foreach (var szablon in wybrane)
        {
            var nowa = SzablonyKompozycji.Dostosuj(szablon, srodek, _lista.Select(x => x.Nazwa));
            _lista.Add(nowa);
            pierwsza ??= nowa;
        }
        // `pierwsza` is never null here, because `wybrane` has at least one item, so the first
        // loaded composition becomes current.
        _k = pierwsza!;
        // The old selection index belonged to the previous composition, so it is cleared.
        _wybrany = -1;
        Zmieniono();
        OdswiezKompozycje();
        OdswiezWszystko();
        _stan.Text = $"Wczytano {wybrane.Count} {(wybrane.Count == 1 ? "kompozycję" : "kompozycje")} z {Path.GetFileName(sciezka)}. " +
                     "Mapy stoją w środku bieżącego widoku — przesuń je „Środek z widoku mapy” albo przeciąganiem.";
    }

    /// <summary>Wybór podzbioru wczytywanych kompozycji.</summary>
    private async Task<List<KompozycjaWydruku>> WybierzKompozycje(List<KompozycjaWydruku> lista, string skad)
    {
        // One checkbox is created per composition, ticked by default, and listed in the same order
        // as `lista`, because the result is matched back by index. The label shows the name or a
        // placeholder, the element count and the sheet size rounded to whole millimetres.
        var pola = lista.Select(k => new CheckBox
        {
            IsChecked = true,
            Content = $"{(string.IsNullOrWhiteSpace(k.Nazwa) ? "(bez nazwy)" : k.Nazwa)} — {k.Elementy.Count} el., " +
                      $"kartka {k.SzerokoscMm:0}×{k.WysokoscMm:0} mm",
        }).ToList();

        var wczytaj = new Button { Content = "Wczytaj", IsDefault = true, MinWidth = 90 };
        var anuluj = new Button { Content = "Anuluj", IsCancel = true, MinWidth = 90 };
        var panelPol = new StackPanel { Spacing = 4 };
        foreach (var p in pola) panelPol.Children.Add(p);
        var okno = new Window
        {
            Title = "Kompozycje do wczytania", Width = 460, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false,
            Content = new StackPanel
            {
                Margin = new Thickness(16), Spacing = 8,
                Children =
                {
                    new TextBlock { Text = $"{skad} ma {lista.Count} kompozycje. Które wczytać?", TextWrapping = TextWrapping.Wrap },
                    new ScrollViewer { MaxHeight = 360, Content = panelPol },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 8,
                        HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0),
                        Children = { wczytaj, anuluj },
                    },
                },
            },
        };
        // Only the Load button sets this; closing the dialog any other way, including Esc through
        // `IsCancel`, returns an empty list.
        var wynik = false;
        wczytaj.Click += (_, _) => { wynik = true; okno.Close(); };
        anuluj.Click += (_, _) => okno.Close();
        await okno.ShowDialog(this);
        // Checkbox `i` decides composition `i`, so ticking boxes 0 and 2 of three returns the
        // first and third compositions.
        return wynik ? lista.Where((_, i) => pola[i].IsChecked == true).ToList() : new List<KompozycjaWydruku>();
    }

    /// <summary>Zdziera aktywną kompozycję. Gdy została jedyna pusta, zostaje i czeka na
    /// nowe elementy — co najmniej jedna musi istnieć, bo do niej trafiają wszystkie dodatki.</summary>
    private void UsunKompozycje()
    {
        // The last composition is never removed, only emptied, so `_k` always points at an
        // existing entry.
        if (_lista.Count <= 1)
        {
            _k.Elementy.Clear();
            _wybrany = -1;
            Zmieniono();
            OdswiezWszystko();
            return;
        }
        // After removal the first remaining composition becomes current.
        _lista.Remove(_k);
        _k = _lista[0];
        _wybrany = -1;
        Zmieniono();
        OdswiezKompozycje();
        OdswiezWszystko();
    }

    /// <summary>Oddaje na zewnątrz wszystko naraz — nie tylko bieżącą kompozycję, lecz pełną listę.</summary>
    private void Zmieniono()
    {
        KompozycjeProjektu.Ustaw(_lista);
        _zmieniono();
    }

    /// <summary>Lista kompozycji u góry okna. Odświeża się za każdym razem, gdy coś zmienia
    /// liczbę kompozycji — dodanie, zmiana bieżącej i kasowanie.</summary>
    private void OdswiezKompozycje()
    {
        // `_wStronie` is raised only while the list and name box are refilled from code, and is
        // lowered afterwards.
        _wStronie = true;
        _kompozycje.Items.Clear();
        foreach (var k in _lista) _kompozycje.Items.Add(k.Nazwa);
        // This is -1 if `_k` is not in the list.
        _kompozycje.SelectedIndex = _lista.IndexOf(_k);
        _nazwaKompozycji.Text = _k.Nazwa;
        _wStronie = false;
    }

    /// <summary>Nadaje bieżącej kompozycji nazwę z pola, gdy jest niepusta i inna niż dotąd.</summary>
    private void ZmienNazweKompozycji()
    {
        // Surrounding spaces are trimmed; an empty or unchanged name is ignored, so no change is
        // reported.
        var nowa = (_nazwaKompozycji.Text ?? "").Trim();
        if (nowa.Length == 0 || nowa == _k.Nazwa) return;
        _k.Nazwa = nowa;
        Zmieniono();
        OdswiezKompozycje();
    }

    private void UstawKartke()
    {
        // With no format selected, the sheet size is left as it is.
        if (_format.SelectedIndex < 0) return;
        // Item2 is treated as the shorter side, because PokazKartke matches it against the shorter
        // one. Landscape (index 1) swaps the sides, so a 210×297 format becomes 297 mm wide and
        // 210 mm high.
        var (_, szer, wys) = SkladKompozycji.Formaty[_format.SelectedIndex];
        var poziomo = _orientacja.SelectedIndex == 1;
        _k.SzerokoscMm = poziomo ? wys : szer;
        _k.WysokoscMm = poziomo ? szer : wys;
        Zmieniono();
        Przeskaluj();
        OdswiezRamki();
        ZaplanujPodglad();
    }

    /// <summary>
    /// This is the reverse of UstawKartke: the current sheet is matched to a format, ignoring
    /// orientation, with a 1 mm tolerance on both sides.
    /// </summary>
    private void PokazKartke()
    {
        _wStronie = true;
        var krotsza = Math.Min(_k.SzerokoscMm, _k.WysokoscMm);
        var dluzsza = Math.Max(_k.SzerokoscMm, _k.WysokoscMm);
        var f = -1;
        // The last matching format wins; a custom size leaves f at -1, which clears the format
        // selection.
        for (var i = 0; i < SkladKompozycji.Formaty.Count; i++)
            if (Math.Abs(SkladKompozycji.Formaty[i].Item2 - krotsza) < 1 &&
                Math.Abs(SkladKompozycji.Formaty[i].Item3 - dluzsza) < 1) f = i;
        _format.SelectedIndex = f;
        // A square sheet counts as portrait.
        _orientacja.SelectedIndex = _k.SzerokoscMm > _k.WysokoscMm ? 1 : 0;
        _wStronie = false;
    }

    /// <summary>
    /// The sheet controls are set first, then the scale, so that frames, properties and preview all
    /// use the new `_pxNaMm`.
    /// </summary>
    private void OdswiezWszystko()
    {
        PokazKartke();
        PokazSekcje();
        Przeskaluj();
        OdswiezRamki();
        PokazWlasciwosci();
        ZaplanujPodglad();
    }

    /// <summary>Liczy mm→px tak, by kartka zmieściła się w polu roboczym przy proporcji 1:1.</summary>
    private void Przeskaluj()
    {
        // The usable area is the workspace minus a 40 px margin, but never below 100 px per side.
        var swW = Math.Max(100, _pulpit.Bounds.Width - 40);
        var swH = Math.Max(100, _pulpit.Bounds.Height - 40);
        // The smaller ratio keeps the whole sheet visible, with a floor of 0.2 px/mm. For example,
        // an 800×560 px area and A4 portrait give min(800/210, 560/297) ≈ 1.885 px/mm, so the
        // sheet is about 396×560 px.
        _pxNaMm = Math.Max(0.2, Math.Min(swW / _k.SzerokoscMm, swH / _k.WysokoscMm));
        _kartka.Width = _k.SzerokoscMm * _pxNaMm;
        _kartka.Height = _k.WysokoscMm * _pxNaMm;
        _podglad.Width = _kartka.Width;
        _podglad.Height = _kartka.Height;
        OdswiezRamki();
    }

    /// <summary>
    /// Returns null for -1 or any index left stale after elements were removed.
    /// </summary>
    private ElementKompozycji? Wybrany() =>
        _wybrany >= 0 && _wybrany < _k.Elementy.Count ? _k.Elementy[_wybrany] : null;

    /// <summary>Dodaje element i od razu zaznacza go, żeby dało się zmienić to, co się właśnie
    /// postawiło.</summary>
    private void Poloz(ElementKompozycji e)
    {
        // The new element goes to the end of the list, and its index becomes the selection.
        _k.Elementy.Add(e);
        _wybrany = _k.Elementy.Count - 1;
        Zmieniono();
        OdswiezRamki();
        PokazWlasciwosci();
        ZaplanujPodglad();
    }

    /// <summary>Kolejna nazwa elementu danego rodzaju, np. „Mapa 2”.</summary>
    private string NowaNazwa(string rdzen, Func<ElementKompozycji, bool> rodzaj) =>
        $"{rdzen} {_k.Elementy.Count(rodzaj) + 1}";

    private void DodajMape()
    {
        var srodek = _srodekWidoku();                  // co widzi teraz człowiek → skąd sięgać
        var off = 10d * _k.Mapy.Count();                // przesunięcie, żeby mapy nie nakładały się na siebie
        // Maps are at most 160×110 mm and at least 40 mm smaller than the sheet, with a floor of
        // 20 mm per side.
        var szer = Math.Min(160, _k.SzerokoscMm - 40);
        var wys = Math.Min(110, _k.WysokoscMm - 40);
        Poloz(new ElementMapy
        {
            Nazwa = NowaNazwa("Mapa", e => e is ElementMapy),
            XMm = Math.Min(20 + off, Math.Max(0, _k.SzerokoscMm - szer)),
            YMm = Math.Min(20 + off, Math.Max(0, _k.WysokoscMm - wys)),
            SzerMm = Math.Max(20, szer), WysMm = Math.Max(20, wys),
            SrodekN = srodek.X, SrodekE = srodek.Y, Skala = Math.Max(1, _skalaRedakcyjna()),
        });
    }

    private void DodajRamke()
    {
        // Each further frame sits 10 mm further in. The second frame on A4 has m = 20, giving
        // 170×257 mm at (20, 20), with a floor of 10 mm per side.
        var n = _k.Elementy.Count(e => e is ElementRamki);
        var m = 10 + 10 * n;
        Poloz(new ElementRamki
        {
            Nazwa = NowaNazwa("Ramka", e => e is ElementRamki),
            XMm = m, YMm = m,
            SzerMm = Math.Max(10, _k.SzerokoscMm - 2 * m),
            WysMm = Math.Max(10, _k.WysokoscMm - 2 * m),
        });
    }

    private void DodajEtykiete()
    {
        // Labels stack downward 14 mm apart, starting at 12 mm, but never lower than 20 mm above
        // the bottom edge.
        var n = _k.Elementy.Count(e => e is ElementEtykiety);
        Poloz(new ElementEtykiety
        {
            Nazwa = NowaNazwa("Etykieta", e => e is ElementEtykiety),
            XMm = 20, YMm = Math.Min(12 + 14 * n, _k.WysokoscMm - 20),
            SzerMm = Math.Max(20, Math.Min(150, _k.SzerokoscMm - 40)),
            WysMm = 10, Tekst = "Etykieta", RozmiarPt = 12,
        });
    }

    private void DodajStrzalke()
    {
        // Strzałka przypięta do zaznaczonej mapy, a bez niej do pierwszej mapy na kartce.
        var mapa = Wybrany() as ElementMapy ?? _k.Mapy.FirstOrDefault();
        // The arrow is 15×15 mm, placed near the top right corner. `MapaId` stays null when the
        // sheet has no map.
        Poloz(new ElementStrzalki
        {
            Nazwa = NowaNazwa("Strzałka", e => e is ElementStrzalki),
            XMm = Math.Max(0, _k.SzerokoscMm - 35),
            YMm = 20,
            SzerMm = 15, WysMm = 15,
            MapaId = mapa?.Id,
        });
    }

    /// <summary>Wstawia obraz z pliku albo ze schowka — w jego proporcjach, najwyżej 100 mm
    /// szerokości i nie wyżej niż kartka pozwala.</summary>
    private async Task DodajObraz(bool zeSchowka)
    {
        // Null means the image was not obtained, and nothing is placed.
        var p = await PobierzObraz(zeSchowka);
        if (p is null) return;
        var (obraz, klucz, zrodlo) = p.Value;
        // The height is width divided by `Proporcja`, so a missing or non-positive ratio falls
        // back to a square.
        var proporcja = obraz.Proporcja > 0 ? obraz.Proporcja : 1d;
        var szer = Math.Min(100, _k.SzerokoscMm - 40);
        var wys = szer / proporcja;
        var maksWys = Math.Max(20, _k.WysokoscMm - 40);
        // For a too-tall image, height is capped and width shrinks to keep the ratio. On A4
        // landscape with ratio 0.5: 100 mm wide gives 200 mm high, which exceeds 170, so the image
        // becomes 85×170 mm.
        if (wys > maksWys)
        {
            wys = maksWys;
            szer = wys * proporcja;
        }
        var n = _k.Elementy.Count(e => e is ElementObrazu);
        Poloz(new ElementObrazu
        {
            Nazwa = NowaNazwa("Obraz", e => e is ElementObrazu),
            XMm = Math.Min(20 + 10 * n, Math.Max(0, _k.SzerokoscMm - szer)),
            YMm = Math.Min(20 + 10 * n, Math.Max(0, _k.WysokoscMm - wys)),
            SzerMm = Math.Round(szer, 1), WysMm = Math.Round(wys, 1),
            Obraz = obraz, Klucz = klucz, Zrodlo = zrodlo,
        });
        // The size shown is in whole kilobytes, because of integer division.
        _stan.Text = $"Wstawiono {zrodlo}: {obraz.SzerokoscPx} × {obraz.WysokoscPx} px, {obraz.Bajtow / 1024} kB w projekcie.";
    }

    /// <summary>Podmienia obraz w zaznaczonym elemencie, zachowując miejsce i wymiary.</summary>
    private async Task PodmienObraz(bool zeSchowka)
    {
        // This works only when the selected element is an image. The new picture takes the old
        // box, so its size is not refitted to the new ratio.
        var e = Wybrany() as ElementObrazu;
        if (e is null) return;
        var p = await PobierzObraz(zeSchowka);
        if (p is null) return;
        e.Obraz = p.Value.Item1; e.Klucz = p.Value.Item2; e.Zrodlo = p.Value.Item3;
        Zmieniono();
        PokazWlasciwosci();
        ZaplanujPodglad();
    }

    private void DodajPieczatke(CzyjaPieczatka czyja)
    {
        var p = new ElementPieczatki
        {
            Czyja = czyja,
            Nazwa = NowaNazwa(czyja == CzyjaPieczatka.Wykonawca ? "Pieczątka wykonawcy" : "Pieczątka geodety",
                               e => e is ElementPieczatki x && x.Czyja == czyja),
        };
        // The size comes from the stamp text and must be known before positioning, since placement
        // subtracts it.
        DopasujPieczatke(p);
        var n = _k.Elementy.Count(e => e is ElementPieczatki);
        p.XMm = Math.Max(0, _k.SzerokoscMm - p.SzerMm - 20);
        // Stamps of both kinds stack upward from the bottom right corner, each one `WysMm` + 5 mm
        // above the previous.
        p.YMm = Math.Max(0, _k.WysokoscMm - p.WysMm - 20 - n * (p.WysMm + 5));
        Poloz(p);
    }

    private void DopasujPieczatke(ElementPieczatki p)
    {
        // A 2 mm margin is added on each side of the text, with minimums of 10×5 mm, rounded to
        // 0.1 mm.
        var (tekstSzer, tekstWys) = SkladKompozycji.RozmiarPieczatki(_pieczatka(p), p.RozmiarPt);
        p.SzerMm = Math.Round(Math.Max(10, tekstSzer + 4), 1);
        p.WysMm = Math.Round(Math.Max(5, tekstWys + 4), 1);
    }

    private void DodajTabelke(bool gotowiec)
    {
        // Either the ready-made template or an empty 20 mm high table sized by `UstawRozmiar(2,
        // 3)`.
        var t = gotowiec ? ElementTabelki.MapyDoCelowPrawnych() : new ElementTabelki { WysMm = 20 };
        if (!gotowiec) t.UstawRozmiar(2, 3);
        t.Nazwa = NowaNazwa(gotowiec ? "Tabelka mapy" : "Tabelka", e => e is ElementTabelki);
        // The width is capped to the sheet minus 20 mm, but never below 20 mm; the table is then
        // centred horizontally 10 mm above the bottom edge.
        t.SzerMm = Math.Min(t.SzerMm, Math.Max(20, _k.SzerokoscMm - 20));
        t.XMm = Math.Max(0, (_k.SzerokoscMm - t.SzerMm) / 2);
        // Wyśrodkowana u dołu arkusza.
        t.YMm = Math.Max(0, _k.WysokoscMm - 10 - t.WysMm);
        // Both are zeroed before the new table becomes the selected element.
        _komW = 0; _komK = 0;
        Poloz(t);
    }

    /// <summary>Dodaje wykaz zmian gruntowych dla pierwszej warstwy z projektem podziału albo
    /// połączenia. Bez żadnej projektowej warstwy w projekcie nie ma co wstawić i to się mówi wprost.</summary>
    private void DodajWykazGruntowy()
    {
        var zrodla = _warstwyProjektow();
        if (zrodla.Count == 0)
        {
            _stan.Text = "Nie ma warstwy z projektem podziału ani połączenia — najpierw podziel działkę " +
                         "(menu podręczne kopii działki → „Podział działki…”) albo połącz działki " +
                         "(Blok → „Połącz działki do warstwy roboczej…”).";
            return;
        }
        // Only the first source layer is used; any further ones are ignored here.
        var wykaz = new ElementWykazuGruntowego
        {
            Nazwa = NowaNazwa("Wykaz zmian gruntowych", x => x is ElementWykazuGruntowego),
            Warstwa = zrodla[0], XMm = 20, YMm = 20,
            SzerMm = Math.Max(40, Math.Min(200, _k.SzerokoscMm - 40)),
        };
        // The height is derived before placing, so the box matches the table's shape.
        DopasujWykaz(wykaz);
        Poloz(wykaz);
    }

    private void DopasujWykaz(ElementWykazuGruntowego e)
    {
        // The height follows the table's aspect ratio. A 100×50 mm table in a 170 mm box gives 85
        // mm. A null table or zero width keeps the current height.
        var t = _tabela(e.Warstwa, []);
        if (t is not null && t.SzerMm > 0) e.WysMm = Math.Round(e.SzerMm * t.WysMm / t.SzerMm, 1);
    }

    private void UsunWybrany()
    {
        // With nothing selected this does nothing; after removal the selection is cleared because
        // the index no longer holds.
        if (Wybrany() is null) return;
        _k.Elementy.RemoveAt(_wybrany);
        _wybrany = -1;
        Zmieniono();
        OdswiezRamki();
        PokazWlasciwosci();
        ZaplanujPodglad();
    }

    private void PrzeniesWybrany(int cel)
    {
        var e = Wybrany();
        if (e is null) return;
        // The target is clamped into the list. Removing first and then inserting at `cel` leaves
        // the element exactly at index `cel`. With four elements, moving index 1 to 3 removes it,
        // leaving three, and inserts it at 3, the end.
        cel = Math.Clamp(cel, 0, _k.Elementy.Count - 1);
        if (cel == _wybrany) return;
        _k.Elementy.RemoveAt(_wybrany);
        _k.Elementy.Insert(cel, e);
        _wybrany = cel;
        Zmieniono();
        OdswiezRamki();
        PokazWlasciwosci();
        ZaplanujPodglad();
    }

    // Powielenie elementu bez mozolnego odmierzania go od nowa na kartce.
    private void PowielWybrany()
    {
        var e = Wybrany();
        if (e is null) return;
        // The copy is shifted 5 mm right and down so it is visible, then appended and selected
        // through Poloz.
        var k = e.Kopia();
        k.Nazwa = e.Nazwa + " (kopia)";
        k.XMm += 5; k.YMm += 5;
        Poloz(k);
    }

    // „Na brzegu” znaczy w elemencie, najwyżej 6 px od jego krawędzi (nie mniej niż 2 mm) —
    // tak przyjmuje się przeciągnięcie chwycone nieco obok krawędzi.
    private double Brzeg => Math.Max(2, 6.0 / _pxNaMm);
    /// <summary>
    /// The bounds are inclusive, in sheet millimetres.
    /// </summary>
    private static bool WSrodku(ElementKompozycji e, Point p) =>
        p.X >= e.XMm && p.X <= e.XMm + e.SzerMm && p.Y >= e.YMm && p.Y <= e.YMm + e.WysMm;
    /// <summary>
    /// True only for points inside the element that lie within `Brzeg` of at least one of its four
    /// edges.
    /// </summary>
    private bool NaBrzegu(ElementKompozycji e, Point p) =>
        WSrodku(e, p) && (p.X - e.XMm <= Brzeg || e.XMm + e.SzerMm - p.X <= Brzeg ||
                          p.Y - e.YMm <= Brzeg || e.YMm + e.WysMm - p.Y <= Brzeg);
}
