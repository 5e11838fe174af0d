/*
 * Drives the main window end to end without a visible desktop. Test data is built as GML text with
 * the PlikiGml helpers, loaded by CzytnikGml and added to the window's workspace in Glowne.
 * Private members of MainWindow are reached by reflection through Pole and Wolaj. Dialogs are
 * answered by Kliknij on the newest owned window, and results are read back from the captured PDF
 * attachments and the status bar. Report methods that open a dialog return a task that finishes
 * only after the button click, so each test clicks before it awaits. The elevation test serves
 * terrain tiles from a local HttpListener and swaps TerenNmt.Adres only for the duration of the
 * check.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using DalviBex.Rdzen;
using DalviBex.Ui;

namespace DalviBex.Tests;

/// <summary>Raporty i kontrole z okna głównego: wykazy dołączane do operatu, kompleksowe sprawdzenie z uzupełnieniem
/// i cofnięciem, kontrola rzędnych GESUT i BDOT500 względem NMT z zaślepki kafli.</summary>
public class RaportyKontroleOknaTesty
{
    /// <summary>
    /// All test geometry is laid out as offsets from this corner: 50-unit squares, plus points 100
    /// or 300 units away.
    /// </summary>
    private const double X0 = 5790000, Y0 = 7500000;   // PL-2000 strefa 7 (EPSG 2178, układ domyślny)

    /// <summary>
    /// Builds one boundary point whose identifier is the fixed prefix plus id, so Pkt("P5", ...)
    /// yields 146501_8.0001.P5, the value the point lists are expected to print.
    /// </summary>
    private static string Pkt(string id, string lok, double x, double y) => PlikiGml.Obiekt("EGB_PunktGraniczny", id, lok, $"""
        <egb:idPunktu>146501_8.0001.{id}</egb:idPunktu><egb:geometria><gml:Point gml:id="g{id}"><gml:pos>{x} {y}</gml:pos></gml:Point></egb:geometria>
        <egb:sposobPozyskania>1</egb:sposobPozyskania><egb:spelnienieWarunkowDokl>1</egb:spelnienieWarunkowDokl><egb:rodzajStabilizacji>1</egb:rodzajStabilizacji>
        """);

    /// <summary>
    /// Builds a 50 by 50 square parcel with corners (X0, y0) and (X0 + 50, y0 + 50), closing the
    /// ring by repeating the first vertex. The punkty become xlink references in the given order,
    /// and the completion test compares that order.
    /// </summary>
    private static string Dz(string id, string lok, string nr, double y0, string pole, string[] punkty, string start = "2020-01-01T10:00:00", string? koniecWersji = null) =>
        PlikiGml.Obiekt("EGB_DzialkaEwidencyjna", id, lok, $"""
        <egb:idDzialki>146501_8.0001.{nr}</egb:idDzialki>
        <egb:geometria><gml:Polygon gml:id="g{id}"><gml:exterior><gml:LinearRing><gml:posList>{X0} {y0} {X0} {y0 + 50} {X0 + 50} {y0 + 50} {X0 + 50} {y0} {X0} {y0}</gml:posList></gml:LinearRing></gml:exterior></gml:Polygon></egb:geometria>
        <egb:poleEwidencyjne>{pole}</egb:poleEwidencyjne><egb:dokladnoscReprezentacjiPola>1</egb:dokladnoscReprezentacjiPola>
        {string.Concat(punkty.Select(p => $"""<egb:punktGranicyDzialki xlink:href="#{p}"/>"""))}
        """, start, koniecWersji);

    /// <summary>Działka 1 zmieniona w pracy (nowa wersja pola), działka 2 nowa na nowych punktach 5 i 6;
    /// <paramref name="bezP6"/> — działka 2 nie wskazuje punktu 6.</summary>
    private static WczytanaBaza Egib(bool bezP6 = false)
    {
        // P5, P6 and parcel 2 get local ids starting with MennicaWersji.Prefiks, while P1–P4 and
        // parcel 1 use plain ids. The point list test expects exactly those two points to be
        // counted as projected and the other four as unchanged.
        const string nowy = MennicaWersji.Prefiks + "0000-4000-8000-00000000000";
        // Both versions of parcel 1 share this boundary, so they differ only in area, 0.2600
        // versus 0.2500, which the change list reports as poleEwidencyjne.
        string[] d1 = ["P1", "P2", "P3", "P4"];
        return CzytnikGml.WczytajZTekstu(PlikiGml.Plik(
            Pkt("P1", "p-1", X0, Y0), Pkt("P2", "p-2", X0, Y0 + 50), Pkt("P3", "p-3", X0 + 50, Y0 + 50), Pkt("P4", "p-4", X0 + 50, Y0),
            Pkt("P5", nowy + "5", X0, Y0 + 100), Pkt("P6", nowy + "6", X0 + 50, Y0 + 100),
            Dz("D1a", "d-1", "1", Y0, "0.2600", d1, koniecWersji: "2024-01-01T10:00:00"),
            Dz("D1", "d-1", "1", Y0, "0.2500", d1, start: "2024-01-01T10:00:00"),
            Dz("D2", nowy + "2", "2", Y0 + 50, "0.2500", bezP6 ? ["P2", "P5", "P3"] : ["P2", "P5", "P6", "P3"])), null, "egib.gml", false);
    }

    /// <summary>
    /// Reads a non-public instance field declared on MainWindow itself. A wrong name fails on the
    /// null-forgiving dereference and a wrong T fails the cast, so a renamed field breaks the tests
    /// at once.
    /// </summary>
    private static T Pole<T>(object o, string nazwa) => (T)typeof(MainWindow).GetField(nazwa, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    /// <summary>
    /// Invokes a non-public MainWindow method by name and returns its result, which for async
    /// methods is the Task the caller casts and awaits. Exceptions thrown inside arrive wrapped in
    /// TargetInvocationException.
    /// </summary>
    private static object? Wolaj(object o, string nazwa, params object[] a) =>
        typeof(MainWindow).GetMethod(nazwa, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(o, a);

    private static MainWindow Glowne(params WczytanaBaza[] bazy)
    {
        var okno = new MainWindow();
        // Nulls the Opened event's backing field on each base type that has one, before Show
        // raises Opened, so no handler attached by the constructor runs. The null-conditional
        // skips types without such a field.
        foreach (var t in new[] { typeof(Window), typeof(WindowBase), typeof(TopLevel) })   // bez pliku startowego i kopii odzyskiwania
            t.GetField("Opened", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(okno, null);
        okno.Show();
        var obszar = Pole<ObszarRoboczy>(okno, "_obszar");
        obszar.NumerPracy = "GKN.6640.7.2026";
        foreach (var wb in bazy) obszar.Dodaj(wb);
        return okno;
    }

    /// <summary>Ostatnie okno podrzędne okna głównego (dialog albo okno wyniku).</summary>
    private static Window Podrzedne(Window glowne)
    {
        // Runs pending dispatcher jobs first so that a dialog opened asynchronously is already in
        // OwnedWindows. The [^1] index throws when there is no owned window.
        Dispatcher.UIThread.RunJobs();
        return glowne.OwnedWindows[^1];
    }

    /// <summary>
    /// Picks the first button in logical-tree order whose content is a string starting with napis,
    /// so a prefix also matches a longer caption. Buttons with non-string content count as empty
    /// text, and First throws when nothing matches. Raising ClickEvent runs the click handlers
    /// without pointer input.
    /// </summary>
    private static void Kliknij(Window w, string napis) =>
        w.GetLogicalDescendants().OfType<Button>().First(b => (b.Content as string ?? "").StartsWith(napis))
         .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static List<string> TekstZalacznika(MainWindow okno, string nazwa)
    {
        // Exactly one captured attachment must have a key ending in nazwa; Single throws on none
        // and on two.
        var (_, bajty) = Pole<Dictionary<string, byte[]>>(okno, "_przejeteZalaczniki").Single(z => z.Key.EndsWith(nazwa));
        // Text runs of all pages are flattened in page order and trimmed, so assertions can walk
        // table cells as consecutive items.
        return new WydrukTesty.Pdf(bajty).Strony.SelectMany(s => s.Teksty).Select(t => t.Trim()).ToList();
    }

    [AvaloniaFact]
    public async Task WykazPunktowGranicznychDolaczonyDoOperatu()
    {
        var okno = Glowne(Egib());
        // The dialog keeps this task pending until it is answered, so the click must come before
        // the await.
        var zadanie = (Task<bool>)Wolaj(okno, "WykazPunktowGranicznychZDanych", true)!;
        Kliknij(Podrzedne(okno), "Utwórz wykaz");

        Assert.True(await zadanie);
        var t = TekstZalacznika(okno, "wykaz-wspolrzednych-punktow-granicznych.pdf");
        Assert.Contains("WYKAZ WSPÓŁRZĘDNYCH PUNKTÓW GRANICZNYCH", t);
        // Skips to the projected-points heading, then to the first row number, and takes four
        // cells: number, identifier and the two coordinates of P5 at (X0, Y0 + 100), printed with
        // two decimals.
        Assert.Equal(["1.", "146501_8.0001.P5", "5790000.00", "7500100.00"], t.SkipWhile(x => x != "1. Punkty projektowane").Skip(1).SkipWhile(x => x != "1.").Take(4));
        Assert.Contains("projektowanych 2, zmodyfikowanych 0, niezmienionych 4", Pole<TextBlock>(okno, "_status").Text);
    }

    [AvaloniaFact]
    public async Task WykazSzczegolowIZmianEwidencyjnychDolaczoneDoOperatu()
    {
        var okno = Glowne(Egib());

        // These two lists open no dialog, so their tasks are awaited directly.
        Assert.True(await (Task<bool>)Wolaj(okno, "WykazSzczegolowZDanych", true)!);
        Assert.True(await (Task<bool>)Wolaj(okno, "WykazZmianEwidencyjnych", true)!);

        var szczegoly = TekstZalacznika(okno, "wykaz-wspolrzednych-szczegolow.pdf");
        Assert.Equal(["146501_8.0001.P5", "5790000.00", "7500100.00"], szczegoly.SkipWhile(x => x != "146501_8.0001.P5").Take(3));   // nowy punkt z numerem
        Assert.Equal(4, szczegoly.Count(x => x == "działka ewidencyjna"));
        var zmiany = TekstZalacznika(okno, "wykaz-zmian-danych-ewidencyjnych.pdf");
        // Row 1 is the new parcel 2; row 2 is parcel 1 with its new area and the name of the
        // changed attribute.
        Assert.Equal(["146501_8.0001.2", "nowa"], zmiany.SkipWhile(x => x != "1.").Skip(1).Take(2));
        Assert.Equal(["146501_8.0001.1", "zmieniona", "0.2500", "poleEwidencyjne"], zmiany.SkipWhile(x => x != "2.").Skip(1).Take(4));
    }

    [AvaloniaFact]
    public void WypisDzialkiDolaczonyDoProjektu()
    {
        // A JRG2 reference is spliced into the single parcel before its idDzialki. A registration
        // unit, an institution and a 1/1 ownership share linking the two are added, so the extract
        // can resolve an owner name.
        var wb = CzytnikGml.WczytajZTekstu(PlikiGml.Plik(
            PlikiGml.Dzialka("146501_8.0001.7", "D7", X0, Y0, 20).Replace("<egb:idDzialki>", """<egb:JRG2 xlink:href="#JRG1"/><egb:idDzialki>"""), """
            <gml:featureMember><egb:EGB_JednostkaRejestrowaGruntow gml:id="JRG1"><egb:idJednostkiRejestrowej>146501_8.0001.G1</egb:idJednostkiRejestrowej></egb:EGB_JednostkaRejestrowaGruntow></gml:featureMember>
            <gml:featureMember><egb:EGB_Instytucja gml:id="I1"><egb:nazwaPelna>Gmina Testowo</egb:nazwaPelna></egb:EGB_Instytucja></gml:featureMember>
            <gml:featureMember><egb:EGB_UdzialWeWlasnosci gml:id="U1"><egb:licznikUlamkaOkreslajacegoWartoscUdzialu>1</egb:licznikUlamkaOkreslajacegoWartoscUdzialu><egb:mianownikUlamkaOkreslajacegoWartoscUdzialu>1</egb:mianownikUlamkaOkreslajacegoWartoscUdzialu>
              <egb:przedmiotUdzialuWlasnosci><egb:EGB_JednostkaRejestrowa><egb:JRG xlink:href="#JRG1"/></egb:EGB_JednostkaRejestrowa></egb:przedmiotUdzialuWlasnosci>
              <egb:podmiotUdzialuWlasnosci><egb:EGB_Podmiot><egb:instytucja1 xlink:href="#I1"/></egb:EGB_Podmiot></egb:podmiotUdzialuWlasnosci></egb:EGB_UdzialWeWlasnosci></gml:featureMember>
            """), null, "egib.gml", false);
        var okno = Glowne(wb);
        // The private _projektAktywny flag is forced on, after which MaWypis is expected to report
        // an extract as available.
        typeof(MainWindow).GetField("_projektAktywny", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(okno, true);
        Assert.True((bool)Wolaj(okno, "MaWypis")!);

        Wolaj(okno, "PokazWypis", wb.Graf.Znajdz("D7")!);
        Kliknij(Podrzedne(okno), "Dołącz");
        // The dispatcher runs once more after the click so the attachment is stored before it is
        // read.
        Dispatcher.UIThread.RunJobs();

        var t = TekstZalacznika(okno, "wypis-7.pdf");
        Assert.Contains("Gmina Testowo", t);
        Assert.Contains("Pozycji: 1.   Działek: 1.   Udziałów: 1.", t);
    }

    [AvaloniaFact]
    public void KompleksoweSprawdzenieUzupelniaPunktyJednymKrokiemCofania()
    {
        // Parcel 2 omits P6, a corner of its square, so the full check has something to complete.
        var okno = Glowne(Egib(bezP6: true));
        var obszar = Pole<ObszarRoboczy>(okno, "_obszar");
        // Reads parcel 2's references afresh from the workspace on every call, so it sees the
        // state after completion and again after undo.
        string[] Punkty() => obszar.Wczytana(Baza.EGiB)!.Graf.Znajdz("D2")!.Referencje.Select(r => r.CelGmlId).ToArray();

        Wolaj(okno, "PelnaKontrola", Baza.EGiB, true);
        var kontrola = Assert.IsType<OknoKontroli>(Podrzedne(okno));
        // Completion appends P6 after the existing references rather than between P5 and P3, as
        // the next assertion expects.
        Kliknij(kontrola, "Uzupełnij");

        Assert.Equal(["P2", "P5", "P3", "P6"], Punkty());
        Assert.IsType<OknoKomunikat>(Podrzedne(okno));   // ponowna kontrola: bez usterek
        // A single Cofnij restores the three-point list, so the completion must be recorded as one
        // undo step.
        Assert.True(obszar.MoznaCofnac);
        obszar.Cofnij();
        Assert.Equal(["P2", "P5", "P3"], Punkty());
    }

    [AvaloniaTheory]
    [InlineData(Baza.GESUT)]
    [InlineData(Baza.BDOT)]
    public async Task KontrolaRzednychWzgledemNmtZZaslepkiKafli(Baza baza)
    {
        // Binding to port 0 lets the system pick a free port, which is read and then released so
        // HttpListener can claim it.
        var wolny = new TcpListener(IPAddress.Loopback, 0);
        wolny.Start();
        var port = ((IPEndPoint)wolny.LocalEndpoint).Port;
        wolny.Stop();
        using var serwer = new HttpListener();
        serwer.Prefixes.Add($"http://127.0.0.1:{port}/");
        serwer.Start();
        // The NMT stub answers each request by its URL path. This loop is not awaited and stops
        // once the listener is disposed at the end of the test.
        _ = Task.Run(async () =>
        {
            while (serwer.IsListening)
            {
                var ctx = await serwer.GetContextAsync();
                DalviBex.Zaslepki.Nmt.Obsluz(ctx, ctx.Request.Url!.AbsolutePath);
            }
        });
        // Converts the test point (X0 + 300, Y0) from EPSG 2178 to WGS84 to find its tile at the
        // highest zoom.
        var (lat, lon) = TransformacjaPL.DoWgs84Epsg(new(X0 + 300, Y0), 2178);
        var (kx, ky) = TerenNmt.KafelXY(lat, lon, TerenNmt.ZoomMax);
        Directory.CreateDirectory(TerenNmt.KatalogPamieci);
        // Removing the cached tile forces the check to fetch it from the local server instead of
        // reusing a file from an earlier run.
        File.Delete(Path.Combine(TerenNmt.KatalogPamieci, $"{TerenNmt.ZoomMax}_{(int)kx}_{(int)ky}.png"));
        var teren = DalviBex.Zaslepki.Nmt.Wysokosc(lon, lat);
        // Formats terrain height plus dh with two decimals and a dot separator in any culture: for
        // terrain 123.456, H(1) gives "124.46" and H(-1) gives "122.46".
        string H(double dh) => (teren + dh).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        // BDOT gets one elevation point 1 above terrain. GESUT gets a 3D gas line whose first
        // vertex is 1 above terrain and whose second, one unit further along Y, is 1 below.
        var wb = CzytnikGml.WczytajZTekstu(baza == Baza.BDOT
            ? PlikiGml.Plik($"""
              <gml:featureMember><bdz:OT_Rzedna xmlns:bdz="urn:gugik:specyfikacje:gmlas:bazaDanychObiektowTopograficznych500:1.0" gml:id="T1"><bdz:geometria><gml:Point gml:id="gT1"><gml:pos>{X0 + 300} {Y0}</gml:pos></gml:Point></bdz:geometria>
                <bdz:rzedna>{H(1)}</bdz:rzedna><bdz:rodzajRzednej>n</bdz:rodzajRzednej></bdz:OT_Rzedna></gml:featureMember>
              """)
            : PlikiGml.Plik(PlikiGml.Obiekt("GES_PrzewodGazowy", "T1", "g-1", $"""
                <ges:geometria><gml:LineString gml:id="gT1" srsDimension="3"><gml:posList>{X0 + 300} {Y0} {H(1)} {X0 + 300} {Y0 + 1} {H(-1)}</gml:posList></gml:LineString></ges:geometria><ges:przebieg>p</ges:przebieg>
                """)), null, baza + ".gml", false);
        var okno = Glowne(wb);
        var dawny = TerenNmt.Adres;
        // Doubled braces keep the {z}/{x}/{y} placeholders literal. The static address is restored
        // in finally even if the check throws.
        TerenNmt.Adres = $"http://127.0.0.1:{port}/nmt/{{z}}/{{x}}/{{y}}.png";
        try
        {
            var zadanie = (Task)Wolaj(okno, "KontrolaRzednych", baza)!;
            Kliknij(Podrzedne(okno), "Sprawdź");
            await zadanie;
        }
        finally { TerenNmt.Adres = dawny; }

        var kontrola = Assert.IsType<OknoKontroli>(Podrzedne(okno));
        // Exactly one issue is expected in the first ListBox of the result window.
        var u = Assert.Single(kontrola.GetLogicalDescendants().OfType<ListBox>().First().ItemsSource!.Cast<Usterka>());
        Assert.Equal("T1", u.GmlId);
        Assert.Contains(baza == Baza.BDOT ? "wyżej niż teren" : "NAD terenem", u.Komunikat);
        // Elevations are counted one per BDOT point and one per line vertex, hence 1 versus 2.
        Assert.StartsWith($"Sprawdzono rzędnych: {(baza == Baza.BDOT ? 1 : 2)}, uwag: 1.", Pole<TextBlock>(okno, "_status").Text);
    }
}
