/*
 * Headless tests drive the main window and print dialogs through private members. They cover
 * printing into an operat section, the print preview, the print wizard, the print mask and
 * control-point toggles, hidden menu components, and composing the section documents into one
 * operat. Most tests start from Okna.ZProjektem and check results as project documents, PDF text,
 * status text or menu labels. Kartka supplies one-page PDFs to use as document content, and Stron
 * counts the pages of a composed PDF.
 */
using System.Text;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using DalviBex.Rdzen;
using DalviBex.Ui;

namespace DalviBex.Tests;

/// <summary>Wydruk, kreator wydruku i operat z okna głównego (zadania L, M): wynik jako dokument projektu albo PDF.</summary>
public class OperatTesty
{
    /// <summary>
    /// Centre of the parcel in Okna.Gml: midway between 5600000 and 5600030, and between 7400000
    /// and 7400040.
    /// </summary>
    private static readonly Wspolrzedna Srodek = new(5600015, 7400020);

    private static byte[] Kartka(string napis)
    {
        // A 210 by 297 mm page with a single label; the callback gives an empty collection and the
        // same options for any element, so the PDF carries only the label text.
        var k = new KompozycjaWydruku { SzerokoscMm = 210, WysokoscMm = 297 };
        k.Elementy.Add(new ElementEtykiety { XMm = 20, YMm = 20, SzerMm = 100, WysMm = 20, Tekst = napis });
        var opcje = new RendererSvg.OpcjeWydruku();
        return SkladKompozycji.Zloz(k, _ => ([], opcje), () => opcje);
    }

    /// <summary>
    /// Matches /Type /Page followed by any character but s, so /Pages tree nodes are not counted;
    /// Latin1 maps each byte to one char, so binary streams cannot break the decoding.
    /// </summary>
    private static int Stron(byte[] pdf) => Regex.Matches(Encoding.Latin1.GetString(pdf), @"/Type\s*/Page[^s]").Count;

    /// <summary>
    /// Gathers TextBlock texts and string menu headers from the logical tree; a null text or
    /// non-string header becomes an empty string.
    /// </summary>
    private static IEnumerable<string> Napisy(Control c) =>
        c.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").Concat(c.GetLogicalDescendants().OfType<MenuItem>().Select(m => m.Header as string ?? ""));

    [AvaloniaFact]
    public async Task WydrukArkuszaDoSekcjiSzkicowDajePdfMapy()
    {
        var okno = await Okna.ZProjektem();
        var sekcja = SekcjeOperatu.Wszystkie.First(s => s.Rola == SekcjeOperatu.RolaSzkicu);
        // Points the print at the sketch section, so the result must appear as a document with the
        // sketch role under that section's folder.
        okno.Ustaw("_wydrukDoSekcji", sekcja);
        var obiekty = okno.Pole<ObszarRoboczy>("_obszar").WszystkieAktywne.ToList();
        var dlg = new OknoWydruku(500, [], []);

        // Scale 500 around Srodek; the first PDF page must show 1:500, and the document name is
        // built from the section folder.
        await okno.Czekaj("WydrukujAsync", obiekty, new List<Wspolrzedna> { Srodek }, dlg, 500, Srodek);

        var (nazwa, _, pdf) = Assert.Single(okno.Dokumenty(SekcjeOperatu.RolaSzkicu));
        Assert.Equal(sekcja.Katalog + "Szkic pomiarowy 1.pdf", nazwa);
        Assert.Contains("1:500", string.Join(" ", new WydrukTesty.Pdf(pdf).Strony[0].Teksty));
        Assert.Contains("dołączony do operatu", okno.Stan());
    }

    [AvaloniaFact]
    public async Task PodgladWydrukuPokazujePdfIDrukujZwracaZgode()
    {
        var wlasciciel = new Window();
        wlasciciel.Show();
        var podglad = new OknoPodgladWydruku(Kartka("Podgląd"), "Skala 1:500");
        // Pokaz returns a task that completes with the choice made in the preview; it is awaited
        // only after Drukuj is clicked.
        var wynik = podglad.Pokaz(wlasciciel);
        // The preview image appears asynchronously, so the check for the failure message waits
        // until an Image has a source.
        await Okna.Az(() => podglad.GetLogicalDescendants().OfType<Image>().Any(i => i.Source != null));
        Assert.DoesNotContain(Napisy(podglad), t => t.Contains("Podglądu nie da się pokazać"));
        podglad.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Drukuj").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(await wynik);
        // drukarki, której nie ma w systemie, wydruk nie udaje
        Assert.False(Drukarki.Drukuj("dalvibex-nie-ma-takiej-drukarki", Kartka("x"), 1, 210, 297).Ok);
    }

    [AvaloniaFact]
    public async Task KreatorSkladaKartkeZMapaIEtykietaDoPdf()
    {
        var okno = await Okna.ZProjektem();
        // The wizard opened by the click handler is read back from _oknoKreatora.
        okno.Klik("OnKreatorWydruku");
        var kreator = okno.Pole<OknoKreatorWydruku>("_oknoKreatora");
        kreator.Wywolaj("DodajMape");
        kreator.Wywolaj("DodajEtykiete");

        // ZlozKartke returns the PDF bytes; the single page must hold the label text and a closed
        // path from the map.
        var pdf = new WydrukTesty.Pdf((byte[])kreator.Wywolaj("ZlozKartke")!);

        Assert.Contains("Etykieta", Assert.Single(pdf.Strony).Teksty);
        Assert.Contains(" l h", pdf.Strony[0].Tresc);   // obrys działki z mapy
        kreator.Close();
        Assert.Contains(KompozycjeProjektu.Lista, k => k.Elementy.Count == 2);   // kompozycja zostaje w projekcie
    }

