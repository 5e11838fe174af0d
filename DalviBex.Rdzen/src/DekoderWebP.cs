namespace DalviBex.Rdzen;

/// <summary>Dekoder WebP (kafle NMT) — dekodowanie wykonuje SkiaSharp.</summary>
public static class DekoderWebP
{
    /// <summary>Czy bajty zaczynają się nagłówkiem WebP (<c>RIFF….WEBP</c>).</summary>
    public static bool JestWebP(byte[] b) =>
        b.Length >= 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F'
        && b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P';

    /// <summary>Odkodowuje WebP do pikseli RGBA.</summary>
    /// <exception cref="InvalidDataException">gdy bajty nie są obrazem.</exception>
    public static ObrazRgba Dekoduj(byte[] webp) => DekoderPng.Odkoduj(webp);
}
