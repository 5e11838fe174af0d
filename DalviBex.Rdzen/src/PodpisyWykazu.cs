using System;

namespace DalviBex.Rdzen;

/// <summary>
/// Część podpisowa wykazów: data i sporządzający, pieczęć wykonawcy
/// oraz pieczęć kierownika prac geodezyjnych (gdy znana).
/// </summary>
public static class PodpisyWykazu
{
    private const string NapisKierownika = "Kierownik prac geodezyjnych:";
    /// <summary>
    /// Points per millimetre: 72 / 25.4.
    /// </summary>
    private const double PunktyNaMm = 2.834645669291339;

    /// <summary>
    /// Rysuje podpisy od <paramref name="gornyY"/> w dół. Pieczęć geodety dosunięta
    /// do <paramref name="prawyKraniec"/>; pieczęć wykonawcy wyśrodkowana na
    /// <paramref name="srodekFirmyPreferowany"/>, a gdy nie mieści się obok daty
    /// i sporządzającego — pod nimi od lewej. Brak pieczątki daje wiersz kropek z opisem.
    /// </summary>
    public static void Rysuj(StronaPdf s, double gornyY, double lewyX, double prawyKraniec,
        double srodekFirmyPreferowany, double? yKropek,
        System.Collections.Generic.IReadOnlyList<string>? pieczatkaFirmy,
        System.Collections.Generic.IReadOnlyList<string>? pieczatkaGeodety,
        string? sporzadzil)
    {
        // The date and the author line are drawn 10 mm and 16 mm below gornyY. The firm's stamp
        // must keep clear of both.
        s.Para("Data sporządzenia: ", Daty.ZRokiem(DateTime.Now),
            lewyX, gornyY + 10, 9);
        s.Para("Sporządził: ", sporzadzil ?? "……",
            lewyX, gornyY + 16, 9);

        // Pieczęć wykonawcy nie może nachodzić na datę i sporządzającego.
        double szerokoscEtykiet = Math.Max(
            StronaPdf.SzerokoscPary("Data sporządzenia: ", Daty.ZRokiem(DateTime.Now), 9),
            StronaPdf.SzerokoscPary("Sporządził: ", sporzadzil ?? "……", 9));
        // The firm's stamp may start no closer than 8 mm right of the wider of the two label
        // pairs.
        double minXFirmy = lewyX + szerokoscEtykiet + 8;

        // The surveyor column is as wide as the wider of its stamp and its caption, so both share
        // one centre.
        double szerokosc = Math.Max(
            pieczatkaGeodety != null && pieczatkaGeodety.Count > 0
                ? PieczatkaPdf.Szerokosc(pieczatkaGeodety, 9)
                : 0,
            StronaPdf.Szerokosc(NapisKierownika, 9, druk: false) / PunktyNaMm);
        // The column is flush with prawyKraniec: with an edge of 190 and a width of 50, the centre
        // is 165 and the left edge is 140.
        double srodekKierownika = prawyKraniec - szerokosc / 2;
        s.TekstSrodek(NapisKierownika,
            srodekKierownika - 40, srodekKierownika + 40, gornyY + 5.5,
            rozmiar: 9, kursywa: false, druk: false);
        if (pieczatkaFirmy != null && pieczatkaFirmy.Count > 0)
        {
            double szerokoscPieczatki = PieczatkaPdf.Szerokosc(pieczatkaFirmy, 9);
            // The stamp's right edge is the nearer of its preferred right edge and a point 8 mm
            // left of the surveyor column. Example: a preferred centre of 100, a stamp width of 40
            // and a column edge of 140 give a right edge of min(120, 132) = 120, so x is 80.
            double xFirma = Math.Min(srodekFirmyPreferowany + szerokoscPieczatki / 2,
                                     srodekKierownika - szerokosc / 2 - 8) - szerokoscPieczatki;
            // If the stamp would overlap the labels, it goes below them at gornyY + 21, starting
            // from lewyX.
            if (xFirma >= minXFirmy)
                PieczatkaPdf.Rysuj(s, pieczatkaFirmy, xFirma, gornyY + 6, 9);
            else
                PieczatkaPdf.Rysuj(s, pieczatkaFirmy, lewyX, gornyY + 21, 9);
        }
        else Kropki(s, "(podpis i pieczęć wykonawcy)",
            srodekFirmyPreferowany, yKropek ?? gornyY + 16);

        if (pieczatkaGeodety != null && pieczatkaGeodety.Count > 0)
        {
            PieczatkaPdf.Rysuj(s, pieczatkaGeodety,
                srodekKierownika - szerokosc / 2, gornyY + 6, 9);
            // With a stamp drawn, the dotted signature line is skipped.
            return;
        }
        Kropki(s, "(podpis i pieczęć kierownika prac geodezyjnych)",
            srodekKierownika, yKropek ?? gornyY + 16);
    }

    /// <summary>Wiersz „.... (opis)" o szerokości opisu powiększonej
    /// o 20 mm, żeby wyglądało jak linia podpisu.</summary>
    private static void Kropki(StronaPdf s, string opis, double srodekMm, double yMm)
    {
        // The dotted line is 20 mm wider than its 7 pt caption.
        double szerokosc = StronaPdf.Szerokosc(opis, 7, druk: false) / PunktyNaMm + 20;
        double start = srodekMm - szerokosc / 2;
        // The number of 9 pt dots that fill the width is truncated, and at least four are drawn.
        int sztuk = (int)(szerokosc
            / (StronaPdf.Szerokosc(".", 9, druk: false) / PunktyNaMm));
        s.Tekst(new string('.', Math.Max(sztuk, 4)),
            start, yMm, 9, druk: false);
        s.TekstSrodek(opis, start, start + szerokosc, yMm + 4,
            rozmiar: 7, kursywa: false, druk: false);
    }
}
