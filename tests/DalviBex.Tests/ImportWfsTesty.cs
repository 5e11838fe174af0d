/*
 * Checks WFS import. A GetFeature response is parsed into a named working layer of features with
 * code, number and gml:id. The layer is then clipped to a box and merged without duplicates, and
 * request URLs are built with a BBOX whose axis order follows the chosen CRS notation. Zrodlo is a
 * fixed source definition used only to build URLs. Odpowiedz mixes two points, one in URN form and
 * one in short EPSG form, with a line of another type.
 */
using DalviBex.Rdzen;

namespace DalviBex.Tests;

/// <summary>Pobieranie osnowy z usługi WFS: adresy zapytań i odczyt odpowiedzi do warstwy roboczej.</summary>
public sealed class ImportWfsTesty
{
    private static readonly ZrodloWfs Zrodlo = new()
    {
        Nazwa = "Osnowa", Url = "http://127.0.0.1:5080/wfs", Rejestr = "BDSOG", Epsg = 2180, Znak = "PunktOsnowy",
        Warstwy = [new WarstwaWfs { Typename = "ms:osnowa_pozioma", Etykieta = "Osnowa pozioma" }],
    };

    private const string Odpowiedz = """
        <wfs:FeatureCollection xmlns:wfs="http://www.opengis.net/wfs/2.0" xmlns:gml="http://www.opengis.net/gml/3.2" xmlns:ms="http://mapserver.gis.umn.edu/mapserver">
          <wfs:member><ms:osnowa_pozioma gml:id="o.1"><ms:msGeometry><gml:Point srsName="urn:ogc:def:crs:EPSG::2180"><gml:pos>487512.34 636820.11</gml:pos></gml:Point></ms:msGeometry><ms:numer>1001</ms:numer></ms:osnowa_pozioma></wfs:member>
          <wfs:member><ms:osnowa_pozioma gml:id="o.2"><ms:msGeometry><gml:Point srsName="EPSG:2180"><gml:pos>637015.47 487640.90</gml:pos></gml:Point></ms:msGeometry><ms:numer>1002</ms:numer></ms:osnowa_pozioma></wfs:member>
          <wfs:member><ms:granice gml:id="g.1"><ms:msGeometry><gml:LineString srsName="urn:ogc:def:crs:EPSG::2180"><gml:posList>487400 636700 487800 637100</gml:posList></gml:LineString></ms:msGeometry></ms:granice></wfs:member>
        </wfs:FeatureCollection>
        """;

    [Fact]
    public void OdpowiedzWfsDajeFiguryZeZnakiemINumerem_PrzycieteIBezPowtorek()
    {
        // The exception report at the end parses to a layer with no features instead of failing.
        var w = ImportWfs.Parsuj(Odpowiedz, "Osnowa", "PunktOsnowy", null, null, "BDSOG", null, null);

        Assert.Equal(("Osnowa", "BDSOG", 3), (w.Nazwa, w.Rejestr, w.Featury.Count));
        var p2 = w.Featury[1];
        Assert.Equal((487640.90, 637015.47), (p2.Punkty[0].X, p2.Punkty[0].Y));   // krótki zapis EPSG:n — osie E,N
        Assert.Equal(("1002", "PunktOsnowy", "o.2"), (p2.Numer, p2.Kod, p2.GmlId));
        Assert.True(OsnowaSprawozdania.Osnowa(p2.Kod));
        // A feature whose type is not the requested layer keeps its type name as code and is
        // recognised as a line.
        Assert.Equal((RodzajFeatury.Linia, "granice"), (w.Featury[2].Rodzaj, w.Featury[2].Kod));

        // In the box, o.2 lies inside, the line crosses it, and o.1 at (487512.34, 636820.11) lies
        // outside. For that box Przytnij returns (2,1).
        Assert.Equal((2, 1), ImportWfs.Przytnij(w, 487600, 637000, 487700, 637100));
        var ponownie = ImportWfs.Parsuj(Odpowiedz, "Osnowa", "PunktOsnowy", null, null, "BDSOG", null, null);
        // After clipping, only one of the three re-parsed features is added to the layer.
        Assert.Equal(1, ImportWfs.DopiszBezPowtorek(w, ponownie.Featury));
        Assert.Empty(ImportWfs.Parsuj("<ows:ExceptionReport xmlns:ows=\"http://www.opengis.net/ows/1.1\"/>", "x", null, null, null, null, null, null).Featury);
    }

    [Theory]
    [InlineData(ImportWfs.PostacBbox.Urn, "BBOX=10,20,30,40%2Curn%3Aogc%3Adef%3Acrs%3AEPSG%3A%3A2180")]
    [InlineData(ImportWfs.PostacBbox.KrotkiEpsg, "BBOX=20,10,40,30%2CEPSG%3A2180")]
    public void ZasiegWAdresieMaKolejnoscOsiZgodnaZZapisemUkladu(ImportWfs.PostacBbox postac, string bbox)
    {
        // The URN form keeps 10,20,30,40, while the short EPSG form swaps each coordinate pair to
        // 20,10,40,30.
        var url = ImportWfs.BudujUrl(Zrodlo, ["ms:osnowa_pozioma"], 10, 20, 30, 40, postac, null);
        Assert.StartsWith("http://127.0.0.1:5080/wfs?SERVICE=WFS&VERSION=2.0.0&REQUEST=GetFeature&TYPENAMES=ms%3Aosnowa_pozioma", url);
        // The expected fragment's remaining commas are replaced with %2C to match the encoded URL.
        Assert.Contains(bbox.Replace(",", "%2C"), url);
    }
}
