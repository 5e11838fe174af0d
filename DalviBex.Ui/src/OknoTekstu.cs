using System.Threading.Tasks;
using Avalonia.Controls;

namespace DalviBex.Ui;

/// <summary>Modalne okno z tekstem do przeczytania (i skopiowania) — modalny odpowiednik <see cref="OknoKomunikat"/>.</summary>
public static class OknoTekstu
{
    /// <summary>
    /// Proportional font. The returned task completes when the window closes.
    /// </summary>
    public static Task Pokaz(Window wlasciciel, string tytul, string tresc) =>
        new OknoKomunikat(tytul, tresc, monospace: false).ShowDialog(wlasciciel);
}
