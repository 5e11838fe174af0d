using System.IO.Compression;
using System.Text;

namespace DalviBex.Rdzen;

/// <summary>
/// Zapis PDF własnym kodem: strony ze strumieni treści, wbudowane kroje (Helvetica, Times, Courier z
/// polskimi literami, Symbol), stany przezroczystości GS1–GS10, obrazy jako XObject; mapa w skali
/// jako treść strony (<see cref="RenderujStrony"/>, <see cref="Renderuj"/>).
/// </summary>
public static partial class RendererPdf
{
    /// <summary>
    /// Składa plik PDF ze stron <paramref name="tresciStron"/> (strumienie treści) o rozmiarze
    /// <paramref name="szerPt"/> × <paramref name="wysPt"/> punktów (domyślnie A4 w pionie).
    /// <paramref name="georeferencje"/> — dla strony słowniki /VP (rzutnie z miarą /GEO), pusty — bez;
    /// <paramref name="tytul"/>, <paramref name="autor"/> — metadane dokumentu;
    /// <paramref name="kompresuj"/> — strumienie treści skompresowane (FlateDecode);
    /// <paramref name="zasoby"/> — obrazy wywoływane w treści przez <c>/Nazwa Do</c>;
    /// <paramref name="logo"/> — obraz zasobu <c>/Logo</c> (<see cref="StronaPdf.Obraz"/>).
    /// </summary>
    public static byte[] ZlozPdf(IReadOnlyList<string> tresciStron, double szerPt = 595.28, double wysPt = 841.89,
        IReadOnlyList<string>? georeferencje = null, string? tytul = null, bool kompresuj = false,
        IReadOnlyList<(string Nazwa, ObrazPdf Obraz)>? zasoby = null, string? autor = null, ObrazPdf? logo = null)
    {
        var pdf = new PlikPdf();
        int katalog = pdf.Zarezerwuj(), strony = pdf.Zarezerwuj();

        var pisma = new StringBuilder();
        foreach (var (zasob, nazwa) in Pisma())
            pisma.Append($"/{zasob} {pdf.Dodaj(zasob == StronaPdf.ZasobSymbol
                ? "<< /Type /Font /Subtype /Type1 /BaseFont /Symbol >>"
                : StronaPdf.SlownikPisma(nazwa, Pismo.ZZasobu(zasob)))} 0 R ");
        var stany = new StringBuilder();
        for (int i = 1; i <= 10; i++)
            stany.Append($"/GS{i} << /Type /ExtGState /ca {StronaPdf.L(i / 10.0)} /CA {StronaPdf.L(i / 10.0)} >> ");
        var obrazy = new StringBuilder();
        var wszystkie = (zasoby ?? []).ToList();
        if (logo != null) wszystkie.Add((StronaPdf.ZasobLogo, logo));
        foreach (var (nazwa, obraz) in wszystkie.DistinctBy(z => z.Nazwa))
            obrazy.Append($"/{nazwa} {DodajObraz(pdf, obraz)} 0 R ");
        int zasobyStron = pdf.Dodaj($"<< /ProcSet [/PDF /Text /ImageB /ImageC] /Font << {pisma}>> " +
                                    $"/ExtGState << {stany}>> /XObject << {obrazy}>> >>");

