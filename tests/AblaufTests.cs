/*
 * Exercises the starter end to end against a Spielstand fixture: the console entry point, the
 * headless window, Abgleich directly, and Ablauf through the Aktualisiere helper. xUnit builds a
 * new instance of this class for every test and disposes it afterwards, so each test gets its own
 * temp folder, published list and local server. Several tests edit the game folder or windows.json
 * mid-test and then update again, so the order of steps inside each test matters.
 */
using System.Diagnostics;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Galsanix.Starter;
using Galsanix.Verteilung;

namespace Galsanix.Tests;

// Die Aufgaben des Starters, so wie Fenster und Konsole sie zusammensetzen.
public sealed class AblaufTests : IDisposable
{
    private readonly Spielstand _stand = new();
    /// <summary>
    /// A Progress with no handler, so every progress report is dropped.
    /// </summary>
    private readonly Progress<Fortschritt> _still = new();

    public void Dispose() => _stand.Dispose();

    /// <summary>
    /// Passes "windows" because that is the list name Veroeffentliche writes by default; the
    /// message callback ignores everything.
    /// </summary>
    private Task<Ausgang> Aktualisiere(string? server = null) =>
        Ablauf.AktualisiereAsync(_stand.Ziel, server ?? _stand.Server, "windows", _ => { }, _still, CancellationToken.None);

    [Fact]
    public void Konsole_installiert_und_gibt_bei_Fehlern_1_zurueck()
    {
        // The Unix file mode checks below need a non-Windows host; the executable bit only
        // survives because Spielstand sets UserExecute on the start script before publishing.
        Assert.Equal(0, Program.Main(["--nur-aktualisieren", "--server", _stand.Server, "--ziel", _stand.Ziel]));
        Assert.Equal(File.ReadAllBytes(Path.Combine(_stand.Spiel, "daten", "gross.bin")),
            File.ReadAllBytes(Path.Combine(_stand.Ziel, "daten", "gross.bin")));
        Assert.True(File.GetUnixFileMode(Path.Combine(_stand.Ziel, "Galsanix - Splitterkrieg"))
            .HasFlag(UnixFileMode.UserExecute));
        Assert.True(File.Exists(Path.Combine(_stand.Ziel, ".galsanix-bestand.json")));

        // The test expects no update server at this address, and the fresh "leer" folder holds no
        // earlier install to fall back on, so Main must report failure with 1.
        Assert.Equal(1, Program.Main(["--nur-aktualisieren", "--server", "http://127.0.0.1:9/update/",
            "--ziel", Path.Combine(_stand.Wurzel, "leer")]));
    }

