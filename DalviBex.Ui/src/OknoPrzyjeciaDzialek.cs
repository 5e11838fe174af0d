using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;

namespace DalviBex.Ui;

/// <summary>
/// Modalne okno przyjęcia działek (P-32) — numery i pola ewidencyjne działek wpisywane ręcznie,
/// po jednym wierszu na działkę, z pokazem sumy pól wobec działki dzielonej.
/// </summary>
public sealed partial class OknoPrzyjeciaDzialek : Window
{
    private readonly List<TextBox> _numery;
    private readonly List<TextBox> _pola;
    private readonly TextBlock _suma = new() { Margin = new Avalonia.Thickness(0, 0, 0, 8) };
    private readonly TextBlock _blad = new()
    {
        Foreground = Avalonia.Media.Brushes.Firebrick,
        Margin = new Avalonia.Thickness(0, 4, 0, 0), IsVisible = false, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        MaxWidth = 420,
    };
    private bool _ok;
    private readonly int _miejsca;
    private readonly double? _poleDzielonej;

    /// <summary>Numery nadane działkom — w kolejności wpisywania pól.</summary>
    public List<string> Numery => _numery.Select(t => (t.Text ?? "").Trim()).ToList();

    /// <summary>Pole ewidencyjne (ha) każdej działki, w tej samej kolejności.</summary>
    public List<double> PolaHa => _pola.Select(t => Liczba(t.Text)).ToList();

    /// <summary>
    /// Accepts a comma or a dot as the decimal sign. Unparsable text gives NaN rather than 0, so
    /// validation can tell an empty field from a zero.
    /// </summary>
    private static double Liczba(string? t)
    {
        return double.TryParse((t ?? "").Trim().Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : double.NaN;
    }

    /// <summary>Suma pól wierszy + komunikat wobec pola działki dzielonej.</summary>
    private void Przelicz()
    {
        var ci = CultureInfo.InvariantCulture;
        string wzor = "0." + new string('0', _miejsca);
        // NaN rows are skipped, so one unfinished field does not turn the running sum into NaN.
        double suma = PolaHa.Where(x => !double.IsNaN(x)).Sum();
        _suma.Text = _poleDzielonej is { } d
            ? $"Suma pól ewidencyjnych: {Math.Round(suma, _miejsca).ToString(wzor, ci)} ha  (działka dzielona: {d.ToString(wzor, ci)} ha)"
            : $"Suma pól ewidencyjnych: {Math.Round(suma, _miejsca).ToString(wzor, ci)} ha";
    }

    /// <summary>Sprawdza pola; gdy coś nie gra — pokazuje komunikat i zwraca false.</summary>
    private bool Sprawdz()
    {
        string? blad = null;
        var ci = CultureInfo.InvariantCulture;
        string wzor = "0." + new string('0', _miejsca);
        var num = Numery;
        // The checks run in order and only the first failure is shown: empty numbers, duplicates
        // (ordinal, case-sensitive), non-positive or missing areas, then the sum.
        if (num.Any(n => n.Length == 0)) blad = "Każda działka musi mieć numer.";
        else if (num.Distinct(StringComparer.Ordinal).Count() != num.Count) blad = "Numery działek się powtarzają.";
        else if (PolaHa.Any(p => double.IsNaN(p) || p <= 0)) blad = "Podaj dodatnie pole ewidencyjne każdej działki (w ha).";
        else
        {
            double suma = Math.Round(PolaHa.Sum(), _miejsca);
            // Both values are rounded first, then compared with half a unit of the last decimal:
            // at `miejsca` 4 the limit is 0.00005 ha. The check is skipped when the divided parcel
            // has no area.
            if (_poleDzielonej is { } d && Math.Abs(suma - Math.Round(d, _miejsca)) > Math.Pow(10, -_miejsca) / 2)
                blad = $"Suma pól ewidencyjnych {suma.ToString(wzor, ci)} ha musi się równać polu ewidencyjnemu działki dzielonej {d.ToString(wzor, ci)} ha.";
        }
        _blad.Text = blad ?? "";
        _blad.IsVisible = blad != null;
        return blad == null;
    }

    /// <summary>Zwraca true, gdy użytkownik nadał numery i pola i kliknął OK (dane w Numery/PolaHa).</summary>
    public async Task<bool> Pokaz(Window wlasciciel)
    {
        await ShowDialog(wlasciciel);
        // False after Anuluj, Esc or the title bar, because only a validated OK sets `_ok`.
        return _ok;
    }
}
