using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Źródła WFS mapy zasadniczej pobierane do warstw: osnowa geodezyjna (BDSOG) i granice (PRG) — menu
/// „Osnowy i granice” i zasilanie warstw danymi. Adres usługi z pliku <c>Konfiguracja/Uslugi/osnowa.txt</c>
/// albo <c>granice.txt</c> (<see cref="AdresUslugi"/>, np. lokalna zaślepka <c>http://127.0.0.1:5080/wfs</c>);
/// bez pliku — adres domyślny.
/// </summary>
public sealed class KatalogMapyZasadniczej
{
    /// <summary>
    /// Built when the catalogue is created, so the addresses are read from osnowa.txt and
    /// granice.txt then. A changed file takes effect only for a catalogue created later.
    /// </summary>
    public IReadOnlyList<ZrodloWfs> Zrodla { get; } =
    [
        new ZrodloWfs
        {
            // This source splits the network into two typenames, and only it sets a Znak. The
            // boundaries source leaves Znak unset.
            Nazwa = "Osnowa geodezyjna", Rejestr = "BDSOG",
            Url = AdresUslugi.Z("osnowa.txt", "https://osnowa.wfs.example/wfs"),
            Znak = "PunktOsnowy", Kolor = 0xFFD00000u,
            Warstwy =
            [
                new WarstwaWfs { Typename = "ms:osnowa_pozioma", Etykieta = "Osnowa pozioma" },
                new WarstwaWfs { Typename = "ms:osnowa_wysokosciowa", Etykieta = "Osnowa wysokościowa" },
            ],
        },
        new ZrodloWfs
        {
            Nazwa = "Granice obrębów", Rejestr = "PRG",
            Url = AdresUslugi.Z("granice.txt", "https://granice.wfs.example/wfs"),
            Kolor = 0xFF8000C0u,
            Warstwy = [new WarstwaWfs { Typename = "ms:granice_obrebow", Etykieta = "Granice obrębów" }],
        },
    ];
}
