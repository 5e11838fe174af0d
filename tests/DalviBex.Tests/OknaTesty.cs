/*
 * Reflection helpers let headless UI tests call private methods and read or write private fields
 * of program windows. They also build a main window holding a new project with one EGiB base,
 * loaded from a temporary GML file. Wywolaj does the work that Czekaj, Klik and Dokumenty rely on,
 * and Az runs the UI dispatcher until a condition holds or the time runs out.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using DalviBex.Ui;

namespace DalviBex.Tests;

/// <summary>Wywołania prywatnych członów okien programu (UI nie udostępnia wnętrza testom) i okno główne z projektem.</summary>
internal static class Okna
{
    /// <summary>
    /// Covers instance and static, public and non-public members, so private handlers and fields
    /// are found.
    /// </summary>
    private const BindingFlags Wszystkie = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// One parcel D1 whose ring is a 30 by 40 rectangle from 5600000 7400000 to 5600030 7400040, so
    /// its area is 1200 and its centre is 5600015 7400020.
    /// </summary>
    public const string Gml = """
        <?xml version="1.0" encoding="UTF-8"?>
        <gml:FeatureCollection xmlns:gml="http://www.opengis.net/gml/3.2" xmlns:egb="urn:gugik:specyfikacje:gmlas:ewidencjaGruntowBudynkow:1.0" gml:id="fc">
         <gml:featureMember><egb:EGB_DzialkaEwidencyjna gml:id="D1"><egb:geometria><gml:Polygon gml:id="D1g"><gml:exterior><gml:LinearRing>
          <gml:posList>5600000 7400000 5600000 7400040 5600030 7400040 5600030 7400000 5600000 7400000</gml:posList>
         </gml:LinearRing></gml:exterior></gml:Polygon></egb:geometria></egb:EGB_DzialkaEwidencyjna></gml:featureMember>
        </gml:FeatureCollection>
        """;

    public static object? Wywolaj(this object o, string nazwa, params object?[] a)
    {
        // A Type passed as the target means a static method of that type, invoked with a null
        // instance.
        var typ = o as Type ?? o.GetType();
        // Takes the first method whose name and parameter count match and whose parameters accept
        // each non-null argument; a null argument matches any parameter, and First throws when
        // nothing matches.
        var m = typ.GetMethods(Wszystkie).First(m => m.Name == nazwa && m.GetParameters().Length == a.Length
            && m.GetParameters().Zip(a).All(p => p.Second is null || p.First.ParameterType.IsInstanceOfType(p.Second)));
        return m.Invoke(o is Type ? null : o, a);
    }

    public static Task Czekaj(this object o, string nazwa, params object?[] a) => (Task)o.Wywolaj(nazwa, a)!;

    public static T Pole<T>(this object o, string nazwa) => (T)o.GetType().GetField(nazwa, Wszystkie)!.GetValue(o)!;

    public static void Ustaw(this object o, string nazwa, object? w) => o.GetType().GetField(nazwa, Wszystkie)!.SetValue(o, w);

    public static string Stan(this MainWindow o) => o.Pole<TextBlock>("_status").Text ?? "";

    public static string PlikGml()
    {
        var plik = Path.Combine(Directory.CreateTempSubdirectory("okna").FullName, "egib.gml");
        File.WriteAllText(plik, Gml);
        return plik;
    }

    /// <summary>Okno główne z nowym projektem i jedną bazą EGiB, jak po „Nowy projekt” i „Dodaj pliki GML”.</summary>
    public static async Task<MainWindow> ZProjektem()
    {
        var okno = new MainWindow();
        okno.Show();
        okno.Wywolaj("NowyProjekt");
        // Runs the jobs that NowyProjekt queued on the UI thread before the file is loaded.
        Dispatcher.UIThread.RunJobs();
        Assert.True(await (Task<bool>)okno.Wywolaj("WczytajPlikAsync", PlikGml())!);
        return okno;
    }

    public static List<(string Nazwa, string Rola, byte[] Bajty)> Dokumenty(this MainWindow o, string rola) =>
        (List<(string, string, byte[])>)o.Wywolaj("DokumentyORolach", (Func<string, bool>)(r => r == rola))!;

    public static void Klik(this MainWindow o, string uchwyt) => o.Wywolaj(uchwyt, o, new RoutedEventArgs());

    /// <summary>Czeka (przetwarzając kolejkę UI), aż warunek się spełni.</summary>
    public static async Task Az(Func<bool> warunek, int sekund = 20)
    {
        var koniec = DateTime.Now.AddSeconds(sekund);
        // Polls every 20 ms and runs the dispatcher so UI continuations can proceed; the final
        // assert turns a timeout into a test failure instead of a hang.
        while (!warunek() && DateTime.Now < koniec) { Dispatcher.UIThread.RunJobs(); await Task.Delay(20); }
        Assert.True(warunek());
    }
}
