using System.IO.Compression;
using System.Text;
using DalviBex.Rdzen;

namespace DalviBex.Tests;

public class ZakresKcdTesty
{
    /// <summary>Kontener KCD: sygnatura, kilka bajtów nagłówka i tekst w strumieniu zlib.</summary>
    private static byte[] Kcd(string tekst)
    {
        var ms = new MemoryStream();
        ms.Write("KCD\u0001\0\0"u8);
        // Disposing the zlib stream before ToArray writes its trailer; leaveOpen keeps the
        // MemoryStream usable.
        using (var zl = new ZLibStream(ms, CompressionLevel.Optimal, leaveOpen: true))
            zl.Write(Encoding.Latin1.GetBytes(tekst));
        return ms.ToArray();
    }

    [Fact]
    public void Czyta_zamkniete_obrysy_wskazanego_elementu()
    {
        var dane = Kcd(":E1\r\na18,KERG 12/2024\r\np200.5,100\r\np210,100\r\np210,110\r\np200.5,100\r\n"
            + ":E2\np0,0\np1,0\np1,1\n"    // inny element
            + ":E1\np5,5\np6,6\n");        // za mało punktów na obrys
        // Single: both the E2 block and the two-point E1 block must be skipped.
        var z = Assert.Single(ZakresKcd.Odczytaj(dane, "1"));

        Assert.Equal("KERG 12/2024", z.Numer);
        // w pliku „p” to wschodnia, północna; obrys domknięty jednym punktem końcowym
        Assert.Equal([new(100, 200.5), new(100, 210), new(110, 210), new(100, 200.5)], z.Pierscien);
        // Input without the KCD signature yields an empty result, not an exception.
        Assert.Empty(ZakresKcd.Odczytaj("GML"u8.ToArray(), "1"));
    }
}
