/*
 * A modal dialog that lists operat components as checkboxes so the user can choose which stay
 * visible. The caller passes the items, awaits Pokaz (true for OK, false for Anuluj) and then
 * reads Ukryte for the roles left unchecked. Items with documents (Liczba > 0) start checked and
 * disabled, so they can never be hidden.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DalviBex.Ui;

public sealed class OknoSkladnikiOperatu : Window
{
	// Jedna pozycja listy checkboxow.
	public sealed record Pozycja(string Rola, string Nazwa, int Liczba, bool Widoczna,
		string Podstawa);

	/// <summary>
	/// Keeps each input item paired with its checkbox in input order; Ukryte and both bulk buttons
	/// read this list.
	/// </summary>
	readonly List<(Pozycja Pozycja, CheckBox Znacznik)> _znaczniki = new();

	// Role skladnikow, ktorych znacznik jest odznaczony.
	public List<string> Ukryte => _znaczniki.Where(x => !x.Znacznik.IsChecked.GetValueOrDefault())
		.Select(x => x.Pozycja.Rola).ToList();

	public OknoSkladnikiOperatu(IReadOnlyList<Pozycja> pozycje)
	{
		Title = "Widoczne składniki operatu";
		Width = 620;
		SizeToContent = SizeToContent.Height;
		CanResize = false;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;

		var korzen = new StackPanel { Margin = new Thickness(16), Spacing = 0 };
		korzen.Children.Add(new TextBlock
		{
			Text = "Zaznacz składniki, które mają być widoczne w menu „Operat”. Odznaczenie " +
				"ukrywa pozycję tylko wtedy, gdy sekcja jest pusta — sekcja z dokumentami " +
				"pokazuje się zawsze.",
			TextWrapping = TextWrapping.Wrap,
			FontSize = 12,
			Foreground = new SolidColorBrush(Color.FromRgb(110, 110, 110)),
			Margin = new Thickness(0, 0, 0, 8)
		});

		foreach (var p in pozycje)
		{
			// With Liczba 3 and Nazwa "Mapy" the box reads "Mapy  (3)" and is checked and locked.
			// With Liczba 0 it shows only the name, is checked only if Widoczna, and stays
			// editable.
			var z = new CheckBox
			{
				Content = p.Liczba > 0 ? $"{p.Nazwa}  ({p.Liczba})" : p.Nazwa,
				IsChecked = p.Liczba > 0 || p.Widoczna,
				IsEnabled = p.Liczba == 0,
				MinHeight = 28,
				Padding = new Thickness(8, 0, 0, 0)
			};
			// Editable boxes show Podstawa as their tooltip; locked boxes explain why they stay in
			// the menu.
			ToolTip.SetTip(z, p.Liczba > 0
				? "W tej sekcji są dokumenty, więc pozycja zostaje w menu."
				: p.Podstawa);
			_znaczniki.Add((p, z));
			korzen.Children.Add(z);
		}

		korzen.Children.Add(new Border
		{
			Height = 1,
			Background = new SolidColorBrush(Color.FromRgb(220, 220, 220)),
			Margin = new Thickness(0, 8, 0, 4)
		});

		var bZaznacz = new Button { Content = "Zaznacz wszystkie", MinWidth = 140 };
		bZaznacz.Click += (_, _) =>
		{
			// Skipping disabled boxes keeps sections with documents checked.
			foreach (var (_, z) in _znaczniki)
				if (z.IsEnabled) z.IsChecked = true;
		};

		var bOdznacz = new Button { Content = "Odznacz wszystkie", MinWidth = 140 };
		bOdznacz.Click += (_, _) =>
		{
			foreach (var (_, z) in _znaczniki)
				if (z.IsEnabled) z.IsChecked = false;
		};

		var bOk = new Button { Content = "OK", IsDefault = true, MinWidth = 90 };
		bOk.Click += (_, _) => Close(true);
		var bAnuluj = new Button { Content = "Anuluj", IsCancel = true, MinWidth = 90 };
		bAnuluj.Click += (_, _) => Close(false);

		var przyciskiLewa = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
		przyciskiLewa.Children.Add(bZaznacz);
		przyciskiLewa.Children.Add(bOdznacz);

		var przyciskiPrawa = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 8,
			HorizontalAlignment = HorizontalAlignment.Right
		};
		przyciskiPrawa.Children.Add(bOk);
		przyciskiPrawa.Children.Add(bAnuluj);

		var dolPanel = new Grid { Margin = new Thickness(0, 12, 0, 0) };
		// The Auto column keeps the left buttons at natural width, and the star column takes the
		// rest so OK and Anuluj sit at the right edge.
		dolPanel.ColumnDefinitions = new ColumnDefinitions("Auto,*");
		Grid.SetColumn(przyciskiLewa, 0);
		Grid.SetColumn(przyciskiPrawa, 1);
		dolPanel.Children.Add(przyciskiLewa);
		dolPanel.Children.Add(przyciskiPrawa);

		korzen.Children.Add(dolPanel);
		Content = korzen;
	}

	/// <summary>
	/// Await this before reading Ukryte; the result is the value passed to Close by OK or Anuluj.
	/// </summary>
	public Task<bool> Pokaz(Window wlasciciel) => ShowDialog<bool>(wlasciciel);
}
