namespace DalviBex.Rdzen;

/// <summary>Rodzaj linii ramek i kresek. Wartość 0 to linia ciągła — interfejs rzutuje indeks listy na tę wyliczankę.</summary>
public enum StylLinii { Ciagla, Kreskowana, Kropkowana, KreskaKropka }

/// <summary>Sposób wypełnienia powierzchni warstwy roboczej.</summary>
public enum StylWypelnienia { Brak, Pelne, Krata, Poziome, Pionowe, Skosne }

/// <summary>Kształt symbolu (markera) punktu warstwy roboczej.</summary>
public enum KsztaltSymbolu { Krzyz, Krzyz45, Kolo, Kwadrat, KoloWypelnione, Trojkat, TrojkatOdwr }

/// <summary>Wygląd punktu warstwy: kolor ARGB i rozmiar symbolu w pikselach ekranu.</summary>
public sealed class StylPunktu
{
    public uint KolorArgb { get; set; } = 0xFF000000;
    public double Rozmiar { get; set; } = 3.0;
}

/// <summary>Wygląd kreski warstwy: kolor ARGB i grubość w pikselach ekranu.</summary>
public sealed class StylKreski
{
    public uint KolorArgb { get; set; } = 0xFF000000;
    public double Grubosc { get; set; } = 1.0;
}

/// <summary>Wygląd powierzchni warstwy: obrys, kolor i rodzaj wypełnienia oraz przezroczystość (0–1).</summary>
public sealed class StylPowierzchni
{
    public StylKreski Obrys { get; set; } = new();
    public uint KolorWypelnienia { get; set; } = 0x40808080;
    public StylWypelnienia Wypelnienie { get; set; } = StylWypelnienia.Brak;
    public double Przezroczystosc { get; set; }
}

/// <summary>Styl warstwy roboczej: punkt, linia, linia pomocnicza i powierzchnia.</summary>
public sealed class Styl
{
    public StylPunktu Punkt { get; set; } = new();
    public StylKreski Linia { get; set; } = new();
    public StylKreski LiniaPomocnicza { get; set; } = new() { KolorArgb = 0xFF808080, Grubosc = 0.5 };
    public StylPowierzchni Powierzchnia { get; set; } = new();
}

/// <summary>
/// Styl warstwy w postaci gotowej do rysowania (wartość pamięci podręcznej mapy): kolory ARGB
/// z uwzględnioną przezroczystością wypełnienia.
/// </summary>
public sealed class StylWiz
{
    /// <summary>
    /// Colours are copied once here, so later edits to s do not reach them and a changed style
    /// needs a new StylWiz.
    /// </summary>
    public StylWiz(Styl s)
    {
        Styl = s;
        KolorPunktu = s.Punkt.KolorArgb;
        KolorLinii = s.Linia.KolorArgb;
        KolorObrysu = s.Powierzchnia.Obrys.KolorArgb;
        var p = s.Powierzchnia;
        // The fill alpha is scaled by the opacity 1 − Przezroczystosc, clamped to 0–1, so the
        // product always fits in a byte. The default 0x40808080 at 0.5 gives round(0.5 · 64) = 32,
        // which is 0x20808080.
        uint alfa = (byte)Math.Round(Math.Clamp(1 - p.Przezroczystosc, 0, 1) * ((p.KolorWypelnienia >> 24) & 0xFF));
        // With no fill the colour is 0 whatever KolorWypelnienia holds. The shift binds tighter
        // than |, so the low 24 RGB bits of the original colour are kept.
        KolorWypelnienia = p.Wypelnienie == StylWypelnienia.Brak ? 0 : alfa << 24 | (p.KolorWypelnienia & 0xFFFFFF);
    }

    public Styl Styl { get; }
    public uint KolorPunktu { get; }
    public uint KolorLinii { get; }
    public uint KolorObrysu { get; }
    /// <summary>Kolor wypełnienia; 0 (przezroczysty), gdy powierzchnia nie ma wypełnienia.</summary>
    public uint KolorWypelnienia { get; }
}
