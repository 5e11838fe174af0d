/*
 * Turns JPEG or PNG bytes into an image object ready to embed in a PDF. JPEG data is kept
 * unchanged, with only its frame header read for size and component count, and is tagged with the
 * /DCTDecode filter. PNG data is parsed chunk by chunk, its IDAT stream is inflated, and each row
 * is unfiltered and expanded to 8-bit RGB composited onto white, with an empty filter string. The
 * file and byte entry points both try JPEG first and fall back to PNG, returning null when neither
 * parser accepts the data. The constructor is private, so instances come only from these parsers.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;

namespace DalviBex.Rdzen
{
    /// Obraz gotowy do osadzenia w PDF: surowe piksele RGB albo strumień JPEG (DCTDecode).
    public sealed class ObrazPdf
    {
        public int Szerokosc { get; }
        public int Wysokosc { get; }
        /// Surowe piksele RGB (3 bajty/piksel) albo niezmieniony strumień JPEG.
        public byte[] Dane { get; }
        /// Filtr wydobyty z oryginalnego strumienia, jeśli to JPEG (""/"/DCTDecode").
        public string Filtr { get; }
        /// Liczba składowych koloru (1 — gray, 3 — RGB).
        public int Skladowych { get; private init; } = 3;

        private ObrazPdf(int szer, int wys, byte[] dane, string filtr)
        { Szerokosc = szer; Wysokosc = wys; Dane = dane; Filtr = filtr; }

        // --- JPEG (DCTDecode): bez przekodowania, tylko parsowanie nagłówka SOF ---

        /// Wczytuje obraz z pliku: jeśli to JPEG — przekazuje strumień bez przekodowania, w przeciwnym razie
        /// próbuje PNG (zdekompresowany flate). Zwraca null, gdy format nieobsługiwany lub I/O się nie udało.
        public static ObrazPdf? ZPliku(string sciezka)
        {
            try
            {
                if (!File.Exists(sciezka))
                {
                    Dziennik.Zapisz("Obraz: brak pliku " + sciezka);
                    return null;
                }
                var dane = File.ReadAllBytes(sciezka);
                // The JPEG check runs first and rejects anything without the FF D8 start marker,
                // so non-JPEG bytes are then handed unchanged to the PNG parser.
                var wynik = Jpeg(dane) ?? ZBajtow(dane);
                // The log tells raw RGB from JPEG by the filter string: an empty filter is logged
                // as "surowy".
                Dziennik.Zapisz(wynik != null
                    ? $"Obraz: {sciezka} — {wynik.Szerokosc}x{wynik.Wysokosc}, {(wynik.Filtr.Length > 0 ? wynik.Filtr : "surowy")}, {wynik.Dane.Length} B"
                    : $"Obraz: {sciezka} ({dane.Length} B) — format nieobsługiwany");
                return wynik;
            }
            catch (Exception e)
            {
                // Any exception from reading or parsing is logged and turned into null, so callers
                // only ever see null as the failure value.
                Dziennik.Zapisz("Obraz: błąd odczytu — " + e.Message);
                return null;
            }
        }

        /// Szuka w strumieniu ramki SOF (0xFFC0–0xFFCF) i czyta szerokość/wysokość/liczbę składowych.
        private static ObrazPdf? Jpeg(byte[] d)
        {
            // 0xFF 0xD8 is the JPEG start-of-image marker, and the length check guarantees the
            // first segment header can be read.
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return null;   // nie JPEG
            int i = 2;
            // Each marker is 0xFF plus a code byte, and most are followed by a two-byte big-endian
            // length that counts itself but not the marker bytes.
            while (i + 3 < d.Length)
            {
                // Bytes that are not 0xFF are stepped over one at a time until the next marker.
                if (d[i] != 0xFF) { i++; continue; }
                byte znacznik = d[i + 1];
                // Restart markers D0–D7, a repeated start marker and 0x01 carry no length field,
                // so only the two marker bytes are skipped.
                if (znacznik is 0xD0 or 0xD1 or 0xD2 or 0xD3 or 0xD4 or 0xD5 or 0xD6 or 0xD7 or 0xD8 or 0x01)
                { i += 2; continue; }                                      // markery bez długości
                int dlugosc = (d[i + 2] << 8) | d[i + 3];
                // Codes C4, C8 and CC lie inside C0–CF but are not frame headers, so they are
                // excluded.
                bool sof = znacznik is >= 0xC0 and <= 0xCF && znacznik != 0xC4 && znacznik != 0xC8 && znacznik != 0xCC;
                if (sof && i + 9 < d.Length)
                {
                    // After the length comes one precision byte at i+4, then height and width as
                    // big-endian 16-bit values, then the component count at i+9.
                    int wys = (d[i + 5] << 8) | d[i + 6];
                    int szer = (d[i + 7] << 8) | d[i + 8];
                    int sk = d[i + 9];
                    // sanity-check: szerokość/wysokość niezerowe, liczba składowych 1 (gray) lub 3 (RGB).
                    if (szer == 0 || wys == 0) return null;
                    if (sk != 1 && sk != 3) return null;
                    // The whole original byte array is kept as the data, so the PDF reader decodes
                    // it through DCTDecode.
                    return new ObrazPdf(szer, wys, d, "/DCTDecode") { Skladowych = sk };
                }
                // Skips the two marker bytes plus the segment length: a segment at i=20 with
                // length 16 moves i to 38.
                i += 2 + dlugosc;
            }
            return null;
        }

        // --- PNG (FlateDecode): parsowanie chunków + rekonstrukcja wierszy zgodnie z filtrami PNG ---

        /// Próbuje wczytać dowolny obraz: najpierw JPEG, potem PNG. Zwraca null gdy nieobsługiwane.
        public static ObrazPdf? ZDowolnychBajtow(byte[] bajty)
            => Jpeg(bajty) ?? ZBajtow(bajty);

        public static ObrazPdf? ZBajtow(byte[] png)
        {
            // ósmobitowe RGB/RGBA/gray/paleta — jedyne warianty często używane w dokumentach.
            if (png.Length < 8 || png[0] != 0x89 || png[1] != 'P' || png[2] != 'N' || png[3] != 'G')
                return null;
            // barwa starts at -1, so data without an IHDR chunk reaches the bpp default of 0 and
            // is rejected.
            int szerokosc = 0, wysokosc = 0, bitDepth = 0, barwa = -1, interlace = 0;
            var idat = new MemoryStream();
            byte[]? paleta = null, trns = null;
            int i = 8;
            // Each chunk is a 4-byte big-endian length, a 4-byte ASCII type, the data and a 4-byte
            // CRC; the loop stops on truncated data or at IEND.
            while (i + 8 <= png.Length)
            {
                int dlugosc = Int32(png, i);
                string typ = System.Text.Encoding.ASCII.GetString(png, i + 4, 4);
                int daneOff = i + 8;
                if (daneOff + dlugosc > png.Length) break;
                switch (typ)
                {
                    case "IHDR":
                        szerokosc = Int32(png, daneOff);
                        wysokosc = Int32(png, daneOff + 4);
                        bitDepth = png[daneOff + 8];
                        barwa = png[daneOff + 9];
                        // Offset 12 skips the compression and filter-method bytes of IHDR.
                        interlace = png[daneOff + 12];
                        break;
                    case "PLTE": paleta = png[daneOff..(daneOff + dlugosc)]; break;
                    case "tRNS": trns = png[daneOff..(daneOff + dlugosc)]; break;
                    // IDAT chunks are appended in order because together they form a single zlib
                    // stream.
                    case "IDAT": idat.Write(png, daneOff, dlugosc); break;
                }
                if (typ == "IEND") break;
                i = daneOff + dlugosc + 4; // pomiń CRC
            }
            // Indexed (kolory 3) dopuszczalne, pod warunkiem że mamy paletę; interlace=Adam7 niedozwolone.
            if (szerokosc <= 0 || wysokosc <= 0 || bitDepth != 8 || interlace != 0) return null;
            // Bytes per pixel at bit depth 8, which is also the left-neighbour distance used by
            // the row filters.
            int bpp = barwa switch
            {
                0 => 1, // gray 8-bit
                2 => 3, // RGB 8-bit
                3 => 1, // indexed: 1 bajt na piksel = indeks w palecie
                4 => 2, // gray + alpha
                6 => 4, // RGBA
                _ => 0
            };
            if (bpp == 0) return null;
            if (barwa == 3 && paleta == null) return null;

            byte[] surowe;
            try
            {
                // Writing left the stream position at its end, so it is rewound before
                // decompressing.
                idat.Position = 0;
                using var z = new ZLibStream(idat, CompressionMode.Decompress);
                using var ms = new MemoryStream();
                z.CopyTo(ms);
                surowe = ms.ToArray();
            }
            catch { return null; }

            int rzadWBajtach = szerokosc * bpp;
            // Each row is preceded by one filter byte, so a width of 10 in RGB needs 31 bytes per
            // row; the long cast keeps the product from overflowing int.
            if (surowe.Length < (long)(rzadWBajtach + 1) * wysokosc) return null;

            var rgb = new byte[szerokosc * wysokosc * 3];
            // Starts as all zeros, which is the "row above" the PNG filters assume for the first
            // row.
            var poprzedni = new byte[rzadWBajtach];
            var biezaca = new byte[rzadWBajtach];
            for (int y = 0; y < wysokosc; y++)
            {
                int off = y * (rzadWBajtach + 1);
                byte filtr = surowe[off];
                Array.Copy(surowe, off + 1, biezaca, 0, rzadWBajtach);
                Odfiltruj(filtr, biezaca, poprzedni, bpp);
                for (int x = 0; x < szerokosc; x++)
                {
                    int p = x * bpp;
                    int o = (y * szerokosc + x) * 3;
                    // Wprost do wartości pojedynczej składowej RGB.
                    byte r, g, b;
                    int alfa = 255;
                    switch (barwa)
                    {
                        case 0: { byte gray = biezaca[p]; b = gray; g = gray; r = gray; break; }
                        case 4: { byte gray = biezaca[p]; b = gray; g = gray; r = gray; alfa = biezaca[p + 1]; break; }
                        case 2: { r = biezaca[p]; g = biezaca[p + 1]; b = biezaca[p + 2]; break; }
                        case 6: { r = biezaca[p]; g = biezaca[p + 1]; b = biezaca[p + 2]; alfa = biezaca[p + 3]; break; }
                        default: // indexed
                        {
                            int idx = biezaca[p];
                            // A palette index past the end of the palette produces white.
                            if (paleta == null || idx * 3 + 2 >= paleta.Length)
                            { r = b = g = 255; }
                            else
                            { r = paleta[idx * 3]; g = paleta[idx * 3 + 1]; b = paleta[idx * 3 + 2]; }
                            // For indexed images tRNS holds one alpha per palette entry, and
                            // entries beyond its length stay opaque.
                            if (trns != null && idx < trns.Length) alfa = trns[idx];
                            break;
                        }
                    }
                    // PDF DeviceRGB nie ma kanału alfa — składam nieprzezroczyście z białym tłem.
                    if (alfa < 255)
                    {
                        // Blends with white: alpha 128 over r=0 gives (0 + 255·127)/255 = 127.
                        r = (byte)((r * alfa + 255 * (255 - alfa)) / 255);
                        g = (byte)((g * alfa + 255 * (255 - alfa)) / 255);
                        b = (byte)((b * alfa + 255 * (255 - alfa)) / 255);
                    }
                    rgb[o] = r; rgb[o + 1] = g; rgb[o + 2] = b;
                }
                // przełącz wiersze (poprzedni ← biezaca, biezaca ← poprzedni)
                (poprzedni, biezaca) = (biezaca, poprzedni);
            }
            // An empty filter marks the data as raw RGB.
            return new ObrazPdf(szerokosc, wysokosc, rgb, "");
        }

        /// <summary>
        /// Reverses PNG row filters in place. a is the byte bpp positions to the left, b the byte
        /// above and c the byte above-left, with 0 outside the row. The pass must run left to right
        /// because w[x-bpp] has to be reconstructed already. Byte casts wrap sums modulo 256, and
        /// unknown filter types leave the bytes unchanged.
        /// </summary>
        private static void Odfiltruj(byte filtr, byte[] w, byte[] poprz, int bpp)
        {
            for (int x = 0; x < w.Length; x++)
            {
                int a = x < bpp ? 0 : w[x - bpp];
                int b = poprz[x];
                int c = x < bpp ? 0 : poprz[x - bpp];
                w[x] = filtr switch
                {
                    1 => (byte)(w[x] + a),
                    2 => (byte)(w[x] + b),
                    3 => (byte)(w[x] + (a + b) / 2),
                    4 => (byte)(w[x] + Paeth(a, b, c)),
                    _ => w[x]
                };
            }
        }

        /// <summary>
        /// Returns whichever of a, b, c is closest to a+b-c, with ties going to a, then b. For
        /// example, a=10, b=20, c=15 gives p=15 and distances 5, 5, 0, so the result is c.
        /// </summary>
        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c;
            int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            if (pa <= pb && pa <= pc) return a;
            if (pb <= pc) return b;
            return c;
        }

        /// <summary>
        /// Reads a big-endian 32-bit value; values with the top bit set come out negative.
        /// </summary>
        private static int Int32(byte[] d, int i) =>
            (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];
    }
}
