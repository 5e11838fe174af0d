/*
 * Covers program start-up and help. Uruchom calls the UI program's Main through reflection with
 * command-line arguments, and several tests check files that Main writes to the current directory.
 * Zaslepka starts the services stub in this process once, on a free port. It points uwagi.txt and
 * wydania.txt in the program's service configuration at the stub and waits until it answers; tests
 * that need the stub read Zaslepka.Value first. Window tests show a window and inspect its logical
 * tree or private fields.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using DalviBex.Rdzen;
using DalviBex.Ui;

namespace DalviBex.Tests;

/// <summary>Start programu i polecenia wydawcy (A1–A5), pomoc i wsparcie (N1–N5) — usługi przez zaślepkę na tym komputerze.</summary>
public class StartIPomocTesty
{
    private static readonly Type Program = typeof(MainWindow).Assembly.GetType("DalviBex.Ui.Program")!;

    /// <summary>
    /// The cast passes the whole string array as a single argument, the args that Main receives.
    /// </summary>
    private static void Uruchom(params string[] args) => Program.Wywolaj("Main", (object)args);

    /// <summary>Zaślepka usług w tym procesie z danymi repozytorium (stubs/dane — jej folder danych jest jeden na proces,
    /// czytają go też testy WFS); uwagi.txt i wydania.txt programu wskazują na nią. Zwraca folder odebranych uwag.</summary>
    private static readonly Lazy<string> Zaslepka = new(() =>
    {
        // Port 0 yields a free port, which is released for the stub to bind.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        // Goes five levels up from the test output folder to the repository's stubs/dane.
        var dane = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "dane");
        var odebrane = Directory.CreateTempSubdirectory("zaslepka").FullName;
        // The stub runs in the background and is never awaited.
        _ = Task.Run(() => DalviBex.Zaslepki.Program.Main(["--port", port.ToString(), "--dane", dane, "--odebrane", odebrane]));
        var uslugi = Path.Combine(AppContext.BaseDirectory, "Konfiguracja", "Uslugi");
        Directory.CreateDirectory(uslugi);
        File.WriteAllText(Path.Combine(uslugi, "uwagi.txt"), $"http://127.0.0.1:{port}/uwagi\n");
        File.WriteAllText(Path.Combine(uslugi, "wydania.txt"), $"http://127.0.0.1:{port}/wydania/pobierz.php\n");
        using var http = new HttpClient();
        // Polls the version endpoint up to 100 times at 100 ms intervals and stops at the first
        // answer. If none comes, the folder is returned anyway.
        for (int i = 0; i < 100; i++)
            try { http.GetStringAsync($"http://127.0.0.1:{port}/wydania/pobierz.php?p=wersja").Wait(); break; }
            catch { Thread.Sleep(100); }
        return odebrane;
    });

    /// <summary>
    /// Text of every TextBlock in the logical tree, with null text read as an empty string.
    /// </summary>
    private static IEnumerable<string> Napisy(Control c) => c.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "");

    [AvaloniaFact]
    public async Task PlikGmlZLiniiPolecenPokazanyWPodgladzie()
    {
        // The static start file is set before the window is created, and the window is expected to
        // load it in preview.
        Program.GetProperty("PlikStartowy")!.SetValue(null, Okna.PlikGml());
        var okno = new MainWindow();
        okno.Show();
        await Okna.Az(() => okno.Pole<ObszarRoboczy>("_obszar").LiczbaBaz == 1);
        Assert.True(okno.Pole<bool>("_tylkoPodglad"));
        Assert.Equal("Podgląd (tylko odczyt): egib.gml", okno.Stan());
        Assert.False(okno.Pole<ProgressBar>("_postep").IsIndeterminate);   // po wczytaniu pasek nie kręci pętli odrysu
        Assert.NotNull(okno.FindControl<Menu>("MenuGlowne"));
    }

    [Fact]
    public void PierwszyStartBezKataloguConfigZakladaKatalogUstawien()
    {
        // Only the parent folder is created; .config itself is absent, as on a first start, and
        // Folder must still resolve beneath it.
        var config = Path.Combine(Directory.CreateTempSubdirectory("dom").FullName, ".config");
        var byl = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        // The previous value is restored in finally so later tests see the usual settings folder.
        try { Assert.Equal(Path.Combine(config, "DalviBex"), Ustawienia.Folder); }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", byl); }
    }

    [AvaloniaFact]
    public void ZnakiUmowneIPochodzenieDanychWOknieKomunikatu()
    {
        var s = EdycjaGmlOknoTesty.Projekt(EdycjaGmlOknoTesty.Egib);
        // Adds a working layer with a source description and register to check how the origin
        // dialog formats it.
        s.Obszar.Robocza.Warstwy.Add(new WarstwaRobocza { Nazwa = "Osnowa", Rejestr = "BDSOG", Zrodlo = new ZrodloDanych { Opis = "WFS: Osnowa", Data = "2026-01-02" } });
        // Reads the single TextBox of the newest owned window.
        string Okno() => s.Okno.OwnedWindows.Last().GetLogicalDescendants().OfType<TextBox>().Single().Text ?? "";
        s.Menu("OnPochodzenie");
        Assert.Equal("EGiB: egib.gml\nOsnowa: Wlasne — WFS: Osnowa (2026-01-02), rejestr BDSOG", Okno());
        s.Menu("OnZnakiUmowne");
        Assert.Contains("Drzewo: OK", Okno());
    }

    [Fact]
    public void PrzelacznikDebugWlaczaDziennikDiagnostyczny()
    {
        Uruchom("debug", "wystaw");
        Assert.True(Dziennik.Debug);
    }

    [Fact]
    public void TrybRoboczyZArgumentu()
    {
        Uruchom("--dev", "wystaw");
        Assert.True(TrybyRobocze.Wlaczony("dev"));
    }

    [Fact]
    public void KluczeWydawcyToParaKluczyEcdsa()
    {
        Uruchom("klucze");
        var wiersze = File.ReadAllLines("dalvibex-klucze.txt");
        using var ec = ECDsa.Create();
        ec.ImportPkcs8PrivateKey(Convert.FromBase64String(wiersze[1]), out _);
        Assert.Equal(wiersze[4], Convert.ToBase64String(ec.ExportSubjectPublicKeyInfo()));
    }

    [Fact]
    public void WystawionaRejestracjaPodpisanaAleProgramBezKluczaJejNiePrzyjmuje()
    {
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var kat = Directory.CreateTempSubdirectory("reg").FullName;
        var reg = Path.Combine(kat, "firma.reg");
        // Arguments are number, company, support date, base64 PKCS#8 private key and output path.
        Uruchom("wystaw", "2026-000777", "Geo Żółw", "2027-12-31", Convert.ToBase64String(ec.ExportPkcs8PrivateKey()), reg);

        // Splitting only on the first '=' keeps base64 padding inside the signature value.
        var pola = File.ReadAllLines(reg).Select(w => w.Split('=', 2)).ToDictionary(p => p[0], p => p[1]);
        Assert.Equal(("2026-000777", "Geo Żółw", "2027-12-31"), (pola["numer"], pola["firma"], pola["wsparcie"]));
        // The signature covers the three fields as UTF-8 "name=value" lines, in this order and
        // each ending in \n, hashed with SHA-256.
        Assert.True(ec.VerifyData(Encoding.UTF8.GetBytes("numer=2026-000777\nfirma=Geo Żółw\nwsparcie=2027-12-31\n"),
            Convert.FromBase64String(pola["podpis"]), HashAlgorithmName.SHA256));

        // Installs the registration into a fresh folder under the settings Rejestracje directory.
        // It was signed with a key the test just generated, and the program is expected to refuse
        // it and stay unregistered; finally removes the folder.
        var zainstalowana = Path.Combine(KatalogiAplikacji.Ustawienia, "Rejestracje", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(zainstalowana);
        try
        {
            File.Copy(reg, Path.Combine(zainstalowana, "dalvibex.reg"));
            Assert.False(Rejestracja.Przelacz("2026-000777"));
            Assert.Equal("wersja niezarejestrowana", Rejestracja.Opis);
        }
        finally { Directory.Delete(zainstalowana, true); }

        // Month 13 and day 45 make the date invalid, and the error goes to dalvibex-wystaw.txt.
        Uruchom("wystaw", "1", "X", "2027-13-45", "klucz");
        Assert.StartsWith("Zła data wsparcia", File.ReadAllText("dalvibex-wystaw.txt"));
    }

    [AvaloniaFact]
    public async Task PomocF1PodajeStronyZKataloguProgramu()
    {
        var serwer = SerwerPomocyTesty.Adres(Path.Combine(AppContext.BaseDirectory, "Pomoc"), "index.html");   // nie na wątku UI testu
        var okno = new MainWindow();
        okno.Show();
        okno.Klik("OnPomoc");
        var adres = okno.Stan()["Pomoc: ".Length..];   // przeglądarki tu nie ma — adres zostaje na pasku stanu
        Assert.Equal(serwer, adres);
        Assert.Contains("DalviBex — pomoc", await new HttpClient().GetStringAsync(adres));
    }

    [AvaloniaFact]
    public void OProgramieZWersjaUzytkownikiemLogoILicencjami()
    {
        var okno = new OknoOProgramie();
        okno.Show();
        Assert.Contains("ver. " + OknoOProgramie.NumerWydania(), Napisy(okno));
        Assert.Contains("Użytkownik: wersja niezarejestrowana", Napisy(okno));
        Assert.Contains(okno.GetLogicalDescendants().OfType<Image>(), i => i.Source != null);
        var licencje = new OknoLicencje();
        licencje.Show();
        Assert.Contains("Avalonia", Napisy(licencje));
        Assert.Contains("SkiaSharp, HarfBuzzSharp", Napisy(licencje));
    }

    [AvaloniaFact]
    public async Task UwagaWyslanaDoZaslepkiZTrescia()
    {
        var odebrane = Zaslepka.Value;
        var okno = new OknoUwaga();
        okno.Show();
        // A new Guid makes the text unique, so only this run's uwaga.txt can match.
        okno.Pole<TextBox>("_tresc").Text = "Wydruk nie wychodzi — test vLMN " + Guid.NewGuid();
        // Sending is not awaited; instead the test polls every subfolder of the stub's received
        // folder for a uwaga.txt containing the text.
        _ = okno.Wywolaj("Wyslij");
        await Okna.Az(() => Directory.Exists(odebrane) && Directory.EnumerateFiles(odebrane, "uwaga.txt", SearchOption.AllDirectories)
            .Any(p => File.ReadAllText(p).Contains(okno.Pole<TextBox>("_tresc").Text!)));
    }

    [AvaloniaFact]
    public void DziennikPokazujeOstatnieWpisy()
    {
        Dziennik.Zapisz("znacznik dziennika vLMN");
        var okno = new OknoDziennik();
        okno.Show();
        Assert.Contains("znacznik dziennika vLMN", okno.Pole<TextBox>("_tekst").Text);
    }

    [AvaloniaFact]
    public async Task NowszeWydanieZZaslepkiZapalaKropke()
    {
        // Starts the stub and writes the service files before any version check runs.
        _ = Zaslepka.Value;
        // Asked with version 99.0, the check is expected to report the newest release.
        Assert.Equal(SprawdzenieWydania.Stan.Najnowsze, (await SprawdzenieWydania.SprawdzTeraz("99.0")).Stan);
        var okno = new MainWindow();
        okno.Show();
        // After this call the window is expected to report a newer release on the status bar and
        // show the dot.
        okno.Wywolaj("SprawdzWydanie", false);
        await Okna.Az(() => okno.Stan().StartsWith("Jest nowsze wydanie programu: 1."));
        Assert.True(okno.FindControl<Avalonia.Controls.Shapes.Ellipse>("KropkaWydania")!.IsVisible);
    }
}
