using System.Globalization;
using Avalonia;
using Avalonia.Media;

// Przestrzeń rdzenia (MapView.4 woła DalviBex.Rdzen.WygladFigury), a plik w programie okienkowym,
// bo pędzel systemowy jest z Avalonii.
namespace DalviBex.Rdzen;

/// <summary>
/// Wygląd figury warstwy roboczej złożony ze stylu warstwy i własnego wyglądu figury
/// (<see cref="WorkFeature.Styl"/>): symbol punktu, kreska, powierzchnia, kolor opisu i krycie rastra.
/// </summary>
public static class WygladFigury
{
    /// <summary>Symbol punktu figury: styl punktu warstwy (figura nadpisuje tylko kształt markera i wysokość opisu).</summary>
    public static StylPunktu Punkt(WorkFeature f, WarstwaRobocza w) => w.Styl.Punkt;

    /// <summary>Kreska figury liniowej: linia pomocnicza albo zwykła linia warstwy.</summary>
    public static StylKreski Linia(WorkFeature f, WarstwaRobocza w) => f.Pomocnicza ? w.Styl.LiniaPomocnicza : w.Styl.Linia;

    /// <summary>Powierzchnia figury: styl powierzchni warstwy.</summary>
    public static StylPowierzchni Powierzchnia(WorkFeature f, WarstwaRobocza w) => w.Styl.Powierzchnia;

    /// <summary>Kolor opisu figury: kolor opisów warstwy, a bez niego — kolor punktu.</summary>
    public static uint KolorOpisu(WorkFeature f, WarstwaRobocza w) => w.OpisKolorArgb ?? Punkt(f, w).KolorArgb;

    /// <summary>
    /// Figura samego opisu: punkt niosący tekst etykiety (atrybut <c>etykieta</c>) bez numeru i kodu —
    /// na mapie stoi tylko jego opis, bez symbolu.
    /// </summary>
    public static bool TylkoOpis(WorkFeature f)
        => f.TypPunktowy && string.IsNullOrWhiteSpace(f.Numer) && string.IsNullOrWhiteSpace(f.Kod)
           && f.Atrybuty?.GetValueOrDefault("etykieta") is { } e && !string.IsNullOrWhiteSpace(e);

    /// <summary>Krycie rastra figury (atrybut <c>krycie</c>, 0–1); bez atrybutu — pełne.</summary>
    public static double KrycieRastra(WorkFeature f)
        => f.Atrybuty?.GetValueOrDefault("krycie") is { } k
           && double.TryParse(k.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? Math.Clamp(v, 0, 1) : 1.0;

    /// <summary>Czy dwa własne wyglądy figury są takie same (null — wygląd warstwy).</summary>
    public static bool Taki(StylFigury? a, StylFigury? b)
        => (a is null || !a.CosUstawione) ? b is null || !b.CosUstawione
            : b is not null && a.WysokoscOpisuMm == b.WysokoscOpisuMm && a.Ksztalt == b.Ksztalt;

    /// <summary>Pędzel w systemowym kolorze tekstu bieżącego motywu (jak nalepki).</summary>
    public static IBrush PedzelSystemowy() =>
        Application.Current is { } app && app.TryGetResource("SystemControlForegroundBaseHighBrush", app.ActualThemeVariant, out var r) && r is IBrush b
            ? b : Brushes.Black;
}
