using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using UkladWarstw = DalviBex.Rdzen.Projekt.UkladWarstw;

// Kompozycja wydruku i jej elementy — dane bez rzutowania (to należy do wydruku).
namespace DalviBex.Rdzen
{
    // ----------------------------------------------------------------
    //  Kompozycja
    // ----------------------------------------------------------------

    /// <summary>Jedna kompozycja wydruku. Elementy rysowane w kolejności listy.</summary>
    public sealed class KompozycjaWydruku
    {
        // -------- dane --------
        public string Nazwa { get; set; } = "Kompozycja";

        // rozmiar strony w mm (szerokość, wysokość w pionie)
        public double SzerokoscMm { get; set; } = 297;
        /// <summary>
        /// The defaults give A4 landscape, 297 × 210 mm.
        /// </summary>
        public double WysokoscMm { get; set; } = 210;

        // Co rysować i gdzie, w kolejności rysowania. „mapy” to dawny zapis
        // — przenoszony do elementów przez PrzeniesDawne.
        public List<ElementKompozycji> Elementy { get; set; } = new();

        /// <summary>
        /// Read-only compatibility field. PrzeniesDawne sets it to null, so WhenWritingNull leaves
        /// "mapy" out on save.
        /// </summary>
        [JsonPropertyName("mapy")]
        public List<ElementMapy>? MapyDawne { get; set; }

        [JsonIgnore]
        public IEnumerable<ElementMapy> Mapy => Elementy.OfType<ElementMapy>();

        /// <summary>Mapa o podanym Id; przy pustym Id lub braku takiej mapy — null.</summary>
        public ElementMapy? Mapa(string? id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Returns the first map with that Id; uniqueness of Ids is not enforced here.
            return Mapy.FirstOrDefault(m => m.Id == id);
        }

        /// <summary>Dawny zapis: przenosi „mapy” na początek elementów
        /// — kompozycję przerysuje się dokładnie tak samo co dawniej.</summary>
        internal void PrzeniesDawne()
        {
            var dawne = MapyDawne;
            // Old maps go to the front in their old order, so they are drawn first, beneath other
            // elements, as before. Setting null makes a second call a no-op.
            if (dawne is { Count: > 0 }) Elementy.InsertRange(0, dawne);
            MapyDawne = null;
        }

        /// <summary>„Do sekcji”: nazwa sekcji, do której należy kompozycja (pusty = brak).</summary>
        public string DoSekcji { get; set; } = "";

        // -------- pozostałe --------
        /// <summary>Głęboka kopia (przez zapis/odczyt formatu).</summary>
        public KompozycjaWydruku Kopia() =>
            JsonSerializer.Deserialize<KompozycjaWydruku>(
                JsonSerializer.Serialize(this, KompozycjeProjektu.Json),
                KompozycjeProjektu.Json)!;
    }

    // ----------------------------------------------------------------
    //  Elementy kompozycji
    // ----------------------------------------------------------------

    /// <summary>Jeden element kompozycji: współrzędne i wymiary na arkuszu w mm.
    /// 
    /// Zapis: „rodzaj” rozstrzyga właściwy element.
    /// Nowy rodzaj: nowa klasa + tu wiersz + gdzie używany.</summary>
    [JsonPolymorphic(TypeDiscriminatorPropertyName = "rodzaj")]
    [JsonDerivedType(typeof(ElementMapy), "mapa")]
    [JsonDerivedType(typeof(ElementRamki), "ramka")]
    [JsonDerivedType(typeof(ElementEtykiety), "etykieta")]
    [JsonDerivedType(typeof(ElementStrzalki), "strzalka")]
    [JsonDerivedType(typeof(ElementObrazu), "obraz")]
    [JsonDerivedType(typeof(ElementPieczatki), "pieczatka")]
    [JsonDerivedType(typeof(ElementWykazuGruntowego), "wykazGruntowy")]
    [JsonDerivedType(typeof(ElementTabelki), "tabelka")]
    public abstract class ElementKompozycji
    {
        // -------- dane --------
        public string Id { get; set; } = Guid.NewGuid().ToString("N")[..10];
        public string Nazwa { get; set; } = "";

        // Położenie i rozmiar elementu na arkuszu w mm.
        public double XMm { get; set; } = 20;
        public double YMm { get; set; } = 20;
        public double SzerMm { get; set; } = 150;
        public double WysMm { get; set; } = 100;

        /// <summary>Polska nazwa rodzaju — do okna wyboru.</summary>
        [JsonIgnore]
        public string Rodzaj => this switch
        {
            ElementMapy => "Mapa",
            ElementRamki => "Ramka",
            ElementEtykiety => "Etykieta",
            ElementStrzalki => "Strzałka północy",
            ElementObrazu => "Obraz",
            ElementWykazuGruntowego => "Wykaz zmian gruntowych",
            ElementTabelki => "Tabelka",
            ElementPieczatki x => x.Czyja == CzyjaPieczatka.Wykonawca
                                    ? "Pieczątka wykonawcy" : "Pieczątka geodety",
            _ => "Element",
        };

