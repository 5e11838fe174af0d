/*
 * Tests of the .sgp project file. They save a working area with a GML base, a layer, an attachment
 * and a print composition, read it back and apply it to a new area. Other tests cover unreadable
 * compositions kept for saving, attachments carried into a save-as, damaged or foreign archives,
 * composition templates and the open-marker file. Zapisany writes each project into a per-test
 * temporary directory that Dispose deletes, and because compositions are a global list, tests
 * clear it after use. Two further classes check the supplied package profiles and whether an
 * extent lies in the county.
 */
using System.IO.Compression;
using DalviBex.Rdzen;

namespace DalviBex.Tests;

/// <summary>Projekt .sgp: zapis i odczyt całej pracy, szablony kompozycji z innego projektu, znacznik otwarcia.</summary>
public class ProjektTesty : IDisposable
{
    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own directory.
    /// </summary>
    private readonly string _kat = Directory.CreateTempSubdirectory("sgp").FullName;

    public void Dispose() => Directory.Delete(_kat, true);

    private string Zapisany(string nazwa, string? zrodlo = null, Dictionary<string, byte[]>? przejete = null,
        HashSet<string>? usuniete = null)
    {
        var obszar = new ObszarRoboczy { NumerPracy = "GKN.6640.1.2024" };
        obszar.Dodaj(CzytnikGml.WczytajZTekstu(PlikiGml.Egib, null, "egib.gml", false));
        obszar.Robocza.Warstwy.Add(new WarstwaRobocza
        {
            Nazwa = "Pomiar",
            Featury = [new WorkFeature { Rodzaj = RodzajFeatury.Punkt, Numer = "101", Pierscienie = [[new Wspolrzedna(10, 20)]] }],
        });
        // The composition list is global; it is set only for this save and cleared afterwards, so
        // what a later read shows comes from the file.
        KompozycjeProjektu.Ustaw([new KompozycjaWydruku { Nazwa = "Mapa do celów projektowych" }]);
        var sciezka = Path.Combine(_kat, nazwa);
        // Saves extent 1,2,3,4, an optional source project for save-as, and the attachments to add
        // with their role. By default that is one 8-byte PDF header under Materialy; the call also
        // passes the attachments to drop and operat options with profile number W-1.
        Projekt.Zapisz(obszar, sciezka, new Projekt.Zakres(1, 2, 3, 4), zrodlo,
            przejete ?? new() { ["Materialy/zgloszenie.pdf"] = "%PDF-1.4"u8.ToArray() },
            new Dictionary<string, Projekt.OpisZalacznika> { ["Materialy/zgloszenie.pdf"] = new() { Rola = "zgloszenie" } },
            null, true, usuniete ?? [], new OpcjeOperatu { ProfilNumer = "W-1" }, null);
        KompozycjeProjektu.Wyczysc();
        return sciezka;
    }

    [Fact]
    public void Projekt_z_baza_warstwa_zalacznikiem_i_kompozycja_wraca_po_odczycie()
    {
        var sciezka = Zapisany("praca.sgp");

        // Odczytaj returns the description and the GML bases; the caller reloads each base into an
        // area before Zastosuj restores the work number, layers, extent and compositions.
        var (opis, bazy) = Projekt.Odczytaj(sciezka);
        var (nazwa, gml) = Assert.Single(bazy);
        Assert.Equal("egib.gml", nazwa);
        var obszar = new ObszarRoboczy();
        obszar.Dodaj(CzytnikGml.WczytajZTekstu(gml, null, nazwa, false));
        var stan = Projekt.Zastosuj(opis, obszar, sciezka);

        Assert.NotNull(obszar.Wczytana(Baza.EGiB)!.Graf.Znajdz("P1"));
        Assert.Equal("GKN.6640.1.2024", obszar.NumerPracy);
        var f = Assert.Single(Assert.Single(obszar.Robocza.Warstwy, w => w.Nazwa == "Pomiar").Featury);
        Assert.Equal(("101", 20.0), (f.Numer, f.Pierscienie[0][0].Y));
        Assert.Equal(new Projekt.Zakres(1, 2, 3, 4), stan.Zakres);
        Assert.True(stan.ZakresUzgodniony);
        Assert.Equal("W-1", Projekt.PoleMetadanych(sciezka, "profilNumer"));
        Assert.Equal("W-1", Projekt.OperatZProjektu(sciezka)!.ProfilNumer);
        Assert.Equal("Mapa do celów projektowych", Assert.Single(KompozycjeProjektu.Lista).Nazwa);
        var (wpis, o) = Assert.Single(Projekt.OdczytajZalaczniki(sciezka));
        // The size is the 8 bytes of %PDF-1.4.
        Assert.Equal(("Materialy/zgloszenie.pdf", "zgloszenie", 8L), (wpis, o.Rola, o.Rozmiar));
        Assert.Equal("%PDF-1.4"u8.ToArray(), Projekt.OdczytajZalacznik(sciezka, wpis));
        KompozycjeProjektu.Wyczysc();
    }

