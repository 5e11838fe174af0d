using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Threading.Tasks;

namespace DalviBex.Ui;

/// <summary>
/// Modalne ostrzeżenie informujące, że niezatwierdzone zmiany zostaną porzucone.
/// Zawiera checkbox „Nie pokazuj więcej tego komunikatu".
/// </summary>
public sealed class OknoOstrzezenie : Window
{
	private readonly CheckBox _cb;

	/// <summary>
	/// IsChecked is a nullable bool; only an explicit check gives true, an unset state reads as
	/// false.
	/// </summary>
	public bool NiePokazuj => _cb.IsChecked == true;

	public OknoOstrzezenie()
	{
		Title = "Niezatwierdzone zmiany";
		Width = 460;
		// Width is fixed so the text wraps; height grows to fit the wrapped lines.
		SizeToContent = SizeToContent.Height;
		CanResize = false;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;

		var opis = new TextBlock
		{
			Text = "Nie dokończono edycji atrybutów w poprzednim obiekcie.\nNiezatwierdzone zmiany zostaną porzucone.",
			TextWrapping = TextWrapping.Wrap,
			Foreground = new SolidColorBrush(Color.FromRgb(0x3C, 0x3C, 0x3C)),
		};

		_cb = new CheckBox
		{
			Content = "Nie pokazuj więcej tego komunikatu",
		};

		var btnOk = new Button
		{
			Content = "OK",
			IsDefault = true,
			IsCancel = true,
			MinWidth = 90,
			HorizontalAlignment = HorizontalAlignment.Right,
		};
		// IsDefault and IsCancel are both set, so Enter and Esc click OK and the dialog returns
		// true.
		btnOk.Click += (_, _) => Close(true);

		var panel = new StackPanel
		{
			Margin = new Thickness(16),
			Spacing = 14,
		};

		panel.Children.Add(opis);
		panel.Children.Add(_cb);
		panel.Children.Add(btnOk);

		Content = panel;
	}

	/// <summary>
	/// Wyświetla okno jako dialog modalny nad oknem właściciela (await blokuje do zamknięcia).
	/// Zamknięcie przyciskiem OK lub klawiszem Esc zwraca <c>true</c>.
	/// </summary>
	public Task<bool> Pokaz(Window wlasciciel)
		=> ShowDialog<bool>(wlasciciel);
}
