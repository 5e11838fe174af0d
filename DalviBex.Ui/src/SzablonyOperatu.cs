/*
 * Holds a fixed catalogue of the sections of a technical report. Each section record gives its
 * number, display name, document role key, target folder, whether it can hold several documents,
 * the text of its legal basis, and a default document name. Callers look a section up by role or
 * by exact name, and can get every name together with its group number. The group number is
 * derived from the section number, offset by PierwszaGrupa. Role strings act as keys throughout,
 * tying documents to sections.
 */
using System.Collections.Generic;
using System.Linq;

namespace DalviBex.Ui;

/// <summary>
/// Sekcja operatu technicznego wg § 36 rozporządzenia.
/// </summary>
public sealed record SekcjaOperatu(
    int Nr, string Nazwa, string Rola, string Katalog,
    bool Wiele, string Podstawa, string NazwaDokumentu);

/// <summary>
/// Sekcje operatu z rolami dokumentów, katalogami i numerami grup (od 40 w górę).
/// </summary>
public static class SekcjeOperatu
{
    /// <summary>Numer grupy pierwszej sekcji.</summary>
    public const int PierwszaGrupa = 40;

    /// <summary>
    /// These strings are matched exactly by PoRoli. If two sections ever shared a role, only the
    /// first in Wszystkie could be found by role.
    /// </summary>
    public const string RolaSprawozdania         = "sprawozdanie-techniczne";
    public const string RolaOsnowy               = "osnowa-pomiarowa";
    public const string RolaMapyPorownania       = "mapa-porownania-operat";
    public const string RolaSzkicu               = "szkic-pomiarowy";
    public const string RolaWykazuWspolrzednych  = "wykaz-wspolrzednych-operat";
    public const string RolaProtokolow           = "protokoly-doreczenia";
    public const string RolaKlasyfikacji         = "klasyfikacja-gleboznawcza";
    public const string RolaInnychDokumentow     = "inne-spoza-zasobu";
    /// <summary>
    /// This role and RolaSzkicowKlasyfikacyjnych are the only two for which SzkicEwidencyjny
    /// returns true.
    /// </summary>
    public const string RolaSzkicuEgib           = "szkic-egib";
    public const string RolaWykazuGranicznych    = "wykaz-wspolrzednych-granicznych";
    public const string RolaWykazuZmian          = "wykaz-zmian-operat";
    public const string RolaMapDoCelowPrawnych   = "mapa-do-celow-prawnych";
    public const string RolaAnalizyMaterialow    = "analiza-materialow-archiwalnych";
    public const string RolaSzkicowKlasyfikacyjnych = "szkic-klasyfikacyjny";
    /// <summary>
    /// Roles for sections 13 and 14 have no § 36 point in their basis text, unlike most other
    /// sections.
    /// </summary>
    public const string RolaUpowaznieniaKlasyfikacji = "upowaznienie-klasyfikacja";

    /// <summary>Czy rola oznacza szkic do aktualizacji EGiB albo szkic klasyfikacyjny.</summary>
    public static bool SzkicEwidencyjny(string rola) =>
        rola == RolaSzkicuEgib || rola == RolaSzkicowKlasyfikacyjnych;

