// Wykaz zmian gruntowych: przestrzeń nazw rdzenia pod krótką nazwą (WykazZmian.Dokument, WykazZmian.TabelaWykazu).
global using WykazZmian = DalviBex.Rdzen.WykazZmian;
using System.Collections.Generic;
using System.IO;

namespace DalviBex.Ui;

/// <summary>
/// Strona wykazu zmian gruntowych: warstwy robocze (identyfikatory), których działki projektowane z tej samej działki
/// macierzystej dochodzą do wykazu, oraz plik, z którego wczytano dane robocze.
/// <see cref="Pobierz"/> oddaje stronę gotową do wykazu albo null, gdy jej źródła już nie ma (<see cref="Kontrola"/> mówi dlaczego).
/// </summary>
public sealed class StronaWykazu(string? plikDanych, IReadOnlySet<string> idWarstw)
{
    /// <summary>Wynik kontroli strony: streszczenie dla użytkownika.</summary>
    public sealed record Wynik(string StreszczenieUzytkownikowi);

    /// <summary>
    /// A null or empty path has nothing to check, so Kontrola passes it. Only a named file missing
    /// from disk makes Pobierz return null.
    /// </summary>
    public string? PlikDanych { get; } = plikDanych;
    public IReadOnlySet<string> IdWarstw { get; } = idWarstw;

    /// <summary>Strona gotowa do wykazu albo null, gdy plik danych roboczych zniknął z dysku.</summary>
    public StronaWykazu? Pobierz() => Kontrola() == null ? this : null;

    /// <summary>Usterka strony albo null, gdy strona jest gotowa.</summary>
    public Wynik? Kontrola() => PlikDanych is { Length: > 0 } p && !File.Exists(p)
        ? new Wynik($"Nie ma już pliku danych roboczych „{Path.GetFileName(p)}”, z którego pochodzą warstwy projektu — zapisz projekt i powtórz.")
        : null;
}
