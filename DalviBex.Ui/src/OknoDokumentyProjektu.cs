using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using static DalviBex.Ui.Widzety;

namespace DalviBex.Ui;

/// <summary>
/// Dokumenty projektu pogrupowane w sekcje (np. sekcje operatu, materiały zasobu): przy każdym dokumencie
/// otwarcie i usunięcie, pod sekcją przyciski dodawania. Po czynności, która coś zmieniła, lista buduje się
/// od nowa; gdy <see cref="ZamknijPoAkcji"/> tak mówi, okno się zamyka (np. żeby wołający poprowadził wydruk).
/// </summary>
public sealed class OknoDokumentyProjektu : Window
{
    /// <summary>Przycisk dodania dokumentu do sekcji: napis i czynność (true — coś dodano).</summary>
    public sealed record PrzyciskDodania(string Etykieta, Func<Task<bool>> Akcja);

    /// <summary>Dokument sekcji: nazwa, opis (rola, rozmiar), otwarcie i usunięcie (true — usunięto).</summary>
    public sealed record Dokument(string Nazwa, string Opis, Func<Task>? Otworz, Func<Task<bool>>? Usun);

    /// <summary>Sekcja z dokumentami i przyciskami dodawania.</summary>
    public sealed record Sekcja(string Nazwa, IReadOnlyList<Dokument> Dokumenty, IReadOnlyList<PrzyciskDodania> Dodawanie);

    private readonly Func<IReadOnlyList<Sekcja>> _sekcje;
    private readonly StackPanel _lista = new() { Spacing = 10 };

    /// <summary>Po czynności, która coś zmieniła: czy zamknąć okno.</summary>
    public Func<bool>? ZamknijPoAkcji { get; init; }

    /// <param name="sekcje">Zwraca bieżące sekcje z dokumentami (wołane przy każdym odświeżeniu).</param>
    public OknoDokumentyProjektu(Func<IReadOnlyList<Sekcja>> sekcje)
    {
        _sekcje = sekcje;
        Title = "Dokumenty projektu";
        Width = 640;
        Height = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var zamknij = new Button { Content = "Zamknij", IsDefault = true, IsCancel = true, MinWidth = 100 };
        zamknij.Click += (_, _) => Close();
        var dol = PasekPrzyciskow(zamknij);
        var dok = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(dol, Dock.Bottom);
        dok.Children.Add(dol);
        dok.Children.Add(new ScrollViewer { Content = _lista });
        Content = dok;
        Buduj();
    }

    private async Task Wykonaj(Func<Task<bool>> akcja)
    {
        try
        {
            if (!await akcja()) return;
        }
        catch (Exception ex) { Diagnostyka.Loguj(ex, "Dokumenty projektu"); return; }
        if (ZamknijPoAkcji?.Invoke() == true) { Close(); return; }
        Buduj();
    }

    private void Buduj()
    {
        _lista.Children.Clear();
        foreach (var s in _sekcje())
        {
            var sekcja = new StackPanel { Spacing = 4 };
            sekcja.Children.Add(new TextBlock { Text = s.Nazwa, FontWeight = FontWeight.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(40, 90, 150)) });
            if (s.Dokumenty.Count == 0) sekcja.Children.Add(Objasnienie("brak dokumentów"));
            foreach (var d in s.Dokumenty)
            {
                var wiersz = new DockPanel();
                var przyciski = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
                if (d.Otworz is { } otworz)
                {
                    var b = new Button { Content = "Otwórz" };
                    b.Click += async (_, _) => await Wykonaj(async () => { await otworz(); return false; });
                    przyciski.Children.Add(b);
                }
                if (d.Usun is { } usun)
                {
                    var b = new Button { Content = "Usuń" };
                    b.Click += async (_, _) => await Wykonaj(usun);
                    przyciski.Children.Add(b);
                }
                DockPanel.SetDock(przyciski, Dock.Right);
                wiersz.Children.Add(przyciski);
                wiersz.Children.Add(new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = d.Nazwa, TextTrimming = TextTrimming.CharacterEllipsis },
                        Objasnienie(d.Opis),
                    },
                });
                sekcja.Children.Add(wiersz);
            }
            var dodawanie = new WrapPanel();
            foreach (var p in s.Dodawanie)
            {
                var b = new Button { Content = p.Etykieta, Margin = new Thickness(0, 2, 6, 2) };
                b.Click += async (_, _) => await Wykonaj(p.Akcja);
                dodawanie.Children.Add(b);
            }
            sekcja.Children.Add(dodawanie);
            _lista.Children.Add(new Border
            {
                BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
                Padding = new Thickness(10, 8), Child = sekcja,
            });
        }
    }
}
