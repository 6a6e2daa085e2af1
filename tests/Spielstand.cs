/*
 * Builds a throwaway game for the tests: a temp root with a 3 MiB data file, a text file and an
 * executable start script, publishes it as 1.0.0 into Ausgabe and serves that folder on a free
 * loopback port. Tests may republish after editing Spiel; chunk files from earlier versions stay
 * in Ausgabe, so old and new lists can both be served. Dispose stops the listener first, then
 * deletes the whole root.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Headless;
using Galsanix.Starter;
using Galsanix.Verteilung;

// Ablauf sees every process named like the game, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Galsanix.Tests.Spielstand))]

namespace Galsanix.Tests;

/// Ein Spielordner, vom Stand-in des Update-Servers veröffentlicht und auf 127.0.0.1 geliefert.
public sealed class Spielstand : IDisposable
{
    /// <summary>
    /// Found through the AvaloniaTestApplication attribute above; headless drawing is turned off,
    /// so the window renders through Skia.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public readonly string Wurzel = Directory.CreateTempSubdirectory("galsanix").FullName;
    public string Spiel => Path.Combine(Wurzel, "spiel");
    public string Ausgabe => Path.Combine(Wurzel, "update");
    public string Ziel => Path.Combine(Wurzel, "ziel");
    public readonly string Server;
    private readonly HttpListener _server;

    public Spielstand()
    {
        Directory.CreateDirectory(Path.Combine(Spiel, "daten"));
        Directory.CreateDirectory(Ausgabe);
        File.WriteAllBytes(Path.Combine(Spiel, "daten", "gross.bin"), Zufall(3 << 20, 1));
        File.WriteAllText(Path.Combine(Spiel, "liesmich.txt"), "Hallo");
        var start = Path.Combine(Spiel, "Galsanix - Splitterkrieg");
        // The script creates "gestartet" beside itself, which the window test waits for after
        // clicking.
        File.WriteAllText(start, "#!/bin/sh\ntouch \"$(dirname \"$0\")/gestartet\"\n");
        File.SetUnixFileMode(start, File.GetUnixFileMode(start) | UnixFileMode.UserExecute);
        Veroeffentliche("1.0.0");
        // Port 0 lets the OS pick a free loopback port, which is read and released before the
        // listener takes it.
        var frei = new TcpListener(IPAddress.Loopback, 0);
        frei.Start();
        var port = ((IPEndPoint)frei.LocalEndpoint).Port;
        frei.Stop();
        _server = Updateserver.Updateserver.Bediene(Ausgabe, port);
        Server = $"http://127.0.0.1:{port}/update/";
    }

    public Verzeichnis Veroeffentliche(string version) =>
        Updateserver.Updateserver.Veroeffentliche(Spiel, Ausgabe, version, "Galsanix - Splitterkrieg");

    /// <summary>
    /// Same seed, same bytes on every run, so tests can predict which chunks change.
    /// </summary>
    public static byte[] Zufall(int laenge, int saat)
    {
        var daten = new byte[laenge];
        new Random(saat).NextBytes(daten);
        return daten;
    }

    public void Dispose()
    {
        _server.Close();
        Directory.Delete(Wurzel, true);
    }
}