    [Fact]
    public void Nieczytelne_kompozycje_z_projektu_wracaja_przy_zapisie()
    {
        // A composition with an unknown element kind cannot be read, so the list stays empty, yet
        // its raw JSON is kept and returned unchanged for saving.
        var zapis = System.Text.Json.JsonDocument.Parse("""[{"nazwa":"A","elementy":[{"rodzaj":"nieznany"}]}]""").RootElement;
        KompozycjeProjektu.Wczytaj(zapis);
        Assert.Empty(KompozycjeProjektu.Lista);
        Assert.Equal(zapis.GetRawText(), KompozycjeProjektu.DoZapisu()?.GetRawText());
        KompozycjeProjektu.Wyczysc();
    }

    [Fact]
    public void Zapis_jako_przenosi_zalaczniki_ze_zrodla_poza_usunietymi()
    {
        var pierwszy = Zapisany("a.sgp");
        // A save-as from a.sgp carries its attachment over with its role and adds one new
        // attachment.
        var drugi = Zapisany("b.sgp", pierwszy, new() { ["Operat/szkic.pdf"] = [1, 2] });
        Assert.Equal(["Materialy/zgloszenie.pdf", "Operat/szkic.pdf"], Projekt.OdczytajZalaczniki(drugi).Select(z => z.Nazwa).Order());
        Assert.Equal("zgloszenie", Projekt.OdczytajZalaczniki(drugi).First(z => z.Nazwa.StartsWith("Mat")).Opis.Rola);

        // An attachment named as removed is dropped from the copy, and the rest comes over.
        var trzeci = Zapisany("c.sgp", drugi, new(), ["Materialy/zgloszenie.pdf"]);
        Assert.Equal(["Operat/szkic.pdf"], Projekt.OdczytajZalaczniki(trzeci).Select(z => z.Nazwa));
    }

    [Fact]
    public void Uszkodzony_albo_obcy_plik_jest_odrzucony_z_komunikatem()
    {
        var zly = Path.Combine(_kat, "zly.sgp");
        // Text that is not a ZIP is reported as damaged; a ZIP without project content is reported
        // as foreign, and templates refuse it too.
        File.WriteAllText(zly, "to nie zip");
        Assert.Contains("uszkodzony", Assert.Throws<InvalidDataException>(() => Projekt.Odczytaj(zly)).Message);

        var obcy = Path.Combine(_kat, "obcy.sgp");
        using (var z = ZipFile.Open(obcy, ZipArchiveMode.Create)) z.CreateEntry("cokolwiek.txt");
        Assert.Contains("nie jest projekt DalviBex", Assert.Throws<InvalidDataException>(() => Projekt.Odczytaj(obcy)).Message);
        Assert.Throws<InvalidDataException>(() => SzablonyKompozycji.Wczytaj(obcy));
    }

    [Fact]
    public void Szablon_kompozycji_z_innego_projektu_i_z_pliku_sgkomp()
    {
        var sciezka = Zapisany("wzor.sgp");
        // Templates come either from a project's saved compositions or from a standalone template
        // file written by DoPliku.
        Assert.Equal("Mapa do celów projektowych", Assert.Single(SzablonyKompozycji.Wczytaj(sciezka)).Nazwa);

        var szablon = Path.Combine(_kat, "wzor" + SzablonyKompozycji.Rozszerzenie);
        File.WriteAllText(szablon, SzablonyKompozycji.DoPliku([new KompozycjaWydruku { Nazwa = "A4" }]));
        Assert.Equal("A4", Assert.Single(SzablonyKompozycji.Wczytaj(szablon)).Nazwa);
    }

