/*
 * Extracts the answers of a numbered form from the bytes of an ODF text document (a zip holding
 * content.xml) into a DaneZgloszenia object. Each table directly under the body is flattened into
 * rows of cells with inclusive column ranges. A cell whose only paragraph is a number followed by
 * a dot marks a field, and its answer is the paragraphs of the next row's cell covering the column
 * just after the label. Fields are then mapped by number to properties, some filtered through date
 * or identifier patterns, and fields 9–11 are parsed further. The people table is found separately
 * by header text, and a broken archive or XML gives an empty result instead of an exception.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace DalviBex.Rdzen;

/// <summary>Odczyt pól formularza „Zgłoszenie prac geodezyjnych” z pliku .odt. Pola formularza
/// są komórkami tabel; odpowiedź stoi w wierszu pod komórką z numerem pola.</summary>
public static class OdczytZgloszeniaOdt
{
    private static readonly XNamespace T = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    private static readonly XNamespace X = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    private static readonly XNamespace O = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    /// <summary>
    /// Matches a field label of one or two digits followed by a dot, e.g. "7.", capturing the
    /// number.
    /// </summary>
    private static readonly Regex WzorNumeruPola = new(@"^(\d{1,2})\.$", RegexOptions.Compiled);
    private static readonly Regex WzorIdentyfikatora = new(@"\b[A-ZŁ]{1,6}(?:\.[0-9A-Z]{1,6})*\.6640\.[0-9.]*\d{4}\b", RegexOptions.Compiled);
    /// <summary>
    /// A full parcel id has the same shape that Lokalizacja builds from a six-digit, underscore,
    /// digit code, a four-digit code and a parcel number.
    /// </summary>
    private static readonly Regex WzorDzialki = new(@"\b\d{6}_\d\.\d{4}\.[0-9A-Za-z/]+", RegexOptions.Compiled);
    /// <summary>
    /// Captures the text inside square brackets, which separates a name from its code.
    /// </summary>
    private static readonly Regex WzorKodu = new(@"\[([^\]]+)\]", RegexOptions.Compiled);
    /// <summary>
    /// Accepts yyyy-mm-dd or dd.mm.yyyy / dd-mm-yyyy; the matched text is kept as written, not
    /// reformatted.
    /// </summary>
    private static readonly Regex WzorDaty = new(@"\d{4}-\d{2}-\d{2}|\d{2}[.-]\d{2}[.-]\d{4}", RegexOptions.Compiled);

    /// <summary>
    /// Checks only the zip signature and a minimal length, so any zip archive passes.
    /// </summary>
    public static bool CzyOdt(byte[] dane) =>
        dane != null && dane.Length > 4 && dane[0] == (byte)'P' && dane[1] == (byte)'K';

    public static DaneZgloszenia Odczytaj(byte[] odt)
    {
        var wynik = new DaneZgloszenia();
        XDocument tresc;
        try
        {
            // A null array, a corrupt archive or malformed XML throws inside this block and
            // becomes an empty result in the catch.
            using var zip = new ZipArchive(new MemoryStream(odt), ZipArchiveMode.Read);
            var wpis = zip.GetEntry("content.xml");
            if (wpis == null) return wynik;
            using var strumien = wpis.Open();
            tresc = XDocument.Load(strumien);
        }
        catch
        {
            return wynik;
        }
        // Only tables that are direct children of office:text are scanned for numbered fields;
        // Osoby searches all descendants instead.
        var tekst = tresc.Root?.Element(O + "body")?.Element(O + "text");
        if (tekst == null) return wynik;

        var pola = new Dictionary<int, List<string>>();
        foreach (var tabela in tekst.Elements(T + "table"))
        {
            var siatka = Wiersze(tabela).Select(Komorki).ToList();
            for (var i = 0; i < siatka.Count; i++)
            {
                foreach (var komorka in siatka[i])
                {
                    // A label cell must hold exactly one non-empty paragraph.
                    if (komorka.Akapity.Count != 1) continue;
                    var m = WzorNumeruPola.Match(komorka.Akapity[0]);
                    if (m == null || !m.Success) continue;
                    var nr = int.Parse(m.Groups[1].Value);
                    // The first occurrence of a number wins, and a label in a table's last row has
                    // no answer row and is skipped.
                    if (pola.ContainsKey(nr) || i + 1 >= siatka.Count) continue;
                    // E.g. a label in column 0 gives target column 1, so a next-row cell spanning
                    // 0–3 is the answer; with no covering cell the field is stored empty, which
                    // still blocks later duplicates.
                    var kolumnaNazwy = komorka.Do + 1;
                    var odpowiedz = siatka[i + 1].FirstOrDefault(
                        x => x.Od <= kolumnaNazwy && kolumnaNazwy <= x.Do);
                    pola[nr] = odpowiedz?.Akapity ?? [];
                }
            }
        }

        string Pierwszy(int nr) => pola.TryGetValue(nr, out var w) && w.Count > 0 ? w[0].Trim() : "";
        wynik.Wykonawca = Pierwszy(1);
        // A failed match has an empty Value, so a date not in a recognised form is dropped.
        wynik.DataZgloszenia = WzorDaty.Match(Pierwszy(2)).Value;
        wynik.AdresWykonawcy = Pierwszy(3);
        wynik.IdentyfikatorWykonawcy = Pierwszy(5);
        wynik.Email = Pierwszy(6);
        wynik.Identyfikator = WzorIdentyfikatora.Match(Pierwszy(7)).Value;
        wynik.Bufor = Pierwszy(12);
        wynik.Powierzchnia = Pierwszy(13);
        wynik.DataRozpoczecia = WzorDaty.Match(Pierwszy(14)).Value;
        wynik.TerminPrzekazania = WzorDaty.Match(Pierwszy(15)).Value;
        // Remarks keep all paragraphs of field 16, joined with spaces.
        wynik.Uwagi = pola.TryGetValue(16, out var uwagi) ? string.Join(" ", uwagi).Trim() : "";

        // Identyfikator może też stać wyłącznie w nagłówku dokumentu, poza polem numer 7.
        if (wynik.Identyfikator.Length == 0)
        {
            // Paragraphs come in document order, so the first matching one wins.
            foreach (var akapit in Akapity(tekst))
            {
                var m = WzorIdentyfikatora.Match(akapit);
                if (m != null && m.Success)
                {
                    wynik.Identyfikator = m.Value;
                    break;
                }
            }
        }
        // Purpose keeps only the first checked option, while field 10 keeps every checked option.
        if (pola.TryGetValue(9, out var cel))
            wynik.CelPracy = Zaznaczone(cel).FirstOrDefault() ?? "";
        if (pola.TryGetValue(10, out var polozenia))
            wynik.SposobyPolozenia.AddRange(Zaznaczone(polozenia));
        if (pola.TryGetValue(11, out var lokalizacja))
            Lokalizacja(lokalizacja, wynik);
        Osoby(tekst, wynik);
        return wynik;
    }

    // Zaznaczony wariant to akapit stojący bezpośrednio po akapicie ze znacznikiem.
    private static List<string> Zaznaczone(List<string> akapity)
    {
        var wynik = new List<string>();
        // E.g. ["☒","A","☐","B"] yields ["A"]; a marker in the last paragraph or directly followed
        // by another marker adds nothing.
        for (var i = 0; i + 1 < akapity.Count; i++)
        {
            if (CzyZnacznik(akapity[i]) && !CzyZnacznik(akapity[i + 1]))
                wynik.Add(akapity[i + 1].Trim());
        }
        return wynik;
    }

    private static bool CzyZnacznik(string a)
    {
        var w = a.Trim();
        // Only these exact marks count as checked; any other box symbol reads as unchecked.
        return w == "x" || w == "X" || w == "☒" || w == "✓" || w == "✔" || w == "■";
    }

    private static void Lokalizacja(List<string> akapity, DaneZgloszenia dane)
    {
        // Holds the last valid gmina code for later obręb lines, so a gmina line must precede the
        // obręb line whose short parcel numbers it expands.
        var kontekstGmina = "";
        foreach (var wiersz in akapity)
        {
            var t = wiersz.Trim();
            // Full parcel ids anywhere in a line are collected without duplicates, in first-seen
            // order.
            foreach (Match m in WzorDzialki.Matches(t))
            {
                if (!dane.Dzialki.Contains(m.Value)) dane.Dzialki.Add(m.Value);
            }
            // Case-insensitive; the obręb label is also accepted without the diacritic.
            var etykieta = Regex.Match(t, @"^(powiat|gmina|jednostka ewidencyjna|obręb|obreb)\s*:\s*(.+)$",
                RegexOptions.IgnoreCase);
            if (!etykieta.Success)
            {
                // Unlabelled non-empty lines that hold no full parcel id are kept as other
                // location lines.
                if (WzorDzialki.Matches(t).Count == 0 && t.Length > 0) dane.InneWierszeLokalizacji.Add(t);
                continue;
            }
            var rodzaj = etykieta.Groups[1].Value.ToLowerInvariant();
            var wartosc = etykieta.Groups[2].Value.Trim();
            // E.g. "Abc [123456_1]" gives name "Abc" and code "123456_1"; without brackets the
            // code is empty.
            var nazwa = WzorKodu.Split(wartosc)[0].Trim();
            var kodMatch = WzorKodu.Match(wartosc);
            var kod = kodMatch != null && kodMatch.Success ? kodMatch.Groups[1].Value.Trim() : "";
            switch (rodzaj)
            {
                case "powiat":
                    // A later powiat line overwrites the earlier one, while gmina and obręb keep
                    // their first value.
                    dane.Powiat = nazwa;
                    break;
                case "gmina":
                case "jednostka ewidencyjna":
                    if (dane.Gmina.Length == 0) dane.Gmina = nazwa;
                    if (Regex.IsMatch(kod, @"^\d{6}_\d$")) kontekstGmina = kod;
                    break;
                default:
                    if (dane.Obreb.Length == 0) dane.Obreb = nazwa;
                    // E.g. gmina code "123456_1" and value "Abc [0005] dz. 12, 13/4" split into
                    // "12" and "13/4" (empty pieces skipped), giving "123456_1.0005.12" and
                    // "123456_1.0005.13/4".
                    var idx = wartosc.IndexOf("dz.", StringComparison.OrdinalIgnoreCase);
                    if (idx >= 0 && kontekstGmina.Length > 0 && Regex.IsMatch(kod, @"^\d{4}$"))
                    {
                        foreach (var dzialka in wartosc[(idx + 3)..].Split([',', ';', ' ']))
                        {
                            if (dzialka.Length == 0) continue;
                            var pelna = $"{kontekstGmina}.{kod}.{dzialka.Trim()}";
                            if (!dane.Dzialki.Contains(pelna)) dane.Dzialki.Add(pelna);
                        }
                    }
                    break;
            }
        }
    }

    // Wiersz nagłówka tabeli osób jest szukany po tekście komórek, a nie po stałym indeksie;
    // każdy następny wiersz tabeli to jedna osoba.
    private static void Osoby(XElement tresc, DaneZgloszenia dane)
    {
        // Descendants also reaches nested tables; scanning stops at the first header row that
        // yields at least one person.
        foreach (var tabela in tresc.Descendants(T + "table"))
        {
            var siatka = Wiersze(tabela).Select(Komorki).ToList();
            for (var w = 0; w < siatka.Count; w++)
            {
                // Returns the starting column of the first cell in row w whose first paragraph
                // begins with the prefix, ignoring case.
                int? Kol(string poczatek)
                {
                    foreach (var komorka in siatka[w])
                    {
                        if (komorka.Akapity.Count > 0 && komorka.Akapity[0].StartsWith(poczatek, StringComparison.OrdinalIgnoreCase))
                            return komorka.Od;
                    }
                    return null;
                }
                var nazwa = Kol("Imię i nazwisko");
                var uprawnienia = Kol("Nr uprawnień");
                // A row is a header only if both the name and licence-number columns are found;
                // the other columns are optional and read as empty.
                if (nazwa == null || uprawnienia == null) continue;
                var zakres = Kol("Zakres uprawnień");
                var czynnosci = Kol("Zakres powierzonych");
                var kontakt = Kol("Dane kontaktowe");
                // Every row below the header to the end of the table is read as one person, and
                // rows with an empty name are dropped.
                for (var w2 = w + 1; w2 < siatka.Count; w2++)
                {
                    string Tekst(int? kol)
                    {
                        if (kol == null) return "";
                        foreach (var k in siatka[w2])
                        {
                            // The cell whose range covers the header's starting column is used, so
                            // merged cells still line up.
                            if (k.Od <= kol && kol <= k.Do) return string.Join(" ", k.Akapity).Trim();
                        }
                        return "";
                    }
                    var osoba = new OsobaZgloszenia(Tekst(nazwa), Tekst(uprawnienia), Tekst(zakres), Tekst(czynnosci), Tekst(kontakt));
                    if (osoba.ImieNazwisko.Length > 0) dane.Osoby.Add(osoba);
                }
                if (dane.Osoby.Count > 0) return;
            }
        }
    }

    private static IEnumerable<XElement> Wiersze(XElement tabela)
    {
        // Rows inside header-row, row and row-group wrappers are flattened recursively in document
        // order; other children such as column definitions are skipped.
        foreach (var e in tabela.Elements())
        {
            if (e.Name == T + "table-row")
            {
                yield return e;
            }
            else if (e.Name == T + "table-header-rows" || e.Name == T + "table-rows" || e.Name == T + "table-row-group")
            {
                foreach (var w in Wiersze(e)) yield return w;
            }
        }
    }

    /// <summary>
    /// Od and Do are inclusive zero-based column indexes.
    /// </summary>
    private sealed record Komorka(int Od, int Do, List<string> Akapity);

    private static List<Komorka> Komorki(XElement wiersz)
    {
        var wynik = new List<Komorka>();
        var kolumna = 0;
        foreach (var e in wiersz.Elements())
        {
            var komorka = e.Name == T + "table-cell";
            if (!komorka && e.Name != T + "covered-table-cell") continue;
            // A repeated cell moves the column by its repeat count but adds one entry; covered
            // cells take a column without an entry, so e.g. a cell spanning 2 at column 0 gives
            // 0–1 and its covered cell moves the column to 2.
            var powt = int.TryParse((string?)e.Attribute(T + "number-columns-repeated"), out var p) ? p : 1;
            var scala = int.TryParse((string?)e.Attribute(T + "number-columns-spanned"), out var s) ? s : 1;
            if (komorka) wynik.Add(new Komorka(kolumna, kolumna + scala - 1, [.. Akapity(e)]));
            kolumna += powt;
        }
        return wynik;
    }

    private static IEnumerable<string> Akapity(XElement e)
    {
        foreach (var p in e.Descendants().Where(x => x.Name == X + "p" || x.Name == X + "h"))
        {
            // Paragraphs containing other paragraphs are skipped so text is not emitted twice, and
            // whitespace-only paragraphs are dropped.
            if (p.Descendants().Any(x => x.Name == X + "p" || x.Name == X + "h")) continue;
            var s = Tekst(p).Trim();
            if (s.Length > 0) yield return s;
        }
    }

    // Zachowuje spacje zapisane znacznikiem text:s; tabulacje i złamania wiersza zamienia na spację.
    private static string Tekst(XElement p)
    {
        var sb = new StringBuilder();
        foreach (var node in p.Nodes())
        {
            if (node is XText text) sb.Append(text.Value);
            else if (node is XElement el)
            {
                if (el.Name == X + "s")
                    sb.Append(' ', int.TryParse((string?)el.Attribute(X + "c"), out var ile) ? ile : 1);
                else if (el.Name == X + "tab" || el.Name == X + "line-break") sb.Append(' ');
                else sb.Append(Tekst(el));
            }
        }
        return sb.ToString();
    }
}
