/*
 * Constructs the 3D view window with a wrapping toolbar on top, a status line at the bottom, and
 * the 3D canvas filling the rest. The state fields are set before any control is built. Each
 * toolbar text field forwards key presses to its own handler. All of them except the label-height
 * field also share NaOpuszczeniuPola on focus loss. The constructor ends with a first Przebuduj
 * that does not keep the camera, after the canvas and every field exist.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

public sealed partial class OknoWidok3D
{
    /// <summary>Widok 3D brył budynków i warstw płaskich z podanych grafów referencji.</summary>
    public OknoWidok3D(IReadOnlyList<GrafReferencji> grafy, UstawieniaBryl ust)
    {
        _grafy = grafy;
        _ust = ust;
        _przewyzszenie = 1.0;
        _statusTerenu = "";
        _opisWskazanego = "";
        // Each minimum starts above its maximum (1 vs 0), giving an inverted range.
        _nmtZakres = new Obwiednia(1, 0, 1, 0);
        _wynik = new WynikBryl();
        Title = "Widok 3D";
        Width = 1100;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var ci = CultureInfo.InvariantCulture;

        _plotno = new Widok3DPlotno { Focusable = true };
        _plotno.Wskazano += NaWskazanie;
        _status = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(8, 4), FontSize = 12 };
        // Local factory for toolbar fields: each field it builds gets its own key handler plus the
        // shared focus-loss handler.
        TextBox Pole(string tekst, EventHandler<Avalonia.Input.KeyEventArgs> klawisz)
        {
            var t = new TextBox { Text = tekst, Width = 56 };
            t.KeyDown += klawisz;
            t.LostFocus += NaOpuszczeniuPola;
            return t;
        }
        _poleWysokosci = Pole(ust.WysokoscKondygnacji.ToString("0.0#", ci), NaKlawiszWysokosci);
        // Step height is held in metres but edited in centimetres, for example 0.18 is shown as
        // "18".
        _poleStopnia = Pole((ust.WysokoscStopnia * 100).ToString("0.#", ci), NaKlawiszStopnia);
        _poleDrzewa = Pole(ust.WysokoscDrzewa.ToString("0.#", ci), NaKlawiszDrzewa);
        // Built directly rather than through Pole, so this field has no focus-loss handler. Its
        // initial value comes from the canvas, converted to centimetres the same way.
        _poleOpisu = new TextBox { Text = (_plotno.WysokoscLiter * 100).ToString("0.#", ci), Width = 56 };
        _poleOpisu.KeyDown += NaKlawiszOpisu;
        _poleSkarpy = Pole(ust.WysokoscSkarpy.ToString("0.0#", ci), NaKlawiszSkarpy);
        _polePrzewyzszenia = Pole("1", NaKlawiszPrzewyzszenia);
        _przPerspektywa = new ToggleButton { Content = "Perspektywa", IsChecked = _plotno.Perspektywa };
        _przPerspektywa.Click += NaPerspektywe;
        // Terrain starts switched on only when a positive EPSG code is set.
        _przTeren = new ToggleButton { Content = "Teren NMT", IsChecked = ust.UkladEPSG > 0 };
        // The terrain toggle reuses the rebuild handler, so toggling it triggers the same path as
        // the Przebuduj button.
        _przTeren.Click += NaPrzebuduj;
        _przWarstwy = new Button { Content = "Warstwy ▾" };
        var zGory = new Button { Content = "Z góry" };
        zGory.Click += NaZGory;
        var resetuj = new Button { Content = "Widok początkowy" };
        resetuj.Click += NaResetuj;
        var przebuduj = new Button { Content = "Przebuduj" };
        przebuduj.Click += NaPrzebuduj;

        var pasek = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6) };
        // Every toolbar item gets the same right and bottom margin so the WrapPanel spaces wrapped
        // lines evenly.
        void Dodaj(Control c) { c.Margin = new Thickness(0, 0, 6, 4); c.VerticalAlignment = VerticalAlignment.Center; pasek.Children.Add(c); }
        void DodajPole(string etykieta, TextBox t) { Dodaj(new TextBlock { Text = etykieta }); Dodaj(t); }
        Dodaj(zGory); Dodaj(resetuj); Dodaj(_przPerspektywa); Dodaj(_przWarstwy); Dodaj(_przTeren);
        DodajPole("Przewyższenie ×", _polePrzewyzszenia);
        DodajPole("Kondygnacja [m]", _poleWysokosci);
        DodajPole("Stopień [cm]", _poleStopnia);
        DodajPole("Drzewo [m]", _poleDrzewa);
        DodajPole("Skarpa [m]", _poleSkarpy);
        DodajPole("Opisy [cm]", _poleOpisu);
        Dodaj(przebuduj);

        var dok = new DockPanel();
        DockPanel.SetDock(pasek, Dock.Top);
        DockPanel.SetDock(_status, Dock.Bottom);
        dok.Children.Add(pasek);
        dok.Children.Add(_status);
        // Added last, after the docked bar and status, so the DockPanel's last-child fill gives
        // the canvas all remaining space.
        dok.Children.Add(_plotno);
        Content = dok;

        KeyDown += NaKlawiszOkna;
        Opened += NaOtwarciu;
        Przebuduj(zachowajKamere: false);
    }
}
