namespace DalviBex.Rdzen;

/// <summary>Krój pisma (enum dokumentu ST_Style.xsd).</summary>
public enum KrojPisma { Helvetica, Times, Courier }

/// <summary>Rola tekstu (atr. @typ elementu opis w aplikacjach MILE).</summary>
public enum RolaOpisu { Numer, Etykieta, Urzadzenie, Rzedne }

/// <summary>Wyrównanie poziome tekstu (kod dokumentu 0/1/2).</summary>
public enum WyrownanieTekstu { Lewo, Srodek, Prawo }

/// <summary>Wyrównanie pionowe tekstu (kod dokumentu 0/1/2).</summary>
public enum WyrownaniePionowe { Gora, Srodek, Dol }

/// <summary>Źródło wycinka mapy pod oznaczenia (enum ST_Style.xsd).</summary>
public enum ZrodloWycinka { Brak, MaskaWydruku, Warstwa }

/// <summary>Kształt kadru mapy (enum ST_Style.xsd).</summary>
public enum KsztaltKadru { Prostokat, Elipsa }

/// <summary>Rodzaj ścianki biblioteki urządzeń (kody dokumentu 0/1/2).</summary>
public enum RodzajScianki { Sciana, Dach, Spod }

/// <summary>Czyja pieczątka (atr. @typ elementu pieczatka w dokumencie stylów).</summary>
public enum CzyjaPieczatka { Wykonawca, Geodeta }

/// <summary>Stan zmiany obiektu.</summary>
public enum StanZmiany { Nietkniety, Nowy, Zmieniony, Usuniety }
