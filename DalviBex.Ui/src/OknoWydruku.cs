/*
 * Collects the options for printing a map in a modal window, and the caller reads them back
 * through the public properties. Static fields carry choices between openings in the same process.
 * The `_ost*` fields hold the last confirmed option states. The `_prop*` fields hold proposals,
 * which `ZaproponujUstawienia` may set before a window is built and `Zatwierdz` overwrites on
 * confirmation. The constructor reads the page definitions and these statics to set each control's
 * initial state. Only a confirmed window updates the statics, so cancelling leaves the previous
 * choices for the next opening.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using DalviBex.Rdzen;
using static DalviBex.Ui.Widzety;

namespace DalviBex.Ui;

/// <summary>
/// Okno wydruku mapy: formatka strony i arkusz, skala, obrót, dodatki (georeferencja, podziałka, strzałka północy,
/// podkład WMS, maska), warstwy robocze na wydruku, wyróżnienie bloku oraz cel — plik (PDF/SVG) albo drukarka.
/// Wybory zostają na następne otwarcie w tej sesji; <see cref="ZaproponujUstawienia"/> podsuwa je z góry.
/// </summary>
public sealed class OknoWydruku : Window
{
    /// <summary>
    /// Null means no highlight is proposed; this also decides the initial state of the `_blok`
    /// checkbox.
    /// </summary>
    private static uint? _propKolorBloku;
    private static bool _propPodkladWms = true;
    /// <summary>
    /// Layer names, not objects, so layers are matched again by name in the next window.
    /// </summary>
    private static string[] _propWarstwy = [];
    /// <summary>
    /// `_zapamietane` becomes true after the first confirmation; before that, layer checkboxes may
    /// default to visible layers.
    /// </summary>
    private static bool _zapamietane, _ostGeoref = true, _ostPodzialka = true, _ostStrzalka = true, _ostMaska, _ostDrukarka,
        _ostPodglad = true, _ostOtworz = true;
    private static string _ostFormat = "pdf";

    private readonly List<DefinicjaStrony> _strony;
    private readonly ComboBox _strona, _drukarka, _format;
    private readonly NumericUpDown _szer, _wys, _obrot, _skala, _kopie;
    private readonly CheckBox _georef, _podzialka, _strzalka, _wms, _maska, _podglad, _otworz, _blok;
    private readonly RadioButton _doPliku, _naDrukarke;
    /// <summary>
    /// Each checkbox is kept with its layer so `Zatwierdz` and `WarstwyDoWydruku` can map check
    /// states back to layers.
    /// </summary>
    private readonly List<(CheckBox Cb, WarstwaRobocza W)> _warstwy = [];
    /// <summary>
    /// Held separately from `_blok`, so unchecking and rechecking the box keeps the colour chosen
    /// with the colour button.
    /// </summary>
    private uint _kolorBloku;

    /// <summary>Podsuwa ustawienia następnego okna wydruku: kolor bloku (null — bez wyróżnienia), podkład WMS
    /// i nazwy warstw roboczych do wydruku (puste — żadnej).</summary>
    public static void ZaproponujUstawienia(uint? kolorBloku, bool podkladWms, string[] warstwy)
    {
        // Affects only windows constructed after this call.
        _propKolorBloku = kolorBloku;
        _propPodkladWms = podkladWms;
        _propWarstwy = warstwy;
    }

    /// <param name="skala">Mianownik skali proponowanej.</param>
    /// <param name="warstwy">Warstwy robocze, które można dołączyć do wydruku.</param>
    /// <param name="drukarki">Drukarki systemu (pusta lista — tylko zapis do pliku).</param>
    public OknoWydruku(int skala, IReadOnlyList<WarstwaRobocza> warstwy, IReadOnlyList<string> drukarki)
    {
        Title = "Wydruk mapy";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _strony = SkladDefinicjiStron.Wczytaj();
        // `FindIndex` gives -1 when the last used name is not found, and `Math.Max` then falls
        // back to the first definition; `_strony[wybrana]` below needs at least one definition.
        int wybrana = Math.Max(0, _strony.FindIndex(d => string.Equals(d.Nazwa, SkladDefinicjiStron.OstatnioWybrana, StringComparison.OrdinalIgnoreCase)));
        _strona = new ComboBox { ItemsSource = _strony.Select(d => d.Nazwa).ToList(), SelectedIndex = wybrana, MinWidth = 240 };
        _szer = PoleLiczby(_strony[wybrana].SzerokoscMm, 50, 2000, 1, "0.#");
        _wys = PoleLiczby(_strony[wybrana].WysokoscMm, 50, 2000, 1, "0.#");
        // Choosing a preset overwrites both dimension fields, while editing the fields afterwards
        // does not change the preset.
        _strona.SelectionChanged += (_, _) =>
        {
            // Ignores the -1 index raised when nothing is selected.
            if (_strona.SelectedIndex < 0) return;
            _szer.Value = (decimal)_strony[_strona.SelectedIndex].SzerokoscMm;
            _wys.Value = (decimal)_strony[_strona.SelectedIndex].WysokoscMm;
        };
        // A non-positive proposed scale falls back to 1:1000.
        _skala = PoleLiczby(skala > 0 ? skala : 1000, 50, 1000000, 50, "0");
        _obrot = PoleLiczby(0, -360, 360, 1, "0.##");
        _georef = new CheckBox { Content = "Georeferencja (GeoPDF)", IsChecked = _ostGeoref };
        _podzialka = new CheckBox { Content = "Podziałka", IsChecked = _ostPodzialka };
        _strzalka = new CheckBox { Content = "Strzałka północy", IsChecked = _ostStrzalka };
        _wms = new CheckBox { Content = "Podkład WMS", IsChecked = _propPodkladWms };
        _maska = new CheckBox { Content = "Przytnij do maski wydruku", IsChecked = _ostMaska };
        // A proposed colour wins, otherwise the global setting is used; the checkbox starts
        // checked only when a colour was proposed.
        _kolorBloku = _propKolorBloku ?? Ustawienia.KolorBloku;
        _blok = new CheckBox { Content = "Wyróżnij blok kolorem", IsChecked = _propKolorBloku is not null };
        var kolor = PrzyciskKoloru(() => _kolorBloku, k => _kolorBloku = k);

        var lista = new StackPanel { Spacing = 2 };
        foreach (var w in warstwy)
        {
            // Checked when the name was proposed. Otherwise, only before the first confirmation
            // and with no proposed names, a layer starts checked if it is both Widoczna and
            // Obecna. Example: after a confirmation with nothing checked, `_zapamietane` is true
            // and the list is empty, so every box starts unchecked.
            var cb = new CheckBox { Content = w.Nazwa, IsChecked = _propWarstwy.Contains(w.Nazwa) || (!_zapamietane && w.Widoczna && w.Obecna && _propWarstwy.Length == 0) };
            _warstwy.Add((cb, w));
            lista.Children.Add(cb);
        }

        // With no printers the file target is forced and the printer option is disabled, whatever
        // was chosen last time.
        _doPliku = new RadioButton { Content = "Do pliku", GroupName = "cel", IsChecked = !_ostDrukarka || drukarki.Count == 0 };
        _naDrukarke = new RadioButton { Content = "Na drukarkę", GroupName = "cel", IsChecked = _ostDrukarka && drukarki.Count > 0, IsEnabled = drukarki.Count > 0 };
        // Any stored format other than "svg" maps to the pdf entry.
        _format = new ComboBox { ItemsSource = new[] { "pdf", "svg" }, SelectedIndex = _ostFormat == "svg" ? 1 : 0, MinWidth = 90 };
        _otworz = new CheckBox { Content = "Otwórz po zapisie", IsChecked = _ostOtworz };
        _drukarka = new ComboBox { ItemsSource = drukarki.ToList(), SelectedIndex = drukarki.Count > 0 ? 0 : -1, MinWidth = 240 };
        _kopie = PoleLiczby(1, 1, 99, 1, "0");
        _podglad = new CheckBox { Content = "Podgląd przed wydrukiem", IsChecked = _ostPodglad };
        var plik = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { _format, _otworz } };
        var druk = new StackPanel { Spacing = 6, Children = { Formularz(("Drukarka", _drukarka), ("Kopie", _kopie)), _podglad } };
        // Enables only the option group of the chosen target; it is called once below to set the
        // initial state.
        void Cel() { plik.IsEnabled = _doPliku.IsChecked == true; druk.IsEnabled = _naDrukarke.IsChecked == true; }
        _doPliku.IsCheckedChanged += (_, _) => Cel();
        _naDrukarke.IsCheckedChanged += (_, _) => Cel();
        Cel();

        Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 10,
            Children =
            {
                Formularz(("Formatka", _strona), ("Arkusz szer. × wys. [mm]", new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { _szer, _wys } }),
                    ("Skala 1 :", _skala), ("Obrót arkusza [°]", _obrot)),
                new WrapPanel { Children = { _georef, _podzialka, _strzalka, _wms, _maska } },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { _blok, kolor } },
                warstwy.Count > 0 ? new TextBlock { Text = "Warstwy robocze na wydruku", FontWeight = Avalonia.Media.FontWeight.SemiBold } : new Control(),
                new ScrollViewer { MaxHeight = 160, Content = lista },
                _doPliku, plik, _naDrukarke, druk,
                OkAnuluj(this, Zatwierdz, "Dalej — wskaż arkusz"),
            },
        };
        foreach (var c in new Control[] { _georef, _podzialka, _strzalka, _wms }) c.Margin = new Thickness(0, 0, 12, 4);
    }

    private bool Zatwierdz()
    {
        // Stores the chosen preset name so the next window preselects it.
        if (_strona.SelectedIndex >= 0) SkladDefinicjiStron.OstatnioWybrana = _strony[_strona.SelectedIndex].Nazwa;
        // From now on the layer defaults come only from `_propWarstwy`.
        _zapamietane = true;
        (_ostGeoref, _ostPodzialka, _ostStrzalka, _ostMaska) = (Georeferencja, Podzialka, StrzalkaPolnocy, Maskuj);
        (_ostDrukarka, _ostPodglad, _ostOtworz, _ostFormat) = (NaDrukarke, PodgladPrzedWydrukiem, OtworzPoZapisie, FormatPliku);
        // `KolorBloku` is null when the box is unchecked, so the next window opens with the
        // highlight off and its colour taken from `Ustawienia`.
        _propKolorBloku = KolorBloku;
        _propPodkladWms = PodkladWms;
        // Checked layers are remembered by name.
        _propWarstwy = _warstwy.Where(x => x.Cb.IsChecked == true).Select(x => x.W.Nazwa).ToArray();
        // Always accepts, because every field already holds a usable value.
        return true;
    }

    public Task<bool> Pokaz(Window wlasciciel) => ShowDialog<bool>(wlasciciel);

    /// <summary>Wybrana formatka strony.</summary>
    public DefinicjaStrony Strona => _strony[Math.Max(0, _strona.SelectedIndex)];
    /// <summary>
    /// Empty number fields (Value null) fall back to 210 × 297 mm, rotation 0, scale 1000 and one
    /// copy.
    /// </summary>
    public double SzerokoscMm => (double)(_szer.Value ?? 210);
    public double WysokoscMm => (double)(_wys.Value ?? 297);
    /// <summary>
    /// The setter lets the caller change the rotation shown in the field.
    /// </summary>
    public double ObrotStopni { get => (double)(_obrot.Value ?? 0); set => _obrot.Value = (decimal)value; }
    public int Skala => (int)(_skala.Value ?? 1000);
    public bool Georeferencja => _georef.IsChecked == true;
    public bool Podzialka => _podzialka.IsChecked == true;
    public bool StrzalkaPolnocy => _strzalka.IsChecked == true;
    public bool PodkladWms => _wms.IsChecked == true;
    public bool Maskuj => _maska.IsChecked == true;
    public bool NaDrukarke => _naDrukarke.IsChecked == true;
    public bool PodgladPrzedWydrukiem => _podglad.IsChecked == true;
    public bool OtworzPoZapisie => _otworz.IsChecked == true;
    public string? Drukarka => _drukarka.SelectedItem as string;
    public int Kopie => (int)(_kopie.Value ?? 1);
    /// <summary>Rozszerzenie pliku wydruku: „pdf” albo „svg”.</summary>
    public string FormatPliku => _format.SelectedItem as string ?? "pdf";
    /// <summary>Kolor wyróżnienia bloku na wydruku; null — bez wyróżnienia.</summary>
    public uint? KolorBloku => _blok.IsChecked == true ? _kolorBloku : null;
    /// <summary>
    /// Returns null rather than an empty list when no layer is checked.
    /// </summary>
    public IReadOnlyList<WarstwaRobocza>? WarstwyDoWydruku =>
        _warstwy.Where(x => x.Cb.IsChecked == true).Select(x => x.W).ToList() is { Count: > 0 } l ? l : null;
}
