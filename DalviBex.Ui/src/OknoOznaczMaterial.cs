using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using static DalviBex.Ui.Widzety;

namespace DalviBex.Ui;

/// <summary>
/// Rodzaj (rola) materiału zasobu: dla dodawanych dokumentów (<c>opisWskazanych</c>) sam wybór rodzaju, a dla
/// materiałów już w projekcie — wybór dokumentu z listy i jego nowego rodzaju. Wynik w <see cref="Rola"/>
/// i <see cref="Wybrany"/>.
/// </summary>
public sealed class OknoOznaczMaterial : Window
{
    private readonly List<string> _dokumenty;
    private readonly List<(string Rola, string Nazwa)> _rodzaje;
    private readonly ComboBox _dokument, _rodzaj;

    /// <summary>Rola wybranego rodzaju materiału.</summary>
    public string Rola => _rodzaje[Math.Max(0, _rodzaj.SelectedIndex)].Rola;
    /// <summary>Wybrany dokument (tylko przy oznaczaniu materiałów projektu).</summary>
    public string? Wybrany => _dokument.SelectedIndex >= 0 && _dokument.SelectedIndex < _dokumenty.Count ? _dokumenty[_dokument.SelectedIndex] : null;

    /// <param name="dokumenty">Materiały projektu do oznaczenia; pusta lista — dodawanie nowych.</param>
    /// <param name="skojarzone">Obecna rola każdego z dokumentów.</param>
    /// <param name="rodzaje">Rodzaje materiałów (rola, nazwa).</param>
    /// <param name="opisWskazanych">Opis dodawanych dokumentów (np. nazwa pliku).</param>
    public OknoOznaczMaterial(List<string> dokumenty, Dictionary<string, string> skojarzone,
        List<(string Rola, string Nazwa)> rodzaje, string? opisWskazanych)
    {
        _dokumenty = dokumenty;
        _rodzaje = rodzaje;
        Title = dokumenty.Count == 0 ? "Dodanie materiału zasobu" : "Rodzaj materiału zasobu";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // With an empty `rodzaje` nothing is selected. `Rola` indexes `_rodzaje[0]`, so it may be
        // read only when at least one kind exists.
        _rodzaj = new ComboBox { ItemsSource = rodzaje.Select(r => r.Nazwa).ToList(), SelectedIndex = rodzaje.Count > 0 ? 0 : -1, MinWidth = 320 };
        // The combo lists only file names, but `Wybrany` maps the index back to the full path in
        // `_dokumenty`. Both lists must keep the same order.
        _dokument = new ComboBox { ItemsSource = dokumenty.Select(Path.GetFileName).ToList(), SelectedIndex = dokumenty.Count > 0 ? 0 : -1, MinWidth = 320 };
        void PokazRole()
        {
            // Preselects the document's current role. If the document has no role, or its role is
            // not in `rodzaje`, the previous kind stays selected.
            if (Wybrany is { } d && skojarzone.TryGetValue(d, out var rola) && rodzaje.FindIndex(r => r.Rola == rola) is >= 0 and var i)
                _rodzaj.SelectedIndex = i;
        }
        _dokument.SelectionChanged += (_, _) => PokazRole();
        // Called once so the first document's role is shown before any selection change.
        PokazRole();

        var panel = new StackPanel { Margin = new Thickness(16), Spacing = 10 };
        if (opisWskazanych is { Length: > 0 }) panel.Children.Add(Objasnienie("Dokument: " + opisWskazanych));
        // With no project documents only the kind is asked for, and `Wybrany` is then null.
        panel.Children.Add(dokumenty.Count > 0
            ? Formularz(("Dokument", _dokument), ("Rodzaj materiału", _rodzaj))
            : Formularz(("Rodzaj materiału", _rodzaj)));
        // OK is accepted only when a kind is selected, so an empty `rodzaje` cannot be confirmed.
        panel.Children.Add(OkAnuluj(this, () => _rodzaj.SelectedIndex >= 0));
        Content = panel;
    }

    public Task<bool> Pokaz(Window wlasciciel) => ShowDialog<bool>(wlasciciel);
}
