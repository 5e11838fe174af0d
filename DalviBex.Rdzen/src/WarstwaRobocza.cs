using System.Text.Json;

namespace DalviBex.Rdzen;

/// <summary>Grupa warstw roboczych, której przycisk rządzi widocznością warstwy.</summary>
public enum GrupaWarstwy
{
    /// <summary>Bez grupy — zwykły rysunek.</summary>
    Brak,
    DaneWlasne,
    DanePomiarowe,
    Projekty,
    Szkic,
    /// <summary>To samo co <see cref="Brak"/>: zwykły rysunek.</summary>
    Rysunek = Brak,
}

/// <summary>Skąd pochodzą dane warstwy.</summary>
public enum RodzajZrodla
{
    /// <summary>Narysowane lub utworzone w programie.</summary>
    Wlasne,
    /// <summary>Wczytane z pliku przez wtyczkę importu.</summary>
    ImportPunktow,
}

/// <summary>Pochodzenie danych warstwy roboczej.</summary>
public sealed class ZrodloDanych
{
    /// <summary>
    /// Defaults to Wlasne.
    /// </summary>
    public RodzajZrodla Rodzaj { get; set; }
    /// <summary>Opis źródła, np. nazwa wczytanego pliku.</summary>
    public string Opis { get; set; } = "";
    /// <summary>Chwila utworzenia, w zapisie ISO („s”).</summary>
    public string Data { get; set; } = "";
}

/// <summary>Warstwa robocza: figury użytkownika oraz ustawienia ich widoczności i opisów.</summary>
public sealed class WarstwaRobocza
{
    /// <summary>Stały identyfikator warstwy w projekcie.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Nazwa { get; set; } = "";
    public List<WorkFeature> Featury { get; set; } = [];
    public ZrodloDanych? Zrodlo { get; set; }
    /// <summary>
    /// Defaults to Brak, value 0, the same as Rysunek.
    /// </summary>
    public GrupaWarstwy Grupa { get; set; }
    /// <summary>
    /// New layers start visible.
    /// </summary>
    public bool Widoczna { get; set; } = true;
    /// <summary>Warstwa usługowa (np. zakres pracy) nie przyjmuje nowych obiektów i nie należy do grup.</summary>
    public bool Uslugowa { get; set; }
    /// <summary>Rejestr usługi, z której warstwę pobrano (np. „BDSOG”); null dla danych własnych.</summary>
    public string? Rejestr { get; set; }

    /// <summary>Wygląd punktów, linii i powierzchni warstwy.</summary>
    public Styl Styl { get; set; } = new();
    /// <summary>Czy rysować opisy figur.</summary>
    public bool Opisy { get; set; } = true;
    /// <summary>Wysokość opisu na ekranie [px]; 0 — domyślna.</summary>
    public double OpisEkranPx { get; set; }
    /// <summary>Wysokość opisu na papierze [mm]; 0 — nieustawiona.</summary>
    public double OpisWysokoscMm { get; set; }
    /// <summary>Kolor opisów; null — kolor punktów.</summary>
    public uint? OpisKolorArgb { get; set; }
    /// <summary>Punkty z kodem rysowane znakiem z biblioteki znaków.</summary>
    public bool ZnakiKatalogowe { get; set; }
    /// <summary>Marker punktu rysowany także przy znaku katalogowym.</summary>
    public bool MarkerMimoZnaku { get; set; }
    /// <summary>Marker punktu wycina tło pod sobą.</summary>
    public bool MarkerWycina { get; set; }

    /// <summary>
    /// Pusta and Obecna depend only on the figure count, not on visibility.
    /// </summary>
    public bool Pusta => Featury.Count == 0;
    /// <summary>Warstwa ma co pokazać.</summary>
    public bool Obecna => !Pusta;
    /// <summary>Warstwa danych pomiarowych.</summary>
    public bool Pomiarowa => Grupa == GrupaWarstwy.DanePomiarowe;

    /// <summary>Czy figura tej warstwy jest widoczna.</summary>
    public bool Widac(WorkFeature f) => Widoczna;

    /// <summary>Kształt markera punktu warstwy (figura bez własnego kształtu).</summary>
    public KsztaltSymbolu KsztaltDla(WorkFeature f) => KsztaltSymbolu.Krzyz;

    /// <summary>Przejmuje styl (jako kopię) oraz ustawienia opisów i markerów innej warstwy.</summary>
    public void PrzejmijWyglad(WarstwaRobocza w)
    {
        // Copying from itself does nothing.
        if (ReferenceEquals(w, this)) return;
        // The JSON round trip gives a separate Styl object, so later edits on either layer leave
        // the other untouched. Only what System.Text.Json serialises is carried over.
        Styl = JsonSerializer.Deserialize<Styl>(JsonSerializer.Serialize(w.Styl))!;
        Opisy = w.Opisy;
        OpisEkranPx = w.OpisEkranPx;
        OpisWysokoscMm = w.OpisWysokoscMm;
        OpisKolorArgb = w.OpisKolorArgb;
        ZnakiKatalogowe = w.ZnakiKatalogowe;
        MarkerMimoZnaku = w.MarkerMimoZnaku;
        MarkerWycina = w.MarkerWycina;
    }

    /// <summary>
    /// Usuwa wierzchołek o numerze <paramref name="i"/> liczonym kolejno przez wszystkie listy figury.
    /// Figura, która straci geometrię swojego rodzaju (punkt bez wierzchołka, linia z jednym,
    /// wielokąt z dwoma), wypada z warstwy.
    /// </summary>
    public void UsunWierzcholek(WorkFeature f, int i)
    {
        // i runs through the lists in order. With lists of 3 and 4 points, i = 5 removes index 2
        // of the second list.
        var listy = f.ListyPunktow();
        foreach (var l in listy)
        {
            // At most one vertex is removed. An i past the total removes nothing, but the checks
            // below still run.
            if (i < l.Count) { l.RemoveAt(i); break; }
            i -= l.Count;
        }
        // Lists left empty are dropped from listy.
        listy.RemoveAll(l => l.Count == 0);
        // Minimum vertex count: 3 for an area, 2 for a line, 1 otherwise.
        var min = f.TypPowierzchniowy ? 3 : f.TypLiniowy ? 2 : 1;
        // Only the first list is measured against min, so other lists may keep fewer vertices.
        if (listy.Count == 0 || listy[0].Count < min) Featury.Remove(f);
    }
}
