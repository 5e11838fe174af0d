using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace DalviBex.Rdzen;

/// <summary>
/// Dane robocze obszaru: warstwy z figurami użytkownika (rysunek, pomiar, import, projekty) i obrazy w nie
/// wstawione. Stan warstw zapisuje się jako tekst (<see cref="Stan"/>) i z niego odtwarza — na tym stoi
/// cofanie zmian warstw.
/// </summary>
public sealed class DaneRobocze
{
    /// <summary>Skąd wczytano dane robocze.</summary>
    /// <param name="Plik">Ścieżka pliku (projektu), z którego je wczytano; null — dane utworzone w programie.</param>
    public sealed record ZrodloLadowania(string? Plik);

    /// <summary>Zapis stanu: tylko właściwości z zapisem i bez pamięci podręcznych rysowania (typ <c>object</c>);
    /// bez <see cref="WorkFeature.Punkty"/> i <see cref="WorkFeature.Reczny"/>, które powtarzają inne właściwości.</summary>
    private static readonly JsonSerializerOptions OpcjeStanu = new()
    {
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                t =>
                {
                    // Iterates backwards because RemoveAt shifts the indices of later properties.
                    for (int i = t.Properties.Count - 1; i >= 0; i--)
                    {
                        var p = t.Properties[i];
                        // Properties without a setter could not be restored, and object-typed ones
                        // hold drawing caches. Leaving them out also keeps equal states textually
                        // equal.
                        if (p.Set == null || p.PropertyType == typeof(object)
                            || t.Type == typeof(WorkFeature) && p.Name is nameof(WorkFeature.Punkty) or nameof(WorkFeature.Reczny))
                            t.Properties.RemoveAt(i);
                    }
                },
            },
        },
    };

    /// <summary>Warstwy robocze w kolejności rysowania.</summary>
    public List<WarstwaRobocza> Warstwy { get; } = [];

    /// <summary>Skąd wczytano dane robocze.</summary>
    public ZrodloLadowania Ladowanie { get; set; } = new(null);

    /// <summary>Żadna warstwa nie ma figur.</summary>
    public bool Puste => Warstwy.All(w => w.Pusta);

    /// <summary>Obrazy wpisane w figury widocznych warstw (raster jako dane base64 albo ścieżka pliku),
    /// każdy na prostokącie swojej figury.</summary>
    public IReadOnlyList<RendererSvg.ArkuszPodkladu> Obrazy
    {
        get
        {
            var wynik = new List<RendererSvg.ArkuszPodkladu>();
            foreach (var f in Warstwy.Where(w => w.Widoczna).SelectMany(w => w.Featury))
            {
                // Raster is either base64 data or a file path. A figure whose raster cannot be
                // read is skipped.
                if (string.IsNullOrEmpty(f.Raster) || Bajty(f.Raster) is not { } bajty) continue;
                var punkty = f.ListyPunktow().SelectMany(l => l).ToList();
                // Without points there is no rectangle to place the image on, and Min/Max would
                // throw on an empty list.
                if (punkty.Count == 0) continue;
                wynik.Add(new RendererSvg.ArkuszPodkladu(bajty,
                    new Obwiednia(punkty.Min(p => p.X), punkty.Max(p => p.X), punkty.Min(p => p.Y), punkty.Max(p => p.Y))));
            }
            return wynik;
        }
    }

    /// <summary>Usuwa warstwę z danych roboczych.</summary>
    public void Usun(WarstwaRobocza w) => Warstwy.Remove(w);

    /// <summary>Stan warstw jako tekst — do porównania i odtworzenia (<see cref="Przywroc"/>).</summary>
    internal string Stan() => JsonSerializer.Serialize(Warstwy, OpcjeStanu);

    /// <summary>
    /// Odtwarza warstwy ze stanu. Warstwa obecna i w stanie (ten sam <see cref="WarstwaRobocza.Id"/>) zostaje tym
    /// samym obiektem — odwołania do niej (np. aktywna warstwa rysunku) pozostają ważne.
    /// </summary>
    internal void Przywroc(string stan)
    {
        // DistinctBy stops ToDictionary throwing on repeated Ids; the first layer with an Id is
        // the one kept.
        var obecne = Warstwy.DistinctBy(w => w.Id).ToDictionary(w => w.Id);
        // Deserialising before Clear means an unreadable state throws while the current layers are
        // still intact.
        var wStanie = JsonSerializer.Deserialize<List<WarstwaRobocza>>(stan, OpcjeStanu) ?? [];
        Warstwy.Clear();
        foreach (var w in wStanie)
        {
            if (obecne.TryGetValue(w.Id, out var ta))
            {
                // Only read-write properties are copied; get-only ones keep the existing object's
                // values.
                foreach (var p in typeof(WarstwaRobocza).GetProperties().Where(p => p.CanRead && p.CanWrite))
                    p.SetValue(ta, p.GetValue(w));
                Warstwy.Add(ta);
            }
            else Warstwy.Add(w);
        }
    }

    private static byte[]? Bajty(string raster)
    {
        // Base64 decodes to at most three quarters of its length, so a buffer of raster.Length
        // bytes is always large enough.
        var bufor = new byte[raster.Length];
        // Text that is not base64, such as a file path, fails here and falls through to the file
        // read.
        if (Convert.TryFromBase64String(raster, bufor, out int n)) return bufor[..n];
        try { return File.Exists(raster) ? File.ReadAllBytes(raster) : null; }
        catch (IOException) { return null; }
    }
}
