using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Galsanix.Verteilung;

namespace Galsanix.Starter;

internal static class Program
{
    /// <summary>
    /// Der Starter ist ein kleines Fenster. Er prüft, ob der Server eine neue Fassung hat, und lädt die nach.
    /// Mit "--nur-aktualisieren" tut er das ganz ohne Fenster und beendet sich.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // The switch may appear anywhere among the arguments.
        if (args.Contains("--nur-aktualisieren"))
        {
            // Blocks until the update finishes so that Main can return the exit code.
            return OhneFenster(args).GetAwaiter().GetResult();
        }
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        // Closing the window always ends with exit code 0.
        return 0;
    }

    /// <summary>Ohne Oberfläche: derselbe Ablauf wie sonst, aber als Zeilen, die auf die Konsole gehen.</summary>
    private static async Task<int> OhneFenster(string[] args)
    {
        string GetOption(string name, string standard)
        {
            int stelle = Array.IndexOf(args, "--" + name);
            // An option given as the last argument has no value and falls back to the default.
            return stelle < 0 || stelle + 1 >= args.Length ? standard : args[stelle + 1];
        }

        string ziel = GetOption("ziel", Installation.Ordner);
        string server = GetOption("server", "https://download.example/update/");
        string plattform = GetOption("plattform", Installation.Plattform);

        // Starts at -1 so the first report, even at 0 %, is always printed.
        var letzte = -1L;
        var sperre = new object();
        var fortschritt = new Progress<Fortschritt>(f =>
        {
            // Die Konsole nicht vollschreiben: nur "%", und auch nur, wenn die 10er-Marke überschritten wird.
            if (f.Schritt != "laden" || f.Gesamt == 0) return;
            // Integer division: 523 of 1000 bytes gives 52 %, which falls in band 5.
            var prozent = f.Geladen * 100 / f.Gesamt;
            // Prints only the first report in each new 10 % band. Without a window the reports
            // arrive on thread-pool threads, at once and out of order, so one lock guards letzte
            // and a report from an earlier band is dropped.
            lock (sperre)
            {
                if (prozent / 10 <= letzte) return;
                letzte = prozent / 10;
                Console.WriteLine($"  {prozent,3} %  {f.Geladen / 1048576.0:0.0} / {f.Gesamt / 1048576.0:0.0} MB");
            }
        });

        var uhr = System.Diagnostics.Stopwatch.StartNew();
        var ausgang = await Ablauf.AktualisiereAsync(ziel, server, plattform, Console.WriteLine, fortschritt, CancellationToken.None);
        Console.WriteLine($"{ausgang.Meldung}  ({uhr.Elapsed.TotalSeconds:0} s)");
        // Exit code 1 on failure, 0 otherwise.
        return ausgang.Fehler ? 1 : 0;
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}

internal sealed class App : Application
{
    public override void Initialize()
    {
        Name = "Galsanix Starter";
        // Fluent gibt den Schaltflächen ihre Form.
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = ThemeVariant.Dark;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lebensdauer)
            lebensdauer.MainWindow = new Fenster();
        base.OnFrameworkInitializationCompleted();
    }
}
