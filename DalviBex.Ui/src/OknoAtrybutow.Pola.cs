/*
 * Builds one labelled editing row for an attribute, adds it to the _opisowe panel and picks the
 * editor from the attribute type. Repeatable attributes get checkboxes or a multi-line text box.
 * Otherwise a choice set gives a combo box, data suggestions from PodpowiedziAtrybutu give an
 * auto-complete box, and anything else gives a plain text box. Each branch returns a PoleEdycji
 * whose Czytaj, Blokuj and Blad delegates capture that branch's controls, so callers read, unlock
 * and flag the field without knowing which control was built. Every editor starts disabled or
 * read-only, and its change handlers call WalidujWszystko only after Blokuj has unlocked it;
 * values prefilled from a previous object get hint colours and an empty Oryginal.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

public sealed partial class OknoAtrybutow : Window
{
    /// <summary>
    /// Returns the PoleEdycji for the row it has already appended to _opisowe. zawszeZablokowane
    /// keeps the field locked whatever Blokuj is later passed. uwagaObok places a note beside the
    /// control only for single-valued editors, because both repeatable branches return before that
    /// step.
    /// </summary>
    private PoleEdycji BudujPole(string nazwa, string wartosc, TypAtrybutu? typ,
        bool zPodpowiedzi = false, bool zawszeZablokowane = false, string? klasaDlaNazwKodow = null,
        string? uwagaObok = null)
    {
        // The label column is fixed at 200 pixels; the editor in column 1 takes the remaining
        // width.
        var siatka = new Grid { ColumnDefinitions = new ColumnDefinitions("200,*"), Margin = new Thickness(0, 2) };
        var etykieta = new Avalonia.Controls.SelectableTextBlock
        {
            Text = nazwa,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = SzaryKolor,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 8, 0)
        };
        if (zawszeZablokowane)
            ToolTip.SetTip(etykieta, "Ten atrybut wyznacza kod obiektu — zmiana kodu to osobna operacja");
        siatka.Children.Add(etykieta);

        // Assigned in the combo, auto-complete and text-box branches; the repeatable branches
        // return their own instance directly.
        PoleEdycji pole;
        // wielokrotny ze zdefiniowanym zbiorem: znaczniki obok siebie
        if (typ?.Wielokrotny == true)
        {
            // Stored multi-values are newline separated; entries are trimmed and blank lines
            // dropped, so "Y\n Z \n" gives ["Y", "Z"].
            var wartosci = wartosc.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            var dos = typ.DoWyboru();
            if (dos != null && dos.Count > 0)
            {
                // The checkbox list is the choice set followed by any stored values outside it, in
                // stored order: choice set ["X", "Y"] with stored ["Y", "Z"] yields X, Y, Z, with
                // Y and Z ticked and Z marked as outside the dictionary.
                var znaki = new List<string>(dos);
                foreach (var w in wartosci)
                    if (!znaki.Contains(w))
                        znaki.Add(w);
                // znaczniki ułożone w kafelkach zawijanych w prawo zamiast jednego
                // wiersza ucinanego poziomym paskiem przewijania
                var zestaw = new WrapPanel { Orientation = Orientation.Horizontal };
                var znaczniki = new List<(CheckBox Cb, string Kod)>();
                foreach (var z in znaki)
                {
                    string opis = typ.Etykiety != null && typ.Etykiety.TryGetValue(z, out var et)
                        ? $"{z} ({et})" : z;
                    if (!dos.Contains(z))
                        opis += " — spoza słownika";
                    var cb = new CheckBox
                    {
                        Content = opis,
                        IsChecked = wartosci.Contains(z),
                        IsEnabled = false,
                        Margin = new Thickness(0, 0, 16, 0),
                        MinWidth = 210
                    };
                    if (zPodpowiedzi)
                        ToolTip.SetTip(cb, "Wartość z poprzedniego obiektu — sprawdź");
                    // Checking IsEnabled skips validation for changes made while the field is
                    // still locked.
                    cb.IsCheckedChanged += (_, _) =>
                    {
                        if (cb.IsEnabled) WalidujWszystko();
                    };
                    znaczniki.Add((cb, z));
                    zestaw.Children.Add(cb);
                }
                Grid.SetColumn(zestaw, 1);
                siatka.Children.Add(zestaw);
                _opisowe.Children.Add(siatka);
                // Czytaj rebuilds the value as the ticked codes joined by newlines in checkbox
                // order, so unticking everything yields an empty string; Blad recolours the
                // checkbox text instead of a border.
                return new PoleEdycji
                {
                    Nazwa = nazwa, Typ = typ, Oryginal = zPodpowiedzi ? "" : wartosc, Ctrl = zestaw,
                    Wielokrotne = true,
                    Czytaj = () => string.Join("\n", znaczniki.Where(z => z.Cb.IsChecked == true).Select(z => z.Kod)),
                    Blokuj = b => { foreach (var z in znaczniki) z.Cb.IsEnabled = b && !zawszeZablokowane; },
                    Blad = b => { foreach (var z in znaczniki) z.Cb.Foreground = b ? Brushes.Firebrick : SzaryKolor; }
                };
            }
            // wielorzędowe fizycznie (wartości oddzielone '\n' — np. wszyscy użytkownicy
            // w KMERG): pole tekstowe, nie combo o treści wielowierszowej
            var tbW = new TextBox { Text = wartosc, IsReadOnly = true, AcceptsReturn = true,
                MinHeight = 56, VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap };
            // The box holds one value per line and does not wrap, so each visible line is one
            // value; Czytaj returns the text as typed, without the trimming applied on load.
            if (zPodpowiedzi)
            {
                tbW.Background = TloPodpowiedzi;
                tbW.Foreground = PismoNaTlePodpowiedzi;
            }
            ToolTip.SetTip(tbW, "Atrybut powtarzalny — po jednej wartości w wierszu.");
            tbW.TextChanged += (_, _) =>
            {
                if (!tbW.IsReadOnly)
                {
                    // ClearValue drops the locally set hint background, so the style default
                    // returns once the user edits.
                    tbW.ClearValue(TemplatedControl.BackgroundProperty);
                    WalidujWszystko();
                }
            };
            Grid.SetColumn(tbW, 1);
            siatka.Children.Add(tbW);
            _opisowe.Children.Add(siatka);
            return new PoleEdycji
            {
                Nazwa = nazwa, Typ = typ, Oryginal = zPodpowiedzi ? "" : wartosc, Ctrl = tbW,
                Wielokrotne = true,
                Czytaj = () => tbW.Text ?? "",
                Blokuj = b => { tbW.IsReadOnly = !b || zawszeZablokowane; },
                Blad = b => { tbW.BorderBrush = b ? Brushes.Firebrick : BorderNormalny; tbW.BorderThickness = new Thickness(b ? 1.6 : 1); }
            };
        }
        // Reached only for non-repeatable attributes or a null typ, since both repeatable branches
        // return; with a null typ there is no choice set.
        var dowyboru = typ?.DoWyboru();
        if (dowyboru != null && dowyboru.Count > 0)
        {
            var vals = new List<string>(dowyboru);
            // Labels are built parallel to vals, so a combo index maps straight back to a code.
            // Sources are tried in order: code name from the object class, the type's own label,
            // the boolean description, then the bare code.
            var labels = vals.Select(v =>
            {
                // nazwa kodu z klasy obiektu
                string? nk = NazwaKoduDla(klasaDlaNazwKodow, nazwa, v);
                if (!string.IsNullOrEmpty(nk))
                    return $"{v} ({nk})";
                // etykieta z typu lub opis wartości logicznej → „kod (nazwa)”
                if (typ!.Etykiety != null && typ.Etykiety.TryGetValue(v, out var et))
                    return $"{v} ({et})";
                if (typ.Rodzaj == RodzajAtrybutu.Logiczny
                    && TypAtrybutu.OpisLogicznej(v) is { } opis)
                    return $"{v} ({opis})";
                return v;
            }).ToList();
            // wartość spoza zbioru zachowywana
            if (wartosc.Length > 0 && !vals.Contains(wartosc))
            {
                // A stored value outside the set is appended so it stays selected instead of being
                // replaced by the first choice.
                vals.Add(wartosc);
                labels.Add(typ.Rodzaj == RodzajAtrybutu.Logiczny
                    && TypAtrybutu.OpisLogicznej(wartosc) is { } opisB
                        ? $"{wartosc} ({opisB})" : $"{wartosc} (spoza słownika)");
            }
            // pusty lub opcjonalny — placeholder w liście
            if (wartosc.Length == 0 || typ!.Opcjonalny)
            {
                // Inserting at index 0 in both lists keeps them aligned. Example: set ["A", "B"],
                // stored "C", optional gives vals ["", "A", "B", "C"] and labels ["— brak —", "A",
                // "B", "C (spoza słownika)"] when A and B have no names, selecting index 3; an
                // empty stored value gets "— wybierz —" instead.
                vals.Insert(0, "");
                labels.Insert(0, wartosc.Length == 0 ? "— wybierz —" : "— brak —");
            }
            var cb = new ComboBox
            {
                ItemsSource = labels,
                IsEnabled = false,
                MinWidth = 240,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // After the additions above, the stored value is in vals in every case; Math.Max only
            // guards IndexOf returning -1.
            cb.SelectedIndex = Math.Max(0, vals.IndexOf(wartosc));
            if (zPodpowiedzi)
            {
                cb.Background = TloPodpowiedzi;
                cb.Foreground = PismoNaTlePodpowiedzi;
                ToolTip.SetTip(cb, "Wartość z poprzedniego obiektu — sprawdź");
            }
            // świadomy wybór usuwa tło podpowiedzi
            cb.SelectionChanged += (_, _) =>
            {
                if (cb.IsEnabled)
                {
                    cb.Background = Brushes.Transparent;
                    WalidujWszystko();
                }
            };
            Grid.SetColumn(cb, 1);
            siatka.Children.Add(cb);
            // Czytaj falls back to the stored value when the selected index is outside vals, for
            // example -1 with nothing selected.
            pole = new PoleEdycji
            {
                Nazwa = nazwa, Typ = typ, Oryginal = zPodpowiedzi ? "" : wartosc, Ctrl = cb,
                Czytaj = () => cb.SelectedIndex >= 0 && cb.SelectedIndex < vals.Count ? vals[cb.SelectedIndex] : wartosc,
                Blokuj = b => { cb.IsEnabled = b && !zawszeZablokowane; },
                Blad = b => { cb.BorderBrush = b ? Brushes.Firebrick : BorderNormalny; cb.BorderThickness = new Thickness(b ? 1.6 : 1); }
            };
        }
        else
        {
            // Suggestions only feed the drop-down; any typed text is accepted, and Czytaj trims
            // it.
            var sugestie = PodpowiedziAtrybutu?.Invoke(nazwa);
            if (sugestie != null && sugestie.Count > 0)
            {
                // podpowiedź z danych: wolna lista wyboru, nie zbiór domeny — można
                // wpisać coś spoza niej. AutoCompleteBox sam nie otwiera się po fokusie —
                // strzałka otwiera listę zawsze
                var acb = new AutoCompleteBox
                {
                    Text = wartosc,
                    ItemsSource = sugestie,
                    FilterMode = AutoCompleteFilterMode.Contains,
                    IsTextCompletionEnabled = false,
                    MinimumPrefixLength = 0,
                    IsEnabled = false,
                    VerticalAlignment = VerticalAlignment.Center
                };
                ToolTip.SetTip(acb, "Wartości spotykane we wczytanych danych. Można wpisać własną.");
                if (zPodpowiedzi)
                {
                    acb.Background = TloPodpowiedzi;
                    acb.Foreground = PismoNaTlePodpowiedzi;
                    ToolTip.SetTip(acb, "Wartość z poprzedniego obiektu — sprawdź");
                }
                acb.TextChanged += (_, _) =>
                {
                    if (!acb.IsEnabled) return;
                    acb.ClearValue(TemplatedControl.BackgroundProperty);
                    WalidujWszystko();
                };
                // The watermark shows the suggestion count and is visible only while the box is
                // empty.
                acb.Watermark = $"wybierz z listy ({sugestie.Count}) albo wpisz własną";
                // Focusable is false so pressing the arrow does not pull focus away; its click
                // moves focus to the box and opens the list, and Blokuj keeps the arrow's enabled
                // state equal to the box's.
                var strzalka = new Button
                {
                    Content = new TextBlock { Text = "▼", FontSize = 13,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
                    Width = 30, Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Top,
                    HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    Margin = new Thickness(3, 0, 0, 0),
                    Focusable = false,
                    IsEnabled = false
                };
                ToolTip.SetTip(strzalka, "Pokaż wartości spotykane we wczytanych danych");
                strzalka.Click += (_, _) => { acb.Focus(); acb.IsDropDownOpen = true; };
                // po kliknięciu pola (fokus) lista rozwija się sama — ale tylko przy
                // pustym polu; przy wypełnionym lista otworzyłaby się z poprzednim
                // JEDNYM filtrem i pokazała tę samą wartość w podświetleniu
                acb.GotFocus += (_, _) =>
                {
                    if ((acb.Text ?? "").Length == 0)
                        acb.IsDropDownOpen = true;
                };
                // The DockPanel docks the arrow on the right and lets the box, added last, fill
                // the remaining width.
                var wiersz = new DockPanel();
                DockPanel.SetDock(strzalka, Dock.Right);
                wiersz.Children.Add(strzalka);
                wiersz.Children.Add(acb);
                Grid.SetColumn(wiersz, 1);
                siatka.Children.Add(wiersz);
                pole = new PoleEdycji
                {
                    Nazwa = nazwa, Typ = typ, Oryginal = zPodpowiedzi ? "" : wartosc, Ctrl = acb,
                    Czytaj = () => (acb.Text ?? "").Trim(),
                    Blokuj = b => { acb.IsEnabled = b && !zawszeZablokowane; strzalka.IsEnabled = acb.IsEnabled; },
                    Blad = b => { acb.BorderBrush = b ? Brushes.Firebrick : BorderNormalny; acb.BorderThickness = new Thickness(b ? 1.6 : 1); }
                };
            }
            else
            {
                // This fallback is also used when typ is null; non-text types show their kind as a
                // tooltip, which the hint tooltip replaces for prefilled values.
                var tb = new TextBox { Text = wartosc, IsReadOnly = true, VerticalAlignment = VerticalAlignment.Center };
                if (typ != null && typ.Rodzaj != RodzajAtrybutu.Tekst)
                    ToolTip.SetTip(tb, $"typ: {typ.Rodzaj}");
                if (zPodpowiedzi)
                {
                    tb.Background = TloPodpowiedzi;
                    tb.Foreground = PismoNaTlePodpowiedzi;
                    ToolTip.SetTip(tb, "Wartość z poprzedniego obiektu — sprawdź");
                }
                tb.TextChanged += (_, _) =>
                {
                    if (!tb.IsReadOnly)
                    {
                        tb.ClearValue(TemplatedControl.BackgroundProperty);
                        WalidujWszystko();
                    }
                };
                Grid.SetColumn(tb, 1);
                siatka.Children.Add(tb);
                pole = new PoleEdycji
                {
                    Nazwa = nazwa, Typ = typ, Oryginal = zPodpowiedzi ? "" : wartosc, Ctrl = tb,
                    Czytaj = () => tb.Text ?? "",
                    Blokuj = b => { tb.IsReadOnly = !b || zawszeZablokowane; },
                    Blad = b => { tb.BorderBrush = b ? Brushes.Firebrick : BorderNormalny; tb.BorderThickness = new Thickness(b ? 1.6 : 1); }
                };
            }
        }
        if (uwagaObok != null && uwagaObok.Length > 0)
        {
            // The editor, or the DockPanel wrapping it, is the last child after the label; it is
            // moved into a horizontal StackPanel beside the note, and that panel takes column 1.
            var ctrl = siatka.Children[siatka.Children.Count - 1];
            siatka.Children.Remove(ctrl);
            var para = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            para.Children.Add(ctrl);
            para.Children.Add(new TextBlock
            {
                Text = uwagaObok,
                Foreground = new SolidColorBrush(Color.FromRgb(150, 110, 0)),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 320
            });
            Grid.SetColumn(para, 1);
            siatka.Children.Add(para);
        }
        // Single-valued rows are appended only here, after any note has been attached.
        _opisowe.Children.Add(siatka);
        return pole;
    }
}
