// Stand-in for the update server, which is not part of the project and can't be had here.
// Veroeffentliche turns a game folder into a list and Brotli-packed chunks, Bediene serves that
// folder over HTTP on 127.0.0.1 under /update/.
using System.IO.Compression;
using System.Net;
using Galsanix.Verteilung;

namespace Galsanix.Updateserver;

public static class Updateserver
{
    public static int Main(string[] args)
    {
        string GetOption(string name, string standard)
        {
            int stelle = Array.IndexOf(args, "--" + name);
            return stelle < 0 || stelle + 1 >= args.Length ? standard : args[stelle + 1];
        }

        var ausgabe = GetOption("ausgabe", "update");
        var spiel = GetOption("spiel", "");
        if (spiel != "")
        {
            var verzeichnis = Veroeffentliche(spiel, ausgabe, GetOption("version", "1.0.0"),
                GetOption("start", ""), GetOption("plattform", "windows"));
            Console.WriteLine($"{verzeichnis.Plattform} {verzeichnis.Version}: {verzeichnis.Dateien.Count} Dateien in {ausgabe}");
        }
        var port = int.Parse(GetOption("port", "8080"));
        using var server = Bediene(ausgabe, port);
        Console.WriteLine($"http://127.0.0.1:{port}/update/");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    // Jede Datei unter dem Spielordner wird eine Datei im Verzeichnis, jedes Stück gepackt abgelegt.
    public static Verzeichnis Veroeffentliche(string spiel, string ausgabe, string version, string start,
        string plattform = "windows")
    {
        var verzeichnis = new Verzeichnis
        {
            Format = 1, Plattform = plattform, Version = version, Start = start, Erstellt = DateTime.UtcNow
        };
        foreach (var pfad in Directory.GetFiles(spiel, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var datei = new Datei
            {
                Pfad = Path.GetRelativePath(spiel, pfad).Replace(Path.DirectorySeparatorChar, '/'),
                Groesse = new FileInfo(pfad).Length,
                Ausfuehrbar = !OperatingSystem.IsWindows()
                              && File.GetUnixFileMode(pfad).HasFlag(UnixFileMode.UserExecute),
            };
            using (var ganz = File.OpenRead(pfad))
                datei.Sha256 = Stueckler.Pruefsumme(ganz);
            using (var teile = File.OpenRead(pfad))
                foreach (var (hash, laenge, _, inhalt) in Stueckler.Zerlege(teile, mitInhalt: true))
                {
                    datei.Stuecke.Add(new Stueck { Hash = hash, Laenge = laenge });
                    var ziel = Path.Combine(ausgabe, ServerQuelle.StueckPfad(hash));
                    Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
                    using var gepackt = new BrotliStream(File.Create(ziel), CompressionLevel.Optimal);
                    gepackt.Write(inhalt!);
                }
            verzeichnis.Dateien.Add(datei);
        }
        File.WriteAllText(Path.Combine(ausgabe, plattform + ".json"), verzeichnis.AlsJson());
        return verzeichnis;
    }

    // Liefert <ausgabe> unter http://127.0.0.1:<port>/update/, bei jeder Anfrage frisch von der Platte.
    public static HttpListener Bediene(string ausgabe, int port)
    {
        var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/update/");
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                HttpListenerContext anfrage;
                try { anfrage = await server.GetContextAsync(); }
                catch (Exception) { return; }
                var relativ = Uri.UnescapeDataString(anfrage.Request.Url!.AbsolutePath["/update/".Length..]);
                var pfad = Path.Combine(ausgabe, relativ);
                var antwort = anfrage.Response;
                if (File.Exists(pfad))
                {
                    var daten = await File.ReadAllBytesAsync(pfad);
                    antwort.ContentLength64 = daten.Length;
                    await antwort.OutputStream.WriteAsync(daten);
                }
                else
                    antwort.StatusCode = 404;
                Console.WriteLine($"{anfrage.Request.HttpMethod} {anfrage.Request.Url.AbsolutePath} {antwort.StatusCode}");
                antwort.Close();
            }
        });
        return server;
    }
}
