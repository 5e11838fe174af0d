/*
 * Helper members of the main window: recursive collection of point coordinates with their labels
 * and levels, menu handlers that copy objects to the working layer or open map services, building
 * the recent-files menu, and small formatting helpers for type names, index order and JSON fields.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using DalviBex.Rdzen;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using System.Security.Cryptography;
using System.IO.Compression;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;

namespace DalviBex.Ui;

public partial class MainWindow : Window
{
    private static void ZbierzPunktyZRzednymi(WorkFeature f, ref PunktyFigury zbior)
    {
        // Composite features recurse into their components and return, so only leaf point features
        // add entries.
        if (f.Skladowe != null) { foreach (var s in f.Skladowe) ZbierzPunktyZRzednymi(s, ref zbior); return; }
        if (!f.TypPunktowy) return;
        string et = f.Atrybuty?.GetValueOrDefault("etykieta") ?? f.Numer ?? "";
        string? rs = f.Atrybuty?.GetValueOrDefault("rzednaDna");
        // A missing, empty or non-numeric value gives null rather than zero; parsing uses the
        // invariant culture, so "12.5" is read with a dot.
        double? rz = (!string.IsNullOrEmpty(rs)
            && double.TryParse(rs, NumberStyles.Float, CultureInfo.InvariantCulture, out var x)) ? x : (double?)null;
        // Each vertex of every ring becomes its own entry, sharing the same label, height places
        // and level.
        foreach (var ring in f.Pierscienie)
            foreach (var c in ring)
                zbior.punkty.Add((et, c, f.MiejscaWysokosci, rz));
    }

    private async void OnKopiujAktywnyDoRoboczej(object? sender, RoutedEventArgs e)
    {
        var o = _aktywny;
        // With no active object nothing is copied.
        if (o is not null) await KopiujDoRoboczej(new[] { o });
    }

    private async void OnKopiujBlokDoRoboczej(object? sender, RoutedEventArgs e) => await KopiujDoRoboczej(ObiektyBloku());

    internal static string NazwaTypuZPrefiksemMs(string tn)
        => tn.Contains(':') ? tn : "ms:" + tn;

    internal static IEnumerable<int> IndeksyOdPierwszego(int pierwszy, int ile)
    {
        // The first index comes out before the rest, which skip it: pierwszy=2, ile=4 yields 2, 0,
        // 1, 3.
        yield return pierwszy;
        for (int j = 0; j < ile; j++) if (j != pierwszy) yield return j;
    }

    private void PokazBledyPlikow(ref BledyWczytywania wynik)
    {
        // The window opens only when there are details, each separated by a blank line.
        if (wynik.szczegoly != null && wynik.szczegoly.Count > 0)
            new OknoWlasciwosci(string.Join("\n\n", wynik.szczegoly), "Błędy w plikach GML").Show(this);
    }

    private void WypelnijMenuOstatnich(MenuItem? menu, IReadOnlyList<string> lista)
    {
        if (menu is null) return;
        menu.Items.Clear();
        int i = 1;
        foreach (var sciezka in lista)
        {
            var pozycja = new MenuItem { Header = $"{i}  {Path.GetFileName(sciezka)}" };
            ToolTip.SetTip(pozycja, sciezka);
            // The click posts the open to the UI dispatcher instead of awaiting it in the handler.
            pozycja.Click += (_, _) => Dispatcher.UIThread.Post(async () => await OtworzZListy(sciezka));
            menu.Items.Add(pozycja); i++;
        }
        menu.IsEnabled = lista.Count > 0;
    }

    private void OnMojGeoportal(object? sender, RoutedEventArgs e)
        => OtworzSerwis(AdresMojGeoportal());

    private void OnEmapa(object? sender, RoutedEventArgs e)
        => OtworzSerwis(AdresEmapa());

    private void OnGeoportal(object? sender, RoutedEventArgs e)
        => OtworzSerwis(AdresGeoportal());

    private void OnPokazWGeoportaluZMenu(object? sender, RoutedEventArgs e)
        => OnPokazWGeoportalu(null, new RoutedEventArgs());
    internal static string TekstPola(JsonObject o, string klucz)
        => o[klucz]?.ToString() ?? "";

    private static string LiczbaZPola(string klucz, ref KulturaLiczb kontekst, ref WierszJson wiersz)
        => int.TryParse(TekstPola(wiersz.p, klucz), out var v) ? v.ToString("N0", kontekst.pl) : "—";
}
