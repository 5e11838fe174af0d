/*
 * Modal print preview that renders the given PDF bytes and lets the user confirm or cancel
 * printing, with the caller's description shown above the preview. The PDF is rendered only after
 * the window opens. A failed render still leaves printing available and adds an explanatory note.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace DalviBex.Ui;

/// <summary>
/// Podgląd wydruku przed wysłaniem na drukarkę (<see cref="PodgladPdf"/>).
/// <see cref="Pokaz"/> zwraca <c>true</c> po „Drukuj”, <c>false</c> po odwołaniu.
/// </summary>
public sealed class OknoPodgladWydruku : Window
{
    public OknoPodgladWydruku(byte[] pdf, string opis)
    {
        Title = "Podgląd wydruku";
        Width = 820;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var podglad = new PodgladPdf();
        var stan = new TextBlock { Text = opis, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        var drukuj = new Button { Content = "Drukuj", IsDefault = true, MinWidth = 90 };
        // The bool passed to Close becomes the result of Pokaz.
        drukuj.Click += (_, _) => Close(true);
        var odwolaj = new Button { Content = "Odwołaj", IsCancel = true, MinWidth = 90 };
        odwolaj.Click += (_, _) => Close(false);
        var dok = new DockPanel { Margin = new Thickness(12) };
        var dol = Widzety.PasekPrzyciskow(drukuj, odwolaj);
        DockPanel.SetDock(stan, Dock.Top);
        DockPanel.SetDock(dol, Dock.Bottom);
        dok.Children.Add(stan);
        dok.Children.Add(dol);
        dok.Children.Add(podglad);
        Content = dok;
        // Rendering starts in Opened, after the window is shown, so the dialog appears before the
        // preview has loaded.
        Opened += async (_, _) =>
        {
            // A result of 0 counts as a failed render; the caller's description is kept and the
            // note is appended below it.
            if (await podglad.Pokaz(pdf) == 0)
                stan.Text = opis + "\nPodglądu nie da się pokazać (PDFium niedostępne albo PDF nieczytelny) — wydruk działa bez podglądu.";
        };
    }

    public Task<bool> Pokaz(Window wlasciciel) => ShowDialog<bool>(wlasciciel);
}
