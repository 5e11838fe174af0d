using System.Runtime.InteropServices;
using static DalviBex.Ui.TekstPdfium;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace DalviBex.Ui;

/// <summary>
/// Właściciel biblioteki PDFium w programie: jednorazowe <c>FPDF_InitLibrary</c>, zamek, pod którym idzie każde
/// wywołanie PDFium (biblioteka nie jest wielowątkowa), oraz rasteryzacja strony PDF do podglądu.
/// Bez biblioteki (<see cref="Dostepny"/> = false) podglądy się nie pokazują, a reszta programu działa.
/// </summary>
public static class CzytnikGeoPdf
{
    private const string Biblioteka = "pdfium";
    private const int FpdfAnnot = 0x01;          // rysuj adnotacje

    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    private static extern void FPDF_InitLibrary();

    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint FPDFBitmap_Create(int szer, int wys, int alfa);

    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    private static extern void FPDFBitmap_FillRect(nint bitmapa, int x, int y, int szer, int wys, uint kolor);

    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint FPDFBitmap_GetBuffer(nint bitmapa);

    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    private static extern int FPDFBitmap_GetStride(nint bitmapa);

    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    private static extern void FPDFBitmap_Destroy(nint bitmapa);

    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    private static extern void FPDF_RenderPageBitmap(nint bitmapa, nint strona, int x, int y, int szer, int wys, int obrot, int flagi);

    /// <summary>Zamek wszystkich wywołań PDFium.</summary>
    public static object Zamek { get; } = new();

    private static bool? _dostepny;

    /// <summary>Czy biblioteka PDFium jest obecna i zainicjowana (pierwsze pytanie ją inicjuje).</summary>
    public static bool Dostepny
    {
        get
        {
            // The lock also covers first use, so FPDF_InitLibrary runs at most once.
            lock (Zamek)
            {
                // The result is cached, failure included, so a missing library is not retried.
                if (_dostepny is { } d) return d;
                try
                {
                    FPDF_InitLibrary();
                    _dostepny = true;
                }
                catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
                {
                    DalviBex.Rdzen.Dziennik.Zapisz("PDFium niedostępne: " + ex.Message);
                    _dostepny = false;
                }
                return _dostepny.Value;
            }
        }
    }

    /// <summary>
    /// Obraz strony <paramref name="strona"/> (od zera) dokumentu PDF o szerokości <paramref name="szerokoscPx"/>
    /// (wysokość wg proporcji strony), na białym tle; null, gdy PDFium brak albo PDF/strona są nieczytelne.
    /// </summary>
    public static Bitmap? Miniatura(byte[] pdf, int szerokoscPx, int strona)
    {
        if (!Dostepny || pdf.Length == 0 || szerokoscPx <= 0) return null;
        lock (Zamek)
        {
            // The array stays pinned while PDFium reads the document from that address. It is
            // freed only after the document is closed.
            var uchwyt = GCHandle.Alloc(pdf, GCHandleType.Pinned);
            nint dok = 0, str = 0, bmp = 0;
            try
            {
                dok = FPDF_LoadMemDocument(uchwyt.AddrOfPinnedObject(), pdf.Length, null);
                // The page index must lie within 0..page count − 1.
                if (dok == 0 || strona < 0 || strona >= FPDF_GetPageCount(dok)) return null;
                str = FPDF_LoadPage(dok, strona);
                if (str == 0) return null;
                double w = FPDF_GetPageWidthF(str), h = FPDF_GetPageHeightF(str);
                if (w <= 0 || h <= 0) return null;
                // The height keeps the page proportion and is at least 1 px. An A4 page of 595×842
                // pt at 200 px gives 283 px.
                int szer = szerokoscPx, wys = Math.Max(1, (int)Math.Round(szerokoscPx * h / w));
                // Alpha 1 gives a BGRA buffer, matching Bgra8888 below.
                bmp = FPDFBitmap_Create(szer, wys, 1);
                if (bmp == 0) return null;
                // The white fill comes before rendering; otherwise areas the page leaves unpainted
                // stay transparent.
                FPDFBitmap_FillRect(bmp, 0, 0, szer, wys, 0xFFFFFFFF);
                FPDF_RenderPageBitmap(bmp, str, 0, 0, szer, wys, 0, FpdfAnnot);
                // The stride comes from PDFium and may exceed 4 × width.
                return new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Premul, FPDFBitmap_GetBuffer(bmp),
                    new PixelSize(szer, wys), new Vector(96, 96), FPDFBitmap_GetStride(bmp));
            }
            finally
            {
                // Release runs in reverse order of creation: bitmap, page, document, then the pin.
                if (bmp != 0) FPDFBitmap_Destroy(bmp);
                if (str != 0) FPDF_ClosePage(str);
                if (dok != 0) FPDF_CloseDocument(dok);
                uchwyt.Free();
            }
        }
    }
}