        /// <summary>Głęboka kopia elementu — z nowym Id.</summary>
        public ElementKompozycji Kopia()
        {
            // Reading as the base type lets the "rodzaj" discriminator restore the concrete class.
            // Properties marked JsonIgnore, such as Tabela and Wiersze, are not copied.
            var k = JsonSerializer.Deserialize<ElementKompozycji>(
                JsonSerializer.Serialize(this, KompozycjeProjektu.Json),
                KompozycjeProjektu.Json)!;
            // A fresh Id keeps MapaId references in labels and arrows pointing at the original
            // map. KompozycjaWydruku.Kopia keeps element Ids unchanged.
            k.Id = Guid.NewGuid().ToString("N")[..10];
            return k;
        }
    }

    /// <summary>Element mapowy: fragment modelu w skali, w obszarze (XMm…) arkusza.</summary>
    public sealed class ElementMapy : ElementKompozycji
    {
        /// <summary>
        /// Scale denominator: 500 means 1:500.
        /// </summary>
        public int Skala { get; set; } = 500;
        public bool Ramka { get; set; } = true;
        public double SzerokoscRamkiMm { get; set; } = 0.35;
        /// <summary>
        /// 0xAARRGGBB; this default is opaque black.
        /// </summary>
        public uint KolorRamki { get; set; } = 0xFF000000;
        public string WycinekWarstwa { get; set; } = "";

        public ElementMapy() { Nazwa = "Mapa"; }

        // -------- dane --------
        public double SrodekN { get; set; }
        public double SrodekE { get; set; }
        public double ObrotStopni { get; set; }
        public KsztaltKadru Ksztalt { get; set; }
        public ZrodloWycinka Wycinek { get; set; }
        public List<List<double[]>>? KopiaWycinka { get; set; }
        public bool RamkaPoObrysie { get; set; }
        public UkladWarstw? Uklad { get; set; }
        public bool SiatkaKwadratow { get; set; }
        public bool StrzalkaPolnocy { get; set; }
        public bool Podzialka { get; set; }
        public bool BialeTlo { get; set; }
        public bool StrzalkaPrzezKadr { get; set; }

        // -------- pozostałe --------

        [JsonIgnore]
        public Wspolrzedna Srodek => new Wspolrzedna(SrodekN, SrodekE);

        /// <summary>Pochodne — zapisem zbędne (serializer ich nie bierze).</summary>
        [JsonIgnore]
        public double SzerTerenuM => SzerMm / 1000.0 * Skala;
        /// <summary>
        /// Terrain size in metres: WysMm 100 at Skala 500 gives 0.1 × 500 = 50 m. SzerMm 150 gives
        /// 75 m.
        /// </summary>
        [JsonIgnore]
        public double WysTerenuM => WysMm / 1000.0 * Skala;
    }

    public sealed class ElementRamki : ElementKompozycji
    {
        /// <summary>Kolor linii 0xARGB (bez wypełnienia = przezroczysty, element nie zasłania niczego).</summary>
        public uint KolorLinii { get; set; } = 0xFF000000;
        public double GruboscMm { get; set; } = 0.5;

        public ElementRamki() { Nazwa = "Ramka"; }

        // -------- dane --------
        public StylLinii Styl { get; set; }
        /// <summary>
        /// Null means no fill.
        /// </summary>
        public uint? Wypelnienie { get; set; }
    }

    /// <summary>Zapamiętane ustawienia mapy WMS.</summary>
    public sealed class WmsZamrozony
    {
        public string Nazwa { get; set; } = "";
        public string Url { get; set; } = "";
        public string Wersja { get; set; } = "1.1.1";
        public string Format { get; set; } = "image/png";
        /// <summary>Formaty obrazu dostępne u usługi.</summary>
        public List<string> Formaty { get; set; } = new();
        public List<string> Crs { get; set; } = new();
        public List<string> Warstwy { get; set; } = new();
    }

    public sealed class ElementEtykiety : ElementKompozycji
    {
        public string Tekst { get; set; } = "Etykieta";
        public double RozmiarPt { get; set; } = 12;
        public uint Kolor { get; set; } = 0xFF000000;

        public ElementEtykiety() { Nazwa = "Etykieta"; }

        // -------- dane --------
        public bool Pogrubienie { get; set; }
        public bool Kursywa { get; set; }
        public KrojPisma Kroj { get; set; }
        /// <summary>
        /// Derived from the three stored font fields, so it is not saved on its own.
        /// </summary>
        [JsonIgnore]
        public Pismo Pismo => new(Kroj, Pogrubienie, Kursywa);
        public WyrownanieTekstu Wyrownanie { get; set; }
        public WyrownaniePionowe Pionowo { get; set; }
        public string? MapaId { get; set; }
    }