    /// <summary>
    /// Entries have Nr 1 to 15 with no gaps, so group numbers run from 40 to 54. List order follows
    /// Nr, not the order of the § 36 points: point 8 ("Inne dokumenty") is last with Nr 15, and
    /// section 3 cites no paragraph at all. Only section 1 has Wiele false and an empty Katalog.
    /// Grupy keeps this list order, so reordering the entries changes its output order but not any
    /// group number.
    /// </summary>
    public static readonly IReadOnlyList<SekcjaOperatu> Wszystkie = new[]
    {
        new SekcjaOperatu(1, "Sprawozdanie techniczne", RolaSprawozdania,
            "", false,
            "§ 36 pkt 2 — sprawozdanie techniczne. Treść wg § 37.",
            "Sprawozdanie techniczne"),
        new SekcjaOperatu(2, "Dokumentacja osnowy pomiarowej", RolaOsnowy,
            "Osnowa pomiarowa/", true,
            "§ 36 pkt 3 — dokumentację osnowy pomiarowej, jeżeli taka osnowa była założona. Na jej treść (§ 38) składają się: dane obserwacyjne, dokumentacja procesu wyrównania, wykaz współrzędnych punktów osnowy z charakterystyką dokładnościową po wyrównaniu, szkic osnowy z niezbędnymi elementami konstrukcyjnymi oraz imię i nazwisko osoby, która sporządziła dokumentację, i data jej sporządzenia.",
            "Dokumentacja osnowy pomiarowej"),
        new SekcjaOperatu(3, "Wyniki analizy materiałów archiwalnych", RolaAnalizyMaterialow,
            "Analiza materialow/", true,
            "Wyniki analizy materiałów archiwalnych (dokumentów z zasobu) wykorzystanych w pracy.",
            "Wyniki analizy materiałów archiwalnych"),
        new SekcjaOperatu(4, "Mapy porównania z terenem", RolaMapyPorownania,
            "Mapa porownania/", true,
            "§ 36 pkt 4 — mapę porównania z terenem.",
            "Mapa porównania z terenem"),
        new SekcjaOperatu(5, "Szkice pomiarowe", RolaSzkicu,
            "Szkice/", true,
            "§ 36 pkt 5 — szkice jednoznacznie ilustrujące rozmieszczenie pomierzonych lub obliczonych punktów szczegółów terenowych i powiązanych z nimi szczegółów terenowych.",
            "Szkic pomiarowy"),
        new SekcjaOperatu(6, "Wykazy współrzędnych punktów szczegółów terenowych", RolaWykazuWspolrzednych,
            "Wykazy wspolrzednych/", true,
            "§ 36 pkt 5 — wykazy pomierzonych lub obliczonych współrzędnych punktów szczegółów terenowych.",
            "Wykaz współrzędnych"),
        new SekcjaOperatu(7, "Protokoły, akty ugody, dowody doręczeń", RolaProtokolow,
            "Protokoly/", true,
            "§ 36 pkt 6 — poświadczone za zgodność z oryginałem kopie protokołów, aktów ugody, dowodów doręczeń zawiadomień, dowodów doręczeń wezwań, jeżeli takie dokumenty powstały.",
            "Protokół"),
        new SekcjaOperatu(8, "Protokół klasyfikacyjny i opisy odkrywek glebowych", RolaKlasyfikacji,
            "Klasyfikacja/", true,
            "§ 36 pkt 7 — w przypadku przeprowadzania gleboznawczej klasyfikacji gruntów: poświadczoną za zgodność z oryginałem kopię protokołu klasyfikacyjnego oraz opisy odkrywek glebowych.",
            "Protokół klasyfikacyjny"),
        new SekcjaOperatu(9, "Szkice do aktualizacji EGiB", RolaSzkicuEgib,
            "Szkice EGiB/", true,
            "§ 36 pkt 9 w związku z § 39 pkt 1 — szkice przedstawiające aktualne usytuowanie działek ewidencyjnych (z oznaczeniem granic spornych), punktów granicznych (z informacją o ich stabilizacji), budynków, użytków gruntowych i konturów klasyfikacyjnych.",
            "Szkic do aktualizacji EGiB"),
        new SekcjaOperatu(10, "Wykazy współrzędnych punktów granicznych", RolaWykazuGranicznych,
            "Wykazy punktow granicznych/", true,
            "§ 36 pkt 9 w związku z § 39 pkt 2 — wykazy współrzędnych punktów granicznych przyjętych do obliczenia pól powierzchni działek ewidencyjnych: pozyskanych z zasobu i niepodlegających modyfikacji, pozyskanych z zasobu i zmodyfikowanych w ramach prac oraz projektowanych i nowo utworzonych.",
            "Wykaz współrzędnych punktów granicznych"),
        new SekcjaOperatu(11, "Wykaz zmian danych ewidencyjnych", RolaWykazuZmian,
            "Wykazy zmian/", true,
            "§ 36 pkt 9 w związku z § 39 pkt 3 — wykaz zmian danych ewidencyjnych.",
            "Wykaz zmian"),
        new SekcjaOperatu(12, "Kopie map do celów prawnych", RolaMapDoCelowPrawnych,
            "Mapy do celow prawnych/", true,
            "§ 36 pkt 10 w związku z § 24 ust. 1 — kopie map do celów prawnych (mapy z projektem podziału nieruchomości, z projektem scalenia i podziału, z projektem podziału nieruchomości rolnej lub leśnej, z projektem scalenia albo wymiany gruntów, mapy klasyfikacyjne, do zasiedzenia, do ustalenia służebności gruntowych i inne opracowania geodezyjne do celów prawnych) oraz rejestry i wykazy danych o gruntach.",
            "Mapa do celów prawnych"),
        new SekcjaOperatu(13, "Szkice klasyfikacyjne", RolaSzkicowKlasyfikacyjnych,
            "Szkice klasyfikacyjne/", true,
            "Szkice klasyfikacyjne — w przypadku przeprowadzania gleboznawczej klasyfikacji gruntów.",
            "Szkic klasyfikacyjny"),
        new SekcjaOperatu(14, "Upoważnienie do przeprowadzenia czynności klasyfikacyjnych", RolaUpowaznieniaKlasyfikacji,
            "Upowaznienie klasyfikacja/", true,
            "Upoważnienie do przeprowadzenia czynności klasyfikacyjnych — w przypadku przeprowadzania gleboznawczej klasyfikacji gruntów.",
            "Upoważnienie do przeprowadzenia czynności klasyfikacyjnych"),
        new SekcjaOperatu(15, "Inne dokumenty niepochodzące z zasobu", RolaInnychDokumentow,
            "Inne dokumenty/", true,
            "§ 36 pkt 8 — poświadczone za zgodność z oryginałem kopie innych dokumentów niepochodzących z zasobu, które zostały wykorzystane przez wykonawcę.",
            "Dokument"),
    };

    /// <summary>
    /// Worked examples: Nr 1 gives 40 + 1 - 1 = 40, Nr 9 gives 48, and Nr 15 gives 54. A new
    /// section with Nr 16 would get 55.
    /// </summary>
    public static int NumerGrupy(this SekcjaOperatu s) => PierwszaGrupa + s.Nr - 1;

    /// <summary>
    /// Returns the first section whose role matches exactly, or null when the role is unknown.
    /// </summary>
    public static SekcjaOperatu? PoRoli(string rola)
        => Wszystkie.FirstOrDefault(x => x.Rola == rola);

    /// <summary>
    /// The match is exact and case-sensitive on Nazwa, not on NazwaDokumentu. For example, "Szkice
    /// pomiarowe" finds section 5, while "Szkic pomiarowy" returns null.
    /// </summary>
    public static SekcjaOperatu? PoNazwie(string nazwa)
        => Wszystkie.FirstOrDefault(x => x.Nazwa == nazwa);

    /// <summary>Nazwy sekcji z numerami ich grup.</summary>
    public static (string, int)[] Grupy()
        => Wszystkie.Select(s => (s.Nazwa, s.NumerGrupy())).ToArray();
}
