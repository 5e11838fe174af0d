using System.Globalization;

namespace DalviBex.Rdzen;

/// <summary>Opisy przypisane do jednego punktu i ich wartości wyliczone z jego atrybutów.</summary>
public static class OpisyPunktu
{
    /// <summary>Klucz roli w <see cref="WorkFeature.OpisyDodatkowe"/>.</summary>
    public static string Klucz(RolaOpisu r) => r switch
    {
        RolaOpisu.Numer => "numer",
        RolaOpisu.Etykieta => "etykieta",
        RolaOpisu.Urzadzenie => "urzadzenie",
        _ => "rzedne",
    };

    /// <summary>Nazwa roli do podglądu w edytorze.</summary>
    public static string Nazwa(RolaOpisu r) => r switch
    {
        RolaOpisu.Numer => "numer",
        RolaOpisu.Etykieta => "etykieta",
        RolaOpisu.Urzadzenie => "opis urządzenia",
        _ => "rzędne",
    };

    /// <summary>
    /// Missing, null or blank values are treated as absent; present ones are trimmed.
    /// </summary>
    private static string? A(WorkFeature f, string k)
        => f.Atrybuty is { } m && m.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v)
            ? v.Trim() : null;

    /// <summary>Tekst etykiety: jawna etykieta, a gdy jej brak — rozdzielczość sieci.</summary>
    public static string? TekstEtykiety(WorkFeature f)
        => A(f, "etykieta") is null ? A(f, "siec") : f.Atrybuty!["etykieta"];

    /// <summary>Tekst opisu urządzenia: „rodzaj fi średnica”, a bez średnicy — sam rodzaj.</summary>
    public static string? TekstUrzadzenia(WorkFeature f)
    {
        var rodzaj = A(f, "rodzajUrzadzenia");
        var sr = A(f, "srednica");
        if (rodzaj is null && sr is null) return null;
        // E.g. "zasuwa" with 100 → "zasuwa fi 100"; diameter alone → "fi 100".
        return sr is null ? rodzaj : rodzaj is null ? "fi " + sr : rodzaj + " fi " + sr;
    }

    /// <summary>Rzędne ułamkiem: licznik to wysokość punktu (a bez niej wysokość obiektu),
    /// mianownik z <c>rzednaDna</c>/<c>opisDna</c>. Bez którejkolwiek z nich — brak.</summary>
    public static (string Licznik, string Mianownik)? Rzedne(WorkFeature f)
    {
        // rzednaDna takes precedence over opisDna.
        var n = A(f, "rzednaDna") ?? A(f, "opisDna");
        // The first point's height, else the feature's.
        var h = f.Punkty.Count > 0 ? f.Punkty[0].H ?? f.H : f.H;
        if (n is null || h is null) return null;
        // A numeric bottom is reformatted ("12.5" → "12.50"); non-numeric text is kept as given.
        if (double.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            n = v.ToString("0.00", CultureInfo.InvariantCulture);
        return (h.Value.ToString("0.00", CultureInfo.InvariantCulture), n);
    }

    /// <summary>Kolejne opisy przywiązane do punktu, od najniższego w górę.</summary>
    public static List<OpisPunktu> Dla(WorkFeature f)
    {
        var wynik = new List<OpisPunktu>();
        // Only plain points get these descriptions; Czolowka and measurement lines get none.
        if (f.Rodzaj != RodzajFeatury.Punkt || f.Czolowka || f.LiniaPomiarowa) return wynik;

        var etykieta = TekstEtykiety(f);
        var numer = string.IsNullOrWhiteSpace(f.Numer) ? null : f.Numer;
        var urzadzenie = TekstUrzadzenia(f);
        var rzedne = Rzedne(f);
        var dol = 0.0;

        void Dodaj(RolaOpisu rola, string tekst, string? mian, bool glowny, double wysokoscH)
        {
            // Extra descriptions read their placement from OpisyDodatkowe under the role key; a
            // missing entry gives no offset and no angle.
            var (przes, kat) = glowny ? (f.PrzesuniecieOpisu, f.KatOpisu)
                : f.OpisyDodatkowe is { } m && m.TryGetValue(Klucz(rola), out var p)
                    ? (p.Przesuniecie, p.Kat) : default;
            // dol is read before being raised, so each description stands on the ones added before
            // it.
            wynik.Add(new OpisPunktu(rola, tekst, mian, przes, kat, dol, glowny));
            dol += wysokoscH;                            // następny opis stoi o wysokość tego wyżej
        }

        // kolejność od dołu w górę: numer, etykieta, urządzenie, rzędne ułamkiem
        if (numer is not null) Dodaj(RolaOpisu.Numer, numer, null, etykieta is null, 1.2);
        // A label, when present, is always the main description; the number is main only without
        // one. Each label line takes 1.2, e.g. two lines take 2.4.
        if (etykieta is not null)
            Dodaj(RolaOpisu.Etykieta, etykieta, null, true, OpisFigury.Wiersze(etykieta).Length * 1.2);
        if (urzadzenie is not null) Dodaj(RolaOpisu.Urzadzenie, urzadzenie, null, false, 1.2);
        // The fraction takes two lines' worth of height (2.2).
        if (rzedne is { } rz) Dodaj(RolaOpisu.Rzedne, rz.Licznik, rz.Mianownik, false, 2.2);
        return wynik;
    }

    /// <summary>Punkt właściwy opisu: pierwszy punkt obiektu przesunięty o przesunięcie opisu,
    /// a bez przesunięcia sam pierwszy punkt.</summary>
    public static Wspolrzedna Punkt(WorkFeature f, OpisPunktu o)
        => o.Przesuniecie is { } p && f.Punkty.Count > 0
            ? new Wspolrzedna(f.Punkty[0].X + p.X, f.Punkty[0].Y + p.Y, f.Punkty[0].H)
            : f.Punkty[0];

    /// <summary>Odległość dolnej linii opisu od punktu: przy przesuniętym opisie 0,
    /// w przeciwnym razie <c>DolH</c>.</summary>
    public static double Dol(OpisPunktu o) => o.Przesuniecie is { } ? 0 : o.DolH;

    /// <summary>Ustawia przesunięcie i obrót opisu: głównego — <see cref="WorkFeature.PrzesuniecieOpisu"/>,
    /// pozostałego — <see cref="WorkFeature.OpisyDodatkowe"/> pod jego rolą.</summary>
    public static void Ustaw(WorkFeature f, OpisPunktu o, Wspolrzedna? przes, double? kat)
    {
        // The main description keeps its placement on the feature itself.
        if (o.Glowny)
        {
            f.PrzesuniecieOpisu = przes;
            f.KatOpisu = kat;
            return;
        }
        var d = f.OpisyDodatkowe ??= [];
        var p = new PolozenieOpisu { Przesuniecie = przes, Kat = kat };
        // An empty placement removes the role's entry rather than storing it.
        if (p.Puste) d.Remove(Klucz(o.Rola)); else d[Klucz(o.Rola)] = p;
        // An emptied map is reset to null, so no empty map is stored.
        if (d.Count == 0) f.OpisyDodatkowe = null;
    }
}
