/*
 * Fetches the platform directory and Brotli-packed pieces over HTTP through one HttpClient, which
 * Dispose releases. Each piece is requested at its hash-derived path, unpacked with Entpacke and
 * returned only if the SHA-256 of the unpacked bytes equals that hash.
 */
using System.IO.Compression;
using System.Net;

namespace Galsanix.Verteilung;

// Der Anstarter holt hierüber Verzeichnis und Stücke vom Update-Server.
public sealed class ServerQuelle : IStueckQuelle, IDisposable
{
    private readonly HttpClient _http;
    private readonly string _basis;

    public ServerQuelle(string basis = "https://downloads.example/update/")
    {
        // Adds a missing trailing slash so that the base plus a relative path joins correctly.
        _basis = basis.EndsWith('/') ? basis : basis + "/";
        _http = new HttpClient(new SocketsHttpHandler
        {
            MaxConnectionsPerServer = 8,
            AutomaticDecompression = DecompressionMethods.None   // packen wir selbst (Brotli)
        })
        { Timeout = TimeSpan.FromSeconds(60) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("GalsanixStarter/1");
    }

    /// <summary>
    /// The first two characters of the hash name a subfolder, so "ab12…" gives "stuecke/ab/ab12…".
    /// A hash shorter than two characters throws.
    /// </summary>
    public static string StueckPfad(string hash) => "stuecke/" + hash[..2] + "/" + hash;

    public async Task<byte[]> HoleAsync(string hash, CancellationToken abbruch)
    {
        // Makes up to four attempts. After failures one to three, including a checksum mismatch,
        // it waits 500, 2000 and 4500 ms. The fourth failure, or any failure after cancellation,
        // propagates.
        for (int versuch = 1; ; versuch++)
        {
            try
            {
                var daten = Entpacke(await _http.GetByteArrayAsync(_basis + StueckPfad(hash), abbruch));
                if (!Stueckler.Pruefsumme(daten).Equals(hash, StringComparison.Ordinal))
                    throw new InvalidDataException($"pruefsumme {hash}");
                return daten;
            }
            catch (Exception) when (versuch < 4 && !abbruch.IsCancellationRequested)
            {
                await Task.Delay(500 * versuch * versuch, abbruch);
            }
        }
    }

    /// <summary>
    /// The ticks query makes each URL distinct, so a cached old directory is not served. A null
    /// result from Lies becomes InvalidDataException.
    /// </summary>
    public async Task<Verzeichnis> HoleVerzeichnisAsync(string plattform, CancellationToken abbruch) =>
        Verzeichnis.Lies(await _http.GetStringAsync(
            _basis + plattform + ".json?t=" + DateTime.UtcNow.Ticks, abbruch)) ?? throw new InvalidDataException("verzeichnis");

    public static byte[] Entpacke(byte[] gepackt)
    {
        using var quelle = new MemoryStream(gepackt);
        using var brotli = new BrotliStream(quelle, CompressionMode.Decompress);
        using var ziel = new MemoryStream();
        brotli.CopyTo(ziel);
        return ziel.ToArray();
    }

    public void Dispose() => _http.Dispose();
}
