/*
 * A modal dialog that asks for an amount in hectares to add to or subtract from an item's current
 * area, and returns it as a signed count of base units. Each edit of the text box re-parses the
 * input and refreshes a preview of the resulting area. OK runs the same parsing plus range checks
 * and closes only when they pass, while Cancel leaves the result null. Callers await Pokaz and
 * then read Wynik.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DalviBex.Rdzen;
using System.Globalization;

namespace DalviBex.Ui;

/// <summary>
/// Zmiana wartości pozycji: dodanie albo odjęcie podanej ilości od bieżącej powierzchni.
///
/// Kwoty są całkowite w jednostkach podstawowych; w interfejsie pokazujemy je
/// w hektarach z liczbą miejsc po przecinku przyjętą dla pozycji.
/// </summary>
public sealed class OknoZmianyWartosci : Window
{
    private readonly Klasouzytek _poz;
    /// <summary>
    /// Decimal places for this item; it fixes the base unit through Krok and limits how many digits
    /// after the point the input may have.
    /// </summary>
    private readonly int _miejsca;
    private readonly bool _dodaj;
    private readonly TextBox _ile;
    private readonly TextBlock _podglad;
    private readonly TextBlock _blad;

    /// <summary>Wynik w jednostkach podstawowych, ze znakiem (dodatnia dodaje, ujemna odejmuje).</summary>
    public long? Wynik { get; private set; }

    public OknoZmianyWartosci(Klasouzytek pozycja, int miejsca, bool dodaj)
    {
        _poz = pozycja;
        _miejsca = miejsca;
        _dodaj = dodaj;

        Title = dodaj ? "Dodaj wartość" : "Odejmij wartość";
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _ile = new TextBox { MinWidth = 100, VerticalContentAlignment = VerticalAlignment.Center };

        _podglad = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(110, 110, 110)),
            Margin = new Avalonia.Thickness(0, 8, 0, 0),
        };

        _blad = new TextBlock
        {
            Foreground = Brushes.Firebrick,
            IsVisible = false,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            MaxWidth = 380,
            Margin = new Avalonia.Thickness(0, 6, 0, 0),
        };

        // Every keystroke recomputes the preview and hides any earlier error, so a message never
        // outlives the text it was about.
        _ile.TextChanged += (_, _) => Podglad();

        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 90 };
        // When validation fails, the window stays open so the user can correct the value.
        ok.Click += (_, _) => { if (Zbierz()) Close(); };

        var anuluj = new Button { Content = "Anuluj", IsCancel = true, MinWidth = 90 };
        // Wynik is set only by a successful Zbierz, so closing the window any other way also
        // leaves it null.
        anuluj.Click += (_, _) => { Wynik = null; Close(); };

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(16),
            Children =
            {
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = pozycja.Oznaczenie + "   " + pozycja.Powierzchnia + "   " +
                                   (dodaj ? "+" : "−"),
                            FontWeight = Avalonia.Media.FontWeight.SemiBold,
                            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        },
                        _ile,
                        new TextBlock
                        {
                            Text = "ha",
                            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        },
                    },
                },
                _podglad,
                _blad,
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    Margin = new Avalonia.Thickness(0, 12, 0, 0),
                    Children = { ok, anuluj },
                },
            },
        };

        // Gives the amount field keyboard focus as soon as the dialog appears.
        Opened += (_, _) => _ile.Focus();
    }

    // Liczba miejsc po przecinku → jednostka w hektarach (0,0001 itd.).
    private double Krok => Math.Pow(10, -_miejsca);

    // Bieżąca powierzchnia pozycji w jednostkach podstawowych.
    private long Ma => (long)Math.Round((_poz.PowierzchniaLiczba ?? 0) / Krok);

    // Liczba jednostek podstawowych → tekst w hektarach.
    private string Ha(long u) => (u * Krok).ToString("0." + new string('0', _miejsca),
        CultureInfo.InvariantCulture);

    private long? Ilosc()
    {
        // A comma is accepted as the decimal separator, so "1,25" is parsed exactly like "1.25".
        string t = (_ile.Text ?? "").Trim().Replace(',', '.');
        if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture,
                out double hektary))
            return null;
        // Extra decimals are rejected rather than rounded: with _miejsca = 4, "0.1234" passes, but
        // "0.12345" returns null.
        int kropka = t.IndexOf('.');
        if (kropka >= 0 && t.Length - kropka - 1 > _miejsca)
            return null; // więcej miejsc po przecinku niż dopuszczalne
        // With _miejsca = 4, Krok is 0.0001, so 1.25 ha becomes 12500 base units.
        return (long)Math.Round(hektary / Krok);
    }

    private void Podglad()
    {
        _blad.IsVisible = false;
        var u = Ilosc();
        // The preview appears only for a positive amount. A subtraction larger than the current
        // area can still be previewed as negative, because that limit is enforced only in Zbierz.
        _podglad.Text = u is > 0
            ? $"{_poz.Oznaczenie}: {_poz.Powierzchnia} → {Ha(Ma + (_dodaj ? u.Value : -u.Value))} ha"
            : "";
    }

    private bool Zbierz()
    {
        var u = Ilosc();
        // Null (unparseable or too many decimals), zero and negative amounts all fail here.
        if (u is not > 0)
        {
            PokazBlad($"Podaj liczbę dodatnią w hektarach, najwyżej {_miejsca} miejsca " +
                  "po przecinku.");
            return false;
        }
        // Only subtraction is bounded: the amount may equal the current area Ma, bringing it to
        // zero, but not exceed it. Ma treats a missing numeric area as 0.
        if (!_dodaj && u.Value > Ma)
        {
            PokazBlad($"Pozycja {_poz.Oznaczenie} ma tylko {_poz.Powierzchnia} ha.");
            return false;
        }
        // The sign carries the direction, so the caller applies Wynik by plain addition.
        Wynik = _dodaj ? u.Value : -u.Value;
        return true;
    }

    /// <summary>Pokazuje okno modalnie; wynik w <see cref="Wynik"/> (null — anulowano).</summary>
    public System.Threading.Tasks.Task Pokaz(Window wlasciciel) => ShowDialog(wlasciciel);

    private void PokazBlad(string t)
    {
        // The message stays visible until the next text change clears it.
        _blad.Text = t;
        _blad.IsVisible = true;
    }
}
