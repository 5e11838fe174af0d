using DalviBex.Rdzen;

namespace DalviBex.Rdzen
{
    /// <summary>
    /// Rejestr wtyczek importu: lista, wyszukiwanie i uruchomienie z kontrolą wyniku.
    /// Wtyczka dostarczona zewnętrznie ma dochodzić tym samym torem, co ta wbudowana —
    /// jedna kolejka zadań, jedna kontrola wyniku.
    /// </summary>
    public static class RejestrWtyczek
    {
        /// <summary>
        /// Field initializers run before the static constructor body, so the built-in plugin always
        /// comes before the external ones.
        /// </summary>
        private static readonly List<IWtyczkaImportu> Lista = new()
        {
            new WtyczkaImportPunktow()
            // Kolejna wtyczka wbudowana dodaje się tu. Zewnętrzne wchodzą przez Dolacz().
        };

        // Wtyczki programu wtyczek dostarczanego obok DalviBex wchodzą przy pierwszym użyciu rejestru.
        static RejestrWtyczek() => Dolacz(WtyczkaZewnetrzna.ObokProgramu());

        public static IReadOnlyList<IWtyczkaImportu> Wszystkie => Lista;

        /// <summary>
        /// Dopina wtyczki zewnętrzne (powłoki procesowe). Zwraca liczbę wczytanych.
        /// Każda wpis do dziennika: co weszło w rejestr i z jakiego pliku.
        /// </summary>
        public static int Dolacz(IEnumerable<IWtyczkaImportu> wtyczki)
        {
            int n = 0;
            foreach (var w in wtyczki)
            {
                // Ids are not checked for duplicates. Wg returns the earliest registered plugin
                // with a given Id.
                Lista.Add(w);
                n++;
                var zrodlo = w is WtyczkaZewnetrzna wz ? $"— {Path.GetFileName(wz.Program)}" : "— wbudowana";
                Dziennik.Zapisz($"Wtyczka: {w.Manifest.Nazwa} ({w.Manifest.Id}) {zrodlo}");
            }
            return n;
        }

        /// <summary>
        /// Ids match without regard to case.
        /// </summary>
        public static IWtyczkaImportu? Wg(string id)
            => Lista.FirstOrDefault(w => string.Equals(w.Manifest.Id, id, StringComparison.OrdinalIgnoreCase));

        public static IReadOnlyList<IWtyczkaImportu> DlaPliku(string sciezka)
        {
            // GetExtension includes the leading dot, so manifest extensions match only if they
            // include it too.
            var ext = Path.GetExtension(sciezka);
            return Lista.Where(w => w.Manifest.Rozszerzenia.Any(r => string.Equals(r, ext, StringComparison.OrdinalIgnoreCase))).ToList();
        }

        /// <summary>
        /// Jedyna droga uruchomienia wtyczki: gwarantuje, że klamra wtyczkowa
        /// nigdy nie wpuści do rdzenia błędu.
        /// </summary>
        public static (List<WarstwaRobocza>? Warstwy, List<string> Bledy, List<string> Ostrzezenia) Wykonaj(
            IWtyczkaImportu wtyczka, WejscieWtyczki wejscie, int epsgProjektu)
        {
            WynikWtyczki wynik;
            try
            {
                wynik = wtyczka.Uruchom(wejscie);
            }
            catch (Exception ex)
            {
                // Klamra wtyczkowa: wyjątek wtyczki nie może przedostać się do niższych warstw.
                return (null, new() { $"Wtyczka „{wtyczka.Manifest.Nazwa}” przerwała pracę: {ex.Message}" }, new());
            }

            var bledy = KontrolaWynikuWtyczki.Sprawdz(wynik, epsgProjektu);
            // The plugin's messages are returned as warnings even when validation fails.
            var ostrzezenia = wynik.Komunikaty ?? new List<string>();
            if (bledy.Count > 0) return (null, bledy, ostrzezenia);

            // Only the file name, not the full path, identifies the source in the layers.
            var plikId = Path.GetFileName(wejscie.Plik);
            return (WynikWtyczkiNaWarstwy.Zamien(wynik, epsgProjektu, plikId), bledy, ostrzezenia);
        }
    }
}
