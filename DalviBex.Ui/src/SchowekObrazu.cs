/*
 * Returns the bytes of an image from the clipboard, or null when none can be taken. Raw data
 * formats are tried first, in a fixed order, and the first byte array longer than 8 bytes wins.
 * Only after that does it look at copied files and read the first local path ending in .png, .jpg
 * or .jpeg. Any exception is logged and leads to the same null as an empty clipboard, which a
 * caller can pair with the BrakObrazu message.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>
/// Wstawianie obrazu ze schowka: najpierw dane PNG albo JPEG w kilku znanych formatach,
/// potem plik obrazu skopiowany z Eksploratora.
/// </summary>
public static class SchowekObrazu
{
    /// <summary>Komunikat, gdy w schowku nie ma obrazu.</summary>
    public const string BrakObrazu =
        "W schowku nie ma obrazu w formacie, który program potrafi stąd wziąć.\n\n" +
        "Zapisz obraz do pliku PNG albo JPEG (choćby w Paincie) i wstaw go z pliku.";

    public static async Task<byte[]?> Pobierz(IClipboard? schowek)
    {
        if (schowek is null) return null;
        try
        {
            // PNG names come before JPEG names, so when the clipboard offers both, PNG bytes are
            // returned.
            foreach (var fmt in new[] { "PNG", "image/png", "public.png", "image/jpeg", "JPEG" })
            {
                byte[]? dane = await schowek.GetDataAsync(fmt) as byte[];
                // Only the length is checked: an empty or tiny payload is skipped in favour of the
                // next format, and the content itself is never validated.
                if (dane is { Length: > 8 }) return dane;
            }
            // Plik skopiowany z Eksploratora zostaje odczytany z dysku.
            var obj = await schowek.GetDataAsync(DataFormats.Files);
            if (obj is not null)
            {
                // The file data may come back as a collection or as a single object, and both are
                // walked the same way. Items that are not storage files, have no local path, or
                // have another extension are skipped.
                var pozycje = obj is IEnumerable en ? en.Cast<object?>() : new object?[] { obj };
                foreach (var item in pozycje)
                    if (item is IStorageFile pl && pl.TryGetLocalPath() is { Length: > 0 } sciezka &&
                        (sciezka.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                         sciezka.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                         sciezka.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)))
                        return await File.ReadAllBytesAsync(sciezka);
            }
        }
        catch (Exception ex)
        {
            Dziennik.Zapisz("Obraz ze schowka: " + ex.Message);
        }
        return null;
    }
}
