using System.Globalization;
using System.Text;

namespace DalviBex.Rdzen;

/// <summary>
/// Wczytywanie plików tekstowych ze współrzędnymi punktów {[nr], x, y, [h], [kod], [atrybuty]}:
/// rozpoznanie kodowania, separatora kolumn, separatora dziesiętnego, nagłówka i ról kolumn.
/// </summary>
public static class ImportPunktow
{
    /// <summary>Rola kolumny pliku.</summary>
    public enum Rola { Pomin, Numer, X, Y, H, Kod, Atrybut }

    /// <summary>Układ pliku: role kolumn i separatory.</summary>
    public sealed class Format
    {
        public List<Rola> Kolumny { get; set; } = [];
        public char Separator { get; set; } = ' ';
        public bool DecimalPrzecinek { get; set; }
        public bool MaNaglowek { get; set; }
        /// <summary>Nazwy kolumn z nagłówka (klucze atrybutów); puste bez nagłówka.</summary>
        public List<string> Nazwy { get; set; } = [];
    }

    /// <summary>
    /// Without this provider, Encoding.GetEncoding(1250) fails on .NET Core.
    /// </summary>
    static ImportPunktow() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>
    /// Tekst pliku: kodowanie ze znacznika BOM, bez niego UTF-8, a gdy bajty nie są poprawnym
    /// UTF-8 — Windows-1250.
    /// </summary>
    public static string TekstPliku(byte[] bajty)
    {
        using (var r = new StreamReader(new MemoryStream(bajty), new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true))
        {
            // Peek makes the reader consume the BOM, so CurrentEncoding shows it. A UTF-16 or
            // UTF-32 BOM is then decoded with that encoding.
            r.Peek();
            if (r.CurrentEncoding is not UTF8Encoding) return r.ReadToEnd();
        }
        try
        {
            // The strict decoder throws on invalid bytes, which switches to Windows-1250. The
            // UTF-8 BOM character is trimmed by hand here.
            return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bajty).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            return Encoding.GetEncoding(1250).GetString(bajty);
        }
    }

    private static readonly char[] Separatory = [';', '\t', ',', ' '];

    /// <summary>
    /// Rozpoznaje układ pliku. Separatorem jest pierwszy z „; tab , spacja”, który daje w wierszach
    /// parę kolumn współrzędnych; nagłówek to pierwszy wiersz bez liczb w tych kolumnach.
    /// Role: nazwy z nagłówka, a bez nich — X i Y to sąsiednie kolumny największych liczb,
    /// kolumna przed nimi to numer, liczba po nich to H, pierwszy tekst dalej to kod.
    /// Nierozpoznany plik daje pustą listę <see cref="Format.Kolumny"/>.
    /// </summary>
    public static Format Wykryj(string tekst)
    {
        // Detection looks only at the first 200 non-empty rows.
        var wiersze = Wiersze(tekst).Take(200).ToList();
        foreach (var sep in Separatory)
            foreach (var przecinek in sep == ',' ? new[] { false } : new[] { false, true })
            {
                var f = new Format { Separator = sep, DecimalPrzecinek = przecinek };
                var pola = wiersze.Select(w => Pola(w, sep)).ToList();
                if (pola.Count == 0) break;
                // Najpierw wszystkie wiersze, a gdy pierwszy psuje kolumny liczb (nagłówek) — bez niego.
                var role = Role(pola.Where(p => p.Length >= 2).ToList(), przecinek)
                           ?? Role(pola.Skip(1).Where(p => p.Length >= 2).ToList(), przecinek);
                if (role is null) continue;
                f.Kolumny = role;
                var pierwszy = pola[0];
                // The first row counts as a header when its X or Y field is not a number.
                f.MaNaglowek = !Liczba(Pole(pierwszy, role.IndexOf(Rola.X)), przecinek, out _)
                               || !Liczba(Pole(pierwszy, role.IndexOf(Rola.Y)), przecinek, out _);
                if (f.MaNaglowek) Naglowek(f, pierwszy);
                return f;
            }
        return new Format();
    }

    /// <summary>Wczytuje punkty wg układu <paramref name="f"/>; wiersze bez pary współrzędnych są pomijane.</summary>
    public static WarstwaRobocza Wczytaj(string tekst, Format f)
    {
        var warstwa = new WarstwaRobocza { Nazwa = "Import punktów" };
        foreach (var w in Wiersze(tekst).Skip(f.MaNaglowek ? 1 : 0))
        {
            var pola = Pola(w, f.Separator);
            double? Wartosc(Rola r) => Liczba(Pole(pola, f.Kolumny.IndexOf(r)), f.DecimalPrzecinek, out var v) ? v : null;
            if (Wartosc(Rola.X) is not { } x || Wartosc(Rola.Y) is not { } y) continue;
            var h = Wartosc(Rola.H);
            var fe = WorkFeature.Punkt(new Wspolrzedna(x, y, h));
            fe.Numer = Tekst(Pole(pola, f.Kolumny.IndexOf(Rola.Numer)));
            fe.Kod = Tekst(Pole(pola, f.Kolumny.IndexOf(Rola.Kod)));
            for (int i = 0; i < f.Kolumny.Count && i < pola.Length; i++)
                if (f.Kolumny[i] == Rola.Atrybut && pola[i].Length > 0)
                    (fe.Atrybuty ??= [])[i < f.Nazwy.Count && f.Nazwy[i].Length > 0 ? f.Nazwy[i] : "kol" + (i + 1)] = pola[i];
            warstwa.Featury.Add(fe);
        }
        return warstwa;
    }

    /// <summary>Role kolumn z wierszy danych; null, gdy brak pary współrzędnych.</summary>
    private static List<Rola>? Role(List<string[]> dane, bool przecinek)
    {
        if (dane.Count == 0) return null;
        var n = dane.Max(p => p.Length);
        var liczbowa = new bool[n];
        var wielkosc = new double[n];   // najmniejsza wartość bezwzględna w kolumnie liczbowej
        for (int k = 0; k < n; k++)
        {
            var wart = dane.Where(p => k < p.Length && p[k].Length > 0)
                .Select(p => Liczba(p[k], przecinek, out var v) ? v : (double?)null).ToList();
            // A column counts as numeric only when every non-empty value in it parses.
            liczbowa[k] = wart.Count > 0 && wart.All(v => v is not null);
            wielkosc[k] = liczbowa[k] ? wart.Min(v => Math.Abs(v!.Value)) : 0;
        }
        // X i Y to sąsiednie kolumny największych liczb (numer punktu bywa liczbą, ale mniejszą).
        var ix = Enumerable.Range(0, n - 1).Where(k => Math.Min(wielkosc[k], wielkosc[k + 1]) >= 1000)
            .DefaultIfEmpty(-1).MaxBy(k => k < 0 ? 0 : Math.Min(wielkosc[k], wielkosc[k + 1]));
        if (ix < 0) return null;
        var iy = ix + 1;
        var role = Enumerable.Repeat(Rola.Atrybut, n).ToList();
        role[ix] = Rola.X;
        role[iy] = Rola.Y;
        // The column just before X becomes the number even when it holds text.
        if (ix > 0) role[ix - 1] = Rola.Numer;
        if (iy + 1 < n && liczbowa[iy + 1]) role[iy + 1] = Rola.H;
        // The code is the first non-numeric column after Y that is still an attribute, so a column
        // already taken as H is skipped.
        var kod = Enumerable.Range(iy + 1, n - iy - 1).FirstOrDefault(k => role[k] == Rola.Atrybut && !liczbowa[k], -1);
        if (kod >= 0) role[kod] = Rola.Kod;
        return role;
    }

    /// <summary>Nazwy kolumn z nagłówka; nazwy nr/x/y/h/kod ustalają role kolumn.</summary>
    private static void Naglowek(Format f, string[] naglowek)
    {
        f.Nazwy = naglowek.Select(n => n.Trim('"')).ToList();
        var role = new Dictionary<string, Rola>(StringComparer.OrdinalIgnoreCase)
        {
            ["nr"] = Rola.Numer, ["numer"] = Rola.Numer, ["x"] = Rola.X, ["y"] = Rola.Y,
            ["h"] = Rola.H, ["z"] = Rola.H, ["kod"] = Rola.Kod,
        };
        var nowe = f.Nazwy.Select(n => role.GetValueOrDefault(n, Rola.Atrybut)).ToList();
        // Header names replace the detected roles only when their count matches the detected
        // columns and they include both x and y.
        if (nowe.Count == f.Kolumny.Count && nowe.Contains(Rola.X) && nowe.Contains(Rola.Y)) f.Kolumny = nowe;
    }

    private static IEnumerable<string> Wiersze(string tekst)
        => tekst.Split('\n').Select(w => w.Trim(' ', '\r')).Where(w => w.Trim().Length > 0);

    private static string[] Pola(string wiersz, char sep)
        => sep == ' '
            ? wiersz.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            : wiersz.Split(sep).Select(p => p.Trim()).ToArray();

    private static string? Pole(string[] pola, int i) => i >= 0 && i < pola.Length ? pola[i] : null;

    private static string? Tekst(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim('"');

    private static bool Liczba(string? s, bool przecinek, out double v)
    {
        v = 0;
        // A value that contains the other decimal mark is rejected, so a file is read under one
        // decimal convention only.
        if (s is null || (przecinek ? s.Contains('.') : s.Contains(','))) return false;
        return double.TryParse(przecinek ? s.Replace(',', '.') : s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
               && double.IsFinite(v);
    }
}
