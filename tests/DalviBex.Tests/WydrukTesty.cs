/*
 * Checks printed output by reading the produced bytes back: a page composition rendered to PDF, a
 * map rendered to SVG, a list of network holders rendered to PDF, and a temporary highlight scope
 * that changes SVG stroke colours. Each test parses a small GML string into objects and passes
 * them to one renderer. The nested Pdf reader splits the file into numbered objects, inflates page
 * content streams and decodes text through the file's own font encoding. Assertions then compare
 * page sizes in points, raw drawing operators and decoded strings. Expected positions are worked
 * out in millimetres and converted to points with PtNaMm.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DalviBex.Rdzen;

namespace DalviBex.Tests;

/// <summary>Wydruki: kompozycja do PDF, mapa do SVG, wykaz władających — odczytane z samego pliku.</summary>
public class WydrukTesty
{
    /// <summary>
    /// Points per millimetre: 72 points per inch over 25.4 mm per inch, about 2.835, so a 297 mm
    /// width is about 841.89 pt.
    /// </summary>
    private const double PtNaMm = 72 / 25.4;
    /// <summary>
    /// Formats with at most three decimals and a dot whatever the current culture, so expected
    /// operator text built here can be matched literally in a content stream; 40 mm in points
    /// becomes 113.386.
    /// </summary>
    private static string L(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// One parcel whose ring spans northings 5600000 to 5600030 and eastings 7400000 to 7400040,
    /// i.e. 30 m by 40 m; the tests centre their views on its middle, 5600015 / 7400020.
    /// </summary>
    private const string Gml = """
        <?xml version="1.0" encoding="UTF-8"?>
        <gml:FeatureCollection xmlns:gml="http://www.opengis.net/gml/3.2" xmlns:egb="urn:gugik:specyfikacje:gmlas:ewidencjaGruntowBudynkow:1.0" gml:id="fc">
         <gml:featureMember><egb:EGB_DzialkaEwidencyjna gml:id="D1"><egb:geometria><gml:Polygon gml:id="D1g"><gml:exterior><gml:LinearRing>
          <gml:posList>5600000 7400000 5600000 7400040 5600030 7400040 5600030 7400000 5600000 7400000</gml:posList>
         </gml:LinearRing></gml:exterior></gml:Polygon></egb:geometria></egb:EGB_DzialkaEwidencyjna></gml:featureMember>
        </gml:FeatureCollection>
        """;

    private static IReadOnlyList<ObiektGml> Obiekty(string gml) => CzytnikGml.WczytajZTekstu(gml, null, "t.gml", true).Graf.Obiekty;

    [Fact]
    public void KompozycjaZMapaEtykietaITabelkaDajePdf()
    {
        var obiekty = Obiekty(Gml);
        // A landscape sheet of 297 × 210 mm; the image and parcel traces below show that elements
        // are placed by their top-left corner, in millimetres from the sheet's top-left corner.
        var k = new KompozycjaWydruku { SzerokoscMm = 297, WysokoscMm = 210 };
        k.Elementy.Add(new ElementMapy { XMm = 20, YMm = 20, SzerMm = 150, WysMm = 120, Skala = 500, SrodekN = 5600015, SrodekE = 7400020 });
        // The {skala} placeholder is expected to become 500, the map element's scale, and the
        // Polish letters check that diacritics survive the font encoding.
        k.Elementy.Add(new ElementEtykiety { XMm = 180, YMm = 20, SzerMm = 100, WysMm = 20, Tekst = "Szkic zażółć gęślą jaźń 1:{skala}" });
        var tabelka = new ElementTabelki { XMm = 180, YMm = 50, SzerMm = 100, WysMm = 30 };
        // The tab splits the cell into two strings, asserted separately as "Obręb" and "0012";
        // {obreb} is filled from PolaDodatkowe in the options below.
        tabelka.Komorki.Add(new KomorkaTabelki { Tekst = "Obręb\t{obreb}" });
        tabelka.Komorki.Add(new KomorkaTabelki { Wiersz = 1, Kolumna = 1, Tekst = "ŁÓDŹ Śródmieście", Pogrubienie = true });
        k.Elementy.Add(tabelka);
        // A 4 × 2 pixel PNG built in memory; only its encoded bytes go to ObrazOsadzony.Wczytaj,
        // and the bitmap and encoded data are disposed once the element is added.
        using (var bitmapa = new SkiaSharp.SKBitmap(4, 2))
        using (var png = bitmapa.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100))
            k.Elementy.Add(new ElementObrazu { XMm = 180, YMm = 100, SzerMm = 40, WysMm = 40, Obraz = ObrazOsadzony.Wczytaj(png.ToArray(), out _, out _)! });
        var opcje = new RendererSvg.OpcjeWydruku { PolaDodatkowe = new Dictionary<string, string> { ["obreb"] = "0012" } };

        // Zloz receives the composition and two callbacks for objects and options; here they
        // return the same parsed parcel and options whatever the argument.
        var pdf = new Pdf(SkladKompozycji.Zloz(k, _ => (obiekty, opcje), () => opcje));

        var strona = Assert.Single(pdf.Strony);
        // MediaBox is in points, so 297 mm must read as about 841.89 and 210 mm as about 595.28.
        Assert.Equal(297 * PtNaMm, strona.Szer, 0.01);
        Assert.Equal(210 * PtNaMm, strona.Wys, 0.01);
        Assert.Contains("Szkic zażółć gęślą jaźń 1:500", strona.Teksty);
        Assert.Contains("ŁÓDŹ Śródmieście", strona.Teksty);
        Assert.Contains("Obręb", strona.Teksty);
        Assert.Contains("0012", strona.Teksty);
        // obraz 4 × 2 px w ramce 40 × 40 mm: 40 × 20 mm, wyśrodkowany w pionie, osadzony jako XObject
        Assert.Contains($"q {L(40 * PtNaMm)} 0 0 {L(20 * PtNaMm)} {L(180 * PtNaMm)} {L(80 * PtNaMm)} cm /K4 Do Q", strona.Tresc);
        // Checked against the whole file, because the image dictionary is its own object and does
        // not appear in the page content.
        Assert.Contains("/Subtype /Image /Width 4 /Height 2", pdf.Plik);
        // działka 40 × 30 m w skali 1:500 to prostokąt 80 × 60 mm w środku kadru (95, 80 mm od lewego górnego rogu)
        double x0 = 55 * PtNaMm, x1 = 135 * PtNaMm, yGora = (210 - 50) * PtNaMm, yDol = (210 - 110) * PtNaMm;
        string P(double x, double y) => $"{L(x)} {L(y)}";
        // The path starts at the ring's first vertex, the smallest northing and easting, which
        // lands at the lower-left corner because easting grows rightwards and northing upwards.
        Assert.Contains($"{P(x0, yDol)} m {P(x1, yDol)} l {P(x1, yGora)} l {P(x0, yGora)} l {P(x0, yDol)} l h", strona.Tresc);
    }

    [Fact]
    public void WydrukSvgMalegoPlikuGml()
    {
        // No page size is given here, and the root attributes are expected to show a 210 × 297 mm
        // portrait sheet; {nazwa} and {skala} in Naglowek are filled from Nazwa and Skala.
        var svg = XDocument.Parse(RendererSvg.RenderujWydruk(Obiekty(Gml), new RendererSvg.OpcjeWydruku
        {
            Skala = 250, Srodek = new Wspolrzedna(5600015, 7400020), Naglowek = "Mapa {nazwa} 1:{skala}", Nazwa = "Łąki", Obramowanie = true,
        }));
        XNamespace s = "http://www.w3.org/2000/svg";
        Assert.Equal("210mm", svg.Root!.Attribute("width")!.Value);
        Assert.Equal("297mm", svg.Root.Attribute("height")!.Value);
        Assert.Contains(svg.Descendants(s + "text"), t => t.Value == "Mapa Łąki 1:250");
        // 40 × 30 m w skali 1:250: 160 × 120 mm wokół środka okna (105; 148,5)
        Assert.Contains(svg.Descendants(s + "path"), p => p.Attribute("d")!.Value == "M25 208.5 L185 208.5 L185 88.5 L25 88.5 L25 208.5 Z");
    }

    [Fact]
    public void WykazWladajacychSieciamiWPdf()
    {
        // Builds one line feature of the network schema; a null holder leaves out the wladajacy
        // element entirely, which is how X1 becomes the object without a holder.
        static string Przewod(string id, string klasa, string siec, string? wladajacy, string wsp) => $"""
             <gml:featureMember><ges:{klasa} gml:id="{id}">{(wladajacy is null ? "" : $"<ges:wladajacy>{wladajacy}</ges:wladajacy>")}
              <ges:rodzajSieci>{siec}</ges:rodzajSieci><ges:geometria><gml:LineString gml:id="{id}g"><gml:posList>{wsp}</gml:posList></gml:LineString></ges:geometria>
             </ges:{klasa}></gml:featureMember>
            """;
        // Lengths come from the coordinate pairs: W1 is 30 m and W2 40 m, 70 m together for the
        // same holder; G1 is 10 m; three of the four objects have a holder, which matches the
        // summary line asserted below.
        var gml = """<?xml version="1.0" encoding="UTF-8"?><gml:FeatureCollection xmlns:gml="http://www.opengis.net/gml/3.2" """ +
            """xmlns:ges="urn:gugik:specyfikacje:gmlas:geodezyjnaEwidencjaSieciUzbrojeniaTerenu:1.0" gml:id="fc">""" +
            Przewod("W1", "GES_PrzewodWodociagowy", "w", "Wodociągi Miejskie Sp. z o.o.", "0 0 0 30") +
            Przewod("W2", "GES_PrzewodWodociagowy", "w", "Wodociągi Miejskie Sp. z o.o.", "0 30 40 30") +
            Przewod("G1", "GES_PrzewodGazowy", "g", "Gazownia Łódzka", "10 0 10 10") +
            Przewod("X1", "GES_PrzewodGazowy", "g", null, "20 0 20 10") + "</gml:FeatureCollection>";
        var d = WykazWladajacych.Zbuduj(Obiekty(gml), "GKN.6640.1.2024");

        // The stamp lines are passed as a collection and are expected among the page's decoded
        // texts.
        var pdf = new Pdf(WykazWladajacych.Pdf(d, pieczatkaGeodety: ["Jan Żółtowski", "upr. nr 123"]));

        var strona = Assert.Single(pdf.Strony);
        // This list prints on a portrait sheet of 210 × 297 mm, unlike the landscape composition
        // above.
        Assert.Equal(210 * PtNaMm, strona.Szer, 0.01);
        Assert.Equal(297 * PtNaMm, strona.Wys, 0.01);
        // Cells may be padded, so texts are trimmed before comparison.
        var t = strona.Teksty.Select(x => x.Trim()).ToList();
        Assert.Contains("WYKAZ PODMIOTÓW WŁADAJĄCYCH SIECIAMI UZBROJENIA TERENU", t);
        // SkipWhile finds the row number and Take(5) reads the row's cells in drawing order:
        // ordinal, object count, total length, holder, network kind; W1 and W2 merge into one row
        // with 2 objects and 70 m.
        Assert.Equal(["1.", "2", "70", "Wodociągi Miejskie Sp. z o.o.", "wodociągowa"], t.SkipWhile(x => x != "1.").Take(5));
        Assert.Equal(["2.", "1", "10", "Gazownia Łódzka", "gazowa"], t.SkipWhile(x => x != "2.").Take(5));
        Assert.Contains("Władających: 2.   Obiektów z wpisanym władającym: 3 z 4 obiektów GESUT.", t);
        Assert.Contains("Jan Żółtowski", t);
    }

    [Fact]
    public void BlokNaWydrukuTylkoNaCzasWydruku()
    {
        var obiekty = Obiekty(Gml);
        var opcje = new RendererSvg.OpcjeWydruku { Skala = 250, Srodek = new Wspolrzedna(5600015, 7400020) };
        // Takes the stroke of the parcel outline, found by the path start M25 208.5 that the same
        // scale and centre produced in the SVG test.
        string Kreska(string svg) => XDocument.Parse(svg).Descendants().First(e => e.Name.LocalName == "path" && e.Attribute("d")!.Value.StartsWith("M25 208.5")).Attribute("stroke")!.Value;

        // NaCzasWydruku returns a disposable scope; while it is open, D1 is expected to be stroked
        // in the given colour, asserted as #00c000.
        using (BlokNaWydruku.NaCzasWydruku(0xFF00C000, ["D1"], [], null, null))
            Assert.Equal("#00c000", Kreska(RendererSvg.RenderujWydruk(obiekty, opcje)));
        // ResztaNaCzarno is set by hand before the second scope so the test can show that
        // disposing the scope leaves it false.
        BlokNaWydruku.ResztaNaCzarno = true;
        using (BlokNaWydruku.NaCzasWydruku(null, [], [], new Dictionary<string, uint> { ["D1"] = 0xFFD32F2F }, null)) { }
        Assert.False(BlokNaWydruku.ResztaNaCzarno);
        // Once both scopes are disposed, the outline is asserted to be black.
        Assert.Equal("#000000", Kreska(RendererSvg.RenderujWydruk(obiekty, opcje)));
    }

    /// <summary>Strony pliku PDF: rozmiar z /MediaBox, treść (rozpakowana) i napisy odczytane przez kodowanie pism pliku.</summary>
    internal sealed class Pdf
    {
        /// <summary>
        /// One tuple per page object: MediaBox width and height in points, the inflated content
        /// stream as text, and the decoded string of each BT…ET block in stream order.
        /// </summary>
        public readonly List<(double Szer, double Wys, string Tresc, List<string> Teksty)> Strony = new();
        public readonly string Plik;

        public Pdf(byte[] bajty)
        {
            // Latin-1 maps each byte to exactly one char and back, so string offsets equal byte
            // offsets and the stream bytes that Strumien re-encodes come through unchanged.
            var plik = Plik = Encoding.Latin1.GetString(bajty);
            Assert.StartsWith("%PDF-", plik);
            // Only objects written as "N 0 obj" with newline framing are indexed, keyed by object
            // number; lazy matching ends each body at the first endobj that follows it.
            var obiekty = Regex.Matches(plik, @"(\d+) 0 obj\n(.*?)\nendobj", RegexOptions.Singleline)
                .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            string Strumien(string nr)
            {
                var o = obiekty[nr];
                // Adding 7 skips the "stream\n" keyword; the data ends at the last "\nendstream",
                // so bytes inside the data that look like the keyword do not cut it short.
                int i = o.IndexOf("stream\n", StringComparison.Ordinal) + 7;
                var dane = Encoding.Latin1.GetBytes(o[i..o.LastIndexOf("\nendstream", StringComparison.Ordinal)]);
                // Only the dictionary before the stream is searched for /FlateDecode; a stream
                // without it is returned as raw text.
                if (!o[..i].Contains("/FlateDecode")) return Encoding.Latin1.GetString(dane);
                using var z = new ZLibStream(new MemoryStream(dane), CompressionMode.Decompress);
                using var r = new StreamReader(z, Encoding.Latin1);
                return r.ReadToEnd();
            }
            // kody pism: WinAnsi (ASCII i Ó, ó) z różnicami /Differences; litery złożone — tekst zastępczy /ActualText
            var glify = new Dictionary<string, char> { ["Lslash"] = 'Ł', ["lslash"] = 'ł', ["ogonek"] = '˛', ["dotaccent"] = '˙' };
            // Base WinAnsi codes for Ó and ó. The /Differences entries of every font in the file
            // are merged over them, so codes must not clash between fonts.
            var kody = new Dictionary<int, char> { [0xD3] = 'Ó', [0xF3] = 'ó' };
            // A glyph name that glify lacks throws, which fails the test.
            foreach (Match d in Regex.Matches(plik, @"/Differences \[(.*?)\]"))
                foreach (Match r in Regex.Matches(d.Groups[1].Value, @"(\d+) /(\w+)"))
                    kody[int.Parse(r.Groups[1].Value)] = glify[r.Groups[2].Value];
            // Each match is either a marked-content span with /ActualText, whose hex after the
            // FEFF mark is UTF-16BE text standing for everything up to EMC, or a literal (…)
            // string. Because the span is consumed whole, the glyphs inside it are not read a
            // second time.
            string Napis(string blok) => string.Concat(Regex.Matches(blok, @"/ActualText <FEFF([0-9A-F]+)> >> BDC.*?EMC|\(((?:\\.|[^\\)])*)\)")
                .Select(m => m.Groups[1].Success
                    ? Encoding.BigEndianUnicode.GetString(Convert.FromHexString(m.Groups[1].Value))
                    : new string(Regex.Replace(m.Groups[2].Value, @"\\([0-7]{3}|.)", e => e.Groups[1].Value.Length == 3
                        ? ((char)Convert.ToInt32(e.Groups[1].Value, 8)).ToString() : e.Groups[1].Value).Select(c => kody.GetValueOrDefault(c, c)).ToArray())));
            // The trailing space excludes the /Type /Pages tree nodes.
            foreach (var strona in obiekty.Values.Where(o => o.Contains("/Type /Page ")))
            {
                var mb = Regex.Match(strona, @"/MediaBox \[0 0 ([\d.]+) ([\d.]+)\]");
                // Expects /Contents to be a single indirect reference.
                var tresc = Strumien(Regex.Match(strona, @"/Contents (\d+) 0 R").Groups[1].Value);
                var teksty = Regex.Matches(tresc, @"BT (.*?) ET").Select(m => Napis(m.Groups[1].Value)).ToList();
                Strony.Add((double.Parse(mb.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
                    double.Parse(mb.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture), tresc, teksty));
            }
        }
    }
}
