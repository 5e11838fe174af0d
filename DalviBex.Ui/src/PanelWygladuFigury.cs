using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Panel własnego wyglądu figur warstwy roboczej (<see cref="WorkFeature.Styl"/>): kształt markera punktu
/// i wysokość opisu. Zmiany trafiają od razu do figur (z odświeżeniem mapy); <see cref="Przywroc"/> cofa je
/// do stanu sprzed otwarcia, <see cref="JakWarstwa"/> zdejmuje własny wygląd.
/// </summary>
public sealed class PanelWygladuFigury : UserControl
{
    private static readonly string[] NazwyKsztaltow =
        ["krzyż", "krzyż skośny", "koło", "kwadrat", "koło wypełnione", "trójkąt", "trójkąt odwrócony"];

    private readonly IReadOnlyList<WorkFeature> _figury;
    private readonly Action _odswiez;
    private readonly List<StylFigury?> _przed;
    private readonly ComboBox _ksztalt;
    private readonly NumericUpDown _wysokosc;
    private bool _wStronie;

    /// <param name="dlaWarstwy">Pokazuje wygląd warstwy, który obowiązuje tam, gdzie figura nie ma własnego.</param>
    public PanelWygladuFigury(IReadOnlyList<WorkFeature> figury, WarstwaRobocza w, Action odswiez, bool dlaWarstwy = false)
    {
        _figury = figury;
        _odswiez = odswiez;
        // Copies rather than references, because Zmien edits an existing style object in place. A
        // stored reference would already hold the changes Przywroc is meant to undo.
        _przed = figury.Select(f => f.Styl is { } s ? new StylFigury { Ksztalt = s.Ksztalt, WysokoscOpisuMm = s.WysokoscOpisuMm } : null).ToList();

        _ksztalt = new ComboBox { ItemsSource = NazwyKsztaltow.Prepend("jak warstwa").ToList(), MinWidth = 180 };
        // Index 0 is "jak warstwa" (null). Index k maps to KsztaltSymbolu value k-1, so
        // NazwyKsztaltow must list shapes in enum order; the layer description also indexes it by
        // enum value.
        _ksztalt.SelectionChanged += (_, _) => Zmien(s => s.Ksztalt = _ksztalt.SelectedIndex > 0 ? (KsztaltSymbolu)(_ksztalt.SelectedIndex - 1) : null);
        _wysokosc = Widzety.PoleLiczby(0, 0, 50, 0.5, "0.0");
        // Zero means no own height, so the field is cleared and the layer's height applies.
        _wysokosc.ValueChanged += (_, _) => Zmien(s => s.WysokoscOpisuMm = _wysokosc.Value is { } v && v > 0 ? (double)v : null);

        var panel = new StackPanel { Spacing = 8 };
        var wiersze = new List<(string, Control)>();
        // The shape row appears only if at least one selected feature is point-typed.
        if (figury.Any(f => f.TypPunktowy)) wiersze.Add(("Symbol punktu", _ksztalt));
        wiersze.Add(("Wysokość opisu [mm] (0 — jak warstwa)", _wysokosc));
        panel.Children.Add(Widzety.Formularz(wiersze.ToArray()));
        if (dlaWarstwy && figury.Count > 0)
        {
            // The first feature stands for the whole selection when showing the layer's shape.
            var ksz = w.KsztaltDla(figury[0]);
            panel.Children.Add(Widzety.Objasnienie($"Warstwa „{w.Nazwa}”: symbol {NazwyKsztaltow[(int)ksz]}, opis "
                + (w.OpisWysokoscMm > 0 ? w.OpisWysokoscMm.ToString("0.0", CultureInfo.InvariantCulture) + " mm" : "domyślny") + "."));
        }
        Content = panel;
        Pokaz();
    }

    /// <summary>Stan kontrolek z pierwszej figury.</summary>
    private void Pokaz()
    {
        // Setting the controls fires their change handlers. Without this flag, Zmien would copy
        // the first feature's style onto every feature.
        _wStronie = true;
        var s = _figury.FirstOrDefault()?.Styl;
        _ksztalt.SelectedIndex = s?.Ksztalt is { } k ? (int)k + 1 : 0;
        _wysokosc.Value = (decimal)(s?.WysokoscOpisuMm ?? 0);
        _wStronie = false;
    }

    private void Zmien(Action<StylFigury> zmiana)
    {
        if (_wStronie) return;
        foreach (var f in _figury)
        {
            // Features without a style get a fresh one. A style with nothing set is dropped to
            // null, so the feature follows the layer again.
            var s = f.Styl ?? new StylFigury();
            zmiana(s);
            f.Styl = s.CosUstawione ? s : null;
        }
        _odswiez();
    }

    /// <summary>Zdejmuje własny wygląd figur — wracają do wyglądu warstwy.</summary>
    public void JakWarstwa()
    {
        foreach (var f in _figury) f.Styl = null;
        // Resets the controls to "jak warstwa" and 0 without triggering Zmien.
        Pokaz();
        _odswiez();
    }

    /// <summary>Cofa zmiany do stanu sprzed otwarcia panelu.</summary>
    public void Przywroc()
    {
        // _przed is aligned by index with the list given to the constructor.
        for (int i = 0; i < _figury.Count; i++) _figury[i].Styl = _przed[i];
        _odswiez();
    }
}
