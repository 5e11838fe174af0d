using System.Globalization;
using System.Text;

namespace DalviBex.Rdzen;

/// <summary>
/// Wydruk mapy w skali do SVG: kartka w milimetrach, okno mapy w marginesach, obiekty GML w skali
/// i obrocie arkusza, ramka, nagłówek i stopka z polami wydruku, metryczka, podziałka, strzałka
/// północy, krzyże siatki, przekreślenia i podkłady rastrowe. Ten sam rysunek zapisuje do PDF
/// <see cref="RendererPdf"/>.
/// </summary>
public static partial class RendererSvg
{
    /// <summary>Opcje wydruku: kartka, skala, marginesy okna mapy, dodatki i dane do pól.</summary>
    public record struct OpcjeWydruku
    {
        public OpcjeWydruku() { }

        // ---- kartka i okno mapy ----
        public double SzerokoscMm { get; init; } = 210;
        public double WysokoscMm { get; init; } = 297;
        public int Skala { get; init; } = 500;
        /// <summary>Obrót mapy w stopniach (przeciwnie do ruchu wskazówek zegara).</summary>
        public double ObrotStopni { get; init; }
        /// <summary>Środek okna mapy (gdy brak <see cref="Arkusze"/>).</summary>
        public Wspolrzedna Srodek { get; init; }
        /// <summary>Środki kolejnych arkuszy — każdy na osobnej stronie.</summary>
        public IReadOnlyList<Wspolrzedna>? Arkusze { get; init; }
        public double MarginesLewyMm { get; init; } = 10;
        public double MarginesGornyMm { get; init; } = 10;
        public double MarginesPrawyMm { get; init; } = 10;
        public double MarginesDolnyMm { get; init; } = 10;
        /// <summary>Wycinek treści — pierścienie w metrach terenu; poza nim mapa pusta.</summary>
        public IReadOnlyList<IReadOnlyList<Wspolrzedna>>? Maska { get; init; }
        /// <summary>Bez białej kartki pod spodem (wydruk na wzorcu).</summary>
        public bool BezTla { get; init; }

        // ---- dodatki ----
        public bool Obramowanie { get; init; }
        public double SzerokoscRamkiMm { get; init; } = 0.5;
        public bool Metryczka { get; init; }
        public bool StrzalkaPolnocy { get; init; }
        public bool Podzialka { get; init; }
        /// <summary>Krzyże siatki kwadratów co 10 cm kartki.</summary>
        public bool SiatkaKwadratow { get; init; }
        /// <summary>Krzyże siatki grubsze, z opisem współrzędnych.</summary>
        public bool SiatkaWyroznienie { get; init; }
        /// <summary>Nagłówek nad oknem mapy — wiersze z polami wydruku (<see cref="PolaWydruku"/>).</summary>
        public string Naglowek { get; init; } = "";
        public double NaglowekRozmiarMm { get; init; } = 3.5;
        public string Stopka { get; init; } = "";
        public double StopkaRozmiarMm { get; init; } = 2.5;
        /// <summary>Napisy wpisywane w pola wzorca (klamry z polami wydruku).</summary>
        public IReadOnlyList<NapisWzorca>? NapisyWzorca { get; init; }
        public IReadOnlyList<string>? PieczatkaWykonawcy { get; init; }
        public IReadOnlyList<string>? PieczatkaGeodety { get; init; }

        // ---- dane do pól wydruku i metryczki ----
        public string Nazwa { get; init; } = "";
        public string NumerPracy { get; init; } = "";
        public string Bazy { get; init; } = "";
        public string Uklad { get; init; } = "";
        public int Epsg { get; init; }
        public string NazwaPliku { get; init; } = "";
        /// <summary>Dalsze pola wydruku: nazwa pola (bez klamer) → wartość.</summary>
        public IReadOnlyDictionary<string, string>? PolaDodatkowe { get; init; }
        /// <summary>W PDF rzutnia z miarą geograficzną (GeoPDF) nad oknem mapy.</summary>
        public bool Georeferencja { get; init; }

        // ---- treść ----
        /// <summary>Gml:id obiektów, których rysunek zastępuje warstwa robocza — nie rysowane z bazy.</summary>
        public IReadOnlyCollection<string>? FiguryPodmienione { get; init; }
        /// <summary>Odcinki znaków przekreślenia w metrach terenu (<see cref="ZnakPrzekreslenia.Dla"/>).</summary>
        public IReadOnlyList<(Wspolrzedna S1, Wspolrzedna S2)>? Przekreslenia { get; init; }
        public uint KolorPrzekreslenia { get; init; } = 0xFFD32F2F;
        /// <summary>Podkłady rastrowe z plików, kryte <see cref="KryciePodkladu"/>.</summary>
        public IReadOnlyList<ArkuszPodkladu>? Podklady { get; init; }
        public double KryciePodkladu { get; init; } = 1;
        /// <summary>Podkład WMS pobrany w rozdzielczości wydruku.</summary>
        public IReadOnlyList<ArkuszPodkladu>? PodkladyWms { get; init; }
        /// <summary>Obrazy wstawione do danych roboczych, z georeferencją.</summary>
        public IReadOnlyList<ArkuszPodkladu>? Obrazy { get; init; }
        public double RozmiarZnakuMm { get; init; } = 2;
        public int SkalaRedakcyjna { get; init; }
    }

    /// <summary>Napis wpisany na kartkę w punkcie (mm od lewego górnego rogu); tekst może mieć pola wydruku.</summary>
    public sealed record NapisWzorca(string Tekst, double XMm, double YMm, double RozmiarPt, uint Kolor);

    /// <summary>Obraz z georeferencją: bajty PNG/JPEG pokrywające prostokąt terenu <paramref name="Zakres"/>
    /// (X północna, Y wschodnia).</summary>
    public sealed record ArkuszPodkladu(byte[] Bajty, Obwiednia Zakres);
}
