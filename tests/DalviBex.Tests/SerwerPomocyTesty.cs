/*
 * Checks that the help server serves only allowed files from its own directory, behind a key
 * segment in the URL. The Adres helper disposes the process-wide server held in the static
 * _biezacy field and starts a new one, so each caller gets a server for its own directory. The
 * test then probes path traversal in encoded and raw forms, a key-less path, a disallowed file
 * type, a missing file and a POST.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using DalviBex.Rdzen;

namespace DalviBex.Tests;

public class SerwerPomocyTesty
{
    /// <summary>Serwer pomocy dla tego katalogu: serwer jest jeden na proces i podaje katalog, dla którego wstał,
    /// więc poprzedni (może z wątku UI innego testu) zamykamy, a nowy podnosimy na puli wątków.</summary>
    internal static string Adres(string katalog, string plik)
    {
        (typeof(SerwerPomocy).GetField("_biezacy", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null) as IDisposable)?.Dispose();
        // .Result blocks the caller until the new server reports its address; the null-forgiving
        // operator assumes one is returned.
        return Task.Run(() => SerwerPomocy.Adres(katalog, plik)!).Result;
    }

    [Fact]
    public async Task Podaje_plik_z_katalogu_i_nic_poza_nim()
    {
        var kat = Directory.CreateTempSubdirectory("pomoc-");
        var pomoc = kat.CreateSubdirectory("pomoc").FullName;
        File.WriteAllText(Path.Combine(pomoc, "pomoc.html"), "<p>Pomoc</p>");
        File.WriteAllText(Path.Combine(pomoc, "notatki.txt"), "nie");
        File.WriteAllText(Path.Combine(kat.FullName, "sekret.html"), "sekret");

        var adres = Adres(pomoc, "pomoc.html");
        // Cuts the file name off the address, leaving the base URL that ends with the key segment.
        var baza = adres[..^"pomoc.html".Length];
        using var http = new HttpClient();

        var odp = await http.GetAsync(adres);
        Assert.Equal(HttpStatusCode.OK, odp.StatusCode);
        Assert.Equal("text/html", odp.Content.Headers.ContentType?.MediaType);
        Assert.Equal("<p>Pomoc</p>", await odp.Content.ReadAsStringAsync());
        Assert.Equal("<p>Pomoc</p>", await http.GetStringAsync(baza));   // sam klucz → pomoc.html

        // The port is reused to build a key-less URL and for the raw TCP request.
        var port = new Uri(adres).Port;
        foreach (var zly in new[]
                 {
                     baza + "..%2Fsekret.html", baza + "..%5Csekret.html",   // wyjście poza katalog
                     baza + "notatki.txt",                                   // rodzaj spoza listy
                     baza + "brak.html",
                     $"http://127.0.0.1:{port}/pomoc.html",                  // bez klucza
                 })
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(zly)).StatusCode);

        // „..” wysłane dosłownie (HttpClient by je zwinął)
        using var tcp = new TcpClient("127.0.0.1", port);
        var s = tcp.GetStream();
        // Sends a bare request line containing a literal "..", with nothing after it but the blank
        // line. One read of up to 256 bytes is enough to see the status line.
        await s.WriteAsync(Encoding.ASCII.GetBytes($"GET {new Uri(baza).AbsolutePath}../sekret.html HTTP/1.1\r\n\r\n"));
        var bufor = new byte[256];
        var n = await s.ReadAsync(bufor);
        Assert.StartsWith("HTTP/1.1 404", Encoding.ASCII.GetString(bufor, 0, n));

        // Only GET is served; a POST to a valid file gets 405.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await http.PostAsync(adres, new StringContent("x"))).StatusCode);
        kat.Delete(true);
    }
}
