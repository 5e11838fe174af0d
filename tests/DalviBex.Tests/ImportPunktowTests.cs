using System.Text;
using DalviBex.Rdzen;

namespace DalviBex.Tests;

public class ImportPunktowTests
{
    [Theory]
    [InlineData("nr;x;y;h;opis\r\n1;5712345,10;6543210,20;101,5;słup\r\n2;5712350,00;6543215,00;;\r\n", ';', true)]
    [InlineData("5001 5712345.10 6543210.20 101.5 słup\n5002 5712350.00 6543215.00\n", ' ', false)]
    public void PlikXyhWDwochUkladachWchodziNaWarstwe(string tekst, char separator, bool naglowek)
    {
        var bajty = naglowek ? Encoding.GetEncoding(1250).GetBytes(tekst) : Encoding.UTF8.GetBytes(tekst);
        var t = ImportPunktow.TekstPliku(bajty);
        var f = ImportPunktow.Wykryj(t);
        Assert.Equal((separator, naglowek), (f.Separator, f.MaNaglowek));

        var w = ImportPunktow.Wczytaj(t, f);
        Assert.Equal(2, w.Featury.Count);
        var p = w.Featury[0];
        Assert.Equal(new Wspolrzedna(5712345.10, 6543210.20, 101.5), p.Punkty[0]);
        Assert.Equal("słup", naglowek ? p.Atrybuty!["opis"] : p.Kod);
        Assert.Null(w.Featury[1].H);
    }
}
