namespace DalviBex.Rdzen;

/// <summary>Katalogi programu: konfiguracja dostarczana z programem i ustawienia użytkownika.</summary>
public static class KatalogiAplikacji
{
    /// <summary>Konfiguracja wbudowana: katalog <c>Konfiguracja</c> obok pliku wykonywalnego
    /// (np. <c>Konfiguracja/Symbologia</c>, <c>Konfiguracja/Uslugi</c>).</summary>
    public static string KonfiguracjaWbudowana => Path.Combine(AppContext.BaseDirectory, "Konfiguracja");

    /// <summary>Katalog ustawień użytkownika (<c>…/DalviBex</c> w danych aplikacji): dziennik,
    /// pamięć podręczna kafli NMT i pliki ustawień.</summary>
    public static string Ustawienia =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "DalviBex");
}
