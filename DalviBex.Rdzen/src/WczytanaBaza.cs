using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace DalviBex.Rdzen;

/// <summary>
/// Jedna wczytana baza pliku GML. Trzyma cały dokument; obiekty grafu są widokami na jego
/// elementy, więc każda edycja jest edycją XML, a zapis to zapis dokumentu.
/// </summary>
public sealed class WczytanaBaza
{
    /// <summary>Czy plik zaczynał się znakiem BOM — zapis bez zmian ma go oddać.</summary>
    internal bool Bom;

    public WczytanaBaza(XDocument dokument, OpisSchematu opis, string nazwa)
    {
        Dokument = dokument;
        Opis = opis;
        Nazwa = nazwa;
        // The graph is built once from the document's elements. Its objects are views, so it stays
        // the same set of wrappers.
        Graf = new GrafReferencji(CzytnikGml.Obiekty(dokument).Select(e => new ObiektGml(e, opis.Baza)));
        // Any change to the XML marks the graph stale, so edits made directly on the document are
        // also seen.
        dokument.Changed += (_, _) => Graf.Uniewaznij();
    }

    /// <summary>Dokument GML (z numerami wierszy, gdy wczytany z pliku lub tekstu).</summary>
    public XDocument Dokument { get; }

    /// <summary>Schemat bazy (baza, przestrzeń nazw).</summary>
    public OpisSchematu Opis { get; }

    /// <summary>Nazwa źródła (plik albo wpis projektu).</summary>
    public string Nazwa { get; }

    /// <summary>Obiekty bazy i odsyłacze między nimi.</summary>
    public GrafReferencji Graf { get; }

    /// <summary>Prezentacje graficzne zapisane w danych (etykiety, znaki); odczytuje je okno po wczytaniu i edycji.</summary>
    public KartografiaBazy? Kartografia { get; set; }

    /// <summary>Zapisuje dokument do pliku — bez zmian dokumentu plik wychodzi taki, jak wczytany.</summary>
    public void Zapisz(string sciezka)
    {
        using var plik = File.Create(sciezka);
        Zapisz(plik);
    }

    /// <summary>Zapisuje dokument do strumienia w kodowaniu z deklaracji XML (domyślnie UTF-8).</summary>
    public void Zapisz(Stream strumien)
    {
        // Encoding.GetEncoding throws for a name it does not recognise.
        var kodowanie = Dokument.Declaration?.Encoding is { Length: > 0 } nazwa
            ? Encoding.GetEncoding(nazwa) : Encoding.UTF8;
        // A UTF-8 encoding from GetEncoding writes a BOM. This replaces it so a BOM is written
        // only if the loaded file had one.
        if (kodowanie is UTF8Encoding) kodowanie = new UTF8Encoding(Bom);
        // leaveOpen keeps the caller's stream usable after writing.
        using var w = new StreamWriter(strumien, kodowanie, leaveOpen: true);
        Zapisz(w);
    }

    /// <summary>Dokument jako tekst GML (np. do zapisu w projekcie).</summary>
    public string Tekst()
    {
        var w = new StringWriter();
        Zapisz(w);
        return w.ToString();
    }

    private void Zapisz(TextWriter w)
    {
        // The declaration is copied as loaded and the writer's own is suppressed. Otherwise
        // XmlWriter would declare the writer's encoding, for example UTF-16 for a StringWriter.
        if (Dokument.Declaration != null) w.Write(Dokument.Declaration);
        // NewLineHandling.None leaves line breaks in text exactly as loaded.
        using (var x = XmlWriter.Create(w, new XmlWriterSettings { OmitXmlDeclaration = true, NewLineHandling = NewLineHandling.None }))
            Dokument.Save(x);
    }
}
