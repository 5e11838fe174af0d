/*
 * Writes a small drawing through ZapisDxf into a string, then reads it back as DXF
 * group-code/value pairs to check the layers, entities and axis order.
 */
using DalviBex.Rdzen;

namespace DalviBex.Tests;

/// <summary>Eksport DXF: warstwy z kolorami, polilinia zamknięta (X rysunku = wschodnia), tekst i punkt.</summary>
public class EksportDxfTesty
{
    [Fact]
    public void Rysunek_ma_warstwy_polilinie_tekst_i_punkt_w_osiach_DXF()
    {
        var w = new StringWriter();
        ZapisDxf.Zapisz(w,
        [
            new ZapisDxf.Element("EGB_Dzialka", [new Wspolrzedna(5000, 7000), new Wspolrzedna(5010, 7000), new Wspolrzedna(5010, 7020)], true),
            new ZapisDxf.Element("Opisy", [new Wspolrzedna(5001, 7001)], Tekst: "dz. 12/3"),
            new ZapisDxf.Element("Punkty:1", [new Wspolrzedna(1, 2)]),
        ], new Dictionary<string, int> { ["Opisy"] = ZapisDxf.KolorAci(0xFFFF0000) });
        var linie = w.ToString().Split("\r\n");
        // DXF alternates a group-code line with a value line; codes are trimmed because they may
        // be padded.
        var pary = Enumerable.Range(0, linie.Length / 2).Select(i => (Kod: linie[2 * i].Trim(), Wartosc: linie[2 * i + 1])).ToList();
        // Po returns the pairs of the first entity of that type, up to the next code 0.
        List<(string, string)> Po(string encja) =>
            pary.SkipWhile(p => p != ("0", encja)).Skip(1).TakeWhile(p => p.Kod != "0").ToList();

        Assert.Contains(("3", "ANSI_1250"), pary);
        // KolorAci maps opaque red 0xFFFF0000 to ACI colour 1 in the Opisy layer entry.
        Assert.Equal([("2", "Opisy"), ("70", "0"), ("62", "1"), ("6", "CONTINUOUS")], pary.SkipWhile(p => p != ("2", "Opisy")).Take(4));
        Assert.Contains(("70", "1"), Po("POLYLINE"));
        // Vertex (5000,7000) is written with 10 = 7000 and 20 = 5000, so geodetic Y becomes
        // drawing X.
        Assert.Equal([("8", "EGB_Dzialka"), ("10", "7000.0"), ("20", "5000.0"), ("30", "0.0")], Po("VERTEX"));
        Assert.Contains(("1", "dz. 12/3"), Po("TEXT"));
        // The colon in Punkty:1 becomes an underscore in the layer name.
        Assert.Equal(("8", "Punkty_1"), Po("POINT")[0]);
        Assert.Equal(("0", "EOF"), pary[^1]);
    }
}