    [Fact]
    public void Znacznik_otwarcia_zakladany_i_zdejmowany_tylko_przez_wlasny_proces()
    {
        var sciezka = Path.Combine(_kat, "otwarty.sgp");
        Assert.False(ZnacznikOtwarcia.Nasz(sciezka));
        // The marker file sits at a path derived from the project path; Kto gives null for this
        // process's own marker.
        Assert.True(ZnacznikOtwarcia.Zaloz(sciezka));
        Assert.True(ZnacznikOtwarcia.Nasz(sciezka));
        Assert.Null(ZnacznikOtwarcia.Kto(sciezka));
        ZnacznikOtwarcia.Zdejmij(sciezka);
        Assert.False(File.Exists(ZnacznikOtwarcia.Sciezka(sciezka)));

        // A marker from another process is described by user, computer and time, and Zdejmij
        // leaves it in place because it does not belong to this process.
        File.WriteAllText(ZnacznikOtwarcia.Sciezka(sciezka), "INNY-KOMPUTER|jan|1|2024-05-01 08:00");
        Assert.Equal("jan na komputerze INNY-KOMPUTER (od 2024-05-01 08:00)", ZnacznikOtwarcia.Kto(sciezka));
        ZnacznikOtwarcia.Zdejmij(sciezka);
        Assert.True(File.Exists(ZnacznikOtwarcia.Sciezka(sciezka)));
    }
}

/// <summary>Paczka ZIP z ośrodka: profil z dostarczonego profiles.json rozpoznaje paczkę i nadaje role dokumentom.</summary>
public class ProfilePaczekTesty
{
    [Fact]
    public void Dostarczony_profil_rozpoznaje_paczke_i_nadaje_role()
    {
        // Loads the profiles file placed next to the test binaries. Roles match paths with or
        // without the package folder, a GML entry gets no role, and bare GML names match no
        // profile.
        ProfilePaczek.Wczytaj(Path.Combine(AppContext.BaseDirectory, "Konfiguracja", "profiles.json"));
        var profil = ProfilePaczek.Rozpoznaj(["P.1465.2024.12/egib.gml", "P.1465.2024.12/Materiały/Zgłoszenie pracy.pdf"]);
        Assert.NotNull(profil);
        Assert.Equal("zgloszenie-pracy", profil.Rola("P.1465.2024.12/Materiały/Zgłoszenie pracy.pdf"));
        Assert.Equal("wykaz-materialow", profil.Rola("Materialy/Wykaz materiałów.pdf"));
        Assert.Equal("material-zasobu", profil.Rola("Materialy/szkic 12.tif"));
        Assert.Null(profil.Rola("Materialy/dane.gml"));
        Assert.Null(ProfilePaczek.Rozpoznaj(["egib.gml", "gesut.gml"]));
    }
}

/// <summary>Zakres projektu względem granicy powiatu: przyjęty, gdy choć część leży w powiecie.</summary>
public class ZakresWPowiecieTesty
{
    /// <summary>
    /// County outline: a 100 by 100 square.
    /// </summary>
    private static readonly IReadOnlyList<Wspolrzedna>[] Powiat = [[new(0, 0), new(100, 0), new(100, 100), new(0, 100)]];

    [Theory]
    [InlineData(10, 20, 10, 20, true)]      // w środku
    [InlineData(-50, 150, 40, 60, true)]    // przecina granicę, żaden róg w powiecie
    [InlineData(-50, 150, -50, 150, true)]  // obejmuje cały powiat
    [InlineData(200, 300, 200, 300, false)] // poza
    public void Zakres_przyjety_gdy_ma_czesc_wspolna_z_powiatem(double x0, double x1, double y0, double y1, bool wolno) =>
        Assert.Equal(wolno, ZakresWPowiecie.WolnoPrzyjac(Powiat, x0, x1, y0, y1, 1e-6));
}
