using System.Globalization;
using System.Text.RegularExpressions;

namespace DalviBex.Rdzen;

/// <summary>
/// Parses surveyed underground-utility descriptions into attribute dictionaries keyed by the
/// constants below; unrecognised input yields null.
/// </summary>
public static class OpisUrzadzenia
{
    public const string RzednaDna = "rzednaDna";
    public const string OpisDna = "opisDna";
    public const string Siec = "siec";
    public const string Rodzaj = "rodzajUrzadzenia";
    public const string Srednica = "srednica";
    public const string Uwagi = "uwagi";

    // Geodezyjne kody sieci, po których opis zaczyna się od rodzaju urządzenia.
    private static readonly HashSet<string> KodySieci = new(StringComparer.Ordinal)
    {
        "e", "t", "w", "k", "g", "c", "n", "s", "x", "i", "kd", "ks", "kp", "ko",
    };

    // "Ø110", "f=110", "⌀ 90.5" – średnica w jednym wyrazie z oznaczeniem średnicy.
    private static readonly Regex FiZLiczba = new(@"^(?:fi|f|ø|Ø|φ|⌀)\s*[=:]?\s*(\d+(?:[.,]\d+)?)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // "Ø" samo w sobie; wartość stoi w kolejnym wyrazie – "t Ø 110".
    private static readonly Regex SamoFi = new(@"^(?:fi|f|ø|Ø|φ|⌀)\s*[=:]?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static bool Liczba(string s, bool przec, out double v) =>
        double.TryParse(przec ? s.Replace(',', '.') : s, NumberStyles.Float,
            CultureInfo.InvariantCulture, out v);

    /// <summary>
    /// Czy <paramref name="t"/> jest kodem sieci uzbrojenia (np. "e", "t", "kd").
    /// Kolizja z istotnym opisem ("w" od wejście) jest oczekiwana – proponowanie
    /// przypisania atrybutu jest nieszkodliwe.
    /// </summary>
    public static bool JestKodemSieci(string t) => KodySieci.Contains(t);

    /// <summary>
    /// Rozpoznaje ciąg wyrazów jako opis urządzenia uzbrojenia podziemnego:
    /// opcjonalna rzędna dna i opis dna, opcjonalny kod sieci, rodzaj urządzenia
    /// i średnica. Gdy nie da się go rozpoznać – zwraca <c>null</c>.
    /// </summary>
    /// <param name="przecinekDziesietny">
    /// Czy w rzędnej dna dopuszczać przecinek jako separator dziesiętny.
    /// </param>
    public static Dictionary<string, string>? Rozpoznaj(
        IReadOnlyList<string> t, double? h, bool przecinekDziesietny = false)
    {
        if (t.Count == 0)
        {
            return null;
        }

        var a = new Dictionary<string, string>();
        var i = 0;

        // A leading number is taken only as a bottom elevation; if it fails the range check, the
        // whole description is rejected rather than reread as another attribute.
        if (Liczba(t[i], przecinekDziesietny, out var rzedna))
        {
            // Rzędna dna leży od 0 do 30 m poniżej rzędnej terenu.
            if (h is not { } hv || hv - rzedna < 0 || hv - rzedna > 30)
            {
                return null;
            }

            // Keeps at least two and at most five decimals, e.g. 102.5 → "102.50" and 102.123456 →
            // "102.12346".
            a[RzednaDna] = rzedna.ToString("0.00###", CultureInfo.InvariantCulture);
            i++;
        }
        else if (i + 1 < t.Count && !JestKodemSieci(t[i]) && JestKodemSieci(t[i + 1])
                 && !SamoFi.IsMatch(t[i]) && !FiZLiczba.IsMatch(t[i]))
        {
            // Opis dna – tylko, gdy z pewnością nie chodzi o rodzaj urządzenia
            // lub średnicę (takie wyrazy też są przed kodem sieci: "E", "Ø").
            a[OpisDna] = t[i];
            i++;
        }

        if (i < t.Count && JestKodemSieci(t[i]))
        {
            // Only one network code is consumed; a second code falls into the device kind.
            a[Siec] = t[i++];
        }

        // Rodzaj urządzenia do wyrazu zawierającego średnicę lub "Ø" z wartością
        // w następnym wyrazie ("t Ø 110").
        var rodzaj = new List<string>();
        string? srednica = null;
        while (i < t.Count)
        {
            var mF = FiZLiczba.Match(t[i]);
            if (mF.Success)
            {
                srednica = mF.Groups[1].Value;
                i++;
                break;
            }

            // The value after a bare "Ø" always accepts a decimal comma, whatever the flag,
            // because it is normalised below.
            if (SamoFi.IsMatch(t[i]) && i + 1 < t.Count && Liczba(t[i + 1], true, out _))
            {
                srednica = t[i + 1];
                i += 2;
                break;
            }

            // Every word before the diameter becomes the kind, so the kind may span several words.
            rodzaj.Add(t[i++]);
        }

        if (srednica is not null)
        {
            // A diameter alone, e.g. "Ø110", is accepted with no other attributes, unlike a kind
            // alone.
            if (rodzaj.Count > 0)
            {
                a[Rodzaj] = string.Join(' ', rodzaj);
            }

            // Stored with a dot, e.g. "90,5" → "90.5".
            a[Srednica] = srednica.Replace(',', '.');

            // Po średnicy mogą pozostać inne wzmianki (%s, STACJA POMP…) –
            // zachowujemy je jako uwagi, bez interpretacji.
            if (i < t.Count)
            {
                a[Uwagi] = string.Join(' ', t.Skip(i));
            }
        }
        else if (rodzaj.Count > 0)
        {
            // Sam rodzaj urządzenia przyjmujemy tylko wtedy, gdy przed nim
            // stoją inne atrybuty – inaczej każdy zwykły opis punktu
            // wyzwalałby niepotrzebne propozycje.
            if (!a.ContainsKey(Siec) && !a.ContainsKey(RzednaDna) && !a.ContainsKey(OpisDna))
            {
                return null;
            }

            a[Rodzaj] = string.Join(' ', rodzaj);
        }

        return a.Count > 0 ? a : null;
    }
}
