namespace DalviBex.Rdzen;

/// <summary>
/// Pole wyboru (checkbox) odczytane z formularza PDF.
/// X0/Y0 - lewy dolny rog, X1/Y1 - prawy gorny rog, w punktach PDF.
/// </summary>
public sealed record PoleWyboruPdf(double X0, double Y0, double X1, double Y1, bool Zaznaczone);

/// <summary>Osoba wykonujaca pomiar oraz dane do zgloszenia.</summary>
public sealed record OsobaZgloszenia(
    string ImieNazwisko,
    string NrUprawnien,
    string ZakresUprawnien,
    string Czynnosci,
    string Kontakt)
{
    /// <summary>Czy osoba pelni funkcje kierownika prac geodezyjnych.</summary>
    public bool Kierownik => Czynnosci.Contains("kierownik", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Dane odczytane ze zgloszenia prac geodezyjnych.
/// Pola puste (string.Empty) oznaczaja brak danej w pliku zrodlowym.
/// </summary>
public sealed class DaneZgloszenia
{
    /// <summary>Wykonawca - nazwa wykonawcy z tytulu zgloszenia.</summary>
    public string Wykonawca = "";

    /// <summary>Adres geodety / wykonawcy prac geodezyjnych.</summary>
    public string AdresWykonawcy = "";

    /// <summary>Identyfikator wykonawcy prac geodezyjnych (nr ewidencyjny).</summary>
    public string IdentyfikatorWykonawcy = "";

    /// <summary>Adres e-mail z zgloszenia.</summary>
    public string Email = "";

    /// <summary>Adresat - organ wlasciwy do przyjecia zgloszenia.</summary>
    public string Adresat = "";

    /// <summary>Data zgloszenia.</summary>
    public string DataZgloszenia = "";

    /// <summary>Identyfikator zgloszenia.</summary>
    public string Identyfikator = "";

    /// <summary>Wszystkie osoby wymienione w zgloszeniu.</summary>
    public readonly List<OsobaZgloszenia> Osoby = [];

    /// <summary>Osoba bedaca kierownikiem prac geodezyjnych, a w jej braku pierwsza osoba z listy.</summary>
    public OsobaZgloszenia? Kierownik => Osoby.FirstOrDefault(o => o.Kierownik) ?? Osoby.FirstOrDefault();

    /// <summary>Cel pracy.</summary>
    public string CelPracy = "";

    /// <summary>Sposoby polozenia dzialek.</summary>
    public readonly List<string> SposobyPolozenia = [];

    /// <summary>Powiat.</summary>
    public string Powiat = "";

    /// <summary>Gmina.</summary>
    public string Gmina = "";

    /// <summary>Obreb(y).</summary>
    public string Obreb = "";

    /// <summary>Numery dzialek.</summary>
    public readonly List<string> Dzialki = [];

    /// <summary>Pozostale wiersze tabeli lokalizacji niedopasowane do nazwanych pol.</summary>
    public readonly List<string> InneWierszeLokalizacji = [];

    /// <summary>Bufor (jesli zostal okreslony w zgloszeniu).</summary>
    public string Bufor = "";

    /// <summary>Powierzchnia obszaru pomiaru.</summary>
    public string Powierzchnia = "";

    /// <summary>Data rozpoczecia prac objetych zgloszeniem.</summary>
    public string DataRozpoczecia = "";

    /// <summary>Termin przekazania wyników prac.</summary>
    public string TerminPrzekazania = "";

    /// <summary>Uwagi.</summary>
    public string Uwagi = "";

    /// <summary>Czy w ogole cos odczytano - do sygnalizowania brakujacego pliku zrodlowego.</summary>
    public bool Odczytane =>
        Identyfikator.Length > 0 || Wykonawca.Length > 0 || CelPracy.Length > 0;
}
