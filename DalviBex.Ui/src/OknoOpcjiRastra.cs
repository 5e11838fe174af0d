/*
 * Modal dialog that asks how a raster is spread over a figure and how opaque it is, and remembers
 * the last confirmed answer for the rest of the process. The controls start from that stored
 * choice. The OK callback packs the radio state and the percentage into a new OpisRastra, and
 * Pokaz copies it into the shared field only when the dialog returns true.
 */
using Avalonia;
using Avalonia.Controls;
using static DalviBex.Ui.Widzety;

namespace DalviBex.Ui;

/// <summary>Jak rozpiąć raster figury: z zachowaniem proporcji obrazu albo rozciągnięty na punkty figury; krycie 0–1.</summary>
public sealed record OpisRastra(bool ZachowajProporcje, double Krycie);

/// <summary>Wybór sposobu rozpięcia rastra na figurze (<see cref="OpisRastra"/>); ostatni wybór zostaje na sesję.</summary>
public sealed class OknoOpcjiRastra : Window
{
    /// <summary>
    /// Shared by every instance. It starts as proportions kept with full opacity and changes only
    /// after a confirmed dialog.
    /// </summary>
    private static OpisRastra _ostatni = new(true, 1.0);

    /// <summary>Pokazuje okno; null — anulowano.</summary>
    public static async Task<OpisRastra?> Pokaz(Window wlasciciel)
    {
        var okno = new OknoOpcjiRastra();
        // On cancel, null is returned without touching _ostatni, so the next dialog reopens with
        // the last confirmed values.
        if (!await okno.ShowDialog<bool>(wlasciciel)) return null;
        return _ostatni = okno._wynik;
    }

    private OpisRastra _wynik = _ostatni;

    private OknoOpcjiRastra()
    {
        Title = "Wielkość rastra";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var proporcje = new RadioButton { Content = "Zachowaj proporcje obrazu", GroupName = "raster", IsChecked = _ostatni.ZachowajProporcje };
        var naPunkty = new RadioButton { Content = "Rozciągnij na punkty figury", GroupName = "raster", IsChecked = !_ostatni.ZachowajProporcje };
        var krycie = PoleLiczby(_ostatni.Krycie * 100, 5, 100, 5, "0");
        // On OK, the percent field is converted back to the 0–1 range: 40 gives 0.4, and an empty
        // field counts as 100, which is full opacity.
        Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 8,
            Children =
            {
                proporcje, naPunkty,
                Formularz(("Krycie [%]", krycie)),
                OkAnuluj(this, () => { _wynik = new OpisRastra(proporcje.IsChecked == true, (double)(krycie.Value ?? 100) / 100); return true; }),
            },
        };
    }
}
