using System.Text.Json.Serialization;
using SkiaSharp;

namespace DalviBex.Rdzen;

/// <summary>
/// Obraz zapisany w kompozycji (JSON projektu): bajty PNG albo JPEG w Base64 i wymiary w pikselach.
/// Dekodowanie do PDF robi <see cref="ObrazPdf"/>.
/// </summary>
public sealed class ObrazOsadzony
{
    /// <summary>Bajty pliku obrazu w Base64.</summary>
    public string Dane { get; set; } = "";
    public int SzerokoscPx { get; set; }
    public int WysokoscPx { get; set; }

    /// <summary>Szerokość do wysokości; 0 — obraz pusty.</summary>
    [JsonIgnore]
    public double Proporcja => SzerokoscPx > 0 && WysokoscPx > 0 ? (double)SzerokoscPx / WysokoscPx : 0;

    /// <summary>Rozmiar bajtów obrazu.</summary>
    [JsonIgnore]
    public long Bajtow => Dane.Length / 4 * 3 - (Dane.EndsWith("==") ? 2 : Dane.EndsWith('=') ? 1 : 0);

    public byte[] Bajty() => Convert.FromBase64String(Dane);

    /// <summary>
    /// Przyjmuje obraz: JPEG i PNG, które PDF osadza wprost, zostają bez zmian; inny obraz, który
    /// SkiaSharp odczyta (BMP, GIF, WebP, PNG z przeplotem…), zapisuje się jako PNG.
    /// </summary>
    /// <param name="format">„JPEG” albo „PNG”.</param>
    /// <param name="blad">Powód odmowy, gdy wynik jest null.</param>
    public static ObrazOsadzony? Wczytaj(byte[] dane, out string format, out string blad)
    {
        format = ""; blad = "";
        // Streams accepted here are stored byte for byte, without re-encoding.
        var pdf = ObrazPdf.ZDowolnychBajtow(dane);
        if (pdf == null)
        {
            try
            {
                using var bitmapa = SKBitmap.Decode(dane);
                if (bitmapa != null)
                {
                    using var png = bitmapa.Encode(SKEncodedImageFormat.Png, 100);
                    dane = png.ToArray();
                    // The result is re-parsed so that its dimensions come from the same PNG reader
                    // as the direct path.
                    pdf = ObrazPdf.ZBajtow(dane);
                }
            }
            catch (Exception e) { blad = e.Message; }
        }
        if (pdf == null)
        {
            // An exception message takes precedence; empty input gets its own reason.
            blad = blad.Length > 0 ? blad : dane.Length == 0 ? "brak danych" : "nieznany format obrazu";
            return null;
        }
        // Only the JPEG path sets a filter, so an empty Filtr means PNG.
        format = pdf.Filtr.Length > 0 ? "JPEG" : "PNG";
        return new ObrazOsadzony { Dane = Convert.ToBase64String(dane), SzerokoscPx = pdf.Szerokosc, WysokoscPx = pdf.Wysokosc };
    }
}