    [AvaloniaFact]
    public async Task Fenster_wird_bereit_und_SPIELEN_startet_das_Spiel()
    {
        // Both variables are set before the window is built; the launch check later looks under
        // Installation.Ordner, not under _stand.Ziel.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _stand.Wurzel);
        Environment.SetEnvironmentVariable("GALSANIX_SERVER", _stand.Server);
        var fenster = new Fenster();
        fenster.Show();
        // Single throws unless the window shows exactly one button.
        var knopf = fenster.GetVisualDescendants().OfType<Button>().Single();
        // Lazy query, so each loop pass sees the TextBlocks as they are at that moment.
        var status = fenster.GetVisualDescendants().OfType<TextBlock>();
        // Polls up to 600 × 50 ms = 30 s, running queued dispatcher jobs each pass so the window's
        // UI updates happen.
        for (var i = 0; i < 600 && !status.Any(t => t.Text == Texte.Hole("bereit", "1.0.0")); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
        Assert.Contains(status, t => t.Text == Texte.Hole("bereit", "1.0.0"));
        Assert.True(knopf.IsEnabled);

        // Raises the click event just as a user click would, bypassing pointer input.
        knopf.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var gestartet = Path.Combine(Installation.Ordner, "gestartet");
        for (var i = 0; i < 100 && !File.Exists(gestartet); i++)
            await Task.Delay(50);
        Assert.True(File.Exists(gestartet));

        // Geschlossen, während der Abgleich noch läuft: der Abbruch endet still.
        fenster = new Fenster();
        fenster.Show();
        fenster.Close();
        // Pumps for 20 × 50 ms = 1 s with nothing asserted: the test passes as long as closing
        // during the update raises no exception.
        for (var i = 0; i < 20; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
    }

    [Fact]
    public async Task Update_laedt_nur_fehlende_Stuecke_und_loescht_Verschwundenes()
    {
        var quelle = new ServerQuelle(_stand.Server);
        var abgleich = new Abgleich(_stand.Ziel, quelle);
        var alt = await quelle.HoleVerzeichnisAsync("windows", default);
        // The first run installs 1.0.0 into the empty target so the later runs have something to
        // compare against.
        await abgleich.AktualisiereAsync(alt, null, default);

        // Unverändert: nichts geladen, nichts geschrieben.
        var gleich = await abgleich.AktualisiereAsync(alt, null, default);
        Assert.Equal(new AbgleichErgebnis(0, 0, 0), gleich);

        // OpenWrite does not truncate, so only the last 100 bytes of the 3 MiB file change and
        // only the chunks covering that tail should be new.
        using (var gross = File.OpenWrite(Path.Combine(_stand.Spiel, "daten", "gross.bin")))
        {
            gross.Seek(-100, SeekOrigin.End);
            gross.Write(Spielstand.Zufall(100, 2));
        }
        File.Delete(Path.Combine(_stand.Spiel, "liesmich.txt"));
        var neu = _stand.Veroeffentliche("1.1.0");
        var bekannt = alt.Dateien.SelectMany(d => d.Stuecke).Select(s => s.Hash).ToHashSet();
        // Expected download: chunks of 1.1.0 whose hash 1.0.0 did not have.
        var fehlend = neu.Dateien.SelectMany(d => d.Stuecke).Where(s => !bekannt.Contains(s.Hash)).ToList();

        var ergebnis = await abgleich.AktualisiereAsync(neu, null, default);
        Assert.Equal(fehlend.Sum(s => (long)s.Laenge), ergebnis.GeladeneBytes);
        // 3 << 20 is the full 3 MiB file, so this proves the whole file was not fetched again.
        Assert.True(ergebnis.GeladeneBytes < 3 << 20);
        Assert.Equal(1, ergebnis.GeloeschteDateien);
        Assert.False(File.Exists(Path.Combine(_stand.Ziel, "liesmich.txt")));
        Assert.Equal("1.1.0", abgleich.LiesBestand()!.Version);
    }

    [Fact]
    public async Task Ablauf_meldet_Offline_neues_Format_und_laufendes_Spiel()
    {
        var offline = await Aktualisiere("http://127.0.0.1:9/update/");
        // With nothing installed and no server, there is nothing playable and the error flag is
        // set.
        Assert.Equal(new Ausgang(null, Texte.Hole("offlineLeer"), true), offline);

        var installiert = await Aktualisiere();
        Assert.False(installiert.Fehler);
        offline = await Aktualisiere("http://127.0.0.1:9/update/");
        Assert.Equal("1.0.0", offline.Spielbar!.Version);
        Assert.Equal(Texte.Hole("offline", "1.0.0"), offline.Meldung);

        var liste = Path.Combine(_stand.Ausgabe, "windows.json");
        var bestand = File.ReadAllText(Path.Combine(_stand.Ziel, ".galsanix-bestand.json"));
        var fassung1 = File.ReadAllText(liste);
        // Plain text replacement, which relies on the compact JSON that AlsJson writes ("format":1
        // with no spaces); the bumped format must leave the installed 1.0.0 playable and the local
        // record byte for byte unchanged.
        File.WriteAllText(liste, fassung1.Replace("\"format\":1", "\"format\":2")
            .Replace("\"1.0.0\"", "\"2.0.0\""));
        var format = await Aktualisiere();
        Assert.Equal((Texte.Hole("neuerStarter"), "1.0.0"), (format.Meldung, format.Spielbar!.Version));
        Assert.Equal(bestand, File.ReadAllText(Path.Combine(_stand.Ziel, ".galsanix-bestand.json")));

        File.WriteAllText(liste, fassung1);
        var spiel = Path.Combine(_stand.Wurzel, "Galsanix - Splitterkrieg");
        // A copy of sleep named like the game, placed in Wurzel outside the target, runs for 30 s;
        // the finally block kills it so it never outlives the test.
        File.Copy("/bin/sleep", spiel);
        File.SetUnixFileMode(spiel, File.GetUnixFileMode("/bin/sleep"));
        using var prozess = Process.Start(spiel, "30");
        try
        {
            Assert.Equal(Texte.Hole("laeuft"), (await Aktualisiere()).Meldung);
        }
        finally
        {
            prozess.Kill();
        }
    }

    [Fact]
    public async Task Fehlgeschlagenes_Update_laesst_die_alten_Dateien_und_keine_Teildatei()
    {
        await Aktualisiere();
        var gross = Path.Combine(_stand.Spiel, "daten", "gross.bin");
        var alt = File.ReadAllBytes(gross);
        // Same length but fully new random data (seed 3), so every chunk of gross.bin differs from
        // 1.0.0.
        File.WriteAllBytes(gross, Spielstand.Zufall(alt.Length, 3));
        var neu = _stand.Veroeffentliche("1.1.0");
        var liste = Path.Combine(_stand.Ausgabe, "windows.json");
        // Files are published in ordinal path order: "Galsanix - Splitterkrieg" (G),
        // daten/gross.bin (d), liesmich.txt (l), so index 1 is gross.bin and its checksum becomes
        // 64 zeros.
        File.WriteAllText(liste, File.ReadAllText(liste).Replace(neu.Dateien[1].Sha256, new string('0', 64)));

        var ausgang = await Aktualisiere();
        Assert.Equal(Texte.Hole("fehler", "pruefsumme daten/gross.bin"), ausgang.Meldung);
        Assert.Equal("1.0.0", ausgang.Spielbar!.Version);
        var ziel = Path.Combine(_stand.Ziel, "daten", "gross.bin");
        Assert.Equal(alt, File.ReadAllBytes(ziel));
        // Neither the partial file nor its resume record may be left behind after the checksum
        // failure.
        Assert.False(File.Exists(ziel + ".teil") || File.Exists(ziel + ".teil.json"));
    }

    [Fact]
    public void Texte_deutsch_bei_deutscher_Oberflaeche_sonst_englisch()
    {
        // UI culture is process-wide, so it is restored in finally to keep the other tests' texts
        // unchanged.
        var vorher = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
            Assert.Equal("SPIELEN", Texte.Hole("spielen"));
            CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
            Assert.Equal("PLAY", Texte.Hole("spielen"));
        }
        finally
        {
            CultureInfo.CurrentUICulture = vorher;
        }
    }
}
