/*
 * Shows a modal Avalonia dialog that collects an ellipse's two semi-axes, the azimuth of semi-axis
 * a and a point spacing, and returns them as a record. The constructor builds the form. Editing
 * either axis or the spacing reruns a numeric estimate of the perimeter, which shows how many
 * outline points will result. OK checks the fields in order and stops at the first bad one. On
 * success it stores the raw texts in static fields, so the next dialog opens with them, and closes
 * with the azimuth converted to radians; cancelling yields null.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace DalviBex.Ui;

public sealed class OknoElipsa : Window
{
    /// <summary>
    /// Azymut holds radians, not the degrees or grads the user typed.
    /// </summary>
    public sealed record Wynik(
        double PolosA,
        double PolosB,
        double Azymut,
        double Gestosc
    );

    private readonly TextBox _polA;
    private readonly TextBox _polB;
    private readonly TextBox _azymut;
    private readonly TextBox _gestosc;
    private readonly TextBlock _ile;
    private readonly TextBlock _blad;
    /// <summary>
    /// Units in one full turn for the chosen angle unit: 400 for grads, 360 otherwise.
    /// </summary>
    private readonly double _pelnyKat;

    /// <summary>
    /// Shared by every instance and overwritten only after a successful OK, so a cancelled or
    /// invalid entry is not remembered.
    /// </summary>
    private static string _ostA = "10.000";
    private static string _ostB = "5.000";
    private static string _ostAzymut = "0.00000";
    private static string _ostGestosc = "1.000";

    private static TextBlock Objasnienie(string tekst) => new()
    {
        Text = tekst,
        FontSize = 11,
        Foreground = Brushes.Gray,
        TextWrapping = TextWrapping.Wrap,
        MaxWidth = 560
    };

    public OknoElipsa(JednostkaKata jednostka)
    {
        _polA = new TextBox { Width = 110, Text = _ostA };
        _polB = new TextBox { Width = 110, Text = _ostB };
        _azymut = new TextBox { Width = 110, Text = _ostAzymut };
        _gestosc = new TextBox { Width = 110, Text = _ostGestosc };
        _ile = Objasnienie("");
        _blad = new TextBlock
        {
            Foreground = Brushes.Firebrick,
            FontSize = 11,
            IsVisible = false,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 560
        };

        bool grady = jednostka == JednostkaKata.Grady;
        _pelnyKat = grady ? 400d : 360d;

        Title = "Elipsa";
        SizeToContent = SizeToContent.WidthAndHeight;
        MinWidth = 520;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var tlo = Objasnienie(
            "Ostatnio wskazany punkt jest środkiem elipsy. Półoś a położona jest zgodnie " +
            "z podanym azymutem. Obrys obiektu zacznie się od końca półosi a, natomiast " +
            "środek zniknie z obiektu."
        );
        tlo.MaxWidth = 560;

        var siatka = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,16,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,8,Auto")
        };
        Wstaw(siatka, 0, 0, "Półoś a [m]:", _polA);
        Wstaw(siatka, 0, 3, "Półoś b [m]:", _polB);
        Wstaw(siatka, 2, 0, grady ? "Azymut półosi a [g]:" : "Azymut półosi a [°]:", _azymut);
        Wstaw(siatka, 2, 3, "Gęstość [m]:", _gestosc);

        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 90 };
        var anuluj = new Button { Content = "Anuluj", IsCancel = true, MinWidth = 90 };
        ok.Click += (_, _) =>
        {
            // Only the first invalid field is reported and focused, and the dialog stays open. The
            // azimuth has no range check, so negative values or values beyond a full turn pass
            // through.
            if (Liczba(_polA) is not double polosA || polosA <= 0)
            {
                Zle("Półoś a musi być liczbą większą od zera.", _polA);
                return;
            }
            if (Liczba(_polB) is not double polosB || polosB <= 0)
            {
                Zle("Półoś b musi być liczbą większą od zera.", _polB);
                return;
            }
            if (Liczba(_azymut) is not double azymut)
            {
                Zle("Azymut półosi musi być liczbą.", _azymut);
                return;
            }
            if (Liczba(_gestosc) is not double gestosc || gestosc <= 0)
            {
                Zle("Gęstość punktów musi być liczbą większą od zera.", _gestosc);
                return;
            }
            // These keep the text exactly as typed, commas included, not the parsed numbers.
            _ostA = _polA.Text ?? "";
            _ostB = _polB.Text ?? "";
            _ostAzymut = _azymut.Text ?? "";
            _ostGestosc = _gestosc.Text ?? "";
            // Converts the azimuth to radians through the fraction of a full turn, e.g. 100 grads
            // gives 100 / 400 · 2π = π/2.
            Close(new Wynik(polosA, polosB, azymut / _pelnyKat * (2 * Math.PI), gestosc));
        };
        anuluj.Click += (_, _) => Close(null);

        // The azimuth is not wired here because it does not change the perimeter or the point
        // count.
        foreach (var pole in new[] { _polA, _polB, _gestosc })
            pole.TextChanged += (_, _) => OdswiezLiczbe();

        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 10,
            Children =
            {
                tlo,
                siatka,
                _ile,
                _blad,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { ok, anuluj }
                }
            }
        };
        // Fills the count line from the remembered values before the user edits anything.
        OdswiezLiczbe();
        Opened += (_, _) =>
        {
            _polA.Focus();
            _polA.SelectAll();
        };
    }

    private static void Wstaw(Grid g, int wiersz, int kolumna, string podpis, TextBox pole)
    {
        var etykieta = new TextBlock
        {
            Text = podpis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetRow(etykieta, wiersz);
        Grid.SetColumn(etykieta, kolumna);
        g.Children.Add(etykieta);
        Grid.SetRow(pole, wiersz);
        Grid.SetColumn(pole, kolumna + 1);
        g.Children.Add(pole);
    }

    private void Zle(string tekst, TextBox pole)
    {
        _blad.Text = tekst;
        _blad.IsVisible = true;
        pole.Focus();
        pole.SelectAll();
    }

    /// <summary>
    /// Accepts either comma or dot as the decimal mark, so "2,5" gives 2.5. A value that also uses
    /// a thousands comma, such as "1,000.5", becomes "1.000.5" and fails. Empty or unparsable text
    /// gives null.
    /// </summary>
    private static double? Liczba(TextBox pole)
    {
        string tekst = (pole.Text ?? "").Replace(',', '.');
        return double.TryParse(
            tekst,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out double wartosc
        )
            ? wartosc
            : null;
    }

    private void OdswiezLiczbe()
    {
        // Any edit clears an error left by a failed OK.
        _blad.IsVisible = false;
        if (Liczba(_polA) is not double polosA || polosA <= 0
            || Liczba(_polB) is not double polosB || polosB <= 0
            || Liczba(_gestosc) is not double gestosc || gestosc <= 0)
        {
            _ile.Text = "";
            return;
        }
        // Perimeter by the trapezoid rule over 2000 steps of sqrt(a²sin²t + b²cos²t). At t = 0
        // that value is b, which is why the previous value starts at polosB. For a = 10 and b = 5
        // the result is about 48.442 m.
        const int kroki = 2000;
        const double krok = 2 * Math.PI / kroki;
        double obwod = 0;
        double poprzedni = polosB;
        for (int i = 1; i <= kroki; i++)
        {
            double t = i * krok;
            double sin = Math.Sin(t), cos = Math.Cos(t);
            double promien = Math.Sqrt(polosA * polosA * sin * sin + polosB * polosB * cos * cos);
            obwod += (poprzedni + promien) / 2 * krok;
            poprzedni = promien;
        }
        // Rounding the perimeter over the spacing gives the count, with a floor of 3. For a 48.442
        // m perimeter, a spacing of 1 gives 48 points 1.009 m apart, and a spacing of 100 rounds
        // to 0 and becomes 3.
        int punkty = Math.Max(3, (int)Math.Round(obwod / gestosc));
        _ile.Text =
            $"Obwód {obwod:0.000} m. Powstanie punktów: {punkty}, co {obwod / punkty:0.000} m po łuku.";
    }

    /// <summary>
    /// Completes with the Wynik passed to Close, or null when the dialog is cancelled or closed
    /// otherwise.
    /// </summary>
    public Task<Wynik?> Pokaz(Window wlasciciel) => ShowDialog<Wynik?>(wlasciciel);
}
