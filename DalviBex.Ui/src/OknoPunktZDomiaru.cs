using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using static DalviBex.Ui.Widzety;

namespace DalviBex.Ui;

/// <summary>
/// Punkty z domiarów prostokątnych od linii (łamanej) pomiarowej: odległość od początku i domiar
/// (dodatni w prawo). „Dodaj punkt” odkłada punkt przez <see cref="Odloz"/> i nie zamyka okna.
/// Pokazuje długość przyjętą do rachunku (z opisu linii albo ze współrzędnych) wobec długości ze współrzędnych.
/// </summary>
public sealed class OknoPunktZDomiaru : Window
{
    /// <summary>
    /// Static, so the last values that produced an added point prefill every window of this kind
    /// for the rest of the session.
    /// </summary>
    private static (string Odl, string Dom) _ostatnie = ("", "");
    private readonly CheckBox _naOs, _szkic;

    /// <summary>Odkłada punkt: (odległość od początku, domiar, także rzut na oś) → komunikat wyniku.</summary>
    public Func<double, double, bool, string>? Odloz { get; init; }

    /// <summary>Przy punkcie rysować szkic domiaru.</summary>
    public bool Szkic => _szkic.IsChecked == true;

    /// <param name="zOpisu">Długość do rachunku pochodzi z opisu linii (miara z terenu).</param>
    /// <param name="zRzutem">Pokazuje wybór „także punkt na osi” (rzut punktu na linię).</param>
    /// <param name="zeSzkicem">Pokazuje wybór szkicu domiaru.</param>
    public OknoPunktZDomiaru(string opis, double dlugoscDoRachunku, double dlugoscZeWspolrzednych, bool zOpisu,
        bool zRzutem, bool zeSzkicem)
    {
        var ci = CultureInfo.InvariantCulture;
        Title = "Punkt z domiaru prostokątnego";
        Width = 500;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var odl = new TextBox { Width = 150, Text = _ostatnie.Odl, Watermark = "np. 12.35" };
        var dom = new TextBox { Width = 150, Text = _ostatnie.Dom, Watermark = "np. -3.10" };
        _naOs = new CheckBox { Content = "Także punkt na osi (rzut na linię)", IsVisible = zRzutem };
        _szkic = new CheckBox { Content = "Szkic domiaru przy punkcie", IsVisible = zeSzkicem };
        var wynik = new TextBlock { TextWrapping = TextWrapping.Wrap, IsVisible = false };
        // The sign is always shown: 12.35 from the description against 12.30 from coordinates
        // gives "+0.05".
        string dlugosci = zOpisu
            ? $"Długość z opisu linii: {dlugoscDoRachunku.ToString("0.00", ci)} m, ze współrzędnych: {dlugoscZeWspolrzednych.ToString("0.00", ci)} m "
              + $"(odchyłka {(dlugoscDoRachunku - dlugoscZeWspolrzednych).ToString("+0.00;-0.00;0.00", ci)} m) — miary wyrównane do długości z opisu."
            : $"Długość ze współrzędnych: {dlugoscZeWspolrzednych.ToString("0.00", ci)} m.";

        var dodaj = new Button { Content = "Dodaj punkt", IsDefault = true, MinWidth = 120 };
        dodaj.Click += (_, _) =>
        {
            // Distance is checked before the offset, so only the first invalid field is reported.
            // With no `Odloz` the text is empty and the result line stays hidden.
            string? tekst = Liczba(odl.Text) is not { } o ? "Odległość od początku — to nie jest liczba."
                : Liczba(dom.Text) is not { } d ? "Domiar — to nie jest liczba."
                : Odloz?.Invoke(o, d, _naOs.IsChecked == true) ?? "";
            // Success is recognised only by the message prefix: "odłożono" in any case, or
            // "Dodano" exactly. Any other text from `Odloz` is shown in red and not remembered.
            bool dodano = tekst.StartsWith("odłożono", StringComparison.OrdinalIgnoreCase) || tekst.StartsWith("Dodano", StringComparison.Ordinal);
            wynik.Foreground = dodano ? Brushes.SeaGreen : Brushes.Firebrick;
            wynik.Text = tekst;
            wynik.IsVisible = tekst.Length > 0;
            // Only inputs that produced a point are kept for the next window.
            if (dodano) _ostatnie = (odl.Text ?? "", dom.Text ?? "");
            // Refocus and select, so the next distance can be typed straight over the old one.
            odl.Focus();
            odl.SelectAll();
        };
        var zamknij = new Button { Content = "Zamknij", IsCancel = true, MinWidth = 100 };
        zamknij.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 8,
            Children =
            {
                new TextBlock { Text = opis, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(90, 90, 90)) },
                Objasnienie(dlugosci),
                OknoDwieMiary.Wiersz("Odległość od początku [m]:", odl),
                OknoDwieMiary.Wiersz("Domiar [m] (+ w prawo, − w lewo):", dom),
                _naOs, _szkic, wynik,
                PasekPrzyciskow(dodaj, zamknij),
            },
        };
        Opened += (_, _) => odl.Focus();
    }

    public Task Pokaz(Window wlasciciel) => ShowDialog(wlasciciel);
}
