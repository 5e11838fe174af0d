/*
 * Collects scope, grouping and content choices for a list of parcel owners and holders, and
 * exposes them through WszystkieDzialki, ZWlascicielami and Opcje once Pokaz returns true. The
 * tylkoZakres flag switches to a shorter address-list form: it relabels the controls, hides the
 * grouping frame and the address box, and shows the owners box instead. Controls left off the form
 * keep their initial checked state, so their values still reach the properties.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>Wykaz właścicieli i władających: zakres, grupowanie i treść wykazu.</summary>
public sealed class OknoWykazWlascicieli : Window
{
    private readonly RadioButton _wszystkie;
    private readonly CheckBox _wlasciciele;
    private readonly CheckBox _wladanie;
    private readonly CheckBox _adresy;
    private readonly RadioButton _wgJednostek;
    private bool _ok;

    /// <summary>
    /// True unless the block option was picked. When the block has no parcels that option is
    /// disabled, so this stays true.
    /// </summary>
    public bool WszystkieDzialki => _wszystkie.IsChecked == true;
    public bool ZWlascicielami => _wlasciciele.IsChecked == true;

    public WykazWlascicieli.Opcje Opcje => new WykazWlascicieli.Opcje
    {
        ZeWladaniem = _wladanie.IsChecked == true,
        ZAdresami = _adresy.IsChecked == true,
        WedlugDzialek = _wgJednostek.IsChecked != true,
    };

    public OknoWykazWlascicieli(int wszystkichDzialek, int wBloku, bool tylkoZakres = false)
    {
        Title = tylkoZakres ? "Lista adresów podmiotów" : "Wykaz podmiotów";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var korzen = new StackPanel { Margin = new Avalonia.Thickness(18), Spacing = 14 };

        _wszystkie = new RadioButton { GroupName = "zakres", Content = tylkoZakres ? $"we wszystkich działkach w pliku ({wszystkichDzialek})" : $"wszystkie działki w pliku ({wszystkichDzialek})", IsChecked = true };
        // When wBloku is zero or less, this radio is disabled and labelled as empty, which leaves
        // the whole-file scope as the only choice.
        var wBlokuLiczba = new RadioButton { GroupName = "zakres", Content = wBloku > 0 ? (tylkoZakres ? $"tylko w działkach z bloku ({wBloku})" : $"tylko działki z bloku ({wBloku})") : "brak działek w bloku", IsEnabled = wBloku > 0 };
        korzen.Children.Add(Ramka(tylkoZakres ? "Wykaz dla podmiotów występujących" : "Zakres wykazu", new StackPanel { Spacing = 4, Children = { _wszystkie, wBlokuLiczba } }));

        _wgJednostek = new RadioButton { GroupName = "grupa", Content = "według jednostki rejestrowej", IsChecked = true };
        var wgDzialek = new RadioButton { GroupName = "grupa", Content = "według działki" };
        var grupowanie = new StackPanel { Spacing = 4, Children = { _wgJednostek, wgDzialek } };
        if (!tylkoZakres)
            korzen.Children.Add(Ramka("Grupowanie", grupowanie));

        _wlasciciele = new CheckBox { Content = "właściciele", IsChecked = true };
        _wladanie = new CheckBox { Content = tylkoZakres ? "władający" : "Udziały we władaniu", IsChecked = true };
        _adresy = new CheckBox { Content = "Adresy podmiotów", IsChecked = true };
        var tresc = new StackPanel { Spacing = 4 };
        // _wlasciciele is shown only in address-list mode. In the full list it stays checked, so
        // ZWlascicielami reads true.
        if (tylkoZakres) tresc.Children.Add(_wlasciciele);
        tresc.Children.Add(_wladanie);
        if (!tylkoZakres) tresc.Children.Add(_adresy);
        korzen.Children.Add(Ramka(tylkoZakres ? "Zawartość wykazu" : "Treść", tresc));

        var ok = new Button { Content = tylkoZakres ? "Utwórz listę" : "Utwórz wykaz", IsDefault = true, MinWidth = 120 };
        ok.Click += (_, _) => { _ok = true; Close(); };
        // Keeps OK enabled only while the owners box or the holders box is ticked. It is wired up
        // only in address-list mode, and both boxes start ticked.
        void Blokada(object? o, Avalonia.Interactivity.RoutedEventArgs a) { ok.IsEnabled = _wlasciciele.IsChecked == true || _wladanie.IsChecked == true; }
        if (tylkoZakres) { _wlasciciele.IsCheckedChanged += Blokada; _wladanie.IsCheckedChanged += Blokada; }
        var anuluj = new Button { Content = "Anuluj", IsCancel = true, MinWidth = 100 };
        anuluj.Click += (_, _) => { _ok = false; Close(); };
        korzen.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, anuluj } });

        Content = korzen;
    }

    private static Control Ramka(string tytul, Control wnetrze)
    {
        var naglowek = new TextBlock { Text = tytul, FontWeight = FontWeight.SemiBold, Margin = new Avalonia.Thickness(0, 0, 0, 4) };
        return new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(214, 222, 230)), BorderThickness = new Avalonia.Thickness(1), CornerRadius = new Avalonia.CornerRadius(6),
            Padding = new Avalonia.Thickness(12, 10),
            Child = new StackPanel { Spacing = 2, Children = { naglowek, wnetrze } },
        };
    }

    /// <summary>
    /// Awaits the dialog over the given owner window and returns true only if it was closed through
    /// OK.
    /// </summary>
    public async Task<bool> Pokaz(Window wlasciciel)
    {
        await ShowDialog(wlasciciel);
        return _ok;
    }
}
