/*
 * Lets the user confirm the comparison date and choose how new, changed and deleted objects are
 * drawn before printing. The checkboxes and date box are held in fields and read back through
 * getters. The three colours are plain uint fields that the colour buttons read and write through
 * getter and setter lambdas. Options for deleted objects are enabled only while deleted objects
 * are shown, and Pokaz returns the dialog's bool result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using static DalviBex.Ui.Widzety;

namespace DalviBex.Ui;

/// <summary>
/// Mapa porównania z terenem: data porównania, kolor obiektów nowych i zmienionych (do pomiaru i dowiązanych),
/// obiekty usunięte (z wyróżnieniem kolorem i przekreśleniem) oraz reszta mapy w czerni.
/// </summary>
public sealed class OknoMapaZeZmianami : Window
{
    private readonly TextBox _data;
    private readonly CheckBox _zUsunietymi, _wyrozniaj, _przekreslenie, _naCzarno;
    /// <summary>
    /// The starting colours for new and deleted objects come from Ustawienia; the strike-through
    /// colour starts from a fixed ARGB constant.
    /// </summary>
    private uint _kNowych = Ustawienia.KolorNowego, _kUsunietych = Ustawienia.KolorUsunietych, _kPrzekreslenia = 0xFFD32F2F;

    /// <summary>
    /// A null text reads as empty, and surrounding spaces are removed.
    /// </summary>
    public string Data => (_data.Text ?? "").Trim();
    public bool ZUsunietymi => _zUsunietymi.IsChecked == true;
    public bool WyrozniajKolorem => _wyrozniaj.IsChecked == true;
    public bool Przekreslenie => _przekreslenie.IsChecked == true;
    public bool NaCzarno => _naCzarno.IsChecked == true;
    public uint KolorNowych => _kNowych;
    public uint KolorUsunietych => _kUsunietych;
    public uint KolorPrzekreslenia => _kPrzekreslenia;

    /// <param name="data">Data porównania z terenem proponowana (dd.MM.yyyy).</param>
    /// <param name="doPomiaru">Liczba obiektów nowych i zmienionych w tej pracy.</param>
    /// <param name="dowiazane">Liczba obiektów dowiązanych (z zamkniętą poprzednią wersją).</param>
    /// <param name="usuniete">Liczba obiektów wykreślonych.</param>
    public OknoMapaZeZmianami(string data, int doPomiaru, int dowiazane, int usuniete)
    {
        Title = "Mapa porównania z terenem";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _data = new TextBox { Text = data, Width = 140 };
        // Tied to the count: usuniete = 3 gives a checked, enabled box, while 0 gives an
        // unchecked, disabled one, so ZUsunietymi stays false.
        _zUsunietymi = new CheckBox { Content = $"Pokaż obiekty usunięte ({usuniete})", IsChecked = usuniete > 0, IsEnabled = usuniete > 0 };
        _wyrozniaj = new CheckBox { Content = "Usunięte w kolorze", IsChecked = true };
        _przekreslenie = new CheckBox { Content = "Usunięte przekreślone", IsChecked = true };
        _naCzarno = new CheckBox { Content = "Pozostała treść mapy w czerni", IsChecked = true };
        var usunieteOpcje = new StackPanel
        {
            Spacing = 6, Margin = new Thickness(20, 0, 0, 0),
            Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { _wyrozniaj, PrzyciskKoloru(() => _kUsunietych, k => _kUsunietych = k) } },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { _przekreslenie, PrzyciskKoloru(() => _kPrzekreslenia, k => _kPrzekreslenia = k) } },
            },
        };
        // The handler only runs on later changes, so the next line sets the starting state to
        // match the checkbox.
        _zUsunietymi.IsCheckedChanged += (_, _) => usunieteOpcje.IsEnabled = ZUsunietymi;
        usunieteOpcje.IsEnabled = ZUsunietymi;

        // OkAnuluj receives a check that the trimmed date is not empty, together with the caption
        // of the confirming button.
        Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 10,
            Children =
            {
                Objasnienie($"Do pomiaru (nowe i zmienione): {doPomiaru}, dowiązane: {dowiazane}, usunięte: {usuniete}."),
                Formularz(("Data porównania z terenem", _data), ("Kolor obiektów nowych i zmienionych", PrzyciskKoloru(() => _kNowych, k => _kNowych = k))),
                _zUsunietymi, usunieteOpcje, _naCzarno,
                OkAnuluj(this, () => Data.Length > 0, "Dalej — wydruk"),
            },
        };
    }

    public Task<bool> Pokaz(Window wlasciciel) => ShowDialog<bool>(wlasciciel);
}
