/*
 * Runs one update pass for the game folder and returns an Ausgang that says what can be launched,
 * which message to show and whether it is an error. It reads the installed directory, fetches the
 * target directory for the platform from the server, and stops early when the server cannot be
 * reached, the format is newer than 1 or the game is running. Otherwise it syncs the files and
 * runs the setup step. Cancellation is never caught here, so it reaches the caller.
 */
using Galsanix.Verteilung;

namespace Galsanix.Starter;

internal sealed record Ausgang(Verzeichnis? Spielbar, string Meldung, bool Fehler);

internal static class Ablauf
{
    public static async Task<Ausgang> AktualisiereAsync(
        string ordner, string server, string plattform,
        Action<string> status, IProgress<Fortschritt> fortschritt, CancellationToken abbruch)
    {
        using var quelle = new ServerQuelle(server);
        var abgleich = new Abgleich(ordner, quelle, 6);
        var bestand = abgleich.LiesBestand();

        status(Texte.Hole("suchen"));
        Verzeichnis ziel;
        try
        {
            ziel = await quelle.HoleVerzeichnisAsync(plattform, abbruch);
        }
        catch (Exception) when (!abbruch.IsCancellationRequested)
        {
            // If the server fetch fails, an existing install stays launchable; only a missing
            // install leaves nothing to start.
            return bestand is not null
                ? new Ausgang(bestand, Texte.Hole("offline", bestand.Version), true)
                : new Ausgang(null, Texte.Hole("offlineLeer"), true);
        }

        // A directory format above 1 is refused, but the current install is still offered for
        // launch.
        if (ziel.Format > 1)
            return new Ausgang(bestand, Texte.Hole("neuerStarter"), true);
        // This check comes before any file is written; returning null Spielbar makes the window
        // offer a retry.
        if (Installation.SpielLaeuft())
            return new Ausgang(null, Texte.Hole("laeuft"), true);

        status(bestand is null ? Texte.Hole("installieren")
             : bestand.Version == ziel.Version ? Texte.Hole("pruefen")
             : Texte.Hole("update", ziel.Version));
        try
        {
            var ergebnis = await Task.Run(
                () => abgleich.AktualisiereAsync(ziel, fortschritt, abbruch), abbruch);
            // Setup runs after any written file or a first install, and is skipped when everything
            // already matched.
            if (ergebnis.GeschriebeneDateien > 0 || bestand is null)
            {
                status(Texte.Hole("einrichten"));
                await Task.Run(() => Installation.MacNachbereiten(ordner, ziel), abbruch);
            }
            return new Ausgang(ziel, Texte.Hole("bereit", ziel.Version), false);
        }
        catch (Exception e) when (!abbruch.IsCancellationRequested)
        {
            return new Ausgang(bestand, Texte.Hole("fehler", e.Message), true);
        }
    }
}
