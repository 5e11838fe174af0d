/*
 * Shows a catalog of WMS services grouped for selection, with one checkbox per service and one per
 * active layer, and hands the checked services to the owner. Checkboxes write their state straight
 * into the catalog's service and layer objects, so the catalog stays current without a separate
 * save step. Picking a group rebuilds the service list for that group. The refresh and restore
 * callbacks swap in a whole new catalog, which then rebuilds the group list and the version label.
 * The checked services go to Wyswietl both from the apply button and whenever the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DalviBex.Ui;

/// <summary>
/// Usługa sieciowa WMS: lista grup z zaznaczalnymi usługami i ich warstwami. Zaznaczone usługi
/// są przekazywane dalej do wyświetlenia.
/// </summary>
public sealed class OknoWms : Window
{
    /// <summary>
    /// Not readonly because the refresh and restore buttons replace it with the catalog their
    /// callbacks return.
    /// </summary>
    private WmsKatalog _kat;
    private readonly ComboBox _grupy;
    private readonly StackPanel _lista;
    private readonly TextBlock _wersja;

    /// <summary>Odbiera zaznaczone usługi po Zastosuj/Zamknij (zmiany zapisuje się od razu).</summary>
    public Action<List<WmsUsluga>> Wyswietl;

    /// <summary>Ponowne wczytanie konfiguracji nadpisujące katalog.</summary>
    public Func<System.Threading.Tasks.Task<WmsKatalog>> Odswiez;

    /// <summary>Przywraca katalog dostarczony z aplikacji.</summary>
    public Func<WmsKatalog> PrzywrocDostarczona;

    public OknoWms(WmsKatalog kat)
    {
        _kat = kat;
        Title = "Usługa sieciowa WMS";
        Width = 560; Height = 640; CanResize = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _grupy = new ComboBox { MinWidth = 180 };
        // Each selection change throws away and rebuilds the whole service list for the newly
        // selected group.
        _grupy.SelectionChanged += (_, _) => OdswiezListe();
        _lista = new StackPanel { Margin = new Thickness(8) };
        _wersja = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush(Color.FromRgb(120, 120, 120)) };

        // Właściwa zawartość: grupy + lista usług + stopka z przyciskami.
        var pasekGrup = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
        {
            new TextBlock { Text = "Grupa:", VerticalAlignment = VerticalAlignment.Center },
            _grupy,
            _wersja,
        } };
        var przyciskiGorne = new StackPanel { Spacing = 8, Margin = new Thickness(10) };
        var pasekAkcji = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var odswiez = new Button { Content = "Odśwież konfigurację" };
        // A null result from the callback leaves the current catalog and the view untouched.
        odswiez.Click += async (_, _) => { if (Odswiez == null) return; var nowy = await Odswiez(); if (nowy != null) { _kat = nowy; PrzeladujGrupy(); PokazWersje(); } };
        pasekAkcji.Children.Add(odswiez);
        var przywroc = new Button { Content = "Przywróć dostarczoną" };
        przywroc.Click += (_, _) => { if (PrzywrocDostarczona == null) return; var stary = PrzywrocDostarczona(); if (stary != null) { _kat = stary; PrzeladujGrupy(); PokazWersje(); } };
        pasekAkcji.Children.Add(przywroc);
        przyciskiGorne.Children.Add(pasekGrup);
        przyciskiGorne.Children.Add(pasekAkcji);
        DockPanel.SetDock(przyciskiGorne, Dock.Top);

        // IsDefault makes Enter apply the selection, and this button leaves the window open.
        var tryb = new Button { Content = "Wyświetlaj WMS", IsDefault = true, MinWidth = 130 };
        tryb.Click += (_, _) => Zastosuj();
        var zamknij = new Button { Content = "Zamknij", IsCancel = true, MinWidth = 90 };
        // Close goes through OnClosing, so closing also hands the current selection to Wyswietl.
        zamknij.Click += (_, _) => Close();
        var dol = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(10), Children = { tryb, zamknij } };
        DockPanel.SetDock(dol, Dock.Bottom);

        var scroll = new ScrollViewer { Content = _lista };
        // DockPanel fills its remaining space with the last child, so the scrolling list takes
        // whatever the top and bottom bars leave.
        Content = new DockPanel { Children = { przyciskiGorne, dol, scroll } };

        PrzeladujGrupy();
        PokazWersje();
    }

    private void Zastosuj()
    {
        // Only the Zazn flag counts here, so a checked service is passed on even if it belongs to
        // a group other than the one shown.
        Wyswietl?.Invoke(_kat.Uslugi.Where(u => u.Zazn).ToList());
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Runs on every close, whether from the button, Escape or the window frame, so the owner
        // always gets the final selection.
        Zastosuj();
        base.OnClosing(e);
    }

    private void PokazWersje()
    {
        // A blank or whitespace-only version clears the label instead of showing "wersja: " with
        // nothing after it.
        _wersja.Text = string.IsNullOrWhiteSpace(_kat.Wersja) ? "" : "wersja: " + _kat.Wersja;
    }

    private void PrzeladujGrupy()
    {
        _grupy.ItemsSource = _kat.Grupy.Select(g => g.Nazwa).ToList();
        int idx = _kat.Grupy.FindIndex(g => g.Id == _kat.WybranaGrupa);
        // The catalog's remembered group is selected if its Id is found, otherwise the first
        // group, otherwise -1 when there are no groups.
        _grupy.SelectedIndex = idx >= 0 ? idx : (_kat.Grupy.Count > 0 ? 0 : -1);
        // SelectionChanged only fires when the selection actually changes, so this explicit call
        // rebuilds the list even when a reload keeps the same index.
        OdswiezListe();
    }

    private void OdswiezListe()
    {
        _lista.Children.Clear();
        // A negative or out-of-range index gives a null group Id, and the filter below then shows
        // every service.
        string gid = _grupy.SelectedIndex >= 0 && _grupy.SelectedIndex < _kat.Grupy.Count
            ? _kat.Grupy[_grupy.SelectedIndex].Id : null;
        foreach (var u in _kat.Uslugi.Where(u => gid == null || u.GrupaId == gid))
        {
            var cbU = new CheckBox { Content = u.Tytul, IsChecked = u.Zazn, FontWeight = FontWeight.SemiBold };
            cbU.IsCheckedChanged += (_, _) => u.Zazn = cbU.IsChecked == true;
            var warstwy = new StackPanel { Margin = new Thickness(22, 2, 0, 6) };
            // Inactive layers get no checkbox, so their Zazn flag keeps whatever value it already
            // had.
            foreach (var l in u.Warstwy.Where(l => l.Aktywna))
            {
                var cbL = new CheckBox { Content = l.Tytul, IsChecked = l.Zazn };
                cbL.IsCheckedChanged += (_, _) => l.Zazn = cbL.IsChecked == true;
                warstwy.Children.Add(cbL);
            }
            // The service checkbox sits in the expander header, so it can be ticked without
            // opening the layer list.
            var exp = new Expander { Header = cbU, Content = warstwy, Margin = new Thickness(0, 1, 0, 1) };
            _lista.Children.Add(exp);
        }
    }

    /// <summary>Okno nieblokujące — pokazuje się przy oknie głównym; zmiany działają na zaznaczone usługi.</summary>
    public void Pokaz(Window wlasciciel) => Show(wlasciciel);
}
