/*
 * Reads field placeholders from a PDF template, lays a template page over or under the first page
 * of a drawn map PDF, and joins several PDFs into one, all through native PDFium calls. Each
 * public method returns null when PDFium is not available, then holds CzytnikGeoPdf.Zamek for the
 * whole native sequence so that two calls never use PDFium at once. Input bytes are opened through
 * ZDokumentem, which pins the array and closes the document afterwards. New PDFs are written out
 * by Zapisz into memory.
 */
using System.Runtime.InteropServices;
using static DalviBex.Ui.TekstPdfium;
using System.Text.RegularExpressions;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Wzorzec wydruku (formularz PDF) przez PDFium: klamry pól wydruku w tekście wzorca (<see cref="Odczytaj"/>),
/// nałożenie strony wzorca na rysunek mapy albo pod niego (<see cref="Zloz"/>) oraz złożenie kilku plików PDF
/// w jeden (<see cref="Polacz"/>, operat). Dostęp do PDFium pod zamkiem <see cref="CzytnikGeoPdf.Zamek"/>.
/// </summary>
public static class WzorzecWydruku
{
    private const string Biblioteka = "pdfium";
    /// <summary>
    /// PDF points to millimetres: 25.4 mm per inch over 72 points per inch, about 0.3528; for
    /// example 72 pt gives 25.4 mm.
    /// </summary>
    private const double MmNaPt = 25.4 / 72;

    /// <summary>Klamra pola wydruku we wzorcu: tekst z polami ({numer}…), położenie linii bazowej [mm od lewego górnego
    /// rogu], wielkość pisma [pt] i kolor.</summary>
    public sealed record Klamra(string Tekst, double XMm, double YMm, double RozmiarPt, uint Kolor);

    /// <summary>Opis wzorca: klamry pól, które wydruk wypełnia napisami.</summary>
    public sealed record Opis(List<Klamra> Klamry);

    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint FPDF_CreateNewDocument();
    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    private static extern int FPDF_ImportPages(nint cel, nint zrodlo, string? strony, int indeks);
    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint FPDF_NewXObjectFromPage(nint cel, nint zrodlo, int stronaZrodla);
    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    private static extern void FPDF_CloseXObject(nint xobiekt);
    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint FPDF_NewFormObjectFromXObject(nint xobiekt);
    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    private static extern int FPDFPage_InsertObjectAtIndex(nint strona, nint obiekt, nuint indeks);
    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    private static extern void FPDFPage_InsertObject(nint strona, nint obiekt);
    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    private static extern int FPDFPage_GenerateContent(nint strona);
    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    private static extern int FPDFText_GetCharOrigin(nint tekst, int indeks, out double x, out double y);
    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    private static extern int FPDFText_GetFillColor(nint tekst, int indeks, out uint r, out uint g, out uint b, out uint a);
    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    private static extern int FPDF_SaveAsCopy(nint dokument, ref ZapisPliku zapis, uint flagi);

    /// <summary>FPDF_FILEWRITE: wersja i wskaźnik funkcji zapisu bloku.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ZapisPliku { public int Wersja; public nint ZapiszBlok; }

    /// <summary>
    /// Callback with the shape of FPDF_FILEWRITE's WriteBlock: the struct pointer, the data pointer
    /// and the block size, returning nonzero on success; CULong follows the width of C unsigned
    /// long on each platform.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ZapiszBlokFn(nint ten, nint dane, CULong rozmiar);

    /// <summary>Klamry pól ({…}) w tekście strony <paramref name="strona"/> wzorca; null — plik nie jest PDF albo PDFium brak.</summary>
    public static Opis? Odczytaj(byte[] pdf, int strona)
    {
        if (!CzytnikGeoPdf.Dostepny) return null;
        lock (CzytnikGeoPdf.Zamek)
            return ZDokumentem(pdf, dok =>
            {
                if (strona < 0 || strona >= FPDF_GetPageCount(dok)) return null;
                var s = FPDF_LoadPage(dok, strona);
                if (s == 0) return null;
                var t = FPDFText_LoadPage(s);
                try
                {
                    var klamry = new List<Klamra>();
                    // A page whose text layer cannot be loaded gives an empty description, not
                    // null.
                    if (t == 0) return new Opis(klamry);
                    double wys = FPDF_GetPageHeightF(s);
                    int n = FPDFText_CountChars(t);
                    var znaki = new System.Text.StringBuilder();
                    // Each PDFium character index must stay exactly one char in the builder, so
                    // that a regex match index can be passed back to PDFium. Code points outside
                    // the basic plane or inside the surrogate range would take two chars or none,
                    // so they become '?'.
                    for (int i = 0; i < n; i++) znaki.Append(FPDFText_GetUnicode(t, i) is var k and (< 0xD800 or (> 0xDFFF and <= 0x10FFFF)) && char.ConvertFromUtf32((int)k) is { Length: 1 } z ? z[0] : '?');
                    // One opening brace, at least one character that is neither a brace nor a line
                    // break, then a closing brace, as in "{numer}"; nested or multi-line braces do
                    // not match.
                    foreach (Match m in Regex.Matches(znaki.ToString(), @"\{[^{}\r\n]+\}"))
                    {
                        // The position is that of the opening brace, the first character of the
                        // match.
                        FPDFText_GetCharOrigin(t, m.Index, out var x, out var y);
                        // The colour is packed as ARGB. When PDFium cannot give the fill colour,
                        // opaque black is used.
                        uint kolor = FPDFText_GetFillColor(t, m.Index, out var r, out var g, out var b, out var a) != 0
                            ? (a << 24) | (r << 16) | (g << 8) | b : 0xFF000000;
                        // PDFium measures y upward from the bottom edge, so it is flipped: a page
                        // height of 842 pt and y = 800 give (842 − 800) × 0.3528 ≈ 14.8 mm from
                        // the top.
                        klamry.Add(new Klamra(m.Value, x * MmNaPt, (wys - y) * MmNaPt, FPDFText_GetFontSize(t, m.Index), kolor));
                    }
                    return new Opis(klamry);
                }
                finally
                {
                    // The text page is closed before the page it was loaded from.
                    if (t != 0) FPDFText_ClosePage(t);
                    FPDF_ClosePage(s);
                }
            });
    }

