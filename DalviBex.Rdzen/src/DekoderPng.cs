using SkiaSharp;

namespace DalviBex.Rdzen;

/// <summary>Obraz odkodowany do pikseli: <see cref="Rgba"/> po 4 bajty na piksel (R, G, B, A, bez mnożenia
/// przez alfę), wiersze od góry.</summary>
public sealed record ObrazRgba(int Szer, int Wys, byte[] Rgba);

/// <summary>Dekoder PNG (kafle NMT) — dekodowanie wykonuje SkiaSharp.</summary>
public static class DekoderPng
{
    /// <summary>Odkodowuje PNG do pikseli RGBA.</summary>
    /// <exception cref="InvalidDataException">gdy bajty nie są obrazem.</exception>
    public static ObrazRgba Dekoduj(byte[] png) => Odkoduj(png);

    /// <summary>Czytelny opis tego, czym są bajty (do komunikatu, gdy serwer nie dał obrazu).</summary>
    public static string Rozpoznaj(byte[] bajty)
    {
        // An empty body gets its own message before the codec and text checks.
        if (bajty.Length == 0) return "pusta odpowiedź";
        using (var kodek = SKCodec.Create(new MemoryStream(bajty)))
            if (kodek != null)
                return $"obraz {kodek.EncodedFormat.ToString().ToUpperInvariant()} {kodek.Info.Width}×{kodek.Info.Height}";
        // Only the first 80 bytes are decoded, so a multi-byte character cut at the end shows as a
        // replacement character.
        var poczatek = System.Text.Encoding.UTF8.GetString(bajty, 0, Math.Min(bajty.Length, 80)).Trim();
        if (poczatek.StartsWith('<') || poczatek.StartsWith('{') || poczatek.StartsWith('['))
            return $"tekst „{poczatek.ReplaceLineEndings(" ")}…”";
        // Shows at most the first 8 bytes in hex, e.g. a 3-byte body prints just those 3.
        return $"nieznane dane, {bajty.Length} B: " + Convert.ToHexString(bajty, 0, Math.Min(bajty.Length, 8));
    }

    /// <summary>Wspólne dekodowanie PNG/WebP przez SkiaSharp, bez przeliczania barw (wysokość siedzi w RGB).</summary>
    internal static ObrazRgba Odkoduj(byte[] bajty)
    {
        using var kodek = SKCodec.Create(new MemoryStream(bajty))
            ?? throw new InvalidDataException("nie jest obrazem: " + Rozpoznaj(bajty));
        // Unpremultiplied RGBA keeps colour values as stored. Premultiplying by alpha would alter
        // RGB wherever alpha is below 255 and corrupt heights encoded in RGB.
        var info = new SKImageInfo(kodek.Info.Width, kodek.Info.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        var wynik = kodek.GetPixels(info, out var rgba);
        // IncompleteInput is accepted, so a truncated image still returns its pixels instead of
        // failing.
        if (wynik is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
            throw new InvalidDataException($"obraz {kodek.EncodedFormat}: {wynik}");
        return new ObrazRgba(info.Width, info.Height, rgba);
    }
}
