using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DalviBex.Rdzen;

/// <summary>
/// Maly serwer HTTP dla pomocy programu.
///
/// Serwer daje pomocy adres <c>http://127.0.0.1:port/klucz/</c>. <b>Petla (127.0.0.1) nie
/// opuszcza komputera</b>, wiec pliki pomocy sa podawane tylko lokalnie, z jednego
/// katalogu, pod adresem <see cref="AdresBazowy"/>.
/// </summary>
public sealed class SerwerPomocy : IDisposable
{
    /// <summary>
    /// A single server is shared by all Adres calls.
    /// </summary>
    private static SerwerPomocy? _biezacy;

    /// <summary>
    /// Adres strony pomocy zawierajacy nazwe pliku. Nazwa pliku jest kodowana jak dane
    /// uzytkownika. Zwraca <c>null</c>, gdy nie da sie podniesc gniazda.
    /// </summary>
    public static string? Adres(string katalogPomocy, string nazwaPliku)
    {
        try
        {
            // A running server is reused as is, keeping its port and key. Only a server whose
            // token was cancelled is disposed and replaced.
            if (_biezacy is null || !_biezacy.Zyje)
            {
                _biezacy?.Dispose();
                _biezacy = new SerwerPomocy(katalogPomocy);
                Dziennik.Zapisz($"Pomoc przez HTTP: {_biezacy.AdresBazowy}");
            }
            // The name is escaped so that spaces, '#' or '?' in it stay part of the path.
            // PlikZeSciezki unescapes it after removing the key.
            return _biezacy.AdresBazowy + Uri.EscapeDataString(nazwaPliku);
        }
        catch (Exception ex)
        {
            Dziennik.Zapisz($"Pomoc przez HTTP — nie udało się podnieść gniazda: {ex.Message}");
            return null;
        }
    }

    /// <summary>Rodzaje plikow, ktore serwer moze wyslac. Wszystko inne — nie.</summary>
    private static readonly HashSet<string> Rodzaje = new(StringComparer.OrdinalIgnoreCase)
    {
        ".html", ".htm", ".css", ".js", ".png", ".jpg", ".jpeg", ".gif", ".svg", ".webp", ".ico",
    };

    private readonly TcpListener _gniazdo;
    private readonly CancellationTokenSource _przerwij = new();

    /// <summary>Katalog, z ktorego wolno serwowac. Zadna sciezka poza niego nie wyjdzie.</summary>
    private readonly string _katalog;

    /// <summary>
    /// Klucz wsrod sciezek (np. <c>/3fa85f6406a0ea6f/</c>) chroniacy przed tym, ze INNA
    /// karta przegladarki odkryje, gdzie serwer stoi, i poczyta nam pomoc. Petla to nie
    /// chroni — przegladarka jej nie izoluje.
    /// </summary>
    private readonly string _klucz;

    public string AdresBazowy { get; }

    private SerwerPomocy(string katalog)
    {
        _katalog = Path.GetFullPath(katalog);
        // The key is the first 16 of the 32 hex digits of a new GUID. It is fixed for the life of
        // this instance, so every address handed out stays valid until the server is disposed.
        _klucz = Guid.NewGuid().ToString("N")[..16];

        // Port 0 lets the system pick a free port. The chosen port is read back from LocalEndpoint
        // below.
        _gniazdo = new TcpListener(IPAddress.Loopback, 0);
        _gniazdo.Start();
        var numerGniazda = ((IPEndPoint)_gniazdo.LocalEndpoint).Port;
        AdresBazowy = $"http://127.0.0.1:{numerGniazda}/{_klucz}/";

        // Trzymamy petle w tle: kazde polaczenie obslugujemy i idziemy dalej.
        _ = Obsluguj();
    }

    private bool Zyje => !_przerwij.IsCancellationRequested;

    private async Task Obsluguj()
    {
        try
        {
            while (Zyje)
            {
                var polaczenie = await _gniazdo.AcceptTcpClientAsync(_przerwij.Token);
                // Each connection is left to run on its own, so a slow client does not hold up the
                // next accept.
                _ = Polacz(polaczenie);
            }
        }
        catch (OperationCanceledException)
        {
            // Zatrzymujemy serwer — to normalne wyjscie.
        }
        catch (Exception ex)
        {
            Dziennik.Zapisz($"Serwer pomocy: {ex.Message}");
        }
        finally
        {
            // However the loop ends, the listener is stopped here.
            Zamknij();
        }
    }

