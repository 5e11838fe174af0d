using Avalonia.Media;
using Avalonia.Media.Imaging;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>Podkład warstwy roboczej (pierwszy obraz wpisany w jej figury) jako miniatura do okna wyglądu.</summary>
public static class BitmapaPodkladu
{
    /// <summary>Miniatura rastra warstwy (dane base64 albo ścieżka pliku); null, gdy warstwa nie ma obrazu albo nie da się go odczytać.</summary>
    public static IImage? MiniaturaPodkladu(WarstwaRobocza w)
    {
        // The first raster that decodes wins. Unreadable ones are logged and the next one is
        // tried.
        foreach (var raster in w.Featury.Select(f => f.Raster).OfType<string>().Where(r => r.Length > 0))
        {
            try
            {
                // Decoded base64 is never longer than its text, so this buffer always fits. Text
                // that is not base64 is treated as a file path.
                var bufor = new byte[raster.Length];
                using Stream s = Convert.TryFromBase64String(raster, bufor, out int n) ? new MemoryStream(bufor, 0, n)
                    : File.Exists(raster) ? File.OpenRead(raster) : Stream.Null;
                if (s == Stream.Null) continue;
                // Decoded to 96 px wide, with the height kept in proportion.
                return Bitmap.DecodeToWidth(s, 96);
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or InvalidOperationException or NotSupportedException)
            {
                Dziennik.Diag("Miniatura podkładu: " + ex.Message);
            }
        }
        return null;
    }
}