        var kids = new List<int>();
        for (int i = 0; i < tresciStron.Count; i++)
        {
            int tresc = pdf.DodajStrumien("", Encoding.Latin1.GetBytes(tresciStron[i]), kompresuj);
            string vp = georeferencje is { } g && i < g.Count && g[i].Length > 0 ? $" /VP [{g[i]}]" : "";
            kids.Add(pdf.Dodaj($"<< /Type /Page /Parent {strony} 0 R /MediaBox [0 0 {StronaPdf.L(szerPt)} {StronaPdf.L(wysPt)}] " +
                               $"/Resources {zasobyStron} 0 R /Contents {tresc} 0 R{vp} >>"));
        }
        pdf.Ustaw(strony, $"<< /Type /Pages /Kids [{string.Join(" ", kids.Select(k => k + " 0 R"))}] /Count {kids.Count} >>");
        pdf.Ustaw(katalog, $"<< /Type /Catalog /Pages {strony} 0 R >>");
        var info = new StringBuilder("<< /Producer (DalviBex)");
        info.Append($" /CreationDate (D:{DateTime.Now:yyyyMMddHHmmss})");
        if (!string.IsNullOrEmpty(tytul)) info.Append(" /Title ").Append(Utf16(tytul));
        if (!string.IsNullOrEmpty(autor)) info.Append(" /Author ").Append(Utf16(autor));
        int inf = pdf.Dodaj(info.Append(" >>").ToString());
        return pdf.Zapisz(katalog, inf);
    }

    /// <summary>Zasoby pism F1–F13 z nazwami bazowymi (F3 — Symbol).</summary>
    private static IEnumerable<(string Zasob, string Nazwa)> Pisma()
    {
        yield return ("F1", "Helvetica");
        yield return ("F2", "Helvetica-Bold");
        yield return (StronaPdf.ZasobSymbol, "Symbol");
        foreach (var (z, n) in Pismo.Dodatkowe) yield return (z, n);
    }

    /// <summary>Obraz jako XObject: JPEG przechodzi bez zmian (DCTDecode), surowe RGB kompresowane.</summary>
    private static int DodajObraz(PlikPdf pdf, ObrazPdf o)
    {
        bool jpeg = o.Filtr.Length > 0;
        string slownik = $"/Type /XObject /Subtype /Image /Width {o.Szerokosc} /Height {o.Wysokosc} " +
                         $"/ColorSpace /{(o.Skladowych == 1 ? "DeviceGray" : "DeviceRGB")} /BitsPerComponent 8" +
                         (jpeg ? $" /Filter {o.Filtr}" : "");
        return pdf.DodajStrumien(slownik, o.Dane, !jpeg);
    }

    /// <summary>Tekst metadanych jako UTF-16BE z BOM (łańcuch szesnastkowy).</summary>
    private static string Utf16(string s) => "<FEFF" + Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(s)) + ">";

    /// <summary>Obiekty pliku PDF w kolejności numerów i zapis z tablicą xref.</summary>
    private sealed class PlikPdf
    {
        private readonly List<byte[]?> _obiekty = new();

        public int Zarezerwuj() { _obiekty.Add(null); return _obiekty.Count; }

        public void Ustaw(int nr, string tresc) => _obiekty[nr - 1] = Encoding.Latin1.GetBytes(tresc);

        public int Dodaj(string tresc) { int nr = Zarezerwuj(); Ustaw(nr, tresc); return nr; }

        public int DodajStrumien(string slownik, byte[] dane, bool kompresuj)
        {
            if (kompresuj)
            {
                using var ms = new MemoryStream();
                using (var z = new ZLibStream(ms, CompressionLevel.Optimal)) z.Write(dane);
                dane = ms.ToArray();
                slownik += (slownik.Length > 0 ? " " : "") + "/Filter /FlateDecode";
            }
            int nr = Zarezerwuj();
            var glowa = Encoding.Latin1.GetBytes($"<< {slownik}{(slownik.Length > 0 ? " " : "")}/Length {dane.Length} >>\nstream\n");
            var stopka = Encoding.Latin1.GetBytes("\nendstream");
            _obiekty[nr - 1] = [.. glowa, .. dane, .. stopka];
            return nr;
        }

        public byte[] Zapisz(int katalog, int info)
        {
            using var ms = new MemoryStream();
            void Pisz(string s) => ms.Write(Encoding.Latin1.GetBytes(s));
            Pisz("%PDF-1.7\n%\u00e2\u00e3\u00cf\u00d3\n");
            var polozenia = new long[_obiekty.Count];
            for (int i = 0; i < _obiekty.Count; i++)
            {
                polozenia[i] = ms.Position;
                Pisz($"{i + 1} 0 obj\n");
                ms.Write(_obiekty[i]!);
                Pisz("\nendobj\n");
            }
            long xref = ms.Position;
            var sb = new StringBuilder($"xref\n0 {_obiekty.Count + 1}\n0000000000 65535 f \n");
            foreach (var p in polozenia) sb.Append($"{p:D10} 00000 n \n");
            sb.Append($"trailer\n<< /Size {_obiekty.Count + 1} /Root {katalog} 0 R /Info {info} 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            Pisz(sb.ToString());
            return ms.ToArray();
        }
    }
}
