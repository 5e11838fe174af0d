/*
 * Tests the print window, the print wizard and the operat documents reached from the main window,
 * in headless mode. Each test opens a window with a project through shared helpers and reaches
 * private members through extension methods. Dialog buttons are clicked by their text. Printing
 * goes through a stub printer found on PATH, and asynchronous results are awaited with Okna.Az
 * until a condition holds.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using DalviBex.Rdzen;
using DalviBex.Ui;

namespace DalviBex.Tests;

/// <summary>Wydruk, kreator wydruku i dokumenty operatu z okna głównego (zadania L, M) — usterki ze zgłoszenia 30.</summary>
public class WydrukOperatOknoTesty
{
    /// <summary>
    /// Fixed sheet centre, passed straight to the sheet handler instead of a map click.
    /// </summary>
    private static readonly Wspolrzedna Srodek = new(5600015, 7400020);

    private static void Kliknij(Window w, string napis) =>
        w.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == napis).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Gathers the text of TextBlocks and the string headers of menu items; any other header counts
    /// as an empty string.
    /// </summary>
    private static IEnumerable<string> Napisy(Control c) =>
        c.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").Concat(c.GetLogicalDescendants().OfType<MenuItem>().Select(m => m.Header as string ?? ""));

    /// <summary>Okno wydruku z okna głównego, „Dalej — wskaż arkusz” i kliknięcie arkusza obróconego o <paramref name="obrot"/>.</summary>
    private static OknoWydruku Wydruk(MainWindow okno, double obrot, Action<OknoWydruku>? ustaw = null)
    {
        // The optional callback sets dialog options before "Dalej — wskaż arkusz" switches to
        // picking a sheet. _handlerArkusza is then called directly with the centre and the
        // rotation.
        okno.Wywolaj("Wydruk");
        var dlg = okno.OwnedWindows.OfType<OknoWydruku>().Single();
        ustaw?.Invoke(dlg);
        Kliknij(dlg, "Dalej — wskaż arkusz");
        okno.Pole<Action<Wspolrzedna, double>>("_handlerArkusza")(Srodek, obrot);
        return dlg;
    }

    [AvaloniaFact]
    public async Task ObrotArkuszaZMapyIdzieNaWydruk()
    {
        var okno = await Okna.ZProjektem();
        // Routing the print to the sketch section makes the finished print appear as one document
        // there, which the test waits for.
        okno.Ustaw("_wydrukDoSekcji", SekcjeOperatu.PoRoli(SekcjeOperatu.RolaSzkicu));
        var dlg = Wydruk(okno, 90);
        await Okna.Az(() => okno.Dokumenty(SekcjeOperatu.RolaSzkicu).Count == 1);
        Assert.Equal(90, dlg.ObrotStopni);   // renderer PDF/SVG bierze obrót z okna wydruku
    }

    [AvaloniaFact]
    public async Task WydrukNaDrukarkeZaslepki()
    {
        var sciezka = Environment.GetEnvironmentVariable("PATH");
        // Looks for stubs/drukarka in the output folder and up to seven of its parents. First
        // throws if none exists.
        var zaslepka = Path.Combine(Enumerable.Range(0, 8).Select(i => string.Concat(Enumerable.Repeat("../", i)))
            .Select(w => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, w, "stubs/drukarka"))).First(Directory.Exists));
        var zadania = Directory.CreateTempSubdirectory("zadania").FullName;
        // The stub folder goes first on PATH so it is found before any other program of the same
        // name. The test reads the job files from DRUKARKA_ZADANIA. PATH is restored and the
        // variable cleared in finally.
        Environment.SetEnvironmentVariable("PATH", zaslepka + Path.PathSeparator + sciezka);
        Environment.SetEnvironmentVariable("DRUKARKA_ZADANIA", zadania);
        try
        {
            var okno = await Okna.ZProjektem();
            // Printing to a printer with preview turned off sends the job without a preview step.
            Wydruk(okno, 0, d => { d.Pole<RadioButton>("_naDrukarke").IsChecked = true; d.Pole<CheckBox>("_podglad").IsChecked = false; });
            await Okna.Az(() => okno.Stan().Contains("wysłany na drukarkę „Zaslepka-drukarki”"));
            // The first job's options must ask for a 210×297 mm page, and its data must be a PDF.
            Assert.Contains("media=Custom.210x297mm", File.ReadAllText(Path.Combine(zadania, "zadanie-1.txt")));
            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(zadania, "zadanie-1.pdf")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", sciezka);
            Environment.SetEnvironmentVariable("DRUKARKA_ZADANIA", null);
        }
    }

    [AvaloniaFact]
    public async Task WyborKompozycjiPokazujeJejNazwe()
    {
        var okno = await Okna.ZProjektem();
        okno.Klik("OnKreatorWydruku");
        var kreator = okno.Pole<OknoKreatorWydruku>("_oknoKreatora");
        // A new composition fills the list. Selecting index 0 must then show that composition's
        // name in the name box.
        kreator.Wywolaj("NowaKompozycja");
        var lista = kreator.Pole<List<KompozycjaWydruku>>("_lista");
        kreator.Pole<ComboBox>("_kompozycje").SelectedIndex = 0;
        Assert.Equal(lista[0].Nazwa, kreator.Pole<TextBox>("_nazwaKompozycji").Text);
        kreator.Close();
    }

    [AvaloniaFact]
    public async Task MaterialyZasobuWJednejGrupie()
    {
        var okno = await Okna.ZProjektem();
        // Two attachments with different roles must end up under a single "Materiały zasobu"
        // heading. This must hold both in the documents window and in the project summary.
        okno.Wywolaj("DolaczDoOperatu", "zgloszenie.pdf", "%PDF-1.4"u8.ToArray(), "zgloszenie-pracy");
        okno.Wywolaj("DolaczDoOperatu", "wykaz.pdf", "%PDF-1.4"u8.ToArray(), "wykaz-materialow");
        okno.Klik("OnDokumentyProjektu");
        var dokumenty = Assert.Single(okno.OwnedWindows.OfType<OknoDokumentyProjektu>());
        Assert.Single(Napisy(dokumenty), t => t == "Materiały zasobu");
        Assert.Single((IReadOnlyList<(string Nazwa, string Wartosc)>)okno.Wywolaj("ZestawienieSekcje")!, s => s.Nazwa == "Materiały zasobu");   // i we właściwościach projektu
        dokumenty.Close();
    }

    [AvaloniaFact]
    public async Task SekcjeDokumentowMajaDodawaniePlikowPdf()
    {
        var okno = await Okna.ZProjektem();
        okno.Wywolaj("ZbudujMenuOperatu");
        var pozycje = Napisy(okno.FindControl<MenuItem>("MiMenuOperat")!).ToList();
        // Each of these sections must offer an entry starting with "Pliki PDF do sekcji N: ".
        foreach (var nr in new[] { 2, 3, 7, 8, 14, 15 })
            Assert.Contains(pozycje, p => p.StartsWith($"Pliki PDF do sekcji {nr}: "));
    }

    [AvaloniaFact]
    public async Task MapaPorownaniaBezZmian()
    {
        var okno = await Okna.ZProjektem();
        // The task waits on dialogs, each advanced by its button text: first the newest owned
        // window, then the comparison window. It must return true, record "bez zmian" and route
        // the print to the comparison-map section.
        var zadanie = (Task<bool>)okno.Wywolaj("MapaZeZmianamiZSekcji")!;
        Kliknij(okno.OwnedWindows[^1], "Generuj mapę bez zmian");
        await Okna.Az(() => okno.OwnedWindows.LastOrDefault() is OknoMapaZeZmianami);
        Kliknij(okno.OwnedWindows[^1], "Dalej — wydruk");
        Assert.True(await zadanie);
        Assert.Equal("bez zmian", okno.Pole<string>("_wynikPorownania"));
        Assert.Equal(SekcjeOperatu.RolaMapyPorownania, okno.Pole<SekcjaOperatu>("_wydrukDoSekcji").Rola);
    }
}
