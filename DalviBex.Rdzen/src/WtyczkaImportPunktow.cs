/*
 * Reads a text file of coordinates and turns it into one point layer. ImportPunktow detects the
 * column separator, decimal mark, header and column roles. Form parameters then override the
 * detection, the points are loaded, and each point becomes a one-ring "punkt" feature. Every
 * failure, whether a missing file, an unrecognised layout, no valid points or any exception inside
 * the body, comes back as a result with Blad set and never as a thrown error. On success the
 * result carries the EPSG code, one layer and one summary message.
 */
using DalviBex.Rdzen;

namespace DalviBex.Rdzen
{
    public sealed class WtyczkaImportPunktow : IWtyczkaImportu
    {
        public const string IdWtyczki = "punkty-txt";

        public WynikWtyczki Uruchom(WejscieWtyczki wejscie)
        {
            var wynik = new WynikWtyczki();

            try
            {
                if (!File.Exists(wejscie.Plik))
                    return Blad(wynik, "Nie znaleziono pliku: " + wejscie.Plik);

                string tekst;
                ImportPunktow.Format fmt;
                tekst = ImportPunktow.TekstPliku(File.ReadAllBytes(wejscie.Plik));
                fmt = ImportPunktow.Wykryj(tekst);

                // An empty role list means detection failed, so the code stops here before calling
                // Wczytaj with an unusable format.
                if (fmt.Kolumny.Count == 0)
                    return Blad(wynik,
                        "Nie udało się rozpoznać układu kolumn w pliku. " +
                        "Sprawdź, czy plik zawiera współrzędne rozdzielone jednym separatorem.");

                // Parametry formularza nadpisują to, co program wykrył samoczynnie.
                var sepParam = Par(wejscie, "separator");
                if (!string.IsNullOrEmpty(sepParam) && sepParam != "wykryj")
                {
                    // Labels outside the list keep the detected separator, and an empty value or
                    // "wykryj" skips the override entirely.
                    fmt.Separator = sepParam switch
                    {
                        "średnik" => ';',
                        "tabulator" => '\t',
                        "przecinek" => ',',
                        "spacja" => ' ',
                        _ => fmt.Separator
                    };
                }
                // The swap acts on the roles already detected, so it must come after Wykryj and
                // before Wczytaj reads the rows.
                if (Prawda(Par(wejscie, "zamienXY"))) ZamienRole(fmt);

                var warstwa = ImportPunktow.Wczytaj(tekst, fmt);
                // A file with no valid coordinate pair is reported as an error instead of
                // returning an empty layer.
                if (warstwa.Featury.Count == 0)
                    return Blad(wynik, "Plik nie zawiera żadnego punktu z poprawną parą współrzędnych.");

                // A numeric label such as "2178" gives 2178. "układ projektu", a missing value or
                // any other text gives 0.
                wynik.Epsg = EpsgZParametru(Par(wejscie, "epsg"));
                wynik.Warstwy.Add(new WarstwaWtyczki
                {
                    Nazwa = Par(wejscie, "nazwaWarstwy") is { Length: > 0 } n ? n : "Import punktów",
                    Featury = warstwa.Featury.Select(Na).ToList()
                });
                // The message reports the separator actually used, after any override, not just
                // the detected one.
                wynik.Komunikaty = new List<string>
                {
                    $"Wczytano {warstwa.Featury.Count} punktów; separator „{Opis(fmt.Separator)}”, " +
                    $"separator dziesiętny „{(fmt.DecimalPrzecinek ? "," : ".")}”" +
                    (fmt.MaNaglowek ? ", pierwszy wiersz potraktowany jako nagłówek." : ".")
                };
                return wynik;
            }
            catch (Exception ex)
            {
                return Blad(wynik, "Nie udało się wczytać pliku: " + ex.Message);
            }
        }

        private static FeaturaWtyczki Na(WorkFeature f)
        {
            // The ring is presized to the point count, and every point in it shares the feature's
            // single H. For example, (5, 7) with H 120 becomes [5, 7, 120], and without H it
            // becomes [5, 7].
            var pierscien = new List<double[]>(f.Punkty.Count);
            foreach (var p in f.Punkty)
                pierscien.Add(f.H is { } h ? new[] { p.X, p.Y, h } : new[] { p.X, p.Y });

            return new FeaturaWtyczki
            {
                Rodzaj = "punkt",
                Pierscienie = new List<List<double[]>> { pierscien },
                Numer = f.Numer,
                H = f.H,
                Kod = f.Kod,
                Atrybuty = f.Atrybuty
            };
        }

