/*
 * Modal dialog that asks for a radius and a point spacing for an arc over a sector whose angle is
 * already known. The constructor builds the controls, fills the radius with the suggested distance
 * and the spacing with the value remembered from the last accepted dialog. Every edit of either
 * box reruns OdswiezLiczbe, which clears the error and previews the arc length and point count. OK
 * validates both boxes through Liczba, reports a failure through Zle, and otherwise closes with a
 * Wynik; Anuluj closes with null, which Pokaz hands back to the caller.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace DalviBex.Ui;

/// <summary>
/// Okno łuku na wycinku koła. Dialog modalny: kąt wycinka jest dany, a
/// promień łuku podpowiadany jest odległością środka od punktu pierwszego.
/// Wynikiem są promień i gęstość punktów.
/// </summary>
public sealed class OknoLukWycinka : Window
{
	// Gęstość przeżywa zamknięcie okna. Promień nie jest
	// przechowywany, bo każdym otwarciem zajmuje go podpowiedź.
	private static string _ostGestosc = "1.000";

	private readonly TextBox _promien;
	private readonly TextBox _gestosc;
	private readonly TextBlock _ile;
	private readonly TextBlock _blad;
	/// <summary>
	/// Sector angle in radians, kept so that the arc length is simply radius times this value.
	/// </summary>
	private readonly double _kat;

	/// <param name="kat">Kąt wycinka, radiany.</param>
	/// <param name="odlegloscPoczatku">Odległość od punktu pierwszego do
	/// środka łuku.</param>
	/// <param name="jednostka">Jednostka kąta pokazywanego w objaśnieniu.</param>
	public OknoLukWycinka(double kat, double odlegloscPoczatku, JednostkaKata jednostka)
	{
		_kat = kat;
		bool grady = jednostka == JednostkaKata.Grady;
		// Converts radians to a full-circle scale of 360 or 400, e.g. π/2 gives 90° or 100g.
		double katWyswietlony = kat / (2.0 * Math.PI) * (grady ? 400.0 : 360.0);

		_promien = new TextBox
		{
			Width = 110,
			Text = odlegloscPoczatku.ToString("0.000", CultureInfo.InvariantCulture)
		};

		_gestosc = new TextBox { Width = 110, Text = _ostGestosc };

		_ile = Objasnienie("");
		_blad = new TextBlock
		{
			Foreground = Brushes.Firebrick,
			FontSize = 11,
			IsVisible = false,
			TextWrapping = TextWrapping.Wrap,
			MaxWidth = 500
		};

		Title = "Łuk na wycinku koła";
		SizeToContent = SizeToContent.WidthAndHeight;
		MinWidth = 460;
		CanResize = false;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;

		var objas = Objasnienie(
			$"Kąt wycinka ze wskazanych kierunków: {katWyswietlony:0.0000}{(grady ? "g" : "°")}, " +
			"licząc w prawo od punktu pierwszego do trzeciego. Łuk dopełniający powstanie " +
			"przy odwrotnej kolejności wskazania. Promień podpowiedziany jest odległością " +
			"środka od punktu pierwszego.");

		var siatka = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("Auto,Auto,16,Auto,Auto"),
			RowDefinitions = new RowDefinitions("Auto")
		};
		// Columns: 0 and 1 hold the radius label and box, 2 is a 16-pixel gap, 3 and 4 hold the
		// spacing label and box.
		Wstaw(siatka, 0, "Promień łuku [m]:", _promien);
		Wstaw(siatka, 3, "Gęstość [m]:", _gestosc);

		var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 90 };
		var anuluj = new Button { Content = "Anuluj", IsCancel = true, MinWidth = 90 };

		ok.Click += (_, _) =>
		{
			double? r = Liczba(_promien);
			// The pattern also rejects null, so unparsable text, zero, negatives and NaN all fail.
			if (r is not > 0)
			{
				Zle("Promień łuku musi być liczbą większą od zera.", _promien);
				return;
			}

			double? gest = Liczba(_gestosc);
			if (gest is not > 0)
			{
				Zle("Gęstość punktów musi być liczbą większą od zera.", _gestosc);
				return;
			}

			// The raw text is remembered, not the parsed number, so the next dialog shows exactly
			// what was typed.
			_ostGestosc = _gestosc.Text ?? "";
			Close(new Wynik(r.Value, gest.Value));
		};

		anuluj.Click += (_, _) => Close(null);
		_promien.TextChanged += (_, _) => OdswiezLiczbe();
		_gestosc.TextChanged += (_, _) => OdswiezLiczbe();

		var tresc = new StackPanel { Margin = new Thickness(16), Spacing = 10 };
		tresc.Children.Add(objas);
		tresc.Children.Add(siatka);
		tresc.Children.Add(_ile);
		tresc.Children.Add(_blad);
		tresc.Children.Add(new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 8,
			HorizontalAlignment = HorizontalAlignment.Right,
			Children = { ok, anuluj }
		});

		Content = tresc;
		// Fills the preview for the initial values, since TextChanged has not fired yet.
		OdswiezLiczbe();

		Opened += (_, _) =>
		{
			_promien.Focus();
			// Selecting the suggested radius lets the user type over it at once.
			_promien.SelectAll();
		};
	}

	private static TextBlock Objasnienie(string tekst) => new()
	{
		Text = tekst,
		FontSize = 11,
		Foreground = Brushes.Gray,
		TextWrapping = TextWrapping.Wrap,
		MaxWidth = 500
	};

	private static void Wstaw(Grid g, int kolumna, string podpis, TextBox pole)
	{
		var etykieta = new TextBlock
		{
			Text = podpis,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(0, 0, 8, 0)
		};
		Grid.SetColumn(etykieta, kolumna);
		g.Children.Add(etykieta);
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
	/// Commas become dots so "1,5" parses as 1.5 under the invariant culture; text that still fails
	/// gives null.
	/// </summary>
	private static double? Liczba(TextBox pole) =>
		double.TryParse((pole.Text ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double w)
			? w
			: null;

	/// <summary>
	/// Na bieżąco pokazuje długość łuku i liczbę nowych punktów przy
	/// wpisanym promieniu i gęstości.
	/// </summary>
	private void OdswiezLiczbe()
	{
		// Any edit hides a previous validation message.
		_blad.IsVisible = false;

		if (Liczba(_promien) is not > 0 || Liczba(_gestosc) is not > 0)
		{
			_ile.Text = "";
			return;
		}

		double promien = Liczba(_promien)!.Value;
		double gestosc = Liczba(_gestosc)!.Value;
		double dlugosc = promien * _kat;
		// Example: radius 10 and angle π/2 give length 15.708; with spacing 1 this rounds to 16
		// segments, 17 points, 0.982 m apart. The minimum of 1 keeps both end points and avoids
		// dividing by zero for very short arcs.
		int segmenty = Math.Max(1, (int)Math.Round(dlugosc / gestosc));

		_ile.Text = $"Długość łuku {dlugosc:0.000} m. Powstanie punktów: {segmenty + 1}, " +
			$"co {dlugosc / segmenty:0.000} m, razem z oboma końcami.";
	}

	/// <returns>Promień i gęstość, albo <see langword="null"/>, gdy zamknięto anulowaniem.</returns>
	public Task<Wynik?> Pokaz(Window wlasciciel) => ShowDialog<Wynik?>(wlasciciel);

	/// <summary>
	/// Radius and spacing in metres, both already checked to be greater than zero.
	/// </summary>
	public sealed record Wynik(double Promien, double Gestosc);
}