    /// <summary>
    /// Strona <paramref name="stronaWzorca"/> wzorca nałożona na pierwszą stronę rysunku (<paramref name="podSpodem"/> —
    /// pod rysunek). Null, gdy któregoś pliku nie da się wczytać.
    /// </summary>
    public static byte[]? Zloz(byte[] rysunek, byte[] wzorzec, int stronaWzorca, bool podSpodem)
    {
        if (!CzytnikGeoPdf.Dostepny) return null;
        lock (CzytnikGeoPdf.Zamek)
            return ZDokumentem(rysunek, dok => ZDokumentem(wzorzec, wz =>
            {
                // The drawing must have at least one page, since only its first page receives the
                // template.
                if (stronaWzorca < 0 || stronaWzorca >= FPDF_GetPageCount(wz) || FPDF_GetPageCount(dok) < 1) return null;
                // The XObject is built in the drawing document from the template page. That is why
                // the template document is still open inside the nested call.
                var x = FPDF_NewXObjectFromPage(dok, wz, stronaWzorca);
                if (x == 0) return null;
                var s = FPDF_LoadPage(dok, 0);
                try
                {
                    var forma = FPDF_NewFormObjectFromXObject(x);
                    if (s == 0 || forma == 0) return null;
                    // Appending puts the form last, so it is painted over the drawing; index 0
                    // paints it first, under the drawing.
                    if (!podSpodem) FPDFPage_InsertObject(s, forma);
                    else if (FPDFPage_InsertObjectAtIndex(s, forma, 0) == 0) return null;
                    // The page content must be regenerated before saving, or the saved copy would
                    // not contain the inserted form.
                    return FPDFPage_GenerateContent(s) != 0 ? Zapisz(dok) : null;
                }
                finally
                {
                    if (s != 0) FPDF_ClosePage(s);
                    FPDF_CloseXObject(x);
                }
            }));
    }

    /// <summary>Pliki PDF złożone po kolei w jeden; null, gdy któregoś nie da się wczytać.</summary>
    public static byte[]? Polacz(IReadOnlyList<byte[]> pliki)
    {
        if (!CzytnikGeoPdf.Dostepny) return null;
        lock (CzytnikGeoPdf.Zamek)
        {
            var cel = FPDF_CreateNewDocument();
            try
            {
                foreach (var p in pliki)
                    if (ZDokumentem(p, zr => FPDF_ImportPages(cel, zr, null, FPDF_GetPageCount(cel)) != 0 ? Array.Empty<byte>() : null) is null)
                        return null;
                return Zapisz(cel);
            }
            finally { FPDF_CloseDocument(cel); }
        }
    }

    private static T? ZDokumentem<T>(byte[] pdf, Func<nint, T?> praca) where T : class
    {
        // The array is pinned because PDFium reads the document straight from this memory. The
        // document is closed before the handle is freed.
        var uchwyt = GCHandle.Alloc(pdf, GCHandleType.Pinned);
        var dok = FPDF_LoadMemDocument(uchwyt.AddrOfPinnedObject(), pdf.Length, null);
        try { return dok == 0 ? null : praca(dok); }
        finally
        {
            if (dok != 0) FPDF_CloseDocument(dok);
            uchwyt.Free();
        }
    }

    private static byte[]? Zapisz(nint dok)
    {
        using var wyjscie = new MemoryStream();
        ZapiszBlokFn blok = (_, dane, rozmiar) =>
        {
            // Each block PDFium hands over is copied into a managed buffer and appended to the
            // stream.
            var bufor = new byte[(int)rozmiar.Value];
            Marshal.Copy(dane, bufor, 0, bufor.Length);
            wyjscie.Write(bufor);
            return 1;
        };
        // The version field is set to 1 and the callback is passed as a native function pointer.
        var zapis = new ZapisPliku { Wersja = 1, ZapiszBlok = Marshal.GetFunctionPointerForDelegate(blok) };
        bool ok = FPDF_SaveAsCopy(dok, ref zapis, 0) != 0;
        // This keeps the delegate alive until the native save has finished, so its function
        // pointer stays valid during FPDF_SaveAsCopy.
        GC.KeepAlive(blok);
        return ok ? wyjscie.ToArray() : null;
    }
}
