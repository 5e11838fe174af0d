using Avalonia.Controls;

namespace DalviBex.Ui;

public partial class MainWindow : Window
{
    /// <summary>Wartość dodawana do miary bieżącej w kolejnych domiarach (pamiętana między punktami).</summary>
    private double _offsetDomiaru;

    /// <summary>Domiar prostokątny wskazany na mapie: okno z miarą bieżącą i domiarem;
    /// „OK — ponów” czeka na następny punkt, „Zakończ” kończy narzędzie.</summary>
    private async void OnDomiarGotowy(double biezaca, double domiar, double dlugoscLinii)
    {
        var okno = new OknoDomiar(biezaca, domiar, _offsetDomiaru);
        bool ponow = await okno.Pokaz(this);
        // The offset is kept even when the user finishes, so the next use of the tool starts from
        // the last value.
        _offsetDomiaru = okno.WybranyOffset;
        // Only "Zakończ" turns the tool off; "OK — ponów" leaves it active for the next point.
        if (!ponow) _mapa.UstawNarzedzie(MapView.Narzedzie.Brak);
    }
}
