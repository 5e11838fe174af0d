/*
 * Reads the first page of a PDF held in memory through native PDFium calls and returns its text
 * fragments, checkbox squares and page size. Text runs top to bottom in the page's character
 * order. Consecutive characters are merged into one fragment while they stay on the same line, sit
 * close together and share a font size. Separately, page path objects are sorted into small square
 * boxes and short diagonal strokes. A box counts as ticked when a stroke's centre lies inside it.
 * Vertical coordinates are flipped so they are measured from the top of the page.
 */
using System.Runtime.InteropServices;
using System.Text;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Wyodrebnienie warstwy tresci z PDF przez PDFium: tekst z pozycjami (sklejany w fragmenty
/// w obrebie linii) oraz pola wyboru (male kwadratowe sciezki, zaznaczone gdy wewnatrz lezy
/// skos) ze wspolrzednymi liczonymi od gory strony.
/// Dostep do PDFium zawsze pod zamkiem CzytnikGeoPdf, wywolania synchroniczne.
/// </summary>
public static class TekstPdfium
{
    private const string Biblioteka = "pdfium";
    /// <summary>
    /// PDFium's page-object type code for a path; only objects of this type are examined for
    /// checkboxes.
    /// </summary>
    private const int ObiektSciezka = 2; // FPDF_PAGEOBJ_PATH

    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint FPDF_LoadMemDocument(nint dane, int rozmiar, string? haslo);

    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void FPDF_CloseDocument(nint dokument);

    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int FPDF_GetPageCount(nint dokument);

    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint FPDF_LoadPage(nint dokument, int indeks);

    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void FPDF_ClosePage(nint strona);

    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    internal static extern float FPDF_GetPageWidthF(nint strona);

    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    internal static extern float FPDF_GetPageHeightF(nint strona);

    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint FPDFText_LoadPage(nint strona);

    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void FPDFText_ClosePage(nint tekst);

    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int FPDFText_CountChars(nint tekst);

    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    internal static extern uint FPDFText_GetUnicode(nint tekst, int indeks);

    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    internal static extern double FPDFText_GetFontSize(nint tekst, int indeks);

    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    private static extern int FPDFText_GetCharBox(nint tekst, int indeks,
        out double lewo, out double prawo, out double dol, out double gora);

    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    private static extern int FPDFPage_CountObjects(nint strona);

    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint FPDFPage_GetObject(nint strona, int indeks);

    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    private static extern int FPDFPageObj_GetType(nint obiekt);

    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    private static extern int FPDFPageObj_GetBounds(nint obiekt,
        out float lewo, out float dol, out float prawo, out float gora);

    [DllImport(Biblioteka, CallingConvention = CallingConvention.Cdecl)]
    private static extern int FPDFPath_CountSegments(nint sciezka);

    /// <summary>Wyodrebnia pierwsza strone: fragmenty tekstu i pola wyboru.</summary>
    public static Strona? PierwszaStrona(byte[] dane)
    {
        // Returns null without taking the lock when the reader reports it is unavailable or the
        // buffer is empty.
        if (!CzytnikGeoPdf.Dostepny || dane.Length == 0) return null;
        lock (CzytnikGeoPdf.Zamek)
        {
            // The array is pinned so its address stays fixed while PDFium reads from it. It is
            // released in the finally block only after the document has been closed.
            var uchwyt = GCHandle.Alloc(dane, GCHandleType.Pinned);
            var dok = nint.Zero;
            var str = nint.Zero;
            var tekst = nint.Zero;
            try
            {
                dok = FPDF_LoadMemDocument(uchwyt.AddrOfPinnedObject(), dane.Length, null);
                // Null is returned for a buffer PDFium cannot parse and for a document with no
                // pages.
                if (dok == nint.Zero || FPDF_GetPageCount(dok) < 1) return null;
                str = FPDF_LoadPage(dok, 0);
                if (str == nint.Zero) return null;
                // Page width and height are in PDF points. The height is passed on to flip
                // PDFium's bottom-up Y axis.
                double szer = FPDF_GetPageWidthF(str), wys = FPDF_GetPageHeightF(str);
                tekst = FPDFText_LoadPage(str);
                // If the text layer fails to load, the fragment list is empty but checkboxes are
                // still collected.
                var frag = tekst == nint.Zero ? [] : Fragmenty(tekst, wys);
                var pola = PolaWyboru(str, wys);
                return new Strona(frag, pola, szer, wys);
            }
            finally
            {
                // Handles are closed in the reverse order of opening: text page, then page, then
                // document.
                if (tekst != nint.Zero) FPDFText_ClosePage(tekst);
                if (str != nint.Zero) FPDF_ClosePage(str);
                if (dok != nint.Zero) FPDF_CloseDocument(dok);
                uchwyt.Free();
            }
        }
    }

    private static List<FragmentPdf> Fragmenty(nint tekst, double wys)
    {
        var wynik = new List<FragmentPdf>();
        var sb = new StringBuilder();
        // x0/x1 and y0/y1 are the open fragment's left/right and top/bottom edges in top-down
        // coordinates. pismo is its font size, and jest marks whether a fragment is open.
        double x0 = 0, x1 = 0, y0 = 0, y1 = 0, pismo = 0;
        bool jest = false;
        void Zamknij()
        {
            // Fragments made only of whitespace are dropped.
            if (jest && sb.ToString().Trim().Length > 0)
                wynik.Add(new FragmentPdf(sb.ToString(), x0, y0, x1, y1, pismo));
            sb.Clear(); jest = false;
        }

        int il = FPDFText_CountChars(tekst);
        for (int i = 0; i < il; i++)
        {
            uint code = FPDFText_GetUnicode(tekst, i);
            // A line break or a zero code ends the current fragment.
            if (code == '\n' || code == '\r' || code == 0) { Zamknij(); continue; }
            // A character whose box cannot be read also ends the current fragment.
            if (FPDFText_GetCharBox(tekst, i, out double l, out double p, out double dol, out double gora) == 0) { Zamknij(); continue; }
            double pis = FPDFText_GetFontSize(tekst, i);
            // Converts to top-down coordinates: on a page 842 high, a glyph top at 800 gives gy =
            // 42.
            double gy = wys - gora, dy = wys - dol;
            // Values above U+10FFFF and surrogate code points are skipped, since ConvertFromUtf32
            // throws on them. This skip does not close the open fragment.
            if (code > 0x10FFFF || (code >= 0xD800 && code <= 0xDFFF)) continue;
            string znak = char.ConvertFromUtf32((int)code);
            // A space with practically no width is appended only inside an open fragment and does
            // not widen its bounds.
            if (code == ' ' && p - l < 0.01) { if (jest) sb.Append(' '); continue; }
            if (jest)
            {
                // Same line when the vertical midpoints differ by less than 40% of the larger font
                // size, for example under 4 points at size 10.
                bool taSamaLinia = Math.Abs((y0 + y1) / 2 - (gy + dy) / 2) < Math.Max(pis, pismo) * 0.40;
                // At size 10, the next glyph must start less than 9 points past the right edge and
                // no more than 6 points before it.
                bool tuzObok = (l - x1) < Math.Max(pis, pismo) * 0.9 && l >= x1 - Math.Max(pis, pismo) * 0.6;
                // Font sizes must also differ by less than 0.6. When all three tests pass, the
                // glyph is added and the bounds grow to cover it.
                if (taSamaLinia && tuzObok && Math.Abs(pis - pismo) < 0.6) { sb.Append(znak); x1 = Math.Max(x1, p); y0 = Math.Min(y0, gy); y1 = Math.Max(y1, dy); continue; }
                Zamknij();
            }
            // Starts a new fragment from this glyph's box and font size.
            sb.Append(znak); x0 = l; x1 = p; y0 = gy; y1 = dy; pismo = pis; jest = true;
        }
        Zamknij();
        return wynik;
    }

    private static List<PoleWyboruPdf> PolaWyboru(nint str, double wys)
    {
        var boksy = new List<(double L, double G, double P, double D)>();
        var skosy = new List<(double X, double Y)>();
        int il = FPDFPage_CountObjects(str);
        for (int i = 0; i < il; i++)
        {
            nint obj = FPDFPage_GetObject(str, i);
            if (obj == nint.Zero || FPDFPageObj_GetType(obj) != ObiektSciezka) continue;
            if (FPDFPageObj_GetBounds(obj, out float l, out float d, out float p, out float g) == 0) continue;
            double sz = p - l, wysp = g - d;
            // Any path wider or taller than 12 points is ignored.
            if (sz > 12 || wysp > 12) continue;
            int seg = FPDFPath_CountSegments(obj);
            // A box needs at least 4 segments, a width of 4 to 9 points, and a height within 1
            // point of the width. A tick is a 2–3 segment path more than 2.5 points in both
            // directions, and only its centre is kept, flipped to top-down.
            if (seg >= 4 && sz >= 4 && sz <= 9 && Math.Abs(sz - wysp) < 1) boksy.Add((l, wys - g, p, wys - d));
            else if (seg >= 2 && seg <= 3 && sz > 2.5 && wysp > 2.5) skosy.Add(((l + p) / 2, wys - (d + g) / 2));
        }
        // A box is ticked if any stroke centre lies strictly inside it. One stroke can tick
        // several overlapping boxes.
        return boksy.Select(k => new PoleWyboruPdf(k.L, k.G, k.P, k.D,
            skosy.Any(s => s.X > k.L && s.X < k.P && s.Y > k.G && s.Y < k.D))).ToList();
    }

    /// <summary>Wyodrebnienie strony PDF: fragmenty tekstu i pola wyboru.</summary>
    public sealed record Strona(List<FragmentPdf> Fragmenty, List<PoleWyboruPdf> Pola, double Szerokosc, double Wysokosc);
}
