namespace DalviBex.Rdzen;

/// <summary>Waga usterki: błąd zatrzymuje raporty i zapis do ośrodka, uwaga tylko informuje.</summary>
public enum WagaUsterki { Blad, Uwaga }

/// <summary>Jedna pozycja raportu kontroli: obiekt (klasa, gml:id, wiersz pliku), opis i miejsce na mapie.</summary>
public sealed class Usterka
{
    /// <summary>
    /// Blad is the enum's zero value, so a new Usterka counts as an error until Waga is set.
    /// ToString prints "w pamięci" for any Linia of 0 or less.
    /// </summary>
    public WagaUsterki Waga { get; set; }

    /// <summary>Wiersz pliku GML; 0 — obiekt tylko w pamięci.</summary>
    public int Linia { get; set; }

    public string Klasa { get; set; } = "";

    /// <summary>gml:id obiektu; pusty — pozycji nie da się wskazać.</summary>
    public string GmlId { get; set; } = "";

    public string Komunikat { get; set; } = "";

    /// <summary>Punkt do namierzenia usterki na mapie.</summary>
    public Wspolrzedna? Miejsce { get; set; }

    /// <summary>Usterkę program usuwa sam (<see cref="KontrolaKompleksowa.Uzupelnij"/>).</summary>
    public bool DoUzupelnienia { get; set; }

    /// <summary>Wiersz raportu: waga, wiersz pliku, klasa i komunikat.</summary>
    public override string ToString() =>
        $"{(Waga == WagaUsterki.Blad ? "BŁĄD " : "uwaga")}  {(Linia > 0 ? "w. " + Linia : "w pamięci")}  {Klasa}: {Komunikat}";
}
