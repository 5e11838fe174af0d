using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DalviBex.Rdzen;
using static DalviBex.Ui.Widzety;

namespace DalviBex.Ui;

/// <summary>
/// Identyfikatory zbiorów danych (idIIP) baz EGiB, GESUT i BDOT500 z EZiUDP: zbiory powiatu o podanym TERYT
/// do wyboru albo wpisania ręcznie; do identyfikatora dopisywana jest końcówka bazy (<c>sufiksy</c>).
/// Wynik w <see cref="Wartosci"/> (tylko bazy z niepustym identyfikatorem).
/// </summary>
public sealed class OknoEziudp : Window
{
    private static readonly Baza[] Bazy = [Baza.EGiB, Baza.GESUT, Baza.BDOT];
    private readonly Dictionary<Baza, AutoCompleteBox> _pola = [];

    public Dictionary<Baza, string> Wartosci { get; } = [];

    public OknoEziudp(KlientEziudp klient, IReadOnlyDictionary<Baza, string> sufiksy, string teryt)
    {
        Title = "Identyfikatory zbiorów z EZiUDP";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var poleTeryt = new TextBox { Text = teryt, Width = 90 };
        var stan = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray };
        foreach (var b in Bazy)
            _pola[b] = new AutoCompleteBox { MinWidth = 320, FilterMode = AutoCompleteFilterMode.Contains, MinimumPrefixLength = 0 };
        var szukaj = new Button { Content = "Szukaj w EZiUDP" };
        async Task Szukaj()
        {
            var t = (poleTeryt.Text ?? "").Trim();
            if (t.Length == 0) { stan.Text = "Podaj TERYT powiatu (4 cyfry)."; return; }
            stan.Text = "Pytam EZiUDP…";
            szukaj.IsEnabled = false;
            try
            {
                var zbiory = await klient.Powiat(t);
                var identyfikatory = zbiory.Select(z => z.IdIIP).ToList();
                foreach (var b in Bazy)
                {
                    _pola[b].ItemsSource = identyfikatory.Select(id => id + sufiksy.GetValueOrDefault(b)).ToList();
                    if (string.IsNullOrWhiteSpace(_pola[b].Text) && KlientEziudp.DlaBazy(zbiory, b) is { } z)
                        _pola[b].Text = z.IdIIP + sufiksy.GetValueOrDefault(b);
                }
                stan.Text = identyfikatory.Count == 0
                    ? $"Dla TERYT {t} EZiUDP nie zna żadnego zbioru — wpisz identyfikatory ręcznie."
                    : $"Zbiorów powiatu {t}: {identyfikatory.Count}. Wybierz z listy pola albo popraw ręcznie.";
            }
            catch (Exception ex)
            {
                Diagnostyka.Loguj(ex, "EZiUDP");
                stan.Text = "Nie udało się zapytać EZiUDP: " + ex.Message;
            }
            finally { szukaj.IsEnabled = true; }
        }
        szukaj.Click += async (_, _) => await Szukaj();

        bool Zatwierdz()
        {
            Wartosci.Clear();
            foreach (var b in Bazy)
                if ((_pola[b].Text ?? "").Trim() is { Length: > 0 } id) Wartosci[b] = id;
            if (Wartosci.Count > 0) return true;
            stan.Text = "Podaj co najmniej jeden identyfikator.";
            return false;
        }

        Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 10,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    Children = { new TextBlock { Text = "TERYT powiatu", VerticalAlignment = VerticalAlignment.Center }, poleTeryt, szukaj },
                },
                Formularz(("EGiB", _pola[Baza.EGiB]), ("GESUT", _pola[Baza.GESUT]), ("BDOT500", _pola[Baza.BDOT])),
                stan,
                OkAnuluj(this, Zatwierdz),
            },
        };
        Opened += async (_, _) => { if (teryt.Length > 0) await Szukaj(); };
    }

    public Task<bool> Pokaz(Window wlasciciel) => ShowDialog<bool>(wlasciciel);
}
