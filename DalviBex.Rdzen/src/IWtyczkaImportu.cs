namespace DalviBex.Rdzen;

/// <summary>
/// Wtyczka importu: manifest opisujący ją programowi i konwersja pliku na warstwy wyniku.
/// Wtyczka wbudowana działa w procesie programu, zewnętrzna w osobnym programie wtyczek.
/// </summary>
public interface IWtyczkaImportu
{
    /// <summary>Opis wtyczki: identyfikator, nazwa, rozszerzenia i parametry.</summary>
    ManifestWtyczki Manifest { get; }

    /// <summary>Wczytuje plik z <see cref="WejscieWtyczki.Plik"/>; błąd zwraca w <see cref="WynikWtyczki.Blad"/>.</summary>
    WynikWtyczki Uruchom(WejscieWtyczki wejscie);
}
