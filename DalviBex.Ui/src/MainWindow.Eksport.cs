/*
 * Exports the project in two ways. OnEksportGml asks for a name prefix, shows the export dialog
 * with each loaded base flagged as changed or unchanged, and writes the chosen bases as separate
 * GML files or as entries of one ZIP archive. OnEksportDxf asks for a variant and an area, then a
 * target file. It builds the drawing with RysunekDxf from the shown bases and, optionally, the
 * visible work layers, and writes it with ZapisDxf on a worker thread. Both commands catch only IO
 * and access errors, log them, play the error sound and report the outcome in the status bar.
 */
using System.IO.Compression;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>Eksport projektu: pliki GML baz dla ośrodka (osobno albo w jednym ZIP) i rysunek DXF.</summary>
public partial class MainWindow
{
    /// <summary>Plik → Eksportuj wszystkie bazy do GML…: pliki GML baz do katalogu albo jednego ZIP.</summary>
    private async void OnEksportGml(object? sender, RoutedEventArgs e)
    {
        // With no loaded bases there is nothing to write, so the dialog never opens.
        if (_obszar.Pusty) { _status.Text = "Nie ma baz GML do eksportu."; return; }
        // A null prefix means the prefix prompt was cancelled. The prefix names each file
        // prefix_base.gml and the archive prefix.zip.
        if (await PrefiksNazwyEksportu() is not { } prefiks) return;
        var pozycje = _obszar.WczytaneBazy.Select(b =>
        {
            // A base counts as changed when its session graph has at least one new, modified or
            // removed object. The dialog gets this flag and reports the bases it leaves out
            // through okno.Pominiete.
            var (nowe, zmienione, usuniete) = KlasyfikacjaZmian.Zestawienie(_obszar.Sesja(b)!.Graf.Obiekty);
            return new OknoEksportuGml.PozycjaBazy(b, nowe + zmienione + usuniete > 0, $"{prefiks}_{b}.gml");
        }).ToList();
        // Without a saved project path the dialog starts with an empty directory.
        var katalog = _sciezkaProjektu is { } s ? Path.GetDirectoryName(s) ?? "" : "";
        var okno = new OknoEksportuGml(katalog, false, false, prefiks + ".zip", pozycje);
        if (!await okno.Pokaz(this)) return;
        // Keeps the order of pozycje and only the bases listed in okno.DoZapisu.
        var doZapisu = pozycje.Where(p => okno.DoZapisu.Contains(p.Baza)).ToList();
        try
        {
            // The directory is created in both modes. A failure here falls into the IO catch
            // below.
            Directory.CreateDirectory(okno.Katalog);
            if (okno.DoZip)
            {
                // The archive owns the file stream and finishes the ZIP when it is disposed at the
                // end of this block.
                using var zip = new ZipArchive(File.Create(okno.SciezkaZip), ZipArchiveMode.Create);
                foreach (var p in doZapisu)
                {
                    // A ZipArchive in Create mode allows one open entry at a time. The entry
                    // stream is disposed at the end of each iteration, before the next entry is
                    // created.
                    using var s2 = zip.CreateEntry(p.NazwaPliku, CompressionLevel.Optimal).Open();
                    _obszar.Wczytana(p.Baza)!.Zapisz(s2);
                }
            }
            else
                foreach (var p in doZapisu)
                    _obszar.Wczytana(p.Baza)!.Zapisz(Path.Combine(okno.Katalog, p.NazwaPliku));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Files written before the error stay on disk; only the status bar reports the
            // failure.
            Diagnostyka.Loguj(ex, "Eksport GML");
            Dzwiek.Blad();
            _status.Text = "Eksport GML nieudany: " + ex.Message;
            return;
        }
        // Example: ZIP mode with bases A and B and prefix p gives "Zapisano <zip>: p_A.gml,
        // p_B.gml." plus the list of skipped unchanged bases when there are any.
        _status.Text = (okno.DoZip ? $"Zapisano {okno.SciezkaZip}" : $"Zapisano w {okno.Katalog}") +
            $": {string.Join(", ", doZapisu.Select(p => p.NazwaPliku))}" +
            (okno.Pominiete.Count > 0 ? $"; bez zmian pominięto: {string.Join(", ", okno.Pominiete)}." : ".");
    }

