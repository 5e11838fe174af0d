/*
 * Builds the WFS download dialog from three parts: one checkbox per service layer with its code
 * kept alongside, a combo box of download ranges, and a point-number row that is visible only for
 * the point-number range. The constructor only wires ZmianaZakresu, Zatwierdz and Anuluj to these
 * controls. The row's visibility here reflects just the initial selection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace DalviBex.Ui;

public sealed partial class OknoWfs
{
    /// <summary>
    /// Every ZakresWfs value passed in zakresy must have an entry here, otherwise building the
    /// combo box items throws KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<ZakresWfs, string> NazwyZakresow = new()
    {
        [ZakresWfs.ZakresProjektu] = "Zakres projektu",
        [ZakresWfs.Widok] = "Bieżący widok mapy",
        [ZakresWfs.AktywnyObiekt] = "Zasięg aktywnego obiektu",
        [ZakresWfs.Promien500m] = "Promień 500 m od środka widoku",
        [ZakresWfs.NumerPunktu] = "Punkt o numerze…",
    };

    /// <summary>Wybór warstw usługi WFS (kod typename i etykieta) i zakresu pobrania spośród <paramref name="zakresy"/>.</summary>
    public OknoWfs(string tytul, IReadOnlyList<(string Kod, string Etykieta)> warstwy, IReadOnlyList<ZakresWfs> zakresy)
    {
        Title = tytul;
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // A single layer is pre-checked; with two or more layers none is checked.
        _wybor = warstwy.Select(w => (new CheckBox { Content = w.Etykieta, IsChecked = warstwy.Count == 1 }, w.Kod)).ToList();
        // An empty list falls back to the project range, so _zakresy[0] below always exists and
        // SelectedIndex = 0 has an item to select.
        _zakresy = zakresy.Count > 0 ? zakresy.ToList() : [ZakresWfs.ZakresProjektu];
        // Items are built in the same order as _zakresy, so the combo box's SelectedIndex indexes
        // _zakresy directly.
        _zakres = new ComboBox { ItemsSource = _zakresy.Select(z => NazwyZakresow[z]).ToList(), SelectedIndex = 0, MinWidth = 260 };
        _zakres.SelectionChanged += ZmianaZakresu;
        _numer = new TextBox { Width = 160 };
        _wierszNumeru = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, IsVisible = _zakresy[0] == ZakresWfs.NumerPunktu,
            Children = { new TextBlock { Text = "Numer punktu", VerticalAlignment = VerticalAlignment.Center }, _numer },
        };
        var listaWarstw = new StackPanel { Spacing = 2 };
        foreach (var (cb, _) in _wybor) listaWarstw.Children.Add(cb);

        var ok = new Button { Content = "Pobierz", IsDefault = true, MinWidth = 90 };
        ok.Click += Zatwierdz;
        var anuluj = new Button { Content = "Anuluj", IsCancel = true, MinWidth = 90 };
        anuluj.Click += Anuluj;
        Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 10,
            Children =
            {
                new TextBlock { Text = "Warstwy usługi", FontWeight = Avalonia.Media.FontWeight.SemiBold },
                new ScrollViewer { MaxHeight = 320, Content = listaWarstw },
                Widzety.Formularz(("Zakres", _zakres)),
                _wierszNumeru,
                Widzety.PasekPrzyciskow(ok, anuluj),
            },
        };
    }
}
