/*
 * Edits a working layer's name, group and style in a modal form. Current colours are copied into
 * locals that the colour buttons read and write, and the other controls are seeded from the layer
 * and its style. Nothing is written until OK runs Zatwierdz, which writes every value back through
 * the layer and the style object and then calls poZmianie. The name and group rows are left out
 * under the same conditions that Zatwierdz checks, so a hidden field is never written.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using DalviBex.Rdzen;
using static DalviBex.Ui.Widzety;

namespace DalviBex.Ui;

/// <summary>
/// Właściwości warstwy roboczej: nazwa, grupa, wygląd punktów, linii i powierzchni oraz opisy.
/// Zmiany trafiają do warstwy po „OK”, po czym wołane jest <c>poZmianie</c>. Otwarte z menu grupy
/// (<c>grupa</c>) okno nie zmienia grupy; z listą <c>grupaWarstw</c> — nie zmienia też nazwy, a wygląd
/// pierwszej warstwy przejmuje wołający dla całej listy.
/// </summary>
public sealed class OknoWlasciwosciWarstwy : Window
{
    /// <summary>
    /// This order defines the mapping between combo box index and group, both when seeding and in
    /// Zatwierdz.
    /// </summary>
    private static readonly GrupaWarstwy[] Grupy =
        [GrupaWarstwy.Brak, GrupaWarstwy.DaneWlasne, GrupaWarstwy.DanePomiarowe, GrupaWarstwy.Projekty, GrupaWarstwy.Szkic];

    /// <summary>Nazwa grupy warstw, jak na przyciskach i w menu.</summary>
    public static string NazwaGrupy(GrupaWarstwy g) => g switch
    {
        GrupaWarstwy.DaneWlasne => "Dane własne",
        GrupaWarstwy.DanePomiarowe => "Dane pomiarowe",
        GrupaWarstwy.Projekty => "Projekty",
        GrupaWarstwy.Szkic => "Szkic",
        _ => "Rysunek",
    };

    public OknoWlasciwosciWarstwy(WarstwaRobocza warstwa, Action poZmianie, bool grupa = false,
        IReadOnlyList<WarstwaRobocza>? grupaWarstw = null)
    {
        Title = grupaWarstw is { Count: > 1 } ? $"Właściwości warstw ({grupaWarstw.Count})" : "Właściwości warstwy — " + warstwa.Nazwa;
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Zatwierdz writes all style values through this same reference.
        var s = warstwa.Styl;
        // When the layer has no label colour of its own, the label colour starts as the point
        // colour.
        uint kPunktu = s.Punkt.KolorArgb, kLinii = s.Linia.KolorArgb, kObrysu = s.Powierzchnia.Obrys.KolorArgb,
            kWyp = s.Powierzchnia.KolorWypelnienia, kOpisu = warstwa.OpisKolorArgb ?? s.Punkt.KolorArgb;

        var nazwa = new TextBox { Text = warstwa.Nazwa, MinWidth = 260 };
        var grupy = new ComboBox
        {
            ItemsSource = Grupy.Select(NazwaGrupy).ToList(), SelectedIndex = Math.Max(0, Array.IndexOf(Grupy, warstwa.Grupa)),
            MinWidth = 200,
        };
        var rozmiar = PoleLiczby(s.Punkt.Rozmiar, 0.5, 30, 0.5);
        var grubosc = PoleLiczby(s.Linia.Grubosc, 0.1, 20, 0.5);
        var gruboscObrysu = PoleLiczby(s.Powierzchnia.Obrys.Grubosc, 0.1, 20, 0.5);
        var wypelnienie = new ComboBox
        {
            ItemsSource = new[] { "brak", "pełne", "krata", "poziome", "pionowe", "skośne" },
            SelectedIndex = (int)s.Powierzchnia.Wypelnienie, MinWidth = 130,
        };
        // Transparency is stored as 0..1 but edited as a percentage; for example 0.25 is shown as
        // 25, and Zatwierdz divides by 100 again.
        var przezroczystosc = PoleLiczby(s.Powierzchnia.Przezroczystosc * 100, 0, 100, 10, "0");
        var opisy = new CheckBox { Content = "Pokazuj opisy figur", IsChecked = warstwa.Opisy };
        var wysOpisu = PoleLiczby(warstwa.OpisWysokoscMm, 0, 20, 0.5);
        var znaki = new CheckBox { Content = "Punkty z kodem rysuj znakiem z biblioteki znaków", IsChecked = warstwa.ZnakiKatalogowe };

        var wiersze = new List<(string, Control)>();
        // With more than one layer the name row is hidden, matching the skip of the name
        // assignment in Zatwierdz.
        if (grupaWarstw is not { Count: > 1 }) wiersze.Add(("Nazwa", nazwa));
        // The group is not editable when opened from a group menu or for a service layer.
        if (!grupa && !warstwa.Uslugowa) wiersze.Add(("Grupa", grupy));
        // Each colour button works on a local copy; the style receives the colour only in
        // Zatwierdz.
        wiersze.Add(("Kolor punktów", PrzyciskKoloru(() => kPunktu, k => kPunktu = k)));
        wiersze.Add(("Rozmiar punktu [px]", rozmiar));
        wiersze.Add(("Kolor linii", PrzyciskKoloru(() => kLinii, k => kLinii = k)));
        wiersze.Add(("Grubość linii [px]", grubosc));
        wiersze.Add(("Obrys powierzchni", PrzyciskKoloru(() => kObrysu, k => kObrysu = k)));
        wiersze.Add(("Grubość obrysu [px]", gruboscObrysu));
        wiersze.Add(("Wypełnienie", wypelnienie));
        wiersze.Add(("Kolor wypełnienia", PrzyciskKoloru(() => kWyp, k => kWyp = k, zKryciem: true)));
        wiersze.Add(("Przezroczystość [%]", przezroczystosc));
        wiersze.Add(("Kolor opisów", PrzyciskKoloru(() => kOpisu, k => kOpisu = k)));
        wiersze.Add(("Wysokość opisu [mm]", wysOpisu));

        bool Zatwierdz()
        {
            // A name that is blank after trimming keeps the old name.
            if (grupaWarstw is not { Count: > 1 } && (nazwa.Text ?? "").Trim() is { Length: > 0 } n) warstwa.Nazwa = n;
            if (!grupa && !warstwa.Uslugowa && grupy.SelectedIndex >= 0) warstwa.Grupa = Grupy[grupy.SelectedIndex];
            s.Punkt.KolorArgb = kPunktu;
            // An empty numeric field falls back to a fixed default: 3 for point size, 1 for line
            // and outline widths, and 0 for transparency and label height.
            s.Punkt.Rozmiar = (double)(rozmiar.Value ?? 3);
            s.Linia.KolorArgb = kLinii;
            s.Linia.Grubosc = (double)(grubosc.Value ?? 1);
            s.Powierzchnia.Obrys.KolorArgb = kObrysu;
            s.Powierzchnia.Obrys.Grubosc = (double)(gruboscObrysu.Value ?? 1);
            // The cast relies on the combo box order matching StylWypelnienia's values; -1 (no
            // selection) is clamped to the first value.
            s.Powierzchnia.Wypelnienie = (StylWypelnienia)Math.Max(0, wypelnienie.SelectedIndex);
            s.Powierzchnia.KolorWypelnienia = kWyp;
            s.Powierzchnia.Przezroczystosc = (double)(przezroczystosc.Value ?? 0) / 100;
            warstwa.Opisy = opisy.IsChecked == true;
            warstwa.OpisWysokoscMm = (double)(wysOpisu.Value ?? 0);
            // A label colour equal to the new point colour is stored as null, so the label colour
            // keeps following the point colour on the next opening.
            warstwa.OpisKolorArgb = kOpisu == s.Punkt.KolorArgb ? null : kOpisu;
            warstwa.ZnakiKatalogowe = znaki.IsChecked == true;
            // Runs only after every value has been written; the method returns true
            // unconditionally.
            poZmianie();
            return true;
        }

        Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 10,
            Children = { Formularz(wiersze.ToArray()), opisy, znaki, OkAnuluj(this, Zatwierdz) },
        };
    }

    /// <summary>Pokazuje okno modalnie.</summary>
    public Task Pokaz(Window wlasciciel) => ShowDialog(wlasciciel);
}