    /// <summary>Plik → Eksport plików (DXF)…: rysunek baz (i warstw roboczych) w wybranym obszarze.</summary>
    private async void OnEksportDxf(object? sender, RoutedEventArgs e)
    {
        // Export goes ahead if there is either a loaded base or the map's own work data.
        if (_obszar.Pusty && !_mapa.MaDaneWlasne) { _status.Text = "Nie ma danych do eksportu."; return; }
        var okno = new OknoEksportDxf();
        if (!await okno.Pokaz(this)) return;
        // A null area means RysunekDxf applies no spatial filter, so an empty visible range or a
        // missing work range exports everything.
        Obwiednia? obszar = okno.Obszar switch
        {
            OknoEksportDxf.ObszarDxf.Widok => _mapa.WidocznyZakres() is { Pusta: false } w ? w : null,
            OknoEksportDxf.ObszarDxf.Prostokat => await WskazZakresProstokatem(),
            _ => _mapa.ZakresOpracowania is { } z ? new Obwiednia(z.MinX, z.MaxX, z.MinY, z.MaxY) : null,
        };
        // For the rectangle option null means the drawing was cancelled, so the export stops
        // instead of falling back to everything.
        if (okno.Obszar == OknoEksportDxf.ObszarDxf.Prostokat && obszar is null) return;
        var plik = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Eksport DXF",
            SuggestedFileName = NazwaPlikuProjektu() + ".dxf",
            DefaultExtension = "dxf",
            FileTypeChoices = [new FilePickerFileType("Rysunek DXF") { Patterns = ["*.dxf"] }],
        });
        // A cancelled picker, or a storage item with no local path, ends the export without a
        // message.
        if (plik?.TryGetLocalPath() is not { Length: > 0 } sciezka) return;
        // Elements are collected here on the calling thread from map and session state. Only the
        // file write runs through Task.Run.
        var (elementy, kolory) = RysunekDxf(okno.Wariant, obszar, okno.DolaczRobocze);
        try { await Task.Run(() => ZapisDxf.Zapisz(sciezka, elementy, kolory)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Diagnostyka.Loguj(ex, "Eksport DXF");
            Dzwiek.Blad();
            _status.Text = "Eksport DXF nieudany: " + ex.Message;
            return;
        }
        _status.Text = $"Zapisano {sciezka}: elementów {elementy.Count}.";
    }

    /// <summary>
    /// Elementy rysunku DXF: obiekty widocznych baz w obszarze — w wariancie wiernym na warstwach kodów mapy, w wariancie
    /// geometrii na warstwach klas — oraz figury widocznych warstw roboczych z opisami i czołówkami.
    /// </summary>
    private (List<ZapisDxf.Element> Elementy, Dictionary<string, int> Kolory) RysunekDxf(WariantDxf wariant, Obwiednia? obszar, bool robocze)
    {
        // A null area lets every object through; otherwise an empty envelope fails and the
        // envelopes must overlap on both axes. Example: area X 0..10 and object X 8..12 overlap,
        // but object X 11..12 does not.
        bool WObszarze(Obwiednia o) => obszar is not { } z || !o.Pusta && o.MinX <= z.MaxX && o.MaxX >= z.MinX && o.MinY <= z.MaxY && o.MaxY >= z.MinY;
        var elementy = new List<ZapisDxf.Element>();
        // Colours are keyed case-insensitively by work-layer name. Base objects get no colour
        // entry here.
        var kolory = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Maps each exported object's gml:id to its layer, so the descriptions added below land on
        // the same layer as their object.
        var warstwyObiektow = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only bases the map shows, and within them only active objects whose envelope meets the
        // area.
        foreach (var b in _obszar.WczytaneBazy.Where(_mapa.Widoczna))
            foreach (var o in _obszar.Sesja(b)!.Aktywne.Where(o => WObszarze(o.Obwiednia)))
            {
                // Geometry variant: the layer is the class name. Faithful variant: the map
                // catalogue's code for the matched class, or the class name when there is no
                // catalogue or no match.
                var warstwa = wariant == WariantDxf.Geometria ? o.NazwaKlasy
                    : _katMapy?.Dopasuj(o.NazwaKlasy, a => o.Atrybut(a))?.Kod ?? o.NazwaKlasy;
                warstwyObiektow[o.GmlId] = warstwa;
                var czesci = ParserGeometrii.CzesciWspolrzednych(o.Element);
                // An object with no coordinate parts but a point coordinate becomes a single-point
                // element. An object with neither produces nothing.
                if (czesci.Count == 0 && ParserGeometrii.PunktWspolrzedna(o.Element) is { } p)
                    elementy.Add(new ZapisDxf.Element(warstwa, [p]));
                foreach (var (_, punkty) in czesci)
                {
                    var w = punkty.Select(x => x.W).ToList();
                    // A part is closed when it has more than three points and its last point lies
                    // within 1e-6 of the first. The repeated point is dropped and the element is
                    // marked closed. Example: A,B,C,A becomes A,B,C closed, while A,B,A stays
                    // open.
                    bool zamkniety = w.Count > 3 && w[0].Blisko(w[^1], 1e-6);
                    elementy.Add(new ZapisDxf.Element(warstwa, zamkniety ? w.GetRange(0, w.Count - 1) : w, zamkniety));
                }
            }
        if (wariant == WariantDxf.Wierny)   // opisy baz, jak na mapie: wysokość pisma w skali redakcyjnej
        {
            int skala = _mapa.SkalaRedakcyjna;
            // Each description is tested as a zero-size envelope at its anchor. It goes on its
            // object's layer when that object was exported, otherwise on its own class name.
            // Height is WymiarMm at the editorial scale times MmNaMetry, and the angle is
            // converted from radians to degrees.
            foreach (var op in _mapa.OpisyWidoczne().Where(op => WObszarze(new Obwiednia(op.Punkt.X, op.Punkt.X, op.Punkt.Y, op.Punkt.Y))))
                elementy.Add(new ZapisDxf.Element(warstwyObiektow.GetValueOrDefault(op.GmlIdObiektu ?? "") ?? op.Klasa, [op.Punkt], Tekst: op.Tekst,
                    WysokoscTekstu: StandardMapy.WymiarMm(op.WysokoscMm, skala) * StandardMapy.MmNaMetry(skala), KatStopni: op.KatRad * 180 / Math.PI, Wysrodkowany: true));
        }
        // Work layers are added only when robocze is set, and only the visible ones.
        if (robocze)
            foreach (var w in _obszar.Robocza.Warstwy.Where(w => w.Widoczna))
            {
                // Each layer's DXF colour is the ACI value for its line style's ARGB colour.
                kolory[w.Nazwa] = ZapisDxf.KolorAci(w.Styl.Linia.KolorArgb);
                foreach (var f in w.Featury)
                {
                    // Empty point lists are dropped. The figure's envelope covers all remaining
                    // points, and a figure with no points is skipped.
                    var listy = f.ListyPunktow().Where(l => l.Count > 0).ToList();
                    var pkt = listy.SelectMany(l => l).ToList();
                    if (pkt.Count == 0 || !WObszarze(new Obwiednia(pkt.Min(q => q.X), pkt.Max(q => q.X), pkt.Min(q => q.Y), pkt.Max(q => q.Y))))
                        continue;
                    foreach (var l in listy)
                        elementy.Add(new ZapisDxf.Element(w.Nazwa, l, f.TypPowierzchniowy && l.Count > 2));
                    // The geometry variant writes lines only, without texts.
                    if (wariant == WariantDxf.Geometria) continue;
                    if (f.Czolowka)
                    {
                        // For a leader figure, each text segment is placed by
                        // OpisCzolowki.UlozenieDxf at factor 1.0. Segments that get no placement
                        // are skipped.
                        foreach (var (a, c, tekst) in OpisCzolowki.Odcinki(f))
                            if (OpisCzolowki.UlozenieDxf(a, c, tekst, 1.0) is { } u)
                                elementy.Add(new ZapisDxf.Element(w.Nazwa, [u.Punkt], Tekst: tekst, KatStopni: u.KatStopnie));
                    }
                    else if (f.TekstOpisu() is { Length: > 0 } opis)
                        elementy.Add(new ZapisDxf.Element(w.Nazwa, [pkt[0]], Tekst: opis));
                }
            }
        return (elementy, kolory);
    }
}
