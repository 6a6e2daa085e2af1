/*
 * Supplies the launcher window's texts from two tables with the same sixteen keys, one German and
 * one English. Hole picks a table through Installation.Deutsch, looks up the key and fills in any
 * placeholders.
 */
using System.Globalization;

namespace Galsanix.Starter;

/// <summary>
/// Der Inhalt des Fensters — auf deutsch und, wenn die Oberfläche auf englisch gestellt ist, auf
/// englisch.
/// </summary>
internal static class Texte
{
    /// <summary>
    /// Entries with {0}, {1} or {2} expect that many values in Hole; "geladen" takes three: MB
    /// loaded, MB in total and MB/s.
    /// </summary>
    private static readonly Dictionary<string, string> De = new()
    {
        ["suchen"]       = "Suche nach Updates …",
        ["installieren"] = "Das Spiel wird installiert …",
        ["update"]       = "Update auf Version {0} …",
        ["pruefen"]      = "Prüfe die Dateien …",
        ["einrichten"]   = "Richte das Spiel ein …",
        ["bereit"]       = "Bereit — Version {0}",
        ["laeuft"]       = "Das Spiel läuft noch. Bitte beende es zuerst.",
        ["offline"]      = "Der Server ist nicht erreichbar. Du spielst Version {0}.",
        ["offlineLeer"]  = "Der Server ist nicht erreichbar. Prüfe deine Internetverbindung.",
        ["fehler"]       = "Das Update ist fehlgeschlagen: {0}",
        ["neuerStarter"] = "Bitte lade den neuen Starter von download.example",
        ["spielen"]      = "SPIELEN",
        ["nochmal"]      = "ERNEUT VERSUCHEN",
        ["geladen"]      = "{0:0} von {1:0} MB · {2:0.0} MB/s",
        ["nichtsZuLaden"] = "Alles aktuell.",
        ["starter"]      = "Starter {0}",
    };

    /// <summary>
    /// Keep the same keys as De, because a key missing here shows up on English screens as the bare
    /// key.
    /// </summary>
    private static readonly Dictionary<string, string> En = new()
    {
        ["suchen"]       = "Checking for updates …",
        ["installieren"] = "Installing the game …",
        ["update"]       = "Updating to version {0} …",
        ["pruefen"]      = "Checking files …",
        ["einrichten"]   = "Setting up the game …",
        ["bereit"]       = "Ready — version {0}",
        ["laeuft"]       = "The game is still running. Please close it first.",
        ["offline"]      = "The server can't be reached. You're playing version {0}.",
        ["offlineLeer"]  = "The server can't be reached. Please check your internet connection.",
        ["fehler"]       = "The update failed: {0}",
        ["neuerStarter"] = "Please download the new launcher from download.example",
        ["spielen"]      = "PLAY",
        ["nochmal"]      = "TRY AGAIN",
        ["geladen"]      = "{0:0} of {1:0} MB · {2:0.0} MB/s",
        ["nichtsZuLaden"] = "Up to date.",
        ["starter"]      = "Launcher {0}",
    };

    public static string Hole(string schluessel, params object[] werte)
    {
        var tabelle = Installation.Deutsch ? De : En;
        // An unknown key gives back the key itself, so Hole("xyz") returns "xyz" rather than
        // throwing.
        var vorlage = tabelle.TryGetValue(schluessel, out var t) ? t : schluessel;
        // Without values the template comes back unformatted. With values, the current culture
        // sets the decimal sign, so Hole("geladen", 12.0, 80.0, 3.27) gives "12 of 80 MB · 3.3
        // MB/s" in English, or "3,3" under a German culture. Too few values for the placeholders
        // makes string.Format throw a FormatException.
        return werte.Length == 0 ? vorlage : string.Format(CultureInfo.CurrentCulture, vorlage, werte);
    }
}