        /// Zamienia role X i Y miejscami (gdy w pliku kolejność jest odwrotna niż wykryta).
        private static void ZamienRole(ImportPunktow.Format fmt)
        {
            // If either role is absent, the format is left unchanged. Otherwise only the two
            // columns trade roles: X at position 1 and Y at position 2 become Y at 1 and X at 2.
            var ix = fmt.Kolumny.IndexOf(ImportPunktow.Rola.X);
            var iy = fmt.Kolumny.IndexOf(ImportPunktow.Rola.Y);
            if (ix < 0 || iy < 0) return;
            fmt.Kolumny[ix] = ImportPunktow.Rola.Y;
            fmt.Kolumny[iy] = ImportPunktow.Rola.X;
        }

        private static int EpsgZParametru(string? v)
            => int.TryParse(v, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var e) ? e : 0;

        private static string? Par(WejscieWtyczki w, string nazwa)
            => w.Parametry.TryGetValue(nazwa, out var v) ? v : null;

        /// <summary>
        /// "1", "tak" and "true" are accepted in any letter case. The default "nie", null and any
        /// other value count as false.
        /// </summary>
        private static bool Prawda(string? v)
            => v is "1" || string.Equals(v, "tak", StringComparison.OrdinalIgnoreCase)
               || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// This is the reverse of the separator switch in Uruchom. Any other character is shown
        /// literally.
        /// </summary>
        private static string Opis(char sep) => sep switch
        {
            ';' => "średnik",
            '\t' => "tabulator",
            ',' => "przecinek",
            ' ' => "spacja",
            _ => sep.ToString()
        };

        /// <summary>
        /// It sets the error on the same result object and returns it, so each failure path fits in
        /// one return statement.
        /// </summary>
        private static WynikWtyczki Blad(WynikWtyczki w, string tresc)
        {
            w.Blad = tresc;
            return w;
        }

        /// <summary>
        /// The Wartosci strings here must match exactly the labels that Uruchom compares against,
        /// or a choice will silently fall back to the detected or default value.
        /// </summary>
        public ManifestWtyczki Manifest { get; } = new()
        {
            Id = IdWtyczki,
            Nazwa = "Punkty XYH z transformacją",
            Opis = "Wczytuje pliki współrzędnych {[nr], x, y, [h], [atrybuty]}. " +
                   "Separator kolumn, separator dziesiętny, nagłówek i role kolumn wykrywane są samoczynnie; " +
                   "wykryte ustawienia można nadpisać parametrami.",
            Autor = "DalviBex",
            Wersja = "1.0",
            Rozszerzenia = new() { ".txt", ".csv", ".asc", ".dat", ".pkt" },
            DeklarujeEpsg = true,
            Parametry = new()
            {
                new ParametrWtyczki
                {
                    Nazwa = "epsg",
                    Etykieta = "Układ współrzędnych pliku",
                    Rodzaj = RodzajParametru.Wybor,
                    Wartosci = new() { "układ projektu", "2176", "2177", "2178", "2179", "2180" },
                    Domyslna = "układ projektu",
                    Podpowiedz = "Plik tekstowy nie niesie informacji o układzie — wskaż go, jeśli różni się od układu projektu."
                },
                new ParametrWtyczki
                {
                    Nazwa = "zamienXY",
                    Etykieta = "Zamień X z Y",
                    Rodzaj = RodzajParametru.Przelacznik,
                    Domyslna = "nie",
                    Podpowiedz = "Gdy w pliku kolejność kolumn jest odwrotna niż wykryta."
                },
                new ParametrWtyczki
                {
                    Nazwa = "separator",
                    Etykieta = "Separator kolumn",
                    Rodzaj = RodzajParametru.Wybor,
                    Wartosci = new() { "wykryj", "średnik", "tabulator", "przecinek", "spacja" },
                    Domyslna = "wykryj"
                },
                new ParametrWtyczki
                {
                    Nazwa = "nazwaWarstwy",
                    Etykieta = "Nazwa warstwy",
                    Rodzaj = RodzajParametru.Tekst,
                    Domyslna = "Import punktów"
                }
            }
        };
    }
}
