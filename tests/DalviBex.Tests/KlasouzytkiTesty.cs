using DalviBex.Rdzen;

namespace DalviBex.Tests;

/// <summary>Oznaczenia i reguły klasoużytków oraz rozliczenie klasoużytków działki.</summary>
public class KlasouzytkiTesty
{
    [Theory]
    [InlineData("R", "R", "IIIa", "RIIIa", true)]
    [InlineData("S", "R", "IVb", "S-RIVb", true)]
    [InlineData("Lzr", "Ps", "V", "Lzr-PsV", true)]
    [InlineData("B", "", "", "B", true)]
    [InlineData("dr", "", "", "dr", true)]
    [InlineData("R", "", "", "R", false)]        // grunt orny bez klasyfikacji
    [InlineData("Ł", "Ł", "IIIa", "ŁIIIa", false)] // podklasa tylko dla gruntów ornych
    [InlineData("B", "R", "IVa", "B-RIVa", false)] // zabudowa nie leży na klasyfikacji
    [InlineData("Ls", "Ls", "", "Ls", false)]
    public void OznaczenieIDopuszczalnosc(string ofu, string ozu, string ozk, string oznaczenie, bool dozwolone)
    {
        Assert.Equal(oznaczenie, new Klasouzytek { OFU = ofu, OZU = ozu, OZK = ozk }.Oznaczenie);
        Assert.Equal(dozwolone, RegulyKlasouzytkow.Dozwolone(ofu, ozu, ozk));
    }
}
