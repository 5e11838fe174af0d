/*
 * A modal window that collects a set of checked codes, a scope and, for the point-number scope, a
 * number. The caller awaits Pokaz, which resolves true only after Zatwierdz accepts the input and
 * false after Anuluj. The selected combo index is turned into a scope through _zakresy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;

namespace DalviBex.Ui;

public sealed partial class OknoWfs : Window
{
    public enum ZakresWfs { ZakresProjektu, Widok, AktywnyObiekt, Promien500m, NumerPunktu }

    private readonly List<(CheckBox cb, string kod)> _wybor;
    private readonly ComboBox _zakres;
    /// <summary>
    /// Matched by position to the combo box items, so a selected index is looked up here to get its
    /// scope.
    /// </summary>
    private readonly List<ZakresWfs> _zakresy;
    private readonly TextBox _numer;
    private readonly StackPanel _wierszNumeru;

    public List<string> Wybrane { get; private set; } = new();
    public ZakresWfs Zakres { get; private set; } = ZakresWfs.ZakresProjektu;
    public string Numer { get; private set; } = "";

    public Task<bool> Pokaz(Window wlasciciel) => ShowDialog<bool>(wlasciciel);

    private void ZmianaZakresu(object? sender, SelectionChangedEventArgs e)
    {
        // Math.Max turns a SelectedIndex of -1 (nothing selected) into 0, so the first scope in
        // the list is used.
        bool dotPunktu = _zakresy[Math.Max(0, _zakres.SelectedIndex)] == ZakresWfs.NumerPunktu;
        _wierszNumeru.IsVisible = dotPunktu;
        if (dotPunktu) _numer.Focus();
    }

    private void Zatwierdz(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var zakres = _zakresy[Math.Max(0, _zakres.SelectedIndex)];
        // A point-number scope with a blank number keeps the dialog open and moves focus back to
        // the number box.
        if (zakres == ZakresWfs.NumerPunktu && string.IsNullOrWhiteSpace(_numer.Text ?? ""))
        {
            _numer.Focus(); return;
        }
        // Results are written only here, so a cancelled dialog leaves Wybrane, Zakres and Numer at
        // their initial values.
        Wybrane = _wybor.Where(x => x.cb.IsChecked == true).Select(x => x.kod).ToList();
        Zakres = zakres;
        Numer = (_numer.Text ?? "").Trim();
        Close(true);
    }
    private void Anuluj(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close(false);
}
