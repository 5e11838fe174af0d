using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace DalviBex.Ui;

/// <summary>
/// Wybór koloru ARGB: paleta, składowe R, G, B (i krycie, gdy <c>zKryciem</c>) oraz zapis szesnastkowy.
/// Opcjonalny dodatkowy przycisk (np. „Kolor domyślny”) zamyka okno z <see cref="Zdjac"/> = true.
/// </summary>
public sealed class OknoKolor : Window
{
    private static readonly uint[] Paleta =
    [
        0xFF000000, 0xFF404040, 0xFF808080, 0xFFC0C0C0, 0xFFFFFFFF, 0xFF800000, 0xFFC00000, 0xFFFF0000,
        0xFFFF8000, 0xFFFFC000, 0xFFFFFF00, 0xFF808000, 0xFF00A000, 0xFF00FF00, 0xFF008080, 0xFF00FFFF,
        0xFF0070FF, 0xFF0000FF, 0xFF000080, 0xFF8000FF, 0xFFFF00FF, 0xFF800080, 0xFF8B4513, 0xFFFFC0CB,
    ];

    private readonly NumericUpDown _r, _g, _b, _a;
    private readonly TextBox _hex;
    private readonly Border _probka;
    private readonly bool _zKryciem;
    private bool _wStronie;

    /// <summary>Wybrany kolor ARGB (bez <c>zKryciem</c> zawsze w pełni kryjący).</summary>
    public uint Kolor { get; private set; }

    /// <summary>Użyto dodatkowego przycisku — kolor ma zostać zdjęty (wrócić do domyślnego).</summary>
    public bool Zdjac { get; private set; }

    public OknoKolor(uint kolorArgb, bool zPrzyciskiemZdejmij, bool zKryciem, string? napisZdejmij = null)
    {
        _zKryciem = zKryciem;
        Kolor = zKryciem ? kolorArgb : kolorArgb | 0xFF000000;
        Title = "Kolor";
        Width = 380;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var paleta = new WrapPanel { Orientation = Orientation.Horizontal, ItemWidth = 42, ItemHeight = 26 };
        foreach (var k in Paleta)
        {
            var pole = new Border
            {
                Background = Pedzel(k), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1),
                Margin = new Thickness(2), Cursor = new Cursor(StandardCursorType.Hand),
            };
            pole.PointerPressed += (_, e) =>
            {
                Ustaw((Kolor & 0xFF000000) | (k & 0x00FFFFFF));
                if (e.ClickCount == 2) Close(true);
            };
            paleta.Children.Add(pole);
        }

        NumericUpDown Skladowa() => new()
        {
            Minimum = 0, Maximum = 255, Increment = 1, FormatString = "0", Width = 120,
        };
        _r = Skladowa(); _g = Skladowa(); _b = Skladowa(); _a = Skladowa();
        foreach (var n in new[] { _r, _g, _b, _a })
            n.ValueChanged += (_, _) => { if (!_wStronie) Ustaw(ZeSkladowych()); };
        _hex = new TextBox { Width = 120 };
        _hex.LostFocus += (_, _) => PrzyjmijHex();
        _hex.KeyDown += (_, e) => { if (e.Key == Key.Enter) PrzyjmijHex(); };
        _probka = new Border { Width = 64, Height = 64, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };

        var siatka = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"), RowSpacing = 6, ColumnSpacing = 10 };
        void Wiersz(int nr, string etykieta, Control c)
        {
            siatka.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var t = new TextBlock { Text = etykieta, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(t, nr); Grid.SetRow(c, nr); Grid.SetColumn(c, 1);
            siatka.Children.Add(t); siatka.Children.Add(c);
        }
        Wiersz(0, "Czerwony", _r);
        Wiersz(1, "Zielony", _g);
        Wiersz(2, "Niebieski", _b);
        int w = 3;
        if (zKryciem) Wiersz(w++, "Krycie", _a);
        Wiersz(w, "Zapis (#AARRGGBB)", _hex);
        Grid.SetColumn(_probka, 2);
        Grid.SetRowSpan(_probka, w + 1);
        _probka.HorizontalAlignment = HorizontalAlignment.Right;
        _probka.VerticalAlignment = VerticalAlignment.Top;
        siatka.Children.Add(_probka);

        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 90 };
        ok.Click += (_, _) => { PrzyjmijHex(); Close(true); };
        var anuluj = new Button { Content = "Anuluj", IsCancel = true, MinWidth = 90 };
        anuluj.Click += (_, _) => Close(false);
        var przyciski = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        if (zPrzyciskiemZdejmij)
        {
            var zdejmij = new Button { Content = napisZdejmij ?? "Bez koloru", MinWidth = 90 };
            zdejmij.Click += (_, _) => { Zdjac = true; Close(true); };
            przyciski.Children.Add(zdejmij);
        }
        przyciski.Children.Add(ok);
        przyciski.Children.Add(anuluj);

        Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 12,
            Children = { paleta, siatka, przyciski },
        };
        Ustaw(Kolor);
    }

    private static IBrush Pedzel(uint k) => new SolidColorBrush(Color.FromUInt32(k));

    private uint ZeSkladowych()
    {
        uint Bajt(NumericUpDown n) => (uint)Math.Clamp((int)(n.Value ?? 0), 0, 255);
        uint a = _zKryciem ? Bajt(_a) : 255;
        return a << 24 | Bajt(_r) << 16 | Bajt(_g) << 8 | Bajt(_b);
    }

    private void PrzyjmijHex()
    {
        var t = (_hex.Text ?? "").Trim().TrimStart('#');
        if (t.Length == 6) t = "FF" + t;
        if (t.Length == 8 && uint.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var k))
            Ustaw(_zKryciem ? k : k | 0xFF000000);
        else
            _hex.Text = $"#{Kolor:X8}";
    }

    private void Ustaw(uint k)
    {
        Kolor = k;
        _wStronie = true;
        _a.Value = k >> 24;
        _r.Value = (k >> 16) & 0xFF;
        _g.Value = (k >> 8) & 0xFF;
        _b.Value = k & 0xFF;
        _wStronie = false;
        _hex.Text = $"#{k:X8}";
        _probka.Background = Pedzel(k);
    }

    /// <summary>Pokazuje okno modalnie; <c>true</c> — przyjęto kolor (albo jego zdjęcie).</summary>
    public Task<bool> Pokaz(Window wlasciciel) => ShowDialog<bool>(wlasciciel);
}
