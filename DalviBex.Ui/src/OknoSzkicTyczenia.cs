using Avalonia;
using Avalonia.Controls;
using static DalviBex.Ui.Widzety;

namespace DalviBex.Ui;

/// <summary>
/// Parametry szkicu tyczenia od linii pomiarowej: największy domiar punktu od linii i dopuszczalne przedłużenie
/// linii poza jej końce [m]. Wartości zostają na następne otwarcie w tej sesji.
/// </summary>
public sealed class OknoSzkicTyczenia : Window
{
    /// <summary>
    /// Static session memory; the first opening starts from 30 m and 5 m.
    /// </summary>
    private static double _ostMaxDomiar = 30, _ostPrzedluzenie = 5;
    private readonly NumericUpDown _maxDomiar, _przedluzenie;

    /// <summary>
    /// The null fallback matches the initial default of 30; `Przedluzenie` falls back to 0.
    /// </summary>
    public double MaxDomiar => (double)(_maxDomiar.Value ?? 30);
    public double Przedluzenie => (double)(_przedluzenie.Value ?? 0);

    /// <param name="opis">Opis linii pomiarowej.</param>
    /// <param name="liczbaPunktow">Liczba punktów do wytyczenia.</param>
    public OknoSzkicTyczenia(string opis, int liczbaPunktow)
    {
        Title = "Szkic tyczenia";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _maxDomiar = PoleLiczby(_ostMaxDomiar, 0.1, 1000, 1, "0.##");
        _przedluzenie = PoleLiczby(_ostPrzedluzenie, 0, 1000, 1, "0.##");
        Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 10,
            Children =
            {
                new TextBlock { Text = opis, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                Objasnienie($"Punktów do wytyczenia: {liczbaPunktow}. Na szkic trafią te, których domiar nie przekracza granicy, a rzut leży na linii albo na jej przedłużeniu."),
                Formularz(("Największy domiar [m]", _maxDomiar), ("Przedłużenie linii [m]", _przedluzenie)),
                OkAnuluj(this, () => { (_ostMaxDomiar, _ostPrzedluzenie) = (MaxDomiar, Przedluzenie); return true; }),
            },
        };
    }

    public Task<bool> Pokaz(Window wlasciciel) => ShowDialog<bool>(wlasciciel);
}
