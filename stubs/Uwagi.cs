// ZAŚLEPKA usługi zgłoszeń („Zgłoś uwagę”, OknoUwaga.Wyslij), która u autora przyjmuje uwagi użytkowników.
// Przyjmuje POST multipart/form-data: pola „tresc” (wymagane), „poczta”, „wersja” i pliki „zal0”..„zal2”;
// zapisuje je w folderze odebranych (domyślnie dane/odebrane, opcja --odebrane), każde zgłoszenie w osobnym podfolderze.
// Odpowiedzi: 200 przyjęte; 400 zła postać; 405 nie POST; 413 gdy załączniki razem > 6 MB (granica programu) albo całość za duża.
using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace DalviBex.Zaslepki;

/// <summary>Zaślepka formularza uwag: odbiór i zapis zgłoszenia z załącznikami.</summary>
public static class Uwagi
{
    private const long MaxZalacznikow = 6L * 1024 * 1024;
    private const long MaxCalosci = MaxZalacznikow + 1024 * 1024;

    public static async Task Obsluz(HttpListenerContext ctx)
    {
        var (kod, opis) = await Przyjmij(ctx.Request);
        Program.Tekst(ctx, kod, "text/plain", opis + "\n");
    }

    private static async Task<(int, string)> Przyjmij(HttpListenerRequest zad)
    {
        if (zad.HttpMethod != "POST") return (405, "Tylko POST multipart/form-data");
        if (!MediaTypeHeaderValue.TryParse(zad.ContentType, out var typ) || typ.MediaType != "multipart/form-data"
            || typ.Parameters.FirstOrDefault(x => x.Name.Equals("boundary", StringComparison.OrdinalIgnoreCase))?.Value?.Trim('"') is not { Length: > 0 } granica)
            return (400, "Oczekiwano multipart/form-data z boundary");
        // Całe ciało jest czytane (nadmiar tylko odrzucany), żeby klient zdążył dosłać dane i odebrał kod 413.
        var cialo = new MemoryStream();
        var bufor = new byte[81920];
        long razem = 0;
        for (int n; (n = await zad.InputStream.ReadAsync(bufor)) > 0;)
            if ((razem += n) <= MaxCalosci) cialo.Write(bufor, 0, n);
        if (razem > MaxCalosci) return (413, "Zgłoszenie za duże");

        var czesci = Czesci(cialo.ToArray(), granica);
        if (czesci == null) return (400, "Zła postać multipart");
        var pola = new Dictionary<string, string>();
        var pliki = new List<(string pole, string nazwa, byte[] dane)>();
        foreach (var (nazwa, plik, dane) in czesci)
        {
            if (plik != null && nazwa is "zal0" or "zal1" or "zal2") pliki.Add((nazwa, plik, dane));
            else if (plik == null && nazwa is "tresc" or "poczta" or "wersja") pola[nazwa] = Encoding.UTF8.GetString(dane);
            else return (400, "Nieoczekiwane pole: " + nazwa);
        }
        if (pliki.Sum(p => (long)p.dane.Length) > MaxZalacznikow) return (413, "Załączniki razem ponad 6 MB");
        if (pola.GetValueOrDefault("tresc", "").Trim().Length == 0) return (400, "Brak pola tresc");

        var folder = Path.Combine(Program.Odebrane, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid().ToString("N")[..6]}");
        Directory.CreateDirectory(folder);
        await File.WriteAllTextAsync(Path.Combine(folder, "uwaga.txt"),
            $"Poczta: {pola.GetValueOrDefault("poczta")}\nWersja: {pola.GetValueOrDefault("wersja")}\nUser-Agent: {zad.UserAgent}\n" +
            $"Odebrano: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n\n{pola["tresc"]}\n");
        foreach (var (pole, nazwa, dane) in pliki)
        {
            var bezpieczna = string.Concat(Path.GetFileName(nazwa.Replace('\\', '/')).Select(z => Path.GetInvalidFileNameChars().Contains(z) ? '_' : z));
            await File.WriteAllBytesAsync(Path.Combine(folder, pole + "-" + bezpieczna), dane);
        }
        Console.WriteLine($"Uwaga zapisana w {folder} ({pliki.Count} zał.)");
        return (200, "Przyjęto zgłoszenie " + Path.GetFileName(folder));
    }

    /// <summary>Części ciała multipart: nazwa pola, nazwa pliku (null dla zwykłego pola) i bajty; null przy złej postaci.</summary>
    private static List<(string nazwa, string? plik, byte[] dane)>? Czesci(byte[] cialo, string granica)
    {
        var wynik = new List<(string, string?, byte[])>();
        byte[] znacznik = Encoding.ASCII.GetBytes("--" + granica), odstep = Encoding.ASCII.GetBytes("\r\n--" + granica),
               koniecNaglowkow = Encoding.ASCII.GetBytes("\r\n\r\n");
        int poz = cialo.AsSpan().IndexOf(znacznik);
        if (poz < 0) return null;
        poz += znacznik.Length;
        while (poz + 2 <= cialo.Length && !(cialo[poz] == '-' && cialo[poz + 1] == '-'))
        {
            int pocz = poz + 2;   // po CRLF za granicą
            int kn = cialo.AsSpan(pocz).IndexOf(koniecNaglowkow);
            if (kn < 0) return null;
            string naglowki = Encoding.UTF8.GetString(cialo, pocz, kn);
            int start = pocz + kn + 4, dl = cialo.AsSpan(start).IndexOf(odstep);
            if (dl < 0) return null;
            var linia = naglowki.Split("\r\n").FirstOrDefault(l => l.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase));
            if (linia == null || !ContentDispositionHeaderValue.TryParse(linia[20..].Trim(), out var cd) || cd.Name == null) return null;
            wynik.Add((cd.Name.Trim('"'), cd.FileNameStar ?? cd.FileName?.Trim('"'), cialo[start..(start + dl)]));
            poz = start + dl + odstep.Length;
        }
        return wynik;
    }
}
