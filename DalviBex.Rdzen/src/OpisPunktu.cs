namespace DalviBex.Rdzen;

/// <summary>Jeden opis przypisany do punktu.</summary>
/// <param name="Rola">Jakiego elementu dotyczy (numer, etykieta, urządzenie lub rzędne).</param>
/// <param name="Tekst">Treść opisu; przy rzędnych to licznik ułamka.</param>
/// <param name="Mianownik">Mianownik ułamka rzędnych; <c>null</c> dla pozostałych ról.</param>
/// <param name="Przesuniecie">Przesunięcie tej grupy od punktu; <c>null</c> = domyślne.</param>
/// <param name="Kat">Obrót tego opisu; <c>null</c> = brak obrotu.</param>
/// <param name="DolH">Odległość dolnej linii opisu od punktu (w wysokościach tekstu).</param>
/// <param name="Glowny"><c>true</c> — opis główny, zapisywany w polach samego obiektu.</param>
public sealed record OpisPunktu(RolaOpisu Rola, string Tekst, string? Mianownik,
    Wspolrzedna? Przesuniecie, double? Kat, double DolH, bool Glowny)
{
    /// <summary>Czy opis jest ułamkiem (ma mianownik).</summary>
    public bool Ulamek => Mianownik is not null;
}
