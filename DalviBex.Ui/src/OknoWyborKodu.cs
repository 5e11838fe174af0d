/*
 * Shows every catalog object whose WgDokladnosci is false, sorted by code, and narrows the list as
 * the user types, matching the text against code, name or class. `_widoczne` and the strings shown
 * in `_lista` are rebuilt together by `Filtruj`, so a list index always points at the matching
 * object. A choice is accepted by double tap or by the bottom button bar through `Przyjmij`, which
 * stores it in `Wybrany`. `Pokaz` opens the window modally.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using DalviBex.Rdzen;
using static DalviBex.Ui.Widzety;

namespace DalviBex.Ui;

/// <summary>Wybór obiektu katalogu mapy po kodzie albo nazwie (z wyszukiwaniem); wynik w <see cref="Wybrany"/>.</summary>
public sealed class OknoWyborKodu : Window
{
    private readonly ListBox _lista;
    /// <summary>
    /// Same order and count as the strings in `_lista`, so `Przyjmij` can turn the selected index
    /// straight into an object.
    /// </summary>
    private List<ObiektMapy> _widoczne = [];

    public ObiektMapy? Wybrany { get; private set; }

    public OknoWyborKodu(KatalogMapy katalog)
    {
        Title = "Nowy obiekt — wybór kodu";
        Width = 560;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The list is sorted once here, and filtering keeps this order.
        var wszystkie = katalog.Obiekty.Where(o => !o.WgDokladnosci).OrderBy(o => o.Kod, StringComparer.OrdinalIgnoreCase).ToList();
        var szukaj = new TextBox { Watermark = "Szukaj kodu, nazwy albo klasy" };
        _lista = new ListBox();
        void Filtruj()
        {
            // Null text counts as empty, and an empty trimmed term keeps every object.
            var t = (szukaj.Text ?? "").Trim();
            _widoczne = wszystkie.Where(o => t.Length == 0 || o.Kod.Contains(t, StringComparison.OrdinalIgnoreCase)
                || o.Nazwa.Contains(t, StringComparison.OrdinalIgnoreCase) || o.Klasa.Contains(t, StringComparison.OrdinalIgnoreCase)).ToList();
            _lista.ItemsSource = _widoczne.Select(o => $"{o.Kod} — {o.Nazwa}  ({o.Klasa})").ToList();
            // The first match is preselected so it can be accepted at once; with no matches the
            // index is -1 and `Przyjmij` yields null.
            _lista.SelectedIndex = _widoczne.Count > 0 ? 0 : -1;
        }
        szukaj.TextChanged += (_, _) => Filtruj();
        szukaj.KeyDown += (_, e) =>
        {
            // Down arrow moves focus from the search box into the list, but only when the list has
            // items.
            if (e.Key == Key.Down && _lista.ItemCount > 0) { _lista.Focus(); e.Handled = true; }
        };
        // Closes with true only when a valid row is selected; otherwise the window stays open.
        _lista.DoubleTapped += (_, _) => { if (Przyjmij()) Close(true); };
        Filtruj();

        var dol = OkAnuluj(this, Przyjmij);
        var dok = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(szukaj, Dock.Top);
        DockPanel.SetDock(dol, Dock.Bottom);
        szukaj.Margin = new Thickness(0, 0, 0, 8);
        dok.Children.Add(szukaj);
        dok.Children.Add(dol);
        // The list is added last, so the DockPanel gives it the space left between the search box
        // and the buttons.
        dok.Children.Add(_lista);
        Content = dok;
        Opened += (_, _) => szukaj.Focus();
    }

    private bool Przyjmij()
    {
        // Out-of-range or -1 selection leaves `Wybrany` null, so accepting fails.
        Wybrany = _lista.SelectedIndex >= 0 && _lista.SelectedIndex < _widoczne.Count ? _widoczne[_lista.SelectedIndex] : null;
        return Wybrany is not null;
    }

    public Task<bool> Pokaz(Window wlasciciel) => ShowDialog<bool>(wlasciciel);
}
