namespace DalviBex.Rdzen;

/// <summary>Fragment tekstu odczytany ze strony PDF: prostokąt w punktach liczonych od lewego górnego
/// rogu strony (<see cref="Y0"/> — góra, <see cref="Y1"/> — dół) i wielkość pisma w punktach.</summary>
public sealed record FragmentPdf(string Tekst, double X0, double Y0, double X1, double Y1, double Pismo);
