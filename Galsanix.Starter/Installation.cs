/*
 * Sets the install folder and platform key for the current OS, gives the starter's version, checks
 * whether the game process is running, and launches the game. After a download on macOS it strips
 * the quarantine attribute. Any OS other than macOS is treated as Windows.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Galsanix.Verteilung;

namespace Galsanix.Starter;

/// Wo die Artefakte wohnen und wie das Spiel gestartet wird – Windows: in LocalAppData,
/// macOS: in Application Support.
internal static class Installation
{
    private const string SpielProzess = "Galsanix - Splitterkrieg";

    public static string Plattform => OperatingSystem.IsMacOS() ? "mac" : "windows";

    public static string Ordner => OperatingSystem.IsMacOS()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Library", "Application Support", "Galsanix Splitterkrieg", "Spiel")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Galsanix Splitterkrieg", "Spiel");

    public static string Version =>
        typeof(Installation).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    public static bool Deutsch =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";

    public static bool SpielLaeuft()
    {
        // If the process lookup fails, the game counts as not running and the update goes ahead.
        try { return Process.GetProcessesByName(SpielProzess).Length > 0; }
        catch { return false; }
    }

    /// macOS-Nacharbeit nach dem Laden: die Quarantäne-Markierung aus dem Herunterladen löschen.
    /// Fehler sind belanglos.
    public static void MacNachbereiten(string ordner, Verzeichnis verzeichnis)
    {
        if (!OperatingSystem.IsMacOS()) return;
        var app = Path.Combine(ordner, verzeichnis.Start);
        // Recursively removes the quarantine attribute from the start target, which is the app
        // bundle inside the install folder.
        Fuehre("/usr/bin/xattr", "-dr", "com.apple.quarantine", app);
    }

    public static void Starte(string ordner, Verzeichnis verzeichnis)
    {
        // Start is a relative path with '/' separators, turned into the native separator here.
        var pfad = Path.Combine(ordner, verzeichnis.Start.Replace('/', Path.DirectorySeparatorChar));
        if (OperatingSystem.IsMacOS())
            Process.Start("/usr/bin/open", new[] { pfad });
        else
            Process.Start(new ProcessStartInfo(pfad)
            {
                WorkingDirectory = ordner,
                UseShellExecute = true,
            });
    }

    private static void Fuehre(string programm, params string[] argumente)
    {
        try
        {
            var start = new ProcessStartInfo(programm, argumente)
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            using var p = Process.Start(start);
            // Waits at most 120 s for the tool; any failure, including a failed start, is ignored.
            p?.WaitForExit(120_000);
        }
        catch { /* belanglos */ }
    }
}