    private async Task Polacz(TcpClient polaczenie)
    {
        try
        {
            using (polaczenie)
            using (var strumien = polaczenie.GetStream())
            {
                // Przegladarka pyta o `/3fa85f6406a0ea6f/pomoc.html HTTP/1.1`. Czytamy jeden
                // bufor: naglowki sa krotkie i lądują w jednej paczce po adresie.
                var bufor = new byte[8192];
                var czytane = await strumien.ReadAsync(bufor, _przerwij.Token);
                // Zero bytes means the client closed the connection before sending anything.
                if (czytane <= 0) return;

                // Only the request line up to the first CR is used. For example, "GET /k/a.html
                // HTTP/1.1" splits into method, path and version.
                var glowka = Encoding.ASCII.GetString(bufor, 0, czytane)
                    .Split('\r')[0].Split(' ');
                // Without a path there is nothing to serve, so the connection closes with no
                // reply.
                if (glowka.Length < 2) return;

                var metoda = glowka[0];
                if (metoda != "GET" && metoda != "HEAD")
                {
                    await Odpowiedz(strumien, "405 Method Not Allowed", "text/plain; charset=utf-8", null);
                    return;
                }

                var plik = PlikZeSciezki(glowka[1]);
                if (plik is null)
                {
                    await Odpowiedz(strumien, "404 Not Found", "text/plain; charset=utf-8",
                        Encoding.UTF8.GetBytes("Nie ma takiego pliku pomocy."));
                    return;
                }

                var zawartosc = await File.ReadAllBytesAsync(plik, _przerwij.Token);
                // HEAD gets the same Content-Length as GET but no body, which is why the length is
                // passed separately from the content.
                await Odpowiedz(strumien, "200 OK", Rodzaj(plik),
                    tresc: metoda == "HEAD" ? null : zawartosc,
                    dlugosc: zawartosc.Length);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (IOException)
        {
            // Przegladarka uciela polaczenie — normalne.
        }
        catch (Exception ex)
        {
            Dziennik.Zapisz($"Serwer pomocy: {ex.Message}");
        }
    }

    /// <summary>
    /// Zamienia sciezke z glowki GET na plik na dysku. Zwraca <c>null</c>, gdy
    /// plik nie istnieje, nie jest w katalogu pomocy albo ma nieobslugiwany
    /// rodzaj.
    /// </summary>
    private string? PlikZeSciezki(string sciezkaZadania)
    {
        // Odcinamy parametry GET (`/pomoc.html?x=1`) i kotwice (`#dzial`).
        var sciezka = sciezkaZadania.Split('?')[0].Split('#')[0];
        var prefiks = "/" + _klucz + "/";

        // Bez klucza — odpowiadamy jak na brak pliku, zeby nie zdradzic adresu.
        if (!sciezka.StartsWith(prefiks, StringComparison.Ordinal)) return null;

        // Ze sciezki odcinamy prefiks klucza.
        var nazwaPliku = Uri.UnescapeDataString(sciezka[prefiks.Length..]);

        // A bare "/key/" request serves the start page.
        if (nazwaPliku.Length == 0) nazwaPliku = "pomoc.html";

        // Nie pozwalamy na podkatalogi ani sciezki typu ../xxx.
        if (nazwaPliku.Contains('/') || nazwaPliku.Contains('\\')) return null;

        // Nie obslugujemy wszystkiego jak leci — lista konkretow.
        if (!Rodzaje.Contains(Path.GetExtension(nazwaPliku))) return null;

        // GetFullPath resolves any ".." segments before the prefix check below.
        var sciezkaDocelowa = Path.GetFullPath(Path.Combine(_katalog, nazwaPliku));

        // Ostatnia kontrola po `Path.GetFullPath`: kazda sciezka, ktora
        // wychodzi poza katalog, jest odrzucana.
        if (!sciezkaDocelowa.StartsWith(_katalog, StringComparison.OrdinalIgnoreCase)) return null;
        if (!File.Exists(sciezkaDocelowa)) return null;

        return sciezkaDocelowa;
    }

    /// <summary>
    /// Calls from this class only reach this method with extensions listed in Rodzaje.
    /// </summary>
    private static string Rodzaj(string plik) => Path.GetExtension(plik).ToLowerInvariant() switch
    {
        ".html" or ".htm" => "text/html; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".js" => "application/javascript; charset=utf-8",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".svg" => "image/svg+xml",
        ".webp" => "image/webp",
        ".ico" => "image/x-icon",
        _ => "application/octet-stream",
    };

    /// <summary>
    /// A length of -1 means the body's own length is used, and a null body counts as 0.
    /// </summary>
    private async Task Odpowiedz(NetworkStream strumien, string stan, string rodzaj,
                                 byte[]? tresc, int dlugosc = -1)
    {
        var glowka = new StringBuilder()
            .Append("HTTP/1.1 ").Append(stan).Append("\r\n")
            .Append("Content-Type: ").Append(rodzaj).Append("\r\n")
            .Append("Content-Length: ").Append(dlugosc < 0 ? tresc?.Length ?? 0 : dlugosc).Append("\r\n")
        // Strony i skrypty niech sie nie chowaja w pamieci przegladarki.
            .Append("Cache-Control: no-store\r\n")
            .Append("Connection: close\r\n")
            .Append("\r\n")
            .ToString();

        await strumien.WriteAsync(Encoding.ASCII.GetBytes(glowka));
        if (tresc is { Length: > 0 }) await strumien.WriteAsync(tresc);
        await strumien.FlushAsync();
    }

    private void Zamknij()
    {
        try
        {
            _gniazdo.Stop();
        }
        catch
        { }
    }

    public void Dispose()
    {
        try
        {
            // Cancelling first lets the pending accept end through the token, which the loop
            // treats as a normal stop.
            _przerwij.Cancel();
        }
        catch
        { }
        Zamknij();
        _przerwij.Dispose();
    }
}