    [AvaloniaFact]
    public async Task MaskaWydrukuIPunktOsnowyWSprawozdaniuZMenuObiektu()
    {
        var okno = await Okna.ZProjektem();
        // A triangle whose ring closes on its start and a control point numbered 7, placed on a
        // new layer in the working area.
        var figura = new WorkFeature { Rodzaj = RodzajFeatury.Wielokat, Pierscienie = [[new(0, 0), new(0, 10), new(10, 10), new(0, 0)]] };
        var punkt = new WorkFeature { Rodzaj = RodzajFeatury.Punkt, Kod = "PunktOsnowy", Numer = "7", Pierscienie = [[new(5, 5)]] };
        var w = new WarstwaRobocza { Nazwa = "pomiar", Featury = [figura, punkt] };
        okno.Pole<ObszarRoboczy>("_obszar").Robocza.Warstwy.Add(w);

        // The same toggle is called twice: the first call turns the mask on and gives one clipping
        // ring, and the later call turns it off again.
        okno.Wywolaj("PrzelaczMaskeWydruku", w, figura);
        Assert.True(figura.MaskaWydruku);
        Assert.Single((List<List<Wspolrzedna>>)okno.Wywolaj("ObrysMaskiWydruku")!);
        okno.Wywolaj("PrzelaczWSprawozdaniu", w, punkt);
        Assert.True(punkt.WSprawozdaniu);
        Assert.Equal("Punkt 7 dodany do sprawozdania — punktów osnowy w sprawozdaniu: 1.", okno.Stan());
        okno.Wywolaj("PrzelaczMaskeWydruku", w, figura);
        Assert.Null(okno.Wywolaj("ObrysMaskiWydruku"));   // bez maski wydruk nie przycina
    }

    [AvaloniaFact]
    public async Task DokumentySekcjiWOknieDokumentowIZlozonyOperat()
    {
        var okno = await Okna.ZProjektem();
        // Attaches one report document and one sketch in the sketch section folder; the documents
        // window must list both by file name.
        okno.Wywolaj("DolaczDoOperatu", "Sprawozdanie techniczne.pdf", Kartka("Sprawozdanie"), SekcjeOperatu.RolaSprawozdania);
        var szkice = SekcjeOperatu.Wszystkie.First(s => s.Rola == SekcjeOperatu.RolaSzkicu);
        okno.Wywolaj("DolaczDoOperatu", szkice.Katalog + "Szkic 1.pdf", Kartka("Szkic"), szkice.Rola);

        okno.Klik("OnDokumentyProjektu");
        var dokumenty = Assert.Single(okno.OwnedWindows.OfType<OknoDokumentyProjektu>());
        Assert.Contains("Sprawozdanie techniczne.pdf", Napisy(dokumenty));
        Assert.Contains("Szkic 1.pdf", Napisy(dokumenty));
        dokumenty.Close();

        // Composing finishes in the background, so the test waits for exactly one document with
        // the operat-zlozony role; its two pages come from the two one-page documents attached
        // above.
        okno.Klik("OnOperatZloz");
        await Okna.Az(() => okno.Dokumenty("operat-zlozony").Count == 1);
        Assert.Equal(2, Stron(okno.Dokumenty("operat-zlozony")[0].Bajty));
        // The menu is rebuilt after composing, and the preview item must then be enabled.
        okno.Wywolaj("ZbudujMenuOperatu");
        Assert.True(okno.FindControl<MenuItem>("MiOperatPodglad")!.IsEnabled);
    }

    [AvaloniaFact]
    public async Task UkrytySkladnikZnikaZMenuOperatuTylkoGdySekcjaPusta()
    {
        var okno = await Okna.ZProjektem();
        // Hidden components are a global setting, so the previous list is saved here and restored
        // in finally so that other tests see it unchanged.
        var przed = Ustawienia.UkryteSkladnikiOperatu.ToList();
        try
        {
            // Classification sketches and survey sketches are both hidden, but a survey sketch is
            // attached. The empty classification section must leave the menu while the non-empty
            // survey section stays, and the sketch for EGiB updates is not hidden at all.
            Ustawienia.UstawUkryteSkladnikiOperatu([SekcjeOperatu.RolaSzkicowKlasyfikacyjnych, SekcjeOperatu.RolaSzkicu]);
            var szkice = SekcjeOperatu.Wszystkie.First(s => s.Rola == SekcjeOperatu.RolaSzkicu);
            okno.Wywolaj("DolaczDoOperatu", szkice.Katalog + "Szkic 1.pdf", Kartka("Szkic"), szkice.Rola);
            okno.Wywolaj("ZbudujMenuOperatu");
            var pozycje = Napisy(okno.FindControl<MenuItem>("MiMenuOperat")!).ToList();
            Assert.DoesNotContain(pozycje, p => p.StartsWith("Szkic klasyfikacyjny"));
            Assert.Contains(pozycje, p => p.StartsWith("Szkic pomiarowy"));
            Assert.Contains(pozycje, p => p.StartsWith("Szkic do aktualizacji EGiB"));
        }
        finally { Ustawienia.UstawUkryteSkladnikiOperatu(przed); }
    }
}