    public sealed class ElementStrzalki : ElementKompozycji
    {
        public ElementStrzalki() { Nazwa = "Strzałka północy"; }

        /// <summary>Id mapy, od której strzałka bierze obrót.</summary>
        public string? MapaId { get; set; }

        // -------- dane --------
        /// <summary>Kąt obrotu w stopniach, wpisany ręcznie — gdy brak mapy.</summary>
        public double ObrotStopni { get; set; }

        /// <summary>Obrót mapy o Id MapaId; gdy takiej mapy nie ma — ObrotStopni.</summary>
        public double Obrot(KompozycjaWydruku k) => k.Mapa(MapaId)?.ObrotStopni ?? ObrotStopni;
    }

    /// <summary>Wpięta grafika.</summary>
    public sealed class ElementObrazu : ElementKompozycji
    {
        public ElementObrazu() { Nazwa = "Obraz"; }
        public ObrazOsadzony Obraz { get; set; } = new ObrazOsadzony();
        public string Klucz { get; set; } = "";
        public bool ZachowajProporcje { get; set; } = true;
        public string Zrodlo { get; set; } = "";
    }

    public sealed class ElementWykazuGruntowego : ElementKompozycji
    {
        public string Warstwa { get; set; } = "";

        public ElementWykazuGruntowego()
        {
            Nazwa = "Wykaz zmian gruntowych";
            // Overrides the base default of 150 × 100 mm with a wider, lower table.
            SzerMm = 200; WysMm = 60;
        }

        // -------- dane --------
        /// <summary>Tabela wykazu — nie zapisywana.</summary>
        [JsonIgnore]
        public WykazZmian.TabelaWykazu? Tabela { get; set; }
    }

    public sealed class ElementPieczatki : ElementKompozycji
    {
        /// <summary>
        /// Stamp size 70 × 15 mm; the colour below is opaque ARGB.
        /// </summary>
        public ElementPieczatki() { Nazwa = "Pieczątka"; SzerMm = 70; WysMm = 15; }
        public CzyjaPieczatka Czyja { get; set; }
        public string Osoba { get; set; } = "";
        public double RozmiarPt { get; set; } = 9;
        public uint Kolor { get; set; } = 0xFF0D26D9;
        // -------- dane --------
        [JsonIgnore]
        public IReadOnlyList<string>? Wiersze { get; set; }
    }

    // ================================================================
    //  Magazyn całości projektu
    // ================================================================
    public static class KompozycjeProjektu
    {
        /// <summary>Zapis i odczyt elementów: „rodzaj” odróżnia je; nowy rodzaj — tu i w
        /// klasie, dopisz opcję, gdy rozstrzyga.</summary>
        internal static readonly JsonSerializerOptions Json = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = false,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        };

        /// <summary>
        /// Static state: one set of compositions for the whole process, belonging to the project
        /// last loaded.
        /// </summary>
        static List<KompozycjaWydruku> _lista = new();
        // Zapis z projektu, którego nie udało się odczytać — oddawany bez zmian przy zapisie.
        static JsonElement? _nieodczytane;
        public static IReadOnlyList<KompozycjaWydruku> Lista => _lista;
        public static bool Puste => _lista.Count == 0;

        /// <summary>
        /// Leaves _nieodczytane untouched. DoZapisu returns it whenever this list is empty.
        /// </summary>
        public static void Ustaw(IEnumerable<KompozycjaWydruku> kompozycje) =>
            _lista = kompozycje.ToList();

        /// <summary>
        /// With no compositions, the raw record that failed to parse is written back unchanged, so
        /// a failed read does not lose it. Once the list has items, that record is dropped.
        /// </summary>
        public static JsonElement? DoZapisu() => _lista.Count == 0 ? _nieodczytane
            : JsonSerializer.SerializeToElement(_lista, Json);

        public static void Wczytaj(JsonElement? zapis)
        {
            _lista = new List<KompozycjaWydruku>();
            _nieodczytane = null;
            // Null or anything that is not an array gives an empty list with nothing logged.
            if (zapis is not { ValueKind: JsonValueKind.Array } e) return;
            try
            {
                // A JSON null array gives an empty list.
                _lista = JsonSerializer
                    .Deserialize<List<KompozycjaWydruku>>(e, Json) ?? new();
                // Old "mapy" records are moved into Elementy right after reading, before anyone
                // uses them.
                foreach (var k in _lista) k.PrzeniesDawne();
            }
            catch (Exception ex)
            {
                // Partial results are discarded. Clone keeps the raw element valid after the
                // caller disposes its JsonDocument.
                Dziennik.Zapisz("Kompozycje wydruku z projektu: " + ex.Message);
                _lista = new List<KompozycjaWydruku>();
                _nieodczytane = e.Clone();
            }
        }

        /// <summary>
        /// Also forgets the unreadable record, so the next save writes nothing for it.
        /// </summary>
        public static void Wyczysc()
        { _lista = new List<KompozycjaWydruku>(); _nieodczytane = null; }
    }
}
