// ZAŚLEPKA: lokalny serwer HTTP zastępujący usługi zewnętrzne, z którymi rozmawia DalviBex
// (WMS, WFS, kafle NMT, EZiUDP, sprawdzanie wydań, formularz uwag). To nie są prawdziwe usługi —
// każda odpowiedź jest wyliczana na miejscu z zapytania albo z plików w folderze danych.
// Uruchomienie: dotnet run --project stubs -- --port 5080 [--dane <folder>] [--odebrane <folder>]
// Nasłuch wyłącznie na 127.0.0.1.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace DalviBex.Zaslepki;

/// <summary>Start serwera zaślepek i rozdział zapytań na usługi według pierwszego członu ścieżki.</summary>
public static class Program
{
    /// <summary>Folder z danymi zaślepek (wersja.txt, eziudp.json, pliki GML dla WFS).</summary>
    public static string Dane { get; private set; } = "";

    /// <summary>Folder, do którego trafiają odebrane zgłoszenia uwag.</summary>
    public static string Odebrane { get; private set; } = "";

    public static async Task<int> Main(string[] args)
    {
        int port = 5080;
        string? dane = null, odebrane = null;
        for (int i = 0; i + 1 < args.Length; i += 2)
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--dane": dane = args[i + 1]; break;
                case "--odebrane": odebrane = args[i + 1]; break;
                default: Console.Error.WriteLine("Nieznana opcja: " + args[i]); return 2;
            }
        Dane = Path.GetFullPath(dane ?? DomyslneDane());
        Odebrane = Path.GetFullPath(odebrane ?? Path.Combine(Dane, "odebrane"));

        using var sluchacz = new HttpListener();
        sluchacz.Prefixes.Add($"http://127.0.0.1:{port}/");
        sluchacz.Start();
        Console.WriteLine($"Zaślepki usług na http://127.0.0.1:{port}/ (dane: {Dane}, odebrane: {Odebrane})");
        Console.WriteLine("  /wms  /wfs  /nmt/{z}/{x}/{y}.png  /eziudp  /wydania/pobierz.php?p=wersja  /uwagi");
        while (true)
        {
            var ctx = await sluchacz.GetContextAsync();
            _ = Task.Run(() => Obsluz(ctx));
        }
    }

    /// <summary>Folder „dane” obok pliku projektu (szukany w górę od katalogu programu), inaczej ./dane.</summary>
    private static string DomyslneDane()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "DalviBex.Zaslepki.csproj")))
                return Path.Combine(d.FullName, "dane");
        return "dane";
    }

    private static async Task Obsluz(HttpListenerContext ctx)
    {
        var sciezka = ctx.Request.Url?.AbsolutePath ?? "/";
        var parametry = Parametry(ctx.Request.RawUrl ?? "");
        try
        {
            switch (sciezka.Trim('/').Split('/')[0].ToLowerInvariant())
            {
                case "wms": Wms.Obsluz(ctx, parametry); break;
                case "wfs": Wfs.Obsluz(ctx, parametry); break;
                case "nmt": Nmt.Obsluz(ctx, sciezka); break;
                case "eziudp": Eziudp.Obsluz(ctx, sciezka, parametry); break;
                case "wydania": Wydania.Obsluz(ctx, parametry); break;
                case "uwagi": await Uwagi.Obsluz(ctx); break;
                default: Tekst(ctx, 404, "text/plain", "Są: /wms /wfs /nmt /eziudp /wydania /uwagi\n"); break;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"{sciezka}: {ex}");
            try { Tekst(ctx, 500, "text/plain", ex.Message + "\n"); } catch { }
        }
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {ctx.Request.HttpMethod} {ctx.Request.RawUrl} -> {ctx.Response.StatusCode}");
    }

    /// <summary>Parametry zapytania URL; nazwy bez względu na wielkość liter (jak w OGC).</summary>
    public static Dictionary<string, string> Parametry(string rawUrl)
    {
        var wynik = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int q = rawUrl.IndexOf('?');
        if (q < 0) return wynik;
        foreach (var para in rawUrl[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int r = para.IndexOf('=');
            string k = Dekoduj(r < 0 ? para : para[..r]), v = r < 0 ? "" : Dekoduj(para[(r + 1)..]);
            wynik[k] = v;
        }
        return wynik;
    }

    private static string Dekoduj(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

    /// <summary>Wysyła odpowiedź z podanym kodem, typem treści i bajtami, i zamyka ją.</summary>
    public static void Wyslij(HttpListenerContext ctx, int kod, string typ, byte[] tresc)
    {
        ctx.Response.StatusCode = kod;
        ctx.Response.ContentType = typ;
        ctx.Response.ContentLength64 = tresc.Length;
        ctx.Response.OutputStream.Write(tresc);
        ctx.Response.Close();
    }

    /// <summary>Odpowiedź tekstowa w UTF-8.</summary>
    public static void Tekst(HttpListenerContext ctx, int kod, string typ, string tresc) =>
        Wyslij(ctx, kod, typ + "; charset=utf-8", Encoding.UTF8.GetBytes(tresc));

    /// <summary>Cztery liczby zasięgu z początku listy rozdzielonej przecinkami (BBOX).</summary>
    public static double[] Zasieg(string? s)
    {
        try
        {
            var b = (s ?? "").Split(',').Take(4).Select(Liczba).ToArray();
            if (b.Length == 4) return b;
        }
        catch (FormatException) { }
        throw new BladUslugi("InvalidParameterValue", "BBOX wymaga 4 liczb");
    }

    /// <summary>Liczba z zapisu z kropką dziesiętną.</summary>
    public static double Liczba(string s) => double.Parse(s.Trim(), CultureInfo.InvariantCulture);

    /// <summary>Numer EPSG z zapisu „EPSG:2180”, „urn:ogc:def:crs:EPSG::2180” albo „…/EPSG/0/2180”.</summary>
    public static int? Epsg(string? crs)
    {
        var m = Regex.Match(crs ?? "", @"EPSG.*?(\d{4,5})\s*$", RegexOptions.IgnoreCase);
        return m.Success ? int.Parse(m.Groups[1].Value) : null;
    }
}

/// <summary>Błąd zapytania do usługi OGC: kod wyjątku (np. InvalidParameterValue) i opis.</summary>
public sealed class BladUslugi(string kod, string opis) : Exception(opis)
{
    public string Kod { get; } = kod;
}
