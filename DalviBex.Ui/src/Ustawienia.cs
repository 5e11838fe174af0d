/*
 * Keeps every setting in one in-memory JsonObject. It is loaded from ustawienia.json in the
 * profile directory when the class is first used, and loaded again by ZastosujProfil. Each read
 * property goes through Daj, which looks only at that object and falls back to its default. Each
 * setter goes through Ustaw, which changes the object and rewrites the whole file. One lock guards
 * both paths, so a reader never sees half of a group of values that are saved together.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Trwałe ustawienia programu. Właściwości tylko do odczytu, zapis metodami <c>UstawX</c>.
/// Wartości leżą w pliku <c>ustawienia.json</c> w katalogu ustawień użytkownika, a po przełączeniu
/// profilu wykonawcy — w katalogu profilu (<see cref="Rejestracja.KatalogBiezacego"/>).
/// </summary>
public static class Ustawienia
{
    /// <summary>
    /// File name shared by loading and saving; the directory comes from KatalogProfilu on each
    /// call.
    /// </summary>
    private const string NazwaPliku = "ustawienia.json";
    /// <summary>
    /// Guards _dane for every read, write and reload. Saving holds it through the file write as
    /// well, so two saves cannot interleave their output.
    /// </summary>
    private static readonly object Zamek = new();
    /// <summary>
    /// Filled once by the static initializer, from whichever profile is active when the class is
    /// first touched. After a later profile switch, ZastosujProfil must be called.
    /// </summary>
    private static JsonObject _dane = Wczytaj();

    /// <summary>Katalog ustawień użytkownika (tryby, wydanie.txt, operat.json).</summary>
    public static string Folder
    {
        get
        {
            // Every read tries to create the directory, so callers can write into Folder right
            // away. A failure is ignored and the path is still returned.
            var k = KatalogiAplikacji.Ustawienia;
            try { Directory.CreateDirectory(k); } catch { }
            return k;
        }
    }

    /// <summary>
    /// An active registration with a non-empty directory takes precedence. Otherwise settings live
    /// in Folder, whose getter also creates that directory.
    /// </summary>
    private static string KatalogProfilu =>
        Rejestracja.KatalogBiezacego is { Length: > 0 } k ? k : Folder;

    private static JsonObject Wczytaj()
    {
        try
        {
            // The path is resolved at load time, so the file read matches the profile active at
            // that moment.
            var plik = Path.Combine(KatalogProfilu, NazwaPliku);
            // A missing file, or a root that is not a JSON object such as an array, quietly yields
            // an empty object. Only exceptions, such as malformed JSON or I/O errors, are logged.
            if (File.Exists(plik) && JsonNode.Parse(File.ReadAllText(plik)) is JsonObject o) return o;
        }
        catch (Exception ex) { Dziennik.Zapisz("Ustawienia: nieczytelny plik — " + ex.Message); }
        // With an empty object every property returns its default. The next save then writes the
        // file from this object plus the keys just set.
        return new JsonObject();
    }

    /// <summary>Wczytuje na nowo ustawienia aktywnego profilu wykonawcy.</summary>
    public static void ZastosujProfil()
    {
        // Replaces the whole object under the lock. Values set under the previous profile are not
        // carried over, and if the new profile has no file, every setting reads as its default.
        lock (Zamek) _dane = Wczytaj();
    }

    /// <summary>
    /// Reads only memory, never the disk, so property getters can call it freely.
    /// </summary>
    private static T Daj<T>(string klucz, T domyslna)
    {
        lock (Zamek)
        {
            // A missing key or a stored JSON null gives the default. A value of the wrong kind,
            // e.g. a string under a bool key, makes GetValue throw, which also gives the default.
            try { return _dane[klucz] is { } w ? w.GetValue<T>() : domyslna; }
            catch { return domyslna; }
        }
    }

    /// <summary>
    /// Takes several key/value pairs so that related settings land in memory and on disk in a
    /// single write. The bool, int, uint, double and string arguments of the setters reach it
    /// through JsonNode's implicit conversions.
    /// </summary>
    private static void Ustaw(params (string Klucz, JsonNode? Wartosc)[] wartosci)
    {
        lock (Zamek)
        {
            // Memory is updated before the write, so a failed save still leaves the new values in
            // effect until the profile is reloaded. Passing null stores a JSON null, which Daj
            // reads back as the default.
            foreach (var (k, w) in wartosci) _dane[k] = w;
            try
            {
                // The profile directory may not exist yet, e.g. right after switching to a
                // registration that has never saved settings.
                Directory.CreateDirectory(KatalogProfilu);
                // The whole object is written out indented, replacing the file's previous
                // contents.
                File.WriteAllText(Path.Combine(KatalogProfilu, NazwaPliku),
                    _dane.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex) { Dziennik.Zapisz("Ustawienia: zapis nieudany — " + ex.Message); }
        }
    }

    // ---- Odczyt ----
    public static bool AutoPoleEwidencyjne => Daj(nameof(AutoPoleEwidencyjne), true);
    /// <summary>
    /// Every getter here follows one pattern: the key is nameof the property, and the second
    /// argument is used when the key is absent, null or of the wrong kind.
    /// </summary>
    public static bool AutoPoleZabudowy => Daj(nameof(AutoPoleZabudowy), true);
    public static bool AutoRelacjaBudynekDzialka => Daj(nameof(AutoRelacjaBudynekDzialka), true);
    public static bool AutoRozliczanieUzytkow => Daj(nameof(AutoRozliczanieUzytkow), false);
    public static bool BezOpisuBlokuJakBudynek => Daj(nameof(BezOpisuBlokuJakBudynek), false);
    public static bool BudynkiCzerwoneNaEkranie => Daj(nameof(BudynkiCzerwoneNaEkranie), false);
    public static bool DeklaracjaWymiaruWPos => Daj(nameof(DeklaracjaWymiaruWPos), false);
    public static int DomyslnaDokladnoscPola => Daj(nameof(DomyslnaDokladnoscPola), 2);
    public static bool EksportBezWysokosciWlasnych => Daj(nameof(EksportBezWysokosciWlasnych), false);
    /// <summary>
    /// Nullable: a missing key and a null written by UstawGranicaBezOgraniczen both read as null,
    /// so callers get three states rather than two.
    /// </summary>
    public static bool? GranicaBezOgraniczen => Daj<bool?>(nameof(GranicaBezOgraniczen), null);
    public static double GruboscLiniiCienkie => Daj(nameof(GruboscLiniiCienkie), 1.0);
    public static double GruboscLiniiGrube => Daj(nameof(GruboscLiniiGrube), 2.0);
    /// <summary>
    /// The default comes from Kolory, so this setting starts out equal to the shared highlight
    /// colour.
    /// </summary>
    public static uint KolorAktywnego => Daj(nameof(KolorAktywnego), Kolory.Aktywny);
    public static uint KolorAktywnegoPunktu => Daj(nameof(KolorAktywnegoPunktu), 0xFFFF00FFu);
    public static uint KolorAktywnejFigury => Daj(nameof(KolorAktywnejFigury), 0xFF00A0FFu);
    public static uint KolorBloku => Daj(nameof(KolorBloku), 0xFF0078D7u);
    /// <summary>Kolor „ducha” przesuwanego obiektu: kolor aktywnego, półprzezroczysty.</summary>
    public static uint KolorDuchaSkuteczny => (KolorAktywnego & 0x00FFFFFFu) | 0xA0000000u;
    public static uint KolorNowego => Daj(nameof(KolorNowego), Kolory.Nowy);
    public static uint KolorPunktuZWysokoscia => Daj(nameof(KolorPunktuZWysokoscia), 0xFF00B050u);
    public static uint KolorTlaMapy => Daj(nameof(KolorTlaMapy), 0xFFFFFFFFu);
    public static uint KolorUsunietych => Daj(nameof(KolorUsunietych), 0xFFB0B0B0u);
    public static uint KolorZakresuPracy => Daj(nameof(KolorZakresuPracy), 0xFFFF8000u);
    public static uint KolorZmienionego => Daj(nameof(KolorZmienionego), Kolory.Zmieniony);
    public static int KopiaCoMinut => Daj(nameof(KopiaCoMinut), 10);
    public static double KryciePodkladu => Daj(nameof(KryciePodkladu), 1.0);
    public static int KursorEdycji => Daj(nameof(KursorEdycji), 0);
    /// <summary>
    /// Stored as a plain int. The cast accepts any stored number, including one that matches no
    /// JednostkaKata member.
    /// </summary>
    public static JednostkaKata JednostkaKata => (JednostkaKata)Daj(nameof(JednostkaKata), 0);
    public static bool KursorPelnyKrzyz => Daj(nameof(KursorPelnyKrzyz), false);
    public static bool KursorPelnyKrzyzEdycji => Daj(nameof(KursorPelnyKrzyzEdycji), false);
    public static bool KursorPelnyKrzyzPomiaru => Daj(nameof(KursorPelnyKrzyzPomiaru), false);
    public static int KursorPomiaru => Daj(nameof(KursorPomiaru), 0);
    public static int KursorTworzenia => Daj(nameof(KursorTworzenia), 0);
    /// <summary>
    /// A null default means no logo file is chosen. UstawLogo stores the file together with its
    /// height.
    /// </summary>
    public static string? LogoPlik => Daj<string?>(nameof(LogoPlik), null);
    public static double LogoWysokoscMm => Daj(nameof(LogoWysokoscMm), 15.0);
    public static bool MarkeryPunktow => Daj(nameof(MarkeryPunktow), true);
    public static string NaglowekWydruku => Daj(nameof(NaglowekWydruku), "");
    public static double OdsuniecieZakresu => Daj(nameof(OdsuniecieZakresu), 10.0);
    public static string OpisGranicznikow => Daj(nameof(OpisGranicznikow), "");
    public static string OpisGranicznikow2 => Daj(nameof(OpisGranicznikow2), "");
    public static bool OstrzegajPorzucenie => Daj(nameof(OstrzegajPorzucenie), true);
    public static bool OstrzegajUsuwanieGml => Daj(nameof(OstrzegajUsuwanieGml), true);
    /// <summary>Wybrany plik symbolizacji (.sym); null — domyślny.</summary>
    public static string? PlikSymbologii => Daj<string?>(nameof(PlikSymbologii), null);
    /// <summary>Wybrany plik katalogu warstw (.lay); null — domyślny.</summary>
    public static string? PlikWarstw => Daj<string?>(nameof(PlikWarstw), null);
    public static bool PokazCofnijPonow => Daj(nameof(PokazCofnijPonow), true);
    public static bool PokazNowe => Daj(nameof(PokazNowe), true);
    public static bool PokazOtworzNaBelce => Daj(nameof(PokazOtworzNaBelce), true);
    public static bool PokazPowiekszPomniejsz => Daj(nameof(PokazPowiekszPomniejsz), true);
    public static bool PokazZalamania => Daj(nameof(PokazZalamania), false);
    public static bool PokazZmienione => Daj(nameof(PokazZmienione), true);
    public static bool PrzeciecieDoWszystkich => Daj(nameof(PrzeciecieDoWszystkich), false);
    public static bool PrzejmujZalaczniki => Daj(nameof(PrzejmujZalaczniki), true);
    public static bool PunktyGraniczneKolorem => Daj(nameof(PunktyGraniczneKolorem), false);
    /// <summary>Ostatnio otwierane projekty, najnowszy pierwszy.</summary>
    public static IReadOnlyList<string> Recent => Daj<string?>(nameof(Recent), null) is { Length: > 0 } s
        ? s.Split('\n', StringSplitOptions.RemoveEmptyEntries) : [];
    /// <summary>Stawia plik na czele listy ostatnich (najwyżej 12); <paramref name="usun"/> — tylko go z niej zdejmuje.</summary>
    public static void DodajRecent(string sciezka, bool usun = false) => Ustaw((nameof(Recent), string.Join('\n',
        (usun ? Array.Empty<string>() : new[] { sciezka }).Concat(Recent.Where(r => !string.Equals(r, sciezka, StringComparison.OrdinalIgnoreCase))).Take(12))));
    /// <summary>
    /// Three-state like GranicaBezOgraniczen: it stays null until a value is saved.
    /// </summary>
    public static bool? RozliczaniePrzyGranicy => Daj<bool?>(nameof(RozliczaniePrzyGranicy), null);
    public static double SiatkaDx => Daj(nameof(SiatkaDx), 100.0);
    public static double SiatkaDy => Daj(nameof(SiatkaDy), 100.0);
    public static uint SiatkaKolor => Daj(nameof(SiatkaKolor), 0xFF808080u);
    public static bool SiatkaPelna => Daj(nameof(SiatkaPelna), false);
    public static bool SiatkaWidoczna => Daj(nameof(SiatkaWidoczna), false);
    public static int SkalaRedakcyjna => Daj(nameof(SkalaRedakcyjna), 500);
    public static bool SprawdzajWydania => Daj(nameof(SprawdzajWydania), true);
    public static string StopkaWydruku => Daj(nameof(StopkaWydruku), "");
    public static bool SzkicGranicy => Daj(nameof(SzkicGranicy), false);
    public static double SzerokoscZakresuPracy => Daj(nameof(SzerokoscZakresuPracy), 2.0);
    public static string TerytPowiatu => Daj(nameof(TerytPowiatu), "");
    /// <summary>Układ współrzędnych projektu (EPSG); <c>UkladEPSG - 2171</c> to strefa PL-2000.</summary>
    public static int UkladEPSG => Daj(nameof(UkladEPSG), 2178);
    public static bool WykazDlaGranic => Daj(nameof(WykazDlaGranic), false);
    public static int WykazMiejscaH => Daj(nameof(WykazMiejscaH), 2);
    public static int WykazMiejscaXY => Daj(nameof(WykazMiejscaXY), 2);
    public static bool WypelnieniaNaEkranie => Daj(nameof(WypelnieniaNaEkranie), true);
    public static bool WyrozniajPunktyZWysokoscia => Daj(nameof(WyrozniajPunktyZWysokoscia), false);
    public static bool ZachowajWysokosc => Daj(nameof(ZachowajWysokosc), false);
    public static int ZakladkaOpcji => Daj(nameof(ZakladkaOpcji), 0);
    public static bool ZakresZDzialek => Daj(nameof(ZakresZDzialek), false);
    public static bool ZapamietujUkladWarstw => Daj(nameof(ZapamietujUkladWarstw), true);
    /// <summary>Zapas bufora mapy poza widokiem, jako ułamek jego rozmiaru.</summary>
    public static double ZapasBuforaMapy => Daj(nameof(ZapasBuforaMapy), 0.25);

    /// <summary>Domyślna wartość atrybutu nowego obiektu (eksploatacja, status, źródło, kondygnacje).</summary>
    public static string? DomyslnaWartosc(string nazwaAtrybutu) => Daj<string?>("domyslna:" + nazwaAtrybutu, null);

    // ---- Zapis ----
    public static void UstawAutoPoleEwidencyjne(bool w) => Ustaw((nameof(AutoPoleEwidencyjne), w));
    public static void UstawAutoPoleZabudowy(bool w) => Ustaw((nameof(AutoPoleZabudowy), w));
    public static void UstawAutoRelacjaBudynekDzialka(bool w) => Ustaw((nameof(AutoRelacjaBudynekDzialka), w));
    public static void UstawAutoRozliczanieUzytkow(bool w) => Ustaw((nameof(AutoRozliczanieUzytkow), w));
    public static void UstawBezOpisuBlokuJakBudynek(bool w) => Ustaw((nameof(BezOpisuBlokuJakBudynek), w));
    /// <summary>
    /// The method name differs from the key it writes, BudynkiCzerwoneNaEkranie, which is the key
    /// the read property uses.
    /// </summary>
    public static void UstawBudynkiCzerwone(bool w) => Ustaw((nameof(BudynkiCzerwoneNaEkranie), w));
    public static void UstawDeklaracjaWymiaruWPos(bool w) => Ustaw((nameof(DeklaracjaWymiaruWPos), w));
    public static void UstawDomyslnaDokladnoscPola(int w) => Ustaw((nameof(DomyslnaDokladnoscPola), w));
    /// <summary>
    /// These four setters write keys with the domyslna: prefix that DomyslnaWartosc reads; for
    /// example, UstawDomyslnyStatus("x") is read back by DomyslnaWartosc("status"). Passing null
    /// makes the lookup return null again.
    /// </summary>
    public static void UstawDomyslnaEksploatacje(string? w) => Ustaw(("domyslna:eksploatacja", w));
    public static void UstawDomyslneKondygnacjePodziemne(string? w) => Ustaw(("domyslna:liczbaKondygnacjiPodziemnych", w));
    public static void UstawDomyslneZrodlo(string? w) => Ustaw(("domyslna:zrodlo", w));
    public static void UstawDomyslnyStatus(string? w) => Ustaw(("domyslna:status", w));
    public static void UstawEksportBezWysokosciWlasnych(bool w) => Ustaw((nameof(EksportBezWysokosciWlasnych), w));
    public static void UstawGranicaBezOgraniczen(bool? w) => Ustaw((nameof(GranicaBezOgraniczen), w));
    /// <summary>
    /// Both thicknesses are stored under one lock and one file write.
    /// </summary>
    public static void UstawGruboscLinii(double cienkie, double grube) =>
        Ustaw((nameof(GruboscLiniiCienkie), cienkie), (nameof(GruboscLiniiGrube), grube));
    /// <summary>
    /// Saved as an int to match the cast in the JednostkaKata getter.
    /// </summary>
    public static void UstawJednostkeKata(JednostkaKata j) => Ustaw((nameof(JednostkaKata), (int)j));
    public static void UstawKolorAktywnego(uint k) => Ustaw((nameof(KolorAktywnego), k));
    public static void UstawKolorAktywnegoPunktu(uint k) => Ustaw((nameof(KolorAktywnegoPunktu), k));
    public static void UstawKolorAktywnejFigury(uint k) => Ustaw((nameof(KolorAktywnejFigury), k));
    public static void UstawKolorBloku(uint k) => Ustaw((nameof(KolorBloku), k));
    public static void UstawKolorTlaMapy(uint k) => Ustaw((nameof(KolorTlaMapy), k));
    public static void UstawKolorUsunietych(uint k) => Ustaw((nameof(KolorUsunietych), k));
    public static void UstawKopiaCoMinut(int m) => Ustaw((nameof(KopiaCoMinut), m));
    public static void UstawKryciePodkladu(double w) => Ustaw((nameof(KryciePodkladu), w));
    /// <summary>
    /// All six cursor settings are saved together in one write.
    /// </summary>
    public static void UstawKursory(int tworzenia, int pomiaru, int edycji, bool pelnyKrzyz, bool pelnyKrzyzPomiaru, bool pelnyKrzyzEdycji) =>
        Ustaw((nameof(KursorTworzenia), tworzenia), (nameof(KursorPomiaru), pomiaru), (nameof(KursorEdycji), edycji),
              (nameof(KursorPelnyKrzyz), pelnyKrzyz), (nameof(KursorPelnyKrzyzPomiaru), pelnyKrzyzPomiaru),
              (nameof(KursorPelnyKrzyzEdycji), pelnyKrzyzEdycji));
    public static void UstawLogo(string? plikLogo, double wysokoscMm) =>
        Ustaw((nameof(LogoPlik), plikLogo), (nameof(LogoWysokoscMm), wysokoscMm));
    public static void UstawMarkeryPunktow(bool w) => Ustaw((nameof(MarkeryPunktow), w));
    public static void UstawNaglowekWydruku(string w) => Ustaw((nameof(NaglowekWydruku), w));
    public static void UstawOpisGranicznikow(string w) => Ustaw((nameof(OpisGranicznikow), w));
    public static void UstawOpisGranicznikow2(string w) => Ustaw((nameof(OpisGranicznikow2), w));
    /// <summary>
    /// Writes OstrzegajPorzucenie, the key the read property uses.
    /// </summary>
    public static void UstawOstrzeganie(bool w) => Ustaw((nameof(OstrzegajPorzucenie), w));
    public static void UstawOstrzeganieUsuwaniaGml(bool w) => Ustaw((nameof(OstrzegajUsuwanieGml), w));
    /// <summary>
    /// Colours and visibility of new and changed objects are saved in one write.
    /// </summary>
    public static void UstawPodgladZmian(uint kolorNowego, uint kolorZmienionego, bool pokazNowe, bool pokazZmienione) =>
        Ustaw((nameof(KolorNowego), kolorNowego), (nameof(KolorZmienionego), kolorZmienionego),
              (nameof(PokazNowe), pokazNowe), (nameof(PokazZmienione), pokazZmienione));
    /// <summary>
    /// Null stores a JSON null, so PlikSymbologii reads null again.
    /// </summary>
    public static void UstawPlikSymbologii(string? w) => Ustaw((nameof(PlikSymbologii), w));
    public static void UstawPlikWarstw(string? w) => Ustaw((nameof(PlikWarstw), w));
    public static void UstawPokazCofnijPonow(bool w) => Ustaw((nameof(PokazCofnijPonow), w));
    public static void UstawPokazOtworzNaBelce(bool w) => Ustaw((nameof(PokazOtworzNaBelce), w));
    public static void UstawPokazPowiekszPomniejsz(bool w) => Ustaw((nameof(PokazPowiekszPomniejsz), w));
    public static void UstawPokazZalamania(bool w) => Ustaw((nameof(PokazZalamania), w));
    public static void UstawPrzeciecieDoWszystkich(bool w) => Ustaw((nameof(PrzeciecieDoWszystkich), w));
    public static void UstawPrzejmujZalaczniki(bool w) => Ustaw((nameof(PrzejmujZalaczniki), w));
    public static void UstawPunktyGraniczneKolorem(bool w) => Ustaw((nameof(PunktyGraniczneKolorem), w));
    public static void UstawPunktyZWysokoscia(bool wyrozniaj, uint kolor) =>
        Ustaw((nameof(WyrozniajPunktyZWysokoscia), wyrozniaj), (nameof(KolorPunktuZWysokoscia), kolor));
    public static void UstawRozliczaniePrzyGranicy(bool? w) => Ustaw((nameof(RozliczaniePrzyGranicy), w));
    public static void UstawSiatkaKolor(uint k) => Ustaw((nameof(SiatkaKolor), k));
    /// <summary>
    /// Both grid steps are saved together; each reads as 100 until set.
    /// </summary>
    public static void UstawSiatkaKrok(double dx, double dy) => Ustaw((nameof(SiatkaDx), dx), (nameof(SiatkaDy), dy));
    public static void UstawSiatkaPelna(bool w) => Ustaw((nameof(SiatkaPelna), w));
    public static void UstawSiatkaWidoczna(bool w) => Ustaw((nameof(SiatkaWidoczna), w));
    public static void UstawSkaleRedakcyjna(int w) => Ustaw((nameof(SkalaRedakcyjna), w));
    public static void UstawSprawdzajWydania(bool w) => Ustaw((nameof(SprawdzajWydania), w));
    public static void UstawStopkeWydruku(string w) => Ustaw((nameof(StopkaWydruku), w));
    public static void UstawSzkicGranicy(bool w) => Ustaw((nameof(SzkicGranicy), w));
    public static void UstawTerytPowiatu(string w) => Ustaw((nameof(TerytPowiatu), w));
    /// <summary>Role składników operatu ukrytych w menu „Operat” (gdy ich sekcja jest pusta).</summary>
    public static IReadOnlyList<string> UkryteSkladnikiOperatu => Daj(nameof(UkryteSkladnikiOperatu), "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
    /// <summary>
    /// Roles are joined with newlines, the separator the getter splits on. An empty list stores an
    /// empty string, which reads back as no roles.
    /// </summary>
    public static void UstawUkryteSkladnikiOperatu(IEnumerable<string> role) => Ustaw((nameof(UkryteSkladnikiOperatu), string.Join('\n', role)));
    public static void UstawUkladEPSG(int epsg) => Ustaw((nameof(UkladEPSG), epsg));
    public static void UstawWykazDlaGranic(bool w) => Ustaw((nameof(WykazDlaGranic), w));
    public static void UstawWykazMiejscaH(int w) => Ustaw((nameof(WykazMiejscaH), w));
    public static void UstawWykazMiejscaXY(int w) => Ustaw((nameof(WykazMiejscaXY), w));
    public static void UstawWypelnieniaNaEkranie(bool w) => Ustaw((nameof(WypelnieniaNaEkranie), w));
    public static void UstawZachowajWysokosc(bool w) => Ustaw((nameof(ZachowajWysokosc), w));
    public static void UstawZakladkeOpcji(int w) => Ustaw((nameof(ZakladkaOpcji), w));
    /// <summary>
    /// Colour and width of the work range are saved in a single write.
    /// </summary>
    public static void UstawZakresPracy(uint kolor, double szerokosc) =>
        Ustaw((nameof(KolorZakresuPracy), kolor), (nameof(SzerokoscZakresuPracy), szerokosc));
    public static void UstawZakresZDzialek(bool zDzialek, double odsuniecie) =>
        Ustaw((nameof(ZakresZDzialek), zDzialek), (nameof(OdsuniecieZakresu), odsuniecie));
    /// <summary>
    /// Like every setter, this rewrites the whole settings file of the current profile.
    /// </summary>
    public static void UstawZapamietujUkladWarstw(bool w) => Ustaw((nameof(ZapamietujUkladWarstw), w));
}
