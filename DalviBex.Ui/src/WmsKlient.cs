using System.Net.Http;
using DalviBex.Rdzen;

namespace DalviBex.Ui;

/// <summary>Pobieranie odpowiedzi usług WMS/WFS po HTTP; opis ostatniego błędu dla komunikatów.</summary>
public static class WmsKlient
{
    /// <summary>
    /// The shared client has no timeout of its own, so the token from each call is the only time
    /// limit.
    /// </summary>
    private static readonly HttpClient Klient = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>Opis ostatniego nieudanego pobrania (null — ostatnie się udało).</summary>
    public static string? OstatniOpisBledu { get; private set; }

    /// <summary>Bajty odpowiedzi na zapytanie GET; null przy błędzie sieci, kodzie HTTP innym niż 2xx albo przekroczeniu czasu.</summary>
    public static async Task<byte[]?> PobierzBajty(string url, int timeoutSek = 30)
    {
        // A timeoutSek of zero or less becomes one second. The same token limits both the request
        // and reading the body.
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(1, timeoutSek)));
        try
        {
            using var odp = await Klient.GetAsync(url, limit.Token);
            if (!odp.IsSuccessStatusCode)
            {
                OstatniOpisBledu = $"HTTP {(int)odp.StatusCode} {odp.ReasonPhrase}";
                return null;
            }
            var bajty = await odp.Content.ReadAsByteArrayAsync(limit.Token);
            OstatniOpisBledu = null;
            return bajty;
        }
        catch (OperationCanceledException)
        {
            OstatniOpisBledu = $"przekroczony czas oczekiwania ({timeoutSek} s)";
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or UriFormatException)
        {
            OstatniOpisBledu = ex.Message;
        }
        // Only failures reach this point, so the log gets exactly one line for each failed
        // download.
        Dziennik.Diag($"WMS: nieudane pobranie {url}: {OstatniOpisBledu}");
        return null;
    }
}
